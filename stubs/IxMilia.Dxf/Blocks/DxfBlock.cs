/* Stand-in for the IxMilia.Dxf package: a block definition of the BLOCKS section. */
using IxMilia.Dxf.Entities;

namespace IxMilia.Dxf.Blocks;

/// <summary>
/// A named block: its base point and the entities an INSERT places.
/// </summary>
public sealed class DxfBlock
{
    public string Name { get; set; } = "";

    public DxfPoint BasePoint { get; set; }

    public List<DxfEntity> Entities { get; } = [];
}
