/*
 * Writes a preview of a mailing as an HTML page into a fixed folder under Temp, and opens it in
 * the default browser. Zeigen writes the page and sets Offen; after that, Auffrischen rewrites the
 * page on each change, and Schliessen clears Offen and writes "ende" into stand.js. Each write
 * uses a new tick stamp, which prefixes that write's image files and is also written into
 * stand.js. The live page carries a script that checks stand.js and reloads whenever the stamp
 * differs from its own. Files from older stamps are deleted after each write.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Text;
using BrataZa.Core.Dienste;
using BrataZa.Core.Modelle;

namespace BrataZa.Mac;

/// <summary>
/// Schreibt die Vorschau eines Mailings als HTML-Seite in einen Ordner unter Temp und zeigt sie
/// im Browser. Solange sie offen ist, lädt sich die Seite selbst neu, sobald sich das Mailing ändert.
/// </summary>
public static class MailingVorschau
{
    private const string Seite = "Vorschau.html";
    private const string Stand = "stand.js";

    private static string Ordner => Path.Combine(Path.GetTempPath(), "BrataZa Mailing-Vorschau");

    public static bool Offen { get; private set; }

    public static string Zeigen(Mailing m, Kunde? probe, bool mac)
    {
        // The page is written before Offen is set, so if Schreiben throws, the preview is not
        // marked open and no browser starts.
        var pfad = Schreiben(m, probe, mac, true);
        Offen = true;
        // In self-test mode the page is still written, but no browser is launched.
        if (!App.Selbsttest)
        {
            try
            {
                if (OperatingSystem.IsMacOS())
                {
                    // On macOS the open command hands the file to the default app; elsewhere,
                    // shell execution lets the system choose the program. If launching fails, the
                    // error is swallowed and the path is still returned.
                    Process.Start("open", new[] { pfad });
                }
                else
                {
                    Process.Start(new ProcessStartInfo(pfad) { UseShellExecute = true });
                }
            }
            catch (Exception e) when (e is Win32Exception || e is InvalidOperationException)
            {
            }
        }
        return pfad;
    }

    public static void Auffrischen(Mailing m, Kunde? probe, bool mac)
    {
        if (!Offen)
        {
            return;
        }
        try
        {
            // On file errors the old page simply stays in place, and the next change tries to
            // write again.
            Schreiben(m, probe, mac, true);
        }
        catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
        {
        }
    }

    public static void Schliessen()
    {
        if (!Offen)
        {
            return;
        }
        // Offen is cleared before the write is attempted, so later Auffrischen calls do nothing
        // even if that write fails.
        Offen = false;
        try
        {
            // Die offene Seite hört damit auf, nachzuladen.
            var stand = Path.Combine(Ordner, Stand);
            if (File.Exists(stand))
            {
                File.WriteAllText(stand, "window.wkStand=\"ende\";");
            }
        }
        catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
        {
        }
    }

    public static string Schreiben(Mailing m, Kunde? probe, bool mac, bool live = false)
    {
        var firma = App.Db.HoleFirma();
        var abmelden = AbmeldeDienst.Link(new AbmeldeDienst(App.Db).Geheimnis(), 0, null);
        // The tick count changes with every write. It is the stem of this write's image names and
        // the value the live page compares against.
        var stempel = DateTime.Now.Ticks.ToString();
        var absender = MailAbsender.Von(m, firma);
        Directory.CreateDirectory(Ordner);

        string html;
        if (m.MitBildern)
        {
            var bausteine = MailGestaltung.Laden(m.Bausteine);
            var bilder = MailGestaltung.Bilder(bausteine, firma);
            for (var i = 0; i < bilder.Count; i++)
            {
                // Image names here are built the same way as in the lambda passed to Html below,
                // so the page refers to exactly these files.
                File.WriteAllBytes(Path.Combine(Ordner, stempel + "-" + MailGestaltung.Dateiname(i, bilder[i])), bilder[i]);
            }
            // Without a sample customer, a generic salutation is used.
            var anrede = probe != null ? BelegDienst.Briefanrede(probe) : "Sehr geehrte Damen und Herren,";
            html = MailGestaltung.Html(bausteine, firma, m.Betreff, anrede,
                i => stempel + "-" + MailGestaltung.Dateiname(i, bilder[i]),
                abmelden, mac, true, absender, probe?.Duzt ?? false);
        }
        else
        {
            var text = RundmailDienst.TextFuer(m.Text, probe, absender.AlsFirma, mac, abmelden);
            // The plain-text variant escapes the text, and white-space:pre-wrap keeps its line
            // breaks.
            html = "<!DOCTYPE html><html><head><meta charset=\"utf-8\"><title>" + H(m.Betreff)
                + "</title></head><body style=\"margin:0;padding:0;background:#ffffff;\"><div style=\"padding:24px;font-family:-apple-system,Helvetica,Arial,sans-serif;font-size:15px;line-height:1.5;white-space:pre-wrap;max-width:640px;\">"
                + H(text) + "</div></body></html>";
        }

        var kopf = "<div style=\"font-family:-apple-system,Helvetica,Arial,sans-serif;font-size:13px;color:#5E6670;background:#F3F4F1;padding:10px 16px;border-bottom:1px solid #DCDFDA\">Vorschau – Absender: "
            + H(absender.Name)
            + " · Betreff: " + H(m.Betreff.Trim() != "" ? m.Betreff.Trim() : "(noch leer)")
            + (probe != null ? " · Anrede wie bei " + H(probe.Anzeigename) : "")
            + " · so ungefähr sieht es auch im Mailprogramm aus; ganz genau zeigt es die Testmail.</div>";
        // Only a live page gets the reload script; with the default live = false, the page stays
        // static.
        if (live)
        {
            kopf += Nachladen(stempel);
        }

        // Der Hinweis kommt gleich hinter das <body>-Tag, sonst an den Anfang.
        var body = html.IndexOf("<body", StringComparison.OrdinalIgnoreCase);
        // This finds the '>' that closes the body tag, so for "<body style=…>" the header goes
        // right after it. Without a body tag, the header is placed in front of the whole page.
        var ende = body >= 0 ? html.IndexOf('>', body) : -1;
        html = ende >= 0 ? html.Insert(ende + 1, kopf) : kopf + html;

        var pfad = Path.Combine(Ordner, Seite);
        var neu = pfad + ".neu";
        // The page is written to a .neu file and then moved over the old one, so the page file is
        // replaced in one step instead of being rewritten in place. UTF8Encoding(true) adds a
        // byte-order mark.
        File.WriteAllText(neu, html, new UTF8Encoding(true));
        File.Move(neu, pfad, true);
        // stand.js is written after the page, so by the time the script sees the new stamp, the
        // new page is already in place.
        File.WriteAllText(Path.Combine(Ordner, Stand), "window.wkStand=\"" + stempel + "\";");

        // Bilder älterer Stände werden weggeräumt.
        foreach (var datei in Directory.GetFiles(Ordner))
        {
            var name = Path.GetFileName(datei);
            // Everything except the page, stand.js and the current stamp's images is deleted. A
            // file that cannot be deleted, for example because it is locked, stays until a later
            // write.
            if (name != Seite && name != Stand && !name.StartsWith(stempel, StringComparison.Ordinal))
            {
                try
                {
                    File.Delete(datei);
                }
                catch (IOException)
                {
                }
                catch (UnauthorizedAccessException)
                {
                }
            }
        }
        return pfad;
    }

    private static string Nachladen(string stempel)
    {
        // Every 1500 ms, the script appends a script tag that loads stand.js, with a timestamp
        // query to avoid caching. When wkStand is "ende", polling stops. When it differs from this
        // page's stamp, the scroll position is saved in sessionStorage and the page reloads, and
        // after loading it scrolls back to that position. A failed load only removes the tag.
        return "<script>(function(){var s=\"" + stempel + "\";try{var y=sessionStorage.getItem('wkScroll');if(y){window.addEventListener('load',function(){window.scrollTo(0,+y);});}}catch(e){}var t=setInterval(function(){var k=document.createElement('script');k.src='stand.js?'+Date.now();k.onload=function(){k.remove();if(window.wkStand==='ende'){clearInterval(t);return;}if(window.wkStand&&window.wkStand!==s){try{sessionStorage.setItem('wkScroll',String(window.scrollY));}catch(e){}location.reload();}};k.onerror=function(){k.remove();};document.head.appendChild(k);},1500);})();</script>";
    }

    private static string H(string s)
    {
        // & is replaced first, so the &lt; and &gt; produced afterwards are not escaped a second
        // time.
        return s.Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;");
    }
}
