using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using BrataZa.Core.Dienste;
using BrataZa.Core.Modelle;

namespace BrataZa.App.Seiten
{
    public sealed class ZertifikatMetallZeile : GutachtenZeile
    {
        private string _gewichtText;

        /// <summary>
        /// A weight of zero or less counts as unknown and starts as an empty box rather than "0".
        /// </summary>
        public ZertifikatMetallZeile(ZertifikatMetall m, Action geaendert) : base(geaendert)
        {
            Modell = m;
            _gewichtText = m.Gewicht > 0 ? m.Gewicht.ToString("0.###", De) : "";
        }

        public ZertifikatMetall Modell { get; }

        public IReadOnlyList<string> Metalle => GutachtenDienst.Metalle;

        public string Metall
        {
            get => Modell.Metall;
            set
            {
                if (value == null || value == Modell.Metall) return;
                Modell.Metall = value;
                // Die Feinheitsstufe gleich mit einstellen, damit die Zeile fertig ist.
                Modell.Promille = GutachtenDienst.StandardPromille(value);
                // The alloy list and selected alloy depend on the metal, so both are refreshed
                // with it.
                Geaendert(nameof(Metall), nameof(Legierungen), nameof(Legierung));
            }
        }

        public IReadOnlyList<Legierung> Legierungen => GutachtenDienst.Legierungen(Modell.Metall);

        public Legierung Legierung
        {
            // Null when the stored fineness matches no alloy of the current metal, leaving the
            // choice empty.
            get => Legierungen.FirstOrDefault(l => l.Promille == Modell.Promille);
            set
            {
                if (value == null || value.Promille == Modell.Promille) return;
                Modell.Promille = value.Promille;
                Geaendert(nameof(Legierung));
            }
        }

        public string GewichtText
        {
            get => _gewichtText;
            set
            {
                // The raw text is kept as typed so the box doesn't jump while editing; only the
                // model gets the parsed value.
                _gewichtText = value;
                // Unparsable, zero or negative input stores 0, the same "unknown" value the
                // constructor shows as empty.
                Modell.Gewicht = Zahl(value) is decimal z && z > 0 ? z : 0;
                Geaendert(nameof(GewichtText));
            }
        }
    }

    // Eine Gutachten-Zeile für einen Stein. Zahl und Karat können leer sein (unbekannt bleibt weg).
    public sealed class ZertifikatSteinZeile : GutachtenZeile
    {
        private static readonly CultureInfo DeC = CultureInfo.GetCultureInfo("de-DE");
        private string _anzahl;
        private string _karat;

        public ZertifikatSteinZeile(ZertifikatStein s, Action geaendert) : base(geaendert)
        {
            Modell = s;
            _anzahl = s.Anzahl > 0 ? s.Anzahl.ToString(DeC) : "";
            // Three decimals at most, always at least two, e.g. 0.5 shows as "0,50" and 1.255 as
            // "1,255".
            _karat = s.Karat is decimal k && k > 0 ? k.ToString("0.00#", DeC) : "";
        }

        public ZertifikatStein Modell { get; }

        public IReadOnlyList<string> Steinarten => GutachtenDienst.Steinarten;
        public IReadOnlyList<string> Schliffe => GutachtenDienst.Schliffe;
        public IReadOnlyList<string> Farben => GutachtenDienst.Farben;
        public IReadOnlyList<string> Reinheiten => GutachtenDienst.Reinheiten;

        public string AnzahlText
        {
            get => _anzahl;
            set
            {
                _anzahl = value;
                // Anything not a whole number above zero stores 0, meaning the count is left off.
                Modell.Anzahl = int.TryParse(value.Trim(), out int z) && z > 0 ? z : 0;
                Geaendert(nameof(AnzahlText));
            }
        }

        public string KaratText
        {
            get => _karat;
            set
            {
                _karat = value;
                // Unlike weight, an unknown carat is stored as null rather than 0.
                Modell.Karat = Zahl(value) is decimal z && z > 0 ? z : (decimal?)null;
                Geaendert(nameof(KaratText));
            }
        }

        /// <summary>
        /// A null from the bound selection is stored as an empty string, so the model never holds
        /// null here.
        /// </summary>
        public string Steinart { get => Modell.Steinart; set { Modell.Steinart = value ?? ""; Geaendert(nameof(Steinart)); } }
        public string Schliff { get => Modell.Schliff; set { Modell.Schliff = value ?? ""; Geaendert(nameof(Schliff)); } }
        public string Farbe { get => Modell.Farbe; set { Modell.Farbe = value ?? ""; Geaendert(nameof(Farbe)); } }
        public string Reinheit { get => Modell.Reinheit; set { Modell.Reinheit = value ?? ""; Geaendert(nameof(Reinheit)); } }
        public string Bemerkung { get => Modell.Bemerkung; set { Modell.Bemerkung = value ?? ""; Geaendert(nameof(Bemerkung)); } }
    }

    // Eine Zeile im Reiter "Zertifikate".
    public sealed record ZertifikatListenEintrag(int Id, string Nummer, string Datum, string Bezeichnung,
        string Material, string Name, string Rechnung);
}
