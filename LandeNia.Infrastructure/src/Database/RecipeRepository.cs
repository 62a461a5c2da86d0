/*
 * Stores and reads laser-cutting recipes in the SQLite recipes table, opening a fresh connection
 * from the shared factory for every call. Reads list one asset's recipes newest first and build
 * each record through Map, which depends on the shared Columns list. Creation trims text, turns
 * blank optional fields into null and returns the input record with its new id and timestamps.
 * Every method runs synchronously and returns an already completed task.
 */
using LandeNia.Core.Interfaces;
using LandeNia.Core.Models;
using Microsoft.Data.Sqlite;

namespace LandeNia.Infrastructure.Database;

/// <summary>Laser-cutting recipes keyed by asset_id.</summary>
public sealed class RecipeRepository : IRecipeRepository
{
    private readonly ISqliteConnectionFactory _factory;

    // Column order must match Map(SqliteDataReader).
    private const string Columns =
        "id, asset_id, name, material, machine, tool, power, speed, passes, notes, photo_path, created_at, updated_at";

    public RecipeRepository(ISqliteConnectionFactory factory) => _factory = factory;

    /// <summary>
    /// Newest change comes first; when two recipes share an updated_at value, the higher id,
    /// meaning the later insert, comes first. An asset with no recipes yields an empty list.
    /// </summary>
    public Task<IReadOnlyList<RecipeInfo>> GetForAssetAsync(long assetId, CancellationToken ct = default)
    {
        using var conn = _factory.Create();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = $"SELECT {Columns} FROM recipes WHERE asset_id = $a ORDER BY updated_at DESC, id DESC;";
        cmd.Parameters.AddWithValue("$a", assetId);

        var list = new List<RecipeInfo>();
        using var r = cmd.ExecuteReader();
        while (r.Read())
            list.Add(Map(r));
        return Task.FromResult<IReadOnlyList<RecipeInfo>>(list);
    }

    public Task<RecipeInfo> CreateAsync(RecipeInfo recipe, CancellationToken ct = default)
    {
        using var conn = _factory.Create();
        using var cmd = conn.CreateCommand();
        var now = DbValue.Text(DateTimeOffset.Now);
        // The insert and last_insert_rowid() run as one command on the same connection, so the
        // scalar read is the id of this row. $c fills both created_at and updated_at, so a new
        // recipe starts with equal timestamps.
        cmd.CommandText = "INSERT INTO recipes(asset_id, name, material, machine, tool, power, speed, passes, notes, photo_path, created_at, updated_at) " +
                          "VALUES ($a, $n, $mat, $mac, $t, $pw, $sp, $pa, $no, $ph, $c, $c); " +
                          "SELECT last_insert_rowid();";
        cmd.Parameters.AddWithValue("$a", recipe.AssetId);
        // Name is trimmed but kept even if empty. The optional fields below differ: TrimToNull
        // turns them into null when blank, so "  " becomes null and " Birch " becomes "Birch".
        cmd.Parameters.AddWithValue("$n", recipe.Name.Trim());
        cmd.Parameters.AddWithValue("$mat", DbValue.OrNull(TrimToNull(recipe.Material)));
        cmd.Parameters.AddWithValue("$mac", DbValue.OrNull(TrimToNull(recipe.Machine)));
        cmd.Parameters.AddWithValue("$t", DbValue.OrNull(TrimToNull(recipe.Tool)));
        cmd.Parameters.AddWithValue("$pw", recipe.Power);
        cmd.Parameters.AddWithValue("$sp", recipe.Speed);
        cmd.Parameters.AddWithValue("$pa", recipe.Passes);
        cmd.Parameters.AddWithValue("$no", DbValue.OrNull(TrimToNull(recipe.Notes)));
        cmd.Parameters.AddWithValue("$ph", DbValue.OrNull(TrimToNull(recipe.PhotoPath)));
        cmd.Parameters.AddWithValue("$c", now);

        var id = Convert.ToInt64(cmd.ExecuteScalar());
        var ts = DateTimeOffset.Now;
        return Task.FromResult(recipe with { Id = id, CreatedAt = ts, UpdatedAt = ts });
    }

    /// <summary>
    /// Deleting an id that does not exist changes no row and raises no error.
    /// </summary>
    public Task DeleteAsync(long recipeId, CancellationToken ct = default)
    {
        using var conn = _factory.Create();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = "DELETE FROM recipes WHERE id = $id;";
        cmd.Parameters.AddWithValue("$id", recipeId);
        cmd.ExecuteNonQuery();
        return Task.CompletedTask;
    }

    private static string? TrimToNull(string? s) => string.IsNullOrWhiteSpace(s) ? null : s.Trim();

    private static RecipeInfo Map(SqliteDataReader r)
    {
        var id = DbValue.ReadLong(r, 0);
        var assetId = DbValue.ReadLong(r, 1);
        var name = r.GetString(2);
        var material = DbValue.ReadStr(r, 3);
        var machine = DbValue.ReadStr(r, 4);
        var tool = DbValue.ReadStr(r, 5);
        var power = r.GetInt32(6);
        var speed = r.GetInt32(7);
        var passes = r.GetInt32(8);
        var notes = DbValue.ReadStr(r, 9);
        var photo = DbValue.ReadStr(r, 10);
        // When ReadDto gives null, the timestamp falls back to DateTimeOffset.MinValue, so the
        // record always carries a value.
        var created = DbValue.ReadDto(r, 11) ?? DateTimeOffset.MinValue;
        var updated = DbValue.ReadDto(r, 12) ?? DateTimeOffset.MinValue;
        return new RecipeInfo(id, assetId, name, material, machine, tool, power, speed, passes, notes, photo, created, updated);
    }
}
