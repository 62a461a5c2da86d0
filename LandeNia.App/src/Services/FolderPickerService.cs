/*
 * Shows a single-folder dialog on the desktop main window and returns the chosen folder's local
 * path, or null when no main window exists or the dialog is cancelled.
 */
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Platform.Storage;

namespace LandeNia.App.Services;

public sealed class FolderPickerService : IFolderPickerService
{
    public async Task<string?> PickFolderAsync()
    {
        var window = (Avalonia.Application.Current?.ApplicationLifetime
            as IClassicDesktopStyleApplicationLifetime)?.MainWindow;
        if (window is null) return null;

        var provider = window.StorageProvider;

        var folders = await provider.OpenFolderPickerAsync(new FolderPickerOpenOptions
        {
            Title = Localization.Localizer.Instance["Picker_AddFolder"],
            AllowMultiple = false
        });

        // Path.LocalPath converts the returned file URI to a filesystem path.
        return folders.Count > 0 ? folders[0].Path.LocalPath : null;
    }
}
