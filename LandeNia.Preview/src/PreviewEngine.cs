/*
 * The preview pipeline behind IPreviewEngine: a cache key per asset, size and renderer version;
 * an in-memory hit, else the file the disk cache already holds, else the first provider that
 * handles the asset (or its custom thumbnail) renders into the path the cache reserves.
 */
using System.Collections.Concurrent;
using LandeNia.Core.Enums;
using LandeNia.Core.Interfaces;
using LandeNia.Core.Models;
using Microsoft.Extensions.Logging;

namespace LandeNia.Preview;

/// <summary>
/// Returns a cached preview or makes one through the first <see cref="IPreviewProvider"/> that
/// can handle the asset; a success marks the asset's preview Ready under its cache key.
/// </summary>
public sealed class PreviewEngine : IPreviewEngine
{
    /// <summary>Part of every cache key: raise it when rendering changes so old thumbnails are re-made.</summary>
    private const int RendererVersion = 1;

    private readonly IReadOnlyList<IPreviewProvider> _providers;
    private readonly IThumbnailCache _cache;
    private readonly ILogger<PreviewEngine> _logger;
    private readonly ConcurrentDictionary<string, PreviewResult> _memory = new();

    public PreviewEngine(IEnumerable<IPreviewProvider> providers, IThumbnailCache cache, ILogger<PreviewEngine> logger)
    {
        _providers = providers.ToList();
        _cache = cache;
        _logger = logger;
    }

    public async Task<PreviewResult> GetOrCreateAsync(Asset asset, int size, CancellationToken cancellationToken)
    {
        var key = _cache.ComputeKey(asset, size, RendererVersion);
        // A memory hit whose file was cleared from disk falls through and is rendered again.
        if (_memory.TryGetValue(key, out var hit) && File.Exists(hit.CachePath))
            return hit;

        PreviewResult result;
        if (_cache.TryGetExisting(key, out var existing) && existing is not null)
        {
            result = PreviewResult.Ok(existing, size, size);
        }
        else
        {
            // A custom thumbnail replaces the file as the source of the preview.
            var source = string.IsNullOrEmpty(asset.CustomThumbnailPath) ? asset.FullPath : asset.CustomThumbnailPath;
            var provider = _providers.FirstOrDefault(p => p.CanHandle(source));
            if (provider is null)
            {
                _logger.LogDebug("No preview provider for {Path}", source);
                return PreviewResult.Failed("unsupported");
            }

            result = await provider.GeneratePreviewAsync(source, new PreviewRequest(size, _cache.ReservePath(key)),
                cancellationToken);
            if (!result.Success) return result;
        }

        _memory[key] = result;
        asset.PreviewStatus = ProcessingStatus.Ready;
        asset.PreviewKey = key;
        return result;
    }

    public void Invalidate(Asset asset, int size)
    {
        var key = _cache.ComputeKey(asset, size, RendererVersion);
        _memory.TryRemove(key, out _);
        _cache.Remove(key);
    }
}
