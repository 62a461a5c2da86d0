using LandeNia.Core.Models;

namespace LandeNia.Core.Interfaces;

/// <summary>
/// Cache lookup, key derivation, and path reservation for the local preview cache.
/// Keys are derived from the asset, the size and the renderer version.
/// </summary>
public interface IThumbnailCache
{
    string ComputeKey(Asset asset, int size, int rendererVersion);

    bool TryGetExisting(string key, out string? path);

    /// <summary>Returns the path under which output for <paramref name="key"/> is stored.</summary>
    string ReservePath(string key);

    /// <summary>Removes the cached file for <paramref name="key"/> so a future request
    /// re-renders instead of reusing stale output.</summary>
    void Remove(string key);
}
