namespace LandeNia.Core.Interfaces;

/// <summary>
/// Watches watched-folder paths via FileSystemWatcher and reports which absolute
/// directory changed, so the app only rescans watched folders (debounced).
/// </summary>
public interface IFolderWatcherService : IDisposable
{
    /// <summary>Fires with the watched folder's absolute path.</summary>
    event EventHandler<string>? FolderChanged;

    /// <summary>(Re)creates one watcher per path. Unreadable/missing paths are skipped.</summary>
    void Watch(IEnumerable<string> folders);

    /// <summary>Stops and disposes every active watcher.</summary>
    void Stop();
}
