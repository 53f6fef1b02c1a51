/*
 * Hosts one page at a time in the Inhalt area and switches pages through radio-button menu
 * entries, whose Tag string picks the page. A page implementing IVerlassbar can veto leaving it. A
 * debounced search box replaces the page with a search result page and unchecks every menu entry.
 * At startup the window applies the display scale, restores its placement, sets menu visibility
 * and the lock state, and starts background polling. On close it saves its placement and column
 * widths and may back up the data. Below the window sit a DateOnly/DateTime converter and a
 * value-with-text record for selection lists.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using BrataZa.Core.Daten;
using BrataZa.Core.Dienste;
using BrataZa.Core.Lizenz;
using BrataZa.Core.Modelle;

namespace BrataZa.App;

public partial class HauptFenster : Window
{
    /// <summary>
    /// Last menu entry whose page was actually shown, so that a vetoed switch can check it again;
    /// it is null while the search result page is shown.
    /// </summary>
    private RadioButton? _aktiverMenuePunkt;
    /// <summary>
    /// Set while this class changes IsChecked itself, so that Menue_Checked, when re-entered by
    /// those changes, returns at once.
    /// </summary>
    private bool _wechselAbgebrochen;

    /// <summary>
    /// A positive percentage maps directly, so 125 gives 1.25. Zero or a negative value means
    /// automatic: 0.9 when the work area is under 900 high or under 1500 wide, otherwise 1.0. For
    /// example, a 1366 by 728 work area gives 0.9.
    /// </summary>
    public static double AnzeigeFaktor(int prozent)
    {
        if (prozent > 0) return prozent / 100.0;
        var arbeit = SystemParameters.WorkArea;
        return arbeit.Height < 900 || arbeit.Width < 1500 ? 0.9 : 1.0;
    }

    public void AnzeigeAnwenden(int prozent)
    {
        double faktor = AnzeigeFaktor(prozent);
        // A factor within 0.001 of 1 uses no scale transform. The minimum size scales with the
        // factor, so at 0.9 it becomes 900 by 576.
        Wurzel.LayoutTransform = Math.Abs(faktor - 1) < 0.001 ? Transform.Identity : new ScaleTransform(faktor, faktor);
        MinWidth = 1000 * faktor;
        MinHeight = 640 * faktor;
    }

    /// <summary>
    /// The first tick comes after 20 seconds; the tick handler then sets the interval to 15
    /// minutes.
    /// </summary>
    private readonly DispatcherTimer _abmeldeTimer = new() { Interval = TimeSpan.FromSeconds(20) };
    private readonly DispatcherTimer _sucheTimer = new() { Interval = TimeSpan.FromMilliseconds(450) };
    public HauptFenster()
    {
        InitializeComponent();
        VersionText.Text = "Version " + App.AnzeigeVersion;
        Suche.TextChanged += (_, _) =>
        {
            // The hint is shown only while the box is empty.
            SucheHinweis.Visibility = Suche.Text.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
            _sucheTimer.Stop();
            // Each keystroke restarts the 450 ms timer, so the search runs only after typing
            // pauses. It runs only if the trimmed text has at least 2 characters; shorter text
            // just cancels any pending search.
            if (Suche.Text.Trim().Length >= 2) _sucheTimer.Start();
        };
        _sucheTimer.Tick += (_, _) => { _sucheTimer.Stop(); SucheAusfuehren(); };

        // The scaled minimum size is set before the stored placement is restored.
        AnzeigeAnwenden(App.Db.HoleEinstellungen().Anzeigegroesse);
        Fensterplatz.Wiederherstellen(this);
        Closing += (_, e) =>
        {
            // If the current page refuses to be left, closing is cancelled and nothing is saved or
            // backed up.
            if (Inhalt.Content is IVerlassbar v && !v.DarfVerlassen())
            {
                e.Cancel = true;
                return;
            }
            Fensterplatz.Merken(this);
            Spaltenbreiten.AlleSichern();
            if (!App.OhneSicherungBeenden) BeimBeendenSichern();
        };
        MenueAktualisieren();
        MenueStart.IsChecked = true;

        SperreAktualisieren();
        AbmeldungenBeobachten();
    }

    private void AbmeldungenBeobachten()
    {
        // In demo mode no polling timer is started.
        if (BrataZaDb.Demo) return;
        _abmeldeTimer.Tick += async (_, _) =>
        {
            // The timer is stopped while the await runs so that ticks cannot overlap. From then on
            // it repeats every 15 minutes.
            _abmeldeTimer.Stop();
            _abmeldeTimer.Interval = TimeSpan.FromMinutes(15);
            try
            {
                // The fetch is skipped while the context holds unsaved changes and is tried again
                // at the next tick.
                if (!App.Db.ChangeTracker.HasChanges())   // erst, wenn alles gesichert ist
                    await new AbmeldeDienst(App.Db).AbholenAsync(null, null);
            }
            catch { /* still im Hintergrund */ }
            // Restarted even after a failed fetch, because the catch swallows every exception.
            _abmeldeTimer.Start();
        };
        _abmeldeTimer.Start();
    }


    /// <summary>
    /// The program counts as locked while the settings hold a DatenUnterwegsSeit value.
    /// </summary>
    public bool Gesperrt => App.Db.HoleEinstellungen().DatenUnterwegsSeit != null;

    public void SperreAktualisieren()
    {
        bool gesperrt = Gesperrt;
        MenueLeiste.IsEnabled = !gesperrt;
        Suche.IsEnabled = !gesperrt;
        // When locked, the menu and search are disabled and the lock page is shown. When unlocked
        // while the lock page is still shown, the start page opens; otherwise the current page
        // stays.
        if (gesperrt)
            { Inhalt.Content=new Seiten.UnterwegsSeite(this); }
        else if (Inhalt.Content is Seiten.UnterwegsSeite)
            { Oeffne("Start"); }
    }

    public void MenueAktualisieren()
    {
        var einst = App.Db.HoleEinstellungen();
        // Only visibility changes here; Oeffne can still check hidden entries.
        MenueMahnungen.Visibility = einst.MahnwesenAktiv ? Visibility.Visible : Visibility.Collapsed;
        MenueAnkauf.Visibility = MenueGutachten.Visibility = MenueZertifikat.Visibility
            = einst.GoldschmiedeAktiv ? Visibility.Visible : Visibility.Collapsed;
        MenueInventur.Visibility = einst.LagerAktiv ? Visibility.Visible : Visibility.Collapsed;
        MenueAnbieter.Visibility = LizenzDienst.IstAnbieter ? Visibility.Visible : Visibility.Collapsed;
    }

    private void BeimBeendenSichern()
    {
        var einst = App.Db.HoleEinstellungen();
        // No backup when backup-on-exit is off or in demo mode.
        if (!einst.SicherungBeimBeenden || BrataZaDb.Demo) return;

        // With no target set, the user is asked once. Answering No, or leaving the folder dialog
        // without a choice, ends without a backup.
        if (einst.SicherungZiel == "")
        {
            // Noch kein Ziel: einmalig fragen, dann ist die Automatik scharf
            if (MessageBox.Show(
                    "BrataZa möchte Ihre Daten beim Beenden sichern, weiß aber noch nicht, wohin.\n\n" +
                    "Bitte wählen Sie jetzt einen Ordner, z. B. auf Ihrer USB-Sicherungsfestplatte, " +
                    "einem Netzlaufwerk oder in Google Drive. Ab dann wird bei jedem Beenden " +
                    "automatisch dorthin gesichert.\n\nOrdner jetzt wählen?",
                    "BrataZa – Datensicherung",
                    MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;
            if (!Seiten.SicherungSeite.OrdnerWaehlen("Wohin sollen Ihre Datensicherungen gespeichert werden?"))
                return;
        }

        Title = "BrataZa – Datensicherung läuft …";
        Mouse.OverrideCursor = Cursors.Wait;
        var hinweis = new SicherungHinweis(this);
        hinweis.Zeigen("Datensicherung läuft …", $"Ihre Daten werden gesichert nach:\n{einst.SicherungZiel}");
        try
        {
            new SicherungDienst(App.Db, App.Datenordner).Erstellen(einst.SicherungZiel);
            hinweis.Zeigen("✓ Datensicherung erstellt",
                $"Gesichert am {DateTime.Now:dd.MM.yyyy} um {DateTime.Now:HH:mm} Uhr nach:\n{einst.SicherungZiel}");
            // Blocks the UI thread for 1.5 seconds so that the success message stays visible while
            // the window closes.
            System.Threading.Thread.Sleep(1500);   // die Meldung kurz zeigen, dann weiter
            hinweis.Close();
        }
        catch (Exception ex) when (ex is InvalidOperationException or IOException or UnauthorizedAccessException)
        {
            // Only these three exception types are handled here; any other exception leaves the
            // method, with the cursor still reset in finally.
            hinweis.Close();
            Mouse.OverrideCursor = null;
            Meldung.Fehler($"Die Datensicherung beim Beenden hat nicht geklappt:\n\n{ex.Message}\n\n" +
                "Ihre Daten sind auf diesem Rechner gespeichert. Sie können die Sicherung beim nächsten " +
                "Mal oder unter „Datensicherung“ nachholen.");
        }
        finally
        {
            Mouse.OverrideCursor = null;
        }
    }

    private void Menue_Checked(object sender, RoutedEventArgs e)
    {
        // Ignores Checked events caused by this class reverting or clearing entries.
        if (_wechselAbgebrochen) return;
        var button = (RadioButton)sender;
        // In einer ungespeicherten Seite: nicht wegsteuern, sondern nachfragen.
        if (Inhalt.Content is IVerlassbar aktive && !aktive.DarfVerlassen())
        {
            // Re-checks the previous entry under the guard flag, which puts the radio group back.
            // If there is no previous entry, as on the search page, the clicked entry stays
            // checked while the page is unchanged.
            _wechselAbgebrochen = true;
            if (_aktiverMenuePunkt != null) _aktiverMenuePunkt.IsChecked = true;
            _wechselAbgebrochen = false;
            return;
        }
        // Remembered only after the veto check has passed.
        _aktiverMenuePunkt = button;
        // While locked, every entry leads to the lock page.
        if (Gesperrt) { Inhalt.Content=new Seiten.UnterwegsSeite(this); return; }
        // Each switch builds a new page instance, so the state of the previous page is dropped. A
        // Tag of "Start" or any unknown Tag gives the start page.
        Inhalt.Content = button.Tag switch
        {
            "Kunden" => new Seiten.KundenSeite(),
            "Artikel" => new Seiten.ArtikelSeite(),
            "Katalog" => new Seiten.KatalogSeite(),
            "Auswahl" => new Seiten.AuswahlSeite(),
            "Kalkulation" => new Seiten.KalkulationSeite(),

            "Angebote" => new Seiten.BelegSeite(Belegart.Angebot),
            "Auftraege" => new Seiten.BelegSeite(Belegart.Auftragsbestaetigung),
            "Lieferscheine" => new Seiten.BelegSeite(Belegart.Lieferschein),
            "Rechnungen" => new Seiten.BelegSeite(Belegart.Rechnung),
            "Bestellungen" => new Seiten.BelegSeite(Belegart.Bestellung),
            "Belegeingang" => new Seiten.BelegeingangSeite(),
            "Mahnungen" => new Seiten.MahnungSeite(this),
            "Ankauf" => new Seiten.AnkaufSeite(),
            "Gutachten" => new Seiten.GutachtenSeite(),
            "Zertifikat" => new Seiten.ZertifikatSeite(),
            "Inventur" => new Seiten.InventurSeite(),
            "Briefe" => new Seiten.BriefSeite(),
            "Mailing" => new Seiten.MailingSeite(),
            "Auswertungen" => new Seiten.AuswertungSeite(),
            "Anbieter" => new Seiten.AnbieterSeite(this),
            "Import" => new Seiten.ImportSeite(),
            "Sicherung" => new Seiten.SicherungSeite(),
            "Einstellungen" => new Seiten.EinstellungenSeite(),
            _ => new Seiten.StartSeite(this)
        };
    }

    /// <summary>Gibt an, ob gerade die Startseite angezeigt wird.</summary>
    public bool ZeigtStartseite => Inhalt.Content is Seiten.StartSeite;

    /// <summary>Öffnet einen Hauptbereich direkt über seinen Menüpunkt.</summary>
    public void Oeffne(string ziel)
    {
        // Maps a page name to its menu entry; unknown names map to the start entry.
        var menue = ziel switch
        {
            "Kunden" => MenueKunden,
            "Artikel" => MenueArtikel,
            "Katalog" => MenueKatalog,
            "Auswahl" => MenueAuswahl,
            "Kalkulation" => MenueKalkulation,
            "Angebote" => MenueAngebote,
            "Auftraege" => MenueAuftraege,
            "Lieferscheine" => MenueLieferscheine,
            "Rechnungen" => MenueRechnungen,
            "Bestellungen" => MenueBestellungen,
            "Belegeingang" => MenueBelegeingang,
            "Mahnungen" => MenueMahnungen,
            "Ankauf" => MenueAnkauf,
            "Gutachten" => MenueGutachten,
            "Zertifikat" => MenueZertifikat,
            "Inventur" => MenueInventur,
            "Briefe" => MenueBriefe,
            "Mailing" => MenueMailing,
            "Auswertungen" => MenueAuswertungen,
            "Anbieter" => MenueAnbieter,
            "Import" => MenueImport,
            "Sicherung" => MenueSicherung,
            "Einstellungen" => MenueEinstellungen,
            _ => MenueStart
        };
        // Setting IsChecked on an entry that is already checked does not raise Checked again. So
        // the handler is called directly, which rebuilds that page fresh.
        if (menue.IsChecked == true) Menue_Checked(menue, new RoutedEventArgs());
        else menue.IsChecked = true;
    }

    // ---------- Suche ----------

    private void Suche_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
    {
        // Enter skips the debounce and, unlike the timer, also accepts single-character text.
        if (e.Key != System.Windows.Input.Key.Enter || string.IsNullOrWhiteSpace(Suche.Text)) return;
        _sucheTimer.Stop();
        SucheAusfuehren();
    }

    private void SucheAusfuehren()
    {
        if (string.IsNullOrWhiteSpace(Suche.Text)) return;
        // Moving from one search result page to a new search is never vetoed; any other page that
        // refuses to be left stops the search.
        if (Inhalt.Content is not Seiten.SuchSeite
            && Inhalt.Content is IVerlassbar aktiv && !aktiv.DarfVerlassen()) return;

        _aktiverMenuePunkt = null;   // Ergebnisseite: kein Menüpunkt gilt als aktiv
        // The guard flag keeps Menue_Checked inactive while every entry is unchecked below.
        _wechselAbgebrochen = true;
        foreach (var rb in new[] { MenueStart, MenueKunden, MenueArtikel, MenueKatalog, MenueAuswahl,
                                   MenueKalkulation, MenueAngebote, MenueAuftraege, MenueLieferscheine,
                                   MenueRechnungen, MenueBestellungen, MenueBelegeingang, MenueMahnungen, MenueAnkauf, MenueGutachten, MenueZertifikat, MenueInventur, MenueBriefe, MenueMailing,
                                   MenueAuswertungen, MenueAnbieter, MenueImport, MenueSicherung, MenueEinstellungen })
            rb.IsChecked = false;
        _wechselAbgebrochen = false;

        Inhalt.Content = new Seiten.SuchSeite(this, Suche.Text.Trim());
        // Returns focus to the box with the caret at the end, so typing can go on.
        Suche.Focus();
        Suche.CaretIndex = Suche.Text.Length;
    }

    /// <summary>Öffnet die Kundenseite mit eben angelegtem Kunden.</summary>
    public void ZeigeKunde(int id)
    {
        // If the current page vetoes the switch, Inhalt is not a KundenSeite, the cast gives null
        // and nothing is selected. The same holds for the other Zeige and Neu helpers below.
        Oeffne("Kunden");
        (Inhalt.Content as Seiten.KundenSeite)?.Auswaehlen(id);
    }

    /// <summary>Öffnet die Artikelseite mit den neu auszuzeichnenden Artikeln.</summary>
    public void ZeigeNeuAuszuzeichnende()
    {
        Oeffne("Artikel");
        (Inhalt.Content as Seiten.ArtikelSeite)?.NeuAuszuzeichnendeZeigen();
    }

    /// <summary>Öffnet die Artikelseite mit eben angelegtem Artikel.</summary>
    public void ZeigeArtikel(int id)
    {
        Oeffne("Artikel");
        (Inhalt.Content as Seiten.ArtikelSeite)?.Auswaehlen(id);
    }

    /// <summary>Öffnet die Kalkulationsseite mit einer gespeicherten Kalkulation.</summary>
    public void ZeigeKalkulation(int id)
    {
        Oeffne("Kalkulation");
        (Inhalt.Content as Seiten.KalkulationSeite)?.Auswaehlen(id);
    }

    public void ZeigeAuswahl(int id)
    {
        Oeffne("Auswahl");
        (Inhalt.Content as Seiten.AuswahlSeite)?.Auswaehlen(id);
    }

    /// <summary>Öffnet die Brief-Seite mit einem Brief in Bearbeitung.</summary>
    public void ZeigeBrief(int id)
    {
        Oeffne("Briefe");
        (Inhalt.Content as Seiten.BriefSeite)?.Auswaehlen(id);
    }

    /// <summary>Öffnet die Brief-Seite mit neuem Brief an den angegebenen Kunden.</summary>
    public void NeuerBrief(Kunde k)
    {
        Oeffne("Briefe");
        (Inhalt.Content as Seiten.BriefSeite)?.NeuAn(k);
    }

    /// <summary>Öffnet die Belegseite mit einem neuen Beleg der angegebenen Art für den angegebenen Kunden.</summary>
    public void NeuerBeleg(Belegart art, Kunde k)
    {
        // Only Angebot and Bestellung have their own target. Every other type, including
        // Auftragsbestaetigung and Lieferschein, opens the invoice page.
        string ziel = art switch
        {
            Belegart.Angebot => "Angebote",
            Belegart.Bestellung => "Bestellungen",
            _ => "Rechnungen"
        };
        Oeffne(ziel);
        (Inhalt.Content as Seiten.BelegSeite)?.NeuFuer(k);
    }

    /// <summary>Öffnet die Belegseite zu einem vorhandenen Beleg.</summary>
    public void ZeigeBeleg(Beleg b)
    {
        // Unlike NeuerBeleg, order confirmations and delivery notes go to their own pages; any
        // other type opens the invoice page.
        string ziel = b.Art switch
        {
            Belegart.Angebot => "Angebote",
            Belegart.Auftragsbestaetigung => "Auftraege",
            Belegart.Lieferschein => "Lieferscheine",
            Belegart.Bestellung => "Bestellungen",
            _ => "Rechnungen"
        };
        Oeffne(ziel);
        (Inhalt.Content as Seiten.BelegSeite)?.Auswaehlen(b.Id);
    }
}

/// <summary>Schiebt das Datum ins Raster des Datumswählers (der kennt kein DateOnly).</summary>
public class DateOnlyKonverter : System.Windows.Data.IValueConverter
{
    /// <summary>
    /// A DateOnly becomes a DateTime at midnight; any other value gives null.
    /// </summary>
    public object? Convert(object? value, Type targetType, object? parameter, System.Globalization.CultureInfo culture)
        => value is DateOnly d ? d.ToDateTime(TimeOnly.MinValue) : null;
    /// <summary>
    /// The time part is dropped, and any non-DateTime value gives null.
    /// </summary>
    public object? ConvertBack(object? value, Type targetType, object? parameter, System.Globalization.CultureInfo culture)
        => value is DateTime d ? DateOnly.FromDateTime(d) : null;
}

/// <summary>Eintrag einer Auswahlliste: ein Wert mit seinem Anzeigetext.</summary>
public record Auswahl(object? Wert, string Text)
{
    /// <summary>
    /// Returning Text makes controls that show the object itself display the label rather than the
    /// record's default text.
    /// </summary>
    public override string ToString() => Text;
}
