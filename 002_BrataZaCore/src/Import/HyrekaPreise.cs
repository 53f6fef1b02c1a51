/*
 * Builds a preview of business-customer article prices from the two dBase tables `artikel.dbf` and
 * `artikelpreis.dbf` (code page 437), then applies the rows the user selects. `Vorschau` maps each
 * price row's ARTIKELID to an article number through LFDNR, keeps only general prices valid today,
 * and matches them to BrataZa articles. `Ausfuehren` then writes the selected prices inside a
 * transaction and logs an `ImportLauf` with JSON of the prior values. Pass it the rows from a
 * `Vorschau` on the same `db`, because it changes the tracked `Artikel` entities those rows hold.
 */
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.Json;
using BrataZa.Core.Daten;
using BrataZa.Core.Dienste;
using BrataZa.Core.Modelle;
using Microsoft.EntityFrameworkCore;

namespace BrataZa.Core.Import;

/// <summary>
/// Rows come sorted; the two counts are price rows left out because ANZAHLAB exceeds 1, or because
/// they carry a customer number.
/// </summary>
public sealed record PreisVorschau(List<PreisZeile> Zeilen, int Staffelpreise, int Kundenpreise);

public class HyrekaPreise(BrataZaDb db)
{
    public const string Quelle = "Hyreka II Artikelpreise";
    /// <summary>
    /// Compared with the raw ADRGRUPP value, without trimming.
    /// </summary>
    private const string GruppePrivat = "1";
    private const string GruppeGeschaeft = "2";

    public static bool OrdnerPasst(string ordner) =>
        Datei(ordner, "artikelpreis.dbf") != null && Datei(ordner, "artikel.dbf") != null;

    /// <summary>
    /// Searches only the folder's top level and matches the name ignoring case; returns null if the
    /// folder or file is missing.
    /// </summary>
    internal static string? Datei(string ordner, string name)
    {
        if (!Directory.Exists(ordner)) return null;
        return Directory.EnumerateFiles(ordner)
            .FirstOrDefault(f => string.Equals(Path.GetFileName(f), name, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Invariant culture, so " 12.50 " gives 12.50; blank or unparsable text gives 0, which callers
    /// treat as no price.
    /// </summary>
    internal static decimal Zahl(string s) =>
        decimal.TryParse(s.Trim(), NumberStyles.Number, CultureInfo.InvariantCulture, out var z) ? z : 0M;

    public PreisVorschau Vorschau(string ordner)
    {
        var artikelTabelle = DbaseLeser.Lesen(
            Datei(ordner, "artikel.dbf") ?? throw new FileNotFoundException("artikel.dbf fehlt.", ordner), 437);
        var preise = DbaseLeser.Lesen(
            Datei(ordner, "artikelpreis.dbf") ?? throw new FileNotFoundException("artikelpreis.dbf fehlt.", ordner), 437);

        // Duplicate LFDNR values keep the first row's ARTIKELNR.
        var nummern = artikelTabelle.GroupBy(a => a.GetValueOrDefault("LFDNR", ""))
            .ToDictionary(g => g.Key, g => g.First().GetValueOrDefault("ARTIKELNR", "").Trim());

        var einstellungen = db.Einstellungen.First();
        // Articles without a number are excluded; duplicate numbers keep the first article.
        var artikelNachNummer = db.Artikel.Where(a => a.Artikelnummer != "").AsEnumerable()
            .GroupBy(a => a.Artikelnummer).ToDictionary(g => g.Key, g => g.First());
        // Loads each article's Warengruppe before the article is handed to PreisRechner below.
        foreach (var artikelZeile in artikelNachNummer.Values)
            db.Entry(artikelZeile).Reference(x => x.Warengruppe).Load();

        // The validity fields are compared as yyyyMMdd text, whose ordinal order matches date
        // order; an empty bound counts as open.
        var heute = DateTime.Today.ToString("yyyyMMdd", CultureInfo.InvariantCulture);

        // Price rows whose ARTIKELID has no LFDNR, or whose article number is empty, fall into the
        // "" group and are dropped.
        var eintraege = preise
            .Where(p => !HatKunde(p) && !HatLoeschAbsicht(p))
            .Where(p => { var bis = p.GetValueOrDefault("GUELTIGBIS", "").Trim(); return bis == "" || string.CompareOrdinal(bis, heute) >= 0; })
            .Where(p => { var ab = p.GetValueOrDefault("GUELTIGAB", "").Trim(); return ab == "" || string.CompareOrdinal(ab, heute) <= 0; })
            .GroupBy(p => nummern.GetValueOrDefault(p.GetValueOrDefault("ARTIKELID", ""), ""))
            .Where(g => g.Key != "");

        var zeilen = new List<PreisZeile>();
        foreach (var gruppe in eintraege)
        {
            // Takes NETTO from the first business-group row; 0 if there is none.
            var gk = gruppe.Where(p => p.GetValueOrDefault("ADRGRUPP") == GruppeGeschaeft)
                .Select(p => Zahl(p.GetValueOrDefault("NETTO", ""))).FirstOrDefault();
            var pv = gruppe.FirstOrDefault(p => p.GetValueOrDefault("ADRGRUPP") == GruppePrivat);
            // Only a positive BRUTTO from the private group counts as a Hyreka end-customer price.
            decimal? eu = pv != null && Zahl(pv.GetValueOrDefault("BRUTTO", "")) is { } b && b > 0 ? b : null;
            artikelNachNummer.TryGetValue(gruppe.Key, out var artikel);

            // These rows are shown for information only; `Moeglich` is never set, so `Ausfuehren`
            // skips them.
            if (artikel == null || gk <= 0)
            {
                zeilen.Add(new PreisZeile
                {
                    Artikelnummer = gruppe.Key, Artikel = artikel, GkHyreka = gk, EndkundeHyreka = eu,
                    Hinweis = artikel == null ? "Artikelnummer gibt es in BrataZa nicht." : "Hyreka hat keinen Geschäftskundenpreis."
                });
                continue;
            }

            var endkunde = PreisRechner.EndkundenpreisBrutto(gk,
                PreisRechner.WirksamerFaktor(artikel, einstellungen), artikel.MwStSatz,
                einstellungen.EndkundenpreisAufrunden, 0, 0);
            var edelmetall = PreisRechner.HatEdelmetall(artikel);
            var hinweis = edelmetall ? "Artikel mit Edelmetall, Preis folgt dem Kurs."
                : artikel.PreisGeschaeftskunde == gk ? "Schon vorhanden."
                : artikel.PreisGeschaeftskunde == 0 ? ""
                : $"BrataZa hat {artikel.PreisGeschaeftskunde:0.00} €, bleibt ohne Haken unverändert.";
            // When BrataZa has no price yet, a differing Hyreka end-customer price replaces the
            // empty hint.
            if (!edelmetall && artikel.PreisGeschaeftskunde == 0 && eu is { } must && must != endkunde)
                hinweis = $"Endkundenpreis in Hyreka war {must:0.00} €.";
            // A row is pre-ticked only when BrataZa has no business price; otherwise the user must
            // tick it.
            var moeglich = !edelmetall && artikel.PreisGeschaeftskunde != gk;
            zeilen.Add(new PreisZeile
            {
                Artikelnummer = gruppe.Key, Artikel = artikel, GkHyreka = gk, EndkundeHyreka = eu,
                EndkundeNeu = endkunde, Moeglich = moeglich,
                Uebernehmen = moeglich && artikel.PreisGeschaeftskunde == 0, Hinweis = hinweis
            });
        }

        // Both counts cover all price rows, without the date filter.
        var staffelpreise = preise.Count(p => !HatKunde(p) && HatLoeschAbsicht(p));
        var kundenpreise = preise.Count(HatKunde);
        return new PreisVorschau(
            zeilen.OrderByDescending(z => z.Uebernehmen).ThenByDescending(z => z.Moeglich).ThenBy(z => z.Artikelnummer).ToList(),
            staffelpreise, kundenpreise);
    }

    public ImportLauf Ausfuehren(IEnumerable<PreisZeile> zeilen)
    {
        var alle = zeilen.ToList();
        var ausgewaehlt = alle.Where(z => z.Uebernehmen && z.Moeglich && z.Artikel != null).ToList();
        if (ausgewaehlt.Count == 0)
            throw new InvalidOperationException("Es ist kein Preis zum Übernehmen ausgewählt.");

        using var trans = db.Database.BeginTransaction();
        var undo = new Rueckgaengigdaten();
        var lauf = new ImportLauf { Ziel = ImportZiel.Artikel, Dateiname = "artikel.dbf / artikelpreis.dbf", Quelle = Quelle };

        foreach (var z in ausgewaehlt)
        {
            var artikel = z.Artikel!;
            // Snapshots the values before the change; they are serialized into `VorherJson` for
            // undo.
            undo.Artikel.Add((Artikel)db.Entry(artikel).CurrentValues.ToObject());
            artikel.PreisGeschaeftskunde = z.GkHyreka;
            artikel.GkPreisManuell = true;
            artikel.GeaendertAm = DateTime.Now;
            lauf.Aktualisiert++;
        }

        var uebersprungen = new StringBuilder();
        foreach (var z in alle.Where(z => !z.Uebernehmen || !z.Moeglich))
        {
            lauf.Uebersprungen++;
            // Empty hints and "Schon vorhanden." are counted but not logged.
            if (z.Hinweis != "" && z.Hinweis != "Schon vorhanden.")
                uebersprungen.AppendLine($"Artikel {z.Artikelnummer}: {z.Hinweis}");
        }
        // `Trim` removes the newline left by the last `AppendLine`.
        lauf.Protokoll = $"{lauf.Aktualisiert} Artikelpreise übernommen.\n{uebersprungen}".Trim();
        // `IgnoreCycles` keeps back-references between entities from failing serialization.
        lauf.VorherJson = JsonSerializer.Serialize(undo, new JsonSerializerOptions { ReferenceHandler = System.Text.Json.Serialization.ReferenceHandler.IgnoreCycles });
        db.ImportLaeufe.Add(lauf);
        db.SaveChanges();
        // If anything throws before `Commit`, disposing the transaction leaves the articles
        // unchanged.
        trans.Commit();
        return lauf;
    }

    internal static bool HatKunde(Dictionary<string,string> p) => p.GetValueOrDefault("KUNDNUM", "").Trim() != "";
    /// <summary>
    /// Rows with ANZAHLAB above 1 are left out of the preview and only counted.
    /// </summary>
    internal static bool HatLoeschAbsicht(Dictionary<string,string> p) => Zahl(p.GetValueOrDefault("ANZAHLAB", "")) > 1;
}
