using System.Text;
using System.Text.Json;
using BrataZa.Core.Modelle;

namespace BrataZa.Core.Dienste;

/// <summary>
/// Die Mail mit Bildern: aus den Bausteinen wird das HTML (Bilder per Quelle je Nummer), die
/// Textfassung und die Liste der eingebetteten Bilder. Die Bausteine werden als JSON gespeichert.
/// </summary>
public static class MailGestaltung
{
    /// <summary>Der Startaufbau eines neuen Mailings mit Bildern.</summary>
    public static List<MailBaustein> Muster(Firma f)
    {
        var liste = new List<MailBaustein>
        {
            MailBaustein.Neu(BausteinArt.Logo),
            new() { Art = BausteinArt.Ueberschrift, Text = "Neues aus unserer Werkstatt" },
            new() { Art = BausteinArt.Text, Text = RundmailDienst.AnredePlatzhalter + "\n\nhier steht Ihr Text: was es Neues gibt, eine Einladung oder ein Angebot." },
            MailBaustein.Neu(BausteinArt.Bild),
        };
        // The button is only added when a website is set; the greeting closes the layout either
        // way.
        if (f.Webseite.Trim() != "")
            liste.Add(new() { Art = BausteinArt.Knopf, Text = "Zu unserer Webseite", Link = f.Webseite.Trim() });
        liste.Add(new() { Art = BausteinArt.Text, Text = Gruss.Email(f) });
        return liste;
    }

    /// <summary>Die Bausteine als JSON; die Art steht als Zahl darin.</summary>
    public static string Speichern(List<MailBaustein> bausteine) => JsonSerializer.Serialize(bausteine);

    /// <summary>
    /// Empty text or a JSON null gives an empty list.
    /// </summary>
    public static List<MailBaustein> Laden(string json) =>
        json.Trim() == "" ? new() : JsonSerializer.Deserialize<List<MailBaustein>>(json) ?? new();

    /// <summary>Die Bildplätze eines Bausteins; das Logo nimmt ohne eigenes Bild das Firmenlogo.</summary>
    private static IEnumerable<MailBild> Plaetze(MailBaustein b, Firma? firma) => b.Art switch
    {
        BausteinArt.Logo => [new MailBild { Daten = b.Bilder.FirstOrDefault()?.Daten is { Length: > 0 } eigen ? eigen : firma?.Logo, Link = b.Bilder.FirstOrDefault()?.Link ?? "" }],
        BausteinArt.Bild or BausteinArt.Bilder or BausteinArt.Kasten => b.Bilder,
        _ => [],
    };

    /// <summary>Die Bilder der Mail in der Reihenfolge, in der das HTML sie nummeriert.</summary>
    public static List<byte[]> Bilder(List<MailBaustein> bausteine, Firma? firma) =>
        bausteine.SelectMany(b => Plaetze(b, firma)).Where(p => p.Daten is { Length: > 0 }).Select(p => p.Daten!).ToList();

    /// <summary>Leere Plätze für große Bilder und Bilder nebeneinander (Logo und Kastenbild sind freiwillig).</summary>
    public static int LeereBilder(List<MailBaustein> bausteine) =>
        bausteine.Where(b => b.Art is BausteinArt.Bild or BausteinArt.Bilder).Sum(b => b.Bilder.Count(p => p.Daten is not { Length: > 0 }));

    /// <summary>Ungefähre Größe in Bytes: die Bilder, wie sie in der Mail stehen (Base64, 4 zu 3).</summary>
    public static long Groesse(List<MailBaustein> bausteine, Firma? firma) => Bilder(bausteine, firma).Sum(d => (long)d.Length) * 4 / 3;

    /// <summary>
    /// Only the four signature bytes are checked; any other data is named as JPEG.
    /// </summary>
    public static bool IstPng(byte[] daten) => daten.Length > 3 && daten[0] == 0x89 && daten[1] == 'P' && daten[2] == 'N' && daten[3] == 'G';

    /// <summary>
    /// i counts from zero, so the first image is bild1, the same as in ContentId.
    /// </summary>
    public static string Dateiname(int i, byte[] daten) => $"bild{i + 1}" + (IstPng(daten) ? ".png" : ".jpg");

    public static string ContentId(int i) => $"bild{i + 1}@brataza";

    /// <summary>Die HTML-Fassung. Leere Bildplätze fallen weg, nur die Vorschau zeigt sie als graue Fläche.</summary>
    public static string Html(List<MailBaustein> bausteine, Firma? firma, string betreff, string anrede,
        Func<int, string> bildQuelle, string? link, bool mac, bool vorschau, MailAbsender absender, bool duzt)
    {
        // nummer counts only images that are actually written, in Baustein order, so bildQuelle(n)
        // matches the n-th entry of Bilder().
        var nummer = 0;
        string Bild(MailBild p, int breite)
        {
            // An empty slot uses no number; outside the preview it produces nothing at all.
            if (p.Daten is not { Length: > 0 })
                return vorschau ? $"<div style=\"width:100%;max-width:{breite}px;height:{breite / 2}px;background:#E4E6E1;color:#8A9088;text-align:center;line-height:{breite / 2}px;font-size:13px;margin:0 auto;\">Bildplatz (leer)</div>" : "";
            var img = $"<img src=\"{H(bildQuelle(nummer++))}\" alt=\"\" width=\"{breite}\" style=\"display:block;width:100%;max-width:{breite}px;height:auto;border:0;margin:0 auto;\">";
            // The link is normalised by Adresse and then escaped for the attribute.
            return p.Link.Trim() != "" ? $"<a href=\"{H(Adresse(p.Link))}\">{img}</a>" : img;
        }
        // A button with empty text or empty target is left out completely.
        string Knopf(string text, string ziel) => text.Trim() == "" || ziel.Trim() == "" ? "" :
            $"<p style=\"margin:16px 0;text-align:center;\"><a href=\"{H(Adresse(ziel))}\" style=\"display:inline-block;background:#2F4F4F;color:#ffffff;text-decoration:none;padding:12px 24px;border-radius:6px;font-weight:bold;\">{H(Du(text, duzt, anrede))}</a></p>";

        var html = new StringBuilder();
        html.Append("<!DOCTYPE html><html><head><meta charset=\"utf-8\"><meta name=\"viewport\" content=\"width=device-width\"><title>")
            .Append(H(betreff)).Append("</title></head><body style=\"margin:0;padding:0;background:#F3F4F1;\">")
            .Append("<div style=\"max-width:600px;margin:0 auto;background:#ffffff;padding:24px;font-family:Helvetica,Arial,sans-serif;font-size:15px;line-height:1.5;color:#22262A;\">");
        foreach (var b in bausteine)
        {
            switch (b.Art)
            {
                case BausteinArt.Logo:
                    // For a Logo, Plaetze yields exactly one place, so First always finds it.
                    html.Append("<div style=\"text-align:center;margin-bottom:16px;\">").Append(Bild(Plaetze(b, firma).First(), 200)).Append("</div>");
                    break;
                case BausteinArt.Bild:
                    foreach (var p in b.Bilder) html.Append("<div style=\"margin:16px 0;\">").Append(Bild(p, 552)).Append("</div>");
                    break;
                case BausteinArt.Ueberschrift:
                    html.Append("<h1 style=\"font-size:22px;margin:16px 0 8px;\">").Append(H(Du(b.Text, duzt, anrede))).Append("</h1>");
                    break;
                case BausteinArt.Text:
                    html.Append("<p style=\"margin:0 0 12px;\">").Append(Zeilen(Du(b.Text, duzt, anrede))).Append("</p>");
                    break;
                case BausteinArt.Knopf:
                    html.Append(Knopf(b.Text, b.Link));
                    break;
                case BausteinArt.Bilder:
                    // Empty cells are removed before pairing, so the images move up to fill the
                    // gaps; an odd count leaves a last row with one cell.
                    var zellen = b.Bilder.Select(p => Bild(p, 268)).Where(z => z != "").ToList();
                    html.Append("<table role=\"presentation\" width=\"100%\" cellpadding=\"0\" cellspacing=\"8\" style=\"margin:8px 0;\">");
                    foreach (var reihe in zellen.Chunk(2))
                        html.Append("<tr>").Append(string.Concat(reihe.Select(z => "<td width=\"50%\" valign=\"top\">" + z + "</td>"))).Append("</tr>");
                    html.Append("</table>");
                    break;
                case BausteinArt.Kasten:
                    html.Append("<div style=\"background:#F3F4F1;border-radius:8px;padding:16px;margin:16px 0;\">");
                    // Outside the preview, empty slots are skipped here as well, so no empty
                    // wrapper div is left behind.
                    foreach (var p in b.Bilder.Where(p => vorschau || p.Daten is { Length: > 0 }))
                        html.Append("<div style=\"margin-bottom:12px;\">").Append(Bild(p, 520)).Append("</div>");
                    html.Append("<p style=\"margin:0;\">").Append(Zeilen(Du(b.Text, duzt, anrede))).Append("</p>")
                        .Append(Knopf(b.KnopfText, b.Link)).Append("</div>");
                    break;
                case BausteinArt.Liste:
                    html.Append("<ul style=\"margin:0 0 12px;padding-left:22px;\">");
                    foreach (var punkt in Punkte(Du(b.Text, duzt, anrede))) html.Append("<li>").Append(H(punkt)).Append("</li>");
                    html.Append("</ul>");
                    break;
            }
        }
        var hinweis = H(RundmailDienst.Abmeldehinweis(absender.AlsFirma, mac, link));
        // The notice is already escaped, so the link is searched for in its escaped form before it
        // is wrapped in an anchor.
        if (link is { Length: > 0 }) hinweis = hinweis.Replace(H(link), $"<a href=\"{H(link)}\" style=\"color:#5E6670;\">{H(link)}</a>");
        html.Append("<div style=\"border-top:1px solid #DCDFDA;margin-top:24px;padding-top:12px;font-size:12px;color:#5E6670;\">")
            .Append("<p style=\"margin:0 0 8px;\">").Append(Zeilen(Fuss(firma, absender))).Append("</p>")
            .Append("<p style=\"margin:0;\">").Append(hinweis.Replace("\n", "<br>")).Append("</p></div></div></body></html>");
        return html.ToString();
    }

    /// <summary>Die Textfassung derselben Mail, für Programme ohne HTML.</summary>
    public static string Text(List<MailBaustein> bausteine, Firma? firma, string anrede, string? link, bool mac, MailAbsender absender, bool duzt)
    {
        var teile = new List<string>();
        foreach (var b in bausteine)
        {
            // The text is worked out for every kind but is only used by text, heading, button, box
            // and list.
            var text = Du(b.Text, duzt, anrede).Trim();
            switch (b.Art)
            {
                case BausteinArt.Ueberschrift or BausteinArt.Text when text != "":
                    teile.Add(text);
                    break;
                case BausteinArt.Knopf when text != "" && b.Link.Trim() != "":
                    teile.Add(text + ": " + Adresse(b.Link));
                    break;
                case BausteinArt.Kasten:
                    if (text != "") teile.Add(text);
                    if (b.KnopfText.Trim() != "" && b.Link.Trim() != "") teile.Add(Du(b.KnopfText, duzt, anrede).Trim() + ": " + Adresse(b.Link));
                    break;
                case BausteinArt.Liste:
                    // A list without items adds an empty string, which the join below drops.
                    teile.Add(string.Join("\n", Punkte(text).Select(p => "• " + p)));
                    break;
            }
        }
        // "-- " with its trailing space is the usual separator line before a mail signature.
        return string.Join("\n\n", teile.Where(t => t != "")) + "\n\n-- \n" + Fuss(firma, absender)
            + "\n\n" + RundmailDienst.Abmeldehinweis(absender.AlsFirma, mac, link);
    }

    /// <summary>Impressum des Absenders, darunter Telefon, E-Mail und Webseite der Firma.</summary>
    private static string Fuss(Firma? firma, MailAbsender absender)
    {
        // Without a Firma, only the Impressum is used.
        var kontakt = string.Join(" · ", new[] { firma?.Telefon ?? "", firma?.Email ?? "", firma?.Webseite ?? "" }
            .Select(t => t.Trim()).Where(t => t != ""));
        return kontakt != "" ? absender.Impressum + "\n" + kontakt : absender.Impressum;
    }

    /// <summary>
    /// Gruss.Du runs before the placeholder is replaced, so the inserted salutation itself is not
    /// changed.
    /// </summary>
    private static string Du(string text, bool duzt, string anrede) =>
        Gruss.Du(text, duzt).Replace(RundmailDienst.AnredePlatzhalter, anrede);

    /// <summary>
    /// CR characters are removed, lines are trimmed and blank lines dropped, so each remaining line
    /// is one item.
    /// </summary>
    private static IEnumerable<string> Punkte(string text) =>
        text.Replace("\r", "").Split('\n').Select(z => z.Trim()).Where(z => z != "");

    /// <summary>„www.seite.de“ wird zu https://, eine Mailadresse zu mailto:.</summary>
    private static string Adresse(string link)
    {
        link = link.Trim();
        if (link == "" || link.Contains("://") || link.StartsWith("mailto:", StringComparison.OrdinalIgnoreCase)) return link;
        return link.Contains('@') ? "mailto:" + link : "https://" + link;
    }

    /// <summary>
    /// Escaping happens before newlines turn into &lt;br&gt;, so the tags themselves are not
    /// escaped.
    /// </summary>
    private static string Zeilen(string text) => H(text.Replace("\r", "").Trim()).Replace("\n", "<br>");

    /// <summary>
    /// &amp; is replaced first, so the entities added afterwards are not escaped a second time.
    /// </summary>
    private static string H(string s) => s.Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;").Replace("\"", "&quot;");
}
