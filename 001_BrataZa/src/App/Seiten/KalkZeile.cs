using BrataZa.Core.Dienste;
using BrataZa.Core.Modelle;

namespace BrataZa.App.Seiten
{
    public record KalkZeile(Kalkulation Kalk)
    {
        /// <summary>
        /// Empty string when the calculation has no customer.
        /// </summary>
        public string Kunde => Kalk.Kunde?.Anzeigename ?? "";
        /// <summary>
        /// Runs the calculation again on every read; nothing is cached.
        /// </summary>
        public decimal Brutto => KalkulationDienst.Rechnen(Kalk).EndkundeBrutto;
    }
}
