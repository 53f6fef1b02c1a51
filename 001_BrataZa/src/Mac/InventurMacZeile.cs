/*
 * Wraps an inventory row for a table, turning its quantities and values into German-formatted text
 * and writing edits of the counted quantity back to the row. Each change event of the wrapped row
 * is raised again as changes of the counted-quantity text and both value texts, so bound cells
 * refresh.
 */
using System.ComponentModel;
using System.Globalization;
using BrataZa.Core.Dienste;

namespace BrataZa.Mac;

/// <summary>Eine Inventur-Zeile fur die Tabelle — Anzeige-Texte und die gezählte Menge.
/// Der Schreib-Weg ist <see cref="GezaehltText"/>.</summary>
public sealed class InventurMacZeile : INotifyPropertyChanged
{
    /// <summary>
    /// A fixed culture keeps the output independent of the machine's settings; for example, 1234.5
    /// with "#,##0.###" gives "1.234,5".
    /// </summary>
    private static readonly CultureInfo De = new("de-DE");

    public InventurMacZeile(InventurZeile zeile)
    {
        Zeile = zeile;
        // Any property change on the row raises all three notifications, whichever property it
        // was.
        zeile.PropertyChanged += (_, _) =>
        {
            foreach (string eigenschaft in new[] { nameof(GezaehltText), nameof(WarenwertText), nameof(WertVerkaufText) })
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(eigenschaft));
        };
    }

    public InventurZeile Zeile { get; }

    public string Nummer => Zeile.Artikel.Artikelnummer;
    public string Bezeichnung => Zeile.Artikel.Bezeichnung;
    public string Warengruppe => Zeile.Warengruppe;
    public string Einheit => Zeile.Artikel.Einheit;
    public string BestandText => Zeile.Bestand is { } b ? b.ToString("#,##0.###", De) : "";
    public string EinstandText => Zeile.EinstandText;
    public string EinkaufText => Zeile.EinkaufText;
    public string BewertungText => Zeile.BewertungText;
    public string WarenwertText => Zeile.WertEinkauf.ToString("N2", De) + " €";
    public string VerkaufText => Zeile.Verkauf.ToString("N2", De) + " €";
    public string WertVerkaufText => Zeile.WertVerkauf.ToString("N2", De) + " €";

    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>Die gezählte Menge als Text — oder leer. Negative Eingaben werden
    /// verworfen.</summary>
    public string GezaehltText
    {
        get => Zeile.Gezaehlt is { } g ? g.ToString("#,##0.###", De) : "";
        set
        {
            // Unparsable or negative text yields null, which clears the count.
            decimal? wert = PositionZeile.Zahl(value) is { } z && z >= 0 ? z : null;
            // An unchanged value raises no row event, so the text is notified directly and the
            // cell shows the normalised form, e.g. "5,0" becomes "5".
            if (wert != Zeile.Gezaehlt) Zeile.Gezaehlt = wert;
            else PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(GezaehltText)));
        }
    }
}
