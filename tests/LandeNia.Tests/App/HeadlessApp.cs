/*
 * Shared fixture for the App's tests: runs the real App class headless, rendering with Skia, on a
 * temporary data root (XDG_DATA_HOME, which the container's default AppPaths reads, set to a
 * folder that does not exist yet so AppPaths must create it), with the
 * licence and update addresses on a closed 127.0.0.1 port. With no desktop lifetime the App builds
 * its services, migrates and loads the licence, but opens no window; tests open their own. Run and
 * RunAsync dispatch test code onto the UI thread. Test classes join with [Collection("App")].
 */
using Avalonia;
using Avalonia.Headless;
using Xunit;
using LandeNia.Infrastructure.Storage;
using Microsoft.Extensions.DependencyInjection;

namespace LandeNia.Tests.App;

public sealed class HeadlessApp : IDisposable
{
    private readonly HeadlessUnitTestSession _session;

    public HeadlessApp()
    {
        DataRoot = Directory.CreateTempSubdirectory("landenia-app-").FullName;
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", DataRoot + "/xdg");
        Environment.SetEnvironmentVariable("LANDENIA_LICENSE_URL", ClosedUrl + "/license");
        Environment.SetEnvironmentVariable("LANDENIA_UPDATE_URL", ClosedUrl + "/update/latest");
        _session = HeadlessUnitTestSession.StartNew(typeof(HeadlessApp), AvaloniaTestIsolationLevel.PerAssembly);
        Services = Run(() => ((LandeNia.App.App)Application.Current!).Services!);
    }

    /// <summary>A 127.0.0.1 address where nothing listens.</summary>
    public const string ClosedUrl = "http://127.0.0.1:9";

    public string DataRoot { get; }

    /// <summary>The App's own container, built by App.OnFrameworkInitializationCompleted.</summary>
    public IServiceProvider Services { get; }

    public T Get<T>() where T : notnull => Services.GetRequiredService<T>();

    public AppPaths Paths => Get<AppPaths>();

    /// <summary>Entry point the headless session configures the App from.</summary>
    public static AppBuilder BuildAvaloniaApp() =>
        AppBuilder.Configure<LandeNia.App.App>()
            .UseSkia()
            .WithInterFont()
            .UseHeadless(new AvaloniaHeadlessPlatformOptions { UseHeadlessDrawing = false });

    public void Run(Action action) => _session.Dispatch(action, CancellationToken.None).GetAwaiter().GetResult();

    public T Run<T>(Func<T> action) => _session.Dispatch(action, CancellationToken.None).GetAwaiter().GetResult();

    public void RunAsync(Func<Task> action) =>
        _session.Dispatch(async () => { await action(); return true; }, CancellationToken.None).GetAwaiter().GetResult();

    public void Dispose()
    {
        _session.Dispose();
        try { Directory.Delete(DataRoot, recursive: true); } catch { }
    }
}

[CollectionDefinition("App")]
public sealed class AppCollection : ICollectionFixture<HeadlessApp>
{
}
