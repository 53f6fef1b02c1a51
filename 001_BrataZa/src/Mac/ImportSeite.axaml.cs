/*
 * A four-step wizard for importing addresses or articles from a file. Step 1 picks the target and
 * step 2 the source program or catalog type. Step 3 reads the file, suggests a field for each
 * column and analyses it into a preview. The last step saves the preview and can undo that run.
 * Shared fields carry the state between the steps: the table, the column mappings, the preview and
 * the run. The _setzt flag stops the page's own control changes from starting a new analysis.
 */
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using SkiaSharp;
using BrataZa.Core.Daten;
using BrataZa.Core.Dienste;
using BrataZa.Core.Import;
using BrataZa.Core.Modelle;

namespace BrataZa.Mac;

/// <summary>
/// Datenübernahme aus alten Programmen und Lieferantenkatalogen.
///
/// Zuerst wird gewählt, was übernommen wird und aus welchem Programm die Daten
/// kommen (dazu gibt es eine kurze Anleitung), dann die Datei. Nach einer
/// Prüfung mit Vorschau wird erst beim Bestätigen etwas gespeichert.
/// </summary>
public partial class ImportSeite : UserControl
{
    /// <summary>
    /// Name left out of the list of source programs when the import is not a catalog import.
    /// </summary>
    private const string Hyreka = "Hyreka II";
    /// <summary>
    /// Largest edge in pixels for imported address photos; smaller photos keep their own size.
    /// </summary>
    private const int FotoKante = 591;

    /// <summary>
    /// Set by Starte; decides which field catalog, checks and texts are used until the next Starte.
    /// </summary>
    private ImportZiel _ziel;
    /// <summary>
    /// Null while no program is selected in step 2; its column hints feed the mapping suggestions.
    /// </summary>
    private Quellprogramm? _programm;
    /// <summary>
    /// The file as read; null means no file is loaded, and every re-analysis returns early in that
    /// case.
    /// </summary>
    private Tabelle? _tabelle;
    /// <summary>
    /// Result of the latest Analysieren; Uebernehmen saves exactly this preview.
    /// </summary>
    private ImportVorschau? _vorschau;
    /// <summary>
    /// Result of the last successful import; only with it can Rueckgaengig_Click undo anything.
    /// </summary>
    private ImportLauf? _lauf;
    private bool _katalog;
    private string _dateipfad = "";
    /// <summary>
    /// One entry per header column, in column order, so index i matches column i of the table and
    /// of the suggestions.
    /// </summary>
    private List<ImportSpaltenZuordnung> _zuordnungen = new();

    /// <summary>Seite im Menü öffnen („Adressen“ oder „Artikel“)</summary>
    public event Action<string>? Oeffnen;

    /// <summary>die Importe haben etwas geändert, was im Menü steht (z. B. Lagerbestand „eingeschaltet")</summary>
    public event Action? MenueGeaendert;

    public ImportSeite()
    {
        InitializeComponent();
        // Fills the list before the first Starte, which replaces it according to the chosen
        // target.
        Programme.ItemsSource = Programmliste();
    }

    /// <summary>
    /// Welche Programme angeboten werden: Hyreka II steht nicht in der Liste,
    /// für Kataloge gibt es eine eigene Liste.
    /// </summary>
    private static IReadOnlyList<Quellprogramm> Programmliste(bool katalog = false)
        => katalog ? Quellprogramme.Kataloge
                   : Quellprogramme.Alle.Where(p => p.Name != Hyreka).ToList();

    /// <summary>
    /// Uses the window the page sits in, or the main window when the top level is not a Window.
    /// </summary>
    private Window? Fenster => TopLevel.GetTopLevel(this) as Window ?? Meldung.Hauptfenster;

    /// <summary>wird aufgerufen, wenn die Seite im Menü angeklickt wird</summary>
    public void Zeigen()
    {
        // Only a started but unfinished step 3 survives a return to the page; a finished import or
        // steps 1 and 2 start again at step 1.
        if (Fertig.IsVisible || !Schritt3.IsVisible)
            Neustart();
    }

    /// <summary>Streng genommen nichts zu verlieren. Zurückgeben, ob die Seite gewechselt werden soll.</summary>
    public Task<bool> DarfVerlassen() => Task.FromResult(true);

    /// <summary>
    /// Exactly one of the four panels is shown; any other panel passed in hides all four.
    /// </summary>
    private void Zeige(StackPanel schritt)
    {
        Schritt1.IsVisible = schritt == Schritt1;
        Schritt2.IsVisible = schritt == Schritt2;
        Schritt3.IsVisible = schritt == Schritt3;
        Fertig.IsVisible = schritt == Fertig;
    }

    // ---------------------------------------------------------------------
    // Schritt 1: Kunden oder Artikel, Programm wählen
    // ---------------------------------------------------------------------

    private void Kunden_Click(object? sender, RoutedEventArgs e) => Starte(ImportZiel.Adressen);
    private void Artikel_Click(object? sender, RoutedEventArgs e) => Starte(ImportZiel.Artikel);
    private void Katalog_Click(object? sender, RoutedEventArgs e) => Starte(ImportZiel.Artikel, katalog: true);

    /// <summary>
    /// While presetting the controls, _setzt makes the change events from the radio buttons and the
    /// supplier box return without analysing.
    /// </summary>
    private void Starte(ImportZiel ziel, bool katalog = false)
    {
        _setzt = true;
        _ziel = ziel;
        _katalog = katalog;
        Programme.ItemsSource = Programmliste(katalog);
        // With no program selected, the file button stays disabled until the user picks one.
        Programme.SelectedItem = null;

        Schritt2Titel.Text = katalog ? "Welche Art von Katalog haben Sie?" : "Aus welchem Programm kommen Ihre Daten?";
        DateiArten.Text = katalog
            ? "Möglich sind DATANORM-Dateien, BMEcat (.xml), Excel (.xlsx) und Textdateien (.csv, .txt)."
            : "Möglich sind Excel-Dateien (.xlsx) und Textdateien (.csv, .txt).";
        KatalogOption.IsVisible = katalog;
        DublettenErgaenzen.IsChecked = katalog;               // Kataloge kommen immer wieder: Preise fortschreiben ist die Regel
        DublettenBehalten.IsChecked = !katalog;
        LieferantFeld.Text = "";
        NummernUebernehmen.Content = katalog
            ? "Artikelnummern des Lieferanten auch als eigene Artikelnummern verwenden (sonst vergibt BrataZa neue)"
            : "Bisherige Kunden- bzw. Artikelnummern beibehalten";
        _setzt = false;
        Zeige(Schritt2);
    }

    /// <summary>der Lieferant ist ein Freitextfeld: beim Verlassen neu zuordnen, damit der Nutzer sieht, welche Artikel unter welchem Namen landen</summary>
    private void Lieferant_LostFocus(object? sender, RoutedEventArgs e)
    {
        // Leaving the supplier box only re-analyses once a file is loaded and the check step is on
        // screen.
        if (_tabelle != null && Schritt3.IsVisible)
            Analysieren();
    }

    /// <summary>Aus der Combobox gewählt: erneut analysieren. _setzt verhindert Endlosschleifen beim automatischen Vorfüllen.</summary>
    private void Lieferant_SelectionChanged(object? sender, SelectionChangedEventArgs e)
    {
        // Null or non-string selections are ignored, as are changes made by DateiLesen itself
        // while _setzt is true.
        if (_setzt || _tabelle == null || LieferantFeld.SelectedItem is not string)
            return;
        // The analysis is queued to run after the current event instead of inside it.
        Dispatcher.UIThread.Post(Analysieren, DispatcherPriority.Background);
    }

    /// <summary>
    /// Welcher Lieferant hat die Datei geliefert? Vorgeschlagen wird ein Name aus
    /// den Lieferantenadressen, damit die Einkaufspreise an der richtigen Adresse hängen.
    ///
    /// 1. Treffer: der Absender aus der Datei steht genau so als Adresse da → nehmen.
    /// 2. Kein Treffer: nur wenn genau EIN Eintrag eines der besonderen Wörter des
    ///    Absenders enthält. Allgemeine Wörter wie „Edelmetalle“, „GmbH“ oder
    ///    „Schmuck“ und Wörter unter vier Buchstaben zählen nicht.
    /// 3. Sonst den Absendertext aus der Datei selbst vorschlagen. Auf ein
    ///    falsches Haus zu raten wäre schlechter.
    /// </summary>
    internal static string LieferantVorschlag(string ausDatei, IReadOnlyList<string> adressen)
    {
        // A file without a sender gives an empty suggestion, so the supplier box stays empty.
        if (ausDatei == "")
            return "";

        // Trimmed, case-insensitive comparison; the address is returned as stored, not the text
        // from the file.
        var genau = adressen.FirstOrDefault(a =>
            string.Equals(a.Trim(), ausDatei.Trim(), StringComparison.OrdinalIgnoreCase));
        if (genau != null)
            return genau;

        string[] allgemein = { "edelmetalle", "edelmetall", "gmbh", "gmbh & co. kg", "handel",
                               "großhandel", "grosshandel", "schmuck", "scheideanstalt" };
        // Example: "Muster Edelmetalle GmbH" leaves only "muster", because "edelmetalle" and
        // "gmbh" are general words and a word like "AG" is too short.
        var woerter = ausDatei.ToLowerInvariant()
            .Split(new[] { ' ', '-', '.', ',', '&' }, StringSplitOptions.RemoveEmptyEntries)
            .Where(w => w.Length >= 4 && !allgemein.Contains(w)).ToList();
        // Addresses are split the same way and compared word by word, so "muster" matches "Muster
        // Handel" but not "Mustermann".
        var moegliche = adressen.Where(a => woerter.Any(w => a.ToLowerInvariant()
            .Split(new[] { ' ', '-', '.', ',', '&' }, StringSplitOptions.RemoveEmptyEntries).Contains(w))).ToList();
        // Example: with "Muster Handel" and "Muster Scheideanstalt" both matching, the count is
        // two and the file's own text is returned.
        return moegliche.Count == 1 ? moegliche[0] : ausDatei;
    }

    private void ZurueckZu1_Click(object? sender, RoutedEventArgs e) => Zeige(Schritt1);
    private void ZurueckZu2_Click(object? sender, RoutedEventArgs e) => Zeige(Schritt2);

    private void Programme_SelectionChanged(object? sender, SelectionChangedEventArgs e)
    {
        // Null when the selection is cleared, for example by Starte or Neustart.
        _programm = Programme.SelectedItem as Quellprogramm;
        Anleitung.Text = _programm?.Anleitung
            ?? "Bitte wählen Sie links aus, welches Programm Sie bisher benutzt haben. Wenn Sie es nicht wissen, nehmen Sie den letzten Eintrag.";
        DateiKnopf.IsEnabled = _programm != null;
    }

    // ---------------------------------------------------------------------
    // Schritt 2 → 3
    // ---------------------------------------------------------------------

    private async void Datei_Click(object? sender, RoutedEventArgs e)
    {
        var dialogTitel = _ziel == ImportZiel.Adressen ? "Datei mit Ihren Kunden auswählen" : "Datei mit Ihren Artikeln auswählen";
        // Starting folder for the dialog; the picker still opens if it is not found.
        var ordner = await Fenster!.StorageProvider.TryGetWellKnownFolderAsync(WellKnownFolder.Documents);
        var excel = new FilePickerFileType("Excel- und Textdateien")
        {
            Patterns = new[] { "*.xlsx", "*.xlsm", "*.csv", "*.txt" },
        };
        // Besides XML and spreadsheet or text files, this filter admits names starting with
        // DATANORM and extensions starting with 0.
        var katalog = new FilePickerFileType("Kataloge und Preislisten")
        {
            Patterns = new[] { "DATANORM*", "*.0*", "*.xml", "*.xlsx", "*.xlsm", "*.csv", "*.txt" },
        };

        var auswahl = await Fenster!.StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = _katalog ? "Katalog oder Preisliste des Lieferanten auswählen" : dialogTitel,
            AllowMultiple = false,
            SuggestedStartLocation = ordner,
            FileTypeFilter = _katalog
                ? new[] { katalog, FilePickerFileTypes.All }
                : new[] { excel, FilePickerFileTypes.All },
        });
        // A cancelled dialog or a file without a local path ends the click silently.
        if (auswahl.Count == 0 || auswahl[0].TryGetLocalPath() is not { } pfad)
            return;

        await DateiLesen(pfad);
    }

    private async Task DateiLesen(string pfad)
    {
        // IOException is caught first and is treated as a file locked by another program; any
        // other error shows the reader's message with a hint fitting the mode.
        try
        {
            _tabelle = DateiLeser.Lesen(pfad);
        }
        catch (IOException)
        {
            await Meldung.Info("Die Datei ist gerade in einem anderen Programm geöffnet (zum Beispiel Excel). Bitte dort schließen und noch einmal versuchen.");
            return;
        }
        catch (Exception ex)
        {
            await Meldung.Info(_katalog
                ? "Diese Datei kann BrataZa leider nicht lesen.\n\n" + ex.Message + "\n\nBitte fragen Sie Ihren Lieferanten nach der Preisliste als DATANORM, BMEcat oder Excel."
                : "Diese Datei kann BrataZa leider nicht lesen.\n\n" + ex.Message + "\n\nBitte speichern Sie die Daten in Ihrem alten Programm als Excel- oder CSV-Datei.");
            return;
        }
        // An empty file stays on step 2 with a message; nothing is mapped or analysed.
        if (_tabelle.Zeilen.Count == 0)
        {
            await Meldung.Info("In der Datei stehen keine Einträge.");
            return;
        }

        _dateipfad = pfad;
        _setzt = true;   // die Combobox-Änderung unten ist das Ergebnis dieser Analyse – nicht neu analysieren
        if (_katalog)
        {
            // Absender aus der Spalte „Lieferant“, falls die Datei eine hat
            var spalte = _tabelle.Kopf.IndexOf("Lieferant");
            var absender = spalte < 0 ? ""
                : _tabelle.Zeilen.Select(z => _tabelle.Wert(z, spalte)).FirstOrDefault(w => w != "") ?? "";
            // The supplier addresses are loaded fresh for every file, so new addresses show up.
            var adressen = new StammdatenDienst(App.Db).Lieferanten().Select(l => l.Anzeigename).ToList();
            LieferantFeld.ItemsSource = adressen;
            var vorschlag = LieferantVorschlag(absender, adressen);
            // A suggestion that is not an address leaves the selection empty; it is then kept only
            // as free text.
            LieferantFeld.SelectedItem = adressen.Contains(vorschlag) ? vorschlag : null;
            LieferantFeld.Text = vorschlag;
        }
        var tabelle = _tabelle;
        // One suggested field key per column, indexed like the header; the program's column hints
        // are used when a program is selected.
        var vorschlaege = FeldKatalog.Zuordnen(tabelle, _ziel, _programm?.Spalten);

        // eine Auswahlliste für alle Spalten
        var felder = new List<ImportFeldWahl> { new("", "– nicht übernehmen –") };
        felder.AddRange(FeldKatalog.Fuer(_ziel).Select(f => new ImportFeldWahl(f.Schluessel, f.Anzeige)));

        // The example is the first non-empty value in the column, or empty if the whole column is
        // empty.
        _zuordnungen = tabelle.Kopf.Select((k, i) => new ImportSpaltenZuordnung
        {
            Spalte = k,
            Beispiel = tabelle.Zeilen.Select(z => tabelle.Wert(z, i)).FirstOrDefault(w => w != "") ?? "",
            Felder = felder,
            Feld = vorschlaege[i],
        }).ToList();
        // Subscribing only after Feld has been preset keeps the initial values from re-running the
        // analysis.
        foreach (var z in _zuordnungen)
            z.Geaendert += ZuordnungGeaendert;
        Zuordnungen.ItemsSource = _zuordnungen;
        // Collapsed for each new file; Analysieren opens it again when a required column is
        // missing.
        Erweitert.IsExpanded = false;
        _setzt = false;

        DateiInfo.Text = "Datei: " + System.IO.Path.GetFileName(_dateipfad)
                         + " · " + tabelle.Format
                         + (tabelle.Zeichensatz != "" ? " · " + tabelle.Zeichensatz : "")
                         + (tabelle.HatKopfzeile ? "" : " · ohne Überschriftenzeile");

        // Analysis runs before the step is shown, so summary and preview are filled when step 3
        // appears.
        Analysieren();
        Zeige(Schritt3);
    }

    // ---------------------------------------------------------------------
    // Schritt 3: prüfen und übernehmen
    // ---------------------------------------------------------------------

    private void Analysieren()
    {
        if (_tabelle == null)
            return;
        // Field key per column in table order; an empty key skips the column.
        var zuordnung = _zuordnungen.Select(z => z.Feld).ToArray();
        // All options are read from the controls on each run; the supplier text only counts for
        // catalogs.
        var optionen = new ImportOptionen
        {
            NummernUebernehmen = NummernUebernehmen.IsChecked == true,
            Dubletten = DublettenErgaenzen.IsChecked == true ? DublettenAktion.Ergaenzen : DublettenAktion.Ueberspringen,
            BrancheErkennen = BrancheErkennen.IsChecked == true,
            Verkaufspreis = VkIstEndkunde.IsChecked == true ? VerkaufspreisBedeutung.Endkundenpreis : VerkaufspreisBedeutung.Geschaeftskundenpreis,
            Lieferant = _katalog ? LieferantFeld.Text ?? "" : "",
            Katalog = _katalog,
        };
        _vorschau = new ImportDienst(App.Db).Analysieren(_tabelle, _ziel, zuordnung, optionen);
        Zusammenfassung.Text = _vorschau.Zusammenfassung;
        ZeigeVorschauZeilen();

        PreisOptionZeigen(zuordnung);
        BrancheErkennen.IsVisible = _ziel == ImportZiel.Adressen;
        // Addresses need at least one name-like field and articles need Bezeichnung, or nothing
        // can be taken over.
        var ok = _ziel == ImportZiel.Adressen
            ? zuordnung.Any(f => f is "Name" or "Nachname" or "Firma" or "Vorname")
            : zuordnung.Contains("Bezeichnung");
        ZuordnungWarnung.IsVisible = !ok;
        ZuordnungWarnungText.Text = _ziel == ImportZiel.Adressen
            ? "BrataZa hat keine Spalte mit Namen gefunden. Bitte unten unter „Erweitert“ angeben, in welcher Spalte der Name oder die Firma steht."
            : "BrataZa hat keine Spalte mit der Artikelbezeichnung gefunden. Bitte unten unter „Erweitert“ angeben, in welcher Spalte sie steht.";
        // Only ever opened here, never closed, so a panel the user has opened stays open.
        if (!ok)
            Erweitert.IsExpanded = true;
        // Example: a file whose rows are all duplicates set to be skipped gives 0 new and 0
        // updated, so the button stays disabled.
        UebernehmenKnopf.IsEnabled = ok && _vorschau.Neu + _vorschau.Aktualisiert > 0;
    }

    /// <summary>
    /// Die beiden Optionen für die Verkaufspreis-Spalte erscheinen nur, wenn die
    /// Datei so eine Spalte hat. Dazu ein Beispiel am ersten Artikel mit
    /// Geschäftskundenpreis.
    /// </summary>
    private void PreisOptionZeigen(string[] zuordnung)
    {
        // Only articles with a mapped net or gross selling price show the choice.
        var hat = _ziel == ImportZiel.Artikel && zuordnung.Any(f => f is "VerkaufspreisNetto" or "VerkaufspreisBrutto");
        PreisOption.IsVisible = hat;
        if (!hat || _vorschau == null)
            return;

        var einstellungen = App.Db.HoleEinstellungen();
        // Takes the first preview article with a business price above zero; if there is none, the
        // example text is cleared.
        var artikel = _vorschau.Zeilen.Select(z => z.Artikel).FirstOrDefault(a => a != null && a.PreisGeschaeftskunde > 0);
        if (artikel == null)
        {
            PreisBeispiel.Text = "";
            return;
        }
        // The article's own factor wins; without one, the default from the settings is used.
        var faktor = artikel.Kalkulationsfaktor ?? einstellungen.StandardKalkulationsfaktor;
        var brutto = PreisRechner.EndkundenpreisBrutto(artikel.PreisGeschaeftskunde, faktor, artikel.MwStSatz,
                                                       einstellungen.EndkundenpreisAufrunden);
        PreisBeispiel.Text = $"So würde es übernommen, z. B. „{artikel.Bezeichnung}“: Geschäftskunde {artikel.PreisGeschaeftskunde:N2} € netto, " +
            $"Endkunde {brutto:N2} € brutto (Faktor {faktor:0.##}).";
    }

    private void ZeigeVorschauZeilen()
    {
        if (_vorschau == null)
            return;
        // Shows only rows that have errors or hints, or all rows when the box is unchecked.
        Vorschau.ItemsSource = NurAuffaellige.IsChecked == true
            ? _vorschau.Zeilen.Where(z => z.Fehler.Count > 0 || z.Hinweise.Count > 0).ToList()
            : _vorschau.Zeilen;
    }

    /// <summary>
    /// True while the page sets controls itself; every handler that would re-analyse checks it
    /// first.
    /// </summary>
    private bool _setzt;

    private void Option_Changed(object? sender, RoutedEventArgs e)
    {
        // Ignored while presetting, without a file, or outside step 3.
        if (_setzt || _tabelle == null || !Schritt3.IsVisible)
            return;
        // Abwählen und Anwählen einer Option lösen je ein Änderungsereignis aus,
        // die Folgeanalyse soll aber nur einmal (für den Anwählvorgang) laufen.
        if (sender is RadioButton rb && rb.IsChecked == false)
            return;
        Analysieren();
    }

    private void NurAuffaellige_Changed(object? sender, RoutedEventArgs e) => ZeigeVorschauZeilen();

    /// <summary>
    /// Ein Feld gehört nur zu einer Spalte (außer den Feldern, die mehrfach
    /// vorkommen dürfen): wird es einer Spalte zugeordnet, verlieren die anderen
    /// Spalten diese Zuordnung. Danach wird neu analysiert.
    /// </summary>
    private void ZuordnungGeaendert(ImportSpaltenZuordnung geaendert)
    {
        if (_setzt)
            return;
        // Fields listed in FeldKatalog.Mehrfach and the empty key may be used by several columns;
        // any other field is moved off the other columns.
        if (geaendert.Feld != "" && !FeldKatalog.Mehrfach.Contains(geaendert.Feld))
        {
            // Clearing the other columns raises their Geaendert events; _setzt makes those return
            // at once, so only this change queues an analysis.
            _setzt = true;
            foreach (var anderer in _zuordnungen.Where(z => z != geaendert && z.Feld == geaendert.Feld))
                anderer.Feld = "";
            _setzt = false;
        }
        // Queued instead of called directly, so the mapping change finishes before the preview is
        // rebuilt.
        Dispatcher.UIThread.Post(Analysieren, DispatcherPriority.Background);
    }

    private async void Uebernehmen_Click(object? sender, RoutedEventArgs e)
    {
        if (_vorschau == null)
            return;
        try
        {
            // The source label is "Katalog" plus the trimmed supplier, or just "Katalog" when that
            // is empty, otherwise the program name; FotoVerkleinern is handed over to convert
            // photos.
            _lauf = new ImportDienst(App.Db).Ausfuehren(_vorschau, _dateipfad,
                _katalog ? $"Katalog {(LieferantFeld.Text ?? "").Trim()}".Trim() : _programm?.Name ?? "",
                FotoVerkleinern);
        }
        catch (Exception ex)
        {
            // eine halb eingelesene Datei nicht stehen lassen
            App.Db.ChangeTracker.Clear();
            // The reader's error text is shown after the fixed sentence.
            await Meldung.Info("Die Übernahme hat nicht geklappt. Es wurde nichts verändert.\n\n" + ex.Message);
            return;
        }
        var was = _ziel == ImportZiel.Adressen ? "Kunden" : "Artikel";
        // Counts of updated and skipped entries only appear when they are above zero.
        FertigText.Text = $"{_lauf.Neu} {was} wurden neu angelegt"
                          + (_lauf.Aktualisiert > 0 ? $", {_lauf.Aktualisiert} ergänzt" : "")
                          + (_lauf.Uebersprungen > 0 ? $", {_lauf.Uebersprungen} übersprungen" : "")
                          + ". Falls etwas nicht passt, können Sie die Übernahme mit einem Klick rückgängig machen."
                          + (_lauf.LagerEingeschaltet
                             ? "\n\nDie Datei enthält Lagerbestände. Deshalb ist „Lagerbestand führen“ jetzt eingeschaltet, links finden Sie den Menüpunkt „Inventur“. Ausschalten können Sie es in den Einstellungen unter „Lager und Inventur“."
                             : "");
        // The menu is only told about the change when the import switched on stock keeping.
        if (_lauf.LagerEingeschaltet)
            MenueGeaendert?.Invoke();
        AnsehenKnopf.Content = was + " ansehen";
        Zeige(Fertig);
    }

    private void Ansehen_Click(object? sender, RoutedEventArgs e)
        => Oeffnen?.Invoke(_ziel == ImportZiel.Adressen ? "Adressen" : "Artikel");

    private void Neustart_Click(object? sender, RoutedEventArgs e) => Neustart();

    /// <summary>
    /// Clears table, preview and run; mappings, path, target and catalog mode remain until the next
    /// Starte or file overwrites them.
    /// </summary>
    private void Neustart()
    {
        _tabelle = null;
        _vorschau = null;
        _lauf = null;
        Programme.SelectedItem = null;
        Zeige(Schritt1);
    }

    private async void Rueckgaengig_Click(object? sender, RoutedEventArgs e)
    {
        // There is no run to undo before a successful import.
        if (_lauf == null)
            return;
        var dienst = new ImportDienst(App.Db);
        // The service decides whether undo is still possible and supplies the reason to show if
        // not.
        if (!dienst.KannRueckgaengig(_lauf, out var warum))
        {
            await Meldung.Info(warum);
            return;
        }
        if (!await Meldung.Frage("Die gerade übernommenen Daten wieder entfernen?",
                                 "Entfernen", "Abbrechen"))
            return;
        dienst.RueckgaengigMachen(_lauf);
        await Meldung.Info("Die Übernahme wurde rückgängig gemacht.");
        // After undo the wizard starts again at step 1, because _lauf no longer matches the data.
        Neustart();
    }

    // ---------------------------------------------------------------------
    // Fotos von Adressen
    // ---------------------------------------------------------------------

    /// <summary>
    /// Foto für eine Adresse: quadratischer Mittelausschnitt, höchstens FotoKante
    /// Pixel groß, nach der EXIF-Ausrichtung gedreht und als JPEG gespeichert.
    /// </summary>
    private static byte[] FotoVerkleinern(string pfad)
    {
        // A file that cannot be read gives null here, which becomes an IOException.
        using var datenStrom = SKData.Create(pfad)
            ?? throw new IOException("Das Foto ließ sich nicht lesen.");
        using var decoder = SKCodec.Create(datenStrom)
            ?? throw new NotSupportedException("Das Bildformat wird nicht unterstützt.");

        // Decodes at full size into premultiplied BGRA, the same format as the output bitmap.
        using var bitmap = SKBitmap.Decode(decoder,
                new SKImageInfo(decoder.Info.Width, decoder.Info.Height, SKColorType.Bgra8888, SKAlphaType.Premul))
            ?? throw new NotSupportedException("Das Bild ließ sich nicht lesen.");

        // Only the three pure rotations are handled; every other orientation, including mirrored
        // ones, is drawn unrotated.
        var drehung = decoder.EncodedOrigin switch
        {
            SKEncodedOrigin.BottomRight => 180,
            SKEncodedOrigin.RightTop => 90,
            SKEncodedOrigin.LeftBottom => 270,
            _ => 0,
        };
        // Example: 4000×3000 gives an edge of 3000 and a target of 591; 400×300 gives 300 and
        // keeps 300, so small photos are never enlarged.
        var kante = Math.Min(bitmap.Width, bitmap.Height);      // quadratischer Mittelausschnitt
        var zielKante = Math.Min(kante, FotoKante);

        using var ausgabe = new SKBitmap(new SKImageInfo(zielKante, zielKante, SKColorType.Bgra8888, SKAlphaType.Premul));
        using (var zeichner = new SKCanvas(ausgabe))
        {
            // White shows behind transparent pixels, because JPEG stores no alpha.
            zeichner.Clear(SKColors.White);

            // The rotation is about the centre; since the output is square, 90, 180 and 270
            // degrees keep the image inside it.
            zeichner.Translate(zielKante / 2f, zielKante / 2f);
            zeichner.RotateDegrees(drehung);
            zeichner.Translate(-zielKante / 2f, -zielKante / 2f);

            // Example: for 4000×3000 the square starts at x 500, y 0 and is 3000 pixels wide.
            var quelle = SKRect.Create((bitmap.Width - kante) / 2f, (bitmap.Height - kante) / 2f, kante, kante);
            using var pinsel = new SKPaint { FilterQuality = SKFilterQuality.High, IsAntialias = true };
            zeichner.DrawBitmap(bitmap, quelle,
                          new SKRect(0, 0, zielKante, zielKante), pinsel);
        }

        using var bild = SKImage.FromBitmap(ausgabe);
        // Encodes at quality 88; a failed encode becomes an exception like the other steps.
        using var jpeg = bild.Encode(SKEncodedImageFormat.Jpeg, 88)
                         ?? throw new InvalidOperationException("Das Foto ließ sich nicht speichern.");
        return jpeg.ToArray();
    }
}
