using System.Globalization;
using System.Text;
using BrataZa.Core.Dienste;
using BrataZa.Core.Modelle;

namespace BrataZa.Core.Druck;

/// <summary>
/// Etikettendruck für Thermotransferdrucker (ZPL, 300 dpi). Jede Rolle ist ein Etikettenschlag
/// aus frei verschiebbaren Feldern (Schrift, Strichcode, Logo, Firmenname); das Programm setzt
/// sie aus den Artikeldaten ein. Neuen Etikettenschlag anlegen: ein zusätzlicher Eintrag
/// in <see cref="Layouts"/>.
/// </summary>
public static class Etiketten
{
    /// <summary>
    /// 300 dots per inch divided by 25.4 mm per inch. All layout coordinates below are in printer
    /// dots; 1 mm is about 11.8 dots.
    /// </summary>
    public const double PunkteJeMm = 11.811023622047244; // 300 dpi

    private static readonly CultureInfo De = CultureInfo.GetCultureInfo("de-DE");

    public static readonly EtikettLayout Faltetikett = new()
    {
        Schluessel = "falt",
        Name = "Faltetikett Schmuck (28 × 20 mm)",
        Breite = 709,
        Hoehe = 236,
        Flaeche = (216, 0, 330, 236),
        Felder =
        [
            new("zeile1", "Zeile 1", 230, 132, 22, 19, 230, "", false),
            new("zeile2", "Zeile 2", 230, 154, 22, 19, 230, "", false),
            new("zeile3", "Zeile 3", 230, 176, 22, 19, 230, "", false),
            new("preis", "Preis", 230, 199, 32, 28, 230, "", false),
        ],
        Logo = (224, 11, 246, 97),
        LogoMitName = (230, 11, 100, 97),
        LogoGedreht = true,
        // Der Name steht in bis zu drei Zeilen neben dem Logo.
        NamensZeilen = [(338, 76, 202, 22), (338, 50, 202, 22), (338, 24, 202, 22)],
        Linien = [118],
        Automatisch = (a, k) =>
        {
            // For example, "Ring Silber 925 mit Zirkonia" with a limit of 21 gives "Ring Silber
            // 925 mit" and "Zirkonia".
            var (zeile1, rest) = Umbrechen(a.Bezeichnung, 21);
            return new()
            {
                ["zeile1"] = zeile1,
                ["zeile2"] = rest,
                ["zeile3"] = a.Artikelnummer,
                ["preis"] = Preis(a, k),
            };
        },
    };

    public static readonly EtikettLayout Steinetikett = new()
    {
        Schluessel = "stein",
        Name = "Steinetikett (51 × 28 mm)",
        Breite = 709,
        Hoehe = 331,
        HomeX = 74,
        HomeY = 14,
        Flaeche = (0, 0, 572, 331),
        Felder =
        [
            new("stein", "Steinart", 317, 10, 36, 36, 249, "", false, "Steinart:", 207, 24),
            new("farbe", "Farbe", 317, 56, 23, 23, 249, "", false, "Farbe:", 207),
            new("form", "Form", 317, 83, 23, 23, 249, "", false, "Form:", 207),
            new("schliff", "Schliffdesigner", 317, 110, 23, 23, 249, "", false, "Designer:", 207),
            new("schleifer", "Schleifer", 317, 137, 23, 23, 249, "", false, "Schleifer:", 207),
            new("masse", "Maße", 317, 164, 23, 23, 249, "", false, "Maße:", 207),
            new("gewicht", "Gewicht", 317, 191, 23, 23, 249, "", false, "Gewicht:", 207),
            new("lieferant", "Lieferant", 317, 218, 23, 23, 249, "", false, "Lieferant:", 207),
            new("preis", "Preis", 16, 270, 36, 36, 280, "", false),
        ],
        Barcode = new(300, 252, 266, 34, 290, 20),
        Logo = (6, 10, 192, 230),
        LogoMitName = (6, 10, 192, 200), // Platz für den Namen unter dem Logo
        Firmenname = (6, 214, 192, 22),
        Automatisch = (a, k) => new()
        {
            ["stein"] = a.Bezeichnung.Trim(),
            ["farbe"] = "",
            ["form"] = "",
            ["schliff"] = "",
            ["schleifer"] = "",
            ["masse"] = "",
            ["gewicht"] = Edelstein.Gewicht(a.Karat),
            ["lieferant"] = k.Lieferant,
            ["preis"] = Preis(a, k),
        },
    };

    /// <summary>
    /// Faltetikett mit Barcode: derselbe Schlag wie das Faltetikett Schmuck, ohne Firmenname,
    /// mit einem Barcode-Feld neben dem Logo und einem breiten Ersatzfeld für lange Codes.
    /// </summary>
    public static readonly EtikettLayout FaltetikettBarcode = new()
    {
        Schluessel = "falt-bc",
        Name = "Faltetikett Schmuck mit Barcode (28 × 20 mm)",
        Breite = 709,
        Hoehe = 236,
        Flaeche = (216, 0, 330, 236),
        Felder = Faltetikett.Felder,
        Logo = (230, 11, 100, 97),
        LogoMitName = (230, 11, 100, 97),
        LogoGedreht = true,
        LogoWie = "falt",
        OhneFirmenname = true,
        Linien = [118],
        Barcode = new(338, 46, 202, 60, 16, 22, true, Breit: (226, 46, 314, 60)),
        Automatisch = (a, k) =>
        {
            var t = Zeilen(a.Bezeichnung, 21, 3);
            return new()
            {
                ["zeile1"] = t[0],
                ["zeile2"] = t[1],
                ["zeile3"] = t[2],
                ["preis"] = Preis(a, k),
            };
        },
    };

    /// <summary>
    /// Faltetikett mit Barcode, 32 × 20 mm (Rolle eXtra4 45 2032).
    /// </summary>
    public static readonly EtikettLayout Faltetikett32 = new()
    {
        Schluessel = "falt32",
        Name = "Faltetikett mit Barcode (32 × 20 mm)",
        Hinweis = "eXtra4 45 2032",
        Breite = 709,
        Hoehe = 236,
        HomeX = 147,
        HomeY = 12,
        Flaeche = (0, 0, 378, 236),
        Felder =
        [
            new("oben", "Oben", 76, 76, 24, 24, 229, "", false),
            new("zeile1", "Unten 1", 76, 120, 24, 24, 229, "", false),
            new("zeile2", "Unten 2", 76, 148, 24, 24, 229, "", false),
            new("preis", "Preis", 76, 178, 40, 40, 229, "", false),
        ],
        OhneFirmenname = true,
        Linien = [118],
        Barcode = new(64, 0, 240, 40, 48, 22),
        Automatisch = (a, k) =>
        {
            var t = Zeilen(a.Bezeichnung, 18, 2);
            return new()
            {
                ["oben"] = "",
                ["zeile1"] = t[0],
                ["zeile2"] = t[1],
                ["preis"] = Preis(a, k),
            };
        },
    };

    /// <summary>
    /// Schlaufenetikett 72 × 10 mm (Rolle eXtra4 44 1072): links der Barcode mit zwei Zeilen
    /// darunter, rechts die Bezeichnung in zwei Zeilen und der Preis; ohne Firmenname.
    /// </summary>
    public static readonly EtikettLayout Schlaufenetikett = new()
    {
        Schluessel = "schlaufe",
        Name = "Schlaufenetikett mit Barcode (72 × 10 mm)",
        Hinweis = "eXtra4 44 1072",
        Breite = 1000,
        Hoehe = 118,
        HomeX = 57,
        HomeY = 6,
        Flaeche = (0, 0, 850, 118),
        Felder =
        [
            new("links1", "Links 1", 14, 56, 20, 20, 241, "", false),
            new("links2", "Links 2", 14, 78, 20, 20, 241, "", false),
            new("zeile1", "Rechts 1", 295, 2, 22, 22, 241, "", false),
            new("zeile2", "Rechts 2", 295, 30, 22, 22, 241, "", false),
            new("preis", "Preis", 295, 62, 36, 36, 241, "", false),
        ],
        OhneFirmenname = true,
        Linien = [],
        Barcode = new(14, 0, 241, 32, 34, 18),
        Automatisch = (a, k) =>
        {
            var t = Zeilen(a.Bezeichnung, 20, 2);
            return new()
            {
                ["links1"] = "",
                ["links2"] = "",
                ["zeile1"] = t[0],
                ["zeile2"] = t[1],
                ["preis"] = Preis(a, k),
            };
        },
    };

    /// <summary>
    /// Schlaufenetikett lang, 82 × 10 mm (Rolle eXtra4 44 1082): gedrehter Barcode mit der
    /// Bezeichnung darunter, rechts eine Beschreibungszeile, der Kurzname und der Ladenpreis.
    /// </summary>
    public static readonly EtikettLayout Schlaufenetikett82 = new()
    {
        Schluessel = "schlaufe82",
        Name = "Schlaufenetikett lang mit Barcode (82 × 10 mm)",
        Hinweis = "eXtra4 44 1082",
        Breite = 1063,
        Hoehe = 118,
        HomeX = 35,
        HomeY = 2,
        Flaeche = (0, 0, 968, 118),
        Felder =
        [
            new("links1", "Links 1", 460, 53, 21, 21, 246, "", false),
            new("links2", "Links 2", 460, 75, 21, 21, 246, "", false),
            new("zeile1", "Rechts 1", 732, 3, 21, 21, 236, "", false),
            new("zeile2", "Rechts 2", 732, 32, 24, 24, 236, "", false),
            new("preis", "Preis", 732, 60, 36, 36, 236, "", false),
        ],
        OhneFirmenname = true,
        Linien = [],
        Barcode = new(460, 0, 246, 30, 31, 20, Gedreht: true),
        Automatisch = (a, k) =>
        {
            var o = a.Beschreibung.Replace("\r", "").Split('\n')
                .Select(x => x.Trim()).Where(x => x != "").ToList();
            // Bezeichnung and the first description line are used side by side only when both fit
            // in 19 characters. Otherwise the Bezeichnung alone is wrapped onto both lines.
            var t = o.Count > 0 && o[0].Length <= 19 && a.Bezeichnung.Trim().Length <= 19
                ? new[] { a.Bezeichnung.Trim(), o[0] } // Bezeichnung und erste Beschreibungszeile passen je in eine Zeile
                : Zeilen(a.Bezeichnung, 19, 2);
            // The second description line appears only when the first one was actually used in
            // links2 and the second fits in 18 characters.
            var c = o.Count > 1 && t[1] == o[0] && o[1].Length <= 18 ? o[1] : "";
            return new()
            {
                ["links1"] = t[0],
                ["links2"] = t[1],
                ["zeile1"] = c,
                ["zeile2"] = Kurzname(k.Einstellungen, 16),
                ["preis"] = PreisLaden(a, k),
            };
        },
    };

    /// <summary>Alle Etikettenschläge.</summary>
    public static IReadOnlyList<EtikettLayout> Layouts { get; } =
        [Faltetikett, FaltetikettBarcode, Faltetikett32, Schlaufenetikett, Schlaufenetikett82, Steinetikett];

    /// <summary>
    /// Any unknown or empty key falls back to the Faltetikett, so a layout name stored on an item
    /// never causes an error.
    /// </summary>
    public static EtikettLayout Layout(string schluessel) =>
        Layouts.FirstOrDefault(l => l.Schluessel == schluessel) ?? Faltetikett;

    /// <summary>Artikeleigener Schlag vor dem aus den Einstellungen.</summary>
    public static EtikettLayout LayoutFuer(Artikel a, Einstellungen e) =>
        Layout(a.EtikettLayout != "" ? a.EtikettLayout : e.EtikettStandardLayout);

    /// <summary>Artikeleigene Preisart vor der aus den Einstellungen.</summary>
    public static bool Endkunde(Artikel a, Einstellungen e) =>
        a.EtikettPreis switch { "VK" => true, "GK" => false, _ => e.EtikettPreisEndkunde };

    // ── Etikettenwerte ──

    public static string Preis(Artikel a, EtikettKontext k)
    {
        var wert = k.Endkunde
            ? PreisRechner.EndkundenpreisBrutto(a, k.Einstellungen)
            : a.PreisGeschaeftskunde;
        if (wert <= 0) return "";
        // Whole amounts are shown without decimals. For example, 120 gives "VK 120€" and 12.5
        // gives "VK 12,50€". Zero or negative prices leave the field empty.
        var zahl = wert == Math.Round(wert) ? wert.ToString("0", De) : wert.ToString("0.00", De);
        return (k.Endkunde ? "VK" : "GK") + " " + zahl + "€";
    }

    /// <summary>
    /// Preis im Ladenformat: Endkundenpreise ohne Vorwort, Geschäftskundenpreise mit „GK“;
    /// ganze Beträge mit „,-“.
    /// </summary>
    public static string PreisLaden(Artikel a, EtikettKontext k)
    {
        var wert = k.Endkunde
            ? PreisRechner.EndkundenpreisBrutto(a, k.Einstellungen)
            : a.PreisGeschaeftskunde;
        if (wert <= 0) return "";
        // Uses German grouping. For example, 1250 gives "1.250,- €" and 89.9 gives "89,90 €".
        var zahl = wert == Math.Round(wert) ? wert.ToString("#,##0", De) + ",-" : wert.ToString("#,##0.00", De);
        return (k.Endkunde ? "" : "GK ") + zahl + " €";
    }

    /// <summary>Text am letzten Leerzeichen vor dem Zeilenende umbrechen.</summary>
    public static (string Zeile, string Uebrig) Umbrechen(string text, int zeichen)
    {
        // Collapses all runs of whitespace, including line breaks, into single spaces before
        // measuring the length.
        text = string.Join(' ', text.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries));
        if (text.Length <= zeichen) return (text, "");
        // The search runs backward from index zeichen, so a space exactly there still lets the
        // first line use the full zeichen characters. A result of 0 or -1 means no usable space,
        // so the text is cut hard after zeichen characters.
        int umbruch = text.LastIndexOf(' ', zeichen);
        return umbruch <= 0
            ? (text[..zeichen], text[zeichen..].Trim())
            : (text[..umbruch], text[(umbruch + 1)..]);
    }

    /// <summary>
    /// Der Name auf den Etiketten: der Kurzname aus den Einstellungen, sonst der (lange)
    /// Firmenname in einer Zeile.
    /// </summary>
    public static string Kurzname(Einstellungen e, int zeichen) =>
        e.EtikettKurzname.Trim() != ""
            ? e.EtikettKurzname.Trim()
            : FirmennameEinzeilig(e.EtikettFirmenname, zeichen);

    /// <summary>
    /// Der Name für ein Etikett: bei Namenszeilen des Schlags der Firmenname, sonst der Kurzname
    /// aus den Einstellungen, ohne Kurzname der Firmenname.
    /// </summary>
    public static string NameFuer(EtikettLayout l, Einstellungen e) =>
        l.NamensZeilen.Count > 0 || e.EtikettKurzname.Trim() == ""
            ? e.EtikettFirmenname
            : e.EtikettKurzname.Trim();

    /// <summary>
    /// Der Firmenname einzeilig: Zeilenumbrüche werden zu Leerzeichen; ist er dann länger
    /// als <paramref name="zeichen"/>, bleibt er leer.
    /// </summary>
    public static string FirmennameEinzeilig(string name, int zeichen)
    {
        var linien = name.Split(['\r', '\n'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        var text = string.Join(" ", linien);
        // A name that is too long is dropped entirely rather than cut, so the label never shows a
        // truncated company name.
        return text.Length > zeichen ? "" : text;
    }

    /// <summary>Text in Zeilen umbrechen — pro Zeile <paramref name="zeichen"/>, die letzte nimmt den Rest.</summary>
    public static string[] Zeilen(string text, int zeichen, int anzahl)
    {
        var zeilen = new string[anzahl];
        var rest = text;
        for (int i = 0; i < anzahl; i++)
        {
            // The last line only has its whitespace collapsed and is not shortened, so it can be
            // longer than zeichen.
            if (i == anzahl - 1) { zeilen[i] = string.Join(' ', rest.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries)); break; }
            (zeilen[i], rest) = Umbrechen(rest, zeichen);
        }
        return zeilen;
    }

    // ── Texte je Etikett des Artikels: von Hand gesetzte Felder vor der Schablone.
    // Sie liegen als Zeilen „SCHLUESSEL.feld=Wert" unter EtikettTexte ──

    /// <summary>Die von Hand gesetzten Texte des Artikels: Feldschlüssel → Text.</summary>
    public static Dictionary<string, string> Ueberschrieben(Artikel a)
    {
        var r = new Dictionary<string, string>();
        foreach (var z in a.EtikettTexte.Split('\n'))
        {
            var i = z.IndexOf('=');
            // Splits at the first '=', so a value may itself contain '='. Lines without a key are
            // skipped, and if a key appears twice, the later line wins.
            if (i > 0) r[z[..i]] = z[(i + 1)..].TrimEnd('\r');
        }
        return r;
    }

    /// <summary>Setzt <paramref name="text"/> in das Feld des Etiketts; null stellt die Schablone wieder her.</summary>
    public static void Ueberschreiben(Artikel a, EtikettLayout l, string feld, string? text)
    {
        var r = Ueberschrieben(a);
        var schluessel = l.Schluessel + "." + feld;
        if (text == null) r.Remove(schluessel);
        else r[schluessel] = text.Replace("\r", "").Replace('\n', ' ');
        // Sorting by key in ordinal order keeps the stored text identical for the same set of
        // overrides.
        a.EtikettTexte = string.Join("\n", r.OrderBy(p => p.Key, StringComparer.Ordinal)
            .Select(p => p.Key + "=" + p.Value));
    }

    /// <summary>Die Texte eines Artikels auf einem Etikett: Schablone, von Hand gesetzte gewinnen.</summary>
    public static Dictionary<string, string> Texte(Artikel a, EtikettLayout l, EtikettKontext k)
    {
        var auto = l.Automatisch(a, k);
        var hand = Ueberschrieben(a);
        // Only fields of the layout appear in the result. A hand-set value wins even when it is
        // empty, so a field can be blanked on purpose.
        return l.Felder.ToDictionary(f => f.Schluessel,
            f => hand.TryGetValue(l.Schluessel + "." + f.Schluessel, out var von) ? von
                : auto.GetValueOrDefault(f.Schluessel, ""));
    }

    // ── Strichcode auf dem Etikett ──

    /// <summary>
    /// Das Barcode-Feld zum Code: das normale, wenn der Code hineinpasst, sonst das breite
    /// (Breit = true); null ohne Barcode-Feld oder wenn der Code in keines passt.
    /// </summary>
    public static ((int X, int Y, int B, int H) Feld, bool Breit)? BarcodeFeld(EtikettLayout l, EtikettCode code)
    {
        var b = l.Barcode;
        if (b == null) return null;
        var breite = Strichcode.Platzbedarf(code, b.H);
        // The normal field is tried first, and the wide field only when the code is too wide for
        // the normal one.
        if (breite <= b.B) return ((b.X, b.Y, b.B, b.H), false);
        if (b.Breit is { } br && breite <= br.B) return (br, true);
        return null;
    }

    /// <summary>
    /// Hinweis in der Vorschau: ohne Code der angegebene Grund, bei einem Code, der in kein
    /// Feld passt, ein Satz dazu.
    /// </summary>
    public static string? BarcodeHinweis(EtikettLayout l, EtikettCode? code, string grund)
    {
        if (l.Barcode == null) return null;
        if (code == null) return grund;
        return BarcodeFeld(l, code) == null
            ? "Die Artikelnummer ist zu lang für den Barcode auf diesem Etikett."
            : null;
    }

    // ── Aufbau und Ausgabe ──

    /// <summary>
    /// Die Elemente des fertigen Etiketts — `code` setzt den Strichcode, wo die Schablone
    /// ihn vorsieht (stillschweigend nicht, wo er in kein Feld passt).
    /// </summary>
    public static List<EtikettElement> Elemente(EtikettLayout l, IReadOnlyDictionary<string, string> texte,
        bool mitLogo, string firmenname, EtikettCode? code = null)
    {
        var r = new List<EtikettElement>();
        // Layouts marked OhneFirmenname never print the name, whatever is passed in.
        firmenname = l.OhneFirmenname ? "" : firmenname.Trim();

        // Erst der Strichcode; liegt er im breiten Feld, weicht das Logo.
        if (code != null && l.Barcode is { } bcFeld && BarcodeFeld(l, code) is ((var bx, var by, var bb, var bh), var breit))
        {
            var bild = Strichcode.Bild(code, bcFeld.H);
            if (bild != null)
            {
                if (bcFeld.Gedreht) bild = Gedreht(bild);
                // A left-aligned barcode sits 10 dots in from the field edge. Otherwise it is
                // centred horizontally within the field.
                var x = bcFeld.Links ? bx + 10 : bx + (bb - bild.Breite) / 2;
                var y = by + (bh - bild.Hoehe) / 2;
                r.Add(new EtikettStrichcode(x, y, bild, code, bcFeld.Gedreht));
                r.Add(new EtikettText(bcFeld.Links ? x : bx, bcFeld.TextY, bcFeld.TextHoehe,
                    bcFeld.TextHoehe * 4 / 5, bcFeld.Gedreht, code.Inhalt, bcFeld.Links ? 0 : bb));
                // A barcode placed in the wide field overlaps the logo area, so the logo is left
                // out.
                if (breit) mitLogo = false;
            }
        }

        // Checked after the barcode step so that a wide barcode's decision is kept.
        mitLogo &= l.Logo.B > 0; // ein Etikettenschlag ohne Logofeld bekommt kein Logo

        // Leere Zeilen des Namens fallen weg
        var namensZeilen = firmenname.Split('\n').Select(z => z.Trim()).Where(z => z != "").ToList();
        if (mitLogo)
        {
            var (logoX, logoY, logoB, logoH) = firmenname != "" ? l.LogoMitName : l.Logo;
            r.Add(new EtikettBild(logoX, logoY, logoB, logoH, l.LogoGedreht, l.NamensZeilen.Count > 0 && firmenname != ""));
        }

        // Mit Namenszeilen: je Zeile des Namens eine Zeile des Schlags; sonst der Name einzeilig.
        if (firmenname != "" && l.NamensZeilen.Count > 0)
        {
            // Name lines beyond the layout's line count are dropped.
            for (int i = 0; i < Math.Min(namensZeilen.Count, l.NamensZeilen.Count); i++)
            {
                var (x, y, b, h) = l.NamensZeilen[i];
                // ohne Logo rücken die Zeilen an den Anfang des Logofelds
                if (!mitLogo) { b += x - l.LogoMitName.X; x = l.LogoMitName.X; }
                r.Add(new EtikettText(x, y, h, h * 4 / 5, l.LogoGedreht, namensZeilen[i], 0));
            }
        }
        else if (firmenname != "")
        {
            firmenname = string.Join(" ", namensZeilen);
            var (x, y, b, h) = mitLogo
                ? l.Firmenname // der Name unter dem Logo
                : (l.Logo.X, l.Logo.Y + (l.Logo.H - l.Firmenname.H) / 2, l.Logo.B, l.Firmenname.H);
            r.Add(new EtikettText(x, y, h, h * 4 / 5, l.LogoGedreht, firmenname, b));
        }

        foreach (var f in l.Felder)
        {
            if (f.Beschriftung != "")
            {
                // Beschriftung in eigener Größe, wenn angegeben, sonst in der des Feldes
                var bhoehe = f.BeschriftungHoehe > 0 ? f.BeschriftungHoehe : f.Hoehe;
                // With its own caption height, the font width equals the height.
                var bbreite = f.BeschriftungHoehe > 0 ? bhoehe : f.Breite;
                // Moves a smaller caption down so it shares the baseline with the field text. For
                // example, a field 36 dots high with a 24-dot caption shifts it by (36 − 24) × 4 /
                // 5 = 9 dots.
                r.Add(new EtikettText(f.BeschriftungX, f.Y + (f.Hoehe - bhoehe) * 4 / 5, bhoehe, bbreite,
                    f.Gedreht, f.Beschriftung, 0));
            }
            // Whitespace-only texts count as empty and print nothing. The Praefix is then skipped
            // as well.
            var text = texte.GetValueOrDefault(f.Schluessel, "").Trim();
            if (text != "")
                r.Add(new EtikettText(f.X, f.Y, f.Hoehe, f.Breite, f.Gedreht, f.Praefix + text, 0));
        }
        return r;
    }

    /// <summary>
    /// Testetikett: Rahmen an den Rändern der Druckfläche, die Trennlinien, die Felder
    /// und das Barcode-Feld.
    /// </summary>
    public static List<EtikettElement> Testelemente(EtikettLayout l)
    {
        var (fx, fy, fb, fh) = l.Flaeche;
        var r = new List<EtikettElement>
        {
            new EtikettRahmen(fx + 4, fy + 4, fb - 8, fh - 8, 3),
        };
        foreach (var linie in l.Linien)
            r.Add(new EtikettRahmen(fx + 4, linie - 1, fb - 8, 2, 2)); // Trennlinie
        foreach (var f in l.Felder)
            r.Add(new EtikettRahmen(f.X, f.Y, Math.Min(f.MaxBreite, 120), f.Hoehe, 1));
        if (l.Barcode is { } bc) r.Add(new EtikettRahmen(bc.X, bc.Y, bc.B, bc.H, 1));
        r.Add(new EtikettText(fx + 16, fy + fh - 40, 22, 19, false, "Test " + l.Name, 0));
        return r;
    }

    /// <summary>Versatz eines Layouts aus <see cref="Einstellungen.EtikettVersatz"/>.</summary>
    public static (double X, double Y) Versatz(Einstellungen e, string layout)
    {
        foreach (var zeile in e.EtikettVersatz.Split('\n'))
        {
            var teile = zeile.Trim().Split('=');
            // Needs exactly one '=' and an exact key. Lines with a different key or a malformed
            // entry are skipped, and the result is (0, 0).
            if (teile.Length != 2 || teile[0] != layout) continue;
            var p = teile[1].Split(';');
            if (p.Length == 2 && double.TryParse(p[0], NumberStyles.Float, De, out var x)
                && double.TryParse(p[1], NumberStyles.Float, De, out var y)) return (x, y);
        }
        return (0, 0);
    }

    public static void VersatzSetzen(Einstellungen e, string layout, double x, double y)
    {
        var zeilen = e.EtikettVersatz.Split('\n', StringSplitOptions.RemoveEmptyEntries).ToList();
        // Matching with the trailing '=' ensures that removing "falt" leaves "falt-bc" and
        // "falt32" untouched.
        zeilen.RemoveAll(z => z.StartsWith(layout + "="));
        // An offset of 0;0 is not stored, because a missing line already reads as (0, 0). Values
        // are written with a German decimal comma so that Versatz can read them back.
        if (x != 0 || y != 0) zeilen.Add($"{layout}={x.ToString("0.0", De)};{y.ToString("0.0", De)}");
        e.EtikettVersatz = string.Join("\n", zeilen);
    }

    /// <summary>Die ZPL-Fassung eines fertigen Etiketts; der Versatz verschiebt das ganze Bild.</summary>
    public static string Zpl(EtikettLayout l, IEnumerable<EtikettElement> elemente, Monobild? logo,
        (double X, double Y) versatzMm, int anzahl, int druckstaerke = 0)
    {
        // Converts the offset from millimetres to dots and rounds it. For example, 1.5 mm becomes
        // 17.7 dots, which rounds to 18.
        int dx = (int)Math.Round(versatzMm.X * PunkteJeMm), dy = (int)Math.Round(versatzMm.Y * PunkteJeMm);
        // Clamps each coordinate at 0, so a negative offset pushes elements against the edge
        // rather than producing a negative ^FO position.
        static string Fo(int x, int y, int dx, int dy) => $"^FO{Math.Max(0, x + dx)},{Math.Max(0, y + dy)}";
        var sb = new StringBuilder();
        // ^CI28 switches the printer to UTF-8, so umlauts and the € sign in field text print as
        // written.
        sb.Append($"^XA\n^CI28\n^PW{l.Breite}\n^LL{l.Hoehe}\n^LH{l.HomeX},{l.HomeY}\n");
        // The user setting from -10 to 10 is scaled by 3, so a setting of 4 gives ^MD12. A setting
        // of 0 sends no ^MD, which leaves the printer's own darkness unchanged.
        if (druckstaerke != 0) sb.Append($"^MD{Math.Clamp(druckstaerke, -10, 10) * 3}\n");
        foreach (var e in elemente)
        {
            switch (e)
            {
                case EtikettText t:
                    sb.Append(Fo(t.X, t.Y, dx, dy)).Append($"^A0{(t.Gedreht ? 'I' : 'N')},{t.Hoehe},{t.Breite}");
                    if (t.BlockBreite > 0) sb.Append($"^FB{t.BlockBreite},1,0,C");
                    sb.Append("^FD").Append(Maskieren(t.Text)).Append("^FS\n");
                    break;
                // Without a logo image, an EtikettBild matches no case and prints nothing.
                case EtikettBild b when logo != null:
                    int bx = b.Links ? b.X : b.X + (b.B - logo.Breite) / 2;
                    int by = b.Y + (b.H - logo.Hoehe) / 2;
                    sb.Append(Fo(bx, by, dx, dy)).Append(Grafik(b.Gedreht ? Gedreht(logo) : logo)).Append("^FS\n");
                    break;
                // Only a strichcode that carries its Code is sent as a native printer barcode. The
                // b3 case below covers one without a Code by sending its image as a bitmap.
                case EtikettStrichcode b2 when b2.Code != null:
                    var due = b2.Gedreht ? 'I' : 'N';
                    string einst;
                    switch (b2.Code.Art)
                    {
                        case "ean13": einst = $"^BY{2}^BE{due},{b2.Bild.Hoehe},N,N"; break;
                        // If no matrix size is known, this falls back to the Code 128 branch.
                        case "datamatrix" when Strichcode.MatrixGroesse(b2.Code) is { } mg and > 0:
                            // The module size is the rendered image width divided by the symbol
                            // size in modules. For example, a 120-dot image of a 20 × 20 matrix
                            // gives 6 dots per module.
                            einst = $"^BX{due},{b2.Bild.Breite / mg},200,{mg},{mg}"; break;
                        default: einst = $"^BY{2}^BC{due},{b2.Bild.Hoehe},N,N,N,A"; break;
                    }
                    // For EAN-13, only the first 12 digits are sent, and the printer adds the
                    // check digit itself. This assumes the content has at least 12 characters,
                    // otherwise the range throws.
                    var daten = b2.Code.Art == "ean13" ? b2.Code.Inhalt[..12] : b2.Code.Inhalt;
                    sb.Append(Fo(b2.X, b2.Y, dx, dy)).Append(einst).Append("^FH_^FD").Append(Hex(daten))
                        .Append("^FS\n");
                    break;
                case EtikettStrichcode b3:
                    sb.Append(Fo(b3.X, b3.Y, dx, dy)).Append(Grafik(b3.Bild)).Append("^FS\n");
                    break;
                case EtikettRahmen r:
                    sb.Append(Fo(r.X, r.Y, dx, dy))
                        .Append($"^GB{r.B},{r.H},{Math.Min(r.Staerke, Math.Min(r.B, r.H))}^FS\n");
                    break;
            }
        }
        // The print quantity is clamped to 1 through 999. Zero or negative values still print one
        // label.
        sb.Append($"^PQ{Math.Clamp(anzahl, 1, 999)}\n^XZ\n");
        return sb.ToString();
    }

    /// <summary>
    /// Text im ^FD-Feld der ZPL: ^ und ~ leiten ZPL-Anweisungen ein und unterbrechen das Feld
    /// — die Zeichen werden ersetzt.
    /// </summary>
    public static string Maskieren(string text) => text.Replace('^', 'ˆ').Replace('~', '˜');

    /// <summary>Das Bild um 180° gedreht.</summary>
    public static Monobild Gedreht(Monobild m)
    {
        var r = new Monobild(m.Breite, m.Hoehe);
        for (int y = 0; y < m.Hoehe; y++)
            for (int x = 0; x < m.Breite; x++)
                r[m.Breite - 1 - x, m.Hoehe - 1 - y] = m[x, y];
        return r;
    }

    /// <summary>ZPL-Dateneingabe mit ^FH_: ^, _ und ~ als _XX-Bytes.</summary>
    private static string Hex(string text) =>
        string.Concat(text.Select(ch => ch is '^' or '_' or '~' ? $"_{(int)ch:X2}" : ch.ToString()));

    /// <summary>^GF-Grafik für ein Schwarzweißbild (1 = schwarz).</summary>
    public static string Grafik(Monobild m)
    {
        // Each row is padded to whole bytes. For example, a width of 100 dots needs 13 bytes per
        // row.
        int reiheBytes = (m.Breite + 7) / 8;
        var daten = new StringBuilder(reiheBytes * m.Hoehe * 2);
        for (int y = 0; y < m.Hoehe; y++)
        {
            for (int bx = 0; bx < reiheBytes; bx++)
            {
                int b = 0;
                for (int bit = 0; bit < 8; bit++)
                {
                    int x = bx * 8 + bit;
                    // The leftmost pixel goes into the highest bit (0x80). Pixels beyond the width
                    // in the last byte stay 0, which is white.
                    if (x < m.Breite && m[x, y]) b |= 0x80 >> bit;
                }
                daten.Append(b.ToString("X2"));
            }
        }
        int bytes = reiheBytes * m.Hoehe;
        // ^GFA takes the total byte count twice (as the binary byte count and as the field count),
        // then the bytes per row, then the hex data.
        return $"^GFA,{bytes},{bytes},{reiheBytes},{daten}";
    }
}
