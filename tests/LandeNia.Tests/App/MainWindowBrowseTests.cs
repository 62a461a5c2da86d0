/*
 * Browsing jobs of the main window, on MainWindowTests' window and helpers. Pickers have no desktop here: a view
 * model from the App's container with answering pickers runs those commands. An xdg-open first on PATH notes opens.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.VisualTree;
using LandeNia.App.Localization;
using LandeNia.App.Services;
using LandeNia.App.ViewModels;
using LandeNia.App.Views;
using LandeNia.Core;
using LandeNia.Core.Enums;
using LandeNia.Core.Interfaces;
using Microsoft.Extensions.DependencyInjection;
using SkiaSharp;
using Xunit;
using static LandeNia.Tests.App.MainWindowTests;

namespace LandeNia.Tests.App;

/// <summary>
/// Shares the "App" collection with MainWindowTests, so both use one headless app and, through that
/// class's static field, one main window. xUnit runs the tests of a collection one at a time, and
/// the shared view model depends on that.
/// </summary>
[Collection("App")]
public sealed class MainWindowBrowseTests(HeadlessApp app)
{
    private readonly HeadlessApp _app = app;
    /// <summary>
    /// A MainWindowTests built on the same app gives access to its helpers. Its window field is
    /// static, so OpenAsync here returns the window the other class may already have opened.
    /// </summary>
    private readonly MainWindowTests _main = new(app);

    /// <summary>
    /// Read through the helper class, so this is the view model the shared window shows.
    /// </summary>
    private MainWindowViewModel Vm => _main.Vm;

    /// <summary>
    /// Looks text up in the current language, so assertions hold whichever language the window is
    /// in.
    /// </summary>
    private static string L(string key) => Localizer.Instance[key];

    /// <summary>
    /// Finds a file by name among the files shown now. First throws when the name is absent, which
    /// fails the test at once.
    /// </summary>
    private AssetItemViewModel A(string name) => Vm.Assets.First(a => a.FileName == name);

    /// <summary>
    /// Opens the window, or reuses it, then runs the test body inside the app's RunAsync.
    /// </summary>
    private void Run(Func<MainWindow, Task> test) => _app.RunAsync(async () => await test(await _main.OpenAsync()));

    [Fact]
    public void Ctrl_1_2_3_switch_view_modes_and_zoom_rerenders_thumbnails() => Run(async window =>
    {
        await _main.AddFolderAsync("jobview", "tile.png", "leaf.svg");
        var grid = window.FindControl<ItemsRepeater>("AssetGrid")!;
        // Counts only buttons bound to one of the listed files, so any other buttons in the
        // repeater are left out.
        int Shown(Control list, Func<Button, bool> test) => Buttons(list).Count(b => Vm.Assets.Contains(b.DataContext) && test(b));

        // Makes tile.png a favourite, so its row must show a heart path with geometry.
        A("tile.png").SetFavorite(true);
        // Press sends Control by default, so this is Ctrl+2, which shows the files as rows.
        Press(window, Key.D2);
        var list = window.FindControl<ItemsRepeater>("AssetList")!;
        await Until(() => Shown(list, b => b.Classes.Contains("row") && b.IsEffectivelyVisible) == 2);
        Assert.Contains(Buttons(list).Where(b => b.DataContext == A("tile.png")).SelectMany(b => b.GetVisualDescendants().OfType<Avalonia.Controls.Shapes.Path>()),
            heart => heart.IsEffectivelyVisible && heart.Data is not null);
        Press(window, Key.D3);
        // Ctrl+3 brings both files back into the grid as cards exactly 120 wide.
        await Until(() => Shown(grid, c => c.Classes.Contains("card") && c.Bounds.Width == 120) == 2);
        // Ctrl+1 returns to the default grid before the zoom is tested.
        Press(window, Key.D1);

        // The window has a single slider, the zoom. Setting it to 2 must store a 512 pixel
        // thumbnail size and widen cards to 236.
        var slider = window.GetVisualDescendants().OfType<Slider>().Single();
        slider.Value = 2;
        try
        {
            Assert.Equal((512, 236d), (_app.Get<ISettingsService>().ThumbnailSize, Vm.CardWidth));
            // The thumbnails are rendered again at the new size: each must be wider than 256
            // pixels, and the cache directory must hold PNG files.
            await Until(() => Shown(grid, HasThumbnail) == 2 && Vm.Assets.All(a => a.Thumbnail?.PixelSize.Width > 256));
            Assert.NotEmpty(Directory.GetFiles(_app.Paths.ThumbnailCacheDirectory, "*.png", SearchOption.AllDirectories));
        }
        finally { slider.Value = 1; } // the size is a shared setting
    });

    [Fact]
    public void Click_checkbox_ctrl_a_and_escape_select_with_a_summary() => Run(async window =>
    {
        await _main.AddFolderAsync("jobselect", "one.svg", "two.svg", "three.svg");
        var cards = Cards(window.FindControl<ItemsRepeater>("AssetGrid")!).ToList();

        // A tap on a card selects that file alone, with no multi-selection.
        Tap(window, cards.First(c => c.DataContext == A("one.svg")));
        Assert.Equal(("one.svg", false), (Vm.SelectedAsset?.FileName, Vm.HasMultiSelection));
        // The checkbox on two.svg's card. A tap on it adds the file to the selection instead of
        // replacing it, so two files are selected.
        var box = cards.Select(c => c.GetVisualDescendants().OfType<CheckBox>().Single()).First(b => b.DataContext == A("two.svg"));
        Tap(window, box);
        Assert.Equal((string.Format(L("Selection_Count"), 2), true), (Vm.SelectionSummary, box.IsChecked));

        // Focus is moved to the language picker, which is not a text field, before Ctrl+A is
        // raised on the window. All three files then count in the summary.
        window.FindControl<ComboBox>("LanguagePicker")!.Focus();
        Press(window, Key.A);
        Assert.Equal(string.Format(L("Selection_Count"), 3), Vm.SelectionSummary);
        // Escape is sent without Control. It empties the selection, the selected file and the
        // summary text.
        Press(window, Key.Escape, KeyModifiers.None);
        Assert.Equal((0, null, ""), (Vm.SelectedAssets.Count, Vm.SelectedAsset, Vm.SelectionSummary));
    });

    [Fact]
    public void Details_show_metadata_rows_and_the_dxf_cleaning_badge() => Run(async window =>
    {
        // Created under files/jobdetails, the folder AddFolderAsync scans. Because doubled.dxf
        // already exists there, that helper leaves it as written.
        var dir = Directory.CreateDirectory(_app.DataRoot + "/files/jobdetails").FullName;
        var line = "0\nLINE\n8\n0\n10\n0\n20\n0\n11\n10\n21\n0\n"; // drawn twice: a duplicate path
        // The file holds only an ENTITIES section with the same LINE on layer 0, from (0,0) to
        // (10,0), written twice.
        File.WriteAllText(dir + "/doubled.dxf", $"0\nSECTION\n2\nENTITIES\n{line}{line}0\nENDSEC\n0\nEOF\n");
        await _main.AddFolderAsync("jobdetails", "doubled.dxf");

        // The backfill after the scan stores the health flag, then the grid reloads.
        await Until(() => Vm.Assets.Count == 1 && Vm.Assets[0].IsDxfDirty);
        // Selecting the file alone loads its technical metadata.
        Vm.ApplySelection(Vm.Assets[0], false, false);
        await Until(() => Vm.TechnicalMetadata.Count > 0);
        // Rows are keyed by label: the entity total, then a count per entity type, here two LINE
        // entities.
        var rows = Vm.TechnicalMetadata.ToDictionary(r => r.Key, r => r.Value);
        Assert.Equal(("2", "2"), (rows[L("Meta_Entities")], rows["LINE"]));
        var shown = window.GetVisualDescendants().OfType<TextBlock>();
        // The dirty badge and the LINE row must also be rendered and visible, not only held by the
        // view model.
        await Until(() => shown.Any(t => t.Text == L("Badge_DxfDirty") && t.IsEffectivelyVisible) && shown.Any(t => t.Text == "LINE"));
    });

    [Fact]
    public void Collections_add_remove_rename_delete() => Run(async window =>
    {
        await _main.AddFolderAsync("jobcoll", "a.svg", "b.svg");
        // Adding a file to a collection named Jigs returns the number of files added, one here.
        Assert.Equal(1, await Vm.AddTargetsToCollectionAsync(A("a.svg"), "Jigs"));
        Vm.ApplySelection(A("b.svg"), false, false);
        // Giving the same name through the command puts b.svg into Jigs, so the Jigs entry then
        // holds two files.
        Vm.NewCollectionText = "Jigs";
        await Vm.AddToCollectionCommand.ExecuteAsync(null);
        var jigs = Vm.CollectionItems.Single(c => c.Title == "Jigs" && c.Count == 2);

        var list = window.FindControl<ListBox>("CollectionList")!;
        // Selecting the entry in the list opens the collection, showing both files.
        list.SelectedItem = jigs;
        await Until(() => _main.Names() == "a.svg,b.svg" && Vm.IsViewingCollection);
        // Removing a file from the collection leaves only b.svg shown, and the entry's count drops
        // to one.
        await Vm.RemoveFromCollectionCommand.ExecuteAsync(A("a.svg"));
        await Until(() => _main.Names() == "b.svg" && Vm.CollectionItems.Any(c => c.Title == "Jigs" && c.Count == 1));

        // The new name is given with spaces around it. The collection must keep its id and count
        // and be titled "Fixtures" without the spaces.
        await Menu(window, list, "Jigs", "Collection_Rename", " Fixtures ");
        await Until(() => Vm.CollectionItems.Any(c => (c.Title, c.CollectionId, c.Count) == ("Fixtures", jigs.CollectionId, 1)));
        // A delete only asks for confirmation, so the answer is null. Afterwards the view leaves
        // the collection, and the folder search shows both files again.
        await Menu(window, list, "Fixtures", "Collection_Delete", null);
        await Until(() => Vm.CollectionItems.All(c => c.CollectionId != jigs.CollectionId) && !Vm.IsViewingCollection
            && _main.Names() == "a.svg,b.svg");
    });

    [Fact]
    public void Categories_create_fill_cover_open_rename_delete() => Run(async window =>
    {
        await _main.AddFolderAsync("jobcat", "cover.png", "plain.svg");
        var cover = A("cover.png");

        // Opens the categories view. Its create button opens a name dialog, answered with Boxes.
        await Vm.ShowCategoriesCommand.ExecuteAsync(null);
        window.GetVisualDescendants().OfType<Button>().Single(b => b.Content as string == L("Category_Create"))
            .RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        await Answer(window, "Boxes");
        // cover.png becomes the cover: the card must point at that asset and show a thumbnail.
        Assert.Equal(1, await Vm.AddTargetsToCategoryAsync(cover, "Boxes"));
        var grid = window.FindControl<ItemsRepeater>("CategoryGrid")!;
        await Until(() => Buttons(grid).Any(c => c.DataContext is CategoryItemViewModel { Name: "Boxes" } card
            && card.Cover?.Id == cover.Id && HasThumbnail(c)));

        // Clicking the card runs its command, which opens the category in the files view with only
        // cover.png.
        Click(grid, Vm.Categories.Single(c => c.Name == "Boxes"));
        await Until(() => _main.Names() == "cover.png" && Vm.IsFilesView);
        // Goes back to the categories view so the card, and its context menu, are there again.
        await Vm.ShowCategoriesCommand.ExecuteAsync(null);
        await Menu(window, grid, "Boxes", "Category_Rename", "Crates");
        await Until(() => Vm.Categories.Any(c => c.Name == "Crates"));

        await Menu(window, grid, "Crates", "Category_Delete", null);
        // After the delete, no category has either the old name or the new one.
        await Until(() => Vm.Categories.All(c => c.Name is not ("Boxes" or "Crates")));
    });

    [Fact]
    public void Custom_thumbnail_set_clear_and_refresh() => Run(async _ =>
    {
        // round.svg is AddFolderAsync's teal circle, so the centre pixel of its thumbnail is teal.
        await _main.AddFolderAsync("jobthumb", "round.svg");
        var item = Vm.Assets[0];
        var image = _app.DataRoot + "/orange.png";
        File.WriteAllBytes(image, Png(SKColors.Orange));
        await Until(() => Centre(item) == SKColors.Teal);
        // Reads the stored path from the repository, to check what is persisted and not only the
        // item's flag.
        async Task<string?> Stored() => (await _app.Get<IAssetRepository>().GetByIdAsync(item.Id))!.CustomThumbnailPath;

        // The picking view model's thumbnail picker answers with the orange file. The command acts
        // on the same item object the window's grid shows.
        await Picking(image).SetCustomThumbnailCommand.ExecuteAsync(item);
        Assert.Equal((true, image), (item.HasCustomThumbnail, await Stored()));
        await Until(() => Centre(item) == SKColors.Orange);

        // Clearing drops the stored path, and the render falls back to the file's own teal circle.
        await Vm.ClearCustomThumbnailCommand.ExecuteAsync(item);
        Assert.Equal((false, null), (item.HasCustomThumbnail, await Stored()));
        await Until(() => Centre(item) == SKColors.Teal);

        // Refreshing the preview reports one refreshed file, and the thumbnail stays teal.
        Vm.RefreshPreviewCommand.Execute(item);
        Assert.Equal(string.Format(L("Status_PreviewRefreshed"), 1), Vm.StatusText);
        await Until(() => Centre(item) == SKColors.Teal);
    });

    [Fact]
    public void A_missing_file_is_located_and_relinked() => Run(async _ =>
    {
        await _main.AddFolderAsync("jobmissing", "lost.svg", "stays.svg", "twin.svg");
        var dir = Path.GetDirectoryName(Vm.Assets[0].FullPath)!;
        // lost.svg goes outside the watched folder, two levels below the data root.
        var moved = Directory.CreateDirectory(_app.DataRoot + "/moved/deep").FullName;
        File.Move(dir + "/lost.svg", moved + "/lost.svg");
        // Moved inside the watched folder, twin.svg is indexed again under its new path.
        File.Move(dir + "/twin.svg", Directory.CreateDirectory(dir + "/sub").FullName + "/twin.svg");
        // Waits for any running scan to end before the folder is scanned again.
        await Until(() => !Vm.IsScanning);
        await Vm.AddAndScanFolderAsync(dir);

        // The Missing filter lists the two files whose stored paths no longer exist. stays.svg is
        // not among them.
        Vm.SelectSidebarCommand.Execute(Vm.LibraryItems.First(i => i.Kind == SidebarFilterKind.Missing));
        await Until(() => _main.Names() == "lost.svg,twin.svg" && Vm.Assets.All(a => a.IsMissing));
        var (lost, twin) = (Vm.Assets[0], Vm.Assets[1]);
        // The picker answers with the moved folder, one level above moved/deep, so locating must
        // look below the picked folder to find lost.svg.
        await Picking(Path.GetDirectoryName(moved)!).LocateCommand.ExecuteAsync(lost);
        // For twin.svg the picker answers with its old folder, and the file is found in that
        // folder's sub directory.
        await Picking(dir).LocateCommand.ExecuteAsync(twin);
        // A rescan of its old folder, which still lists it, leaves the relinked file present.
        await Until(() => !Vm.IsScanning);
        await Vm.RescanAllCommand.ExecuteAsync(null);
        await Until(() => !Vm.IsScanning);
        // The repository holds each file's new path, and neither file is marked missing.
        var asset = (await _app.Get<IAssetRepository>().GetByIdAsync(lost.Id))!;
        Assert.Equal((moved + "/lost.svg", false), (asset.FullPath, asset.IsMissing));
        var relinked = (await _app.Get<IAssetRepository>().GetByIdAsync(twin.Id))!;
        Assert.Equal((dir + "/sub/twin.svg", false), (relinked.FullPath, relinked.IsMissing));
    });

    [Fact]
    public void Tips_help_report_about_and_licence_card() => Run(async window =>
    {
        // Opening the tips and pressing Next once shows the tips title at page 2 of 5.
        Vm.OpenTipsCommand.Execute(null);
        Vm.NextTipCommand.Execute(null);
        var title = window.GetVisualDescendants().OfType<TextBlock>().First(t => t.Text == L("Tips_OpenTitle"));
        await Until(() => title.IsEffectivelyVisible && Vm.TipProgress == "2 / 5");
        Vm.PrevTipCommand.Execute(null);
        // Traced: Prev returns to page 1, four Nexts reach page 5, and the fifth closes the tips.
        for (var i = 0; i < 5; i++) Vm.NextTipCommand.Execute(null); // the last page's Next closes
        Assert.False(Vm.ShowTips);

        // A fake xdg-open in a bin folder appends each argument it gets to the opened log. Putting
        // that folder first on PATH makes it run instead of any other.
        var (log, bin, path) = (_app.DataRoot + "/opened", Directory.CreateDirectory(_app.DataRoot + "/bin").FullName, Environment.GetEnvironmentVariable("PATH"));
        File.WriteAllText(bin + "/xdg-open", $"#!/bin/sh\necho \"$1\" >> '{log}'\n");
        // Mode 0b111_101_101 is rwxr-xr-x, so the script can be run.
        File.SetUnixFileMode(bin + "/xdg-open", (UnixFileMode)0b111_101_101);
        Environment.SetEnvironmentVariable("PATH", bin + ":" + path);
        try
        {
            // The entries of the help button's flyout, later picked by their localized headers.
            var menu = ((MenuFlyout)window.FindControl<Button>("HelpButton")!.Flyout!).Items.OfType<MenuItem>().ToList();
            // Each help entry is clicked. Tips reopens the tips, Report sets a status, and About
            // opens an owned AboutWindow. The log must end up with eight lines, one of them the
            // logs directory.
            foreach (var key in new[] { "Tips", "UserGuide", "Tutorials", "Blog", "Faq", "VideoFr", "VideoEn", "Report", "About" })
                menu.Single(m => (string?)m.Header == L("Help_" + key)).RaiseEvent(new RoutedEventArgs(MenuItem.ClickEvent));
            Assert.Equal((true, L("Status_ReportOpened")), (Vm.ShowTips, Vm.StatusText));
            // Exactly one AboutWindow, showing the app's version. It is closed so that Answer,
            // which waits for a single owned window, is not held up in later tests.
            var about = Assert.Single(window.OwnedWindows.OfType<AboutWindow>());
            Assert.Equal(string.Format(L("About_Version"), AppInfo.Version), about.FindControl<TextBlock>("VersionText")!.Text);
            about.Close();
            await Until(() => File.Exists(log) && File.ReadAllLines(log).Length == 8);
            Assert.Contains(_app.Paths.LogsDirectory, File.ReadAllLines(log));
        }
        finally { Environment.SetEnvironmentVariable("PATH", path); }
        // Closes the tips that the Tips entry reopened.
        Vm.DismissTipsCommand.Execute(null);

        // The free tier has a cap. Usage shows the total and the cap with thousands separators
        // (N0).
        var cap = _app.Get<ILicenseService>().MaxAssets!.Value;
        Assert.Equal(("Free", $"{Vm.TotalAssetCount:N0} / {cap:N0}"), (Vm.LicenseTierLabel, Vm.UsageText));
        // The usage bar is the progress bar whose maximum is 1. Its value is total divided by cap,
        // compared to three decimals: with 150 of 1000, it is 0.15.
        var bar = window.GetVisualDescendants().OfType<ProgressBar>().First(p => p.Maximum == 1);
        Assert.Equal((true, Math.Round((double)Vm.TotalAssetCount / cap, 3)), (bar.IsEffectivelyVisible, Math.Round(bar.Value, 3)));
    });

    /// <summary>
    /// Raises KeyDown straight on the target. Control is the default modifier, so Press(window,
    /// Key.D2) stands for Ctrl+2.
    /// </summary>
    private static void Press(Interactive target, Key key, KeyModifiers modifiers = KeyModifiers.Control) =>
        target.RaiseEvent(new KeyEventArgs { RoutedEvent = InputElement.KeyDownEvent, Key = key, KeyModifiers = modifiers });

    /// <summary>
    /// Clicks with pointer input at the control's centre, translated to window coordinates. Hit
    /// testing then picks the receiver, so a checkbox inside a card gets the click itself.
    /// </summary>
    private static void Tap(Window window, Control control)
    {
        var at = control.TranslatePoint(new Rect(control.Bounds.Size).Center, window)!.Value;
        window.MouseDown(at, MouseButton.Left);
        window.MouseUp(at, MouseButton.Left);
    }

    /// <summary>Clicks an entry of the named row's or card's menu and answers its dialog.</summary>
    private static async Task Menu(Window window, Control list, string name, string key, string? answer)
    {
        // A control with a menu flyout whose item is either the sidebar entry titled name or the
        // category named name.
        Control? Target() => list.GetVisualDescendants().OfType<Control>().FirstOrDefault(c => c.ContextFlyout is MenuFlyout
            && ((c.DataContext as SidebarItemViewModel)?.Title ?? (c.DataContext as CategoryItemViewModel)?.Name) == name);
        // Waits because the row or card may only appear after a reload.
        await Until(() => Target() is not null);
        var target = Target()!; // shown, so its entries take the item as data
        target.ContextFlyout!.ShowAt(target);
        ((MenuFlyout)target.ContextFlyout).Items.OfType<MenuItem>().Single(m => (string?)m.Header == L(key))
            .RaiseEvent(new RoutedEventArgs(MenuItem.ClickEvent));
        target.ContextFlyout.Hide();
        // A null answer means the dialog is a confirmation.
        await Answer(window, answer);
    }

    private static async Task Answer(Window window, string? name)
    {
        // Exactly one owned window is expected, the dialog, so a window left open would stall this
        // wait.
        await Until(() => window.OwnedWindows.Count == 1);
        var dialog = window.OwnedWindows[0];
        // A naming dialog has NewNameBox: the name is typed and Enter submits it. Any other dialog
        // is confirmed with ConfirmButton.
        if (dialog.FindControl<TextBox>("NewNameBox") is { } box) { box.Text = name; Press(box, Key.Enter, KeyModifiers.None); }
        else dialog.FindControl<Button>("ConfirmButton")!.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        // Returns only once the dialog is hidden.
        await Until(() => !dialog.IsVisible);
    }

    private static SKColor Centre(AssetItemViewModel item)
    {
        // Transparent while there is no thumbnail, so Until keeps waiting instead of failing.
        if (item.Thumbnail is null) return SKColors.Transparent;
        using var png = new MemoryStream();
        // The Avalonia bitmap is saved as PNG and decoded by Skia to read the centre pixel, for
        // example (32,24) in a 64×48 image.
        item.Thumbnail.Save(png);
        using var bitmap = SKBitmap.Decode(png.ToArray());
        return bitmap.GetPixel(bitmap.Width / 2, bitmap.Height / 2);
    }

    /// <summary>A view model from the App's container whose pickers answer with the path.</summary>
    private MainWindowViewModel Picking(string path) =>
        ActivatorUtilities.CreateInstance<MainWindowViewModel>(_app.Services,
            (IFolderPickerService)new Picker(path), (IThumbnailPickerService)new Picker(path));

    /// <summary>
    /// Both pickers return the given path without showing a dialog.
    /// </summary>
    private sealed class Picker(string path) : IFolderPickerService, IThumbnailPickerService
    {
        public Task<string?> PickFolderAsync() => Task.FromResult<string?>(path);
        public Task<string?> PickThumbnailAsync() => Task.FromResult<string?>(path);
    }
}
