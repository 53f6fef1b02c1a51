namespace BrataZa.Core.Modelle;

/// <summary>Woher eine Lagerbuchung kommt.</summary>
public enum Lagerart
{
    /// <summary>
    /// Verkauf is the zero value, so an unset booking reads as a sale.
    /// </summary>
    Verkauf,
    Storno,
    Wareneingang,
    Inventur,
    Korrektur,
}
