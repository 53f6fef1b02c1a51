/*
 * Wraps one stone of a piece for editing in the stone list. Count, carat and value each keep the
 * raw typed text in their own field and write the parsed number into the model, so partly typed
 * input stays in the box. Every setter writes the model and calls Geaendert, which notifies the
 * binding and triggers the page's recalculation.
 */
using System.Globalization;
using BrataZa.Core.Dienste;
using BrataZa.Core.Modelle;

namespace BrataZa.App.Seiten;

/// <summary>Eine Stein-Position im Bearbeiten-Bereich – dünn über <see cref="GutachtenStein"/>, wie
/// bei den Metallen.</summary>
public sealed class GutachtenSteinZeile : GutachtenZeile
{
    private static readonly CultureInfo DeC = CultureInfo.GetCultureInfo("de-DE");
    private string _anzahl;
    private string _karat;
    private string _wert;

    public GutachtenSteinZeile(GutachtenStein s, Action geaendert) : base(geaendert)
    {
        Modell = s;
        // Zero or missing numbers start as empty boxes. Carat shows two or three decimals, e.g.
        // 0.5 as "0,50".
        _anzahl = s.Anzahl > 0 ? s.Anzahl.ToString(DeC) : "";
        _karat = s.Karat is decimal k && k > 0 ? k.ToString("0.00#", DeC) : "";
        _wert = s.Wert > 0 ? s.Wert.ToString("N2", DeC) : "";
    }

    public GutachtenStein Modell { get; }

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
            // Non-numeric or non-positive input stores 0, e.g. "2a" or "-1".
            Modell.Anzahl = int.TryParse(value.Trim(), out var n) && n > 0 ? n : 0;
            Geaendert(nameof(AnzahlText));
        }
    }

    public string KaratText
    {
        get => _karat;
        set
        {
            _karat = value;
            // Unit text such as "ct" is removed by Zahl first. Zero or unreadable input stores
            // null rather than 0.
            Modell.Karat = Zahl(value) is decimal d && d > 0 ? d : null;
            Geaendert(nameof(KaratText));
        }
    }

    public string WertText
    {
        get => _wert;
        set
        {
            _wert = value;
            // Unlike carat, an empty or invalid value becomes 0.
            Modell.Wert = Zahl(value) is decimal d && d > 0 ? d : 0;
            Geaendert(nameof(WertText));
        }
    }

    // Die Texte gehen gleich ins Modell.
    public string Steinart { get => Modell.Steinart; set { Modell.Steinart = value ?? ""; Geaendert(nameof(Steinart)); } }
    /// <summary>
    /// A null from the binding is stored as an empty string.
    /// </summary>
    public string Schliff { get => Modell.Schliff; set { Modell.Schliff = value ?? ""; Geaendert(nameof(Schliff)); } }
    public string Farbe { get => Modell.Farbe; set { Modell.Farbe = value ?? ""; Geaendert(nameof(Farbe)); } }
    public string Reinheit { get => Modell.Reinheit; set { Modell.Reinheit = value ?? ""; Geaendert(nameof(Reinheit)); } }
    public string Bemerkung { get => Modell.Bemerkung; set { Modell.Bemerkung = value ?? ""; Geaendert(nameof(Bemerkung)); } }
}
