using LandeNia.Core.Enums;
using CommunityToolkit.Mvvm.ComponentModel;

namespace LandeNia.App.ViewModels;

/// <summary>
/// Row in the navigation panel: a filter entry (All Assets, Favorites, a file type, a tag) or a Collection.
/// </summary>
public sealed partial class SidebarItemViewModel : ViewModelBase
{
    public SidebarItemViewModel(string title, SidebarFilterKind kind,
        AssetType? assetType = null, string? tagName = null, long? collectionId = null,
        string? localizationKey = null)
    {
        _title = title;
        Kind = kind;
        AssetType = assetType;
        TagName = tagName;
        CollectionId = collectionId;
        LocalizationKey = localizationKey;
    }

    /// <summary>
    /// Kept so the title can be refreshed when the UI language changes; null leaves the title
    /// fixed.
    /// </summary>
    public string? LocalizationKey { get; }

    [ObservableProperty]
    private string _title;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CountText))]
    private int _count;

    /// <summary>True when there is a number to display.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CountText))]
    private bool _hasCount = true;

    [ObservableProperty] private bool _isSelected;

    public SidebarFilterKind Kind { get; }

    public AssetType? AssetType { get; }
    public string? TagName { get; }
    public long? CollectionId { get; }

    /// <summary>
    /// Thousands separators follow the current culture, e.g. 12345 shows as "12,345" in English; an
    /// empty string hides the badge.
    /// </summary>
    public string CountText => HasCount ? Count.ToString("N0") : string.Empty;
}
