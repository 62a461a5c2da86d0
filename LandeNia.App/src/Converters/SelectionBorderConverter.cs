/*
 * Card border from IsSelected: the accent colour when selected, transparent otherwise.
 */
using System.Globalization;
using Avalonia.Data.Converters;
using Avalonia.Media;
using Avalonia.Media.Immutable;

namespace LandeNia.App.Converters;

public sealed class SelectionBorderConverter : IValueConverter
{
    /// <summary>
    /// Built once and immutable, so every selected card shares the same brush instance.
    /// </summary>
    private static readonly IBrush Selected = new ImmutableSolidColorBrush(Color.Parse("#FF1677FF"));

    /// <summary>
    /// Only a boxed true selects; false, null or a non-bool value gives the transparent brush, so
    /// an unset flag shows no border.
    /// </summary>
    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        value is true ? Selected : Brushes.Transparent;

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        throw new NotSupportedException();
}
