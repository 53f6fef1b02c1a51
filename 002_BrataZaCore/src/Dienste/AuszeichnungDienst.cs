using Microsoft.EntityFrameworkCore;
using BrataZa.Core.Daten;
using BrataZa.Core.Modelle;

namespace BrataZa.Core.Dienste;

/// <summary>Eine eingefrorene Auszeichnung und der Preis, der heute gelten würde.</summary>
public record Auszeichnung(Artikel Artikel, decimal Ausgezeichnet, decimal Aktuell)
{
    /// <summary>Wie weit sich der Preis seit der Auszeichnung entwickelt hat.</summary>
    public decimal Differenz => Aktuell - Ausgezeichnet;

    /// <summary>Der aktuelle Preis liegt mehr als ein Prozent über der Auszeichnung:
    /// der Artikel geht zu günstig vom Regal.</summary>
    public bool ZuGuenstig => Aktuell > Ausgezeichnet * (101m / 100m);
}

/// <summary>Vergleicht eingefrorene Preise mit der aktuellen Kalkulation und zeichnet
/// Artikel neu aus.</summary>
public class AuszeichnungDienst
{
    /// <summary>Schwelle in Prozent der alten Auszeichnung.</summary>
    public const decimal SchwelleProzent = 1m;

    private BrataZaDb Db;

    public AuszeichnungDienst(BrataZaDb db) { Db = db; }

    /// <summary>Was aus der Auszeichnung von <c>a</c> geworden ist; <c>null</c>, ist der
    /// Preis nicht eingefroren.</summary>
    public Auszeichnung Vergleichen(Artikel a)
    {
        // Returns null when the price is not frozen or has no frozen value, so callers must check
        // for null before using the result.
        if (!a.PreisEingefroren || a.EingefrorenerEndkundenpreis is not decimal ausg) return null;
        var e = Db.HoleEinstellungen();
        // AktuellerPreis copies the article group reference, so a lazy group must be loaded first
        // or the fallback price is computed without it.
        if (a.WarengruppeId != null && a.Warengruppe == null) Db.Entry(a).Reference(x => x.Warengruppe).Load();
        return new Auszeichnung(a, ausg, AktuellerPreis(a, e, Kalkulation(a.Id)));
    }

    /// <summary>Die Sammelansicht zum Neuauszeichnen: alle aktiven Artikel mit eingefrorenem
    /// Preis, die zu günstig vom Regal gehen, nach der Bezeichnung geordnet.</summary>
    public List<Auszeichnung> ZuGuenstig()
    {
        var e = Db.HoleEinstellungen();
        // The group is included here because AktuellerPreis reads it, so one query replaces a load
        // per article.
        var frisch = Db.Artikel.Include(a => a.Warengruppe).Where(a => a.PreisEingefroren && a.Aktiv).ToList();
        // With no frozen articles the calculation query is skipped entirely.
        if (frisch.Count == 0) return new();
        // The cast to int? matches the nullable ArtikelId, so Contains can be translated into one
        // IN query.
        var ids = frisch.Select(a => (int?)a.Id).ToList();
        var kalks = Db.Kalkulationen.Include(k => k.Posten).Where(k => ids.Contains(k.ArtikelId)).ToList();
        // Frozen articles without a stored price cannot be compared and are dropped here, just as
        // Vergleichen returns null for them.
        return frisch.Where(a => a.EingefrorenerEndkundenpreis != null).Select(a =>
            new Auszeichnung(a, a.EingefrorenerEndkundenpreis!.Value,
                AktuellerPreis(a, e, kalks.FirstOrDefault(k => k.ArtikelId == a.Id))))
          .Where(v => v.ZuGuenstig).OrderBy(v => v.Artikel.Bezeichnung).ToList();
    }

    /// <summary>Zeichnet die angegebenen Artikel mit eingefrorenem Preis aus der aktuellen
    /// Kalkulation (bzw. den zuletzt kalkulierten Werten) neu aus; gibt die Zahl der neu
    /// ausgezeichneten zurück.</summary>
    public int NeuAuszeichnen(IEnumerable<Artikel> artikel)
    {
        var e = Db.HoleEinstellungen();
        var n = 0;
        foreach (var a in artikel.Where(a => a.PreisEingefroren).ToList())
        {
            if (a.WarengruppeId != null && a.Warengruppe == null)
                Db.Entry(a).Reference(x => x.Warengruppe).Load();
            // The price is released first so that Einfrieren below stores the newly computed price
            // and not the old frozen one.
            PreisRechner.Freigeben(a, e);
            var k = Kalkulation(a.Id);
            // Without a calculation the article keeps its last calculated values and is frozen
            // again from those.
            if (k != null) new KalkulationDienst(Db).PreiseUebernehmen(k, a);
            PreisRechner.Einfrieren(a, e);
            a.GeaendertAm = DateTime.Now;
            n++;
        }
        // A single SaveChanges covers every article, so either all re-pricings are stored or, if
        // saving fails, none are.
        Db.SaveChanges();
        return n;
    }

    /// <summary>Die Kalkulation des Artikels, die Posten mitgeladen.</summary>
    private Kalkulation Kalkulation(int artikelId) =>
        Db.Kalkulationen.Include(k => k.Posten).FirstOrDefault(k => k.ArtikelId == artikelId);

    /// <summary>Was der Preis des Artikels in diesem Augenblick wäre: aus der Kalkulation,
    /// sonst aus Warengruppe und Kalkulationsfaktor – an einer Kopie gerechnet, ohne den
    /// Artikel selbst zu ändern.</summary>
    private static decimal AktuellerPreis(Artikel a, Einstellungen e, Kalkulation k)
    {
        // All price inputs are copied onto a throwaway article, so computing the current price
        // never changes the tracked entity or marks it as modified.
        var art = new Artikel { Warengruppe = a.Warengruppe, Kalkulationsfaktor = a.Kalkulationsfaktor,
                                GkAufschlag = a.GkAufschlag, MwStSatz = a.MwStSatz,
                                Einkaufspreis = a.Einkaufspreis, GkPreisManuell = a.GkPreisManuell,
                                PreisGeschaeftskunde = a.PreisGeschaeftskunde,
                                GkOhneMetall = a.GkOhneMetall, EkOhneMetall = a.EkOhneMetall, EkBasis = a.EkBasis,
                                FeinGold = a.FeinGold, FeinSilber = a.FeinSilber,
                                FeinPlatin = a.FeinPlatin, FeinPalladium = a.FeinPalladium };
        if (k != null)
        {
            // An existing calculation overrides cost price, business price, VAT rate and factor;
            // otherwise the business price is recalculated from group and factor.
            var erg = KalkulationDienst.Rechnen(k);
            art.Einkaufspreis = erg.Selbstkosten;
            art.PreisGeschaeftskunde = erg.Geschaeftskundenpreis;
            art.MwStSatz = k.MwStSatz;
            art.Kalkulationsfaktor = k.Faktor;
        }
        else PreisRechner.GeschaeftskundenpreisAktualisieren(art, e);
        return PreisRechner.EndkundenpreisBrutto(art, e);
    }
}
