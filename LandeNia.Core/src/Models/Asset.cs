/*
 * Holds one indexed file as a mutable set of properties with no logic of its own. It covers
 * filesystem facts, hashes, measured dimensions, two processing states and per-user marks such as
 * favorite, rating and open count.
 */
using LandeNia.Core.Enums;

namespace LandeNia.Core.Models;

/// <summary>Canonical asset record. Mirrors the `assets` row.</summary>
public sealed class Asset
{
    public long Id { get; set; }
    public long LibraryId { get; set; }
    public long? WatchedFolderId { get; set; }

    /// <summary>
    /// The four path and name strings start empty rather than null, so a new instance never holds
    /// null here even before they are filled.
    /// </summary>
    public string FullPath { get; set; } = string.Empty;
    public string DirectoryPath { get; set; } = string.Empty;
    public string FileName { get; set; } = string.Empty;
    public string Extension { get; set; } = string.Empty;
    public long FileSize { get; set; }
    public DateTimeOffset? CreatedAtFs { get; set; }
    public DateTimeOffset? ModifiedAtFs { get; set; }
    public DateTimeOffset IndexedAt { get; set; }
    /// <summary>
    /// The hashes and MIME type are nullable, so nothing here requires them to be set.
    /// </summary>
    public string? QuickHash { get; set; }
    public string? ContentHash { get; set; }
    public string? MimeType { get; set; }

    public AssetType AssetType { get; set; }

    public int? WidthPx { get; set; }
    public int? HeightPx { get; set; }
    public double? WidthUnits { get; set; }
    public double? HeightUnits { get; set; }
    public string? Units { get; set; }
    public int? PageCount { get; set; }
    public int? LayerCount { get; set; }
    public int? EntityCount { get; set; }
    /// <summary>
    /// Nullable bool gives three states: true, false, or null when not set.
    /// </summary>
    public bool? DxfNeedsCleaning { get; set; }

    public string? CustomThumbnailPath { get; set; }

    public ProcessingStatus PreviewStatus { get; set; }
    public string? PreviewKey { get; set; }
    public ProcessingStatus MetadataStatus { get; set; }

    public bool IsMissing { get; set; }
    public bool IsFavorite { get; set; }
    public int Rating { get; set; }
    public DateTimeOffset? LastOpenedAt { get; set; }
    public int OpenCount { get; set; }
}
