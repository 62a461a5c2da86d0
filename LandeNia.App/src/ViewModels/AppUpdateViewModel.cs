/*
 * Backs the update dialog: the new version, its release notes, Later and Install. Install hands the
 * manifest to the installer; while it downloads both buttons are disabled, and a failed download or
 * verification shows in StatusText and leaves the dialog open. A mandatory update cannot be put
 * off with Later. Closing the window cancels a running download.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using LandeNia.App.Localization;
using LandeNia.App.Services;
using LandeNia.Core.Interfaces;

namespace LandeNia.App.ViewModels;

public sealed partial class AppUpdateViewModel : ViewModelBase
{
    private readonly IUpdateService _update;
    private readonly AppUpdateInstaller _installer;
    private readonly UpdateManifest _manifest;
    private CancellationTokenSource? _downloadCts;

    public AppUpdateViewModel(IUpdateService update, AppUpdateInstaller installer, UpdateManifest manifest)
    {
        _update = update;
        _installer = installer;
        _manifest = manifest;
    }

    public event Action? CloseRequested;

    public string Message => string.Format(L("Update_Available"), _manifest.Version);
    public string ReleaseNotes => _manifest.ReleaseNotes;
    public bool HasReleaseNotes => !string.IsNullOrWhiteSpace(_manifest.ReleaseNotes);

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanDismiss), nameof(CanInstall))]
    private bool _isDownloading;

    [ObservableProperty] private string _statusText = string.Empty;

    public bool CanDismiss => !IsDownloading && !_manifest.Mandatory;
    public bool CanInstall => !IsDownloading;

    private static string L(string key) => Localizer.Instance[key];

    [RelayCommand]
    private void Later() => CloseRequested?.Invoke();

    [RelayCommand]
    private async Task InstallAsync()
    {
        IsDownloading = true;
        StatusText = L("UpdateWindowDownloading");
        _downloadCts = new CancellationTokenSource();
        var installed = await _installer.InstallAsync(_update, _manifest, _downloadCts.Token);
        IsDownloading = false;
        if (!installed)
            StatusText = L("UpdateWindowFailed");
    }

    public void CancelDownload() => _downloadCts?.Cancel();
}
