using System.Globalization;
using System.Text;

using ClosedXML.Excel;

using BrataZa.Core.Modelle;

namespace BrataZa.Core.Import;

/// <summary>Liest Excel- und CSV-Dateien in eine gemeinsame Tabelle.</summary>
/// <remarks>
/// Die UI kennt die Formate und die Zeichensätze bewusst nicht. Alles entscheidet
/// dieser Leser; die Ansicht reicht nur eine Datei herein und zeigt, was herauskommt.
/// </remarks>
public static class DateiLeser
{
    static DateiLeser()
    {
        // Windows-1252 und die anderen Codepages sind nicht im Lieferumfang von
        // .NET. Ohne diese Zeile bleiben sie unbekannt.
        Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
    }

    /// <summary>Liest eine Datei je nach Endung und Inhalt.</summary>
    public static Tabelle Lesen(string pfad)
    {
        // Any other ending, or none, is decided by the content: a catalog file is checked first,
        // and everything else is read as delimited text.
        string endung = Path.GetExtension(pfad).ToLowerInvariant();
        if (endung is ".xlsx" or ".xlsm") return LeseExcel(pfad);

        byte[] daten = File.ReadAllBytes(pfad);

        // Eine Datei, deren Name auf nichts hinweist, kann trotzdem ein Katalogbuch sein.
        // Manche erzeugen den Dateinamen ohne Endung; andere hängen an die `.dbf` eine wie
        // `_1` an und verwischen damit die Erkennung. Der Inhalt sagt, was es ist.
        if (KatalogLeser.IstKatalog(pfad, daten)) return KatalogLeser.Lesen(pfad, daten);

        return LeseText(daten);
    }

    // ------------------------------------------------------------------

    /// <summary>
    /// Liest die erste Tabelle einer Arbeitsmappe.
    /// </summary>
    /// <remarks>
    /// Gelesen wird das erste Blatt mit Inhalt: die Liste liegt nicht immer ganz links.
    /// </remarks>
    public static Tabelle LeseExcel(string pfad)
    {
        // The workbook is disposed when this method returns; every value is copied into strings
        // before then.
        using var arbeitsmappe = new XLWorkbook(pfad);
        // RangeUsed() is null on a sheet with no content, so the first sheet that yields a range
        // is the one read, wherever it sits in the workbook.
        IXLWorksheet blatt = arbeitsmappe.Worksheets.FirstOrDefault(b => b.RangeUsed() is not null)
                             ?? throw new ImportFehler("Die Excel-Datei enthält keine Daten.");

        IXLRange bereich = blatt.RangeUsed()!;
        var zeilen = new List<string[]>();
        // Every row gets the width of the used range, so rows inside one sheet are already equally
        // wide before MitKopfzeile.
        int breite = bereich.ColumnCount();

        foreach (IXLRangeRow zeile in bereich.Rows())
        {
            var feld = new string[breite];
            for (int s = 1; s <= breite; s++)
            {
                IXLCell zelle = zeile.Cell(s);
                // Values are turned into text the way they would read here: dates as dd.MM.yyyy,
                // numbers with a decimal comma (1234.5 becomes "1234,5"), booleans as "ja" or
                // "nein".
                feld[s - 1] = zelle.Value.Type switch
                {
                    XLDataType.DateTime => zelle.GetDateTime().ToString("dd.MM.yyyy"),
                    XLDataType.Number   => zelle.GetDouble().ToString(CultureInfo.GetCultureInfo("de-DE")),
                    XLDataType.Boolean  => zelle.GetBoolean() ? "ja" : "nein",
                    _                   => zelle.GetString()
                };
            }
            // Rows whose cells are all blank are dropped, as in the text path, so gaps inside a
            // sheet do not become empty records.
            if (feld.Any(w => !string.IsNullOrWhiteSpace(w))) zeilen.Add(feld);
        }

        return MitKopfzeile(zeilen, "Excel", "", null);
    }

    /// <summary>Liest eine CSV-Datei und erkennt Codepage und Trennzeichen.</summary>
    public static Tabelle LeseText(byte[] daten)
    {
        (string Text, string Zeichensatz) = Dekodieren(daten);

        // Zeilenenden einheitlich machen, sonst bleibt ein unsichtbares `\r` am Ende
        // jedes Feldes stehen.
        string entworfen = Text.Replace("\r\n", "\n").Replace('\r', '\n');
        // The separator is detected on the normalised text, so a trailing \r can never count as
        // part of a line.
        char trenner = TrennzeichenErkennen(entworfen);

        // Blank lines are removed after parsing, so an empty line inside a quoted field remains
        // part of that field.
        List<string[]> zeilen = CsvZerlegen(entworfen, trenner)
            .Where(z => z.Any(w => !string.IsNullOrWhiteSpace(w)))
            .ToList();

        if (zeilen.Count == 0) throw new ImportFehler("Die Datei ist leer.");
        return MitKopfzeile(zeilen, "Textdatei", Zeichensatz, trenner);
    }

    // ------------------------------------------------------------------
    //  Zeichensatz
    // ------------------------------------------------------------------

    /// <summary>Entscheidet die Codepage aus dem Byte-Muster, nicht aus der Gewohnheit.</summary>
    public static (string Text, string Zeichensatz) Dekodieren(byte[] daten)
    {
        // Byte-Order-Mark, falls vorhanden.
        if (daten.Length >= 3 && daten[0] == 0xEF && daten[1] == 0xBB && daten[2] == 0xBF)
            return (Encoding.UTF8.GetString(daten, 3, daten.Length - 3), "UTF-8");
        // FF FE is the little-endian mark and FE FF the big-endian one; both are reported as
        // "UTF-16".
        if (daten.Length >= 2 && daten[0] == 0xFF && daten[1] == 0xFE)
            return (Encoding.Unicode.GetString(daten, 2, daten.Length - 2), "UTF-16");
        if (daten.Length >= 2 && daten[0] == 0xFE && daten[1] == 0xFF)
            return (Encoding.BigEndianUnicode.GetString(daten, 2, daten.Length - 2), "UTF-16");

        // Ohne Marke: strikt als UTF-8 versuchen. Wer die falschen Bytes sicher akzeptiert,
        // liest `ö` als zwei sinnlose Zeichen. Erst bei einer echten Codierungsverletzung
        // ist etwas anderes wahrscheinlich.
        try
        {
            // With throwOnInvalidBytes a byte sequence that is not valid UTF-8 throws instead of
            // turning into replacement characters, which is what lets the fallback below run.
            var utf8 = new UTF8Encoding(false, throwOnInvalidBytes: true);
            return (utf8.GetString(daten), "UTF-8");
        }
        catch (DecoderFallbackException)
        {
            // Windows-1252 assigns a character to almost every byte, so this fallback is taken
            // without a further check.
            return (Encoding.GetEncoding(1252).GetString(daten), "Windows-1252");
        }
    }

    // ------------------------------------------------------------------
    //  Trennzeichen
    // ------------------------------------------------------------------

    /// <summary>Wählt das Zeichen, das die meisten Zeilen in gleich viele Spalten teilt.</summary>
    /// <remarks>
    /// Hiesige Vorgabe ist `;`. Eine Datei aus einer anderen Sprache bringt `,` oder `|`
    /// mit; wer im Zweifel fest `;` nimmt, liest solche Dateien als eine einzige Spalte.
    /// Gezählt wird außerhalb von Anführungszeichen, weil ein Komma in einer
    /// Firmenbezeichnung nichts mit der Form der Datei zu tun hat.
    /// </remarks>
    public static char TrennzeichenErkennen(string text)
    {
        // Only the first 20 non-blank lines are looked at, which is enough for the shape and keeps
        // large files cheap.
        var zeilen = text.Split('\n')
            .Where(z => z.Trim().Length > 0)
            .Take(20)
            .ToList();
        // With no content the local default is returned.
        if (zeilen.Count == 0) return ';';

        char[] moegliche = { ';', '\t', ',', '|' };
        char gewaehlt = ';';
        double wertung = -1;

        foreach (char zeichen in moegliche)
        {
            List<int> anzahlen = zeilen.Select(z => ZaehleAusserhalbAnfuehrung(z, zeichen)).ToList();
            // A candidate missing from the first line is skipped; the first line, often the
            // header, decides which separators come into question.
            if (anzahlen[0] == 0) continue;

            // Wie einheitlich die Zeilen geteilt werden, nicht wie viele Trenner sie haben.
            // Ein Feld kann ein Komma enthalten; damit kommt jede Zeichenkette auf mehr,
            // sagt aber nichts über die Form.
            int haeufigste = anzahlen.GroupBy(a => a).OrderByDescending(g => g.Count()).First().Key;
            if (haeufigste == 0) continue;

            // Share of lines with the most common count, 0 to 100. Example: 18 of 20 lines with 4
            // semicolons give 90, plus 4 for the count, a score of 94.
            double einheitlich = anzahlen.Count(a => a == haeufigste) / (double)anzahlen.Count * 100;

            // Bei gleichem Wert gewinnt das früher geprüfte Zeichen, also die gewohnte Vorgabe.
            double wert = einheitlich + haeufigste;
            // Strictly greater, so on a tie the order of the array above decides, with ';' first.
            if (wert > wertung) { wertung = wert; gewaehlt = zeichen; }
        }

        return gewaehlt;
    }

    private static int ZaehleAusserhalbAnfuehrung(string zeile, char zeichen)
    {
        int anzahl = 0;
        bool imFeld = false;
        foreach (char z in zeile)
        {
            // Every quote toggles the state, so a doubled quote "" toggles twice and leaves it
            // unchanged.
            if (z == '"') imFeld = !imFeld;
            else if (z == zeichen && !imFeld) anzahl++;
        }
        return anzahl;
    }

    // ------------------------------------------------------------------
    //  Formen
    // ------------------------------------------------------------------

    /// <summary>Zerlegt nach RFC 4180 und liefert die Zeilen als Felder.</summary>
    public static List<string[]> CsvZerlegen(string text, char trenner)
    {
        var zeilen = new List<string[]>();
        var feld = new StringBuilder();
        var zeile = new List<string>();
        bool imFeld = false;

        for (int i = 0; i < text.Length; i++)
        {
            char z = text[i];
            if (imFeld)
            {
                if (z == '"')
                {
                    // A doubled quote inside a quoted field stands for one literal quote; a single
                    // one ends the quoted part.
                    if (i + 1 < text.Length && text[i + 1] == '"') { feld.Append('"'); i++; }
                    else imFeld = false;
                }
                else feld.Append(z);
            }
            else if (z == '"') imFeld = true;
            else if (z == trenner) { zeile.Add(feld.ToString()); feld.Clear(); }
            else if (z == '\n')
            {
                zeile.Add(feld.ToString());
                feld.Clear();
                zeilen.Add(zeile.ToArray());
                zeile.Clear();
            }
            else feld.Append(z);
        }

        // Keeps a last line that has no closing line break; a text ending in \n leaves nothing
        // behind here, so no empty row is added.
        if (feld.Length > 0 || zeile.Count > 0) { zeile.Add(feld.ToString()); zeilen.Add(zeile.ToArray()); }
        return zeilen;
    }

    // ------------------------------------------------------------------
    //  Kopfzeile
    // ------------------------------------------------------------------

    /// <summary>Trennt die erste Zeile als Kopf ab, wenn sie wie einer aussieht.</summary>
    private static Tabelle MitKopfzeile(List<string[]> zeilen, string format, string zeichensatz, char? trenner)
    {
        if (zeilen.Count == 0) throw new ImportFehler("Die Datei enthält keine Daten.");

        // Auf gleiche Breite bringen. Eine Zeile kann kürzer sein als die übrigen; ohne
        // diesen Schritt kann der Kopf mehr Spalten haben als die Zeilen.
        int breite = zeilen.Max(z => z.Length);
        // Short rows are padded with empty strings: with width 4, ["a","b"] becomes
        // ["a","b","",""].
        zeilen = zeilen.Select(z => z.Length == breite
                        ? z
                        : z.Concat(Enumerable.Repeat("", breite - z.Length)).ToArray())
                       .ToList();

        bool hatKopfzeile = SiehtAusWieKopfzeile(zeilen[0]);
        // Blank header cells are named by their position, so every column has a name.
        List<string> kopf = hatKopfzeile
            ? zeilen[0].Select((k, i) => string.IsNullOrWhiteSpace(k) ? $"Spalte {i + 1}" : k.Trim()).ToList()
            : Enumerable.Range(1, breite).Select(i => $"Spalte {i}").ToList();

        return new Tabelle
        {
            Kopf = kopf,
            Zeilen = hatKopfzeile ? zeilen.Skip(1).ToList() : zeilen,
            HatKopfzeile = hatKopfzeile,
            Format = format,
            Zeichensatz = zeichensatz,
            Trennzeichen = trenner
        };
    }

    /// <summary>Erkennt eine Kopfzeile an bekannten Spaltennamen oder am Fehlen von Datenwerten.</summary>
    public static bool SiehtAusWieKopfzeile(string[] zeile)
    {
        var werte = zeile.Where(w => !string.IsNullOrWhiteSpace(w)).ToList();
        if (werte.Count == 0) return false;

        // Der feste Schlüssel ist der stärkste Beleg: eine Datei mit Vornamen, E-Mail und Telefon
        // ist eine Kopfzeile, selbst wenn diese drei in nichts sonst übereinkommen.
        if (werte.Any(w => FeldKatalog.IstBekannterSpaltenname(w))) return true;

        // Eine Kopfzeile enthält keinen Wert, der nach Zahl, Datum oder E-Mail-Adresse
        // aussieht. Schon ein solcher Wert spricht für eine Datenzeile.
        int sehrKurz = werte.Count(w => w.Contains('@') || w.Trim().All(c => char.IsDigit(c)
                                                                          || c is ' ' or ',' or '.' or '-'));
        return sehrKurz == 0;
    }
}

/// <summary>Ein Fehler beim Lesen einer Quelldatei, mit einer Meldung, die sich vorlesen lässt.</summary>
public class ImportFehler : Exception
{
    public ImportFehler(string meldung) : base(meldung) { }
}
