/*
 * Manages jewellery certificate records in the BrataZaDb context: creating new ones, filling them
 * from an article or a sold invoice line, loading, saving, deleting, and deriving numbers and PDF
 * file names. Data is read with no-tracking queries from articles, invoice positions, invoices and
 * customers, and copied onto a detached Zertifikat that the caller edits. Speichern writes that
 * object back and rebuilds its metal, stone and photo rows from scratch. Speichern and Loeschen
 * both detach every tracked certificate entity when they finish, so the shared context keeps no
 * certificate state between calls.
 */
using Microsoft.EntityFrameworkCore;
using BrataZa.Core.Daten;
using BrataZa.Core.Modelle;

namespace BrataZa.Core.Dienste;

/// <summary>Schmuckzertifikate: anlegen, aus Artikel oder Verkauf übernehmen, laden und speichern.</summary>
public class ZertifikatDienst
{
    /// <summary>
    /// Context shared by all instance methods; certificate entities it tracks are detached again
    /// after each save or delete.
    /// </summary>
    private readonly BrataZaDb _db;

    public ZertifikatDienst(BrataZaDb db)
    {
        _db = db;
    }

    /// <summary>Anfertigungsarten — hier festlegen, dann sind sie überall auswählbar.</summary>
    public static readonly string[] Anfertigungen = new[]
    {
        "Handgefertigtes Unikat",
        "Einzelanfertigung nach Kundenwunsch",
        "Eigene Anfertigung, Handarbeit",
        "Gussanfertigung, von Hand veredelt",
        "Aus eigener Kollektion",
        "Umarbeitung aus Kundenmaterial",
    };

    /// <summary>
    /// Start of every generated number, followed by the year, a dash and a three-digit counter (see
    /// NaechsteNummer).
    /// </summary>
    public const string Praefix = "ZE-";

    /// <summary>Höchstens so viele Fotos hat ein Zertifikat.</summary>
    public const int HoechstFotos = 6;

    public const string StandardText =
        "Dieses Zertifikat bestätigt die Echtheit des oben beschriebenen und abgebildeten Schmuckstücks sowie die Angaben zu Edelmetall und Edelsteinen." +
        " Es dient als Nachweis, zum Beispiel gegenüber Versicherungen, und sollte zusammen mit der Rechnung aufbewahrt werden.";

    /// <summary>Eine Legierung als Text, z. B. „750 Gold".</summary>
    public static string LegierungText(ZertifikatMetall m)
    {
        // Reuses GutachtenDienst's formatting by wrapping metal name and fineness in a
        // GutachtenMetall; the weight is not passed on.
        return GutachtenDienst.LegierungText(new GutachtenMetall { Metall = m.Metall, Promille = m.Promille });
    }

    // ------------------------------------------------------------------
    // Fotos
    // ------------------------------------------------------------------

    /// <summary>Die Fotos in ihrer Reihenfolge.</summary>
    public static List<ZertifikatFoto> FotosSortiert(Zertifikat z)
    {
        // Id breaks ties between equal Sortierung values; unsaved photos all share the same Id and
        // keep their list order, because OrderBy is stable.
        return z.Fotos.OrderBy(f => f.Sortierung).ThenBy(f => f.Id).ToList();
    }

    /// <summary>Nummeriert die Fotos neu, damit die Reihenfolge lückenlos stimmt.</summary>
    public static void FotosNummerieren(Zertifikat z)
    {
        var i = 0;
        // Example: Sortierung values 0, 3, 3, 7 become 0, 1, 2, 3, with the tie settled by Id.
        foreach (var f in FotosSortiert(z))
        {
            f.Sortierung = i++;
        }
    }

    // ------------------------------------------------------------------
    // Angaben zum Material
    // ------------------------------------------------------------------

    /// <summary>Das Material aus Metallen und Steinen als ein Satz.</summary>
    public static string Material(Zertifikat z)
    {
        var woerter = z.Metalle.Select(LegierungText).ToList();
        // Stone rows with a blank kind are ignored entirely.
        var steine = z.Steine.Where(x => x.Steinart.Trim() != "").ToList();
        if (steine.Count == 1)
        {
            // A single stone row with Anzahl 3 and kind "Brillant" adds "3 Brillant"; with Anzahl
            // 1 or less, only the kind is added.
            woerter.Add((steine[0].Anzahl > 1 ? $"{steine[0].Anzahl} " : "") + steine[0].Steinart.Trim());
        }
        else if (steine.Count > 1)
        {
            // Several rows are summed, with each row counting at least 1: rows with Anzahl 0 and 4
            // give "5 Steine".
            woerter.Add($"{steine.Sum(x => Math.Max(1, x.Anzahl))} Steine");
        }
        return string.Join(", ", woerter);
    }

    private IQueryable<Zertifikat> MitAllem()
    {
        // Tracked query with all child collections, used where entities are changed or removed;
        // AsSplitQuery loads each included collection with its own SQL query.
        return _db.Zertifikate.Include(z => z.Metalle).Include(z => z.Steine).Include(z => z.Fotos).AsSplitQuery();
    }

    // ------------------------------------------------------------------
    // Einzelne Zertifikate
    // ------------------------------------------------------------------

    /// <summary>Alle, neueste zuerst.</summary>
    public List<Zertifikat> Liste()
    {
        // Photos are not loaded for the list; sorting runs in memory after all rows have been
        // read.
        return _db.Zertifikate.AsNoTracking().Include(z => z.Metalle).Include(z => z.Steine).AsSplitQuery()
            .AsEnumerable().OrderByDescending(z => z.Datum.DayNumber).ThenByDescending(z => z.Id).ToList();
    }

    /// <summary>Eines laden — mit allem, was dazugehört.</summary>
    public Zertifikat Laden(int id)
    {
        // Loaded without tracking, so the caller edits a detached copy and changes reach the
        // database only through Speichern.
        var z = MitAllem().AsNoTracking().FirstOrDefault(x => x.Id == id);
        if (z == null)
        {
            return null;
        }
        // Child rows are sorted by Reihenfolge, then Id, before the certificate is handed out.
        z.Metalle = z.Metalle.OrderBy(m => m.Reihenfolge).ThenBy(m => m.Id).ToList();
        z.Steine = z.Steine.OrderBy(m => m.Reihenfolge).ThenBy(m => m.Id).ToList();
        z.Fotos = FotosSortiert(z);
        return z;
    }

    /// <summary>Ein neues Zertifikat — mit dem zuletzt verwendeten Text vorgeschlagen.</summary>
    public Zertifikat Neu()
    {
        // Only Text and Anfertigung of the certificate with the highest Id are read; when none
        // exists yet, letztes is null and the defaults below apply.
        var letztes = _db.Zertifikate.AsNoTracking().OrderByDescending(z => z.Id).Select(z => new { z.Text, z.Anfertigung }).FirstOrDefault();
        // A blank previous text falls back to StandardText; the single empty metal gives the form
        // one row to start with.
        return new Zertifikat
        {
            Text = string.IsNullOrWhiteSpace(letztes?.Text) ? StandardText : letztes.Text,
            Anfertigung = letztes?.Anfertigung ?? "",
            Metalle = new List<ZertifikatMetall> { new ZertifikatMetall() },
        };
    }

    /// <summary>Ein Zertifikat als Vorlage — ohne Nummer, Datum und Kunde, dafür mit allen Angaben und Fotos.</summary>
    public Zertifikat Kopie(Zertifikat q)
    {
        // Starting from Neu leaves Nummer, Datum and the customer and invoice fields at their
        // defaults; Text and Anfertigung are then overwritten with the source's values.
        var z = Neu();
        z.ArtikelId = q.ArtikelId;
        z.Artikelnummer = q.Artikelnummer;
        z.Bezeichnung = q.Bezeichnung;
        z.Beschreibung = q.Beschreibung;
        z.Punze = q.Punze;
        z.Masse = q.Masse;
        z.Gesamtgewicht = q.Gesamtgewicht;
        z.Anfertigung = q.Anfertigung;
        z.Text = q.Text;
        z.Preis = q.Preis;
        z.PreisDrucken = q.PreisDrucken;
        // Child rows are built as new objects without Id, so saving inserts fresh rows rather than
        // touching the source's.
        z.Metalle = q.Metalle.Select(m => new ZertifikatMetall { Reihenfolge = m.Reihenfolge, Metall = m.Metall, Promille = m.Promille, Gewicht = m.Gewicht }).ToList();
        z.Steine = q.Steine.Select(SteinKopie).ToList();
        z.Fotos = FotosSortiert(q).Select(f => new ZertifikatFoto { Sortierung = f.Sortierung, Daten = f.Daten }).ToList();
        return z;
    }

    /// <summary>
    /// Copies the stone fields into a new object with a default Id; Speichern also uses this and
    /// then sets Reihenfolge itself.
    /// </summary>
    private static ZertifikatStein SteinKopie(ZertifikatStein x)
    {
        return new ZertifikatStein { Reihenfolge = x.Reihenfolge, Anzahl = x.Anzahl, Steinart = x.Steinart, Schliff = x.Schliff, Karat = x.Karat, Farbe = x.Farbe, Reinheit = x.Reinheit, Bemerkung = x.Bemerkung };
    }

    /// <summary>Trägt die Kundenangaben aus dem Kundenstamm ein.</summary>
    public static void KundeSetzen(Zertifikat z, Kunde k)
    {
        // An unsaved Rechnung Beleg serves only as a target for BelegDienst.AnschriftUebernehmen,
        // so that the customer name comes out in the form that method builds.
        var b = new Beleg { Art = Belegart.Rechnung };
        BelegDienst.AnschriftUebernehmen(b, k);
        z.KundeId = k.Id;
        z.Kundennummer = k.Kundennummer;
        z.Name = b.Kundenname;
        z.Geschaeftskunde = k.Typ == Kundentyp.Geschaeftskunde;
    }

    /// <summary>Übernimmt die Angaben eines Artikels — Edelmetalle und Fotos kommen mit.</summary>
    public bool ArtikelUebernehmen(Zertifikat z, int artikelId)
    {
        // An unknown article id returns false and leaves z untouched.
        var a = _db.Artikel.AsNoTracking().FirstOrDefault(x => x.Id == artikelId);
        if (a == null)
        {
            return false;
        }
        z.ArtikelId = a.Id;
        z.Artikelnummer = a.Artikelnummer;
        // A blank article text keeps whatever z already holds.
        if (a.Bezeichnung.Trim() != "")
        {
            z.Bezeichnung = a.Bezeichnung.Trim();
        }
        if (a.Beschreibung.Trim() != "")
        {
            z.Beschreibung = a.Beschreibung.Trim();
        }

        var metalle = new List<ZertifikatMetall>();
        // An alloyed weight wins, and a missing fineness (0) falls back to
        // GutachtenDienst.StandardPromille for that metal; with only a fine weight, e.g. gold 0 g
        // and fine gold 2.5 g, it records "Gold", 1000, 2.5. If neither is positive, the metal is
        // skipped.
        void Hinzu(string name, decimal gewicht, int promille, decimal fein)
        {
            if (gewicht > 0)
            {
                metalle.Add(new ZertifikatMetall { Metall = name, Promille = promille > 0 ? promille : GutachtenDienst.StandardPromille(name), Gewicht = gewicht });
            }
            else if (fein > 0)
            {
                metalle.Add(new ZertifikatMetall { Metall = name, Promille = 1000, Gewicht = fein });
            }
        }
        Hinzu("Gold", a.GewichtGold, a.LegierungGold, a.FeinGold);
        Hinzu("Platin", a.GewichtPlatin, a.LegierungPlatin, a.FeinPlatin);
        Hinzu("Palladium", a.GewichtPalladium, a.LegierungPalladium, a.FeinPalladium);
        Hinzu("Silber", a.GewichtSilber, a.LegierungSilber, a.FeinSilber);
        // Existing metals are replaced only when the article has at least one; otherwise z keeps
        // its own rows.
        if (metalle.Count > 0)
        {
            for (var i = 0; i < metalle.Count; i++)
            {
                metalle[i].Reihenfolge = i;
            }
            z.Metalle = metalle;
        }

        // Die ersten Fotos des Artikels in ihrer Reihenfolge
        var fotos = ArtikelFotoHilfe.Sortieren(_db.ArtikelFotos.AsNoTracking().Where(f => f.ArtikelId == a.Id).ToList()).Take(HoechstFotos).ToList();
        // Capped at HoechstFotos and numbered from 0; an article without photos leaves z's photos
        // unchanged.
        if (fotos.Count > 0)
        {
            z.Fotos = fotos.Select((f, i) => new ZertifikatFoto { Daten = f.Daten, Sortierung = i }).ToList();
        }
        return true;
    }

    // ------------------------------------------------------------------
    // Übernahme aus einem Verkauf (Rechnung)
    // ------------------------------------------------------------------

    /// <summary>Verkaufte Positionen, die zu einem Zertifikat taugen — nach Rechnungsnummer, Kunde, Bezeichnung oder Artikelnummer suchbar.</summary>
    public List<ZertifikatQuelle> SucheVerkaeufe(string text, int hoechstens = 200)
    {
        // Null or blank text means no filter; drafts, non-invoice documents and text-only
        // positions are always excluded.
        var t = (text ?? "").Trim();
        var abfrage = from p in _db.Belegpositionen.AsNoTracking()
                      join b in _db.Belege.AsNoTracking() on p.BelegId equals b.Id
                      where b.Art == Belegart.Rechnung && b.Status != Belegstatus.Entwurf && p.Typ != Positionstyp.Text
                      select new { p, b };
        if (t != "")
        {
            // The term is wrapped in % for a substring LIKE; % or _ typed by the user also act as
            // wildcards.
            var muster = "%" + t + "%";
            abfrage = abfrage.Where(x => EF.Functions.Like(x.b.Nummer, muster) || EF.Functions.Like(x.b.Kundenname, muster) ||
                                         EF.Functions.Like(x.p.Bezeichnung, muster) || EF.Functions.Like(x.p.Artikelnummer, muster));
        }
        // Newest invoices first, positions in their order within each invoice; the limit is
        // applied in the database, and the price is computed in memory afterwards because
        // StueckpreisBrutto is plain C#.
        var rohdaten = abfrage.OrderByDescending(x => x.b.Datum).ThenByDescending(x => x.b.Id).ThenBy(x => x.p.Nr).Take(hoechstens).AsEnumerable()
            .Select(x => new ZertifikatQuelle(x.b.Id, x.p.Id, x.b.Nummer, x.b.Datum, x.b.Kundenname, x.p.Bezeichnung, x.p.Artikelnummer, StueckpreisBrutto(x.b, x.p))).ToList();
        return rohdaten;
    }

    /// <summary>Der Gesamtbetrag durch die Stückzahl — wie viel das Schmuckstück gekostet hat.</summary>
    public static decimal StueckpreisBrutto(Beleg b, Belegposition p)
    {
        // Example: Gesamt 200 with a 10 % document discount gives 180; on net prices with
        // Steuerfall Inland and MwStSatz 19 this becomes 214.20; with Menge 2 the result is
        // 107.10. Gross-price documents and other tax cases get no VAT added.
        var netto = p.Gesamt * (1 - b.Rabatt / 100);
        if (!b.Bruttopreise && b.Steuerfall == Steuerfall.Inland)
        {
            netto *= 1 + p.MwStSatz / 100;
        }
        // A zero or negative quantity divides by 1 instead of failing.
        var menge = p.Menge > 0 ? p.Menge : 1;
        return Math.Round(netto / menge, 2, MidpointRounding.AwayFromZero);
    }

    /// <summary>Übernimmt eine verkaufte Position: Artikel, Kunde, Bezeichnung, Preis, Zahlen und das Foto.</summary>
    public bool AusRechnung(Zertifikat z, int positionId)
    {
        var p = _db.Belegpositionen.AsNoTracking().FirstOrDefault(x => x.Id == positionId);
        // The invoice is looked up only when the position exists; either missing returns false
        // with z unchanged.
        var b = p == null ? null : _db.Belege.AsNoTracking().FirstOrDefault(x => x.Id == p.BelegId);
        if (p == null || b == null)
        {
            return false;
        }

        // If the invoice's customer still exists, the current master data is used; otherwise the
        // customer data stored on the invoice is copied and the customer link is cleared.
        if (b.KundeId.HasValue && _db.Kunden.AsNoTracking().FirstOrDefault(k => k.Id == b.KundeId.Value) is Kunde kunde)
        {
            KundeSetzen(z, kunde);
        }
        else
        {
            z.KundeId = null;
            z.Kundennummer = b.Kundennummer;
            z.Name = b.Kundenname;
            z.Geschaeftskunde = b.Kundentyp == Kundentyp.Geschaeftskunde;
        }
        z.BelegId = b.Id;
        z.Rechnungsnummer = b.Nummer;
        z.Verkaufsdatum = b.Datum;
        z.Preis = StueckpreisBrutto(b, p);
        if (p.ArtikelId is int artikelId)
        {
            // Its result is ignored: an article that no longer exists simply adds nothing. The
            // position's own number, name and description then override the article's, but only
            // when they are non-blank.
            ArtikelUebernehmen(z, artikelId);
        }
        z.Artikelnummer = p.Artikelnummer != "" ? p.Artikelnummer : z.Artikelnummer;
        if (p.Bezeichnung.Trim() != "")
        {
            z.Bezeichnung = p.Bezeichnung.Trim();
        }
        if (p.Beschreibung.Trim() != "")
        {
            z.Beschreibung = p.Beschreibung.Trim();
        }

        return true;
    }

    // ------------------------------------------------------------------
    // Speichern
    // ------------------------------------------------------------------

    public int Speichern(Zertifikat z)
    {
        // Validation runs before any database work, so a rejected certificate leaves the context
        // untouched.
        if (z.Bezeichnung.Trim() == "")
        {
            throw new InvalidOperationException("Bitte geben Sie dem Schmuckstück eine Bezeichnung, z. B. „Solitärring mit Brillant“.");
        }
        if (z.Metalle.Any(m => m.Gewicht < 0) || z.Steine.Any(x => x.Anzahl < 0 || x.Karat < 0) || z.Gesamtgewicht < 0 || z.Preis < 0)
        {
            throw new InvalidOperationException("Bitte prüfen Sie die Zahlen: Gewichte und Preise dürfen nicht negativ sein.");
        }

        try
        {
            Zertifikat ziel;
            // Id 0 means new. Otherwise the stored certificate is reloaded with tracking, and all
            // of its child rows are deleted and re-added from z, so child Ids change on every
            // save.
            if (z.Id == 0)
            {
                ziel = new Zertifikat { AngelegtAm = DateTime.Now };
                _db.Zertifikate.Add(ziel);
            }
            else
            {
                ziel = MitAllem().FirstOrDefault(x => x.Id == z.Id)
                       ?? throw new InvalidOperationException("Das Zertifikat wurde inzwischen gelöscht.");
                foreach (var x in ziel.Metalle.ToList())
                {
                    _db.Remove(x);
                }
                foreach (var x in ziel.Steine.ToList())
                {
                    _db.Remove(x);
                }
                foreach (var x in ziel.Fotos.ToList())
                {
                    _db.Remove(x);
                }
                ziel.Metalle.Clear();
                ziel.Steine.Clear();
                ziel.Fotos.Clear();
            }

            // An empty number is generated from the year of Datum before SaveChanges, so only
            // already saved certificates are counted.
            ziel.Nummer = z.Nummer != "" ? z.Nummer : NaechsteNummer(z.Datum);
            ziel.Datum = z.Datum;
            ziel.KundeId = z.KundeId;
            ziel.Kundennummer = z.Kundennummer;
            ziel.Name = z.Name.Trim();
            ziel.Geschaeftskunde = z.Geschaeftskunde;
            ziel.ArtikelId = z.ArtikelId;
            ziel.Artikelnummer = z.Artikelnummer.Trim();
            ziel.BelegId = z.BelegId;
            ziel.Rechnungsnummer = z.Rechnungsnummer.Trim();
            ziel.Verkaufsdatum = z.Verkaufsdatum;
            // A zero price is stored as null, and PreisDrucken can only stay true when a price
            // remains.
            ziel.Preis = z.Preis > 0 ? z.Preis : null;
            ziel.PreisDrucken = z.PreisDrucken && ziel.Preis != null;
            ziel.Bezeichnung = z.Bezeichnung.Trim();
            // Carriage returns are stripped so that stored line breaks are plain \n.
            ziel.Beschreibung = z.Beschreibung.Replace("\r", "").Trim();
            ziel.Punze = z.Punze.Trim();
            ziel.Masse = z.Masse.Trim();
            ziel.Gesamtgewicht = z.Gesamtgewicht > 0 ? z.Gesamtgewicht : null;
            ziel.Anfertigung = z.Anfertigung.Trim();
            ziel.Text = z.Text.Replace("\r", "").Trim();
            ziel.GeaendertAm = DateTime.Now;

            // Metals with a blank name are dropped, and Reihenfolge is renumbered from 0 in the
            // list order given by the caller.
            var metalle = z.Metalle.Where(m => m.Metall.Trim() != "").ToList();
            for (var i = 0; i < metalle.Count; i++)
            {
                ziel.Metalle.Add(new ZertifikatMetall { Reihenfolge = i, Metall = metalle[i].Metall, Promille = metalle[i].Promille, Gewicht = metalle[i].Gewicht });
            }

            // A stone is kept if it has a kind or a positive carat weight.
            var steine = z.Steine.Where(x => x.Steinart.Trim() != "" || (x.Karat ?? 0) > 0).ToList();
            for (var i = 0; i < steine.Count; i++)
            {
                var x = SteinKopie(steine[i]);
                x.Reihenfolge = i;
                ziel.Steine.Add(x);
            }

            // Photos are renumbered in FotosSortiert order; HoechstFotos is not enforced here.
            var fotos = FotosSortiert(z);
            for (var i = 0; i < fotos.Count; i++)
            {
                ziel.Fotos.Add(new ZertifikatFoto { Sortierung = i, Daten = fotos[i].Daten });
            }

            _db.SaveChanges();
            // The generated number is written back onto the caller's object; the new Id is only
            // available through the return value.
            z.Nummer = ziel.Nummer;
            return ziel.Id;
        }
        catch (DbUpdateException ue)
        {
            // The inner exception usually carries the database's own error text, so that is
            // preferred in the message.
            throw new InvalidOperationException("Das Zertifikat konnte nicht gespeichert werden: " + (ue.InnerException?.Message ?? ue.Message), ue);
        }
        finally
        {
            // Runs on failure too, so a failed save leaves no half-added or half-removed entities
            // for a later SaveChanges on the shared context.
            Loslassen();
        }
    }

    public void Loeschen(int id)
    {
        try
        {
            // Children are loaded so they are tracked together with the certificate being removed;
            // an unknown id does nothing.
            var z = MitAllem().FirstOrDefault(x => x.Id == id);
            if (z == null)
            {
                return;
            }
            _db.Zertifikate.Remove(z);
            _db.SaveChanges();
        }
        finally
        {
            Loslassen();
        }
    }

    private void Loslassen()
    {
        // ToList takes a snapshot first, because detaching entries changes the tracker's
        // collection while it would still be enumerated.
        foreach (var e in _db.ChangeTracker.Entries().Where(e => e.Entity is Zertifikat or ZertifikatMetall or ZertifikatStein or ZertifikatFoto).ToList())
        {
            e.State = EntityState.Detached;
        }
    }

    /// <summary>Die nächste Nummer für ein Jahr.</summary>
    public string NaechsteNummer(DateOnly datum)
    {
        var anfang = $"{Praefix}{datum.Year}-";
        // Only numbers with this year's prefix are considered; a suffix that is not a number
        // counts as 0, and with no matches the maximum is 0.
        var hoechste = _db.Zertifikate.Where(z => z.Nummer.StartsWith(anfang)).Select(z => z.Nummer).AsEnumerable()
            .Select(n => int.TryParse(n[anfang.Length..], out var x) ? x : 0).DefaultIfEmpty(0).Max();
        // Example: existing ZE-…-009 and ZE-…-012 give ZE-…-013; the format pads to three digits,
        // and counters above 999 simply grow longer.
        return anfang + (hoechste + 1).ToString("000");
    }

    /// <summary>Ein Dateiname, unter dem man das PDF wiederfindet.</summary>
    public static string Dateiname(Zertifikat z)
    {
        // Unnumbered certificates are named "Entwurf"; any character not allowed in file names on
        // the current platform is replaced by a dash.
        var name = $"Schmuckzertifikat {(z.Nummer != "" ? z.Nummer : "Entwurf")} {z.Bezeichnung}".Trim();
        foreach (var c in Path.GetInvalidFileNameChars())
        {
            name = name.Replace(c, '-');
        }
        return name + ".pdf";
    }
}
