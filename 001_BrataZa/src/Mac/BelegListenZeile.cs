/*
 * Turns a Beleg into ready-formatted text columns for one list row, and pairs a lookup value with
 * its display text. The row properties read straight from the wrapped Beleg, except Status, which
 * a caller can override.
 */
using System.Linq;
using System.Globalization;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;

namespace BrataZa.Mac;

public record BelegListenZeile(BrataZa.Core.Modelle.Beleg Beleg, string? StatusAnders = null)
{
    public int Id => Beleg.Id;
    public string Nummer => Beleg.Nummer == "" ? "Entwurf" : Beleg.Nummer;
    public string DatumText => Beleg.Datum.ToString("dd.MM.yyyy");
    public string Kundennummer => Beleg.Kundennummer;
    public string Kunde => Beleg.Kundenname == "" ? "–" : Beleg.Kundenname;
    // Ort = Rest der letzten Anschriftzeile, die mit einer Ziffer (Postleitzahl) beginnt
    public string Ort => (Beleg.Anschrift.Split('\n', System.StringSplitOptions.RemoveEmptyEntries)
        .Select(z => z.Trim()).LastOrDefault(z => z.Length > 0 && char.IsDigit(z[0]))?.Split(' ', 2).ElementAtOrDefault(1)) ?? "";
    public string Betreff => Beleg.Betreff;
    /// <summary>
    /// Amounts use German grouping and decimal comma, so 1234.5 becomes "1.234,50 €".
    /// </summary>
    public string Netto => Beleg.SummeNetto.ToString("N2", De) + " €";
    public string Brutto => Beleg.SummeBrutto.ToString("N2", De) + " €";
    public string Kategorie => Beleg.Kategorie;
    // Status: Entwürfe, die schon eine Nummer haben, zeigen keinen Status → leer
    public string Status => StatusAnders ?? (Beleg.Status == BrataZa.Core.Modelle.Belegstatus.Entwurf && Beleg.Nummer != ""
        ? ""
        : BrataZa.Core.Dienste.BelegDienst.StatusText(Beleg));

    /// <summary>
    /// This one culture is shared by all rows, so amounts format the same whatever the machine's
    /// culture is.
    /// </summary>
    private static readonly CultureInfo De = new("de-DE");
}

/// <summary>Eintrag einer Nachschlage-Liste.</summary>
public sealed record AuswahlEintrag(object? Wert, string Text)
{
    /// <summary>
    /// Controls that display an item through ToString show the label instead of the record's
    /// generated member listing.
    /// </summary>
    public override string ToString() => Text;
}
