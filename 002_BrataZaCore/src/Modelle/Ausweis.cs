namespace BrataZa.Core.Modelle;

/// <summary>Als was ein Kalkulationsposten im Beleg ausgewiesen wird; eigene Kategorien ab 100.</summary>
public enum Ausweis
{
    /// <summary>
    /// Members take the values 0 to 4 by position, and inserting one shifts those after it.
    /// </summary>
    Arbeitslohn,
    Material,
    Edelmetall,
    Edelsteine,
    Portokosten
}
