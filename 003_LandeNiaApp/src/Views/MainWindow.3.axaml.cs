using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using LandeNia.App.ViewModels;

namespace LandeNia.App.Views;

public partial class MainWindow : Window
{
    /// <summary>
    /// Sidebar group: a toggle header (chevron, title, count) above the list of
    /// its items, which is only visible while the group is expanded.
    /// </summary>
    private Control BuildSidebarGroup()
    {
        var root = new StackPanel();

        var header = new ToggleButton();
        header.Classes.Add("groupHeader");
        // Binds to IsExpanded on the group's DataContext, keeping the toggle state and the view
        // model in step.
        header.Bind(ToggleButton.IsCheckedProperty, new Binding("IsExpanded"));

        var headerGrid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto"),
        };

        var chevron = new Path
        {
            Data = Geometry.Parse("M9 6l6 6-6 6z"),
            Width = 7,
            Height = 11,
            Stretch = Stretch.Uniform,
            Margin = new Thickness(2, 0, 9, 0),
            VerticalAlignment = VerticalAlignment.Center,
            RenderTransformOrigin = new RelativePoint(0.5, 0.5, RelativeUnit.Absolute),
        };
        chevron.Classes.Add("chev");
        // A dynamic resource so the chevron follows theme changes at runtime.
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
        count.Bind(TextBlock.TextProperty, new Binding("Count"));
        count.Bind(TextBlock.ForegroundProperty, new DynamicResourceExtension("TextMuted"));
        Grid.SetColumn(count, 2);
        headerGrid.Children.Add(count);

        header.Content = headerGrid;
        root.Children.Add(header);

        var items = new ItemsControl
        {
            Margin = new Thickness(16, 0, 0, 2),
            ItemTemplate = new FuncDataTemplate<SidebarItemViewModel>((_, _) => BuildSidebarItem()),
        };
        items.Bind(ItemsControl.ItemsSourceProperty, new Binding("Items"));
        // The list shares IsExpanded with the header's IsChecked, so toggling the header shows or
        // hides the items.
        items.Bind(Visual.IsVisibleProperty, new Binding("IsExpanded"));
        root.Children.Add(items);

        return root;
    }

    /// <summary>
    /// Sidebar entry: a button with name and count that runs the main view model's
    /// select command (resolved through the asset grid's data context) on its item.
    /// </summary>
    private Control BuildSidebarItem()
    {
        var button = new Button();
        button.Classes.Add("sidebarItem");
        // A null transition argument leaves the "selected" class toggling without animation; the
        // class follows the item's IsSelected.
        button.BindClass("selected", new Binding("IsSelected"), null!);
        // Each item's DataContext is its SidebarItemViewModel, so the command is looked up on the
        // AssetGrid element's DataContext, found by name in this window's name scope.
        button.Bind(Button.CommandProperty, new Binding("DataContext.SelectSidebarItemCommand")
        {
            ElementName = "AssetGrid",
            NameScope = new WeakReference<INameScope?>(Avalonia.Controls.NameScope.GetNameScope(this)),
        });
        // An empty binding passes the item's own view model as the command parameter.
        button.Bind(Button.CommandParameterProperty, new Binding());

        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto"),
        };

        var name = new TextBlock
        {
            VerticalAlignment = VerticalAlignment.Center,
        };
        name.Bind(TextBlock.TextProperty, new Binding("Name"));
        Grid.SetColumn(name, 0);
        grid.Children.Add(name);

        var count = new TextBlock
        {
            VerticalAlignment = VerticalAlignment.Center,
        };
        count.Bind(TextBlock.TextProperty, new Binding("Count"));
        count.Bind(TextBlock.ForegroundProperty, new DynamicResourceExtension("TextMuted"));
        Grid.SetColumn(count, 1);
        grid.Children.Add(count);

        button.Content = grid;
        return button;
    }
}
