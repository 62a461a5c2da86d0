/*
 * Closes with a program path as the dialog result: Add or a double-tap returns the selected item's
 * path, Browse returns a path from the picker service, and Cancel returns null.
 */
using System.Collections.Generic;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using LandeNia.App.Services;

namespace LandeNia.App.Views;

public partial class AppPickerWindow : Window
{
    /// <summary>
    /// Stays null when the parameterless constructor is used, so Browse then does nothing.
    /// </summary>
    private readonly IExecutablePickerService? _picker;

    public AppPickerWindow()
    {
        InitializeComponent();
    }

    public AppPickerWindow(IReadOnlyList<AppChoice> apps, IExecutablePickerService picker) : this()
    {
        AppList.ItemsSource = apps;
        _picker = picker;
    }

    private void OnAddClick(object? sender, RoutedEventArgs e) => Commit();
    private void OnListDoubleTapped(object? sender, TappedEventArgs e) => Commit();

    private void Commit()
    {
        // With nothing selected, the window stays open.
        if (AppList.SelectedItem is AppChoice c) Close(c.Path);
    }

    private async void OnBrowseClick(object? sender, RoutedEventArgs e)
    {
        if (_picker is null) return;
        var path = await _picker.PickExecutableAsync();
        // A null or blank result from the picker leaves the dialog open.
        if (!string.IsNullOrWhiteSpace(path)) Close(path);
    }

    private void OnCancelClick(object? sender, RoutedEventArgs e) => Close(null);
}
