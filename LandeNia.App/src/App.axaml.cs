/*
 * Builds the service provider once the framework is initialized, then creates storage directories,
 * runs migrations, loads the license and starts its revalidation on a thread-pool task without
 * awaiting it. It chooses a language when none is stored, then applies language and theme before
 * any window exists. For desktop lifetimes it creates the main window, and its Opened handler runs
 * the welcome dialog, a possible shutdown and then the update check. Services stays null until
 * this startup sets it, and later steps read it.
 */
using System.Globalization;
using System.Runtime.Versioning;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Data.Core.Plugins;
using Avalonia.Markup.Xaml;
using LandeNia.App.Localization;
using LandeNia.App.Services;
using LandeNia.App.ViewModels;
using LandeNia.App.Views;
using LandeNia.Core.Interfaces;
using LandeNia.Infrastructure.Database;
using LandeNia.Infrastructure.Storage;
using Microsoft.Extensions.DependencyInjection;

namespace LandeNia.App;

public class App : Application
{
    /// <summary>
    /// Null until OnFrameworkInitializationCompleted assigns it; only this class sets it.
    /// </summary>
    public IServiceProvider? Services { get; private set; }

    public override void Initialize()
    {
        AvaloniaXamlLoader.Load(this);
    }

    public override void OnFrameworkInitializationCompleted()
    {
        Services = AppServices.Build();

        // Ensure storage directories exist and run migrations up front.
        Services.GetRequiredService<AppPaths>().EnsureCreated();
        // Migrations run before the license load and the view model resolution below.
        Services.GetRequiredService<MigrationRunner>().Migrate();

        // Load the stored license snapshot and revalidate it in the background.
        var licenseService = Services.GetRequiredService<ILicenseService>();
        licenseService.Load();
        // Not awaited, so startup continues while revalidation runs.
        _ = Task.Run(() => licenseService.RevalidateAsync(
            Services.GetRequiredService<ILicenseActivationClient>()));

        var settings = Services.GetRequiredService<ISettingsService>();
        // Reads the raw stored value, so only an absent or empty setting triggers detection.
        if (string.IsNullOrEmpty(settings.Get("language")))
        {
            // An OS UI culture such as fr-CA gives "fr"; de-DE or any other gives "en".
            settings.Language = CultureInfo.CurrentUICulture.TwoLetterISOLanguageName
                                    .Equals("fr", StringComparison.OrdinalIgnoreCase)
                ? "fr"
                : "en";
        }
        Localizer.Instance.SetLanguage(settings.Language);
        RequestedThemeVariant = AppTheme.Resolve(settings.Theme);

        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
        {
            var main = new Views.MainWindow
            {
                DataContext = Services.GetRequiredService<MainWindowViewModel>(),
            };
            desktop.MainWindow = main;

            // On launch, show the welcome window when required. Quit unless a full
            // license is in place afterwards; otherwise continue to the app.
            var license = Services.GetRequiredService<ILicenseService>();
            // Runs after the window is shown, so the welcome dialog can use it as its modal owner.
            main.Opened += async (_, _) =>
            {
                if (LicenseWelcomeViewModel.ShouldShow(license))
                {
                    var welcome = new LicenseWelcomeWindow(Services.GetRequiredService<LicenseWelcomeViewModel>());
                    await welcome.ShowDialog(main);
                    // Checked again after the dialog closes, because the dialog may have changed
                    // the license.
                    if (!license.Current.IsFull)
                    {
                        desktop.Shutdown();
                        return;
                    }
                }

                await CheckForAppUpdateAsync(main);
            };
        }

        base.OnFrameworkInitializationCompleted();
    }

    // Look for an app update once per launch and, when one is found, prompt to
    // install it. Any failure leaves the app untouched.
    [SupportedOSPlatform("windows")]
    private async Task CheckForAppUpdateAsync(Window owner)
    {
        try
        {
            // Services is non-null here because it was assigned before the Opened handler was
            // attached.
            var update = Services!.GetRequiredService<IUpdateService>();
            var result = await update.CheckForUpdateAsync();
            // The window may have closed while the check ran, so the prompt is skipped unless it
            // is still visible.
            if (owner.IsVisible && result is not null && result.IsUpdateAvailable && result.Manifest is not null)
            {
                await new AppUpdatePrompt(update, new AppUpdateInstaller()).ShowAsync(result.Manifest);
            }
        }
        catch
        {
            // Update checks are fire-and-forget — never disturb startup or the user.
        }
    }
}
