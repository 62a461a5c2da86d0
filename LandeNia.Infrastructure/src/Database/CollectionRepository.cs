/*
 * Stores named collections and the assets they hold in SQLite, using a new connection per call and
 * returning completed tasks after running synchronously. Name lookup, single and batch linking,
 * unlinking, renaming and deletion each use their own short-lived command. Only the batch add
 * wraps its work in a transaction and checks the cancellation token. Asset counts come from a
 * subquery at read time.
 */
using LandeNia.Core.Interfaces;
using LandeNia.Core.Models;
using Microsoft.Data.Sqlite;

namespace LandeNia.Infrastructure.Database;

public sealed class CollectionRepository : ICollectionRepository
{
    private readonly ISqliteConnectionFactory _factory;
    public CollectionRepository(ISqliteConnectionFactory factory) => _factory = factory;

    public Task<IReadOnlyList<CollectionInfo>> GetAllAsync(CancellationToken ct = default)
    {
        using var connection = _factory.Create();
        using var cmd = connection.CreateCommand();
        // There is no COLLATE clause here, so unlike categories the order follows the name
        // column's own collation; collections without links show a count of 0.
        cmd.CommandText = "SELECT c.id, c.name, (SELECT COUNT(*) FROM collection_assets ca WHERE ca.collection_id = c.id) FROM collections c ORDER BY c.name;";
        var list = new List<CollectionInfo>();
        using var reader = cmd.ExecuteReader();
        while (reader.Read())
            list.Add(new CollectionInfo(reader.GetInt64(0), reader.GetString(1), reader.GetInt32(2)));
        return Task.FromResult<IReadOnlyList<CollectionInfo>>(list);
    }

    public Task<CollectionInfo> CreateOrGetAsync(string name, CancellationToken ct = default)
    {
        // Trimming happens before lookup and insert, so names that differ only by outer whitespace
        // map to one collection.
        name = name.Trim();
        using var connection = _factory.Create();
        using (var check = connection.CreateCommand())
        {
            check.CommandText = "SELECT id, name FROM collections WHERE name = $n LIMIT 1;";
            check.Parameters.AddWithValue("$n", name);
            using var r = check.ExecuteReader();
            // A found collection comes back with a count of 0, not its real number of assets.
            if (r.Read()) return Task.FromResult(new CollectionInfo(r.GetInt64(0), r.GetString(1), 0));
        }
        var now = DbValue.Text(DateTimeOffset.Now);
        using var cmd = connection.CreateCommand();
        cmd.CommandText = "INSERT INTO collections(name, created_at, updated_at) VALUES ($n, $c, $c); SELECT last_insert_rowid();";
        cmd.Parameters.AddWithValue("$n", name);
        cmd.Parameters.AddWithValue("$c", now);
        // ExecuteScalar yields the result of the trailing SELECT, which is the rowid just
        // inserted.
        var id = Convert.ToInt64(cmd.ExecuteScalar());
        return Task.FromResult(new CollectionInfo(id, name, 0));
    }

    public Task AddAssetAsync(long collectionId, long assetId, CancellationToken ct = default)
    {
        using var connection = _factory.Create();
        using var cmd = connection.CreateCommand();
        // Adding an asset that is already in the collection is a silent no-op because of the
        // conflict clause.
        cmd.CommandText = "INSERT INTO collection_assets(collection_id, asset_id) VALUES ($c, $a) ON CONFLICT(collection_id, asset_id) DO NOTHING;";
        cmd.Parameters.AddWithValue("$c", collectionId);
        cmd.Parameters.AddWithValue("$a", assetId);
        cmd.ExecuteNonQuery();
        return Task.CompletedTask;
    }

    public Task<int> AddAssetsAsync(long collectionId, IEnumerable<long> assetIds, CancellationToken ct = default)
    {
        using var connection = _factory.Create();
        // A single transaction makes the batch all-or-nothing: an exception or cancellation before
        // Commit leaves no new links.
        using var tx = connection.BeginTransaction();
        using var cmd = connection.CreateCommand();
        cmd.Transaction = tx;
        cmd.CommandText = "INSERT INTO collection_assets(collection_id, asset_id) VALUES ($c, $a) ON CONFLICT(collection_id, asset_id) DO NOTHING;";
        cmd.Parameters.AddWithValue("$c", collectionId);
        // The collection id is bound once, and only the asset value changes on each iteration of
        // the reused command.
        var assetParam = cmd.Parameters.Add("$a", SqliteType.Integer);
        var added = 0;
        foreach (var id in assetIds)
        {
            ct.ThrowIfCancellationRequested();
            assetParam.Value = id;
            // Duplicates, whether in the input or already stored, add 0 here, so ids 3, 3, 9 with
            // nothing yet linked yield 2.
            added += cmd.ExecuteNonQuery();
        }
        tx.Commit();
        return Task.FromResult(added);
    }

    public Task RemoveAssetAsync(long collectionId, long assetId, CancellationToken ct = default)
    {
        using var connection = _factory.Create();
        using var cmd = connection.CreateCommand();
        // Removing a link that does not exist affects no rows and is not reported.
        cmd.CommandText = "DELETE FROM collection_assets WHERE collection_id = $c AND asset_id = $a;";
        cmd.Parameters.AddWithValue("$c", collectionId);
        cmd.Parameters.AddWithValue("$a", assetId);
        cmd.ExecuteNonQuery();
        return Task.CompletedTask;
    }

    public Task RenameAsync(long collectionId, string name, CancellationToken ct = default)
    {
        using var connection = _factory.Create();
        using var cmd = connection.CreateCommand();
        cmd.CommandText = "UPDATE collections SET name = $n, updated_at = $now WHERE id = $c;";
        // The new name is trimmed as on creation; no check for another collection with the same
        // name happens here.
        cmd.Parameters.AddWithValue("$n", name.Trim());
        cmd.Parameters.AddWithValue("$now", DbValue.Text(DateTimeOffset.Now));
        cmd.Parameters.AddWithValue("$c", collectionId);
        cmd.ExecuteNonQuery();
        return Task.CompletedTask;
    }

    public Task DeleteAsync(long collectionId, CancellationToken ct = default)
    {
        using var connection = _factory.Create();
        using var cmd = connection.CreateCommand();
        // Only the collections row is deleted here; what happens to its collection_assets rows
        // depends on the schema.
        cmd.CommandText = "DELETE FROM collections WHERE id = $c;";
        cmd.Parameters.AddWithValue("$c", collectionId);
        cmd.ExecuteNonQuery();
        return Task.CompletedTask;
    }
}
