using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;

namespace BrataZa.App;

/// <summary>
/// Spaltenbreiten und -reihenfolge der Tabellen merken: Was die Leute in ihren eigenen Listen
/// zurechtziehen, soll beim nächsten Öffnen wieder da stehen. Gilt für jede benannte DataGrid; der
/// Schlüssel setzt sich aus Typname des umgebenden Fensters oder Steuerelements, „.Tag“ des Fensters
/// und Name des DataGrid zusammen. Die Breiten kommen in „spalten.json“ im Datenordner zusammen.
/// </summary>
public static class Spaltenbreiten
{
    /// <summary>
    /// Gibt einer Spalte einen eigenen Merknamen, unabhängig von ihrer Überschrift.
    /// </summary>
    public static void SchluesselSetzen(DataGridColumn spalte, string name)
        => spalte.SetValue(SchluesselProperty, name);

    /// <summary>Der Merkname einer Spalte: eigener Schlüssel, sonst Überschrift, sonst ihre Position.</summary>
    private static string SpaltenName(DataGridColumn spalte, DataGrid grid)
    {
        if (spalte.GetValue(SchluesselProperty) is not string s || s == "")
        {
            // Fallback order is custom key, then string header, then TextBlock header text, then
            // position such as "#2". A position key moves if columns are inserted before it.
            if (spalte.Header is not string h || h == "") return spalte.Header is TextBlock { Text: { } t } && t != "" ? t : $"#{grid.Columns.IndexOf(spalte)}";
            return h;
        }
        return s;
    }

    /// <summary>Zu einer Spalte passende Breite suchen: zuerst unter ihrem Merknamen, sonst unter ihrer Überschrift.</summary>
    private static bool Finden(Dictionary<string, double> werte, DataGridColumn spalte, DataGrid grid, out double wert)
    {
        if (werte.TryGetValue(SpaltenName(spalte, grid), out wert)) return true;
        // A second lookup by header still finds widths that were saved under the header before the
        // column got a custom key.
        return spalte.Header is string h && h != "" && werte.TryGetValue(h, out wert);
    }

    /// <summary>Der eigene Merkname einer Spalte.</summary>
    public static readonly DependencyProperty SchluesselProperty =
        DependencyProperty.RegisterAttached("Schluessel", typeof(string), typeof(Spaltenbreiten));

    /// <summary>
    /// Stops events from being wired up twice when Loaded fires again for a grid that re-enters the
    /// visual tree.
    /// </summary>
    private static readonly HashSet<DataGrid> Beobachtet = new();
    /// <summary>Die festen Breiten, mit denen das Fenster die Tabelle gebaut hat.</summary>
    private static readonly Dictionary<DataGrid, Dictionary<DataGridColumn, double>> Vorgaben = new();

    public static void Einschalten()
    {
        // Grids still listed in Vorgaben when the program exits are saved here as well.
        Application.Current.Exit += (_, _) => AlleSichern();
        // A class handler, so it runs for every DataGrid in the program. Anwenden then skips grids
        // without a name or enclosing window or control.
        EventManager.RegisterClassHandler(typeof(DataGrid), FrameworkElement.LoadedEvent,
            new RoutedEventHandler((s, _) => Anwenden((DataGrid)s)));
        EventManager.RegisterClassHandler(typeof(DataGridColumnHeader), Thumb.DragStartedEvent,
            new DragStartedEventHandler((s, e) =>
            {
                if (s is not DataGridColumnHeader kopf || kopf.Column is not { } spalte || Tabelle(kopf) is not {} grid) return;
                // The left gripper of a header resizes the visible column before it, so the target
                // switches to that neighbour. If there is none, it stays the header's own column.
                if (e.OriginalSource is Thumb { Name: "PART_LeftHeaderGripper" })
                    spalte = grid.Columns.Where(c => c.Visibility == Visibility.Visible && c.DisplayIndex < spalte.DisplayIndex).OrderByDescending(c => c.DisplayIndex).FirstOrDefault() ?? spalte;
                // Lifts any fixed maximum width so the drag is not capped.
                spalte.MaxWidth = double.PositiveInfinity;
            }), true);
        EventManager.RegisterClassHandler(typeof(DataGridColumnHeader), Thumb.DragCompletedEvent,
            new DragCompletedEventHandler((s, e) =>
            {
                if (s is not DataGridColumnHeader kopf || kopf.Column is not { } spalte || Tabelle(kopf) is not {} grid) return;
                if (e.OriginalSource is Thumb { Name: "PART_LeftHeaderGripper" })
                    spalte = grid.Columns.Where(c => c.Visibility == Visibility.Visible && c.DisplayIndex < spalte.DisplayIndex).OrderByDescending(c => c.DisplayIndex).FirstOrDefault() ?? spalte;
                Merken(grid, spalte);
            }), true);
        // A drag can end on button-up or on lost capture, so both are handled. Saving twice is
        // harmless.
        EventManager.RegisterClassHandler(typeof(DataGridColumnHeader), UIElement.MouseLeftButtonUpEvent,
            new MouseButtonEventHandler((s, _) => NachZiehenMerken(s as DependencyObject)), true);
        EventManager.RegisterClassHandler(typeof(DataGridColumnHeader), Mouse.LostMouseCaptureEvent,
            new MouseEventHandler((s, _) => NachZiehenMerken(s as DependencyObject)), true);
    }

    /// <summary>Sichert beim Schließen noch einmal alle offenen Tabellen.</summary>
    public static void AlleSichern()
    {
        foreach (var (grid, vorgaben) in Vorgaben.ToList())
            try { AllesMerken(grid, vorgaben); }
            catch (InvalidOperationException) { } // Das Schließen des Programms soll daran nicht scheitern.
    }

    /// <summary>
    /// Nach dem Loslassen am Spaltenkopf Breiten und Reihenfolge merken – erst, wenn die Tabelle ihr
    /// Layout nachgezogen hat.
    /// </summary>
    private static void NachZiehenMerken(DependencyObject? kopf)
    {
        if (Tabelle(kopf) is not { } grid) return;
        // Background priority runs after the layout pass, so DisplayIndex and the widths are final
        // when they are read.
        grid.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Background, () =>
        {
            // A grid without recorded defaults gets only its column order saved.
            if (Vorgaben.TryGetValue(grid, out var vorgaben)) AllesMerken(grid, vorgaben);
            else ReihenfolgeMerken(grid);
        });
    }

    /// <summary>Die DataGrid, zu der d gehört: d selbst oder der nächste Vorfahre, der eine DataGrid ist.</summary>
    private static DataGrid? Tabelle(DependencyObject? d)
    {
        for (; d != null; d = VisualTreeHelper.GetParent(d))
            if (d is DataGrid t) return t;
        return null;
    }

    private static string? Schluessel(DataGrid grid)
    {
        if (string.IsNullOrEmpty(grid.Name)) return null; // Ohne Namen lässt sich die Tabelle nicht wiedererkennen.
        var it = Schicht(grid);
        if (it == null) return null;
        // Mehrere Fenster desselben Typs unterscheidet ihr Tag.
        var art = it is Window f && f.Tag is string a && a != "" ? $".{a}" : "";
        return $"{it.GetType().Name}{art}.{grid.Name}";
    }

    private static FrameworkElement? Schicht(DependencyObject d)
    {
        while (d != null)
        {
            if (d is UserControl or Window) return (FrameworkElement)d;
            // Falls back to the logical parent for elements that have no visual parent.
            d = VisualTreeHelper.GetParent(d) ?? LogicalTreeHelper.GetParent(d);
        }
        return null;
    }

    private static Dictionary<string, Dictionary<string, double>>? _alle;
    private static string Datei => Path.Combine(App.Datenordner, "spalten.json");

    private static Dictionary<string, Dictionary<string, double>> Alle()
    {
        if (_alle != null) return _alle;
        // An unreadable or corrupt file gives an empty set. The result is cached, so the file is
        // read only once and every save rewrites it from memory.
        try { _alle = File.Exists(Datei) ? JsonSerializer.Deserialize<Dictionary<string, Dictionary<string, double>>>(File.ReadAllText(Datei)) : null; }
        catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException) { }
        return _alle ?? (_alle = new());
    }

    private static void Anwenden(DataGrid grid)
    {
        if (Schluessel(grid) is not { } k) return;
        if (Beobachtet.Add(grid))
        {
            // Die festen Breiten, mit denen das Fenster die Tabelle baut – die Vorgabe, gegen die später geprüft wird.
            var vorgaben = grid.Columns.ToDictionary(c => c, c => c.Width.IsAbsolute ? c.Width.Value : double.NaN);
            Vorgaben[grid] = vorgaben;
            grid.ColumnReordered += (_, _) => ReihenfolgeMerken(grid);
            // Saves the last state and drops the references held in Beobachtet and Vorgaben.
            grid.Unloaded += (_, _) => { Beobachtet.Remove(grid); Vorgaben.Remove(grid); AllesMerken(grid, vorgaben); };
        }
        if (Alle().TryGetValue(k, out var spalten))
            foreach (var spalte in grid.Columns)
                // Mit einer noch fest in der XAML eingetragenen Maximalbreite bliebe die Spalte gekappt: Die Einschränkung vorher lösen.
                if (Finden(spalten, spalte, grid, out var breite) && breite >= spalte.MinWidth && breite > 10)
                {
                    spalte.MaxWidth = double.PositiveInfinity;
                    spalte.Width = new DataGridLength(breite);
                }
        if (Alle().TryGetValue(k + "|Reihenfolge", out var reihe))
        {
            // Columns without a stored position sort after all known ones in their built order.
            // For example, saved {A:1, B:0} plus a new C at index 2 gives B, A, C, because C sorts
            // as 1002.
            var geordnet = grid.Columns.OrderBy(c => Finden(reihe, c, grid, out var o) ? o : 1000 + grid.Columns.IndexOf(c)).ToList();
            for (var i = 0; i < geordnet.Count; i++)
                if (geordnet[i].DisplayIndex != i) geordnet[i].DisplayIndex = i;
        }
    }

    /// <summary>Gemerkte Breiten und Reihenfolge erneut auf eine schon gebaute Tabelle anwenden.</summary>
    public static void Wiederherstellen(DataGrid grid) => Anwenden(grid);

    public static void ReihenfolgeSichern(DataGrid grid) => ReihenfolgeMerken(grid);

    /// <summary>Die aktuelle Reihenfolge merken, auch ohne Breitenänderung.</summary>
    private static void ReihenfolgeMerken(DataGrid grid)
    {
        if (Schluessel(grid) is not { } k) return;
        var reihe = new Dictionary<string, double>();
        // If two columns share a name, TryAdd keeps only the first one's index.
        foreach (var spalte in grid.Columns) reihe.TryAdd(SpaltenName(spalte, grid), spalte.DisplayIndex);
        Alle()[k + "|Reihenfolge"] = reihe;
        Speichern();
    }

    /// <summary>Einen nicht tabellenbezogenen Zahlenwert aus demselben Datensatz lesen.</summary>
    public static double? Wert(string name)
        => Alle().TryGetValue("Teilungen", out var w) && w.TryGetValue(name, out var wert) ? wert : null;

    /// <summary>Einen solchen Zahlenwert unter „Teilungen“ setzen und speichern.</summary>
    public static void WertMerken(string name, double wert)
    {
        // After Alle() has run, _alle is never null.
        if (!Alle().TryGetValue("Teilungen", out var w)) _alle!["Teilungen"] = w = new();
        w[name] = wert;
        Speichern();
    }

    private static void Speichern()
    {
        // Write errors are swallowed, so the values stay in memory and a later save can still
        // write them.
        try { File.WriteAllText(Datei, JsonSerializer.Serialize(_alle)); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }

    /// <summary>Breite und Reihenfolge aller Spalten in einem Zug merken; gespeichert wird nur, wenn sich etwas geändert hat.</summary>
    private static void AllesMerken(DataGrid grid, Dictionary<DataGridColumn, double> vorgaben)
    {
        if (Schluessel(grid) is not { } k) return;
        var reihe = new Dictionary<string, double>();
        var geaendert = false;
        foreach (var spalte in grid.Columns) reihe.TryAdd(SpaltenName(spalte, grid), spalte.DisplayIndex);
        // With no saved order, the order is stored only if it differs from 0, 1, 2 … in column
        // order.
        if (!Alle().TryGetValue(k + "|Reihenfolge", out var bisher)
                ? reihe.Values.Select((v, i) => v != i).Any(x => x)
                : reihe.Count != bisher.Count || reihe.Any(r => !bisher.TryGetValue(r.Key, out var o) || o != r.Value))
            { Alle()[k + "|Reihenfolge"] = reihe; geaendert = true; }
        foreach (var spalte in grid.Columns)
            // Nur feste, sichtbar gemessene Breiten, die von der Vorgabe abweichen oder schon gemerkt sind.
            if (spalte.Width.IsAbsolute && spalte.ActualWidth > 10 && vorgaben.TryGetValue(spalte, out var vorgabe))
            {
                var measured = Math.Round(spalte.Width.Value);
                // Once a width has been saved, it is kept up to date, even when it returns to the
                // default.
                if (measured != Math.Round(vorgabe) || (Alle().TryGetValue(k, out var geh) && geh.ContainsKey(SpaltenName(spalte, grid))))
                {
                    if (!Alle().TryGetValue(k, out var alt)) _alle![k] = alt = new();
                    var neu = measured;
                    if (!alt.TryGetValue(SpaltenName(spalte, grid), out var alte) || alte != neu)
                    { alt[SpaltenName(spalte, grid)] = neu; geaendert = true; }
                }
            }
        if (geaendert) Speichern();
    }

    private static void Merken(DataGrid grid, DataGridColumn spalte)
    {
        if (Schluessel(grid) is not { } k) return;
        if (!Alle().TryGetValue(k, out var spalten)) _alle![k] = spalten = new();
        // Stores the rounded measured width right after a drag, with no comparison against the
        // default.
        spalten[SpaltenName(spalte, grid)] = Math.Round(spalte.ActualWidth);
        Speichern();
    }
}
