/*
 * Stores the command-line arguments on App, then starts Avalonia with App under the classic
 * desktop lifetime, keeping the default macOS application menu items.
 */
using Avalonia;

namespace BrataZa.Mac;

internal static class Program
{
    [STAThread]
    public static void Main(string[] args)
    {
        App.Argumente = args;
        BuildAvaloniaApp().StartWithClassicDesktopLifetime(args);
    }

    public static AppBuilder BuildAvaloniaApp() => AppBuilder.Configure<App>()
        .UsePlatformDetect()
        .With(new MacOSPlatformOptions { DisableDefaultApplicationMenuItems = false })
        .LogToTrace();
}
