using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using LandeNia.App.Converters;
using LandeNia.App.Localization;
using ShapePath = Avalonia.Controls.Shapes.Path;

namespace LandeNia.App.Views;

public partial class MainWindow : Window
{
    private Button BuildAssetCard()
    {
        var card = new Button
        {
            Padding = new Thickness(0.0, 0.0, 0.0, 0.0),
            BorderThickness = new Thickness(2.0, 2.0, 2.0, 2.0),
            HorizontalContentAlignment = HorizontalAlignment.Stretch,
            VerticalContentAlignment = VerticalAlignment.Stretch
        };
        card.Classes.Add("card");
        // The height comes from the grid's view model rather than the item, because a card's
        // DataContext is the asset; Source = AssetGrid reaches the shared CardHeight so every card
        // resizes together.
        card.Bind(Layoutable.HeightProperty, new Binding("DataContext.CardHeight") { Source = AssetGrid });
        // Resource observables follow theme changes at run time instead of fixing the brush once.
        card.Bind(TemplatedControl.CornerRadiusProperty, card.GetResourceObservable("CardCornerRadius"));
        card.Bind(TemplatedControl.BackgroundProperty, card.GetResourceObservable("CardBrush"));
        card.DoubleTapped += OnAssetDoubleTapped;
        card.Bind(TemplatedControl.BorderBrushProperty, new Binding("IsSelected")
        {
            Converter = this.FindResource("SelectionBorder") as IValueConverter
        });
        // Each card gets its own flyout instance, built fresh for every card, so the menu items
        // inherit that card's asset as DataContext.
        card.ContextFlyout = BuildCardContextMenu();

        // Row 0 takes all space left after the footer's Auto row, so the thumbnail shrinks when
        // CardHeight is small while the name and author keep their height.
        var grid = new Grid { RowDefinitions = new RowDefinitions("*,Auto") };
        card.Content = grid;

        // ClipToBounds keeps the thumbnail inside the rounded corners.
        var thumbBorder = new Border
        {
            CornerRadius = new CornerRadius(6.0, 6.0, 6.0, 6.0),
            Margin = new Thickness(4.0, 4.0, 4.0, 0.0),
            ClipToBounds = true
        };
        Grid.SetRow(thumbBorder, 0);
        thumbBorder.Bind(Border.BackgroundProperty, thumbBorder.GetResourceObservable("ThumbBrush"));
        grid.Children.Add(thumbBorder);

        // A Panel stacks its children in the same cell, so the image, glyph, check box, action
        // buttons, heart and badges all overlay the thumbnail area and are positioned only by
        // their alignments and margins.
        var overlay = new Panel();
        thumbBorder.Child = overlay;

        var thumbnail = new Image
        {
            Stretch = Stretch.Uniform,
            Margin = new Thickness(6.0, 6.0, 6.0, 6.0)
        };
        thumbnail.Bind(Image.SourceProperty, new Binding("Thumbnail"));
        // The thumbnail and the type glyph are bound to opposite null tests on Thumbnail, so
        // exactly one of them shows; change both together.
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
        // through CardSelectionChangedCommand so the grid's view model decides the new selection
        // state.
        selectBox.Bind(ToggleButton.IsCheckedProperty, new Binding("IsSelected") { Mode = BindingMode.OneWay });
        // Same reasoning as the height: the command lives on the grid's view model, not on the
        // asset the card is bound to.
        selectBox.Bind(Button.CommandProperty, new Binding("DataContext.CardSelectionChangedCommand") { Source = AssetGrid });
        // An empty binding passes the card's own data item as the command parameter, so the
        // command knows which asset was toggled.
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

        var moreButton = new Button();
        moreButton.Classes.Add("cardAction");
        SetLocalized(moreButton, ToolTip.TipProperty, "Action_More");
        moreButton.Flyout = BuildCardMoreMenu();
        var moreIcon = new ShapePath
        {
            Data = this.FindResource("MoreIconH") as Geometry,
            Stretch = Stretch.Uniform
        };
        moreIcon.Bind(ShapePath.FillProperty, moreIcon.GetResourceObservable("CardOverlayIconBrush"));
        moreButton.Content = moreIcon;
        actions.Children.Add(moreButton);

        var heart = new ShapePath
        {
            Data = this.FindResource("HeartIcon") as Geometry,
            Stretch = Stretch.Uniform,
            Width = 13.0,
            Height = 13.0,
            Margin = new Thickness(0.0, 8.0, 8.0, 0.0),
            HorizontalAlignment = HorizontalAlignment.Right,
            VerticalAlignment = VerticalAlignment.Top
        };
        heart.Bind(ShapePath.FillProperty, heart.GetResourceObservable("HeartBrush"));
        heart.Bind(Visual.IsVisibleProperty, new Binding("IsFavorite"));
        overlay.Children.Add(heart);

        var missingBadge = new Border
        {
            CornerRadius = new CornerRadius(4.0, 4.0, 4.0, 4.0),
            Padding = new Thickness(5.0, 1.0, 5.0, 1.0),
            Margin = new Thickness(5.0, 0.0, 0.0, 5.0),
            HorizontalAlignment = HorizontalAlignment.Left,
            VerticalAlignment = VerticalAlignment.Bottom
        };
        missingBadge.Bind(Border.BackgroundProperty, missingBadge.GetResourceObservable("DangerBrush"));
        missingBadge.Bind(Visual.IsVisibleProperty, new Binding("IsMissing"));
        var missingText = new TextBlock
        {
            FontSize = 9.0,
            Foreground = Brushes.White
        };
        SetLocalized(missingText, TextBlock.TextProperty, "Badge_Missing");
        missingBadge.Child = missingText;
        overlay.Children.Add(missingBadge);

        // This badge uses a fixed colour and sits top left, where the check box also sits; the
        // missing badge sits bottom left, so both can show at once.
        var dirtyBadge = new Border
        {
            Background = new ImmutableSolidColorBrush(0xFFF59E0Bu),
            CornerRadius = new CornerRadius(9.0, 9.0, 9.0, 9.0),
            Padding = new Thickness(5.0, 1.0, 5.0, 1.0),
            Margin = new Thickness(5.0, 5.0, 0.0, 0.0),
            HorizontalAlignment = HorizontalAlignment.Left,
            VerticalAlignment = VerticalAlignment.Top
        };
        SetLocalized(dirtyBadge, ToolTip.TipProperty, "Tooltip_DxfDirty");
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

        // Long names are cut with an ellipsis; the full path is available as the tooltip.
        var nameText = new TextBlock
        {
            TextTrimming = TextTrimming.CharacterEllipsis,
            FontSize = 12.0
        };
        nameText.Bind(TextBlock.TextProperty, new Binding("DisplayName"));
        nameText.Bind(ToolTip.TipProperty, new Binding("Path"));
        nameText.Bind(TextBlock.ForegroundProperty, nameText.GetResourceObservable("TextPrimary"));
        footer.Children.Add(nameText);

        var authorText = new TextBlock { FontSize = 11.0 };
        authorText.Bind(TextBlock.TextProperty, new Binding("Author"));
        authorText.Bind(TextBlock.ForegroundProperty, authorText.GetResourceObservable("TextSecondary"));
        footer.Children.Add(authorText);

        return card;
    }

    private MenuFlyout BuildCardContextMenu()
    {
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

    /// <summary>
    /// A shorter list than the context menu: it leaves out copying the file name, refreshing the
    /// preview and finding duplicates.
    /// </summary>
    private MenuFlyout BuildCardMoreMenu()
    {
        // The "more" menu opens below the button and lines up with its right edge, matching the
        // button's place at the card's top right.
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
        var item = new MenuItem();
        SetLocalized(item, MenuItem.HeaderProperty, key);
        item.Click += onClick;
        return item;
    }

    /// <summary>
    /// Built separately from CreateMenuItem since its label depends on the asset's state instead of
    /// a fixed resource key.
    /// </summary>
    private MenuItem CreateFavoriteMenuItem()
    {
        var item = new MenuItem();
        item.Click += OnMenuFavorite;
        // The header is bound rather than localized once, because its text flips between add and
        // remove as IsFavorite changes.
        item.Bind(MenuItem.HeaderProperty, new Binding("IsFavorite") { Converter = FavoriteLabelConverter.Instance });
        return item;
    }

    private static void SetLocalized(AvaloniaObject target, AvaloniaProperty property, string key)
    {
        // TExtension may yield either a binding, which updates when the language changes, or a
        // plain value; both cases are handled so callers need not know which. ProvideValue is
        // called without a service provider, so the extension must not depend on one.
        object value = new TExtension(key).ProvideValue(null!);
        if (value is BindingBase binding)
            target.Bind(property, binding);
        else
            target.SetValue(property, value);
    }
}
