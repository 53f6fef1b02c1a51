/*
 * Helper members of the BelegSeite page: they look up a Beleg number by id in App.Db, append label
 * and amount rows to the Summen grid and put the Positionen grid into edit mode on its third
 * column.
 */
using System.Globalization;
using System.Linq;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using BrataZa.Core.Modelle;

namespace BrataZa.Mac;

public partial class BelegSeite : UserControl
{
    /// <summary>
    /// N2 in German culture uses a comma for decimals and a dot for thousands, so 1234.5 becomes
    /// "1.234,50 €".
    /// </summary>
    private static readonly CultureInfo De = new("de-DE");

    /// <summary>Aufruf nach dem Einblenden — setzt den Fokus in den Suchkasten.</summary>
    private void Fokussieren() => Filter.Focus();

    /// <summary>
    /// Returns null when id is null or when no Beleg has that id.
    /// </summary>
    internal static string? BelegNachNr(int? id)
        => id is { } i
            ? App.Db.Belege.Where(x => x.Id == i).Select(x => x.Nummer).FirstOrDefault()
            : null;

    private void Summe(string text, decimal betrag, bool fett = false)
    {
        // The row count before adding is the index of the new row, so each call stacks below the
        // previous rows.
        int zeile = Summen.RowDefinitions.Count;
        Summen.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
        var bezeichnung = new TextBlock
        {
            Text = text,
            Margin = new Avalonia.Thickness(0, 2, 12, 2),
            FontWeight = fett ? FontWeight.SemiBold : FontWeight.Normal,
        };
        var wert = new TextBlock
        {
            Text = betrag.ToString("N2", De) + " €",
            Margin = new Avalonia.Thickness(0, 2),
            HorizontalAlignment = HorizontalAlignment.Right,
            FontWeight = fett ? FontWeight.SemiBold : FontWeight.Normal,
            FontSize = fett ? 16 : 14,
        };
        Grid.SetRow(bezeichnung, zeile);
        Grid.SetRow(wert, zeile);
        // The label stays in the default column 0, and the amount goes right-aligned into column
        // 1.
        Grid.SetColumn(wert, 1);
        Summen.Children.Add(bezeichnung);
        Summen.Children.Add(wert);
    }

    /// <summary>
    /// Beschreibung auf der aktuellen Zeile öffnen und tippen — die Spalte wird zuerst
    /// auf die aktuelle Zeile gestellt, sonst landet der Tipper nicht im Beschreibungsfeld.
    /// </summary>
    private void PositionBeschreibungOeffnen()
    {
        // Without a selected row, editing is skipped.
        if (Positionen.SelectedItem is null) return;
        Positionen.CurrentColumn = Positionen.Columns[2];
        Positionen.Focus();
        Positionen.BeginEdit();
    }
}
