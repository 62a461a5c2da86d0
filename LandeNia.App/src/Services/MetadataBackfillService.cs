/*
 * Repeatedly fetches batches of assets still lacking metadata, extracts each with the first
 * provider that accepts its path, and stores the result, until a fetch comes back empty or the
 * token is cancelled. A semaphore lets only one pass run per service instance, and a concurrent
 * call returns immediately. Extraction errors become all-null results, so the asset still leaves
 * the worklist. A failure while fetching or saving ends the pass with a logged warning.
 */
using LandeNia.Core.Interfaces;
using Microsoft.Extensions.Logging;

namespace LandeNia.App.Services;

/// <summary>Fills in dimensions/metadata for assets that are still awaiting it.</summary>
public sealed class MetadataBackfillService
{
    private const int BatchSize = 200;
    /// <summary>
    /// Half the processor count, kept between 1 and 4: 8 cores give 4, 2 give 1, 1 gives 1 and 16
    /// give 4.
    /// </summary>
    private static readonly int Parallelism = Math.Clamp(Environment.ProcessorCount / 2, 1, 4);

    private readonly IAssetRepository _assets;
    private readonly IReadOnlyList<IMetadataProvider> _providers;
    private readonly ILogger<MetadataBackfillService> _logger;
    private readonly SemaphoreSlim _oneAtATime = new(1, 1);

    public MetadataBackfillService(
        IAssetRepository assets,
        IEnumerable<IMetadataProvider> providers,
        ILogger<MetadataBackfillService> logger)
    {
        _assets = assets;
        _providers = providers.ToList();
        _logger = logger;
    }

    /// <summary>
    /// Works through the library until no assets remain that are still awaiting metadata.
    /// Returns the number of assets processed (0 if a pass was already running).
    /// </summary>
    public async Task<int> RunAsync(long libraryId, CancellationToken ct = default)
    {
        // A zero timeout makes an overlapping call give up at once rather than queue; an already
        // cancelled token throws here, before the try.
        if (!await _oneAtATime.WaitAsync(0, ct))
            return 0;
        int processed = 0;
        try
        {
            while (!ct.IsCancellationRequested)
            {
                var batch = await _assets.GetAssetsNeedingMetadataAsync(libraryId, BatchSize, ct);
                if (batch.Count == 0) return processed;
                // The whole batch is counted before its items are saved.
                processed += batch.Count;

                await Parallel.ForEachAsync(batch,
                    new ParallelOptions { MaxDegreeOfParallelism = Parallelism, CancellationToken = ct },
                    async (asset, token) =>
                    {
                        var result = await ExtractAsync(asset.FullPath, token);
                        // Persist even a "found nothing" result (all-null), so the asset drops out of the worklist.
                        await _assets.SetMetadataAsync(asset.Id, result, token);
                    });
            }
        }
        catch (OperationCanceledException) { /* stopped */ }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Metadata backfill stopped early");
        }
        finally
        {
            _oneAtATime.Release();
        }
        return processed;
    }

    private async Task<AssetMetadataResult> ExtractAsync(string path, CancellationToken ct)
    {
        // Provider order from the constructor decides which one wins when several accept a path.
        var provider = _providers.FirstOrDefault(p => p.CanHandle(path));
        if (provider is null || !File.Exists(path))
            return new AssetMetadataResult(null, null, null, null, null, null, null, null, null, null);

        try
        {
            return await provider.ExtractAsync(path, ct);
        }
        catch (OperationCanceledException) { throw; }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Metadata extraction failed for {Path}", path);
            return new AssetMetadataResult(null, null, null, null, null, null, null, null, null, null);
        }
    }
}
