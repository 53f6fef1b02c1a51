namespace BrataZa.Core.Modelle;

/// <summary>Woher ein Eingangsbeleg stammt.</summary>
public enum Belegquelle
{
    /// <summary>
    /// Papierbeleg is the zero value, so an unset source reads as a paper receipt.
    /// </summary>
    Papierbeleg,
    ERechnung,
    Eigenbeleg,
    Kontoauszug
}
