/*
 * Wraps a sold-certificate source and an article as display rows, turning their fields into
 * strings formatted with German culture.
 */
using System.Globalization;
using BrataZa.Core.Dienste;
using BrataZa.Core.Modelle;

namespace BrataZa.Mac;

public sealed record SuchVerkaufTreffer(ZertifikatQuelle Quelle)
{
    private static readonly CultureInfo De = CultureInfo.GetCultureInfo("de-DE");
    
    public string Rechnung => Quelle.Rechnungsnummer;
    public string Bezeichnung => Quelle.Bezeichnung;
    public string Kunde => Quelle.Kunde;
    public string Datum => Quelle.Datum.ToString("dd.MM.yyyy", De);
    /// <summary>
    /// German grouping and decimal separators apply, so a gross price of 1234.5 shows as "1.234,50
    /// €".
    /// </summary>
    public string Preis => Quelle.PreisBrutto.ToString("N2", De) + " €";
}

public sealed record SuchArtikelTreffer(Artikel Artikel, string Preis, string Preis2)
{
    public string Artikelnummer => Artikel.Artikelnummer;
    public string Bezeichnung => Artikel.Bezeichnung;
    /// <summary>
    /// An article without a product group shows an empty string rather than null.
    /// </summary>
    public string Warengruppe => Artikel.Warengruppe?.Name ?? "";
}
