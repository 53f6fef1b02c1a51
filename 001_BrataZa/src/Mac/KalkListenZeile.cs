/*
 * Wraps a Kalkulation as a list row that shows its title, the customer name or "", and the
 * end-customer gross. The gross is recalculated on every read and shown in German format without
 * decimals.
 */
using BrataZa.Core.Dienste;
using BrataZa.Core.Modelle;

namespace BrataZa.Mac;

public record KalkListenZeile(Kalkulation Kalk)
{
    private static readonly System.Globalization.CultureInfo De = new("de-DE");

    public string Titel => Kalk.Titel;
    public string Kunde => Kalk.Kunde?.Anzeigename ?? "";

    /// <summary>Endkunden-Brutto der Kalkulation, ohne Nachkommastellen.</summary>
    public string Brutto => KalkulationDienst.Rechnen(Kalk).EndkundeBrutto.ToString("N0", De) + " €";
}
