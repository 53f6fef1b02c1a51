namespace BrataZa.Core.Modelle;

/// <summary>Welcher Preis im Katalog steht.</summary>
public enum KatalogPreis
{
    /// <summary>
    /// Endkunde is the zero value and therefore the default.
    /// </summary>
    Endkunde,
    Haendler,
    Ohne,

    Endkundenpreis = Endkunde,
    Haendlerpreis = Haendler,
    OhnePreis = Ohne,
    OhneAngabe = Ohne,
}
