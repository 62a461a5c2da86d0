/*
 * Finds groups of byte-identical files in a library by narrowing candidates in three passes: same
 * size, then a SHA-256 of the leading bytes, then a SHA-256 of the whole file. Each hash is
 * computed only when the asset lacks one. It is then written to the asset and to the repository,
 * so later runs reuse it. Files whose hash fails are logged and left out of every group.
 */
using System.Security.Cryptography;
using LandeNia.Core.Interfaces;
using LandeNia.Core.Models;
using Microsoft.Extensions.Logging;

namespace LandeNia.Infrastructure.Duplicates;

/// <summary>
/// Staged hash search for duplicates:
/// 1) group by exact size (fast, metadata only);
/// 2) groups of 2+ files — quick hash of the first 64 KB (cached in the database);
/// 3) groups of 2+ after the quick stage — full SHA-256 (cached); groups by full hash are the duplicates.
/// </summary>
public sealed class DuplicateFinder : IDuplicateFinder
{
    /// <summary>
    /// Upper bound, in bytes, of the leading slice read for the quick hash.
    /// </summary>
    private const int QuickHashBytes = 64 * 1024;

    private readonly IAssetRepository _assets;
    private readonly ILogger<DuplicateFinder> _logger;

    public DuplicateFinder(IAssetRepository assets, ILogger<DuplicateFinder> logger)
    {
        _assets = assets;
        _logger = logger;
    }

    /// <summary>
    /// Returns one DuplicateGroup per full hash shared by two or more candidates. For example, with
    /// three 100-byte files and one 200-byte file, the 200-byte file is dropped at once and only
    /// the three are hashed. Grouping restarts for each size, so files of different sizes never
    /// share a group.
    /// </summary>
    public async Task<IReadOnlyList<DuplicateGroup>> FindAsync(long libraryId, CancellationToken ct)
    {
        var candidates = await _assets.GetDuplicateCandidatesAsync(libraryId, ct);
        var groups = new List<DuplicateGroup>();

        foreach (var sizeGroup in candidates.GroupBy(a => a.FileSize))
        {
            ct.ThrowIfCancellationRequested();
            var bySize = sizeGroup.ToList();
            if (bySize.Count < 2)
            {
                continue;
            }

            // Stage 2: quick hash.
            var byQuick = new Dictionary<string, List<Asset>>();
            foreach (var asset in bySize)
            {
                var quick = await EnsureQuickHash(asset, ct);
                if (quick is null)
                {
                    // A file that cannot be read drops out here, so a size group can fall below
                    // two members and yield nothing.
                    continue;
                }
                if (!byQuick.TryGetValue(quick, out var list))
                {
                    byQuick[quick] = list = new List<Asset>();
                }
                list.Add(asset);
            }

            // Stage 3: full hash only for groups that survived the quick stage.
            foreach (var quickGroup in byQuick.Values.Where(g => g.Count > 1))
            {
                var byContent = new Dictionary<string, List<Asset>>();
                foreach (var asset in quickGroup)
                {
                    var full = await EnsureContentHash(asset, ct);
                    if (full is null)
                    {
                        continue;
                    }
                    if (!byContent.TryGetValue(full, out var list))
                    {
                        byContent[full] = list = new List<Asset>();
                    }
                    list.Add(asset);
                }

                // Files whose quick hashes match but whose full hashes differ end up in separate
                // groups, and each group is kept only if it has two or more members.
                foreach (var (hash, files) in byContent.Where(kv => kv.Value.Count > 1))
                {
                    groups.Add(new DuplicateGroup(hash, files));
                }
            }
        }

        return groups;
    }

    /// <summary>
    /// Returns the cached quick hash when present. Otherwise it hashes the bytes from one read of
    /// at most QuickHashBytes and stores the result, returning null on any exception.
    /// </summary>
    private async Task<string?> EnsureQuickHash(Asset asset, CancellationToken ct)
    {
        if (!string.IsNullOrEmpty(asset.QuickHash))
        {
            return asset.QuickHash;
        }

        try
        {
            await using var fs = File.OpenRead(asset.FullPath);
            var buffer = new byte[QuickHashBytes];
            var read = await fs.ReadAsync(buffer, ct);
            var hash = Convert.ToHexStringLower(SHA256.HashData(buffer.AsSpan(0, read)));
            asset.QuickHash = hash;
            // Passes the asset's current content hash alongside the new quick hash.
            await _assets.SetHashesAsync(asset.Id, hash, asset.ContentHash, ct);
            return hash;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Quick hash failed for {Path}", asset.FullPath);
            return null;
        }
    }

    /// <summary>
    /// Same caching pattern as EnsureQuickHash, but the whole file is hashed; it is called only for
    /// assets whose quick hash matched another's.
    /// </summary>
    private async Task<string?> EnsureContentHash(Asset asset, CancellationToken ct)
    {
        if (!string.IsNullOrEmpty(asset.ContentHash))
        {
            return asset.ContentHash;
        }

        try
        {
            await using var fs = File.OpenRead(asset.FullPath);
            // Hashes the stream as it reads, so the file is never loaded into memory whole.
            var bytes = await SHA256.HashDataAsync(fs, ct);
            var hash = Convert.ToHexStringLower(bytes);
            asset.ContentHash = hash;
            // Passes the asset's current quick hash alongside the new content hash.
            await _assets.SetHashesAsync(asset.Id, asset.QuickHash, hash, ct);
            return hash;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Content hash failed for {Path}", asset.FullPath);
            return null;
        }
    }
}
