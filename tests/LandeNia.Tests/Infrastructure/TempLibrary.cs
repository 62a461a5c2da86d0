/*
 * The infrastructure container on a temporary data root, migrated, with a temp folder for files.
 */
using LandeNia.Infrastructure;
using LandeNia.Infrastructure.Database;
using LandeNia.Infrastructure.Storage;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.DependencyInjection;

namespace LandeNia.Tests.Infrastructure;

/// <summary>
/// Each instance owns its own temporary root, service provider and migrated database, so tests
/// share no state. Dispose it to release the database and remove the folder.
/// </summary>
internal sealed class TempLibrary : IDisposable
{
    private readonly ServiceProvider _provider;

    public TempLibrary()
    {
        Root = Directory.CreateTempSubdirectory("landenia-test-").FullName;
        Files = Directory.CreateDirectory(Path.Combine(Root, "files")).FullName;
        var services = new ServiceCollection().AddLogging().AddLandeNiaInfrastructure();
        // Registered after AddLandeNiaInfrastructure, this AppPaths is the one GetRequiredService
        // resolves, since the container returns the last registration of a type.
        services.AddSingleton(new AppPaths(Path.Combine(Root, "data")));
        _provider = services.BuildServiceProvider();
        // The data folders are created before the migrations run.
        Get<AppPaths>().EnsureCreated();
        Get<MigrationRunner>().Migrate();
    }

    public string Root { get; }
    public string Files { get; }

    public T Get<T>() where T : notnull => _provider.GetRequiredService<T>();

    public string Write(string relative, string content)
    {
        var path = Path.Combine(Files, relative);
        // This creates any subfolder named in the relative path, such as sub for sub/plate.dxf.
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, content);
        return path;
    }

    public void Dispose()
    {
        _provider.Dispose();
        // Pooled SQLite connections can keep the database file open and block the delete. An
        // IOException from the delete is ignored so that disposal never throws for it.
        SqliteConnection.ClearAllPools();
        try { Directory.Delete(Root, true); } catch (IOException) { }
    }
}
