namespace LandeNia.Core.Models;

/// <summary>Aggregates for the tag sidebar.</summary>
public sealed record TagCount(long Id, string Name, int Count);

/// <summary>Aggregates for the collection sidebar.</summary>
public sealed record CollectionInfo(long Id, string Name, int Count);
