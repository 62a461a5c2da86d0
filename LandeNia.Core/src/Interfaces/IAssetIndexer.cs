namespace LandeNia.Core.Interfaces;

using LandeNia.Core.Models;

/// <summary>
/// Walks a watched folder and indexes every supported file into the library.
/// Network paths are plain paths; UNC and inaccessible drives are reported per folder.
/// </summary>
public interface IAssetIndexer
{
    /// <summary>
    /// Scans one watched folder. Unsupported files are counted and skipped, never failed.
    /// A missing or offline folder yields a failed result instead of an exception.
    /// </summary>
    Task<ScanResult> ScanFolderAsync(
        WatchedFolder folder,
        IProgress<ScanProgress>? progress,
        CancellationToken cancellationToken);
}
