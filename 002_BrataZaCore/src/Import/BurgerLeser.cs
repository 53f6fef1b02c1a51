/*
 * Reads a folder of supplier XML files into a Tabelle. Product files supply the shared text,
 * alloy, processing loss and image, and each variant file becomes one article row. Lesen first
 * loads every XML file in the folder of the given path, storing products by id and collecting
 * variants. It then joins each variant to its product through the product reference. Metall
 * derives the metal and fineness, and Zahl parses numbers written with either decimal style. Metal
 * columns appear only for metals that occur with a positive weight, and every row is padded to the
 * header length.
 */
using System.Text.RegularExpressions;
using System.Xml.Linq;

namespace BrataZa.Core.Import;

/// <summary>
/// Eigenes Format von Burger Edelmetalle: eine XML-Datei je Produkt und je
/// Artikel-Variante, alle im selben Ordner. Aus der Produkt-Datei kommen
/// Name, Beschreibung, Warengruppe, Legierung, Verarbeitungsverlust und Bild;
/// aus der Varianten-Datei die Artikelnummer, die Maße, das Gewicht und der
/// Preis. Das Bild wird nur übernommen, wenn die Datei im Ordner liegt.
/// </summary>
public static class BurgerLeser
{
    /// <summary>
    /// Written into the supplier column of every row.
    /// </summary>
    public const string Lieferantenname = "Burger Edelmetalle";

    /// <summary>
    /// Header of the column that receives the variant price.
    /// </summary>
    public const string Fasson = "Fasson";

    /// <summary>
    /// Erkennt eine Varianten- oder Produkt-Datei am Anfang ihres Inhalts.
    /// </summary>
    public static bool IstBurger(byte[] daten)
    {
        // Only the first 3000 bytes are decoded, since the markers are expected near the start of
        // the file.
        var kopf = System.Text.Encoding.UTF8.GetString(daten, 0, Math.Min(daten.Length, 3000));

        // && binds tighter than ||, so either all three variant markers or both product markers
        // are enough.
        return kopf.Contains("<variant ") && kopf.Contains("<rawFields>")
                                          && kopf.Contains("artikelnummer")
            || kopf.Contains("<product ") && kopf.Contains("<basistyp");
    }

    public static Tabelle Lesen(string pfad)
    {
        // Every XML file beside the given one is read, not just the chosen file; without a parent
        // folder the current directory is used.
        var ordner = Path.GetDirectoryName(Path.GetFullPath(pfad)) ?? ".";

        // 1. Alle Produkt- und Varianten-Dateien im Ordner lesen
        var produkte = new Dictionary<string, Produkt>();
        var varianten = new List<XElement>();

        // Sorting by name fixes the row order. If two product files share an id, the later one in
        // this order wins.
        foreach (var datei in Directory.GetFiles(ordner, "*.xml").OrderBy(d => d, StringComparer.OrdinalIgnoreCase))
        {
            XElement wurzel;
            // A file that cannot be loaded as XML is skipped without error.
            try
            {
                wurzel = XDocument.Load(datei).Root!;
            }
            catch
            {
                continue;
            }
            if (wurzel.Name.LocalName == "product" && wurzel.Element("basistyp") != null)
            {
                // Only the German localization is used; without it, name and description are
                // empty.
                var deutsch  = wurzel.Element("localized")?.Elements("language").FirstOrDefault(l => (string?)l.Attribute("code") == "de");
                // Only the file name after the last slash is kept, e.g. "img/ring.jpg" becomes
                // "ring.jpg".
                var bild     = (string?)wurzel.Element("image")?.Attribute("url") ?? "";
                // A product without an id is stored under "", which is also the key a variant
                // without a product reference looks up.
                produkte[(string?)wurzel.Attribute("id") ?? ""] = new Produkt(
                    Name:        deutsch?.Element("name")?.Value.Trim() ?? "",
                    Beschreibung:deutsch?.Element("description")?.Value.Trim() ?? "",
                    Verlust:     Zahl(wurzel.Element("verarbeitungsverlust")?.Value) ?? 0,
                    Rubrik:      wurzel.Element("rubriken")?.Element("rubrik")?.Value.Trim() ?? "",
                    Legierung:   wurzel.Element("legierung")?.Value.Trim() ?? "",
                    Bild:        bild == "" ? "" : bild[(bild.LastIndexOf('/') + 1)..]);
            }
            else if (wurzel.Name.LocalName == "variant" && wurzel.Element("artikelnummer") != null)
            {
                varianten.Add(wurzel);
            }
        }

        // Product files alone produce no rows, so a folder without variants is an error rather
        // than an empty table.
        if (varianten.Count == 0)
        {
            throw new ImportFehler("Im Ordner liegen keine Burger-Artikel (Varianten-Dateien).");
        }

        // 2. Varianten lesen
        var zeilen  = new List<string[]>();
        var metalle = new HashSet<string>();
        var artikel = new List<(string[] Zeile, string Metall, decimal Gramm, int Promille)>();

        foreach (var variante in varianten)
        {
            // For duplicate field names the first occurrence wins. A missing section gives an
            // empty dictionary, so every lookup yields null.
            var roh = variante.Element("rawFields")?.Elements("field")
                .GroupBy(f => (string?)f.Attribute("name") ?? "")
                .ToDictionary(g => g.Key, g => g.First().Value.Trim()) ?? new Dictionary<string, string>();
            var csv = variante.Element("csvData")?.Elements("field")
                .GroupBy(f => (string?)f.Attribute("column") ?? "")
                .ToDictionary(g => g.Key, g => g.First().Value.Trim()) ?? new Dictionary<string, string>();

            // Cannot be null here, because only variants with this element were collected.
            var nummer   = variante.Element("artikelnummer")!.Value.Trim();
            var produktId = (string?)variante.Element("product")?.Attribute("value") ?? "";
            // A variant whose product is missing still gets a row, named after its product
            // element's text, with no loss, group, alloy or image.
            var produkt  = produkte.GetValueOrDefault(produktId)
                           ?? new Produkt(variante.Element("product")?.Value.Trim() ?? "", "", 0, "", "", "");

            // Fehlt das Gewicht, wird es aus dem Gewicht je Länge errechnet.
            var durchmesser = Zahl(roh.GetValueOrDefault("durchmesser"));
            var dicke       = Zahl(roh.GetValueOrDefault("dicke"));
            var laenge      = Zahl(roh.GetValueOrDefault("laenge"));
            var gewicht     = Zahl(csv.GetValueOrDefault("gewicht"));

            if (gewicht == null || gewicht <= 0)
            {
                // Comparisons with a null decimal are false, so a missing length skips this step.
                // Example: ca_gewicht 0.5 and laenge 40 give 20.00.
                if (Zahl(roh.GetValueOrDefault("ca_gewicht")) is { } ca && laenge > 0)
                {
                    gewicht = Math.Round(ca * laenge.Value, 2);
                }
            }

            // Tier 1 price first, tier 0 as fallback; without either the price cell stays empty.
            var preis = Zahl(csv.GetValueOrDefault("staffel_1_preis")) ?? Zahl(csv.GetValueOrDefault("staffel_0_preis"));

            var (metall, promille) = Metall(produkt.Name, produkt.Legierung);
            // Adds the loss percentage: 20 g with Verlust 5 gives 20 × 1.05 = 21.000 g. Without a
            // weight the value is 0.
            var metallwert = gewicht.HasValue && gewicht > 0
                ? Math.Round(gewicht.Value * (1 + produkt.Verlust / 100m), 3)
                : 0;

            var abmessung = new List<string>();
            // The de-DE format writes a decimal comma, so 1.5 becomes "1,5".
            if (durchmesser > 0) abmessung.Add("Ø " + durchmesser.Value.ToString("0.0##", De) + " mm");
            if (laenge      > 0) abmessung.Add(laenge     .Value.ToString("0.##", De) + " cm");
            var bezeichnung = produkt.Name + (abmessung.Count > 0 ? ", " + string.Join(", ", abmessung) : "");

            var lang = new List<string>();
            // The long text also lists thickness and weight, which the short name leaves out.
            if (durchmesser > 0) lang.Add("Ø " + durchmesser.Value.ToString("0.0##", De) + " mm");
            if (dicke       > 0) lang.Add("Stärke " + dicke      .Value.ToString("0.0##", De) + " mm");
            if (laenge      > 0) lang.Add("Länge " + laenge     .Value.ToString("0.##", De) + " cm");
            if (gewicht     > 0) lang.Add("Gewicht ca. " + gewicht     .Value.ToString("0.00", De) + " g");
            // The closing period is added only when at least one part exists.
            var langtext = string.Join(", ", lang) + (lang.Count > 0 ? "." : "");

            if (gewicht > 0 && produkt.Verlust > 0)
            {
                langtext += $" Metall berechnet mit {produkt.Verlust.ToString("0.#", De)} % Verarbeitungsverlust ({metallwert.ToString("0.###", De)} g).";
            }
            if (produkt.Beschreibung != "")
            {
                // Trim drops the separating newline when the size text is empty.
                langtext = (produkt.Beschreibung + "\n" + langtext).Trim();
            }

            // The image is kept only if the file sits in the same folder as the XML files.
            var bildpfad = produkt.Bild != "" && File.Exists(Path.Combine(ordner, produkt.Bild)) ? produkt.Bild : "";

            // Only metals that actually receive a value get header columns.
            if (metall != "" && metallwert > 0)
            {
                metalle.Add(metall);
            }

            // Article and order number both take the variant number. The cell order must match the
            // basis header below.
            artikel.Add((new[] { nummer, nummer, bezeichnung, langtext, "Stk",
                produkt.Rubrik,
                preis?.ToString("0.00", De) ?? "",
                Lieferantenname,
                bildpfad }, metall, metallwert, promille));
        }

        // 3. Kopf zusammenstellen
        var basis = new[] { "Artikelnummer", "Bestellnummer", "Bezeichnung", "Langtext", "Einheit",
                            "Warengruppe", Fasson, "Lieferant", "Bild" };
        // Fixed metal order, filtered to the metals that are present.
        var metallListe = new[] { "Gold", "Silber", "Platin", "Palladium" }.Where(metalle.Contains).ToList();
        var kopf = basis.Concat(metallListe.SelectMany(m => new[] { "Gewicht " + m, "Legierung " + m })).ToList();

        // 4. Metallwerte je Zeile
        foreach (var (zeile, metall, gramm, promille) in artikel)
        {
            // Each listed metal adds two cells, filled only for the row's own metal, so every row
            // matches the header length.
            var werte = new List<string>(zeile);
            foreach (var m in metallListe)
            {
                if (m == metall && gramm > 0)
                {
                    werte.Add(gramm.ToString("0.###", De));
                    werte.Add(promille.ToString(Inv));
                }
                else
                {
                    werte.Add("");
                    werte.Add("");
                }
            }
            zeilen.Add(werte.ToArray());
        }

        return new Tabelle
        {
            Kopf     = kopf,
            Zeilen   = zeilen,
            Format   = "Burger Edelmetalle (XML)",
            Zeichensatz = "UTF-8"
        };
    }

    /// <summary>
    /// Metall und Feingehalt in Tausendstel eines Produkts. Die Zahl kommt
    /// aus dem Namen oder der Legierung, das Metall aus dem Text; liegt eine
    /// bekannte Legierung höchstens 5 Tausendstel entfernt, gilt deren Wert.
    /// </summary>
    internal static (string Metall, int Promille) Metall(string name, string legierung)
    {
        // The combined text is used only for finding metal names; the number search looks at name
        // and alloy separately.
        var text = name + " " + legierung;

        // Number priority: three digits before "/-" in the name, then any three digits in the
        // alloy, then a standalone three-digit number in the name. Example: "Ring 585/-" gives
        // 585.
        var treffer = Regex.Match(name, @"(\d{3})\s*/-");
        if (!treffer.Success) treffer = Regex.Match(legierung, @"\d{3}");
        if (!treffer.Success) treffer = Regex.Match(name, @"\b(\d{3})\b");
        if (!treffer.Success) return ("", 0);

        // Group 1 exists for the first and third patterns; the second pattern uses the whole
        // match.
        var güte = int.Parse(treffer.Groups[treffer.Groups.Count > 1 && treffer.Groups[1].Success ? 1 : 0].Value, Inv);

        // Ohne Metallnamen im Text gelten die üblichen Silber-Feingehalte als Silber.
        string metall;
        // The checks run in order. A text naming no metal with fineness 750 falls through to Gold.
        if (text.Contains("Platin", StringComparison.OrdinalIgnoreCase))              metall = "Platin";
        else if (text.Contains("Palladium", StringComparison.OrdinalIgnoreCase))      metall = "Palladium";
        else if (text.Contains("Silber", StringComparison.OrdinalIgnoreCase)
                 || güte is 800 or 835 or 925 or 935)                                 metall = "Silber";
        else                                                                          metall = "Gold";

        var reihe = metall switch
        {
            "Silber"   => Dienste.Legierungen.Silber,
            "Platin"   => Dienste.Legierungen.Platin,
            "Palladium"=> Dienste.Legierungen.Palladium,
            _          => Dienste.Legierungen.Gold
        };
        // Picks the known alloy closest to the parsed number; OrderBy is stable, so ties keep list
        // order.
        var beste = reihe.OrderBy(l => Math.Abs(l.Promille - güte)).First();

        // Example: if the list holds 585, a parsed 583 (distance 2) becomes 585, while a value
        // more than 5 away stays as parsed.
        return Math.Abs(beste.Promille - güte) <= 5 ? (metall, beste.Promille) : (metall, güte);
    }

    private static decimal? Zahl(string? text)
    {
        // Blank text gives null, so callers can fall back to another field.
        if (string.IsNullOrWhiteSpace(text)) return null;
        var wert = text.Trim();
        // Ein Komma ohne Punkt ist das Dezimalkomma, sonst ein Tausendertrenner.
        if (wert.Contains(',') && !wert.Contains('.'))
        {
            // A lone comma is a decimal separator: "1,5" becomes 1.5.
            wert = wert.Replace(',', '.');
        }
        else
        {
            // Otherwise commas are dropped as thousands separators: "1,234.5" becomes 1234.5.
            wert = wert.Replace(",", "");
        }
        // Unparseable text yields null instead of throwing.
        return decimal.TryParse(wert, System.Globalization.NumberStyles.Number, Inv, out var z) ? z : null;
    }

    /// <summary>
    /// Inv is used for parsing numbers and writing fineness; De formats the displayed text.
    /// </summary>
    private static readonly System.Globalization.CultureInfo Inv = System.Globalization.CultureInfo.InvariantCulture;
    private static readonly System.Globalization.CultureInfo De  = System.Globalization.CultureInfo.GetCultureInfo("de-DE");

    /// <summary>
    /// Data shared by all variants of one product; Verlust is a percentage.
    /// </summary>
    private sealed record Produkt(string Name, string Beschreibung, decimal Verlust, string Rubrik, string Legierung, string Bild);
}
