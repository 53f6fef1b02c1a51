/*
 * Handles buying precious metal from sellers: it lists and loads purchases, values them per metal
 * and handles their status from draft to final credit note to cancellation. The static helpers use
 * only the given Ankauf and the Metalle and Sorten tables, and Abrechnung is the basis that Summe,
 * Umsatzsteuer, Fehlt and the CSV all build on. The instance methods work through one shared
 * database context and send every write through Sichern. A draft is saved with Speichern, which
 * replaces its items and assigns a purchase number; Festschreiben then needs that saved and
 * complete draft and gives it a credit note number for the year. Final credit notes can be
 * cancelled, and final and cancelled ones are exported as CSV by date range.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using Microsoft.EntityFrameworkCore;
using BrataZa.Core.Daten;
using BrataZa.Core.Modelle;

namespace BrataZa.Core.Dienste;

public class AnkaufDienst
{
    public const string Praefix = "AK-";
    /// <summary>
    /// The context shared by all instance methods; Sichern relies on its change tracker to undo
    /// rejected changes.
    /// </summary>
    private readonly BrataZaDb db;

    public AnkaufDienst(BrataZaDb db)
    {
        this.db = db;
    }

    /// <summary>Die Handelsbezeichnung eines Postens, etwa "333er Gold".</summary>
    public static string Material(AnkaufPosten p)
    {
        // A match needs both metal and fineness; otherwise a name is built, e.g. Promille 800 with
        // Metall "Platin" gives "800er Platin".
        return Sorten.FirstOrDefault(s => s.Metall == p.Metall && s.Promille == p.Promille)
            ?.Material ?? $"{p.Promille}er {p.Metall}";
    }

    /// <summary>Der Zusatz der Handelsbezeichnung: Karat, Münze, Sterling.</summary>
    public static string Zusatz(AnkaufPosten p)
    {
        // Falls back to an empty text when no Sorte matches.
        return Sorten.FirstOrDefault(s => s.Metall == p.Metall && s.Promille == p.Promille)
            ?.Zusatz ?? "";
    }

    public List<Ankauf> Liste()
    {
        // AsEnumerable loads every purchase with its items and sorts in memory: by Status enum
        // value, then newest day first, then highest Id.
        return db.Ankaeufe.Include(a => a.Posten).AsEnumerable()
            .OrderBy(a => a.Status).ThenByDescending(a => a.Datum.DayNumber)
            .ThenByDescending(a => a.Id).ToList();
    }

    public Ankauf? Laden(int id)
    {
        // Posten are included so the calculation helpers see the items; null when the id is not
        // found.
        return db.Ankaeufe.Include(a => a.Posten).FirstOrDefault(a => a.Id == id);
    }

    /// <summary>Ein neuer Ankauf mit den aktuell hinterlegten Kursen.</summary>
    public Ankauf Neu()
    {
        // The rates and deduction are copied into the purchase, so its settlement uses these
        // values and not whatever the settings hold later.
        Einstellungen e = db.HoleEinstellungen();
        return new Ankauf
        {
            KursGold = e.KursGold,
            KursSilber = e.KursSilber,
            KursPlatin = e.KursPlatin,
            KursPalladium = e.KursPalladium,
            KurseStand = e.KurseStand,
            Abzug = e.AnkaufAbzug
        };
    }

    /// <summary>Den Verkäufer aus den Stammdaten übernehmen: Name, Anschrift,
    /// Steuernummer und, falls hinterlegt, die Bankverbindung.</summary>
    public static void KundeSetzen(Ankauf a, Kunde k)
    {
        // A Beleg that is never stored, built only to reuse the name and address derivation of
        // BelegDienst.AnschriftUebernehmen.
        Beleg b = new() { Art = Belegart.Rechnung };
        BelegDienst.AnschriftUebernehmen(b, k);
        a.KundeId = k.Id;
        a.Kundennummer = k.Kundennummer;
        a.Name = b.Kundenname;
        a.Anschrift = b.Anschrift;
        // This flag alone decides whether Umsatzsteuer charges tax on white metal.
        a.Unternehmer = k.Typ == Kundentyp.Geschaeftskunde;
        a.SteuerNrVerkaeufer = k.UstIdNr.Trim();
        // Without an IBAN in the customer data, the purchase keeps its current Iban and
        // Kontoinhaber.
        if (k.Iban.Trim() != "")
        {
            a.Iban = k.Iban.Trim();
            // An empty account holder falls back to the derived customer name.
            a.Kontoinhaber = k.Kontoinhaber.Trim() != "" ? k.Kontoinhaber.Trim() : b.Kundenname;
        }
    }

    /// <summary>Der Ankaufkurs eines Metalles in €/g Fein an diesem Ankauf.</summary>
    public static decimal Kurs(Ankauf a, string metall)
    {
        // Any other metal name gives a rate of 0, so Betrag for such an item is 0.
        return metall switch
        {
            "Gold" => a.KursGold,
            "Silber" => a.KursSilber,
            "Platin" => a.KursPlatin,
            "Palladium" => a.KursPalladium,
            _ => 0m
        };
    }

    /// <summary>Die Analyse eines Metalles (Feingewicht), falls eingetragen.
    /// Sie geht in der Abrechnung den Postengewichten vor.</summary>
    public static decimal? Analyse(Ankauf a, string metall)
    {
        // A value here replaces the item weights in Abrechnung for that metal; null means no
        // assay.
        return metall switch
        {
            "Gold" => a.AnalyseGold,
            "Silber" => a.AnalyseSilber,
            "Platin" => a.AnalysePlatin,
            "Palladium" => a.AnalysePalladium,
            _ => null
        };
    }

    /// <summary>Der ausgezahlte Anteil des Kurses nach dem Abzug in Prozent.</summary>
    public static decimal Auszahlungsanteil(Ankauf a)
    {
        // Abzug 8 gives 0.92; an Abzug above 100 is clamped to 0.
        return Math.Max(0m, 1m - (a.Abzug / 100m));
    }

    /// <summary>Der auszuzahlende Kurs eines Metalles.</summary>
    public static decimal AnkaufKurs(Ankauf a, string metall)
    {
        // Example: Kurs 60 €/g with Abzug 8 gives 55.2 €/g fine.
        return Kurs(a, metall) * Auszahlungsanteil(a);
    }

    /// <summary>Das Feingewicht eines Postens.</summary>
    public static decimal Fein(AnkaufPosten p)
    {
        return Legierungen.Feinmetall(p.Gewicht, p.Promille);
    }

    /// <summary>Der Auszahlungsbetrag eines Postens.</summary>
    public static decimal Betrag(Ankauf a, AnkaufPosten p)
    {
        // Each item is rounded to cents on its own, e.g. 10 g fine at 55.2 €/g gives 552.00.
        return Geld(Fein(p) * AnkaufKurs(a, p.Metall));
    }

    /// <summary>Die Abrechnung je Metall - in dieser Reihenfolge.</summary>
    public static List<AnkaufMetall> Abrechnung(Ankauf a)
    {
        List<AnkaufMetall> liste = [];
        // The fixed order of Metalle sets the order of the result; items whose metal is not in
        // that list never appear.
        foreach (string m in Metalle)
        {
            List<AnkaufPosten> posten = a.Posten
                .Where(p => p.Metall == m && p.Gewicht > 0).ToList();
            decimal? probe = Analyse(a, m);
            // A metal is skipped only when it has no weighted items and no positive assay.
            if (posten.Count == 0 && (probe is null || probe <= 0m))
            {
                continue;
            }
            // The fine weight always comes from the items, even when an assay sets the amount.
            decimal fein = posten.Sum(Fein);
            decimal betrag;
            // Whenever an assay value is present, the amount is that fine weight times the rate,
            // rounded once; e.g. 12.5 g gold at 55.2 €/g gives 690.00.
            if (probe.HasValue)
            {
                betrag = Geld(probe.Value * AnkaufKurs(a, m));
            }
            else
            {
                // Without an assay, the amount is the sum of the item amounts, each already
                // rounded to cents.
                betrag = posten.Sum(p => Betrag(a, p));
            }
            liste.Add(new AnkaufMetall(m, fein, probe, Kurs(a, m), betrag));
        }
        return liste;
    }

    /// <summary>Die Summe der Abrechnung.</summary>
    public static decimal Summe(Ankauf a)
    {
        // The net sum of all metals, without Umsatzsteuer.
        return Abrechnung(a).Sum(x => x.Betrag);
    }

    /// <summary>Die umsatzsteuerpflichtige Bemessungsgrundlage: Weißmetall,
    /// das heißt alles außer Gold.</summary>
    public static decimal NettoWeissmetall(Ankauf a)
    {
        // Example: silver 100.00 and platinum 200.00 give 300.00; gold amounts are left out.
        return Abrechnung(a).Where(m => m.Metall != "Gold").Sum(m => m.Betrag);
    }

    /// <summary>Die Umsatzsteuer auf das Weißmetall - nur, wenn der Verkäufer
    /// Unternehmer ist. Gold bleibt ohne Umsatzsteuer.</summary>
    public static decimal Umsatzsteuer(Ankauf a)
    {
        if (!a.Unternehmer)
        {
            return 0m;
        }
        // Example: 300.00 × 19 / 100 = 57.00, rounded to cents.
        return Geld(NettoWeissmetall(a) * MwStSatzWeissmetall / 100m);
    }

    /// <summary>Der Auszahlungsbetrag: Summe plus die Umsatzsteuer auf das Weißmetall.</summary>
    public static decimal Auszahlungsbetrag(Ankauf a)
    {
        // Example: gold 690.00 plus white metal 300.00 plus 57.00 tax gives 1047.00.
        return Summe(a) + Umsatzsteuer(a);
    }

    /// <summary>Enthält die Abrechnung Gold?</summary>
    public static bool MitGold(Ankauf a)
    {
        // True for gold items with weight as well as for a positive gold assay alone.
        return Abrechnung(a).Any(m => m.Metall == "Gold");
    }

    /// <summary>Der Wert aller Posten nach ihrem Gewicht.</summary>
    public static decimal SummeGeschaetzt(Ankauf a)
    {
        // Uses only item weights and ignores assays, so an estimate can be shown next to the
        // assayed result.
        return a.Posten.Where(p => p.Gewicht > 0).Sum(p => Betrag(a, p));
    }

    /// <summary>Ist für mindestens ein Metall eine Analyse eingetragen?</summary>
    public static bool MitAnalyse(Ankauf a)
    {
        // Any assay value that is not null counts here, even 0, whereas Abrechnung needs a
        // positive one.
        return Metalle.Any(m => Analyse(a, m) != null);
    }

    /// <summary>Fehlt der Ausweis bei einer Barauszahlung ab der Grenze?</summary>
    public static bool AusweisFehlt(Ankauf a)
    {
        // The limit is checked against the amount including tax, and an amount of exactly 2000.00
        // already needs an ID document.
        return a.Auszahlung == AnkaufAuszahlung.Bar
            && Auszahlungsbetrag(a) >= GwgGrenzeBar && a.Ausweis.Trim() == "";
    }

    private static decimal Geld(decimal x)
    {
        // Rounds to cents with midpoints away from zero: 2.345 becomes 2.35.
        return Math.Round(x, 2, MidpointRounding.AwayFromZero);
    }

    public void Speichern(Ankauf a, IEnumerable<AnkaufPosten> posten)
    {
        // Final or cancelled purchases are rejected before anything is changed.
        PruefeVorlaeufig(a);
        // Items with a weight of 0 or less are dropped here, before validation.
        List<AnkaufPosten> drin = posten.Where(p => p.Gewicht > 0).ToList();
        // The fineness must be between 1 and 1000 per mille.
        if (drin.Any(p => p.Gewicht < 0 || p.Promille is <= 0 or > 1000))
        {
            throw new InvalidOperationException(
                "Bitte prüfen Sie Gewicht und Feingehalt.");
        }
        // A purchase with only an assay and no weighted items may still be saved.
        if (drin.Count == 0 && !MitAnalyse(a))
        {
            throw new InvalidOperationException(
                "Bitte tragen Sie mindestens ein Gewicht ein.");
        }
        // Die alten Posten werden entfernt und, falls schon gespeichert, gelöscht.
        foreach (AnkaufPosten p in a.Posten.ToList()) // ToList: wir mutieren während
        {                                            // wir das Original iterieren
            a.Posten.Remove(p);
            // Items with Id 0 were never stored, so they only leave the collection.
            if (p.Id != 0)
            {
                db.AnkaufPosten.Remove(p);
            }
        }
        int n = 0;
        foreach (AnkaufPosten p in drin)
        {
            // New item objects are built from the input rather than attaching the passed ones,
            // with weight rounded to 2 decimals and Reihenfolge counted from 0 in input order.
            a.Posten.Add(new AnkaufPosten
            {
                Metall = p.Metall,
                Promille = p.Promille,
                Gewicht = Math.Round(p.Gewicht, 2),
                Beschreibung = p.Beschreibung.Trim(),
                Reihenfolge = n++
            });
        }
        // The purchase number is assigned only once, on first save, from the year of Datum.
        if (a.Nummer == "")
        {
            a.Nummer = NaechsteNummer(a.Datum);
        }
        a.Name = a.Name.Trim();
        a.Iban = IbanPruefer.Normalisieren(a.Iban);
        a.GeaendertAm = DateTime.Now;
        // Only a new purchase is added; an already tracked one is written through change tracking.
        if (a.Id == 0)
        {
            db.Ankaeufe.Add(a);
        }
        Sichern();
    }

    private void Sichern()
    {
        try
        {
            db.SaveChanges();
        }
        catch (Exception ex) when (ex is DbUpdateException
            or InvalidOperationException)
        {
            // Ohne das hängt ein abgewiesenes Speichern an der verfolgten Entity
            // und verklebt den nächsten Vorgang unbemerkt mit dem alten.
            foreach (var e in db.ChangeTracker.Entries().Where(
                e => e.Entity is Ankauf or AnkaufPosten).ToList())
            {
                // Entries added during the failed attempt are detached so the next SaveChanges
                // does not insert them again.
                if (e.State == EntityState.Added)
                {
                    e.State = EntityState.Detached;
                }
                else if (e.State is EntityState.Modified or EntityState.Deleted)
                {
                    // Changed or deleted entries take back the stored values from the database.
                    e.Reload();
                }
            }
            if (ex is InvalidOperationException)
            {
                throw; // die war schon eine für den Benutzer
            }
            // A database error becomes a message for the user, using the inner exception's text
            // when there is one.
            throw new InvalidOperationException(
                "Der Ankauf konnte nicht gespeichert werden: "
                + (ex.InnerException?.Message ?? ex.Message), ex);
        }
    }

    /// <summary>Was vor dem Festschreiben noch fehlt - leere Liste heißt: bereit.</summary>
    public static List<string> Fehlt(Ankauf a)
    {
        List<string> fehlt = [];
        if (a.Name.Trim() == "")
        {
            fehlt.Add("Name des Verkäufers");
        }
        if (a.Anschrift.Trim() == "")
        {
            fehlt.Add("Anschrift des Verkäufers");
        }
        // Built from Abrechnung, so a purchase with only an assay counts as having content.
        List<AnkaufMetall> abr = Abrechnung(a);
        if (abr.Count == 0)
        {
            fehlt.Add("mindestens ein Gewicht oder eine Analyse");
        }
        // Rates are checked only for metals that appear in the settlement.
        foreach (AnkaufMetall m in abr.Where(m => m.Kurs <= 0m))
        {
            fehlt.Add("Kurs für " + m.Metall);
        }
        if (a.Auszahlung == AnkaufAuszahlung.Ueberweisung && a.Iban.Trim() == "")
        {
            fehlt.Add("IBAN für die Überweisung");
        }
        // Die Steuernummer ist nur nötig, wenn Umsatzsteuer ausgewiesen wird.
        if (Umsatzsteuer(a) > 0m && a.SteuerNrVerkaeufer.Trim() == "")
        {
            fehlt.Add("Steuernummer oder USt-IdNr. des Verkäufers");
        }
        return fehlt;
    }

    /// <summary>Die Gutschrift endgültig machen: Datum, Nummer, Betrag.
    /// Danach ist der Vorgang für immer abgeschlossen.</summary>
    public void Festschreiben(Ankauf a, DateOnly datum)
    {
        // The order of checks is draft, already saved, complete, then a valid IBAN for transfers.
        PruefeVorlaeufig(a);
        if (a.Id == 0)
        {
            throw new InvalidOperationException(
                "Bitte speichern Sie den Ankauf zuerst.");
        }
        List<string> fehlt = Fehlt(a);
        if (fehlt.Count > 0)
        {
            throw new InvalidOperationException(
                "Für die Gutschrift fehlt noch: "
                + string.Join(", ", fehlt) + ".");
        }
        if (a.Auszahlung == AnkaufAuszahlung.Ueberweisung
            && !IbanPruefer.IstGueltig(a.Iban))
        {
            throw new InvalidOperationException(
                "Die IBAN ist nicht gültig. Bitte prüfen Sie sie.");
        }
        a.GutschriftDatum = datum;
        // The credit note series follows the year of the given date, not the purchase's Datum.
        a.GutschriftNummer = NaechsteGutschriftNummer(datum);
        // The payout amount is stored here; the CSV export uses this value for final credit notes.
        a.Betrag = Auszahlungsbetrag(a);
        // From now on PruefeVorlaeufig rejects Speichern, Festschreiben and Loeschen for this
        // purchase.
        a.Status = AnkaufStatus.Endgueltig;
        a.FestgeschriebenAm = DateTime.Now;
        a.GeaendertAm = DateTime.Now;
        Sichern();
    }

    /// <summary>Eine endgültige Gutschrift stornieren, mit Begründung.</summary>
    public void Stornieren(Ankauf a, string grund)
    {
        // Cancelling keeps the credit note number, date and stored amount; only status, time and
        // reason change.
        if (a.Status != AnkaufStatus.Endgueltig)
        {
            throw new InvalidOperationException(
                "Nur endgültige Gutschriften können storniert werden.");
        }
        if (grund.Trim() == "")
        {
            throw new InvalidOperationException(
                "Bitte geben Sie einen Grund für das Storno an.");
        }
        a.Status = AnkaufStatus.Storniert;
        a.StorniertAm = DateTime.Now;
        a.StornoGrund = grund.Trim();
        a.GeaendertAm = DateTime.Now;
        Sichern();
    }

    /// <summary>Nur ein vorläufiger Ankauf darf gelöscht werden.</summary>
    public void Loeschen(Ankauf a)
    {
        PruefeVorlaeufig(a);
        // A purchase that was never saved has nothing in the database to delete.
        if (a.Id == 0)
        {
            return;
        }
        db.Ankaeufe.Remove(a);
        Sichern();
    }

    /// <summary>
    /// Shared guard of every method that changes a draft; its message depends on whether the
    /// purchase is cancelled or final.
    /// </summary>
    private static void PruefeVorlaeufig(Ankauf a)
    {
        if (a.Status != AnkaufStatus.Vorlaeufig)
        {
            throw new InvalidOperationException(
                a.Status == AnkaufStatus.Storniert
                ? "Die Gutschrift ist storniert und kann nicht mehr geändert werden."
                : "Die Gutschrift ist endgültig und kann nicht mehr geändert werden.");
        }
    }

    public string NaechsteNummer(DateOnly datum)
    {
        string anfang = $"{Praefix}{datum.Year}-";
        // The prefix filter runs in the database and the highest suffix is found in memory.
        int hoechste = Hoechste(db.Ankaeufe.Where(a => a.Nummer.StartsWith(anfang))
            .Select(a => a.Nummer), anfang);
        // Three digits, so after AK-Y-041 comes AK-Y-042, and larger numbers simply get longer.
        return $"{anfang}{hoechste + 1:000}";
    }

    public const string GutschriftPraefix = "GU-";

    /// <summary>Die nächste Gutschriftsnummer, je Kalenderjahr eine eigene Reihe.</summary>
    public string NaechsteGutschriftNummer(DateOnly datum)
    {
        string anfang = $"{GutschriftPraefix}{datum.Year}-";
        int hoechste = Hoechste(db.Ankaeufe
            .Where(a => a.GutschriftNummer.StartsWith(anfang)).Select(a => a.GutschriftNummer),
            anfang);
        // Four digits per year: if no credit note exists yet in that year, the first one ends in
        // 0001.
        return $"{anfang}{hoechste + 1:0000}";
    }

    private static int Hoechste(IQueryable<string> nummern, string anfang)
    {
        // Suffixes that are not numbers count as 0, and an empty set gives 0, so the next number
        // is 1.
        return nummern.AsEnumerable()
            .Select(n => int.TryParse(n[anfang.Length..], out int z) ? z : 0)
            .DefaultIfEmpty(0).Max();
    }

    /// <summary>Der Stand des Ankaufs als Text für die Anzeige.</summary>
    public static string StatusText(Ankauf a)
    {
        if (a.Status == AnkaufStatus.Storniert)
        {
            return $"Gutschrift {a.GutschriftNummer} vom {a.GutschriftDatum:dd.MM.yyyy} (storniert am {a.StorniertAm:dd.MM.yyyy})";
        }
        if (a.Status == AnkaufStatus.Endgueltig)
        {
            return $"Gutschrift {a.GutschriftNummer} vom {a.GutschriftDatum:dd.MM.yyyy}";
        }
        // Unsaved purchases are shown as "neu", saved drafts as an offer.
        return a.Id != 0 ? "Angebot (vorläufig)" : "neu";
    }

    /// <summary>Der Dateiname des PDF zu diesem Ankauf.</summary>
    public static string Dateiname(Ankauf a)
    {
        string name = a.Status == AnkaufStatus.Storniert
            ? "Gutschrift " + a.GutschriftNummer + " storniert"
            : a.Status == AnkaufStatus.Endgueltig
                ? "Gutschrift " + a.GutschriftNummer
                : ("Ankaufangebot " + (a.Nummer != "" ? a.Nummer : "Entwurf") + " " + a.Name).Trim();
        // Characters that are not allowed in file names on this system are replaced with a hyphen.
        foreach (char c in Path.GetInvalidFileNameChars())
        {
            name = name.Replace(c, '-');
        }
        return name + ".pdf";
    }

    /// <summary>Die Metalle in einer festen Reihenfolge - Gold zuerst.</summary>
    public static readonly string[] Metalle = ["Gold", "Silber", "Platin", "Palladium"];

    /// <summary>Ab diesem Betrag muss bei Barauszahlung ein Ausweis erfasst sein.</summary>
    public const decimal GwgGrenzeBar = 2000m;

    /// <summary>Die gängigen Handelssorten mit ihrem Feingehalt in Promille.</summary>
    public static readonly IReadOnlyList<AnkaufSorte> Sorten =
    [
        new("Gold", 333, "333er Gold", "8 Karat"),
        new("Gold", 375, "375er Gold", "9 Karat"),
        new("Gold", 585, "585er Gold", "14 Karat"),
        new("Gold", 750, "750er Gold", "18 Karat"),
        new("Gold", 900, "900er Gold", "Münzen"),
        new("Gold", 916, "916er Gold", "22 Karat, Münzen"),
        new("Gold", 999, "Feingold 999", "Münzen, Barren"),

        new("Silber", 800, "800er Silber", ""),
        new("Silber", 835, "835er Silber", ""),
        new("Silber", 925, "925er Silber", "Sterling"),
        new("Silber", 999, "Feinsilber 999", "Münzen, Barren"),

        new("Platin", 950, "950er Platin", ""),
        new("Platin", 999, "Feinplatin 999", "Münzen, Barren"),

        new("Palladium", 500, "500er Palladium", ""),
        new("Palladium", 950, "950er Palladium", ""),
        new("Palladium", 999, "Feinpalladium 999", "Münzen, Barren"),
    ];

    /// <summary>Der Steuersatz auf das Weißmetall in Prozent; Gold bleibt außen vor.</summary>
    public const decimal MwStSatzWeissmetall = 19m;

    /// <summary>Derselbe Steuersatz als Anteil (0,19).</summary>
    public const decimal MwstSatz = MwStSatzWeissmetall / 100m;

    public string AnkaufbuchCsv(DateOnly von, DateOnly bis)
    {
        // German formatting gives decimal commas, which works because fields are separated by
        // semicolons.
        CultureInfo de = CultureInfo.GetCultureInfo("de-DE");
        StringBuilder b = new();
        b.AppendLine("Gutschrift;Datum;Ankauf;Kundennummer;Name;Auszahlung;Feingold g;Feinsilber g;Feinplatin g;Feinpalladium g;Umsatzsteuer €;Auszahlung €;Ausweis;Storno");

        // The status filter runs in the database, the date range in memory; rows are sorted by the
        // credit note number as text.
        foreach (Ankauf g in db.Ankaeufe.Include(x => x.Posten)
            .Where(x => x.Status != AnkaufStatus.Vorlaeufig).AsEnumerable()
            .Where(x => x.GutschriftDatum >= von && x.GutschriftDatum <= bis)
            .OrderBy(x => x.GutschriftNummer))
        {
            bool storniert = g.Status == AnkaufStatus.Storniert;
            // Cancelled credit notes are listed with zero fine weights, tax and amount.
            List<AnkaufMetall> abr = storniert ? [] : Abrechnung(g);

            string FeinText(string m) =>
                (abr.FirstOrDefault(x => x.Metall == m)?.Fein ?? 0m).ToString("0.####", de);

            // Tax is recalculated from the current data, while the amount column uses the Betrag
            // stored by Festschreiben.
            var zeile = string.Join(";", [
                g.GutschriftNummer,
                g.GutschriftDatum?.ToString("dd.MM.yyyy", de),
                g.Nummer,
                Feld(g.Kundennummer),
                Feld(g.Name),
                g.Auszahlung == AnkaufAuszahlung.Bar ? "bar" : "Überweisung",
                FeinText("Gold"),
                FeinText("Silber"),
                FeinText("Platin"),
                FeinText("Palladium"),
                (storniert ? 0m : Umsatzsteuer(g)).ToString("0.00", de),
                (storniert ? 0m : g.Betrag).ToString("0.00", de),
                Feld(g.Ausweis),
                Feld(storniert ? $"storniert am {g.StorniertAm:dd.MM.yyyy}: {g.StornoGrund}" : "")
            ]);
            b.AppendLine(zeile);
        }
        return b.ToString();

        // Quotes every text field, doubles inner quotes, removes carriage returns and turns line
        // feeds into ", " so each record stays on one line.
        static string Feld(string s)
        {
            return "\"" + s.Replace("\"", "\"\"").Replace("\r", "").Replace("\n", ", ") + "\"";
        }
    }
}
