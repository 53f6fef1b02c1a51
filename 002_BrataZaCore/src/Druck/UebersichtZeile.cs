namespace BrataZa.Core.Druck;

/// <summary>Eine Zeile der Dokumenten-Übersicht.</summary>
public sealed record UebersichtZeile(
    string Nummer,
    DateOnly Datum,
    string Bereich,
    string Art,
    string Partner,
    string? Rechnungsnummer,
    decimal Betrag,
    decimal? Umsatzsteuer,
    string? Zahlart,
    string? Hinweis,
    string? Datei);
