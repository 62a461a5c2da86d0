using LandeNia.Core.Enums;
using LandeNia.Core.Models;

namespace LandeNia.Core.Interfaces;

/// <summary>The library an operation works on. v0.1 always uses the default library.</summary>
public interface ILibraryRepository
{
    Task<Library> GetOrCreateDefaultAsync(CancellationToken ct = default);
}

/// <summary>A single grid sort key.</summary>
public enum AssetSort
{
    Name = 0,
    Format = 1,
    Size = 2,
    Modified = 3,
    Folder = 4,
    /// <summary>By when the asset was last opened (<c>last_opened_at</c>), for the Recent view.</summary>
    LastOpened = 5,
}

/// <summary>Persistence for assets. No method ever deletes a file from disk.</summary>
public interface IAssetRepository
{
    Task<Asset?> GetByPathAsync(string fullPath, CancellationToken ct = default);

    Task<Asset?> GetByIdAsync(long id, CancellationToken ct = default);

    /// <summary>Inserts a new asset or updates the existing row for the same full path.</summary>
    Task<long> UpsertAsync(Asset asset, CancellationToken ct = default);

    /// <summary>Upserts many assets in a single transaction. Used by the scanner.</summary>
    Task BulkUpsertAsync(IEnumerable<Asset> assets, CancellationToken ct = default);

    Task<IReadOnlyList<Asset>> QueryAsync(AssetQuery query, CancellationToken ct = default);

    /// <summary>Number of assets matching the query, used for the grid count label.</summary>
    Task<int> CountAsync(AssetQuery query, CancellationToken ct = default);

    /// <summary>Paths of every asset whose folder path is at or below the given watched folder.</summary>
    Task<IReadOnlyList<string>> GetPathsUnderFolderAsync(long folderId, CancellationToken ct = default);

    /// <summary>
    /// Marks already-indexed assets as missing. Records stay in the database and can be
    /// re-linked by path. Nothing is deleted from disk.
    /// </summary>
    Task MarkMissingAsync(IEnumerable<string> fullPaths, CancellationToken ct = default);

    /// <summary>Asset counts per <see cref="AssetType"/> for a library, for the sidebar filters.</summary>
    Task<IReadOnlyDictionary<AssetType, int>> CountByTypeAsync(long libraryId, CancellationToken ct = default);

    /// <summary>Records one successful "Open with…" so the library can sort by recently used.</summary>
    Task IncrementOpenCountAsync(long assetId, DateTimeOffset when, CancellationToken ct = default);

    /// <summary>Favorites act as a virtual category: flagging an asset is enough for it to
    /// show up in Favorites filtering and the sidebar counter — no category membership row
    /// is ever created or needed. Unflagging simply removes it from that filter.</summary>
    Task SetFavoriteAsync(long assetId, bool favorite, CancellationToken ct = default);

    /// <summary>Overrides the auto-generated preview with an explicit image, or clears
    /// the override when <paramref name="imagePath"/> is null/empty. Both the asset's
    /// previews directory and the library-wide cover cache are cleared, so every place
    /// that shows a thumbnail for this asset picks up the new image.</summary>
    Task SetCustomThumbnailAsync(long assetId, string? imagePath, CancellationToken ct = default);

    /// <summary>Removes the asset's database row (and its tags, recipes, category and
    /// collection links) only. The file on disk is never touched, and neither is any
    /// cached preview — so re-adding the exact same file later picks its old preview
    /// back up instead of re-rendering it.</summary>
    Task DeleteAsync(long assetId, CancellationToken ct = default);

    /// <summary>Updates the row to a new full path (and refreshes <see cref="Asset.FolderPath"/>)
    /// without touching association tables — tags, collections, recipes and the preview key
    /// basis all follow the same asset id, and a cached preview is invalidated since its
    /// renderer may key off the absolute path.</summary>
    Task RelocateAsync(long assetId, string newFullPath, CancellationToken ct = default);

    /// <summary>Every indexed asset in the library with a recorded size, the input for
    /// duplicate detection.</summary>
    Task<IReadOnlyList<Asset>> GetDuplicateCandidatesAsync(long libraryId, CancellationToken ct = default);

    /// <summary>Records one asset's computed SHA-256 fingerprints:
    /// <paramref name="quickHash"/> covers only the file's first
    /// 64 KiB (a cheap pre-filter); <paramref name="contentHash"/> covers the whole file.
    /// Both are stored together — either one being non-null/empty is enough to know the
    /// asset's content hash step ran.</summary>
    Task SetHashesAsync(long assetId, string quickHash, string contentHash, CancellationToken ct = default);

    /// <summary>Indexed assets that have not yet had any image-metadata attempted
    /// (<c>metadata_read_at</c> is null) — the backfill query behind the "Read metadata"
    /// action for the current library.</summary>
    Task<IReadOnlyList<Asset>> GetAssetsNeedingMetadataAsync(long libraryId, int limit, CancellationToken ct = default);

    /// <summary>Marks an asset's preview as failed (<c>processing_status = Failed</c>)
    /// or unsupported (<c>processing_status = Unsupported</c>) — the two ways a real
    /// preview generation attempt did not produce an image.</summary>
    Task SetPreviewFailedAsync(long assetId, bool unsupported, CancellationToken ct = default);

    /// <summary>Resets <paramref name="assetId"/>'s processing status and preview key back to pending, so
    /// the next <see cref="IPreviewEngine.GetOrCreateAsync"/> call re-runs the whole pipeline
    /// (re-reads cached metadata; only missing pieces re-render). Used by "Regenerate preview".</summary>
    Task ResetPreviewStatusAsync(long assetId, CancellationToken ct = default);

    /// <summary>Caches image-header metadata (<see cref="AssetMetadataResult"/>) — never a
    /// render performance number. Called once per asset by the metadata pipeline step.</summary>
    Task SetMetadataAsync(long assetId, AssetMetadataResult result, CancellationToken ct = default);
}

/// <summary>Persistence for usage tags (colored labels). No file is ever touched.</summary>
public interface ITagRepository
{
    /// <summary>Every tag that exists, along with how many assets (in this library) use it.</summary>
    Task<IReadOnlyList<TagCount>> GetAllWithCountsAsync(long libraryId, CancellationToken ct = default);

    Task<IReadOnlyList<string>> GetForAssetAsync(long assetId, CancellationToken ct = default);

    /// <summary>Creates the tag if it is missing, then links it to the asset. Already-linked pairs are a no-op.</summary>
    Task AddAsync(long assetId, string tagName, CancellationToken ct = default);

    Task RemoveAsync(long assetId, string tagName, CancellationToken ct = default);
}

/// <summary>Persistence for manual categories (usage labels such as product or order references).</summary>
public interface ICategoryRepository
{
    /// <summary>Every category with how many assets each contains (category cards in the grid).</summary>
    Task<IReadOnlyList<CategoryInfo>> GetAllAsync(CancellationToken ct = default);

    /// <summary>Returns the existing category with that exact name, or creates it.</summary>
    Task<CategoryInfo> CreateOrGetAsync(string name, CancellationToken ct = default);

    Task<int> AddAssetsAsync(long categoryId, IEnumerable<long> assetIds, CancellationToken ct = default);

    /// <summary>Sets (or clears, with null) the category's explicit cover asset. An explicitly
    /// chosen cover survives later membership changes; see <see cref="CategoryInfo.CoverAssetId"/>.</summary>
    Task SetCoverAsync(long categoryId, long? assetId, CancellationToken ct = default);

    Task RenameAsync(long categoryId, string name, CancellationToken ct = default);

    /// <summary>Removes the category and its asset links. Assets keep their own rows
    /// and files — only the grouping disappears.</summary>
    Task DeleteAsync(long categoryId, CancellationToken ct = default);
}

/// <summary>Persistence for user-defined collections (named sets of assets, distinct from fixed categories).</summary>
public interface ICollectionRepository
{
    /// <summary>Every collection with how many assets each contains (collection cards in the grid).</summary>
    Task<IReadOnlyList<CollectionInfo>> GetAllAsync(CancellationToken ct = default);

    /// <summary>Returns the existing collection with that exact name, or creates it.</summary>
    Task<CollectionInfo> CreateOrGetAsync(string name, CancellationToken ct = default);

    Task AddAssetAsync(long collectionId, long assetId, CancellationToken ct = default);

    Task<int> AddAssetsAsync(long collectionId, IEnumerable<long> assetIds, CancellationToken ct = default);

    Task RemoveAssetAsync(long collectionId, long assetId, CancellationToken ct = default);

    Task RenameAsync(long collectionId, string name, CancellationToken ct = default);

    /// <summary>Removes the collection and its asset memberships. Assets keep their own
    /// rows and files — only the grouping disappears.</summary>
    Task DeleteAsync(long collectionId, CancellationToken ct = default);
}
