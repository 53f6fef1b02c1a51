/*
 * Builds sales reports from final invoices and cancellation invoices (drafts excluded): key
 * figures, a time series, and rankings by article, customer, product group, customer type and
 * category. Every report starts from Belege, which loads the matching documents with their line
 * items in one query; the rest is computed in memory. Article and product-group rankings go
 * through Positionen, which spreads each document's net total across its non-text items. Only
 * finalized invoices count as sales, while every document's net total, including cancellations,
 * goes into the sums.
 */
using System.Globalization;
using Microsoft.EntityFrameworkCore;
using BrataZa.Core.Daten;
using BrataZa.Core.Modelle;

namespace BrataZa.Core.Dienste;

/// <summary>Verkaufsauswertungen aus den Rechnungen und Stornorechnungen.</summary>
public class AuswertungDienst
{
    /// <summary>
    /// Each report runs its own query on this context with AsNoTracking, so none of these reads
    /// changes tracked state.
    /// </summary>
    private readonly BrataZaDb _db;

    /// <summary>
    /// Public so callers can recognise this grouping label; Kategorien also uses it to put this
    /// group last.
    /// </summary>
    public const string OhneKategorie = "ohne Kategorie";

    /// <summary>
    /// Fixed German culture, so labels such as month names come out the same whatever the thread
    /// culture is.
    /// </summary>
    private static readonly CultureInfo De = CultureInfo.GetCultureInfo("de-DE");

    public AuswertungDienst(BrataZaDb db) { _db = db; }

    /// <summary>Zählbare Belege (Rechnungen + Stornos, keine Entwürfe) im Zeitraum, optional auf EINEN Artikel eingegrenzt.</summary>
    private List<Beleg> Belege(DateOnly von, DateOnly bis, int? artikelId = null)
    {
        // Both ends of the date range are inclusive.
        var q = _db.Belege.AsNoTracking().Where(b =>
            (b.Art == Belegart.Rechnung || b.Art == Belegart.Stornorechnung) &&
            b.Status != Belegstatus.Entwurf &&
            b.Datum >= von && b.Datum <= bis);
        // The article filter keeps any document that contains the article at least once; the
        // document still brings all its line items, because the net share depends on every item.
        if (artikelId is { } id)
            q = q.Where(b => b.Positionen.Any(p => p.ArtikelId == id));
        // Include is needed because Positionen reads b.Positionen.
        return q.Include(b => b.Positionen).ToList();
    }

    /// <summary>Ein Artikel im Zeitraum — alle Belege auf einmal geladen und im Speicher ausgewertet.</summary>
    /// <param name="artikelId">Pos.ArtikelId (nicht aus dem Titel).</param>
    public Rangeintrag ArtikelVerkauf(int artikelId, DateOnly von, DateOnly bis)
    {
        // Only documents containing the article are loaded, but their shares still come from all
        // their items.
        var belege = Belege(von, bis, artikelId);

        // The second filter keeps only this article's lines from those documents.
        var hits = Positionen(belege)
            .Where(p => p.Pos.ArtikelId == artikelId)
            .ToList();

        // Counts distinct documents whose share is zero or positive. This leaves out cancellations
        // with a negative share, unlike the Zaehlt flag used in Artikel.
        var anzahl = hits.Where(p => p.Netto >= 0)
                         .Select(p => p.BelegId)
                         .Distinct()
                         .Count();

        // The name is left empty, so the caller has to supply it.
        return new Rangeintrag(
            "",
            hits.Sum(p => p.Netto),
            hits.Sum(p => p.Menge),
            hits.FirstOrDefault()?.Pos.Einheit ?? "", Anzahl: anzahl, Id: artikelId);
    }

    public (int Anzahl, decimal Netto, decimal Brutto) KundeImJahr(int kundeId, int jahr)
    {
        // Only the four needed columns are read, and the whole calendar year is included from
        // January 1 to December 31.
        var rechnungen = _db.Belege.AsNoTracking().Where(b =>
                b.KundeId == kundeId &&
                (b.Art == Belegart.Rechnung || b.Art == Belegart.Stornorechnung) &&
                b.Status != Belegstatus.Entwurf &&
                b.Datum >= new DateOnly(jahr, 1, 1) && b.Datum <= new DateOnly(jahr, 12, 31))
            .Select(b => new { b.Art, b.Status, b.SummeNetto, b.SummeBrutto })
            .ToList();

        // The count covers only finalized invoices, but both sums also include cancellations with
        // their stored totals.
        return (rechnungen.Count(b => b.Art == Belegart.Rechnung && b.Status == Belegstatus.Festgeschrieben),
                rechnungen.Sum(b => b.SummeNetto), rechnungen.Sum(b => b.SummeBrutto));
    }

    // ======================================================================
    // Kennzahlen, Verlauf, Ranglisten
    // ======================================================================

    public Kennzahlen Kennzahlen(DateOnly von, DateOnly bis)
    {
        var belege = Belege(von, bis);
        // Finalized invoices are the base for the invoice count, the customer count and the
        // average.
        var fest = belege.Where(b => b.Art == Belegart.Rechnung && b.Status == Belegstatus.Festgeschrieben).ToList();
        var anzahl = fest.Count;
        var netto = belege.Sum(b => b.SummeNetto);
        // The same period one year earlier. DateOnly.AddYears turns February 29 into February 28.
        var vorjahr = Belege(von.AddYears(-1), bis.AddYears(-1)).Sum(b => b.SummeNetto);

        // The average is net over finalized invoices, rounded to cents, and 0 when there are none.
        // A previous-year net of exactly 0 is returned as null.
        return new Kennzahlen(
            netto,
            belege.Sum(b => b.SummeBrutto),
            anzahl,
            fest.Where(b => b.Art == Belegart.Rechnung && b.Status == Belegstatus.Festgeschrieben)
                .Select(KundenSchluessel).Distinct().Count(),
            anzahl > 0 ? Math.Round(netto / anzahl, 2) : 0m,
            vorjahr == 0 ? null : vorjahr);
    }

    /// <summary>
    /// Produces one entry per raster section, including sections with no documents.
    /// </summary>
    public List<Zeitabschnitt> Verlauf(DateOnly von, DateOnly bis, Raster raster)
    {
        // Documents are loaded once and then filtered per section in memory.
        var belege = Belege(von, bis);
        var werte = new List<Zeitabschnitt>();
        // The first section starts at the raster start, which can fall before von. Example: von on
        // Wednesday 2024-03-13 with Woche gives a start of Monday 2024-03-11, but only documents
        // from the 13th onward were loaded.
        for (var start = Anfang(von, raster); start <= bis; start = Naechster(start, raster))
        {
            // The section ends the day before the next one starts, so sections don't overlap. The
            // last one can run past bis.
            var ende = Naechster(start, raster).AddDays(-1);
            var gruppe = belege.Where(b => b.Datum >= start && b.Datum <= ende).ToList();
            werte.Add(new Zeitabschnitt(
                Bezeichnung(start, raster), start, ende,
                gruppe.Sum(b => b.SummeNetto),
                gruppe.Count(b => b.Art == Belegart.Rechnung && b.Status == Belegstatus.Festgeschrieben)));
        }
        return werte;
    }

    /// <summary>
    /// Returns the top articles by distributed net, anzahl entries at most.
    /// </summary>
    public List<Rangeintrag> Artikel(DateOnly von, DateOnly bis, int anzahl = 10)
    {
        var belege = Belege(von, bis);

        // Aktuelle Artikelnamen für die Anzeige (gezählt wird über die Belegpositionen)
        var namen = _db.Artikel.AsNoTracking()
            .Select(a => new { a.Id, a.Bezeichnung })
            .ToDictionary(a => a.Id, a => a.Bezeichnung);

        // Items with an article id are grouped by id, and other items by their trimmed text. The a
        // and t prefixes keep an id from matching a text.
        return Positionen(belege)
            .GroupBy(p => p.Pos.ArtikelId is { } id ? "a" + id : "t" + p.Pos.Bezeichnung.Trim())
            .Select(g =>
            {
                // The display name is the current article name if the article still exists, or
                // else the text of the first item.
                var p0 = g.First().Pos;
                var name = p0.ArtikelId is { } id && namen.TryGetValue(id, out var n)
                    ? n
                    : p0.Bezeichnung.Trim();
                // The document count only includes finalized invoices. Groups whose net comes to
                // exactly 0 are dropped.
                return new Rangeintrag(name == "" ? "(ohne Bezeichnung)" : name,
                    g.Sum(p => p.Netto), g.Sum(p => p.Menge), p0.Einheit,
                    g.Where(p => p.Zaehlt).Select(p => p.BelegId).Distinct().Count(), p0.ArtikelId);
            })
            .Where(r => r.Netto != 0)
            .OrderByDescending(r => r.Netto)
            .Take(anzahl)
            .ToList();
    }

    /// <summary>
    /// Groups by KundenSchluessel and uses the name from the latest document, falling back to a
    /// fixed label when it is null or empty. Id is taken from the first document and is null for
    /// groups keyed by name.
    /// </summary>
    public List<Rangeintrag> Kunden(DateOnly von, DateOnly bis, int anzahl = 10) =>
        Belege(von, bis)
            .GroupBy(KundenSchluessel)
            .Select(g => new Rangeintrag(
                g.OrderByDescending(b => b.Datum).First().Kundenname is { Length: > 0 } name
                    ? name
                    : "Barverkauf / ohne Kunde",
                g.Sum(b => b.SummeNetto), 0m, "",
                g.Count(b => b.Art == Belegart.Rechnung && b.Status == Belegstatus.Festgeschrieben),
                g.First().KundeId))
            .Where(r => r.Netto != 0)
            .OrderByDescending(r => r.Netto)
            .Take(anzahl)
            .ToList();

    /// <summary>
    /// Absatz nach Warengruppe — je Position, nach der aktuellen Warengruppe des Artikels;
    /// ohne Artikelzuordnung „ohne Warengruppe".
    /// </summary>
    public List<Rangeintrag> Warengruppen(DateOnly von, DateOnly bis, int anzahl = int.MaxValue)
    {
        // Maps every article id to its product group name, or to null when it has none.
        var gruppe = _db.Artikel.AsNoTracking()
            .Include(a => a.Warengruppe)
            .Select(a => new { a.Id, Name = a.Warengruppe == null ? null : a.Warengruppe.Name })
            .ToDictionary(a => a.Id, a => a.Name);

        // Items without an article, with an article no longer in the map, or with no product group
        // all fall into the same fallback group. Only groups with a positive net are kept, and the
        // default anzahl returns all of them.
        return Positionen(Belege(von, bis))
            .GroupBy(p => p.Pos.ArtikelId is { } id && gruppe.GetValueOrDefault(id) is { } n ? n : "ohne Warengruppe")
            .Select(g => new Rangeintrag(g.Key, g.Sum(p => p.Netto), 0m, "",
                g.Where(p => p.Zaehlt).Select(p => p.BelegId).Distinct().Count()))
            .Where(r => r.Netto > 0)
            .OrderByDescending(r => r.Netto)
            .Take(anzahl)
            .ToList();
    }

    /// <summary>Nach Geschäftskunden und Endkunden.</summary>
    public List<Rangeintrag> Kundentypen(DateOnly von, DateOnly bis) =>
        Belege(von, bis)
            .GroupBy(b => b.Kundentyp)
            .Select(g => new Rangeintrag(
                g.Key == Kundentyp.Geschaeftskunde ? "Geschäftskunden" : "Endkunden",
                g.Sum(b => b.SummeNetto), 0m, ""))
            .Where(r => r.Netto > 0)
            .OrderByDescending(r => r.Netto)
            .ToList();

    /// <summary>
    /// Groups by trimmed category. Ordering by the boolean puts the no-category group last (false
    /// sorts before true), and the rest sort by net, highest first.
    /// </summary>
    public List<KategorieSumme> Kategorien(DateOnly von, DateOnly bis) =>
        Belege(von, bis)
            .GroupBy(b => b.Kategorie.Trim())
            .Select(g => new KategorieSumme(g.Key == "" ? OhneKategorie : g.Key,
                g.Count(b => b.Art == Belegart.Rechnung && b.Status == Belegstatus.Festgeschrieben),
                g.Sum(b => b.SummeNetto), g.Sum(b => b.SummeBrutto)))
            .OrderBy(r => r.Name == OhneKategorie)
            .ThenByDescending(r => r.Netto)
            .ToList();

    /// <summary>Eine Zeile je Kunde — über die Kundennummer, nicht über den (änderbaren) Namen.</summary>
    private static string KundenSchluessel(Beleg b) =>
        b.KundeId is { } id ? "k" + id : "n" + b.Kundenname.Trim();

    // ======================================================================
    // Positionen je Beleg, anteilig verteilt
    //
    // Das Beleg-Netto wird im Verhältnis der Positionsbeträge auf die Positionen
    // verteilt — so summieren sich die Zeilen wieder auf den Beleg-Netto.
    // Textpositionen bleiben außen vor.
    // ======================================================================

    /// <summary>Eine Position mit ihrem anteiligen Netto und der zugehörigen Menge (bei Stornorechnungen negativ).</summary>
    private sealed record PosAnteil(Belegposition Pos, int BelegId, decimal Netto, decimal Menge, bool Zaehlt = true);

    /// <summary>
    /// Lazy iterator: it recalculates each time it is enumerated. Text items are left out of both
    /// the total and the output.
    /// </summary>
    private static IEnumerable<PosAnteil> Positionen(IEnumerable<Beleg> belege)
    {
        foreach (var b in belege)
        {
            // The share weights come from p.Gesamt. Example: items of 60 and 40 with a document
            // net of 90 give shares of 54 and 36.
            var pos = b.Positionen.Where(p => p.Typ != Positionstyp.Text).ToList();
            var summe = pos.Sum(p => p.Gesamt);
            foreach (var p in pos)
            {
                // Shares are 0 when the items add up to 0. Rounding each share to cents can leave
                // the sum a few cents off the document net.
                var anteil = summe != 0 ? p.Gesamt / summe * b.SummeNetto : 0m;
                // On a cancellation, a positive quantity is flipped negative when its share is
                // negative, so quantity sums go down with the net.
                var menge = b.Art == Belegart.Stornorechnung && p.Menge > 0 && anteil < 0 ? -p.Menge : p.Menge;
                // Zaehlt is true only for finalized invoices.
                yield return new PosAnteil(p, b.Id, Math.Round(anteil, 2), menge,
                    b.Art == Belegart.Rechnung && b.Status == Belegstatus.Festgeschrieben);
            }
        }
    }


    // ======================================================================
    // Raster und Zeiträume
    // ======================================================================

    /// <summary>Anfang des Rasterabschnitts.</summary>
    public static DateOnly Anfang(DateOnly d, Raster r) => r switch
    {
        Raster.Woche => d.AddDays(-(((int)d.DayOfWeek + 6) % 7)), // Montag
        Raster.Monat => new DateOnly(d.Year, d.Month, 1),
        Raster.Jahr => new DateOnly(d.Year, 1, 1),
        _ => d,
    };

    /// <summary>
    /// Moves to the next section start. Callers pass aligned starts, so AddMonths always works from
    /// the first of the month.
    /// </summary>
    private static DateOnly Naechster(DateOnly d, Raster r) => r switch
    {
        Raster.Woche => d.AddDays(7),
        Raster.Monat => d.AddMonths(1),
        Raster.Jahr => d.AddYears(1),
        _ => d.AddDays(1),
    };

    /// <summary>
    /// Weeks use the ISO week number with no year, so equal numbers from different years look the
    /// same.
    /// </summary>
    private static string Bezeichnung(DateOnly d, Raster r) => r switch
    {
        Raster.Woche => $"KW {ISOWeek.GetWeekOfYear(d.ToDateTime(TimeOnly.MinValue))}",
        Raster.Monat => d.ToString("MMM yy", De),
        Raster.Jahr => d.Year.ToString(De),
        _ => d.ToString("dd.MM.", De),
    };

    /// <summary>Rastervorschlag für den Zeitraum.</summary>
    public static Raster RasterFuer(DateOnly von, DateOnly bis)
    {
        // The day count includes both ends. Example: 2024-01-01 to 2024-03-31 is 91 days, which
        // gives Woche.
        var tage = bis.DayNumber - von.DayNumber + 1;
        return tage <= 31 ? Raster.Tag : tage <= 120 ? Raster.Woche : tage <= 1100 ? Raster.Monat : Raster.Jahr;
    }
}
