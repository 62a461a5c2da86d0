using System;
using System.ComponentModel;

namespace LandeNia.App.Localization;

/// <summary>
/// Resolves string keys for the active language. Bound through the indexer
/// (<c>{Binding [AddFolder], Source={x:Static l:Localizer.Instance}}</c>); switching the language
/// raises PropertyChanged for <see cref="Language"/> and the indexer, and the <see cref="LanguageChanged"/> event.
/// </summary>
public sealed class Localizer : INotifyPropertyChanged
{
    public static Localizer Instance { get; } = new();

    /// <summary>
    /// English until SetLanguage is called.
    /// </summary>
    private string _language = "en";

    public string Language => _language;

    public string this[string key] => Strings.Get(_language, key);

    public void SetLanguage(string language)
    {
        // Compared by ordinal equality, so setting the current language raises no events.
        if (_language == language)
        {
            return;
        }

        _language = language;
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("Language"));
        // Indexer bindings listen for "Item[]".
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("Item[]"));
        // Subscribers receive the new language code.
        LanguageChanged?.Invoke(this, language);
    }

    public event PropertyChangedEventHandler PropertyChanged;
    public event EventHandler<string> LanguageChanged;
}
