/*
 * Reads and writes categories and their asset links in SQLite, opening a fresh connection from the
 * factory for every call and disposing it before returning. Each method runs its commands
 * synchronously and returns an already-completed task, so the cancellation token is checked only
 * inside the asset-adding loop. Adding assets also fills in a missing cover in the same
 * transaction. Asset counts in listings come from a subquery at read time rather than from a
 * stored column.
 */
using LandeNia.Core.Interfaces;
using LandeNia.Core.Models;
using Microsoft.Data.Sqlite;

namespace LandeNia.Infrastructure.Database;

public sealed class CategoryRepository : ICategoryRepository
{
    private readonly ISqliteConnectionFactory _factory;
    public CategoryRepository(ISqliteConnectionFactory factory) => _factory = factory;

    public Task<IReadOnlyList<CategoryInfo>> GetAllAsync(CancellationToken ct = default)
    {
        using var connection = _factory.Create();
        using var cmd = connection.CreateCommand();
        // The count comes from a correlated subquery, so a category with no links reports 0;
        // NOCASE ordering folds ASCII letter case, so "apple" sorts before "Banana".
        cmd.CommandText = "SELECT c.id, c.name, c.cover_asset_id, (SELECT COUNT(*) FROM category_assets ca WHERE ca.category_id = c.id) FROM categories c ORDER BY c.name COLLATE NOCASE;";
        var list = new List<CategoryInfo>();
        using var reader = cmd.ExecuteReader();
        while (reader.Read())
            list.Add(new CategoryInfo(reader.GetInt64(0), reader.GetString(1), reader.GetInt32(3), reader.IsDBNull(2) ? null : reader.GetInt64(2)));
        return Task.FromResult<IReadOnlyList<CategoryInfo>>(list);
    }

    public Task<CategoryInfo> CreateOrGetAsync(string name, CancellationToken ct = default)
    {
        // The trimmed name is used for both lookup and insert, so "  Trips " finds or creates
        // "Trips".
        var trimmed = name.Trim();
        using var connection = _factory.Create();
        using (var check = connection.CreateCommand())
        {
            check.CommandText = "SELECT id, name, cover_asset_id FROM categories WHERE name = $n LIMIT 1;";
            check.Parameters.AddWithValue("$n", trimmed);
            using var r = check.ExecuteReader();
            // An existing row is returned with an asset count of 0 rather than its real count.
            if (r.Read()) return Task.FromResult(new CategoryInfo(r.GetInt64(0), r.GetString(1), 0, r.IsDBNull(2) ? null : r.GetInt64(2)));
        }
        var now = DbValue.Text(DateTimeOffset.Now);
        using var cmd = connection.CreateCommand();
        // The insert and last_insert_rowid run as one command, and ExecuteScalar returns the new
        // id from the final SELECT; created_at and updated_at share one timestamp.
        cmd.CommandText = "INSERT INTO categories(name, created_at, updated_at) VALUES ($n, $c, $c); SELECT last_insert_rowid();";
        cmd.Parameters.AddWithValue("$n", trimmed);
        cmd.Parameters.AddWithValue("$c", now);
        return Task.FromResult(new CategoryInfo(Convert.ToInt64(cmd.ExecuteScalar()), trimmed, 0, null));
    }

    public Task<int> AddAssetsAsync(long categoryId, IEnumerable<long> assetIds, CancellationToken ct = default)
    {
        using var connection = _factory.Create();
        using var tx = connection.BeginTransaction();
        using var cmd = connection.CreateCommand();
        cmd.Transaction = tx;
        // A link that already exists for the (category_id, asset_id) pair is skipped and reports 0
        // affected rows, so added counts only new links.
        cmd.CommandText = "INSERT INTO category_assets(category_id, asset_id) VALUES ($c, $a) ON CONFLICT(category_id, asset_id) DO NOTHING;";
        cmd.Parameters.AddWithValue("$c", categoryId);
        // One command is reused for every id, and only the asset parameter's value changes on each
        // pass.
        var assetParam = cmd.Parameters.Add("$a", SqliteType.Integer);
        var added = 0;
        foreach (var id in assetIds)
        {
            // Cancelling throws before Commit, and disposing the uncommitted transaction discards
            // the links already inserted in this call.
            ct.ThrowIfCancellationRequested();
            assetParam.Value = id;
            // Example: ids 5, 7, 5 where 7 is already linked add 1, 0 and 0, so the method returns
            // 1.
            added += cmd.ExecuteNonQuery();
        }
        // Auto-set cover to the first asset when the category has none.
        using (var cover = connection.CreateCommand())
        {
            cover.Transaction = tx;
            // The cover is the category's link with the lowest rowid, which may predate this
            // batch, and an existing cover is never replaced. With no links at all, the cover
            // stays null but updated_at still changes.
            cover.CommandText = "UPDATE categories SET cover_asset_id = (SELECT asset_id FROM category_assets WHERE category_id = $c ORDER BY rowid LIMIT 1), updated_at = $now WHERE id = $c AND cover_asset_id IS NULL;";
            cover.Parameters.AddWithValue("$c", categoryId);
            cover.Parameters.AddWithValue("$now", DbValue.Text(DateTimeOffset.Now));
            cover.ExecuteNonQuery();
        }
        tx.Commit();
        return Task.FromResult(added);
    }

    public Task SetCoverAsync(long categoryId, long? assetId, CancellationToken ct = default)
    {
        using var connection = _factory.Create();
        using var cmd = connection.CreateCommand();
        cmd.CommandText = "UPDATE categories SET cover_asset_id = $a, updated_at = $now WHERE id = $c;";
        // A null assetId clears the cover through a DBNull binding.
        cmd.Parameters.AddWithValue("$a", DbValue.OrNull(assetId));
        cmd.Parameters.AddWithValue("$now", DbValue.Text(DateTimeOffset.Now));
        cmd.Parameters.AddWithValue("$c", categoryId);
        cmd.ExecuteNonQuery();
        return Task.CompletedTask;
    }

    public Task RenameAsync(long categoryId, string name, CancellationToken ct = default)
    {
        using var connection = _factory.Create();
        using var cmd = connection.CreateCommand();
        cmd.CommandText = "UPDATE categories SET name = $n, updated_at = $now WHERE id = $c;";
        cmd.Parameters.AddWithValue("$n", name.Trim());
        cmd.Parameters.AddWithValue("$now", DbValue.Text(DateTimeOffset.Now));
        cmd.Parameters.AddWithValue("$c", categoryId);
        cmd.ExecuteNonQuery();
        return Task.CompletedTask;
    }

    public Task DeleteAsync(long categoryId, CancellationToken ct = default)
    {
        using var connection = _factory.Create();
        using var cmd = connection.CreateCommand();
        // An unknown id deletes nothing and raises no error.
        cmd.CommandText = "DELETE FROM categories WHERE id = $c;";
        cmd.Parameters.AddWithValue("$c", categoryId);
        cmd.ExecuteNonQuery();
        return Task.CompletedTask;
    }
}
