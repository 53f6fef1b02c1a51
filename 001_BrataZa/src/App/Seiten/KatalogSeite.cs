using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using Microsoft.EntityFrameworkCore;
using BrataZa.Core.Dienste;
using BrataZa.Core.Modelle;

namespace BrataZa.App.Seiten;

/// <summary>
/// Eine Zeile in der Auswahl: ein Artikel und ob er im aktuellen Katalog dabei ist. Die Haken gehören
/// zur Zeile selbst, nicht zur Ansicht – sonst gingen sie beim Filtern oder Umsortieren verloren.
/// </summary>
public sealed class KatalogZeile : INotifyPropertyChanged
{
    private System.Action _beiAenderung;

    private bool _gewaehlt;
    public KatalogZeile(Artikel artikel, decimal endkunde, bool foto, System.Action geaendert)
    {
        _beiAenderung = geaendert;
        Artikel = artikel;
        Endkunde = endkunde;
        Foto = foto ? "✓" : "";
    }

    public Artikel Artikel { get; }
    public string Warengruppe => Artikel.Warengruppe?.Name ?? "";

    /// <summary>Der Endkundenpreis brutto, gesondert angezeigt.</summary>
    public decimal Endkunde { get; }
    public string Foto { get; }

    public bool Gewaehlt
    {
        get => _gewaehlt;
        set
        {
            // Without this check, a repeated set from the binding would mark the page as changed
            // and recount every time.
            if (_gewaehlt == value) return;
            _gewaehlt = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Gewaehlt)));
            // The callback lets the page mark itself as changed and update the count without
            // watching every row.
            _beiAenderung();
        }
    }

    /// <summary>
    /// Sets the tick without the change callback. Used while loading or restoring a catalogue, so
    /// the page is not marked as changed. The binding is still notified, so the checkbox follows.
    /// </summary>
    internal void Setzen(bool wert)
    {
        _gewaehlt = wert;
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Gewaehlt)));
    }
    public event PropertyChangedEventHandler? PropertyChanged;
}
public partial class KatalogSeite : UserControl, IVerlassbar
{
    private readonly KatalogDienst _dienst = new(App.Db);

    private List<KatalogZeile> _zeilen = [];
    private ICollectionView? _ansicht;
    private Katalog? _katalog;
    private bool _laedt;
    private bool _geaendert;

    private const string AlleGruppen = "Alle Warengruppen";

    public KatalogSeite()
    {
        InitializeComponent();

        var e = App.Db.HoleEinstellungen();
        ObenErsteFeld.Text = e.KatalogObenErsteMm.ToString();
        ObenFolgeFeld.Text = e.KatalogObenFolgeMm.ToString();

        ArtikelLaden();
        KatalogeLaden(null);
        Anzeigen(_dienst.Neu());
    }
    // --- Artikelauswahl ------------------------------------------------------
    private void ArtikelLaden()
    {
        var e = App.Db.HoleEinstellungen();
        // Built once per load as a set, so each row's photo check is a lookup instead of a query
        // per article.
        var mitFoto = App.Db.ArtikelFotos.Select(f => f.ArtikelId).ToHashSet();

        _zeilen = App.Db.Artikel.Include(a => a.Warengruppe)
            .Where(a => a.Aktiv)
            .Where(a => a.Warengruppe == null || a.Warengruppe.Name != "Kalkulationsposten")
            .OrderBy(a => a.Bezeichnung)
            .AsEnumerable()
            .Select(a => new KatalogZeile(
                a,
                PreisRechner.EndkundenpreisBrutto(a, e),
                mitFoto.Contains(a.Id),
                AuswahlGeaendert))
            .ToList();

        _ansicht = CollectionViewSource.GetDefaultView(_zeilen);
        _ansicht.Filter = Passt;
        KatalogArtikelListe.ItemsSource = _ansicht;

        // The "all groups" entry is always first, and index 0 relies on that. Empty group names
        // are left out because ungrouped articles show "".
        GruppeAuswahl.ItemsSource = new[] { AlleGruppen }
            .Concat(_zeilen.Select(z => z.Warengruppe).Where(g => g != "").Distinct().Order())
            .ToList();
        GruppeAuswahl.SelectedIndex = 0;
    }

    /// <summary>Lädt alle Artikel neu, etwa nach der Bearbeitung eines Artikels, und bewahrt die Haken.</summary>
    private void ArtikelNeuLaden()
    {
        // Remember the ticks by article id, not by row, because ArtikelLaden builds new row
        // objects and the old ones are discarded.
        var gewaehlt = Gewaehlte().ToHashSet();
        var fruehere = GruppeAuswahl.SelectedItem as string;

        // Keep the previous flag instead of forcing false at the end, so a caller that is already
        // loading stays protected.
        var vorher = _laedt;
        _laedt = true;

        // Die verfolgten Artikel neu aus der Datenbank lesen, sonst zeigt die Liste die alten Werte.
        foreach (var eintrag in App.Db.ChangeTracker.Entries<Artikel>().ToList())
            eintrag.Reload();

        ArtikelLaden();

        // Setzen does not call AuswahlGeaendert, so restoring the ticks neither marks the page as
        // changed nor updates the count; AnzahlZeigen runs once at the end.
        foreach (var z in _zeilen)
            z.Setzen(gewaehlt.Contains(z.Artikel.Id));
        // The previous group is kept only if it still exists after the reload; otherwise the list
        // stays on index 0, "all groups".
        if (fruehere != null && GruppeAuswahl.Items.Contains(fruehere))
            GruppeAuswahl.SelectedItem = fruehere;
        _ansicht!.Refresh();

        _laedt = vorher;

        AnzahlZeigen();
    }

    /// <summary>
    /// Doppelklick auf die Zeile eines Artikels öffnet das Artikelblatt in einem eigenen Fenster und
    /// legt diesen Artikel gleich vor. Das Haken-Kästchen reagiert weiter einzeln; wer es trifft, will
    /// die Auswahl ändern und nicht den Artikel öffnen. Nach dem Schließen wird die Liste neu geladen,
    /// damit Bezeichnung, Gruppe und Preis mit dem bearbeiteten Artikel übereinstimmen.
    /// </summary>
    private void Artikel_DoppelKlick(object sender, MouseButtonEventArgs e)
    {
        DependencyObject? ziel = e.OriginalSource as DependencyObject;
        // The double click may land on a text block inside the cell, so walk up the visual tree to
        // the cell. A click on a header or empty space finds no cell and does nothing.
        while (ziel != null && ziel is not DataGridCell)
            ziel = VisualTreeHelper.GetParent(ziel);
        if (ziel is not DataGridCell zelle || zelle.DataContext is not KatalogZeile zeile)
            return;
        if (zelle.Column is DataGridCheckBoxColumn)
            return;
        e.Handled = true;

        var seite = new ArtikelSeite();
        var fenster = new Window
        {
            Title = "Artikel bearbeiten – " + zeile.Artikel.Bezeichnung,
            Content = seite,
            Owner = Window.GetWindow(this),
            Background = (Brush)FindResource("Flaeche"),
            Width = 1200,
            Height = 800,
            WindowStartupLocation = WindowStartupLocation.CenterOwner
        };
        // Größe und Lage über Sitzungen merken
        Fensterplatz.Begleiten(fenster, "KatalogArtikel");
        // Closing is refused while the article page still has unsaved changes the user chose to
        // keep.
        fenster.Closing += (_, ev) => { if (!seite.DarfVerlassen()) ev.Cancel = true; };
        seite.Auswaehlen(zeile.Artikel.Id);
        fenster.ShowDialog();

        // Runs after the dialog closes, even without edits, so name, group and price match the
        // database.
        ArtikelNeuLaden();
    }

    private bool Passt(object o)
    {
        if (o is not KatalogZeile z) return false;
        // With "only selected" on, rows are hidden as soon as they are unticked; AlleSetzen
        // refreshes for that reason.
        if (NurGewaehlt.IsChecked == true && !z.Gewaehlt) return false;
        if (GruppeAuswahl.SelectedItem is string g && g != AlleGruppen && z.Warengruppe != g) return false;

        // An empty or blank search matches everything. The search is case-insensitive on name and
        // article number.
        var gesucht = SuchFeld.Text.Trim();
        return gesucht == "" ||
               z.Artikel.Bezeichnung.Contains(gesucht, StringComparison.CurrentCultureIgnoreCase) ||
               z.Artikel.Artikelnummer.Contains(gesucht, StringComparison.CurrentCultureIgnoreCase);
    }

    private void KatalogeLaden(int? auswahl)
    {
        // Suppresses KatalogAuswahl_Changed while the list and selection are replaced. With a null
        // or unknown id, nothing is selected.
        _laedt = true;
        var katalogen = _dienst.Liste();
        KatalogAuswahl.ItemsSource = katalogen;
        KatalogAuswahl.SelectedItem = katalogen.FirstOrDefault(k => k.Id == auswahl);
        _laedt = false;
    }

    private void Anzeigen(Katalog k)
    {
        // Setting the radio buttons and the photo size below fires their handlers; the flag keeps
        // them from marking the page as changed.
        _laedt = true;
        _katalog = k;
        Maske.DataContext = k;

        var gewaehlt = k.Artikel.Select(a => a.ArtikelId).ToHashSet();
        foreach (var z in _zeilen)
            z.Setzen(gewaehlt.Contains(z.Artikel.Id));
        PreisEndkunde.IsChecked = k.Preis == KatalogPreis.Endkundenpreis;
        PreisHaendler.IsChecked = k.Preis == KatalogPreis.Haendlerpreis;
        PreisOhne.IsChecked = k.Preis == KatalogPreis.OhnePreis;
        FotoGroesseAuswahl.SelectedIndex = BelegSeite.FotoGroesseIndex(k.FotoGroesseMm);

        // A new, unsaved catalogue has Id 0 and cannot be deleted.
        LoeschenKnopf.IsEnabled = k.Id != 0;
        FehlerBand.Visibility = Visibility.Collapsed;
        _ansicht!.Refresh();
        _laedt = false;
        // Reset only after all controls are filled, so the freshly shown catalogue counts as
        // unchanged.
        _geaendert = false;

        AnzahlZeigen();
    }

    private List<int> Gewaehlte() => _zeilen.Where(z => z.Gewaehlt).Select(z => z.Artikel.Id).ToList();
    private void AnzahlZeigen()
    {
        var n = _zeilen.Count(z => z.Gewaehlt);
        AnzahlText.Text = n == 1 ? "1 Artikel im Katalog" : $"{n} Artikel im Katalog";
    }

    private void AuswahlGeaendert()
    {
        if (_laedt) return;
        _geaendert = true;
        AnzahlZeigen();
    }
    private void Geaendert(object sender, RoutedEventArgs e)
    {
        if (!_laedt) _geaendert = true;
    }

    private void Filter_Changed(object sender, RoutedEventArgs e) => _ansicht?.Refresh();

    private void AlleAn_Click(object sender, RoutedEventArgs e) => AlleSetzen(true);
    private void AlleAb_Click(object sender, RoutedEventArgs e) => AlleSetzen(false);
    private void AlleSetzen(bool wert)
    {
        // Erst die Liste sammeln, die Ansicht ist während des Durchlaufs geschützt
        foreach (var z in _ansicht!.Cast<KatalogZeile>().ToList())
            z.Gewaehlt = wert;
        // Ist „nur gewählte“ an, die Ansicht dem neuen Stand anpassen.
        if (NurGewaehlt.IsChecked == true)
            _ansicht.Refresh();
    }

    private void Preis_Click(object sender, RoutedEventArgs e)
    {
        _katalog!.Preis = PreisHaendler.IsChecked == true ? KatalogPreis.Haendlerpreis
            : PreisOhne.IsChecked == true ? KatalogPreis.OhnePreis
            : KatalogPreis.Endkundenpreis;
        Geaendert(sender, e);
    }

    private void FotoGroesse_Changed(object sender, SelectionChangedEventArgs e)
    {
        if (_katalog is null || FotoGroesseAuswahl.SelectedItem is not ComboBoxItem eintrag || eintrag.Tag is not string tag)
            return;
        // Picking the size the catalogue already has is not a change. The tag values come from the
        // ComboBoxItems in the XAML.
        if (_katalog.FotoGroesseMm == int.Parse(tag)) return;
        _katalog.FotoGroesseMm = int.Parse(tag);
        Geaendert(sender, e);
    }
    /// <summary>
    /// Die Abstände in den Einstellungen merken, nicht nur im bearbeiteten Katalog: Sie beschreiben die
    /// Geometrie des Bedruckstoffs, und der nächste Katalog soll sie erben. Gemerkt wird beim Verlassen
    /// des Feldes statt bei jeder Ziffer, sonst würde bei jedem Tastenanschlag die ganze
    /// Einstellungstabelle angefasst.
    /// </summary>
    private void Abstand_LostFocus(object sender, RoutedEventArgs e) => AbstaendeUebernehmen();
    private void AbstaendeUebernehmen()
    {
        // Die gespeicherten Werte immer in die Felder zurückschreiben – auch wenn die Eingabe durch
        // die Grenzen geklammert wird –, damit Anzeige und Datenbank nicht auseinanderlaufen.
        var e = App.Db.HoleEinstellungen();
        // A non-number keeps the stored value, and the field is reset to it below. Numbers are
        // clamped to 15..120 mm: 200 becomes 120, and 5 becomes 15.
        if (int.TryParse(ObenErsteFeld.Text.Trim(), out var erste))
            e.KatalogObenErsteMm = Math.Clamp(erste, 15, 120);
        if (int.TryParse(ObenFolgeFeld.Text.Trim(), out var folge))
            e.KatalogObenFolgeMm = Math.Clamp(folge, 15, 120);
        ObenErsteFeld.Text = e.KatalogObenErsteMm.ToString();
        ObenFolgeFeld.Text = e.KatalogObenFolgeMm.ToString();
        // Unsaved catalogue edits are held back from this save, so discarding them still works.
        var katalogEintrag = _katalog is { Id: not 0 } ? App.Db.Entry(_katalog) : null;
        var zustand = katalogEintrag?.State;
        if (zustand == EntityState.Modified) katalogEintrag!.State = EntityState.Unchanged;
        App.Db.SaveChanges();
        if (zustand == EntityState.Modified) katalogEintrag!.State = EntityState.Modified;
    }


    // --- Verlassen und Wechseln ------------------------------------------------

    private bool DarfWechseln()
    {
        if (!_geaendert) return true;
        // A new catalogue with no article ticked counts as not begun, so no question is asked even
        // if the title was typed.
        if (_katalog!.Id == 0 && Gewaehlte().Count == 0) return true;   // nichts begonnen
        // Ja = speichern (wie in allen anderen Seiten); Nein = verwerfen; Abbrechen = auf der Seite bleiben.
        return Meldung.SpeichernFrage() switch
        {
            true => Speichern(),
            false => Verwerfen(),
            _ => false
        };
    }
    public bool DarfVerlassen() => DarfWechseln();

    private bool Verwerfen()
    {
        // Only a stored catalogue can be reloaded. A new one is simply dropped when the next one
        // is shown.
        if (_katalog!.Id != 0) App.Db.Entry(_katalog).Reload();
        _geaendert = false;
        return true;
    }

    private void KatalogAuswahl_Changed(object sender, SelectionChangedEventArgs e)
    {
        // k == _katalog catches the reselection made by KatalogeLaden below, so the question is
        // not asked twice.
        if (_laedt || KatalogAuswahl.SelectedItem is not Katalog k || k == _katalog) return;
        if (!DarfWechseln())
        {
            // Switch the combo back to the catalogue still being edited. A new, unsaved one has no
            // entry, so nothing is selected.
            var frueher = _katalog!.Id != 0 ? _katalog.Id : (int?)null;
            KatalogeLaden(frueher);
            return;
        }
        // Saving reloads the combo with the old catalogue selected; select the picked one again.
        if (KatalogAuswahl.SelectedItem != k) KatalogeLaden(k.Id);
        Anzeigen(k);
    }

    private void Neu_Click(object sender, RoutedEventArgs e)
    {
        if (!DarfWechseln()) return;
        KatalogeLaden(null);
        Anzeigen(_dienst.Neu());
    }
    // --- Sichern und Löschen ----------------------------------------------------
    private bool Speichern()
    {
        var gewaehlt = Pruefen();
        if (gewaehlt is null) return false;

        // Clear the flags only after the service call; if it throws, the page stays marked as
        // changed.
        _dienst.Speichern(_katalog!, gewaehlt);
        _geaendert = false;
        LoeschenKnopf.IsEnabled = true;
        // Reload the list so a new catalogue appears with its now assigned id and is selected.
        KatalogeLaden(_katalog!.Id);
        return true;
    }
    private void Speichern_Click(object sender, RoutedEventArgs e) => Speichern();

    private void Loeschen_Click(object sender, RoutedEventArgs e)
    {
        if (_katalog!.Id == 0) return;
        if (!Meldung.Frage($"Den Katalog „{_katalog.Titel}“ wirklich löschen? Die Artikel selbst bleiben erhalten.")) return;

        _dienst.Loeschen(_katalog);
        KatalogeLaden(null);
        Anzeigen(_dienst.Neu());
    }

    // --- Prüfung und Ausgabe ----------------------------------------------------
    private List<int>? Pruefen()
    {
        var gewaehlt = Gewaehlte();
        if (gewaehlt.Count == 0) { FehlerZeigen("Bitte haken Sie mindestens einen Artikel an."); return null; }

        FehlerBand.Visibility = Visibility.Collapsed;
        return gewaehlt;
    }

    private void FehlerZeigen(string text)
    {
        FehlerText.Text = text;
        FehlerBand.Visibility = Visibility.Visible;
    }

    /// <summary>Den Katalog als PDF erstellen, für Vorschau und E-Mail.</summary>
    private string? Pdf(bool fuerEmail = false)
    {
        var gewaehlt = Pruefen();
        if (gewaehlt is null) return null;
        // Stores the margins as well, in case the field still has focus and LostFocus has not
        // fired.
        AbstaendeUebernehmen();
        try
        {
            return App.Ausgabe.KatalogPdf(_katalog!, gewaehlt, fuerEmail);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidOperationException)
        {
            FehlerZeigen("Das PDF konnte nicht erstellt werden: " + ex.Message);
            return null;
        }
    }
    private void Vorschau_Click(object sender, RoutedEventArgs e)
    {
        if (Pdf() is { } datei)
            PdfFenster.Zeigen(datei, this);
    }
    private void Email_Click(object sender, RoutedEventArgs e)
    {
        if (Pdf(fuerEmail: true) is not { } anhang) return;
        var firma = App.Db.HoleFirma();
        var titel = _katalog!.Titel.Trim();
        // Example: title "Herbst" and company "Müller" give "Herbst – Müller". Without a company
        // name, the title stands alone.
        var betreff = titel + (firma.Name != "" ? " – " + firma.Name : "");
        var text = "Guten Tag,\n\n"
            + $"im Anhang finden Sie unseren Katalog „{titel}“ als PDF-Datei."
            + Gruss.Schlusssatz(firma, false) + Gruss.Email(firma, false);

        try
        {
            if (App.Db.HoleEinstellungen().DirektVersand)
                new MailDialog("", betreff, text, [anhang]) { Owner = Window.GetWindow(this) }.ShowDialog();
            else
                EmailUebergabe.Senden("", betreff, text, anhang);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidOperationException or System.ComponentModel.Win32Exception)
        {
            FehlerZeigen("Die E-Mail konnte nicht vorbereitet werden: " + ex.Message);
        }
    }
}
