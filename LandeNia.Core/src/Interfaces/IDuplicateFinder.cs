using LandeNia.Core.Models;

namespace LandeNia.Core.Interfaces;

/// <summary>
/// Finds duplicate candidates across a library: equal stored size as a cheap
/// pre-filter, then SHA-256 over the file in chunks — happens once per asset and
/// is cached (quick + content hash); assets are never deleted here, that is the
/// caller's decision afterwards.
/// </summary>
public interface IDuplicateFinder
{
    /// <summary>
    /// Hashes only files that share a stored size with another asset (the cheap
    /// pre-filter) — everything unique by size is left untouched. Within each group
    /// whose files do share a size, a quick pre-filter hash (of the first
    /// 64 KiB) narrows the candidates first and the full-content hash runs only on
    /// files that still agree there; assets already carrying a cached hash are not
    /// read again at all.
    /// </summary>
    Task<IReadOnlyList<DuplicateGroup>> FindAsync(long libraryId, CancellationToken cancellationToken = default);
}
