using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;
using LandeNia.App.ViewModels;
using LandeNia.Core.Enums;
using LandeNia.Core.Interfaces;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using Microsoft.Extensions.Logging;

namespace LandeNia.App.Services;

/// <summary>
/// Drives background thumbnail generation. Rows request their thumbnail when they are realized by
/// the virtualized list; a small pool of workers pulls those requests and fills the item in on the
/// UI thread. A row that already has its thumbnail is skipped, so re-enqueueing a row that scrolls
/// back into view is harmless.
/// </summary>
public sealed class ThumbnailService : IDisposable
{
    private readonly IPreviewEngine _engine;
    private readonly ISettingsService _settings;
    private readonly IAssetRepository _assets;
    private readonly ILogger<ThumbnailService> _logger;

    // Must agree with what the preview panel and "Copy preview" request, or the row cache never hits.
    private int Size => _settings.ThumbnailSize;

    /// <summary>
    /// Unbounded, so Enqueue never blocks and duplicates pile up; workers skip rows already done.
    /// </summary>
    private readonly Channel<AssetItemViewModel> _queue =
        Channel.CreateUnbounded<AssetItemViewModel>(new UnboundedChannelOptions { SingleReader = false });

    private readonly List<Task> _workers = new();
    private readonly CancellationTokenSource _cts = new();

    public ThumbnailService(IPreviewEngine engine, ISettingsService settings, IAssetRepository assets,
        ILogger<ThumbnailService> logger)
    {
        _engine = engine;
        _settings = settings;
        _assets = assets;
        _logger = logger;

        // One core is left for the UI. For example, 1 core gives 2 workers, 8 cores give 6, and 16
        // cores give 6.
        int workers = Math.Clamp(Environment.ProcessorCount - 1, 2, 6);
        for (int i = 0; i < workers; i++)
        {
            _workers.Add(Task.Run(() => WorkerAsync(_cts.Token)));
        }
    }

    /// <summary>Queues a row for thumbnail loading. Safe to call repeatedly.</summary>
    public void Enqueue(AssetItemViewModel item) => _queue.Writer.TryWrite(item);

    /// <summary>Drops a row's thumbnail and regenerates it from the source.</summary>
    public void Refresh(AssetItemViewModel item)
    {
        // Only the cache entry at the current size is dropped.
        _engine.Invalidate(item.Asset, Size);
        item.Thumbnail = null;
        item.ThumbnailRequested = false;
        item.Asset.PreviewStatus = ProcessingStatus.Pending;

        // The failure is persisted, so the rescan has to forget it too or the row comes straight
        // back unresolved. The row is queued once the reset is stored, so a new failure is not undone.
        _ = _assets.ResetPreviewStatusAsync(item.Id).ContinueWith(t =>
        {
            if (t.Exception is { } ex) _logger.LogWarning(ex, "Could not reset preview status for {Path}", item.FullPath);
            Enqueue(item);
        }, TaskScheduler.Default);
    }

    /// <summary>Clears and re-queues the given rows.</summary>
    public void RefreshAll(IEnumerable<AssetItemViewModel> items)
    {
        foreach (AssetItemViewModel item in items)
        {
            item.Thumbnail = null;
            item.ThumbnailRequested = false;
            Enqueue(item);
        }
    }

    private async Task WorkerAsync(CancellationToken ct)
    {
        try
        {
            await foreach (AssetItemViewModel item in _queue.Reader.ReadAllAsync(ct))
            {
                // Failed and Unsupported rows are never retried on scroll-back. Only Refresh
                // resets the status to Pending.
                if (item.Thumbnail != null
                    || item.Asset.PreviewStatus is ProcessingStatus.Failed or ProcessingStatus.Unsupported)
                {
                    continue;
                }

                try
                {
                    var size = Size;
                    var result = await _engine.GetOrCreateAsync(item.Asset, size, ct);
                    if (result != null && result.Success && result.CachePath != null && File.Exists(result.CachePath))
                    {
                        var bitmap = new Bitmap(result.CachePath);
                        // Thumbnail is bound in the UI, so it is set on the UI thread. A zoom change
                        // during the render re-queues the row instead of showing the old size.
                        await Dispatcher.UIThread.InvokeAsync(() => { if (size == Size) item.Thumbnail = bitmap; else Enqueue(item); });
                    }
                    else if (result is null || !result.Success)
                    {
                        await RememberFailureAsync(item, result?.ErrorCode, ct);
                    }
                }
                catch (OperationCanceledException)
                {
                    // Rethrown so cancellation ends the worker through the outer catch instead of
                    // being logged as a failure.
                    throw;
                }
                catch (Exception ex)
                {
                    _logger.LogWarning(ex, "Thumbnail worker failed for {Path}", item.FullPath);
                    await RememberFailureAsync(item, "worker_failed", ct);
                }
            }
        }
        catch (OperationCanceledException)
        {
            // Shutting down.
        }
    }

    /// <summary>
    /// Records a failed thumbnail on the row and in the catalog.
    ///
    /// "unsupported" and "no_embedded_preview" mark the row Unsupported; any other error marks it
    /// Failed. Either way the failure is stored, so a later scan does not try the file again.
    /// </summary>
    private async Task RememberFailureAsync(AssetItemViewModel item, string errorCode, CancellationToken ct)
    {
        // These two codes mean the file cannot have a preview, not that generation broke.
        bool unsupported = errorCode is "unsupported" or "no_embedded_preview";
        ProcessingStatus status = unsupported ? ProcessingStatus.Unsupported : ProcessingStatus.Failed;

        item.Asset.PreviewStatus = status;

        try
        {
            // Errors are logged, not thrown, so one bad write does not stop the worker.
            await _assets.SetPreviewFailedAsync(item.Id, unsupported, ct);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Could not record preview failure for {Path}", item.FullPath);
        }
    }

    public void Dispose()
    {
        // Cancel comes before completing the channel, so workers stop without draining queued
        // rows. The worker tasks are not awaited.
        _cts.Cancel();
        _queue.Writer.TryComplete();
        _cts.Dispose();
    }
}
