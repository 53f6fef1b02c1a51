namespace BrataZa.Core.Druck;

/// <summary>Eine Steuerzeile: Satz, Basis und der je %-Satz ausgewiesene Betrag.</summary>
public sealed record GeleseneSteuer(
    decimal Satz,
    decimal Basis,
    decimal Betrag,
    string Kategorie);
