using Microsoft.EntityFrameworkCore;
using BrataZa.Core.Modelle;

namespace BrataZa.Core.Dienste;

/// <summary>
/// Wertgutachten (Schmuckschätzung): Anlage, Berechnung und Speicherung.
/// Der Wert ergibt sich aus dem Metallwert (Feingewicht × Tageskurs), dem Steinwert und der Arbeit je Stück.
/// Gutachten laufen in einer eigenen Nummernfolge "WG-2025-001".
/// </summary>
public class GutachtenDienst(Daten.BrataZaDb db)
{
    private Daten.BrataZaDb aez = db;

    public const string Praefix = "WG-";
    public const int FotosJeStueck = 6;
    public const string StandardSchlusstext = "Die Bewertung erfolgte nach bestem Wissen anhand einer Sichtprüfung der vorgelegten Stücke, ohne die Fassungen zu öffnen. Gewichte gefasster Edelsteine sind aus den Maßen geschätzt. Der Edelmetallwert beruht auf den Edelmetallkursen am Stichtag.\nDas Gutachten gilt nur für die beschriebenen und abgebildeten Stücke und nur zum Stichtag. Es ist für den Auftraggeber und den genannten Zweck bestimmt; eine Weitergabe an Dritte bedarf der Zustimmung des Gutachters. Für Eigenschaften, die ohne Demontage oder Laboruntersuchung nicht erkennbar sind (z. B. Behandlungen von Edelsteinen), wird keine Haftung übernommen.";

    // ----- Wortlaut ---------------------------------------------------------

    /// <summary>Was genau bewertet wurde; der Wortlaut steht im Schriftstück selbst.</summary>
    public static string WertartText(Wertart w) => w == Wertart.Verkehrswert
        ? "Ermittelt wird der Verkehrswert: der Preis, der am Stichtag im gewöhnlichen Geschäftsverkehr beim Verkauf der Stücke voraussichtlich zu erzielen wäre."
        : "Ermittelt wird der Wiederbeschaffungswert: der Preis, der am Stichtag für die Neuanschaffung gleichartiger Stücke gleicher Qualität im Fachhandel aufzuwenden wäre, einschließlich Mehrwertsteuer.";

    /// <summary>Kurzform für Überschriften und Liste.</summary>
    public static string WertartName(Wertart w) => w == Wertart.Verkehrswert ? "Verkehrswert" : "Wiederbeschaffungswert";

    // ----- Metalle ----------------------------------------------------------

    /// <summary>Legierungsgehalte je Metall mit Beschriftung.</summary>
    public static IReadOnlyList<Legierung> Legierungen(string metall) => metall switch
    {
        "Silber" => Dienste.Legierungen.Silber,
        "Platin" => Dienste.Legierungen.Platin,
        "Palladium" => Dienste.Legierungen.Palladium,
        _ => Dienste.Legierungen.Gold,
    };

    /// <summary>Legierung beim Bewerten vorgeben; der Sachverständige korrigiert auf den tatsächlichen Stempelwert.</summary>
    public static int StandardPromille(string metall) => metall switch
    {
        "Silber" => 925,
        "Platin" or "Palladium" => 950,
        _ => 750,
    };

    /// <summary>Wortlaut der Legierungsangabe im Gutachten: "Gold 585 (K14)", "Platin 950".</summary>
    public static string LegierungText(GutachtenMetall m)
    {
        string text;
        // 999 and above counts as fine metal. An unknown metal name keeps its own name without a
        // per-mille value.
        if (m.Promille >= 999)
        {
            text = m.Metall switch { "Gold" => "Feingold", "Silber" => "Feinsilber", "Platin" => "Feinplatin", "Palladium" => "Feinpalladium", _ => m.Metall };
        }
        else
        {
            text = $"{m.Metall} {m.Promille}";
        }
        // Only gold gets the carat part, copied from the bracket of the matching alloy label, for
        // example 585 gives "Gold 585 (K14)". A per-mille value missing from the list gets no
        // bracket.
        if (m.Metall == "Gold" && m.Promille < 999)
        {
            var legierung = Dienste.Legierungen.Gold.FirstOrDefault(l => l.Promille == m.Promille);
            if (legierung != null && legierung.Text.Contains('(')) text += " " + legierung.Text[legierung.Text.IndexOf('(')..];
        }
        return text;
    }

    // ----- Rechnen ----------------------------------------------------------

    /// <summary>Marktkurs für ein Metall (EUR/g) am Stichtag.</summary>
    public static decimal Kurs(Gutachten g, string metall) => metall switch
    {
        "Gold" or "Weißgold" or "Rotgold" => g.KursGold,
        "Silber" => g.KursSilber,
        "Platin" => g.KursPlatin,
        "Palladium" => g.KursPalladium,
        _ => 0m,
    };

    /// <summary>Feingewicht einer Metallangabe.</summary>
    public static decimal Fein(GutachtenMetall m) => Dienste.Legierungen.Feinmetall(m.Gewicht, m.Promille);

    /// <summary>Metallwert einer Angabe: Feingewicht mal Kurs, kaufmännisch gerundet.</summary>
    public static decimal Metallwert(Gutachten g, GutachtenMetall m) => Geld(Fein(m) * Kurs(g, m.Metall));

    /// <summary>Metallwert eines Stückes, alle Angaben zusammen.</summary>
    public static decimal Metallwert(Gutachten g, GutachtenStueck s) => s.Metalle.Sum(m => Metallwert(g, m));

    /// <summary>Steinwert eines Stückes.</summary>
    public static decimal Steinwert(GutachtenStueck s) => s.Steine.Sum(x => x.Wert);

    /// <summary>Wert eines Stückes: Metall, Steine und Arbeit zusammen.</summary>
    public static decimal Wert(Gutachten g, GutachtenStueck s) => Metallwert(g, s) + Steinwert(s) + s.Arbeitswert;

    /// <summary>Geschätzter Wert des gesamten Gutachtens.</summary>
    public static decimal Gesamtwert(Gutachten g) => g.Stuecke.Sum(s => Wert(g, s));

    // ----- Fotos sortieren --------------------------------------------------

    /// <summary>Fotos eines Stückes in Reihenfolge, bei gleicher Sortierung nach Anlage.</summary>
    public static List<GutachtenFoto> FotosSortiert(GutachtenStueck s)
        => s.Fotos.OrderBy(f => f.Sortierung).ThenBy(f => f.Id).ToList();

    /// <summary>Fotos eines Stückes nach der gegebenen Reihenfolge neu durchnummerieren.</summary>
    public static void FotosNummerieren(GutachtenStueck s)
    {
        var i = 0;
        foreach (var f in FotosSortiert(s)) f.Sortierung = i++;
    }

    /// <summary>Metalle, deren Kurs am Stichtag noch fehlt.</summary>
    public static List<string> KursFehlt(Gutachten g)
        => g.Stuecke.SelectMany(s => s.Metalle).Where(m => m.Gewicht > 0).Select(m => m.Metall).Distinct()
            .Where(m => Kurs(g, m) <= 0).ToList();

    /// <summary>
    /// Each metal line is rounded to cents on its own before summing, so a piece's metal value is
    /// the sum of rounded lines. For example, 10 g at 585 with 60 EUR/g gives 5.85 g × 60 = 351.00.
    /// </summary>
    private static decimal Geld(decimal x) => Math.Round(x, 2, MidpointRounding.AwayFromZero);

    // ----- Liste und Laden --------------------------------------------------

    private IQueryable<Gutachten> MitAllem()
        => aez.Gutachten.Include(g => g.Stuecke).ThenInclude(s => s.Metalle).Include(g => g.Stuecke).ThenInclude(s => s.Steine)
            .Include(g => g.Stuecke).ThenInclude(s => s.Fotos).AsSplitQuery();

    /// <summary>Alle Gutachten ohne Fotos, neueste zuerst.</summary>
    public List<Gutachten> Liste()
        => aez.Gutachten.AsNoTracking().Include(g => g.Stuecke).ThenInclude(s => s.Metalle).Include(g => g.Stuecke).ThenInclude(s => s.Steine).AsSplitQuery()
            .AsEnumerable().OrderByDescending(g => g.Datum.DayNumber).ThenByDescending(g => g.Id).ToList();

    /// <summary>Ein Gutachten mit allem Drum und Dran, die Fotos in Reihenfolge.</summary>
    public Gutachten? Laden(int id)
    {
        // Read without tracking so that the screen can change the object freely; changes only
        // reach the database through Speichern.
        var g = MitAllem().AsNoTracking().FirstOrDefault(x => x.Id == id);
        if (g == null) return null;
        // Ties in Reihenfolge fall back to Id, so rows with equal order still come out in the
        // order they were created.
        g.Stuecke = g.Stuecke.OrderBy(s => s.Reihenfolge).ThenBy(s => s.Id).ToList();
        foreach (var s in g.Stuecke)
        {
            s.Metalle = s.Metalle.OrderBy(m => m.Reihenfolge).ThenBy(m => m.Id).ToList();
            s.Steine = s.Steine.OrderBy(m => m.Reihenfolge).ThenBy(m => m.Id).ToList();
            s.Fotos = FotosSortiert(s);
        }
        return g;
    }

    // ----- Anlegen und Übernehmen -------------------------------------------

    /// <summary>Leeres Gutachten mit den aktuellen Tageskursen.</summary>
    public Gutachten Neu()
    {
        var e = aez.HoleEinstellungen();
        // Der zuletzt verwendete Schlusstext wird vorgeschlagen, sonst der Standardtext.
        var zuletzt = aez.Gutachten.AsNoTracking().OrderByDescending(g => g.Id).Select(g => g.Schlusstext).FirstOrDefault();
        return new Gutachten
        {
            KursGold = e.KursGold, KursSilber = e.KursSilber, KursPlatin = e.KursPlatin, KursPalladium = e.KursPalladium,
            KurseStand = e.KurseStand,
            Schlusstext = string.IsNullOrWhiteSpace(zuletzt) ? StandardSchlusstext : zuletzt,
        };
    }

    /// <summary>Auftraggeber aus einem Kunden übernehmen: Nummer, Name, Anschrift und Kundentyp.</summary>
    public static void KundeSetzen(Gutachten g, Kunde k)
    {
        // A throwaway invoice document is filled only to reuse the address formatting of the
        // document service; it is never saved.
        var b = new Beleg { Art = Belegart.Rechnung };
        BelegDienst.AnschriftUebernehmen(b, k);
        g.KundeId = k.Id;
        g.Kundennummer = k.Kundennummer;
        g.Name = b.Kundenname;
        g.Anschrift = b.Anschrift;
        g.Geschaeftskunde = k.Typ == Kundentyp.Geschaeftskunde;
    }

    /// <summary>
    /// Gutachten speichern. Ein neues Gutachten (Id 0) wird angelegt; bei Bearbeitung werden die Stücke
    /// samt Metallen, Steinen und Fotos ersetzt.
    /// Liefert die Id zurück und schreibt die endgültige Nummer in das Objekt.
    /// </summary>
    public int Speichern(Gutachten g)
    {
        // Checked before anything touches the context, so a rejected save leaves nothing staged.
        if (g.Name.Trim() == "") throw new InvalidOperationException("Bitte tragen Sie den Auftraggeber ein.");
        if (g.Stuecke.Count == 0) throw new InvalidOperationException("Bitte legen Sie mindestens ein Stück an.");
        // Negative numbers would silently lower the total in Gesamtwert, so they are refused
        // outright, while zero is allowed.
        if (g.Stuecke.SelectMany(s => s.Metalle).Any(m => m.Gewicht < 0) || g.Stuecke.Any(s => s.Arbeitswert < 0)
            || g.Stuecke.SelectMany(s => s.Steine).Any(x => x.Wert < 0 || x.Anzahl < 0))
            throw new InvalidOperationException("Bitte prüfen Sie die Zahlen: Gewichte und Werte dürfen nicht negativ sein.");
        try
        {
            Gutachten z;
            if (g.Id == 0)
            {
                z = new Gutachten { AngelegtAm = DateTime.Now };
                aez.Gutachten.Add(z);
            }
            else
            {
                // Edits load the stored tree with tracking, unlike Laden, so that removing the
                // pieces below is recorded and written in the same SaveChanges.
                z = MitAllem().FirstOrDefault(x => x.Id == g.Id) ?? throw new InvalidOperationException("Das Gutachten wurde inzwischen gelöscht.");
                // Every stored piece is deleted and rebuilt from the caller's object, so metal,
                // stone and photo ids change on every save; nothing outside should hold on to
                // them.
                foreach (var s in z.Stuecke.ToList()) aez.GutachtenStuecke.Remove(s);   // mitsamt Metallen, Steinen, Fotos
                z.Stuecke.Clear();
            }
            // A number already set is kept, so a saved appraisal keeps its number even if its date
            // moves to another year; only a blank number draws the next one for the year of Datum.
            z.Nummer = g.Nummer != "" ? g.Nummer : NaechsteNummer(g.Datum);
            z.Datum = g.Datum;
            z.Stichtag = g.Stichtag;
            z.Wertart = g.Wertart;
            z.Anlass = g.Anlass.Trim();
            z.KundeId = g.KundeId;
            z.Kundennummer = g.Kundennummer;
            z.Name = g.Name.Trim();
            z.Anschrift = g.Anschrift.Replace("\r", "").Trim();
            z.Geschaeftskunde = g.Geschaeftskunde;
            z.KursGold = g.KursGold;
            z.KursSilber = g.KursSilber;
            z.KursPlatin = g.KursPlatin;
            z.KursPalladium = g.KursPalladium;
            z.KurseStand = g.KurseStand;
            z.Vorbemerkung = g.Vorbemerkung.Replace("\r", "").Trim();
            z.Schlusstext = g.Schlusstext.Replace("\r", "").Trim();
            z.GeaendertAm = DateTime.Now;
            var reihe = 0;
            foreach (var s0 in g.Stuecke)
            {
                // The caller's pieces are copied rather than attached, because they may carry ids
                // from a read without tracking or from a deleted row; the copies always get fresh
                // ids.
                var s = StueckKopie(s0);
                s.Reihenfolge = reihe++;
                s.Bezeichnung = s.Bezeichnung.Trim();
                s.Beschreibung = s.Beschreibung.Replace("\r", "").Trim();
                // Metal entries with zero weight are dropped here, which is why KursFehlt only
                // counts metals with weight above zero.
                s.Metalle = s.Metalle.Where(m => m.Gewicht > 0).ToList();
                // A stone row is kept if it has a type, a value or a carat weight; a row left
                // completely blank in the form is discarded.
                s.Steine = s.Steine.Where(x => x.Steinart.Trim() != "" || x.Wert > 0 || (x.Karat ?? 0) > 0).ToList();
                for (var i = 0; i < s.Metalle.Count; i++) s.Metalle[i].Reihenfolge = i;
                for (var i = 0; i < s.Steine.Count; i++) s.Steine[i].Reihenfolge = i;
                // Photos come out of the copy already sorted by Sortierung, then Id, so this only
                // closes gaps: sort values 0, 4, 4, 9 become 0, 1, 2, 3.
                for (var i = 0; i < s.Fotos.Count; i++) s.Fotos[i].Sortierung = i;    // wie in der Liste abgelegt
                z.Stuecke.Add(s);
            }
            aez.SaveChanges();
            g.Nummer = z.Nummer;
            return z.Id;
        }
        catch (DbUpdateException ex)
        {
            // The inner message is passed on because the database's own reason sits there and the
            // outer message is generic.
            throw new InvalidOperationException("Das Gutachten konnte nicht gespeichert werden: " + (ex.InnerException?.Message ?? ex.Message), ex);
        }
        finally
        {
            // Runs after success as well as failure, so the context never keeps appraisal objects
            // between calls and the next Laden or Speichern reads fresh rows.
            Loslassen();
        }
    }

    /// <summary>Gutachten löschen; Stücke, Metalle, Steine und Fotos gehen mit.</summary>
    public void Loeschen(int id)
    {
        try
        {
            var g = MitAllem().FirstOrDefault(x => x.Id == id);
            if (g == null) return;
            aez.Gutachten.Remove(g);
            aez.SaveChanges();
        }
        finally
        {
            Loslassen();
        }
    }

    /// <summary>
    /// Alle verfolgten Gutachten-Objekte vom Kontext lösen, damit ein gescheitertes Speichern
    /// spätere Schreibvorgänge nicht mitreißt.
    /// </summary>
    private void Loslassen()
    {
        foreach (var e in aez.ChangeTracker.Entries().Where(e => e.Entity is Gutachten or GutachtenStueck or GutachtenMetall or GutachtenStein or GutachtenFoto).ToList())
            e.State = EntityState.Detached;
    }

    /// <summary>Nächste freie Nummer des Jahres im Datum des Gutachtens, z. B. "WG-2025-003".</summary>
    public string NaechsteNummer(DateOnly datum)
    {
        var anfang = $"{Praefix}{datum.Year}-";
        // Only the part after "WG-2025-" is parsed, and anything that is not a number counts as 0.
        // With WG-2025-001 and WG-2025-007 the result is WG-2025-008; gaps are not filled. Two
        // saves running at the same time could get the same number.
        var anz = aez.Gutachten.Where(g => g.Nummer.StartsWith(anfang)).Select(g => g.Nummer).AsEnumerable()
            .Select(n => n[anfang.Length..])
            .Select(s => int.TryParse(s, out var n) ? n : 0).DefaultIfEmpty(0).Max() + 1;
        // The number is padded to three digits; from 1000 upward it just gets longer, for example
        // WG-2025-1000.
        return $"{anfang}{anz:000}";
    }

    // ----- Kopie und Dateiname ----------------------------------------------

    /// <summary>Tiefe Kopie eines Stückes: alle Metalle, Steine und Fotos, ohne deren Ids.</summary>
    public static GutachtenStueck StueckKopie(GutachtenStueck s) => new()
    {
        Reihenfolge = s.Reihenfolge,
        Bezeichnung = s.Bezeichnung, Beschreibung = s.Beschreibung, Punze = s.Punze, Masse = s.Masse,
        Gesamtgewicht = s.Gesamtgewicht, Zustand = s.Zustand, Arbeitswert = s.Arbeitswert,
        Metalle = s.Metalle.Select(m => new GutachtenMetall { Reihenfolge = m.Reihenfolge, Metall = m.Metall, Promille = m.Promille, Gewicht = m.Gewicht }).ToList(),
        Steine = s.Steine.Select(x => new GutachtenStein
        {
            Reihenfolge = x.Reihenfolge, Anzahl = x.Anzahl, Steinart = x.Steinart, Schliff = x.Schliff, Karat = x.Karat,
            Farbe = x.Farbe, Reinheit = x.Reinheit, Bemerkung = x.Bemerkung, Wert = x.Wert,
        }).ToList(),
        Fotos = FotosSortiert(s).Select(f => new GutachtenFoto { Sortierung = f.Sortierung, Daten = f.Daten }).ToList(),
    };

    /// <summary>Kopie eines Gutachtens zum Weiterarbeiten, mit den aktuellen Tageskursen und ohne Nummer.</summary>
    public Gutachten Kopie(Gutachten quelle)
    {
        // Neu sets today's rates and the last closing text; the copy then overwrites that text
        // with the source's, but keeps the new rates. Number, dates and id stay unset, so the copy
        // is saved as a new appraisal.
        var g = Neu();
        g.Wertart = quelle.Wertart;
        g.Anlass = quelle.Anlass;
        g.KundeId = quelle.KundeId;
        g.Kundennummer = quelle.Kundennummer;
        g.Name = quelle.Name;
        g.Anschrift = quelle.Anschrift;
        g.Geschaeftskunde = quelle.Geschaeftskunde;
        g.Vorbemerkung = quelle.Vorbemerkung;
        g.Schlusstext = quelle.Schlusstext;
        g.Stuecke = quelle.Stuecke.Select(StueckKopie).ToList();
        return g;
    }

    /// <summary>Dateiname des PDFs für eine Ausgabe.</summary>
    public static string Dateiname(Gutachten g)
    {
        // Without a number the file is named as a draft. Characters the file system does not allow
        // in names, such as a slash in the client's name, become hyphens.
        var s = ("Wertgutachten " + (g.Nummer != "" ? g.Nummer : "Entwurf") + " " + g.Name).Trim();
        foreach (var z in Path.GetInvalidFileNameChars()) s = s.Replace(z, '-');
        return s + ".pdf";
    }

    // ----- Bausteine für das Schriftstück -----------------------------------

    /// <summary>Vorgaben für die Metallart-Auswahl in der Maske.</summary>
    public static readonly string[] Metalle = AnkaufDienst.Metalle;

    /// <summary>Vorgaben für Steinart.</summary>
    public static readonly string[] Steinarten =
    [
        "Brillant", "Diamant", "Saphir", "Rubin", "Smaragd", "Perle (Zucht)", "Perle (Natur)", "Aquamarin", "Amethyst", "Citrin",
        "Granat", "Opal", "Peridot", "Tansanit", "Topas", "Turmalin", "Morganit", "Spinell", "Tsavorith", "Koralle",
        "Lapislazuli", "Onyx", "Mondstein", "Zirkonia", "Synthetischer Stein",
    ];

    /// <summary>Vorgaben für Schliff.</summary>
    public static readonly string[] Schliffe =
    [
        "Brillantschliff", "Altschliff", "Achtkant", "Prinzess", "Smaragdschliff", "Baguette", "Carré", "Oval", "Tropfen",
        "Navette", "Herz", "Kissen (Cushion)", "Asscher", "Radiant", "Trillion", "Cabochon", "Rose", "facettiert",
    ];

    /// <summary>Vorgaben für die Farbe von Diamanten.</summary>
    public static readonly string[] Farben =
    [
        "D (hochfeines Weiß+)", "E (hochfeines Weiß)", "F (feines Weiß+)", "G (feines Weiß)", "H (Weiß)",
        "I (leicht getöntes Weiß)", "J (leicht getöntes Weiß)", "K (getöntes Weiß)", "L (getöntes Weiß)",
        "M–Z (getönt)", "Fancy",
    ];

    /// <summary>Vorgaben für die Reinheit von Diamanten.</summary>
    public static readonly string[] Reinheiten =
    [
        "IF (lupenrein)", "VVS1", "VVS2", "VS1", "VS2", "SI1", "SI2", "P1 (Pikee 1)", "P2 (Pikee 2)", "P3 (Pikee 3)",
    ];

    /// <summary>Vorgaben für den Zustandshinweis je Stück.</summary>
    public static readonly string[] Zustaende = ["neuwertig", "sehr gut", "gut, leichte Tragespuren", "getragen, deutliche Tragespuren", "reparaturbedürftig"];
}
