using System.IO;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using BrataZa.Core.Dienste;
using BrataZa.Core.Import;
using BrataZa.Core.Modelle;

namespace BrataZa.App.Seiten;

/// <summary>
/// Datenübernahme aus alten Programmen und Lieferantenkatalogen: Ziel und Programm wählen, Datei
/// lesen, Spalten zuordnen, prüfen, übernehmen; eine Übernahme lässt sich rückgängig machen.
/// </summary>
public partial class ImportSeite : UserControl
{
    private ImportZiel _ziel = ImportZiel.Kunden;
    private bool _katalog;
    private Tabelle? _tabelle;
    private string _dateipfad = "";
    private List<SpaltenZuordnung> _zuordnungen = [];
    private ImportVorschau? _vorschau;
    private ImportLauf? _lauf;

    public ImportSeite()
    {
        InitializeComponent();
        // Reuses the handler so the lists and the empty starting state are set up in one place.
        Ziel_Checked(this, new RoutedEventArgs());
    }

    private void Ziel_Checked(object sender, RoutedEventArgs e)
    {
        // Checked fires while the XAML is still being read; the lists are filled once all exist.
        if (Programme is null || LieferantZeile is null) return;
        _katalog = KatalogWahl.IsChecked == true;
        _ziel = KundenWahl.IsChecked == true ? ImportZiel.Kunden : ImportZiel.Artikel;
        Programme.ItemsSource = _katalog ? Quellprogramme.Kataloge : Quellprogramme.Alle;
        Programme.SelectedIndex = 0;
        LieferantZeile.Visibility = _katalog ? Visibility.Visible : Visibility.Collapsed;
        // The supplier names are offered as choices for a catalogue.
        LieferantFeld.ItemsSource = new StammdatenDienst(App.Db).Lieferanten().Select(l => l.Anzeigename).ToList();
        // Catalogues come again and again, so their prices are carried forward by default.
        DublettenErgaenzen.IsChecked = _katalog;
        // A new target has different fields, so the read file and its mapping are dropped.
        _tabelle = null;
        _vorschau = null;
        Zuordnungen.ItemsSource = null;
        Vorschau.ItemsSource = null;
        DateiInfo.Text = Zusammenfassung.Text = "";
        UebernehmenKnopf.IsEnabled = false;
    }

    private void Programme_SelectionChanged(object sender, SelectionChangedEventArgs e)
        => Anleitung.Text = (Programme.SelectedItem as Quellprogramm)?.Anleitung ?? "";

    private void Datei_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFileDialog
        {
            Filter = _katalog
                ? "Kataloge und Preislisten|DATANORM*;*.0*;*.xml;*.xlsx;*.xlsm;*.csv;*.txt|Alle Dateien|*.*"
                : "Excel- und Textdateien|*.xlsx;*.xlsm;*.csv;*.txt|Alle Dateien|*.*",
        };
        if (dialog.ShowDialog(Window.GetWindow(this)) != true) return;
        Tabelle tabelle;
        try { tabelle = DateiLeser.Lesen(dialog.FileName); }
        catch (IOException)
        {
            Meldung.Info("Die Datei ist gerade in einem anderen Programm geöffnet (zum Beispiel Excel). Bitte dort schließen und noch einmal versuchen.");
            return;
        }
        catch (Exception ex)
        {
            Meldung.Info("Diese Datei kann BrataZa leider nicht lesen.\n\n" + ex.Message);
            return;
        }
        // An empty file changes nothing. A previously read file stays in place.
        if (tabelle.Zeilen.Count == 0) { Meldung.Info("In der Datei stehen keine Einträge."); return; }

        _tabelle = tabelle;
        _dateipfad = dialog.FileName;
        // There is one suggestion per header column, in the same order as tabelle.Kopf.
        var vorschlaege = FeldKatalog.Zuordnen(tabelle, _ziel, (Programme.SelectedItem as Quellprogramm)?.Spalten);
        // The empty key comes first and means the column is not imported.
        var felder = new List<Auswahl> { new("", "– nicht übernehmen –") };
        felder.AddRange(FeldKatalog.Fuer(_ziel).Select(f => new Auswahl(f.Schluessel, f.Anzeige)));
        _zuordnungen = tabelle.Kopf.Select((k, i) => new SpaltenZuordnung
        {
            Spalte = k,
            Beispiel = tabelle.Zeilen.Select(z => tabelle.Wert(z, i)).FirstOrDefault(w => w != "") ?? "",
            Felder = felder,
            Feld = vorschlaege[i],
        }).ToList();
        Zuordnungen.ItemsSource = _zuordnungen;
        DateiInfo.Text = "Datei: " + Path.GetFileName(_dateipfad) + " · " + tabelle.Format;
        FertigText.Text = "";
        Analysieren();
    }

    private void Pruefen_Click(object sender, RoutedEventArgs e) => Analysieren();

    private void Analysieren()
    {
        if (_tabelle is null) return;
        // An unfinished mapping edit must count before the fields are read.
        Zuordnungen.CommitEdit(DataGridEditingUnit.Row, true);
        var zuordnung = _zuordnungen.Select(z => z.Feld).ToArray();
        var optionen = new ImportOptionen
        {
            NummernUebernehmen = NummernUebernehmen.IsChecked == true,
            Dubletten = DublettenErgaenzen.IsChecked == true ? DublettenAktion.Ergaenzen : DublettenAktion.Ueberspringen,
            Lieferant = _katalog ? LieferantFeld.Text.Trim() : "",
            Katalog = _katalog,
        };
        _vorschau = new ImportDienst(App.Db).Analysieren(_tabelle, _ziel, zuordnung, optionen);
        Zusammenfassung.Text = _vorschau.Zusammenfassung;
        Vorschau.ItemsSource = _vorschau.Zeilen;
        // Import is offered only when at least one row would be new or updated.
        UebernehmenKnopf.IsEnabled = _vorschau.Neu + _vorschau.Aktualisiert > 0;
    }

    private void Uebernehmen_Click(object sender, RoutedEventArgs e)
    {
        if (_vorschau is null) return;
        try
        {
            _lauf = new ImportDienst(App.Db).Ausfuehren(_vorschau, _dateipfad,
                _katalog ? $"Katalog {LieferantFeld.Text.Trim()}".Trim() : (Programme.SelectedItem as Quellprogramm)?.Name ?? "",
                Fotos.Verkleinern);
        }
        catch (Exception ex)
        {
            // A half-read file is not left behind in the shared context.
            App.Db.ChangeTracker.Clear();
            Meldung.Info("Die Übernahme hat nicht geklappt. Es wurde nichts verändert.\n\n" + ex.Message);
            return;
        }
        FertigText.Text = $"{_lauf.Neu} neu angelegt"
                          + (_lauf.Aktualisiert > 0 ? $", {_lauf.Aktualisiert} ergänzt" : "")
                          + (_lauf.Uebersprungen > 0 ? $", {_lauf.Uebersprungen} übersprungen" : "") + ".";
        UebernehmenKnopf.IsEnabled = false;
        RueckgaengigKnopf.IsEnabled = true;
        // The menu changes when the import switched stock keeping on.
        if (_lauf.LagerEingeschaltet && Window.GetWindow(this) is HauptFenster h) h.MenueAktualisieren();
    }

    private void Rueckgaengig_Click(object sender, RoutedEventArgs e)
    {
        if (_lauf is null) return;
        var dienst = new ImportDienst(App.Db);
        // Undo is allowed only while the service permits it. Otherwise its reason is shown.
        if (!dienst.KannRueckgaengig(_lauf, out var warum)) { Meldung.Info(warum); return; }
        if (!Meldung.Frage("Die gerade übernommenen Daten wieder entfernen?")) return;
        dienst.RueckgaengigMachen(_lauf);
        // A run can be undone only once.
        _lauf = null;
        RueckgaengigKnopf.IsEnabled = false;
        FertigText.Text = "Die Übernahme wurde rückgängig gemacht.";
    }
}
