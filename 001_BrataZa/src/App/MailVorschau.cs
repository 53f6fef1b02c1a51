using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using BrataZa.Core.Modelle;
using BrataZa.Core.Dienste;

namespace BrataZa.App;

/// <summary>
/// Die Vorschau neben dem Entwurf: nicht mit einem erfundenen Namen, sondern mit der Anrede eines echten Kunden als Probe.
/// </summary>
public static class MailVorschau
{
    private static Window? _fenster;
    private static WebBrowser? _browser;
    private static TextBlock? _kopf;

    // Von welcher Stelle aus sie weitergescrollt wird. Der Browser lädt immer oben, und ein erneuter Blick in die
    // Vorschau springt sonst an den Anfang zurück; nach dem Laden wird an diese Stelle gesprungen.
    private static int _scroll;

    /// <summary>Ob das Fenster gerade offen ist – nur dann lohnt es sich, bei jeder Änderung am Entwurf neu zu zeichnen.</summary>
    public static bool Offen => _fenster != null;

    // Der Ordner im Temp-Verzeichnis für die Vorschau-Seite und ihre Bilder.
    private static string Ordner => Path.Combine(Path.GetTempPath(), "BrataZa Mailing-Vorschau");

    /// <summary>
    /// Baut das HTML der Mail mit der Anrede des Kunden (ohne Kunden die allgemeine Anrede) und die Bilder, die dazu gehören.
    /// </summary>
    public static (string Html, List<byte[]> Bilder) Html(Mailing m, Firma? f, Kunde? k, bool mac,
                                                          string? abmeldeLink, Func<int, string> bildQuelle,
                                                          bool vorschau)
    {
        // Without a customer the general salutation stands in, so the preview can be built before
        // any customer is chosen.
        var anrede = k != null ? BelegDienst.Briefanrede(k) : "Sehr geehrte Damen und Herren,";
        var modell = MailGestaltung.Laden(m.Bausteine);
        return (MailGestaltung.Html(modell, f, m.Betreff, anrede, bildQuelle, abmeldeLink, mac, vorschau,
                                    MailAbsender.Von(m, f), k?.Duzt == true),
                MailGestaltung.Bilder(modell, f));
    }

    /// <summary>
    /// Zeigt den Entwurf so, wie ihn der Probekunde bekäme; ohne <paramref name="oeffnen"/> nur, wenn das Fenster schon
    /// offen ist. Der Ordner wird bei jeder Vorschau geleert und die Dateien bekommen einen Stempel aus der Zeit, damit
    /// nie ein Bild eines älteren Stands stehen bleibt.
    /// </summary>
    public static void Zeigen(Mailing m, Kunde? probe, bool mac, bool oeffnen = true)
    {
        // A refresh from editing the draft passes oeffnen false; it must not pop up a window the
        // user has closed.
        if (!oeffnen && _fenster == null) return;

        var firma = App.Db.HoleFirma();
        var abmeldeLink = AbmeldeDienst.Link(new AbmeldeDienst(App.Db).Geheimnis(), 0, null);
        string html;
        // The tick stamp prefixes every file name, so the browser can never show a cached picture
        // or page from an earlier draft.
        var stempel = DateTime.Now.Ticks.ToString();

        try
        {
            // Clearing is best effort: a file still locked by the browser stays behind, and
            // because of the new stamp it is never referenced again.
            Directory.CreateDirectory(Ordner);
            foreach (var alt in Directory.GetFiles(Ordner))
            {
                try
                {
                    File.Delete(alt);
                }
                catch (IOException)
                {
                }
                catch (UnauthorizedAccessException)
                {
                }
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
        }

        if (m.MitBildern)
        {
            var bausteine = MailGestaltung.Laden(m.Bausteine);
            var bilder = MailGestaltung.Bilder(bausteine, firma);
            for (var i = 0; i < bilder.Count; i++)
                File.WriteAllBytes(Path.Combine(Ordner, stempel + "-" + MailGestaltung.Dateiname(i, bilder[i])), bilder[i]);
            html = Html(m, firma, probe, mac, abmeldeLink,
                        i => stempel + "-" + MailGestaltung.Dateiname(i, bilder[i]), true).Html;
        }
        else
        {
            // Plain-text mailings are escaped and shown with pre-wrap, so line breaks and spaces
            // appear as the customer will see them.
            var text = RundmailDienst.TextFuer(m.Text, probe, MailAbsender.Von(m, firma).AlsFirma, mac, abmeldeLink);
            html = "<!DOCTYPE html><html><head><meta charset=\"utf-8\"><meta http-equiv=\"X-UA-Compatible\" content=\"IE=edge\"></head>" +
                   "<body style=\"margin:0;padding:24px;background:#ffffff;\"><div style=\"font-family:Segoe UI,Arial,sans-serif;" +
                   "font-size:15px;line-height:1.5;white-space:pre-wrap;max-width:640px;\">" +
                   text.Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;") +
                   "</div></body></html>";
        }

        var datei = Path.Combine(Ordner, stempel + ".html");
        // Written with a byte order mark so the browser control reads the page as UTF-8 even
        // before it sees the meta tag.
        File.WriteAllText(datei, html, new UTF8Encoding(true));

        if (_fenster == null) Anlegen();

        var betreff = m.Betreff.Trim();
        _kopf!.Text = "Absender: " + MailAbsender.Von(m, firma).Name +
                      "   ·   Betreff: " + (betreff != "" ? betreff : "(noch leer)") +
                      (probe != null ? "   ·   Anrede wie bei " + probe.Anzeigename : "") +
                      "   ·   so ungefähr sieht es auch im Mailprogramm aus; ganz genau zeigt es die Testmail.";

        try
        {
            // The scroll position has to be read before Navigate replaces the document;
            // LoadCompleted scrolls back to it afterwards.
            object? dokument = _browser!.Document;
            // Any failure through the dynamic document access only loses the scroll position,
            // never the preview itself.
            if (dokument != null) _scroll = (int)((dynamic)dokument).documentElement.scrollTop;
        }
        catch (Exception)
        {
        }

        _browser!.Navigate(new Uri(datei));
        if (!_fenster!.IsVisible) _fenster.Show();
        if (oeffnen) _fenster.Activate();
    }

    private static void Anlegen()
    {
        _browser = new WebBrowser();
        _browser.LoadCompleted += (_, _) =>
        {
            try
            {
                // A position of zero means the top, where the browser loads anyway.
                if (_scroll > 0)
                {
                    object? dokument = _browser.Document;
                    if (dokument != null) ((dynamic)dokument).parentWindow.scrollTo(0, _scroll);
                }
            }
            catch (Exception)
            {
            }
        };

        _kopf = new TextBlock
        {
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(12, 8, 12, 8),
            Foreground = Brushes.DimGray
        };
        var flaeche = new DockPanel();
        DockPanel.SetDock(_kopf, Dock.Top);
        flaeche.Children.Add(_kopf);
        flaeche.Children.Add(_browser);

        var fenster = new Window
        {
            Title = "Vorschau – so sieht Ihre Mail aus",
            Width = 760,
            Height = 900,
            Content = flaeche,
            Owner = Application.Current.MainWindow,
            ShowInTaskbar = false,
            Tag = "MailVorschau"
        };
        _fenster = fenster;
        Fensterplatz.Begleiten(_fenster, "MailVorschau");
        _fenster.Closed += (_, _) =>
        {
            // Closing drops every reference and resets the scroll, so the next Zeigen builds a
            // fresh window and Offen reports false.
            _browser!.Dispose();
            _fenster = null;
            _browser = null;
            _kopf = null;
            _scroll = 0;
        };
    }

    /// <summary>Schließt die Vorschau ganz.</summary>
    public static void Schliessen()
    {
        _fenster?.Close();
    }
}
