using BrataZa.Core.Daten;
using BrataZa.Core.Dienste;
using BrataZa.Core.Modelle;

namespace BrataZa.Core.Import;

/// <summary>
/// Alte Rechnungen und Gutschriften aus Hyrekas RECHNUNG.DBF, die Positionen aus LIEFPOS.DBF.
/// Sie kommen festgeschrieben mit ihrer Hyreka-Nummer herein und hängen am Importlauf,
/// über den sie sich wieder entfernen lassen. Der Kunde wird über die Kundennummer gefunden.
/// </summary>
public class HyrekaRechnungen(BrataZaDb db)
{
    /// <summary>
    /// This value is written to each run's Quelle.
    /// </summary>
    public const string Quelle = "Hyreka II Rechnungen";

    /// <summary>
    /// The folder fits only when both files are found.
    /// </summary>
    public static bool OrdnerPasst(string ordner) =>
        HyrekaPreise.Datei(ordner, "rechnung.dbf") != null && HyrekaPreise.Datei(ordner, "liefpos.dbf") != null;

    /// <summary>
    /// Reads and counts without writing anything. The date range is null when no documents qualify.
    /// </summary>
    public RechnungsUebernahme Vorschau(string ordner, DateOnly ab, DateOnly heute)
    {
        var (belege, vorhanden) = Lesen(ordner, ab, heute);
        return new RechnungsUebernahme(
            belege.Count(b => b.Art == Belegart.Rechnung), belege.Count(b => b.Art == Belegart.Stornorechnung),
            vorhanden, belege.Count(b => b.KundeId == null), belege.Sum(b => b.SummeNetto),
            belege.Count > 0 ? belege.Min(b => b.Datum) : null, belege.Count > 0 ? belege.Max(b => b.Datum) : null);
    }

    /// <summary>
    /// Run and documents are saved in one transaction. If anything throws before Commit, the
    /// transaction is disposed uncommitted, and neither is kept.
    /// </summary>
    public ImportLauf Ausfuehren(string ordner, DateOnly ab, DateOnly heute)
    {
        var (belege, vorhanden) = Lesen(ordner, ab, heute);
        using var trans = db.Database.BeginTransaction();
        var lauf = new ImportLauf
        {
            Ziel = ImportZiel.Rechnungen, Dateiname = "rechnung.dbf / liefpos.dbf", Quelle = Quelle,
            Neu = belege.Count, Uebersprungen = vorhanden,
            Protokoll = $"{belege.Count(b => b.Art == Belegart.Rechnung)} Rechnungen und "
                + $"{belege.Count(b => b.Art == Belegart.Stornorechnung)} Gutschriften übernommen, {vorhanden} schon vorhanden."
        };
        db.ImportLaeufe.Add(lauf);
        // The run gets its Id first; undo finds the documents by that Id alone.
        db.SaveChanges();
        foreach (var b in belege) b.ImportLaufId = lauf.Id;
        db.Belege.AddRange(belege);
        db.SaveChanges();
        trans.Commit();
        return lauf;
    }

    /// <summary>
    /// Die neuen Belege ab dem Datum <paramref name="ab"/> bis heute und wie viele Nummern es in BrataZa schon gibt.
    /// </summary>
    private (List<Beleg> Neu, int Vorhanden) Lesen(string ordner, DateOnly ab, DateOnly heute)
    {
        // Both DBF files are read with code page 437.
        var rechnungen = DbaseLeser.Lesen(
            HyrekaPreise.Datei(ordner, "rechnung.dbf") ?? throw new FileNotFoundException("rechnung.dbf fehlt.", ordner), 437);
        // Positions are grouped by invoice number. A missing RECHNUNGNR gives the key "", which no
        // imported invoice has because empty numbers are skipped.
        var positionen = DbaseLeser.Lesen(
            HyrekaPreise.Datei(ordner, "liefpos.dbf") ?? throw new FileNotFoundException("liefpos.dbf fehlt.", ordner), 437)
            .ToLookup(p => p.GetValueOrDefault("RECHNUNGNR", ""));

        // As in the bank data: customers without a number are left out, duplicates match the first.
        var kunden = db.Kunden.Where(k => k.Kundennummer != "").ToList()
            .GroupBy(k => k.Kundennummer).ToDictionary(g => g.Key, g => g.First());
        var artikel = db.Artikel.Where(a => a.Artikelnummer != "").ToList()
            .GroupBy(a => a.Artikelnummer).ToDictionary(g => g.Key, g => g.First().Id);
        // Document numbers are unique, so a number BrataZa already has counts as taken over.
        var vergeben = db.Belege.Where(b => b.Nummer != "").Select(b => b.Nummer).ToHashSet();

        var neu = new List<Beleg>();
        var vorhanden = 0;
        foreach (var r in rechnungen)
        {
            var nummer = r.GetValueOrDefault("RECHNUNGNR", "");
            // Rows without a number, with an unreadable date, or dated outside ab to heute are
            // silently skipped and not counted.
            if (nummer == "" || HyrekaBankdaten.Datum(r.GetValueOrDefault("DATUM", "")) is not { } datum || datum < ab || datum > heute) continue;
            // Add also rejects a number repeated within the file, so duplicates count as already
            // present.
            if (!vergeben.Add(nummer)) { vorhanden++; continue; }

            var b = new Beleg
            {
                Art = Belegart.Rechnung, Nummer = nummer, Datum = datum, Status = Belegstatus.Festgeschrieben,
                FestgeschriebenAm = datum.ToDateTime(TimeOnly.MinValue),
                // Old invoices are settled in Hyreka; otherwise dunning would list them as open.
                BezahltAm = datum,
                Kundenname = r.GetValueOrDefault("KUNNAME", "")
            };
            // An unknown customer number leaves KundeId null, and the preview reports such
            // documents.
            if (kunden.TryGetValue(r.GetValueOrDefault("KUNDNUM", ""), out var kunde))
            {
                b.KundeId = kunde.Id;
                BelegDienst.AnschriftUebernehmen(b, kunde);
            }
            foreach (var p in positionen[nummer])
            {
                var artikelnummer = p.GetValueOrDefault("ARTIKELNR", "");
                // Unknown or empty article numbers become free positions that keep the number and
                // description as text.
                int? artikelId = artikel.TryGetValue(artikelnummer, out var id) ? id : null;
                b.Positionen.Add(new Belegposition
                {
                    Nr = b.Positionen.Count + 1, Typ = artikelId != null ? Positionstyp.Artikel : Positionstyp.Frei,
                    ArtikelId = artikelId, Artikelnummer = artikelnummer, Bezeichnung = p.GetValueOrDefault("ARTIKELBEZ", ""),
                    Menge = HyrekaPreise.Zahl(p.GetValueOrDefault("MENGE", "1")), Einheit = p.GetValueOrDefault("MENGENEINH", "Stk"),
                    Einzelpreis = HyrekaPreise.Zahl(p.GetValueOrDefault("NETTO", "")), MwStSatz = HyrekaPreise.Zahl(p.GetValueOrDefault("MWST", "19"))
                });
            }
            // The totals must be set before the sign check, because SummeNetto is computed here.
            BelegDienst.SummenSetzen(b);
            // A negative total is a credit note; it is kept as a cancellation invoice with its own sign.
            if (b.SummeNetto < 0) b.Art = Belegart.Stornorechnung;
            neu.Add(b);
        }
        return (neu, vorhanden);
    }
}
