/*
 * The program's entry point: configures Avalonia for the App class with the platform's backend
 * and the Inter font, then runs the classic desktop lifetime until the last window closes or the
 * App shuts it down.
 */
using Avalonia;

namespace LandeNia.App;

public static class Program
{
    [STAThread]
    public static void Main(string[] args) =>
        BuildAvaloniaApp().StartWithClassicDesktopLifetime(args);

    /// <summary>The builder, shared with the designer.</summary>
    public static AppBuilder BuildAvaloniaApp() =>
        AppBuilder.Configure<App>()
            .UsePlatformDetect()
            .WithInterFont()
            .LogToTrace();
}
