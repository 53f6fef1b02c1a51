namespace BrataZa.Core.Druck;

/// <summary>Eine Rechnungszeile: Menge und Preis samt Einheit (Menge ist immer da).</summary>
public sealed record GeleseneZeile(
    string Nummer,
    string Bezeichnung,
    decimal Menge,
    string Einheit,
    decimal? Einzelpreis,
    decimal Betrag,
    decimal? Satz);
