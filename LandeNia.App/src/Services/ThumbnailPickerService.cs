/*
 * Shows a single-file open dialog on the desktop main window, filtered to image and vector or
 * document formats. It returns the chosen file's local path, or null when there is no main window
 * or nothing was selected.
 */
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Platform.Storage;

namespace LandeNia.App.Services;

public sealed class ThumbnailPickerService : IThumbnailPickerService
{
    public async Task<string?> PickThumbnailAsync()
    {
        var window = (Avalonia.Application.Current?.ApplicationLifetime
            as IClassicDesktopStyleApplicationLifetime)?.MainWindow;
        if (window is null) return null;

        var provider = window.StorageProvider;

        var files = await provider.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = Localization.Localizer.Instance["Thumbnail_PickTitle"],
            AllowMultiple = false,
            FileTypeFilter = new[]
            {
                new FilePickerFileType(Localization.Localizer.Instance["Thumbnail_FileType"])
                {
                    // Raster images, SVG, PDF, DXF and AI files are the formats offered as
                    // thumbnail sources.
                    Patterns = new[]
                    {
                        "*.png", "*.jpg", "*.jpeg", "*.webp", "*.bmp",
                        "*.tif", "*.tiff", "*.svg",
                        "*.pdf", "*.dxf", "*.ai"
                    }
                }
            }
        });

        return files.Count > 0 ? files[0].Path.LocalPath : null;
    }
}
