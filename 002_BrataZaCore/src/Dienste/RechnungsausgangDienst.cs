/*
 * Builds the register of outgoing invoices for a date range and writes it as semicolon-separated
 * CSV. Liste loads invoices and cancellation invoices past the draft stage, computes their totals
 * through BelegDienst.Berechnen and links each to its counterpart by number. Csv turns these rows
 * into text with a closing totals line, and CsvSpeichern writes that text to a file. Only Liste
 * needs the database context; the CSV methods work solely on the rows passed in.
 */
namespace BrataZa.Core.Dienste;

using BrataZa.Core.Daten;
using Microsoft.EntityFrameworkCore;
using BrataZa.Core.Modelle;

/// <summary>
/// Eine Zeile des Rechnungsausgangs: Rechnungen und Stornorechnungen außerhalb des Entwurfs, eine je
/// Zeile, mit Nummer, Kunde, Nettobetrag und der Umsatzsteuer nach Sätzen aufgeschlüsselt, dazu der
/// Bezug zwischen Rechnung und Storno.
/// </summary>
public record AusgangZeile(
    string Nummer, DateOnly Datum, string Art, string Kundennummer, string Kunde,
    decimal Netto, decimal MwSt19, decimal MwSt7, decimal Brutto,
    string Zahlungsart, string Steuer, string Bezug,
    string Kategorie = "");

public class RechnungsausgangDienst(BrataZaDb db)
{
    public List<AusgangZeile> Liste(DateOnly von, DateOnly bis)
    {
        // Positions are loaded because Berechnen derives net, tax and gross from them; both date
        // bounds are inclusive.
        var belege = db.Belege.AsNoTracking().Include(b => b.Positionen)
            .Where(b => (b.Art == Belegart.Rechnung || b.Art == Belegart.Stornorechnung)
                        && b.Status != Belegstatus.Entwurf
                        && b.Datum >= von && b.Datum <= bis)
            .ToList();

        // Maps every numbered receipt to its number regardless of date, so a counterpart outside
        // the range still resolves; a reference to an unnumbered receipt leaves Bezug empty.
        var nummern = db.Belege.AsNoTracking().Where(b => b.Nummer != "")
            .ToDictionary(b => b.Id, b => b.Nummer);

        return [.. belege
            .OrderBy(b => b.Datum).ThenBy(b => b.Nummer, StringComparer.Ordinal)
            .Select(b =>
            {
                var s = BelegDienst.Berechnen(b);
                // The cancellation case is tested first: a cancellation invoice names its original
                // via BezugId, otherwise an invoice names its cancellation via StornoId.
                string bezug = b.Art == Belegart.Stornorechnung && b.BezugId is int ziel && nummern.TryGetValue(ziel, out var zielNr)
                    ? "Storno zu " + zielNr
                    : b.StornoId is int storno && nummern.TryGetValue(storno, out var stornoNr)
                        ? "storniert durch " + stornoNr
                        : "";
                // The tax columns sum only rates of exactly 19 and 7, so tax at any other rate
                // shows in Brutto but in neither column.
                return new AusgangZeile(
                    b.Nummer,
                    b.Datum,
                    BelegDienst.Bezeichnung(b.Art),
                    b.Kundennummer,
                    b.Kundenname,
                    s.Netto,
                    s.Steuer.Where(z => z.Satz == 19m).Sum(z => z.Steuer),
                    s.Steuer.Where(z => z.Satz == 7m).Sum(z => z.Steuer),
                    s.Brutto,
                    BelegDienst.ZahlungsartText(b.Zahlungsart),
                    b.Steuerfall == Steuerfall.Inland ? "" : BelegDienst.SteuerfallText(b.Steuerfall),
                    bezug,
                    b.Kategorie);
            })];
    }

    public static string Csv(IReadOnlyList<AusgangZeile> zeilen)
    {
        // Quotes a field containing a semicolon, quote or newline and doubles inner quotes, so a"b
        // becomes "a""b".
        string T(string s) => s.Contains(';') || s.Contains('"') || s.Contains('\n')
            ? "\"" + s.Replace("\"", "\"\"") + "\""
            : s;
        var de = System.Globalization.CultureInfo.GetCultureInfo("de-DE");
        // Two decimals with a German comma and no grouping, so 1234.5 becomes 1234,50.
        string Z(decimal x) => x.ToString("0.00", de);

        var b = new System.Text.StringBuilder();
        b.AppendLine("Nummer;Datum;Art;Kundennummer;Kunde;Netto;USt 19 %;USt 7 %;Brutto;Zahlungsart;Steuerhinweis;Bezug;Kategorie");
        foreach (var z in zeilen)
            b.AppendLine(string.Join(";", [T(z.Nummer), z.Datum.ToString("dd.MM.yyyy"), T(z.Art), T(z.Kundennummer), T(z.Kunde),
                Z(z.Netto), Z(z.MwSt19), Z(z.MwSt7), Z(z.Brutto), T(z.Zahlungsart), T(z.Steuer), T(z.Bezug), T(z.Kategorie)]));
        // Totals over all given rows; with no rows every sum is 0,00.
        b.AppendLine(string.Join(";", ["Summe", "", "", "", "",
            Z(zeilen.Sum(z => z.Netto)), Z(zeilen.Sum(z => z.MwSt19)), Z(zeilen.Sum(z => z.MwSt7)),
            Z(zeilen.Sum(z => z.Brutto)), "", "", "", ""]));
        return b.ToString();
    }

    /// <summary>BOM-kodiert, damit Excel die Umlaute richtig liest.</summary>
    public static void CsvSpeichern(IReadOnlyList<AusgangZeile> zeilen, string pfad) =>
        File.WriteAllText(pfad, Csv(zeilen), new System.Text.UTF8Encoding(true));
}
