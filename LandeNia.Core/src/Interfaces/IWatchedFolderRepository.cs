using LandeNia.Core.Models;

namespace LandeNia.Core.Interfaces;

/// <summary>Persistence for the user's watched folders. Folders are references only;
/// nothing here ever touches the files inside them.</summary>
public interface IWatchedFolderRepository
{
    Task<IReadOnlyList<WatchedFolder>> GetAllAsync(long libraryId, CancellationToken ct = default);

    Task<WatchedFolder> AddAsync(long libraryId, string path, bool recursive = true, CancellationToken ct = default);

    Task<WatchedFolder?> GetByPathAsync(string path, CancellationToken ct = default);

    Task UpdateLastScanAsync(long folderId, DateTimeOffset when, CancellationToken ct = default);

    Task RemoveAsync(long folderId, CancellationToken ct = default);
}
