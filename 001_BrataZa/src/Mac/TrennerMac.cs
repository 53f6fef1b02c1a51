using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.Json;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.VisualTree;

namespace BrataZa.Mac;

/// <summary>Merkt sich die Spaltenbreiten der einziehbaren Trenner und stellt sie beim nächsten
/// Öffnen der Maske wieder her. Die Breiten werden als Wert + GridUnitType festgehalten.</summary>
public static class TrennerMac
{
    sealed record Breite(double Wert, GridUnitType Art);
    static Dictionary<string, List<Breite>>? _alle;
    static string Datei => Path.Combine(App.Datenordner, "trenner.json");

    // Die gemerkten Grids. Angemeldet wird pro Grid nur einmal.
    static readonly ConditionalWeakTable<Grid, object> Bekannt = new();

    public static void Einschalten()
    {
        // Loaded auf einem GridSplitter meldet dessen Grid an, sobald es angezeigt wird.
        Control.LoadedEvent.AddClassHandler<GridSplitter>((s, _) => Angemeldet(s));
    }

    static Dictionary<string, List<Breite>> Alle()
    {
        // The file is read once and then cached. An unreadable or broken file gives an empty set,
        // which the next save overwrites.
        if (_alle != null) return _alle;
        try
        {
            _alle = File.Exists(Datei)
                ? JsonSerializer.Deserialize<Dictionary<string, List<Breite>>>(File.ReadAllText(Datei)) ?? new()
                : new();
        }
        catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException) { _alle = new(); }
        return _alle;
    }

    // Schlüssel aus dem Typ des Fensters bzw. UserControls und dem Namen des Grids. Fehlt der Name,
    // zählt die Position unter den Grids mit Trenner.
    static string? Schluessel(Grid g)
    {
        var wurzel = g.GetVisualAncestors().FirstOrDefault(v => v is UserControl or Window);
        if (wurzel == null) return null;
        if (!string.IsNullOrEmpty(g.Name)) return $"{wurzel.GetType().Name}.{g.Name}";
        var treffer = wurzel.GetVisualDescendants().OfType<Grid>()
            .Where(x => x.Children.OfType<GridSplitter>().Any()).ToList();
        // The index follows the order of the visual tree. Another grid with a splitter placed
        // earlier shifts the keys and so loses the remembered widths.
        var zaehler = treffer.IndexOf(g);
        return zaehler < 0 ? null : $"{wurzel.GetType().Name}.Trenner{zaehler + 1}";
    }

    static void Angemeldet(GridSplitter s)
    {
        // Only a splitter placed directly in a grid with at least three columns counts.
        if (s.Parent is not Grid g || g.ColumnDefinitions.Count < 3) return;
        // The weak table does not keep closed grids alive. Several splitters or repeated Loaded
        // events register a grid only once.
        if (Bekannt.TryGetValue(g, out _)) return;
        Bekannt.Add(g, new object());
        MindestbreitenSetzen(g);
        var schluessel = Schluessel(g);
        // Without a key the minimum widths still apply, but nothing is restored or saved.
        if (schluessel == null) return;
        // Remembered widths are used only if the column count still matches. Zero entries keep the
        // width set in the layout.
        if (Alle().TryGetValue(schluessel, out var gemerkt) && gemerkt.Count == g.ColumnDefinitions.Count)
            for (int i = 0; i < gemerkt.Count; i++)
                if (gemerkt[i].Wert > 0)
                    g.ColumnDefinitions[i].Width = new GridLength(gemerkt[i].Wert, gemerkt[i].Art);
        foreach (var trenner in g.Children.OfType<GridSplitter>())
            trenner.DragCompleted += (_, _) => Merken(g, schluessel);
    }

    // Die Mindestbreiten der Zellen auf ihre Spalten übertragen.
    static void MindestbreitenSetzen(Grid g)
    {
        foreach (var kind in g.Children.OfType<Control>())
        {
            if (kind is GridSplitter || Grid.GetColumnSpan(kind) != 1) continue;
            if (double.IsNaN(kind.MinWidth) || kind.MinWidth <= 0) continue;
            // A column index beyond the last column is clamped to the last one.
            var spalte = g.ColumnDefinitions[Math.Min(Grid.GetColumn(kind), g.ColumnDefinitions.Count - 1)];
            // Mindestbreite: Inhalt plus Außenabstand
            double breite = kind.MinWidth + kind.Margin.Left + kind.Margin.Right;
            if (spalte.MinWidth < breite) spalte.MinWidth = breite;
        }
    }

    static void Merken(Grid g, string key)
    {
        Alle()[key] = g.ColumnDefinitions.Select(c =>
            !c.Width.IsStar ? new Breite(c.Width.IsAbsolute ? Math.Round(c.ActualWidth) : 0, c.Width.GridUnitType)
                            : new Breite(Math.Round(Math.Max(1, c.ActualWidth)), GridUnitType.Star)).ToList();
        // A failed write only loses the remembered widths.
        try { Directory.CreateDirectory(App.Datenordner); File.WriteAllText(Datei, JsonSerializer.Serialize(Alle())); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { /* nur Bedienkomfort */ }
    }
}
