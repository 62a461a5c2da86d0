/*
 * Builds the App's service provider: the Infrastructure and Preview registrations, logging to
 * landenia.log in AppPaths.LogsDirectory (the folder Help › Report opens), the App's own services
 * and its view models. Everything is a singleton except the dialog view models (Settings,
 * Onboarding, LicenseWelcome), which are made fresh for each dialog.
 */
using LandeNia.App.Services;
using LandeNia.App.ViewModels;
using LandeNia.Infrastructure;
using LandeNia.Infrastructure.Storage;
using LandeNia.Preview;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using NReco.Logging.File;

namespace LandeNia.App;

public static class AppServices
{
    public static IServiceProvider Build()
    {
        var services = new ServiceCollection();
        services.AddLandeNiaInfrastructure();
        services.AddLandeNiaPreview();

        services.AddLogging(logging => logging.SetMinimumLevel(LogLevel.Information));
        // Resolved from the container so a registered AppPaths (e.g. a test root) also moves the log.
        services.AddSingleton<ILoggerProvider>(sp => new FileLoggerProvider(
            Path.Combine(sp.GetRequiredService<AppPaths>().LogsDirectory, "landenia.log"),
            new FileLoggerOptions { Append = true }));

        services.AddSingleton<IFolderPickerService, FolderPickerService>();
        services.AddSingleton<IThumbnailPickerService, ThumbnailPickerService>();
        services.AddSingleton<IExecutablePickerService, ExecutablePickerService>();
        services.AddSingleton<IInstalledAppScanner, InstalledAppScanner>();
        services.AddSingleton<ThumbnailService>();
        services.AddSingleton<MetadataBackfillService>();

        services.AddSingleton<MainWindowViewModel>();
        services.AddTransient<SettingsViewModel>();
        services.AddTransient<OnboardingViewModel>();
        services.AddTransient<LicenseWelcomeViewModel>();

        return services.BuildServiceProvider();
    }
}
