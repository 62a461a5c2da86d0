/*
 * Routes drag-and-drop and the library's context-menu actions to the MainWindowViewModel taken
 * from DataContext, and each handler quietly returns when that is missing. Files dropped on the
 * window or on an item go to ProcessFilesAsync. Text dropped on an item is read as an item id and
 * reordered through MoveItems. The delete actions first await a ConfirmViewModel dialog and raise
 * the static IsDialogOpen flag while it is shown. Menu actions work on the first entry of
 * SelectedItemIds.
 */
using System;
using System.IO;
using System.Linq;
using Avalonia;
using LandeNia.App.Localization;
using LandeNia.App.ViewModels;
using LandeNia.Core.Logging;
using LandeNia.Infrastructure.ThumbnailAccess;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using Shapes = Avalonia.Controls.Shapes;

namespace LandeNia.App.Views;

public partial class MainWindow : Window
{
    #region 窗口拖放处理

    /// <summary>
    /// Only file drops are handled here; items are filtered to IStorageItem, and an empty list
    /// stops before logging.
    /// </summary>
    private async void OnWindowDrop(object? sender, DragEventArgs e)
    {
        if (DataContext is not MainWindowViewModel vm)
            return;

        if (!e.Data.Contains(DataFormats.Files))
            return;

        var storageItems = e.Data.GetFiles();
        if (storageItems == null)
            return;

        var items = storageItems.OfType<IStorageItem>().ToList();
        if (items.Count == 0)
            return;

        Logger.L.Debug($"[窗口拖放] 收到 {items.Count} 个文件");
        await vm.ProcessFilesAsync(items);
    }
    #endregion

    #region 素材库拖放事件处理

    public void OnItemVisualDrop(object sender, DragEventArgs e)
    {
        if (DataContext is not MainWindowViewModel vm)
            return;

        // 检查拖入类型
        if (!e.Data.Contains(DataFormats.Files) && !e.Data.Contains(DataFormats.Text))
            return;

        // 获取视图可见的项目用于 Hit-test
        var gridView = FindControl<ItemsRepeater>("ItemsGridView");
        // Hit-tests the drop point to the item under the cursor; drops outside any item, or on an
        // id absent from ViewItems, are ignored.
        if (gridView?.TryGetTargetItem(e) is not string itemId)
            return;

        var targetIndex = vm.ViewItems.IndexOf(itemId);
        if (targetIndex < 0) return;

        // 处理拖入文件
        if (e.Data.Contains(DataFormats.Files))
        {
            // File data wins when both files and text are present, and the import is started
            // without awaiting, so this handler returns at once.
            var storageItems = e.Data.GetFiles();
            if (storageItems == null)
                return;

            var items = storageItems.OfType<IStorageItem>().ToList();
            _ = vm.ProcessFilesAsync(items);
        }
        // 处理拖动
        else if (e.Data.Contains(DataFormats.Text))
        {
            // The text payload is the dragged item's id, located in CurrentViewItemIds, while the
            // target index comes from ViewItems.
            var existingId = e.Data.GetText();
            var collection = vm.CurrentViewItemIds;
            var from = collection.IndexOf(existingId);
            var itemCount = collection.Count;
            if (from < 0 || targetIndex == from) return;

            var newIndex = targetIndex;
            if (e.KeyModifiers.HasFlag(KeyModifiers.Control))
            {
                // With Ctrl, a forward drag lands one before the target but never before the
                // source: from 2 onto 5 gives 4, from 4 onto 5 gives 4 and stops.
                if (from < newIndex) newIndex = Math.Max(from, newIndex - 1);

                // 也是不变的素材将不被移动或替换
                if (newIndex == from) return;
            }
            else
            {
                // Without Ctrl the item goes one past the target in the drag direction, clamped to
                // the list: from 2 onto 5 gives 6, from 7 onto 3 gives 2; onto the last item
                // forward, or index 0 backward, the clamp returns the target and cancels.
                if (from < newIndex)
                    newIndex = Math.Min(itemCount - 1, newIndex + 1);
                else
                    newIndex = Math.Max(0, newIndex - 1);

                if (newIndex == targetIndex) return;
            }

            // Destination and source go in as single-element collections; only a positive count is
            // logged.
            var moveCount = vm.MoveItems([newIndex], [from]);

            if (moveCount > 0)
                Logger.L.Info($"[素材库拖动] 得到 {moveCount} 个项目");
        }
    }
    #endregion

   #region 素材库菜单事件处理

    #region 文件项实行菜单
    private async void OnDeleteFilesClick(object? sender, RoutedEventArgs e)
    {
        if (DataContext is not MainWindowViewModel vm)
            return;

        // 重新获取
        var item = vm.ViewItems[vm.SelectedItemIds[0]];
        if (item == null)
            return;

        var name = item.Name;
        if (string.IsNullOrEmpty(name))
            name = "此文件";

        var confirmVM = new ConfirmViewModel(title: FileMenuL("文件_删除_标题"), message: FileMenuL("文件_删除_确认"), danger: true);
        // The flag stays true just while the dialog is awaited; a declined dialog deletes nothing.
        MainWindowViewModel.IsDialogOpen = true;
        var confirm = await confirmVM.ShowAsync(this,FileMenuL("文件_删除"));
        MainWindowViewModel.IsDialogOpen = false;

        if (!confirm)
            return;

        await vm.DeleteItemsAsync();
    }
    #endregion

    #region 文件夹项实行菜单
    private async void OnCategoryOpen(object? sender, RoutedEventArgs e)
    {
        if (DataContext is not MainWindowViewModel vm)
            return;

        // A null path gets one RepairCategoryPath attempt and a re-read; if still null, nothing
        // opens.
        var path = vm.GetFilePath(vm.SelectedItemIds[0]);

        if (path == null)
        {
            await vm.RepairCategoryPath(vm.SelectedItemIds[0]);
            path = vm.GetFilePath(vm.SelectedItemIds[0]);

            if (path == null)
                return;
        }

        // 分类可能指向一个文件；转定位它的父文件夹
        var dir = Directory.Exists(path) ? path : (Path.GetDirectoryName(path) ?? path);
        // An existing directory opens as is; otherwise its parent opens, or the path itself when
        // GetDirectoryName yields null.
        if (dir != null) Platform.ShellActions.Open(dir);
    }

    private async void OnCategoryRename(object? sender, RoutedEventArgs e)
    {
        if (DataContext is not MainWindowViewModel vm)
            return;

        // Renaming is tried only when ViewItems has no entry under the new text; a false result is
        // just logged.
        var newName = vm.FileMenuEntryNew;
        if (vm.ViewItems[newName] == null)
        {
            Logger.L.Info($"找到匹配名字 {newName}");
            if (!await vm.UpdateCategoryName(vm.SelectedItemIds[0], newName))
            {
                Logger.L.Info($"更新名字失败");
            }
        }
    }

    private async void OnCategoryDelete(object? sender, RoutedEventArgs e)
    {
        if (DataContext is not MainWindowViewModel vm)
            return;

        var item = vm.ViewItems[vm.SelectedItemIds[0]];
        if (item == null)
            return;

        var name = item.Name;
        if (string.IsNullOrEmpty(name))
            name = "此分类";

        var confirmVM = new ConfirmViewModel(title: FileMenuL("分类_删除_标题"), message: FileMenuL("分类_删除_确认"), danger: true);
        MainWindowViewModel.IsDialogOpen = true;
        var confirm = await confirmVM.ShowAsync(this, FileMenuL("分类_删除"));
        MainWindowViewModel.IsDialogOpen = false;

        if (!confirm)
            return;

        // The category is removed only after DeleteItemsAsync succeeds; the selected id must be
        // numeric or int.Parse throws.
        if (await vm.DeleteItemsAsync())
        {
            await vm.DeleteCategoryAsync(int.Parse(vm.SelectedItemIds[0]));
        } else
        {
            Logger.L.Error($"删除文件失败 {name}");
        }
    }
    #endregion
    #endregion
}
