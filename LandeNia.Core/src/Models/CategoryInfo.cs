namespace LandeNia.Core.Models;

/// <summary>
/// Summary of a category: its id and name, how many assets it holds,
/// and an optional asset that can serve as the category's cover.
/// </summary>
public sealed record CategoryInfo(
    long Id,
    string Name,
    int Count,
    long? CoverAssetId);
