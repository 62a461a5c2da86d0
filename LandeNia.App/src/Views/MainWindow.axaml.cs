/*
 * Code-behind for the main window: it registers converters, icon geometries and item templates
 * built in code, then sends pointer, keyboard and menu events to the MainWindowViewModel found in
 * DataContext. Asset selection and DXF drag-out share three handlers. A tunnelling press handler
 * selects and arms a drag candidate, a move handler starts the drag once the pointer passes a
 * small threshold, and a release handler disarms it. Menu handlers take their target from the
 * sender's DataContext, or else the selected asset. They ask for a name or a confirmation in a
 * modal dialog, then await the matching view model method. AddLayoutResources must run before any
 * template is used, because the builders look up converters and geometries by key.
 */
using System;
using System.Linq;
using Avalonia;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using Avalonia.VisualTree;
using LandeNia.App.Converters;
using LandeNia.App.Localization;
using LandeNia.App.ViewModels;
using LandeNia.Core.Enums;
using Microsoft.Extensions.DependencyInjection;
using Path = Avalonia.Controls.Shapes.Path;

namespace LandeNia.App.Views;

public partial class MainWindow : Window
{
    /// <summary>
    /// Loads the layout, then adds the layout resources and the item templates built in code. The
    /// App sets the DataContext to the view model from the container.
    /// </summary>
    public MainWindow()
    {
        InitializeComponent();
        AddLayoutResources();

        // A single template instance serves both the library and the tag list. Its builder ignores
        // the item it is given, so each item still gets its own freshly built control.
        var sidebarItem = (IDataTemplate)Resources["SidebarItemTemplate"]!;
        LibraryList.ItemTemplate = sidebarItem;
        TagList.ItemTemplate = sidebarItem;
        // Each FuncDataTemplate<T> applies only to items of type T. The builder lambdas ignore
        // both the item and the name scope and return a new control, whose bindings resolve once
        // the item becomes its DataContext.
        FormatGroupList.ItemTemplate = new FuncDataTemplate<SidebarGroupViewModel>((_, _) => BuildSidebarGroup());
        CollectionList.ItemTemplate = new FuncDataTemplate<SidebarItemViewModel>((_, _) => BuildCollectionRow());
        AssetGrid.ItemTemplate = new FuncDataTemplate<AssetItemViewModel>((_, _) => BuildAssetCard());
        AssetList.ItemTemplate = new FuncDataTemplate<AssetItemViewModel>((_, _) => BuildAssetListRow(Services));
        CategoryGrid.ItemTemplate = new FuncDataTemplate<CategoryItemViewModel>((_, _) => BuildCategoryCard());

        // Cards and rows are buttons, which take the press themselves, so selection and drag-out
        // listen on the way down.
        AssetGrid.AddHandler(PointerPressedEvent, OnAssetGridPointerPressed, RoutingStrategies.Tunnel);
        // The grid and the list share one handler, so selection and drag-out behave the same in
        // every view mode.
        AssetList.AddHandler(PointerPressedEvent, OnAssetGridPointerPressed, RoutingStrategies.Tunnel);

        // A language switch hands the filter dropdowns new option arrays, which clears their
        // selection, and a binding doesn't push an unchanged index again: it is set back here,
        // once the view model has relabelled.
        Localizer.Instance.LanguageChanged += (_, _) => Dispatcher.UIThread.Post(() =>
        {
            // No view model means no filter indices to restore. The body also runs later through
            // the dispatcher, so a language change raised off the UI thread still touches the
            // combos on the UI thread.
            if (DataContext is not MainWindowViewModel vm) return;
            ModifiedCombo.SelectedIndex = vm.ModifiedFilterIndex;
            SizeCombo.SelectedIndex = vm.SizeFilterIndex;
            DimensionCombo.SelectedIndex = vm.DimensionFilterIndex;
        });
    }

    /// <summary>
    /// Distance in window coordinates that a pressed pointer must move on at least one axis before
    /// a press becomes a drag. A move of (3, 3) stays a click; (4, 0) starts a drag.
    /// </summary>
    private const double DragThreshold = 4;

    /// <summary>
    /// Set only by a plain left press on a DXF item. ResetDrag clears it on release, on a move
    /// without the left button, and when a drag starts.
    /// </summary>
    private AssetItemViewModel? _dragCandidate;
    private Point _dragOrigin;
    /// <summary>
    /// The original press event is kept because DragDrop.DoDragDropAsync is started from it, not
    /// from the later move event.
    /// </summary>
    private PointerPressedEventArgs? _dragTrigger;
    /// <summary>
    /// True from the moment a drag starts until its async work ends. While it is set,
    /// OnAssetGridPointerMoved returns at once, so a second drag can't start during the first.
    /// </summary>
    private bool _dragging;

    private void OnCategoryGridPointerPressed(object? sender, PointerPressedEventArgs e)
    {
        // Left presses pass through untouched, so the card's own command (opening the category)
        // still runs on a normal click.
        if (!e.GetCurrentPoint(this).Properties.IsRightButtonPressed) return;
        // Presses outside any card or row button, such as on empty grid space, are ignored.
        if (FindCardButton(e.Source as Visual) is not { } button) return;
        var flyout = button.ContextFlyout;
        if (flyout == null) return;
        flyout.ShowAt(button);
        // Marking the press handled keeps other handlers on the route from acting on the
        // right-click again.
        e.Handled = true;
    }

    /// <summary>
    /// Yields null when the sender is not a Control or its DataContext is not a category. Each
    /// category handler then does nothing.
    /// </summary>
    private static CategoryItemViewModel? CategoryTarget(object? sender) =>
        (sender as Control)?.DataContext as CategoryItemViewModel;

    /// <summary>
    /// The name picker is seeded with the existing category names. A null or empty result, as from
    /// a cancelled dialog, creates nothing.
    /// </summary>
    private async void OnNewCategoryClick(object? sender, RoutedEventArgs e)
    {
        if (DataContext is not MainWindowViewModel vm) return;

        var name = await NamePickerWindow
            .ForCategories(L("Category_NewHeadline"), vm.ExistingCategoryNames)
            .ShowDialog<string?>(this);
        if (!string.IsNullOrEmpty(name))
            await vm.CreateCategoryAsync(name);
    }

    private async void OnAddToCategoryClick(object? sender, RoutedEventArgs e)
    {
        // MenuTarget gives null when there is no view model or no asset to act on. Otherwise the
        // pattern takes the view model and the asset out of the tuple.
        if (MenuTarget(sender) is not var (vm, asset)) return;
        // Only the count of this set is used here, to choose the title: one target gives
        // "Category_PickOne" with the file name, three give "Category_PickMany" with 3. The
        // clicked asset itself is what goes to AddTargetsToCategoryAsync.
        var selection = vm.TargetsFor(asset);

        // An existing category is the point here — the multi-select lands in
        // it — so existing names are offered in the dialog, not just "new".
        var title = selection.Count == 1
            ? string.Format(L("Category_PickOne"), asset.FileName)
            : string.Format(L("Category_PickMany"), selection.Count);
        var name = await NamePickerWindow.ForCategories(title, vm.ExistingCategoryNames)
            .ShowDialog<string?>(this);
        if (!string.IsNullOrEmpty(name))
            await vm.AddTargetsToCategoryAsync(asset, name);
    }

    private void OnCategoryOpen(object? sender, RoutedEventArgs e)
    {
        // Both a view model and a category are needed; if either is missing the menu item does
        // nothing.
        if (DataContext is MainWindowViewModel vm && CategoryTarget(sender) is { } cat)
            vm.OpenCategoryCommand.Execute(cat);
    }

    private async void OnCategoryRename(object? sender, RoutedEventArgs e)
    {
        if (DataContext is not MainWindowViewModel vm
            || CategoryTarget(sender) is not { } cat) return;

        // An empty list of existing names is passed for a rename, so the picker offers no names to
        // choose from. The headline carries the current name.
        var name = await NamePickerWindow
            .ForCategories(string.Format(L("Category_RenameHeadline"), cat.Name), [])
            .ShowDialog<string?>(this);
        if (!string.IsNullOrEmpty(name))
            await vm.RenameCategoryAsync(cat, name);
    }

    private async void OnCategoryDelete(object? sender, RoutedEventArgs e)
    {
        if (DataContext is not MainWindowViewModel vm
            || CategoryTarget(sender) is not { } cat) return;

        // The dialog's bool result decides the deletion, and DeleteCategoryAsync runs only on
        // true.
        var ok = await new ConfirmWindow(
            string.Format(L("Confirm_DeleteCategory"), cat.Name),
            L("Confirm_DeleteCategoryDetail")).ShowDialog<bool>(this);
        if (ok) await vm.DeleteCategoryAsync(cat);
    }

    private void OnKeyDown(object? sender, KeyEventArgs e)
    {
        // Ctrl+F always moves the cursor into search, even from the grid.
        if (e.Key == Key.F && e.KeyModifiers.HasFlag(KeyModifiers.Control))
        {
            // Focus, then SelectAll, so typing right away replaces the previous query.
            SearchBox.Focus();
            SearchBox.SelectAll();
            e.Handled = true;
            return;
        }

        // Every shortcut below needs the view model; without one they are left unhandled.
        if (DataContext is not MainWindowViewModel vm) return;

        // With no FocusManager the check gives false, so Ctrl+A and Esc still act on the grid
        // selection.
        var inTextBox = FocusManager?.GetFocusedElement() is TextBox;

        // Ctrl+A selects everything, Esc clears — both skipped while typing so
        // they keep their normal text-editing meaning in the search box.
        if (e.Key == Key.A && e.KeyModifiers.HasFlag(KeyModifiers.Control) && !inTextBox)
        {
            // Returning right after each handled shortcut keeps one key press from firing two
            // actions.
            vm.SelectAll();
            e.Handled = true;
            return;
        }
        if (e.Key == Key.Escape && !inTextBox)
        {
            vm.ClearSelection();
            e.Handled = true;
            return;
        }

        // Ctrl+1 Grid · Ctrl+2 List · Ctrl+3 Compact.
        if (e.KeyModifiers.HasFlag(KeyModifiers.Control) &&
            e.Key is Key.D1 or Key.D2 or Key.D3)
        {
            // Only the top-row digit keys (D1 to D3) match, not the numpad. This check does not
            // look at inTextBox, so view switching also works while typing in search.
            vm.SetViewModeCommand.Execute(e.Key switch
            {
                Key.D1 => AssetViewMode.Grid,
                Key.D2 => AssetViewMode.List,
                _ => AssetViewMode.Compact,
            });
            // Keys not matched above stay unhandled and go on to the controls' own handling.
            e.Handled = true;
        }
    }

    private void OnAssetGridPointerPressed(object? sender, PointerPressedEventArgs e)
    {
        if (DataContext is not MainWindowViewModel vm) return;

        // Points are taken relative to the window so that the drag origin and the later move
        // positions share one coordinate space.
        var point = e.GetCurrentPoint(this);
        var rightClick = point.Properties.IsRightButtonPressed;
        // Middle and other buttons neither select nor arm a drag.
        if (!point.Properties.IsLeftButtonPressed && !rightClick) return;
        // FindAsset gives null for presses on a check box or card action button, so those controls
        // keep their own click without changing the selection here.
        if (FindAsset(e.Source as Visual) is not { } item) return;

        // A right-click on a card that is already selected
        // keeps the selection and just opens its per-card menu.
        if (!rightClick || !item.IsSelected)
            vm.ApplySelection(item, e.KeyModifiers.HasFlag(KeyModifiers.Control),
                e.KeyModifiers.HasFlag(KeyModifiers.Shift));

        // Only a plain press on a DXF arms a drag — plain, because ctrl/shift
        // are the multi-select gestures. Checkbox and card action controls
        // were filtered out by FindAsset.
        if (point.Properties.IsLeftButtonPressed && e.KeyModifiers == KeyModifiers.None && IsDxf(item))
        {
            // The candidate, the origin and the trigger event are stored together;
            // OnAssetGridPointerMoved needs all three before it will start a drag.
            _dragCandidate = item;
            _dragOrigin = e.GetPosition(this);
            _dragTrigger = e;
        }

        // Open the hovered card's own flyout explicitly — mirrors
        // OnCategoryGridPointerPressed.
        if (rightClick && FindCardButton(e.Source as Visual) is { } cardButton
            && cardButton.ContextFlyout is { } cardFlyout)
        {
            cardFlyout.ShowAt(cardButton);
            e.Handled = true;
        }
    }

    private async void OnAssetGridPointerMoved(object? sender, PointerEventArgs e)
    {
        // Nothing happens while a drag is running or when no press armed one, which covers every
        // move without a prior plain DXF press.
        if (_dragging || _dragCandidate is not { } item || _dragTrigger is not { } trigger) return;
        // A move arriving without the left button means the button was let go without a release
        // reaching this handler, so the stale candidate is dropped.
        if (!e.GetCurrentPoint(this).Properties.IsLeftButtonPressed)
        {
            ResetDrag();
            return;
        }

        // With an origin of (100, 50) and the pointer at (103, 55), delta is (3, 5). Y reaches the
        // threshold of 4, so the drag starts.
        var delta = e.GetPosition(this) - _dragOrigin;
        if (Math.Abs(delta.X) < DragThreshold && Math.Abs(delta.Y) < DragThreshold) return;

        // Drag the entire DXF selection when the grabbed card is part of it,
        // like the Explorer would; otherwise drag just the grabbed card.
        var items = DataContext is MainWindowViewModel vm && item.IsSelected && vm.SelectedAssets.Count > 1
            ? vm.SelectedAssets.AsEnumerable()
            : new[] { item }.AsEnumerable();
        // Non-DXF items in a mixed selection are filtered out: two DXF files and one PNG selected
        // drag two files.
        var dxfs = items.Where(IsDxf).ToList();
        // Returning before ResetDrag leaves the candidate armed, so later moves try again.
        if (dxfs.Count == 0) return;

        // The flag is set before the first await and the candidate is cleared, so moves arriving
        // during the async work stop at the first check.
        _dragging = true;
        ResetDrag();
        try
        {
            var data = new DataTransfer();
            foreach (var dxf in dxfs)
            {
                // Missing files and items without a path are skipped. new Uri needs an absolute
                // path; any exception it or the storage provider throws ends in the catch below.
                if (dxf.IsMissing || string.IsNullOrEmpty(dxf.FullPath)) continue;
                if (await StorageProvider.TryGetFileFromPathAsync(new Uri(dxf.FullPath)) is { } file)
                    data.Add(DataTransferItem.CreateFile(file));
            }

            // The drag offers Copy only, so a drop target may copy the files but not move them.
            // With no file resolved, no drag starts.
            if (data.Items.Count > 0)
                await DragDrop.DoDragDropAsync(trigger, data, DragDropEffects.Copy);
        }
        catch
        {
            // A failed drag is ignored; the window stays usable.
        }
        finally
        {
            // Cleared even after a failure, so the next plain press can arm a new drag.
            _dragging = false;
        }
    }

    /// <summary>
    /// A release disarms the drag, so a press and release without enough movement stays a plain
    /// click or selection.
    /// </summary>
    private void OnAssetGridPointerReleased(object? sender, PointerReleasedEventArgs e) => ResetDrag();

    private void ResetDrag()
    {
        _dragCandidate = null;
        _dragTrigger = null;
    }

    /// <summary>
    /// A match on either the asset type or the file extension counts, and the extension test
    /// ignores case, so "PART.DXF" qualifies.
    /// </summary>
    private static bool IsDxf(AssetItemViewModel item) =>
        item.Asset.AssetType == AssetType.Dxf ||
        item.Asset.Extension.Equals(".dxf", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Walks up the visual parents to the first Button with class "card" or "row". Unlike FindAsset
    /// it does not stop at check boxes or action buttons, so a right-click on those still finds the
    /// card for its menu.
    /// </summary>
    private static Button? FindCardButton(Visual? source)
    {
        for (var current = source; current != null; current = current.GetVisualParent())
        {
            if (current is Button button &&
                (button.Classes.Contains("card") || button.Classes.Contains("row")))
                return button;
        }
        return null;
    }

    private static AssetItemViewModel? FindAsset(Visual? source)
    {
        // The walk starts at the pressed element and ends at the root, where GetVisualParent gives
        // null.
        for (var current = source; current != null; current = current.GetVisualParent())
        {
            // Control interactions belong to their own handlers, not to
            // selection.
            if (current is CheckBox ||
                (current is Button cardButton && cardButton.Classes.Contains("cardAction")))
                return null;
            // The card or row holding the source decides which item is selected (the parts inside
            // a check box share its data context, so they can't decide it).
            if (current is Button { DataContext: AssetItemViewModel item } card
                && (card.Classes.Contains("card") || card.Classes.Contains("row")))
                return item;
        }
        // Reached when no card or row encloses the source, such as a press on the panel between
        // cards.
        return null;
    }

    private (MainWindowViewModel vm, AssetItemViewModel asset)? MenuTarget(object? sender)
    {
        if (DataContext is not MainWindowViewModel vm) return null;
        // The sender's DataContext is used when it is an asset; otherwise the view model's
        // SelectedAsset. If both are null the whole result is null and the handler does nothing.
        var item = (sender as Control)?.DataContext as AssetItemViewModel ?? vm.SelectedAsset;
        return item is null ? null : (vm, item);
    }

    private void OnMenuOpen(object? sender, RoutedEventArgs e)
    {
        // Each of these one-line handlers sends the resolved asset to one view model command and
        // does nothing when MenuTarget finds none.
        if (MenuTarget(sender) is var (vm, i)) vm.OpenAssetCommand.Execute(i);
    }

    private void OnMenuReveal(object? sender, RoutedEventArgs e)
    {
        if (MenuTarget(sender) is var (vm, i)) vm.RevealCommand.Execute(i);
    }

    private void OnMenuCopyPath(object? sender, RoutedEventArgs e)
    {
        if (MenuTarget(sender) is var (vm, i)) vm.CopyPathCommand.Execute(i);
    }

    private void OnMenuCopyFileName(object? sender, RoutedEventArgs e)
    {
        if (MenuTarget(sender) is var (vm, i)) vm.CopyFileNameCommand.Execute(i);
    }

    private void OnMenuFavorite(object? sender, RoutedEventArgs e)
    {
        if (MenuTarget(sender) is var (vm, i)) vm.ToggleFavoriteCommand.Execute(i);
    }

    private void OnMenuRefreshPreview(object? sender, RoutedEventArgs e)
    {
        if (MenuTarget(sender) is var (vm, i)) vm.RefreshPreviewCommand.Execute(i);
    }

    private void OnMenuFindDuplicates(object? sender, RoutedEventArgs e)
    {
        if (MenuTarget(sender) is var (vm, i)) vm.FindDuplicatesCommand.Execute(i);
    }

    private void OnSetThumbnailClick(object? sender, RoutedEventArgs e)
    {
        if (MenuTarget(sender) is var (vm, i)) vm.SetCustomThumbnailCommand.Execute(i);
    }

    private async void OnAddTagClick(object? sender, RoutedEventArgs e)
    {
        // Works like the category picker: the target count picks the title, and existing tag names
        // seed the picker.
        if (MenuTarget(sender) is not var (vm, asset)) return;
        var selection = vm.TargetsFor(asset);

        var title = selection.Count == 1
            ? string.Format(L("Tag_PickOne"), asset.FileName)
            : string.Format(L("Tag_PickMany"), selection.Count);
        // A null or empty name from the dialog adds no tag.
        var name = await NamePickerWindow.ForTags(title, vm.ExistingTagNames)
            .ShowDialog<string?>(this);
        if (!string.IsNullOrEmpty(name))
            await vm.AddTagToTargetsAsync(asset, name);
    }

    private async void OnRemoveCardClick(object? sender, RoutedEventArgs e)
    {
        // The target comes from the sender's DataContext, falling back to the selected asset, as
        // in MenuTarget.
        if (DataContext is not MainWindowViewModel vm || sender is not Control control) return;
        var item = control.DataContext as AssetItemViewModel ?? vm.SelectedAsset;
        if (item is null) return;

        var selection = vm.TargetsFor(item);
        var title = selection.Count == 1
            ? string.Format(L("Confirm_RemoveOne"), item.FileName)
            : string.Format(L("Confirm_RemoveMany"), selection.Count);
        // Removal runs only after the dialog confirms, and then acts through the clicked item,
        // whose target set also sized the title.
        var ok = await new ConfirmWindow(title, L("Confirm_RemoveDetail")).ShowDialog<bool>(this);
        if (ok) await vm.RemoveTargetsAsync(item);
    }

    private async void OnAddToCollectionClick(object? sender, RoutedEventArgs e)
    {
        // Same pattern as the tag and category pickers, with existing collection names in the
        // picker.
        if (MenuTarget(sender) is not var (vm, asset)) return;
        var selection = vm.TargetsFor(asset);

        var title = selection.Count == 1
            ? string.Format(L("Collection_PickOne"), asset.FileName)
            : string.Format(L("Collection_PickMany"), selection.Count);
        var name = await NamePickerWindow.ForCollections(title, vm.ExistingCollectionNames)
            .ShowDialog<string?>(this);
        if (!string.IsNullOrEmpty(name))
            await vm.AddTargetsToCollectionAsync(asset, name);
    }

    private (MainWindowViewModel vm, SidebarItemViewModel item)? CollectionMenuTarget(object? sender)
    {
        if (DataContext is not MainWindowViewModel vm) return null;
        // Only sidebar items of Kind Collection qualify. Library, tag or format entries give null,
        // so rename and delete do nothing for them.
        return (sender as Control)?.DataContext is SidebarItemViewModel item &&
               item.Kind == SidebarFilterKind.Collection
            ? (vm, item) : null;
    }

    private async void OnCollectionRename(object? sender, RoutedEventArgs e)
    {
        if (CollectionMenuTarget(sender) is not var (vm, item)) return;
        // An empty list of existing names is passed for a rename; the headline shows the
        // collection's current Title.
        var name = await NamePickerWindow
            .ForCollections(string.Format(L("Collection_RenameHeadline"), item.Title), [])
            .ShowDialog<string?>(this);
        if (!string.IsNullOrEmpty(name))
            await vm.RenameCollectionAsync(item, name);
    }

    private async void OnCollectionDelete(object? sender, RoutedEventArgs e)
    {
        if (CollectionMenuTarget(sender) is not var (vm, item)) return;
        // DeleteCollectionAsync runs only when the dialog returns true.
        var ok = await new ConfirmWindow(
            string.Format(L("Collection_DeleteConfirm"), item.Title),
            L("Collection_DeleteDetail")).ShowDialog<bool>(this);
        if (ok) await vm.DeleteCollectionAsync(item);
    }

    /// <summary>
    /// Returns the text for the current language at the moment of the call. Unlike SetLocalized,
    /// the string is fixed once used in a dialog title.
    /// </summary>
    private static string L(string key) => Localizer.Instance[key];

    private async void OnOpened(object? sender, EventArgs e)
    {
        if (DataContext is not MainWindowViewModel vm) return;
        // Initialisation finishes before NeedsOnboarding is read, so the flag reflects the loaded
        // settings.
        await vm.InitializeAsync();

        // First run: show onboarding, then reload with the new settings.
        if (!vm.NeedsOnboarding) return;
        // The App's licence gate opens its welcome dialog over this window at the same time:
        // onboarding waits for it, and is skipped when the licence is still not full (the app quits).
        if (OwnedWindows.OfType<LicenseWelcomeWindow>().FirstOrDefault() is { } welcome)
        {
            // The Closed event is turned into an awaitable task. TrySetResult tolerates the event
            // firing more than once.
            var closed = new TaskCompletionSource();
            welcome.Closed += (_, _) => closed.TrySetResult();
            await closed.Task;
            // The licence is checked only after the welcome dialog closes; if it is not full,
            // onboarding is skipped.
            if (!Services.GetRequiredService<LandeNia.Core.Interfaces.ILicenseService>().Current.IsFull) return;
        }
        var wizard = new OnboardingWindow
        {
            DataContext = Services.GetRequiredService<OnboardingViewModel>(),
        };
        // ShowDialog keeps the main window blocked until the wizard closes. The reload follows
        // however the wizard ended.
        await wizard.ShowDialog(this);
        await vm.ReloadAfterSettingsAsync();
    }

    private async void OnHelpWelcome(object? sender, RoutedEventArgs e)
    {
        if (DataContext is not MainWindowViewModel vm) return;
        // The Help menu opens the same wizard, with a fresh view model from the container, at any
        // time, and reloads afterwards as OnOpened does.
        var wizard = new OnboardingWindow
        {
            DataContext = Services.GetRequiredService<OnboardingViewModel>(),
        };
        await wizard.ShowDialog(this);
        await vm.ReloadAfterSettingsAsync();
    }

    private void AddLayoutResources()
    {
        // The converters are stored as window resources so the card builders can fetch them with
        // FindResource by key.
        Resources["SelectionBorderConverter"] = new SelectionBorderConverter();
        Resources["CountIsZeroConverter"] = new CountIsZeroConverter();
        Resources["CountIsPositiveConverter"] = new CountIsPositiveConverter();

        // Each icon geometry is parsed once here and shared by every control that looks it up by
        // key.
        Resources["IconFavorite"] = StreamGeometry.Parse("M12 20.3 3.9 12.2a4.8 4.8 0 0 1 6.8-6.8l1.3 1.3 1.3-1.3a4.8 4.8 0 0 1 6.8 6.8z");
        Resources["IconLayers"] = StreamGeometry.Parse("M12 2 2 7l10 5 10-5zM4.6 11.3 2 12.6l10 5 10-5-2.6-1.3-7.4 3.7z");
        Resources["IconDelete"] = StreamGeometry.Parse("M9 3h6l1 2h4v2H4V5h4zM6 9h12v11a2 2 0 0 1-2 2H8a2 2 0 0 1-2-2z");
        Resources["IconGridLarge"] = StreamGeometry.Parse("M3 3h8v8H3zM13 3h8v8h-8zM3 13h8v8H3zM13 13h8v8h-8z");
        Resources["IconGridSmall"] = StreamGeometry.Parse("M3 3h5v5H3zM9.5 3h5v5h-5zM16 3h5v5h-5zM3 9.5h5v5H3zM9.5 9.5h5v5h-5zM16 9.5h5v5h-5zM3 16h5v5H3zM9.5 16h5v5h-5zM16 16h5v5h-5z");
        Resources["IconList"] = StreamGeometry.Parse("M3 4h4v4H3zM9 5h12v2H9zM3 10h4v4H3zM9 11h12v2H9zM3 16h4v4H3zM9 17h12v2H9z");
        Resources["IconFolder"] = StreamGeometry.Parse("M4 4h5l2 2h9a2 2 0 0 1 2 2v10a2 2 0 0 1-2 2H4a2 2 0 0 1-2-2V6a2 2 0 0 1 2-2z");
        Resources["IconImage"] = StreamGeometry.Parse("M4 4h16a1 1 0 0 1 1 1v14a1 1 0 0 1-1 1H4a1 1 0 0 1-1-1V5a1 1 0 0 1 1-1zM8 8.5a1.8 1.8 0 1 0 0 3.6 1.8 1.8 0 0 0 0-3.6zM4 18l5-5 3 3 4-4 4 4v2H4z");
        Resources["IconMoreVertical"] = StreamGeometry.Parse("M12 4a2 2 0 1 0 0 4 2 2 0 0 0 0-4zM12 10a2 2 0 1 0 0 4 2 2 0 0 0 0-4zM12 16a2 2 0 1 0 0 4 2 2 0 0 0 0-4z");
        Resources["IconMoreHorizontal"] = StreamGeometry.Parse("M5 10a2 2 0 1 0 0 4 2 2 0 0 0 0-4zM12 10a2 2 0 1 0 0 4 2 2 0 0 0 0-4zM19 10a2 2 0 1 0 0 4 2 2 0 0 0 0-4z");
        Resources["IconExport"] = StreamGeometry.Parse("M12 3l4 4h-3v8h-2V7H8zM5 11h2v7h10v-7h2v8a1 1 0 0 1-1 1H6a1 1 0 0 1-1-1z");
        Resources["IconChevronDown"] = StreamGeometry.Parse("M6 9l6 6 6-6z");

        // The template ignores its data item and builds a fresh row for each one; the row's
        // bindings then resolve the icon, Title and CountText from the item as its DataContext.
        Resources["SidebarItemTemplate"] = new FuncDataTemplate<object>((_, _) => BuildSidebarItem());
    }

    /// <summary>
    /// Sidebar group: a toggle header (chevron, title, count) above the list of
    /// its items, which is only visible while the group is expanded.
    /// </summary>
    private Control BuildSidebarGroup()
    {
        // The group's DataContext is a SidebarGroupViewModel. The header and the item list below
        // both bind to it.
        var root = new StackPanel();

        var header = new ToggleButton();
        header.Classes.Add("groupHeader");
        header.Bind(ToggleButton.IsCheckedProperty, new Binding("IsExpanded"));

        var headerGrid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto"),
        };

        // The chevron turns about its centre because of RenderTransformOrigin (0.5, 0.5). The
        // "chev" class lets a style apply that transform.
        var chevron = new Path
        {
            Data = Geometry.Parse("M9 6l6 6-6 6z"),
            Width = 7,
            Height = 11,
            Stretch = Stretch.Uniform,
            Margin = new Thickness(2, 0, 9, 0),
            VerticalAlignment = VerticalAlignment.Center,
            RenderTransformOrigin = new RelativePoint(0.5, 0.5, RelativeUnit.Relative),
        };
        chevron.Classes.Add("chev");
        // A dynamic resource binding follows theme changes, unlike a value copied once.
        chevron.Bind(Shape.FillProperty, new DynamicResourceExtension("TextSecondary"));
        Grid.SetColumn(chevron, 0);
        headerGrid.Children.Add(chevron);

        var title = new TextBlock
        {
            VerticalAlignment = VerticalAlignment.Center,
        };
        title.Bind(TextBlock.TextProperty, new Binding("Title"));
        Grid.SetColumn(title, 1);
        headerGrid.Children.Add(title);

        var count = new TextBlock
        {
            VerticalAlignment = VerticalAlignment.Center,
        };
        count.Bind(TextBlock.TextProperty, new Binding("CountText"));
        count.Bind(TextBlock.ForegroundProperty, new DynamicResourceExtension("TextMuted"));
        Grid.SetColumn(count, 2);
        headerGrid.Children.Add(count);

        header.Content = headerGrid;
        root.Children.Add(header);

        // Entries inside a group use the same builder as top-level sidebar items, so they select
        // and highlight the same way.
        var items = new ItemsControl
        {
            Margin = new Thickness(16, 0, 0, 2),
            ItemTemplate = new FuncDataTemplate<SidebarItemViewModel>((_, _) => BuildSidebarItem()),
        };
        // The entries come from the group's Items, and the list is hidden while IsExpanded is
        // false.
        items.Bind(ItemsControl.ItemsSourceProperty, new Binding("Items"));
        items.Bind(Visual.IsVisibleProperty, new Binding("IsExpanded"));
        root.Children.Add(items);

        return root;
    }

    /// <summary>
    /// Sidebar entry: a button holding one row (icon, trimmed title, muted count) that runs the
    /// main view model's select command (resolved through the asset grid's data context) on its
    /// item.
    /// </summary>
    private Control BuildSidebarItem()
    {
        // The button takes the clicks and carries the "sidebarItem" class, so styles can address
        // sidebar entries apart from cards and rows.
        var button = new Button();
        button.Classes.Add("sidebarItem");
        // No anchor is needed: the binding resolves against the button's own DataContext, so the
        // "selected" class follows the item's IsSelected.
        button.BindClass("selected", new Binding("IsSelected"), null!);
        // Each item's DataContext is its SidebarItemViewModel, so the command is looked up on the
        // AssetGrid element's DataContext.
        button.Bind(Button.CommandProperty, new Binding("DataContext.SelectSidebarCommand") { Source = AssetGrid });
        // A Binding with no path binds to the DataContext itself, so the command receives the
        // sidebar item.
        button.Bind(Button.CommandParameterProperty, new Binding());

        // One sidebar row: icon, trimmed label, muted count.
        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto"),
        };

        var icon = new Path
        {
            Width = 15,
            Height = 15,
            Margin = new Thickness(2, 0, 9, 0),
            Stretch = Stretch.Uniform,
            VerticalAlignment = VerticalAlignment.Center,
        };
        Grid.SetColumn(icon, 0);
        // The item itself (its Kind and AssetType) passes through SidebarIconConverter.Instance to
        // become the path's geometry.
        icon.Bind(Path.DataProperty, new Binding() { Converter = SidebarIconConverter.Instance });
        // GetResourceObservable keeps the fill in step when the resource changes, such as on a
        // theme switch.
        icon.Bind(Shape.FillProperty, icon.GetResourceObservable("TextSecondary"));
        grid.Children.Add(icon);

        var label = new TextBlock
        {
            VerticalAlignment = VerticalAlignment.Center,
            TextTrimming = TextTrimming.CharacterEllipsis,
        };
        Grid.SetColumn(label, 1);
        label.Bind(TextBlock.TextProperty, new Binding("Title"));
        grid.Children.Add(label);

        var count = new TextBlock
        {
            VerticalAlignment = VerticalAlignment.Center,
        };
        Grid.SetColumn(count, 2);
        count.Bind(TextBlock.TextProperty, new Binding("CountText"));
        // The count uses a muted brush, set apart from the title, through the same resource
        // observable pattern.
        count.Bind(TextBlock.ForegroundProperty, count.GetResourceObservable("TextMuted"));
        grid.Children.Add(count);

        button.Content = grid;
        return button;
    }

    /// <summary>
    /// Builds one sidebar row; the controls carry no DataContext of their own, so the icon,
    /// "Title" and "CountText" bindings resolve against whatever collection item the row template is
    /// given.
    /// </summary>
    private Control BuildCollectionRow()
    {
        // A transparent background makes the empty parts of the row take pointer input, so a
        // right-click anywhere on it opens the context menu.
        var row = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions
            {
                new ColumnDefinition(GridLength.Auto),
                new ColumnDefinition(GridLength.Star),
                new ColumnDefinition(GridLength.Auto)
            },
            Background = Brushes.Transparent,
            ContextFlyout = CreateCollectionMenu()
        };

        var icon = new Path
        {
            Width = 15,
            Height = 15,
            Margin = new Thickness(2, 0, 9, 0),
            Stretch = Stretch.Uniform,
            VerticalAlignment = VerticalAlignment.Center
        };
        Grid.SetColumn(icon, 0);
        icon.Bind(Path.DataProperty, new Binding() { Converter = SidebarIconConverter.Instance });
        icon.Bind(Shape.FillProperty, icon.GetResourceObservable("TextSecondary"));
        row.Children.Add(icon);

        var name = new TextBlock
        {
            VerticalAlignment = VerticalAlignment.Center,
            TextTrimming = TextTrimming.CharacterEllipsis
        };
        Grid.SetColumn(name, 1);
        name.Bind(TextBlock.TextProperty, new Binding("Title"));
        row.Children.Add(name);

        // The count and the more button share this one cell. MinWidth 22 keeps the column from
        // collapsing when the count is short.
        var trailing = new Panel { MinWidth = 22 };
        Grid.SetColumn(trailing, 2);

        var count = new TextBlock
        {
            HorizontalAlignment = HorizontalAlignment.Right,
            VerticalAlignment = VerticalAlignment.Center
        };
        count.Classes.Add("rowCount");
        count.Bind(TextBlock.TextProperty, new Binding("CountText"));
        count.Bind(TextBlock.ForegroundProperty, count.GetResourceObservable("TextMuted"));
        trailing.Children.Add(count);

        var moreIcon = new Path
        {
            Data = this.FindResource("IconMoreVertical") as Geometry,
            Width = 14,
            Height = 14,
            Stretch = Stretch.Uniform
        };
        moreIcon.Bind(Shape.FillProperty, moreIcon.GetResourceObservable("TextSecondary"));

        // The button gets its own menu instance, separate from the row's context menu, with
        // placement under the button's right edge.
        var moreMenu = CreateCollectionMenu();
        moreMenu.Placement = PlacementMode.BottomEdgeAlignedRight;

        var more = new Button
        {
            HorizontalAlignment = HorizontalAlignment.Right,
            VerticalAlignment = VerticalAlignment.Center,
            Flyout = moreMenu,
            Content = moreIcon
        };
        more.Classes.Add("rowMenu");
        // The tooltip text comes through SetLocalized like the menu headers.
        SetLocalized(more, ToolTip.TipProperty, "Action_More");
        trailing.Children.Add(more);

        row.Children.Add(trailing);
        return row;
    }

    private MenuFlyout CreateCollectionMenu()
    {
        // Both entries resolve their target through CollectionMenuTarget from the sender's
        // DataContext, so the menu works for whichever row opened it.
        var rename = new MenuItem();
        SetLocalized(rename, MenuItem.HeaderProperty, "Collection_Rename");
        rename.Click += OnCollectionRename;

        var delete = new MenuItem();
        SetLocalized(delete, MenuItem.HeaderProperty, "Collection_Delete");
        delete.Click += OnCollectionDelete;

        var menu = new MenuFlyout();
        menu.Items.Add(rename);
        menu.Items.Add(delete);
        return menu;
    }

    private static void SetLocalized(AvaloniaObject target, AvaloniaProperty property, string key)
    {
        // TExtension is given a null service provider. When it yields a binding, the property is
        // bound so its value can change later; any other value is set once.
        var value = new TExtension(key).ProvideValue(null!);
        if (value is BindingBase binding)
            target.Bind(property, binding);
        else
            target.SetValue(property, value);
    }

    private Button BuildAssetCard()
    {
        // The card is a Button, so it takes the press itself. Selection and drag therefore listen
        // through the tunnelling handler added in the constructor.
        var card = new Button
        {
            Padding = new Thickness(0),
            BorderThickness = new Thickness(2),
            HorizontalContentAlignment = HorizontalAlignment.Stretch,
            VerticalContentAlignment = VerticalAlignment.Stretch
        };
        card.Classes.Add("card");
        // The card's DataContext is the asset, so its width and height come from the view model
        // through AssetGrid's DataContext. All cards resize together when CardWidth or CardHeight
        // changes.
        card.Bind(Layoutable.HeightProperty, new Binding("DataContext.CardHeight") { Source = AssetGrid });
        card.Bind(Layoutable.WidthProperty, new Binding("DataContext.CardWidth") { Source = AssetGrid });
        card.Bind(TemplatedControl.CornerRadiusProperty, card.GetResourceObservable("CardCornerRadius"));
        card.Bind(TemplatedControl.BackgroundProperty, card.GetResourceObservable("CardBrush"));
        card.DoubleTapped += OnAssetDoubleTapped;
        // The selection border is computed from IsSelected by the SelectionBorderConverter stored
        // on the window.
        card.Bind(TemplatedControl.BorderBrushProperty, new Binding("IsSelected")
        {
            Converter = this.FindResource("SelectionBorderConverter") as IValueConverter
        });
        // Each card gets its own context menu instance. The menu's handlers find the asset through
        // MenuTarget.
        card.ContextFlyout = BuildCardContextMenu();

        // Row 0 takes all space left after the footer's Auto row, so the thumbnail shrinks when
        // CardHeight is small while the name and size keep their height.
        var grid = new Grid { RowDefinitions = new RowDefinitions("*,Auto") };
        card.Content = grid;

        var thumbBorder = new Border
        {
            CornerRadius = new CornerRadius(6),
            Margin = new Thickness(4.0, 4.0, 4.0, 0.0),
            ClipToBounds = true
        };
        Grid.SetRow(thumbBorder, 0);
        thumbBorder.Bind(Border.BackgroundProperty, thumbBorder.GetResourceObservable("ThumbBrush"));
        grid.Children.Add(thumbBorder);

        var overlay = new Panel();
        thumbBorder.Child = overlay;

        var thumbnail = new Image
        {
            Stretch = Stretch.Uniform,
            Margin = new Thickness(6)
        };
        thumbnail.Bind(Image.SourceProperty, new Binding("Thumbnail"));
        // The image and the glyph bind to Thumbnail with opposite null checks, so exactly one
        // shows. The TypeGlyph text fills the card until a thumbnail loads.
        thumbnail.Bind(Visual.IsVisibleProperty, new Binding("Thumbnail") { Converter = ObjectConverters.IsNotNull });
        overlay.Children.Add(thumbnail);

        var glyph = new TextBlock
        {
            FontSize = 24.0,
            FontWeight = FontWeight.Bold,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center
        };
        glyph.Bind(TextBlock.TextProperty, new Binding("TypeGlyph"));
        glyph.Bind(TextBlock.ForegroundProperty, glyph.GetResourceObservable("BadgeTextBrush"));
        glyph.Bind(Visual.IsVisibleProperty, new Binding("Thumbnail") { Converter = ObjectConverters.IsNull });
        overlay.Children.Add(glyph);

        // FindAsset stops at a CheckBox, so clicking this box skips ApplySelection and only runs
        // its bound command.
        var selectBox = new CheckBox
        {
            Margin = new Thickness(6.0, 4.0, 0.0, 0.0),
            MinWidth = 0.0,
            HorizontalAlignment = HorizontalAlignment.Left,
            VerticalAlignment = VerticalAlignment.Top
        };
        selectBox.Classes.Add("cardSelect");
        SetLocalized(selectBox, ToolTip.TipProperty, "Select_Tooltip");
        // OneWay keeps the box showing IsSelected without writing back; the click is routed
        // through ToggleSelectionCommand so the grid's view model decides the new selection
        // state.
        selectBox.Bind(ToggleButton.IsCheckedProperty, new Binding("IsSelected") { Mode = BindingMode.OneWay });
        selectBox.Bind(Button.CommandProperty, new Binding("DataContext.ToggleSelectionCommand") { Source = AssetGrid });
        selectBox.Bind(Button.CommandParameterProperty, new Binding());
        overlay.Children.Add(selectBox);

        var actions = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 4.0,
            Margin = new Thickness(0.0, 5.0, 5.0, 0.0),
            HorizontalAlignment = HorizontalAlignment.Right,
            VerticalAlignment = VerticalAlignment.Top
        };
        actions.Classes.Add("cardActions");
        overlay.Children.Add(actions);

        // The "cardAction" class makes FindAsset ignore presses on this button, so opening its
        // menu does not change the selection.
        var moreButton = new Button();
        moreButton.Classes.Add("cardAction");
        SetLocalized(moreButton, ToolTip.TipProperty, "Action_More");
        // The more menu is a shorter flyout from BuildCardMoreMenu, separate from the right-click
        // menu.
        moreButton.Flyout = BuildCardMoreMenu();
        var moreIcon = new Path
        {
            Data = this.FindResource("IconMoreHorizontal") as Geometry,
            Stretch = Stretch.Uniform
        };
        moreIcon.Bind(Path.FillProperty, moreIcon.GetResourceObservable("CardOverlayIconBrush"));
        moreButton.Content = moreIcon;
        actions.Children.Add(moreButton);

        var heart = new Path
        {
            Data = this.FindResource("IconFavorite") as Geometry,
            Stretch = Stretch.Uniform,
            Width = 13.0,
            Height = 13.0,
            Margin = new Thickness(0.0, 8.0, 8.0, 0.0),
            HorizontalAlignment = HorizontalAlignment.Right,
            VerticalAlignment = VerticalAlignment.Top
        };
        heart.Bind(Path.FillProperty, heart.GetResourceObservable("HeartBrush"));
        // The heart shows only while the asset is a favourite and is not clickable; favouriting
        // goes through the menus.
        heart.Bind(Visual.IsVisibleProperty, new Binding("IsFavorite"));
        overlay.Children.Add(heart);

        var missingBadge = new Border
        {
            CornerRadius = new CornerRadius(4),
            Padding = new Thickness(5.0, 1.0, 5.0, 1.0),
            Margin = new Thickness(5.0, 0.0, 0.0, 5.0),
            HorizontalAlignment = HorizontalAlignment.Left,
            VerticalAlignment = VerticalAlignment.Bottom
        };
        missingBadge.Bind(Border.BackgroundProperty, missingBadge.GetResourceObservable("DangerBrush"));
        // The badge shows while IsMissing is true; its text is localised and its background comes
        // from the theme.
        missingBadge.Bind(Visual.IsVisibleProperty, new Binding("IsMissing"));
        var missingText = new TextBlock
        {
            FontSize = 9.0,
            Foreground = Brushes.White
        };
        SetLocalized(missingText, TextBlock.TextProperty, "Badge_Missing");
        missingBadge.Child = missingText;
        overlay.Children.Add(missingBadge);

        var dirtyBadge = new Border
        {
            Background = new ImmutableSolidColorBrush(0xFFF59E0Bu),
            CornerRadius = new CornerRadius(9),
            Padding = new Thickness(5.0, 1.0, 5.0, 1.0),
            Margin = new Thickness(5.0, 5.0, 0.0, 0.0),
            HorizontalAlignment = HorizontalAlignment.Left,
            VerticalAlignment = VerticalAlignment.Top
        };
        SetLocalized(dirtyBadge, ToolTip.TipProperty, "Tooltip_DxfDirty");
        // Shown only while IsDxfDirty is true; the tooltip carries the localised explanation.
        dirtyBadge.Bind(Visual.IsVisibleProperty, new Binding("IsDxfDirty"));
        dirtyBadge.Child = new TextBlock
        {
            Text = "⚠",
            FontSize = 10.0,
            Foreground = Brushes.White
        };
        overlay.Children.Add(dirtyBadge);

        var footer = new StackPanel
        {
            Margin = new Thickness(10.0, 6.0, 10.0, 8.0),
            Spacing = 2.0
        };
        Grid.SetRow(footer, 1);
        grid.Children.Add(footer);

        // Long file names are cut with an ellipsis; the full path is in the tooltip.
        var nameText = new TextBlock
        {
            TextTrimming = TextTrimming.CharacterEllipsis,
            FontSize = 12.0
        };
        nameText.Bind(TextBlock.TextProperty, new Binding("FileName"));
        nameText.Bind(ToolTip.TipProperty, new Binding("FullPath"));
        nameText.Bind(TextBlock.ForegroundProperty, nameText.GetResourceObservable("TextPrimary"));
        footer.Children.Add(nameText);

        // The size line sits under the name in the Auto footer row, so it keeps its height when
        // the card shrinks.
        var sizeText = new TextBlock { FontSize = 11.0 };
        sizeText.Bind(TextBlock.TextProperty, new Binding("SizeText"));
        sizeText.Bind(TextBlock.ForegroundProperty, sizeText.GetResourceObservable("TextSecondary"));
        footer.Children.Add(sizeText);

        return card;
    }

    private MenuFlyout BuildCardContextMenu()
    {
        // The right-click menu holds every asset action, grouped by separators into opening,
        // organising, maintenance and removal.
        var menu = new MenuFlyout();
        menu.Items.Add(CreateMenuItem("Action_Open", OnMenuOpen));
        menu.Items.Add(CreateMenuItem("Action_ShowInExplorer", OnMenuReveal));
        menu.Items.Add(CreateMenuItem("Action_CopyPath", OnMenuCopyPath));
        menu.Items.Add(CreateMenuItem("Action_CopyFileName", OnMenuCopyFileName));
        menu.Items.Add(new Separator());
        menu.Items.Add(CreateMenuItem("Action_AddTag", OnAddTagClick));
        menu.Items.Add(CreateMenuItem("Action_AddToCollection", OnAddToCollectionClick));
        menu.Items.Add(CreateMenuItem("Action_AddToCategory", OnAddToCategoryClick));
        menu.Items.Add(CreateFavoriteMenuItem());
        menu.Items.Add(new Separator());
        menu.Items.Add(CreateMenuItem("Action_RefreshPreview", OnMenuRefreshPreview));
        menu.Items.Add(CreateMenuItem("Action_FindDuplicates", OnMenuFindDuplicates));
        menu.Items.Add(CreateMenuItem("Action_Thumbnail", OnSetThumbnailClick));
        menu.Items.Add(new Separator());
        menu.Items.Add(CreateMenuItem("Action_Remove", OnRemoveCardClick));
        return menu;
    }

    private MenuFlyout BuildCardMoreMenu()
    {
        // The more button's menu is a subset of the context menu: it leaves out copy file name,
        // refresh preview and find duplicates, and opens under the button's right edge.
        var menu = new MenuFlyout { Placement = PlacementMode.BottomEdgeAlignedRight };
        menu.Items.Add(CreateMenuItem("Action_Open", OnMenuOpen));
        menu.Items.Add(CreateMenuItem("Action_ShowInExplorer", OnMenuReveal));
        menu.Items.Add(CreateMenuItem("Action_CopyPath", OnMenuCopyPath));
        menu.Items.Add(new Separator());
        menu.Items.Add(CreateFavoriteMenuItem());
        menu.Items.Add(CreateMenuItem("Action_AddToCollection", OnAddToCollectionClick));
        menu.Items.Add(CreateMenuItem("Action_AddTag", OnAddTagClick));
        menu.Items.Add(CreateMenuItem("Action_AddToCategory", OnAddToCategoryClick));
        menu.Items.Add(CreateMenuItem("Action_Thumbnail", OnSetThumbnailClick));
        menu.Items.Add(new Separator());
        menu.Items.Add(CreateMenuItem("Action_Remove", OnRemoveCardClick));
        return menu;
    }

    private static MenuItem CreateMenuItem(string key, EventHandler<RoutedEventArgs> onClick)
    {
        // The header is localised through SetLocalized, and the click handler resolves its asset
        // from the sender when invoked.
        var item = new MenuItem();
        SetLocalized(item, MenuItem.HeaderProperty, key);
        item.Click += onClick;
        return item;
    }

    private MenuItem CreateFavoriteMenuItem()
    {
        var item = new MenuItem();
        item.Click += OnMenuFavorite;
        // The header is not a fixed key: it is bound to IsFavorite through FavoriteLabelConverter,
        // so the label follows the asset's current state.
        item.Bind(MenuItem.HeaderProperty, new Binding("IsFavorite") { Converter = FavoriteLabelConverter.Instance });
        return item;
    }

    #region Cleanup on close

    protected override void OnClosed(EventArgs e)
    {
        // The view model is disposed only if it implements IAsyncDisposable. The returned task is
        // discarded, so closing does not wait for disposal to finish.
        if (DataContext is IAsyncDisposable ad)
        {
            _ = ad.DisposeAsync();
        }
        // base.OnClosed runs after disposal has started, regardless of whether the view model was
        // disposable.
        base.OnClosed(e);
    }

    #endregion

    #region Category cards

    // One card per category in the category grid: thumbnail (folder icon when none), name,
    // description and a context menu.
    private Control BuildCategoryCard()
    {
        // Category cards have a fixed height of 190, unlike asset cards, which bind to the view
        // model's CardHeight.
        var card = new Button
        {
            Height = 190,
            Padding = new Thickness(0),
            BorderThickness = new Thickness(0),
            HorizontalContentAlignment = HorizontalAlignment.Stretch,
            VerticalContentAlignment = VerticalAlignment.Stretch,
        };
        card.Classes.Add("card");
        BindResource(card, TemplatedControl.CornerRadiusProperty, "CardCornerRadius");
        BindResource(card, TemplatedControl.BackgroundProperty, "CardBrush");
        // A left click runs OpenCategoryCommand through CategoryGrid's DataContext with the
        // category as parameter. Right-clicks open the menu through OnCategoryGridPointerPressed.
        card.Bind(Button.CommandProperty, new Binding("DataContext.OpenCategoryCommand") { Source = CategoryGrid });
        card.Bind(Button.CommandParameterProperty, new Binding());

        // Context menu
        var openItem = new MenuItem();
        SetLocalizedHeader(openItem, "Category_Open");
        // The menu handlers resolve the category from the sender through CategoryTarget.
        openItem.Click += OnCategoryOpen;

        var renameItem = new MenuItem();
        SetLocalizedHeader(renameItem, "Category_Rename");
        renameItem.Click += OnCategoryRename;

        var deleteItem = new MenuItem();
        SetLocalizedHeader(deleteItem, "Category_Delete");
        deleteItem.Click += OnCategoryDelete;

        var flyout = new MenuFlyout();
        flyout.Items.Add(openItem);
        flyout.Items.Add(renameItem);
        flyout.Items.Add(new Separator());
        flyout.Items.Add(deleteItem);
        card.ContextFlyout = flyout;

        // Row 0 takes the space left after the Auto text row, so the thumbnail area shrinks first.
        var grid = new Grid { RowDefinitions = new RowDefinitions("*,Auto") };
        card.Content = grid;

        // Thumbnail
        var thumbBorder = new Border
        {
            CornerRadius = new CornerRadius(6),
            Margin = new Thickness(4, 4, 4, 0),
            ClipToBounds = true,
        };
        Grid.SetRow(thumbBorder, 0);
        BindResource(thumbBorder, Border.BackgroundProperty, "ThumbBrush");
        grid.Children.Add(thumbBorder);

        var thumbPanel = new Panel();
        thumbBorder.Child = thumbPanel;

        // UniformToFill fills the area and may overflow it; ClipToBounds on the border cuts off
        // the overflow.
        var image = new Image { Stretch = Stretch.UniformToFill };
        image.Bind(Image.SourceProperty, new Binding("Cover.Thumbnail"));
        // The image and the folder icon bind to Cover.Thumbnail with opposite null checks, so the
        // folder icon shows while there is no cover thumbnail.
        image.Bind(Visual.IsVisibleProperty, new Binding("Cover.Thumbnail") { Converter = ObjectConverters.IsNotNull });
        thumbPanel.Children.Add(image);

        var folderIcon = new Path
        {
            Data = this.FindResource("IconFolder") as Geometry,
            Stretch = Stretch.Uniform,
            Width = 44,
            Height = 44,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
        };
        BindResource(folderIcon, Shape.FillProperty, "BadgeTextBrush");
        folderIcon.Bind(Visual.IsVisibleProperty, new Binding("Cover.Thumbnail") { Converter = ObjectConverters.IsNull });
        thumbPanel.Children.Add(folderIcon);

        // Name and description
        var textPanel = new StackPanel
        {
            Margin = new Thickness(10, 6, 10, 8),
            Spacing = 2,
        };
        Grid.SetRow(textPanel, 1);
        grid.Children.Add(textPanel);

        // Long names are cut with an ellipsis so the card keeps its fixed width.
        var nameText = new TextBlock
        {
            TextTrimming = TextTrimming.CharacterEllipsis,
            FontSize = 13,
            FontWeight = FontWeight.SemiBold,
        };
        nameText.Bind(TextBlock.TextProperty, new Binding("Name"));
        BindResource(nameText, TextBlock.ForegroundProperty, "TextPrimary");
        textPanel.Children.Add(nameText);

        var detailText = new TextBlock { FontSize = 11 };
        detailText.Bind(TextBlock.TextProperty, new Binding("Description"));
        BindResource(detailText, TextBlock.ForegroundProperty, "TextSecondary");
        textPanel.Children.Add(detailText);

        return card;
    }

    private static void BindResource(Control control, AvaloniaProperty property, string key)
    {
        // Binding to the resource observable keeps the property in step when the resource changes,
        // such as on a theme switch.
        control.Bind(property, control.GetResourceObservable(key));
    }

    private static void SetLocalizedHeader(MenuItem item, string key)
    {
        // Same rule as SetLocalized, limited to a menu item's header: a binding is bound, and any
        // other value is set directly.
        var header = new TExtension(key).ProvideValue(null!);
        if (header is BindingBase binding)
            item.Bind(MenuItem.HeaderProperty, binding);
        else
            item.Header = header;
    }

    #endregion
}
