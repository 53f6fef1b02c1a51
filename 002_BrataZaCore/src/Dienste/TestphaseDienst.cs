/*
 * Ends a trial phase by deleting all non-imported invoices, cancellation invoices and delivery
 * notes after a backup, resetting the number ranges and storing the end time in the settings.
 * EchterBetrieb decides whether real work has already begun. KarteZeigen and Beenden both consult
 * it, and KarteZeigen records the end time through Ausblenden as soon as real work shows. Umfang
 * counts the same set Beenden removes, plus linked e-mails, SEPA items, subscriptions and the
 * current next numbers. Beenden checks, backs up, deletes and unlinks in one transaction, then
 * moves archived PDFs and writes a protocol into the returned backup folder.
 */
using Microsoft.EntityFrameworkCore;
using BrataZa.Core.Daten;
using BrataZa.Core.Modelle;
using BrataZa.Core.Druck;
using BrataZa.Core.Lizenz;

namespace BrataZa.Core.Dienste;

/// <summary>
/// Beenden der Testphase: die Scheinrechnungen und Lieferscheine des Kunden
/// löschen, nach einer Sicherung. Kunden, Artikel und alles andere bleiben;
/// die Nummernzähler gehen auf die vereinbarten Anfangswerte, damit die ersten
/// echten Belege nahtlos anschließen.
///
/// Grenze nach <see cref="EchtNachTagen"/> Tagen: von da an ist alles echt,
/// mit Lastschrift erst recht. Das Prüfen hier geschieht zusätzlich hart,
/// auch wenn der Schalter schon ausgeblendet sein sollte.
/// </summary>
public partial class TestphaseDienst
{
    /// <summary>Grenze, ab der echter Betrieb vermutet wird (30 Tage).</summary>
    public const int EchtNachTagen = 30;

    private readonly BrataZaDb _db;
    /// <summary>
    /// Root data folder: the backup folder is built under it, and it is handed to SicherungDienst
    /// and BelegAusgabe.
    /// </summary>
    private readonly string _datenordner;

    public TestphaseDienst(BrataZaDb db, string datenordner)
    {
        _db = db;
        _datenordner = datenordner;
    }

    /// <summary>true, wenn nach Abschätzung schon „echt“ gearbeitet wird:
    /// eine Rechnung älter als 30 Tage oder eine in einer Lastschrift.</summary>
    public bool EchterBetrieb(DateTime? jetzt = null)
    {
        // With jetzt on 31 March the limit is 1 March, so an invoice committed on 28 February
        // counts as real.
        var grenze = (jetzt ?? DateTime.Now).AddDays(-EchtNachTagen);
        // Still an unexecuted query that excludes drafts and imported documents; both checks below
        // reuse it, the second as a subquery inside the SEPA query.
        var rechnungen = _db.Belege.Where(b => b.ImportLaufId == null &&
            (b.Art == Belegart.Rechnung || b.Art == Belegart.Stornorechnung) &&
            b.Status != Belegstatus.Entwurf);
        // An invoice with no FestgeschriebenAm never counts by age, only through a SEPA item.
        return rechnungen.Any(b => b.FestgeschriebenAm != null && b.FestgeschriebenAm < grenze) ||
               _db.SepaLaufPosten.Any(p => rechnungen.Any(b => b.Id == p.BelegId));
    }

    /// <summary>true, wenn der Testphasen-Schalter zu zeigen ist: Testbetrieb,
    /// noch nicht beendet, weiterhin nur als Test/Beispiel erkennbar.</summary>
    public bool KarteZeigen(DateTime? jetzt = null)
    {
        // Demo mode, a provider license or an already stored end time hide the switch without
        // writing anything.
        if (BrataZaDb.Demo || LizenzDienst.IstAnbieter || _db.HoleEinstellungen().TestphaseBeendetAm != null)
            return false;
        if (EchterBetrieb(jetzt))
        {
            // Side effect: this check writes TestphaseBeendetAm, so once real work is detected the
            // switch stays gone.
            Ausblenden(jetzt);       // von hier aus nie mehr zur Wahl anbieten
            return false;
        }
        return true;
    }

    /// <summary>Der Schalter ist weg: einmal gesetzt, erscheint er nie wieder,
    /// denn der Zeitpunkt wird in den Einstellungen gespeichert.</summary>
    public void Ausblenden(DateTime? jetzt = null)
    {
        var zeit = jetzt ?? DateTime.Now;
        // The bulk update writes every settings row straight to the database and bypasses the
        // change tracker.
        _db.Einstellungen.ExecuteUpdate(s => s.SetProperty(e => e.TestphaseBeendetAm, zeit));
        // Syncs already loaded settings with the stored value, so cached reads see the end time.
        foreach (var eintrag in _db.Einstellungen.Local.ToList())
        {
            var wert = _db.Entry(eintrag).Property(x => x.TestphaseBeendetAm);
            wert.CurrentValue = zeit;
            // Setting the original value too leaves the entry unmodified, so a later SaveChanges
            // sees no change to write.
            wert.OriginalValue = zeit;
        }
    }

    /// <summary>
    /// Unlike EchterBetrieb, drafts are included here; only imported documents are spared.
    /// </summary>
    private static readonly Belegart[] Arten =
    [Belegart.Rechnung, Belegart.Stornorechnung, Belegart.Lieferschein];

    /// <summary>Die Belege der Testphase: Rechnungen, Stornos und Lieferscheine, ohne importierte.</summary>
    private IQueryable<Beleg> Betroffen => _db.Belege.Where(b => b.ImportLaufId == null && Arten.Contains(b.Art));

    public TestphaseUmfang Umfang()
    {
        // The ids are loaded into memory and passed into the later queries as a list.
        var ids = Betroffen.Select(b => b.Id).ToList();
        // Types with no documents are missing from the dictionary, and GetValueOrDefault turns
        // them into 0.
        var nachArt = Betroffen.GroupBy(b => b.Art).ToDictionary(g => g.Key, g => g.Count());
        // VonNummernkreis gives 0 when no number range exists, so Math.Max reports 1 as the next
        // number.
        return new TestphaseUmfang(
            nachArt.GetValueOrDefault(Belegart.Rechnung),
            nachArt.GetValueOrDefault(Belegart.Stornorechnung),
            nachArt.GetValueOrDefault(Belegart.Lieferschein),
            _db.Kundenvorgaenge.Where(v => v.BelegId != null && ids.Contains(v.BelegId.Value)
                && v.Art == Vorgangsart.Email).Select(v => v.BelegId).Distinct().Count(),
            _db.SepaLaufPosten.Where(p => ids.Contains(p.BelegId)).Select(p => p.BelegId).Distinct().Count(),
            _db.Abos.Count(a => ids.Contains(a.VorlageBelegId)),
            Math.Max(1, VonNummernkreis(Belegart.Rechnung)),
            Math.Max(1, VonNummernkreis(Belegart.Lieferschein)));
    }

    /// <summary>Beendet die Testphase: Sicherung, dann Löschen der betroffenen
    /// Belege, Nummern ab den genannten Anfangswerten. Gelöscht wird nur der
    /// Scheinbetrieb; sollte es doch „echt“ wirken, wird ehrlich abgebrochen.
    /// Zurück kommt der Sicherungsordner, in dem auch das Protokoll liegt.</summary>
    public string Beenden(long naechsteRechnung, long naechsterLieferschein, DateTime? jetzt = null)
    {
        // Every check runs before any file or database write, and a failed check throws without
        // changing anything.
        if (naechsteRechnung < 1 || naechsterLieferschein < 1)
            throw new InvalidOperationException("Die nächste Nummer muss mindestens 1 sein.");
        if (_db.HoleEinstellungen().TestphaseBeendetAm != null)
            throw new InvalidOperationException("Die Testphase ist schon beendet.");
        if (LizenzDienst.IstAnbieter || EchterBetrieb(jetzt))
            throw new InvalidOperationException(
                $"Hier wird schon echt gearbeitet (Rechnungen älter als {EchtNachTagen} Tage " +
                "oder in einer Lastschrift). Deshalb wird nichts gelöscht.");
        // Pending changes are refused because ChangeTracker.Clear after the commit would discard
        // them.
        if (_db.ChangeTracker.HasChanges())
            throw new InvalidOperationException("Bitte speichern Sie zuerst Ihre offenen Änderungen.");

        var zeit = jetzt ?? DateTime.Now;
        // The name is exact to the minute, so two runs in the same minute get the same folder
        // name.
        var ordner = Path.Combine(_datenordner, "Sicherung", $"Testphase beendet {zeit:yyyy-MM-dd HH-mm}");
        Directory.CreateDirectory(ordner);
        // The backup is taken before the transaction and stays even if the deletion later fails.
        new SicherungDienst(_db, _datenordner).Erstellen(ordner, zeit);

        // Untracked snapshot, kept after the delete for the PDF moves and the protocol; the
        // ordering sets the protocol order.
        var belege = Betroffen.AsNoTracking().OrderBy(b => b.Art).ThenBy(b => b.Datum).ThenBy(b => b.Id)
            .Select(b => new { b.Id, b.Art, b.Nummer, b.Datum, b.Status, b.Kundenname, b.SummeBrutto, b.FestgeschriebenAm })
            .ToList();
        var ids = belege.Select(b => b.Id).ToList();
        var pdfs = new BelegAusgabe(_db, _datenordner);

        // If anything throws before Commit, disposing the transaction rolls back every bulk
        // statement.
        using (var tx = _db.Database.BeginTransaction())
        {
            // Lager: erst Bestände zurückdrehen, dann erst die Buchungen löschen.
            var artikelReste = _db.Lagerbuchungen.AsNoTracking().Where(l => l.BelegId != null && ids.Contains(l.BelegId!.Value))
                .GroupBy(l => l.ArtikelId)
                .Select(g => new { ArtikelId = g.Key, Menge = g.Sum(l => l.Menge) })
                .ToList().Where(l => l.Menge != 0);
            // Each article's booking sum is subtracted: bookings of -3 and +1 sum to -2, so a
            // stock of 10 becomes 12. Articles with no stock value are skipped, and this must run
            // before the bookings are deleted.
            foreach (var l in artikelReste)
                _db.Artikel.Where(a => a.Id == l.ArtikelId && a.Bestand != null)
                    .ExecuteUpdate(s => s.SetProperty(a => a.Bestand, a => a.Bestand - l.Menge));
            _db.Lagerbuchungen.Where(l => l.BelegId != null && ids.Contains(l.BelegId!.Value)).ExecuteDelete();
            _db.SepaLaufPosten.Where(p => ids.Contains(p.BelegId)).ExecuteDelete();
            // Picks every run left without items, including runs that were already empty.
            var leereLaeufe = _db.SepaLaeufe.Where(l => !_db.SepaLaufPosten.Any(p => p.SepaLaufId == l.Id))
                .Select(l => l.Id).ToList();
            _db.SepaLaeufe.Where(l => leereLaeufe.Contains(l.Id)).ExecuteDelete();
            _db.Abos.Where(a => ids.Contains(a.VorlageBelegId)).ExecuteDelete();
            // Customer events, letters and selection sheets stay, only their link to a deleted
            // document is cleared.
            _db.Kundenvorgaenge.Where(v => v.BelegId != null && ids.Contains(v.BelegId.Value))
                .ExecuteUpdate(s => s.SetProperty(v => v.BelegId, (int?)null));
            _db.Briefe.Where(b => b.BelegId != null && ids.Contains(b.BelegId.Value))
                .ExecuteUpdate(s => s.SetProperty(b => b.BelegId, (int?)null));
            _db.Auswahlscheine.Where(a => a.RechnungId != null && ids.Contains(a.RechnungId.Value))
                .ExecuteUpdate(s => s.SetProperty(a => a.RechnungId, (int?)null));
            // References from surviving documents to deleted ones are nulled, so no row points at
            // a missing document.
            _db.Belege.Where(b => !ids.Contains(b.Id) && b.VorgaengerId != null && ids.Contains(b.VorgaengerId.Value))
                .ExecuteUpdate(s => s.SetProperty(b => b.VorgaengerId, (int?)null));
            _db.Belege.Where(b => !ids.Contains(b.Id) && b.BezugId != null && ids.Contains(b.BezugId.Value))
                .ExecuteUpdate(s => s.SetProperty(b => b.BezugId, (int?)null));
            _db.Belege.Where(b => !ids.Contains(b.Id) && b.StornoId != null && ids.Contains(b.StornoId.Value))
                .ExecuteUpdate(s => s.SetProperty(b => b.StornoId, (int?)null));
            _db.Belege.Where(b => !ids.Contains(b.Id) && b.SammelrechnungId != null && ids.Contains(b.SammelrechnungId.Value))
                .ExecuteUpdate(s => s.SetProperty(b => b.SammelrechnungId, (int?)null));
            // Child rows go first, then the documents themselves.
            _db.Belegprotokolle.Where(p => ids.Contains(p.BelegId)).ExecuteDelete();
            _db.Belegpositionen.Where(p => ids.Contains(p.BelegId)).ExecuteDelete();
            _db.Belege.Where(b => ids.Contains(b.Id)).ExecuteDelete();

            // Only existing number ranges are updated.
            NummerSetzen(Belegart.Rechnung, naechsteRechnung);
            NummerSetzen(Belegart.Lieferschein, naechsterLieferschein);
            // Written inside the transaction, so the end time commits together with the deletion.
            _db.Einstellungen.ExecuteUpdate(s => s.SetProperty(e => e.TestphaseBeendetAm, zeit));
            tx.Commit();
        }
        // The bulk statements bypassed the tracker, so any tracked entities are stale and are
        // dropped.
        _db.ChangeTracker.Clear();

        // Archivierte PDFs der gelöschten Belege erst nach Erfolg beiseitelegen.
        var archiv = Path.Combine(ordner, "Archiv der Testphase");
        // Only committed invoices and cancellations are looked up in the archive; drafts and
        // delivery notes are skipped.
        foreach (var b in belege.Where(b => b.Art != Belegart.Lieferschein && b.Status != Belegstatus.Entwurf))
        {
            // The temporary Beleg only supplies type, number and date for computing the archive
            // path.
            var pfad = pdfs.Archivpfad(new Beleg { Art = b.Art, Nummer = b.Nummer, Datum = b.Datum });
            if (!File.Exists(pfad)) continue;
            Directory.CreateDirectory(archiv);
            // Overwrites a file of the same name; an IOException skips that file, since the
            // database is already committed.
            try { File.Move(pfad, Path.Combine(archiv, Path.GetFileName(pfad)), true); } catch (IOException) { }
        }

        var protokoll = new System.Text.StringBuilder();
        protokoll.AppendLine($"BrataZa – Testphase beendet am {zeit:dd.MM.yyyy} um {zeit:HH:mm} Uhr");
        protokoll.AppendLine();
        protokoll.AppendLine("Gelöscht wurden alle Rechnungen, Stornorechnungen und Lieferscheine aus der " +
            "Testphase. Kunden, Artikel und alle anderen Daten sind geblieben.");
        protokoll.AppendLine($"Die nächste Rechnungsnummer ist jetzt die {naechsteRechnung}, die nächste " +
            $"Lieferscheinnummer die {naechsterLieferschein}.");
        protokoll.AppendLine("Der Stand vor dem Löschen liegt als Datensicherung in diesem Ordner. Archivierte " +
            "Rechnungs-PDFs der Testphase liegen unter „Archiv der Testphase“.");
        protokoll.AppendLine();
        protokoll.AppendLine($"{belege.Count} gelöschte Belege:");
        // Drafts with an empty number are listed as "(Entwurf)"; the fixed column widths keep the
        // lines aligned.
        foreach (var b in belege)
            protokoll.AppendLine($"{ArtName(b.Art),-15} {(b.Nummer == "" ? "(Entwurf)" : b.Nummer),-22} " +
                $"{b.Datum:dd.MM.yyyy}  {b.SummeBrutto,12:N2} €  {b.Kundenname}");
        // Encoding.UTF8 writes a byte order mark at the start of the file.
        File.WriteAllText(Path.Combine(ordner, "Protokoll Testphase beendet.txt"), protokoll.ToString(), System.Text.Encoding.UTF8);
        return ordner;
    }

    /// <summary>
    /// With no range row for the type nothing is written, so the requested start number is then not
    /// stored anywhere.
    /// </summary>
    private void NummerSetzen(Belegart art, long naechste)
    {
        if (_db.Nummernkreise.Any(n => n.Art == art))
            _db.Nummernkreise.Where(n => n.Art == art)
                .ExecuteUpdate(s => s.SetProperty(n => n.NaechsteNummer, naechste));
    }

    /// <summary>
    /// Returns 0 when no number range exists for the type.
    /// </summary>
    private long VonNummernkreis(Belegart art) =>
        _db.Nummernkreise.AsNoTracking().Where(n => n.Art == art).Select(n => n.NaechsteNummer).FirstOrDefault();

    /// <summary>
    /// Any other type falls back to its enum name.
    /// </summary>
    private static string ArtName(Belegart art) => art switch
    {
        Belegart.Rechnung => "Rechnung",
        Belegart.Stornorechnung => "Stornorechnung",
        Belegart.Lieferschein => "Lieferschein",
        _ => art.ToString(),
    };
}
