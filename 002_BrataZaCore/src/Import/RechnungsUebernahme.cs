/*
 * Totals of an invoice takeover: counts, net sum and optional date range.
 */
namespace BrataZa.Core.Import;

public sealed record RechnungsUebernahme(int Rechnungen, int Gutschriften, int Vorhanden, int OhneKunde, decimal Netto, DateOnly? Von, DateOnly? Bis);
