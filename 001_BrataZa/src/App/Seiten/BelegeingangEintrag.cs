/*
 * Pairs an Eingangsbeleg with eight values already held as strings.
 */
namespace BrataZa.App.Seiten;

/// <summary>
/// Being a record, two entries are equal only when all nine components match.
/// </summary>
public sealed record BelegeingangEintrag(
    BrataZa.Core.Modelle.Eingangsbeleg Beleg,
    string Nummer,
    string Datum,
    string Art,
    string Lieferant,
    string Betrag,
    string Zahlart,
    string Dateien,
    string Stand
);
