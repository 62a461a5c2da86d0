/*
 * Settings window that initializes its SettingsViewModel asynchronously when opened and closes
 * from a button handler.
 */
using System;
using Avalonia.Controls;
using Avalonia.Interactivity;
using LandeNia.App.ViewModels;

namespace LandeNia.App.Views;

public partial class SettingsWindow : Window
{
    public SettingsWindow()
    {
        InitializeComponent();
        // DataContext is read when the window opens, so one assigned after construction is used;
        // any other DataContext type skips initialization.
        Opened += async (_, _) =>
        {
            if (DataContext is SettingsViewModel vm)
                await vm.InitializeAsync();
        };
    }

    private void OnCloseClick(object? sender, RoutedEventArgs e) => Close();
}
