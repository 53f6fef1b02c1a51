using System.Globalization;
using System.Text.RegularExpressions;
using BrataZa.Core.Modelle;

namespace BrataZa.Core.Import;

/// <summary>
/// Wertvorverarbeitung für den Import (§5.3): eine Trefferliste lässt sich über Alias-Erkennung
/// automatisch zuordnen — die Werte darin sind aber noch exportsystem-spezifisch: »EUR 34,50«,
/// »c62«, »de«. Diese Mini-Parser machen daraus, was Anlage, Dublette und Übernahme erwarten.
/// Unerkannt heißt: kein Raten — der Wert bleibt leer.
/// </summary>
public static partial class Werte
{
    private static readonly CultureInfo De = CultureInfo.GetCultureInfo("de-DE");

    private static readonly string[] Datumsformate =
    [
        "dd.MM.yyyy", "d.M.yyyy", "dd.MM.yy", "d.M.yy", "yyyy-MM-dd", "yyyy-MM-ddTHH:mm:ss", "dd.MM.yyyy HH:mm",
        "dd.MM.yyyy HH:mm:ss", "yyyyMMdd", "dd'/'MM'/'yyyy", "MM'/'dd'/'yyyy",
    ];

    /// <summary>
    /// Deutsche und englische Betragsschreibweise sind unterscheidbar: stehen Komma und Punkt beide
    /// im Wert, ist der hintere der Dezimaltrenner. Mehrfach vorkommende Trenner gruppieren Tausender.
    /// Ein einzelnes Komma ist Dezimaltrenner, ein einzelner Punkt ebenso — außer mit genau drei
    /// Ziffern dahinter (»1.250« = 1250).
    /// </summary>
    public static decimal? Betrag(string? text)
    {
        if (string.IsNullOrWhiteSpace(text)) return null;
        // Keeps only digits, ',', '.' and '-', so currency text and spaces drop out: "EUR
        // 1.234,50" becomes "1.234,50". A minus anywhere in the text survives, and a stray one in
        // the middle makes TryParse fail and the result null.
        var s = new string(text.Where(c => char.IsDigit(c) || c is ',' or '-' or '.').ToArray());
        if (s.Length == 0 || !s.Any(char.IsDigit)) return null;
        var komma = s.LastIndexOf(',');
        var punkt = s.LastIndexOf('.');
        // With both separators present, the later one is the decimal mark: "1.234,50" → 1234.50,
        // "1,234.50" → 1234.50.
        if (komma >= 0 && punkt >= 0)
            s = komma > punkt ? s.Replace(".", "").Replace(',', '.') : s.Replace(",", "");
        else if (komma >= 0)
            s = s.Count(c => c == ',') > 1 ? s.Replace(",", "") : s.Replace(',', '.');
        else
        {
            // Two or more dots can only be thousands groups: "1.250.000" → 1250000. A lone dot
            // falls through to the three-digit rule below.
            if (punkt >= 0 && s.Count(c => c == '.') > 1) s = s.Replace(".", "");
            // Ein einziger Punkt mit genau drei Ziffern danach und ein bis drei Ziffern davor ist
            // der Tausendertrenner (»1.250« = 1250) — nicht der Dezimalpunkt.
            else if (punkt >= 0 && s.Length - punkt - 1 == 3)
            {
                // The minus is stripped before counting digits so "-1.250" is read like "1.250"
                // and gives -1250.
                var vorher = s.Substring(0, punkt).TrimStart('-');
                // A leading zero keeps the dot as the decimal point: "0.250" stays 0.25, but
                // "1.250" → 1250. "1234.500" keeps its dot because four digits precede it.
                if (vorher.Length is >= 1 and <= 3 && !s.StartsWith("0")) s = s.Replace(".", "");
            }
        }
        // By this point the string uses '.' as its decimal point, so parsing uses the invariant
        // culture. A value the rules cannot resolve returns null rather than a guess.
        return decimal.TryParse(s, NumberStyles.Number, CultureInfo.InvariantCulture, out var wert) ? wert : null;
    }

    public static DateOnly? Datum(string? text)
    {
        if (string.IsNullOrWhiteSpace(text)) return null;
        var s = text.Trim();
        // Day-first formats come before "MM/dd/yyyy", so "03/04/2024" is read as 3 April. The US
        // form only matches when the first number cannot be a day-month, for example "12/31/2024".
        if (DateTime.TryParseExact(s, Datumsformate, De, DateTimeStyles.None, out var wert))
            return DateOnly.FromDateTime(wert);
        // Excel-Seriendatum.
        if (double.TryParse(s.Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out var serie)
            && serie is > 20_000 and < 80_000)
            return DateOnly.FromDateTime(DateTime.FromOADate(serie));
        // Unrecognized text stays null, and so does a serial number outside the accepted window.
        return null;
    }

    public static bool? JaNein(string? text)
    {
        var s = FeldKatalog.Normalisieren(text ?? "");
        // Single letters such as "x" and "j" count as yes, because checkbox-style exports mark a
        // flag that way. Any other non-empty text gives null, not false.
        return s is "" ? null
            : s is "ja" or "true" or "wahr" or "yes" or "aktiv" or "1" or "j" or "x" or "y" ? true
            : s is "nein" or "false" or "falsch" or "no" or "inaktiv" or "gesperrt" or "0" or "n" ? false
            : null;
    }

    /// <summary>
    /// Branche aus Stichwörtern der Bezeichnung; Presse und Medien gehen allen anderen vor.
    /// </summary>
    public static string? BrancheErkennen(string? text)
    {
        var n = FeldKatalog.Normalisieren(text ?? "");
        if (n is "") return null;
        // `ref` only hands the normalized text to the local function. Nothing in it writes to `n`.
        static bool Hat(string[] teile, ref string n) => teile.Any(n.Contains);
        // Press comes first, so "Schmuck Magazin" is filed as Presse, not Schmuckgestaltung. "tv"
        // only counts as a whole word because it is checked as the full value, a leading word or a
        // trailing word.
        if (Hat(["press", "news", "radio", "magazin", "zeitung", "journal", "redaktion", "verlag", "film", "freelance", "media", "medien"], ref n)
            || n is "tv" || n.StartsWith("tv ") || n.EndsWith(" tv")) return "Presse";
        if (Hat(["juwelier", "jeweler", "jeweller"], ref n)) return "Juwelier";
        if (Hat(["goldschmied", "silberschmied", "platinschmied", "goldsmith", "silversmith"], ref n)) return "Goldschmied";
        if (Hat(["uhrmacher", "uhren", "watchmaker"], ref n)) return "Uhrmacher";
        if (Hat(["hersteller", "manufaktur", "fabrik", "guss", "giesserei", "manufacturer"], ref n)) return "Hersteller";
        if (Hat(["edelstein", "gemstone"], ref n)) return "Edelsteine";
        if (Hat(["galerie", "gallery"], ref n)) return "Galerie";
        // This is the broadest group, so it comes after every more specific trade. "Juwelier
        // Atelier" is Juwelier.
        if (Hat(["schmuck", "jewellery", "jewelry", "unikat", "atelier", "design"], ref n)) return "Schmuckgestaltung";
        if (Hat(["verband", "association", "innung", "verein"], ref n)) return "Verband";
        return null;
    }

    public static Kundentyp? Typ(string? text)
    {
        var s = FeldKatalog.Normalisieren(text ?? "");
        if (s is "") return null;
        // Business words are checked first, so "Händler und Endkunden" counts as a business
        // customer. "end" is a plain substring and also matches inside other words.
        if (s.Contains("gewerb") || s.Contains("geschaeft") || s.Contains("firm") || s.Contains("haendler")
            || s.Contains("wiederverk") || s.Contains("b2b") || s.Contains("business") || s.Contains("grosskund")
            || s.Contains("unternehm"))
            return Kundentyp.Geschaeftskunde;
        if (s.Contains("privat") || s.Contains("end") || s.Contains("b2c") || s.Contains("verbrauch") || s.Contains("laden"))
            return Kundentyp.Endkunde;
        return null;
    }

    public static Zahlungsart? Zahlung(string? text)
    {
        var s = FeldKatalog.Normalisieren(text ?? "");
        if (s is "") return null;
        if (s.Contains("lastschrift") || s.Contains("einzug") || s.Contains("sepa") || s.Contains("abbuch"))
            return Zahlungsart.Lastschrift;
        if (s.Contains("vorkasse") || s.Contains("vorauskasse") || s.Contains("vorab"))
            return Zahlungsart.Vorauskasse;
        if (s.Contains("paypal"))
            return Zahlungsart.PayPal;
        // EC card is checked before cash, because "bar" also occurs inside words. The order of
        // these checks decides ties when a value names more than one method.
        if (s.StartsWith("ec") || s.Contains("karte") || s.Contains("girocard"))
            return Zahlungsart.EcKarte;
        if (s.Replace("zahlbar", "").Contains("bar"))
            return Zahlungsart.Bar;
        // Invoice and payment-term wording ("14 Tage", "Zahlungsziel") counts as bank transfer.
        // That is why this group comes last.
        if (s.Contains("ueberweis") || s.Contains("rechnung") || s.Contains("ziel") || s.Contains("tage"))
            return Zahlungsart.Ueberweisung;
        return null;
    }

    /// <summary>
    /// Wörter, die eine Funktion oder Abteilung statt eines Personennamens bezeichnen.
    /// </summary>
    private static readonly string[] Funktionen =
        ["manager", "managerin", "marketing", "vertrieb", "einkauf", "verkauf", "leitung", "leiter",
         "leiterin", "geschäftsführer", "geschäftsführerin", "geschäftsführung", "buchhaltung",
         "redaktion", "assistenz", "sekretariat", "team", "abteilung"];

    private static readonly string[] Namenspartikel =
        ["von", "van", "de", "der", "zu", "vom", "zum", "den", "di", "da", "le", "la", "ten", "ter"];

    /// <summary>
    /// Vor- und Nachname aus einer Namenszeile, sofern sie wie ein Mensch aussieht; Firmen,
    /// Funktionen und Tätigkeiten (»Schmuck Design«, »Stempel Service«) bleiben unerkannt.
    /// </summary>
    public static (string? Vorname, string? Nachname)? PersonErkennen(string? text)
    {
        var name = (text ?? "").Trim();
        // Only the first matching prefix is removed. The colon forms are listed before the bare
        // ones so that "Inhaber: Anna Weber" does not leave a colon behind.
        foreach (var präfix in new[] { "Inhaber:", "Inhaberin:", "Inhaber", "Inhaberin", "Inh.", "Herr", "Frau" })
            if (name.StartsWith(präfix + " ", StringComparison.OrdinalIgnoreCase))
            {
                name = name[(präfix.Length + 1)..].Trim();
                break;
            }
        // Digits, '&', punctuation and '@' mark addresses, companies or e-mails. A comma-separated
        // "Nachname, Vorname" is therefore never recognized here.
        if (name == "" || name.Any(c =>
            char.IsDigit(c) || c is '&' or '(' or '+' or ',' or '.' or '/' or '@') || SiehtAusWieFirma(name)) return null;

        var teile = name.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        // Two to four words: a single word cannot be split into first name and surname, and longer
        // lines are treated as descriptions.
        if (teile.Length is < 2 or > 4) return null;
        // Ein Mensch beginnt mit einem bekannten Vornamen: »Schmuck Design«, »Zier Halterungen«,
        // »Stempel Service« sind Firmen/Tätigkeiten.
        if (!Vornamen.IstVorname(teile[0])) return null;
        // Apart from particles like "von", every word must start with a capital letter. This
        // filters out lower-case descriptive lines.
        if (teile.Any(x => !Namenspartikel.Contains(x.ToLowerInvariant()) && !char.IsUpper(x[0]))) return null;
        if (teile.Any(x => Funktionen.Contains(x.ToLowerInvariant()))) return null;
        var (vorname, nachname) = NameZerlegen(string.Join(' ', teile));
        // A surname that is itself a trade keyword ("Anna Schmuck") rejects the whole line as a
        // business name.
        return BrancheErkennen(nachname) is null ? (vorname, nachname) : null;
    }

    /// <summary>Rechtsform oder Geschäftswort im Namen.</summary>
    public static bool SiehtAusWieFirma(string name)
        => FirmenMuster().IsMatch(name);

    /// <summary>
    /// The `\b` anchors keep short legal forms such as "AG" and "SE" from matching inside ordinary
    /// words.
    /// </summary>
    [GeneratedRegex(@"\b(GmbH|AG|KG|OHG|GbR|UG|e\.\s?K\.|e\.\s?V\.|mbH|Ltd|Inc|SE|& Co|Co\.|Werkstatt|Handel|Betrieb|Verwaltung|Stadt|Gemeinde|Bau|Service|Studio|Atelier|Praxis|Kanzlei|Hotel|Restaurant)\b",
        RegexOptions.IgnoreCase)]
    private static partial Regex FirmenMuster();

    /// <summary>
    /// Mit Komma steht der Nachname zuerst. Ohne Komma steht der Nachname hinten — das letzte Wort,
    /// davorstehende Partikel wie »von der« mitgezählt; mindestens ein Vorname bleibt.
    /// </summary>
    public static (string Vorname, string Nachname) NameZerlegen(string name)
    {
        var teile = name.Trim();
        if (teile.Contains(','))
        {
            // Only the first comma splits the name; anything after it stays in the first-name
            // part.
            var mitKomma = teile.Split(',', 2, StringSplitOptions.TrimEntries);
            return (mitKomma[1], mitKomma[0]);
        }

        var alles = teile.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        // A single word, or an empty string, becomes a surname with an empty first name.
        if (alles.Length <= 1) return ("", teile);
        var start = alles.Length - 1;
        // `start > 1` keeps at least one word as the first name: "Karl von der Heide" → ("Karl",
        // "von der Heide"). This particle list is shorter than Namenspartikel.
        while (start > 1 && alles[start - 1].ToLowerInvariant() is "von" or "vom" or "van" or "der" or "den" or "zum"
            or "de" or "le" or "zu" or "di" or "da") start--;
        return (string.Join(' ', alles[..start]), string.Join(' ', alles[start..]));
    }

    /// <summary>
    /// »33334 Gütersloh« und »DE-48165 Münster« in PLZ und Ort zerlegen; ein Länderpräfix fällt weg,
    /// ohne erkennbare PLZ ist der ganze Text der Ort.
    /// </summary>
    public static (string Plz, string Ort) PlzOrtZerlegen(string text)
    {
        var m = PlzOrtMuster().Match(text.Trim());
        // Group 1, the country prefix, is dropped. Only uppercase one- or two-letter prefixes
        // match, so "de-48165 Münster" becomes an all-town value with no postcode.
        return m.Success ? (m.Groups[2].Value, m.Groups[3].Value.Trim()) : ("", text.Trim());
    }

    [GeneratedRegex(@"^(?:([A-Z]{1,2})\s*-\s*)?(\d{4,5})\s+(.+)$")]
    private static partial Regex PlzOrtMuster();

    /// <summary>
    /// Ländercode aus deutschen und englischen Schreibweisen; ein leerer Wert gilt als DE.
    /// </summary>
    public static string Land(string text)
    {
        // Superscript digits are turned into plain digits so that "m²"-style typing matches. This
        // step also runs for country values.
        var lc = FeldKatalog.Normalisieren((text ?? "").Replace('²', '2').Replace('³', '3'));
        return lc switch
        {
            "de" or "deu" or "brd" or "deutschland" or "germany" or "d" or "" => "DE",
            "at" or "aut" or "oesterreich" or "austria" or "a" => "AT",
            "ch" or "che" or "switzerland" or "schweiz" => "CH",
            "nl" or "niederlande" or "netherlands" or "holland" => "NL",
            "fr" or "frankreich" or "france" or "f" => "FR",
            "it" or "italien" or "italy" or "i" => "IT",
            "be" or "belgien" or "belgium" or "b" => "BE",
            "lu" or "luxembourg" or "luxemburg" or "l" => "LU",
            "dk" or "denmark" or "daenemark" => "DK",
            "pl" or "poland" or "polen" => "PL",
            "cz" or "tschechien" => "CZ",
            "uk" or "gb" or "england" or "grossbritannien" or "unitedkingdom" => "GB",
            "us" or "usa" or "vereinigtestaaten" => "US",
            "es" or "spanien" or "spain" or "e" => "ES",
            "hu" or "hungary" or "ungarn" or "h" => "HU",
            "se" or "sweden" or "schweden" or "s" => "SE",
            "pt" or "portugal" or "p" => "PT",
            "jp" or "japan" or "j" => "JP",
            "au" or "aus" or "australien" or "australia" => "AU",
            _ => lc.Length == 2 ? lc.ToUpperInvariant() : text.Trim(),
        };
    }

    /// <summary>Einheiten: deutsche Schreibweisen (»Stück«, »Paket«, »Gramm«) gleichbedeutend.</summary>
    public static string Einheit(string text)
    {
        var lc = FeldKatalog.Normalisieren((text ?? "").Replace('²', '2').Replace('³', '3'));
        return lc switch
        {
            "" => "Stk",
            "st" or "stk" or "stck" or "stueck" or "pc" or "pcs" or "pce" or "piece" or "c62" or "h87" or "ea" => "Stk",
            "m" or "meter" or "mtr" => "m",
            "lm" or "lfm" or "lfdm" or "laufmeter" => "lfm",
            "qm" or "m2" or "mtk" or "quadratmeter" => "m²",
            "cbm" or "m3" or "mtq" or "kubikmeter" => "m³",
            "l" or "ltr" or "liter" or "litre" => "l",
            "kg" or "kilogramm" or "kgm" => "kg",
            "t" or "to" or "tonne" or "tonnen" or "tne" => "t",
            "g" or "gramm" or "grm" => "g",
            "ct" or "kt" or "karat" => "ct",
            "h" or "std" or "stunde" or "stunden" or "hur" => "Std",
            "min" or "min." or "minute" or "minuten" => "Min",
            "pauschal" or "psch" or "pausch" or "ls" => "pauschal",
            "pa" or "paar" or "pr" => "Paar",
            "pak" or "pck" or "paket" or "pkg" or "pk" or "pa1" => "Pak",
            "ve" or "gebinde" or "geb" or "dose" or "eimer" => "Gebinde",
            _ => text.Trim(),
        };
    }
}
