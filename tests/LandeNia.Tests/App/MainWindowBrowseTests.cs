/*
 * Browsing jobs of the main window behind the licence gate: view modes and zoom, selection, the
 * details panel, collections, categories, custom thumbnails, relinking a missing file, and the
 * tips card, Help menu, About and licence card. They share MainWindowTests' window and helpers.
 * The two pickers the view model asks for have no desktop here; a view model made from the App's
 * container with answering pickers runs those commands. Shell opens are seen through an xdg-open
 * put first on PATH that writes down what it was asked to open.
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

            Press(window, Key.D2);
            Assert.True(Vm.IsListView);
            await MainWindowTests.Until(() => window.FindControl<ItemsRepeater>("AssetList")!.IsEffectivelyVisible
                && !grid.IsEffectivelyVisible);
            Press(window, Key.D3);
            await MainWindowTests.Until(() => MainWindowTests.Cards(grid).Count(c => c.Bounds.Width == 120 && Vm.Assets.Contains(c.DataContext)) == 2);
            Press(window, Key.D1);
            Assert.Equal("Grid", _app.Get<ISettingsService>().ViewMode);

            var cached = Directory.GetFiles(_app.Paths.ThumbnailCacheDirectory, "*", SearchOption.AllDirectories).Length;
            Vm.ThumbnailZoomIndex = 2;
            try
            {
                Assert.Equal((512, 236d), (_app.Get<ISettingsService>().ThumbnailSize, Vm.CardWidth));
                await MainWindowTests.Until(() => MainWindowTests.Cards(grid).Count(c => MainWindowTests.HasThumbnail(c) && Vm.Assets.Contains(c.DataContext)) == 2
                    && Vm.Assets.All(a => a.Thumbnail!.PixelSize.Width > 256));
                Assert.True(Directory.GetFiles(_app.Paths.ThumbnailCacheDirectory, "*", SearchOption.AllDirectories).Length >= cached + 2);
            }
            finally { Vm.ThumbnailZoomIndex = 1; }
        });
    }

    [Fact]
    public void Click_checkbox_ctrl_a_and_escape_select_and_the_summary_counts()
    {
        _app.RunAsync(async () =>
        {
            var window = await _main.OpenAsync();
            await _main.AddFolderAsync("jobselect", "one.svg", "two.svg", "three.svg");
            var cards = MainWindowTests.Cards(window.FindControl<ItemsRepeater>("AssetGrid")!).ToList();
            var first = cards.First(c => c.DataContext is AssetItemViewModel { FileName: "one.svg" });

            var at = first.TranslatePoint(new Point(first.Bounds.Width / 2, first.Bounds.Height / 2), window)!.Value;
            window.MouseDown(at, MouseButton.Left);
            window.MouseUp(at, MouseButton.Left);
            Assert.Equal("one.svg", Vm.SelectedAsset?.FileName);
            Assert.False(Vm.HasMultiSelection);

            var box = cards.Select(c => c.GetVisualDescendants().OfType<CheckBox>().Single())
                .First(b => b.DataContext is AssetItemViewModel { FileName: "two.svg" });
            box.Command!.Execute(box.CommandParameter);
            Assert.Equal(string.Format(L("Selection_Count"), 2), Vm.SelectionSummary);
            Assert.True(box.IsChecked);

            window.FindControl<ComboBox>("LanguagePicker")!.Focus();
            Press(window, Key.A);
            Assert.Equal(3, Vm.SelectedAssets.Count);
            Assert.Equal(string.Format(L("Selection_Count"), 3), Vm.SelectionSummary);
            Press(window, Key.Escape, KeyModifiers.None);
            Assert.Empty(Vm.SelectedAssets);
            Assert.Null(Vm.SelectedAsset);
            Assert.Equal(string.Empty, Vm.SelectionSummary);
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
            await MainWindowTests.Until(() => Vm.Assets.Count == 1 && Vm.Assets[0].IsDxfDirty);
            await MainWindowTests.Until(() =>
            {
                if (Vm.SelectedAsset is null) Vm.ApplySelection(Vm.Assets[0], false, false);
                return Vm.TechnicalMetadata.Count > 0;
            });
            var rows = Vm.TechnicalMetadata.ToDictionary(r => r.Key, r => r.Value);
            Assert.Equal("2", rows[L("Meta_Entities")]);
            Assert.Equal("2", rows["LINE"]);
            var badge = window.GetVisualDescendants().OfType<TextBlock>().Single(t => t.Text == L("Badge_DxfDirty"));
            await MainWindowTests.Until(() => badge.IsEffectivelyVisible
                && window.FindControl<ItemsControl>("MetadataRows")!.GetVisualDescendants().OfType<TextBlock>().Any(t => t.Text == "LINE"));
        });
    }

    [Fact]
    public void Collections_take_files_new_and_existing_give_one_back_are_renamed_and_deleted()
    {
        _app.RunAsync(async () =>
        {
            var window = await _main.OpenAsync();
            await _main.AddFolderAsync("jobcoll", "a.svg", "b.svg");
            var (a, b) = (Vm.Assets.First(x => x.FileName == "a.svg"), Vm.Assets.First(x => x.FileName == "b.svg"));

            Assert.Equal(1, await Vm.AddTargetsToCollectionAsync(a, "Jigs"));
            Vm.ApplySelection(b, false, false);
            Vm.NewCollectionText = "Jigs";
            await Vm.AddToCollectionCommand.ExecuteAsync(null);
            var jigs = Vm.CollectionItems.Single(c => c.Title == "Jigs");
            Assert.Equal(2, jigs.Count);

            window.FindControl<ListBox>("CollectionList")!.SelectedItem = jigs;
            await MainWindowTests.Until(() => _main.Names() == "a.svg,b.svg" && Vm.IsViewingCollection);
            await Vm.RemoveFromCollectionCommand.ExecuteAsync(Vm.Assets.First(x => x.FileName == "a.svg"));
            await MainWindowTests.Until(() => _main.Names() == "b.svg");
            Assert.Equal(1, Vm.CollectionItems.Single(c => c.Title == "Jigs").Count);

            await Vm.RenameCollectionAsync(Vm.CollectionItems.Single(c => c.Title == "Jigs"), " Fixtures ");
            var fixtures = Vm.CollectionItems.Single(c => c.Title == "Fixtures");
            Assert.Equal((jigs.CollectionId, 1), (fixtures.CollectionId, fixtures.Count));

            await Vm.DeleteCollectionAsync(fixtures);
            Assert.DoesNotContain(Vm.CollectionItems, c => c.CollectionId == jigs.CollectionId);
            await MainWindowTests.Until(() => !Vm.IsViewingCollection && _main.Names() == "a.svg,b.svg");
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
            await Vm.CreateCategoryAsync("Boxes");
            Assert.Equal(1, await Vm.AddTargetsToCategoryAsync(cover, "Boxes"));
            var grid = window.FindControl<ItemsRepeater>("CategoryGrid")!;
            await MainWindowTests.Until(() => MainWindowTests.Buttons(grid).Any(c => c.DataContext is CategoryItemViewModel { Name: "Boxes" } card
                && card.Cover?.Id == cover.Id && MainWindowTests.HasThumbnail(c)));

            MainWindowTests.Click(grid, Vm.Categories.Single(c => c.Name == "Boxes"));
            await MainWindowTests.Until(() => _main.Names() == "cover.png" && Vm.IsFilesView);

            await Vm.RenameCategoryAsync(Vm.Categories.Single(c => c.Name == "Boxes"), "Crates");
            await Vm.ClearFilterCommand.ExecuteAsync(Vm.ActiveFilters.First(f => f.Kind == FilterKind.Search));
            await MainWindowTests.Until(() => Vm.ActiveFilters.Any(f => f.Kind == FilterKind.Category && f.Label == "Crates"));

            await Vm.DeleteCategoryAsync(Vm.Categories.Single(c => c.Name == "Crates"));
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
            await MainWindowTests.Until(() => item.Thumbnail is not null);
            var image = Path.Combine(_app.DataRoot, "files", "wide.png");
            File.WriteAllBytes(image, MainWindowTests.Png(SKColors.Orange));

            await Picking(image).SetCustomThumbnailCommand.ExecuteAsync(item);
            Assert.True(item.HasCustomThumbnail);
            Assert.Equal(image, (await _app.Get<IAssetRepository>().GetByIdAsync(item.Id))!.CustomThumbnailPath);
            await MainWindowTests.Until(() => Centre(item) == SKColors.Orange);

            await Vm.ClearCustomThumbnailCommand.ExecuteAsync(item);
            Assert.False(item.HasCustomThumbnail);
            Assert.Null((await _app.Get<IAssetRepository>().GetByIdAsync(item.Id))!.CustomThumbnailPath);
            await MainWindowTests.Until(() => Centre(item) == SKColors.Teal);

            Vm.RefreshPreviewCommand.Execute(item);
            Assert.Equal(string.Format(L("Status_PreviewRefreshed"), 1), Vm.StatusText);
            await MainWindowTests.Until(() => item.Thumbnail is not null);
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
            await MainWindowTests.Until(() => !Vm.IsScanning);
            await Vm.AddAndScanFolderAsync(dir);

            Vm.SelectSidebarCommand.Execute(Vm.LibraryItems.First(i => i.Kind == SidebarFilterKind.Missing));
            await MainWindowTests.Until(() => _main.Names() == "lost.svg" && Vm.Assets[0].IsMissing);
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
            await MainWindowTests.Until(() => title.IsEffectivelyVisible);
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
                foreach (var key in new[] { "Help_Tips", "Help_UserGuide", "Help_Tutorials", "Help_Blog", "Help_Faq",
                             "Help_VideoFr", "Help_VideoEn", "Help_Report", "Help_About" })
                    menu.Single(m => (string?)m.Header == L(key)).RaiseEvent(new RoutedEventArgs(MenuItem.ClickEvent));
                Assert.True(Vm.ShowTips);
                Assert.Equal(L("Status_ReportOpened"), Vm.StatusText);
                var about = Assert.Single(window.OwnedWindows.OfType<AboutWindow>());
                about.Close();
                await MainWindowTests.Until(() => File.Exists(log) && File.ReadAllLines(log).Length == 8);
                Assert.Contains(_app.Paths.LogsDirectory, File.ReadAllLines(log));
            }
            finally { Environment.SetEnvironmentVariable("PATH", path); }
            Vm.DismissTipsCommand.Execute(null);
            Assert.False(Vm.ShowTips);

            Assert.Equal(("Free", true), (Vm.LicenseTierLabel, Vm.ShowUsageBar));
            var cap = _app.Get<ILicenseService>().MaxAssets!.Value;
            Assert.Equal($"{Vm.TotalAssetCount:N0} / {cap:N0}", Vm.UsageText);
            var bar = window.GetVisualDescendants().OfType<ProgressBar>().First(p => p.Maximum == 1);
            Assert.True(bar.IsEffectivelyVisible);
            Assert.Equal((double)Vm.TotalAssetCount / cap, bar.Value, 3);
        });
    }

    private static void Press(Window window, Key key, KeyModifiers modifiers = KeyModifiers.Control) =>
        window.RaiseEvent(new KeyEventArgs { RoutedEvent = InputElement.KeyDownEvent, Key = key, KeyModifiers = modifiers });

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
