using Microsoft.EntityFrameworkCore;
using BrataZa.Core.Daten;

namespace BrataZa.Core.Dienste;

public static partial class NummernDienst
{
    // Die Zähler vergeben fortlaufend; Nummern, die im Bestand schon vorkommen, werden übersprungen.

    public static string NaechsteKundennummer(BrataZaDb db)
    {
        // The raised counter is not saved here; it only persists if the caller saves the context.
        var stamm = db.HoleEinstellungen();
        string nr;
        do
        {
            // The counter is increased even for skipped numbers, so a number in use is never tried
            // again.
            nr = stamm.KundennummerPraefix + stamm.NaechsteKundennummer++;
        } while (db.Kunden.Any(k => k.Kundennummer == nr));
        return nr;
    }

    public static string NaechsteLieferantennummer(BrataZaDb db)
    {
        var stamm = db.HoleEinstellungen();
        string nr;
        do
        {
            nr = stamm.LieferantennummerPraefix + stamm.NaechsteLieferantennummer++;
        } while (db.Kunden.Any(k => k.Lieferantennummer == nr));
        return nr;
    }

    public static string NaechsteArtikelnummer(BrataZaDb db)
    {
        var stamm = db.HoleEinstellungen();
        string nr;
        do
        {
            nr = stamm.ArtikelnummerPraefix + stamm.NaechsteArtikelnummer++;
        } while (db.Artikel.Any(a => a.Artikelnummer == nr));
        return nr;
    }

    /// <summary>
    /// Nach dem Import von Kunden-/Lieferanten-/Artikeldaten den Zähler auf die höchste im
    /// Bestand vorhandene Zahl mit passendem Präfix hochziehen, damit die Zähler hinter den
    /// importierten Nummern weiterzählen.
    /// </summary>
    public static void ZaehlerNachImportAnpassen(BrataZaDb db)
    {
        var stamm = db.HoleEinstellungen();

        var hoechsteKunde = HoechsteZahl(db.Kunden.Select(k => k.Kundennummer), stamm.KundennummerPraefix);
        // Only raises the counter, never lowers it, so numbers already handed out are not issued
        // again.
        if (hoechsteKunde >= stamm.NaechsteKundennummer) stamm.NaechsteKundennummer = hoechsteKunde + 1;

        // Customer records are read again because supplier numbers live on them.
        var hoechsteLief = HoechsteZahl(db.Kunden.Select(k => k.Lieferantennummer), stamm.LieferantennummerPraefix);
        if (hoechsteLief >= stamm.NaechsteLieferantennummer) stamm.NaechsteLieferantennummer = hoechsteLief + 1;

        var hoechsteArt = HoechsteZahl(db.Artikel.Select(a => a.Artikelnummer), stamm.ArtikelnummerPraefix);
        if (hoechsteArt >= stamm.NaechsteArtikelnummer) stamm.NaechsteArtikelnummer = hoechsteArt + 1;
    }

    /// <summary>Höchste Zahl im Bestand: ein vorhandener Präfix wird abgeschnitten, gezählt werden nur reine Ziffernfolgen bis 15 Stellen.</summary>
    internal static long HoechsteZahl(IEnumerable<string> nummern, string praefix)
    {
        // Starts at 0, so with no matching numbers the counter stays as it is.
        long hoechste = 0;
        foreach (var nr in nummern)
        {
            // Numbers without the prefix are still counted if they are all digits, e.g. "1042"
            // with prefix "K" yields 1042.
            var rest = nr.StartsWith(praefix) ? nr[praefix.Length..] : nr;
            // At most 15 digits keeps the value well within long, so adding 1 to the counter
            // cannot overflow.
            if (NurZiffern().IsMatch(rest) && rest.Length <= 15 && long.TryParse(rest, out var zahl) && zahl > hoechste)
                hoechste = zahl;
        }
        return hoechste;
    }

    [System.Text.RegularExpressions.GeneratedRegex("^\\d+$")]
    private static partial System.Text.RegularExpressions.Regex NurZiffern();
}
