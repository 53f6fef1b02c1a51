/*
 * Wraps one certificate stone model as an editable row. Typed count and carat text is turned into
 * model values, and the other fields are written straight through to the model. Each setter
 * reports a change through the base class's Geaendert with the property name. The pick lists come
 * from GutachtenDienst. A separate record holds one entry of the certificate list.
 */
using System.Globalization;
using BrataZa.Core.Dienste;
using BrataZa.Core.Modelle;

namespace BrataZa.Mac;

public sealed class ZertifikatSteinZeile : GutachtenZeile
{
    /// <summary>
    /// German formatting: a carat value of 1.5 shows as "1,50", and 0.125 shows as "0,125".
    /// </summary>
    private static readonly CultureInfo DeC = CultureInfo.GetCultureInfo("de-DE");

    /// <summary>
    /// Typed text is kept apart from the model, so invalid input stays visible while the model
    /// holds the parsed value.
    /// </summary>
    private string _anzahl;
    private string _karat;

    public ZertifikatSteinZeile(ZertifikatStein s, Action geaendert)
        : base(geaendert)
    {
        Modell = s;
        _anzahl = s.Anzahl > 0 ? s.Anzahl.ToString(DeC) : "";
        _karat = s.Karat is > 0 ? s.Karat.Value.ToString("0.00#", DeC) : "";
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
            _anzahl = value ?? "";
            // Empty, invalid, zero or negative text stores 0, and " 3 " trims to 3. This setter
            // notifies even when nothing changed.
            Modell.Anzahl = int.TryParse(_anzahl.Trim(), out var a) && a > 0 ? a : 0;
            Geaendert(nameof(AnzahlText));
        }
    }

    public string KaratText
    {
        get => _karat;
        set
        {
            _karat = value ?? "";
            // Karat becomes null unless Zahl yields a positive number.
            Modell.Karat = Zahl(value) is > 0 and var k ? k : null;
            Geaendert(nameof(KaratText));
        }
    }

    public string Steinart
    {
        get => Modell.Steinart;
        // Null counts as empty, and an unchanged value returns early without notifying.
        set { if ((value ?? "") == Modell.Steinart) return; Modell.Steinart = value ?? ""; Geaendert(nameof(Steinart)); }
    }

    public string Schliff
    {
        get => Modell.Schliff;
        set { if ((value ?? "") == Modell.Schliff) return; Modell.Schliff = value ?? ""; Geaendert(nameof(Schliff)); }
    }

    public string Farbe
    {
        get => Modell.Farbe;
        set { if ((value ?? "") == Modell.Farbe) return; Modell.Farbe = value ?? ""; Geaendert(nameof(Farbe)); }
    }

    public string Reinheit
    {
        get => Modell.Reinheit;
        set { if ((value ?? "") == Modell.Reinheit) return; Modell.Reinheit = value ?? ""; Geaendert(nameof(Reinheit)); }
    }

    public string Bemerkung
    {
        get => Modell.Bemerkung;
        set { if ((value ?? "") == Modell.Bemerkung) return; Modell.Bemerkung = value ?? ""; Geaendert(nameof(Bemerkung)); }
    }
}

/// <summary>Eintrag in der Zertifikatsliste, ohne Betrag.</summary>
public sealed record ZertifikatListenEintrag(
    int Id, string Nummer, string Datum, string Bezeichnung, string Material,
    string Name, string Rechnung);
