/*
 * Keeps, for each file extension, a list of external application paths, a display name for each
 * path and one default. All three live in one Store, serialized as JSON under a single settings
 * key. The Store is loaded once in the constructor. Each change edits it under _gate and then
 * calls Save, which writes the whole store and only logs a failure, so memory and settings can
 * differ until a later save succeeds. Extensions are normalized to a lowercase dotted form before
 * every lookup, and paths compare without regard to case.
 */
using System.Diagnostics;
using System.Text.Json;
using LandeNia.Core.Interfaces;
using LandeNia.Core.Models;
using Microsoft.Extensions.Logging;

namespace LandeNia.Infrastructure.OpenWith;

/// <summary>The app's own "Open with" registry (owner's decision, layered with ADR-0010):
/// the user adds any installed application to a file type's list once; one star picks
/// a default. Stored as a named setting, no migration. Apps can be removed.</summary>
public sealed class OpenWithService : IOpenWithService
{
    private const string SettingKey = "open_with";
    private readonly ISettingsService _settings;
    private readonly ILogger<OpenWithService> _logger;
    private readonly Store _store;
    /// <summary>
    /// Every read and write of the Store's plain dictionaries goes through this lock.
    /// </summary>
    private readonly Lock _gate = new();

    public OpenWithService(ISettingsService settings, ILogger<OpenWithService> logger)
    {
        _settings = settings;
        _logger = logger;
        _store = Load(settings);
    }

    public IReadOnlyList<ExternalApp> GetAppsFor(string extension)
    {
        var ext = Normalize(extension);
        lock (_gate)
        {
            if (!_store.ByExt.TryGetValue(ext, out var paths)) return [];
            var defaultPath = _store.Defaults.GetValueOrDefault(ext);
            // The default comes first and the rest follow by name, ignoring case; a path with no
            // stored name shows its file name without extension.
            return paths
                .Select(p => new ExternalApp(_store.Names.GetValueOrDefault(p, Path.GetFileNameWithoutExtension(p)), p))
                .OrderByDescending(a => string.Equals(a.Path, defaultPath, StringComparison.OrdinalIgnoreCase))
                .ThenBy(a => a.Name, StringComparer.CurrentCultureIgnoreCase)
                .ToList();
        }
    }

    public ExternalApp? GetDefaultFor(string extension)
    {
        var ext = Normalize(extension);
        lock (_gate)
        {
            // A stored empty default counts as no default.
            if (!_store.Defaults.TryGetValue(ext, out var path) || string.IsNullOrEmpty(path)) return null;
            return new ExternalApp(_store.Names.GetValueOrDefault(path, Path.GetFileNameWithoutExtension(path)), path);
        }
    }

    public ExternalApp AddApp(string extension, string exePath, string? friendlyName = null)
    {
        var ext = Normalize(extension);
        // The version-info read runs before the lock is taken.
        var name = string.IsNullOrWhiteSpace(friendlyName) ? FriendlyName(exePath) : friendlyName.Trim();
        lock (_gate)
        {
            // Names is keyed by path alone, so adding the same exe for another extension with a
            // new name renames it everywhere.
            _store.Names[exePath] = name;
            if (!_store.ByExt.TryGetValue(ext, out var list))
                _store.ByExt[ext] = list = [];
            if (!list.Contains(exePath, StringComparer.OrdinalIgnoreCase))
                list.Add(exePath);
            // TryAdd keeps an existing default: after adding a.exe and then b.exe for ".txt",
            // a.exe stays the default.
            _store.Defaults.TryAdd(ext, exePath); // first app added becomes the default
            Save();
        }
        return new ExternalApp(name, exePath);
    }

    public void SetDefault(string extension, string appPath)
    {
        var ext = Normalize(extension);
        lock (_gate)
        {
            // Only a path already listed for the extension can become the default; any other path
            // is a silent no-op with no save.
            if (_store.ByExt.TryGetValue(ext, out var list)
                && list.Contains(appPath, StringComparer.OrdinalIgnoreCase))
            {
                _store.Defaults[ext] = appPath;
                Save();
            }
        }
    }

    public void RemoveApp(string extension, string appPath)
    {
        var ext = Normalize(extension);
        lock (_gate)
        {
            if (_store.ByExt.TryGetValue(ext, out var list))
                list.RemoveAll(p => string.Equals(p, appPath, StringComparison.OrdinalIgnoreCase));
            if (_store.Defaults.TryGetValue(ext, out var def)
                && string.Equals(def, appPath, StringComparison.OrdinalIgnoreCase))
            {
                var remaining = _store.ByExt.GetValueOrDefault(ext);
                // Falls back to the first remaining path in insertion order, not the first one by
                // name. An emptied list removes the default but stays in ByExt.
                if (remaining is { Count: > 0 }) _store.Defaults[ext] = remaining[0];
                else _store.Defaults.Remove(ext);
            }
            // Saves even when nothing matched.
            Save();
        }
    }

    private static string Normalize(string extension)
    {
        var ext = extension.Trim().ToLowerInvariant();
        // Example: " TXT " becomes ".txt" and "md" becomes ".md"; whitespace-only input becomes an
        // empty key.
        return ext.Length == 0 ? ext : (ext[0] == '.' ? ext : "." + ext);
    }

    private static string FriendlyName(string exePath)
    {
        try
        {
            // Tries FileDescription, then ProductName, then the file name; any exception, such as
            // a missing file, falls back to the file name.
            var info = FileVersionInfo.GetVersionInfo(exePath);
            var name = info.FileDescription;
            if (string.IsNullOrWhiteSpace(name)) name = info.ProductName;
            if (string.IsNullOrWhiteSpace(name)) name = Path.GetFileNameWithoutExtension(exePath);
            return name.Trim();
        }
        catch { return Path.GetFileNameWithoutExtension(exePath); }
    }

    private void Save()
    {
        try { _settings.Set(SettingKey, JsonSerializer.Serialize(_store)); }
        catch (Exception ex) { _logger.LogWarning(ex, "Could not persist Open With registry"); }
    }

    private static Store Load(ISettingsService settings)
    {
        try
        {
            var raw = settings.Get(SettingKey);
            if (!string.IsNullOrWhiteSpace(raw))
                return JsonSerializer.Deserialize<Store>(raw) ?? new Store();
        }
        catch { }
        // Missing, blank or unreadable JSON gives an empty Store, and the next Save overwrites the
        // stored value.
        return new Store();
    }

    private sealed class Store
    {
        /// <summary>
        /// Path to display name, shared by every extension.
        /// </summary>
        public Dictionary<string, string> Names { get; set; } = new(StringComparer.OrdinalIgnoreCase);
        public Dictionary<string, List<string>> ByExt { get; set; } = new(StringComparer.OrdinalIgnoreCase);
        public Dictionary<string, string> Defaults { get; set; } = new(StringComparer.OrdinalIgnoreCase);
    }
}
