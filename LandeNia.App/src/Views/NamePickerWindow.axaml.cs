using System.Collections.Generic;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using LandeNia.App.Localization;

namespace LandeNia.App.Views;

/// <summary>
/// A small "type a new name or pick an existing one" dialog, used to name a new collection,
/// tag or category.
/// </summary>
public partial class NamePickerWindow : Window
{
    public NamePickerWindow() => InitializeComponent();

    /// <summary>
    /// keyPrefix picks the localisation keys, e.g. "Tag" reads "Tag_PickTitle", "Tag_Existing",
    /// "Tag_New", "Tag_None" and "Tag_Placeholder".
    /// </summary>
    private NamePickerWindow(string headline, IReadOnlyList<string> existing, string keyPrefix)
        : this()
    {
        Title               = L(keyPrefix + "_PickTitle");
        HeadlineText.Text   = headline;
        ExistingLabel.Text  = L(keyPrefix + "_Existing");
        NewLabel.Text       = L(keyPrefix + "_New");
        EmptyLabel.Text     = L(keyPrefix + "_None");
        NewNameBox.PlaceholderText = L(keyPrefix + "_Placeholder");

        NameList.ItemsSource      = existing;
        NameList.IsVisible        = existing.Count > 0;
        EmptyLabel.IsVisible      = existing.Count == 0;

        // Focus is deferred to Opened because controls can't take focus before the window is
        // shown. With existing names, focus is left alone so the list can be used first.
        Opened += (_, _) =>
        {
            if (existing.Count == 0)
                NewNameBox.Focus();
        };
    }

    /// <summary>"New collection" dialog, listing the existing collections to pick from.</summary>
    public static NamePickerWindow ForCollections(string headline, IReadOnlyList<string> existing)
        => new(headline, existing, "Collection");

    /// <summary>"New tag" dialog.</summary>
    public static NamePickerWindow ForTags(string headline, IReadOnlyList<string> existing)
        => new(headline, existing, "Tag");

    /// <summary>"New category" dialog.</summary>
    public static NamePickerWindow ForCategories(string headline, IReadOnlyList<string> existing)
        => new(headline, existing, "Category");

    private static string L(string key) => Localizer.Instance[key];

    private void OnAddClick(object? sender, RoutedEventArgs e) => Commit();

    private void OnCancelClick(object? sender, RoutedEventArgs e) => Close(null);

    private void OnListDoubleTapped(object? sender, TappedEventArgs e) => Commit();

    private void OnNewNameKeyDown(object? sender, KeyEventArgs e)
    {
        if (e.Key != Key.Enter) return;
        // Marked handled so Enter isn't also processed further up, which could fire Commit twice
        // or trigger another control.
        e.Handled = true;
        Commit();
    }

    /// <summary>
    /// Closes with the typed name, or — if the box is empty — the highlighted existing one.
    /// If both are blank, nothing happens (user can keep picking).
    /// </summary>
    private void Commit()
    {
        // Trimmed so "  Blue " closes with "Blue"; a null Text becomes null and counts as empty.
        var typed = NewNameBox.Text?.Trim();
        if (!string.IsNullOrEmpty(typed))
        {
            Close(typed);
            return;
        }

        // Only reached when the trimmed text is empty, so a whitespace-only box falls through to
        // the list selection. A blank or non-string selection leaves the window open.
        if (NameList.SelectedItem is string picked && !string.IsNullOrWhiteSpace(picked))
            Close(picked);
    }
}
