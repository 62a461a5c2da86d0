/*
 * Maps an asset plus render settings to a hex key, and maps that key to a PNG path in a sharded
 * cache folder. Callers compute a key and check TryGetExisting. On a miss, they write the rendered
 * image to the path ReservePath returns. Remove deletes a single entry. Entries whose inputs
 * changed are otherwise left on disk, since new keys simply address new files.
 */
using LandeNia.Core.Interfaces;
using LandeNia.Core.Models;
using LandeNia.Infrastructure.Storage;
using System.Security.Cryptography;
using System.Text;

namespace LandeNia.Infrastructure.ThumbnailCache;

/// <summary>
/// Disk-backed cache keyed by a hash of (absolute path, file size, modified time,
/// renderer version, requested size). Changing any of those inputs yields a new key,
/// so stale PNGs are never served for a modified source file.
/// </summary>
public sealed class FileSystemThumbnailCache : IThumbnailCache
{
    private readonly string _root;

    public FileSystemThumbnailCache(AppPaths paths)
    {
        _root = paths.ThumbnailCacheDirectory;
    }

    public string ComputeKey(Asset asset, int size, int rendererVersion)
    {
        // A missing modified time contributes 0, so such an asset is keyed only by its other
        // fields.
        var mod = asset.ModifiedAtFs?.ToUnixTimeMilliseconds() ?? 0;
        var input = $"{asset.FullPath}|{asset.FileSize}|{mod}|r{rendererVersion}|s{size}";
        var custom = asset.CustomThumbnailPath;
        // A custom thumbnail adds its path and last write time to the input, so replacing that
        // file changes the key.
        if (!string.IsNullOrEmpty(custom)) input += $"|c{custom}|{CustomStamp(custom)}";
        var hash = SHA256.HashData(Encoding.UTF8.GetBytes(input));
        // The key is 64 lowercase hex characters, and PathForKey takes its first two as the shard
        // folder name.
        return Convert.ToHexStringLower(hash);
    }

    // Cheap liveness stamp so a re-rendered custom thumbnail invalidates the cache.
    private static long CustomStamp(string path)
    {
        try
        {
            var info = new FileInfo(path);
            // A missing or unreadable file stamps 0, so key computation still succeeds.
            return info.Exists ? info.LastWriteTimeUtc.ToFileTimeUtc() : 0;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return 0; }
    }

    public bool TryGetExisting(string key, out string path)
    {
        path = PathForKey(key);
        return File.Exists(path);
    }

    public string ReservePath(string key)
    {
        var path = PathForKey(key);
        // Only the shard folder is created here; writing the PNG is up to the caller.
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        return path;
    }

    public void Remove(string key)
    {
        try
        {
            var path = PathForKey(key);
            if (File.Exists(path)) File.Delete(path);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }

    // Sharded by the first two hex characters to keep directory sizes reasonable.
    private string PathForKey(string key) =>
        Path.Combine(_root, key[..2], key + ".png");
}
