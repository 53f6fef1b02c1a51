/*
 * Wraps a calculation as a list row with a one-line title, short label, customer name and
 * end-customer gross amount.
 */
using BrataZa.Core.Dienste;
using BrataZa.Core.Modelle;

namespace BrataZa.App.Seiten
{
    /// <summary>Eine Zeile der Kalkulationsliste.</summary>
    public record KalkZeile(Kalkulation Kalk)
    {
        public string Titel => Kalk.Titel.ToListenText();
        /// <summary>
        /// Id 0 shows "Entwurf"; otherwise Id 12 gives "Kalk. 12, " plus the date as dd.MM.yyyy.
        /// </summary>
        public string Kurz => Kalk.Id == 0
            ? "Entwurf"
            : $"Kalk. {Kalk.Id}, {Kalk.Datum:dd.MM.yyyy}";
        public string Kunde => Kalk.Kunde?.Anzeigename ?? "";
        /// <summary>
        /// Calls KalkulationDienst.Rechnen again on every read; the result is not stored.
        /// </summary>
        public decimal Brutto => KalkulationDienst.Rechnen(Kalk).EndkundeBrutto;
    }

    public static class Listentext
    {
        /// <summary>Ein mehrzeiliger Text auf einer Zeile, für Listen.</summary>
        public static string ToListenText(this string text) => text.ReplaceLineEndings(" ");
    }
}
