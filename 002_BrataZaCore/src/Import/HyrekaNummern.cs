using BrataZa.Core.Daten;
using BrataZa.Core.Modelle;

namespace BrataZa.Core.Import;

/// <summary>
/// Nummernkreise aus Hyrekas LAUFNR.DBF. Für Rechnung, Lieferschein und Angebot
/// mit Präfix, Ziffernzahl und nächster Nummer.
/// Platzhalter in Präfix und Nachsilbe löst BelegDienst.Platzhalter auf.
/// </summary>
public static class HyrekaNummern
{
    /// <summary>
    /// Only these three names are read from LAUFNR.DBF, case-insensitive; other rows are ignored.
    /// </summary>
    private static readonly Dictionary<string, Belegart> Arten = new(StringComparer.OrdinalIgnoreCase)
    {
        ["Rechnung"] = Belegart.Rechnung,
        ["Lieferschein"] = Belegart.Lieferschein,
        ["Angebot"] = Belegart.Angebot
    };

    public static bool OrdnerPasst(string ordner) => Datei(ordner) != null;

    private static string? Datei(string ordner)
        => Directory.Exists(ordner)
            ? Directory.EnumerateFiles(ordner).FirstOrDefault(
                f => string.Equals(Path.GetFileName(f), "laufnr.dbf", StringComparison.OrdinalIgnoreCase))
            : null;

    public static List<HyrekaNummer> Lesen(string ordner)
    {
        string? datei = Datei(ordner) ?? throw new FileNotFoundException("LAUFNR.DBF fehlt.", ordner);
        List<HyrekaNummer> nummern = [];
        foreach (Dictionary<string, string> zeile in DbaseLeser.Lesen(datei, 437))
        {
            string name = zeile.GetValueOrDefault("NAME", "").Trim();
            if (!Arten.TryGetValue(name, out Belegart art)) continue;
            // Rows without a numeric running number are skipped.
            if (!long.TryParse(zeile.GetValueOrDefault("LFDNR", ""), out long lfdnr)) continue;
            // A missing or invalid PADDING gives 0, which becomes one digit below.
            int.TryParse(zeile.GetValueOrDefault("PADDING", ""), out int stellen);
            nummern.Add(new HyrekaNummer(art, name, lfdnr,
                zeile.GetValueOrDefault("PREFIX", "").Trim(), zeile.GetValueOrDefault("SUFFIX", "").Trim(),
                stellen <= 0 ? 1 : stellen));
        }
        return nummern;
    }

    /// <summary>Wie die Nummer beim letzten Beleg hieße. So sieht man, wo man steht.</summary>
    public static string Letzte(HyrekaNummer h, DateOnly datum)
        => Dienste.BelegDienst.Platzhalter(h.Praefix, datum) + h.LfdNr.ToString().PadLeft(h.Stellen, '0')
            + Dienste.BelegDienst.Platzhalter(h.Nachsilbe, datum);

    /// <summary>Übernimmt die Nummer ins Programm. Die nächste Nummer ist die hinter der letzten.</summary>
    public static void Uebernehmen(BrataZaDb db, HyrekaNummer h)
    {
        // Reuses the range for this document type or creates it, so each type has at most one
        // range from here.
        Nummernkreis kreis = db.Nummernkreise.FirstOrDefault(n => n.Art == h.Art)
            ?? db.Nummernkreise.Add(new Nummernkreis { Art = h.Art }).Entity;
        kreis.Praefix = h.Praefix;
        kreis.Nachsilbe = h.Nachsilbe;
        // Jahr und Monat im Präfix löst unsere Bildung schon auf.
        kreis.MitJahr = false;
        kreis.Stellen = h.Stellen;
        // Set to the current year, so a yearly reset does not start at once after import.
        kreis.Jahr = DateTime.Today.Year;
        // LFDNR is the last number used, so the next one is one higher, e.g. 42 becomes 43.
        kreis.NaechsteNummer = h.LfdNr + 1;
        db.SaveChanges();
    }
}

public sealed record HyrekaNummer(
    Belegart Art, string Name, long LfdNr, string Praefix, string Nachsilbe, int Stellen);
