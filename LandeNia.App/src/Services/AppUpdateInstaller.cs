/*
 * Installs an advertised update: the update service downloads the file to a temp folder and checks
 * its SHA-256; only a verified file is launched, after which the app exits so the installer can
 * replace it. A failed download or verification launches nothing and returns false, as does a
 * file the system can't open.
 */
using System.Diagnostics;
using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using LandeNia.Core.Interfaces;

namespace LandeNia.App.Services;

public sealed class AppUpdateInstaller
{
    /// <summary>Where the update for <paramref name="manifest"/> is downloaded to.</summary>
    public static string DownloadPath(UpdateManifest manifest)
    {
        var name = Path.GetFileName(new Uri(manifest.Url).LocalPath);
        return Path.Combine(Path.GetTempPath(), "LandeNia-update",
            string.IsNullOrEmpty(name) ? "LandeNia-" + manifest.Version : name);
    }

    public async Task<bool> InstallAsync(IUpdateService update, UpdateManifest manifest, CancellationToken cancellationToken = default)
    {
        var path = DownloadPath(manifest);
        if (!await update.DownloadAndVerifyAsync(manifest, path, cancellationToken))
            return false;

        // A system that can't open the file (no handler for it) leaves the app running, as a failure.
        try { Process.Start(new ProcessStartInfo(path) { UseShellExecute = true }); }
        catch (System.ComponentModel.Win32Exception) { return false; }
        (Application.Current?.ApplicationLifetime as IClassicDesktopStyleApplicationLifetime)?.Shutdown();
        return true;
    }
}
