/*
 * Builds one customer's activity timeline from four sources: their Belege, the Belegprotokolle
 * entries of those Belege that start with "Per E-Mail", their Briefe, and their Kundenvorgaenge
 * that have no Brief. Each source becomes Vorgang rows, and the rows are merged newest first.
 * Belege, Briefe and Kundenvorgaenge are each capped at hoechstens before merging, and the merged
 * list is capped again.
 */
using BrataZa.Core.Daten;
using BrataZa.Core.Modelle;

namespace BrataZa.Core.Dienste;

/// <summary>
/// Eine zusammengefasste Zeile im Kundenvorgang-Verlauf: was, wann, worum.
/// </summary>
public sealed record Vorgang(DateTime Zeitpunkt, string Art, string Titel, string Info,
    int? BelegId = null, int? BriefId = null)
{
    public string Datum => Zeitpunkt.ToString("dd.MM.yyyy");
}

/// <summary>
/// Liest den Kundenvorgang aus Belegen, Belegprotokollen, Kundenvorgängen und Briefen zusammen.
/// Bewusst ohne Mailversand und -empfang.
/// </summary>
public class VorgangDienst
{
    private readonly BrataZaDb _db;

    public VorgangDienst(BrataZaDb db) => _db = db;

    public List<Vorgang> Fuer(int kundeId, int hoechstens = 100)
    {
        var vorg = new List<Vorgang>();

        // Belege
        var belege = _db.Belege
            .Where(b => b.KundeId == kundeId)
            .OrderByDescending(b => b.Datum)
            .Take(hoechstens)
            .Select(b => new { b.Id, b.Art, b.Nummer, b.Datum, b.Betreff, b.SummeBrutto, b.Status, b.ImportLaufId, b.AngelegtAm })
            .ToList();

        foreach (var b in belege)
        {
            var art = BelegDienst.Bezeichnung(b.Art);
            var importiert = b.ImportLaufId.HasValue;
            // Imported Belege show no subject, so the text gets no " · " suffix.
            var betreff = importiert ? "" : b.Betreff;
            // A Lieferschein shows only the subject. Other types start with the gross sum,
            // formatted with two decimals in the current culture.
            var text = b.Art == Belegart.Lieferschein ? betreff
                : $"{b.SummeBrutto:N2} € brutto" + (betreff != "" ? " · " + betreff : "");
            if (b.Status == Belegstatus.Storniert) text += " · storniert";

            // Anlagezeitpunkt, wenn er auf das Belegdatum fällt, sonst Mittag des Belegdatums
            var zeit = b.AngelegtAm.Date == b.Datum.ToDateTime(TimeOnly.MinValue)
                ? b.AngelegtAm : b.Datum.ToDateTime(new TimeOnly(12, 0));
            // A Beleg with an empty number is titled as a draft, for example "Rechnung (Entwurf)".
            vorg.Add(new Vorgang(zeit, art, $"{art} {(b.Nummer != "" ? b.Nummer : "(Entwurf)")}",
                text, BelegId: b.Id));
        }

        // Mailzustellung je Beleg aus dem Protokoll
        var belegIds = belege.Select(b => b.Id).ToList();
        // Every Beleg fetched above is a key here, and the protocol query below is limited to
        // these ids, so the lookup in the loop always finds its entry.
        var bez = belege.ToDictionary(b => b.Id, b => (BelegDienst.Bezeichnung(b.Art), b.Nummer));
        var protokolle = _db.Belegprotokolle
            .Where(p => belegIds.Contains(p.BelegId) && p.Text.StartsWith("Per E-Mail"))
            .ToList();
        // The "Per E-Mail " prefix is removed, so the info keeps only the rest of the protocol
        // text.
        foreach (var p in protokolle)
        {
            var (art, nr) = bez[p.BelegId];
            vorg.Add(new Vorgang(p.Zeitpunkt,
                "E-Mail",
                $"{art} {nr} per E-Mail",
                p.Text.Replace("Per E-Mail ", ""),
                BelegId: p.BelegId));
        }

        // Briefe
        var briefe = _db.Briefe
            .Where(b => b.KundeId == kundeId)
            .OrderByDescending(b => b.Datum)
            .Take(hoechstens)
            .ToList();
        foreach (var b in briefe)
        {
            // A sent letter counts as "per E-Mail" even if it was also printed.
            var zustand = b.GesendetAm is not null ? "per E-Mail" : b.GedrucktAm is not null ? "gedruckt" : "nicht gedruckt";
            // Same rule as for Belege: the creation time if it falls on the letter date, otherwise
            // noon of the letter date.
            var zeit = b.AngelegtAm.Date == b.Datum.ToDateTime(TimeOnly.MinValue)
                ? b.AngelegtAm : b.Datum.ToDateTime(new TimeOnly(12, 0));
            vorg.Add(new Vorgang(zeit, "Brief", b.Betreff, zustand, BriefId: b.Id));
        }

        // Kundenvorgänge ohne Brief (E-Mails, Abmeldungen, Rundmails)
        var kvs = _db.Kundenvorgaenge
            .Where(v => v.KundeId == kundeId && v.BriefId == null)
            .OrderByDescending(v => v.Zeitpunkt)
            .Take(hoechstens)
            .ToList();
        // Entries with a BriefId are left out because their letter is already listed. Any kind
        // other than Rundmail or Abmeldung is shown as "E-Mail".
        foreach (var v in kvs)
            vorg.Add(new Vorgang(v.Zeitpunkt,
                v.Art == Vorgangsart.Rundmail ? "Rundmail" : v.Art == Vorgangsart.Abmeldung ? "Abmeldung" : "E-Mail",
                v.Betreff, v.Text, BelegId: v.BelegId));

        return vorg.OrderByDescending(v => v.Zeitpunkt).Take(hoechstens).ToList();
    }
}
