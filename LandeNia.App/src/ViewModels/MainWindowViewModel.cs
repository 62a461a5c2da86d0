/*
 * Runs the main window of the asset library. It keeps the sidebar selection, the filter-bar
 * dropdowns, the search text and the sort state, turns them into an AssetQuery, and fills the
 * Assets grid from the repositories on a background thread. Choosing a sidebar entry, changing a
 * dropdown or typing a search all lead to RefreshAsync. That method rebuilds the filter chips,
 * runs the query again and updates the sidebar counts; the Duplicates entry and the category grid
 * take their own paths. Selecting an asset loads its metadata, tags, recipes, open-with apps and
 * import targets, and each load drops its result if the selection has moved on. InitializeAsync
 * must run first, because most loads return early while the library id is still zero; folder scans
 * run one at a time behind the IsScanning flag.
 */
using System.Collections.ObjectModel;
using LandeNia.App.Localization;
using LandeNia.App.Services;
using LandeNia.Core.Enums;
using LandeNia.Core.Interfaces;
using LandeNia.Core.Models;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Input.Platform;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;

namespace LandeNia.App.ViewModels;

public sealed partial class MainWindowViewModel : ViewModelBase
{
    /// <summary>
    /// Repositories and services come in through the constructor and are never reassigned; every
    /// data call in the view model goes through these fields.
    /// </summary>
    private readonly ILibraryRepository _libraries;
    private readonly IWatchedFolderRepository _folders;
    private readonly IAssetRepository _assets;
    private readonly IAssetIndexer _indexer;
    private readonly ITagRepository _tagRepo;
    private readonly ICollectionRepository _collectionRepo;
    private readonly ICategoryRepository _categoryRepo;
    private readonly IRecipeRepository _recipeRepo;
    private readonly IDuplicateFinder _duplicateFinder;
    private readonly IFolderWatcherService _watcher;
    private readonly ISettingsService _settings;
    private readonly IPlatformShellService _shell;
    private readonly ILicenseService _license;
    private readonly IOpenWithService _openWith;
    private readonly IInstalledAppScanner _appScanner;
    private readonly IFolderPickerService _folderPicker;
    private readonly IThumbnailPickerService _thumbnailPicker;
    private readonly ThumbnailService _thumbnails;
    private readonly MetadataBackfillService _metadataBackfill;
    /// <summary>
    /// Copied into a list once. LoadMetadataAsync takes the first provider whose CanHandle accepts
    /// a path, so the registration order decides which provider wins when two can read the same
    /// format.
    /// </summary>
    private readonly IReadOnlyList<IMetadataProvider> _metadataProviders;
    private readonly ILogger<MainWindowViewModel> _logger;

    /// <summary>
    /// Stays zero until InitializeAsync resolves the default library. RefreshAsync,
    /// ReloadSidebarDataAsync and LoadCategoriesAsync all return at once while it is zero, so
    /// nothing is queried before then.
    /// </summary>
    private long _libraryId;
    /// <summary>
    /// ScanFolderAsync creates a new source for each scan, and its finally block disposes it and
    /// sets it back to null. When no scan is running, CancelScan finds null and does nothing.
    /// </summary>
    private CancellationTokenSource? _scanCts;
    /// <summary>Counts RefreshAsync calls, so a slower earlier query never replaces a newer grid.</summary>
    private int _refreshGeneration;

    /// <summary>
    /// RebuildOpenWith sets this after refilling OpenWithApps, so the panel hides the list when the
    /// asset's extension has no linked apps.
    /// </summary>
    [ObservableProperty]
    private bool _hasOpenWithApps;

    /// <summary>
    /// Holds the photo queued for the recipe being composed. Each change re-raises the pill name
    /// and the flag; ClearRecipePhoto and ResetRecipeForm set it back to null.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(NewRecipePhotoName))]
    [NotifyPropertyChangedFor(nameof(HasNewRecipePhoto))]
    private string? _newRecipePhotoPath;

    /// <summary>
    /// True while browsing the category grid; false in the Files view.
    /// Drives the toolbar/filter bar.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsFilesView))]
    private bool _isCategoriesView;
    /// <summary>
    /// Set when a category card is opened and read by CurrentQuery as CategoryId. It is a plain
    /// field, so changing it refreshes nothing by itself. It is cleared when a sidebar entry is
    /// chosen, when the category chip is removed, when all filters are cleared and when the
    /// category is deleted.
    /// </summary>
    private long? _activeCategoryId;
    /// <summary>
    /// Kept only for the category chip label. RebuildFilterChips shows that chip only when both
    /// this name and the id are set.
    /// </summary>
    private string? _activeCategoryName;

    /// <summary>
    /// The single active sidebar filter that CurrentQuery reads. The four per-list selections below
    /// feed into it through ActivateSidebar; its change handler starts the refresh.
    /// </summary>
    [ObservableProperty] private SidebarItemViewModel? _selectedSidebarItem;

    /// <summary>
    /// Each sidebar list binds its own selection. After ActivateSidebar, at most one of these four
    /// is non-null, so two lists never show a highlighted entry at once.
    /// </summary>
    [ObservableProperty] private SidebarItemViewModel? _selectedLibraryItem;
    [ObservableProperty] private SidebarItemViewModel? _selectedFormatItem;
    [ObservableProperty] private SidebarItemViewModel? _selectedCollectionItem;
    [ObservableProperty] private SidebarItemViewModel? _selectedTagItem;
    /// <summary>
    /// Re-entry guard for ActivateSidebar. While it is set, any nested activation from the per-list
    /// change handlers is ignored.
    /// </summary>
    private bool _sidebarSync;

    /// Extension shown under the format dropdown — e.g. "SVG".
    public string SelectedExtensionUpper
        => SelectedAsset?.Asset.Extension.TrimStart('.').ToUpperInvariant() ?? string.Empty;

    /// Name of the queued recipe photo, for the small pill next to the add button.
    public string NewRecipePhotoName =>
        string.IsNullOrEmpty(NewRecipePhotoPath) ? string.Empty : Path.GetFileName(NewRecipePhotoPath);
    /// <summary>
    /// Derived from NewRecipePhotoPath; the attribute on that field raises this flag when the path
    /// changes.
    /// </summary>
    public bool HasNewRecipePhoto => !string.IsNullOrEmpty(NewRecipePhotoPath);

    /// Inverse of <see cref="IsCategoriesView"/>, bound directly by the grid's
    /// IsVisible (no value converter needed).
    public bool IsFilesView => !IsCategoriesView;

    /// <summary>
    /// Shows the edition enum name as it stands. RefreshLicenseCard raises this again whenever the
    /// licence service reports a change.
    /// </summary>
    public string LicenseTierLabel => _license.Current.Edition.ToString();

    /// <summary>
    /// Read straight from the licence service on each binding pass; it is re-raised after a licence
    /// change.
    /// </summary>
    public bool ShowRevalidationBanner => _license.RevalidationRequired;
    public string RevalidationMessage => L("License_RevalidationRequired");

    /// <summary>
    /// The usage bar shows only while the licence caps the library (the free edition).
    /// </summary>
    public bool ShowUsageBar => _license.MaxAssets is not null;

    /// Asset count vs the license cap — "847 / 5 000" on Free, "847" on Pro.
    public string UsageText
    {
        // With a cap, N0 uses the current culture's group separator. For example, 847 assets and a
        // cap of 5000 give "847 / 5,000" in English. With no cap, the localised Usage_Unlimited
        // format receives the count as its only argument.
        get
        {
            var max = _license.MaxAssets;
            return max is { } cap
                ? $"{TotalAssetCount:N0} / {cap:N0}"
                : string.Format(L("Usage_Unlimited"), TotalAssetCount);
        }
    }

    /// <summary>
    /// Fills the usage bar. For example, 847 / 5000 = 0.1694. Math.Min holds a library over its cap
    /// (5200 of 5000) at a full bar of 1.0. A missing cap or a cap of zero gives 0, so the division
    /// never runs with a zero divisor.
    /// </summary>
    public double UsageFraction =>
        (_license.MaxAssets is { } cap && cap > 0)
            ? Math.Min(1.0, (double)TotalAssetCount / cap)
            : 0d;

    /// Zoom slider position (small / medium / large) mapped onto the thumbnail size setting.
    public int ThumbnailZoomIndex
    {
        // Maps the stored pixel size to a slider step: 512 or more is step 2, 129 to 511 is step
        // 1, and 128 or less is step 0.
        get => _settings.ThumbnailSize switch
        {
            >= 512 => 2,
            > 128 => 1,
            _ => 0,
        };
        // The inverse map: 2 or more stores 512, 0 stores 128, and anything else, including
        // negatives, stores 256. A round trip keeps each step: 0→128→0, 1→256→1, 2→512→2.
        set
        {
            _settings.ThumbnailSize = value switch
            {
                >= 2 => 512,
                0 => 128,
                _ => 256,
            };
            // Every loaded render and the card dimensions depend on the size just stored. They are
            // re-issued before the slider position is re-raised.
            RefreshAllThumbnails();
            OnPropertyChanged();
        }
    }

    /// <summary>
    /// Grid, Compact and List each have their own flag.
    /// </summary>
    public bool IsGridView => ViewMode == AssetViewMode.Grid;
    public bool IsCompactView => ViewMode == AssetViewMode.Compact;
    public bool IsListView => ViewMode == AssetViewMode.List;

    /// <summary>
    /// Compact mode uses a fixed 120 × 128 card. The other modes use GridCardSize, and the height
    /// adds 6. For example, the medium zoom of 256 gives 176 × 182.
    /// </summary>
    public double CardWidth => ViewMode == AssetViewMode.Compact ? 120 : GridCardSize;
    public double CardHeight => ViewMode == AssetViewMode.Compact ? 128 : GridCardSize + 6;

    /// Grid card size follows the zoom (small / medium / large).
    private double GridCardSize => _settings.ThumbnailSize switch
    {
        >= 512 => 236,
        > 128 => 176,
        _ => 148,
    };

    // --- Filter bar: dropdown options as enum-driven arrays --------------------
    // The dropdowns are plain comboboxes. Options come straight from the enums, so
    // adding an option is one enum member + one Localizer string.

    public string[] ModifiedFilterOptions =>
        Enum.GetNames<ModifiedFilter>().Select(n => Localizer.Instance["Filter_Modified_" + n]).ToArray();

    /// <summary>
    /// Each read builds a new array from the enum names, so the combobox order is the enum
    /// declaration order. The index properties below rely on that order when they cast positions
    /// back to members.
    /// </summary>
    public string[] SizeFilterOptions =>
        Enum.GetNames<SizeFilter>().Select(n => Localizer.Instance["Filter_Size_" + n]).ToArray();

    /// <summary>
    /// Same construction as the size options, using the Filter_Dim_ keys. RefreshLocalizedLabels
    /// re-raises it after a language switch.
    /// </summary>
    public string[] DimensionFilterOptions =>
        Enum.GetNames<DimensionFilter>().Select(n => Localizer.Instance["Filter_Dim_" + n]).ToArray();

    /// <summary>
    /// Bound as the combobox SelectedIndex. A negative index, which a combobox reports when nothing
    /// is selected, is ignored so the active filter survives. Other values are clamped to 0–4, so 7
    /// stores member 4. Assigning ModifiedFilter triggers its change handler, which refreshes the
    /// grid.
    /// </summary>
    public int ModifiedFilterIndex
    {
        get => (int)ModifiedFilter;
        set
        {
            if (value >= 0)
            {
                ModifiedFilter = (ModifiedFilter)Math.Clamp(value, 0, 4);
                OnPropertyChanged();
            }
        }
    }

    /// <summary>
    /// Same pattern as the modified filter, clamped to 0–3; setting SizeFilter starts a refresh
    /// through OnSizeFilterChanged.
    /// </summary>
    public int SizeFilterIndex
    {
        get => (int)SizeFilter;
        set
        {
            if (value >= 0)
            {
                SizeFilter = (SizeFilter)Math.Clamp(value, 0, 3);
                OnPropertyChanged();
            }
        }
    }

    /// <summary>
    /// Same pattern again, clamped to 0–3; setting DimensionFilter starts a refresh through
    /// OnDimensionFilterChanged.
    /// </summary>
    public int DimensionFilterIndex
    {
        get => (int)DimensionFilter;
        set
        {
            if (value >= 0)
            {
                DimensionFilter = (DimensionFilter)Math.Clamp(value, 0, 3);
                OnPropertyChanged();
            }
        }
    }

    /// <summary>
    /// A gate of width one. Each keystroke starts a DebouncedSearchAsync, and the gate makes those
    /// calls take turns instead of overlapping their delays.
    /// </summary>
    private readonly SemaphoreSlim _searchGate = new(1, 1);

    public ObservableCollection<SidebarItemViewModel> LibraryItems { get; } = new();
    public ObservableCollection<SidebarItemViewModel> FormatItems { get; } = new();
    /// <summary>
    /// These groups wrap the same items as FormatItems. RefreshAsync writes the counts on
    /// FormatItems first and then asks each group to total them.
    /// </summary>
    public ObservableCollection<SidebarGroupViewModel> FormatGroups { get; } = new();
    public ObservableCollection<SidebarItemViewModel> CollectionItems { get; } = new();
    public ObservableCollection<SidebarItemViewModel> TagItems { get; } = new();
    /// <summary>
    /// The grid contents. They are replaced with new item view models on every refresh, and their
    /// index order is what shift-click ranges walk.
    /// </summary>
    public ObservableCollection<AssetItemViewModel> Assets { get; } = new();
    public ObservableCollection<CategoryItemViewModel> Categories { get; } = new();
    /// <summary>
    /// The multi-selection in the order items were added. Its last element is the fallback for
    /// SelectedAsset when the clicked item ends up unselected.
    /// </summary>
    public ObservableCollection<AssetItemViewModel> SelectedAssets { get; } = new();

    /// <summary>
    /// Filled by LoadMetadataAsync with label/value rows that are already localised, so a language
    /// switch has to rebuild them.
    /// </summary>
    public ObservableCollection<MetadataRow> TechnicalMetadata { get; } = new();
    public ObservableCollection<string> SelectedAssetTags { get; } = new();
    public ObservableCollection<RecipeRowViewModel> SelectedAssetRecipes { get; } = new();
    /// <summary>
    /// Rebuilt by RebuildOpenWith for each selected asset, with the extension's default app
    /// flagged.
    /// </summary>
    public ObservableCollection<OpenWithAppViewModel> OpenWithApps { get; } = new();

    [ObservableProperty] private string _newTagText = string.Empty;
    [ObservableProperty] private string _newCollectionText = string.Empty;

    [ObservableProperty] private string _newRecipeName = string.Empty;
    [ObservableProperty] private string _newRecipeMaterial = string.Empty;
    [ObservableProperty] private string _newRecipeMachine = string.Empty;
    [ObservableProperty] private string _newRecipeTool = string.Empty;
    /// <summary>
    /// Power, speed and passes are free text; AddRecipeAsync turns each into a non-negative integer
    /// through ParseSetting.
    /// </summary>
    [ObservableProperty] private string _newRecipePower = string.Empty;
    [ObservableProperty] private string _newRecipeSpeed = string.Empty;
    [ObservableProperty] private string _newRecipePasses = string.Empty;
    [ObservableProperty] private string _newRecipeNotes = string.Empty;

    /// <summary>
    /// Drives the details panel. Its change handler starts the metadata, tag and recipe loads and
    /// rebuilds the app lists.
    /// </summary>
    [ObservableProperty]
    private AssetItemViewModel? _selectedAsset;

    /// <summary>
    /// Each change starts a debounced search instead of querying at once.
    /// </summary>
    [ObservableProperty] private string _searchText = string.Empty;
    [ObservableProperty] private string _statusText = string.Empty;
    /// <summary>
    /// Only one scan runs at a time. While this is true, new scan requests return early, watcher
    /// events are dropped, and RefreshAsync leaves the progress text in the status bar alone.
    /// </summary>
    [ObservableProperty] private bool _isScanning;
    /// <summary>
    /// The unfiltered number of assets in the library, not the number in the grid. It also feeds
    /// the usage text and bar.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(UsageText))]
    [NotifyPropertyChangedFor(nameof(UsageFraction))]
    private int _totalAssetCount;

    [ObservableProperty] private bool _hasMultiSelection;

    /// <summary>
    /// Persisted by SetViewMode and restored by InitializeAsync. Each change re-raises the layout
    /// flags and card size.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsGridView))]
    [NotifyPropertyChangedFor(nameof(IsCompactView))]
    [NotifyPropertyChangedFor(nameof(IsListView))]
    [NotifyPropertyChangedFor(nameof(CardWidth))]
    [NotifyPropertyChangedFor(nameof(CardHeight))]
    private AssetViewMode _viewMode = AssetViewMode.Grid;

    /// <summary>
    /// The column sort chosen by the user. CurrentQuery ignores it while the Recent entry is
    /// active.
    /// </summary>
    [ObservableProperty] private AssetSort _sortField = AssetSort.Name;
    [ObservableProperty] private bool _sortDescending;

    // --- Filter bar state ------------------------------------------------------

    [ObservableProperty] private ModifiedFilter _modifiedFilter;
    /// <summary>
    /// The filter dropdowns start at each enum's default member; ClearFilterAsync and
    /// ClearAllFilters reset them to Any.
    /// </summary>
    [ObservableProperty] private SizeFilter _sizeFilter;
    [ObservableProperty] private DimensionFilter _dimensionFilter;

    /// The filter chips for the active-filter row (search + sidebar + dropdowns).
    public ObservableCollection<FilterChip> ActiveFilters { get; } = new();

    /// <summary>
    /// RebuildFilterChips sets this after refilling ActiveFilters, so the chip row can hide when
    /// empty.
    /// </summary>
    [ObservableProperty] private bool _hasActiveFilters;

    /// <summary>
    /// Empty unless more than one asset is selected; UpdateSelectionSummary fills it with the
    /// localised count.
    /// </summary>
    [ObservableProperty] private string _selectionSummary = string.Empty;

    /// <summary>
    /// SelectedLanguage matches these codes against the localiser's current language, so a code
    /// missing from this list shows no selection.
    /// </summary>
    public IReadOnlyList<LanguageInfo> LanguageOptions { get; } =
    [
        new LanguageInfo("fr", "Français"),
        new LanguageInfo("en", "English"),
    ];

    /// Laser tools offered by the "import" footer button for the selected asset.
    public ObservableCollection<ExternalApp> ImportTargets { get; } = new();

    /// <summary>
    /// True only while ImportTargets holds at least one tool.
    /// </summary>
    [ObservableProperty] private bool _showImportButton;

    private static readonly AssetType[] ImportableTypes =
        [AssetType.Dxf, AssetType.Svg, AssetType.Ai, AssetType.Pdf, AssetType.Eps, AssetType.Image];

    /// <summary>
    /// Stores the dependencies and builds the sidebar entries. It also subscribes to language and
    /// licence changes; data loading is left to InitializeAsync. Licence changes go through the UI
    /// dispatcher, so the property notifications reach bindings on the UI thread whichever thread
    /// raises the event.
    /// </summary>
    public MainWindowViewModel(
        ILibraryRepository libraries,
        IWatchedFolderRepository folders,
        IAssetRepository assets,
        IAssetIndexer indexer,
        ITagRepository tagRepo,
        ICollectionRepository collectionRepo,
        ICategoryRepository categoryRepo,
        IRecipeRepository recipeRepo,
        IDuplicateFinder duplicateFinder,
        IFolderWatcherService watcher,
        ISettingsService settings,
        IPlatformShellService shell,
        ILicenseService license,
        IOpenWithService openWith,
        IInstalledAppScanner appScanner,
        IFolderPickerService folderPicker,
        IThumbnailPickerService thumbnailPicker,
        ThumbnailService thumbnails,
        MetadataBackfillService metadataBackfill,
        IEnumerable<IMetadataProvider> metadataProviders,
        ILogger<MainWindowViewModel> logger)
    {
        _libraries = libraries;
        _folders = folders;
        _assets = assets;
        _indexer = indexer;
        _tagRepo = tagRepo;
        _collectionRepo = collectionRepo;
        _categoryRepo = categoryRepo;
        _recipeRepo = recipeRepo;
        _duplicateFinder = duplicateFinder;
        _watcher = watcher;
        _settings = settings;
        _shell = shell;
        _license = license;
        _openWith = openWith;
        _appScanner = appScanner;
        _folderPicker = folderPicker;
        _thumbnailPicker = thumbnailPicker;
        _thumbnails = thumbnails;
        _metadataBackfill = metadataBackfill;
        // Materialised once, so the metadata lookup does not enumerate the injected sequence on
        // every selection.
        _metadataProviders = metadataProviders.ToList();
        _logger = logger;

        BuildSidebar();

        // Relabels everything that caches localised text, then re-raises SelectedLanguage so the
        // picker shows the new language.
        Localizer.Instance.LanguageChanged += (_, _) =>
        {
            RefreshLocalizedLabels();
            OnPropertyChanged(nameof(SelectedLanguage));
        };
        _license.Changed += (_, _) => Dispatcher.UIThread.Post(RefreshLicenseCard);
    }

    /// <summary>
    /// Raises every property that reads the licence. It is posted from the licence Changed event.
    /// </summary>
    private void RefreshLicenseCard()
    {
        OnPropertyChanged(nameof(LicenseTierLabel));
        OnPropertyChanged(nameof(ShowUsageBar));
        OnPropertyChanged(nameof(UsageText));
        OnPropertyChanged(nameof(UsageFraction));
        OnPropertyChanged(nameof(ShowRevalidationBanner));
        OnPropertyChanged(nameof(RevalidationMessage));
    }

    /// <summary>
    /// Recomputes every cached localised string. Library entries and format groups that carry a
    /// localisation key get a new title; user collections and tags have no key and keep their
    /// names.
    /// </summary>
    private void RefreshLocalizedLabels()
    {
        RefreshLibraryLabels();
        // Groups without a LocalizationKey keep their title as it is.
        foreach (var group in FormatGroups)
        {
            if (group.LocalizationKey is { } key)
                group.Title = L(key);
        }

        // New option arrays replace the combobox items, so the index properties are re-raised
        // afterwards to make each combobox select the current filter again.
        OnPropertyChanged(nameof(ModifiedFilterOptions));
        OnPropertyChanged(nameof(SizeFilterOptions));
        OnPropertyChanged(nameof(DimensionFilterOptions));
        OnPropertyChanged(nameof(ModifiedFilterIndex));
        OnPropertyChanged(nameof(SizeFilterIndex));
        OnPropertyChanged(nameof(DimensionFilterIndex));
        NotifySortHeaders();
        // The chips hold translated labels, so they are rebuilt rather than relabelled.
        RebuildFilterChips();
        // Each category card relabels itself through RefreshLabels.
        foreach (var category in Categories)
            category.RefreshLabels();
        OnPropertyChanged(nameof(UsageText));
        // The tip card's texts are computed too; re-raising them relabels the open page.
        OnTipIndexChanged(TipIndex);

        // Metadata rows and import targets hold text captured when they were loaded. They are
        // rebuilt for the asset on show.
        if (SelectedAsset is { } asset)
        {
            _ = LoadMetadataAsync(asset);
            UpdateImportTarget(asset);
        }
    }

    /// <summary>
    /// Returns null when the current language code is not in LanguageOptions. The setter ignores
    /// null and hands the code to SetLanguage.
    /// </summary>
    public LanguageInfo? SelectedLanguage
    {
        get => LanguageOptions.FirstOrDefault(l => l.Code == Localizer.Instance.Language);
        set
        {
            if (value is not null)
                SetLanguage(value.Code);
        }
    }

    /// <summary>
    /// Does nothing for an empty code or the language already active, so re-selecting the same
    /// entry raises no LanguageChanged. The setting is saved before the localiser switches.
    /// </summary>
    [RelayCommand]
    private void SetLanguage(string code)
    {
        if (string.IsNullOrEmpty(code) || Localizer.Instance.Language == code) return;
        _settings.Language = code;
        Localizer.Instance.SetLanguage(code);
    }

    /// <summary>
    /// Shorthand for the localiser indexer, used for every UI string in the view model.
    /// </summary>
    private static string L(string key) => Localizer.Instance[key];

    /// <summary>
    /// Labels for metadata rows use the Meta_ prefix; values use MetaVal_.
    /// </summary>
    private static string MetaLabel(string token) => Lookup("Meta_", token);

    private static string MetaValue(string token) => Lookup("MetaVal_", token);

    /// Localized text for a metadata token, or the raw token when no string exists.
    private static string Lookup(string prefix, string token)
    {
        // The comparison treats a result equal to the key as "no string". For example, prefix
        // Meta_ and token Layers build Meta_Layers. If the localiser returns that key unchanged,
        // the row shows the raw token Layers.
        var key = prefix + token;
        var value = Localizer.Instance[key];
        return value == key ? token : value;
    }

    /// <summary>
    /// Only keyed library entries are retitled. The selection summary is rebuilt too because it
    /// contains localised text.
    /// </summary>
    private void RefreshLibraryLabels()
    {
        foreach (var item in LibraryItems)
        {
            if (item.LocalizationKey is { } key)
                item.Title = L(key);
        }
        UpdateSelectionSummary();
    }

    /// <summary>
    /// Fills the fixed sidebar lists once: the library entries, and the formats in their groups
    /// (the groups wrap the same items as FormatItems). Titles with a key follow language switches.
    /// </summary>
    private void BuildSidebar()
    {
        foreach (var (key, kind) in new[]
                 {
                     ("Lib_AllFiles", SidebarFilterKind.AllFiles), ("Lib_Favorites", SidebarFilterKind.Favorites),
                     ("Lib_Recent", SidebarFilterKind.Recent), ("Lib_Duplicates", SidebarFilterKind.Duplicates),
                     ("Lib_Missing", SidebarFilterKind.Missing), ("Lib_Categories", SidebarFilterKind.Categories),
                 })
        {
            // Recent, Categories and Duplicates show no badge until a count is known.
            LibraryItems.Add(new SidebarItemViewModel(L(key), kind, localizationKey: key)
            {
                HasCount = kind is SidebarFilterKind.AllFiles or SidebarFilterKind.Favorites or SidebarFilterKind.Missing,
            });
        }

        foreach (var (key, formats) in new (string, (AssetType, string)[])[]
                 {
                     ("Group_2D", [(AssetType.Dxf, "DXF"), (AssetType.Svg, "SVG"), (AssetType.Pdf, "PDF"),
                         (AssetType.Ai, "AI"), (AssetType.Eps, "EPS"), (AssetType.Cdr, "CDR")]),
                     ("Group_Raster", [(AssetType.Image, "PNG · JPG · TIFF"), (AssetType.Psd, "PSD"),
                         (AssetType.Heic, "HEIC"), (AssetType.Raw, "RAW")]),
                     ("Group_3D", [(AssetType.Stl, "STL"), (AssetType.Obj, "OBJ"), (AssetType.ThreeMf, "3MF"),
                         (AssetType.Step, "STEP")]),
                     ("Group_Workshop", [(AssetType.Gcode, "G-code"), (AssetType.Lightburn, "LightBurn"),
                         (AssetType.Ezd, "EZD"), (AssetType.Xcs, "XCS"), (AssetType.Embroidery, "PES · DST · JEF · EXP")]),
                     ("Group_Other", [(AssetType.Font, "TTF · OTF"), (AssetType.Archive, "ZIP")]),
                 })
        {
            var items = formats.Select(f => new SidebarItemViewModel(f.Item2, SidebarFilterKind.Format, f.Item1)).ToList();
            foreach (var item in items) FormatItems.Add(item);
            FormatGroups.Add(new SidebarGroupViewModel(L(key), items, key));
        }

        SelectedLibraryItem = LibraryItems[0];
    }

    /// <summary>
    /// A null command parameter is ignored.
    /// </summary>
    [RelayCommand]
    private void SelectSidebar(SidebarItemViewModel item)
    {
        if (item is not null) ActivateSidebar(item);
    }

    /// Makes one sidebar entry the active filter and clears the selection of the
    /// other sidebar lists.
    private void ActivateSidebar(SidebarItemViewModel item)
    {
        // Ignores activations that arrive while the other lists are being cleared.
        if (_sidebarSync) return;
        _sidebarSync = true;

        // Every kind except Format, Collection and Tag counts as a library-list entry, for example
        // AllFiles, Favorites, Recent or Categories. Only those keep the library selection.
        var isLibraryItem = item.Kind is not (SidebarFilterKind.Format
            or SidebarFilterKind.Collection or SidebarFilterKind.Tag);
        // Each clear sets a list's selection to null. Its change handler ignores null, so clearing
        // never activates anything. A library entry chosen by command becomes the library
        // selection too (the guard stops the re-entry), so Clear all can go back to the first.
        SelectedLibraryItem = isLibraryItem ? item : null;
        if (item.Kind != SidebarFilterKind.Format)
            SelectedFormatItem = null;
        if (item.Kind != SidebarFilterKind.Collection)
            SelectedCollectionItem = null;
        if (item.Kind != SidebarFilterKind.Tag)
            SelectedTagItem = null;

        // The guard is lowered before the shared selection changes. Assigning the item that is
        // already active raises no change, so re-clicking the current entry does not refresh.
        _sidebarSync = false;
        SelectedSidebarItem = item;
    }

    /// <summary>
    /// Routes through the library-list selection, whose change handler activates the entry. A null
    /// item is ignored, and assigning the entry already selected raises no change.
    /// </summary>
    private void SelectLibrary(SidebarItemViewModel? item)
    {
        if (item is not null)
            SelectedLibraryItem = item;
    }

    /// <summary>
    /// Moves the highlight from the old entry to the new one and drops any opened category. The
    /// Categories entry switches to the card grid and loads categories instead of querying assets.
    /// Every other entry returns to the files view; the collection flags are raised and the grid
    /// refreshes.
    /// </summary>
    partial void OnSelectedSidebarItemChanged(SidebarItemViewModel? oldValue, SidebarItemViewModel? newValue)
    {
        if (oldValue is not null) oldValue.IsSelected = false;
        if (newValue is not null) newValue.IsSelected = true;

        if (newValue is not null)
        {
            _activeCategoryId = null;
            _activeCategoryName = null;
            // This branch returns before RefreshAsync, so the Categories view never runs an asset
            // query.
            if (newValue.Kind == SidebarFilterKind.Categories)
            {
                IsCategoriesView = true;
                OnPropertyChanged(nameof(IsViewingCollection));
                OnPropertyChanged(nameof(CurrentCollectionName));
                _ = LoadCategoriesAsync();
                return;
            }
            IsCategoriesView = false;
        }

        OnPropertyChanged(nameof(IsViewingCollection));
        OnPropertyChanged(nameof(CurrentCollectionName));
        _ = RefreshAsync();
    }

    /// <summary>
    /// The per-list handlers ignore null, which is what ActivateSidebar writes into the lists it
    /// clears. Only a real pick activates an entry.
    /// </summary>
    partial void OnSelectedLibraryItemChanged(SidebarItemViewModel? value)
    {
        if (value is not null) ActivateSidebar(value);
    }

    partial void OnSelectedFormatItemChanged(SidebarItemViewModel? value)
    {
        if (value is not null) ActivateSidebar(value);
    }

    partial void OnSelectedCollectionItemChanged(SidebarItemViewModel? value)
    {
        if (value is not null) ActivateSidebar(value);
    }

    partial void OnSelectedTagItemChanged(SidebarItemViewModel? value)
    {
        if (value is not null) ActivateSidebar(value);
    }

    /// <summary>
    /// Starts the three loads without awaiting them. Each one checks SelectedAsset again after its
    /// await, so a slow load for an asset the user has already left never fills the panel. A null
    /// value clears every panel.
    /// </summary>
    partial void OnSelectedAssetChanged(AssetItemViewModel? value)
    {
        _ = LoadMetadataAsync(value);
        _ = LoadTagsAsync(value);
        _ = LoadRecipesAsync(value);
        RebuildOpenWith(value);
        UpdateImportTarget(value);
        OnPropertyChanged(nameof(SelectedExtensionUpper));
    }

    /// <summary>
    /// Every keystroke starts a debounce; the gate and the 200 ms check decide whether a query
    /// runs.
    /// </summary>
    partial void OnSearchTextChanged(string value) => _ = DebouncedSearchAsync();

    /// <summary>
    /// Sorting changes only re-label the column headers here; SortByAsync runs the query itself.
    /// </summary>
    partial void OnSortFieldChanged(AssetSort value) => NotifySortHeaders();

    partial void OnSortDescendingChanged(bool value) => NotifySortHeaders();

    /// <summary>
    /// Any dropdown change re-runs the query straight away.
    /// </summary>
    partial void OnModifiedFilterChanged(ModifiedFilter value) => _ = RefreshAsync();

    partial void OnSizeFilterChanged(SizeFilter value) => _ = RefreshAsync();

    partial void OnDimensionFilterChanged(DimensionFilter value) => _ = RefreshAsync();

    /// <summary>
    /// Pairs of localisation keys for each FAQ page, in page order. The tip properties clamp their
    /// index into this array.
    /// </summary>
    private static readonly (string Title, string Body)[] TipPages =
    [
        ("Tips_ThumbTitle", "Tips_ThumbBody"),
        ("Tips_OpenTitle", "Tips_OpenBody"),
        ("Tips_OrganizeTitle", "Tips_OrganizeBody"),
        ("Tips_SearchTitle", "Tips_SearchBody"),
        ("Tips_OfflineTitle", "Tips_OfflineBody"),
    ];

    [ObservableProperty] private bool _showTips;
    [ObservableProperty] private int _tipIndex;

    // --- FAQ card (tips) -------------------------------------------------------

    /// The FAQ pages, walked by the card's arrows and by Next; Next on the last
    /// page closes the card.
    public string CurrentTipTitle => L(TipPages[Math.Clamp(TipIndex, 0, TipPages.Length - 1)].Title);
    /// <summary>
    /// The clamp keeps an out-of-range index on a real page. For example, TipIndex 9 shows the last
    /// page, index 4.
    /// </summary>
    public string CurrentTipBody => L(TipPages[Math.Clamp(TipIndex, 0, TipPages.Length - 1)].Body);
    /// <summary>
    /// One-based for display: TipIndex 1 of five pages reads "2 / 5".
    /// </summary>
    public string TipProgress => $"{TipIndex + 1} / {TipPages.Length}";
    public bool IsFirstTip => TipIndex <= 0;
    public bool IsLastTip => TipIndex >= TipPages.Length - 1;
    /// <summary>
    /// On the last page the button reads as a confirmation, and NextTip closes the card instead of
    /// advancing.
    /// </summary>
    public string TipNextLabel => IsLastTip ? L("Tips_Got") : L("Tips_Next");

    /// <summary>
    /// The tip properties are computed rather than stored, so each one is re-raised when the page
    /// changes.
    /// </summary>
    partial void OnTipIndexChanged(int value)
    {
        OnPropertyChanged(nameof(CurrentTipTitle));
        OnPropertyChanged(nameof(CurrentTipBody));
        OnPropertyChanged(nameof(TipProgress));
        OnPropertyChanged(nameof(IsFirstTip));
        OnPropertyChanged(nameof(IsLastTip));
        OnPropertyChanged(nameof(TipNextLabel));
    }

    /// <summary>
    /// Always restarts from the first page, whatever page the card was closed on.
    /// </summary>
    [RelayCommand]
    private void OpenTips()
    {
        TipIndex = 0;
        ShowTips = true;
    }

    [RelayCommand]
    private void DismissTips() => ShowTips = false;

    /// <summary>
    /// On page 5 of 5 the card closes without advancing. TipIndex stays at 4 until OpenTips resets
    /// it.
    /// </summary>
    [RelayCommand]
    private void NextTip()
    {
        if (IsLastTip)
        {
            ShowTips = false;
            return;
        }
        TipIndex++;
    }

    /// <summary>
    /// Stops at the first page; the index never goes below zero.
    /// </summary>
    [RelayCommand]
    private void PrevTip()
    {
        if (!IsFirstTip) TipIndex--;
    }

    /// <summary>
    /// Set once by InitializeAsync. It is true only when onboarding was never completed and the
    /// library has no watched folders.
    /// </summary>
    public bool NeedsOnboarding { get; private set; }

    /// <summary>
    /// The order matters. Stored view and sort settings are applied before the first query, and the
    /// library id is set before the sidebar, category and grid loads, which all return early on
    /// zero. The watcher is hooked up after the first view is shown. Reconciling, metadata backfill
    /// and the duplicate tally then run without being awaited, so the call returns without waiting
    /// for them.
    /// </summary>
    public async Task InitializeAsync()
    {
        // Stored values that do not parse as enum names leave the defaults in place.
        if (Enum.TryParse<AssetViewMode>(_settings.ViewMode, out var mode))
            ViewMode = mode;
        if (Enum.TryParse<AssetSort>(_settings.SortField, out var sort))
            SortField = sort;
        SortDescending = _settings.SortDescending;

        var library = await _libraries.GetOrCreateDefaultAsync();
        _libraryId = library.Id;

        await ReloadSidebarDataAsync();
        await LoadCategoriesAsync();
        await RefreshAsync();

        var folders = await _folders.GetAllAsync(_libraryId);
        // Checked after the library loads, so adding a folder any other way counts as set up.
        NeedsOnboarding = !_settings.OnboardingCompleted && folders.Count == 0;

        // First launch after onboarding shows the FAQ once; never re-shown unless
        // the user opens it.
        if (_settings.OnboardingCompleted && !_settings.TipsSeen && !NeedsOnboarding)
        {
            ShowTips = true;
            // The flag is saved as soon as the card opens, so closing the app without reading the
            // tips still counts as seen.
            _settings.TipsSeen = true;
        }

        // Subscribed before watching starts, so events raised once Watch runs are handled.
        _watcher.FolderChanged += OnWatcherFolderChanged;
        await StartWatchingAsync();
        // Each watched folder is rescanned in the background. These three tasks are not awaited.
        _ = ReconcileAllAsync();
        _ = BackfillMetadataAsync();
        _ = CountDuplicatesAsync();
    }

    /// <summary>
    /// RunAsync reports how many assets it updated, and the grid is refreshed only when that number
    /// is above zero. The refresh is sent to the UI thread because the method may resume elsewhere
    /// after its await.
    /// </summary>
    private async Task BackfillMetadataAsync()
    {
        var updated = await _metadataBackfill.RunAsync(_libraryId);
        if (updated > 0)
            await Dispatcher.UIThread.InvokeAsync(RefreshAsync);
    }

    /// <summary>
    /// Hands the watcher the full current list of folder paths. It is called again after a folder
    /// is added and after settings reload.
    /// </summary>
    private async Task StartWatchingAsync()
    {
        var folders = await _folders.GetAllAsync(_libraryId);
        _watcher.Watch(folders.Select(f => f.Path));
    }

    /// <summary>
    /// Reloads collections and tags, re-applies the watch list, scans the folders (so ones added
    /// in onboarding or Settings get indexed), then re-runs the query, in that order.
    /// </summary>
    public async Task ReloadAfterSettingsAsync()
    {
        await ReloadSidebarDataAsync();
        await StartWatchingAsync();
        await RescanAllAsync();
        await RefreshAsync();
    }

    /// <summary>
    /// A path already on record reuses its folder entry, so adding it twice creates no duplicate.
    /// The scan is awaited before the watch list is refreshed.
    /// </summary>
    public async Task AddAndScanFolderAsync(string path)
    {
        var folder = await _folders.GetByPathAsync(path) ?? await _folders.AddAsync(_libraryId, path);
        await ScanFolderAsync(folder);
        await StartWatchingAsync();
    }

    /// <summary>
    /// Watcher events are posted onto the UI thread because the scan they start updates bound
    /// collections and status text.
    /// </summary>
    private void OnWatcherFolderChanged(object? sender, string folderPath) =>
        Dispatcher.UIThread.Post(() => _ = OnFolderActivityAsync(folderPath));

    /// <summary>
    /// A change that arrives during a scan is dropped, not queued. Paths are matched
    /// case-insensitively against the watched folders, and unknown paths are ignored.
    /// </summary>
    private async Task OnFolderActivityAsync(string folderPath)
    {
        if (IsScanning) return;

        var folders = await _folders.GetAllAsync(_libraryId);
        var folder = folders.FirstOrDefault(f =>
            string.Equals(f.Path, folderPath, StringComparison.OrdinalIgnoreCase));
        if (folder is not null)
            await ScanFolderAsync(folder);
    }

    /// <summary>
    /// Folders are scanned one after another. A folder reached while a scan is running is skipped
    /// rather than waited for.
    /// </summary>
    private async Task ReconcileAllAsync()
    {
        var folders = await _folders.GetAllAsync(_libraryId);
        foreach (var folder in folders)
        {
            if (IsScanning) continue;
            await ScanFolderAsync(folder);
        }
    }

    /// <summary>
    /// Builds the Duplicates view by laying every group's assets out one after another, so the
    /// members of a group sit next to each other. For example, three groups of two files give a
    /// badge of 6 and a status line naming 3 groups and 6 files.
    /// </summary>
    private async Task LoadDuplicatesAsync()
    {
        StatusText = L("Status_ScanningDuplicates");
        // Task.Run with an async delegate hands back the inner task, so the await yields the
        // groups themselves.
        var groups = await Task.Run(() => _duplicateFinder.FindAsync(_libraryId));

        // The selection is cleared before the cards are replaced, so no selected item points at a
        // card that is gone.
        ClearSelection();
        Assets.Clear();
        var shown = 0;
        foreach (var group in groups)
        {
            foreach (var asset in group.Assets)
            {
                Assets.Add(new AssetItemViewModel(asset));
                shown++;
            }
        }

        SetLibraryCount(SidebarFilterKind.Duplicates, shown);
        StatusText = groups.Count == 0 ? L("Status_NoDuplicates") : string.Format(L("Status_DuplicateGroups"), groups.Count, shown);
    }


    /// <summary>
    /// Writes a badge count onto the library entry of the given kind and turns the badge on. A kind
    /// not present in LibraryItems is ignored.
    /// </summary>
    private void SetLibraryCount(SidebarFilterKind kind, int value)
    {
        var item = LibraryItems.FirstOrDefault(i => i.Kind == kind);
        if (item is not null)
        {
            item.Count = value;
            item.HasCount = true;
        }
    }

    /// <summary>
    /// Tallies duplicate files for the sidebar badge only. A failure is logged as a warning and the
    /// badge keeps its previous value.
    /// </summary>
    private async Task CountDuplicatesAsync()
    {
        try
        {
            var groups = await Task.Run(() => _duplicateFinder.FindAsync(_libraryId));
            var files = groups.Sum(g => g.Assets.Count);
            await Dispatcher.UIThread.InvokeAsync(() => SetLibraryCount(SidebarFilterKind.Duplicates, files));
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Duplicate tally failed");
        }
    }

    /// <summary>
    /// Collections and tag counts are fetched on a pool thread. Both sidebar lists are then rebuilt
    /// from new item view models on the calling thread. The call returns early before the library
    /// is known.
    /// </summary>
    private async Task ReloadSidebarDataAsync()
    {
        if (_libraryId == 0) return;

        var (collections, tags) = await Task.Run(async () =>
        {
            var cols = await _collectionRepo.GetAllAsync();
            var tagCounts = await _tagRepo.GetAllWithCountsAsync(_libraryId);
            return (cols, tagCounts);
        });

        // Collection entries carry their id, which CurrentQuery passes as CollectionId when that
        // entry is active.
        CollectionItems.Clear();
        foreach (var collection in collections)
        {
            CollectionItems.Add(new SidebarItemViewModel(
                collection.Name, SidebarFilterKind.Collection,
                collectionId: collection.Id) { Count = collection.Count });
        }

        TagItems.Clear();
        foreach (var tag in tags)
        {
            // Tag entries carry the tag name as both title and filter value.
            TagItems.Add(new SidebarItemViewModel(
                tag.Name, SidebarFilterKind.Tag, assetType: null, tagName: tag.Name) { Count = tag.Count });
        }
    }

    /// True while a user collection is the active filter — drives the "Remove
    /// from collection" menu item's visibility.
    public bool IsViewingCollection
        => SelectedSidebarItem?.Kind == SidebarFilterKind.Collection;

    /// <summary>
    /// Takes the title of whatever sidebar entry is active; it names a collection only while
    /// IsViewingCollection is true.
    /// </summary>
    public string CurrentCollectionName => SelectedSidebarItem?.Title ?? string.Empty;

    /// <summary>
    /// Works only while a collection is the active sidebar filter, and removes the whole
    /// multi-selection when the clicked item is part of it. The grid refreshes first so the removed
    /// cards disappear; the sidebar reload then updates the collection count.
    /// </summary>
    [RelayCommand]
    private async Task RemoveFromCollectionAsync(AssetItemViewModel item)
    {
        item ??= SelectedAsset;
        if (item is null || SelectedSidebarItem is not { Kind: SidebarFilterKind.Collection, CollectionId: { } collectionId })
            return;
        // The title is captured before the refresh and sidebar reload run.
        var name = SelectedSidebarItem.Title;
        var targets = TargetsFor(item);
        foreach (var target in targets)
            await _collectionRepo.RemoveAssetAsync(collectionId, target.Id);
        StatusText = string.Format(L("Status_RemovedFromCollection"), targets.Count, name);
        await RefreshAsync();
        await ReloadSidebarDataAsync();
    }

    /// Cached laser tools (.lbrn → LightBurn, .ezd → EZCAD2). The system scan of the
    /// tiny candidate list runs once, not on every asset selection.
    private List<ExternalApp>? _laserTools;

    /// <summary>
    /// For each extension and keyword pair, asks the scanner for apps registered to that extension
    /// and keeps the first one whose name or path contains the keyword. Paths are compared
    /// case-insensitively, so one program serving both formats is listed once.
    /// </summary>
    private IReadOnlyList<ExternalApp> LaserTools()
    {
        if (_laserTools is not null) return _laserTools;

        _laserTools = new List<ExternalApp>();
        foreach (var (ext, keyword) in new[] { (".lbrn", "lightburn"), (".ezd", "ezcad") })
        {
            var app = FindSoftware(ext, keyword);
            if (app is not null
                && !_laserTools.Any(a => string.Equals(a.Path, app.Path, StringComparison.OrdinalIgnoreCase)))
                _laserTools.Add(app);
        }
        return _laserTools;
    }

    /// The "import with LightBurn / EZCAD" footer targets for the selected asset —
    /// only when that asset's format gets imported into a laser tool.
    private void UpdateImportTarget(AssetItemViewModel? item)
    {
        // Cleared first, so deselecting or picking a non-importable asset hides the button. Only
        // assets whose type is in ImportableTypes list the cached tools.
        ImportTargets.Clear();
        if (item is not null && ImportableTypes.Contains(item.Asset.AssetType))
            foreach (var app in LaserTools())
                ImportTargets.Add(app);
        ShowImportButton = ImportTargets.Count > 0;
    }

    /// <summary>
    /// Both comparisons are case-insensitive substring checks on the name and the path. The first
    /// match in the scanner's order wins.
    /// </summary>
    private ExternalApp? FindSoftware(string ext, string keyword)
        => _appScanner.Discover(ext)
               .FirstOrDefault(a => a.Name.Contains(keyword, StringComparison.OrdinalIgnoreCase)
                                    || a.Path.Contains(keyword, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Launches the chosen tool with the asset's path. Unlike the open-with commands, this does not
    /// record an open.
    /// </summary>
    [RelayCommand]
    private async Task ImportToSoftware(ExternalApp app)
    {
        if (app is null || SelectedAsset is not { } asset) return;
        // Open the file in LightBurn/EZCAD2; the user builds the job there.
        await _shell.LaunchWithAsync(app.Path, asset.FullPath);
    }

    /// Loads the per-asset "Open with" list: every custom app linked to the
    /// asset's extension, the default flagged.
    private void RebuildOpenWith(AssetItemViewModel? item)
    {
        // The default is flagged by comparing paths case-insensitively. When the extension has no
        // default, defaultPath is null and no row is flagged. Icons are loaded one by one while
        // the list is built.
        OpenWithApps.Clear();
        if (item is null)
        {
            HasOpenWithApps = false;
            return;
        }

        var ext = item.Asset.Extension;
        var defaultPath = _openWith.GetDefaultFor(ext)?.Path;
        foreach (var app in _openWith.GetAppsFor(ext))
        {
            OpenWithApps.Add(new OpenWithAppViewModel(
                app,
                string.Equals(app.Path, defaultPath, StringComparison.OrdinalIgnoreCase),
                AppIconLoader.Load(app.Path)));
        }
        HasOpenWithApps = OpenWithApps.Count > 0;
    }

    /// <summary>
    /// Launches the app, then records an open for the asset with the current time.
    /// </summary>
    [RelayCommand]
    private async Task OpenWithAppAsync(OpenWithAppViewModel app)
    {
        if (app is null || SelectedAsset is not { } asset) return;
        await _shell.LaunchWithAsync(app.Path, asset.FullPath);
        await _assets.IncrementOpenCountAsync(asset.Id, DateTimeOffset.Now);
    }

    /// <summary>
    /// Defaults are stored per extension, so this affects every asset of that format. The list is
    /// then rebuilt to move the flag.
    /// </summary>
    [RelayCommand]
    private void SetDefaultApp(OpenWithAppViewModel app)
    {
        if (app is null || SelectedAsset is not { } asset) return;
        _openWith.SetDefault(asset.Asset.Extension, app.Path);
        RebuildOpenWith(asset);
    }

    /// <summary>
    /// Unlinks the app from the extension only, then rebuilds the list for the current asset.
    /// </summary>
    [RelayCommand]
    private void RemoveOpenWithApp(OpenWithAppViewModel app)
    {
        if (app is null || SelectedAsset is not { } asset) return;
        _openWith.RemoveApp(asset.Asset.Extension, app.Path);
        RebuildOpenWith(asset);
    }

    /// Adds a .exe (from the file picker) to the selected asset's format, then
    /// refreshes the expanded list and toasts the confirmation.
    public async Task AddApplicationByPathAsync(string exePath)
    {
        // Needs both a selected asset and a non-blank path. The extension comes from the selected
        // asset.
        if (SelectedAsset is not { } asset || string.IsNullOrWhiteSpace(exePath)) return;

        // The returned app supplies the display name for the confirmation status.
        var app = _openWith.AddApp(asset.Asset.Extension, exePath);
        RebuildOpenWith(asset);
        StatusText = string.Format(L("Status_AppAdded"), app.Name, SelectedExtensionUpper);
        await Task.CompletedTask;
    }

    /// <summary>
    /// The list is cleared before the query, so the panel never shows the previous asset's tags
    /// while loading. After the await, the result is dropped if the selection has changed.
    /// </summary>
    private async Task LoadTagsAsync(AssetItemViewModel? item)
    {
        SelectedAssetTags.Clear();
        if (item is null) return;
        var tags = await _tagRepo.GetForAssetAsync(item.Id);
        if (SelectedAsset != item) return;
        foreach (var tag in tags) SelectedAssetTags.Add(tag);
    }

    private async Task LoadRecipesAsync(AssetItemViewModel? item)
    {
        // Same pattern as the tag load: clear, query, then give up if another asset is selected by
        // then.
        SelectedAssetRecipes.Clear();
        if (item is null) return;
        var recipes = await _recipeRepo.GetForAssetAsync(item.Id);
        if (SelectedAsset != item) return;
        foreach (var recipe in recipes) SelectedAssetRecipes.Add(new RecipeRowViewModel(recipe));
    }

    /// <summary>
    /// The first provider that accepts the path extracts the data, and rows appear only for values
    /// present. Width 12.5 and height 100 with no unit give "12.5 × 100" followed by the localised
    /// units word; "0.##" also trims 3.14159 to 3.14. Extra pairs are localised on both sides and
    /// fall back to their raw tokens.
    /// </summary>
    private async Task LoadMetadataAsync(AssetItemViewModel? item)
    {
        TechnicalMetadata.Clear();
        if (item is null) return;

        var provider = _metadataProviders.FirstOrDefault(p => p.CanHandle(item.FullPath));
        if (provider is null) return;

        try
        {
            // Extraction is not cancelled when the selection moves on. Its result is discarded by
            // the check that follows.
            var result = await provider.ExtractAsync(item.FullPath, CancellationToken.None);
            if (SelectedAsset != item) return;

            if (result?.WidthUnits is { } w && result.HeightUnits is { } h)
                TechnicalMetadata.Add(new MetadataRow(MetaLabel("Size"), $"{w:0.##} × {h:0.##} {result.Units ?? MetaValue("units")}"));
            if (result?.EntityCount is { } entities)
                TechnicalMetadata.Add(new MetadataRow(MetaLabel("Entities"), entities.ToString()));
            if (result?.LayerCount is { } layers)
                TechnicalMetadata.Add(new MetadataRow(MetaLabel("Layers"), layers.ToString()));
            if (result?.PageCount is { } pages)
                TechnicalMetadata.Add(new MetadataRow(MetaLabel("Pages"), pages.ToString()));
            if (result?.Extra is not null)
                foreach (var kv in result.Extra)
                    TechnicalMetadata.Add(new MetadataRow(MetaLabel(kv.Key), MetaValue(kv.Value)));
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Metadata load failed for {Path}", item.FullPath);
        }
    }

    /// <summary>
    /// Each call waits its turn at the gate, snapshots the text, waits 200 ms and queries only if
    /// the text is still the same. Typing "a", "b", "c" quickly: call 1 snapshots "a", wakes to
    /// find "abc" and skips. Call 2 then snapshots "abc", waits and refreshes; call 3 repeats the
    /// same check.
    /// </summary>
    private async Task DebouncedSearchAsync()
    {
        await _searchGate.WaitAsync();
        try
        {
            var pending = SearchText;
            await Task.Delay(200);
            if (pending == SearchText)
                await RefreshAsync();
        }
        finally
        {
            // Released in finally, so a failing refresh does not block every later search.
            _searchGate.Release();
        }
    }

    /// <summary>
    /// Translates the UI state into a query capped at 1000 rows by default. Blank search becomes
    /// null. FavoritesOnly is true or null, never false. Format entries supply AssetType. Recent
    /// overrides the headers with LastOpened descending. Dimension UpTo1000px sends the range 1 to
    /// 1000, so both bounds are set.
    /// </summary>
    private AssetQuery CurrentQuery(int limit = 1000) => new()
    {
        LibraryId = _libraryId,
        SearchText = string.IsNullOrWhiteSpace(SearchText) ? null : SearchText,
        AssetType = SelectedSidebarItem?.AssetType,
        FavoritesOnly = SelectedSidebarItem?.Kind == SidebarFilterKind.Favorites ? true : null,
        MissingOnly = SelectedSidebarItem?.Kind == SidebarFilterKind.Missing,
        TagName = SelectedSidebarItem?.Kind == SidebarFilterKind.Tag ? SelectedSidebarItem.TagName : null,
        CollectionId = SelectedSidebarItem?.Kind == SidebarFilterKind.Collection
            ? SelectedSidebarItem.CollectionId : null,
        CategoryId = _activeCategoryId,
        ModifiedAfter = ModifiedCutoff(),
        MinSize = SizeBounds().Min,
        MaxSize = SizeBounds().Max,
        MinLongestEdgePx = EdgeBounds().Min,
        MaxLongestEdgePx = EdgeBounds().Max,

        Sort = SelectedSidebarItem?.Kind switch
        {
            SidebarFilterKind.Recent => AssetSort.LastOpened,
            _ => SortField,
        },
        SortDescending = SelectedSidebarItem?.Kind switch
        {
            SidebarFilterKind.Recent => true,
            _ => SortDescending,
        },
        Limit = limit,
    };

    /// "Modifié" dropdown → the file-modified cutoff (null = Any).
    private DateTimeOffset? ModifiedCutoff()
    {
        // Today and ThisYear start at midnight with the current offset. At 14:30, Today gives
        // 00:00 of the same day and Last7Days gives 14:30 seven days back. Any returns null, so no
        // cutoff is applied.
        var now = DateTimeOffset.Now;
        return ModifiedFilter switch
        {
            ModifiedFilter.Today => new DateTimeOffset(now.Date, now.Offset),
            ModifiedFilter.Last7Days => now.AddDays(-7),
            ModifiedFilter.Last30Days => now.AddDays(-30),
            ModifiedFilter.ThisYear => new DateTimeOffset(new DateTime(now.Year, 1, 1), now.Offset),
            _ => null,
        };
    }

    /// "Taille" dropdown → byte bounds (Under 1 MB = < 1 048 576; 1 to 10 MB; Over 10 MB).
    private (long? Min, long? Max) SizeBounds() => SizeFilter switch
    {
        SizeFilter.Under1Mb => (null, Megabyte),
        SizeFilter.From1To10Mb => (Megabyte, 10 * Megabyte),
        SizeFilter.Over10Mb => (10 * Megabyte, null),
        _ => (null, null),
    };

    /// <summary>
    /// Binary megabyte: 1,048,576 bytes. Under1Mb sends a maximum of 1,048,576, From1To10Mb sends
    /// 1,048,576 to 10,485,760, and Over10Mb sends a minimum of 10,485,760.
    /// </summary>
    private const long Megabyte = 1024L * 1024;

    /// "Dimensions" dropdown → longest-edge bounds (Up to 1000 px; 1000 to 2500; Over 2500).
    private (int? Min, int? Max) EdgeBounds() => DimensionFilter switch
    {
        DimensionFilter.UpTo1000px => (1, 1000),
        DimensionFilter.From1000To2500px => (1000, 2500),
        DimensionFilter.Over2500px => (2500, null),
        _ => (null, null),
    };

    /// Rebuilds the chip row from the current search + sidebar + dropdowns.
    private void RebuildFilterChips()
    {
        // Rebuilt from scratch on every refresh and language change. The search chip shows the
        // trimmed text in quotes. Every sidebar entry except AllFiles gets a chip, and the
        // dropdown chips reuse the same localisation keys as the options.
        ActiveFilters.Clear();
        if (!string.IsNullOrWhiteSpace(SearchText))
            ActiveFilters.Add(new FilterChip(FilterKind.Search, $"“{SearchText.Trim()}”"));

        if (SelectedSidebarItem is { Kind: not SidebarFilterKind.AllFiles } item)
            ActiveFilters.Add(new FilterChip(FilterKind.Sidebar, item.Title));
        if (_activeCategoryId != null && _activeCategoryName is { } activeName)
            ActiveFilters.Add(new FilterChip(FilterKind.Category, activeName));

        if (ModifiedFilter != ModifiedFilter.Any)
            ActiveFilters.Add(new FilterChip(FilterKind.Modified, L($"Filter_Modified_{ModifiedFilter}")));
        if (SizeFilter != SizeFilter.Any)
            ActiveFilters.Add(new FilterChip(FilterKind.Size, L($"Filter_Size_{SizeFilter}")));
        if (DimensionFilter != DimensionFilter.Any)
            ActiveFilters.Add(new FilterChip(FilterKind.Dimensions, L($"Filter_Dim_{DimensionFilter}")));

        // The chip row's visibility follows the chip count.
        HasActiveFilters = ActiveFilters.Count > 0;
    }

    /// Removing any chip resets that filter, then re-runs the query.
    [RelayCommand]
    private async Task ClearFilterAsync(FilterChip chip)
    {
        // Most cases return without refreshing, because setting the property fires its own change
        // handler, which refreshes. Only the category fields are plain, so that case falls through
        // to the explicit refresh.
        if (chip is null) return;

        switch (chip.Kind)
        {
            case FilterKind.Search:
                SearchText = string.Empty;
                return; // the search debounce re-runs RefreshAsync
            case FilterKind.Sidebar:
                // Goes back to the first library entry. If that entry is already selected, no
                // change is raised and nothing refreshes.
                SelectLibrary(LibraryItems.FirstOrDefault());
                return;
            case FilterKind.Modified:
                ModifiedFilter = ModifiedFilter.Any;
                // Setting the filter does not notify the index property, so the combobox is told
                // to re-read its position.
                OnPropertyChanged(nameof(ModifiedFilterIndex));
                return;
            case FilterKind.Size:
                SizeFilter = SizeFilter.Any;
                OnPropertyChanged(nameof(SizeFilterIndex));
                return;
            case FilterKind.Dimensions:
                DimensionFilter = DimensionFilter.Any;
                OnPropertyChanged(nameof(DimensionFilterIndex));
                return;
            case FilterKind.Category:
                _activeCategoryId = null;
                _activeCategoryName = null;
                break;
        }
        await RefreshAsync();
    }

    [RelayCommand]
    private void ClearAllFilters()
    {
        // Each reset raises its own refresh through the change handlers. The category fields are
        // cleared in between, so the refreshes that run afterwards see no category.
        SearchText = string.Empty;
        ModifiedFilter = ModifiedFilter.Any;
        SizeFilter = SizeFilter.Any;
        DimensionFilter = DimensionFilter.Any;
        _activeCategoryId = null;
        _activeCategoryName = null;
        OnPropertyChanged(nameof(ModifiedFilterIndex));
        OnPropertyChanged(nameof(SizeFilterIndex));
        OnPropertyChanged(nameof(DimensionFilterIndex));
        SelectLibrary(LibraryItems.FirstOrDefault());
    }

    /// <summary>
    /// The central reload. It does nothing before the library is known, rebuilds the chips, and
    /// sends the Duplicates entry to its own loader. Otherwise five queries run on a pool thread:
    /// the filtered list, the library total, counts per type, favourites and missing. The sidebar
    /// badges therefore always reflect the whole library, not the current filters.
    /// </summary>
    private async Task RefreshAsync()
    {
        if (_libraryId == 0) return;
        var generation = ++_refreshGeneration;
        RebuildFilterChips();

        if (SelectedSidebarItem?.Kind == SidebarFilterKind.Duplicates)
        {
            await LoadDuplicatesAsync();
            return;
        }

        var query = CurrentQuery();
        // All repository calls run together on one pool thread, so the UI thread only waits for
        // the combined result.
        var (list, count, byType, favs, missing) = await Task.Run(async () =>
        {
            var l = await _assets.QueryAsync(query);
            var c = await _assets.CountAsync(new AssetQuery { LibraryId = _libraryId });
            var t = await _assets.CountByTypeAsync(_libraryId);
            var f = await _assets.CountAsync(new AssetQuery { LibraryId = _libraryId, FavoritesOnly = true });
            var m = await _assets.CountAsync(new AssetQuery { LibraryId = _libraryId, MissingOnly = true });
            return (l, c, t, f, m);
        });
        if (generation != _refreshGeneration) return;

        // New card view models replace the old ones, so the selection is dropped first.
        ClearSelection();
        Assets.Clear();
        foreach (var asset in list) Assets.Add(new AssetItemViewModel(asset) { RowIndex = Assets.Count });

        TotalAssetCount = count;
        SetLibraryCount(SidebarFilterKind.AllFiles, count);
        SetLibraryCount(SidebarFilterKind.Favorites, favs);
        SetLibraryCount(SidebarFilterKind.Missing, missing);
        // A type absent from the per-type counts shows 0.
        foreach (var fi in FormatItems)
            if (fi.AssetType is { } type) fi.Count = byType.GetValueOrDefault(type);
        // The expandable file-type drilldown wraps the same format items.
        foreach (var group in FormatGroups) group.RefreshCount();

        // During a scan the progress text stays, so the "shown" line does not overwrite it.
        if (!IsScanning)
            StatusText = string.Format(L("Status_Shown"), Assets.Count, TotalAssetCount);
    }

    [RelayCommand]
    private async Task AddFolderAsync()
    {
        // A cancelled or blank pick returns before anything is stored.
        var path = await _folderPicker.PickFolderAsync();
        if (string.IsNullOrWhiteSpace(path)) return;

        var folder = await _folders.GetByPathAsync(path) ?? await _folders.AddAsync(_libraryId, path);
        await ScanFolderAsync(folder);
        await StartWatchingAsync();
    }

    /// Removes every selected asset (or just the clicked one) from the library,
    /// moves the selection onto a survivor, and refreshes the sidebar counts.
    public async Task<int> RemoveTargetsAsync(AssetItemViewModel item)
    {
        // Removes the records one by one through DeleteAsync and takes the cards out of the grid
        // in place instead of querying again. SelectedAsset falls back to the last remaining
        // selected card, or null.
        var targets = TargetsFor(item);
        foreach (var target in targets)
        {
            await _assets.DeleteAsync(target.Id);
            Assets.Remove(target);
            Deselect(target);
        }

        UpdateSelectionSummary();
        // Also covers a selected asset that was just removed and no longer sits in Assets.
        if (SelectedAsset is null || !Assets.Contains(SelectedAsset))
            SelectedAsset = SelectedAssets.LastOrDefault();
        StatusText = string.Format(L("Status_Removed"), targets.Count);
        await ReloadSidebarDataAsync();
        return targets.Count;
    }

    /// Adds every target (one asset, or the whole grid selection) to the named
    /// collection, creating it if it doesn't exist yet.
    public async Task<int> AddTargetsToCollectionAsync(AssetItemViewModel item, string collectionName)
    {
        // Blank names and empty target lists return 0 before anything is written. CreateOrGetAsync
        // reuses a collection that already has the name. The status reports both the added count
        // and the target count, for example 3 of 5.
        var name = collectionName.Trim();
        var targets = TargetsFor(item);
        if (name.Length == 0 || targets.Count == 0) return 0;

        var collection = await _collectionRepo.CreateOrGetAsync(name);
        var added = await _collectionRepo.AddAssetsAsync(collection.Id, targets.Select(t => t.Id));
        StatusText = string.Format(L("Status_AddedToCollection"), added, targets.Count, collection.Name);
        await ReloadSidebarDataAsync();
        return added;
    }

    /// Existing collection names, for the "add to collection" prompt.
    public IReadOnlyList<string> ExistingCollectionNames
        => CollectionItems.Select(c => c.Title).ToList();

    /// <summary>
    /// Anchors on the current asset; TargetsFor widens that to the multi-selection when the asset
    /// is part of it.
    /// </summary>
    [RelayCommand]
    private async Task AddSelectedToCollection(string name)
    {
        if (SelectedAsset is { } asset && !string.IsNullOrWhiteSpace(name))
            await AddTargetsToCollectionAsync(asset, name);
    }

    /// Renames a user collection (keeps its id and members), then refreshes the sidebar.
    public async Task RenameCollectionAsync(SidebarItemViewModel collection, string newName)
    {
        // A blank new name or an entry without a collection id leaves everything unchanged.
        var trimmed = newName.Trim();
        if (collection.CollectionId is not { } id || trimmed.Length == 0) return;
        await _collectionRepo.RenameAsync(id, trimmed);
        await ReloadSidebarDataAsync();
        StatusText = string.Format(L("Status_CollectionRenamed"), trimmed);
    }

    /// Deletes a user collection (members stay in the library), clears the view if it
    /// was open, then refreshes the sidebar.
    public async Task DeleteCollectionAsync(SidebarItemViewModel collection)
    {
        // Whether the collection is open is checked before deleting. If it was, the view returns
        // to the first library entry.
        if (collection.CollectionId is not { } id) return;
        var clearedView = SelectedSidebarItem is { Kind: SidebarFilterKind.Collection } sel
                          && sel.CollectionId == id;
        await _collectionRepo.DeleteAsync(id);
        if (clearedView)
            SelectLibrary(LibraryItems.FirstOrDefault());
        await ReloadSidebarDataAsync();
        StatusText = string.Format(L("Status_CollectionDeleted"), collection.Title);
    }

    /// Loads every category with its cover asset (for the grid card).
    private async Task LoadCategoriesAsync()
    {
        // Cards are added at once, and covers are fetched one at a time and attached as they
        // arrive; a missing cover asset leaves its card bare. Cover thumbnails are queued here
        // because covers are not grid cards and never call RequestThumbnail.
        if (_libraryId == 0) return;
        var infos = await _categoryRepo.GetAllAsync();
        Categories.Clear();
        foreach (var info in infos)
        {
            var card = new CategoryItemViewModel(info);
            Categories.Add(card);
            if (info.CoverAssetId is { } coverId)
            {
                var cover = await _assets.GetByIdAsync(coverId);
                if (cover is not null)
                {
                    var coverItem = new AssetItemViewModel(cover);
                    card.Cover = coverItem;
                    _thumbnails.Enqueue(coverItem);
                }
            }
        }
    }

    /// <summary>
    /// Switches the view without changing the sidebar selection, then reloads the cards.
    /// </summary>
    [RelayCommand]
    private async Task ShowCategoriesAsync()
    {
        IsCategoriesView = true;
        await LoadCategoriesAsync();
    }

    /// <summary>
    /// Only flips the view; the grid keeps whatever the last query loaded.
    /// </summary>
    [RelayCommand]
    private void ShowFiles() => IsCategoriesView = false;

    /// <summary>
    /// The sidebar selection stays, so the category narrows whatever sidebar filter is active. The
    /// refresh also adds the category chip.
    /// </summary>
    [RelayCommand]
    private async Task OpenCategoryAsync(CategoryItemViewModel category)
    {
        if (category is null) return;
        _activeCategoryId = category.Id;
        _activeCategoryName = category.Name;
        IsCategoriesView = false;
        await RefreshAsync();
    }

    /// <summary>
    /// A blank name is ignored, and an existing name is reused by CreateOrGetAsync. The cards are
    /// reloaded afterwards.
    /// </summary>
    public async Task CreateCategoryAsync(string name)
    {
        var trimmed = name.Trim();
        if (trimmed.Length == 0) return;
        await _categoryRepo.CreateOrGetAsync(trimmed);
        await LoadCategoriesAsync();
        StatusText = string.Format(L("Status_CategoryCreated"), trimmed);
    }

    /// <summary>
    /// Same flow as adding to a collection: trim, reuse or create by name, add the target ids, then
    /// report added against requested.
    /// </summary>
    public async Task<int> AddTargetsToCategoryAsync(AssetItemViewModel item, string categoryName)
    {
        var name = categoryName.Trim();
        var targets = TargetsFor(item);
        if (name.Length == 0 || targets.Count == 0) return 0;

        var category = await _categoryRepo.CreateOrGetAsync(name);
        var added = await _categoryRepo.AddAssetsAsync(category.Id, targets.Select(t => t.Id));
        StatusText = string.Format(L("Status_AddedToCategory"), added, targets.Count, category.Name);
        await LoadCategoriesAsync();
        return added;
    }

    /// <summary>
    /// Keeps the chip label in step when the renamed category is the one open; the chip itself
    /// picks up the name on the next refresh.
    /// </summary>
    public async Task RenameCategoryAsync(CategoryItemViewModel category, string name)
    {
        var trimmed = name.Trim();
        if (trimmed.Length == 0) return;
        await _categoryRepo.RenameAsync(category.Id, trimmed);
        if (_activeCategoryId == category.Id) _activeCategoryName = trimmed;
        await LoadCategoriesAsync();
    }

    /// <summary>
    /// Drops the category filter if it pointed at the deleted category. The grid is not queried
    /// again here.
    /// </summary>
    public async Task DeleteCategoryAsync(CategoryItemViewModel category)
    {
        await _categoryRepo.DeleteAsync(category.Id);
        if (_activeCategoryId == category.Id)
        {
            _activeCategoryId = null;
            _activeCategoryName = null;
        }
        await LoadCategoriesAsync();
        StatusText = string.Format(L("Status_CategoryDeleted"), category.Name);
    }

    public IReadOnlyList<string> ExistingCategoryNames =>
        Categories.Select(c => c.Name).ToList();

    /// Re-attaches a file that was moved on disk by finding it under a chosen folder.
    [RelayCommand]
    private async Task LocateAsync(AssetItemViewModel item)
    {
        // The command parameter may be null when invoked from the details panel, so the current
        // asset stands in.
        item ??= SelectedAsset;
        if (item is null) return;

        var folder = await _folderPicker.PickFolderAsync();
        if (string.IsNullOrWhiteSpace(folder)) return;

        // Searches recursively for the exact file name and takes the first match in enumeration
        // order. Any exception during the walk yields null, so the user sees the not-found status.
        var fileName = item.FileName;
        var found = await Task.Run(() =>
        {
            try
            {
                return Directory.EnumerateFiles(folder, fileName, SearchOption.AllDirectories).FirstOrDefault();
            }
            catch
            {
                return null;
            }
        });

        if (found is null)
        {
            StatusText = string.Format(L("Status_NotFound"), fileName, folder);
            return;
        }

        // The record is pointed at the found path, then the grid reloads to show the asset as
        // present.
        await _assets.RelocateAsync(item.Id, found);
        StatusText = L("Status_Relocated");
        await RefreshAsync();
    }

    [RelayCommand]
    private async Task RescanAllAsync()
    {
        // Each scan is awaited in turn, so the single-scan guard does not skip the next folder. A
        // scan already running when this starts makes them all return early.
        var folders = await _folders.GetAllAsync(_libraryId);
        foreach (var folder in folders)
            await ScanFolderAsync(folder);
    }

    /// <summary>
    /// Returns at once if a scan is running. Progress&lt;T&gt; captures the current synchronisation
    /// context when it is created, so reports from the indexer arrive on the UI thread. A report
    /// without a total switches to the open-ended text.
    /// </summary>
    private async Task ScanFolderAsync(WatchedFolder folder)
    {
        if (IsScanning) return;

        _scanCts = new CancellationTokenSource();
        IsScanning = true;
        var progress = new Progress<ScanProgress>(p =>
            StatusText = p.Total is { } total
                ? string.Format(L("Status_Indexing"), p.Processed, total)
                : string.Format(L("Status_IndexingUnknown"), p.Processed));

        try
        {
            StatusText = string.Format(L("Status_Scanning"), folder.Path);
            // The indexer runs on a pool thread with the cancellation token that CancelScan
            // triggers.
            var result = await Task.Run(() => _indexer.ScanFolderAsync(folder, progress, _scanCts.Token));
            // The last-scan time is recorded only after a scan completes.
            await _folders.UpdateLastScanAsync(folder.Id, DateTimeOffset.Now);
            await RefreshAsync();
            // Backfill and the duplicate tally start only after the refresh and are not awaited.
            _ = BackfillMetadataAsync();
            _ = CountDuplicatesAsync();

            // A reached limit replaces the counts entirely. Otherwise, for example, 12 added and 3
            // updated give the completion text, and 2 marked missing appends the missing suffix;
            // zero missing adds nothing.
            StatusText = result.LimitReached
                ? L("Status_LimitReached")
                : string.Format(L("Status_ScanComplete"), result.Added, result.Updated)
                  + (result.MarkedMissing > 0 ? string.Format(L("Status_ScanCompleteMissing"), result.MarkedMissing) : string.Empty);
        }
        catch (OperationCanceledException)
        {
            // The grid is refreshed to show the library as it stands after the cancelled scan.
            StatusText = L("Status_ScanCancelled");
            await RefreshAsync();
        }
        catch (Exception ex)
        {
            // Other failures are logged with the folder path; the grid is not refreshed.
            _logger.LogError(ex, "Scan failed for {Path}", folder.Path);
            StatusText = L("Status_ScanFailed");
        }
        finally
        {
            // Runs on every path, so the flag always drops and the token source is released.
            IsScanning = false;
            _scanCts?.Dispose();
            _scanCts = null;
        }
    }

    [RelayCommand]
    private void CancelScan() => _scanCts?.Cancel();

    /// <summary>
    /// Ignores the mode already shown. Otherwise it stores the enum name, which InitializeAsync
    /// parses back on the next launch.
    /// </summary>
    [RelayCommand]
    private void SetViewMode(AssetViewMode mode)
    {
        if (ViewMode == mode) return;
        ViewMode = mode;
        _settings.ViewMode = mode.ToString();
    }

    /// <summary>
    /// Clicking the active column flips the direction; a new column starts ascending. For example,
    /// Name ascending becomes Name descending, and then clicking Size gives Size ascending. Both
    /// values are saved before the query runs.
    /// </summary>
    [RelayCommand]
    private async Task SortByAsync(AssetSort field)
    {
        if (SortField == field)
            SortDescending = !SortDescending;
        else
        {
            SortField = field;
            SortDescending = false;
        }
        _settings.SortField = SortField.ToString();
        _settings.SortDescending = SortDescending;
        await RefreshAsync();
    }

    /// <summary>
    /// Header texts recompute from SortField and SortDescending; NotifySortHeaders re-raises all
    /// five.
    /// </summary>
    public string SortHeaderName => Header(L("Col_Name"), AssetSort.Name);
    public string SortHeaderFormat => Header(L("Col_Format"), AssetSort.Format);
    public string SortHeaderSize => Header(L("Col_Size"), AssetSort.Size);
    public string SortHeaderFolder => Header(L("Col_Folder"), AssetSort.Folder);
    public string SortHeaderModified => Header(L("Col_Modified"), AssetSort.Modified);

    /// <summary>
    /// Only the active column gets an arrow, after two spaces; for example "Size  ▼" when sorting
    /// by size descending. The Recent override is not reflected here.
    /// </summary>
    private string Header(string label, AssetSort field) =>
        label + (SortField != field ? string.Empty : SortDescending ? "  ▼" : "  ▲");

    private void NotifySortHeaders()
    {
        OnPropertyChanged(nameof(SortHeaderName));
        OnPropertyChanged(nameof(SortHeaderFormat));
        OnPropertyChanged(nameof(SortHeaderSize));
        OnPropertyChanged(nameof(SortHeaderFolder));
        OnPropertyChanged(nameof(SortHeaderModified));
    }

    /// Called from a card's layout: queues a thumbnail only once per card, and only
    /// when it has none yet.
    public void RequestThumbnail(AssetItemViewModel item)
    {
        // The flag is set before queuing, so a card laid out again while its render is pending is
        // not queued twice.
        if (item.ThumbnailRequested || item.Thumbnail is not null) return;
        item.ThumbnailRequested = true;
        _thumbnails.Enqueue(item);
    }

    // --- Selection --------------------------------------------------------------

    private int _selectionAnchor = -1;

    /// <summary>
    /// Plain and ctrl clicks move the anchor; shift clicks do not, so repeated shift-clicks extend
    /// from the same start. With anchor 2, a shift-click on card 5 selects cards 2 through 5, and
    /// ctrl+shift adds them to the existing selection. An item not found in Assets has index -1 and
    /// skips the range branch.
    /// </summary>
    public void ApplySelection(AssetItemViewModel item, bool ctrl, bool shift)
    {
        var index = Assets.IndexOf(item);

        if (shift && _selectionAnchor >= 0 && index >= 0)
        {
            var lo = Math.Min(_selectionAnchor, index);
            var hi = Math.Max(_selectionAnchor, index);
            // The range is lazy, so Assets[i] is read while the selection is being applied.
            var range = Enumerable.Range(lo, hi - lo + 1).Select(i => Assets[i]);
            if (ctrl)
                foreach (var r in range) Select(r);
            else
                SetSelection(range);
        }
        else if (ctrl)
        {
            // Ctrl toggles the clicked card, and the anchor moves to it either way.
            if (item.IsSelected) Deselect(item);
            else Select(item);
            _selectionAnchor = index;
        }
        else
        {
            SetSelection(new[] { item });
            _selectionAnchor = index;
        }

        // Shows the clicked card when it ends up selected. After a ctrl-deselect, the last
        // remaining selected card takes its place, or null.
        SelectedAsset = item.IsSelected ? item : SelectedAssets.LastOrDefault();
        UpdateSelectionSummary();
    }

    /// <summary>
    /// The anchor goes to the first card, or -1 when the grid is empty.
    /// </summary>
    public void SelectAll()
    {
        SetSelection(Assets);
        _selectionAnchor = Assets.Count > 0 ? 0 : -1;
        SelectedAsset = SelectedAssets.LastOrDefault();
        UpdateSelectionSummary();
    }

    [RelayCommand]
    private void ClearGridSelection() => ClearSelection();

    /// <summary>
    /// Resets the selection, anchor and current asset. It runs before every grid reload.
    /// </summary>
    public void ClearSelection()
    {
        SetSelection(Array.Empty<AssetItemViewModel>());
        _selectionAnchor = -1;
        SelectedAsset = null;
        UpdateSelectionSummary();
    }

    /// <summary>
    /// Skips items already selected, so SelectedAssets never holds a card twice.
    /// </summary>
    private void Select(AssetItemViewModel item)
    {
        if (item.IsSelected) return;
        item.IsSelected = true;
        SelectedAssets.Add(item);
    }

    /// <summary>
    /// Clears the flag and drops the item from the list; an item not in the list is left as it is.
    /// </summary>
    private void Deselect(AssetItemViewModel item)
    {
        item.IsSelected = false;
        SelectedAssets.Remove(item);
    }

    /// <summary>
    /// Old flags are cleared before the list is emptied, so no card keeps a stale highlight.
    /// </summary>
    private void SetSelection(IEnumerable<AssetItemViewModel> items)
    {
        foreach (var item in SelectedAssets) item.IsSelected = false;
        SelectedAssets.Clear();
        foreach (var item in items) Select(item);
    }

    private void UpdateSelectionSummary()
    {
        // Multi-selection starts at two; a single card produces no summary.
        var count = SelectedAssets.Count;
        HasMultiSelection = count > 1;
        SelectionSummary = count > 1 ? string.Format(L("Selection_Count"), count) : string.Empty;
    }

    /// Actions span a multi-selection but fall back to the current asset.
    private IReadOnlyList<AssetItemViewModel> ActionTargets() =>
        SelectedAssets.Count > 0
            ? SelectedAssets.ToList()
            : SelectedAsset is { } item ? new[] { item } : Array.Empty<AssetItemViewModel>();

    /// <summary>
    /// A clicked card acts alone unless it is part of a selection of two or more. ToList returns a
    /// copy, so callers such as RemoveTargetsAsync can deselect items while they loop.
    /// </summary>
    public IReadOnlyList<AssetItemViewModel> TargetsFor(AssetItemViewModel item) =>
        item.IsSelected && SelectedAssets.Count > 1 ? SelectedAssets.ToList() : new[] { item };

    // --- Multi-select commands ----------------------------------------------

    [RelayCommand]
    private void ToggleSelection(AssetItemViewModel item)
    {
        // The same as a ctrl-click on the card.
        if (item is not null) ApplySelection(item, ctrl: true, shift: false);
    }

    // --- Per-asset commands -------------------------------------------------

    [RelayCommand]
    private async Task OpenAssetAsync(AssetItemViewModel item)
    {
        // Falls back to the current asset when no card was passed.
        item ??= SelectedAsset;
        if (item is null) return;

        // The stored default app is used only while its executable still exists; otherwise the
        // shell opens the file with the system's own handler.
        var app = _openWith.GetDefaultFor(item.Asset.Extension);
        if (app is not null && File.Exists(app.Path))
            await _shell.LaunchWithAsync(app.Path, item.FullPath);
        else
            await _shell.OpenFileAsync(item.FullPath);

        // Either way, the open is recorded with the current time.
        await _assets.IncrementOpenCountAsync(item.Id, DateTimeOffset.Now);
    }

    [RelayCommand]
    private async Task RevealAsync(AssetItemViewModel item)
    {
        // Falls back to the current asset; with none, nothing is revealed.
        item ??= SelectedAsset;
        if (item is not null)
            await _shell.RevealInFileManagerAsync(item.FullPath);
    }

    [RelayCommand]
    private async Task AddTagAsync()
    {
        // Needs a selected asset and a non-blank tag. The text box clears only after the tag is
        // stored.
        if (SelectedAsset is not { } asset) return;
        var tag = NewTagText.Trim();
        if (tag.Length == 0) return;

        // The tag panel and the sidebar tag counts are both reloaded after the add.
        await _tagRepo.AddAsync(asset.Id, tag);
        NewTagText = string.Empty;
        await LoadTagsAsync(asset);
        await ReloadSidebarDataAsync();
    }

    [RelayCommand]
    private async Task RemoveTagAsync(string tag)
    {
        // A blank tag name is ignored; the panel and sidebar reload after removal.
        if (SelectedAsset is not { } asset || string.IsNullOrWhiteSpace(tag)) return;
        await _tagRepo.RemoveAsync(asset.Id, tag);
        await LoadTagsAsync(asset);
        await ReloadSidebarDataAsync();
    }

    [RelayCommand]
    private async Task PickRecipePhotoAsync()
    {
        // Uses the thumbnail picker to choose the recipe photo; a cancelled pick keeps any photo
        // already queued.
        var path = await _thumbnailPicker.PickThumbnailAsync();
        if (!string.IsNullOrWhiteSpace(path))
            NewRecipePhotoPath = path;
    }

    [RelayCommand]
    private void ClearRecipePhoto() => NewRecipePhotoPath = null;

    [RelayCommand]
    private async Task AddRecipeAsync()
    {
        // A recipe needs a selected asset and a name. The id is passed as 0 for a new record,
        // blank text fields become null, unparsable numbers become 0, and created and updated
        // share the same time.
        if (SelectedAsset is not { } asset) return;
        var name = NewRecipeName.Trim();
        if (name.Length == 0) return;

        var recipe = new RecipeInfo(0, asset.Id, name,
            NullIfBlank(NewRecipeMaterial), NullIfBlank(NewRecipeMachine), NullIfBlank(NewRecipeTool),
            ParseSetting(NewRecipePower), ParseSetting(NewRecipeSpeed), ParseSetting(NewRecipePasses),
            NullIfBlank(NewRecipeNotes), NewRecipePhotoPath,
            DateTimeOffset.Now, DateTimeOffset.Now);

        await _recipeRepo.CreateAsync(recipe);
        // The form is reset before the list reloads, so the new recipe appears with empty inputs.
        ResetRecipeForm();
        await LoadRecipesAsync(asset);
        StatusText = string.Format(L("Status_RecipeSaved"), name);
    }

    [RelayCommand]
    private async Task DeleteRecipeAsync(RecipeRowViewModel row)
    {
        if (row is null) return;
        // The row is taken out of the list locally instead of reloading the recipes.
        await _recipeRepo.DeleteAsync(row.Id);
        SelectedAssetRecipes.Remove(row);
        StatusText = string.Format(L("Status_RecipeDeleted"), row.Name);
    }

    /// <summary>
    /// Clears every input, including the queued photo.
    /// </summary>
    private void ResetRecipeForm()
    {
        NewRecipeName = string.Empty;
        NewRecipeMaterial = string.Empty;
        NewRecipeMachine = string.Empty;
        NewRecipeTool = string.Empty;
        NewRecipePower = string.Empty;
        NewRecipeSpeed = string.Empty;
        NewRecipePasses = string.Empty;
        NewRecipeNotes = string.Empty;
        NewRecipePhotoPath = null;
    }

    /// <summary>
    /// "  acrylic " becomes "acrylic"; whitespace alone becomes null.
    /// </summary>
    private static string? NullIfBlank(string? s) =>
        string.IsNullOrWhiteSpace(s) ? null : s.Trim();

    /// <summary>
    /// " 80 " gives 80; "-5", "fast" and "12.5" all give 0, because only whole non-negative numbers
    /// pass.
    /// </summary>
    private static int ParseSetting(string? s) =>
        int.TryParse((s ?? string.Empty).Trim(), out var v) && v >= 0 ? v : 0;

    /// <summary>
    /// The panel version: it targets the whole selection or the current asset and reads the name
    /// from the text box. The box is cleared only after the assets are added.
    /// </summary>
    [RelayCommand]
    private async Task AddToCollectionAsync()
    {
        var targets = ActionTargets();
        var name = NewCollectionText.Trim();
        if (targets.Count == 0 || name.Length == 0) return;

        var collection = await _collectionRepo.CreateOrGetAsync(name);
        var added = await _collectionRepo.AddAssetsAsync(collection.Id, targets.Select(t => t.Id));
        NewCollectionText = string.Empty;
        StatusText = string.Format(L("Status_AddedToCollection"), added, targets.Count, collection.Name);
        await ReloadSidebarDataAsync();
    }

    /// <summary>
    /// The new state is the opposite of the clicked card's and is applied to every target. A mixed
    /// selection clicked on a non-favourite all becomes favourite. In the Favorites view the grid
    /// reloads so cards that are no longer favourites drop out.
    /// </summary>
    [RelayCommand]
    private async Task ToggleFavoriteAsync(AssetItemViewModel item)
    {
        item ??= SelectedAsset;
        if (item is null) return;
        var favorite = !item.IsFavorite;
        foreach (var target in TargetsFor(item))
        {
            await _assets.SetFavoriteAsync(target.Id, favorite);
            target.SetFavorite(favorite);
        }

        if (SelectedSidebarItem?.Kind == SidebarFilterKind.Favorites)
            await RefreshAsync();
    }

    [RelayCommand]
    private async Task SetCustomThumbnailAsync(AssetItemViewModel item)
    {
        // Falls back to the current asset; a cancelled image pick leaves the thumbnail unchanged.
        item ??= SelectedAsset;
        if (item is null) return;

        var image = await _thumbnailPicker.PickThumbnailAsync();
        if (string.IsNullOrWhiteSpace(image)) return;

        await ApplyCustomThumbnailAsync(item, image);
        StatusText = string.Format(L("Status_ThumbnailSet"), Path.GetFileName(image));
    }

    [RelayCommand]
    private async Task ClearCustomThumbnailAsync(AssetItemViewModel item)
    {
        item ??= SelectedAsset;
        // Does nothing when the asset has no custom thumbnail to clear.
        if (item is null || !item.HasCustomThumbnail) return;

        await ApplyCustomThumbnailAsync(item, null);
        StatusText = L("Status_ThumbnailCleared");
    }

    /// <summary>
    /// Stores the image path, or null to clear it, then updates the card and re-renders it.
    /// SelectedAsset is re-raised so the details panel re-reads the same object.
    /// </summary>
    private async Task ApplyCustomThumbnailAsync(AssetItemViewModel item, string? image)
    {
        await _assets.SetCustomThumbnailAsync(item.Id, image);
        item.SetCustomThumbnail(image);
        // Drops the cached thumbnail and re-renders from the new source.
        _thumbnails.Refresh(item);
        OnPropertyChanged(nameof(SelectedAsset));
    }

    [RelayCommand]
    private void CopyPath(AssetItemViewModel item)
    {
        // Copies the full path of the clicked card, or of the current asset.
        item ??= SelectedAsset;
        if (item is not null)
            CopyToClipboard(item.FullPath);
    }

    [RelayCommand]
    private void CopyFileName(AssetItemViewModel item)
    {
        // Copies only the file name, with the same fallback.
        item ??= SelectedAsset;
        if (item is not null)
            CopyToClipboard(item.FileName);
    }

    /// <summary>
    /// Copies only under the classic desktop lifetime with a main window; otherwise nothing
    /// happens. The clipboard write is not awaited.
    /// </summary>
    private static void CopyToClipboard(string text)
    {
        var clipboard = (Avalonia.Application.Current?.ApplicationLifetime as IClassicDesktopStyleApplicationLifetime)
            ?.MainWindow?.Clipboard;
        if (clipboard is not null)
            _ = clipboard.SetTextAsync(text);
    }

    /// Forces a thumbnail to be regenerated: drops its cached render and queues it
    /// again, so a stale cached thumbnail shows up to date.
    [RelayCommand]
    private void RefreshPreview(AssetItemViewModel item)
    {
        item ??= SelectedAsset;
        if (item is null) return;
        // Every target's cached render is dropped and queued again; the status reports how many.
        var targets = TargetsFor(item);
        foreach (var target in targets)
            _thumbnails.Refresh(target);
        StatusText = string.Format(L("Status_PreviewRefreshed"), targets.Count);
    }

    [RelayCommand]
    private async Task FindDuplicatesAsync(AssetItemViewModel item)
    {
        // The path is read before the view changes, because the grid cards are replaced by the
        // Duplicates list.
        item ??= SelectedAsset;
        var wanted = item?.FullPath;

        var duplicatesItem = LibraryItems.FirstOrDefault(i => i.Kind == SidebarFilterKind.Duplicates);
        if (duplicatesItem is null) return;

        // RefreshAsync is awaited here so the duplicate list is in place before the match search;
        // a real selection change also starts its own unawaited refresh.
        SelectLibrary(duplicatesItem);
        await RefreshAsync();

        // Without an asset, the call just opens the Duplicates view.
        if (wanted is null) return;

        // Matches by path case-insensitively. No match means the file has no duplicate and a
        // status line says so.
        var match = Assets.FirstOrDefault(a =>
            string.Equals(a.FullPath, wanted, StringComparison.OrdinalIgnoreCase));
        if (match is not null)
            ApplySelection(match, ctrl: false, shift: false);
        else
            StatusText = L("Status_NoDuplicateForFile");
    }

    /// <summary>
    /// Adds one tag to every target in turn. The tag panel reloads only when the current asset is
    /// among them, and the sidebar counts reload after.
    /// </summary>
    public async Task<int> AddTagToTargetsAsync(AssetItemViewModel? item, string tagName)
    {
        var name = tagName.Trim();
        var targets = TargetsFor(item);
        if (name.Length == 0 || targets.Count == 0) return 0;

        foreach (var target in targets)
            await _tagRepo.AddAsync(target.Id, name);

        if (SelectedAsset is { } asset && targets.Contains(asset))
            await LoadTagsAsync(asset);
        StatusText = string.Format(L("Status_TagAdded"), name, targets.Count);
        await ReloadSidebarDataAsync();
        return targets.Count;
    }

    /// <summary>
    /// Taken from the sidebar tag entries, so it reflects the last ReloadSidebarDataAsync.
    /// </summary>
    public IReadOnlyList<string> ExistingTagNames
        => TagItems.Select(t => t.Title).ToList();

    /// Re-issues every loaded card's render at the current zoom → decode size,
    /// so a zoom change shows uniformly sized previews instead of a mix.
    public void RefreshAllThumbnails()
    {
        // Card sizes are re-raised before the renders are re-queued, so the new renders match the
        // new card size.
        OnPropertyChanged(nameof(CardWidth));
        OnPropertyChanged(nameof(CardHeight));
        _thumbnails.RefreshAll(Assets);
    }
}
