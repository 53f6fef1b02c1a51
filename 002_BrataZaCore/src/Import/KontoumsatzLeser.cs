using System.Globalization;
using System.IO.Compression;
using System.Text;
using System.Xml.Linq;
using BrataZa.Core.Modelle;

namespace BrataZa.Core.Import;

/// <summary>
/// Liest Kontoauszüge ein – entweder als <b>CAMT-XML</b> (das standardisierte
/// Bankenformat ISO 20022 CAMT.052/053, das jede Bank herunterladen kann; die
/// Verwendungszwecke sind darin aus einzelnen Feldern zusammengesetzt und
/// vollständig) oder als <b>CSV-Datei</b> (weit verbreitet, mit Spalten wie
/// Datum, Betrag, Name, IBAN, Verwendungszweck).
/// </summary>
public static class KontoumsatzLeser
{
    static KontoumsatzLeser()
    {
        // Windows-1252 is not built into .NET; without registering this provider,
        // Encoding.GetEncoding(1252) in Text would throw for every file that is not valid UTF-8.
        System.Text.Encoding.RegisterProvider(System.Text.CodePagesEncodingProvider.Instance);
    }

    private static readonly CultureInfo De = CultureInfo.GetCultureInfo("de-DE");

    public static List<Kontoumsatz> Lesen(string pfad) => Lesen(File.ReadAllBytes(pfad), Path.GetFileName(pfad));

    /// <summary>Liest Umsätze aus einem Byte-Strom; ZIP-Archive werden am Dateianfang erkannt.</summary>
    public static List<Kontoumsatz> Lesen(byte[] daten, string dateiname)
    {
        // CAMT-Dateien kommen mitunter als ZIP vom Onlinebanking: die
        // eingebetteten Dateien werden herausgeholt und einzeln gelesen.
        if (daten.Length > 4 && daten[0] == 0x50 && daten[1] == 0x4B)
            return LeseZip(daten);
        // ZIP is checked on the raw bytes first, because decoding an archive as text would yield
        // garbage that is neither XML nor CSV.
        string inhalt = Text(daten);
        // The BOM and leading whitespace are stripped only to sniff the format; the CSV path still
        // receives the full text, since a stray BOM before the header is removed by Normal anyway.
        string kopf = inhalt.TrimStart('\uFEFF', ' ', '\r', '\n', '\t');
        if (kopf.StartsWith('<'))
            return LeseCamt(kopf);
        // Eine PDF ist ein Kontoauszug – aber keine Umsätze: Sonst würde eine
        // irreführende Meldung wie „keine Spalte für Datum und Betrag gefunden“
        // erscheinen.
        if (dateiname.EndsWith(".pdf", StringComparison.OrdinalIgnoreCase) || kopf.StartsWith("%PDF"))
            throw new ImportFehler("Das ist ein Kontoauszug als PDF. Für den Abgleich bitte im Onlinebanking die Umsätze als CSV-Datei oder im Format CAMT exportieren.");
        // Anything that is neither XML nor PDF is treated as CSV, so unknown formats end in the
        // "no date and amount column" error.
        return LeseCsv(inhalt);
    }

    /// <summary>Zeichenkodierung erkennen: UTF-8 (mit oder ohne BOM) oder Windows-1252.</summary>
    private static string Text(byte[] daten)
    {
        // A BOM means UTF-8 for certain; those three bytes are skipped so they do not become a
        // U+FEFF in the first header cell.
        if (daten.Length >= 3 && daten[0] == 0xEF && daten[1] == 0xBB && daten[2] == 0xBF)
            return Encoding.UTF8.GetString(daten, 3, daten.Length - 3);
        // A strict decoder throws on the first invalid byte sequence, which is the signal to fall
        // back to Windows-1252; a lenient one would silently turn umlauts into replacement
        // characters.
        try { return new UTF8Encoding(false, true).GetString(daten); }
        catch (DecoderFallbackException) { return Encoding.GetEncoding(1252).GetString(daten); }
    }

    // == ZIP ==================================================================

    /// <summary>Holt die CAMT-XML bzw. CSV aus einem ZIP-Archiv und liest sie ein.</summary>
    private static List<Kontoumsatz> LeseZip(byte[] daten)
    {
        using var archiv = new ZipArchive(new MemoryStream(daten), ZipArchiveMode.Read);
        var ergebnis = new List<Kontoumsatz>();
        // Directory entries and empty files are skipped. Each entry is read back through Lesen, so
        // a nested ZIP is unpacked recursively.
        foreach (ZipArchiveEntry eintrag in archiv.Entries.Where(e => e.Length > 0 && !e.FullName.EndsWith('/')))
        {
            using Stream strom = eintrag.Open();
            using var speicher = new MemoryStream();
            strom.CopyTo(speicher);
            string name = eintrag.Name.ToLowerInvariant();
            // Only text-like entries are read. Other files such as PDFs are ignored rather than
            // aborting the whole archive with the PDF error.
            if (!(name.EndsWith(".xml") || name.EndsWith(".csv") || name.EndsWith(".txt"))) continue;
            ergebnis.AddRange(Lesen(speicher.ToArray(), eintrag.Name));
        }
        // This also throws when the archive contained only PDFs or other unsupported files.
        if (ergebnis.Count == 0)
            throw new ImportFehler("In der ZIP-Datei wurden keine Kontoumsätze gefunden (erwartet: CAMT-XML oder CSV).");
        return ergebnis;
    }

    // == CSV ==================================================================

    // Spaltennamen, wie sie von den üblichen Banken-Exporten verwendet werden.
    // Verglichen werden die Kopfzeilen, normalisiert in Kleinbuchstaben.
    private static readonly string[] SpalteDatum = ["buchungstag", "buchungsdatum", "datum", "buchung"];
    private static readonly string[] SpalteValuta = ["valutadatum", "valuta", "wertstellung"];
    private static readonly string[] SpalteName = [
        "name zahlungsbeteiligter", "beguenstigter/zahlungspflichtiger", "begünstigter/zahlungspflichtiger",
        "empfaenger/zahlungspflichtiger", "empfänger/zahlungspflichtiger", "zahlungsempfaenger", "zahlungsempfänger",
        "auftraggeber/empfaenger", "auftraggeber/empfänger", "empfänger", "empfaenger", "auftraggeber", "name", "gegenkonto name"];
    private static readonly string[] SpalteIban = ["iban zahlungsbeteiligter", "kontonummer/iban", "iban gegenkonto", "iban", "kontonummer"];
    private static readonly string[] SpalteText = ["buchungstext", "umsatzart", "vorgang", "art"];
    private static readonly string[] SpalteZweck = ["verwendungszweck", "zweck", "buchungsdetails", "vwz"];
    /// <summary>
    /// Longer names like "betrag (eur)" can only ever match exactly, because the prefix search in
    /// Finde already matches "betrag" first.
    /// </summary>
    private static readonly string[] SpalteBetrag = ["betrag", "umsatz", "betrag (eur)", "betrag in eur", "betrag (€)"];
    private static readonly string[] SpalteSollHaben = ["soll/haben", "s/h", "soll haben"];
    private static readonly string[] SpalteSoll = ["soll", "ausgang", "belastung"];
    private static readonly string[] SpalteHaben = ["haben", "eingang", "gutschrift"];

    public static List<Kontoumsatz> LeseCsv(string text)
    {
        // Normalizes CRLF, lone CR and LF, so exports from any platform split into the same lines.
        // Quoted fields containing line breaks are not joined back together.
        var zeilen = text.Replace("\r\n", "\n").Replace('\r', '\n').Split('\n');

        // Kopfzeile suchen: die erste Zeile mit einem erkennbaren Datums- und Betragsfeld.
        int kopfzeile = -1;
        char trenner = ';';
        string[] kopf = [];
        // Banks put account details and a title above the header, so up to 40 lines are searched.
        // For each line, semicolon is tried before tab and comma.
        for (int i = 0; i < Math.Min(zeilen.Length, 40); i++)
        {
            foreach (char t in new[] { ';', '\t', ',' })
            {
                var zellen = Teilen(zeilen[i], t).Select(Normal).ToArray();
                // With fewer than 3 cells this is the wrong separator or not a header; the next
                // separator is tried.
                if (zellen.Length < 3) continue;
                bool hatDatum = Finde(zellen, SpalteDatum) >= 0;
                // A header with only a debit column ("soll") also counts, for exports that have
                // separate debit and credit columns.
                bool hatBetrag = Finde(zellen, [.. SpalteBetrag, .. SpalteSoll]) >= 0;
                if (hatDatum && hatBetrag) { kopfzeile = i; trenner = t; kopf = zellen; break; }
            }
            if (kopfzeile >= 0) break;
        }
        if (kopfzeile < 0)
            throw new ImportFehler("In der Datei wurde keine Spalte für Datum und Betrag gefunden. Bitte im Onlinebanking die Umsätze als CSV exportieren (oder im Format CAMT).");

        // An exact match takes priority. Otherwise a prefix search for "buchung" could hit a
        // column such as "buchungstext".
        int iDatum = FindeExakt(kopf, SpalteDatum); // Buchungstag bevor Valuta
        int iValuta = FindeExakt(kopf, SpalteValuta);
        int iName = Finde(kopf, SpalteName);
        int iIban = Finde(kopf, SpalteIban);
        int iText = Finde(kopf, SpalteText);
        int iZweck = Finde(kopf, SpalteZweck);
        int iBetrag = FindeExakt(kopf, SpalteBetrag);
        int iSH = FindeExakt(kopf, SpalteSollHaben);
        int iSoll = FindeExakt(kopf, SpalteSoll);
        int iHaben = FindeExakt(kopf, SpalteHaben);
        if (iDatum < 0) iDatum = Finde(kopf, SpalteDatum);
        // Without any booking date column, the value date stands in; each line then still falls
        // back to the value date if its date is empty.
        if (iDatum < 0) iDatum = iValuta;
        // Only when neither an exact amount column nor a debit column exists is a prefix match
        // like "betrag (eur) …" accepted.
        if (iBetrag < 0 && iSoll < 0) iBetrag = Finde(kopf, SpalteBetrag);

        var umsaetze = new List<Kontoumsatz>();
        for (int z = kopfzeile + 1; z < zeilen.Length; z++)
        {
            if (string.IsNullOrWhiteSpace(zeilen[z])) continue;
            var f = Teilen(zeilen[z], trenner);
            string Wert(int idx) => idx >= 0 && idx < f.Length ? f[idx].Trim() : "";

            // Lines without a parseable date, such as footer or sum lines, are silently skipped.
            if (!Datum(Wert(iDatum), out var d) && !Datum(Wert(iValuta), out d)) continue;

            decimal betrag;
            if (iBetrag >= 0)
            {
                // An unreadable amount skips the line rather than importing 0.
                if (!Zahl(Wert(iBetrag), out betrag)) continue;
                // Manche Banken führen den Betrag unvorzeichnet, mit Soll/Haben-Kennzeichen:
                if (Wert(iSH).ToUpperInvariant().StartsWith('S') && betrag > 0) betrag = -betrag;
            }
            else
            {
                // The parse result is ignored on purpose: an empty cell counts as 0. This covers
                // lines that have only a debit or only a credit.
                Zahl(Wert(iSoll), out decimal soll);
                Zahl(Wert(iHaben), out decimal haben);
                // Abs makes the sign independent of how the bank writes it. For example, debit
                // "-12,50" and an empty credit give -12.50, and so does debit "12,50".
                betrag = Math.Abs(haben) - Math.Abs(soll);
            }
            // Zero lines, such as account fees of 0 or info lines, do not count as transactions.
            if (betrag == 0) continue;

            umsaetze.Add(Neu(d, betrag, Wert(iName), Wert(iZweck), Wert(iText), Wert(iIban)));
        }
        // A header with no usable lines is treated as an error, not as an empty import.
        if (umsaetze.Count == 0)
            throw new ImportFehler("In der Datei wurden keine Umsätze gefunden.");
        return umsaetze;
    }

    /// <summary>Schneidet Leer- und Anführungszeichen ab und macht die Spaltennamen
    /// vergleichbar (Groß-/Kleinschreibung egal).</summary>
    private static string Normal(string s) => s.Trim().Trim('"').Trim().ToLowerInvariant();

    /// <summary>Sucht den ersten Spaltennamen, der exakt vorkommt – so gewinnt die
    /// Hauptspalte vor Zusatzspalten, die gleich beginnen (z. B. „buchungstag“ vor
    /// „buchungstag.wert“).</summary>
    private static int FindeExakt(string[] kopf, string[] namen)
    {
        foreach (var n in namen)
        {
            int i = Array.IndexOf(kopf, n);
            if (i >= 0) return i;
        }
        return -1;
    }

    /// <summary>Sucht den ersten Spaltennamen, der vorkommt (erst exakt, dann als Anfang).</summary>
    private static int Finde(string[] kopf, string[] namen)
    {
        int exakt = FindeExakt(kopf, namen);
        if (exakt >= 0) return exakt;
        foreach (var n in namen)
            for (int i = 0; i < kopf.Length; i++)
                if (kopf[i].StartsWith(n, StringComparison.Ordinal)) return i;
        return -1;
    }

    /// <summary>Zerlegt eine Zeile am Trennzeichen – Felder in Anführungszeichen
    /// können das Trennzeichen und verdoppelte Anführungszeichen enthalten.</summary>
    private static string[] Teilen(string zeile, char trenner)
    {
        var felder = new List<string>();
        var feld = new StringBuilder();
        bool amZeichen = false;
        for (int i = 0; i < zeile.Length; i++)
        {
            char c = zeile[i];
            if (c == '"')
            {
                // Inside quotes, a doubled quote is a literal quote. For example, "a""b" gives
                // a"b.
                if (amZeichen && i + 1 < zeile.Length && zeile[i + 1] == '"') { feld.Append('"'); i++; }
                else amZeichen = !amZeichen;
            }
            else if (c == trenner && !amZeichen) { felder.Add(feld.ToString()); feld.Clear(); }
            else feld.Append(c);
        }
        // The last field is added even when empty, so a trailing separator yields an extra empty
        // cell and the column count stays aligned.
        felder.Add(feld.ToString());
        return [.. felder];
    }

    /// <summary>Banken-Datumsformate: dd.MM.yyyy (DE), yyyy-MM-dd (CAMT.053), dd.MM.yy.</summary>
    private static bool Datum(string s, out DateOnly d)
        => DateOnly.TryParseExact(s.Trim(),
            ["dd.MM.yyyy", "d.M.yyyy", "dd.MM.yy", "yyyy-MM-dd", "dd'/'MM'/'yyyy"],
            De, DateTimeStyles.None, out d);

    /// <summary>Beträge auf Deutsch (1.234,56) oder mit Dezimalpunkt (1234.56):
    /// enthält der Wert ein Komma, gilt das deutsche Format, sonst der Dezimalpunkt.</summary>
    private static bool Zahl(string s, out decimal z)
    {
        // "EUR" is removed case-sensitively; a lowercase "eur" makes parsing fail.
        s = s.Replace("€", "").Replace("EUR", "").Replace(" ", "").Replace("\u00A0", "").Trim();
        z = 0;
        if (s == "") return false;
        // "1.234" has no comma, so it is read invariantly as 1.234, not 1234. "1.234,56" with the
        // German culture gives 1234.56.
        return s.Contains(',')
            ? decimal.TryParse(s, NumberStyles.Number, De, out z)
            : decimal.TryParse(s, NumberStyles.Number, CultureInfo.InvariantCulture, out z);
    }

    // == CAMT (ISO 20022) ======================================================

    /// <summary>Liest einen Kontoauszug im CAMT-Format (.052/.053) – das Bankenformat,
    /// das jede Bank im Onlinebanking anbietet. Soll-Buchungen werden negativ gewertet,
    /// Zahlungseingänge positiv.</summary>
    public static List<Kontoumsatz> LeseCamt(string xml)
    {
        XDocument doc;
        try { doc = XDocument.Parse(xml); }
        catch (Exception ex) { throw new ImportFehler("Die XML-Datei ließ sich nicht lesen: " + ex.Message); }

        var umsaetze = new List<Kontoumsatz>();

        foreach (XElement ntry in doc.Descendants().Where(e => e.Name.LocalName == "Ntry"))
        {
            // Vorgemerkte Umsätze (PDNG) stehen noch nicht auf dem Konto.
            string status = Kind(Kind(ntry, "Sts"), "Cd")?.Value ?? Kind(ntry, "Sts")?.Value ?? "";
            if (status.Trim().Equals("PDNG", StringComparison.OrdinalIgnoreCase)) continue;

            // CAMT always uses a decimal point; an unreadable amount skips the whole entry.
            if (!decimal.TryParse(Kind(ntry, "Amt")?.Value, NumberStyles.Number, CultureInfo.InvariantCulture, out decimal betrag))
                continue;
            string cdi = Kind(ntry, "CdtDbtInd")?.Value.Trim() ?? "";
            // Amt is unsigned in CAMT; only the CdtDbtInd indicator decides the sign.
            if (cdi == "DBIT") betrag = -betrag;

            // The booking date wins over the value date; without either date the entry is skipped.
            if ((CamtDatum(Kind(ntry, "BookgDt")) ?? CamtDatum(Kind(ntry, "ValDt"))) is not DateOnly datum) continue;

            string text = Kind(ntry, "AddtlNtryInf")?.Value.Trim() ?? "";

            var txs = Alle(ntry, "TxDtls").ToList();
            // With zero or one transaction detail, the entry amount is taken as is. With zero, the
            // partner fields stay empty.
            if (txs.Count <= 1)
            {
                var (name, iban, zweck) = Partner(txs.FirstOrDefault(), cdi);
                umsaetze.Add(Neu(datum, betrag, name, zweck, text, iban));
            }
            else
            {
                // Sammelbuchung: je Einzelposten ein eigener Umsatz (mit eigenem
                // Zahlungspflichtigen und Einzelbetrag) – sonst gingen die
                // Referenzen der einzelnen Rechnungen verloren.
                int anfang = umsaetze.Count;
                foreach (var tx in txs)
                {
                    var (n, i, z) = Partner(tx, cdi);
                    // The line amount is preferred at AmtDtls/TxAmt/Amt, and otherwise taken
                    // directly at Amt.
                    var einzelbetrag = Unter(tx, "AmtDtls", "TxAmt", "Amt") ?? Kind(tx, "Amt");
                    if (einzelbetrag == null || !decimal.TryParse(einzelbetrag.Value, NumberStyles.Number, CultureInfo.InvariantCulture, out var eb))
                    {
                        // Lines already added for this entry are dropped, so only the entry total
                        // remains.
                        umsaetze.RemoveRange(anfang, umsaetze.Count - anfang);
                        umsaetze.Add(Neu(datum, betrag, n, z, text, i));
                        break; // Summe nicht sicher aufteilbar – lieber ungeteilt
                    }
                    // A single line can have its own direction; otherwise the entry's direction
                    // applies.
                    string cdiTx = Kind(tx, "CdtDbtInd")?.Value.Trim() ?? cdi;
                    umsaetze.Add(Neu(datum, cdiTx == "DBIT" ? -eb : eb, n, z, text, i));
                }
            }
        }

        // A valid statement without entries (Rpt/Stmt present) returns an empty list instead of an
        // error.
        if (umsaetze.Count == 0 && !doc.Descendants().Any(e => e.Name.LocalName is "Rpt" or "Stmt"))
            throw new ImportFehler("Die XML-Datei ist kein Kontoauszug im Format CAMT.052 oder CAMT.053.");
        return umsaetze;
    }

    /// <summary>Name, IBAN und Verwendungszweck des Anderen (bei Zahlungseingang der
    /// Zahlungspflichtige an <c>Dbtr</c>, bei Zahlungsausgang der Empfänger an <c>Cdtr</c>).</summary>
    private static (string name, string iban, string zweck) Partner(XElement? tx, string cdi)
    {
        if (tx == null) return ("", "", "");
        var rp = Kind(tx, "RltdPties");
        // For an outgoing payment the partner is the creditor; for an incoming payment, and also
        // with a missing indicator, it is the debtor.
        string teil = cdi == "DBIT" ? "Cdtr" : "Dbtr";
        string konto = cdi == "DBIT" ? "CdtrAcct" : "DbtrAcct";
        var parteiEl = Kind(rp, teil);
        // The name sits under Pty/Nm in newer CAMT versions and directly under Nm in older ones.
        string name = (Kind(Kind(parteiEl, "Pty"), "Nm") ?? Kind(parteiEl, "Nm"))?.Value.Trim() ?? "";
        if (name == "")
        {
            // anderer Teil als Ersatz, z. B. der „letztliche“ Zahlungspflichtige
            var ort = Kind(rp, cdi == "DBIT" ? "UltmtCdtr" : "UltmtDbtr");
            name = (Kind(Kind(ort, "Pty"), "Nm") ?? Kind(ort, "Nm"))?.Value.Trim() ?? "";
        }
        string iban = Unter(rp, konto, "Id", "IBAN")?.Value.Trim() ?? "";
        var ri = Kind(tx, "RmtInf");
        // Several unstructured reference lines are joined with spaces; the structured creditor
        // reference is only used when none are present.
        string zweck = string.Join(" ", Alle(ri, "Ustrd").Select(e => e.Value.Trim()));
        if (zweck == "")
            zweck = Unter(ri, "Strd", "CdtrRefInf", "Ref")?.Value.Trim() ?? "";
        return (name, iban, zweck);
    }

    /// <summary>Buchungsdatum aus einem CAMT-Datums-Element: <c>Dt</c> oder <c>DtTm</c> (yyyy-MM-dd …).</summary>
    private static DateOnly? CamtDatum(XElement? e)
    {
        var s = (Kind(e, "Dt") ?? Kind(e, "DtTm"))?.Value.Trim();
        if (string.IsNullOrEmpty(s)) return null;
        // Only the first 10 characters are parsed, so DtTm such as "2024-03-01T10:00:00" gives the
        // plain date.
        return s.Length >= 10 && DateOnly.TryParseExact(s[..10], "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var d)
            ? d : null;
    }

    /// <summary>Das erste Kind-Element mit dem verlangten Namen (der Namensraum wird ignoriert).</summary>
    private static XElement? Kind(XElement? e, string name)
        => e?.Elements().FirstOrDefault(x => x.Name.LocalName == name);

    private static IEnumerable<XElement> Alle(XElement? e, string name)
        => e?.Descendants().Where(x => x.Name.LocalName == name) ?? [];

    private static XElement? Unter(XElement? e, params string[] pfad)
    {
        // Each step takes the first matching child only; a missing step makes the result null from
        // then on.
        foreach (var n in pfad) e = Kind(e, n);
        return e;
    }

    // == gemeinsam =============================================================

    private static Kontoumsatz Neu(DateOnly datum, decimal betrag, string name, string zweck, string text, string iban)
    {
        name = Leer(name); zweck = Leer(zweck); text = Leer(text);
        return new Kontoumsatz
        {
            Datum = datum,
            Betrag = Math.Round(betrag, 2),
            Name = name,
            Verwendungszweck = zweck,
            Buchungstext = text,
            Iban = iban.Replace(" ", "").ToUpperInvariant(),
            Schluessel = Schluessel(datum, betrag, name, zweck),
        };
    }

    /// <summary>Innere Zeilenumbrüche und Mehrfachleerzeichen aus CAMT-Texten
    /// weg (dort sind Zweck und Name oft mehrzeilig).</summary>
    private static string Leer(string s) => System.Text.RegularExpressions.Regex.Replace(s ?? "", @"\s+", " ").Trim();

    /// <summary>Schlüssel zur Wiedererkennung: Datum, Betrag, Name, Zweck –
    /// Groß-/Kleinschreibung und Satzzeichen werden ignoriert (Banken schreiben
    /// denselben Umsatz mal anders).</summary>
    public static string Schluessel(DateOnly datum, decimal betrag, string name, string zweck)
    {
        static string Kurz(string s, int n)
        {
            // Only letters and digits are kept and then truncated. For example, "Müller, Hans
            // GmbH" becomes "müllerhansgmbh", so punctuation differences between exports give the
            // same key.
            var bereinigt = new string(s.ToLowerInvariant().Where(char.IsLetterOrDigit).ToArray());
            return bereinigt.Length <= n ? bereinigt : bereinigt[..n];
        }
        // Example: 2024-03-01, -12.5, "A. Meier", "RE 17" gives "20240301|-12.50|ameier|re17".
        // Identical transactions on the same day with the same text give the same key.
        return $"{datum:yyyyMMdd}|{Math.Round(betrag, 2).ToString("0.00", CultureInfo.InvariantCulture)}|{Kurz(name, 20)}|{Kurz(zweck, 30)}";
    }
}
