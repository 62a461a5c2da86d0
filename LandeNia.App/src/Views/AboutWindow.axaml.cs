/*
 * Fills the dialog's named text blocks once in the constructor, after InitializeComponent has
 * built them from the markup, and sends link clicks to the app's shell service. Text comes from
 * the shared localizer, and services come from the running App's provider.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Microsoft.Extensions.DependencyInjection;
using LandeNia.App.Localization;
using LandeNia.Core;
using LandeNia.Core.Interfaces;

namespace LandeNia.App.Views;

/// <summary>
/// Standalone About dialog — logo, version, license, shortcuts, copyright.
/// </summary>
public partial class AboutWindow : Window
{
    public AboutWindow()
    {
        InitializeComponent();

        // The version is the program's own, placed into the localized template.
        VersionText.Text = string.Format(L("About_Version"), AppInfo.Version);

        // GetService gives null when no licence service is registered. The edition then shows the
        // free text and the device line stays empty.
        var licenseService = Services.GetService<ILicenseService>();
        var info = licenseService?.Current;
        // A null info makes Edition null, which falls to the discard arm.
        EditionText.Text = info?.Edition switch
        {
            LicenseEdition.Trial => string.Format(L("License_Trial"), info.ExpiresAt),
            LicenseEdition.Full  => string.Format(L("License_Full"), info.Email),
            _                    => L("License_Free"),
        };
        DeviceText.Text = licenseService == null
            ? string.Empty
            : string.Format(L("About_Device"), licenseService.DeviceId);
        CopyrightText.Text = L("About_Copyright");
    }

    private static string L(string key) => Localizer.Instance[key];

    /// <summary>
    /// The cast throws if the current application is not App.
    /// </summary>
    private static IServiceProvider Services => ((App)Application.Current!).Services;

    private void OnWebsiteClick(object? sender, RoutedEventArgs e) =>
        Open("https://www.product-site.example");

    private void OnUserGuideClick(object? sender, RoutedEventArgs e) =>
        Open("https://www.product-site.example/guide");

    private void OnTutorialsClick(object? sender, RoutedEventArgs e) =>
        Open("https://www.product-site.example/tutorials");

    private void OnCloseClick(object? sender, RoutedEventArgs e) => Close();

    /// <summary>
    /// GetRequiredService throws when no shell service is registered.
    /// </summary>
    private static void Open(string url) =>
        Services.GetRequiredService<IPlatformShellService>().OpenUrlAsync(url);
}
