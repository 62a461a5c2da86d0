/*
 * Backs the settings page, covering license, updates, display language, theme, watched folders and
 * the thumbnail cache. The constructor fills the license display right away, while InitializeAsync
 * must run before the folder commands, because it supplies the library id they use.
 * InitializeAsync maps the stored language, theme and thumbnail size onto combo-box indexes, then
 * loads the folder list and the cache size. The index change handlers write back to the settings
 * service only after _loaded is set. Folder and thumbnail changes also raise flags that the caller
 * can read.
 */
using System.Collections.ObjectModel;
using LandeNia.App.Localization;
using LandeNia.Core.Interfaces;
using LandeNia.Infrastructure.Storage;
using Avalonia;
using Avalonia.Platform;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace LandeNia.App.ViewModels;

/// <summary>Settings page: language, theme, watched folders, thumbnail cache.</summary>
public sealed partial class SettingsViewModel : ViewModelBase
{
    /// <summary>
    /// Positions match LanguageOptions, so a combo index maps straight to a code; index 0 ("en") is
    /// also the fallback for an unknown stored value.
    /// </summary>
    private static readonly string[] LanguageCodes = ["en", "fr"];
    /// <summary>
    /// Kept in the same order as ThumbnailOptions, so index 1 means 256.
    /// </summary>
    private static readonly int[] ThumbnailSizes = [128, 256, 512];

    private readonly ISettingsService _settings;
    private readonly ILibraryRepository _libraries;
    private readonly IWatchedFolderRepository _folders;
    private readonly LandeNia.App.Services.IFolderPickerService _folderPicker;
    private readonly ILicenseService _license;
    private readonly IUpdateService _update;
    private readonly AppPaths _paths;
    /// <summary>
    /// Set only by InitializeAsync; AddFolderAsync and ReloadFoldersAsync use it, so they depend on
    /// InitializeAsync having run first.
    /// </summary>
    private long _libraryId;
    /// <summary>
    /// Stays false until InitializeAsync has assigned the initial indexes, so the change handlers
    /// ignore those assignments.
    /// </summary>
    private bool _loaded;

    public SettingsViewModel(
        ISettingsService settings,
        ILibraryRepository libraries,
        IWatchedFolderRepository folders,
        LandeNia.App.Services.IFolderPickerService folderPicker,
        ILicenseService license,
        IUpdateService update,
        AppPaths paths)
    {
        _settings = settings;
        _libraries = libraries;
        _folders = folders;
        _folderPicker = folderPicker;
        _license = license;
        _update = update;
        _paths = paths;
        AppVersion = "0.8.0";
        DeviceId = license.DeviceId;
        // The license line is ready before InitializeAsync runs, since it does not depend on the
        // library or settings.
        RefreshLicenseStatus();
    }

    public string AppVersion { get; }
    public string DeviceId { get; }

    /// <summary>License status line for the overview card.</summary>
    [ObservableProperty] private string _licenseStatus = string.Empty;

    /// <summary>True once the license is the full edition.</summary>
    [ObservableProperty] private bool _isFull;

    /// <summary>License key typed by the user.</summary>
    [ObservableProperty] private string _licenseKeyInput = string.Empty;

    /// <summary>Result of the last activation attempt.</summary>
    [ObservableProperty] private string _activationMessage = string.Empty;

    /// <summary>Result of the last update check.</summary>
    [ObservableProperty] private string _updateStatus = string.Empty;

    /// <summary>Supported-file-format summary.</summary>
    public FormatStatusRow[] Formats { get; } =
    [
        new("DXF",       L("Format_Full")),
        new("SVG",       L("Format_Full")),
        new("PSD",       L("Format_Full")),
        new("PDF",       L("Format_Full")),
        new("STL",       L("Format_Full")),
        new("Images",    L("Format_Full")),
        new("OBJ",       L("Format_Full")),
        new("G-code / NC", L("Format_Full")),
        new("AI",        L("Format_Partial")),
        new("EPS",       L("Format_EpsEmbedded")),
        new("TIFF",      L("Format_Full")),
        new("3MF",       L("Format_ThreeMf")),
        new("LightBurn", L("Format_Lightburn")),
        new("CDR",       L("Format_Cdr")),
        new("EZD",       L("Format_Ezd"))
    ];

    /// <summary>Recomputes the license display from the current validation.</summary>
    private void RefreshLicenseStatus()
    {
        var info = _license.Current;
        IsFull = info.IsFull;
        // Any edition other than Trial and Full falls through to the free-edition text.
        LicenseStatus = info.Edition switch
        {
            LicenseEdition.Trial => string.Format(L("License_Trial"), info.ExpiresAt),
            LicenseEdition.Full  => string.Format(L("License_Full"), info.Email),
            _                    => L("License_Free")
        };
    }

    [RelayCommand]
    private void Activate()
    {
        // The key is trimmed, so stray spaces from pasting do not reach activation. The input is
        // cleared only on success, which leaves a mistyped key in place to correct.
        var ok = _license.Activate(LicenseKeyInput.Trim());
        ActivationMessage = L(ok ? "License_Activated" : "License_Invalid");
        if (ok) LicenseKeyInput = string.Empty;
        // Runs after both outcomes, so IsFull and the status line always reflect the service's
        // current state.
        RefreshLicenseStatus();
    }

    [RelayCommand]
    private void Deactivate()
    {
        _license.Deactivate();
        // Clears any earlier "activated" or "invalid" message, which would otherwise contradict
        // the new status.
        ActivationMessage = string.Empty;
        RefreshLicenseStatus();
    }

    [RelayCommand]
    private async Task CheckUpdateAsync()
    {
        // Shown while the check is awaited and replaced when it completes.
        UpdateStatus = L("Update_Checking");
        var result = await _update.CheckForUpdateAsync();
        // Arms are tested in order. A null result counts as up to date, and an error wins over
        // availability. A result that has no update, or that claims one without a manifest, also
        // reads as up to date.
        UpdateStatus = result switch
        {
            null => L("Update_UpToDate"),
            { Error: not null } r => string.Format(L("Update_Failed"), r.Error),
            { IsUpdateAvailable: true, Manifest: { } m } => string.Format(L("Update_Available"), m.Version),
            _ => L("Update_UpToDate")
        };
    }

    /// <summary>All display languages — shown in their own language so they stay recognizable.</summary>
    public string[] LanguageOptions { get; } = ["English", "Français"];

    /// <summary>Supported display themes.</summary>
    public string[] ThemeOptions { get; } = BuildThemeOptions();

    private static string L(string key) => Localizer.Instance[key];

    private static string[] BuildThemeOptions()
    {
        // Labels follow AppTheme.Keys order, so ThemeIndex indexes both arrays. They are localized
        // once, when the property is initialized, so a later language switch does not relabel
        // them.
        var options = AppTheme.Keys.Select(k => L("Theme_" + k)).ToArray();
        // Annotate the default so the user knows what "System" resolves to on this machine.
        var systemVariant = Application.Current?.PlatformSettings?.GetColorValues().ThemeVariant;
        // Without a running application or platform settings, the first entry stays unannotated.
        if (systemVariant is { } variant)
            options[0] += " (" + L(variant == PlatformThemeVariant.Light ? "Theme_Light" : "Theme_Dark") + ")";
        return options;
    }

    public ObservableCollection<WatchedFolderRow> Folders { get; } = [];
    public string[] ThumbnailOptions { get; } = ["128 px", "256 px", "512 px"];

    [ObservableProperty] private int _languageIndex;
    [ObservableProperty] private int _themeIndex;
    [ObservableProperty] private int _thumbnailIndex;
    [ObservableProperty] private string _cacheSizeText = "—";

    /// <summary>True when folders were added/removed (so the caller re-scans).</summary>
    public bool FoldersChanged { get; private set; }

    /// <summary>True when the thumbnail size changed (caches are regenerated on demand).</summary>
    public bool ThumbnailSizeChanged { get; private set; }

    /// <summary>Loads settings plus the watched-folder list and cache size.</summary>
    public async Task InitializeAsync()
    {
        var library = await _libraries.GetOrCreateDefaultAsync();
        _libraryId = library.Id;

        // IndexOf returns -1 for an unrecognized stored value, and Math.Max turns that into 0. For
        // example, a stored "de" shows English, and the stored setting is left as it is.
        LanguageIndex = Math.Max(0, Array.IndexOf(LanguageCodes, _settings.Language));
        ThemeIndex = Math.Max(0, Array.IndexOf(AppTheme.Keys, _settings.Theme));
        ThumbnailIndex = Math.Max(0, Array.IndexOf(ThumbnailSizes, _settings.ThumbnailSize));
        // Set after the three assignments above, so their change handlers return early instead of
        // rewriting settings.
        _loaded = true;

        await ReloadFoldersAsync();
        UpdateCacheSize();
    }

    private async Task ReloadFoldersAsync()
    {
        // The list is rebuilt wholesale from the repository, so row ids always match stored
        // records.
        Folders.Clear();
        foreach (var f in await _folders.GetAllAsync(_libraryId))
            Folders.Add(new WatchedFolderRow(f.Id, f.Path));
    }

    [RelayCommand]
    private async Task AddFolderAsync()
    {
        var path = await _folderPicker.PickFolderAsync();
        // An empty or blank result returns without setting FoldersChanged.
        if (string.IsNullOrWhiteSpace(path)) return;

        // A path that is already watched is not inserted again. FoldersChanged is still set and
        // the list is still reloaded.
        if (await _folders.GetByPathAsync(path) is null)
            await _folders.AddAsync(_libraryId, path, recursive: true);

        FoldersChanged = true;
        await ReloadFoldersAsync();
    }

    [RelayCommand]
    private async Task RemoveFolderAsync(WatchedFolderRow row)
    {
        // A null row is ignored and nothing is flagged.
        if (row is null) return;
        await _folders.RemoveAsync(row.Id);
        FoldersChanged = true;
        await ReloadFoldersAsync();
    }

    [RelayCommand]
    private void ClearCache()
    {
        try
        {
            if (Directory.Exists(_paths.ThumbnailCacheDirectory))
            {
                // The directory is recreated only if it existed before. If the delete throws
                // partway, the exception is swallowed and some files may remain.
                Directory.Delete(_paths.ThumbnailCacheDirectory, recursive: true);
                Directory.CreateDirectory(_paths.ThumbnailCacheDirectory);
            }
        }
        catch { /* best effort */ }
        // Runs whether or not clearing succeeded, so the shown size reflects what is actually left
        // on disk.
        UpdateCacheSize();
    }

    private void UpdateCacheSize()
    {
        long size = 0;
        try
        {
            if (Directory.Exists(_paths.ThumbnailCacheDirectory))
            {
                // Sums every file in every subfolder. If enumeration throws, the bytes counted so
                // far are still displayed.
                foreach (var f in Directory.EnumerateFiles(_paths.ThumbnailCacheDirectory, "*", SearchOption.AllDirectories))
                    size += new FileInfo(f).Length;
            }
        }
        catch { }
        CacheSizeText = FormatSize(size);
    }

    private static string FormatSize(long bytes) => LandeNia.Preview.Providers.MetadataFormat.Size(bytes);

    partial void OnLanguageIndexChanged(int value)
    {
        if (!_loaded) return;
        // The clamp keeps any index in range. For example, -1 becomes 0 ("en") and 5 becomes 1
        // ("fr").
        var code = LanguageCodes[Math.Clamp(value, 0, LanguageCodes.Length - 1)];
        _settings.Language = code;
        // The choice is persisted first, then applied live through the shared localizer.
        Localizer.Instance.SetLanguage(code);
    }

    partial void OnThemeIndexChanged(int value)
    {
        if (!_loaded) return;
        // Clamped like the language index, so an out-of-range value selects the first or last
        // theme key.
        var key = AppTheme.Keys[Math.Clamp(value, 0, AppTheme.Keys.Length - 1)];
        _settings.Theme = key;
        // Applies to every already-open window, including those already displayed.
        if (Application.Current is { } app)
            app.RequestedThemeVariant = AppTheme.Resolve(key);
    }

    partial void OnThumbnailIndexChanged(int value)
    {
        if (!_loaded) return;
        // For example, index 2 stores 512. The flag stays set for the rest of this view model's
        // life.
        _settings.ThumbnailSize = ThumbnailSizes[Math.Clamp(value, 0, ThumbnailSizes.Length - 1)];
        ThumbnailSizeChanged = true;
    }
}
