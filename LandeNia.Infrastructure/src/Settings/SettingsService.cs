/*
 * Key/value settings stored in a SQLite table, with an in-memory cache in front. The first Get or
 * Set loads every row into the cache under the lock; after that, reads never query the database.
 * Set updates the cache first and then writes the row with an upsert. The typed properties convert
 * values to and from strings and supply defaults when a key is absent.
 */
using LandeNia.Core.Interfaces;
using LandeNia.Infrastructure.Database;

namespace LandeNia.Infrastructure.Settings;

/// <summary>
/// String key/value settings backed by the <c>settings</c> table, with a typed facade
/// for the keys the UI uses. Values are cached after first read.
/// </summary>
public sealed class SettingsService : ISettingsService
{
    /// <summary>
    /// Keys are case-sensitive, so "Theme" and "theme" are separate settings.
    /// </summary>
    private readonly Dictionary<string, string?> _cache = new(StringComparer.Ordinal);
    private readonly Lock _gate = new();
    private readonly ISqliteConnectionFactory _factory;
    /// <summary>
    /// The flag flips once and never resets, so rows changed outside this service are not seen
    /// afterwards.
    /// </summary>
    private bool _loaded;

    public SettingsService(ISqliteConnectionFactory factory) => _factory = factory;

    public string? Get(string key)
    {
        EnsureLoaded();
        using (_gate.EnterScope())
            return _cache.TryGetValue(key, out var v) ? v : null;
    }

    public void Set(string key, string? value)
    {
        EnsureLoaded();
        lock (_gate) _cache[key] = value;

        using var connection = _factory.Create();
        using var cmd = connection.CreateCommand();
        // The upsert keeps one row per key, so repeated Set calls overwrite the row instead of
        // adding more.
        cmd.CommandText = "INSERT INTO settings(key, value) VALUES ($k, $v) ON CONFLICT(key) DO UPDATE SET value = excluded.value;";
        cmd.Parameters.AddWithValue("$k", key);
        cmd.Parameters.AddWithValue("$v", DbValue.OrNull(value));
        cmd.ExecuteNonQuery();
    }

    private void EnsureLoaded()
    {
        using (_gate.EnterScope())
        {
            // The lock is held across the query, so concurrent first calls wait and the table is
            // read only once.
            if (_loaded) return;
            using var connection = _factory.Create();
            using var cmd = connection.CreateCommand();
            cmd.CommandText = "SELECT key, value FROM settings;";
            using var reader = cmd.ExecuteReader();
            while (reader.Read())
                _cache[reader.GetString(0)] = DbValue.ReadStr(reader, 1);
            _loaded = true;
        }
    }

    public string? Language { get => Get(SettingKeys.Language) ?? "en"; set => Set(SettingKeys.Language, value); }
    public string? Theme { get => Get(SettingKeys.Theme) ?? "Light"; set => Set(SettingKeys.Theme, value); }
    /// <summary>
    /// A missing or non-numeric value falls back to 256: "abc" reads as 256, while "128" reads as
    /// 128.
    /// </summary>
    public int ThumbnailSize { get => int.TryParse(Get(SettingKeys.ThumbnailSize), out var n) ? n : 256; set => Set(SettingKeys.ThumbnailSize, value.ToString()); }
    public string? ViewMode { get => Get(SettingKeys.ViewMode) ?? "Grid"; set => Set(SettingKeys.ViewMode, value); }
    public string? SortField { get => Get(SettingKeys.SortField) ?? "Name"; set => Set(SettingKeys.SortField, value); }
    /// <summary>
    /// The value is stored as "1" or "0". Any other stored text, and a missing key, reads as false.
    /// </summary>
    public bool SortDescending { get => Get(SettingKeys.SortDescending) == "1"; set => Set(SettingKeys.SortDescending, value ? "1" : "0"); }
    public bool OnboardingCompleted { get => Get(SettingKeys.OnboardingCompleted) == "1"; set => Set(SettingKeys.OnboardingCompleted, value ? "1" : "0"); }
    public bool TipsSeen { get => Get(SettingKeys.TipsSeen) == "1"; set => Set(SettingKeys.TipsSeen, value ? "1" : "0"); }
}
