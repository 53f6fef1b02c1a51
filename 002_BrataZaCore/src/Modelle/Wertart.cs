namespace BrataZa.Core.Modelle;

/// <summary>Welcher Wert in einem Gutachten ermittelt wird.</summary>
public enum Wertart
{
    Wiederbeschaffungswert,
    Verkehrswert,

    Wiederbeschaffung = Wiederbeschaffungswert,
    /// <summary>
    /// Versicherungswert is the same value as Wiederbeschaffungswert, not a third kind.
    /// </summary>
    Versicherungswert = Wiederbeschaffungswert,
}
