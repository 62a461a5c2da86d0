/*
 * The main window's jobs behind the licence gate: the real MainWindow, opened once, with the
 * MainWindowViewModel from the App's container on the fixture's temp root. Each test adds its own
 * folder and searches for the folder's name, so it sees only its own files in the shared library.
 */
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.VisualTree;
using LandeNia.App.Localization;
using LandeNia.App.ViewModels;
using LandeNia.App.Views;
using LandeNia.Core.Enums;
using LandeNia.Core.Interfaces;
using SkiaSharp;
using Xunit;

namespace LandeNia.Tests.App;

[Collection("App")]
public sealed partial class MainWindowTests
{
    /// <summary>
    /// Static, so the one window outlives xUnit's new instance for each test. OpenAsync creates it
    /// only while the field is null.
    /// </summary>
    private static MainWindow? _window;
    private readonly HeadlessApp _app;

    public MainWindowTests(HeadlessApp app) => _app = app;

    /// <summary>
    /// Resolved on each read. The helpers assume it is the instance OpenAsync set as the window's
    /// DataContext.
    /// </summary>
    internal MainWindowViewModel Vm => _app.Get<MainWindowViewModel>();

    [Fact]
    public void Adding_a_folder_shows_its_files_as_cards_with_thumbnails()
    {
        _app.RunAsync(async () =>
        {
            var window = await OpenAsync();
            await AddFolderAsync("jobgrid", "red.png", "blue.png", "star.svg");

            var grid = window.FindControl<ItemsRepeater>("AssetGrid")!;
            // All three cards must show an image, and each item must hold a thumbnail.
            await Until(() => Cards(grid).Count(HasThumbnail) == 3);
            Assert.All(Vm.Assets, a => Assert.NotNull(a.Thumbnail));
        });
    }

    [Fact]
    public void A_folder_added_in_onboarding_or_settings_is_scanned_on_reload()
    {
        _app.RunAsync(async () =>
        {
            await OpenAsync();
            // Written under files without AddFolderAsync, so no scan has seen it yet.
            var dir = Directory.CreateDirectory(Path.Combine(_app.DataRoot, "files", "jobonboard")).FullName;
            File.WriteAllText(Path.Combine(dir, "welcome.svg"), "<svg xmlns=\"http://www.w3.org/2000/svg\"/>");
            // What the onboarding and Settings view models do: store the folder, then the window reloads.
            var library = await _app.Get<ILibraryRepository>().GetOrCreateDefaultAsync();
            await _app.Get<IWatchedFolderRepository>().AddAsync(library.Id, dir, true);
            await Until(() => !Vm.IsScanning);

            // The reload must scan the stored folder, after which the repository knows welcome.svg
            // by its full path.
            await Vm.ReloadAfterSettingsAsync();
            Assert.NotNull(await _app.Get<IAssetRepository>().GetByPathAsync(Path.Combine(dir, "welcome.svg")));
        });
    }

    [Fact]
    public void Search_narrows_the_grid_and_ctrl_f_focuses_the_box()
    {
        _app.RunAsync(async () =>
        {
            var window = await OpenAsync();
            await AddFolderAsync("jobsearch", "oak-leaf.svg", "pine.svg");

            var box = window.FindControl<TextBox>("SearchBox")!;
            // Both words must match: the folder name limits the results to this test's files, and
            // "oak" to oak-leaf.svg.
            box.Text = "jobsearch oak";
            await Until(() => Vm.Assets.Count == 1 && Vm.Assets[0].FileName == "oak-leaf.svg");

            // Focus goes elsewhere first, so the assertion shows that Ctrl+F, raised on the
            // window, moved focus into the search box.
            window.FindControl<ComboBox>("LanguagePicker")!.Focus();
            window.RaiseEvent(new KeyEventArgs
            {
                RoutedEvent = InputElement.KeyDownEvent, Key = Key.F, KeyModifiers = KeyModifiers.Control,
            });
            Assert.True(box.IsFocused);
        });
    }

    [Fact]
    public void A_format_and_a_size_filter_narrow_and_clear_all_resets_them()
    {
        _app.RunAsync(async () =>
        {
            var window = await OpenAsync();
            await AddFolderAsync("jobfilter", "plate.png", "logo.svg");

            // The SVG format entry in the sidebar leaves only logo.svg.
            Vm.SelectSidebarCommand.Execute(Vm.FormatItems.First(f => f.AssetType == AssetType.Svg));
            await Until(() => Vm.Assets.Count == 1 && Vm.Assets[0].FileName == "logo.svg");
            // Size filter index 3, added on top, matches neither file, and three filters are then
            // listed as active.
            Vm.SizeFilterIndex = 3;
            await Until(() => Vm.Assets.Count == 0 && Vm.ActiveFilters.Count == 3);

            // Runs the button's command directly.
            window.FindControl<Button>("ClearAllButton")!.Command!.Execute(null);
            // Clearing may bring back files from other tests' folders, so only this folder's files
            // are counted.
            await Until(() => Vm.Assets.Count(a => a.FullPath.Contains("jobfilter")) == 2);
            // Everything is reset: All files, any size, no active filters.
            Assert.Equal(SidebarFilterKind.AllFiles, Vm.SelectedSidebarItem!.Kind);
            Assert.Equal(SizeFilter.Any, Vm.SizeFilter);
            Assert.False(Vm.HasActiveFilters);
        });
    }

    [Fact]
    public void Sort_by_size_orders_the_grid_and_a_second_click_flips_it()
    {
        _app.RunAsync(async () =>
        {
            await OpenAsync();
            await AddFolderAsync("jobsort", "mid.svg", "small.svg", "large.svg");

            // The sort direction lives in the shared view model, so the click is repeated until
            // the order is ascending. The loop runs at least once, so Size is selected.
            do await Vm.SortByCommand.ExecuteAsync(AssetSort.Size);
            while (Vm.SortDescending);
            // Sizes follow the padding: small has none, mid 2000 spaces and large 6000.
            await Until(() => Names() == "small.svg,mid.svg,large.svg");
            // A second click on the same key flips the order to descending.
            await Vm.SortByCommand.ExecuteAsync(AssetSort.Size);
            await Until(() => Names() == "large.svg,mid.svg,small.svg");
            // Name sort is restored for later tests.
            await Vm.SortByCommand.ExecuteAsync(AssetSort.Name);
        });
    }

    [Fact]
    public void A_favourite_toggles_and_shows_under_favourites()
    {
        _app.RunAsync(async () =>
        {
            var window = await OpenAsync();
            await AddFolderAsync("jobfav", "heart.svg", "plain.svg");
            var heart = Vm.Assets.First(a => a.FileName == "heart.svg");

            await Vm.ToggleFavoriteCommand.ExecuteAsync(heart);
            Assert.True(heart.IsFavorite);
            // Clicking the Favorites library entry shows only heart.svg.
            Click(window.FindControl<ItemsControl>("LibraryList")!, Library(SidebarFilterKind.Favorites));
            await Until(() => Names() == "heart.svg");

            // Un-favouriting the one file shown leaves the favourites view empty.
            await Vm.ToggleFavoriteCommand.ExecuteAsync(Vm.Assets[0]);
            await Until(() => Vm.Assets.Count == 0);
        });
    }

    [Fact]
    public void A_tag_shows_under_its_tag_and_an_empty_name_adds_nothing()
    {
        _app.RunAsync(async () =>
        {
            await OpenAsync();
            await AddFolderAsync("jobtag", "board.svg", "other.svg");
            // A background refresh (metadata backfill) may drop the selection, so each add selects first.
            var board = Vm.Assets.First(a => a.FileName == "board.svg");
            var tagRepo = _app.Get<ITagRepository>();
            var tags = Vm.TagItems.Count;

            Vm.ApplySelection(board, false, false);
            // A name of only spaces counts as empty: no tag is created and the file stays
            // untagged.
            Vm.NewTagText = "   ";
            await Vm.AddTagCommand.ExecuteAsync(null);
            Assert.Equal(tags, Vm.TagItems.Count);
            Assert.Empty(await tagRepo.GetForAssetAsync(board.Id));

            Vm.ApplySelection(board, false, false);
            Vm.NewTagText = "walnut";
            await Vm.AddTagCommand.ExecuteAsync(null);
            // The tag is stored for the file, and its sidebar entry shows only board.svg.
            Assert.Equal(["walnut"], await tagRepo.GetForAssetAsync(board.Id));
            Vm.SelectSidebarCommand.Execute(Vm.TagItems.Single(t => t.Title == "walnut"));
            await Until(() => Names() == "board.svg");
        });
    }

    [Fact]
    public void A_collection_and_a_category_each_get_a_file()
    {
        _app.RunAsync(async () =>
        {
            var window = await OpenAsync();
            await AddFolderAsync("jobgroup", "sign.svg", "rest.svg");
            var sign = Vm.Assets.First(a => a.FileName == "sign.svg");

            Assert.Equal(1, await Vm.AddTargetsToCollectionAsync(sign, "Shop signs"));
            var collection = Vm.CollectionItems.Single(c => c.Title == "Shop signs");
            Assert.Equal(1, collection.Count);
            // Selecting the collection in the list shows only its file.
            window.FindControl<ListBox>("CollectionList")!.SelectedItem = collection;
            await Until(() => Names() == "sign.svg" && Vm.IsViewingCollection);

            Assert.Equal(1, await Vm.AddTargetsToCategoryAsync(sign, "Orders"));
            // Clearing the filters may also clear the search, so the folder name is searched again
            // to keep this test's files alone in play.
            Vm.ClearAllFiltersCommand.Execute(null);
            window.FindControl<TextBox>("SearchBox")!.Text = "jobgroup";
            await Vm.ShowCategoriesCommand.ExecuteAsync(null);
            var categories = window.FindControl<ItemsRepeater>("CategoryGrid")!;
            // Waits for the Orders card before clicking it.
            await Until(() => Buttons(categories).Any(b => b.DataContext is CategoryItemViewModel { Name: "Orders" }));
            Click(categories, Vm.Categories.Single(c => c.Name == "Orders"));
            // Opening the category shows sign.svg, with a category filter active.
            await Until(() => Names() == "sign.svg" && Vm.ActiveFilters.Any(f => f.Kind == FilterKind.Category));
        });
    }

    [Fact]
    public void A_recipe_is_added_to_the_selected_file_and_deleted()
    {
        _app.RunAsync(async () =>
        {
            await OpenAsync();
            await AddFolderAsync("jobrecipe", "coaster.svg");
            var coaster = Vm.Assets[0];
            var recipes = _app.Get<IRecipeRepository>();

            // Name and power are typed before the file is selected. The add applies them to the
            // selected file.
            Vm.NewRecipeName = "3mm birch";
            Vm.NewRecipePower = "80";
            Vm.ApplySelection(coaster, false, false);
            await Vm.AddRecipeCommand.ExecuteAsync(null);
            // Exactly one recipe is stored. It is wrapped in a row view model to read its name and
            // summary.
            var row = new RecipeRowViewModel(Assert.Single(await recipes.GetForAssetAsync(coaster.Id)));
            Assert.Equal("3mm birch", row.Name);
            Assert.Contains("80", row.Summary);
            // A successful add empties the name field.
            Assert.Equal(string.Empty, Vm.NewRecipeName);

            // Deleting through the row removes the recipe from the repository.
            await Vm.DeleteRecipeCommand.ExecuteAsync(row);
            Assert.Empty(await recipes.GetForAssetAsync(coaster.Id));
        });
    }

    [Fact]
    public void Removing_from_the_library_leaves_the_file_on_disk()
    {
        _app.RunAsync(async () =>
        {
            await OpenAsync();
            await AddFolderAsync("jobremove", "gone.svg", "kept.svg");
            var gone = Vm.Assets.First(a => a.FileName == "gone.svg");

            // One file is removed. It leaves the grid and the repository but stays on disk.
            Assert.Equal(1, await Vm.RemoveTargetsAsync(gone));
            Assert.DoesNotContain(gone, Vm.Assets);
            Assert.True(File.Exists(gone.FullPath));
            Assert.Null(await _app.Get<IAssetRepository>().GetByPathAsync(gone.FullPath));
        });
    }

    [Fact]
    public void Duplicates_of_a_copied_file_are_found()
    {
        _app.RunAsync(async () =>
        {
            await OpenAsync();
            // part.png and part-copy.png are byte-equal teal PNGs, while unique.svg differs from
            // both.
            await AddFolderAsync("jobdup", "part.png", "part-copy.png", "unique.svg");
            var part = Vm.Assets.First(a => a.FileName == "part.png");

            // Finding duplicates of part.png switches the sidebar to Duplicates.
            await Vm.FindDuplicatesCommand.ExecuteAsync(part);
            Assert.Equal(SidebarFilterKind.Duplicates, Vm.SelectedSidebarItem!.Kind);
            // Only this folder's files are compared. They are sorted so the order of the results
            // does not matter.
            await Until(() => string.Join(",", Vm.Assets.Where(a => a.FullPath.Contains("jobdup"))
                .Select(a => a.FileName).Order()) == "part-copy.png,part.png");
            // Filters are cleared for later tests.
            Vm.ClearAllFiltersCommand.Execute(null);
        });
    }

    [Fact]
    public void The_language_picker_relabels_the_window_and_keeps_the_filters_and_tip_page()
    {
        _app.RunAsync(async () =>
        {
            var window = await OpenAsync();
            var start = Localizer.Instance.Language;
            // Size filter index 1 and tips page 2 are set before the switch, to check that they
            // survive it.
            Vm.SizeFilterIndex = 1;
            Vm.OpenTipsCommand.Execute(null);
            Vm.NextTipCommand.Execute(null);
            // A text bound through the Localizer's indexer, as its summary shows.
            var indexed = new TextBlock { [!TextBlock.TextProperty] = new Binding("[Lib_AllFiles]") { Source = Localizer.Instance } };

            var picker = window.FindControl<ComboBox>("LanguagePicker")!;
            // Switches to any language other than the starting one.
            picker.SelectedItem = Vm.LanguageOptions.First(l => l.Code != start);
            Assert.NotEqual(start, Localizer.Instance.Language);
            // Texts bound to the indexer, sidebar titles and the current tip title all show the
            // new language.
            Assert.Equal(Localizer.Instance["Lib_AllFiles"], indexed.Text);
            Assert.Equal(Localizer.Instance["Lib_AllFiles"], Vm.LibraryItems[0].Title);
            Assert.Equal(Localizer.Instance["Tips_OpenTitle"], Vm.CurrentTipTitle);
            // The size combo still shows index 1, which is Under1Mb.
            await Until(() => window.FindControl<ComboBox>("SizeCombo")!.SelectedIndex == 1);
            Assert.Equal(SizeFilter.Under1Mb, Vm.SizeFilter);

            // Restores the language, closes the tips and clears the filters, then waits for the
            // size combo to show 0. This leaves the shared window as later tests expect it.
            picker.SelectedItem = Vm.LanguageOptions.First(l => l.Code == start);
            Vm.DismissTipsCommand.Execute(null);
            window.FindControl<Button>("ClearAllButton")!.Command!.Execute(null);
            await Until(() => window.FindControl<ComboBox>("SizeCombo")!.SelectedIndex == 0);
        });
    }

    /// <summary>Opens the window once; onboarding and tips are marked done so nothing else pops up.</summary>
    internal async Task<MainWindow> OpenAsync()
    {
        if (_window is null)
        {
            // Set before the window exists, so neither flow opens on first show.
            var settings = _app.Get<ISettingsService>();
            settings.OnboardingCompleted = true;
            settings.TipsSeen = true;
            _window = new MainWindow { DataContext = Vm, Width = 1400, Height = 900 };
            _window.Show();
            // Waits for the first status text before any test uses the window.
            await Until(() => Vm.StatusText.Length > 0);
        }
        return _window;
    }

    /// <summary>
    /// Writes the files (PNGs get real pixels and "part"/"part-copy" are byte-equal; each SVG names
    /// its own path, "mid" and "large" ones are padded), scans the folder, then searches its name so
    /// only it shows.
    /// </summary>
    internal async Task AddFolderAsync(string name, params string[] files)
    {
        var dir = Directory.CreateDirectory(Path.Combine(_app.DataRoot, "files", name)).FullName;
        foreach (var file in files)
        {
            var path = Path.Combine(dir, file);
            if (File.Exists(path)) continue; // written by the caller
            if (file.EndsWith(".png"))
                File.WriteAllBytes(path, Png(file.StartsWith("part") ? SKColors.Teal : new SKColor((uint)file.GetHashCode() | 0xFF000000)));
            else
                File.WriteAllText(path, "<svg xmlns=\"http://www.w3.org/2000/svg\" width=\"40\" height=\"40\"><circle cx=\"20\" cy=\"20\" r=\"15\" fill=\"teal\"/><!--" + path + "--></svg>"
                                        + new string(' ', file.StartsWith("large") ? 6000 : file.StartsWith("mid") ? 2000 : 0));
        }

        // Returns to the files view with no filters, so the new files can show.
        Vm.ShowFilesCommand.Execute(null);
        Vm.ClearAllFiltersCommand.Execute(null);
        // Waits for any scan still running before this folder is added.
        await Until(() => !Vm.IsScanning);
        await Vm.AddAndScanFolderAsync(dir);
        // Searching the folder's name hides other tests' files.
        _window!.FindControl<TextBox>("SearchBox")!.Text = name;
        // Waits until exactly this folder's files are shown.
        await Until(() => Vm.Assets.Count == files.Length && Vm.Assets.All(a => a.FullPath.StartsWith(dir)));
        // Lets the search debounce and any refresh still under way finish (a refresh drops the selection).
        await Task.Delay(400);
        // Checked again after the pause, because a late refresh could change the list.
        await Until(() => Vm.Assets.Count == files.Length && Vm.Assets.All(a => a.FullPath.StartsWith(dir)));
    }

    internal static byte[] Png(SKColor color)
    {
        // A 64×48 bitmap filled with one colour, encoded as PNG.
        using var bitmap = new SKBitmap(64, 48);
        bitmap.Erase(color);
        using var image = SKImage.FromBitmap(bitmap);
        return image.Encode(SKEncodedImageFormat.Png, 100).ToArray();
    }

    private SidebarItemViewModel Library(SidebarFilterKind kind) => Vm.LibraryItems.First(i => i.Kind == kind);

    /// <summary>
    /// File names in grid order, joined by commas, such as "small.svg,mid.svg,large.svg".
    /// </summary>
    internal string Names() => string.Join(",", Vm.Assets.Select(a => a.FileName));

    internal static IEnumerable<Button> Buttons(Control list) => list.GetVisualDescendants().OfType<Button>();

    /// <summary>
    /// Only the buttons that carry the card class.
    /// </summary>
    internal static IEnumerable<Button> Cards(Control grid) => Buttons(grid).Where(b => b.Classes.Contains("card"));

    /// <summary>Runs the command of the button built for the item, as a click would.</summary>
    internal static void Click(Control list, object item)
    {
        // The first button bound to the item that has a command. Running it with its parameter
        // skips pointer input.
        var button = Buttons(list).First(b => b.DataContext == item && b.Command is not null);
        button.Command!.Execute(button.CommandParameter);
    }

    /// <summary>
    /// A card shows a thumbnail when some image in it has a source and is visible.
    /// </summary>
    internal static bool HasThumbnail(Button card) =>
        card.GetVisualDescendants().OfType<Image>().Any(i => i.Source is not null && i.IsVisible);

    /// <summary>Lets the UI thread run (loads, scans, renders) until the condition holds, at most 20 s.</summary>
    internal static async Task Until(Func<bool> condition)
    {
        // Up to 800 tries of 25 ms, 20 s in all. The condition is checked once more, so a timeout
        // fails the test.
        for (var i = 0; i < 800 && !condition(); i++)
            await Task.Delay(25);
        Assert.True(condition());
    }
}
