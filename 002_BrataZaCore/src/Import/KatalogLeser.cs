/*
 * Reads a supplier catalogue from raw bytes into a `Tabelle` whose columns follow `Spalten`,
 * choosing the reader by content. `Lesen` checks for BMEcat first, then for the `BurgerLeser`
 * format, and otherwise treats the data as Datanorm. The BMEcat path parses XML and matches
 * element names by upper-cased local name, so namespaces and letter case do not matter. The
 * Datanorm path decodes the text, also takes in `DATPREIS*` and `DATANORM.WRG` files from the same
 * folder, and gathers the records per article before building rows. Both paths throw
 * `ImportFehler` when no article row results.
 */
using System.Globalization;
using System.Text;
using System.Xml.Linq;

namespace BrataZa.Core.Import;

/// <summary>
/// Liest Lieferanten-Artikelkataloge ein. Zwei Formate werden verstanden, nach ihrem Inhalt unterschieden:
/// BMEcat (XML) und Datanorm, dazu die Kataloge, die der <c>BurgerLeser</c> erkennt.
/// <para>
/// Zurückgegeben wird die gemeinsame Leseform: Artikelnummer, Bestellnummer, Bezeichnung, Langtext, Einheit,
/// Warengruppe, Einkaufspreis, Preisart, EAN und Lieferant.
/// </para>
/// </summary>
public static class KatalogLeser
{
    public const string Nummer = "Artikelnummer";
    public const string Bestellnummer = "Bestellnummer";
    public const string Bezeichnung = "Bezeichnung";
    public const string Langtext = "Langtext";
    public const string Einheit = "Einheit";
    public const string Warengruppe = "Warengruppe";
    public const string Einkauf = "Einkaufspreis";
    public const string Ean = "EAN";
    public const string Lieferant = "Lieferant";
    public const string Preisart = "Art des Preises";
    /// <summary>
    /// Both readers build each row in exactly this column order, so changing this array means
    /// changing the row arrays in `LeseBmecat` and `LeseDatanorm` too.
    /// </summary>
    static readonly string[] Spalten = [Nummer, Bestellnummer, Bezeichnung, Langtext, Einheit, Warengruppe, Einkauf, Preisart, Ean, Lieferant];

    static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    /// <summary>
    /// Registers the code-page provider so that `Encoding.GetEncoding(850)` and `GetEncoding(1252)`
    /// in `DatanormDekodieren` can be used on .NET Core.
    /// </summary>
    static KatalogLeser() => Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);

    /// <summary>Ob es sich um einen Lieferantenkatalog handelt, und nicht um eine reine Preisliste.</summary>
    public static bool IstKatalog(string pfad, byte[] daten)
        => IstBmecat(daten) || BurgerLeser.IstBurger(daten) || IstDatanorm(pfad, daten);

    /// <summary>Liest den Katalog nach dem erkannten Format.</summary>
    public static Tabelle Lesen(string pfad, byte[] daten)
        => IstBmecat(daten) ? LeseBmecat(daten) : BurgerLeser.IstBurger(daten) ? BurgerLeser.Lesen(pfad) : LeseDatanorm(pfad, daten);

    /// <summary>Ob es sich um einen BMEcat handelt - in den ersten 2000 Bytes steht die Wurzel &lt;BMECAT&gt;.</summary>
    public static bool IstBmecat(byte[] daten)
        => Encoding.ASCII.GetString(daten, 0, Math.Min(daten.Length, 2000)).Contains("<BMECAT", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Liest einen BMEcat: die Bestellnummer (<c>SUPPLIER_AID</c> oder <c>SUPPLIER_PID</c>), Kurz- und Langbeschreibung,
    /// EAN, Bestelleinheit, die Warengruppe aus der Katalogstruktur und den Einkaufspreis - bevorzugt
    /// <c>net_customer</c>, sonst <c>net_list</c>, sonst <c>gros_list</c> ohne Umsatzsteuer -, geteilt durch die Preismenge.
    /// </summary>
    public static Tabelle LeseBmecat(byte[] daten)
    {
        // Searches all descendants, not just children, and compares upper-cased local names, so
        // callers must pass names in upper case.
        IEnumerable<XElement> Alle(XContainer gk, string name) => gk.Descendants().Where(hg => Lokalname(hg) == name);

        XDocument dok;
        using (var ms = new MemoryStream(daten))
            dok = XDocument.Load(ms);
        // A document without a root element is reported as an empty BMEcat file.
        var wurzel = dok.Root ?? throw new ImportFehler("Die BMEcat-Datei ist leer.");
        var version = wurzel.Attribute("version")?.Value ?? "";

        var lieferant = Wert(Alle(wurzel, "SUPPLIER_NAME").FirstOrDefault());

        // Baum der Katalogstruktur: Nummer -> Bezeichnung und zu jedem Artikel die Warengruppe.
        var gruppen = new Dictionary<string, string>();
        // Each group entry maps its GROUP_ID to its GROUP_NAME; entries with an empty ID are
        // skipped, and a repeated ID keeps the last name.
        foreach (var k in Alle(wurzel, "CATALOG_STRUCTURE"))
        {
            var nr = Wert(Kind(k, "GROUP_ID"));
            if (nr != "") gruppen[nr] = Wert(Kind(k, "GROUP_NAME"));
        }
        var gruppeJeArtikel = new Dictionary<string, string>();
        // Article-to-group maps from both element variants are merged; for an article that appears
        // several times, the first mapping wins.
        foreach (var zu in Alle(wurzel, "ARTICLE_TO_CATALOGGROUP_MAP").Concat(Alle(wurzel, "PRODUCT_TO_CATALOGGROUP_MAP")))
        {
            var art = Wert(Kind(zu, "ART_ID") ?? Kind(zu, "PROD_ID"));
            var gr = Wert(Kind(zu, "CATALOG_GROUP_ID"));
            if (art != "" && gr != "" && !gruppeJeArtikel.ContainsKey(art)) gruppeJeArtikel[art] = gr;
        }

        var zeilen = new List<string[]>();
        foreach (var art in Alle(wurzel, "ARTICLE").Concat(Alle(wurzel, "PRODUCT")))
        {
            // Articles without a supplier number are skipped entirely, because the number is the
            // key for group lookup and the first two columns.
            var nummer = Wert(Kind(art, "SUPPLIER_AID") ?? Kind(art, "SUPPLIER_PID"));
            if (nummer == "") continue;
            var d = Kind(art, "ARTICLE_DETAILS") ?? Kind(art, "PRODUCT_DETAILS");
            var o = Kind(art, "ARTICLE_ORDER_DETAILS") ?? Kind(art, "PRODUCT_ORDER_DETAILS");
            var kurz = Wert(Kind(d, "DESCRIPTION_SHORT"));
            var lang = Wert(Kind(d, "DESCRIPTION_LONG"));
            var ean = Wert(Kind(d, "EAN"));
            if (ean == "")
            {
                // GTIN findet man unterschiedlich benannt.
                var u = d?.Elements().Where(x => Lokalname(x) == "INTERNATIONAL_PID").ToList() ?? [];
                // Prefers an INTERNATIONAL_PID whose type attribute is "gtin" or "ean" (any case)
                // and otherwise takes the first one; with none, the EAN stays empty.
                ean = Wert(u.FirstOrDefault(x => (x.Attribute("type")?.Value ?? "").ToLowerInvariant() is "gtin" or "ean")
                    ?? u.FirstOrDefault());
            }
            var einheit = Wert(Kind(o, "ORDER_UNIT"));
            // A missing, unparsable, zero or negative PRICE_QUANTITY falls back to 1, so the
            // division below never divides by zero.
            var menge = Zahl(Wert(Kind(o, "PRICE_QUANTITY"))) is { } m && m > 0 ? m : 1m;

            var pd = Kind(art, "ARTICLE_PRICE_DETAILS") ?? Kind(art, "PRODUCT_PRICE_DETAILS");
            var preise = pd?.Elements().Where(x => Lokalname(x) is "ARTICLE_PRICE" or "PRODUCT_PRICE").ToList() ?? [];
            decimal? preis = null;
            var preisart = "";
            // The price types are tried in this order of preference; a type that is missing or has
            // an unparsable amount falls through to the next one, and the first usable one ends
            // the loop.
            foreach (var typ in new[] { "net_customer", "net_list", "gros_list" })
            {
                var p = preise.FirstOrDefault(x => string.Equals(x.Attribute("price_type")?.Value, typ, StringComparison.OrdinalIgnoreCase));
                if (p == null) continue;
                var zahl = Zahl(Wert(Kind(p, "PRICE_AMOUNT")));
                if (zahl == null) continue;
                var betrag = zahl.Value;
                if (typ == "gros_list")
                {
                    // Bruttopreis: die Umsatzsteuer (Feld TAX, sonst 19 %) wird herausgerechnet.
                    var ustz = Zahl(Wert(Kind(p, "TAX"))) ?? 0.19m;
                    // A tax value of 1 or more counts as a percentage: TAX 19 becomes 0.19, so a
                    // gros_list amount of 119 turns into 119 / 1.19 = 100.
                    if (ustz >= 1) ustz /= 100;
                    betrag /= 1 + ustz;
                }
                // The unit price is the amount divided by the price quantity, e.g. 100 for a
                // PRICE_QUANTITY of 10 gives 10 per unit.
                preis = betrag / menge;
                preisart = typ switch { "net_customer" => "Ihr Nettopreis", "net_list" => "Listenpreis netto", _ => "Listenpreis (MwSt. herausgerechnet)" };
                break;
            }

            // The group ID is replaced by its name from the structure; if no name is known, the
            // raw ID is kept.
            var gruppe = gruppeJeArtikel.TryGetValue(nummer, out var gr) ? gruppen.GetValueOrDefault(gr, gr) : "";
            // The supplier number fills both the article and the order number columns, and a long
            // text identical to the short text is left blank.
            zeilen.Add([nummer, nummer, kurz, lang == kurz ? "" : lang, einheit, gruppe, Betrag(preis), preisart, ean, lieferant]);
        }
        if (zeilen.Count == 0) throw new ImportFehler("In der BMEcat-Datei stehen keine Artikel.");
        // BMEcat is parsed as XML, so no character set is reported.
        return new Tabelle { Kopf = Spalten.ToList(), Zeilen = zeilen, Format = version != "" ? "BMEcat " + version : "BMEcat", Zeichensatz = "" };
    }

    /// <summary>Ob die Datei eine Datanorm-Datei ist - am Namen oder am Inhalt.</summary>
    public static bool IstDatanorm(string pfad, byte[] daten)
    {
        // A file name starting with DATANORM is enough; otherwise the first 4000 bytes must show a
        // first line starting with V and a later line starting with "A;" or being at least 100
        // characters long and starting with A.
        if (Path.GetFileName(pfad).StartsWith("DATANORM", StringComparison.OrdinalIgnoreCase)) return true;
        var z = Encoding.ASCII.GetString(daten, 0, Math.Min(daten.Length, 4000)).Replace("\r", "").Split('\n');
        return z.Length > 1 && z[0].StartsWith('V') && z.Skip(1).Any(z => z.StartsWith("A;") || z.Length >= 100 && z[0] == 'A');
    }

    /// <summary>
    /// Liest die Artikelsätze einer Datanorm-Datei, in fester Spaltenlage oder mit Semikolon als Trennzeichen.
    /// Preisdateien (<c>DATPREIS*</c>) und die Warengruppendatei (<c>DATANORM.WRG</c>) im selben Ordner werden mitgelesen.
    /// </summary>
    public static Tabelle LeseDatanorm(string pfad, byte[] daten)
    {
        var (wert, zeichensatz) = DatanormDekodieren(daten);
        // Line endings are unified and empty lines dropped, so `sp[0]` is the first non-empty line
        // and serves as the header.
        var sp = wert.Replace("\r\n", "\n").Replace('\r', '\n')
            .Split('\n').Where(z => z.Length > 0).ToList();
        if (sp.Count == 0) throw new ImportFehler("Die DATANORM-Datei ist leer.");

        // The file counts as semicolon-separated if more than 10 of the first 20 lines contain a
        // semicolon or one of the first 5 lines starts with "A;".
        var getrennt = sp.Take(20).Count(z => z.Contains(';')) > 10 || sp.Take(5).Any(z => z.StartsWith("A;"));
        var kopf = getrennt ? sp[0].Split(';') : [sp[0]];
        // A three-character second header field yields its middle character as the version, e.g.
        // "V;050;…" gives "5"; in every other case "3" is used.
        var version = getrennt && kopf.Length > 1 && kopf[1].Trim() is { Length: 3 } v ? $"{v[1]}" : "3";
        // In separated files the supplier is the first header field after the second one that has
        // a letter and more than 3 characters; in fixed layout it is characters 13 to 52 of the
        // header.
        var lieferant = getrennt ? kopf.Skip(2).Select(f => f.Trim()).FirstOrDefault(f => f.Any(char.IsLetter) && f.Length > 3) ?? "" : Fest(sp[0], 13, 40);

        var artikel = new Dictionary<string, DnArtikel>();
        var reihenfolge = new List<string>();
        // Warengruppen aus den Sätzen S und G: Nummer -> Bezeichnung.
        var gruppen = new Dictionary<string, string>();

        // Returns the entry for an article number, creating it on first sight; `reihenfolge`
        // records first-seen order so the output follows the file rather than dictionary order.
        DnArtikel Art(string nr)
        {
            if (!artikel.TryGetValue(nr, out var a))
            {
                artikel[nr] = a = new DnArtikel();
                reihenfolge.Add(nr);
            }
            return a;
        }

        // Lines from the companion files are appended after the main file, so price records read
        // there overwrite prices taken from the article records.
        var alle = new List<string>(sp);
        var ordner = Path.GetDirectoryName(pfad);
        if (ordner != null && Directory.Exists(ordner))
            foreach (var datei in Directory.EnumerateFiles(ordner).Where(d => !string.Equals(d, pfad, StringComparison.OrdinalIgnoreCase)))
            {
                var dateiname = Path.GetFileName(datei).ToUpperInvariant();
                if (dateiname.StartsWith("DATPREIS") || dateiname == "DATANORM.WRG")
                    alle.AddRange(DatanormDekodieren(File.ReadAllBytes(datei)).Text.Replace("\r\n", "\n").Split('\n').Where(z => z.Length > 0));
            }

        string[] f = [];
        // Reads from the current split line `f`; indices past its end give "" so short records do
        // not throw.
        string Feld(int i) => i < f.Length ? f[i].Trim() : "";

        foreach (var zeile in alle)
        {
            if (getrennt)
            {
                f = zeile.Split(';');
                switch (Feld(0))
                {
                    case "A":
                        // Article records whose second field is "L" are ignored.
                        if (Feld(1) == "L") continue;
                        var a = Art(Feld(2));
                        a.Kurz1 = Feld(4);
                        a.Kurz2 = Feld(5);
                        a.Preiskennzeichen = Feld(6);
                        a.Preiseinheit = Feld(7);
                        a.Einheit = Feld(8);
                        a.Preis = DnPreis(Feld(9));
                        a.Hauptgruppe = Feld(11);
                        break;
                    case "B":
                        var ba = Art(Feld(2));
                        ba.Ean = Feld(8);
                        ba.Gruppe = Feld(10);
                        break;
                    case "D":
                        var da = Art(Feld(2));
                        // Only fields from index 3 with at least two letters and more than 3
                        // characters become long-text lines, which leaves out numbers and short
                        // codes.
                        foreach (var text in f.Skip(3).Select(x => x.Trim()).Where(x => x.Count(char.IsLetter) >= 2 && x.Length > 3))
                            da.Langtext.Add(text);
                        break;
                    case "P":
                        // A price record holds blocks of 9 fields starting at index 2: article
                        // number, price mark, price; a block is read only while its price field
                        // index exists.
                        for (int i = 2; i + 2 < f.Length; i += 9)
                        {
                            var nr = Feld(i);
                            if (nr == "") continue;
                            var p = Art(nr);
                            // Only a parsable price replaces the stored one, and the price mark is
                            // updated together with it.
                            if (DnPreis(Feld(i + 2)) is { } pr)
                            {
                                p.Preis = pr;
                                p.Preiskennzeichen = Feld(i + 1);
                            }
                        }
                        break;
                    case "S":
                    case "G":
                        // The group name is the last field from index 2 with at least two letters;
                        // each other non-empty field maps to it, and `TryAdd` keeps the first name
                        // given for a code.
                        var name = f.Skip(2).Select(x => x.Trim()).LastOrDefault(x => x.Count(char.IsLetter) >= 2) ?? "";
                        foreach (var w in f.Skip(2).Select(x => x.Trim()).Where(x => x != "" && x != name))
                            gruppen.TryAdd(w, name);
                        break;
                }
            }
            // Feste Spaltenlage.
            else if (zeile.Length > 1)
                switch (zeile[0])
                {
                    case 'A':
                        // As in the separated form, a second character 'L' skips the record.
                        if (zeile[1] == 'L') continue;
                        var a = Art(Fest(zeile, 2, 15));
                        a.Kurz1 = Fest(zeile, 19, 40);
                        a.Kurz2 = Fest(zeile, 59, 40);
                        a.Preiskennzeichen = Fest(zeile, 99, 1);
                        a.Preiseinheit = Fest(zeile, 100, 1);
                        a.Einheit = Fest(zeile, 101, 4);
                        a.Preis = DnPreis(Fest(zeile, 105, 8));
                        a.Hauptgruppe = Fest(zeile, 115, 3);
                        break;
                    case 'B':
                        var b = Art(Fest(zeile, 2, 15));
                        b.Ean = Fest(zeile, 61, 13);
                        b.Gruppe = Fest(zeile, 89, 7);
                        break;
                }
        }

        var zeilen = new List<string[]>();
        foreach (var nr in reihenfolge)
        {
            var a = artikel[nr];
            // Entries without any short text are dropped, for example numbers seen only in price
            // or B records.
            if (a.Kurz1 == "" && a.Kurz2 == "") continue;
            // Preiseinheit 1/2/3: Preis je 10, 100 oder 1000 Einheiten.
            var preisMenge = a.Preiseinheit switch { "1" => 10m, "2" => 100m, "3" => 1000m, _ => 1m };
            var preis = a.Preis is { } pr ? Betrag(pr / preisMenge) : "";
            var preisart = a.Preis == null ? "" : a.Preiskennzeichen == "2" ? "Nettopreis" : "Listenpreis (ohne Rabatt)";
            // The group from the B record is preferred over the main group of the A record; either
            // code is replaced by its name when one is known.
            var gruppe = a.Gruppe != "" ? gruppen.GetValueOrDefault(a.Gruppe, a.Gruppe) : gruppen.GetValueOrDefault(a.Hauptgruppe, a.Hauptgruppe);
            var bezeichnung = string.Join(" ", new[] { a.Kurz1, a.Kurz2 }.Where(x => x != ""));
            zeilen.Add([nr, nr, bezeichnung, string.Join("\n", a.Langtext), a.Einheit, gruppe, preis, preisart, a.Ean, lieferant]);
        }
        if (zeilen.Count == 0) throw new ImportFehler("In der DATANORM-Datei stehen keine Artikel.");
        return new Tabelle { Kopf = Spalten.ToList(), Zeilen = zeilen, Format = "DATANORM " + version, Zeichensatz = zeichensatz };
    }

    /// <summary>Ein Preis mit Punkt oder Komma als Dezimaltrennzeichen, ohne Trennzeichen in Cent.</summary>
    static decimal? DnPreis(string s)
    {
        s = s.Trim();
        if (s == "") return null;
        // Text with a comma or a period is handed to `Werte.Betrag`; digits alone count as cents,
        // e.g. "1234" becomes 12.34, and unparsable text gives null.
        if (s.Contains(',') || s.Contains('.')) return Werte.Betrag(s);
        return long.TryParse(s, NumberStyles.Integer, Inv, out var n) ? n / 100m : null;
    }

    /// <summary>Ein Feld einer festen Spaltenlage innerhalb einer Zeile.</summary>
    static string Fest(string z, int ab, int laenge) => ab < z.Length ? z.Substring(ab, Math.Min(laenge, z.Length - ab)).Trim() : "";

    /// <summary>
    /// Dekodiert eine Datanorm-Datei: UTF-8, wenn gültig, sonst DOS (CP850) oder Windows-1252 nach der Häufigkeit
    /// der typischen Umlautbytes.
    /// </summary>
    public static (string Text, string Ausweis) DatanormDekodieren(byte[] daten)
    {
        try
        {
            // Strict decoding throws on invalid sequences and so moves to the fallback; a leading
            // byte order mark is removed, and plain ASCII data is reported as UTF-8.
            return (new UTF8Encoding(false, throwOnInvalidBytes: true).GetString(daten).TrimStart('\uFEFF'), "UTF-8");
        }
        catch (DecoderFallbackException)
        {
            // Umlautbytes des DOS-Zeichensatzes (CP850) gegen die des ANSI-Zeichensatzes zählen.
            var dos = daten.Count(b => b is 129 or 132 or 142 or 148 or 153 or 154 or 225);
            // The two byte sets are counted over the whole file; code page 850 is chosen only when
            // the first count is higher, so a tie gives Windows-1252.
            var kl = daten.Count(b => b is 196 or 214 or 220 or 223 or 228 or 246 or 252);
            return dos > kl ? (Encoding.GetEncoding(850).GetString(daten), "DOS (CP850)") : (Encoding.GetEncoding(1252).GetString(daten), "Windows-1252");
        }
    }

    /// <summary>
    /// Parsed with the invariant culture, so a period is the decimal separator; empty or unparsable
    /// text gives null.
    /// </summary>
    static decimal? Zahl(string s) => decimal.TryParse(s.Trim(), NumberStyles.Number, Inv, out var d) ? d : null;

    /// <summary>
    /// Rounds to 4 places and writes at least two decimals with a comma, e.g. 2.5 gives "2,50" and
    /// 0.123456 gives "0,1235"; null gives "".
    /// </summary>
    static string Betrag(decimal? d) => d is { } x ? Math.Round(x, 4).ToString("0.00##", CultureInfo.GetCultureInfo("de-DE")) : "";

    // — XML-Hilfen, nach dem Namen ohne Namensraum verglichen —
    internal static string Lokalname(XElement e) => e.Name.LocalName.ToUpperInvariant();
    /// <summary>
    /// Null elements read as "", so chains of `Kind` calls on missing parts need no null checks.
    /// </summary>
    internal static string Wert(XElement? e) => e?.Value.Trim() ?? "";
    /// <summary>
    /// Looks only at direct children and returns the first match, or null for a null parent.
    /// </summary>
    internal static XElement? Kind(XElement? e, string name) => e?.Elements().FirstOrDefault(x => Lokalname(x) == name);

    // — ein Artikel einer Datanorm-Datei, Felder der Artikelsätze (A, B, D) und der Preissätze (P) —
    sealed class DnArtikel
    {
        /// <summary>
        /// Stays null while no record for this article has supplied a parsable price, which later
        /// leaves the price and price type columns empty.
        /// </summary>
        public decimal? Preis;
        public string Kurz1 = "", Kurz2 = "", Preiskennzeichen = "", Preiseinheit = "", Einheit = "", Hauptgruppe = "", Gruppe = "", Ean = "";
        public readonly List<string> Langtext = [];
    }
}
