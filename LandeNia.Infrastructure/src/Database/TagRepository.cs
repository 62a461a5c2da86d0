/*
 * Keeps asset tags in a tags table plus an asset_tags link table, and mirrors each asset's tag
 * names into the assets_fts search table. Tag identity is the trimmed, lower-cased name, so
 * differently cased spellings share one row. AddAsync and RemoveAsync change the links and then
 * call SyncFts inside the same transaction. The search text and the links therefore commit
 * together, or the disposed transaction is rolled back if a step throws.
 */
using LandeNia.Core.Interfaces;
using LandeNia.Core.Models;
using Microsoft.Data.Sqlite;

namespace LandeNia.Infrastructure.Database;

/// <summary>Tags linked to assets by asset id and normalized tag name.</summary>
public sealed class TagRepository : ITagRepository
{
    private readonly ISqliteConnectionFactory _factory;

    public TagRepository(ISqliteConnectionFactory factory) => _factory = factory;

    /// <summary>
    /// The inner joins drop tags with no asset in this library and skip assets flagged missing, so
    /// every returned count is at least 1. Results are sorted by display name.
    /// </summary>
    public Task<IReadOnlyList<TagCount>> GetAllWithCountsAsync(long libraryId, CancellationToken ct = default)
    {
        using var conn = _factory.Create();
        using var cmd = conn.CreateCommand();
        cmd.CommandText =
            "SELECT t.id, t.name, COUNT(at.asset_id) FROM tags t " +
            "JOIN asset_tags at ON at.tag_id = t.id JOIN assets a ON a.id = at.asset_id AND a.library_id = $lib AND a.is_missing = 0 " +
            "GROUP BY t.id, t.name ORDER BY t.name;";
        cmd.Parameters.AddWithValue("$lib", libraryId);

        var list = new List<TagCount>();
        using var r = cmd.ExecuteReader();
        while (r.Read())
            list.Add(new TagCount(r.GetInt64(0), r.GetString(1), r.GetInt32(2)));
        return Task.FromResult<IReadOnlyList<TagCount>>(list);
    }

    public Task<IReadOnlyList<string>> GetForAssetAsync(long assetId, CancellationToken ct = default)
    {
        using var conn = _factory.Create();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = "SELECT t.name FROM tags t JOIN asset_tags at ON at.tag_id = t.id WHERE at.asset_id = $id ORDER BY t.name;";
        cmd.Parameters.AddWithValue("$id", assetId);
        var list = new List<string>();
        using var r = cmd.ExecuteReader();
        while (r.Read()) list.Add(r.GetString(0));
        return Task.FromResult<IReadOnlyList<string>>(list);
    }

    public Task AddAsync(long assetId, string tagName, CancellationToken ct = default)
    {
        var name = tagName.Trim();
        // Blank or whitespace-only names are ignored without opening a connection.
        if (name.Length == 0) return Task.CompletedTask;
        var norm = name.ToLowerInvariant();
        using var conn = _factory.Create();
        using var tx = conn.BeginTransaction();
        long tagId;
        using (var look = conn.CreateCommand())
        {
            look.Transaction = tx;
            // The insert is skipped when the normalized name already exists, so the following
            // SELECT returns the id either way. The display name stays as first written: adding
            // "OAK" after "Oak" reuses the "Oak" row.
            look.CommandText =
                "INSERT INTO tags(name, normalized_name, created_at) VALUES ($n, $norm, $c) " +
                "ON CONFLICT(normalized_name) DO NOTHING; " +
                "SELECT id FROM tags WHERE normalized_name = $norm;";
            look.Parameters.AddWithValue("$n", name);
            look.Parameters.AddWithValue("$norm", norm);
            look.Parameters.AddWithValue("$c", DbValue.Text(DateTimeOffset.Now));
            tagId = Convert.ToInt64(look.ExecuteScalar());
        }
        using (var link = conn.CreateCommand())
        {
            link.Transaction = tx;
            // Adding a tag the asset already has leaves the link table unchanged.
            link.CommandText = "INSERT INTO asset_tags(asset_id, tag_id) VALUES ($a, $t) ON CONFLICT(asset_id, tag_id) DO NOTHING;";
            link.Parameters.AddWithValue("$a", assetId);
            link.Parameters.AddWithValue("$t", tagId);
            link.ExecuteNonQuery();
        }
        SyncFts(conn, tx, assetId);
        tx.Commit();
        return Task.CompletedTask;
    }

    public Task RemoveAsync(long assetId, string tagName, CancellationToken ct = default)
    {
        var norm = tagName.Trim().ToLowerInvariant();
        using var conn = _factory.Create();
        using var tx = conn.BeginTransaction();
        using (var cmd = conn.CreateCommand())
        {
            cmd.Transaction = tx;
            // If no tag has this normalized name, the subquery yields NULL, which matches no row,
            // so nothing is deleted. The tags row itself is kept even when no asset uses it
            // anymore.
            cmd.CommandText = "DELETE FROM asset_tags WHERE asset_id = $a AND tag_id = (SELECT id FROM tags WHERE normalized_name = $norm);";
            cmd.Parameters.AddWithValue("$a", assetId);
            cmd.Parameters.AddWithValue("$norm", norm);
            cmd.ExecuteNonQuery();
        }
        SyncFts(conn, tx, assetId);
        tx.Commit();
        return Task.CompletedTask;
    }

    private static void SyncFts(SqliteConnection conn, SqliteTransaction tx, long assetId)
    {
        using var cmd = conn.CreateCommand();
        cmd.Transaction = tx;
        // Rewrites the tags column of the search row whose rowid equals the asset id. It uses the
        // asset's tag names joined by spaces, or an empty string when the asset has no tags.
        cmd.CommandText =
            "UPDATE assets_fts SET tags = COALESCE((SELECT group_concat(t.name, ' ') FROM asset_tags at JOIN tags t ON t.id = at.tag_id WHERE at.asset_id = $id), '') WHERE rowid = $id;";
        cmd.Parameters.AddWithValue("$id", assetId);
        cmd.ExecuteNonQuery();
    }
}
