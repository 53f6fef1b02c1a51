namespace BrataZa.Core.Dienste;

/// <summary>Ob eine Adresse als Kunde oder als Lieferant gesucht oder angelegt wird.</summary>
public enum Adressrolle
{
    Kunde,
    Lieferant,

    /// <summary>
    /// Kunden is an alias with the same value as Kunde, so both names compare equal.
    /// </summary>
    Kunden = Kunde,
}
