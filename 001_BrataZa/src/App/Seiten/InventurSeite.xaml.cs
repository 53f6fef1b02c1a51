using Microsoft.Win32;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using BrataZa.App;
using BrataZa.Core.Dienste;
using BrataZa.Core.Modelle;


namespace BrataZa.App.Seiten;

/// <summary>
/// Inventur: der Lagerbestand wird zu einem Stichtag ermittelt, dann wird gezählt
/// und die Differenz als Korrektur verbucht.
/// </summary>
public partial class InventurSeite : UserControl, IVerlassbar
{
    /// <summary>Eintrag in der Gruppenauswahl, der die Filterung aufhebt.</summary>
    private const string AlleGruppen = "Alle Warengruppen";

    private System.ComponentModel.ICollectionView? _ansicht;
    private List<InventurZeile> _zeilen = new();
    private bool _laedt = true;

    public InventurSeite()
    {
        // Handlers such as Stichtag_Changed and Filter_Changed fire while the controls are filled
        // below; _laedt starts true so they return early, and Laden runs once only after it is
        // cleared.
        InitializeComponent();
        GruppeAuswahl.ItemsSource = new[] { AlleGruppen }
            .Concat(App.Db.Warengruppen.OrderBy(w => w.Name).Select(w => w.Name).AsEnumerable()
                       .Where(n => n != "Kalkulationsposten")).ToList();
        GruppeAuswahl.SelectedIndex = 0;
        StichtagFeld.SelectedDate = DateTime.Today;
        // The stored value is 1 for checked and 0 for unchecked; a missing value leaves the box
        // unchecked.
        AlleCheck.IsChecked = Spaltenbreiten.Wert("Inventur.Alle") is > 0;
        AlleCheck.Click += (_, _) => Spaltenbreiten.WertMerken("Inventur.Alle", AlleCheck.IsChecked == true ? 1 : 0);
        _laedt = false;
        Laden();
    }

    private DateOnly Stichtag => DateOnly.FromDateTime(StichtagFeld.SelectedDate ?? DateTime.Today);

    private bool HatEintraege => _zeilen.Any(z => z.Gezaehlt != null);

    /// <summary>
    /// Holds the date that the current entries belong to, so a declined date change can put the
    /// picker back.
    /// </summary>
    private DateTime? _letzterStichtag = DateTime.Today;
    /// <summary>Artikel, die nachträglich in die Liste geholt wurden; sie bleiben beim Neuladen drin.</summary>
    private readonly System.Collections.Generic.HashSet<int> _dazugeholt = new();

    private void Laden()
    {
        if (_laedt) return;
        _zeilen = new LagerDienst(App.Db).Inventur(Stichtag, AlleCheck.IsChecked == true);
        foreach (var zeile in _zeilen)
            zeile.PropertyChanged += (_, _) => Uebersicht();
        _ansicht = System.Windows.Data.CollectionViewSource.GetDefaultView(_zeilen);
        _ansicht.Filter = Passt;
        Liste.ItemsSource = _ansicht;
        Uebersicht();
    }

    private bool Passt(object o)
    {
        if (o is not InventurZeile z) return false;
        if (GruppeAuswahl.SelectedItem is string g && g != AlleGruppen && z.Warengruppe != g)
            return false;
        var suche = SuchFeld.Text.Trim();
        return suche == "" || z.Artikel.Bezeichnung.Contains(suche, StringComparison.CurrentCultureIgnoreCase)
                           || z.Artikel.Artikelnummer.Contains(suche, StringComparison.CurrentCultureIgnoreCase);
    }

    /// <summary>Die Zeilen, die der Filter gerade zeigt.</summary>
    private List<InventurZeile> Sichtbar() => _ansicht?.Cast<InventurZeile>().ToList() ?? new();

    private void Uebersicht()
    {
        var v = Sichtbar();
        var (menge, bewertung, verkauf) = LagerDienst.Summen(v);
        var zaehlbar = _zeilen.Count(z => z.Gezaehlt != null);
        var wertaenderung = LagerDienst.Wertaenderungstext(v);
        UebersichtText.Text = $"{v.Count} Artikel · {menge:#,##0.###} Stück · Warenwert {bewertung:N2} € (Bewertung), "
                            + $"{verkauf:N2} € Verkaufswert inkl. MwSt."
                            + (zaehlbar > 0 ? $" · {zaehlbar} gezählt, noch nicht übernommen" : "")
                            + (string.IsNullOrEmpty(wertaenderung) ? "" : "\n" + wertaenderung);
        LeerText.Visibility = _zeilen.Count == 0 ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
        UebernehmenKnopf.IsEnabled = zaehlbar > 0;
    }

    private void Stichtag_Changed(object sender, SelectionChangedEventArgs e)
    {
        if (_laedt) return;
        // Ein anderer Zeitpunkt rechnet den Bestand zurück – eingetragene Mengen galten aber
        // zum bisherigen Stichtag. Nachfragen statt sie stillschweigend zu bewerten.
        if (HatEintraege && !Meldung.Frage("Die eingetragenen Mengen sind noch nicht übernommen. "
                                         + "Trotzdem einen anderen Stichtag wählen? Die Einträge gehen dann verloren."))
        {
            // Setting the date back raises SelectedDateChanged again; the flag stops that second
            // call from asking again or reloading.
            _laedt = true;
            StichtagFeld.SelectedDate = _letzterStichtag;
            _laedt = false;
            return;
        }
        _letzterStichtag = StichtagFeld.SelectedDate;
        Laden();

        // Nachgeholte Artikel gehören auch zum neuen Stichtag in die Liste.
        foreach (var artikelId in _dazugeholt.ToList())
            ZeileHolen(artikelId);
    }

    private void Filter_Changed(object sender, EventArgs e)
    {
        if (_laedt) return;
        _ansicht?.Refresh();
        Uebersicht();
    }

    private void Alle_Click(object sender, System.Windows.RoutedEventArgs e) => NeuLaden();

    /// <summary>Liste neu laden und Gezähltes sowie nachgeholtes wieder eintragen.</summary>
    private void NeuLaden()
    {
        // Counted values are keyed by article id and taken before Laden replaces _zeilen, because
        // the new rows start without them.
        var gezaehlt = _zeilen.Where(z => z.Gezaehlt != null)
                              .ToDictionary(z => z.Artikel.Id, z => z.Gezaehlt);
        Laden();
        // Counted articles are also fetched again, since a counted row added outside the reload
        // would otherwise disappear. Distinct avoids fetching an id twice.
        foreach (var artikelId in _dazugeholt.Concat(gezaehlt.Keys).Distinct().ToList())
            ZeileHolen(artikelId);
        foreach (var zeile in _zeilen)
            if (gezaehlt.TryGetValue(zeile.Artikel.Id, out var wert))
                zeile.Gezaehlt = wert;
    }

    /// <summary>Ein einzelner Klick in eine bearbeitbare Zelle der Spalte „Gezählt“ beginnt gleich mit der Bearbeitung.</summary>
    private void Gezaehlt_Klick(object sender, MouseButtonEventArgs e)
    {
        // Cells that are already editing or read-only keep the normal grid behaviour.
        if (sender is not DataGridCell zelle || zelle.IsEditing || zelle.IsReadOnly) return;
        if (!zelle.IsFocused) zelle.Focus();
        if (zelle.DataContext is InventurZeile zeile)
            Liste.SelectedItem = zeile;
        // Handling the press stops the grid from also treating it as a plain select, so one click
        // is enough to start editing.
        Liste.BeginEdit(e);
        e.Handled = true;
    }

    private void Liste_CellEditEnding(object? sender, DataGridCellEditEndingEventArgs e)
    {
        // Text that Dialoge.Zahl cannot read is cleared, so the bound Gezaehlt value is emptied
        // and not kept from before.
        if (e.EditingElement is TextBox box && box.Text.Trim() != "")
            if (Dialoge.Zahl(box.Text) is null) box.Text = "";
    }

    private void Uebernehmen_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        // A cell still being edited would otherwise not be written to Gezaehlt before the rows are
        // read. The export and leave paths commit for the same reason.
        Liste.CommitEdit(DataGridEditingUnit.Row, true);
        var gezaehlt = _zeilen.Where(z => z.Gezaehlt != null).ToList();
        if (gezaehlt.Count == 0) return;
        if (!Meldung.Frage($"{gezaehlt.Count} gezählte Mengen zum {Stichtag:dd.MM.yyyy} übernehmen? "
                         + "Der Lagerbestand wird entsprechend korrigiert."))
            return;
        try
        {
            var geaendert = new LagerDienst(App.Db).InventurUebernehmen(gezaehlt, Stichtag);
            // The reload replaces the overview text, so the count message is put in front of the
            // new text afterwards.
            Laden();   // gezählte Mengen sind jetzt Bestand geworden
            UebersichtText.Text = $"{geaendert} Bestände korrigiert. " + UebersichtText.Text;
        }
        catch (Exception ex)
        {
            // Nicht gespeicherte Änderungen verwerfen, damit sie nicht beim nächsten Speichern mitgehen.
            App.Db.ChangeTracker.Clear();
            Meldung.Fehler("Die Übernahme hat nicht geklappt. Es wurde nichts verändert.\n\n" + ex.Message);
            Laden();
        }
    }

    private void Pdf_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        Liste.CommitEdit(DataGridEditingUnit.Row, true);
        try
        {
            // Gedruckt wird, was der Filter zeigt.
            PdfFenster.Zeigen(App.Ausgabe.InventurPdf(Sichtbar(), Stichtag), this);
        }
        catch (Exception ex) { Meldung.Fehler("Die Inventurliste ließ sich nicht erstellen.\n\n" + ex.Message); }
    }

    private void Excel_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        Liste.CommitEdit(DataGridEditingUnit.Row, true);
        var dialog = new SaveFileDialog
        {
            FileName = LagerDienst.Dateiname(Stichtag) + ".xlsx",
            Filter = "Excel-Datei (*.xlsx)|*.xlsx"
        };
        if (dialog.ShowDialog(System.Windows.Window.GetWindow(this)) != true) return;
        try
        {
            // Die Sicht, nicht alle Zeilen – was der Filter zeigt, ist auch, was auf dem Blatt landet.
            LagerDienst.ExcelSpeichern(dialog.FileName, Sichtbar(), Stichtag,
                                       App.Db.HoleFirma().Name);
            UebersichtText.Text = $"Gespeichert: {dialog.FileName}";
        }
        catch (Exception ex) { Meldung.Fehler("Die Datei ließ sich nicht speichern (ist sie noch in Excel geöffnet?).\n\n" + ex.Message); }
    }

    /// <summary>
    /// Legt im Katalog einen neuen Artikel an und trägt die dabei gezählte Menge gleich in die Liste ein.
    /// </summary>
    private void NeuerArtikel_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        Liste.CommitEdit(DataGridEditingUnit.Row, true);
        // With the "Alle Warengruppen" entry selected no group is passed, so the new article gets
        // no preset group.
        var gruppe = GruppeAuswahl.SelectedItem as string is { } g && g != AlleGruppen ? g : null;
        // Findet die Suche nichts, ist der gesuchte Text wohl der Name des neuen Artikels.
        string? name = SuchFeld.Text.Trim() != "" && Sichtbar().Count == 0 ? SuchFeld.Text.Trim() : null;
        (int id, decimal menge)? ergebnis = null;
        var seite = new ArtikelSeite();
        var fenster = ArtikelFenster(seite, "Neuer Artikel für die Inventur");
        seite.FuerInventur((id, menge) => { ergebnis = (id, menge); fenster.Close(); }, name, gruppe);
        fenster.ShowDialog();
        // On a cancelled dialog the list is still reloaded, since the catalog may have been
        // changed in the window.
        if (ergebnis is not { } treffer) { Alle_Click(this, new()); return; }
        var (artikelId, zaehlMenge) = treffer;
        // Resetting the filter first makes sure the new row is in the view before it is selected
        // and scrolled to.
        FilterZuruecksetzen();
        // The article was just saved through the catalog page, so Find is expected to succeed
        // here.
        var zeile = ZeileHolen(artikelId)!;
        zeile.Gezaehlt = zaehlMenge;
        Uebersicht();
        Liste.SelectedItem = zeile; Liste.ScrollIntoView(zeile);
        UebersichtText.Text = $"„{zeile.Artikel.Bezeichnung}“ ({zeile.Artikel.Artikelnummer}) steht mit {zaehlMenge:#,##0.###} gezählt in der Liste. "
                            + $"Zum Buchen „Gezählte Mengen übernehmen“ klicken.\n" + UebersichtText.Text;
    }

    /// <summary>
    /// Holt einen vorhandenen Artikel, der in der Liste fehlt, dazu. Wurde er bisher nicht im Lager
    /// geführt, bekommt er den Bestand 0. Danach steht die Zelle „Gezählt“ zum Eintippen bereit.
    /// </summary>
    private void VorhandenerArtikel_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        Liste.CommitEdit(DataGridEditingUnit.Row, true);
        var artikel = Dialoge.Artikel(this);
        if (artikel is null) return;
        // Articles without a stock value are not listed; setting 0 and saving makes them
        // stock-kept from now on.
        if (artikel.Bestand is null) { artikel.Bestand = 0; App.Db.SaveChanges(); }
        FilterZuruecksetzen();
        var zeile = ZeileHolen(artikel.Id)!;
        Uebersicht();
        Liste.SelectedItem = zeile; Liste.ScrollIntoView(zeile);
        UebersichtText.Text = $"„{zeile.Artikel.Bezeichnung}“ steht in der Liste und wird ab jetzt im Lager geführt. "
                            + "Jetzt in „Gezählt“ die Menge eintippen.\n" + UebersichtText.Text;
        // The edit starts at Background priority, after the refreshed grid has built its rows;
        // before that the row for the new cell may not exist yet.
        Dispatcher.BeginInvoke(new Action(() =>
        {
            Liste.CurrentCell = new DataGridCellInfo(zeile, GezaehltSpalte);
            Liste.Focus();
            Liste.BeginEdit();
        }), System.Windows.Threading.DispatcherPriority.Background);
    }

    /// <summary>Filter und Suche aufheben, damit der eben ergänzte Artikel in der Sicht ist.</summary>
    private void FilterZuruecksetzen()
    {
        // Without the flag, each filter change would refresh and redraw the list; NeuLaden below
        // reloads once instead.
        _laedt = true;
        SuchFeld.Text = "";
        GruppeAuswahl.SelectedIndex = 0;
        _laedt = false;
        NeuLaden();
    }

    /// <summary>Die Zeile eines Artikels holen (aus der aktuellen Sicht oder frisch hinzugefügt), beim nächsten Laden bleibt sie mitgeführt.</summary>
    private InventurZeile? ZeileHolen(int artikelId)
    {
        // The id is remembered even when the row already exists, so it is fetched again after
        // every reload.
        _dazugeholt.Add(artikelId);
        var vorhanden = _zeilen.FirstOrDefault(z => z.Artikel.Id == artikelId);
        if (vorhanden != null) return vorhanden;
        // An id the catalog no longer knows gives null, and the caller skips it.
        if (App.Db.Artikel.Find(artikelId) is null) return null;
        var zeile = new LagerDienst(App.Db).Zeile(artikelId, Stichtag);
        // Rows added here need the same handler as in Laden, or counting in them would not update
        // the totals or the button.
        zeile.PropertyChanged += (_, _) => Uebersicht();
        _zeilen.Add(zeile);
        _ansicht?.Refresh();
        return zeile;
    }

    /// <summary>Fenster mit der Artikelseite; es schließt nur, wenn die Seite das Verlassen erlaubt.</summary>
    private System.Windows.Window ArtikelFenster(ArtikelSeite seite, string titel)
    {
        var fenster = new System.Windows.Window
        {
            Title = titel,
            Content = seite,
            Owner = System.Windows.Window.GetWindow(this),
            Background = (System.Windows.Media.Brush)FindResource("Flaeche"),
            Width = 1200,
            Height = 800,
            WindowStartupLocation = System.Windows.WindowStartupLocation.CenterOwner
        };
        Fensterplatz.Begleiten(fenster, "KatalogArtikel");
        // Closing is cancelled while the article page refuses to be left, for example with unsaved
        // input.
        fenster.Closing += (_, ev) => { if (!seite.DarfVerlassen()) ev.Cancel = true; };
        return fenster;
    }

    /// <summary>Doppelklick öffnet den Artikel zum Bearbeiten (Artikelnummer, Name, Mindestbestand usw.).</summary>
    private void Liste_DoubleClick(object sender, MouseButtonEventArgs e)
    {
        System.Windows.DependencyObject? quelle = e.OriginalSource as System.Windows.DependencyObject;
        while (quelle != null && quelle is not DataGridCell) quelle = VisualTreeHelper.GetParent(quelle);
        if (quelle is not DataGridCell zelle) return;
        // Only read-only cells open the article; a double click in "Gezählt" stays for editing.
        if (zelle.DataContext is not InventurZeile zeile || !zelle.IsReadOnly) return;
        e.Handled = true;
        var seite = new ArtikelSeite();
        var fenster = ArtikelFenster(seite, "Artikel bearbeiten – " + zeile.Artikel.Bezeichnung);
        seite.Auswaehlen(zeile.Artikel.Id);
        fenster.ShowDialog();
        // The article may have changed in its number, name or group, so the list is reloaded while
        // counts are kept.
        Alle_Click(this, new());
    }

    public bool DarfVerlassen()
    {
        Liste.CommitEdit(DataGridEditingUnit.Row, true);
        // The question only comes up when at least one count has been entered.
        return !HatEintraege
            || Meldung.Frage("Die gezählten Mengen sind noch nicht übernommen. Seite trotzdem verlassen? "
                           + "Die Einträge gehen dann verloren.");
    }
}
