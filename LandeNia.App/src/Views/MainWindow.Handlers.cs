/*
 * Wires the main window's menu, dialog and item events to the view model. Help entries open web
 * pages through the platform shell service without awaiting. The settings, app-picker and preview
 * dialogs are awaited so their results can be acted on after they close. The asset repeater asks
 * for thumbnails only as elements are prepared. Services are resolved from the running App on each
 * use, and most handlers do nothing unless the DataContext is a MainWindowViewModel.
 */
using System;
using System.Linq;
using Avalonia;
using Avalonia.Interactivity;
using LandeNia.App.ViewModels;
using LandeNia.App.Services;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using LandeNia.Core.Enums;
using LandeNia.Core.Interfaces;
using LandeNia.Core.Models;
using LandeNia.Infrastructure.Storage;
using Avalonia.Controls.Documents;
using Microsoft.Extensions.DependencyInjection;

namespace LandeNia.App.Views;

public partial class MainWindow
{
    // ---------------- Menu Aide ----------------

    private void OnHelpTips(object? sender, RoutedEventArgs e)
    {
        if (DataContext is MainWindowViewModel vm) vm.ShowTips = true;
    }
    private void OnHelpUserGuide(object? sender, RoutedEventArgs e) => OpenUrl("https://www.vendor.example/guide");
    private void OnHelpTutorials(object? sender, RoutedEventArgs e) => OpenUrl("https://www.vendor.example/tutorials");
    private void OnHelpBlog(object? sender, RoutedEventArgs e) => OpenUrl("https://www.vendor.example/blog");
    private void OnHelpFaq(object? sender, RoutedEventArgs e) => OpenUrl("https://www.vendor.example/produits/product#faq");
    private void OnHelpVideoFr(object? sender, RoutedEventArgs e) => OpenUrl("https://www.youtube.com/watch?v=rqYVnF6GriE");
    private void OnHelpVideoEn(object? sender, RoutedEventArgs e) => OpenUrl("https://www.youtube.com/watch?v=gc4-rLNzbfo");

    private async void OnHelpCheckUpdates(object? sender, RoutedEventArgs e)
    {
        if (DataContext is not MainWindowViewModel vm) return;
        var updates = Services.GetRequiredService<IUpdateService>();
        vm.StatusText = L("Update_Checking");
        var result = await updates.CheckForUpdateAsync();
        // An update is reported only when there is no error and a manifest is present. Any error
        // is shown with its text. A null result or no update both give the up-to-date message.
        vm.StatusText = result is { Error: null, IsUpdateAvailable: true, Manifest: { } man }
            ? string.Format(L("Update_Available"), man.Version)
            : result?.Error is { } err ? string.Format(L("Update_Failed"), err) : L("Update_UpToDate");
    }

    private void OnHelpReport(object? sender, RoutedEventArgs e)
    {
        var shell = Services.GetRequiredService<IPlatformShellService>();
        // Both shell calls are started without awaiting, so the status text is set before either
        // folder or page has opened.
        _ = shell.OpenFolderAsync(Services.GetRequiredService<AppPaths>().LogsDirectory);
        _ = shell.OpenUrlAsync("https://www.vendor.example/contact");
        if (DataContext is MainWindowViewModel vm)
            vm.StatusText = L("Status_ReportOpened");
    }

    private void OnHelpAbout(object? sender, RoutedEventArgs e) => new AboutWindow().ShowDialog(this);

    /// <summary>
    /// The returned task is discarded, so callers never wait for the browser to open.
    /// </summary>
    private static void OpenUrl(string url) =>
        _ = Services.GetRequiredService<IPlatformShellService>().OpenUrlAsync(url);

    private async void OnSettingsClick(object? sender, RoutedEventArgs e)
    {
        if (DataContext is not MainWindowViewModel vm) return;
        var settingsVm = Services.GetRequiredService<SettingsViewModel>();
        await new SettingsWindow { DataContext = settingsVm }.ShowDialog(this);
        // The flags are read only after the awaited dialog closes, so they reflect everything
        // changed during that session.
        if (settingsVm.FoldersChanged)
            await vm.ReloadAfterSettingsAsync();
        if (settingsVm.ThumbnailSizeChanged)
            vm.RefreshAllThumbnails();
    }

    private async void OnAddApplicationClick(object? sender, RoutedEventArgs e)
    {
        if (DataContext is not MainWindowViewModel vm || vm.SelectedAsset is null) return;
        var scanner = Services.GetRequiredService<IInstalledAppScanner>();
        var picker = Services.GetRequiredService<IExecutablePickerService>();
        // Candidate apps are found by the selected asset's extension, and each one's icon is
        // loaded from its executable path.
        var choices = scanner.Discover(vm.SelectedAsset.Asset.Extension)
            .Select(a => new AppChoice(a.Name, a.Path, AppIconLoader.Load(a.Path))).ToList();

        var path = await new AppPickerWindow(choices, picker).ShowDialog<string?>(this);
        // A null or empty path adds nothing.
        if (path is { Length: > 0 })
            await vm.AddApplicationByPathAsync(path);
    }

    private async void OnInspectorPreviewTapped(object? sender, TappedEventArgs e)
    {
        if (DataContext is not MainWindowViewModel vm || vm.SelectedAsset is null) return;
        IImage? thumb = vm.SelectedAsset.Thumbnail;
        Bitmap? full = null;
        // The full-size file is decoded only for image assets that exist on disk. If decoding
        // throws, the existing thumbnail is shown instead.
        if (vm.SelectedAsset.Asset.AssetType == AssetType.Image &&
            System.IO.File.Exists(vm.SelectedAsset.FullPath))
        {
            try { thumb = full = new Bitmap(vm.SelectedAsset.FullPath); } catch { }
        }
        // With neither a thumbnail nor a decoded file there is nothing to preview.
        if (thumb is null) return;
        var win = new PreviewWindow();
        win.SetImage(thumb, vm.SelectedAsset.FileName);
        await win.ShowDialog(this);
        // Only the bitmap created here is disposed, and only after the dialog closes. The
        // thumbnail belongs to the item view model and is left alone.
        full?.Dispose();
    }

    /// <summary>
    /// The null-forgiving cast assumes Application.Current is an App.
    /// </summary>
    private static IServiceProvider Services => (Application.Current as App)!.Services;

    // ---------------- Chargement paresseux des miniatures ----------------

    private void OnAssetElementPrepared(object? sender, ItemsRepeaterElementPreparedEventArgs e)
    {
        if (DataContext is not MainWindowViewModel vm) return;
        // The bounds check keeps the index valid for the current Assets list before it is used.
        if (e.Index >= 0 && e.Index < vm.Assets.Count)
            vm.RequestThumbnail(vm.Assets[e.Index]);
    }

    private void OnAssetDoubleTapped(object? sender, TappedEventArgs e)
    {
        if (DataContext is not MainWindowViewModel vm) return;
        if (sender is Control c && c.DataContext is AssetItemViewModel item)
        {
            // The double-tapped item becomes the selection first, so the open command then acts on
            // it. The command runs only if CanExecute allows it.
            vm.ApplySelection(item, false, false);
            if (vm.OpenAssetCommand.CanExecute(item))
                vm.OpenAssetCommand.Execute(item);
        }
    }
}
