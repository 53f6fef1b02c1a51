namespace BrataZa.Core.Dienste;

/// <summary>Wie ein Belegfoto aufbereitet wird.</summary>
public enum Bildmodus
{
    Keine,
    Verbessert,
    Grau,
    SchwarzWeiss,

    /// <summary>
    /// Original has the same value as Keine and compares equal to it.
    /// </summary>
    Original = Keine,
}
