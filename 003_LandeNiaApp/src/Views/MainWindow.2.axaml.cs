using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using LandeNia.App.Converters;

namespace LandeNia.App.Views;

public partial class MainWindow : Window
{
    private void AddLayoutResources()
    {
        // Converters are created once per window and shared by every binding that looks them up by
        // key.
        Resources["SelectionBorderConverter"] = new SelectionBorderConverter();
        Resources["CountIsZeroConverter"] = new CountIsZeroConverter();
        Resources["CountIsPositiveConverter"] = new CountIsPositiveConverter();

        // Each icon is parsed once here and shared by every control that references the key.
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
        // bindings then resolve Icon, Label and Count from the item as its DataContext.
        Resources["SidebarItemTemplate"] = new FuncDataTemplate<object>((_, _) => BuildSidebarItem());
    }

    // One sidebar row: icon, trimmed label, muted count.
    private static Control BuildSidebarItem()
    {
        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto"),
        };

        var icon = new Avalonia.Controls.Shapes.Path
        {
            Width = 15,
            Height = 15,
            Margin = new Thickness(2, 0, 9, 0),
            Stretch = Stretch.Uniform,
            VerticalAlignment = VerticalAlignment.Center,
        };
        Grid.SetColumn(icon, 0);
        // The Icon value passes through SidebarIconConverter.Instance to become the path's
        // geometry.
        icon.Bind(Avalonia.Controls.Shapes.Path.DataProperty, new Binding("Icon") { Converter = SidebarIconConverter.Instance });
        // GetResourceObservable keeps the fill following TextSecondary, so the icon recolours
        // whenever that resource changes, and picks it up once the row joins the tree.
        icon.Bind(Avalonia.Controls.Shapes.Shape.FillProperty, icon.GetResourceObservable("TextSecondary"));
        grid.Children.Add(icon);

        var label = new TextBlock
        {
            VerticalAlignment = VerticalAlignment.Center,
            TextTrimming = TextTrimming.CharacterEllipsis,
        };
        Grid.SetColumn(label, 1);
        label.Bind(TextBlock.TextProperty, new Binding("Label"));
        grid.Children.Add(label);

        var count = new TextBlock
        {
            VerticalAlignment = VerticalAlignment.Center,
        };
        Grid.SetColumn(count, 2);
        count.Bind(TextBlock.TextProperty, new Binding("Count"));
        count.Bind(TextBlock.ForegroundProperty, count.GetResourceObservable("TextMuted"));
        grid.Children.Add(count);

        return grid;
    }
}
