using Microsoft.EntityFrameworkCore;
using BrataZa.Core.Daten;
using BrataZa.Core.Modelle;

namespace BrataZa.Core.Dienste;

/// <summary>
/// Edelmetall-Preise in der Datenbank auf die aktuellen Kurse bringen.
/// </summary>
public class EdelmetallDienst
{
    private readonly BrataZaDb Db;

    public EdelmetallDienst(BrataZaDb db) => Db = db;

    /// <summary>Alle Artikel mit Edelmetallgehalt, egal ob aktiv.</summary>
    public List<Artikel> ArtikelMitEdelmetall()
    {
        // The article filter runs in memory, not in the database, because HatEdelmetall is an
        // ordinary method. All articles are therefore loaded, including inactive ones.
        return Db.Artikel.Include(a => a.Warengruppe).AsEnumerable()
            .Where(PreisRechner.HatEdelmetall)
            .ToList();
    }

    /// <summary>Die Preise der Artikel mit Edelmetall auf die aktuellen Kurse bringen.
    /// Gibt die Zahl der geänderten Artikel zurück.</summary>
    public int PreiseNachfuehren()
    {
        var e = Db.HoleEinstellungen();
        int geaendert = 0;
        foreach (var a in ArtikelMitEdelmetall())
        {
            var alt = a.PreisGeschaeftskunde;
            PreisRechner.GeschaeftskundenpreisAktualisieren(a, e);
            // Only a real price change updates GeaendertAm and the counter; unchanged articles
            // keep their timestamp.
            if (a.PreisGeschaeftskunde != alt)
            {
                a.GeaendertAm = DateTime.Now;
                geaendert++;
            }
        }
        // A single save after all articles; tracked changes from the loop are written together.
        Db.SaveChanges();
        return geaendert;
    }

    /// <summary>Zählt den Programmstart mit. Bei jedem zehnten Start wird geprüft, ob die
    /// Kurse von heute sind. Gibt true zurück, wenn jetzt nachgerechnet werden soll.</summary>
    public bool StartZaehlen(DateTime jetzt)
    {
        var e = Db.HoleEinstellungen();
        // The counter is saved before the check, so every start counts even when nothing is
        // recalculated.
        e.Programmstarts = e.Programmstarts + 1;
        Db.SaveChanges();
        // True only every tenth start, with active precious-metal processing and rates not from
        // the same calendar day. KurseStand null counts as not current.
        return e.GoldschmiedeAktiv && e.Programmstarts % 10 == 0
            && e.KurseStand?.Date != jetzt.Date;
    }
}
