using System.Runtime.CompilerServices;
using System.Text.Json;
using Avalonia.Controls;
using Avalonia.VisualTree;

namespace BrataZa.Mac;

/// <summary>Merkt sich die Breiten der Tabellenspalten, die man zurechtgezogen hat, und stellt sie beim
/// nächsten Öffnen wieder her. Schlüssel: Typ des umgebenden Fensters bzw. UserControls und Name der
/// Tabelle; je Spalte ihre Überschrift.</summary>
public static class SpaltenMac
{
    /// <summary>
    /// Loaded from the file once and then kept in memory. Later changes are written out from here.
    /// </summary>
    static Dictionary<string, Dictionary<string, double>>? _alle;
    static string Datei => Path.Combine(App.Datenordner, "spalten.json");

    // Die Breiten, mit denen die Tabelle gebaut wurde; nur Abweichungen davon werden gemerkt.
    static readonly ConditionalWeakTable<DataGrid, Dictionary<DataGridColumn, double>> Vorgaben = new();

    public static void Einschalten()
    {
        // Class handlers reach every DataGrid in the app without any setup per table.
        Control.LoadedEvent.AddClassHandler<DataGrid>((g, _) => Anwenden(g));
        Control.UnloadedEvent.AddClassHandler<DataGrid>((g, _) => Merken(g));
    }

    static Dictionary<string, Dictionary<string, double>> Alle()
    {
        if (_alle != null) return _alle;
        try
        {
            _alle = File.Exists(Datei)
                ? JsonSerializer.Deserialize<Dictionary<string, Dictionary<string, double>>>(File.ReadAllText(Datei))
                : null;
        }
        catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException) { }
        // A missing or unreadable file, or one holding JSON null, starts an empty set.
        return _alle ??= new();
    }

    static string? Schluessel(DataGrid g)
    {
        if (string.IsNullOrEmpty(g.Name)) return null;
        var wurzel = g.GetVisualAncestors().FirstOrDefault(v => v is UserControl or Window);
        // The key is "<type name>.<grid name>", so all instances of the same control type share
        // one set of widths.
        return wurzel == null ? null : $"{wurzel.GetType().Name}.{g.Name}";
    }

    static void Anwenden(DataGrid g)
    {
        if (Schluessel(g) is not { } k) return;
        // Defaults are taken only at the first load of a grid. Non-fixed widths are stored as NaN,
        // so a later fixed width on such a column never equals its default and is kept.
        if (!Vorgaben.TryGetValue(g, out _))
            Vorgaben.Add(g, g.Columns.ToDictionary(c => c, c => c.Width.IsAbsolute ? c.Width.Value : double.NaN));
        if (!Alle().TryGetValue(k, out var breiten)) return;
        foreach (var spalte in g.Columns)
            if (spalte.Header is string h && breiten.TryGetValue(h, out var b) && b > 10)
                spalte.Width = new DataGridLength(b);
    }

    static void Merken(DataGrid g)
    {
        if (Schluessel(g) is not { } k || !Vorgaben.TryGetValue(g, out var vorgaben)) return;
        var geaendert = false;
        foreach (var spalte in g.Columns)
        {
            // Nur feste Breiten, die von der Vorgabe abweichen oder schon gemerkt sind.
            if (spalte.Header is not string h || !spalte.Width.IsAbsolute || !vorgaben.TryGetValue(spalte, out var vorgabe)) continue;
            // Rounded to whole units, e.g. 123.6 becomes 124.
            var breite = Math.Round(spalte.Width.Value);
            var gemerkt = Alle().TryGetValue(k, out var alt) && alt.ContainsKey(h);
            if (breite == Math.Round(vorgabe) && !gemerkt) continue;
            if (alt == null) Alle()[k] = alt = new();
            if (gemerkt && alt[h] == breite) continue;
            alt[h] = breite;
            geaendert = true;
        }
        // Im Selbsttest nicht auf die Platte schreiben; ein Schreibfehler kostet nur die Breiten.
        if (!geaendert || App.Selbsttest) return;
        try { File.WriteAllText(Datei, JsonSerializer.Serialize(_alle)); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }
}
