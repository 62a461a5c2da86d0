/*
 * Builds, entirely in code, the control tree for one asset-list row of MainWindow. The row is a
 * styled Button whose content is a banded background Border wrapping a seven-column Grid. Every
 * data binding is created without a Source, so each one resolves against whatever DataContext the
 * row inherits. Colours come from named resources, and the context menu items call handlers
 * defined elsewhere on the window. CreateRowMenuItem is the shared factory that gives each fixed
 * menu entry its localized header and its click handler.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using LandeNia.App.Converters;
using LandeNia.App.Localization;

namespace LandeNia.App.Views;

public partial class MainWindow
{
    /// <summary>
    /// Builds one row of the asset list: thumbnail (or type badge when no
    /// thumbnail exists), favourite marker and name, followed by the type,
    /// tags, size, location and date columns, plus the row's context menu.
    /// </summary>
    private Control BuildAssetListRow(IServiceProvider serviceProvider)
    {
        var row = new Button { Height = 34 };
        row.Classes.Add("row");
        row.DoubleTapped += OnAssetDoubleTapped;
        // Ties the row's width to the current rendered width of the AssetList control, so the star
        // columns below resize together with the list rather than with the row's content.
        row.Bind(Layoutable.WidthProperty, new Binding("Bounds.Width")
        {
            Source = this.FindControl<Control>("AssetList")
        });

        // Context menu
        var menu = new MenuFlyout();
        // Items appear in the order they are added, and the Separator entries split the menu into
        // groups.
        menu.Items.Add(CreateRowMenuItem(serviceProvider, "Action_Open", OnMenuOpen));
        menu.Items.Add(CreateRowMenuItem(serviceProvider, "Action_ShowInExplorer", OnMenuReveal));
        menu.Items.Add(CreateRowMenuItem(serviceProvider, "Action_CopyPath", OnMenuCopyPath));
        menu.Items.Add(CreateRowMenuItem(serviceProvider, "Action_CopyFileName", OnMenuCopyFileName));
        menu.Items.Add(new Separator());
        menu.Items.Add(CreateRowMenuItem(serviceProvider, "Action_AddTag", OnAddTagClick));
        menu.Items.Add(CreateRowMenuItem(serviceProvider, "Action_AddToCollection", OnAddToCollectionClick));
        menu.Items.Add(CreateRowMenuItem(serviceProvider, "Action_AddToCategory", OnAddToCategoryClick));

        // Built directly rather than through CreateRowMenuItem because its header is not a fixed
        // text key. The converter produces the label from the item's current IsFavorite value, so
        // the label follows the favourite state.
        var favoriteItem = new MenuItem();
        favoriteItem.Click += OnMenuFavorite;
        favoriteItem.Bind(MenuItem.HeaderProperty, new Binding("IsFavorite")
        {
            Converter = FavoriteLabelConverter.Instance
        });
        menu.Items.Add(favoriteItem);

        menu.Items.Add(new Separator());
        menu.Items.Add(CreateRowMenuItem(serviceProvider, "Action_RefreshPreview", OnMenuRefreshPreview));
        menu.Items.Add(CreateRowMenuItem(serviceProvider, "Action_FindDuplicates", OnMenuFindDuplicates));
        menu.Items.Add(CreateRowMenuItem(serviceProvider, "Action_Thumbnail", OnSetThumbnailClick));
        menu.Items.Add(new Separator());
        menu.Items.Add(CreateRowMenuItem(serviceProvider, "Action_Remove", OnRemoveCardClick));
        row.ContextFlyout = menu;

        // Row background
        var background = new Border();
        // RowIndex goes through the converter to produce the brush, which lets rows get different
        // backgrounds by position.
        background.Bind(Border.BackgroundProperty, new Binding("RowIndex")
        {
            Converter = RowBackgroundConverter.Instance
        });
        row.Content = background;

        // Five columns have fixed widths (46, 74, 116, 86 and 142, which total 464) and two are
        // star columns. For example, a 1000-pixel row leaves 536 pixels, split 2:1.2, so the name
        // column gets 335 and the location column gets 201.
        var columns = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("46,2*,74,116,86,1.2*,142")
        };
        background.Child = columns;

        // Column 0: thumbnail or type badge
        var thumbFrame = new Border
        {
            Width = 26,
            Height = 26,
            CornerRadius = new CornerRadius(3),
            Margin = new Thickness(12, 0, 0, 0),
            HorizontalAlignment = HorizontalAlignment.Left,
            VerticalAlignment = VerticalAlignment.Center,
            ClipToBounds = true
        };
        Grid.SetColumn(thumbFrame, 0);
        // GetResourceObservable keeps the brush linked to the resource, so a new value for that
        // resource key updates the brush without rebuilding the row.
        thumbFrame.Bind(Border.BackgroundProperty, thumbFrame.GetResourceObservable("ThumbBrush"));
        columns.Children.Add(thumbFrame);

        var thumbPanel = new Panel();
        thumbFrame.Child = thumbPanel;

        var thumbImage = new Image
        {
            Stretch = Stretch.Uniform,
            Margin = new Thickness(1)
        };
        thumbImage.Bind(Image.SourceProperty, new Binding("Thumbnail"));
        // This binding and the badge's IsNull binding both read Thumbnail, so exactly one of the
        // image and the extension badge is visible at any time.
        thumbImage.Bind(Visual.IsVisibleProperty, new Binding("Thumbnail")
        {
            Converter = ObjectConverters.IsNotNull
        });
        thumbPanel.Children.Add(thumbImage);

        var badge = new TextBlock
        {
            FontSize = 7,
            FontWeight = FontWeight.Bold,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center
        };
        // With no thumbnail, the badge shows the item's Extension text in the 26-pixel frame,
        // which is why the font is only 7 points.
        badge.Bind(TextBlock.TextProperty, new Binding("Extension"));
        badge.Bind(TextBlock.ForegroundProperty, badge.GetResourceObservable("BadgeTextBrush"));
        badge.Bind(Visual.IsVisibleProperty, new Binding("Thumbnail")
        {
            Converter = ObjectConverters.IsNull
        });
        thumbPanel.Children.Add(badge);

        // Column 1: favourite marker and name
        var nameGrid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,*"),
            Margin = new Thickness(8, 0, 10, 0),
            VerticalAlignment = VerticalAlignment.Center
        };
        Grid.SetColumn(nameGrid, 1);
        columns.Children.Add(nameGrid);

        // The geometry is looked up once when the row is built, not bound.
        var heart = new Avalonia.Controls.Shapes.Path
        {
            Data = this.FindResource("IconFavorite") as Geometry,
            Stretch = Stretch.Uniform,
            Width = 11,
            Height = 11,
            Margin = new Thickness(0, 0, 7, 0),
            VerticalAlignment = VerticalAlignment.Center
        };
        Grid.SetColumn(heart, 0);
        heart.Bind(Shape.FillProperty, heart.GetResourceObservable("HeartBrush"));
        // IsFavorite is bound straight to IsVisible, so the value is expected to be a bool.
        heart.Bind(Visual.IsVisibleProperty, new Binding("IsFavorite"));
        nameGrid.Children.Add(heart);

        var nameText = new TextBlock
        {
            FontSize = 12,
            VerticalAlignment = VerticalAlignment.Center,
            TextTrimming = TextTrimming.CharacterEllipsis
        };
        Grid.SetColumn(nameText, 1);
        nameText.Bind(TextBlock.TextProperty, new Binding("FileName"));
        // The tooltip gives the full path, because long names are cut off with an ellipsis.
        nameText.Bind(ToolTip.TipProperty, new Binding("FullPath"));
        nameText.Bind(TextBlock.ForegroundProperty, nameText.GetResourceObservable("TextPrimary"));
        nameGrid.Children.Add(nameText);

        // Column 2: type
        var typeText = new TextBlock
        {
            FontSize = 12,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(8, 0, 8, 0)
        };
        Grid.SetColumn(typeText, 2);
        typeText.Bind(TextBlock.TextProperty, new Binding("Extension"));
        typeText.Bind(TextBlock.ForegroundProperty, typeText.GetResourceObservable("TextSecondary"));
        columns.Children.Add(typeText);

        // Column 3: tags
        var tagsText = new TextBlock
        {
            FontSize = 12,
            VerticalAlignment = VerticalAlignment.Center,
            TextTrimming = TextTrimming.CharacterEllipsis,
            Margin = new Thickness(8, 0, 8, 0)
        };
        Grid.SetColumn(tagsText, 3);
        tagsText.Bind(TextBlock.TextProperty, new Binding("Tags"));
        tagsText.Bind(TextBlock.ForegroundProperty, tagsText.GetResourceObservable("TextSecondary"));
        columns.Children.Add(tagsText);

        // Column 4: size
        var sizeText = new TextBlock
        {
            FontSize = 12,
            VerticalAlignment = VerticalAlignment.Center,
            TextAlignment = TextAlignment.Right,
            Margin = new Thickness(0, 0, 10, 0)
        };
        Grid.SetColumn(sizeText, 4);
        // SizeText and ModifiedText are already-formatted strings from the data item, so no
        // converter is needed here.
        sizeText.Bind(TextBlock.TextProperty, new Binding("SizeText"));
        sizeText.Bind(TextBlock.ForegroundProperty, sizeText.GetResourceObservable("TextSecondary"));
        columns.Children.Add(sizeText);

        // Column 5: location
        var locationText = new TextBlock
        {
            FontSize = 12,
            VerticalAlignment = VerticalAlignment.Center,
            TextTrimming = TextTrimming.CharacterEllipsis,
            Margin = new Thickness(8, 0, 12, 0)
        };
        Grid.SetColumn(locationText, 5);
        locationText.Bind(TextBlock.TextProperty, new Binding("Location"));
        // The location column shares the FullPath tooltip with the name, since it is also trimmed.
        locationText.Bind(ToolTip.TipProperty, new Binding("FullPath"));
        locationText.Bind(TextBlock.ForegroundProperty, locationText.GetResourceObservable("TextMuted"));
        columns.Children.Add(locationText);

        // Column 6: date
        var dateText = new TextBlock
        {
            FontSize = 12,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(8, 0, 22, 0)
        };
        Grid.SetColumn(dateText, 6);
        dateText.Bind(TextBlock.TextProperty, new Binding("ModifiedText"));
        dateText.Bind(TextBlock.ForegroundProperty, dateText.GetResourceObservable("TextMuted"));
        columns.Children.Add(dateText);

        // Column dividers on the right edge of columns 1-5
        for (var column = 1; column <= 5; column++)
        {
            // No height is set, so the rule stretches to the full height of the grid cell.
            var divider = new Rectangle
            {
                Width = 1,
                HorizontalAlignment = HorizontalAlignment.Right
            };
            Grid.SetColumn(divider, column);
            divider.Bind(Shape.FillProperty, divider.GetResourceObservable("BorderBrush"));
            columns.Children.Add(divider);
        }

        // The Button is returned, not the Grid, so that the double-tap handler, the context menu
        // and the "row" style class all apply to the whole row.
        return row;
    }

    /// <summary>
    /// Gives one menu entry a header from a text key and subscribes the given handler to its Click
    /// event.
    /// </summary>
    private static MenuItem CreateRowMenuItem(
        IServiceProvider serviceProvider,
        string textKey,
        EventHandler<RoutedEventArgs> onClick)
    {
        var item = new MenuItem();
        // ProvideValue may return a binding or a plain value. A binding is attached so the header
        // follows its source, and any other value is assigned directly as the header.
        var header = new TExtension(textKey).ProvideValue(serviceProvider);
        if (header is BindingBase binding)
            item.Bind(MenuItem.HeaderProperty, binding);
        else
            item.Header = header;
        // The handler is attached after the header is set. Each call creates a fresh MenuItem, so
        // no item is shared between rows.
        item.Click += onClick;
        return item;
    }
}
