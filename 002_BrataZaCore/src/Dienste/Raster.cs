namespace BrataZa.Core.Dienste;

/// <summary>Die Abschnitte einer Auswertung über die Zeit.</summary>
public enum Raster
{
    /// <summary>
    /// The members are declared from the shortest span to the longest, with values 0 to 3.
    /// </summary>
    Tag,
    Woche,
    Monat,
    Jahr
}
