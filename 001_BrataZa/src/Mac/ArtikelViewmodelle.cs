/*
 * Wraps an article into a list row, formatting prices, stock, carat and per-carat price as German
 * text while keeping the raw values beside them. A generic record pairs a picker value with its
 * display text.
 */
using BrataZa.Core.Modelle;

namespace BrataZa.Mac;

/// <summary>
/// Artikelliste-Darstellung mit vorab berechnetem Bruttowert.
/// </summary>
public record ArtikelListenZeile(Artikel Artikel, decimal BruttoWert, bool NeuAuszeichnen)
{
    /// <summary>
    /// One shared de-DE culture gives every text column comma decimals and dot grouping, e.g.
    /// 1234.5 becomes "1.234,50 €".
    /// </summary>
    private static readonly System.Globalization.CultureInfo De = new("de-DE");

    /// <summary>Statussymbol: Warnung bei neu auszuzeichnenden, Schloss bei eingefrorenen Preisen.</summary>
    public string Schloss => NeuAuszeichnen ? "⚠" : Artikel.PreisEingefroren ? "🔒" : "";

    public string Nummer => Artikel.Artikelnummer;
    public string Bezeichnung => Artikel.Bezeichnung;
    public string Warengruppe => Artikel.Warengruppe?.Name ?? "";
    public decimal GkWert => Artikel.PreisGeschaeftskunde;
    public string GkNetto => Artikel.PreisGeschaeftskunde.ToString("N2", De) + " €";
    public string Brutto => BruttoWert.ToString("N2", De) + " €";
    public decimal? BestandWert => Artikel.Bestand;
    /// <summary>
    /// Up to three decimals without trailing zeros: 12.5 shows "12,5"; a null stock shows empty
    /// text.
    /// </summary>
    public string BestandText => Artikel.Bestand?.ToString("#,##0.###", De) ?? "";
    public decimal? KaratWert => Artikel.Karat;
    public string KaratText => Artikel.Karat?.ToString("0.00##", De) ?? "";
    public decimal? KaratPreisWert => Artikel.PreisJeKarat;
    /// <summary>
    /// A null price yields empty text rather than a bare " €".
    /// </summary>
    public string KaratPreisText => (Artikel.PreisJeKarat is { } p) ? p.ToString("N2", De) + " €" : "";
}

/// <summary>Bindungsgerechter Pickerwert (Wert + Anzeige).</summary>
public sealed record ArtikelWahl<T>(T Wert, string Text)
{
    /// <summary>
    /// Returning Text makes anything that shows an item through ToString display the label.
    /// </summary>
    public override string ToString() => Text;
}
