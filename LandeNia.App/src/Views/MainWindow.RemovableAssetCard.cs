/*
 * Builds, in code, one card control for an asset item. A rounded border holds a three-column grid
 * with a thumbnail frame, a stack of name, detail and status text, and a remove button. Bindings
 * without a source resolve against the DataContext the card inherits, so each card shows whichever
 * item it is given, while colours come from named resources. The remove button alone reaches
 * outside its item: it takes its command from the element named AssetGrid and passes its own item
 * as the parameter.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Immutable;

namespace LandeNia.App.Views;

public partial class MainWindow : Window
{
    private Control BuildAssetCard()
    {
        var card = new Border
        {
            CornerRadius = new CornerRadius(8),
            Padding = new Thickness(8),
            Margin = new Thickness(0, 0, 0, 6)
        };
        // The resource observable keeps the background in step with later changes to the CardBrush
        // resource instead of reading it once.
        card.Bind(Border.BackgroundProperty, card.GetResourceObservable("CardBrush"));

        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto"),
            ColumnSpacing = 8
        };
        card.Child = grid;

        var thumbnailFrame = new Border
        {
            Width = 46,
            Height = 46,
            CornerRadius = new CornerRadius(6),
            ClipToBounds = true,
            VerticalAlignment = VerticalAlignment.Top
        };
        Grid.SetColumn(thumbnailFrame, 0);
        thumbnailFrame.Bind(Border.BackgroundProperty, thumbnailFrame.GetResourceObservable("BgGrid"));
        // When the item has no thumbnail, the whole frame is hidden and the Auto column is left
        // empty.
        thumbnailFrame.Bind(Visual.IsVisibleProperty, new Binding("HasThumbnail"));
        grid.Children.Add(thumbnailFrame);

        var thumbnail = new Image { Stretch = Stretch.UniformToFill };
        thumbnail.Bind(Image.SourceProperty, new Binding("Thumbnail"));
        thumbnailFrame.Child = thumbnail;

        var texts = new StackPanel
        {
            Spacing = 2,
            VerticalAlignment = VerticalAlignment.Center
        };
        Grid.SetColumn(texts, 1);
        grid.Children.Add(texts);

        var title = new TextBlock
        {
            FontWeight = FontWeight.SemiBold,
            FontSize = 12,
            TextTrimming = TextTrimming.CharacterEllipsis
        };
        title.Bind(TextBlock.TextProperty, new Binding("Name"));
        title.Bind(TextBlock.ForegroundProperty, title.GetResourceObservable("TextPrimary"));
        texts.Children.Add(title);

        var detail = new TextBlock { FontSize = 11 };
        detail.Bind(TextBlock.TextProperty, new Binding("Details"));
        detail.Bind(TextBlock.ForegroundProperty, detail.GetResourceObservable("TextMuted"));
        texts.Children.Add(detail);

        var status = new TextBlock
        {
            FontSize = 11,
            TextTrimming = TextTrimming.CharacterEllipsis
        };
        status.Bind(TextBlock.TextProperty, new Binding("Status"));
        status.Bind(TextBlock.ForegroundProperty, status.GetResourceObservable("TextSecondary"));
        status.Bind(Visual.IsVisibleProperty, new Binding("HasStatus"));
        texts.Children.Add(status);

        var removeButton = new Button
        {
            Content = "✕",
            FontSize = 10,
            Padding = new Thickness(4, 2, 4, 2),
            MinWidth = 0,
            VerticalAlignment = VerticalAlignment.Top,
            Background = new ImmutableSolidColorBrush(0x00FFFFFFu),
            BorderThickness = new Thickness(0)
        };
        Grid.SetColumn(removeButton, 2);
        // The card's DataContext is the item, so the command is read from the DataContext of the
        // element named AssetGrid, found in this window's name scope.
        removeButton.Bind(Button.CommandProperty, new Binding("DataContext.RemoveAssetCommand")
        {
            ElementName = "AssetGrid",
            NameScope = new WeakReference<INameScope>(Avalonia.Controls.NameScope.GetNameScope(this)!)
        });
        // A binding with no path yields the DataContext itself, so the command receives this
        // card's item.
        removeButton.Bind(Button.CommandParameterProperty, new Binding());
        grid.Children.Add(removeButton);

        return card;
    }
}
