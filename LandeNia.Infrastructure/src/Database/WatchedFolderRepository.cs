/*
 * Stores the folders a library watches in the watched_folders table, opening one fresh connection
 * per call. Reads go through Map, whose column indexes follow SelectColumns. AddAsync inserts an
 * enabled folder and builds the returned object from its inputs, and UpdateLastScanAsync stamps a
 * scan time. RemoveAsync deletes the folder together with its asset rows in one transaction.
 */
using LandeNia.Core.Interfaces;
using LandeNia.Core.Models;
using Microsoft.Data.Sqlite;

namespace LandeNia.Infrastructure.Database;

public sealed class WatchedFolderRepository : IWatchedFolderRepository
{
    private readonly ISqliteConnectionFactory _factory;
    private const string SelectColumns = "id, library_id, path, recursive, enabled, last_scan_at, created_at";

    public WatchedFolderRepository(ISqliteConnectionFactory factory) => _factory = factory;

    /// <summary>
    /// Recursive and Enabled are read with DbValue.ReadBool. LastScanAt stays null when ReadDto
    /// gives null, while a null created_at becomes the default DateTimeOffset.
    /// </summary>
    private static WatchedFolder Map(SqliteDataReader r) => new()
    {
        Id = DbValue.ReadLong(r, 0),
        LibraryId = DbValue.ReadLong(r, 1),
        Path = r.GetString(2),
        Recursive = DbValue.ReadBool(r, 3),
        Enabled = DbValue.ReadBool(r, 4),
        LastScanAt = DbValue.ReadDto(r, 5),
        CreatedAt = DbValue.ReadDto(r, 6) ?? default
    };

    public Task<IReadOnlyList<WatchedFolder>> GetAllAsync(long libraryId, CancellationToken ct = default)
    {
        using var conn = _factory.Create();
        using var cmd = conn.CreateCommand();
        // Returns only this library's folders, sorted by path text.
        cmd.CommandText = $"SELECT {SelectColumns} FROM watched_folders WHERE library_id = $lib ORDER BY path;";
        cmd.Parameters.AddWithValue("$lib", libraryId);
        var list = new List<WatchedFolder>();
        using var r = cmd.ExecuteReader();
        while (r.Read()) list.Add(Map(r));
        return Task.FromResult<IReadOnlyList<WatchedFolder>>(list);
    }

    public Task<WatchedFolder?> GetByPathAsync(string path, CancellationToken ct = default)
    {
        using var conn = _factory.Create();
        using var cmd = conn.CreateCommand();
        // Matches the exact path across all libraries and returns the first row found, or null
        // when none matches.
        cmd.CommandText = $"SELECT {SelectColumns} FROM watched_folders WHERE path = $p LIMIT 1;";
        cmd.Parameters.AddWithValue("$p", path);
        using var r = cmd.ExecuteReader();
        return Task.FromResult(r.Read() ? Map(r) : null);
    }

    public Task<WatchedFolder> AddAsync(long libraryId, string path, bool recursive, CancellationToken ct = default)
    {
        var now = DateTimeOffset.Now;
        using var conn = _factory.Create();
        using var cmd = conn.CreateCommand();
        // New folders always start enabled, and the id comes from last_insert_rowid() on the same
        // connection. The returned object is built from the arguments, so LastScanAt is left
        // unset.
        cmd.CommandText =
            "INSERT INTO watched_folders(library_id, path, recursive, enabled, created_at) VALUES ($lib, $p, $rec, 1, $c); SELECT last_insert_rowid();";
        cmd.Parameters.AddWithValue("$lib", libraryId);
        cmd.Parameters.AddWithValue("$p", path);
        cmd.Parameters.AddWithValue("$rec", recursive ? 1 : 0);
        cmd.Parameters.AddWithValue("$c", DbValue.Text(now));
        var id = Convert.ToInt64(cmd.ExecuteScalar());
        return Task.FromResult(new WatchedFolder { Id = id, LibraryId = libraryId, Path = path, Recursive = recursive, Enabled = true, CreatedAt = now });
    }

    public Task UpdateLastScanAsync(long folderId, DateTimeOffset when, CancellationToken ct = default)
    {
        using var conn = _factory.Create();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = "UPDATE watched_folders SET last_scan_at = $t WHERE id = $id;";
        // The scan time is stored as text via DbValue.Text; an unknown id updates no row.
        cmd.Parameters.AddWithValue("$t", DbValue.Text(when));
        cmd.Parameters.AddWithValue("$id", folderId);
        cmd.ExecuteNonQuery();
        return Task.CompletedTask;
    }

    public Task RemoveAsync(long folderId, CancellationToken ct = default)
    {
        using var conn = _factory.Create();
        // Both deletes share one transaction, so the asset rows and the folder row disappear
        // together; if either throws, the transaction is disposed uncommitted and both are rolled
        // back. Asset rows go first so none remain pointing at a removed folder.
        using var tx = conn.BeginTransaction();
        // Asset rows are removed with the folder; original files on disk are untouched.
        using (var del = conn.CreateCommand())
        {
            del.Transaction = tx;
            del.CommandText = "DELETE FROM assets WHERE watched_folder_id = $id;";
            del.Parameters.AddWithValue("$id", folderId);
            del.ExecuteNonQuery();
        }
        using (var rem = conn.CreateCommand())
        {
            rem.Transaction = tx;
            rem.CommandText = "DELETE FROM watched_folders WHERE id = $id;";
            rem.Parameters.AddWithValue("$id", folderId);
            rem.ExecuteNonQuery();
        }
        tx.Commit();
        return Task.CompletedTask;
    }
}
