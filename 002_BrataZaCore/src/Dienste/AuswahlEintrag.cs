using BrataZa.Core.Daten;
using BrataZa.Core.Modelle;

namespace BrataZa.Core.Dienste;

/// <summary>Eine Position der Bedarfs-Auswahl.</summary>
public record AuswahlEintrag(string Artikelnummer,
                             string Bezeichnung,
                             string Beschreibung,
                             decimal Menge,
                             string Einheit,
                             decimal Preis,
                             byte[]? Foto)
{
    /// <summary>Menge x Preis, kaufmaennisch auf Cent gerundet.</summary>
    public decimal Gesamt => decimal.Round(Menge * Preis, 2, MidpointRounding.AwayFromZero);
}
