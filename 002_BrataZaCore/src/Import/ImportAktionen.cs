namespace BrataZa.Core.Import;

/// <summary>Was mit einer Zeile beim Import geschieht.</summary>
public enum ZeilenAktion
{
    Neu,
    Aktualisieren,
    Ueberspringen,
}

/// <summary>Was mit Einträgen geschieht, die es schon gibt.</summary>
public enum DublettenAktion
{
    Ueberspringen,
    Aktualisieren,

    /// <summary>
    /// This alias has the same value as Aktualisieren, so both names behave identically.
    /// </summary>
    Ergaenzen = Aktualisieren,
}

/// <summary>Welcher Preis der Verkaufspreis in der Datei ist.</summary>
public enum VerkaufspreisBedeutung
{
    Geschaeftskundenpreis,
    Endkundenpreis,
}
