/*
 * One entry of the language picker: the code the localiser uses and the name shown.
 */
namespace LandeNia.App.ViewModels;

/// <summary>A language offered in the picker; it shows its own name.</summary>
public sealed record LanguageInfo(string Code, string Name)
{
    public override string ToString() => Name;
}
