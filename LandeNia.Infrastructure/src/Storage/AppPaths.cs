/*
 * Derives every per-user path from one root folder. By default that root is the local application
 * data folder plus "LandeNia"; any directory can be passed in instead. The default constructor
 * creates that data folder when it is missing (so the root is never relative); otherwise
 * nothing touches the disk until EnsureCreated creates the folders.
 * EnsureCreated can run repeatedly, because CreateDirectory leaves existing folders alone.
 */
namespace LandeNia.Infrastructure.Storage;

/// <summary>
/// Well-known per-user data locations. All LandeNia-local data lives under
/// %LocalAppData%\LandeNia.
/// </summary>
public sealed class AppPaths
{
    public AppPaths()
        : this(Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData,
                Environment.SpecialFolderOption.Create),
            "LandeNia"))
    {
    }

    /// <summary>Uses the given root data directory (e.g. a temp path in tests).</summary>
    public AppPaths(string root)
    {
        RootDirectory = root;
        // The database file sits directly in the root. EnsureCreated creates only the folders,
        // never this file.
        DatabasePath = Path.Combine(root, "landenia.db");
        ThumbnailCacheDirectory = Path.Combine(root, "Cache", "Thumbnails");
        LogsDirectory = Path.Combine(root, "Logs");
    }

    public string RootDirectory { get; }
    public string DatabasePath { get; }
    public string ThumbnailCacheDirectory { get; }
    public string LogsDirectory { get; }

    public void EnsureCreated()
    {
        Directory.CreateDirectory(RootDirectory);
        Directory.CreateDirectory(ThumbnailCacheDirectory);
        Directory.CreateDirectory(LogsDirectory);
    }
}
