/*
 * Handles incoming receipts from creation to the tax adviser package. A receipt is built by Neu,
 * numbered per year by NaechsteNummer, and saved either after the checks in Pruefen (Speichern) or
 * at once without them (Vormerken), because attached files need the database Id for their folder
 * under the data folder. Photo edits keep a backup whose relative path sits in Ursprung, and
 * deleting or resetting always handles that backup along with the visible file. E-invoices are
 * parsed by ERechnungLeser, matched against earlier imports by supplier and invoice number, and
 * otherwise become new receipts with the original file attached. PaketErstellen writes outgoing
 * invoices, precious metal purchase credit notes and incoming receipts of a period into numbered
 * subfolders, adds overview files, an optional combined PDF and a ZIP, stamps the handover time
 * and records the last delivered month that PaketFaellig compares against.
 */
using System.Globalization;
using System.IO.Compression;
using System.Text;
using BrataZa.Core.Daten;
using BrataZa.Core.Druck;
using BrataZa.Core.Modelle;
using Microsoft.EntityFrameworkCore;
namespace BrataZa.Core.Dienste;
/// <summary>
/// Verwaltet die Eingangsbelege – einkommende Rechnungen, Eigenbelege
/// und Kontoauszüge – vom Posteingang bis zum Paket für den Steuerberater.
/// Jeder Beleg wird einzeln in seinen Datenordner abgelegt und im Paket
/// nach Zeitraum in die Bereiche Einnahmen, Ausgaben und Kontoauszüge geordnet
/// (§ 147 AO, GoBD).
/// </summary>
public class BelegeingangDienst
{
    /// <summary>
    /// Shared database context; every method persists through its SaveChanges.
    /// </summary>
    private readonly BrataZaDb _db;
    /// <summary>
    /// Root folder that all stored file paths are relative to; Pfad and Path.Combine rebuild
    /// absolute paths from it.
    /// </summary>
    private readonly string _datenordner;

    /// <summary>Unterordner im Datenordner, der Pfad in der Datenbank ist relativ.</summary>
    public const string Ordnername = "Belegeingang";
    /// <summary>
    /// NaechsteNummer filters on this prefix plus the year to find one year's numbers.
    /// </summary>
    public const string Praefix = "EB-";

    /// <summary>Hinweistext zur Aufbewahrung der Papierbelege.</summary>
    public const string OriginalHinweis = "Papierbelege bitte im Original aufbewahren, einfach nach Monaten abgelegt. Ob die Fotos die Originale ersetzen dürfen (ersetzendes Scannen), klären Sie bitte mit Ihrem Steuerberater.";
    public const string EigenbelegVorsteuerHinweis = "Aus einem Eigenbeleg ist kein Vorsteuerabzug möglich.";

    /// <summary>
    /// German formatting gives a decimal comma and dot grouping, so 1234.5 formatted with N2 reads
    /// "1.234,50".
    /// </summary>
    private static readonly CultureInfo De = CultureInfo.GetCultureInfo("de-DE");

    /// <summary>Zahlarten zur Auswahl.</summary>
    public static readonly string[] Zahlarten = ["", "bar", "Karte", "Überweisung", "Lastschrift", "PayPal", "privat bezahlt"];

    /// <summary>Im Paket liegen die Bereiche in nummerierten Ordnern.</summary>
    public const string OrdnerEinnahmen = "1 Einnahmen";
    public const string OrdnerAusgaben = "2 Ausgaben";
    public const string OrdnerKonto = "3 Kontoauszüge";

    public BelegeingangDienst(BrataZaDb db, string datenordner)
        { _db = db; _datenordner = datenordner; }

    /// <summary>Ausgabearten: Einstellung „BelegArten“ je Zeile, sonst der bewährte Satz.</summary>
    public static List<string> Arten(Einstellungen e)
    {
        // An empty setting uses the built-in list; otherwise each line is trimmed and blank lines
        // dropped, so "Tanken\r\n\nBewirtung" yields Tanken and Bewirtung, because Trim also
        // removes the \r.
        List<string> Liste = e.BelegArten == ""
            ? ["Material / Wareneinkauf", "Werkzeug / Geräte", "Tanken",
               "Kfz (Werkstatt, Versicherung)", "Bewirtung", "Bürobedarf",
               "Porto / Versand", "Telefon / Internet", "Miete / Nebenkosten",
               "Werbung", "Reisekosten", "Fortbildung", "Versicherungen / Beiträge",
               "Zoll / Einfuhrumsatzsteuer", "Gebühren", "Sonstiges"]
            : [.. e.BelegArten.Split('\n').Select(a => a.Trim()).Where(a => a != "")];
        // Case is ignored and the first spelling wins, so "tanken" after "Tanken" is dropped.
        Liste = [.. Liste.Distinct(StringComparer.OrdinalIgnoreCase)];  // doppelt gepflegt, einmal angezeigt
        // A setting made only of blank lines would leave the list empty; the fallback keeps one
        // entry, which ERechnungEinlesen relies on when it calls First().
        return Liste.Count > 0 ? Liste : ["Sonstiges"];
    }

    /// <summary>
    /// Both dates are inclusive and a null source means all sources; sorting runs in memory after
    /// AsEnumerable, newest date first and, within one date, highest Id first.
    /// </summary>
    public List<Eingangsbeleg> Liste(DateOnly von, DateOnly bis, Belegquelle? quelle = null) => [.. _db.Eingangsbelege
        .Include(e => e.Dateien)
        .Where(e => e.Datum >= von && e.Datum <= bis && (quelle == null || e.Quelle == quelle))
        .AsEnumerable()
        .OrderByDescending(e => e.Datum)
        .ThenByDescending(e => e.Id)];

    /// <summary>
    /// Files are loaded with the receipt so that file operations and Pdf can use Dateien; an
    /// unknown Id returns null.
    /// </summary>
    public Eingangsbeleg? Laden(int id) => _db.Eingangsbelege.Include(e => e.Dateien).FirstOrDefault(e => e.Id == id);

    /// <summary>Zeitraum eines Monats.</summary>
    public static (DateOnly von, DateOnly bis) Monat(int jahr, int monat)
    {
        // An invalid month makes the DateOnly constructor throw.
        DateOnly von = new(jahr, monat, 1);
        // The last day is found by going one month forward and one day back: Monat(2024, 2) gives
        // 2024-02-01 to 2024-02-29.
        return (von, von.AddMonths(1).AddDays(-1));
    }

    // --------------------------------------------------------- Neuanlage & Speichern

    public Eingangsbeleg Neu(Belegquelle quelle, DateOnly? datum = null) => new()
    {
        Quelle = quelle,
        Datum = datum ?? DateOnly.FromDateTime(DateTime.Today),
        Art = quelle == Belegquelle.Kontoauszug ? "Kontoauszug" : "",
        Zahlart = quelle == Belegquelle.Eigenbeleg ? "PayPal" : "",
        NichtAnSteuerberater = quelle == Belegquelle.Kontoauszug  // Kontoauszüge gehören nicht zum eigentlichen Beleg-Paket
    };

    /// <summary>„EB-2026-0007“ – fortlaufend je Jahr.</summary>
    public string NaechsteNummer(int jahr)
    {
        // Numbers restart at 1 for each year.
        string vorsilbe = $"{Praefix}{jahr}-";
        // Only the prefix filter runs in the database; the rest of each number is parsed in memory
        // and counts as 0 if it is not an integer. The maximum is used, so with EB-2026-0003 and
        // EB-2026-0007 present the next is EB-2026-0008.
        int hoechste = _db.Eingangsbelege.Where(e => e.Nummer.StartsWith(vorsilbe)).Select(e => e.Nummer).AsEnumerable()
            .Select(n => int.TryParse(n[vorsilbe.Length..], out int z) ? z : 0)
            .DefaultIfEmpty(0).Max();
        // The 0000 format pads to four digits but does not cap, so after 9999 comes 10000.
        return $"{vorsilbe}{hoechste + 1:0000}";
    }

    /// <summary>Was vor dem Speichern geklärt sein muss; leere Liste = sauber.</summary>
    public static List<string> Pruefen(Eingangsbeleg b)
    {
        // All messages are collected so every missing field is reported at once; Speichern joins
        // them with line breaks.
        List<string> Fehler = [];
        // Bank statements need neither a type nor an amount, and the entertainment rule below
        // skips them as well.
        if (b.Quelle != Belegquelle.Kontoauszug)
        {
            if (b.Art.Trim() == "") Fehler.Add("Bitte die Art des Belegs wählen (z. B. Material, Tanken, Bewirtung).");
            // Only exactly zero is rejected; negative amounts, as set for credit notes by
            // Uebernehmen, pass.
            if (b.Betrag == 0) Fehler.Add("Bitte den Betrag eintragen (Gesamtbetrag laut Beleg).");
        }
        // § 4 Abs. 5 Nr. 2 EStG: ohne Anlass und Teilnehmer kein Abzug
        if (b.IstBewirtung && b.Quelle != Belegquelle.Kontoauszug)
        {
            if (b.Anlass.Trim() == "") Fehler.Add("Bei Bewirtung bitte den Anlass eintragen (z. B. „Besprechung Auftrag Trauringe“).");
            if (b.Teilnehmer.Trim() == "") Fehler.Add("Bei Bewirtung bitte die bewirteten Personen eintragen (alle Namen, auch Ihren).");
        }
        // Self-made receipts have no supplier document, so recipient and item must be written
        // down.
        if (b.Quelle == Belegquelle.Eigenbeleg)
        {
            if (b.Lieferant.Trim() == "") Fehler.Add("Bitte eintragen, an wen das Geld ging (z. B. „AliExpress, Händler XY“).");
            if (b.Gegenstand.Trim() == "") Fehler.Add("Bitte eintragen, was gekauft wurde.");
        }
        return Fehler;
    }

    public void Speichern(Eingangsbeleg b)
    {
        var Fehler = Pruefen(b);
        // Validation runs before anything changes, so a rejected receipt is neither trimmed,
        // numbered nor saved.
        if (Fehler is { Count: > 0 }) throw new InvalidOperationException(string.Join("\n", Fehler));
        b.Art = b.Art.Trim();
        b.Lieferant = b.Lieferant.Trim();
        // A number is assigned only once and stays even if the date later moves into another year.
        if (b.Nummer == "") b.Nummer = NaechsteNummer(b.Datum.Year);
        // Id 0 marks a receipt not yet in the database; otherwise it is not added again and
        // SaveChanges writes whatever changes the context tracks.
        if (b.Id == 0) _db.Eingangsbelege.Add(b);
        _db.SaveChanges();
    }

    /// <summary>
    /// Datensatz sofort fest anlegen, aber immer noch änderbar – Fotos und Scans
    /// wollen einen Platz im Datenordner, und der braucht die Id.
    /// </summary>
    public void Vormerken(Eingangsbeleg b)
    {
        // Same numbering and insertion as Speichern, but without Pruefen and trimming, so an
        // incomplete receipt gets an Id and number right away.
        if (b.Nummer == "") b.Nummer = NaechsteNummer(b.Datum.Year);
        if (b.Id == 0) _db.Eingangsbelege.Add(b);
        _db.SaveChanges();
    }

    public void Loeschen(Eingangsbeleg b)
    {
        // Paths are collected before removal because they come from the file entries: every
        // current file plus, for edited photos, the saved original.
        List<string> Dateien = [.. b.Dateien.Select(Pfad), .. b.Dateien.Where(d => d.IstBearbeitet).Select(d => Path.Combine(_datenordner, d.Ursprung))];
        // A receipt that was never saved has nothing to remove in the database, but its listed
        // files are still deleted.
        if (b.Id != 0)
        {
            _db.Eingangsbelege.Remove(b);
            _db.SaveChanges();
        }
        // Files are deleted only after SaveChanges returns, so a failing save leaves them on disk.
        foreach (string Pfad in Dateien) DateiWeg(Pfad);
        string Ordner = Path.Combine(_datenordner, Ordnername, b.Id.ToString());
        // The receipt folder is removed only when it is empty and the Id is not 0; an IOException
        // here is ignored because the receipt is already gone.
        try { if (b.Id != 0 && Directory.Exists(Ordner) && !Directory.EnumerateFileSystemEntries(Ordner).Any()) Directory.Delete(Ordner); }
        catch (IOException) { }
    }

    // --------------------------------------------------------- Dateien & Original

    public string Pfad(EingangsbelegDatei d) => Path.Combine(_datenordner, d.Datei);

    /// <summary>
    /// Datei anhängen. Sie wird als Kopie im Ordner des Belegs abgelegt; eine
    /// vorhandene Datei wird dabei nie überschrieben (gleicher Name bekommt „(2)“).
    /// Fehlt noch die Nummer, wird der Beleg vorgemerkt, damit die Datei einen
    /// festen Platz hat.
    /// </summary>
    public EingangsbelegDatei DateiHinzufuegen(Eingangsbeleg b, string quelle, Dateirolle rolle)
    {
        // The existence check gives a readable message; the file name without extension becomes
        // the title.
        if (!File.Exists(quelle)) throw new InvalidOperationException("Die Datei wurde nicht gefunden: " + quelle);
        return DateiHinzufuegen(b, File.ReadAllBytes(quelle), Path.GetExtension(quelle), rolle, Path.GetFileNameWithoutExtension(quelle));
    }

    public EingangsbelegDatei DateiHinzufuegen(Eingangsbeleg b, byte[] daten, string endung, Dateirolle rolle, string titel)
    {
        // This always saves the receipt without validation, so its Id exists to name the folder.
        Vormerken(b);
        string Ordner = Path.Combine(_datenordner, Ordnername, b.Id.ToString());
        Directory.CreateDirectory(Ordner);
        // The extension is lower-cased and gets a leading dot, so "JPG" and ".JPG" both become
        // ".jpg".
        endung = endung.StartsWith('.') ? endung.ToLowerInvariant() : "." + endung.ToLowerInvariant();
        // An empty title falls back to the role name, and Dateiname replaces characters not
        // allowed in file names.
        string Name = Dateiname(titel == "" ? rolle.ToString() : titel), Pfad = Path.Combine(Ordner, Name + endung);
        // Existing files are never overwritten: with "Scan.pdf" taken, the next is "Scan (2).pdf",
        // then "Scan (3).pdf".
        for (int i = 2; File.Exists(Pfad); i++) Pfad = Path.Combine(Ordner, $"{Name} ({i}){endung}");
        File.WriteAllBytes(Pfad, daten);
        // The path is stored relative to the data folder. Reihenfolge continues after the highest
        // value, so with orders 1 and 3 the new file gets 4 and gaps are not refilled.
        EingangsbelegDatei Datei = new()
        {
            EingangsbelegId = b.Id, Rolle = rolle, Titel = titel == "" ? Name : titel,
            Datei = Path.GetRelativePath(_datenordner, Pfad), Reihenfolge = b.Dateien.Count == 0 ? 1 : b.Dateien.Max(x => x.Reihenfolge) + 1
        };
        // The receipt was saved by Vormerken above, so adding to its collection lets SaveChanges
        // insert the file row.
        b.Dateien.Add(Datei);
        _db.SaveChanges();
        return Datei;
    }

    public void DateiEntfernen(Eingangsbeleg b, EingangsbelegDatei d)
    {
        // The original of an e-invoice cannot be removed on its own, because Gelesen, Pdf and the
        // package read from it.
        if (b.Quelle == Belegquelle.ERechnung && d.Rolle == Dateirolle.Original)
            throw new InvalidOperationException("Die Original-E-Rechnung des Lieferanten bleibt unverändert erhalten. Wurde die falsche Datei eingelesen, löschen Sie bitte den ganzen Beleg.");
        // Both paths are resolved before the entry is removed, since they come from it.
        string Datei = Pfad(d), Ursprung = d.IstBearbeitet ? Path.Combine(_datenordner, d.Ursprung) : null;
        b.Dateien.Remove(d);
        _db.EingangsbelegDateien.Remove(d);
        // The database row goes first, so a failing save leaves both files on disk.
        _db.SaveChanges();
        DateiWeg(Datei);
        if (Ursprung != null) DateiWeg(Ursprung);
    }

    /// <summary>Das unbearbeitete Foto: die gesicherte Fassung, sonst die Datei selbst.</summary>
    public byte[] Originalfoto(EingangsbelegDatei d)
    {
        string Ursprung = d.IstBearbeitet ? Path.Combine(_datenordner, d.Ursprung) : null;
        // Falls back to the current file when the photo was never edited or its backup no longer
        // exists.
        return File.ReadAllBytes(Ursprung != null && File.Exists(Ursprung) ? Ursprung : Pfad(d));
    }

    /// <summary>
    /// Verarbeitete Ansicht einspielen. Das Original bleibt unangetastet liegen –
    /// wird ein bearbeitetes Bild nochmals bearbeitet, zählt das gesicherte Original weiter.
    /// </summary>
    public void FotoBearbeitet(EingangsbelegDatei d, byte[] original, byte[] neu, string bearbeitung)
    {
        string Ziel = Pfad(d);
        // A backup is written only on the first edit or when the recorded backup is missing; on
        // later edits the existing backup stays the reference and the passed original is not
        // written.
        if (!d.IstBearbeitet || !File.Exists(Path.Combine(_datenordner, d.Ursprung)))
        {
            string Ordner = Path.GetDirectoryName(Ziel), Name = Path.GetFileNameWithoutExtension(Ziel) + " (Original)", Endung = Path.GetExtension(Ziel);
            string Sicherung = Path.Combine(Ordner, Name + Endung);
            // The backup is named after the file, so "Quittung.jpg" gets "Quittung
            // (Original).jpg", then "Quittung (Original) 2.jpg" if that is taken; the counter has
            // no parentheses here.
            for (int i = 2; File.Exists(Sicherung); i++) Sicherung = Path.Combine(Ordner, $"{Name} {i}{Endung}");
            File.WriteAllBytes(Sicherung, original);
            d.Ursprung = Path.GetRelativePath(_datenordner, Sicherung);
        }
        if (File.Exists(Ziel)) File.SetAttributes(Ziel, FileAttributes.Normal);  // Schreibschutz aufheben
        File.WriteAllBytes(Ziel, neu);
        // The edit description and any new Ursprung are persisted by the same save.
        d.Bearbeitung = bearbeitung;
        _db.SaveChanges();
    }

    public void FotoZuruecksetzen(EingangsbelegDatei d)
    {
        // An unedited photo has nothing to undo.
        if (!d.IstBearbeitet) return;
        string Ursprung = Path.Combine(_datenordner, d.Ursprung);
        // If the backup is gone, the visible image stays as it is, but the edit markers are still
        // cleared below.
        if (File.Exists(Ursprung))
        {
            string Datei = Pfad(d);
            if (File.Exists(Datei)) File.SetAttributes(Datei, FileAttributes.Normal);
            // The backup content is copied over the visible file and the backup then deleted,
            // restoring the state before the first edit.
            File.WriteAllBytes(Datei, File.ReadAllBytes(Ursprung));
            DateiWeg(Ursprung);
        }
        d.Ursprung = "";
        d.Bearbeitung = "";
        _db.SaveChanges();
    }

    private static void DateiWeg(string pfad)
    {
        // Missing files are skipped, so callers may pass paths that are already gone.
        if (!File.Exists(pfad)) return;
        File.SetAttributes(pfad, FileAttributes.Normal);  // auch schreibgeschützte Dateien
        File.Delete(pfad);
    }

    /// <summary>Windows-sicherer Name (ä, ö, ü und Leerzeichen bleiben).</summary>
    public static string Dateiname(string text)
    {
        // The Windows characters are added explicitly because GetInvalidFileNameChars returns a
        // shorter set on other systems.
        HashSet<char> Verboten = [.. Path.GetInvalidFileNameChars(), '\\', '/', ':', '*', '?', '"', '<', '>', '|'];
        // Forbidden and control characters become spaces rather than being dropped, so words stay
        // separated.
        string Sauber = new([.. text.Select(c => Verboten.Contains(c) || char.IsControl(c) ? ' ' : c)]);
        // Runs of spaces collapse and dots and spaces are trimmed from both ends: "  a::b. "
        // becomes "a b".
        Sauber = string.Join(' ', Sauber.Split(' ', StringSplitOptions.RemoveEmptyEntries)).Trim('.', ' ');
        // Names are cut to 80 characters and trimmed again; a text with no usable character yields
        // "Datei".
        return Sauber.Length > 80 ? Sauber[..80].Trim() : Sauber != "" ? Sauber : "Datei";
    }

    // --------------------------------------------------------- E-Rechnungen einlesen

    public ERechnungEingelesen ERechnungEinlesen(string pfad)
    {
        byte[] Daten = File.ReadAllBytes(pfad);
        GeleseneRechnung? R = ERechnungLeser.Lesen(Daten);
        // No invoice found in the file means nothing is stored.
        if (R == null) return null;  // keine Rechnung gefunden
        // Gleicher Lieferant plus gleiche Rechnungsnummer = dieselbe Rechnung nochmals; die gibt es nur einmal.
        int? LieferantId = LieferantFinden(R)?.Id;
        // The duplicate check needs an invoice number, so with an empty number every import
        // creates a new receipt. Because && binds tighter than ||, a match is either the known
        // supplier Id or the same normalized seller name, so "Muster GmbH" and "MUSTER-GMBH" count
        // as equal.
        Eingangsbeleg Vorhanden = R.Nummer == "" ? null : _db.Eingangsbelege.Include(e => e.Dateien)
            .Where(e => e.Quelle == Belegquelle.ERechnung && e.Rechnungsnummer == R.Nummer).AsEnumerable()
            .FirstOrDefault(e => LieferantId != null && e.LieferantId == LieferantId || Norm(e.Lieferant) == Norm(R.Verkaeufer));
        // A repeat import saves nothing and returns the existing receipt, also as the last value,
        // which stays null for a fresh import.
        if (Vorhanden != null) return new(Vorhanden, R, Vorhanden);
        Eingangsbeleg Beleg = Neu(Belegquelle.ERechnung, R.Datum);
        Uebernehmen(Beleg, R);
        // The type the user chose last for this supplier is reused; otherwise the first configured
        // type, and Arten never returns an empty list.
        Beleg.Art = LetzteArt(Beleg.LieferantId, Beleg.Lieferant) ?? Arten(_db.HoleEinstellungen()).First();
        Vormerken(Beleg);
        // The file is stored as the original, titled from the invoice type and number.
        DateiHinzufuegen(Beleg, Daten, Path.GetExtension(pfad), Dateirolle.Original, (R.Art + " " + R.Nummer).Trim());
        return new(Beleg, R, null);
    }

    /// <summary>E-Rechnung ins Formular übertragen (Felder bleiben änderbar und prüfbar).</summary>
    public void Uebernehmen(Eingangsbeleg b, GeleseneRechnung r)
    {
        // Credit notes are stored with negative amount and tax: a credit of 119.00 with 19.00 tax
        // becomes -119.00 and -19.00.
        int Vorzeichen = r.IstGutschrift ? -1 : 1;  // Gutschrift mindert die Eingangsumsätze
        b.Rechnungsnummer = r.Nummer;
        b.Lieferant = r.Verkaeufer;
        // A missing invoice date keeps the date the receipt already has.
        if (r.Datum != null) b.Datum = r.Datum.Value;
        b.Betrag = Vorzeichen * r.Gesamt;
        b.Umsatzsteuer = r.Steuer == null ? null : Vorzeichen * r.Steuer.Value;
        b.FaelligAm = r.Faellig;
        // Vorauskasse o. ä. ist vorbei – nur eine wirklich verbleibende Zahlung bleibt offen.
        if (r.Vorausbezahlt != null && r.Vorausbezahlt > 0 && r.Zahlbetrag == 0 && b.BezahltAm == null) b.BezahltAm = r.Datum;
        // The supplier is looked up here too, so a refilled form also shows the stored display
        // name whenever a known, unblocked supplier matches.
        b.LieferantId = LieferantFinden(r)?.Id;
        if (b.LieferantId is int Lid && _db.Kunden.Find(b.LieferantId) is { Anzeigename.Length: > 0 } Lieferant) b.Lieferant = Lieferant.Anzeigename;  // Ihr Name für den Lieferanten, nicht der aus der Rechnung
    }

    /// <summary>Kennen Sie den Lieferanten schon (gleiche USt-IdNr. oder gleicher Name)? Gesperrte Einträge zählen nicht.</summary>
    public Kunde LieferantFinden(GeleseneRechnung r)
    {
        // Both sides go through Norm, so "DE 123 456 789" and "de123456789" match.
        string Ust = Norm(r.VerkaeuferUstId), Name = Norm(r.Verkaeufer);
        // All unblocked customers are loaded into memory, because Norm cannot be translated into a
        // database query.
        List<Kunde> Liste = [.. _db.Kunden.AsNoTracking().Where(k => !k.Gesperrt)];
        // A VAT ID match wins; only without one is the name compared against company and display
        // name, and entries flagged as supplier come first, since true sorts before false in
        // descending order.
        return Liste.FirstOrDefault(k => Ust != "" && Norm(k.UstIdNr) == Ust)
            ?? Liste.Where(k => Name != "" && (Norm(k.Firma) == Name || Norm(k.Anzeigename) == Name)).OrderByDescending(k => k.IstLieferant).FirstOrDefault();
    }

    /// <summary>
    /// Keeps only letters and digits in lower case: "Gold &amp; Co. KG" becomes "goldcokg".
    /// </summary>
    private static string Norm(string s) => new([.. s.Where(char.IsLetterOrDigit).Select(char.ToLowerInvariant)]);

    /// <summary>Die Art, die Sie beim letzten Mal für diesen Lieferanten gewählt haben – einmal gesagt, immer vorgeschlagen.</summary>
    public string LetzteArt(int? lieferantId, string lieferant) => _db.Eingangsbelege
        .Where(e => e.Quelle != Belegquelle.Kontoauszug && (lieferantId != null ? e.LieferantId == lieferantId : e.Lieferant == lieferant) && lieferant != "")
        .OrderByDescending(e => e.Id).Select(e => e.Art).FirstOrDefault();

    /// <summary>Die eingelesenen Zahlen erneut ansehen – immer wieder aus der Original-Datei, also reproduzierbar.</summary>
    public GeleseneRechnung Gelesen(Eingangsbeleg b)
    {
        // Only e-invoices have a machine-readable original; other sources yield null.
        if (b.Quelle != Belegquelle.ERechnung) return null;
        EingangsbelegDatei Original = b.Dateien.FirstOrDefault(d => d.Rolle == Dateirolle.Original);
        // The stored file is parsed on every call, and a missing file gives null.
        return Original == null || !File.Exists(Pfad(Original)) ? null : ERechnungLeser.Lesen(Pfad(Original));
    }

    // --------------------------------------------------------- Beleg als PDF (Paket, Beleghefte)

    /// <summary>
    /// E-Rechnung → Rechnung zuerst (Original-PDF oder aus der Original-Datei erzeugt), Fotos danach.
    /// Andere Quellen: Belegblatt (auch beim Kontoauszug – die Zuordnung zur Buchung braucht Belegnummer, Zahlart usw.) mit der angehängten PDF.
    /// </summary>
    public byte[] Pdf(Eingangsbeleg b)
    {
        Firma Firma = _db.HoleFirma();
        // Only files still on disk are used, in stored order with Id breaking ties; missing files
        // are skipped without notice.
        List<EingangsbelegDatei> Dateien = [.. b.Dateien.OrderBy(d => d.Reihenfolge).ThenBy(d => d.Id).Where(d => File.Exists(Pfad(d)))];
        List<byte[]> Fotos = [.. Dateien.Where(d => d.IstBild).Select(d => File.ReadAllBytes(Pfad(d)))];
        List<byte[]> Teile = [];
        switch (b.Quelle)
        {
            case Belegquelle.ERechnung:
                EingangsbelegDatei Original = Dateien.FirstOrDefault(d => d.Rolle == Dateirolle.Original);
                // A PDF original is taken as is; for any other original a readable view is
                // rendered, and if parsing fails the invoice page is left out.
                if (Original is { IstPdf: true }) Teile.Add(File.ReadAllBytes(Pfad(Original)));
                else if (Gelesen(b) is { } R) Teile.Add(BelegPdf.ERechnungAnsicht(R, b.Nummer));  // reine XML-Rechnung: lesbare Ansicht erzeugen
                if (Fotos.Count > 0) Teile.Add(BelegPdf.Belegblatt(b, Fotos, Firma));
                // Further PDFs follow, excluding the original, which is already first.
                Teile.AddRange(Dateien.Where(d => d.IstPdf && d != Original).Select(d => File.ReadAllBytes(Pfad(d))));
                break;
            case Belegquelle.Eigenbeleg:
                // The self-made receipt sheet always comes first and contains the photos.
                Teile.Add(BelegPdf.Eigenbeleg(b, Fotos, Firma));
                Teile.AddRange(Dateien.Where(d => d.IstPdf).Select(d => File.ReadAllBytes(Pfad(d))));
                break;
            case Belegquelle.Kontoauszug:
                Teile.AddRange(Dateien.Where(d => d.IstPdf).Select(d => File.ReadAllBytes(Pfad(d))));  // der Auszug selbst zuerst
                // The sheet follows the statement PDFs when there are photos, or when there is no
                // PDF at all, so this case never yields zero parts.
                if (Fotos.Count > 0 || Teile.Count == 0) Teile.Add(BelegPdf.Belegblatt(b, Fotos, Firma));
                break;
            default:
                // The cover sheet is skipped only when a scanned PDF exists, there are no photos
                // and the receipt is not entertainment.
                if (!(Fotos.Count == 0 && Dateien.Any(d => d.IstPdf) && !b.IstBewirtung))  // eingescanntes PDF allein reicht (Bewirtung: immer Belegblatt mit Anlass/Teilnehmern)
                    Teile.Add(BelegPdf.Belegblatt(b, Fotos, Firma));
                Teile.AddRange(Dateien.Where(d => d.IstPdf).Select(d => File.ReadAllBytes(Pfad(d))));
                break;
        }
        // A single part is returned unchanged; several are merged and the count of skipped files
        // from Zusammenfuegen is discarded.
        return Teile.Count == 1 ? Teile[0] : BelegPdf.Zusammenfuegen(Teile, "Beleg " + b.Nummer).Item1;
    }

    // --------------------------------------------------------- Paket für den Steuerberater

    /// <summary>
    /// „2026-03-14 Tanken Tankstelle 59,90 EUR EB-2026-0007“ – Sortierung nach Datum, Bereich per Unterordner.
    /// Beim Kontoauszug fällt der Betrag weg.
    /// </summary>
    public static string Anzeigename(Eingangsbeleg b)
    {
        string Datum = b.Datum.ToString("yyyy-MM-dd");
        // Self-made receipts and statements show their source instead of the chosen type; an
        // e-invoice without a type reads "Rechnung".
        string Art = b.Quelle switch { Belegquelle.Eigenbeleg => "Eigenbeleg", Belegquelle.Kontoauszug => "Kontoauszug", Belegquelle.ERechnung when b.Art == "" => "Rechnung", _ => b.Art };
        // Empty parts are dropped before joining, the amount uses the German comma, and Dateiname
        // makes the result usable as a file name.
        return Dateiname(string.Join(' ', new[] { Datum, Art, b.Lieferant, b.Quelle == Belegquelle.Kontoauszug ? "" : b.Betrag.ToString("N2", De) + " EUR", b.Nummer }.Where(x => !string.IsNullOrWhiteSpace(x))));
    }

    /// <summary>
    /// E-invoices and self-made receipts both land in expenses; only statements differ.
    /// </summary>
    public static string Bereich(Belegquelle q) => q == Belegquelle.Kontoauszug ? "Kontoauszüge" : "Ausgaben";

    /// <summary>Zeitraum für Ordnername und Dateien: voller Monat als „2026-03“, sonst „2026-03-01 bis 2026-03-15“.</summary>
    public static string Zeitraumtext(DateOnly von, DateOnly bis) =>
        von.Day == 1 && bis == von.AddMonths(1).AddDays(-1) ? von.ToString("yyyy-MM") : $"{von:yyyy-MM-dd} bis {bis:yyyy-MM-dd}";

    /// <summary>Alles in einen Ordner <c>Belege &lt;Zeitraum&gt;/</c> legen: Einnahmen · Ausgaben · Kontoauszüge, Übersicht, optional ein Sammel-PDF, dazu eine ZIP-Datei.</summary>
    /// <param name="mitAusgang">Auch die geschriebenen Rechnungen und Stornorechnungen mitgeben (Einnahmen).</param>
    /// <returns>Ordner, ZIP-Datei, Sammel-PDF, die Zählung je Bereich und die Hinweise.</returns>
    public PaketErgebnis PaketErstellen(DateOnly von, DateOnly bis, string zielordner, bool sammelPdf, bool mitAusgang, DateTime? jetzt = null, bool mitUebersicht = true)
    {
        // Fails before anything is written if the target folder is missing.
        if (string.IsNullOrWhiteSpace(zielordner) || !Directory.Exists(zielordner))
            throw new InvalidOperationException("Der Ordner ist nicht erreichbar: " + zielordner);
        Firma Firma = _db.HoleFirma();
        string Zeitraum = Zeitraumtext(von, bis), Name = "Belege " + Zeitraum, Ordner = Path.Combine(zielordner, Name);
        // Neither an existing folder nor a leftover ZIP of the same name is reused: with "Belege
        // 2026-03" taken, "Belege 2026-03 (2)" is tried next.
        for (int i = 2; Directory.Exists(Ordner) || File.Exists(Ordner + ".zip"); i++) Ordner = Path.Combine(zielordner, $"{Name} ({i})");
        Directory.CreateDirectory(Ordner);
        List<string> Hinweise = [];
        List<UebersichtZeile> Uebersicht = [];
        // Each entry holds a section rank (0 income, 1 expenses, 2 statements), the date and the
        // title, which order the combined PDF.
        List<(int, DateOnly, string, byte[] Pdf)> Alle = [];
        // Only documents that were filed successfully are counted.
        int Einnahmen = 0, ERechnungen = 0, Ausgaben = 0, Konto = 0;

        // 1) Ausgang: Rechnungen und Stornorechnungen im Zeitraum, ohne Entwürfe.
        if (mitAusgang)
        {
            BelegAusgabe Beleglauf = new(_db, _datenordner);
            // Type, status and dates are filtered in the query; sorting by date and number happens
            // in memory.
            foreach (Beleg b in _db.Belege.Include(b => b.Positionen).Include(b => b.Kunde)
                .Where(b => (b.Art == Belegart.Rechnung || b.Art == Belegart.Stornorechnung) && b.Status != Belegstatus.Entwurf && b.Datum >= von && b.Datum <= bis)
                .AsEnumerable().OrderBy(b => b.Datum).ThenBy(b => b.Nummer))
            {
                // A failing invoice becomes a hint and the loop continues, so one unreadable PDF
                // does not stop the package.
                try
                {
                    byte[] Daten = File.ReadAllBytes(Beleglauf.Pdf(b));
                    string Dateititel = $"{b.Datum:yyyy-MM-dd} {(b.Art == Belegart.Stornorechnung ? "Stornorechnung" : "Rechnung")} {b.Nummer} {b.Kundenname} {b.SummeBrutto.ToString("N2", De)} EUR";
                    string Relativ = Ablegen(OrdnerEinnahmen, Dateititel, Daten);
                    // The status column shows the payment date when known, otherwise "storniert"
                    // for cancelled invoices.
                    Uebersicht.Add(new UebersichtZeile(b.Nummer, b.Datum, "Einnahmen", b.Art == Belegart.Stornorechnung ? "Stornorechnung" : "Rechnung", b.Kundenname, b.Nummer, b.SummeBrutto, b.SummeMwSt, Zahlartname(b.Zahlungsart),
                        b.BezahltAm is DateOnly An ? $"bezahlt am {An:dd.MM.yyyy}" : b.Status == Belegstatus.Storniert ? "storniert" : "", Relativ));
                    Alle.Add((0, b.Datum, Dateititel, Daten));
                    Einnahmen++;
                }
                catch (Exception Fehler) when (Fehler is IOException or InvalidOperationException or UnauthorizedAccessException)
                {
                    Hinweise.Add($"Rechnung {b.Nummer} konnte nicht übernommen werden: {Fehler.Message}");
                }
            }
        }
        // 1 b) Gutschriften zum Edelmetallankauf: der Ankauf ist eine Ausgabe.
        {
            // Purchase credit notes are included whatever mitAusgang says.
            BelegAusgabe Beleglauf = new(_db, _datenordner);
            // Provisional purchases are excluded in the query; the credit note date, or the
            // purchase date without one, decides the period and is filtered in memory.
            foreach (Ankauf a in _db.Ankaeufe.Include(a => a.Posten)
                .Where(a => a.Status != AnkaufStatus.Vorlaeufig)
                .AsEnumerable().Where(a => (a.GutschriftDatum ?? a.Datum) >= von && (a.GutschriftDatum ?? a.Datum) <= bis)
                .OrderBy(a => a.GutschriftNummer))
                try
                {
                    byte[] Daten = File.ReadAllBytes(Beleglauf.AnkaufPdf(a, false));
                    DateOnly Gutschriftdatum = a.GutschriftDatum ?? a.Datum;
                    string Dateititel = $"{Gutschriftdatum:yyyy-MM-dd} Edelmetallankauf Gutschrift {a.GutschriftNummer} {a.Name} {a.Betrag.ToString("N2", De)} EUR";
                    string Relativ = Ablegen(OrdnerAusgaben, Dateititel, Daten);
                    // The amount is negated as money paid out, and a cancelled purchase counts as
                    // 0; payment shows "bar" when Auszahlung holds its default value, otherwise
                    // "Überweisung".
                    Uebersicht.Add(new UebersichtZeile(a.GutschriftNummer, Gutschriftdatum, "Ausgaben", "Gutschrift Edelmetallankauf", a.Name, a.GutschriftNummer, a.Status == AnkaufStatus.Storniert ? 0 : -a.Betrag, null,
                        a.Auszahlung == default ? "bar" : "Überweisung", a.Status == AnkaufStatus.Storniert ? "storniert" : "", Relativ));
                    Alle.Add((1, Gutschriftdatum, Dateititel, Daten));
                    Ausgaben++;
                }
                catch (Exception Fehler) when (Fehler is IOException or InvalidOperationException or UnauthorizedAccessException)
                {
                    Hinweise.Add($"Gutschrift {a.GutschriftNummer} konnte nicht übernommen werden: {Fehler.Message}");
                }
        }
        // 2) Eingang: E-Rechnungen zuerst, dann die übrigen Belege, Kontoauszüge zuletzt.
        foreach (Eingangsbeleg b in _db.Eingangsbelege.Include(e => e.Dateien)
            .Where(e => e.Datum >= von && e.Datum <= bis && !e.NichtAnSteuerberater)
            .AsEnumerable().OrderBy(e => e.Quelle == Belegquelle.ERechnung ? 0 : e.Quelle == Belegquelle.Kontoauszug ? 2 : 1).ThenBy(e => e.Datum).ThenBy(e => e.Nummer))
        {
            // Statements go to the third folder, everything else to expenses.
            string Unterordner = b.Quelle == Belegquelle.Kontoauszug ? OrdnerKonto : OrdnerAusgaben;
            try
            {
                // ArgumentException is also caught here, so one broken receipt only adds a hint.
                byte[] Daten = Pdf(b);
                string Relativ = Ablegen(Unterordner, Anzeigename(b), Daten);
                if (b.Quelle == Belegquelle.ERechnung)  // das Original mitnehmen, so wie es vom Lieferanten kam
                {
                    EingangsbelegDatei Original = b.Dateien.FirstOrDefault(d => d.Rolle == Dateirolle.Original);
                    // A non-PDF original, such as a plain XML invoice, is stored next to the
                    // rendered PDF under the same name with its own extension.
                    if (Original != null && File.Exists(Pfad(Original)) && !Original.IstPdf) Ablegen(Unterordner, Anzeigename(b), File.ReadAllBytes(Pfad(Original)), Path.GetExtension(Original.Datei));
                }
                // Entertainment details, the item of a self-made receipt and the remark are joined
                // with " · ", skipping empty parts.
                string Hinweis = string.Join(" · ", new[] { b.IstBewirtung ? "Anlass: " + b.Anlass + "; Personen: " + b.Teilnehmer : "",
                    b.Quelle == Belegquelle.Eigenbeleg ? "Eigenbeleg: " + b.Gegenstand : "", b.Bemerkung }.Where(x => x != ""));
                Uebersicht.Add(new UebersichtZeile(b.Nummer, b.Datum, Bereich(b.Quelle), b.Quelle == Belegquelle.Eigenbeleg ? "Eigenbeleg " + b.Art : b.Art, b.Lieferant, b.Rechnungsnummer, b.Betrag, b.Umsatzsteuer, b.Zahlart, Hinweis, Relativ));
                Alle.Add((b.Quelle == Belegquelle.Kontoauszug ? 2 : 1, b.Datum, Anzeigename(b), Daten));
                switch (b.Quelle) { case Belegquelle.ERechnung: ERechnungen++; break; case Belegquelle.Kontoauszug: Konto++; break; default: Ausgaben++; break; }
                // Only receipts filed without error get a handover time; jetzt lets a caller fix
                // the time instead of using the clock.
                b.UebergebenAm = jetzt ?? DateTime.Now;
            }
            catch (Exception Fehler) when (Fehler is IOException or InvalidOperationException or UnauthorizedAccessException or ArgumentException)
            {
                Hinweise.Add($"Beleg {b.Nummer} konnte nicht übernommen werden: {Fehler.Message}");
            }
        }
        // One save stores all handover times after the loop.
        _db.SaveChanges();
        // 3) Übersicht als PDF und CSV, sortiert nach Bereich, Datum und Nummer.
        string Zeit = $"Belege {Zeitraum}";
        byte[] UebersichtPdf = null;
        if (mitUebersicht)
        {
            // Same section order as the combined PDF.
            List<UebersichtZeile> Sortiert = [.. Uebersicht.OrderBy(z => z.Bereich == "Einnahmen" ? 0 : z.Bereich == "Ausgaben" ? 1 : 2).ThenBy(z => z.Datum).ThenBy(z => z.Nummer)];
            UebersichtPdf = BelegPdf.Uebersicht("Übersicht " + Zeit, Sortiert, Firma);
            File.WriteAllBytes(Path.Combine(Ordner, "0 Übersicht " + Zeitraum + ".pdf"), UebersichtPdf);
            // Written as UTF-8 with a byte order mark so that Excel detects the umlauts.
            File.WriteAllText(Path.Combine(Ordner, "0 Übersicht " + Zeitraum + ".csv"), Csv(Sortiert), new UTF8Encoding(true));
        }
        // Den zuletzt gelieferten Monat merken, damit keine Erinnerung mehr dafür kommt.
        Einstellungen E = _db.HoleEinstellungen();
        string Monat = bis.ToString("yyyy-MM");
        // yyyy-MM strings compare correctly by ordinal, and the stored month only moves forward,
        // so an older package does not reset it; a package ending 2026-02-15 still records
        // 2026-02.
        if (string.CompareOrdinal(Monat, E.PaketLetzterMonat) > 0) { E.PaketLetzterMonat = Monat; _db.SaveChanges(); }

        string Sammel = null;
        if (sammelPdf)
        {
            // Ordered by section rank, date, then title ordinally; the overview, if present,
            // becomes the first part.
            List<byte[]> AlleListe = [.. Alle.OrderBy(x => x.Item1).ThenBy(x => x.Item2).ThenBy(x => x.Item3, StringComparer.Ordinal).Select(x => x.Pdf)];
            (byte[] Daten, int UebersprungenN) = BelegPdf.Zusammenfuegen(UebersichtPdf == null ? AlleListe : [UebersichtPdf, .. AlleListe], "Alle Belege " + Zeitraum);
            Sammel = Path.Combine(Ordner, "Alle Belege " + Zeitraum + ".pdf");
            File.WriteAllBytes(Sammel, Daten);
            // Zusammenfuegen reports inputs it could not merge; those exist only as separate
            // files.
            if (UebersprungenN > 0) Hinweise.Add($"{UebersprungenN} PDF-Datei(en) ließen sich nicht in das Sammel-PDF übernehmen (z. B. mit Kennwort geschützt oder beschädigt). Sie liegen einzeln im Ordner.");
        }
        // 4) Alles im Ordner, dazu eine ZIP-Datei zum Verschicken
        string ZipPfad = Ordner + ".zip";
        if (File.Exists(ZipPfad)) File.Delete(ZipPfad);
        // A ZIP of the same name is replaced, and includeBaseDirectory keeps the package folder as
        // the top entry in the archive.
        ZipFile.CreateFromDirectory(Ordner, ZipPfad, CompressionLevel.Optimal, includeBaseDirectory: true);
        return new PaketErgebnis(Ordner, ZipPfad, Sammel, Einnahmen, ERechnungen, Ausgaben, Konto, Hinweise);

        // Bereichsordner, Name ohne Pfadzeichen, bei gleichem Namen „(2)“ – Rückgabe: Pfad relativ zum Paket
        string Ablegen(string unterordner, string dateiname, byte[] daten, string endung = ".pdf")
        {
            string Ordnerpfad = Path.Combine(Ordner, unterordner);
            Directory.CreateDirectory(Ordnerpfad);
            string Name = Dateiname(dateiname), Pfad = Path.Combine(Ordnerpfad, Name + endung);
            // Same numbering as DateiHinzufuegen, so two receipts with identical display names
            // both survive.
            for (int i = 2; File.Exists(Pfad); i++) Pfad = Path.Combine(Ordnerpfad, $"{Name} ({i}){endung}");
            File.WriteAllBytes(Pfad, daten);
            // The path relative to the package folder is what the overview lists in its file
            // column.
            return Path.GetRelativePath(Ordner, Pfad);
        }
    }

    /// <summary>Deutscher Zahlungsart-Name für die Übersicht.</summary>
    public static string Zahlartname(Zahlungsart z) => z switch
        { Zahlungsart.Ueberweisung => "Überweisung", Zahlungsart.Lastschrift => "Lastschrift", Zahlungsart.Vorauskasse => "Vorkasse",
          Zahlungsart.PayPal => "PayPal", Zahlungsart.EcKarte => "EC-Karte", Zahlungsart.Bar => "bar", _ => "" };

    /// <summary>Ist das Paket für den Vormonat fällig? Dann der Vormonat (<c>Von</c>) und der Fristtag im laufenden Monat (<c>Bis</c>).</summary>
    /// <returns>Vormonat und Frist oder <c>null</c> (Erinnerung aus / schon geliefert / keine Belege).</returns>
    public (DateOnly Von, DateOnly Bis)? PaketFaellig(DateOnly heute)
    {
        Einstellungen E = _db.HoleEinstellungen();
        // A deadline day of 0 or less turns the reminder off.
        if (E.PaketFristTag <= 0) return null;
        // First day of the previous month: for 2026-01-10 this is 2025-12-01.
        DateOnly Monat = new DateOnly(heute.Year, heute.Month, 1).AddMonths(-1);
        // An equal or later recorded month means this month was already delivered.
        if (string.CompareOrdinal(E.PaketLetzterMonat, Monat.ToString("yyyy-MM")) >= 0) return null;
        if (!_db.Eingangsbelege.Any()) return null;
        DateOnly Ende = Monat.AddMonths(1).AddDays(-1);
        if (!_db.Eingangsbelege.Any(b => b.Datum >= Monat && b.Datum <= Ende && !b.NichtAnSteuerberater))
            return null;  // Monat ohne Belege – still vorbeigehen
        // The deadline day is capped at the month's length: a setting of 31 in February 2026 gives
        // 2026-02-28.
        DateOnly Faellig = new(heute.Year, heute.Month, Math.Min(E.PaketFristTag, DateTime.DaysInMonth(heute.Year, heute.Month)));
        return (Monat, Faellig);
    }

    /// <summary>Excel-lesbares Semikolon-CSV (dt. Kommas im Wert).</summary>
    public static string Csv(IEnumerable<UebersichtZeile> zeilen)
    {
        // A field is quoted only if it contains a semicolon, quote or line break, and inner quotes
        // are doubled: a"b becomes "a""b".
        string F(string s) => s.Contains(';') || s.Contains('"') || s.Contains('\n') ? "\"" + s.Replace("\"", "\"\"") + "\"" : s;
        StringBuilder S = new();
        S.AppendLine("Nr.;Datum;Bereich;Art;Kunde/Lieferant;Rechnungs-Nr.;Betrag brutto;darin USt;Zahlart;Hinweis;Datei");
        // Amounts use the German comma without grouping; statement rows leave the amount empty,
        // and missing tax stays empty.
        foreach (UebersichtZeile z in zeilen) S.AppendLine(string.Join(';', F(z.Nummer), z.Datum.ToString("dd.MM.yyyy", De), F(z.Bereich), F(z.Art), F(z.Partner), F(z.Rechnungsnummer),
            z.Bereich == "Kontoauszüge" ? "" : z.Betrag.ToString("0.00", De), z.Umsatzsteuer?.ToString("0.00", De) ?? "", F(z.Zahlart), F(z.Hinweis), F(z.Datei)));
        return S.ToString();
    }
}
