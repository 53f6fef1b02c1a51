namespace BrataZa.Core.Modelle;

/// <summary>Was ein Import anlegt.</summary>
public enum ImportZiel
{
    Kunden,
    Artikel,
    Rechnungen,

    /// <summary>
    /// Adressen is an alias, so it is equal to Kunden.
    /// </summary>
    Adressen = Kunden,
}
