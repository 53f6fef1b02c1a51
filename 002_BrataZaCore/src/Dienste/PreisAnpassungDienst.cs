using Microsoft.EntityFrameworkCore;
using System.Linq;
using BrataZa.Core.Daten;
using BrataZa.Core.Modelle;

namespace BrataZa.Core.Dienste;

public sealed class PreisAnpassungZeile
{
    public required Artikel Artikel { get; init; }
    public decimal GkAlt         { get; init; }
    public decimal GkNeu         { get; init; }
    public decimal EndkundeAlt   { get; init; }
    public decimal EndkundeNeu   { get; init; }
    public bool    Moeglich      { get; init; }
    public bool    Uebernehmen   { get; set; }
    public string  Hinweis       { get; init; } = "";

    // Anteil ohne Edelmetall, gesondert geführt. Für den Metallanteil ist der Kurs gültig,
    // nicht der Prozentsatz der Anpassung.
    public bool    OhneMetall    { get; init; }
    public decimal GrundAlt      { get; init; }
    public decimal GrundNeu      { get; init; }
}

/// <summary>
/// Passt von Hand gesetzte Geschäftskundenpreise auf einmal um einen Prozentsatz an.
/// Preise, die aus dem Einkaufspreis berechnet werden, bleiben stehen. Der neue Preis wird
/// immer vom alten gerechnet und auf den Cent gerundet.
///
/// Mehrere Zustände sind ausdrücklich NICHT einheitlich:
///
///   • Eingefrorene Preise (PreisEingefroren): der ausgezeichnete Preis gilt weiter.
///     → gesperrt, nicht übernehmbar, mit Hinweis.
///
///   • Artikel ohne Warengruppe (WarengruppeId null): sie werden nur über den Sonderpunkt
///     "Ohne Warengruppe" erfasst.
///
///   • Artikel mit Edelmetall: nur GkOhneMetall wird um den Prozentsatz geändert, der
///     Metallanteil bleibt.
///
/// Ausgeführt schreibt die Anpassung in die Protokolltabelle und die geänderten Preise auf
/// die Artikel.
/// </summary>
public class PreisAnpassungDienst
{
    private readonly BrataZaDb _db;
    public const int OhneWarengruppe = 0;
    public PreisAnpassungDienst(BrataZaDb db) { _db = db; }

    /// <summary>
    /// Der neue Preis, kaufmännisch auf den Cent gerundet.
    /// </summary>
    public static decimal NeuerPreis(decimal alt, decimal prozent)
        => Math.Round(alt * (1 + prozent / 100m), 2, MidpointRounding.AwayFromZero);

    /// <summary>Was gegen die Anpassung spricht — geprüft an den Eingaben.</summary>
    public static List<string> Pruefen(decimal prozent, ICollection<int> warengruppen)
    {
        var meldungen = new List<string>();
        if (warengruppen.Count == 0) meldungen.Add("Bitte mindestens eine Warengruppe auswählen.");
        if (prozent == 0)            meldungen.Add("Bitte einen Prozentsatz eingeben.");
        if (prozent <= -100)         meldungen.Add("Preise lassen sich um höchstens 99,99 % senken.");
        if (prozent > 1000)          meldungen.Add("Mehr als 1.000 % Erhöhung ist sicher ein Tippfehler.");
        return meldungen;
    }
    public List<PreisAnpassungZeile> Vorschau(ICollection<int> warengruppen, decimal prozent)
    {
        Einstellungen cfg = _db.HoleEinstellungen();
        bool ohne = warengruppen.Contains(OhneWarengruppe);

        return _db.Artikel.Include(a => a.Warengruppe)
            .Where(a => a.Aktiv && (
                           (a.WarengruppeId != null && warengruppen.Contains(a.WarengruppeId.Value))
                        || (ohne && a.WarengruppeId == null)))
            .AsEnumerable()
            .OrderBy(a => a.Warengruppe?.Name).ThenBy(a => a.Bezeichnung)
            .Select(a =>
            {
                bool ohneMetall = PreisRechner.HatEdelmetall(a);
                decimal alt     = ohneMetall ? a.GkOhneMetall : a.PreisGeschaeftskunde;
                decimal neu     = NeuerPreis(alt, prozent);
                bool moeglich   = a.GkPreisManuell && alt > 0 && !a.PreisEingefroren;

                string hinweis = a.PreisEingefroren              ? "Preis ist eingefroren (ausgezeichnet) und bleibt."
                               : !a.GkPreisManuell              ? "Preis wird aus dem Einkauf berechnet und steigt mit dem Einkaufspreis."
                               : alt <= 0                       ? (ohneMetall ? "Nur Edelmetall, folgt dem Kurs." : "Kein Preis eingetragen.")
                               : ohneMetall                     ? "Nur der Anteil ohne Edelmetall ändert sich."
                               : "";

                return new PreisAnpassungZeile
                {
                    Artikel        = a,
                    GkAlt          = a.PreisGeschaeftskunde,
                    GkNeu          = moeglich ? a.PreisGeschaeftskunde - alt + neu : a.PreisGeschaeftskunde,
                    // Was der Endkunde davon hat
                    EndkundeAlt    = PreisRechner.EndkundenpreisBrutto(a, cfg),
                    EndkundeNeu    = PreisRechner.EndkundenpreisBrutto(a, moeglich ? a.PreisGeschaeftskunde - alt + neu : a.PreisGeschaeftskunde, cfg),
                    Moeglich       = moeglich,
                    Uebernehmen    = moeglich,
                    Hinweis        = hinweis,
                    OhneMetall     = ohneMetall,
                    GrundAlt       = alt,
                    GrundNeu       = moeglich ? neu : alt,
                };
            }).ToList();
    }

    public PreisAnpassung Ausfuehren(IEnumerable<PreisAnpassungZeile> zeilen, decimal prozent, string bereich)
    {
        var anpassung = new PreisAnpassung { Prozent = prozent, Bereich = bereich };
        foreach (PreisAnpassungZeile z in zeilen.Where(z => z.Uebernehmen && z.Moeglich))
        {
            Artikel a = z.Artikel;
            // Der Posten hält immer den geänderten Wert — sonst rechnet die Rücknahme einen
            // Metall-Posten am Geschäftskundenpreis zurück, nicht am GkOhneMetall.
            anpassung.Posten.Add(new PreisAnpassungPosten { ArtikelId = a.Id, PreisVorher = z.GrundAlt, PreisNachher = z.GrundNeu, OhneMetall = z.OhneMetall });
            if (z.OhneMetall) a.GkOhneMetall = z.GrundNeu;
            a.PreisGeschaeftskunde = z.GkNeu;
            a.GeaendertAm = DateTime.Now;
        }
        if (anpassung.Posten.Count == 0)
            throw new InvalidOperationException("Es ist kein Artikel zum Anpassen ausgewählt.");

        _db.PreisAnpassungen.Add(anpassung);
        _db.SaveChanges();
        return anpassung;
    }

    public List<PreisAnpassung> Fruehere()
        => _db.PreisAnpassungen.Include(a => a.Posten).OrderByDescending(a => a.Id).Take(30).ToList();

    /// <summary>
    /// Nimmt eine Preisanpassung zurück.
    ///
    /// Ein Artikel, dessen Preis seither geändert wurde, bleibt unangetastet und wird als
    /// übersprungen gezählt — sonst würde die Rücknahme die neuere Änderung überschreiben.
    /// </summary>
    public (int zurueck, int uebersprungen) Zuruecknehmen(PreisAnpassung anpassung)
    {
        if (anpassung.Zurueckgenommen)
            throw new InvalidOperationException("Diese Preisanpassung wurde schon zurückgenommen.");

        int zurueck = 0, uebersprungen = 0;
        Einstellungen cfg = _db.HoleEinstellungen();
        foreach (PreisAnpassungPosten p in anpassung.Posten)
        {
            Artikel? a = _db.Artikel.Include(x => x.Warengruppe).FirstOrDefault(x => x.Id == p.ArtikelId);
            decimal? aktuell = a == null ? null : (p.OhneMetall ? a.GkOhneMetall : a.PreisGeschaeftskunde);

            // Unverändert = genau der Wert, der bei der Anpassung eingetragen wurde.
            if (a == null || aktuell != p.PreisNachher || p.OhneMetall != PreisRechner.HatEdelmetall(a))
            {
                uebersprungen++;
                continue;
            }

            if (p.OhneMetall) { a.GkOhneMetall = p.PreisVorher; PreisRechner.GeschaeftskundenpreisAktualisieren(a, cfg); }
            else              { a.PreisGeschaeftskunde = p.PreisVorher; }
            a.GeaendertAm = DateTime.Now;
            zurueck++;
        }
        anpassung.Zurueckgenommen = true;
        _db.SaveChanges();
        return (zurueck, uebersprungen);
    }
}
