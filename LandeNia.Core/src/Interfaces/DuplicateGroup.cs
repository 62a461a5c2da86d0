/*
 * Pairs one content hash with the assets that share it.
 */
using LandeNia.Core.Models;

namespace LandeNia.Core.Interfaces;

public sealed record DuplicateGroup(string ContentHash, IReadOnlyList<Asset> Assets);
