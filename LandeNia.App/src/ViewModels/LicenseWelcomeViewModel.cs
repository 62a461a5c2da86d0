/*
 * Backs the demo-mode welcome dialog. Activate checks the two fields, sends the e-mail, key and
 * device id to the activation client, then passes the returned token to the licence service. Only
 * when that service accepts the token is the seen flag written to settings and CloseRequested
 * raised; otherwise a message goes to Status. The Close command raises the same event.
 */
using System.Diagnostics;
using LandeNia.Core.Interfaces;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace LandeNia.App.ViewModels;

/// <summary>
/// Dialog d'accueil PandaFile, affiché en mode démo sans licence.
/// Deux voies : ouvrir la page d'essai ou saisir la licence.
/// </summary>
public sealed partial class LicenseWelcomeViewModel : ViewModelBase
{
    /// <summary>
    /// Settings key that MarkSeen sets to "true" after a successful activation.
    /// </summary>
    public const string SeenKey = "license_welcome_shown";

    private readonly ILicenseService _license;
    private readonly ILicenseActivationClient _client;
    private readonly ISettingsService _settings;

    [ObservableProperty]
    private bool _isBusy;

    public event Action? CloseRequested;

    [ObservableProperty]
    private string _email = "";

    [ObservableProperty]
    private string _licenseKey = "";

    [ObservableProperty]
    private string _status = "";

    public LicenseWelcomeViewModel(
        ILicenseService license,
        ILicenseActivationClient client,
        ISettingsService settings)
    {
        _license = license;
        _client = client;
        _settings = settings;
    }

    /// <summary>Affiché seulement en mode démo.</summary>
    public static bool ShouldShow(ILicenseService license) => !license.Current.IsFull;

    private static string L(string key) => Localization.Localizer.Instance[key];

    [RelayCommand]
    private async Task Activate()
    {
        // Both fields must be non-blank before any network call is made.
        if (string.IsNullOrWhiteSpace(Email) || string.IsNullOrWhiteSpace(LicenseKey))
        {
            Status = L("LicenseWelcome_NeedFields");
            return;
        }

        IsBusy = true;
        Status = L("LicenseWelcome_Activating");
        var r = await _client.ActivateAsync(Email, LicenseKey, _license.DeviceId);
        // All three conditions must hold: the client reports success, the token is non-empty, and
        // the licence service accepts it. A rejected token falls through to the status mapping
        // below.
        if (r.Success && r.Token is { Length: > 0 } token && _license.Activate(token))
        {
            MarkSeen();
            CloseRequested?.Invoke();
            return;
        }

        // "network" and "OK" (success reported but the token was unusable) become localized texts.
        // Any other message is shown exactly as the client sent it.
        Status = r.Message switch
        {
            "network" => L("LicenseWelcome_Unavailable"),
            "OK" => L("LicenseWelcome_TokenRejected"),
            _ => r.Message!
        };
        IsBusy = false;
    }

    [RelayCommand]
    private static void OpenTrial() => OpenUrl("https://www.vendor.example/telecharger");

    [RelayCommand]
    private static void OpenBuy() => OpenUrl("https://www.vendor.example/acheter?product=PANDAFILE");

    [RelayCommand]
    private void Close() => CloseRequested?.Invoke();

    private static void OpenUrl(string url)
    {
        try
        {
            // UseShellExecute lets the operating system open the URL with its default handler. Any
            // exception is swallowed, so the dialog stays open either way.
            Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
        }
        catch
        {
        }
    }

    private void MarkSeen() => _settings.Set(SeenKey, "true");
}
