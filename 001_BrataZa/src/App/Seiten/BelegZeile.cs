/*
 * Wraps a Beleg for list display with placeholders for an empty number or customer, the town taken
 * from the address, and a status an override can replace.
 */
using System.Linq;
using BrataZa.Core.Dienste;
using BrataZa.Core.Modelle;

namespace BrataZa.App.Seiten;

/// <summary>Eine Zeile der Beleg-, Aufträge- und AB-Listen (Nummer, Kunde und Ort aus dem Beleg genommen).</summary>
public record BelegZeile(Beleg Beleg, string? StatusAnders = null)
{
    public string Nummer => Beleg.Nummer is "" ? "Entwurf" : Beleg.Nummer;
    public string Kunde => Beleg.Kundenname is "" ? "–" : Beleg.Kundenname;
    /// <summary>
    /// Last address line starting with a digit, minus its first word; "12345 Musterstadt" gives
    /// "Musterstadt", "12345" gives "".
    /// </summary>
    public string Ort => Beleg.Anschrift.Split('\n', System.StringSplitOptions.RemoveEmptyEntries)
        .LastOrDefault(z => z.Length > 0 && char.IsDigit(z[0]))?.Split(' ', 2).ElementAtOrDefault(1) ?? "";
    /// <summary>
    /// Numbered drafts show no status.
    /// </summary>
    public string Status => StatusAnders ?? (Beleg.Status == Belegstatus.Entwurf && Beleg.Nummer != "" ? ""
                                             : BelegDienst.StatusText(Beleg));
}
