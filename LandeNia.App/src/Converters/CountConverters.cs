/*
 * Count tests for visibility bindings: CountIsZeroConverter is true for 0 (empty states),
 * CountIsPositiveConverter for more than 0. Any integer type is accepted; anything else counts as
 * zero.
 */
using System.Globalization;
using Avalonia.Data.Converters;

namespace LandeNia.App.Converters;

public sealed class CountIsZeroConverter : IValueConverter
{
    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        CountOf(value) == 0;

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        throw new NotSupportedException();

    internal static long CountOf(object? value) => value is IConvertible c ? c.ToInt64(CultureInfo.InvariantCulture) : 0;
}

public sealed class CountIsPositiveConverter : IValueConverter
{
    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        CountIsZeroConverter.CountOf(value) > 0;

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        throw new NotSupportedException();
}
