using System.Collections.ObjectModel;
using LandeNia.App.Localization;
using CommunityToolkit.Mvvm.ComponentModel;

namespace LandeNia.App.ViewModels;

/// <summary>A collapsible sidebar group.</summary>
public sealed partial class SidebarGroupViewModel : ViewModelBase
{
    [ObservableProperty] private string _title;

    public SidebarGroupViewModel(string title, IEnumerable<SidebarItemViewModel> items, string? localizationKey = null)
    {
        _title = title;
        LocalizationKey = localizationKey;
        Items = new ObservableCollection<SidebarItemViewModel>(items);
    }

    /// <summary>Key used to (re)label the group on a language switch.</summary>
    public string? LocalizationKey { get; }

    [ObservableProperty] private bool _isExpanded;

    public ObservableCollection<SidebarItemViewModel> Items { get; }

    /// <summary>Aggregate asset count (sum of the child counts).</summary>
    public int TotalCount => Items.Sum(i => i.Count);

    /// <summary>Badge text for the group header (empty when there is nothing to count).</summary>
    public string CountText => TotalCount > 0 ? TotalCount.ToString("N0") : string.Empty;

    /// <summary>Recomputes the badge after child counts change.</summary>
    public void RefreshCount()
    {
        // TotalCount is computed from the children, which raise no notification on this group, so
        // bindings must be told explicitly.
        OnPropertyChanged(nameof(TotalCount));
        OnPropertyChanged(nameof(CountText));
    }
}
