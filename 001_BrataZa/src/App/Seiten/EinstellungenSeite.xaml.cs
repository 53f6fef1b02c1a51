/*
 * Backs the settings page, where nearly every edit goes into the entity objects of the shared
 * database context and stays there until saving. Anzeigen binds each form section to the settings
 * object or the company object, with a null assignment before each rebind. Speichern collects
 * pending input, checks it, saves, recalculates business-customer prices and precious-metal
 * prices, then calls Anzeigen again. DarfVerlassen asks before the page is left and either saves
 * or discards tracked changes. The provider key is written straight to its columns instead. The
 * Hyreka import actions save pending edits first and stop if that save fails.
 */
#pragma warning disable WPF0081
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.IO;
using BrataZa.App;
using BrataZa.Core.Daten;
using BrataZa.Core.Dienste;
using BrataZa.Core.Druck;
using BrataZa.Core.Import;
using BrataZa.Core.Lizenz;
using BrataZa.Core.Modelle;
using Microsoft.EntityFrameworkCore;
using Microsoft.Win32;

namespace BrataZa.App.Seiten;

/// <summary>Einstellungen. Links und rechts im Betrieb ganz gleich, nur breiter.</summary>
public partial class EinstellungenSeite : UserControl, IVerlassbar
{
    /// <summary>
    /// Every read and write on this page goes through this one context. Unsaved edits wait in its
    /// change tracker until Speichern saves them or the discard branch of DarfVerlassen drops them.
    /// </summary>
    private readonly BrataZaDb _db = App.Db;

    /// <summary>Eine wählbare Textgröße: Prozentwert (0 = automatisch) und Anzeigetext.</summary>
    public record AnzeigeStufe(int Wert, string Text);

    /// <summary>Schrittweite der Textgröße – mehr Stufen als zuvor, damit regelbar bleibt.</summary>
    internal static readonly AnzeigeStufe[] AnzeigeStufen =
    [
        new(0, "Automatisch (empfohlen)"),
        new(90, "Kompakt (90 %)"),
        new(100, "Normal (100 %)"),
        new(115, "Groß (115 %)"),
    ];

    /// <summary>
    /// Filled by WarengruppenLaden and bound to the grid. Rows with Id 0 and a non-blank name count
    /// as new: HatAenderungen reports them, and Speichern adds them. Speichern also checks factors,
    /// surcharges and duplicate names against this list.
    /// </summary>
    private List<Warengruppe> _warengruppen = [];

    /// <summary>Solange der Mailtext vom Programm ins Feld geschrieben wird, nichts übernehmen.</summary>
    private bool _rechnungsMailSetzen;

    /// <summary>Welche Abschnitte offen bleiben sollen. Liegt hier und nicht im Bildschirm, weil
    /// der beim Sichern neu gebaut wird und sonst jedes Mal alles zuklappen würde.</summary>
    private static readonly HashSet<string> Offen = [];

    /// <summary>Die aufklappbaren Abschnitte der Seite.</summary>
    public IEnumerable<Expander> Klappen => Inhalt.Children.OfType<Expander>();

    public EinstellungenSeite()
    {
        // Must come first, because every named control used below exists only after the XAML is
        // loaded.
        InitializeComponent();
        AnzeigeAuswahl.ItemsSource = AnzeigeStufen;
        // Runs before Anzeigen, so the open or closed state of each section comes from the static
        // set Offen and not from the XAML.
        KlappenVorbereiten();
        MwStAuswahl.ItemsSource = Auswahllisten.MwStSaetze;
        // Fills every section from the database. The same method runs again after saving and after
        // the Hyreka actions.
        Anzeigen();
        DatenbankPfad.Text = "Ihre Daten liegen in: " + BrataZaDb.StandardPfad();
        // In demo mode the real path is replaced by a generic placeholder path, and the
        // provider-key button is hidden.
        if (BrataZaDb.Demo)
        {
            DatenbankPfad.Text = "Ihre Daten liegen in: C:\\Users\\<Benutzer>\\AppData\\Local\\BrataZa\\brataza.db";
            SchluesselKnopf.Visibility = Visibility.Collapsed;
        }
    }

    /// <summary>Schreibt den Mailtext für Rechnungen der angezeigten Firma ins Feld.</summary>
    private void RechnungsMailZeigen()
    {
        // Nothing can be filled in while no Firma is bound to the company form.
        if (FirmaMaske.DataContext is not Firma rechnungssteller) return;
        // The flag makes RechnungsMailFeld_TextChanged ignore this programmatic fill, so the
        // displayed template is not taken as the user's own text.
        _rechnungsMailSetzen = true;
        RechnungsMailFeld.Text = BelegAusgabe.RechnungsEmailVorlage(rechnungssteller);
        _rechnungsMailSetzen = false;
    }

    /// <summary>Übernimmt den eigenen Mailtext (ohne Wagenrückläufe). Stimmt er mit dem Standardtext
    /// überein, wird nichts Eigenes gespeichert.</summary>
    private void RechnungsMailFeld_TextChanged(object sender, TextChangedEventArgs e)
    {
        // Ignores fills done by RechnungsMailZeigen, and does nothing while no company is bound.
        if (_rechnungsMailSetzen || FirmaMaske.DataContext is not Firma rechnungssteller) return;
        // Strips carriage returns and trims the text. Text typed with Windows line breaks
        // therefore compares equal to the template when its content is the same.
        var eingabe = RechnungsMailFeld.Text.Replace("\r", "").Trim();
        var vorlage = BelegAusgabe.StandardRechnungsEmail(rechnungssteller);
        // Example: the user leaves the standard text unchanged, so neu is "" and the company keeps
        // no custom text.
        var neu = eingabe == vorlage ? "" : eingabe;
        // Assigns only on a real difference, so an unchanged text does not rewrite the property.
        if (rechnungssteller.EmailTextRechnung != neu)
            rechnungssteller.EmailTextRechnung = neu;
    }

    /// <summary>Setzt die Masken neu ein – nach Speichern und Verwerfen. Firma und Einstellungen sind
    /// zwei verschiedene Datensätze, darum jede Maske aus ihrem eigenen. Statt alles Feld für Feld
    /// per Hand zurückzusetzen, wird der geladene Datensatz einfach neu gebunden.</summary>
    private void Anzeigen()
    {
        // Setting null first forces WPF to rebind even when HoleEinstellungen returns the same
        // object. Assigning an identical DataContext would not refresh the bindings.
        Inhalt.DataContext = null;
        Inhalt.DataContext = _db.HoleEinstellungen();
        FirmaMaske.DataContext = null;
        FirmaMaske.DataContext = _db.HoleFirma();
        GrussMaske.DataContext = null;
        // The greeting form edits the same company object as the company form.
        GrussMaske.DataContext = FirmaMaske.DataContext;
        // Die Mailfirma muss nach dem Neubinden neu bezogen werden, sonst sieht das
        // Formular noch das alte Objekt (genau wie beim Grußtext oben).
        RechnungsMailZeigen();
        EinstellungenMaske.DataContext = null;
        EinstellungenMaske.DataContext = _db.HoleEinstellungen();
        MetallMaske.DataContext = null;
        MetallMaske.DataContext = _db.HoleEinstellungen();
        // One local reference is used for the decisions below, which read several settings at
        // once.
        var einstellungen = _db.HoleEinstellungen();
        // The metal section is shown only when GoldschmiedeAktiv is set. The label section always
        // follows it.
        MetallKarte.Visibility = einstellungen.GoldschmiedeAktiv ? Visibility.Visible : Visibility.Collapsed;
        GoldschmiedeFreigabeZeigen();
        EtikettKarte.Visibility = MetallKarte.Visibility;
        // Maps the stored left margin to one of the two combo entries. For example, 25 mm selects
        // index 1 and 20 mm selects index 0.
        RandAuswahl.SelectedIndex = einstellungen.RandLinksMm > 22 ? 1 : 0;
        PositionenZeigen(einstellungen);
        // BelegSeite.FotoGroesseIndex translates the stored millimetres into the combo index.
        FotoGroesseAuswahl.SelectedIndex = BelegSeite.FotoGroesseIndex(einstellungen.FotoGroesseMm);
        // The password boxes are not bound. They are cleared on every refresh so no typed password
        // outlives a save or a discard.
        PasswortNeu.Clear();
        PasswortWdh.Clear();
        PasswortZeigen();
        // This count is appended to the rate date. For example: "Kurse vom … .  3 Artikel mit
        // Edelmetall."
        var artikelMit = new EdelmetallDienst(_db).ArtikelMitEdelmetall().Count;
        KurseStandText.Text = (einstellungen.KurseStand is { } stand
            ? $"Kurse vom {stand:dd.MM.yyyy HH:mm}."
            : "Noch keine Kurse eingetragen.")
            + (artikelMit > 0 ? $"  {artikelMit} Artikel mit Edelmetall." : "");
        BelegMaske.DataContext = null;
        BelegMaske.DataContext = _db.HoleEinstellungen();
        MailMaske.DataContext = null;
        MailMaske.DataContext = einstellungen;
        MailPasswort.Clear();
        // An empty protected value means no mail password is stored yet. Otherwise the label
        // explains that leaving the box empty keeps the stored one.
        MailPasswortName.Text = einstellungen.SmtpPasswortGeschuetzt != ""
            ? "Passwort (gespeichert; leer lassen = unverändert)" : "Passwort";
        // The provider list is assigned only once. Later refreshes only change the selection.
        if (AnbieterAuswahl.ItemsSource == null)
            AnbieterAuswahl.ItemsSource = MailAnbieter.Alle;
        // While this flag is set, Anbieter_Changed updates only the hint, so selecting the
        // matching provider does not overwrite the stored server settings.
        _anbieterWirdGesetzt = true;
        // Picks the provider whose non-empty SMTP server equals the trimmed stored server. Failing
        // that, a server name containing "kasserver" (in any case) selects the first provider, and
        // anything else leaves no selection.
        AnbieterAuswahl.SelectedItem = MailAnbieter.Alle.FirstOrDefault(a => a.Smtp != "" && a.Smtp == einstellungen.SmtpServer.Trim())
            ?? (einstellungen.SmtpServer.Contains("kasserver", StringComparison.OrdinalIgnoreCase) ? MailAnbieter.Alle[0] : null);
        _anbieterWirdGesetzt = false;
        AnbieterHinweis.Text = (AnbieterAuswahl.SelectedItem as MailAnbieter)?.Hinweis ?? "";
        // Sorting runs in the database. AsEnumerable switches to memory so each number range can
        // be wrapped in a NummernkreisZeile.
        Nummernkreise.ItemsSource = _db.Nummernkreise
            .OrderBy(n => n.Art).AsEnumerable().Select(n => new NummernkreisZeile(n)).ToList();
        WarengruppenLaden();
        // Newest import runs come first, ordered by descending Id.
        Importe.ItemsSource = _db.ImportLaeufe.OrderByDescending(l => l.Id).ToList();
        BriefkopfZeigen();
        LogoZeigen();
        EtikettenZeigen();
        SicherungZielZeigen();
        LizenzZeigen();
    }

    /// <summary>Zeigt den Lizenzstand mit dem Umsatzschnitt und die Installations-Nr.</summary>
    private void LizenzZeigen()
    {
        // A new LizenzDienst is built on the shared context for each call, so the status always
        // reflects the current data.
        var dienst = new LizenzDienst(_db);
        var einstellungen = _db.HoleEinstellungen();
        var heute = DateOnly.FromDateTime(DateTime.Today);
        var status = dienst.Status(heute);

        // The provider gets a fixed text. Everyone else sees the status, an order note and the
        // three-month average revenue against the free limit of 2500.
        LizenzText.Text = LizenzDienst.IstAnbieter
            ? "Sie sind der Anbieter von BrataZa (keine Lizenz nötig)."
            : status.Text
              + (einstellungen.AboAngefragtAm is { } angefragt && !status.Bezahlt
                    ? $". Abo bestellt am {angefragt:dd.MM.yyyy}, die Freischaltung folgt."
                    : ".")
              + $" Umsatz im Monatsschnitt der letzten 3 Monate: {status.Umsatzschnitt:N2} € netto"
              + $" (kostenlos bis {2500m:N0} €).";

        // The registration date is appended only when RegistriertAm is set.
        InstallationText.Text = "Installations-Nr. " + dienst.InstallationsId()
                                + (einstellungen.RegistriertAm is { } am ? $" · registriert am {am:dd.MM.yyyy}" : "");
    }

    /// <summary>Nachbestellen ist hier dasselbe wie auf dem Hinweis in der Kopfzeile – nur
    /// praktisch, solange das Fenster noch offen ist.</summary>
    private void AboAbschliessen_Click(object sender, RoutedEventArgs e)
    {
        // The licence text is refreshed only when the dialog closes with true.
        if (new AboAnmeldungFenster { Owner = Window.GetWindow(this) }.ShowDialog() == true)
            LizenzZeigen();
    }

    private void CodeEingeben_Click(object sender, RoutedEventArgs e)
    {
        // Empty or whitespace-only input (also a cancelled dialog, if that returns empty) ends the
        // handler without touching the licence.
        var text = EingabeDialog.Fragen(Window.GetWindow(this), "Freischaltcode",
            "Bitte fügen Sie den Freischaltcode ein, den Sie per E-Mail bekommen haben:");
        if (string.IsNullOrWhiteSpace(text)) return;

        try
        {
            // An InvalidOperationException from entering the code is shown as an error message.
            // Other exception types are not caught here.
            var ergebnis = new LizenzDienst(_db).Eintragen(text);
            Meldung.Info($"BrataZa ist freigeschaltet: {ergebnis.EditionText}, gültig bis {ergebnis.GueltigBis:dd.MM.yyyy}.");
            LizenzZeigen();
            // Die Freigabe gilt gleich mit der Lizenz – wer Goldschmiede freigeschaltet hat,
            // muss nicht noch nachsehen, dass der Abschnitt zu ist.
            FreigabeNeu();
        }
        catch (InvalidOperationException fehler)
        {
            // Shows the exception message unchanged.
            Meldung.Fehler(fehler.Message);
        }
    }

    /// <summary>Fragt den Server nach, unabhängig von der automatischen Prüfung einmal am Tag.</summary>
    private void Pruefen_Click(object sender, RoutedEventArgs e)
    {
        // erzwingen: true asks the server right away instead of waiting for the once-a-day check.
        // The licence text is then redrawn with the result.
        App.ServerAbgleich(erzwingen: true);
        LizenzZeigen();
    }

    /// <summary>Der Menüpunkt „BrataZa-Kunden“ erscheint hier direkt, damit die Verwaltung
    /// sofort da ist, ohne das Programm neu starten zu müssen.</summary>
    private void AnbieterSchluessel_Click(object sender, RoutedEventArgs ev)
    {
        // Only files with the .wkschluessel extension are offered.
        var dialog = new OpenFileDialog
        {
            Title = "Anbieter-Schlüssel wählen",
            Filter = "BrataZa-Anbieterschlüssel (*.wkschluessel)|*.wkschluessel",
        };
        // A cancelled dialog changes nothing.
        if (dialog.ShowDialog() != true) return;

        try
        {
            // Einlesen writes the protected key and the token onto this tracked settings object.
            var einstellungen = _db.HoleEinstellungen();
            AnbieterSchluessel.Einlesen(einstellungen, dialog.FileName);
            // Gezielt und ohne den übrigen Inhalt zu fassen: SaveChanges nähme alle anderen
            // offenen Änderungen der Seite gleich mit, die noch auf „Speichern“ warten.
            _db.Einstellungen.Where(x => x.Id == einstellungen.Id).ExecuteUpdate(x => x
                .SetProperty(y => y.AnbieterSchluesselGeschuetzt,    einstellungen.AnbieterSchluesselGeschuetzt)
                .SetProperty(y => y.AnbieterToken,                   einstellungen.AnbieterToken));
            // Marks the just-written values as original values. The change tracker then does not
            // see them as modified, so HatAenderungen does not report them and a later SaveChanges
            // does not write them again.
            var erfasst = _db.Entry(einstellungen);
            erfasst.Property(x => x.AnbieterSchluesselGeschuetzt).OriginalValue = einstellungen.AnbieterSchluesselGeschuetzt;
            erfasst.Property(x => x.AnbieterToken).OriginalValue = einstellungen.AnbieterToken;

            // Switches the static provider flag at once, so LizenzZeigen and the main menu show
            // the provider state without a restart.
            LizenzDienst.IstAnbieter = true;
            (Window.GetWindow(this) as HauptFenster)?.MenueAktualisieren();
            Meldung.Info("Der Anbieter-Schlüssel ist eingelesen. Links gibt es jetzt den Menüpunkt „BrataZa-Kunden“."
                         + " Bewahren Sie die Schlüsseldatei sicher auf, z. B. auf einem USB-Stick im Tresor.");
            LizenzZeigen();
        }
        catch (InvalidOperationException fehler)
        {
            // Failures from reading the key are reported. The direct update above is not attempted
            // when Einlesen throws.
            Meldung.Fehler(fehler.Message);
        }
    }

    // -------------------------------------------------------------- Datensicherung ---

    private void SicherungZielZeigen()
    {
        // SicherungZiel is stored as a string, and an empty string means no backup folder has been
        // chosen.
        var ziel = _db.HoleEinstellungen().SicherungZiel;
        // Shows a placeholder for an empty target, otherwise the path itself.
        SicherungZielText.Text = ziel == "" ? "Noch kein Ordner gewählt" : ziel;
        // The resource names TextLeise and Text must exist. FindResource throws if a key cannot be
        // found.
        SicherungZielText.Foreground = (Brush)FindResource(ziel == "" ? "TextLeise" : "Text");
    }

    private void SicherungOrdner_Click(object sender, RoutedEventArgs e)
    {
        // Refreshes the display only when OrdnerWaehlen reports a chosen folder.
        if (SicherungSeite.OrdnerWaehlen("Ordner für die Datensicherung wählen"))
            SicherungZielZeigen();
    }

    // ------------------------------------------------------------------ Briefkopf ---

    /// <summary>Die Briefpapier-Arten in der Reihenfolge der Anzeige. Der Name setzt sich aus dem
    /// Kundentyp und dem Teil zusammen; danach werden Feldname und Anzeigefelder gebildet.</summary>
    private static readonly string[] BriefkopfArten =
        ["Endkunde", "EndkundeFolgeseite", "Geschaeftskunde", "GeschaeftskundeFolgeseite"];

    /// <summary>
    /// Each entry of BriefkopfArten must match a string property named "Briefkopf" plus the entry
    /// on Einstellungen. The null-forgiving operator assumes that property exists.
    /// </summary>
    private static System.Reflection.PropertyInfo BriefkopfFeld(string art)
        => typeof(Einstellungen).GetProperty("Briefkopf" + art)!;

    private void BriefkopfZeigen()
    {
        // Shows all four letterhead slots from the current settings.
        var einstellungen = _db.HoleEinstellungen();
        foreach (var art in BriefkopfArten)
        {
            // Reads the stored path of this slot through reflection.
            var wert = (string)BriefkopfFeld(art).GetValue(einstellungen)!;
            // The XAML must contain a TextBlock named Briefkopf<art>Text and a Button named
            // Briefkopf<art>Weg for each entry of BriefkopfArten.
            var anzeige = (TextBlock)FindName("Briefkopf" + art + "Text");
            var entfernen = (Button)FindName("Briefkopf" + art + "Weg");
            // Three cases. An empty value shows "– keins –". An existing file shows only its file
            // name, such as "brief.pdf". A path whose file is gone shows "fehlt: " followed by the
            // full path.
            anzeige.Text = wert == "" ? "– keins –" : File.Exists(wert) ? Path.GetFileName(wert) : "fehlt: " + wert;
            anzeige.ToolTip = wert == "" ? null : wert;
            // The remove button exists only for a filled slot.
            entfernen.Visibility = wert == "" ? Visibility.Collapsed : Visibility.Visible;
        }
    }

    private void BriefkopfWaehlen_Click(object sender, RoutedEventArgs e)
    {
        // The button's Tag carries the slot name, such as "EndkundeFolgeseite". It picks both the
        // property and the displayed row.
        var art = (string)((Button)sender).Tag;
        var dialog = new OpenFileDialog { Filter = "PDF-Dateien (*.pdf)|*.pdf", Title = "Briefpapier als PDF wählen" };
        if (dialog.ShowDialog() != true) return;

        // Clears an earlier error before the new attempt.
        FehlerText.Text = "";
        try
        {
            // BriefkopfUebernehmen returns the path that gets stored. The settings property is set
            // only when that call succeeds.
            var gespeichert = App.Ausgabe.BriefkopfUebernehmen(dialog.FileName, art);
            BriefkopfFeld(art).SetValue(_db.HoleEinstellungen(), gespeichert);
        }
        catch (Exception ex) when (ex is InvalidOperationException or IOException or UnauthorizedAccessException)
        {
            // Invalid-operation, IO and access errors appear in the page's error line instead of
            // ending the handler.
            FehlerText.Text = ex.Message;
        }
        // Redraws the slots in every case, so a failed attempt still shows the unchanged state.
        BriefkopfZeigen();
    }

    // -------------------------------------------------------------- Etikettendruck ---

    private void EtikettenZeigen()
    {
        // Fills the label section from the current settings.
        var einstellungen = _db.HoleEinstellungen();
        // Null first, so the rebind below refreshes the form even for the same object.
        EtikettMaske.DataContext = null;
        // The layout, printer and barcode lists are filled only on the first call. Later refreshes
        // keep them.
        if (EtikettLayoutAuswahl.ItemsSource == null)
        {
            EtikettLayoutAuswahl.ItemsSource = Etiketten.Layouts;
            EtikettJustierAuswahl.ItemsSource = Etiketten.Layouts;
            EtikettDruckerAuswahl.ItemsSource = Etikettendruck.Drucker();
            // Each barcode type becomes an (Art, Worte) tuple for the combo box.
            EtikettBarcodeAuswahl.ItemsSource = Strichcode.Arten.Select(a => Tuple.Create(a.Art, a.Worte)).ToList();
        }
        EtikettMaske.DataContext = einstellungen;
        // Index 0 stands for consumer prices and index 1 for business prices. EtikettPreis_Changed
        // maps them back the same way.
        EtikettPreisAuswahl.SelectedIndex = einstellungen.EtikettPreisEndkunde ? 0 : 1;
        // Setting the selection raises EtikettJustier_Changed, which sets _justierLayout and fills
        // the offset boxes for that layout.
        EtikettJustierAuswahl.SelectedItem = Etiketten.Layout(einstellungen.EtikettStandardLayout);
        EtikettDetails.Visibility = einstellungen.EtikettenAktiv ? Visibility.Visible : Visibility.Collapsed;
        EtikettLogoZeigen();
    }

    /// <summary>Zeigt das allgemeine Etikettenlogo und das eigene des gewählten Layouts.</summary>
    private void EtikettLogoZeigen()
    {
        // The general label logo is stored in the settings.
        var allgemein = _db.HoleEinstellungen().EtikettLogo;
        // An empty byte array counts as no logo, just like null.
        var bild = allgemein is { Length: > 0 } ? allgemein : null;
        AllgLogoBild.Source = Fotos.Anzeigen(bild);
        AllgLogoLeer.Visibility = bild == null ? Visibility.Visible : Visibility.Collapsed;
        AllgLogoWeg.Visibility = bild != null ? Visibility.Visible : Visibility.Collapsed;
        // The layout's own logo is looked up only when a layout is chosen for adjustment.
        var eigenes = _justierLayout == null ? null : Etikettendruck.EigenesLogo(_justierLayout);
        EtikettLogoBild.Source = Fotos.Anzeigen(eigenes);
        EtikettLogoLeer.Visibility = eigenes == null ? Visibility.Visible : Visibility.Collapsed;
        EtikettLogoWeg.Visibility = eigenes != null ? Visibility.Visible : Visibility.Collapsed;
    }

    private void EtikettenHaken_Changed(object sender, RoutedEventArgs e)
    {
        // Only a checked box counts as active. Null (the indeterminate state) counts as off.
        var aktiv = EtikettenHaken.IsChecked == true;
        EtikettDetails.Visibility = aktiv ? Visibility.Visible : Visibility.Collapsed;
        // Vorschlag für den naheliegendsten Drucker, wenn noch keiner eingetragen ist.
        if (aktiv && EtikettDruckerAuswahl.Text.Trim() == "" && EtikettDruckerAuswahl.ItemsSource is List<string> drucker)
            EtikettDruckerAuswahl.Text = drucker.FirstOrDefault(d => Etikettendruck.Modell(d) != null
                                                                     || d.Contains("ZPL", StringComparison.OrdinalIgnoreCase)) ?? "";
    }

    /// <summary>Legt den Etikettendrucker als Windows-Drucker an und trägt ihn gleich in die
    /// Auswahl ein.</summary>
    private void EtikettEinrichten_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // Shows the wait cursor while the printer is set up. The finally block always resets
            // it.
            Mouse.OverrideCursor = Cursors.Wait;
            var name = Etikettendruck.Einrichten();
            // Reloads the printer list first, so the new printer appears there before its name is
            // put into the field.
            EtikettDruckerAuswahl.ItemsSource = Etikettendruck.Drucker();
            EtikettDruckerAuswahl.Text = name;
            EtikettMeldung.Text = $"Etikettendrucker „{name}“ ist eingerichtet. Zum Prüfen unten „Testetikett drucken“.";
        }
        catch (IOException fehler)
        {
            // Only IOException is turned into a message in the label section.
            EtikettMeldung.Text = fehler.Message;
        }
        finally
        {
            Mouse.OverrideCursor = null;
        }
    }

    private void EtikettDrucker_TextChanged(object sender, TextChangedEventArgs e)
    {
        // Checks the typed name on every keystroke.
        var name = EtikettDruckerAuswahl.Text.Trim();
        var modell = Etikettendruck.Modell(name);
        // An empty name shows nothing, a recognised model shows it with a tick, and anything else
        // shows a hint about the kind of printer needed.
        EtikettModell.Text = name == "" ? ""
            : modell != null ? $"✓ erkannt: {modell}"
            : "Drucker mit ZPL und 300 dpi wählen.";
    }

    private void EtikettPreis_Changed(object sender, SelectionChangedEventArgs e)
    {
        // SelectedIndex is -1 when the selection is cleared and is ignored then. Index 0 sets
        // consumer prices to true, and index 1 sets them to false.
        if (EtikettPreisAuswahl.SelectedIndex >= 0)
            _db.HoleEinstellungen().EtikettPreisEndkunde = EtikettPreisAuswahl.SelectedIndex == 0;
    }

    /// <summary>Welchen Etikettenbogen man sich gerade anschaut – nur zum Justieren der Lage, nicht
    /// fürs Drucken. <c>null</c>, solange keiner gewählt ist.</summary>
    private EtikettLayout? _justierLayout;

    private void EtikettJustier_Changed(object sender, SelectionChangedEventArgs e)
    {
        // Any selection that is not an EtikettLayout (such as none) clears the field and stops
        // here.
        _justierLayout = EtikettJustierAuswahl.SelectedItem as EtikettLayout;
        if (_justierLayout == null) return;
        EtikettLogoZeigen();
        // Etiketten.Versatz returns the stored X and Y offsets for this layout's key.
        var (x, y) = Etiketten.Versatz(_db.HoleEinstellungen(), _justierLayout.Schluessel);
        // While the flag is set, EtikettVersatz_Changed ignores the text changes made below.
        _versatzWirdGesetzt = true;
        // Zero is shown as a plain "0", and other values with one decimal place.
        EtikettVersatzX.Text = x == 0 ? "0" : x.ToString("0.0");
        EtikettVersatzY.Text = y == 0 ? "0" : y.ToString("0.0");
        _versatzWirdGesetzt = false;
    }

    /// <summary>Die Versatz-Boxen werden beim Wechsel des Bogens neu gefüllt; das wäre als Änderung
    /// gezählt worden, also beim eigentlichen Ändern am Wert.</summary>
    private bool _versatzWirdGesetzt;

    // Zahl im deutschen Format, begrenzt auf ±20 mm; Unlesbares ergibt 0.
    private static double Millimeter(string t) => double.TryParse(t.Trim(), NumberStyles.Float,
        CultureInfo.GetCultureInfo("de-DE"), out var w) ? Math.Clamp(w, -20, 20) : 0;

    private void EtikettVersatz_Changed(object sender, TextChangedEventArgs e)
    {
        // Stores nothing while the boxes are being filled in code or while no layout is chosen.
        if (_versatzWirdGesetzt || _justierLayout == null) return;
        // Writes both offsets at once, even when only one box changed, using the values after
        // Millimeter has clamped them.
        Etiketten.VersatzSetzen(_db.HoleEinstellungen(), _justierLayout.Schluessel,
            Millimeter(EtikettVersatzX.Text), Millimeter(EtikettVersatzY.Text));
    }

    /// <summary>Einen halben Millimeter weiter, zurück oder auf null. Schreibt in den Text; das löst das
    /// Verbuchen aus, genau wie Tippen.</summary>
    private void VersatzSchritt_Click(object sender, RoutedEventArgs e)
    {
        // The Tag is two characters: 'x' or 'y' picks the box, and '+' or '-' picks the direction.
        // For example, "y-" moves the Y offset back by 0.5 mm.
        if (_justierLayout == null || sender is not FrameworkElement { Tag: string art }) return;
        var box = art[0] == 'x' ? EtikettVersatzX : EtikettVersatzY;
        var de = CultureInfo.GetCultureInfo("de-DE");
        // Unreadable box text is treated as 0 before stepping.
        var hier = double.TryParse(box.Text.Trim(), NumberStyles.Float, de, out var aktuell) ? aktuell : 0;
        // Rounds to one decimal and keeps the ±20 limit. For example, 19,8 plus 0,5 gives 20,3,
        // which is clamped to 20.
        var neu = Math.Clamp(Math.Round(hier + (art[1] == '+' ? 0.5 : -0.5), 1), -20, 20);
        // Setting the text raises EtikettVersatz_Changed, which stores the new offset.
        box.Text = neu == 0 ? "0" : neu.ToString("0.0", de);
    }

    private void EtikettTest_Click(object sender, RoutedEventArgs e)
    {
        // Pushes pending field input into the settings first, so the test label uses the values
        // just typed.
        Uebernehmen();
        if (_justierLayout == null) return;
        // A non-null result from Testetikett is shown as the message. Null leads to the success
        // text.
        EtikettMeldung.Text = Etikettendruck.Testetikett(_db.HoleEinstellungen(), _justierLayout)
                              ?? $"Testetikett „{_justierLayout.Name}“ ist an den Drucker gegangen.";
    }

    /// <summary>Das Etikettenlogo gibt es je Bogen unabhängig vom Datensatz: eines für alle, und je
    /// Layout (womöglich mit anderer Größe) eines eigenes.</summary>
    private void EtikettLogoWaehlen_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFileDialog { Filter = Fotos.Filter, Title = "Logo für die Etiketten wählen" };
        if (dialog.ShowDialog() != true) return;

        FehlerText.Text = "";
        try
        {
            // Without a chosen layout the handler returns after the file dialog, without loading
            // the picture.
            if (_justierLayout == null) return;
            // The picture is shrunk before it is stored. Read errors fall into the catch below.
            var bytes = Fotos.LogoVerkleinern(dialog.FileName);
            // Looks in the locally tracked logos first, so a logo added on this page but not yet
            // saved is found and updated instead of being added twice.
            var vorhandenes = _db.EtikettLogos.Local.FirstOrDefault(x => x.Layout == _justierLayout.Schluessel)
                              ?? _db.EtikettLogos.FirstOrDefault(x => x.Layout == _justierLayout.Schluessel);
            // Adds a new record when the layout has no logo yet, otherwise replaces the bytes of
            // the existing one.
            if (vorhandenes == null)
                _db.EtikettLogos.Add(new EtikettLogo { Layout = _justierLayout.Schluessel, Daten = bytes });
            else
                vorhandenes.Daten = bytes;
        }
        catch (Exception ex) when (ex is NotSupportedException or IOException or UnauthorizedAccessException
                                       or FileFormatException or ArgumentException)
        {
            FehlerText.Text = "Das Bild lässt sich nicht lesen: " + ex.Message;
        }
        // Redraws the logos whether or not the picture could be read.
        EtikettLogoZeigen();
    }

    private void EtikettLogoEntfernen_Click(object sender, RoutedEventArgs e)
    {
        if (_justierLayout == null) return;
        // Removes logos that are only tracked locally. For ones added but not saved yet, removal
        // simply drops them from tracking.
        _db.EtikettLogos.RemoveRange(_db.EtikettLogos.Local.Where(x => x.Layout == _justierLayout.Schluessel).ToList());
        // Also marks the stored logos of this layout for deletion. Both removals take effect only
        // on save.
        _db.EtikettLogos.RemoveRange(_db.EtikettLogos.Where(x => x.Layout == _justierLayout.Schluessel));
        EtikettLogoZeigen();
    }

    private void AllgLogoWaehlen_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFileDialog { Filter = Fotos.Filter, Title = "Logo für alle Etiketten wählen" };
        if (dialog.ShowDialog() != true) return;

        FehlerText.Text = "";
        try
        {
            // Replaces the general label logo in the settings. It is written to the database on
            // save.
            _db.HoleEinstellungen().EtikettLogo = Fotos.LogoVerkleinern(dialog.FileName);
        }
        catch (Exception ex) when (ex is NotSupportedException or IOException or UnauthorizedAccessException
                                       or FileFormatException or ArgumentException)
        {
            FehlerText.Text = "Das Bild lässt sich nicht lesen: " + ex.Message;
        }
        EtikettLogoZeigen();
    }

    private void AllgLogoEntfernen_Click(object sender, RoutedEventArgs e)
    {
        // Null removes the general logo, and EtikettLogoZeigen then shows the placeholder.
        _db.HoleEinstellungen().EtikettLogo = null;
        EtikettLogoZeigen();
    }

    private void LogoZeigen()
    {
        // The company logo is stored on the Firma record, separate from the label logos.
        var bytes = _db.HoleFirma().Logo;
        LogoBild.Source = Fotos.Anzeigen(bytes);
        // Null and an empty array both show the placeholder and hide the remove button.
        LogoLeer.Visibility = bytes == null || bytes.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
        LogoWeg.Visibility = bytes != null && bytes.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    private void LogoWaehlen_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFileDialog { Filter = Fotos.Filter, Title = "Firmenlogo wählen" };
        if (dialog.ShowDialog() != true) return;

        FehlerText.Text = "";
        try
        {
            // The shrunk picture is set on the company. It is saved only through Speichern.
            _db.HoleFirma().Logo = Fotos.LogoVerkleinern(dialog.FileName);
        }
        catch (Exception ex) when (ex is NotSupportedException or IOException or UnauthorizedAccessException
                                       or FileFormatException or ArgumentException)
        {
            FehlerText.Text = "Das Bild lässt sich nicht lesen: " + ex.Message;
        }
        LogoZeigen();
    }

    private void LogoEntfernen_Click(object sender, RoutedEventArgs e)
    {
        // Clears only the stored bytes. The change is saved like any other edit.
        _db.HoleFirma().Logo = null;
        LogoZeigen();
    }

    /// <summary>Einen Briefkopf vergessen: den Dateinamen löschen. Die Datei selbst bleibt liegen.</summary>
    private void BriefkopfEntfernen_Click(object sender, RoutedEventArgs e)
    {
        // The Tag names the slot, as in BriefkopfWaehlen_Click.
        var art = (string)((Button)sender).Tag;
        // Stores an empty string, which BriefkopfZeigen shows as "– keins –".
        BriefkopfFeld(art).SetValue(_db.HoleEinstellungen(), "");
        BriefkopfZeigen();
    }

    /// <summary>Druckt eine Musterrechnung als Entwurf, ohne eine Rechnungsnummer zu vergeben.</summary>
    private void Probedruck_Click(object sender, RoutedEventArgs e)
    {
        // Takes over pending input first, so header text, footer text and positions in the sample
        // match the form.
        Uebernehmen();
        // A Tag of "Geschaeftskunde" builds a business-customer sample. Anything else builds a
        // consumer sample.
        var geschaeft = ((Button)sender).Tag as string == "Geschaeftskunde";
        // The sample is built in memory only and never added to the context, so no invoice number
        // is used up and nothing is saved.
        var muster = new Beleg
        {
            Art = Belegart.Rechnung,
            Nummer = "MUSTER",
            Kundentyp = geschaeft ? Kundentyp.Geschaeftskunde : Kundentyp.Endkunde,
            Kundenname = geschaeft ? "Juwelier Beispiel GmbH" : "Erika Mustermann",
            Anschrift = "Musterweg 12\n12345 Musterstadt",
            Briefanrede = geschaeft ? "Sehr geehrte Damen und Herren," : "Sehr geehrte Frau Mustermann,",
            Kopftext = _db.HoleEinstellungen().KopftextRechnung,
            Fusstext = _db.HoleEinstellungen().FusstextRechnung,
            Bruttopreise = !geschaeft,
            ZahlungszielTage = _db.HoleEinstellungen().StandardZahlungszielTage,
            Steuerfall = _db.HoleFirma().Kleinunternehmer ? Steuerfall.Kleinunternehmer : Steuerfall.Inland,
        };
        // Mehr denn eine Seite, damit die Folgeseite mitgeprüft werden kann – auf ihrem eigenen Blatt.
        for (var n = 1; n <= 22; n++)
            muster.Positionen.Add(new Belegposition
            {
                Nr = n, Typ = Positionstyp.Artikel, Bezeichnung = $"Musterposition {n}",
                Menge = n, Einzelpreis = 49.50m * n,
            });

        try
        {
            var einstellungen = _db.HoleEinstellungen();
            var optionen = BelegPdf.OptionenFuer(muster, einstellungen);
            // The PDF options are taken from the sample and the settings. Only the draft flag is
            // forced on.
            optionen.AlsEntwurf = true;
            var dokument = BelegPdf.Erstellen(muster, _db.HoleFirma(), einstellungen, null, optionen);
            // The time in the file name keeps prints from different seconds apart in the temp
            // folder.
            var pfad = Path.Combine(Path.GetTempPath(),
                $"BrataZa Probedruck {DateTime.Now:HHmmss}.pdf");
            File.WriteAllBytes(pfad, dokument);
            // Shows the written PDF in the program's own PDF window, opened from this page.
            PdfFenster.Zeigen(pfad, this);
        }
        catch (Exception ex)
        {
            // Any exception during building, writing or showing the PDF becomes a message in the
            // error line.
            FehlerText.Text = "Probedruck nicht möglich: " + ex.Message;
        }
    }

    // --------------------------------------------------- Eingabe der Tabellenzahlen ---

    private void Tabelle_EinKlickBearbeiten(object sender, MouseButtonEventArgs e)
    {
        // Walks up from the clicked element to its cell. Non-visual elements, such as text runs,
        // have no visual parent, so the logical parent is used for them.
        var quelle = e.OriginalSource as DependencyObject;
        while (quelle != null && quelle is not DataGridCell)
            quelle = quelle is Visual ? VisualTreeHelper.GetParent(quelle) : LogicalTreeHelper.GetParent(quelle);

        // Stops when the click was not inside a cell, when the cell is already editing or
        // read-only, or when the sender is not a DataGrid.
        if (quelle is not DataGridCell zelle || zelle.IsEditing || zelle.IsReadOnly
            || sender is not DataGrid tabelle)
            return;

        if (!zelle.IsFocused) zelle.Focus();
        tabelle.SelectedItem = zelle.DataContext;
        // Selecting the row and starting the edit on the same click lets a cell be edited with one
        // click instead of two.
        tabelle.BeginEdit(e);
    }

    // ----------------------------------------------------------------- Warengruppen ---

    private void WarengruppenLaden()
    {
        // Loads the groups with their articles, sorted by name, and keeps the list for validation
        // and saving.
        _warengruppen = _db.Warengruppen.Include(w => w.Artikel).OrderBy(w => w.Name).ToList();
        Warengruppen.ItemsSource = _warengruppen;
        // Die alten Spalten nur zeigen, wenn eine Warengruppe sie noch nutzt.
        var altLaeuft = _warengruppen.Any(w => w.Kalkulationsfaktor.HasValue || w.GkAufschlag.HasValue);
        WgAufschlagSpalte.Visibility = _warengruppen.Any(w => w.GkAufschlag.HasValue) ? Visibility.Visible : Visibility.Collapsed;
        WgFaktorSpalte.Visibility = _warengruppen.Any(w => w.Kalkulationsfaktor.HasValue) ? Visibility.Visible : Visibility.Collapsed;
        WgAltHinweis.Visibility = altLaeuft ? Visibility.Visible : Visibility.Collapsed;
    }

    private void NeueWarengruppe_Click(object sender, RoutedEventArgs e)
    {
        // Sonst bleiben Eingaben gefangen, die den Speichervorgang stören.
        Warengruppen.CommitEdit(DataGridEditingUnit.Row, true);
        // The dialog gets the default factor and the default surcharge from the settings.
        var dialog = new WarengruppeDialog(_db.HoleEinstellungen().StandardKalkulationsfaktor,
                                           _db.HoleEinstellungen().StandardGkAufschlag) { Owner = Window.GetWindow(this) };
        // Nothing changes when the dialog is cancelled or returns no group.
        if (dialog.ShowDialog() != true || dialog.Ergebnis is null) return;

        // Reloads the list, then selects the new group by its Id and scrolls it into view.
        WarengruppenLaden();
        Warengruppen.SelectedItem = _warengruppen.FirstOrDefault(w => w.Id == dialog.Ergebnis.Id);
        if (Warengruppen.SelectedItem != null) Warengruppen.ScrollIntoView(Warengruppen.SelectedItem);
    }

    /// <summary>Öffnet die Preisanpassung; offene Eingaben in der Tabelle werden vorher übernommen.</summary>
    private void WarengruppenPreise_Click(object sender, RoutedEventArgs e)
    {
        // Commits open grid edits before the price adjustment dialog reads the groups.
        Warengruppen.CommitEdit(DataGridEditingUnit.Row, true);
        new PreisAnpassungDialog { Owner = Window.GetWindow(this) }.ShowDialog();
    }

    /// <summary>Gibt offen stehende Feldinhalte und Tabellenzeilen in die Datenbank.</summary>
    private void Uebernehmen()
    {
        // Das Feld mit dem Fokus hat seinen Inhalt womöglich noch nicht weitergegeben;
        // darum wird er hier abgeholt, bevor gespeichert wird.
        if (Keyboard.FocusedElement is TextBox offen)
            offen.GetBindingExpression(TextBox.TextProperty)?.UpdateSource();
        // Commits open rows in both grids, then copies the distance fields into the settings.
        Warengruppen.CommitEdit(DataGridEditingUnit.Row, true);
        Nummernkreise.CommitEdit(DataGridEditingUnit.Row, true);
        PositionenUebernehmen();
    }

    /// <summary>Die Abschnitte für Edelmetall und Etiketten erscheinen nur bei gesetztem Haken und
    /// vorhandener Freigabe.</summary>
    private void Goldschmiede_Changed(object sender, RoutedEventArgs e)
    {
        // The sections appear only when the box is checked and the Goldschmiede release is
        // granted.
        MetallKarte.Visibility = GoldschmiedeHaken.IsChecked == true && Freigabe.Goldschmiede ? Visibility.Visible : Visibility.Collapsed;
        EtikettKarte.Visibility = MetallKarte.Visibility;
    }

    /// <summary>Ohne Freigabe ist der Haken gesperrt, und der Hinweis darauf erscheint.</summary>
    private void GoldschmiedeFreigabeZeigen()
    {
        // Without the release the checkbox is disabled and the locked notice is shown.
        var freigegeben = Freigabe.Goldschmiede;
        GoldschmiedeHaken.IsEnabled = freigegeben;
        GoldschmiedeGesperrt.Visibility = freigegeben ? Visibility.Collapsed : Visibility.Visible;
    }

    /// <summary>Aktualisiert die Freigabe und zeichnet danach Einstellungen und Hauptmenü neu,
    /// ohne auf den neuen Tag zu warten.</summary>
    private void FreigabeNeu()
    {
        // Refreshes the release for today. The sections are then drawn from the stored
        // GoldschmiedeAktiv, and the main menu is rebuilt.
        new LizenzDienst(_db).FreigabeAktualisieren(DateOnly.FromDateTime(DateTime.Today));
        var einstellungen = _db.HoleEinstellungen();
        MetallKarte.Visibility = einstellungen.GoldschmiedeAktiv ? Visibility.Visible : Visibility.Collapsed;
        EtikettKarte.Visibility = MetallKarte.Visibility;
        GoldschmiedeFreigabeZeigen();
        (Window.GetWindow(this) as HauptFenster)?.MenueAktualisieren();
    }

    private void Anzeige_Changed(object sender, SelectionChangedEventArgs e)
    {
        // Ignores any selection whose value is not an int, such as no selection. The main window
        // then applies the percentage.
        if (AnzeigeAuswahl.SelectedValue is not int prozent) return;
        if (Window.GetWindow(this) is HauptFenster fenster) fenster.AnzeigeAnwenden(prozent);
    }

    /// <summary>
    /// Only a CheckBox that is actually checked turns the tips on.
    /// </summary>
    private void QuickTipps_Changed(object sender, RoutedEventArgs e)
        => App.QuickTipps = sender is CheckBox box && box.IsChecked == true;

    private void Passwort_Changed(object sender, RoutedEventArgs e) => PasswortZeigen();

    private void PasswortZeigen()
    {
        // The password fields and the note are shown only while the box is checked.
        var an = PasswortHaken.IsChecked == true;
        PasswortFelder.Visibility = PasswortHinweis.Visibility = an ? Visibility.Visible : Visibility.Collapsed;
        // When a password hash is already stored, the hint tells the user that empty boxes keep
        // it.
        PasswortStand.Text = _db.HoleEinstellungen().PasswortHash != "" ? "(leer lassen = bisheriges behalten)" : "";
    }

    /// <summary>Die einstellbaren Abstände von oben mit ihrem Zugriff auf die Einstellungen.</summary>
    private (TextBox Feld, Func<Einstellungen, int> Wert, Action<Einstellungen, int> Setzen)[] Positionen => [
        (InfoObenEk, e => BelegPdf.InfoblockOben(e, false, true), (e, v) => e.InfoblockObenEndkunde = v),
        (InfoObenGk, e => BelegPdf.InfoblockOben(e, true, true), (e, v) => e.InfoblockObenGeschaeftskunde = v),
        (AnschriftObenEk, e => BelegPdf.AnschriftOben(e, false), (e, v) => e.AnschriftObenEndkunde = v),
        (AnschriftObenGk, e => BelegPdf.AnschriftOben(e, true), (e, v) => e.AnschriftObenGeschaeftskunde = v),
        (FolgeObenEk, e => BelegPdf.FolgeseiteOben(e, false), (e, v) => e.FolgeseiteObenEndkunde = v),
        (FolgeObenGk, e => BelegPdf.FolgeseiteOben(e, true), (e, v) => e.FolgeseiteObenGeschaeftskunde = v),
    ];

    private void PositionenZeigen(Einstellungen e)
    {
        // Shows the value in effect for each distance.
        foreach (var (feld, wert, _) in Positionen) feld.Text = wert(e).ToString();
    }

    private void PositionenUebernehmen()
    {
        var einstellungen = _db.HoleEinstellungen();
        // Writes only integers from 10 to 150 that differ from the value in effect. Retyping the
        // shown value therefore leaves the property untouched, and invalid text is skipped here
        // and caught by PositionenGueltig when saving.
        foreach (var (feld, wert, setzen) in Positionen)
            if (int.TryParse(feld.Text.Trim(), out var zahl) && zahl is >= 10 and <= 150 && zahl != wert(einstellungen))
                setzen(einstellungen, zahl);
    }

    /// <summary>Sind alle Abstände ganze Zahlen zwischen 10 und 150 mm?</summary>
    private bool PositionenGueltig() => Positionen.All(p => int.TryParse(p.Feld.Text.Trim(), out var zahl) && zahl is >= 10 and <= 150);

    private void Rand_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // The combo item's Tag must be an integer string. The margin is assigned only when it
        // differs from the stored one.
        if (RandAuswahl.SelectedItem is ComboBoxItem eintrag && eintrag.Tag is string wert
            && _db.HoleEinstellungen() is { } move && move.RandLinksMm != int.Parse(wert))
            move.RandLinksMm = int.Parse(wert);
    }

    /// <summary>Setzt die Größe des Fotoplatzes; sie gilt für jeden bedruckten Beleg.</summary>
    private void FotoGroesse_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Works like the margin handler. The Tag holds the photo size in millimetres, and the size
        // is written only on a change.
        if (FotoGroesseAuswahl.SelectedItem is ComboBoxItem eintrag && eintrag.Tag is string wert
            && _db.HoleEinstellungen() is { } move && move.FotoGroesseMm != int.Parse(wert))
            move.FotoGroesseMm = int.Parse(wert);
    }

    /// <summary>Gibt es noch ungespeicherte Änderungen?</summary>
    private bool HatAenderungen()
    {
        // Collects pending input and runs change detection first, so HasChanges sees every edit
        // made through the bindings.
        Uebernehmen();
        _db.ChangeTracker.DetectChanges();
        // Typed passwords count as changes because they are not bound to an entity. New, named
        // group rows count too, because they are not added to the context before saving.
        return PasswortNeu.Password != "" || MailPasswort.Password != "" || _db.ChangeTracker.HasChanges()
               || _warengruppen.Any(w => w.Id == 0 && !string.IsNullOrWhiteSpace(w.Name));
    }

    public bool DarfVerlassen()
    {
        // Without changes the page may be left without asking.
        if (!HatAenderungen()) return true;
        // Null means cancel and keeps the page open. True saves, and leaving is allowed only if
        // that save succeeds.
        var antwort = Meldung.SpeichernFrage();
        if (antwort == null) return false;
        if (antwort == true) return Speichern();

        // Verwerfen: Neues wird losgelöst, Geändertes und Gelöschtes aus der Datenbank neu geladen.
        foreach (var eintrag in _db.ChangeTracker.Entries().ToList())
        {
            // New entities are detached, so they are never inserted. Modified and deleted ones get
            // their database values back through Reload.
            if (eintrag.State == EntityState.Added) eintrag.State = EntityState.Detached;
            else if (eintrag.State is EntityState.Modified or EntityState.Deleted) eintrag.Reload();
        }
        return true;
    }

    private bool Speichern()
    {
        // Collects pending field and grid input before anything is checked.
        Uebernehmen();
        // Clears both the success message and the error message.
        Gespeichert.Text = FehlerText.Text = "";
        var einstellungen = _db.HoleEinstellungen();

        // Zahlen als Freitext dürfen nichts anrichten.
        if (einstellungen.StandardKalkulationsfaktor <= 0) { FehlerText.Text = "Der Kalkulationsfaktor muss größer als 0 sein."; return false; }
        if (einstellungen.StandardGkAufschlag < 0)
        { FehlerText.Text = "Der Aufschlag für Geschäftskundenpreise darf nicht negativ sein."; return false; }
        if (einstellungen.StandardStundensatz < 0)
        { FehlerText.Text = "Der Stundensatz darf nicht negativ sein."; return false; }
        if (!PositionenGueltig())
        { FehlerText.Text = "Die Abstände von oben (Anschrift, Block mit Nummer und Datum, Folgeseiten) bitte zwischen 10 und 150 mm angeben."; return false; }
        if (einstellungen.MahnFristTage < 1) { FehlerText.Text = "Die Frist je Mahnung muss mindestens 1 Tag sein."; return false; }
        if (einstellungen.MahnGebuehr1 < 0 || einstellungen.MahnGebuehr2 < 0 || einstellungen.MahnGebuehr3 < 0)
        { FehlerText.Text = "Mahngebühren dürfen nicht negativ sein."; return false; }
        if (einstellungen.StandardZahlungszielTage < 0 || einstellungen.AngebotGueltigTage < 0 || einstellungen.LastschriftTage < 0)
        { FehlerText.Text = "Tage dürfen nicht negativ sein."; return false; }
        if (einstellungen.KursGold < 0 || einstellungen.KursSilber < 0 || einstellungen.KursPlatin < 0 || einstellungen.KursPalladium < 0)
        { FehlerText.Text = "Edelmetallkurse dürfen nicht negativ sein."; return false; }
        if (einstellungen.MetallAufschlag <= -100)
        { FehlerText.Text = "Der Aufschlag auf den Metallkurs muss größer als −100 % sein."; return false; }
        if (einstellungen.EtikettDruckstaerke is < -10 or > 10)
        { FehlerText.Text = "Die Druckstärke bitte zwischen −10 und +10 wählen."; return false; }
        // Leer ist erlaubt.
        if (einstellungen.MetallFaktorEndkunde is <= 0)
        { FehlerText.Text = "Der Faktor auf Edelmetall muss größer als 0 sein (oder leer)."; return false; }

        if (PasswortNeu.Password != "" || PasswortWdh.Password != "")
        {
            // Both boxes must be identical, for example to catch a typo in the repeat box.
            if (PasswortNeu.Password != PasswortWdh.Password)
            { FehlerText.Text = "Die beiden Passwörter stimmen nicht überein."; return false; }
            // An ArgumentException from setting the password is shown as the message, and saving
            // stops.
            try { PasswortDienst.Setzen(einstellungen, PasswortNeu.Password); }
            catch (ArgumentException ex) { FehlerText.Text = ex.Message; return false; }
            // The boxes are cleared only after the password was set successfully.
            PasswortNeu.Clear();
            PasswortWdh.Clear();
        }

        // Turning on the password prompt requires a stored password hash.
        if (einstellungen.PasswortAktiv && einstellungen.PasswortHash == "")
        { FehlerText.Text = "Für die Passwortabfrage bitte ein Passwort eintragen."; return false; }

        // The port is checked only when a server is entered. Valid ports are 1 to 65535.
        if (einstellungen.SmtpServer.Trim() != "" && einstellungen.SmtpPort is <= 0 or >= 65536)
        { FehlerText.Text = "Bitte einen gültigen Port für den Mailserver eintragen (meist 587 oder 465)."; return false; }
        // An empty box keeps the stored mail password. A typed one is stored protected, and the
        // box is cleared.
        if (MailPasswort.Password != "")
        {
            einstellungen.SmtpPasswortGeschuetzt = MailKonto.Schuetzen(MailPasswort.Password);
            MailPasswort.Clear();
        }

        // Null factors and null surcharges do not match these patterns, so empty group values
        // pass.
        if (_warengruppen.Any(w => w.Kalkulationsfaktor is <= 0))
        { FehlerText.Text = "Ein Warengruppen-Faktor muss größer als 0 sein."; return false; }
        if (_warengruppen.Any(w => w.GkAufschlag is < 0))
        { FehlerText.Text = "Ein Warengruppen-Aufschlag darf nicht negativ sein."; return false; }

        // Compares trimmed, lower-case names, so "Ringe" and " ringe " count as duplicates. Blank
        // names are left out of the check.
        var namen = _warengruppen.Where(w => !string.IsNullOrWhiteSpace(w.Name))
                                 .Select(w => w.Name.Trim().ToLowerInvariant()).ToList();
        if (namen.Count != namen.Distinct().Count())
        { FehlerText.Text = "Eine Warengruppe ist doppelt vorhanden."; return false; }

        // Only new rows with a name are trimmed and added. Blank new rows are never added.
        foreach (var w in _warengruppen.Where(w => w.Id == 0 && !string.IsNullOrWhiteSpace(w.Name)))
        {
            w.Name = w.Name.Trim();
            _db.Warengruppen.Add(w);
        }

        // Die IBAN erscheint auf Rechnungen; ein Zahlendreher wäre dort nur noch mit viel
        // Aufwand zu finden. Die Prüfziffer der IBAN sagt dagegen sofort Nein.
        var firma = _db.HoleFirma();
        // The IBAN is normalised first, then its check digits decide whether saving may go on.
        firma.Iban = IbanPruefer.Normalisieren(firma.Iban);
        if (!IbanPruefer.IstGueltig(firma.Iban))
        { FehlerText.Text = "Die IBAN scheint nicht zu stimmen."; return false; }

        // Runs detection again so IsModified below reflects the latest values.
        _db.ChangeTracker.DetectChanges();
        var eintrag = _db.Entry(einstellungen);

        // Nur wenn die Kurse selbst geändert wurden – den Zeitstempel nachzuziehen,
        // würde auch beim Ändern eines Warnwerts „Kurse vom …“ neu setzen.
        if (new[] { "KursGold", "KursSilber", "KursPlatin", "KursPalladium" }.Any(n => eintrag.Property(n).IsModified))
            einstellungen.KurseStand = DateTime.Now;

        // This first save writes the settings, so the price calculation below works with the
        // stored factors and surcharges.
        _db.SaveChanges();

        // Geschäftskundenpreise neu rechnen, außer bei Artikeln mit eigenem Händlerpreis
        // oder ohne Einkaufspreis.
        foreach (var artikel in _db.Artikel.Include(x => x.Warengruppe)
                     .Where(x => !x.GkPreisManuell && x.Einkaufspreis != null).ToList())
            PreisRechner.GeschaeftskundenpreisAktualisieren(artikel, einstellungen);
        _db.SaveChanges();

        var nachgetragen = new EdelmetallDienst(_db).PreiseNachfuehren();   // danach wirken auch die neuen Kurse
        (Window.GetWindow(this) as HauptFenster)?.MenueAktualisieren();
        // Counts labelled items whose price is now too low after the recalculation.
        var ueber = new AuszeichnungDienst(_db).ZuGuenstig().Count;
        // Example: three recalculated articles and one such item give "Gespeichert. 3 Artikel mit
        // Edelmetall neu berechnet. 1 ausgezeichnete Stück ist jetzt zu günstig, siehe
        // Startseite."
        Gespeichert.Text = (nachgetragen > 0 ? $"Gespeichert. {nachgetragen} Artikel mit Edelmetall neu berechnet." : "Gespeichert.")
                           + (ueber > 0 ? $" {ueber} ausgezeichnete {(ueber == 1 ? "Stück ist" : "Stücke sind")} jetzt zu günstig, siehe Startseite." : "");
        // Rebinds every form from the saved data, which also clears the password boxes.
        Anzeigen();
        return true;
    }

    private void Speichern_Click(object sender, RoutedEventArgs e) => Speichern();

    // -------------------------------------------------------------------- Klappen ---

    /// <summary>Stellt die zuletzt offenen Abschnitte wieder her, merkt sich Auf- und Zuklappen und
    /// rollt einen geöffneten Abschnitt ins Bild.</summary>
    private void KlappenVorbereiten()
    {
        foreach (var klappe in Klappen)
        {
            // The Header must be a string. It is the key in the static set, so sections with the
            // same title share one state.
            var titel = (string)klappe.Header;
            klappe.IsExpanded = Offen.Contains(titel);
            // Opening a section records its title. The scroll into view waits until Loaded
            // priority, so the expanded content is laid out first.
            klappe.Expanded += (_, _) =>
            {
                Offen.Add(titel);
                Dispatcher.BeginInvoke(() => klappe.BringIntoView(), System.Windows.Threading.DispatcherPriority.Loaded);
            };
            klappe.Collapsed += (_, _) => Offen.Remove(titel);
        }
    }

    /// <summary>Das Mausrad rollt die ganze Seite, es sei denn, ein innerer Bildlauf unter dem Zeiger
    /// kann selbst noch in diese Richtung rollen.</summary>
    private void Rollbereich_PreviewMouseWheel(object sender, MouseWheelEventArgs e)
    {
        // Becomes true after the first, innermost ScrollViewer has been checked. Outer viewers
        // further up are then skipped.
        var knopf = false;
        for (var quelle = e.OriginalSource as DependencyObject; quelle != Rollbereich;
             quelle = quelle is Visual ? VisualTreeHelper.GetParent(quelle) : LogicalTreeHelper.GetParent(quelle))
        {
            // Reaching the root without meeting Rollbereich leaves the event untouched.
            if (quelle == null) return;
            if (knopf) continue;
            if (quelle is not ScrollViewer wiese) continue;
            // Der innere Bildlauf kann noch rollen: dann behält er das Rad.
            if (e.Delta > 0 ? wiese.VerticalOffset > 0 : wiese.VerticalOffset < wiese.ScrollableHeight) return;
            knopf = true;
        }
        // Scrolls the page by minus Delta. For example, a Delta of 120 moves the offset 120 units
        // up. The event is then marked handled.
        Rollbereich.ScrollToVerticalOffset(Rollbereich.VerticalOffset - e.Delta);
        e.Handled = true;
    }

    // ---------------------------------------------------------- Bisherige Übernahmen ---

    /// <summary>Zeigt das Protokoll des gewählten Imports.</summary>
    private void Protokoll_Click(object sender, RoutedEventArgs e)
    {
        // Nothing happens without a selection. An empty or whitespace protocol shows a fixed note
        // instead.
        if (Importe.SelectedItem is ImportLauf lauf)
            Meldung.Info(string.IsNullOrWhiteSpace(lauf.Protokoll) ? "Kein Protokoll vorhanden." : lauf.Protokoll);
    }

    private void HyrekaBank_Click(object sender, RoutedEventArgs e)
    {
        // Pending edits are saved first. If the save fails, the dialog is not opened.
        if (HatAenderungen() && !Speichern()) return;
        var dialog = new BankdatenDialog { Owner = Window.GetWindow(this) };
        dialog.ShowDialog();
        // Rebinds only when the dialog reports that it took over data.
        if (dialog.Uebernommen) Anzeigen();
    }

    private void HyrekaPreise_Click(object sender, RoutedEventArgs e)
    {
        // Same order as the bank import: save first, then the dialog, then a refresh if data was
        // taken over.
        if (HatAenderungen() && !Speichern()) return;
        var dialog = new PreiseHyrekaDialog { Owner = Window.GetWindow(this) };
        dialog.ShowDialog();
        if (dialog.Uebernommen) Anzeigen();
    }

    // ------------------------------------------------------------------ Anbieter ---

    /// <summary>Einen Anbieter gewählt: dessen Server und Port eintragen. Der Benutzername wird nur
    /// gesetzt, wenn noch keiner da ist – dann aus der E-Mail-Adresse der Firma.</summary>
    private void Anbieter_Changed(object sender, SelectionChangedEventArgs e)
    {
        // Anything other than a MailAnbieter, such as a cleared selection, is ignored.
        if (AnbieterAuswahl.SelectedItem is not MailAnbieter anbieter) return;
        // The hint is updated even during a programmatic selection. The settings are not.
        AnbieterHinweis.Text = anbieter.Hinweis;
        if (_anbieterWirdGesetzt) return;
        var einstellungen = _db.HoleEinstellungen();
        // Copies the server, the port and the IMAP server. Storing in the sent folder is set to
        // the opposite of the provider's SelbstAblegen.
        einstellungen.SmtpServer = anbieter.Smtp;
        einstellungen.SmtpPort = anbieter.Port;
        einstellungen.ImapServer = anbieter.Imap;
        einstellungen.MailInGesendetAblegen = !anbieter.SelbstAblegen;
        // The user name is filled from the company email only when it is empty and the provider
        // has an SMTP server.
        if (einstellungen.SmtpBenutzer == "" && anbieter.Smtp != "")
            einstellungen.SmtpBenutzer = _db.HoleFirma().Email;
        // Rebinds the mail form so it shows the values set in code above.
        MailMaske.DataContext = null;
        MailMaske.DataContext = einstellungen;
    }

    /// <summary>Solange die Auswahl beim Anzeigen gesetzt wird, nichts in die Einstellungen übernehmen.</summary>
    private bool _anbieterWirdGesetzt;

    private async void Testmail_Click(object sender, RoutedEventArgs e)
    {
        // Gesendet wird, was gerade im Feld steht – ohne Speichern ginge das leicht schief.
        if (HatAenderungen() && !Speichern()) return;
        var einstellungen = _db.HoleEinstellungen();
        // The company email is the recipient. If it is empty, the SMTP user name is used instead.
        var an = _db.HoleFirma().Email.Trim() != "" ? _db.HoleFirma().Email.Trim() : einstellungen.SmtpBenutzer.Trim();
        // Without direct sending set up, no attempt is made.
        if (!einstellungen.DirektVersand)
        {
            TestmailText.Text = "Bitte zuerst Server und Benutzername eintragen.";
            return;
        }
        // The button stays disabled while sending and is enabled again in finally, whatever the
        // result.
        TestmailKnopf.IsEnabled = false;
        TestmailText.Text = $"Sende an {an} …";
        try
        {
            // A non-null result is shown as is. Null leads to the success message.
            TestmailText.Text = await MailKonto.SendenAsync(an, "Testmail aus BrataZa",
                "Diese E-Mail kommt direkt aus BrataZa. Der Versand funktioniert.", [])
                ?? $"Gesendet an {an}. Bitte im Posteingang nachsehen.";
        }
        catch (Exception ex)
        {
            // In an async void handler an escaping exception would not be caught by the caller, so
            // every failure is turned into text here.
            TestmailText.Text = "Nicht gesendet: " + MailFehler.Text(ex);
        }
        finally
        {
            TestmailKnopf.IsEnabled = true;
        }
    }

    private void HyrekaRechnungen_Click(object sender, RoutedEventArgs e)
    {
        // Zeitraum wählen: dieses Jahr, die letzten Jahre oder alle.
        var jahr = DateTime.Today.Year;
        // The menu opens below the clicked button.
        var menue = new ContextMenu { PlacementTarget = (Button)sender, Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom };
        // Four periods. For a current year J, "Seit J-1" starts on 1 January of J-1, and "Alle
        // Jahre" starts in 1900.
        foreach (var (name, ab) in new (string Name, int Jahr)[]
                 { ($"Dieses Jahr ({jahr})", jahr), ($"Seit {jahr - 1}", jahr - 1),
                   ($"Seit {jahr - 2}", jahr - 2), ("Alle Jahre", 1900) })
        {
            var eintrag = new MenuItem { Header = name };
            // Each entry keeps its own start year and passes 1 January of that year.
            eintrag.Click += (_, _) => HyrekaRechnungenUebernehmen(new DateOnly(ab, 1, 1));
            menue.Items.Add(eintrag);
        }
        menue.IsOpen = true;
    }

    private void HyrekaRechnungenUebernehmen(DateOnly ab)
    {
        // Pending edits are saved first. A failed save stops the import.
        if (HatAenderungen() && !Speichern()) return;

        var ordner = HyrekaBankdaten.StandardOrdner;
        // Tries the default Hyreka folder first and asks for a folder only when it does not fit. A
        // chosen folder that does not fit either ends with a note.
        if (!HyrekaRechnungen.OrdnerPasst(ordner))
        {
            var dialog = new OpenFolderDialog { Title = "Hyreka-Ordner „database\\Standard“ wählen" };
            if (dialog.ShowDialog() != true) return;
            ordner = dialog.FolderName;
            if (!HyrekaRechnungen.OrdnerPasst(ordner))
            { Meldung.Info("In diesem Ordner liegen keine Hyreka-Dateien rechnung.dbf und liefpos.dbf. " +
                           "Bitte den Ordner „database\\Standard“ von Hyreka II wählen."); return; }
        }

        var aktuelles = DateOnly.FromDateTime(DateTime.Today);
        var dienst = new HyrekaRechnungen(_db);
        try
        {
            // The preview counts the invoices, credit notes and net amount in the period before
            // anything is written.
            var vorschau = dienst.Vorschau(ordner, ab, aktuelles);
            // Nothing to take over: the message says whether everything is already imported or
            // Hyreka has nothing in this period.
            if (vorschau.Rechnungen + vorschau.Gutschriften == 0)
            { Meldung.Info(vorschau.Vorhanden > 0 ? "Alle Rechnungen aus diesem Zeitraum sind schon übernommen."
                                                  : "In Hyreka gibt es in diesem Zeitraum keine Rechnungen."); return; }

            // Only the net amount is formatted with the German culture explicitly. The counts use
            // the current culture.
            var werte = CultureInfo.GetCultureInfo("de-DE");
            var meldung = $"{vorschau.Rechnungen:N0} Rechnungen und {vorschau.Gutschriften:N0} Gutschriften vom {vorschau.Von:dd.MM.yyyy} bis {vorschau.Bis:dd.MM.yyyy} übernehmen, "
                + $"zusammen {vorschau.Netto.ToString("N2", werte)} € netto?"
                + (vorschau.Vorhanden > 0 ? $"\n\n{vorschau.Vorhanden:N0} sind schon übernommen und werden übersprungen." : "")
                + (vorschau.OhneKunde > 0 ? $"\n\nBei {vorschau.OhneKunde:N0} Rechnungen fehlt der Kunde in BrataZa; dort wird nur der Name aus Hyreka übernommen." : "")
                + "\n\nDie Rechnungen erscheinen mit ihrer Hyreka-Nummer in der Rechnungsliste und in den Auswertungen. "
                + "Sie lassen sich unter „Bisherige Datenübernahmen“ wieder entfernen.";
            if (!Meldung.Frage(meldung)) return;

            // The run is carried out only after confirmation. Anzeigen then shows the new import
            // run in the list.
            var lauf = dienst.Ausfuehren(ordner, ab, aktuelles);
            Anzeigen();
            Meldung.Info($"{lauf.Neu:N0} Rechnungen und Gutschriften wurden übernommen.");
        }
        catch (Exception ex)
        {
            // Any failure from the preview or the run is shown as an error.
            Meldung.Fehler("Die Hyreka-Rechnungen ließen sich nicht übernehmen: " + ex.Message);
        }
    }

    private void HyrekaNummern_Click(object sender, RoutedEventArgs e)
    {
        // Saves pending edits before the numbers are read, and stops if that fails.
        if (HatAenderungen() && !Speichern()) return;
        var ordner = HyrekaBankdaten.StandardOrdner;
        if (!HyrekaNummern.OrdnerPasst(ordner))
        {
            var dialog = new OpenFolderDialog { Title = "Hyreka-Ordner „database\\Standard“ wählen" };
            if (dialog.ShowDialog() != true) return;
            ordner = dialog.FolderName;
            if (!HyrekaNummern.OrdnerPasst(ordner))
            { Meldung.Info("In diesem Ordner liegt keine Hyreka-Datei LAUFNR.DBF. " +
                           "Bitte den Ordner „database\\Standard“ von Hyreka II wählen."); return; }
        }

        List<HyrekaNummer> nummern;
        // A read failure is shown as a note and ends the handler.
        try { nummern = HyrekaNummern.Lesen(ordner); }
        catch (Exception ex) { Meldung.Info("Die Hyreka-Nummern ließen sich nicht lesen: " + ex.Message); return; }

        var heute = DateOnly.FromDateTime(DateTime.Today);
        var uebernommen = 0;
        // False sorts before true, so invoice number ranges are asked first.
        foreach (var hyreka in nummern.OrderBy(h => h.Art != Belegart.Rechnung))   // Rechnungen zuerst
        {
            // First assumes a number range exists for every document type that Hyreka delivers.
            var aktuell = _db.Nummernkreise.First(n => n.Art == hyreka.Art);
            // This range is built only for the preview text. For example, a last Hyreka number of
            // 417 previews 418 as the next number.
            var neu = new Nummernkreis
            {
                Art = hyreka.Art, Praefix = hyreka.Praefix, Nachsilbe = hyreka.Nachsilbe,
                Stellen = hyreka.Stellen, MitJahr = false,
                NaechsteNummer = hyreka.LfdNr + 1,
            };
            var name = hyreka.Art == Belegart.Rechnung ? "Rechnungen und Stornorechnungen" : BelegDienst.Bezeichnung(hyreka.Art) + "e";
            var meldung = $"{name}: zuletzt in Hyreka vergeben {HyrekaNummern.Letzte(hyreka, heute)}.\n\n"
                          + $"BrataZa macht weiter mit {BelegDienst.Vorschau(neu, heute)} "
                          + $"(bisher {BelegDienst.Vorschau(aktuell, heute)}).\n\nSo übernehmen?";
            // Declining skips only this document type. The loop goes on with the next one.
            if (!Meldung.Frage(meldung)) continue;
            HyrekaNummern.Uebernehmen(_db, hyreka);
            uebernommen++;
        }
        // Refreshes and warns only when at least one type was taken over.
        if (uebernommen > 0)
        {
            Anzeigen();
            Meldung.Info("Die Nummern wurden übernommen. Schreiben Sie danach keine Rechnungen mehr in Hyreka, "
                         + "sonst wiederholen Sie diesen Schritt vor der ersten Rechnung in BrataZa.");
        }
    }

    private void Rueckgaengig_Click(object sender, RoutedEventArgs e)
    {
        // Without a selected import run the user is asked to pick one first.
        if (Importe.SelectedItem is not ImportLauf lauf)
        { Meldung.Info("Bitte zuerst einen Import in der Liste auswählen."); return; }
        var dienst = new ImportDienst(_db);
        // The service decides whether undoing is possible and says why not.
        if (!dienst.KannRueckgaengig(lauf, out var grund)) { Meldung.Info(grund); return; }
        // Kunden and Artikel name their own targets. Every other target is described as
        // Rechnungen.
        var art = lauf.Ziel switch { ImportZiel.Kunden => "Kunden", ImportZiel.Artikel => "Artikel", _ => "Rechnungen" };
        // For invoices the text says they are removed here and stay in Hyreka. For other imports
        // it says new records are removed and updated ones get their earlier state back.
        var text = lauf.Ziel == ImportZiel.Rechnungen
            ? $"Die {lauf.Neu} übernommenen Rechnungen und Gutschriften werden aus BrataZa entfernt. "
              + "In Hyreka bleiben sie unverändert."
            : $"{lauf.Neu} neu angelegte {art} werden entfernt, {lauf.Aktualisiert} ergänzte {art} bekommen ihren alten Stand zurück.";
        if (!Meldung.Frage($"Import vom {lauf.Zeitpunkt:dd.MM.yyyy HH:mm} rückgängig machen?\n\n{text}"))
            return;
        // Pending edits are saved only after the question is confirmed. If that save fails, the
        // undo is not carried out.
        if (HatAenderungen() && !Speichern()) return;
        dienst.RueckgaengigMachen(lauf);
        Meldung.Info("Der Import wurde rückgängig gemacht.");
        // Rebinds, so the import list and the other forms show the state after the undo.
        Anzeigen();
    }
}
