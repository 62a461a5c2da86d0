using System;
using System.Linq;
using Avalonia;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Platform.Storage;
using Avalonia.VisualTree;
using LandeNia.App.Localization;
using LandeNia.App.ViewModels;
using LandeNia.Core.Enums;
using Microsoft.Extensions.DependencyInjection;

namespace LandeNia.App.Views;

public partial class MainWindow : Window
{
    /// <summary>
    /// Movement below 4 units on both axes is treated as a click. For example, a move of (3, 3)
    /// arms nothing, while (5, 0) starts the drag.
    /// </summary>
    private const double DragThreshold = 4;

    private AssetItemViewModel? _dragCandidate;
    private Point _dragOrigin;
    /// <summary>
    /// The original press event is kept because DoDragDropAsync takes the triggering pointer event,
    /// not the later move event.
    /// </summary>
    private PointerPressedEventArgs? _dragTrigger;
    private bool _dragging;

    private void OnCategoryGridPointerPressed(object? sender, PointerPressedEventArgs e)
    {
        if (!e.GetCurrentPoint(this).Properties.IsRightButtonPressed) return;
        if (FindCardButton(e.Source as Avalonia.Visual) is not { } button) return;
        var flyout = button.ContextFlyout;
        if (flyout == null) return;
        // Cards without a context flyout leave the event unhandled.
        flyout.ShowAt(button);
        // Marking the event handled stops the press from reaching the handlers further along the
        // route after the menu opens.
        e.Handled = true;
    }

    private static CategoryItemViewModel? CategoryTarget(object? sender) =>
        (sender as Control)?.DataContext as CategoryItemViewModel;

    private async void OnNewCategoryClick(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        if (DataContext is not MainWindowViewModel vm) return;

        var name = await NamePickerWindow
            .ForCategories(L("Category_NewHeadline"), vm.ExistingCategoryNames)
            .ShowDialog<string?>(this);
        // A null or empty result means the dialog was cancelled, so nothing is created.
        if (!string.IsNullOrEmpty(name))
            await vm.CreateCategoryAsync(name);
    }

    private async void OnAddToCategoryClick(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        if (MenuTarget(sender) is not var (vm, asset)) return;
        // The number of targets picks the singular or plural title; the view model receives only
        // the clicked asset and resolves the targets itself.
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

    private void OnCategoryOpen(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        if (DataContext is MainWindowViewModel vm && CategoryTarget(sender) is { } cat)
            vm.OpenCategoryCommand.Execute(cat);
    }

    private async void OnCategoryRename(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        if (DataContext is not MainWindowViewModel vm
            || CategoryTarget(sender) is not { } cat) return;

        var name = await NamePickerWindow
            .ForCategories(string.Format(L("Category_RenameHeadline"), cat.Name), [])
            .ShowDialog<string?>(this);
        if (!string.IsNullOrEmpty(name))
            await vm.RenameCategoryAsync(cat, name);
    }

    private async void OnCategoryDelete(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        if (DataContext is not MainWindowViewModel vm
            || CategoryTarget(sender) is not { } cat) return;

        var ok = await new ConfirmWindow(
            string.Format(L("Confirm_DeleteCategory"), cat.Name),
            L("Confirm_DeleteCategoryDetail")).ShowDialog<bool>(this);
        // Deletion happens only on an explicit confirmation.
        if (ok) await vm.DeleteCategoryAsync(cat);
    }

    private void OnKeyDown(object? sender, KeyEventArgs e)
    {
        // Ctrl+F always moves the cursor into search, even from the grid.
        if (e.Key == Key.F && e.KeyModifiers.HasFlag(KeyModifiers.Control))
        {
            SearchBox.Focus();
            SearchBox.SelectAll();
            e.Handled = true;
            return;
        }

        if (DataContext is not MainWindowViewModel vm) return;

        // When no focus manager is available, this counts as not typing, so the Ctrl+A and Esc
        // shortcuts still apply.
        var inTextBox = FocusManager?.GetFocusedElement() is TextBox;

        // Ctrl+A selects everything, Esc clears — both skipped while typing so
        // they keep their normal text-editing meaning in the search box.
        if (e.Key == Key.A && e.KeyModifiers.HasFlag(KeyModifiers.Control) && !inTextBox)
        {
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
            // Only D1 to D3 reach this switch, so the default arm means D3.
            vm.SetViewModeCommand.Execute(e.Key switch
            {
                Key.D1 => AssetViewMode.Grid,
                Key.D2 => AssetViewMode.List,
                _ => AssetViewMode.Compact,
            });
            e.Handled = true;
        }
    }

    private void OnAssetGridPointerPressed(object? sender, PointerPressedEventArgs e)
    {
        if (DataContext is not MainWindowViewModel vm) return;

        var point = e.GetCurrentPoint(this);
        var rightClick = point.Properties.IsRightButtonPressed;
        // Only left and right buttons take part; a middle-button press leaves the selection
        // unchanged.
        if (!point.Properties.IsLeftButtonPressed && !rightClick) return;
        if (FindAsset(e.Source as Avalonia.Visual) is not { } item) return;

        // Port behaviour: a right-click on a card that is already selected
        // keeps the selection and just opens its per-card menu.
        if (!rightClick || !item.IsSelected)
            vm.ApplySelection(item, e.KeyModifiers.HasFlag(KeyModifiers.Control),
                e.KeyModifiers.HasFlag(KeyModifiers.Shift));

        // Only a plain press on a DXF arms a drag — plain, because ctrl/shift
        // are the multi-select gestures. Checkbox and card action controls
        // were filtered out by FindAsset.
        if (point.Properties.IsLeftButtonPressed && e.KeyModifiers == KeyModifiers.None && IsDxf(item))
        {
            _dragCandidate = item;
            _dragOrigin = e.GetPosition(this);
            // Arming is recorded on every qualifying press and replaces any earlier candidate.
            _dragTrigger = e;
        }

        // Open the hovered card's own flyout explicitly — mirrors
        // OnCategoryGridPointerPressed.
        if (rightClick && FindCardButton(e.Source as Avalonia.Visual) is { } cardButton
            && cardButton.ContextFlyout is { } cardFlyout)
        {
            cardFlyout.ShowAt(cardButton);
            // Marking the event handled stops further routing of this right-click once the card's
            // menu is shown.
            e.Handled = true;
        }
    }

    private async void OnAssetGridPointerMoved(object? sender, PointerEventArgs e)
    {
        if (_dragging || _dragCandidate is not { } item || _dragTrigger is not { } trigger) return;
        // A move without the left button held means the release was missed, for example outside
        // the window, so the pending drag is disarmed.
        if (!e.GetCurrentPoint(this).Properties.IsLeftButtonPressed)
        {
            ResetDrag();
            return;
        }

        var delta = e.GetPosition(this) - _dragOrigin;
        // Both axes must stay under the threshold to keep waiting; crossing it on either axis
        // starts the drag.
        if (Math.Abs(delta.X) < DragThreshold && Math.Abs(delta.Y) < DragThreshold) return;

        // Drag the entire DXF selection when the grabbed card is part of it,
        // like the Explorer would; otherwise drag just the grabbed card.
        var items = DataContext is MainWindowViewModel vm && item.IsSelected && vm.SelectedAssets.Count > 1
            ? vm.SelectedAssets.AsEnumerable()
            : new[] { item }.AsEnumerable();
        var dxfs = items.Where(IsDxf).ToList();
        // No DXF among the items means no drag, but the candidate stays armed, so later moves
        // check again until release.
        if (dxfs.Count == 0) return;

        // Set before the first await, so moves that arrive while the asynchronous drag runs return
        // early at the guard above instead of starting a second drag.
        _dragging = true;
        // Disarming here means that once the drag ends, further moves do nothing until a new plain
        // press arms another candidate.
        ResetDrag();
        try
        {
            var data = new DataTransfer();
            foreach (var dxf in dxfs)
            {
                // Missing files and empty paths are skipped. Paths the storage provider can't
                // resolve are also dropped below, so the payload may be smaller than the
                // selection.
                if (dxf.IsMissing || string.IsNullOrEmpty(dxf.FullPath)) continue;
                if (await StorageProvider.TryGetFileFromPathAsync(new Uri(dxf.FullPath)) is { } file)
                    data.Add(DataTransferItem.CreateFile(file));
            }

            // If every file was skipped, no drag operation starts at all.
            if (data.Items.Count > 0)
                await DragDrop.DoDragDropAsync(trigger, data, DragDropEffects.Copy);
        }
        catch
        {
            // A failed drag is ignored; the window stays usable.
        }
        finally
        {
            _dragging = false;
        }
    }

    private void OnAssetGridPointerReleased(object? sender, PointerReleasedEventArgs e) => ResetDrag();

    private void ResetDrag()
    {
        _dragCandidate = null;
        _dragTrigger = null;
    }

    /// <summary>
    /// Matches either the stored asset type or the extension ignoring case, so "PART.DXF" counts as
    /// well.
    /// </summary>
    private static bool IsDxf(AssetItemViewModel item) =>
        item.Asset.AssetType == AssetType.Dxf ||
        item.Asset.Extension.Equals(".dxf", StringComparison.OrdinalIgnoreCase);

    private static Button? FindCardButton(Avalonia.Visual? source)
    {
        for (var current = source; current != null; current = current.GetVisualParent())
        {
            // The nearest ancestor button with either the "card" or "row" class wins; other
            // buttons along the path are passed over.
            if (current is Button button &&
                (button.Classes.Contains("card") || button.Classes.Contains("row")))
                return button;
        }
        return null;
    }

    private static AssetItemViewModel? FindAsset(Avalonia.Visual? source)
    {
        for (var current = source; current != null; current = current.GetVisualParent())
        {
            // Control interactions belong to their own handlers, not to
            // selection.
            if (current is CheckBox ||
                (current is Button cardButton && cardButton.Classes.Contains("cardAction")))
                return null;
            // The nearest ancestor whose data context is an asset decides which item is selected.
            if (current is Control control && control.DataContext is AssetItemViewModel item)
                return item;
        }
        return null;
    }

    private (MainWindowViewModel vm, AssetItemViewModel asset)? MenuTarget(object? sender)
    {
        if (DataContext is not MainWindowViewModel vm) return null;
        // When the sender carries no asset, as with menus outside a card, the action falls back to
        // the current selected asset. If there is none, the action does nothing.
        var item = (sender as Control)?.DataContext as AssetItemViewModel ?? vm.SelectedAsset;
        return item is null ? null : (vm, item);
    }

    private void OnMenuOpen(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        if (MenuTarget(sender) is var (vm, i)) vm.OpenAssetCommand.Execute(i);
    }

    private void OnMenuReveal(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        if (MenuTarget(sender) is var (vm, i)) vm.RevealCommand.Execute(i);
    }

    private void OnMenuCopyPath(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        if (MenuTarget(sender) is var (vm, i)) vm.CopyPathCommand.Execute(i);
    }

    private void OnMenuCopyFileName(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        if (MenuTarget(sender) is var (vm, i)) vm.CopyFileNameCommand.Execute(i);
    }

    private void OnMenuFavorite(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        if (MenuTarget(sender) is var (vm, i)) vm.ToggleFavoriteCommand.Execute(i);
    }

    private void OnMenuRefreshPreview(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        if (MenuTarget(sender) is var (vm, i)) vm.RefreshPreviewCommand.Execute(i);
    }

    private void OnMenuFindDuplicates(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        if (MenuTarget(sender) is var (vm, i)) vm.FindDuplicatesCommand.Execute(i);
    }

    private void OnSetThumbnailClick(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        if (MenuTarget(sender) is var (vm, i)) vm.SetCustomThumbnailCommand.Execute(i);
    }

    private async void OnAddTagClick(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        if (MenuTarget(sender) is not var (vm, asset)) return;
        // The target count decides between the single-file and multi-file titles.
        var selection = vm.TargetsFor(asset);

        var title = selection.Count == 1
            ? string.Format(L("Tag_PickOne"), asset.FileName)
            : string.Format(L("Tag_PickMany"), selection.Count);
        var name = await NamePickerWindow.ForTags(title, vm.ExistingTagNames)
            .ShowDialog<string?>(this);
        if (!string.IsNullOrEmpty(name))
            await vm.AddTagToTargetsAsync(asset, name);
    }

    private async void OnRemoveCardClick(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        if (DataContext is not MainWindowViewModel vm || sender is not Control control) return;
        // Same fallback as MenuTarget: the card's own asset first, otherwise the selected asset.
        var item = control.DataContext as AssetItemViewModel ?? vm.SelectedAsset;
        if (item is null) return;

        // The count only shapes the confirmation text; RemoveTargetsAsync receives the clicked
        // item.
        var selection = vm.TargetsFor(item);
        var title = selection.Count == 1
            ? string.Format(L("Confirm_RemoveOne"), item.FileName)
            : string.Format(L("Confirm_RemoveMany"), selection.Count);
        var ok = await new ConfirmWindow(title, L("Confirm_RemoveDetail")).ShowDialog<bool>(this);
        if (ok) await vm.RemoveTargetsAsync(item);
    }

    private async void OnAddToCollectionClick(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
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
        // Only collection entries qualify; any other sidebar item yields null, and the rename and
        // delete handlers do nothing.
        return (sender as Control)?.DataContext is SidebarItemViewModel item &&
               item.Kind == SidebarFilterKind.Collection
            ? (vm, item) : null;
    }

    private async void OnCollectionRename(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        if (CollectionMenuTarget(sender) is not var (vm, item)) return;
        var name = await NamePickerWindow
            .ForCollections(string.Format(L("Collection_RenameHeadline"), item.Title), [])
            .ShowDialog<string?>(this);
        if (!string.IsNullOrEmpty(name))
            await vm.RenameCollectionAsync(item, name);
    }

    private async void OnCollectionDelete(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        if (CollectionMenuTarget(sender) is not var (vm, item)) return;
        var ok = await new ConfirmWindow(
            string.Format(L("Collection_DeleteConfirm"), item.Title),
            L("Collection_DeleteDetail")).ShowDialog<bool>(this);
        if (ok) await vm.DeleteCollectionAsync(item);
    }

    private static string L(string key) => Localizer.Instance[key];

    private async void OnOpened(object? sender, EventArgs e)
    {
        if (DataContext is not MainWindowViewModel vm) return;
        // Initialization runs first because NeedsOnboarding is read only after it completes.
        await vm.InitializeAsync();

        // First run: show onboarding, then reload with the new settings.
        if (!vm.NeedsOnboarding) return;
        var wizard = new OnboardingWindow
        {
            DataContext = Services.GetRequiredService<OnboardingViewModel>(),
        };
        await wizard.ShowDialog(this);
        // The reload runs however the wizard was closed, including when it was cancelled.
        await vm.ReloadAfterSettingsAsync();
    }

    private async void OnHelpWelcome(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        if (DataContext is not MainWindowViewModel vm) return;
        var wizard = new OnboardingWindow
        {
            DataContext = Services.GetRequiredService<OnboardingViewModel>(),
        };
        await wizard.ShowDialog(this);
        // As on first run, the reload runs whether or not the wizard changed anything.
        await vm.ReloadAfterSettingsAsync();
    }
}
