/*
 * Builds one pooled, shared-cache, read-write-create connection string for the database path and
 * hands out already opened connections, which the caller owns and must dispose.
 */
using LandeNia.Infrastructure.Storage;
using Microsoft.Data.Sqlite;

namespace LandeNia.Infrastructure.Database;

public interface ISqliteConnectionFactory
{
    SqliteConnection Create();
}

// Per-operation opens with WAL journaling.
public sealed class SqliteConnectionFactory : ISqliteConnectionFactory
{
    private readonly string _connectionString;

    public SqliteConnectionFactory(AppPaths paths)
    {
        _connectionString = new SqliteConnectionStringBuilder
        {
            DataSource = paths.DatabasePath,
            Mode = SqliteOpenMode.ReadWriteCreate,
            Cache = SqliteCacheMode.Shared,
            Pooling = true
        }.ToString();
    }

    public SqliteConnection Create()
    {
        var conn = new SqliteConnection(_connectionString);
        conn.Open();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = "PRAGMA journal_mode=WAL;PRAGMA synchronous=NORMAL;PRAGMA foreign_keys=ON;PRAGMA busy_timeout=5000;";
        cmd.ExecuteNonQuery();
        return conn;
    }
}
