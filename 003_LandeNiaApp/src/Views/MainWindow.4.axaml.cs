using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Avalonia.Platform;
using Avalonia.Platform.Storage;
using Avalonia.Styling;
using Avalonia.VisualTree;
using Avalonia.Controls.Shapes;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using LandeNia.App.Converters;
using LandeNia.App.Localization;
using LandeNia.App.ViewModels;
using LandeNia.App.ViewModels.Dialogs;
using LandeNia.Core.Database;
using LandeNia.Core.Services;
using LandeNia.Preview;
using Microsoft.Extensions.DependencyInjection;
using System.IO;
using Path = Avalonia.Controls.Shapes.Path;

namespace LandeNia.App.Views;

public partial class MainWindow : Window
{
    /// <summary>
    /// Builds one sidebar row; the controls carry no DataContext of their own, so the "Icon",
    /// "Name" and "Count" bindings resolve against whatever collection item the row template is
    /// given.
    /// </summary>
    private Control BuildCollectionRow()
    {
        // The transparent background makes the whole row hit-testable, so a right-click in an
        // empty gap still opens the context menu instead of falling through.
        var row = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions
            {
                new ColumnDefinition(new GridLength(0, GridUnitType.Auto)),
                new ColumnDefinition(new GridLength(1, GridUnitType.Star)),
                new ColumnDefinition(new GridLength(0, GridUnitType.Auto))
            },
            Background = new ImmutableSolidColorBrush(0x00FFFFFFu),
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
        icon.Bind(Path.DataProperty, new Binding("Icon") { Converter = SidebarIconConverter.Instance });
        icon.Bind(Shape.FillProperty, icon.GetResourceObservable("TextSecondary"));
        row.Children.Add(icon);

        var name = new TextBlock
        {
            VerticalAlignment = VerticalAlignment.Center,
            TextTrimming = TextTrimming.CharacterEllipsis
        };
        Grid.SetColumn(name, 1);
        name.Bind(TextBlock.TextProperty, new Binding("Name"));
        row.Children.Add(name);

        // Count and more button share one cell; MinWidth keeps the column from collapsing, so
        // names don't reflow when either is swapped out by the rowCount/rowMenu styles.
        var trailing = new Panel { MinWidth = 22 };
        Grid.SetColumn(trailing, 2);

        var count = new TextBlock
        {
            HorizontalAlignment = HorizontalAlignment.Right,
            VerticalAlignment = VerticalAlignment.Center
        };
        count.Classes.Add("rowCount");
        count.Bind(TextBlock.TextProperty, new Binding("Count"));
        count.Bind(TextBlock.ForegroundProperty, count.GetResourceObservable("TextMuted"));
        trailing.Children.Add(count);

        var moreIcon = new Path
        {
            Data = this.FindResource("MoreIcon") as Geometry,
            Width = 14,
            Height = 14,
            Stretch = Stretch.Uniform
        };
        moreIcon.Bind(Shape.FillProperty, moreIcon.GetResourceObservable("TextSecondary"));

        // A separate flyout instance is created because one flyout is not shared between the row's
        // ContextFlyout and the button's Flyout.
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
        SetLocalized(more, ToolTip.TipProperty, "Action_More");
        trailing.Children.Add(more);

        row.Children.Add(trailing);
        return row;
    }

    private MenuFlyout CreateCollectionMenu()
    {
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

    /// <summary>
    /// TExtension may yield a binding (so the text follows language changes) or a plain value; both
    /// cases must be handled or the property stays unset.
    /// </summary>
    private static void SetLocalized(AvaloniaObject target, AvaloniaProperty property, string key)
    {
        // Passing null as the service provider relies on TExtension not needing any XAML context.
        var value = new TExtension(key).ProvideValue(null!);
        if (value is BindingBase binding)
            target.Bind(property, binding);
        else
            target.SetValue(property, value);
    }
}
