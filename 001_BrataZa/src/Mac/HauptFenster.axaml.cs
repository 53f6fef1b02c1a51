/*
 * Main window that switches between pages through a side menu and passes requests from one page to
 * another, such as opening a document, a letter or an address. Menu clicks go through
 * MenueGewechselt, which first asks the current page whether it may be left. Calls from page
 * events go straight to Springen or BelegSeiteZeigen and do not ask. The fields _aktuell and
 * _wechselLaeuft keep the shown page and the menu selection in step. Closing the window is held
 * back until the page allows it and an exit backup has run. Selbsttest steps through every visible
 * page and writes screenshots and PDFs for an automated check.
 */
using System.IO;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Avalonia.Threading;

namespace BrataZa.Mac;

/// <summary>
/// Hauptfenster im Stil eines macOS-Geschaeftsprogramms: links die Seitenliste,
/// rechts die gewaehlte Seite. Was eine Seite tut, weiss die Seite selbst.
/// </summary>
public partial class HauptFenster : Window
{
    /// <summary>
    /// True only while MenueSetzen changes the selection from code, so MenueGewechselt ignores that
    /// change and does not treat it as a user click.
    /// </summary>
    private bool _wechselLaeuft;
    /// <summary>
    /// When true, BeimSchliessen lets the close go ahead instead of cancelling it and asking the
    /// page first.
    /// </summary>
    private bool _schliessenErlaubt;
    /// <summary>
    /// Menu tag of the page that is shown now; AktuelleDarfVerlassen and NachLizenzAbgleich depend
    /// on it matching the visible page.
    /// </summary>
    private string _aktuell = "Start";
    /// <summary>Die zu beendende Erledigung steht schon aus: nicht mehr fragen.</summary>
    public void SofortBeenden()
    {
        // The flag must be set before Close, because Close raises Closing and BeimSchliessen would
        // otherwise cancel it.
        _schliessenErlaubt = true;
        Close();
    }

    public HauptFenster()
    {
        // German culture is set as the default for both UI and formatting before any control is
        // built.
        System.Globalization.CultureInfo datumsKultur = new System.Globalization.CultureInfo("de-DE");
        System.Globalization.CultureInfo.DefaultThreadCurrentUICulture = datumsKultur;
        System.Globalization.CultureInfo.DefaultThreadCurrentCulture = datumsKultur;
InitializeComponent();

        Version? version = typeof(HauptFenster).Assembly.GetName().Version;
        // ToString(3) gives three parts, for example 2.4.1; if the assembly has no version the
        // text reads "Version  für Mac".
        VersionText.Text = "Version " + version?.ToString(3) + " für Mac";

        if (BrataZa.Core.Daten.BrataZaDb.Demo)
        {
            Title = "BrataZa – Musterdaten";
        }

        Meldung.Hauptfenster = this;

        // The pages do not know each other, so each page request is routed here to the page that
        // handles it. For a new document, the document page is made visible without reloading its
        // list, and then the new document is opened.
        Adressen.NeuerBeleg += (k, art) =>
        {
            BelegSeiteZeigen(art);
            Belege.NeuFuer(k, art);
        };
        Adressen.BelegOeffnen += BelegOeffnen;
        Adressen.NeuerBrief += k =>
        {
            // Springen returns false when no menu item carries the tag; in that case the follow-up
            // call is skipped.
            if (Springen("Briefe")) Briefe.NeuFuer(k);
        };
        Adressen.BriefOeffnen += id =>
        {
            if (Springen("Briefe")) Briefe.Auswaehlen(id);
        };
        Mahnungen.BelegOeffnen += BelegOeffnen;
        Mahnungen.BriefOeffnen += id =>
        {
            if (Springen("Briefe")) Briefe.Auswaehlen(id);
        };
        Kalkulation.BelegErstellt += b =>
        {
            BelegSeiteZeigen(b.Art);
            Belege.Oeffnen(b);
        };
        Kalkulation.ArtikelOeffnen += id =>
        {
            if (Springen("Artikel")) Artikel.Auswaehlen(id);
        };
        Start.Springen += ziel =>
        {
            // "NeuAuszuzeichnen" is not a menu tag: it opens the article page and then its list of
            // articles still to be labelled.
            if (ziel == "NeuAuszuzeichnen")
            {
                if (Springen("Artikel")) Artikel.NeuAuszuzeichnendeZeigen();
            }
            else Springen(ziel);
        };
        Belege.KalkulationOeffnen += id =>
        {
            if (Springen("Kalkulation")) Kalkulation.Auswaehlen(id);
        };
        Start.AdresseOeffnen += id =>
        {
            if (Springen("Adressen")) Adressen.Auswaehlen(id);
        };
        Start.AuswahlOeffnen += AuswahlZeigen;
        Start.MenueGeaendert += MenuepunkteAnpassen;
        // Search hits arrive as a kind string and an id; a kind not listed here does nothing.
        Suche.Oeffnen += (art, id) =>
        {
            switch (art)
            {
                case "Kunde":
                    if (Springen("Adressen")) Adressen.Auswaehlen(id);
                    break;
                case "Artikel":
                    if (Springen("Artikel")) Artikel.Auswaehlen(id);
                    break;
                case "Kalkulation":
                    if (Springen("Kalkulation")) Kalkulation.Auswaehlen(id);
                    break;
                case "Beleg":
                    BelegOeffnen(id);
                    break;
            }
        };
        Einstellungen.EinstellungenGespeichert += MenuepunkteAnpassen;
        Auswahl.BelegErstellt += b =>
        {
            BelegSeiteZeigen(b.Art);
            Belege.Oeffnen(b);
        };
        Auswahl.BelegOeffnen += BelegOeffnen;
        Import.Oeffnen += ziel => Springen(ziel);
        Import.MenueGeaendert += MenuepunkteAnpassen;
        // Menu visibility is set before the start page loads and before the first selection.
        // MenueSetzen keeps this first selection from reaching MenueGewechselt.
        MenuepunkteAnpassen();
        Start.Zeigen();
        MenueSetzen("Start");

        // Subscribed last, so every later close request passes through BeimSchliessen.
        Closing += BeimSchliessen;
    }

    /// <summary>
    /// Each optional menu item follows the static Sichtbar value of its page type. It is called
    /// again after settings are saved, after a licence check, and when the start page or the import
    /// page reports menu changes.
    /// </summary>
    private void MenuepunkteAnpassen()
    {
        PunktMahnungen.IsVisible = MahnungSeite.Sichtbar;
        PunktAnkauf.IsVisible = AnkaufSeite.Sichtbar;
        PunktGutachten.IsVisible = GutachtenSeite.Sichtbar;
        PunktZertifikat.IsVisible = ZertifikatSeite.Sichtbar;
        PunktInventur.IsVisible = InventurSeite.Sichtbar;
        PunktKatalog.IsVisible = KatalogSeite.Sichtbar;
        PunktAuswahl.IsVisible = AuswahlSeite.Sichtbar;
    }

    public void NachLizenzAbgleich()
    {
        MenuepunkteAnpassen();
        // Only the start page is reloaded, and only while it is shown, because it may show
        // licence-dependent content.
        if (_aktuell == "Start")
        {
            Start.Zeigen();
        }
    }

    /// <summary>Oeffnet eine Auswahl und wechselt dorthin.</summary>
    public void AuswahlZeigen(int id)
    {
        if (Springen("Auswahl"))
        {
            Auswahl.Auswaehlen(id);
        }
    }

    /// <summary>Beleg ueber alle Beleglisten hinweg oeffnen.</summary>
    private void BelegOeffnen(int id)
    {
        // The id is looked up directly in the database; an unknown id leaves the window unchanged.
        BrataZa.Core.Modelle.Beleg? beleg = App.Db.Belege.Find(id);
        if (beleg == null)
        {
            return;
        }

        BelegSeiteZeigen(beleg.Art);
        Belege.Oeffnen(beleg);
    }

    private void BelegSeiteZeigen(BrataZa.Core.Modelle.Belegart art)
    {
        MenueMarkieren(art);
        // laden is false, so the list for the document type is not loaded; the caller then opens a
        // single document.
        SeiteZeigen(TagFuer(art), false);
    }

    /// <summary>Wechselt auf eine Seite; false, wenn es keinen Menuepunkt dafuer gibt.</summary>
    private bool Springen(string ziel)
    {
        // Same as "some item has this tag". Hidden items count as well, and the current page is
        // not asked whether it may be left.
        if (!Menue.Items.OfType<ListBoxItem>().All(i => (string?)i.Tag != ziel))
        {
            MenueSetzen(ziel);
            SeiteZeigen(ziel);
            return true;
        }

        return false;
    }

    /// <summary>Ob die gerade gezeigte Seite den Wechsel erlaubt.</summary>
    private async System.Threading.Tasks.Task<bool> AktuelleDarfVerlassen()
    {
        // Pages not listed here, such as Start, Suche and Auswertungen, can always be left. The
        // five document tags share the Belege page.
        switch (_aktuell)
        {
            case "Adressen": return await Adressen.DarfVerlassen();
            case "Artikel": return await Artikel.DarfVerlassen();
            case "Angebote":
            case "Rechnungen":
            case "Auftraege":
            case "Lieferscheine":
            case "Bestellungen": return await Belege.DarfVerlassen();
            case "Kalkulation": return await Kalkulation.DarfVerlassen();
            case "Einstellungen": return await Einstellungen.DarfVerlassen();
            case "Datensicherung": return await Sicherung.DarfVerlassen();
            case "Mahnungen": return await Mahnungen.DarfVerlassen();
            case "Belegeingang": return await Belegeingang.DarfVerlassen();
            case "Briefe": return await Briefe.DarfVerlassen();
            case "Mailing": return await Mailing.DarfVerlassen();
            case "Katalog": return await Katalog.DarfVerlassen();
            case "Auswahl": return await Auswahl.DarfVerlassen();
            case "Ankauf": return await Ankauf.DarfVerlassen();
            case "Gutachten": return await Gutachten.DarfVerlassen();
            case "Zertifikat": return await Zertifikat.DarfVerlassen();
            case "Inventur": return await Inventur.DarfVerlassen();
            case "Import": return await Import.DarfVerlassen();
        }

        return true;
    }

    /// <summary>
    /// The handler is async void, so control returns to Avalonia at the first await while the
    /// selection already shows the new item.
    /// </summary>
    private async void MenueGewechselt(object? sender, SelectionChangedEventArgs e)
    {
        if (_wechselLaeuft)
        {
            return;
        }

        // An empty selection or an item without a string tag counts as "Start".
        string? ziel = (Menue.SelectedItem as ListBoxItem)?.Tag as string ?? "Start";
        if (ziel == _aktuell)
        {
            return;
        }

        // Hat die gerade gezeigte Seite etwas Unfertiges, bleibt der Nutzer dort.
        if (!await AktuelleDarfVerlassen())
        {
            // The page refused, so the old item is selected again. MenueSetzen sets the flag, so
            // this reset does not run the handler a second time.
            MenueSetzen(_aktuell);
            return;
        }

        SeiteZeigen(ziel);
    }

    private void SeiteZeigen(string ziel, bool laden = true)
    {
        // _aktuell changes before any page code runs, even when laden is false.
        _aktuell = ziel;
        Avalonia.Controls.Control[] alle =
        {
            Start, Suche, Adressen, Artikel, Kalkulation, Belege, Mahnungen, Belegeingang, Briefe, Mailing,
            Auswertungen, Sicherung, Einstellungen, Katalog, Auswahl, Ankauf, Gutachten,
            Zertifikat, Inventur, Import
        };
        // Any tag not listed, including "Start" and unknown strings, shows the start page.
        Avalonia.Controls.Control gezeigt = ziel switch
        {
            "Suche" => Suche,
            "Adressen" => Adressen,
            "Artikel" => Artikel,
            "Kalkulation" => Kalkulation,
            "Angebote" or "Rechnungen" or "Auftraege" or "Lieferscheine" or "Bestellungen" => Belege,
            "Mahnungen" => Mahnungen,
            "Belegeingang" => Belegeingang,
            "Briefe" => Briefe,
            "Mailing" => Mailing,
            "Auswertungen" => Auswertungen,
            "Katalog" => Katalog,
            "Auswahl" => Auswahl,
            "Ankauf" => Ankauf,
            "Gutachten" => Gutachten,
            "Zertifikat" => Zertifikat,
            "Inventur" => Inventur,
            "Import" => Import,
            "Datensicherung" => Sicherung,
            "Einstellungen" => Einstellungen,
            _ => Start
        };
        // Exactly one page ends up visible; all other pages in the array are hidden.
        foreach (Avalonia.Controls.Control c in alle)
        {
            c.IsVisible = ReferenceEquals(c, gezeigt);
        }

        if (!laden)
        {
            return;
        }

        switch (ziel)
        {
            case "Start": Start.Zeigen(); break;
            case "Suche": Suche.Zeigen(); break;
            case "Adressen": Adressen.Zeigen(); break;
            case "Artikel": Artikel.Zeigen(); break;
            case "Angebote":
            case "Rechnungen":
            case "Auftraege":
            case "Lieferscheine":
            case "Bestellungen":
                // The five document lists share one page and differ only by type, for example
                // "Rechnungen" maps to Belegart.Rechnung.
                Belege.Zeigen(BelegTags[ziel]);
                break;
            case "Kalkulation": Kalkulation.Zeigen(); break;
            case "Mahnungen": Mahnungen.Zeigen(); break;
            case "Belegeingang": Belegeingang.Zeigen(); break;
            case "Briefe": Briefe.Zeigen(); break;
            case "Mailing": Mailing.Zeigen(); break;
            case "Auswertungen": Auswertungen.Zeigen(); break;
            case "Katalog": Katalog.Zeigen(); break;
            case "Auswahl": Auswahl.Zeigen(); break;
            case "Ankauf": Ankauf.Zeigen(); break;
            case "Gutachten": Gutachten.Zeigen(); break;
            case "Zertifikat": Zertifikat.Zeigen(); break;
            case "Inventur": Inventur.Zeigen(); break;
            case "Import": Import.Zeigen(); break;
            case "Einstellungen": Einstellungen.Zeigen(); break;
            case "Datensicherung": Sicherung.Zeigen(); break;
        }
    }

    private void MenueSetzen(string ziel)
    {
        // The flag surrounds the assignment, so the SelectionChanged raised by it is ignored. If
        // no item has the tag, FirstOrDefault gives null and the selection is cleared.
        _wechselLaeuft = true;
        Menue.SelectedItem = Menue.Items.OfType<ListBoxItem>()
            .FirstOrDefault(i => (string?)i.Tag == ziel);
        _wechselLaeuft = false;
    }

    /// <summary>
    /// Connects the five document menu tags to their document types. TagFuer reads the map in
    /// reverse and SeiteZeigen reads it forward.
    /// </summary>
    private static readonly Dictionary<string, BrataZa.Core.Modelle.Belegart> BelegTags = new()
    {
        ["Angebote"] = BrataZa.Core.Modelle.Belegart.Angebot,
        ["Auftraege"] = BrataZa.Core.Modelle.Belegart.Auftragsbestaetigung,
        ["Lieferscheine"] = BrataZa.Core.Modelle.Belegart.Lieferschein,
        ["Rechnungen"] = BrataZa.Core.Modelle.Belegart.Rechnung,
        ["Bestellungen"] = BrataZa.Core.Modelle.Belegart.Bestellung
    };

    /// <summary>
    /// A cancellation invoice is shown in the invoice list. Any other type is looked up by value,
    /// and a type missing from the map makes First throw InvalidOperationException.
    /// </summary>
    private static string TagFuer(BrataZa.Core.Modelle.Belegart art)
        => art == BrataZa.Core.Modelle.Belegart.Stornorechnung
            ? "Rechnungen"
            : BelegTags.First(t => t.Value == art).Key;

    /// <summary>
    /// Only the menu selection and _aktuell change here; the caller is responsible for making the
    /// matching page visible.
    /// </summary>
    public void MenueMarkieren(BrataZa.Core.Modelle.Belegart art)
    {
        _aktuell = TagFuer(art);
        MenueSetzen(_aktuell);
    }

    /// <summary>Die gerade gezeigte Seite lässt uns ziehen: läuft noch ein Vermerk? Fragt.</summary>
    private async void BeimSchliessen(object? sender, WindowClosingEventArgs e)
    {
        // The self-test run closes without asking, so it cannot hang on a question.
        if (_schliessenErlaubt || App.Selbsttest)
        {
            return;
        }

        // The close must be cancelled before the first await, because the event is finished once
        // the handler returns there. The window is closed again later through the flag.
        e.Cancel = true;
        if (!await AktuelleDarfVerlassen())
        {
            return;
        }

        // The backup runs on every close the user confirms; a non-null text is shown to the user
        // before the window goes.
        string? meldung = await SicherungSeite.BeimBeendenSichern(this);
        if (meldung != null)
        {
            await Meldung.Info(meldung, "BrataZa");
        }

        _schliessenErlaubt = true;
        Close();
    }

    /// <summary>
    /// Geht alle Seiten durch, zeigt sie, sichert einen Screenshot neben der
    /// Bildvorlage und endet. Fehler setzen den Rueckgabewert auf 1.
    /// </summary>
    public void Selbsttest(string bild)
    {
        // The test waits until the window is open, so Bounds holds real sizes for the screenshots.
        Opened += async (_, _) =>
        {
            // Output files sit next to the template with its name and no extension, for example
            // /tmp/bild.png gives /tmp/bild-01 Start.png.
            string basis = Path.Combine(
                Path.GetDirectoryName(Path.GetFullPath(bild))!,
                Path.GetFileNameWithoutExtension(bild));
            int code = 0;
            void Foto(string name)
            {
                // The bitmap takes the window size in whole pixels, with fractions cut off.
                Avalonia.Media.Imaging.RenderTargetBitmap bitmap = new Avalonia.Media.Imaging.RenderTargetBitmap(new Avalonia.PixelSize((int)Bounds.Width, (int)Bounds.Height));
                try
                {
                    bitmap.Render(this);
                    bitmap.Save(basis + "-" + name + ".png");
                }
                finally
                {
                    bitmap?.Dispose();
                }
            }

            try
            {
                foreach (Avalonia.Controls.Control eintrag in Menue.Items)
                {
                    // Hidden menu items are skipped; entries that are not ListBoxItem are still
                    // selected.
                    if (eintrag is ListBoxItem punkt && !punkt.IsVisible)
                    {
                        continue;
                    }

                    // Selecting an item runs MenueGewechselt as a user click would. The pause
                    // gives the page time to load and render before the screenshot.
                    Menue.SelectedIndex = Menue.Items.IndexOf(eintrag);
                    await System.Threading.Tasks.Task.Delay(1200);
                    // The position is one-based with two digits, so the third item with tag
                    // Adressen gives "03 Adressen".
                    Foto($"{Menue.Items.IndexOf(eintrag) + 1:00} {(Menue.SelectedItem as ListBoxItem)?.Tag}");
                }

                // If no item has the tag "Rechnungen", First throws, the catch below runs, and the
                // exit code is 1.
                Menue.SelectedItem = Menue.Items.OfType<ListBoxItem>().First(i => (string?)i.Tag == "Rechnungen");
                await System.Threading.Tasks.Task.Delay(800);
                string? pdf = Belege.SelbsttestPdf();
                await System.Threading.Tasks.Task.Delay(1200);
                Foto("30 Rechnung offen");
                // A PDF counts as present only if the file exists and holds at least 1000 bytes.
                if (pdf == null || !File.Exists(pdf) || new FileInfo(pdf).Length < 1000)
                {
                    throw new InvalidOperationException("Rechnungs-PDF fehlt: " + pdf);
                }

                File.Copy(pdf, basis + "-31 Rechnung.pdf", true);
                Console.WriteLine($"PDF ok: {new FileInfo(pdf).Length:N0} Bytes");
                // FirstOrDefault gives 0 when there are no reports, so this part is skipped.
                int gid = App.Db.Gutachten.OrderBy(g => g.Id).Select(g => g.Id).FirstOrDefault();
                if (gid > 0)
                {
                    Menue.SelectedItem = Menue.Items.OfType<ListBoxItem>().First(x => (string?)x.Tag == "Gutachten");
                    await System.Threading.Tasks.Task.Delay(800);
                    Gutachten.Auswaehlen(gid);
                    await System.Threading.Tasks.Task.Delay(1200);
                    Foto("32 Gutachten offen");
                    string? gpdf = Gutachten.SelbsttestPdf();
                    if (gpdf == null || !File.Exists(gpdf) || new FileInfo(gpdf).Length < 1000)
                    {
                        throw new InvalidOperationException("Gutachten-PDF fehlt: " + gpdf);
                    }

                    File.Copy(gpdf, basis + "-33 Gutachten.pdf", true);
                    Console.WriteLine($"Gutachten-PDF ok: {new FileInfo(gpdf).Length:N0} Bytes");
                }

                int zid = App.Db.Zertifikate.OrderBy(z => z.Id).Select(z => z.Id).FirstOrDefault();
                if (zid > 0)
                {
                    // Here the page is switched directly, without the selection handler, so it
                    // opens even if its menu item is hidden.
                    MenueSetzen("Zertifikat");
                    SeiteZeigen("Zertifikat");
                    await System.Threading.Tasks.Task.Delay(800);
                    Zertifikat.Auswaehlen(zid);
                    await System.Threading.Tasks.Task.Delay(1200);
                    Foto("34 Zertifikat offen");
                    string? zpdf = Zertifikat.SelbsttestPdf();
                    if (zpdf == null || !File.Exists(zpdf) || new FileInfo(zpdf).Length < 1000)
                    {
                        throw new InvalidOperationException("Zertifikat-PDF fehlt: " + zpdf);
                    }

                    File.Copy(zpdf, basis + "-35 Zertifikat.pdf", true);
                    Console.WriteLine($"Zertifikat-PDF ok: {new FileInfo(zpdf).Length:N0} Bytes");
                }

                int kunden = App.Db.Kunden.Count();
                int artikel = App.Db.Artikel.Count();
                Console.WriteLine($"Selbsttest ok: {kunden} Adressen, {artikel} Artikel");
                // Empty customer or article tables give exit code 2, even though the line above
                // already reported success.
                if (kunden == 0 || artikel == 0)
                {
                    code = 2;
                }

                pdf = null;
            }
            catch (Exception ex)
            {
                // Any exception during the run gives exit code 1.
                Console.Error.WriteLine("Selbsttest fehlgeschlagen: " + ex);
                code = 1;
            }
            finally
            {
                // The process ends with 0, 1 or 2. The exit is posted to the UI thread, so it runs
                // after this handler has returned.
                Dispatcher.UIThread.Post(() => Environment.Exit(code));
            }
        };
    }
}
