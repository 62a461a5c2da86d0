/*
 * Turns an executable's associated icon into an Avalonia bitmap and caches each path's result,
 * including null, so extraction runs once per path. Icons are only extracted on Windows and only
 * for files that exist, and any extraction error yields null.
 */
using Avalonia.Media.Imaging;

namespace LandeNia.App.Services;

public static class AppIconLoader
{
    /// <summary>
    /// Keys ignore case, so differently cased spellings of one path share a single entry.
    /// </summary>
    private static readonly Dictionary<string, Bitmap?> Cache =
        new(StringComparer.OrdinalIgnoreCase);

    public static Bitmap? Load(string? exePath)
    {
        if (string.IsNullOrEmpty(exePath)) return null;
        if (Cache.TryGetValue(exePath, out var cached)) return cached;

        Bitmap? bmp = null;
        try
        {
            if (OperatingSystem.IsWindows() && File.Exists(exePath))
                bmp = ExtractWindows(exePath);
        }
        catch
        {
            bmp = null;
        }

        Cache[exePath] = bmp;
        return bmp;
    }

    [System.Runtime.Versioning.SupportedOSPlatform("windows")]
    private static Bitmap? ExtractWindows(string exePath)
    {
        using var icon = System.Drawing.Icon.ExtractAssociatedIcon(exePath);
        if (icon is null) return null;
        using var bitmap = icon.ToBitmap();
        using var stream = new MemoryStream();
        bitmap.Save(stream, System.Drawing.Imaging.ImageFormat.Png);
        stream.Position = 0;
        return new Bitmap(stream);
    }
}
