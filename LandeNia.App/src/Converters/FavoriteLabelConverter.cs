/*
 * Favourite menu header from IsFavorite: "Remove favorite" when it is one, "Add favorite" otherwise,
 * in the current language.
 */
using System.Globalization;
using Avalonia.Data.Converters;
using LandeNia.App.Localization;

namespace LandeNia.App.Converters;

public sealed class FavoriteLabelConverter : IValueConverter
{
    public static FavoriteLabelConverter Instance { get; } = new();

    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        Localizer.Instance[value is true ? "Fav_Remove" : "Fav_Add"];

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        throw new NotSupportedException();
}
