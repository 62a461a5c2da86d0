/*
 * Main-window jobs behind the licence gate, on MainWindowTests' window and helpers: view modes and
 * zoom, selection, details panel, collections, categories, custom thumbnail, relinking, tips, Help,
 * About and licence card. The pickers have no desktop here, so a view model from the App's
 * container with answering pickers runs those commands; shell opens are seen through an xdg-open
 * first on PATH that writes down its argument.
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
using LandeNia.Core.Enums;
using LandeNia.Core.Interfaces;
using Microsoft.Extensions.DependencyInjection;
using SkiaSharp;
using Xunit;
using static LandeNia.Tests.App.MainWindowTests;

namespace LandeNia.Tests.App;

[Collection("App")]
public sealed class MainWindowBrowseTests
{
    private readonly HeadlessApp _app;
    private readonly MainWindowTests _main;

    public MainWindowBrowseTests(HeadlessApp app) => (_app, _main) = (app, new MainWindowTests(app));

    private MainWindowViewModel Vm => _main.Vm;

    private static string L(string key) => Localizer.Instance[key];

    [Fact]
    public void Ctrl_1_2_3_switch_grid_list_compact_and_zoom_rerenders_cached_thumbnails()
    {
        _app.RunAsync(async () =>
        {
            var window = await _main.OpenAsync();
            await _main.AddFolderAsync("jobview", "tile.png", "leaf.svg");
            var grid = window.FindControl<ItemsRepeater>("AssetGrid")!;
            int Shown(Control list, Func<Button, bool> test) => Buttons(list).Count(b => Vm.Assets.Contains(b.DataContext) && test(b));

            Press(window, Key.D2);
            await Until(() => Shown(window.FindControl<ItemsRepeater>("AssetList")!, b => b.Classes.Contains("row") && b.IsEffectivelyVisible) == 2);
            Press(window, Key.D3);
            await Until(() => Shown(grid, c => c.Classes.Contains("card") && c.Bounds.Width == 120) == 2);
            Press(window, Key.D1);
            Assert.Equal("Grid", _app.Get<ISettingsService>().ViewMode);

            var cached = Directory.GetFiles(_app.Paths.ThumbnailCacheDirectory, "*", SearchOption.AllDirectories).Length;
            var slider = window.GetVisualDescendants().OfType<Slider>().Single();
            slider.Value = 2;
            try
            {
                Assert.Equal((512, 236d), (_app.Get<ISettingsService>().ThumbnailSize, Vm.CardWidth));
                await Until(() => Shown(grid, HasThumbnail) == 2 && Vm.Assets.All(a => a.Thumbnail!.PixelSize.Width > 256));
                Assert.True(Directory.GetFiles(_app.Paths.ThumbnailCacheDirectory, "*", SearchOption.AllDirectories).Length >= cached + 2);
            }
            finally { slider.Value = 1; }
        });
    }

    [Fact]
    public void Click_checkbox_ctrl_a_and_escape_select_and_the_summary_counts()
    {
        _app.RunAsync(async () =>
        {
            var window = await _main.OpenAsync();
            await _main.AddFolderAsync("jobselect", "one.svg", "two.svg", "three.svg");
            var cards = Cards(window.FindControl<ItemsRepeater>("AssetGrid")!).ToList();

            Tap(window, cards.First(c => c.DataContext is AssetItemViewModel { FileName: "one.svg" }));
            Assert.Equal(("one.svg", false), (Vm.SelectedAsset?.FileName, Vm.HasMultiSelection));
            var box = cards.Select(c => c.GetVisualDescendants().OfType<CheckBox>().Single())
                .First(b => b.DataContext is AssetItemViewModel { FileName: "two.svg" });
            Tap(window, box);
            Assert.Equal((string.Format(L("Selection_Count"), 2), true), (Vm.SelectionSummary, box.IsChecked));

            window.FindControl<ComboBox>("LanguagePicker")!.Focus();
            Press(window, Key.A);
            Assert.Equal(string.Format(L("Selection_Count"), 3), Vm.SelectionSummary);
            Press(window, Key.Escape, KeyModifiers.None);
            Assert.Equal((0, null, ""), (Vm.SelectedAssets.Count, Vm.SelectedAsset, Vm.SelectionSummary));
        });
    }

    [Fact]
    public void The_details_panel_shows_metadata_rows_and_the_dxf_needs_cleaning_badge()
    {
        _app.RunAsync(async () =>
        {
            var window = await _main.OpenAsync();
            var dir = Directory.CreateDirectory(Path.Combine(_app.DataRoot, "files", "jobdetails")).FullName;
            const string line = "0\nLINE\n8\n0\n10\n0\n20\n0\n11\n10\n21\n0\n";
            File.WriteAllText(Path.Combine(dir, "doubled.dxf"), "0\nSECTION\n2\nENTITIES\n" + line + line + "0\nENDSEC\n0\nEOF\n");
            await _main.AddFolderAsync("jobdetails", "doubled.dxf");

            // The metadata backfill after the scan stores the health flag, then the grid reloads.
            await Until(() => Vm.Assets.Count == 1 && Vm.Assets[0].IsDxfDirty);
            await Until(() =>
            {
                if (Vm.SelectedAsset is null) Vm.ApplySelection(Vm.Assets[0], false, false);
                return Vm.TechnicalMetadata.Count > 0;
            });
            var rows = Vm.TechnicalMetadata.ToDictionary(r => r.Key, r => r.Value);
            Assert.Equal(("2", "2"), (rows[L("Meta_Entities")], rows["LINE"]));
            var badge = window.GetVisualDescendants().OfType<TextBlock>().Single(t => t.Text == L("Badge_DxfDirty"));
            await Until(() => badge.IsEffectivelyVisible && window.FindControl<ItemsControl>("MetadataRows")!
                .GetVisualDescendants().OfType<TextBlock>().Any(t => t.Text == "LINE"));
        });
    }

    [Fact]
    public void Collections_take_files_new_and_existing_give_one_back_are_renamed_and_deleted()
    {
        _app.RunAsync(async () =>
        {
            var window = await _main.OpenAsync();
            await _main.AddFolderAsync("jobcoll", "a.svg", "b.svg");
            Assert.Equal(1, await Vm.AddTargetsToCollectionAsync(Vm.Assets.First(x => x.FileName == "a.svg"), "Jigs"));
            Vm.ApplySelection(Vm.Assets.First(x => x.FileName == "b.svg"), false, false);
            Vm.NewCollectionText = "Jigs";
            await Vm.AddToCollectionCommand.ExecuteAsync(null);
            var jigs = Vm.CollectionItems.Single(c => c.Title == "Jigs");
            Assert.Equal(2, jigs.Count);

            var list = window.FindControl<ListBox>("CollectionList")!;
            list.SelectedItem = jigs;
            await Until(() => _main.Names() == "a.svg,b.svg" && Vm.IsViewingCollection);
            await Vm.RemoveFromCollectionCommand.ExecuteAsync(Vm.Assets.First(x => x.FileName == "a.svg"));
            await Until(() => _main.Names() == "b.svg" && Vm.CollectionItems.Single(c => c.Title == "Jigs").Count == 1);

            await Menu(window, list, "Jigs", "Collection_Rename", " Fixtures ");
            var fixtures = Vm.CollectionItems.Single(c => c.Title == "Fixtures");
            Assert.Equal((jigs.CollectionId, 1), (fixtures.CollectionId, fixtures.Count));
            await Menu(window, list, "Fixtures", "Collection_Delete", null);
            Assert.DoesNotContain(Vm.CollectionItems, c => c.CollectionId == jigs.CollectionId);
            await Until(() => !Vm.IsViewingCollection && _main.Names() == "a.svg,b.svg");
        });
    }

    [Fact]
    public void Categories_are_created_filled_opened_renamed_and_deleted_with_a_cover()
    {
        _app.RunAsync(async () =>
        {
            var window = await _main.OpenAsync();
            await _main.AddFolderAsync("jobcat", "cover.png", "plain.svg");
            var cover = Vm.Assets.First(x => x.FileName == "cover.png");

            await Vm.ShowCategoriesCommand.ExecuteAsync(null);
            window.GetVisualDescendants().OfType<Button>().Single(b => b.Content as string == L("Category_Create"))
                .RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
            await Answer(window, "Boxes");
            Assert.Equal(1, await Vm.AddTargetsToCategoryAsync(cover, "Boxes"));
            var grid = window.FindControl<ItemsRepeater>("CategoryGrid")!;
            await Until(() => Buttons(grid).Any(c => c.DataContext is CategoryItemViewModel { Name: "Boxes" } card
                && card.Cover?.Id == cover.Id && HasThumbnail(c)));

            Click(grid, Vm.Categories.Single(c => c.Name == "Boxes"));
            await Until(() => _main.Names() == "cover.png" && Vm.IsFilesView);
            await Vm.ShowCategoriesCommand.ExecuteAsync(null);
            await Menu(window, grid, "Boxes", "Category_Rename", "Crates");
            await Vm.ClearFilterCommand.ExecuteAsync(Vm.ActiveFilters.First(f => f.Kind == FilterKind.Search));
            await Until(() => Vm.ActiveFilters.Any(f => f.Kind == FilterKind.Category && f.Label == "Crates"));

            await Menu(window, grid, "Crates", "Category_Delete", null);
            Assert.DoesNotContain(Vm.Categories, c => c.Name is "Boxes" or "Crates");
            Vm.ClearAllFiltersCommand.Execute(null);
        });
    }

    [Fact]
    public void A_custom_thumbnail_is_set_cleared_and_the_preview_refreshed()
    {
        _app.RunAsync(async () =>
        {
            await _main.OpenAsync();
            await _main.AddFolderAsync("jobthumb", "round.svg");
            var item = Vm.Assets[0];
            var image = Path.Combine(_app.DataRoot, "files", "orange.png");
            File.WriteAllBytes(image, Png(SKColors.Orange));
            await Until(() => Centre(item) == SKColors.Teal);

            await Picking(image).SetCustomThumbnailCommand.ExecuteAsync(item);
            Assert.Equal((true, image), (item.HasCustomThumbnail, (await _app.Get<IAssetRepository>().GetByIdAsync(item.Id))!.CustomThumbnailPath));
            await Until(() => Centre(item) == SKColors.Orange);

            await Vm.ClearCustomThumbnailCommand.ExecuteAsync(item);
            Assert.Equal((false, null), (item.HasCustomThumbnail, (await _app.Get<IAssetRepository>().GetByIdAsync(item.Id))!.CustomThumbnailPath));
            await Until(() => Centre(item) == SKColors.Teal);

            Vm.RefreshPreviewCommand.Execute(item);
            Assert.Equal(string.Format(L("Status_PreviewRefreshed"), 1), Vm.StatusText);
            await Until(() => Centre(item) == SKColors.Teal);
        });
    }

    [Fact]
    public void A_missing_file_is_located_in_another_folder_and_relinked()
    {
        _app.RunAsync(async () =>
        {
            await _main.OpenAsync();
            await _main.AddFolderAsync("jobmissing", "lost.svg", "stays.svg");
            var dir = Path.GetDirectoryName(Vm.Assets[0].FullPath)!;
            var moved = Directory.CreateDirectory(Path.Combine(_app.DataRoot, "moved", "deep")).FullName;
            File.Move(Path.Combine(dir, "lost.svg"), Path.Combine(moved, "lost.svg"));
            await Until(() => !Vm.IsScanning);
            await Vm.AddAndScanFolderAsync(dir);

            Vm.SelectSidebarCommand.Execute(Vm.LibraryItems.First(i => i.Kind == SidebarFilterKind.Missing));
            await Until(() => _main.Names() == "lost.svg" && Vm.Assets[0].IsMissing);
            var picker = Picking(Path.GetDirectoryName(moved)!);
            await picker.LocateCommand.ExecuteAsync(Vm.Assets[0]);
            Assert.Equal(L("Status_Relocated"), picker.StatusText);
            var asset = (await _app.Get<IAssetRepository>().GetByIdAsync(Vm.Assets[0].Id))!;
            Assert.Equal((Path.Combine(moved, "lost.svg"), false), (asset.FullPath, asset.IsMissing));
            Vm.ClearAllFiltersCommand.Execute(null);
        });
    }

    [Fact]
    public void Tips_help_pages_report_about_and_the_licence_card()
    {
        _app.RunAsync(async () =>
        {
            var window = await _main.OpenAsync();
            Vm.OpenTipsCommand.Execute(null);
            var title = window.GetVisualDescendants().OfType<TextBlock>().First(t => t.Text == L("Tips_ThumbTitle"));
            await Until(() => title.IsEffectivelyVisible);
            Vm.PrevTipCommand.Execute(null);
            Vm.NextTipCommand.Execute(null);
            Assert.Equal(("2 / 5", L("Tips_OpenTitle")), (Vm.TipProgress, title.Text));
            Vm.PrevTipCommand.Execute(null);
            Assert.Equal(0, Vm.TipIndex);
            for (var i = 0; i < 5; i++) Vm.NextTipCommand.Execute(null);
            Assert.False(Vm.ShowTips);

            var log = Path.Combine(_app.DataRoot, "opened.txt");
            var bin = Directory.CreateDirectory(Path.Combine(_app.DataRoot, "bin")).FullName;
            File.WriteAllText(Path.Combine(bin, "xdg-open"), $"#!/bin/sh\necho \"$1\" >> '{log}'\n");
            File.SetUnixFileMode(Path.Combine(bin, "xdg-open"), (UnixFileMode)0b111_101_101);
            var path = Environment.GetEnvironmentVariable("PATH");
            Environment.SetEnvironmentVariable("PATH", bin + ":" + path);
            try
            {
                var menu = ((MenuFlyout)window.FindControl<Button>("HelpButton")!.Flyout!).Items.OfType<MenuItem>().ToList();
                foreach (var key in new[] { "Tips", "UserGuide", "Tutorials", "Blog", "Faq", "VideoFr", "VideoEn", "Report", "About" })
                    menu.Single(m => (string?)m.Header == L("Help_" + key)).RaiseEvent(new RoutedEventArgs(MenuItem.ClickEvent));
                Assert.Equal((true, L("Status_ReportOpened")), (Vm.ShowTips, Vm.StatusText));
                Assert.Single(window.OwnedWindows.OfType<AboutWindow>()).Close();
                await Until(() => File.Exists(log) && File.ReadAllLines(log).Length == 8);
                Assert.Contains(_app.Paths.LogsDirectory, File.ReadAllLines(log));
            }
            finally { Environment.SetEnvironmentVariable("PATH", path); }
            Vm.DismissTipsCommand.Execute(null);
            Assert.False(Vm.ShowTips);

            var cap = _app.Get<ILicenseService>().MaxAssets!.Value;
            Assert.Equal(("Free", $"{Vm.TotalAssetCount:N0} / {cap:N0}"), (Vm.LicenseTierLabel, Vm.UsageText));
            var bar = window.GetVisualDescendants().OfType<ProgressBar>().First(p => p.Maximum == 1);
            Assert.True(bar.IsEffectivelyVisible);
            Assert.Equal((double)Vm.TotalAssetCount / cap, bar.Value, 3);
        });
    }

    private static void Press(Interactive target, Key key, KeyModifiers modifiers = KeyModifiers.Control) =>
        target.RaiseEvent(new KeyEventArgs { RoutedEvent = InputElement.KeyDownEvent, Key = key, KeyModifiers = modifiers });

    /// <summary>Presses and releases the left button over the middle of the control.</summary>
    private static void Tap(Window window, Control control)
    {
        var at = control.TranslatePoint(new Point(control.Bounds.Width / 2, control.Bounds.Height / 2), window)!.Value;
        window.MouseDown(at, MouseButton.Left);
        window.MouseUp(at, MouseButton.Left);
    }

    /// <summary>Clicks an entry of the context menu of the named item's row or card, then answers its dialog.</summary>
    private static async Task Menu(Window window, Control list, string name, string key, string? answer)
    {
        Control? Target() => list.GetVisualDescendants().OfType<Control>().FirstOrDefault(c => c.ContextFlyout is MenuFlyout
            && ((c.DataContext as SidebarItemViewModel)?.Title ?? (c.DataContext as CategoryItemViewModel)?.Name) == name);
        await Until(() => Target() is not null);
        var target = Target()!;
        target.ContextFlyout!.ShowAt(target);
        ((MenuFlyout)target.ContextFlyout).Items.OfType<MenuItem>().Single(m => (string?)m.Header == L(key))
            .RaiseEvent(new RoutedEventArgs(MenuItem.ClickEvent));
        target.ContextFlyout.Hide();
        await Answer(window, answer);
    }

    /// <summary>Types the name into the open name picker, or confirms the open confirm dialog when null.</summary>
    private static async Task Answer(Window window, string? name)
    {
        await Until(() => window.OwnedWindows.Any(w => w is NamePickerWindow or ConfirmWindow));
        var dialog = window.OwnedWindows.Single(w => w is NamePickerWindow or ConfirmWindow);
        if (dialog.FindControl<TextBox>("NewNameBox") is { } box)
        {
            box.Text = name;
            Press(box, Key.Enter, KeyModifiers.None);
        }
        else dialog.FindControl<Button>("ConfirmButton")!.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        await Until(() => !dialog.IsVisible);
        await Task.Delay(200);
    }

    /// <summary>The colour in the middle of the card's thumbnail, or transparent while there is none.</summary>
    private static SKColor Centre(AssetItemViewModel item)
    {
        if (item.Thumbnail is not { } thumbnail) return SKColors.Transparent;
        using var png = new MemoryStream();
        thumbnail.Save(png);
        using var bitmap = SKBitmap.Decode(png.ToArray());
        return bitmap.GetPixel(bitmap.Width / 2, bitmap.Height / 2);
    }

    /// <summary>A view model from the App's container whose folder and image pickers answer with the path.</summary>
    private MainWindowViewModel Picking(string path) =>
        ActivatorUtilities.CreateInstance<MainWindowViewModel>(_app.Services,
            (IFolderPickerService)new Picker(path), (IThumbnailPickerService)new Picker(path));

    private sealed class Picker(string path) : IFolderPickerService, IThumbnailPickerService
    {
        public Task<string?> PickFolderAsync() => Task.FromResult<string?>(path);
        public Task<string?> PickThumbnailAsync() => Task.FromResult<string?>(path);
    }
}
