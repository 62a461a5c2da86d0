/*
 * Immutable set of query options filled with object initializers; any property left unset keeps
 * the default shown here, and with-expressions produce altered copies.
 */
using LandeNia.Core.Enums;

namespace LandeNia.Core.Interfaces;

public sealed record AssetQuery
{
    public long? LibraryId { get; init; }
    public string? SearchText { get; init; }
    public AssetType? AssetType { get; init; }
    public long? WatchedFolderId { get; init; }
    public bool? FavoritesOnly { get; init; }
    public string? TagName { get; init; }
    public long? CollectionId { get; init; }
    public long? CategoryId { get; init; }
    public bool MissingOnly { get; init; }
    /// <summary>
    /// Defaults to true, while MissingOnly defaults to false.
    /// </summary>
    public bool IncludeMissing { get; init; } = true;
    /// <summary>
    /// A bare new AssetQuery() gets Limit 500 and Offset 0.
    /// </summary>
    public int Limit { get; init; } = 500;
    public int Offset { get; init; }
    public DateTimeOffset? ModifiedAfter { get; init; }
    public long? MinSize { get; init; }
    public long? MaxSize { get; init; }
    public int? MinLongestEdgePx { get; init; }
    public int? MaxLongestEdgePx { get; init; }
    public AssetSort Sort { get; init; } = AssetSort.Modified;
    /// <summary>
    /// Left false, the default order is AssetSort.Modified ascending.
    /// </summary>
    public bool SortDescending { get; init; }
}
