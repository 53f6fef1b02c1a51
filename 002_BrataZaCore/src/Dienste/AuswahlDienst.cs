using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;
using BrataZa.Core.Daten;
using BrataZa.Core.Modelle;

namespace BrataZa.Core.Dienste;

/// <summary>Die Geschäfte rund um den Auswahlschein: anlegen, ändern,
/// verlängern, abrechnen.</summary>
public class AuswahlDienst
{
    private readonly BrataZaDb _db;

    public AuswahlDienst(BrataZaDb db) => _db = db;

    /// <summary>Das Kürzel auf dem Weg in die Nummer (AW-2026-007).</summary>
    public const string Praefix = "AW-";

    /// <summary>Die Liste der Auswahlscheine. Abgeschlossene nur auf Wunsch.</summary>
    public List<Auswahlschein> Liste(bool mitAbgeschlossenen = true)
        => _db.Auswahlscheine.Include(a => a.Posten)
            .Where(a => mitAbgeschlossenen || a.Status == AuswahlStatus.Offen)
            // Offene zuerst: nach Ablauf; die abgeschlossenen danach, neueste
            // zuerst; bei Gleichstand die jüngeren vorn
            .AsEnumerable()
            .OrderBy(a => a.Status)
            .ThenBy(a => a.Status == AuswahlStatus.Offen
                ? a.RueckgabeBis.DayNumber : -a.Datum.DayNumber)
            .ThenByDescending(a => a.Id)
            .ToList();

    public Auswahlschein? Laden(int id) => _db.Auswahlscheine.Include(a => a.Posten)
        .FirstOrDefault(a => a.Id == id);

    /// <summary>Die offenen Auswahlscheine, deren Rückgabefrist schon
    /// abgelaufen ist — die Liste, die beim Start erinnert wird.</summary>
    public List<Auswahlschein> Abgelaufen(DateOnly heute)
        => _db.Auswahlscheine.Where(a => a.Status == AuswahlStatus.Offen && a.RueckgabeBis < heute)
            .OrderBy(a => a.RueckgabeBis).ToList();

    /// <summary>Die einmalige Erinnerung beim Öffnen: liefert die abgelaufenen
    /// offenen Auswahlscheine, aber nur der erste Aufruf am Tag — sonst hinge
    /// einem die Meldung bei jedem Blick ins Programm ins Gesicht.</summary>
    public List<Auswahlschein> HeuteErinnern(DateOnly heute)
    {
        Einstellungen e = _db.HoleEinstellungen();
        // Once stamped today, every later call on the same day gets nothing.
        if (e.AuswahlErinnertAm == heute)
            return [];
        List<Auswahlschein> abgelaufen = Abgelaufen(heute);
        // Nothing is stamped when nothing is overdue, so a later call on the same day can still
        // remind if a slip runs out.
        if (abgelaufen.Count == 0)
            return [];
        e.AuswahlErinnertAm = heute;
        _db.SaveChanges();
        return abgelaufen;
    }

    /// <summary>Ein leerer Entwurf, mit den Voreinstellungen (Fotogröße,
    /// Rückgabefrist) und — wenn schon bekannt — mit dem Kunden.</summary>
    public Auswahlschein Neu(Kunde? kunde = null)
    {
        Einstellungen e = _db.HoleEinstellungen();
        Auswahlschein a = new()
        {
            FotoGroesseMm = Math.Max(e.FotoGroesseMm, 40),
        };
        FristSetzen(a, e.AuswahlFristTage);
        if (kunde != null)
            KundeSetzen(a, kunde);
        return a;
    }

    /// <summary>Den Kunden dranhängen; hängt der Preismodus von ihm ab, werden
    /// die schon übernommenen Preise dafür umgerechnet.</summary>
    public void KundeSetzen(Auswahlschein a, Kunde? k)
    {
        PruefeOffen(a);
        a.Kunde = k;
        a.KundeId = k?.Id;
        a.Kundenname = k?.Anzeigename ?? "";
        // Gross prices apply without a customer and for every type except business customers.
        // Prices are only recalculated when this mode actually flips.
        bool brutto = k == null || k.Typ != Kundentyp.Geschaeftskunde;
        if (brutto == a.Bruttopreise)
            return;
        a.Bruttopreise = brutto;
        foreach (AuswahlPosten p in a.Posten.Where(p => p.ArtikelId != null))
        {
            // Positions whose Artikel no longer exists keep their old price.
            Artikel? art = _db.Artikel.Include(x => x.Warengruppe)
                .FirstOrDefault(x => x.Id == p.ArtikelId);
            if (art != null)
                p.Preis = Preis(a, art);
        }
    }

    /// <summary>Der Preis eines Artikels in dieser Auswahl — brutto für den
    /// Privatkunden, netto für den Geschäftskunden.</summary>
    public decimal Preis(Auswahlschein a, Artikel art)
        => a.Bruttopreise
            ? PreisRechner.EndkundenpreisBrutto(art, _db.HoleEinstellungen())
            : art.PreisGeschaeftskunde;

    /// <summary>Die Rückgabefrist vom Tag der Auswahl an.</summary>
    public static void FristSetzen(Auswahlschein a, int tage)
        => a.RueckgabeBis = a.Datum.AddDays(Math.Max(1, tage));

    /// <summary>
    /// Speichert die Auswahl mit ihren Stücken. Die angehakten Artikel, die
    /// noch fehlen, werden nachgetragen, die entfernten verschwinden;
    /// bestehende bekommen die neue Menge. Geändert wird nur eine offene
    /// Auswahl. Die Unterschrift fällt weg, wenn sich seit der letzten etwas
    /// geändert hat — unterschrieben ist, was jetzt da liegt.
    /// </summary>
    /// <returns>Ob die Unterschrift weggefallen ist.</returns>
    public bool Speichern(Auswahlschein a, IReadOnlyDictionary<int, decimal> artikel)
    {
        PruefeOffen(a);
        if (a.KundeId == null)
            throw new InvalidOperationException(
                "Bitte wählen Sie zuerst den Kunden aus, der die Auswahl mitnimmt.");
        if (artikel.Count == 0)
            throw new InvalidOperationException("Bitte haken Sie mindestens ein Stück an.");
        if (a.RueckgabeBis < a.Datum)
            throw new InvalidOperationException(
                "Das Rückgabedatum liegt vor dem Datum der Auswahl.");

        // Taken before any position is touched, so it can be compared with the state after the
        // changes below.
        string vorher = Fingerabdruck(a);

        // die Stücke, die nicht mehr angehakt sind, fliegen raus; die übrigen
        // bekommen ihre Menge
        a.Posten.RemoveAll(p => p.ArtikelId is not int id || !artikel.ContainsKey(id));
        foreach (AuswahlPosten p in a.Posten)
            p.Menge = Math.Max(0.001m, artikel[p.ArtikelId!.Value]);

        // Keys already present as positions are skipped, so an item is never added twice. Keys
        // with no matching Artikel in the database are dropped without an error.
        List<int> neue = artikel.Keys.Where(id => a.Posten.All(p => p.ArtikelId != id)).ToList();
        List<Artikel> art = [.. _db.Artikel.Include(x => x.Warengruppe).Where(x => neue.Contains(x.Id))];
        foreach (Artikel x in art)
            a.Posten.Add(new AuswahlPosten
            {
                ArtikelId = x.Id,
                Artikelnummer = x.Artikelnummer,
                Bezeichnung = x.Bezeichnung,
                Beschreibung = x.Beschreibung,
                Einheit = x.Einheit,
                Menge = Math.Max(0.001m, artikel[x.Id]),
                Preis = Preis(a, x),
                MwStSatz = x.MwStSatz,
            });

        // Die Unterschrift fällt weg, wenn sich seit der letzten etwas geändert
        // hat — unterschrieben ist, was jetzt da liegt (und nur im späteren
        // Ändern; bei den neuen Auswahlscheinen gab es noch keine).
        bool unterschriftWeg = false;
        // Only a saved slip loses its signature here. A draft signed before its first save keeps
        // it, because nothing had been signed against stored content yet.
        if (a.Unterschrift != null && vorher != Fingerabdruck(a) && a.Id != 0)
        {
            a.Unterschrift = null;
            a.UnterschriebenAm = null;
            unterschriftWeg = true;
        }

        // The number is given once, on the first save, and is based on the slip's own year.
        if (a.Nummer == "")
            a.Nummer = NaechsteNummer(a.Datum);
        a.GeaendertAm = DateTime.Now;
        if (a.Id == 0)
            _db.Auswahlscheine.Add(a);
        _db.SaveChanges();
        return unterschriftWeg;
    }

    /// <summary>Was die Unterschrift an dem Schein bindet: die Stücke mit
    /// Menge und Preis — nicht Datum, Frist, Kunde, Rabatt.</summary>
    private static string Fingerabdruck(Auswahlschein a)
        => string.Join(";", a.Posten.OrderBy(p => p.ArtikelId)
            .Select(p => $"{p.ArtikelId}x{p.Menge:0.###}@{p.Preis:0.00}"));

    /// <summary>Die nächste freie Nummer des Jahres: AW-YYYY-NNN.</summary>
    public string NaechsteNummer(DateOnly datum)
    {
        string anfang = $"{Praefix}{datum.Year}-";
        int hoechste = _db.Auswahlscheine
            .Where(a => a.Nummer.StartsWith(anfang))
            .Select(a => a.Nummer)
            .AsEnumerable()
            .Select(n => int.TryParse(n[anfang.Length..], out int z) ? z : 0)
            .DefaultIfEmpty(0).Max();
        // Example: highest AW-2026-007 gives AW-2026-008. A suffix that is not a number counts as
        // 0. Past 999 the number simply grows to four digits.
        return $"{anfang}{hoechste + 1:000}";
    }

    /// <summary>Der Kunde unterschreibt im Geschäft, die Unterschrift kommt
    /// als PNG ans Programm zurück.</summary>
    public void Unterschreiben(Auswahlschein a, byte[] png)
    {
        PruefeOffen(a);
        a.Unterschrift = png;
        a.UnterschriebenAm = DateTime.Now;
        // A draft only changes in memory; the signature is written with its first Speichern.
        if (a.Id != 0)
            _db.SaveChanges();
    }

    /// <summary>Die Unterschrift wieder wegnehmen — der Kunde will noch etwas
    /// ändern.</summary>
    public void UnterschriftEntfernen(Auswahlschein a)
    {
        a.Unterschrift = null;
        a.UnterschriebenAm = null;
        if (a.Id != 0)
            _db.SaveChanges();
    }

    /// <summary>Die Rückgabefrist um Tage verlängern — ab dem Rückgabedatum,
    /// oder ab heute, wenn es schon verstrichen ist. Zählt mit.</summary>
    public void Verlaengern(Auswahlschein a, int tage, DateOnly heute)
    {
        PruefeOffen(a);
        // Example: due on the 10th, today is the 15th, 7 days gives the 22nd. If not yet due, it
        // counts from the due date.
        DateOnly basis = a.RueckgabeBis < heute ? heute : a.RueckgabeBis;
        VerlaengernBis(a, basis.AddDays(Math.Max(1, tage)));
    }

    /// <summary>Das Rückgabedatum direkt setzen — ein Klick im Kalender
    /// neben dem Feld. Muss in der Zukunft liegen.</summary>
    public void VerlaengernBis(Auswahlschein a, DateOnly bis)
    {
        PruefeOffen(a);
        // This only throws when the new date is both no later than the current one and before
        // today. A date shortened to today or later is accepted.
        if (bis <= a.RueckgabeBis && bis < DateOnly.FromDateTime(DateTime.Today))
            throw new InvalidOperationException(
                "Das neue Rückgabedatum muss in der Zukunft liegen.");
        a.RueckgabeBis = bis;
        // Counts every extension, including a date set directly in the calendar.
        a.Verlaengert++;
        a.GeaendertAm = DateTime.Now;
        if (a.Id != 0)
            _db.SaveChanges();
    }

    /// <summary>
    /// Die mitgenommene und nicht zurückgebrachte Ware wird verkauft: aus
    /// den verkauften Auswahl-Positionen entsteht eine Rechnung. Die
    /// Auswahl wird abgeschlossen. Ohne verkaufte Stücke entsteht keine
    /// Rechnung, die Auswahl ist trotzdem abgeschlossen. Gibt es die
    /// Rechnung, ist sie zurück.
    /// </summary>
    public Beleg? Abrechnen(Auswahlschein a)
    {
        PruefeOffen(a);
        if (a.Id == 0)
            throw new InvalidOperationException(
                "Bitte speichern Sie die Auswahl zuerst.");
        List<AuswahlPosten> verkauft = [.. a.Posten.Where(p => p.Verkauft).OrderBy(p => p.Id)];

        Beleg? rechnung = null;
        // Eine eigene Transaktion darf nur die eröffnen, die sie auch öffnet und committet —
        // sonst committet sie eine fremde.
        using IDbContextTransaction? tx = _db.Database.CurrentTransaction == null
            ? _db.Database.BeginTransaction()
            : null;
        if (verkauft.Count > 0)
        {
            BelegDienst dienst = new(_db);
            // Find only gives null when KundeId is null or the customer row no longer exists. In
            // that case the invoice is created without a customer.
            Kunde? kunde = a.KundeId is int kid ? _db.Kunden.Find(kid) : null;
            rechnung = dienst.Neu(Belegart.Rechnung, kunde);
            BelegDienst.PreismodusSetzen(rechnung, a.Bruttopreise);
            rechnung.Betreff = $"Ihre Auswahl {a.Nummer} vom {a.Datum:dd.MM.yyyy}";
            foreach (AuswahlPosten p in verkauft)
            {
                // mit einem Artikelstamm die Rechnungsposition daraus — mit
                // Preis aus der Auswahl (die Preisklasse des Kunden);
                // was nie ein Artikel war, etwa eine Preisposition
                Artikel? art = p.ArtikelId == null ? null : _db.Artikel.Find(p.ArtikelId);
                Belegposition pos = art == null
                    ? new Belegposition
                    {
                        Typ = Positionstyp.Artikel,
                        Artikelnummer = p.Artikelnummer,
                        Bezeichnung = p.Bezeichnung,
                        Beschreibung = p.Beschreibung,
                        Menge = p.Menge,
                        Einheit = p.Einheit,
                        MwStSatz = p.MwStSatz,
                    }
                    : dienst.PositionAusArtikel(rechnung, art, p.Menge);
                // The price from the slip overrides the one PositionAusArtikel works out, so the
                // invoice shows what the customer was offered. The name is taken from the slip
                // too.
                pos.Einzelpreis = p.Preis;
                pos.Bezeichnung = p.Bezeichnung;
                rechnung.Positionen.Add(pos);
            }
            dienst.Speichern(rechnung);
            // Set after the invoice has been saved, so that the invoice already has its Id.
            a.RechnungId = rechnung.Id;
        }
        a.Status = AuswahlStatus.Abgeschlossen;
        a.AbgeschlossenAm = DateTime.Now;
        a.GeaendertAm = DateTime.Now;
        _db.SaveChanges();
        tx?.Commit();
        return rechnung;
    }

    /// <summary>Einen versehentlich abgerechneten Auswahlschein
    /// wieder öffnen: die erzeugte Rechnung wird gelöscht, sofern sie noch
    /// nicht festgeschrieben ist. Ist sie festgeschrieben, bleibt die
    /// Auswahl abgeschlossen.
    /// </summary>
    public void Wiedereroeffnen(Auswahlschein a)
    {
        if (a.Status == AuswahlStatus.Offen)
            return;
        // If the invoice is already gone, the slip is simply reopened.
        if (a.RechnungId is int rid && _db.Belege.Find(rid) is Beleg rechnung)
        {
            // A fixed invoice must stay. The exception leaves the slip, including its RechnungId,
            // unchanged.
            if (!rechnung.Aenderbar)
                throw new InvalidOperationException(
                    $"Die Rechnung {rechnung.Nummer} ist schon festgeschrieben. " +
                    "Die Auswahl bleibt abgeschlossen.");
            new BelegDienst(_db).Loeschen(rechnung);
        }
        a.RechnungId = null;
        a.Status = AuswahlStatus.Offen;
        a.AbgeschlossenAm = null;
        a.GeaendertAm = DateTime.Now;
        _db.SaveChanges();
    }

    /// <summary>Einen gespeicherten Schein löschen; einer im Entwurf wird
    /// ohnehin verworfen.</summary>
    public void Loeschen(Auswahlschein a)
    {
        // A draft was never added to the context, so there is nothing to remove.
        if (a.Id == 0)
            return;
        _db.Auswahlscheine.Remove(a);
        _db.SaveChanges();
    }

    private static void PruefeOffen(Auswahlschein a)
    {
        if (a.Status != AuswahlStatus.Offen)
            throw new InvalidOperationException(
                "Die Auswahl ist schon abgeschlossen.");
    }

    /// <summary>Die Stücke einer Auswahl für Vorschau und Druck: zu jedem die
    /// Angaben der Position und, sofern vorhanden, das Hauptbild des
    /// Artikels.</summary>
    public List<AuswahlEintrag> Eintraege(Auswahlschein a)
    {
        HashSet<int> geber = a.Posten.Where(p => p.ArtikelId != null)
            .Select(p => p.ArtikelId!.Value).ToHashSet();
        Dictionary<int, byte[]> fotos = ArtikelFotoHilfe.Hauptbilder(_db, geber);
        // Unsaved positions have Id 0 and are listed after the stored ones, keeping the order in
        // which they were added.
        return a.Posten.OrderBy(p => p.Id == 0 ? int.MaxValue : p.Id)
            .Select(p => new AuswahlEintrag(
                p.Artikelnummer, p.Bezeichnung, p.Beschreibung,
                p.Menge, p.Einheit, p.Preis,
                p.ArtikelId is int id && fotos.TryGetValue(id, out var bytes) && bytes.Length > 0
                    ? bytes : null))
            .ToList();
    }

    /// <summary>Kurzes Wort zum Status für die Liste.</summary>
    public static string StatusText(Auswahlschein a, DateOnly heute)
        => a.Status == AuswahlStatus.Abgeschlossen
            ? (a.RechnungId != null ? "abgerechnet" : "zurückgegeben")
            : a.Id == 0 ? "neu"
            : a.RueckgabeBis < heute ? $"abgelaufen seit {a.RueckgabeBis:dd.MM.yyyy}"
            : $"läuft bis {a.RueckgabeBis:dd.MM.yyyy}";

    /// <summary>Vorschlag für den Dateinamen mit dem Speichern-unter-Dialog.</summary>
    public static string Dateiname(Auswahlschein a)
    {
        string basis = $"Auswahllieferschein {(a.Nummer != ""
            ? a.Nummer : "Entwurf")} {a.Kundenname}".Trim();
        // Customer names can contain characters that are not allowed in file names, such as a
        // slash. These are replaced so the dialog accepts the name.
        foreach (char c in Path.GetInvalidFileNameChars())
            basis = basis.Replace(c, '-');
        return basis + ".pdf";
    }
}
