using Microsoft.EntityFrameworkCore;
using BrataZa.Core.Daten;
using BrataZa.Core.Modelle;

namespace BrataZa.Core.Dienste;

/// <summary>
/// Freie Korrespondenz: Anschreiben an Kunden, getrennt von den Belegen.
/// Ein Brief lässt sich frei ändern; wann er gedruckt bzw. per E-Mail verschickt wurde,
/// wird am Brief vermerkt.
/// </summary>
public class BriefDienst
{
    private readonly BrataZaDb _db;

    public BriefDienst(BrataZaDb db)
    {
        _db = db;
    }

    /// <summary>Ein neuer Brief. Mit Kunde, wenn der von dort kommt.</summary>
    public Brief Neu(Kunde? kunde = null)
    {
        Brief b = new();
        if (kunde is not null)
            KundeSetzen(b, kunde);
        return b;
    }

    /// <summary>
    /// Anschrift und Anrede aus dem Stammkunden holen.
    /// </summary>
    public static void KundeSetzen(Brief br, Kunde? k)
    {
        br.KundeId = k?.Id;
        br.Kunde = k;
        // Without a customer, the name, address and salutation typed in stay as they are; only the
        // customer link, number, type and du-form are reset.
        if (k is null)
        {
            br.Kundennummer = "";
            br.Kundentyp = Kundentyp.Endkunde;
            br.Duzen = false;
            return;
        }

        // Die Anschrift baut der Brief so wie der Beleg – eine Stelle dafür.
        Beleg zeile = new();
        BelegDienst.AnschriftUebernehmen(zeile, k);

        br.Kundenname = zeile.Kundenname;
        br.Anschrift = zeile.Anschrift;
        br.Kundennummer = zeile.Kundennummer;
        br.Kundentyp = zeile.Kundentyp;
        br.Briefanrede = zeile.Briefanrede;
        br.Duzen = zeile.Duzen;
    }

    /// <summary>Schreiben, neueste zuerst.</summary>
    public List<Brief> Liste(string text)
    {
        // Every word must match, and each word may match any of the five fields. A null or blank
        // text matches everything.
        IQueryable<Brief> abfrage = _db.Briefe.AsQueryable();
        foreach (string wort in (text ?? "").Split(' ', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            // A new pattern is built per word, so each Where uses its own word rather than the
            // last one.
            string r = "%" + wort + "%";
            abfrage = abfrage.Where(b =>
                EF.Functions.Like(b.Kundenname, r) || EF.Functions.Like(b.Betreff, r)
                || EF.Functions.Like(b.Anschrift, r) || EF.Functions.Like(b.Kundennummer, r)
                || EF.Functions.Like(b.Text, r));
        }
        // Id breaks ties between letters with the same date. At most 500 rows are returned.
        return abfrage.OrderByDescending(b => b.Datum).ThenByDescending(b => b.Id)
            .Take(500).ToList();
    }

    public static List<string> Pruefen(Brief b)
    {
        List<string> hindernisse = [];
        if (b.Kundenname.Trim() == "" && b.Anschrift.Trim() == "")
            hindernisse.Add("Bitte einen Kunden wählen oder eine Anschrift eingeben.");
        if (b.Betreff.Trim() == "")
            hindernisse.Add("Bitte einen Betreff eingeben.");
        return hindernisse;
    }

    public void Speichern(Brief b)
    {
        List<string> hindernisse = Pruefen(b);
        if (hindernisse.Count > 0)
            throw new InvalidOperationException(string.Join("\n", hindernisse));

        b.GeaendertAm = DateTime.Now;
        // Id 0 marks a letter not yet stored; an existing one is tracked and only needs
        // SaveChanges.
        if (b.Id == 0)
            _db.Briefe.Add(b);
        _db.SaveChanges();
    }

    public void Loeschen(Brief b)
    {
        if (b.Id != 0)
        {
            // Was dieser Brief angestoßen hat, kommt mit ihm.
            _db.Kundenvorgaenge.RemoveRange(_db.Kundenvorgaenge.Where(v => v.BriefId == b.Id));
            _db.Briefe.Remove(b);

            // Gab es zu dieser Stufe noch einen älteren Brief, gilt die Stufe für den:
            // der Beleg zeigt dann wieder, was wirklich verschickt worden ist.
            if (b.BelegId is int belegId && b.Mahnstufe > 0
                && _db.Belege.Find(belegId) is { } beleg && beleg.Mahnstufe == b.Mahnstufe)
            {
                // This takes the highest earlier level below the deleted one. If there is none,
                // the Beleg falls back to level 0 with no reminder date.
                Brief? vorher = _db.Briefe
                    .Where(x => x.BelegId == belegId && x.Id != b.Id && x.Mahnstufe > 0 && x.Mahnstufe < b.Mahnstufe)
                    .OrderByDescending(x => x.Mahnstufe).FirstOrDefault();
                beleg.Mahnstufe = vorher?.Mahnstufe ?? 0;
                beleg.LetzteMahnungAm = vorher?.Datum;
            }
        }
        // For an unsaved letter (Id 0) this only saves whatever else is pending.
        _db.SaveChanges();
    }

    /// <summary>Kopie eines vorhandenen Briefes – für wiederkehrende Texte („gleicher Brief an anderen Kunden“).</summary>
    public static Brief Kopie(Brief b) => new()
    {
        KundeId = b.KundeId,
        Kunde = b.Kunde,
        Kundenname = b.Kundenname,
        Anschrift = b.Anschrift,
        Kundennummer = b.Kundennummer,
        Kundentyp = b.Kundentyp,
        Briefanrede = b.Briefanrede,
        Duzen = b.Duzen,
        Betreff = b.Betreff,
        Text = b.Text,
    };

    /// <summary>Der Brief ist gedruckt bzw. als PDF gespeichert worden – der Zeitpunkt bleibt am Brief hängen.</summary>
    public void Gedruckt(Brief b)
    {
        b.GedrucktAm = DateTime.Now;
        _db.SaveChanges();
    }

    /// <summary>
    /// Der Brief ist per E-Mail verschickt: der Zeitpunkt am Schreiben und – bei einem Kundenbrief –
    /// ein Eintrag in den Kundenverlauf; der Vorgang hängt am Brief, darüber lässt er sich auch wieder entfernen.
    /// </summary>
    public void Gesendet(Brief b, string an)
    {
        b.GesendetAm = DateTime.Now;
        b.GesendetAn = an;
        if (b.KundeId is int kundeId)
            _db.Kundenvorgaenge.Add(new Kundenvorgang
            {
                KundeId = kundeId,
                Art = Vorgangsart.Email,
                BriefId = b.Id,
                Betreff = b.Betreff,
                Text = "Brief per E-Mail an " + an,
            });
        _db.SaveChanges();
    }

    /// <summary>Vorschlag für den Dateinamen beim PDF-Export: „Brief 2026-05-20 Angebotsbegleitbrief.pdf".</summary>
    public static string Dateiname(Brief b)
    {
        string grund = $"Brief {b.Datum:yyyy-MM-dd} {b.Betreff}".Trim();
        // The text is cut before the characters are replaced. Replacing keeps the length, so the
        // name stays at 80 characters plus ".pdf".
        if (grund.Length > 80) grund = grund[..80].Trim();
        foreach (char ch in Path.GetInvalidFileNameChars())
            grund = grund.Replace(ch, '-');
        return grund + ".pdf";
    }

    /// <summary>
    /// Das Anschreiben zur E-Mail mit dem Brief als PDF im Anhang: Anrede aus dem Brief,
    /// Schlusssatz und Signatur aus der Firma, in Sie- oder Du-Form wie beim Kunden.
    /// </summary>
    public static (string Betreff, string Text) Anschreiben(Brief b, Firma f)
    {
        string anrede = b.Briefanrede.Trim() != "" ? b.Briefanrede.Trim() : "Guten Tag,";
        string text = anrede + "\n\n"
                      + Gruss.Du("im Anhang finden Sie unser Schreiben „" + b.Betreff.Trim() + "“ als PDF-Datei.", b.Duzen)
                      + Gruss.Schlusssatz(f, b.Duzen) + Gruss.Email(f, b.Duzen);
        // The subject gets " – " and the firm name only when a firm name is set, e.g. "Angebot –
        // Muster GmbH".
        return ($"{b.Betreff.Trim()}{(f.Name != "" ? " – " + f.Name : "")}", text);
    }
}
