using System.IO;
using System.Text.Json;
using System.Windows;
using BrataZa.Core.Daten;

namespace BrataZa.App;

/// <summary>
/// Merkt sich (in einer Datei neben der Datenbank), auf welchem Platz ein Fenster
/// zuletzt stand, und stellt ihn beim nächsten Öffnen wieder her.
/// </summary>
/// <remarks>
/// Das Hauptfenster steht unter "Hauptfenster"; weitere Fenster merken sich ihren
/// Platz unter eigenem Namen (<see cref="Begleiten"/>). Maximiert wird nur ein
/// Fenster, das selbst in der Größe geändert werden darf.
/// </remarks>
public static class Fensterplatz
{
    /// <summary>
    /// Key under which the main window's place is stored, and the key a single-place file from the
    /// old layout is filed under when read.
    /// </summary>
    private const string Haupt = "Hauptfenster";

    private sealed record Platz(double Links, double Oben, double Breite, double Hoehe, bool Maximiert);

    private static string Datei => Path.Combine(
        Path.GetDirectoryName(BrataZaDb.StandardPfad())!, "fenster.json");

    /// <summary>Stellt den zuletzt gemerkten Platz des Hauptfensters wieder her.</summary>
    public static void Wiederherstellen(Window fenster) => Wiederherstellen(fenster, Haupt);

    /// <summary>Merkt sich den Platz des Hauptfensters sofort (z.B. beim Schließen).</summary>
    public static void Merken(Window fenster) => Merken(fenster, Haupt);

    /// <summary>
    /// Stellt stattdessen den des Fensters unter <paramref name="name"/> wieder her
    /// und merkt ihn sich beim Schließen.
    /// </summary>
    public static void Begleiten(Window fenster, string name)
    {
        // Restore runs before the Closing handler is attached, so nothing is written while the
        // window is still being placed.
        Wiederherstellen(fenster, name);
        fenster.Closing += (_, _) => Merken(fenster, name);
    }

    /// <summary>
    /// Reads every stored place by name. A missing, unreadable or corrupt file yields an empty
    /// table, so the window keeps its default place.
    /// </summary>
    private static Dictionary<string, Platz> Lesen()
    {
        try
        {
            if (!File.Exists(Datei))
                return new Dictionary<string, Platz>();
            var daten = File.ReadAllText(Datei);
            try
            {
                // A JSON null deserializes to null, which is replaced by an empty table so callers
                // never get null.
                return JsonSerializer.Deserialize<Dictionary<string, Platz>>(daten) ?? new();
            }
            catch (JsonException)
            {
                // Früher: ein einziger Platz statt einer Tabelle nach Name.
                var alt = JsonSerializer.Deserialize<Platz>(daten);
                // A single place from the old layout is kept under the main window's key, so other
                // windows find nothing and stay where they are.
                return alt == null ? new() : new() { [Haupt] = alt };
            }
        }
        catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException)
        {
            return new();
        }
    }

    private static void Wiederherstellen(Window fenster, string name)
    {
        if (!Lesen().TryGetValue(name, out var alt))
            return;

        // Plausibilitätsprüfung: unsinnige Werte ignorieren
        if (alt.Breite < fenster.MinWidth || alt.Hoehe < fenster.MinHeight)
            return;
        // At least 100 units of the window must be horizontally inside the virtual screen, and the
        // top edge must lie within it (10 above to 50 below), so the title bar can still be
        // grabbed across all monitors.
        if (alt.Links + 100 < SystemParameters.VirtualScreenLeft + SystemParameters.VirtualScreenWidth &&
            alt.Links + alt.Breite - 100 > SystemParameters.VirtualScreenLeft &&
            alt.Oben >= SystemParameters.VirtualScreenTop - 10 &&
            alt.Oben + 50 < SystemParameters.VirtualScreenTop + SystemParameters.VirtualScreenHeight)
        {
            // Without Manual, WPF ignores Left and Top and centers the window or uses the default
            // position.
            fenster.WindowStartupLocation = WindowStartupLocation.Manual;
            fenster.Left = alt.Links;
            fenster.Top = alt.Oben;
            // Ein an den Inhalt angepasstes Fenster behält seine eigene Größe.
            if (fenster.SizeToContent == SizeToContent.Manual)
            {
                fenster.Width = alt.Breite;
                fenster.Height = alt.Hoehe;
            }
            if (alt.Maximiert && fenster.ResizeMode is
                ResizeMode.CanResize or ResizeMode.CanResizeWithGrip)
                fenster.WindowState = WindowState.Maximized;
        }
    }

    /// <summary>
    /// Writes back the whole table with only this name replaced, so places of other windows
    /// survive.
    /// </summary>
    private static void Merken(Window fenster, string name)
    {
        try
        {
            // Im Maximierten liefert RestoreBounds den richtigen Platz,
            // der Maximiert-Schalter kommt aber vom Fenster selbst.
            var rand = fenster.WindowState == WindowState.Normal
                ? new Rect(fenster.Left, fenster.Top, fenster.ActualWidth, fenster.ActualHeight)
                : fenster.RestoreBounds;
            // Before the window has been laid out, Left can be NaN. An empty or NaN rectangle
            // would store a place that a later restore cannot use.
            if (rand.IsEmpty || double.IsNaN(rand.Left))
                return;
            var alle = Lesen();
            alle[name] = new Platz(rand.Left, rand.Top, rand.Width, rand.Height,
                fenster.WindowState == WindowState.Maximized);
            File.WriteAllText(Datei, JsonSerializer.Serialize(alle));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
        }
    }
}
