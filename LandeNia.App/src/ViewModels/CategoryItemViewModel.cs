/*
 * One card of the category grid: the category's name, its file count and, once loaded, the
 * asset whose thumbnail serves as its cover.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using LandeNia.App.Localization;
using LandeNia.Core.Models;

namespace LandeNia.App.ViewModels;

/// <summary>A category as its card shows it.</summary>
public sealed partial class CategoryItemViewModel : ViewModelBase
{
    private readonly CategoryInfo _info;

    public CategoryItemViewModel(CategoryInfo info) => _info = info;

    public long Id => _info.Id;
    public string Name => _info.Name;

    /// <summary>"12 files", in the current language.</summary>
    public string Description => string.Format(Localizer.Instance["Category_FileCount"], _info.Count);

    /// <summary>The cover asset; its Thumbnail fills the card once the thumbnail service made it.</summary>
    [ObservableProperty] private AssetItemViewModel? _cover;

    /// <summary>Re-raises the localised texts after a language switch.</summary>
    public void RefreshLabels() => OnPropertyChanged(nameof(Description));
}
