/*
 * Offers an available update: finds the main window itself and shows AppUpdateWindow over it with
 * an AppUpdateViewModel for the manifest, until the user picks Later or the install starts.
 */
using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using LandeNia.App.ViewModels;
using LandeNia.App.Views;
using LandeNia.Core.Interfaces;

namespace LandeNia.App.Services;

public sealed class AppUpdatePrompt
{
    private readonly IUpdateService _update;
    private readonly AppUpdateInstaller _installer;

    public AppUpdatePrompt(IUpdateService update, AppUpdateInstaller installer)
    {
        _update = update;
        _installer = installer;
    }

    public async Task ShowAsync(UpdateManifest manifest)
    {
        var owner = (Application.Current?.ApplicationLifetime as IClassicDesktopStyleApplicationLifetime)?.MainWindow;
        // Without a main window there is nothing to show the dialog over.
        if (owner is null) return;

        var window = new AppUpdateWindow { DataContext = new AppUpdateViewModel(_update, _installer, manifest) };
        await window.ShowDialog(owner);
    }
}
