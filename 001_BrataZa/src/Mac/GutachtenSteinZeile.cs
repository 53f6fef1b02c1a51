/*
 * Wraps one GutachtenStein as an editable row. The count, carat and value fields keep the text
 * exactly as typed and write the parsed number into the model. The choice and remark fields write
 * straight through to the model. Each setter reports the changed property name through the base
 * class's Geaendert, built from the callback given to the constructor.
 */
using System.Globalization;
using BrataZa.Core.Dienste;
using BrataZa.Core.Modelle;

namespace BrataZa.Mac;

/// <summary>
/// Ein Stein des Gutachtens als veränderbare Zeile. Die Steinart bietet die Vorgaben an
/// (GutachtenDienst.Steinarten).
/// </summary>
public sealed class GutachtenSteinZeile : GutachtenZeile
{
    private static readonly CultureInfo DeC = CultureInfo.GetCultureInfo("de-DE");

    private string _anzahl;
    private string _karat;
    private string _wert;

    /// <summary>
    /// Formats the model's numbers as de-DE text; zero or missing values start as an empty field
    /// rather than "0".
    /// </summary>
    public GutachtenSteinZeile(GutachtenStein s, Action geaendert) : base(geaendert)
    {
        Modell = s;
        _anzahl = s.Anzahl > 0 ? s.Anzahl.ToString(DeC) : "";
        // Karat is nullable; for example 1.5 shows as "1,50" with the "0.00#" format.
        _karat = s.Karat is { } k && k > 0 ? k.ToString("0.00#", DeC) : "";
        _wert = s.Wert > 0 ? s.Wert.ToString("N2", DeC) : "";
    }

    public GutachtenStein Modell { get; }

    public IReadOnlyList<string> Steinarten => GutachtenDienst.Steinarten;
    public IReadOnlyList<string> Schliffe => GutachtenDienst.Schliffe;
    public IReadOnlyList<string> Farben => GutachtenDienst.Farben;
    public IReadOnlyList<string> Reinheiten => GutachtenDienst.Reinheiten;

    /// <summary>Die Anzahl im freien Eingabefeld; ohne gültige Zahl wird sie 0.</summary>
    public string AnzahlText
    {
        get => _anzahl;
        // The text is trimmed and parsed with int.TryParse; "abc", "-2" or "0" all store 0, while
        // the field keeps the typed text.
        set { _anzahl = value ?? ""; Modell.Anzahl = int.TryParse(_anzahl.Trim(), out var n) && n > 0 ? n : 0; Geaendert(nameof(AnzahlText)); }
    }

    public string KaratText
    {
        get => _karat;
        // Unlike count and value, an unparsable or non-positive carat entry stores null, not 0.
        set { _karat = value ?? ""; Modell.Karat = Zahl(value) is { } n && n > 0 ? n : null; Geaendert(nameof(KaratText)); }
    }

    public string WertText
    {
        get => _wert;
        set { _wert = value ?? ""; Modell.Wert = Zahl(value) is { } n && n > 0 ? n : 0; Geaendert(nameof(WertText)); }
    }

    public string Steinart
    {
        get => Modell.Steinart;
        // Null counts as an empty string, and a change is reported only when the value really
        // differs.
        set { if ((value ?? "") != Modell.Steinart) { Modell.Steinart = value ?? ""; Geaendert(nameof(Steinart)); } }
    }

    public string Schliff
    {
        get => Modell.Schliff;
        set { if ((value ?? "") != Modell.Schliff) { Modell.Schliff = value ?? ""; Geaendert(nameof(Schliff)); } }
    }

    public string Farbe
    {
        get => Modell.Farbe;
        set { if ((value ?? "") != Modell.Farbe) { Modell.Farbe = value ?? ""; Geaendert(nameof(Farbe)); } }
    }

    public string Reinheit
    {
        get => Modell.Reinheit;
        set { if ((value ?? "") != Modell.Reinheit) { Modell.Reinheit = value ?? ""; Geaendert(nameof(Reinheit)); } }
    }

    public string Bemerkung
    {
        get => Modell.Bemerkung;
        set { if ((value ?? "") != Modell.Bemerkung) { Modell.Bemerkung = value ?? ""; Geaendert(nameof(Bemerkung)); } }
    }
}
