using System.Linq;
using Microsoft.EntityFrameworkCore;
using BrataZa.Core.Daten;
using BrataZa.Core.Modelle;

namespace BrataZa.Core.Dienste;

/// <summary>
/// Das Ergebnis des Abo-Laufs: die neu entstandenen Rechnungen und die Abläufe, die nicht gingen.
/// </summary>
public record AboErgebnis(List<Beleg> Rechnungen, List<string> Fehler);

/// <summary>
/// Wiederkehrende Rechnungen: Leistungen an denselben Kunden, die in regelmäßigen Abständen
/// abgerechnet werden — etwa Wartung, Mietkosten, Pflege.
///
/// Eine vorhandene Rechnung wird mit einem Wiederholrhythmus Vorlage eines **Abonnements** (Kunde,
/// Positionen — die Vorlage-Rechnung wird danach nicht verändert). Daraus entsteht je Zeitraum eine
/// neue Rechnung, die wie jede andere festgeschrieben wird.
///
/// Erzeugt wird **alles, was fällig ist**: wer die Abrechnung einige Tage schiebt, holt sie beim
/// nächsten Lauf nach.
/// </summary>
public class AboDienst
{
    private readonly BrataZaDb _db;

    public AboDienst(BrataZaDb db) => _db = db;

    /// <summary>Die üblichen Rhythmen, Monatszahl → Bezeichnung.</summary>
    public static string IntervallText(int monate) => monate switch
    {
        1 => "monatlich", 3 => "vierteljährlich", 6 => "halbjährlich", 12 => "jährlich", _ => $"alle {monate} Monate",
    };

    /// <summary>
    /// Macht aus einer vorhandenen Rechnung die Vorlage eines neuen Abonnements. Die Rechnung selbst
    /// bleibt unberührt (und wird später im Abo auch nicht verändert) — die erste Folgerechnung kommt
    /// ein Intervall nach ihrem Datum (oder nach dem Beginn ihres Leistungszeitraums) dran.
    /// </summary>
    public Abo AusRechnung(Beleg rechnung, int intervallMonate = 1)
    {
        if (rechnung.Art != Belegart.Rechnung || rechnung.Id == 0)
            throw new InvalidOperationException("Ein Abo lässt sich nur aus einer gespeicherten Rechnung anlegen.");
        if (rechnung.KundeId is not int kunde)
            throw new InvalidOperationException("Für ein Abo braucht die Rechnung einen Kunden.");

        // The first due date is one interval after the service start, falling back to the invoice
        // date; e.g. LeistungVon 15.01. with 1 month gives 15.02.
        var start = rechnung.LeistungVon ?? rechnung.Datum;
        var abo = new Abo { KundeId = kunde, VorlageBelegId = rechnung.Id,
            Bezeichnung = string.IsNullOrWhiteSpace(rechnung.Betreff) ? "Abo" : rechnung.Betreff.Trim(),
            IntervallMonate = intervallMonate, NaechsteRechnung = start.AddMonths(intervallMonate) };
        _db.Abos.Add(abo);
        _db.SaveChanges();
        return abo;
    }

    /// <summary>Alle Abonnements (aktive zuerst, nach Abrechnungstag).</summary>
    public List<Abo> Liste()
        => _db.Abos.Include(a => a.Kunde).AsEnumerable().OrderBy(a => !a.Aktiv).ThenBy(a => a.NaechsteRechnung).ToList();

    /// <summary>Ist die nächste Abrechnung dieses Abos fällig (und läuft es noch)?</summary>
    public static bool IstFaellig(Abo a, DateOnly heute)
        => a.Aktiv && a.NaechsteRechnung <= heute && (a.Ende == null || a.NaechsteRechnung <= a.Ende);

    /// <summary>Wie viele Rechnungen fällig sind (für den Hinweis „Abos sind fällig")? Die Zeiträume werden dabei einzeln gezählt — bei mehreren Monaten Rückstand sind es mehrere.</summary>
    public int AnzahlFaellig(DateOnly? heute = null)
    {
        var tag = heute ?? DateOnly.FromDateTime(DateTime.Today);
        // Pre-filters in the database; Zeitraeume then applies the end date and the cap of 60, so
        // subscriptions past their end count 0.
        return _db.Abos.AsNoTracking().Where(a => a.Aktiv && a.NaechsteRechnung <= tag).AsEnumerable()
            .Sum(a => Zeitraeume(a, tag).Count);
    }

    /// <summary>
    /// Die Rechnungen, die an diesem Tag fällig wären, je als (von, bis) der berechnete Zeitraum —
    /// von „Nächste Rechnung" an je ein Intervall, höchstens bis zum Ende des Abos; gedeckelt auf 60,
    /// wer seine Abonnements Jahre nicht geöffnet hat, bekommt nicht hundert Rechnungen in einem Rutsch.
    /// </summary>
    public static List<(DateOnly Von, DateOnly Bis)> Zeitraeume(Abo a, DateOnly heute)
    {
        var liste = new List<(DateOnly Von, DateOnly Bis)>();
        // A zero or negative interval would never advance the loop, so it yields no periods.
        if (a.IntervallMonate <= 0) return liste;
        var von = a.NaechsteRechnung;
        while (a.Aktiv && von <= heute
            && (a.Ende is not DateOnly e || von <= e)
            && liste.Count < 60)
        {
            // A period runs to the day before the next start; e.g. 01.04. with 3 months gives
            // 01.04.–30.06., and a period crossing Ende is cut at Ende.
            var bis = von.AddMonths(a.IntervallMonate).AddDays(-1);
            if (a.Ende is DateOnly ende && bis > ende) bis = ende;
            liste.Add((von, bis));
            von = von.AddMonths(a.IntervallMonate);
        }
        return liste;
    }

    private static readonly System.Globalization.CultureInfo De = System.Globalization.CultureInfo.GetCultureInfo("de-DE");

    /// <summary>„April 2026" bei einem vollen Monat, sonst „01.04.2026 – 30.04.2026".</summary>
    public static string ZeitraumText(DateOnly von, DateOnly bis)
        => von.Day == 1 && bis == von.AddMonths(1).AddDays(-1)
            ? von.ToString("MMMM yyyy", De)
            : $"{von:dd.MM.yyyy} – {bis:dd.MM.yyyy}";

    /// <summary>
    /// Erzeugt alle fälligen Folgerechnungen der (ausgewählten) Abonnements. Je fälliger Zeitraum
    /// (siehe Zeitraeume) eine eigene Rechnung — bei mehreren Monaten Rückstand kommen also mehrere —
    /// mit Datum = heute und den Positionen der Vorlage. Festgeschrieben, nicht gedruckt.
    /// </summary>
    public AboErgebnis RechnungenErstellen(DateOnly? heute = null, IEnumerable<int>? nurAbos = null)
    {
        var tag = heute ?? DateOnly.FromDateTime(DateTime.Today);
        var dienst = new BelegDienst(_db);
        var neue = new List<Beleg>();
        var fehler = new List<string>();
        var auswahl = nurAbos?.ToHashSet();

        foreach (var abo in _db.Abos.Include(a => a.Kunde).Where(a => a.Aktiv).ToList())
        {
            if (auswahl != null && !auswahl.Contains(abo.Id)) continue;

            var vorlage = _db.Belege.Include(b => b.Positionen).FirstOrDefault(b => b.Id == abo.VorlageBelegId);
            if (vorlage == null || abo.Kunde == null)
            {
                fehler.Add($"{abo.Bezeichnung}: Die Vorlage-Rechnung oder der Kunde fehlt.");
                continue;
            }

            foreach (var (von, bis) in Zeitraeume(abo, tag))
            {
                var rechnung = dienst.Neu(Belegart.Rechnung, abo.Kunde);
                rechnung.Datum = tag;
                rechnung.LeistungVon = von;
                rechnung.LeistungBis = bis;
                rechnung.Betreff = $"{abo.Bezeichnung} {ZeitraumText(von, bis)}";
                rechnung.FotosDrucken = vorlage.FotosDrucken;
                rechnung.FotoGroesseMm = vorlage.FotoGroesseMm;
                rechnung.Rabatt = vorlage.Rabatt;
                rechnung.Steuerfall = vorlage.Steuerfall;
                BelegDienst.PreismodusSetzen(rechnung, vorlage.Bruttopreise);
                // Neu may prefill positions; they are dropped so the new invoice carries exactly
                // the template's positions in their numbered order.
                rechnung.Positionen.Clear();   // die Positionen kommen aus der Vorlage
                foreach (var p in vorlage.Positionen.OrderBy(p => p.Nr))
                    rechnung.Positionen.Add(BelegDienst.Kopie(p, 1));
                try { dienst.Festschreiben(rechnung); }
                catch (InvalidOperationException e)
                {
                    // A failed, never-saved invoice is detached so the next SaveChanges does not
                    // insert it half-built.
                    if (rechnung.Id == 0) _db.Entry(rechnung).State = EntityState.Detached;
                    fehler.Add($"{abo.Kunde.Anzeigename}, {abo.Bezeichnung}: {e.Message.Replace("\n", " ")}");
                    // Stops this subscription at its first failed period, leaving NaechsteRechnung
                    // on it so the next run retries from there rather than skipping a period.
                    break;
                }
                neue.Add(rechnung);

                // Advancing from the period start keeps the day of month stable instead of
                // drifting with the invoice date.
                abo.NaechsteRechnung = von.AddMonths(abo.IntervallMonate);
                abo.AnzahlRechnungen++;
                // Once the next start lies past Ende the subscription is switched off; the list
                // and the due count then show it as ended.
                if (abo.Ende is DateOnly enden && abo.NaechsteRechnung > enden) abo.Aktiv = false;
                _db.Belegprotokolle.Add(new Belegprotokoll { BelegId = rechnung.Id, Text = $"aus Abo „{abo.Bezeichnung}“ erstellt" });
                // Saved per invoice, so invoices already created stay recorded with their advanced
                // due date even if a later one fails.
                _db.SaveChanges();
            }
        }
        return new AboErgebnis(neue, fehler);
    }

    /// <summary>Vorlage, Intervall, Abrechnungstag, Enddatum, „Aktiv" (jedes Feld am Datensatz) speichern.</summary>
    public void Speichern() => _db.SaveChanges();

    public void Loeschen(Abo a)
    {
        _db.Abos.Remove(a);
        _db.SaveChanges();
    }

    /// <summary>Der Bruttobetrag je Leistungsrhythmus — aus der Vorlage-Rechnung berechnet; für die Liste.</summary>
    public decimal Betrag(Abo a)
    {
        var vorlage = _db.Belege.AsNoTracking().Include(b => b.Positionen).FirstOrDefault(b => b.Id == a.VorlageBelegId);
        // A deleted template shows 0 in the list instead of an error.
        return vorlage == null ? 0m : BelegDienst.Berechnen(vorlage).Brutto;
    }
}
