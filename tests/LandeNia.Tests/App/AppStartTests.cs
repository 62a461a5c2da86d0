/*
 * The App's start and dialogs through the App's own container: every service the App asks for
 * resolves, the licence welcome dialog's Activate paths and Close, Settings changes that persist
 * and relabel through {loc:T}, and the update prompt refusing a download whose SHA-256 differs.
 */
using System.Net;
using System.Net.Sockets;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Input;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Avalonia.Styling;
using LandeNia.App;
using LandeNia.App.Localization;
using LandeNia.App.Services;
using LandeNia.App.ViewModels;
using LandeNia.App.Views;
using LandeNia.Core.Interfaces;
using LandeNia.Infrastructure.Database;
using Xunit;

namespace LandeNia.Tests.App;

/// <summary>
/// Joining the "App" collection gives this class the single HeadlessApp fixture that the other App
/// test classes use, so they share one container, database and UI thread, and xUnit runs them one
/// after another.
/// </summary>
[Collection("App")]
public sealed class AppStartTests
{
    /// <summary>
    /// Shared state outlives each test: language, theme, folders and licence changes made here are
    /// seen by later tests unless they are undone, as the settings test does in its finally block.
    /// </summary>
    private readonly HeadlessApp _app;

    public AppStartTests(HeadlessApp app) => _app = app;

    /// <summary>
    /// Reads the text in whatever language Localizer.Instance holds when the assertion runs, so
    /// expectations follow a language switch made earlier in the same test.
    /// </summary>
    private static string L(string key) => Localizer.Instance[key];

    [Fact]
    public void Container_resolves_every_service_and_view_model_the_app_asks_for()
    {
        _app.Run(() =>
        {
            // The types the App resolves at run time; GetService returns null for one with no
            // registration, which fails the NotNull check below.
            Type[] asked =
            [
                typeof(MainWindowViewModel), typeof(SettingsViewModel), typeof(OnboardingViewModel),
                typeof(LicenseWelcomeViewModel), typeof(IPreviewEngine), typeof(IUpdateService),
                typeof(ILicenseService), typeof(ILicenseActivationClient), typeof(ISettingsService),
                typeof(MigrationRunner), typeof(IPlatformShellService), typeof(IInstalledAppScanner),
                typeof(IExecutablePickerService), typeof(IFolderPickerService), typeof(IThumbnailPickerService),
            ];
            foreach (var type in asked)
                Assert.NotNull(_app.Services.GetService(type));

            // Dialog view models are fresh per dialog; the main one is shared.
            Assert.NotSame(_app.Get<SettingsViewModel>(), _app.Get<SettingsViewModel>());
            // Two resolutions give one instance, so the main view model is shared across the
            // container, unlike the per-dialog Settings view model checked just above.
            Assert.Same(_app.Get<MainWindowViewModel>(), _app.Get<MainWindowViewModel>());
        });
        // The database must sit under the fixture's XDG_DATA_HOME (DataRoot + "/xdg") in a
        // LandeNia folder, which shows AppPaths read the variable set before the session started.
        Assert.StartsWith(_app.DataRoot + "/xdg/LandeNia/", _app.Paths.DatabasePath);
        // The file exists once startup has finished, before any test touches the repositories.
        Assert.True(File.Exists(_app.Paths.DatabasePath));
    }

    [Fact]
    public void Welcome_activate_shows_need_fields_refusal_as_sent_and_unavailable()
    {
        // RunAsync blocks until the async body has finished on the UI thread and rethrows its
        // failure, so assertions inside count for this test.
        _app.RunAsync(async () =>
        {
            var real = _app.Get<LicenseWelcomeViewModel>();
            await real.ActivateCommand.ExecuteAsync(null);
            // With Email and LicenseKey still empty, Activate ends at the NeedFields status.
            Assert.Equal(L("LicenseWelcome_NeedFields"), real.Status);

            // Nothing listens at the licence address: the client says "network".
            real.Email = "maker@example.com";
            real.LicenseKey = "AAAA-BBBB-CCCC-DDDD";
            await real.ActivateCommand.ExecuteAsync(null);
            Assert.Equal(L("LicenseWelcome_Unavailable"), real.Status);
            // IsBusy is back to false after the network failure, so the button is usable again.
            Assert.False(real.IsBusy);

            // A hand-built view model with the refusing client but the container's licence and
            // settings services, so the refusal text is checked without any network.
            var refusing = new LicenseWelcomeViewModel(_app.Get<ILicenseService>(),
                new RefusingClient("Licence key revoked"), _app.Get<ISettingsService>())
            {
                Email = "maker@example.com",
                LicenseKey = "AAAA-BBBB-CCCC-DDDD",
            };
            await refusing.ActivateCommand.ExecuteAsync(null);
            Assert.Equal("Licence key revoked", refusing.Status);
            // The shared licence service is still not Full after a refused activation.
            Assert.False(_app.Get<ILicenseService>().Current.IsFull);
        });
    }

    [Fact]
    public void Welcome_close_closes_the_window()
    {
        _app.Run(() =>
        {
            var vm = _app.Get<LicenseWelcomeViewModel>();
            var window = new LicenseWelcomeWindow(vm);
            window.Show();
            Assert.True(window.IsVisible);
            // CloseCommand lives on the view model, yet the window it was built with hides at
            // once, with no dispatcher wait.
            vm.CloseCommand.Execute(null);
            Assert.False(window.IsVisible);
        });
    }

    [Fact]
    public void Dialogs_open_and_the_preview_closes_on_escape()
    {
        _app.Run(() =>
        {
            // Points at the closed address with an empty hash; it only has to construct the update
            // view model and is never installed here.
            var manifest = new UpdateManifest("99.0.0", HeadlessApp.ClosedUrl + "/setup.bin", "", "", false, "");
            Window[] dialogs =
            [
                new AboutWindow(), new ConfirmWindow("Remove?", "Detail"), NamePickerWindow.ForTags("Tag", ["wood"]),
                new AppPickerWindow([], _app.Get<IExecutablePickerService>()),
                new SettingsWindow { DataContext = _app.Get<SettingsViewModel>() },
                new OnboardingWindow { DataContext = _app.Get<OnboardingViewModel>() },
                new AppUpdateWindow { DataContext = new AppUpdateViewModel(_app.Get<IUpdateService>(), new AppUpdateInstaller(), manifest) },
            ];
            foreach (var dialog in dialogs)
            {
                // Show builds each window's visual tree, so a failing template or binding throws
                // here, before the next dialog is tried.
                dialog.Show();
                Assert.True(dialog.IsVisible);
                dialog.Close();
            }

            var preview = new PreviewWindow();
            // The packaged logo is loaded through an avares URI; the second argument becomes the
            // window title checked below.
            preview.SetImage(new Bitmap(AssetLoader.Open(new Uri("avares://LandeNia.App/Assets/logo.png"))), "logo.png");
            preview.Show();
            Assert.Equal("logo.png", preview.Title);
            // An Escape key press sent through the headless input closes the preview.
            preview.KeyPress(Key.Escape, RawInputModifiers.None, PhysicalKey.Escape, null);
            Assert.False(preview.IsVisible);
        });
    }

    [Fact]
    public void Settings_changes_language_theme_and_thumbnail_size_and_persists_them()
    {
        _app.RunAsync(async () =>
        {
            var settings = _app.Get<ISettingsService>();
            var label = new TextBlock();
            // The {loc:T} markup extension used in code: ProvideValue yields a binding that
            // follows Localizer's language, so the label relabels when the language changes.
            label.Bind(TextBlock.TextProperty, (Avalonia.Data.BindingBase)new TExtension("Settings_Theme").ProvideValue(null!));
            var window = new Window { Content = label };
            window.Show();
            // Text before any change; after the finally block restores language index 0, the label
            // must read this again.
            var english = label.Text;

            var vm = _app.Get<SettingsViewModel>();
            await vm.InitializeAsync();
            try
            {
                // Setters apply and persist at once, with no save step: index 1 is "fr", the theme
                // index is Metro's position in AppTheme.Keys, and thumbnail index 2 stores 512.
                vm.LanguageIndex = 1;
                vm.ThemeIndex = Array.IndexOf(AppTheme.Keys, "Metro");
                vm.ThumbnailIndex = 2;

                Assert.Equal("fr", settings.Language);
                Assert.Equal("fr", Localizer.Instance.Language);
                Assert.NotEqual(english, label.Text);
                Assert.Equal(Strings.Get("fr", "Settings_Theme"), label.Text);
                Assert.Equal("Metro", settings.Theme);
                Assert.Equal(AppTheme.Metro, Application.Current!.RequestedThemeVariant);
                Assert.Equal(512, settings.ThumbnailSize);
                Assert.True(vm.ThumbnailSizeChanged);

                // A fresh view model reads the stored values back; (1, 3, 2) also shows Metro sits
                // at index 3 of AppTheme.Keys.
                var reopened = _app.Get<SettingsViewModel>();
                await reopened.InitializeAsync();
                Assert.Equal((1, 3, 2), (reopened.LanguageIndex, reopened.ThemeIndex, reopened.ThumbnailIndex));
            }
            finally
            {
                // Restores English and theme index 1 (Light, checked below) even on failure, so
                // later tests in the shared fixture do not run in French or Metro.
                vm.LanguageIndex = 0;
                vm.ThemeIndex = 1;
                window.Close();
            }
            Assert.Equal(english, label.Text);
            Assert.Equal(ThemeVariant.Light, Application.Current!.RequestedThemeVariant);
        });
    }

    [Fact]
    public void Update_install_refuses_a_file_whose_sha256_differs_and_launches_nothing()
    {
        var port = FreePort();
        using var server = new HttpListener();
        server.Prefixes.Add($"http://127.0.0.1:{port}/");
        server.Start();
        // Serves exactly one request, whatever its path, with a body whose hash differs from the
        // manifest's.
        _ = Task.Run(async () =>
        {
            var ctx = await server.GetContextAsync();
            var body = "not the advertised installer"u8.ToArray();
            await ctx.Response.OutputStream.WriteAsync(body);
            ctx.Response.Close();
        });

        var manifest = new UpdateManifest("99.0.0", $"http://127.0.0.1:{port}/LandeNia-setup.bin",
            new string('0', 64), "", false, "Notes");
        _app.RunAsync(async () =>
        {
            var vm = new AppUpdateViewModel(_app.Get<IUpdateService>(), new AppUpdateInstaller(), manifest);
            await vm.InstallCommand.ExecuteAsync(null);

            // The mismatch ends in the Failed status with Install and Dismiss enabled again, so
            // the user can retry or close.
            Assert.Equal(L("UpdateWindowFailed"), vm.StatusText);
            Assert.True(vm.CanInstall && vm.CanDismiss);
        });
        // Checked after RunAsync returns: no file is left where the installer saves downloads.
        Assert.False(File.Exists(AppUpdateInstaller.DownloadPath(manifest)));
    }

    private static int FreePort()
    {
        // Binding port 0 lets the OS pick a free loopback port; it is read and released for the
        // HttpListener to take.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return port;
    }

    /// <summary>
    /// Activation fails with the given message, an empty token and zero devices; validation reports
    /// Revoked; deactivation does nothing.
    /// </summary>
    private sealed class RefusingClient(string message) : ILicenseActivationClient
    {
        public Task<ActivationResult> ActivateAsync(string email, string licenseKey, string deviceFingerprint, CancellationToken cancellationToken = default) =>
            Task.FromResult(new ActivationResult(false, "", message, 0, 0));

        public Task<ValidationOutcome> ValidateAsync(string token, CancellationToken cancellationToken = default) =>
            Task.FromResult(ValidationOutcome.Revoked);

        public Task DeactivateAsync(string token, CancellationToken cancellationToken = default) => Task.CompletedTask;
    }
}
