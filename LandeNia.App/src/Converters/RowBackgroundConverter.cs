/*
 * List-row background from RowIndex: odd rows get a faint stripe that reads on light and dark
 * themes alike; even rows stay transparent.
 */
using System.Globalization;
using Avalonia.Data.Converters;
using Avalonia.Media;
using Avalonia.Media.Immutable;

namespace LandeNia.App.Converters;

public sealed class RowBackgroundConverter : IValueConverter
{
    public static RowBackgroundConverter Instance { get; } = new();

    private static readonly IBrush Stripe = new ImmutableSolidColorBrush(Color.Parse("#0F808080"));

    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        value is int index && index % 2 == 1 ? Stripe : Brushes.Transparent;

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        throw new NotSupportedException();
}
