/*
 * Registers every infrastructure service with the dependency-injection container, so the host can
 * resolve each one by its interface. Everything is a singleton. Each service, repository and the
 * shared HttpClient therefore lives for the whole process and is shared by all callers, so their
 * state must cope with concurrent use. The shell implementation is picked once, at registration,
 * from the running operating system. The license and update services get their collaborators
 * through constructor injection. The environment variables LANDENIA_LICENSE_URL and
 * LANDENIA_UPDATE_URL, when set, replace the licence server and update endpoint addresses.
 */
using LandeNia.Core;
using LandeNia.Core.Interfaces;
using LandeNia.Infrastructure.Database;
using LandeNia.Infrastructure.Duplicates;
using LandeNia.Infrastructure.Indexing;
using LandeNia.Infrastructure.Licensing;
using LandeNia.Infrastructure.OpenWith;
using LandeNia.Infrastructure.Platform;
using LandeNia.Infrastructure.Settings;
using LandeNia.Infrastructure.Storage;
using LandeNia.Infrastructure.ThumbnailCache;
using LandeNia.Infrastructure.Updater;
using LandeNia.Infrastructure.Watchers;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using System.Net.Http;

namespace LandeNia.Infrastructure;

public static class ServiceCollectionExtensions
{
    public static IServiceCollection AddLandeNiaInfrastructure(this IServiceCollection services)
    {
        // The container can supply no string root, so it builds AppPaths through the parameterless
        // constructor and always gets the per-user default location.
        services.AddSingleton<AppPaths>();

        services.AddSingleton<ISqliteConnectionFactory, SqliteConnectionFactory>();
        services.AddSingleton<MigrationRunner>();
        services.AddSingleton<ILibraryRepository, LibraryRepository>();
        services.AddSingleton<IWatchedFolderRepository, WatchedFolderRepository>();
        services.AddSingleton<IAssetRepository, AssetRepository>();
        services.AddSingleton<ITagRepository, TagRepository>();
        services.AddSingleton<ICollectionRepository, CollectionRepository>();
        services.AddSingleton<ICategoryRepository, CategoryRepository>();
        services.AddSingleton<IRecipeRepository, RecipeRepository>();

        services.AddSingleton<IAssetIndexer, AssetIndexer>();

        // This is decided once, when the container is built. Every non-Windows system, macOS and
        // Linux alike, gets the Unix implementation.
        if (OperatingSystem.IsWindows())
            services.AddSingleton<IPlatformShellService, WindowsShellService>();
        else
            services.AddSingleton<IPlatformShellService, UnixShellService>();

        services.AddSingleton<IThumbnailCache, FileSystemThumbnailCache>();
        services.AddSingleton<IDuplicateFinder, DuplicateFinder>();
        services.AddSingleton<IFolderWatcherService, FolderWatcherService>();
        services.AddSingleton<ISettingsService, SettingsService>();
        services.AddSingleton<IOpenWithService, OpenWithService>();

        services.AddSingleton<LicenseTokenVerifier>();
        services.AddSingleton<Ed25519LicenseVerifier>();
        services.AddSingleton<ILicenseService, LicenseService>();

        // Shared HttpClient for outbound requests (license activation and update checks).
        services.AddSingleton<HttpClient>();
        services.AddSingleton<ILicenseActivationClient>(sp => new SupabaseLicenseClient(
            sp.GetRequiredService<HttpClient>(), sp.GetRequiredService<ILogger<SupabaseLicenseClient>>(),
            FromEnvironment("LANDENIA_LICENSE_URL") ?? LicenseConfig.FunctionUrl));
        // The update check asks AppInfo's endpoint with AppInfo's version.
        services.AddSingleton<IUpdateService>(sp => new UpdateService(
            sp.GetRequiredService<HttpClient>(), sp.GetRequiredService<ILogger<UpdateService>>(),
            FromEnvironment("LANDENIA_UPDATE_URL") ?? AppInfo.UpdateEndpoint, AppInfo.Version));

        // Returns the same collection so registration calls can be chained.
        return services;
    }

    private static string? FromEnvironment(string name) =>
        Environment.GetEnvironmentVariable(name) is { Length: > 0 } value ? value : null;
}
