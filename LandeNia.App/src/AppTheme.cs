/*
 * Maps the stored theme name to an Avalonia theme variant. Keys follow the order of the Theme_*
 * strings, so the Settings combo box index maps straight into them; "System" (first) follows the
 * operating system. Metro is a variant of its own that inherits Dark, used as a key in App.axaml.
 */
using Avalonia.Styling;

namespace LandeNia.App;

public static class AppTheme
{
    /// <summary>Dark-based variant with square corners and a black background.</summary>
    public static readonly ThemeVariant Metro = new("Metro", ThemeVariant.Dark);

    /// <summary>Stored theme names, in the order of the Theme_* strings.</summary>
    public static string[] Keys { get; } = ["System", "Light", "Dark", "Metro"];

    /// <summary>An unknown or empty name follows the system.</summary>
    public static ThemeVariant Resolve(string? key) => key switch
    {
        "Light" => ThemeVariant.Light,
        "Dark" => ThemeVariant.Dark,
        "Metro" => Metro,
        _ => ThemeVariant.Default,
    };
}
