/*
 * Shows a single-file open dialog on the desktop main window and returns the chosen program's
 * local path, or null when there is no main window or nothing was picked.
 */
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Platform.Storage;

namespace LandeNia.App.Services;

public sealed class ExecutablePickerService : IExecutablePickerService
{
    public async Task<string?> PickExecutableAsync()
    {
        var window = (Avalonia.Application.Current?.ApplicationLifetime
            as IClassicDesktopStyleApplicationLifetime)?.MainWindow;
        // Non-desktop lifetimes have no window to host the dialog.
        if (window is null) return null;

        var provider = window.StorageProvider;

        var files = await provider.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = Localization.Localizer.Instance["OpenWith_PickTitle"],
            AllowMultiple = false,
            FileTypeFilter = new[]
            {
                new FilePickerFileType(Localization.Localizer.Instance["OpenWith_FileType"])
                {
                    // Only these executable and script extensions are offered in the filter.
                    Patterns = new[] { "*.exe", "*.bat", "*.cmd", "*.com" }
                }
            }
        });

        return files.Count > 0 ? files[0].Path.LocalPath : null;
    }
}
