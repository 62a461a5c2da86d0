/*
 * The {loc:T Key} markup extension. It returns a one-way binding to the Localizer's Language
 * property whose converter looks the key up, so every text set through it is read again whenever
 * the language switches. Code calls it as new TExtension(key).ProvideValue(null!); the service
 * provider is not used.
 */
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Markup.Xaml;

namespace LandeNia.App.Localization;

public sealed class TExtension : MarkupExtension
{
    public TExtension(string key)
    {
        Key = key;
    }

    /// <summary>The string key in <see cref="Strings"/>.</summary>
    public string Key { get; set; }

    public override object ProvideValue(IServiceProvider serviceProvider) =>
        new Binding(nameof(Localizer.Language))
        {
            Source = Localizer.Instance,
            Mode = BindingMode.OneWay,
            Converter = new FuncValueConverter<string, string>(_ => Localizer.Instance[Key]),
        };
}
