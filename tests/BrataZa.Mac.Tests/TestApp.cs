using System.Reflection;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Headless;
using Avalonia.Threading;

[assembly: AvaloniaTestApplication(typeof(BrataZa.Mac.Tests.TestApp))]

namespace BrataZa.Mac.Tests;

/// <summary>
/// Startet das Programm wie Program.Main mit „--demo“, nur ohne Bildschirm: App richtet vor jedem
/// Test Datenbank, Musterdaten und Hauptfenster selbst ein. Der Datenordner liegt in einem Temp-Ordner.
/// </summary>
public static class TestApp
{
    /// <summary>
    /// Static, so one temp folder serves every test in the run.
    /// </summary>
    public static readonly string Ordner = Directory.CreateTempSubdirectory("brataza-mac-test-").FullName;
    private static ClassicDesktopStyleApplicationLifetime? _lebenszeit;
    private static readonly List<Window> Geoeffnet = new();

    public static AppBuilder BuildAvaloniaApp()
    {
        // LocalApplicationData folgt unter Linux XDG_DATA_HOME; dort legt BrataZaDb.StandardPfad „BrataZa Demo“ an.
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Ordner);
        // Only an IOException during cleanup is swallowed.
        AppDomain.CurrentDomain.ProcessExit += (_, _) => { try { Directory.Delete(Ordner, true); } catch (IOException) { } };
        App.Argumente = ["--demo"];
        // A class handler records every window that opens, so AndereFenster still reports a dialog
        // after it closes.
        Window.WindowOpenedEvent.AddClassHandler<Window>((w, _) => Geoeffnet.Add(w));
        // Wie StartWithClassicDesktopLifetime findet App beim Start eine Desktop-Lebenszeit vor;
        // der Builder hat dafür nur ein privates Feld, das SetupWithLifetime setzt.
        var feld = typeof(AppBuilder).GetFields(BindingFlags.Instance | BindingFlags.NonPublic)
            .Single(f => f.FieldType == typeof(IApplicationLifetime));
        // With UseHeadlessDrawing off, drawing goes through Skia.
        return AppBuilder.Configure<App>()
            .UseSkia()
            .UseHeadless(new AvaloniaHeadlessPlatformOptions { UseHeadlessDrawing = false })
            .AfterPlatformServicesSetup(b =>
            {
                // The previous lifetime is disposed before each fresh one is set.
                _lebenszeit?.Dispose();
                feld.SetValue(b, _lebenszeit = new ClassicDesktopStyleApplicationLifetime());
            });
    }

    /// <summary>Das Hauptfenster, das App beim Start angelegt hat, gezeigt.</summary>
    public static HauptFenster Hauptfenster()
    {
        var fenster = Assert.IsType<HauptFenster>(_lebenszeit!.MainWindow);
        // Clearing drops windows from earlier tests, so AndereFenster sees only the current test's
        // windows.
        Geoeffnet.Clear();
        fenster.Show();
        Dispatcher.UIThread.RunJobs();
        return fenster;
    }

    /// <summary>Fenster außer dem Hauptfenster, etwa eine Fehlermeldung.</summary>
    public static string?[] AndereFenster() => Geoeffnet.Where(w => w is not HauptFenster)
        .Select(w => (w.Content as Panel)?.Children.OfType<TextBlock>().FirstOrDefault()?.Text ?? w.Title).ToArray();

    /// <summary>Ein Menüpunkt, wie angeklickt.</summary>
    public static void Waehlen(HauptFenster f, string tag)
    {
        var menue = f.FindControl<ListBox>("Menue")!;
        // First throws if no menu point carries the tag.
        menue.SelectedItem = menue.Items.OfType<ListBoxItem>().First(i => (string?)i.Tag == tag);
        Dispatcher.UIThread.RunJobs();
    }
}
