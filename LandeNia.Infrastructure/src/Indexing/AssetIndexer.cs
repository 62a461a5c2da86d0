/*
 * Walks one watched folder, turns every supported file into an Asset row and writes the rows in
 * batches. A file not yet indexed is added, one whose size or modified time changed is updated,
 * the rest are unchanged. The free edition's cap stops new files at MaxAssets while known files
 * keep updating. Only after a completed walk are indexed paths that were not seen, and are not on
 * disk elsewhere (a relocated file keeps its folder id), marked missing.
 */
using LandeNia.Core.Common;
using LandeNia.Core.Interfaces;
using LandeNia.Core.Models;
using Microsoft.Extensions.Logging;

namespace LandeNia.Infrastructure.Indexing;

/// <summary>
/// Indexes a watched folder into the asset table. Files on disk are only read, never changed.
/// </summary>
public sealed class AssetIndexer : IAssetIndexer
{
    private const int BatchSize = 200;
    private const int ReportEvery = 50;

    private readonly IAssetRepository _assets;
    private readonly ILicenseService _license;
    private readonly ILogger<AssetIndexer> _logger;

    public AssetIndexer(IAssetRepository assets, ILicenseService license, ILogger<AssetIndexer> logger)
    {
        _assets = assets;
        _license = license;
        _logger = logger;
    }

    public async Task<ScanResult> ScanFolderAsync(WatchedFolder folder, IProgress<ScanProgress>? progress, CancellationToken cancellationToken)
    {
        var result = new ScanResult();
        // A missing or offline root (unplugged drive, unreachable share) gives an empty result and
        // marks nothing missing.
        if (!Directory.Exists(folder.Path))
        {
            _logger.LogWarning("Watched folder {Path} is missing or offline", folder.Path);
            return result;
        }

        var cap = _license.MaxAssets;
        var count = cap is null ? 0 : await _assets.CountAsync(new AssetQuery { LibraryId = folder.LibraryId }, cancellationToken);
        var options = new EnumerationOptions { RecurseSubdirectories = folder.Recursive, IgnoreInaccessible = true };
        var seen = new HashSet<string>(StringComparer.Ordinal);
        var batch = new List<Asset>(BatchSize);
        var processed = 0;

        foreach (var path in Directory.EnumerateFiles(folder.Path, "*", options))
        {
            cancellationToken.ThrowIfCancellationRequested();
            var extension = Path.GetExtension(path).ToLowerInvariant();
            if (!SupportedFormats.IsSupported(extension)) continue;
            seen.Add(path);

            FileInfo info;
            long size;
            try
            {
                info = new FileInfo(path);
                size = info.Length;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                _logger.LogInformation(ex, "Skipped unreadable file {Path}", path);
                continue;
            }

            var modified = new DateTimeOffset(info.LastWriteTimeUtc);
            var existing = await _assets.GetByPathAsync(path, cancellationToken);
            if (existing is null)
            {
                if (cap is { } max && count >= max)
                {
                    result.LimitReached = true;
                    continue;
                }
                count++;
                result.Added++;
            }
            else if (existing.FileSize != size || existing.ModifiedAtFs != modified)
                result.Updated++;
            else
                result.Unchanged++;

            // Unchanged files are written too, so a file that was missing and is back loses the flag.
            batch.Add(new Asset
            {
                LibraryId = folder.LibraryId,
                WatchedFolderId = folder.Id,
                FullPath = path,
                DirectoryPath = Path.GetDirectoryName(path) ?? string.Empty,
                FileName = Path.GetFileName(path),
                Extension = extension,
                FileSize = size,
                CreatedAtFs = new DateTimeOffset(info.CreationTimeUtc),
                ModifiedAtFs = modified,
                IndexedAt = DateTimeOffset.UtcNow,
                AssetType = SupportedFormats.Resolve(extension),
            });
            if (batch.Count >= BatchSize) await FlushAsync(batch, cancellationToken);

            if (++processed % ReportEvery == 0) progress?.Report(new ScanProgress(processed, null, path));
        }

        await FlushAsync(batch, cancellationToken);
        progress?.Report(new ScanProgress(processed, processed, folder.Path));

        var missing = (await _assets.GetPathsUnderFolderAsync(folder.Id, cancellationToken))
            .Where(p => !seen.Contains(p) && !File.Exists(p))
            .ToList();
        if (missing.Count > 0) await _assets.MarkMissingAsync(missing, cancellationToken);
        result.MarkedMissing = missing.Count;

        _logger.LogInformation("Scanned {Path}: {Added} added, {Updated} updated, {Missing} missing",
            folder.Path, result.Added, result.Updated, result.MarkedMissing);
        return result;
    }

    private async Task FlushAsync(List<Asset> batch, CancellationToken cancellationToken)
    {
        if (batch.Count == 0) return;
        await _assets.BulkUpsertAsync(batch, cancellationToken);
        batch.Clear();
    }
}
