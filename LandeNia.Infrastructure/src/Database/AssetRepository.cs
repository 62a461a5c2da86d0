/*
 * Reads and writes the rows of a SQLite assets table and turns each row into an Asset. Each public
 * method opens its own connection from the factory, runs its SQL synchronously and returns a task
 * that has already completed. Every row read goes through SelectColumns and Map, which must keep
 * the same column order. Whole-row writes go through UpsertSql and BindUpsert and are keyed on
 * full_path, the same key used by GetByPathAsync, MarkMissingAsync and RelocateAsync. QueryAsync
 * and CountAsync build their WHERE clause with the same ApplyFilters, so a page of results and its
 * total count always apply identical filters.
 */
using System.Text;
using LandeNia.Core.Enums;
using LandeNia.Core.Interfaces;
using LandeNia.Core.Models;
using Microsoft.Data.Sqlite;

namespace LandeNia.Infrastructure.Database;

/// <summary>
/// Implements IAssetRepository with one short-lived connection per call, so the instance holds no
/// connection or transaction between calls.
/// </summary>
public sealed class AssetRepository : IAssetRepository
{
    /// <summary>
    /// Supplies a fresh SqliteConnection for each method; every use disposes the connection at the
    /// end of the call.
    /// </summary>
    private readonly ISqliteConnectionFactory _factory;

    public AssetRepository(ISqliteConnectionFactory factory)
    {
        _factory = factory;
    }

    /// <summary>
    /// The order of these columns sets the ordinals Map reads, from 0 for id to 32 for
    /// dxf_needs_cleaning. Inserting a column anywhere but at the end shifts every index after it
    /// in Map.
    /// </summary>
    private const string SelectColumns =
        "id, library_id, watched_folder_id, full_path, directory_path, file_name, extension, " +
        "file_size, created_at_fs, modified_at_fs, indexed_at, quick_hash, content_hash, mime_type, " +
        "asset_type, width_px, height_px, width_units, height_units, units, page_count, layer_count, " +
        "entity_count, preview_status, preview_key, metadata_status, is_missing, is_favorite, rating, " +
        "last_opened_at, open_count, custom_thumbnail, dxf_needs_cleaning";

    /// <summary>
    /// Re-indexing a known path (the full_path conflict) refreshes only the file-system facts.
    /// Dimensions, preview key, favourite, rating, open count, custom thumbnail and
    /// dxf_needs_cleaning keep their stored values; the hashes are cleared when size or
    /// modified_at_fs changed. A re-seen file is always un-marked missing.
    /// Metadata and preview go back to 'Pending' only when modified_at_fs changed. IS NOT treats
    /// NULL as a value, so a change from NULL to a timestamp also counts.
    /// </summary>
    private const string UpsertSql =
        "INSERT INTO assets(library_id, watched_folder_id, full_path, directory_path, file_name, extension, " +
        "file_size, created_at_fs, modified_at_fs, indexed_at, quick_hash, content_hash, mime_type, " +
        "asset_type, width_px, height_px, width_units, height_units, units, page_count, layer_count, " +
        "entity_count, preview_status, preview_key, metadata_status, is_missing, is_favorite, rating, " +
        "last_opened_at, open_count) " +
        "VALUES ($library_id, $watched_folder_id, $full_path, $directory_path, $file_name, $extension, " +
        "$file_size, $created_at_fs, $modified_at_fs, $indexed_at, $quick_hash, $content_hash, $mime_type, " +
        "$asset_type, $width_px, $height_px, $width_units, $height_units, $units, $page_count, $layer_count, " +
        "$entity_count, $preview_status, $preview_key, $metadata_status, $is_missing, $is_favorite, $rating, " +
        "$last_opened_at, $open_count) " +
        "ON CONFLICT(full_path) DO UPDATE SET " +
        "watched_folder_id=excluded.watched_folder_id, directory_path=excluded.directory_path, " +
        "file_name=excluded.file_name, extension=excluded.extension, file_size=excluded.file_size, " +
        "created_at_fs=excluded.created_at_fs, modified_at_fs=excluded.modified_at_fs, " +
        "indexed_at=excluded.indexed_at, mime_type=excluded.mime_type, asset_type=excluded.asset_type, " +
        "is_missing=0, " +
        "quick_hash = CASE WHEN assets.file_size IS NOT excluded.file_size OR assets.modified_at_fs IS NOT excluded.modified_at_fs THEN NULL ELSE assets.quick_hash END, " +
        "content_hash = CASE WHEN assets.file_size IS NOT excluded.file_size OR assets.modified_at_fs IS NOT excluded.modified_at_fs THEN NULL ELSE assets.content_hash END, " +
        "metadata_status = CASE WHEN assets.modified_at_fs IS NOT excluded.modified_at_fs THEN 'Pending' ELSE assets.metadata_status END, " +
        "preview_status = CASE WHEN assets.modified_at_fs IS NOT excluded.modified_at_fs THEN 'Pending' ELSE assets.preview_status END;";

    /// <summary>
    /// Chooses the ORDER BY text from fixed literals only, so no caller text reaches the SQL and
    /// the result can be interpolated safely into the statement. Any sort value not listed falls
    /// back to file_name. For a descending Size sort the result is "file_size DESC, file_name
    /// COLLATE NOCASE ASC": the name tie-breaker stays ascending whatever the direction.
    /// </summary>
    private static string OrderBy(AssetQuery query)
    {
        string column = query.Sort switch
        {
            AssetSort.Format => "asset_type",
            AssetSort.Size => "file_size",
            AssetSort.Modified => "modified_at_fs",
            AssetSort.Folder => "directory_path",
            AssetSort.LastOpened => "last_opened_at",
            _ => "file_name",
        };
        string direction = query.SortDescending ? "DESC" : "ASC";

        // When the sort is already by name, no second file_name key is added.
        return column == "file_name"
            ? $"file_name COLLATE NOCASE {direction}"
            : $"{column} {direction}, file_name COLLATE NOCASE ASC";
    }

    /// <summary>
    /// Builds an Asset by ordinal, in the order set by SelectColumns. A NULL indexed_at becomes
    /// default(DateTimeOffset). The enum columns pass Unknown or Pending as the default argument.
    /// Path and name columns use GetString directly, so those columns are expected to be non-NULL.
    /// Rating and open count are read as long and then cast to int. For dxf_needs_cleaning, 1 maps
    /// to true and 0 to false; NULL and any other integer map to null.
    /// </summary>
    private static Asset Map(SqliteDataReader r) => new()
    {
        Id = DbValue.ReadLong(r, 0),
        LibraryId = DbValue.ReadLong(r, 1),
        WatchedFolderId = DbValue.ReadLongN(r, 2),
        FullPath = r.GetString(3),
        DirectoryPath = r.GetString(4),
        FileName = r.GetString(5),
        Extension = r.GetString(6),
        FileSize = DbValue.ReadLong(r, 7),
        CreatedAtFs = DbValue.ReadDto(r, 8),
        ModifiedAtFs = DbValue.ReadDto(r, 9),
        IndexedAt = DbValue.ReadDto(r, 10) ?? default,
        QuickHash = DbValue.ReadStr(r, 11),
        ContentHash = DbValue.ReadStr(r, 12),
        MimeType = DbValue.ReadStr(r, 13),
        AssetType = DbValue.ReadEnum<AssetType>(r, 14, AssetType.Unknown),
        WidthPx = DbValue.ReadIntN(r, 15),
        HeightPx = DbValue.ReadIntN(r, 16),
        WidthUnits = DbValue.ReadDblN(r, 17),
        HeightUnits = DbValue.ReadDblN(r, 18),
        Units = DbValue.ReadStr(r, 19),
        PageCount = DbValue.ReadIntN(r, 20),
        LayerCount = DbValue.ReadIntN(r, 21),
        EntityCount = DbValue.ReadIntN(r, 22),
        PreviewStatus = DbValue.ReadEnum<ProcessingStatus>(r, 23, ProcessingStatus.Pending),
        PreviewKey = DbValue.ReadStr(r, 24),
        MetadataStatus = DbValue.ReadEnum<ProcessingStatus>(r, 25, ProcessingStatus.Pending),
        IsMissing = DbValue.ReadBool(r, 26),
        IsFavorite = DbValue.ReadBool(r, 27),
        Rating = (int)DbValue.ReadLong(r, 28),
        LastOpenedAt = DbValue.ReadDto(r, 29),
        OpenCount = (int)DbValue.ReadLong(r, 30),
        CustomThumbnailPath = DbValue.ReadStr(r, 31),
        DxfNeedsCleaning = DbValue.ReadIntN(r, 32) switch
        {
            1 => true,
            0 => false,
            _ => null,
        },
    };

    /// <summary>
    /// Binds all 30 insert parameters for one asset. Enums are bound by name, bools as 1 or 0, and
    /// timestamps through DbValue.Text. custom_thumbnail and dxf_needs_cleaning are absent from the
    /// insert, so a new row gets the table's value for them.
    /// </summary>
    private static void BindUpsert(SqliteCommand cmd, Asset a)
    {
        // BulkUpsertAsync binds the same command again for each row. Without this Clear, the
        // second row would add a second set of parameters with the same names.
        cmd.Parameters.Clear();
        Add("$library_id", a.LibraryId);
        Add("$watched_folder_id", a.WatchedFolderId);
        Add("$full_path", a.FullPath);
        Add("$directory_path", a.DirectoryPath);
        Add("$file_name", a.FileName);
        Add("$extension", a.Extension);
        Add("$file_size", a.FileSize);
        Add("$created_at_fs", DbValue.Text(a.CreatedAtFs));
        Add("$modified_at_fs", DbValue.Text(a.ModifiedAtFs));
        Add("$indexed_at", DbValue.Text(a.IndexedAt));
        Add("$quick_hash", a.QuickHash);
        Add("$content_hash", a.ContentHash);
        Add("$mime_type", a.MimeType);
        // Stored as the enum name. CountByTypeAsync counts any name it cannot parse as Unknown, so
        // renaming an enum member changes how existing rows are grouped.
        Add("$asset_type", a.AssetType.ToString());
        Add("$width_px", a.WidthPx);
        Add("$height_px", a.HeightPx);
        Add("$width_units", a.WidthUnits);
        Add("$height_units", a.HeightUnits);
        Add("$units", a.Units);
        Add("$page_count", a.PageCount);
        Add("$layer_count", a.LayerCount);
        Add("$entity_count", a.EntityCount);
        Add("$preview_status", a.PreviewStatus.ToString());
        Add("$preview_key", a.PreviewKey);
        Add("$metadata_status", a.MetadataStatus.ToString());
        // Written as 0 or 1 to match the is_missing = 0 and is_missing = 1 tests in the queries.
        Add("$is_missing", a.IsMissing ? 1 : 0);
        Add("$is_favorite", a.IsFavorite ? 1 : 0);
        Add("$rating", a.Rating);
        Add("$last_opened_at", DbValue.Text(a.LastOpenedAt));
        Add("$open_count", a.OpenCount);

        // Every value goes through DbValue.OrNull before it is bound, nullable ints and strings
        // included.
        void Add(string n, object? v) => cmd.Parameters.AddWithValue(n, DbValue.OrNull(v));
    }

    /// <summary>
    /// Returns up to limit rows whose metadata is still Pending and whose file is not missing.
    /// SetMetadataAsync changes a row to Ready, which takes it out of later batches.
    /// </summary>
    public Task<IReadOnlyList<Asset>> GetAssetsNeedingMetadataAsync(long libraryId, int limit, CancellationToken ct = default)
    {
        using SqliteConnection conn = _factory.Create();
        using SqliteCommand cmd = conn.CreateCommand();
        cmd.CommandText =
            $"SELECT {SelectColumns} FROM assets WHERE library_id = $lib AND is_missing = 0 " +
            "AND metadata_status = 'Pending' ORDER BY id LIMIT $limit;";
        cmd.Parameters.AddWithValue("$lib", libraryId);
        cmd.Parameters.AddWithValue("$limit", limit);

        List<Asset> list = new();
        using SqliteDataReader r = cmd.ExecuteReader();
        while (r.Read())
        {
            list.Add(Map(r));
        }

        return Task.FromResult((IReadOnlyList<Asset>)list);
    }

    /// <summary>
    /// Overwrites every dimension column with the values in result, NULL included, and always sets
    /// metadata_status to Ready. This is the step that removes a row from
    /// GetAssetsNeedingMetadataAsync.
    /// </summary>
    public Task SetMetadataAsync(long assetId, AssetMetadataResult result, CancellationToken ct = default)
    {
        using SqliteConnection conn = _factory.Create();
        using SqliteCommand cmd = conn.CreateCommand();
        cmd.CommandText =
            "UPDATE assets SET width_px = $wpx, height_px = $hpx, width_units = $wu, height_units = $hu, " +
            "units = $units, page_count = $pages, layer_count = $layers, entity_count = $entities, " +
            "dxf_needs_cleaning = $dxf, metadata_status = 'Ready' WHERE id = $id;";
        cmd.Parameters.AddWithValue("$wpx", DbValue.OrNull(result.WidthPx));
        cmd.Parameters.AddWithValue("$hpx", DbValue.OrNull(result.HeightPx));
        cmd.Parameters.AddWithValue("$wu", DbValue.OrNull(result.WidthUnits));
        cmd.Parameters.AddWithValue("$hu", DbValue.OrNull(result.HeightUnits));
        cmd.Parameters.AddWithValue("$units", DbValue.OrNull(result.Units));
        cmd.Parameters.AddWithValue("$pages", DbValue.OrNull(result.PageCount));
        cmd.Parameters.AddWithValue("$layers", DbValue.OrNull(result.LayerCount));
        cmd.Parameters.AddWithValue("$entities", DbValue.OrNull(result.EntityCount));
        // Turns a nullable bool into 1, 0 or NULL, the same encoding that Map decodes.
        cmd.Parameters.AddWithValue("$dxf", DbValue.OrNull(result.DxfNeedsCleaning is { } b ? (b ? 1 : 0) : null));
        cmd.Parameters.AddWithValue("$id", assetId);
        cmd.ExecuteNonQuery();
        return Task.CompletedTask;
    }

    /// <summary>
    /// The flag selects between the two end states: Unsupported when true, Failed otherwise.
    /// </summary>
    public Task SetPreviewFailedAsync(long assetId, bool unsupported, CancellationToken ct = default)
        => WritePreviewStatus(assetId, unsupported ? ProcessingStatus.Unsupported : ProcessingStatus.Failed);

    /// <summary>
    /// Puts the row back to Pending.
    /// </summary>
    public Task ResetPreviewStatusAsync(long assetId, CancellationToken ct = default)
        => WritePreviewStatus(assetId, ProcessingStatus.Pending);

    /// <summary>
    /// Stores the status by name, as Map expects. An id with no matching row updates nothing and
    /// raises no error.
    /// </summary>
    private Task WritePreviewStatus(long assetId, ProcessingStatus status)
    {
        using SqliteConnection conn = _factory.Create();
        using SqliteCommand cmd = conn.CreateCommand();
        cmd.CommandText = "UPDATE assets SET preview_status = $s WHERE id = $id;";
        cmd.Parameters.AddWithValue("$s", status.ToString());
        cmd.Parameters.AddWithValue("$id", assetId);
        cmd.ExecuteNonQuery();
        return Task.CompletedTask;
    }

    /// <summary>
    /// Passing null clears custom_thumbnail. UpsertSql never writes this column, so re-indexing
    /// leaves the value in place.
    /// </summary>
    public Task SetCustomThumbnailAsync(long assetId, string? imagePath, CancellationToken ct = default)
    {
        using SqliteConnection conn = _factory.Create();
        using SqliteCommand cmd = conn.CreateCommand();
        cmd.CommandText = "UPDATE assets SET custom_thumbnail = $p WHERE id = $id;";
        cmd.Parameters.AddWithValue("$p", DbValue.OrNull(imagePath));
        cmd.Parameters.AddWithValue("$id", assetId);
        cmd.ExecuteNonQuery();
        return Task.CompletedTask;
    }

    /// <summary>
    /// Matches the whole stored path through the full_path column, the same key the upsert
    /// conflicts on.
    /// </summary>
    public Task<Asset?> GetByPathAsync(string fullPath, CancellationToken ct = default)
    {
        using SqliteConnection conn = _factory.Create();
        using SqliteCommand cmd = conn.CreateCommand();
        cmd.CommandText =
            $"SELECT {SelectColumns} FROM assets WHERE full_path = $p LIMIT 1;";
        cmd.Parameters.AddWithValue("$p", fullPath);
        using SqliteDataReader r = cmd.ExecuteReader();
        // When there is no row, Read returns false and the task yields null.
        return Task.FromResult(r.Read() ? Map(r) : null);
    }

    /// <summary>
    /// Looks up the row by primary key and returns null when the id is not found.
    /// </summary>
    public Task<Asset?> GetByIdAsync(long id, CancellationToken ct = default)
    {
        using SqliteConnection conn = _factory.Create();
        using SqliteCommand cmd = conn.CreateCommand();
        cmd.CommandText =
            $"SELECT {SelectColumns} FROM assets WHERE id = $id LIMIT 1;";
        cmd.Parameters.AddWithValue("$id", id);
        using SqliteDataReader r = cmd.ExecuteReader();
        return Task.FromResult(r.Read() ? Map(r) : null);
    }

    /// <summary>
    /// Runs the upsert and then a SELECT in the same command text. The id is looked up by full_path
    /// rather than taken from an insert rowid, because when the ON CONFLICT branch runs it updates
    /// the existing row instead of inserting a new one.
    /// </summary>
    public Task<long> UpsertAsync(Asset asset, CancellationToken ct = default)
    {
        using SqliteConnection conn = _factory.Create();
        using SqliteCommand cmd = conn.CreateCommand();
        // The SELECT reuses the $full_path parameter that BindUpsert has already bound.
        cmd.CommandText = UpsertSql + " SELECT id FROM assets WHERE full_path = $full_path;";
        BindUpsert(cmd, asset);
        // Returns the row id, for a new row as for an updated one.
        return Task.FromResult(Convert.ToInt64(cmd.ExecuteScalar()));
    }

    /// <summary>
    /// Writes all the assets inside one transaction with a single reused command. Cancellation is
    /// checked before each row. If cancellation or any failure throws, Commit is never reached, and
    /// disposing the transaction rolls back every row written so far. An empty sequence commits an
    /// empty transaction.
    /// </summary>
    public Task BulkUpsertAsync(IEnumerable<Asset> assets, CancellationToken ct = default)
    {
        using SqliteConnection conn = _factory.Create();
        using SqliteTransaction tx = conn.BeginTransaction();
        using SqliteCommand cmd = conn.CreateCommand();
        // Microsoft.Data.Sqlite requires a command to name the connection's open transaction; a
        // command without it throws instead of running.
        cmd.Transaction = tx;
        cmd.CommandText = UpsertSql;

        foreach (Asset a in assets)
        {
            ct.ThrowIfCancellationRequested();
            BindUpsert(cmd, a);
            cmd.ExecuteNonQuery();
        }

        // Until this Commit, none of the upserts can be seen outside this connection.
        tx.Commit();
        return Task.CompletedTask;
    }

    /// <summary>Builds the shared WHERE clause for query + count from a filter set.</summary>
    private static void ApplyFilters(StringBuilder sql, SqliteCommand cmd, AssetQuery q)
    {
        // The always-true start lets each filter below append " AND ..." without tracking whether
        // it is the first condition.
        sql.Append(" WHERE 1=1");

        if (q.LibraryId is { } lib)
        {
            sql.Append(" AND library_id = $lib");
            cmd.Parameters.AddWithValue("$lib", lib);
        }

        // MissingOnly takes precedence over IncludeMissing. If both are false, only present files
        // are returned. With IncludeMissing true and MissingOnly false, no is_missing condition is
        // added.
        if (q.MissingOnly)
        {
            sql.Append(" AND is_missing = 1");
        }
        else if (!q.IncludeMissing)
        {
            sql.Append(" AND is_missing = 0");
        }

        if (q.AssetType is { } type)
        {
            sql.Append(" AND asset_type = $type");
            cmd.Parameters.AddWithValue("$type", type.ToString());
        }

        if (q.ModifiedAfter is { } since)
        {
            // The bound is inclusive, so a file modified exactly at the cutoff is included.
            sql.Append(" AND modified_at_fs >= $since");
            // Stored times are UTC text, so the cutoff is compared in UTC too.
            cmd.Parameters.AddWithValue("$since", DbValue.Text(since.ToUniversalTime()));
        }

        // Both size bounds are inclusive. If MinSize is greater than MaxSize, no row can match.
        if (q.MinSize is { } minSize)
        {
            sql.Append(" AND file_size >= $minSize");
            cmd.Parameters.AddWithValue("$minSize", minSize);
        }

        if (q.MaxSize is { } maxSize)
        {
            sql.Append(" AND file_size <= $maxSize");
            cmd.Parameters.AddWithValue("$maxSize", maxSize);
        }

        // The longest edge is the larger of the width and the height. For example, a 1200×300
        // asset has a longest edge of 1200, so it passes a minimum of 1000.
        if (q.MinLongestEdgePx is { } minEdge)
        {
            // NULL dimensions count as 0 so assets without dimensions pass "no minimum".
            sql.Append(" AND MAX(COALESCE(width_px, 0), COALESCE(height_px, 0)) >= $minEdge");
            cmd.Parameters.AddWithValue("$minEdge", minEdge);
        }

        if (q.MaxLongestEdgePx is { } maxEdge)
        {
            // "Maximum" excludes assets with no dimensions at all — they can't satisfy a size constraint.
            sql.Append(" AND width_px IS NOT NULL AND MAX(COALESCE(width_px, 0), COALESCE(height_px, 0)) <= $maxEdge");
            cmd.Parameters.AddWithValue("$maxEdge", maxEdge);
        }

        if (q.WatchedFolderId is { } wf)
        {
            sql.Append(" AND watched_folder_id = $wf");
            cmd.Parameters.AddWithValue("$wf", wf);
        }

        // Only true adds a condition; both null and false leave favourites unfiltered.
        if (q.FavoritesOnly == true)
        {
            sql.Append(" AND is_favorite = 1");
        }

        // The tag is trimmed and lowercased before it is compared with normalized_name, so "
        // Chairs " looks up "chairs".
        if (!string.IsNullOrWhiteSpace(q.TagName))
        {
            sql.Append(" AND id IN (SELECT at.asset_id FROM asset_tags at JOIN tags t ON t.id = at.tag_id " +
                       "WHERE t.normalized_name = $tag)");
            cmd.Parameters.AddWithValue("$tag", q.TagName.Trim().ToLowerInvariant());
        }

        // Collection and category filters both use an id IN subquery on their link tables, so an
        // asset linked more than once is still returned only once.
        if (q.CollectionId is { } col)
        {
            sql.Append(" AND id IN (SELECT asset_id FROM collection_assets WHERE collection_id = $col)");
            cmd.Parameters.AddWithValue("$col", col);
        }

        if (q.CategoryId is { } cat)
        {
            sql.Append(" AND id IN (SELECT asset_id FROM category_assets WHERE category_id = $cat)");
            cmd.Parameters.AddWithValue("$cat", cat);
        }

        if (!string.IsNullOrWhiteSpace(q.SearchText))
        {
            // The result is null only when the text contains no letter or digit, for example "--".
            string? match = BuildFtsMatch(q.SearchText);
            if (match is not null)
            {
                // FTS5 handles word-level (and type-ahead) search far faster than a LIKE scan. Every
                // meaningful token can be a prefix, so multi-word queries behave like "all of these words,
                // in any order".
                sql.Append(" AND id IN (SELECT rowid FROM assets_fts WHERE assets_fts MATCH $q)");
                cmd.Parameters.AddWithValue("$q", match);
            }
            else
            {
                // Pure punctuation input has no usable tokens — use a substring match for it.
                sql.Append(" AND (file_name LIKE $like OR full_path LIKE $like)");
                // This path is reached only for text without letters or digits. "--" becomes the
                // pattern "%--%", which is tested against both the file name and the full path.
                cmd.Parameters.AddWithValue("$like", "%" + q.SearchText.Trim() + "%");
            }
        }
    }

    /// <summary>
    /// Builds an FTS5 MATCH expression from free text: the text is split into letter/digit runs (so "Chair-01"
    /// searches as the tokens "chair" and "01") and each token becomes a prefix term joined with implicit AND.
    /// Returns <c>null</c> when there's nothing searchable, so callers can fall back to a substring match.
    /// </summary>
    private static string? BuildFtsMatch(string text)
    {
        // Collects the finished MATCH terms in input order; their string.Join below produces the
        // implicit AND.
        List<string> terms = new();
        StringBuilder token = new();

        // Called at each separator and once after the loop. A run of separators such as "a--b"
        // flushes an empty token in between, and that empty token is skipped.
        void Flush()
        {
            if (token.Length > 0)
            {
                // The trailing * makes each term a prefix match, so typing "cha" already finds
                // "chair".
                // Quoted, so a token such as AND, OR or NOT is a word, not an operator.
                terms.Add("\"" + token + "\"*");
            }

            // Clears the buffer so the next run of letters and digits starts a new token.
            token.Clear();
        }

        foreach (char c in text)
        {
            // Tests one UTF-16 char at a time, so any char that is not a letter or digit ends the
            // current token.
            if (char.IsLetterOrDigit(c))
            {
                token.Append(c);
            }
            else
            {
                Flush();
            }
        }

        // Emits a final token when the text ends in a letter or digit. For example, "Chair-01"
        // would otherwise lose "01". The result is "\"Chair\"* \"01\"*".
        Flush();
        return terms.Count > 0 ? string.Join(' ', terms) : null;
    }

    /// <summary>
    /// Builds the statement in this order: SELECT, then the filters, then ORDER BY, then LIMIT and
    /// OFFSET. ApplyFilters adds its parameters to cmd while the SQL is being built, and the
    /// command text is assigned only once the statement is complete.
    /// </summary>
    public Task<IReadOnlyList<Asset>> QueryAsync(AssetQuery query, CancellationToken ct = default)
    {
        using SqliteConnection conn = _factory.Create();
        using SqliteCommand cmd = conn.CreateCommand();

        StringBuilder sql = new("SELECT " + SelectColumns + " FROM assets");
        ApplyFilters(sql, cmd, query);
        // The ORDER BY text is interpolated because OrderBy returns only fixed column names. The
        // page size and offset are bound as parameters.
        sql.Append($" ORDER BY {OrderBy(query)} LIMIT $limit OFFSET $offset;");
        cmd.Parameters.AddWithValue("$limit", query.Limit);
        cmd.Parameters.AddWithValue("$offset", query.Offset);
        cmd.CommandText = sql.ToString();

        List<Asset> list = new();
        using SqliteDataReader r = cmd.ExecuteReader();
        while (r.Read())
        {
            list.Add(Map(r));
        }

        return Task.FromResult((IReadOnlyList<Asset>)list);
    }

    /// <summary>
    /// Uses the same filters as QueryAsync but no ORDER BY or paging, so the result is the total
    /// number of matching rows across all pages. COUNT returns a 64-bit value, which
    /// Convert.ToInt32 narrows.
    /// </summary>
    public Task<int> CountAsync(AssetQuery query, CancellationToken ct = default)
    {
        using SqliteConnection conn = _factory.Create();
        using SqliteCommand cmd = conn.CreateCommand();

        StringBuilder sql = new("SELECT COUNT(*) FROM assets");
        ApplyFilters(sql, cmd, query);
        cmd.CommandText = sql.ToString();

        return Task.FromResult(Convert.ToInt32(cmd.ExecuteScalar()));
    }

    /// <summary>
    /// Returns the full_path values of present files in one watched folder. These are the keys that
    /// MarkMissingAsync and the upsert match on.
    /// </summary>
    public Task<IReadOnlyList<string>> GetPathsUnderFolderAsync(long folderId, CancellationToken ct = default)
    {
        using SqliteConnection conn = _factory.Create();
        using SqliteCommand cmd = conn.CreateCommand();
        cmd.CommandText = "SELECT full_path FROM assets WHERE watched_folder_id = $id AND is_missing = 0;";
        cmd.Parameters.AddWithValue("$id", folderId);

        List<string> paths = new();
        using SqliteDataReader r = cmd.ExecuteReader();
        while (r.Read())
        {
            paths.Add(r.GetString(0));
        }

        return Task.FromResult((IReadOnlyList<string>)paths);
    }

    /// <summary>
    /// Flags each listed path as missing within one transaction, leaving all the other data in the
    /// row unchanged. A path with no row is skipped without an error. An empty sequence commits
    /// without changing anything.
    /// </summary>
    public Task MarkMissingAsync(IEnumerable<string> fullPaths, CancellationToken ct = default)
    {
        using SqliteConnection conn = _factory.Create();
        using SqliteTransaction tx = conn.BeginTransaction();
        using SqliteCommand cmd = conn.CreateCommand();
        cmd.Transaction = tx;
        cmd.CommandText = "UPDATE assets SET is_missing = 1 WHERE full_path = $p;";
        // The parameter is created once with a text type, and only its Value changes on each pass.
        SqliteParameter p = cmd.Parameters.Add("$p", SqliteType.Text);

        foreach (string path in fullPaths)
        {
            p.Value = path;
            cmd.ExecuteNonQuery();
        }

        tx.Commit();
        return Task.CompletedTask;
    }

    /// <summary>
    /// Counts present assets per stored type name. A type with no rows is left out of the
    /// dictionary rather than stored as 0.
    /// </summary>
    public Task<IReadOnlyDictionary<AssetType, int>> CountByTypeAsync(long libraryId, CancellationToken ct = default)
    {
        using SqliteConnection conn = _factory.Create();
        using SqliteCommand cmd = conn.CreateCommand();
        cmd.CommandText =
            "SELECT asset_type, COUNT(*) FROM assets WHERE library_id = $lib AND is_missing = 0 GROUP BY asset_type;";
        cmd.Parameters.AddWithValue("$lib", libraryId);

        Dictionary<AssetType, int> map = new();
        using SqliteDataReader r = cmd.ExecuteReader();
        while (r.Read())
        {
            // A NULL type or a name the enum does not define is counted as Unknown.
            AssetType type = Enum.TryParse<AssetType>(r.IsDBNull(0) ? null : r.GetString(0), out AssetType parsed)
                ? parsed
                : AssetType.Unknown;
            // Several raw values can map to Unknown, so counts are added rather than assigned. For
            // example, 3 rows of an unknown name plus 2 NULL rows give Unknown = 5;
            // GetValueOrDefault supplies the starting 0.
            map[type] = map.GetValueOrDefault(type) + r.GetInt32(1);
        }

        return Task.FromResult((IReadOnlyDictionary<AssetType, int>)map);
    }

    /// <summary>
    /// The increment happens inside the UPDATE, so there is no separate read before the write.
    /// last_opened_at is replaced with when, stored in the text form that Map reads back.
    /// </summary>
    public Task IncrementOpenCountAsync(long assetId, DateTimeOffset when, CancellationToken ct = default)
    {
        using SqliteConnection conn = _factory.Create();
        using SqliteCommand cmd = conn.CreateCommand();
        cmd.CommandText =
            "UPDATE assets SET open_count = open_count + 1, last_opened_at = $t WHERE id = $id;";
        cmd.Parameters.AddWithValue("$t", DbValue.Text(when));
        cmd.Parameters.AddWithValue("$id", assetId);
        cmd.ExecuteNonQuery();
        return Task.CompletedTask;
    }

    /// <summary>
    /// Stores the flag as 1 or 0, matching the is_favorite = 1 test in ApplyFilters.
    /// </summary>
    public Task SetFavoriteAsync(long assetId, bool favorite, CancellationToken ct = default)
    {
        using SqliteConnection conn = _factory.Create();
        using SqliteCommand cmd = conn.CreateCommand();
        cmd.CommandText = "UPDATE assets SET is_favorite = $f WHERE id = $id;";
        cmd.Parameters.AddWithValue("$f", favorite ? 1 : 0);
        cmd.Parameters.AddWithValue("$id", assetId);
        cmd.ExecuteNonQuery();
        return Task.CompletedTask;
    }

    /// <summary>
    /// Deletes the row by id; an id with no row has no effect.
    /// </summary>
    public Task DeleteAsync(long assetId, CancellationToken ct = default)
    {
        using SqliteConnection conn = _factory.Create();
        using SqliteCommand cmd = conn.CreateCommand();
        cmd.CommandText = "DELETE FROM assets WHERE id = $id;";
        cmd.Parameters.AddWithValue("$id", assetId);
        cmd.ExecuteNonQuery();
        return Task.CompletedTask;
    }

    /// <summary>
    /// Moves an existing record to a new path while keeping its id, rating, favourite flag and
    /// other stored values, and clears its missing flag.
    /// </summary>
    public Task RelocateAsync(long assetId, string newFullPath, CancellationToken ct = default)
    {
        using SqliteConnection conn = _factory.Create();
        using SqliteCommand cmd = conn.CreateCommand();
        // A row the scan already made for the found path gives way, so the located record takes it over.
        cmd.CommandText = "DELETE FROM assets WHERE full_path = $p AND id <> $id; " +
            "UPDATE assets SET full_path = $p, directory_path = $d, file_name = $f, is_missing = 0 WHERE id = $id;";
        // The DELETE has to run before the UPDATE: the upsert conflicts on full_path, so a second
        // row holding the same path would block the change.
        cmd.Parameters.AddWithValue("$p", newFullPath);
        // For "/a/b/c.dxf" this gives directory "/a/b" and file name "c.dxf". A root path returns
        // null from GetDirectoryName, and that null is stored as an empty string.
        cmd.Parameters.AddWithValue("$d", Path.GetDirectoryName(newFullPath) ?? string.Empty);
        cmd.Parameters.AddWithValue("$f", Path.GetFileName(newFullPath));
        cmd.Parameters.AddWithValue("$id", assetId);
        cmd.ExecuteNonQuery();
        return Task.CompletedTask;
    }

    /// <summary>
    /// Zero-byte files are excluded in the outer query, and the results are ordered by size so that
    /// rows of equal size come next to each other. For example, with sizes 10, 10 and 20 only the
    /// two 10-byte rows are returned.
    /// </summary>
    public Task<IReadOnlyList<Asset>> GetDuplicateCandidatesAsync(long libraryId, CancellationToken ct = default)
    {
        using SqliteConnection conn = _factory.Create();
        using SqliteCommand cmd = conn.CreateCommand();
        // Only files whose size appears more than once can possibly be content-identical — this turns a
        // potential full-library hash into a much smaller candidate set.
        cmd.CommandText =
            $"SELECT {SelectColumns} FROM assets WHERE library_id = $lib AND is_missing = 0 AND file_size > 0 " +
            "AND file_size IN (SELECT file_size FROM assets WHERE library_id = $lib AND is_missing = 0 " +
            "GROUP BY file_size HAVING COUNT(*) > 1) ORDER BY file_size;";
        cmd.Parameters.AddWithValue("$lib", libraryId);

        List<Asset> list = new();
        using SqliteDataReader r = cmd.ExecuteReader();
        while (r.Read())
        {
            list.Add(Map(r));
        }

        return Task.FromResult((IReadOnlyList<Asset>)list);
    }

    /// <summary>
    /// contentHash may be null, which lets a row hold only a quick hash. UpsertSql clears both
    /// hashes again when the size or modified time changes.
    /// </summary>
    public Task SetHashesAsync(long assetId, string quickHash, string? contentHash, CancellationToken ct = default)
    {
        using SqliteConnection conn = _factory.Create();
        using SqliteCommand cmd = conn.CreateCommand();
        cmd.CommandText =
            "UPDATE assets SET quick_hash = $q, content_hash = $c WHERE id = $id;";
        cmd.Parameters.AddWithValue("$q", DbValue.OrNull(quickHash));
        cmd.Parameters.AddWithValue("$c", DbValue.OrNull(contentHash));
        cmd.Parameters.AddWithValue("$id", assetId);
        cmd.ExecuteNonQuery();
        return Task.CompletedTask;
    }
}
