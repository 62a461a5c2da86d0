/*
 * Turns raw file-system events into at most one FolderChanged notification per library root per
 * quiet period, using one recursive watcher per root. Watch replaces any earlier set of watchers.
 * Event handlers filter each path by extension and add its root to a shared pending set. A single
 * timer is pushed back on every event and drains that set once activity stops. The lock guards the
 * pending set, the timer and the disposed flag, because watcher callbacks and the timer run on
 * thread-pool threads.
 */
using LandeNia.Core.Common;
using LandeNia.Core.Interfaces;
using Microsoft.Extensions.Logging;

namespace LandeNia.Infrastructure.Watchers;

/// <summary>
/// Watches library folders with <see cref="FileSystemWatcher"/> so changes are
/// reconciled continuously, not just on launch. Events are debounced
/// (bursts of file operations collapse into one notification per root) and filtered to
/// supported formats so unrelated churn is ignored.
///
/// Every notified change raises <see cref="FolderChanged"/> for the whole watched root.
/// </summary>
public sealed class FolderWatcherService : IFolderWatcherService, IDisposable
{
    /// <summary>
    /// This is the quiet period, and each new event restarts it. A burst of copies with gaps under
    /// 800 ms fires once, 800 ms after the last event.
    /// </summary>
    private static readonly TimeSpan Debounce = TimeSpan.FromMilliseconds(800);

    private readonly List<FileSystemWatcher> _watchers = new();
    private readonly Dictionary<string, string> _watchedRoots = new();
    /// <summary>
    /// Comparison ignores case, so the same root queued with different casing collapses into one
    /// notification.
    /// </summary>
    private readonly HashSet<string> _pending = new(StringComparer.OrdinalIgnoreCase);
    private readonly Lock _gate = new();
    private readonly ILogger<FolderWatcherService> _logger;
    private System.Threading.Timer? _timer;
    private bool _disposed;

    public FolderWatcherService(ILogger<FolderWatcherService> logger) => _logger = logger;

    public event EventHandler<string>? FolderChanged;

    public void Watch(IEnumerable<string> folders)
    {
        // Calling Watch again discards all current watchers first, so its argument is the complete
        // list of roots, not an addition.
        Stop();

        foreach (var folder in folders)
        {
            // Folders that do not exist are skipped without logging and are not retried unless
            // Watch is called again.
            if (!Directory.Exists(folder)) continue;
            try
            {
                var watcher = new FileSystemWatcher(folder)
                {
                    IncludeSubdirectories = true,
                    NotifyFilter = NotifyFilters.FileName | NotifyFilters.DirectoryName | NotifyFilters.LastWrite,
                };

                // Each handler captures its own root, so an event deep in a subfolder is reported
                // for the watched root. Renamed passes only the new path.
                watcher.Created += (_, e) => OnActivity(folder, e.FullPath);
                watcher.Deleted += (_, e) => OnActivity(folder, e.FullPath);
                watcher.Changed += (_, e) => OnActivity(folder, e.FullPath);
                watcher.Renamed += (_, e) => OnActivity(folder, e.FullPath);
                watcher.Error += (_, e) =>
                {
                    // A buffer overflow or device hiccup: fall back to a full reconcile.
                    _logger.LogWarning(e.GetException(), "Watcher error for {Folder}; scheduling reconcile", folder);
                    Enqueue(folder);
                };

                // Raising starts only after every handler is attached, so the first events already
                // reach them.
                watcher.EnableRaisingEvents = true;
                _watchers.Add(watcher);
                _watchedRoots[folder] = folder;
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Failed to watch {Folder}", folder);
            }
        }
    }

    private void OnActivity(string root, string fullPath)
    {
        // Ignore non-asset file types, but always react to directories (folder add/remove/rename).
        var ext = Path.GetExtension(fullPath);
        // A path with no extension, such as a directory, always passes; a file whose extension is
        // unsupported is dropped.
        if (ext.Length > 0 && !SupportedFormats.IsSupported(ext)) return;

        Enqueue(root);
    }

    private void Enqueue(string root)
    {
        using (_gate.EnterScope())
        {
            if (_disposed) return;
            _pending.Add(root);
            // The timer is created lazily, once, in a stopped state. Change then re-arms it as a
            // one-shot, so repeated Enqueue calls only postpone the single pending Flush.
            _timer ??= new System.Threading.Timer(Flush, null, Timeout.Infinite, Timeout.Infinite);
            _timer.Change(Debounce, Timeout.InfiniteTimeSpan);
        }
    }

    private void Flush(object? state)
    {
        string[] roots;
        using (_gate.EnterScope())
        {
            // The set is copied and cleared under the lock, and the events are raised outside it.
            // A slow handler therefore does not hold up watcher callbacks, and new activity can
            // queue again meanwhile.
            roots = _pending.ToArray();
            _pending.Clear();
        }

        foreach (var root in roots)
            FolderChanged?.Invoke(this, root);
    }

    public void Stop()
    {
        foreach (var watcher in _watchers)
        {
            try
            {
                // Exceptions during teardown are swallowed so that one failing watcher does not
                // stop the rest from being released.
                watcher.EnableRaisingEvents = false;
                watcher.Dispose();
            }
            catch { }
        }

        _watchers.Clear();
        _watchedRoots.Clear();

        using (_gate.EnterScope())
        {
            // Roots queued by the old watchers are dropped. A Flush that is already armed then
            // finds an empty set and raises nothing.
            _pending.Clear();
        }
    }

    public void Dispose()
    {
        // The flag is set before Stop, so Enqueue rejects any watcher event still in flight during
        // teardown.
        using (_gate.EnterScope()) _disposed = true;
        Stop();
        _timer?.Dispose();
        _timer = null;
    }
}
