/*
 * More of MainWindowTests (same real MainWindow and container): scanning controls, Recent, the
 * per-file open / reveal / copy actions, Settings and the update check. Shell launches are seen
 * through a recording "xdg-open" put first on PATH and recording programs handed in as apps; the
 * update server is a loopback HttpListener on 127.0.0.1.
 */
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Security.Cryptography;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;
using Avalonia.VisualTree;
using LandeNia.App.Localization;
using LandeNia.App.Services;
using LandeNia.App.ViewModels;
using LandeNia.App.Views;
using LandeNia.Core;
using LandeNia.Core.Enums;
using LandeNia.Core.Interfaces;
using LandeNia.Core.Models;
using LandeNia.Infrastructure.Updater;
using Microsoft.Extensions.Logging;
using Xunit;

namespace LandeNia.Tests.App;

public sealed partial class MainWindowTests
{
    /// <summary>
    /// Same lookup as in AppStartTests: text in the language current at the moment of the call.
    /// </summary>
    private static string L(string key) => Localizer.Instance[key];

    [Fact]
    public void A_scan_can_be_cancelled_the_watcher_rescans_and_an_offline_folder_marks_nothing_missing()
    {
        _app.RunAsync(async () =>
        {
            await OpenAsync();
            await AddFolderAsync("jobscan", "one.svg");
            var one = Vm.Assets[0].FullPath;
            var dir = Path.GetDirectoryName(one)!;

            // A new file in the scanned folder should trigger the watcher; waiting for two assets
            // and no scan running shows the rescan finished.
            File.WriteAllText(Path.Combine(dir, "two.svg"), "<svg xmlns=\"http://www.w3.org/2000/svg\"/>");
            await Until(() => Vm.Assets.Count == 2 && !Vm.IsScanning);

            // Cancels the moment IsScanning turns true, so the following scan is stopped from its
            // start.
            void CancelOnStart(object? s, System.ComponentModel.PropertyChangedEventArgs e)
            {
                if (e.PropertyName == nameof(Vm.IsScanning) && Vm.IsScanning) Vm.CancelScanCommand.Execute(null);
            }
            Vm.PropertyChanged += CancelOnStart;
            // The handler is removed in finally so no later scan in the shared fixture gets
            // cancelled.
            try { await Vm.AddAndScanFolderAsync(dir); }
            finally { Vm.PropertyChanged -= CancelOnStart; }
            Assert.Equal(L("Status_ScanCancelled"), Vm.StatusText);

            // Moving the folder away makes it look like an offline drive; rescanning it must leave
            // the known file not missing, and the folder is moved back afterwards.
            Directory.Move(dir, dir + "-offline");
            await Vm.AddAndScanFolderAsync(dir);
            Assert.False((await _app.Get<IAssetRepository>().GetByPathAsync(one))!.IsMissing);
            Directory.Move(dir + "-offline", dir);
        });
    }

    [Fact]
    public void Recent_lists_the_last_opened_file_first()
    {
        // PATH points at the recorder only for this test; Dispose puts the old value back.
        using var shell = new ShellRecorder();
        _app.RunAsync(async () =>
        {
            await OpenAsync();
            await AddFolderAsync("jobrecent", "first.svg", "second.svg", "never.svg");
            await Vm.OpenAssetCommand.ExecuteAsync(Vm.Assets.First(a => a.FileName == "second.svg"));
            await Vm.OpenAssetCommand.ExecuteAsync(Vm.Assets.First(a => a.FileName == "first.svg"));

            Vm.SelectSidebarCommand.Execute(Library(SidebarFilterKind.Recent));
            // first.svg was opened last, so it leads, second.svg follows, and the never-opened
            // file comes after both.
            await Until(() => Names() == "first.svg,second.svg,never.svg");
            // Clears the Recent filter so later tests see the whole library.
            Vm.ClearAllFiltersCommand.Execute(null);
        });
    }

    [Fact]
    public void Open_uses_the_default_app_picked_apps_can_be_set_default_and_removed_and_import_launches()
    {
        using var shell = new ShellRecorder();
        _app.RunAsync(async () =>
        {
            await OpenAsync();
            await AddFolderAsync("jobopen", "cut.svg");
            var cut = Vm.Assets[0];
            // Recording scripts in the recorder's folder; each launch logs "name arguments".
            var (burner, inkpad) = (shell.App("burner"), shell.App("inkpad"));
            // A background refresh may drop the selection the open-with commands act on, so each
            // step selects first.
            void Select() => Vm.ApplySelection(Vm.Assets.First(a => a.FullPath == cut.FullPath), false, false);

            // No app is set for .svg yet, so this open goes to the recording xdg-open, the first
            // expected line below.
            await Vm.OpenAssetCommand.ExecuteAsync(cut);
            // The picker the details panel's Add opens, with the app chosen in its list.
            var picker = new AppPickerWindow([new AppChoice("burner", burner, null)], _app.Get<IExecutablePickerService>());
            // The dialog is owned by the main window; the last Button in the picker's visual tree
            // is taken as its confirm button, and the result is the chosen path.
            var picked = picker.ShowDialog<string?>(await OpenAsync());
            picker.FindControl<ListBox>("AppList")!.SelectedIndex = 0;
            picker.GetVisualDescendants().OfType<Button>().Last().RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
            var path = await picked;
            Select();
            await Vm.AddApplicationByPathAsync(path!);
            await Vm.AddApplicationByPathAsync(inkpad);
            // The first app added for .svg becomes the default.
            Assert.True(Vm.OpenWithApps.Single(a => a.App.Name == "burner").IsDefault);
            Vm.SetDefaultAppCommand.Execute(Vm.OpenWithApps.Single(a => a.App.Name == "inkpad"));
            // With inkpad now the default, this open launches inkpad rather than xdg-open.
            await Vm.OpenAssetCommand.ExecuteAsync(cut);
            Select();
            Vm.RemoveOpenWithAppCommand.Execute(Vm.OpenWithApps.Single(a => a.App.Name == "inkpad"));
            // Removing inkpad leaves burner, which is the default again.
            Assert.True(Assert.Single(Vm.OpenWithApps).IsDefault);
            await Vm.ImportToSoftwareCommand.ExecuteAsync(new ExternalApp("LightBurn", shell.App("lightburn")));

            await shell.Until("xdg-open " + cut.FullPath, "inkpad " + cut.FullPath, "lightburn " + cut.FullPath);
            // The open-with choice persists in the shared fixture, so burner is removed for later
            // tests.
            _app.Get<IOpenWithService>().RemoveApp(".svg", burner);
        });
    }

    [Fact]
    public void Reveal_opens_the_files_folder()
    {
        // Copy path / file name reach the clipboard through the desktop lifetime's main window,
        // which a headless session does not have, so they are not run here.
        using var shell = new ShellRecorder();
        _app.RunAsync(async () =>
        {
            await OpenAsync();
            await AddFolderAsync("jobreveal", "gear.svg");
            var gear = Vm.Assets[0];
            // Reveal hands the file's folder, not the file, to xdg-open.
            await Vm.RevealCommand.ExecuteAsync(gear);
            await shell.Until("xdg-open " + Path.GetDirectoryName(gear.FullPath));
        });
    }

    [Fact]
    public void Dragging_a_dxf_card_out_of_the_grid_carries_its_file()
    {
        _app.RunAsync(async () =>
        {
            var window = await OpenAsync();
            await AddFolderAsync("jobdrag", "plate.dxf");
            var grid = window.FindControl<ItemsRepeater>("AssetGrid")!;
            // The card exists only after the grid lays out following a refresh, hence the wait.
            await Until(() => Cards(grid).Count(c => c.DataContext == Vm.Assets[0]) == 1); // laid out after a refresh
            var card = Cards(grid).Single(c => c.DataContext == Vm.Assets[0]);
            IDataTransfer? dropped = null;
            // The window itself stands in for a drop target outside it (the in-process drag source).
            DragDrop.SetAllowDrop(window, true);
            EventHandler<DragEventArgs> onDrop = (_, e) => dropped = e.DataTransfer;
            window.AddHandler(DragDrop.DropEvent, onDrop);

            // The card's centre in window coordinates, where the drag begins.
            var at = card.TranslatePoint(new Point(card.Bounds.Width / 2, card.Bounds.Height / 2), window)!.Value;
            // Press, a short move, a pause, a longer move and release over the window itself, so
            // the drag starts from the card and drops back onto the window.
            window.MouseDown(at, MouseButton.Left);
            window.MouseMove(at + new Point(12, 0), RawInputModifiers.LeftMouseButton);
            await Task.Delay(100);
            window.MouseMove(at + new Point(60, 0), RawInputModifiers.LeftMouseButton);
            window.MouseUp(at + new Point(60, 0), MouseButton.Left);
            await Until(() => dropped is not null);
            // Exactly one file arrives, and its local path is the asset's own.
            var file = Assert.Single(dropped!.TryGetFiles()!);
            Assert.Equal(Vm.Assets[0].FullPath, file.TryGetLocalPath());
            window.RemoveHandler(DragDrop.DropEvent, onDrop);
            DragDrop.SetAllowDrop(window, false);
        });
    }

    [Fact]
    public void Settings_adds_and_removes_a_folder_clears_the_cache_refuses_a_bad_token_and_lists_formats()
    {
        // Created first so the stub picker returns a folder that already exists.
        var dir = Directory.CreateDirectory(Path.Combine(_app.DataRoot, "files", "jobsettings")).FullName;
        _app.RunAsync(async () =>
        {
            var vm = Settings(new PickedFolder(dir), _app.Get<IUpdateService>());
            var window = new SettingsWindow { DataContext = vm };
            window.Show();
            // The cache size shows "—" until it has been measured.
            await Until(() => vm.CacheSizeText != "—");

            await vm.AddFolderCommand.ExecuteAsync(null);
            var row = Assert.Single(vm.Folders, f => f.Path == dir);
            await vm.RemoveFolderCommand.ExecuteAsync(row);
            Assert.DoesNotContain(vm.Folders, f => f.Path == dir);
            // FoldersChanged stays set after the add and remove.
            Assert.True(vm.FoldersChanged);

            // A 2048-byte file in the thumbnail cache; clearing empties it and the size reads "0
            // B".
            File.WriteAllBytes(Path.Combine(_app.Paths.ThumbnailCacheDirectory, "old.png"), new byte[2048]);
            vm.ClearCacheCommand.Execute(null);
            Assert.Equal("0 B", vm.CacheSizeText);

            // Text that is not a valid token, spaces included, is rejected with License_Invalid
            // and leaves the licence not full.
            vm.LicenseKeyInput = " not-a-licence-token ";
            vm.ActivateCommand.Execute(null);
            Assert.Equal((L("License_Invalid"), false), (vm.ActivationMessage, vm.IsFull));
            vm.DeactivateCommand.Execute(null);
            // Deactivating clears the message and shows the Free status.
            Assert.Equal((string.Empty, L("License_Free")), (vm.ActivationMessage, vm.LicenseStatus));

            var labels = window.GetVisualDescendants().OfType<TextBlock>().Select(t => t.Text).ToList();
            // Every listed format name appears in some TextBlock of the window.
            Assert.All(vm.Formats, f => Assert.Contains(f.Format, labels));
            window.Close();
        });
    }

    [Fact]
    public void Check_for_updates_finds_a_newer_version_and_install_downloads_verifies_and_launches_it()
    {
        var payload = "harmless stand-in update"u8.ToArray();
        using var shell = new ShellRecorder();
        using var server = Serve(payload, out var url);
        _app.RunAsync(async () =>
        {
            // As the container registers it, with the update address pointed at the listener.
            var update = new UpdateService(_app.Get<HttpClient>(), _app.Get<ILogger<UpdateService>>(), url + "update/latest", AppInfo.Version);
            var settings = Settings(_app.Get<IFolderPickerService>(), update);
            await settings.CheckUpdateCommand.ExecuteAsync(null);
            Assert.Equal(string.Format(L("Update_Available"), "99.0.0"), settings.UpdateStatus);

            // A second check only to get the manifest the prompt needs.
            var manifest = (await update.CheckForUpdateAsync()).Manifest!;
            var vm = new AppUpdateViewModel(update, new AppUpdateInstaller(), manifest);
            var window = new AppUpdateWindow { DataContext = vm };
            window.Show();
            // Later comes before Install in the window's visual order.
            Assert.Equal(new[] { L("UpdateWindowLater"), L("UpdateWindowInstall") },
                window.GetVisualDescendants().OfType<Button>().Select(b => b.Content as string));

            await vm.InstallCommand.ExecuteAsync(null);
            var path = AppUpdateInstaller.DownloadPath(manifest);
            // The download at DownloadPath holds exactly the served bytes, and the recorder must
            // then see it launched through xdg-open.
            Assert.Equal(payload, File.ReadAllBytes(path));
            await shell.Until("xdg-open " + path);
            vm.LaterCommand.Execute(null);
            Assert.False(window.IsVisible);
            // Deleted so the file does not outlast the test.
            File.Delete(path);
        });
    }

    /// <summary>
    /// Builds the Settings view model from the container's services but with the picker and update
    /// service given.
    /// </summary>
    private SettingsViewModel Settings(IFolderPickerService picker, IUpdateService update) => new(
        _app.Get<ISettingsService>(), _app.Get<ILibraryRepository>(), _app.Get<IWatchedFolderRepository>(),
        picker, _app.Get<ILicenseService>(), update, _app.Paths);

    /// <summary>An update server on a free 127.0.0.1 port: its manifest for the payload, and the payload.</summary>
    private static HttpListener Serve(byte[] payload, out string url)
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        // url ends in "/", so the manifest address is url + "update/latest".
        url = $"http://127.0.0.1:{((IPEndPoint)probe.LocalEndpoint).Port}/";
        probe.Stop();
        var server = new HttpListener();
        server.Prefixes.Add(url);
        server.Start();
        // The manifest's url ends in .bin and its sha256 is the payload's hash in upper-case hex.
        var manifest = System.Text.Encoding.UTF8.GetBytes(
            $"{{\"version\":\"99.0.0\",\"url\":\"{url}LandeNia-update-test.bin\",\"sha256\":\"{Convert.ToHexString(SHA256.HashData(payload))}\",\"releaseNotes\":\"Notes\"}}");
        _ = Task.Run(async () =>
        {
            // Any path ending in .bin gets the payload and every other path the manifest, so one
            // listener serves both the check and the download until it stops listening.
            while (server.IsListening)
            {
                var ctx = await server.GetContextAsync();
                await ctx.Response.OutputStream.WriteAsync(ctx.Request.Url!.AbsolutePath.EndsWith(".bin") ? payload : manifest);
                ctx.Response.Close();
            }
        });
        return server;
    }

    private sealed class PickedFolder(string path) : IFolderPickerService
    {
        /// <summary>
        /// Always returns the fixed path, with no dialog.
        /// </summary>
        public Task<string?> PickFolderAsync() => Task.FromResult<string?>(path);
    }

    /// <summary>
    /// Puts a recording "xdg-open" first on PATH while alive; App(name) makes a recording program.
    /// Each launch appends "name arguments" to a log.
    /// </summary>
    private sealed class ShellRecorder : IDisposable
    {
        private readonly string _bin;
        private readonly string _log;
        private readonly string? _path = Environment.GetEnvironmentVariable("PATH");

        public ShellRecorder()
        {
            // Holds the recording programs and their shared log.
            _bin = Directory.CreateTempSubdirectory("shell-").FullName;
            _log = Path.Combine(_bin, "launches.log");
            App("xdg-open");
            // Prepended with ":" so a lookup of xdg-open finds the recorder before any system one.
            Environment.SetEnvironmentVariable("PATH", _bin + ":" + _path);
        }

        public string App(string name)
        {
            var path = Path.Combine(_bin, name);
            // The script appends its own base name and arguments as one line, e.g. running inkpad
            // with /x/cut.svg appends "inkpad /x/cut.svg".
            File.WriteAllText(path, $"#!/bin/sh\necho \"$(basename \"$0\") $*\" >> '{_log}'\n");
            // Owner read, write and execute, so the program can be run.
            File.SetUnixFileMode(path, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
            return path;
        }

        public async Task Until(params string[] lines)
        {
            string Log() => File.Exists(_log) ? File.ReadAllText(_log) : "";
            // Polls up to 800 times every 25 ms (about 20 s); matching each line with its newline
            // keeps "xdg-open /x" from matching "xdg-open /x/gear.svg".
            for (var i = 0; i < 800 && !lines.All(l => Log().Contains(l + "\n")); i++)
                await Task.Delay(25);
            // Asserts after the wait, so a timeout reports which launches never appeared.
            Assert.All(lines, l => Assert.Contains(l + "\n", Log()));
        }

        public void Dispose()
        {
            // Restores the PATH read when the recorder was created.
            Environment.SetEnvironmentVariable("PATH", _path);
            try { Directory.Delete(_bin, true); } catch { }
        }
    }
}
