using BrataZa.Core.Daten;
using BrataZa.Core.Modelle;

namespace BrataZa.Core.Import;

/// <summary>Der Vorschlag, in einem Geschäftskundenstammsatz den <c>Zusatz</c>
/// (eine zusammengelegte Person) in Firma und Namen aufzuteilen.</summary>
public record NamensAenderung(Kunde Kunde, string FirmaNeu, string VornameNeu, string NachnameNeu);

/// <summary>Die bestätigbare Korrektur von Geschäftskunden, deren <c>Zusatz</c>
/// eine zusammengelegte Person enthält (z. B. Vor- und Nachname, ggf. mit Anrede)
/// bzw. deren Name in die falsche Feldpaarung geraten ist (Name statt Firma).</summary>
public static class NamenKorrektur
{
    /// <summary>Alle Geschäftskunden, in deren <c>Zusatz</c> eine Person erkannt wird –
    /// ohne Veränderung. Steht schon eine Firma, muss der bisherige Name leer sein oder
    /// zur erkannten Person passen, sonst bleibt der Kunde außen vor. Fehlt die Firma,
    /// wird ein abweichender bisheriger Name zur Firma.</summary>
    public static List<NamensAenderung> Vorschau(BrataZaDb db)
    {
        var ergebnis = new List<NamensAenderung>();
        // ToList loads the customers first, so the tracked entities can be changed later by
        // Ausfuehren without the query still being open.
        foreach (var kunde in db.Kunden.Where(x => x.Typ == Kundentyp.Geschaeftskunde && x.Zusatz != "").ToList())
        {
            if (Werte.PersonErkennen(kunde.Zusatz) is not { } person) continue;
            var (vorname, nachname) = person;
            var istName = (kunde.Vorname + " " + kunde.Nachname).Trim();
            string firmaNeu;
            if (kunde.Firma.Trim() != "")
            {
                // When a company is already set, an existing differing name is never overwritten;
                // only an empty or matching name is replaced.
                if (istName != "" && !ImportDienst.GleicheNamen(istName, vorname + " " + nachname)) continue;
                firmaNeu = kunde.Firma;
            }
            else
            {
                // Without a company, the previous name becomes the company unless it is the same
                // person; in that case the company stays empty.
                firmaNeu = ImportDienst.GleicheNamen(istName, vorname + " " + nachname) ? "" : istName;
            }
            ergebnis.Add(new NamensAenderung(kunde, firmaNeu, vorname, nachname));
        }
        return ergebnis;
    }

    /// <summary>Übernimmt die ausgewählten Änderungen; der <c>Zusatz</c>-Rest entfällt.</summary>
    public static int Ausfuehren(BrataZaDb db, IEnumerable<NamensAenderung> aenderungen)
    {
        int anzahl = 0;
        foreach (var a in aenderungen)
        {
            a.Kunde.Firma = a.FirmaNeu;
            a.Kunde.Vorname = a.VornameNeu;
            a.Kunde.Nachname = a.NachnameNeu;
            a.Kunde.Zusatz = "";
            a.Kunde.GeaendertAm = DateTime.Now;
            anzahl++;
        }
        // All changes are saved together in a single call, and only after the loop.
        db.SaveChanges();
        return anzahl;
    }
}
