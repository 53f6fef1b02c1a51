/*
 * Reads bank accounts and SEPA mandates from Hyreka dBase files and matches them to existing
 * customers by customer number. Vorschau builds one row per active account, with a decision and a
 * note. Ausfuehren takes the rows the user selected and fills empty customer bank fields and any
 * mandate data. It does this in one transaction and records an import run holding a JSON snapshot
 * of the customers' earlier values. Ausfuehren depends on the Kunde, Uebernehmen and Hinweis
 * values that Vorschau set, so Vorschau runs first; unknown customer numbers are only reported,
 * never created.
 */
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using BrataZa.Core.Daten;
using BrataZa.Core.Dienste;
using BrataZa.Core.Modelle;

namespace BrataZa.Core.Import;

/// <summary>
/// Bankverbindung und SEPA-Mandat aus Hyreka. IBAN, Bank, Kontoinhaber und
/// Mandatsreferenz stehen in KONTODATEN.DBF und SEPA_MANDAT.DBF.
/// Ergänzt werden Kunden, deren Kundennummer BrataZa schon hat, sonst nichts.
/// </summary>
public class HyrekaBankdaten
{
    private readonly BrataZaDb _db;
    public HyrekaBankdaten(BrataZaDb db)
    {
        _db = db;
    }

    public const string Quelle = "Hyreka II Bankverbindungen";

    public static string StandardOrdner => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
        "Hyreka II", "database", "Standard");

    /// <summary>
    /// A folder counts as matching when kontodaten.dbf is present; sepa_mandat.dbf is optional.
    /// </summary>
    public static bool OrdnerPasst(string ordner) => Datei(ordner, "kontodaten.dbf") != null;

    /// <summary>
    /// File names are matched case-insensitively; returns null when the folder or the file is
    /// missing.
    /// </summary>
    private static string? Datei(string ordner, string name)
        => Directory.Exists(ordner)
            ? Directory.EnumerateFiles(ordner).FirstOrDefault(
                f => string.Equals(Path.GetFileName(f), name, StringComparison.OrdinalIgnoreCase))
            : null;

    public List<BankZeile> Vorschau(string ordner)
    {
        // Both files are read with code page 437; a missing account file throws, while a missing
        // mandate file gives an empty list.
        List<Dictionary<string, string>> konten = DbaseLeser.Lesen(
            Datei(ordner, "kontodaten.dbf") ?? throw new FileNotFoundException("kontodaten.dbf fehlt.", ordner), 437);
        string? mandatDatei = Datei(ordner, "sepa_mandat.dbf");
        List<Dictionary<string, string>> mandate = mandatDatei != null ? DbaseLeser.Lesen(mandatDatei, 437) : [];

        // Customers with an empty number are left out, and for duplicate numbers the first
        // customer wins.
        Dictionary<string, Kunde> kunden = _db.Kunden
            .Where(k => k.Kundennummer != "").ToList()
            .GroupBy(k => k.Kundennummer)
            .ToDictionary(g => g.Key, g => g.First());
        List<BankZeile> zeilen = [];
        // Only accounts whose AKTIV field is exactly "F" are skipped; a missing field counts as
        // active.
        foreach (Dictionary<string, string> konto in konten.Where(k => k.GetValueOrDefault("AKTIV") != "F"))
        {
            string nummer = konto.GetValueOrDefault("KUNDNUM", "");
            kunden.TryGetValue(nummer, out Kunde? kunde);
            // Picks an unrevoked mandate of the same customer, preferring one whose KONTO matches
            // this account's ID and then the newest ERSTELLT by string order. Example: a linked
            // mandate from 20190101 beats an unlinked one from 20230101.
            Dictionary<string, string>? mandat = mandate
                .Where(m => m.GetValueOrDefault("KUNDNUM") == nummer && m.GetValueOrDefault("WIEDERUFEN", "") == "")
                .OrderByDescending(m => m.GetValueOrDefault("KONTO") == konto.GetValueOrDefault("ID"))
                .ThenByDescending(m => m.GetValueOrDefault("ERSTELLT", ""))
                .FirstOrDefault();

            string iban = IbanPruefer.Normalisieren(konto.GetValueOrDefault("IBAN", ""));
            BankZeile z = new()
            {
                Kundennummer = nummer,
                Kunde = kunde,
                Kontoinhaber = konto.GetValueOrDefault("INHABER", ""),
                Bank = konto.GetValueOrDefault("BANK", ""),
                Iban = iban,
                Bic = konto.GetValueOrDefault("BIC", "").Replace(" ", "").ToUpperInvariant(),
                Mandatsreferenz = mandat?.GetValueOrDefault("MANDATSNR", "") ?? "",
                Mandatsdatum = mandat is null ? null
                    : Datum(mandat.GetValueOrDefault("ERHALTEN", "")) ?? Datum(mandat.GetValueOrDefault("ERSTELLT", "")),
                Mandatsart = mandat is not null && mandat.GetValueOrDefault("M_ART", "").Contains("Firmen", StringComparison.OrdinalIgnoreCase)
                    ? Mandatsart.Firmenlastschrift : Mandatsart.Basislastschrift
            };
            // The first matching check sets the note. A row is selected only when the customer's
            // IBAN is empty or equal and something is new. Example: same IBAN and no mandate gives
            // "Schon vorhanden."
            if (kunde is null) z.Hinweis = "Kundennummer gibt es in BrataZa nicht.";
            else if (iban == "") z.Hinweis = "Keine IBAN eingetragen.";
            else if (!IbanPruefer.IstGueltig(iban)) z.Hinweis = "IBAN ist ungültig.";
            else if (kunde.Iban != "" && kunde.Iban != iban) z.Hinweis = "Kunde hat schon eine andere IBAN, bleibt unverändert.";
            else if (!(kunde.Iban == iban && (!z.HatMandat || kunde.Mandatsreferenz == z.Mandatsreferenz)))
            {
                z.Uebernehmen = true;
                z.Hinweis = z.HatMandat ? "Mit SEPA-Mandat, Zahlungsart wird Lastschrift." : "";
            }
            else z.Hinweis = "Schon vorhanden.";
            zeilen.Add(z);
        }
        // Selectable rows come first, then rows sort by customer number as text.
        return zeilen.OrderByDescending(z => z.Uebernehmen).ThenBy(z => z.Kundennummer).ToList();
    }

    /// <summary>
    /// Accepts only exactly eight digits as yyyyMMdd; anything else gives null, so ERSTELLT stands
    /// in for an unreadable ERHALTEN.
    /// </summary>
    internal static DateOnly? Datum(string s)
        => DateOnly.TryParseExact(s, "yyyyMMdd", System.Globalization.CultureInfo.InvariantCulture,
            System.Globalization.DateTimeStyles.None, out DateOnly d) ? d : null;

    public ImportLauf Ausfuehren(IEnumerable<BankZeile> zeilen, string ordner)
    {
        // Rows without a matched customer are dropped, and an empty selection throws before any
        // transaction starts.
        List<BankZeile> uebernehmen = zeilen.Where(z => z.Uebernehmen && z.Kunde != null).ToList();
        if (uebernehmen.Count == 0) throw new InvalidOperationException("Es ist keine Bankverbindung zum Übernehmen ausgewählt.");

        // If an exception occurs before Commit, disposing the transaction discards the changes.
        using var transaktion = _db.Database.BeginTransaction();
        Rueckgaengigdaten vorher = new();
        System.Text.StringBuilder hinweise = new();
        ImportLauf lauf = new()
        {
            Ziel = ImportZiel.Kunden,
            Dateiname = "kontodaten.dbf / sepa_mandat.dbf",
            Quelle = Quelle
        };
        foreach (BankZeile z in uebernehmen)
        {
            Kunde k = z.Kunde!;
            // A further account of the same customer with another IBAN in this run stays unapplied.
            if (k.Iban != "" && k.Iban != z.Iban)
            {
                lauf.Uebersprungen++;
                hinweise.AppendLine($"Kunde {z.Kundennummer}: Kunde hat schon eine andere IBAN, bleibt unverändert.");
                continue;
            }
            // The snapshot is taken before any field changes and only for customers that are
            // actually updated.
            vorher.Kunden.Add((Kunde)_db.Entry(k).CurrentValues.ToObject());
            // Nur leere Felder werden gefüllt, vorhandene Angaben bleiben.
            if (k.Iban == "") k.Iban = z.Iban;
            if (k.Bic == "") k.Bic = z.Bic;
            if (k.Bank == "") k.Bank = z.Bank;
            // The holder name is not copied when it equals the customer's display name.
            if (k.Kontoinhaber == "" && z.Kontoinhaber != k.Anzeigename) k.Kontoinhaber = z.Kontoinhaber;
            // Unlike the bank fields, mandate data overwrites existing values and switches the
            // payment type to direct debit.
            if (z.HatMandat)
            {
                k.Mandatsreferenz = z.Mandatsreferenz;
                k.Mandatsdatum = z.Mandatsdatum;
                k.Mandatsart = z.Mandatsart;
                k.Zahlungsart = Zahlungsart.Lastschrift;
            }
            k.GeaendertAm = DateTime.Now;
            lauf.Aktualisiert++;
        }
        foreach (BankZeile z in zeilen.Where(z => !z.Uebernehmen))
        {
            lauf.Uebersprungen++;
            // Unselected rows count as skipped, and their "Schon vorhanden." notes are left out of
            // the log.
            if (z.Hinweis != "" && z.Hinweis != "Schon vorhanden.") hinweise.AppendLine($"Kunde {z.Kundennummer}: {z.Hinweis}");
        }
        lauf.Protokoll = $"{lauf.Aktualisiert} Kunden um Bankverbindung ergänzt, davon {uebernehmen.Count(z => z.HatMandat)} mit SEPA-Mandat.\n{hinweise}".Trim();
        lauf.VorherJson = JsonSerializer.Serialize(vorher, new JsonSerializerOptions { ReferenceHandler = System.Text.Json.Serialization.ReferenceHandler.IgnoreCycles });
        _db.ImportLaeufe.Add(lauf);
        // Customer changes and the run record are saved together, then committed.
        _db.SaveChanges();
        transaktion.Commit();
        return lauf;
    }
}
