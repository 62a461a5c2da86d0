/*
 * Immutable record of counts from exploding block inserts; TotalLifted sums transformed and
 * moved-as-is entities.
 */
using IxMilia.Dxf;
using IxMilia.Dxf.Blocks;
using IxMilia.Dxf.Entities;

using DXFFix.Core.Dxf;

namespace DXFFix.Core.Explode;

public sealed record ExplodeResult(
    int InsertsExploded,
    int EntitiesTransformed,
    int MovedAsIs,
    int Skipped,
    int Unresolved)
{
    public int TotalLifted => EntitiesTransformed + MovedAsIs;
}
