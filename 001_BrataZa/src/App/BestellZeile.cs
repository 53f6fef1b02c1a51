using BrataZa.Core.Modelle;

namespace BrataZa.App;

/// <summary>Eine Zeile einer Bestellung: ein Artikel und die Menge.</summary>
public class BestellZeile(Artikel artikel, string zuletzt)
{
    public Artikel Artikel { get; } = artikel;
    public decimal? Menge { get; set; }

    /// <summary>
    /// The supplier's number is preferred; an empty one falls back to the own article number.
    /// </summary>
    public string Bestellnummer => Artikel.LieferantenArtikelnummer != ""
        ? Artikel.LieferantenArtikelnummer : Artikel.Artikelnummer;

    /// <summary>
    /// Set once at construction; it cannot be changed afterwards.
    /// </summary>
    public string Zuletzt { get; } = zuletzt;
}
