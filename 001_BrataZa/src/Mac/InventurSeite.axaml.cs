/*
 * This page lists articles for a stock count on a chosen cut-off date, takes counted quantities
 * and books them through LagerDienst. Zeigen fills the group choice and calls Laden, which
 * rebuilds _zeilen from LagerDienst.Inventur. Filtern then narrows those rows to _sichtbar by
 * group and search text, and Uebersicht recomputes the summary line. While _laedt is set, the
 * change handlers and Laden do nothing, so code can set controls without side effects. Articles
 * pulled in by dialogs are kept in _dazugeholt and re-added after every reload, and NeuLaden
 * carries entered counts across a reload by article id.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Layout;
using Avalonia.Platform.Storage;
using BrataZa.Core.Dienste;
using BrataZa.Core.Modelle;

namespace BrataZa.Mac;

public partial class InventurSeite : UserControl
{
    /// <summary>Die Seite gibt es nur, solange der Lagerbereich eingeschaltet ist.</summary>
    public static bool Sichtbar => App.Db.HoleEinstellungen().LagerAktiv;

    /// <summary>
    /// Placed first in the group list and compared by string in Passt and NeuerArtikel_Click, where
    /// it means "no group filter".
    /// </summary>
    private const string AlleGruppen = "Alle Warengruppen";
    /// <summary>
    /// Static, so the state of the "all articles" checkbox survives into a newly constructed page;
    /// Alle_Click writes it and the constructor reads it.
    /// </summary>
    private static bool _alleMerken;

    /// <summary>
    /// All loaded rows; _sichtbar holds the filtered subset that is bound to the grid.
    /// </summary>
    private List<InventurMacZeile> _zeilen = [];
    private List<InventurMacZeile> _sichtbar = [];
    /// <summary>
    /// Starts as true so that events raised during InitializeComponent and the first control
    /// settings do not trigger loading.
    /// </summary>
    private bool _laedt = true;
    /// <summary>
    /// The last accepted date, used to detect a real change and to restore the picker when the user
    /// cancels.
    /// </summary>
    private DateTime? _letzterStichtag = DateTime.Today;

    /// <summary>Artikel, die per Suchdialog neu in die Liste kamen.</summary>
    private readonly HashSet<int> _dazugeholt = [];

    public InventurSeite()
    {
        InitializeComponent();
        StichtagFeld.SelectedDate = DateTime.Today;
        AlleCheck.IsChecked = _alleMerken;
        _laedt = false;
    }

    /// <summary>
    /// Falls back to the main window when the page is not attached to a window.
    /// </summary>
    private Window? Fenster => TopLevel.GetTopLevel(this) as Window ?? Meldung.Hauptfenster;
    private DateOnly Stichtag => DateOnly.FromDateTime(StichtagFeld.SelectedDate ?? DateTime.Today);
    /// <summary>Es ist etwas eingetragen, das noch nicht gebucht ist.</summary>
    private bool HatEintraege => _zeilen.Any(z => z.Zeile.Gezaehlt != null);
    /// <summary>
    /// The column is found by its position, so reordering the grid columns changes which column
    /// this returns.
    /// </summary>
    private DataGridColumn GezaehltSpalte => Liste.Columns[4];

    // --- Laden ---

    public void Zeigen()
    {
        _laedt = true;

        // The exclusion runs in memory after AsEnumerable, on names already sorted by the database
        // query.
        var gruppen = App.Db.Warengruppen.OrderBy(w => w.Name)
            .Select(w => w.Name).AsEnumerable()
            .Where(n => n != "Kalkulationsposten").ToList();
        var vorher = GruppeAuswahl.SelectedItem as string;
        GruppeAuswahl.ItemsSource = new[] { AlleGruppen }.Concat(gruppen).ToList();
        // Keeps the previous group if it still exists; otherwise the filter is reset to all
        // groups.
        GruppeAuswahl.SelectedItem = vorher != null && gruppen.Contains(vorher) ? vorher : AlleGruppen;

        StichtagFeld.SelectedDate ??= DateTime.Today;
        _letzterStichtag = StichtagFeld.SelectedDate;
        // Showing the page again starts without the articles that were pulled in earlier.
        _dazugeholt.Clear();

        // Must be cleared first, because Laden returns at once while _laedt is set.
        _laedt = false;
        Laden();
    }

    private void Laden()
    {
        if (_laedt) return;
        // Replaces every row, so entered counts are lost; callers that must keep them go through
        // NeuLaden.
        _zeilen = new LagerDienst(App.Db).Inventur(Stichtag, AlleCheck.IsChecked == true)
            .Select(Neu).ToList();
        Filtern();
    }

    /// <summary>Eine Zeile aus der Auswertung; Änderungen an der Menge rechnen die Unterschiede neu.</summary>
    private InventurMacZeile Neu(InventurZeile z)
    {
        var m = new InventurMacZeile(z);
        // Any property change of the underlying row, such as typing a count, refreshes the
        // summary.
        z.PropertyChanged += (_, _) => Uebersicht();
        return m;
    }

    // --- Filtern ---

    private bool Passt(InventurMacZeile z)
    {
        if (GruppeAuswahl.SelectedItem is string g && g != AlleGruppen && z.Warengruppe != g)
            return false;
        // An empty search shows everything; otherwise name or number must contain the text,
        // ignoring case, so "schr" matches "Schraube".
        var s = (SuchFeld.Text ?? "").Trim();
        return s == "" || z.Bezeichnung.Contains(s, StringComparison.CurrentCultureIgnoreCase)
            || z.Nummer.Contains(s, StringComparison.CurrentCultureIgnoreCase);
    }

    private void Filtern()
    {
        _sichtbar = _zeilen.Where(Passt).ToList();
        Liste.ItemsSource = _sichtbar;
        Uebersicht();
    }

    /// <summary>Die derzeit angezeigten Zeilen.</summary>
    private List<InventurZeile> Sichtbare() => _sichtbar.Select(z => z.Zeile).ToList();

    private void Uebersicht()
    {
        // Totals cover only the visible rows, but the counted number uses all rows, so counts
        // hidden by a filter still enable the booking button.
        var a = Sichtbare();
        var (menge, ek, vk) = LagerDienst.Summen(a);
        int gezaehlt = _zeilen.Count(z => z.Zeile.Gezaehlt != null);
        UebersichtText.Text =
            $"{a.Count} Artikel · {menge:#,##0.###} Stück · " +
            $"Warenwert {ek:N2} € (Bewertung), {vk:N2} € Verkaufswert inkl. MwSt."
            + (gezaehlt > 0 ? $" · {gezaehlt} gezählt, noch nicht übernommen" : "");
        // A second line is added only when Wertaenderungstext returns a non-empty text.
        UebersichtText.Text +=
            (LagerDienst.Wertaenderungstext(a) is { Length: > 0 } aendert ? "\n" + aendert : "");
        // The empty hint depends on all rows, not on the filtered ones.
        LeerText.IsVisible = _zeilen.Count == 0;
        UebernehmenKnopf.IsEnabled = gezaehlt > 0;
    }

    // --- Änderungen ---

    private async void Stichtag_Changed(object? sender, SelectionChangedEventArgs e)
    {
        // Also stops the second call that happens when a cancelled change sets the old date back.
        if (_laedt || StichtagFeld.SelectedDate == _letzterStichtag) return;
        if (HatEintraege && !await Meldung.Frage(
                "Die eingetragenen Mengen sind noch nicht übernommen. Trotzdem einen anderen Stichtag wählen? Die Einträge gehen dann verloren.",
                "Anderen Stichtag", "Abbrechen", "BrataZa"))
        {
            // Reverting under _laedt keeps the rest of this handler from running for the reset.
            _laedt = true; StichtagFeld.SelectedDate = _letzterStichtag; _laedt = false;
            return;
        }
        StichtagFeld.SelectedDate ??= DateTime.Today;
        _letzterStichtag = StichtagFeld.SelectedDate;
        Laden();
        // Pulled-in articles come back for the new date; the counts are dropped, as the user
        // confirmed.
        foreach (var id in _dazugeholt.ToList()) ZeileHolen(id);
        Filtern();
    }

    private void Filter_Changed(object? sender, RoutedEventArgs e)
    {
        if (_laedt) return;
        // Commits a pending cell edit before the grid's items are replaced.
        Liste.CommitEdit();
        Filtern();
    }

    private void Alle_Click(object? sender, RoutedEventArgs e)
    {
        _alleMerken = AlleCheck.IsChecked == true;
        NeuLaden();
    }

    /// <summary>Liste neu holen, ohne die eingetragenen Mengen zu verlieren.</summary>
    private void NeuLaden()
    {
        Liste.CommitEdit();
        // Snapshot of entered counts by article id, taken before Laden throws the rows away.
        var gemerkt = _zeilen.Where(z => z.Zeile.Gezaehlt != null)
            .ToDictionary(z => z.Zeile.Artikel.Id, z => z.Zeile.Gezaehlt);
        Laden();
        // Zeilen, die per Suchdialog dazugeholt wurden, bleiben über einen Wechsel hinaus
        foreach (var id in _dazugeholt.Concat(gemerkt.Keys).Distinct().ToList()) ZeileHolen(id);
        // Every id in the snapshot was passed through ZeileHolen above, so its row exists unless
        // the article was deleted meanwhile.
        foreach (var z in _zeilen)
            if (gemerkt.TryGetValue(z.Zeile.Artikel.Id, out var g)) z.Zeile.Gezaehlt = g;
        Filtern();
    }

    // --- Doppelklick öffnet den Artikel ---

    private async void Liste_CellPointerPressed(object? sender, DataGridCellPointerPressedEventArgs e)
    {
        // Ein Klick auf die Zählspalte geht direkt in die Bearbeitung
        if (ReferenceEquals(e.Column, GezaehltSpalte))
        {
            if (e.Row.DataContext is not InventurMacZeile z) return;
            Liste.SelectedItem = z;
            // Posted at background priority so the edit begins after the grid has processed the
            // new selection.
            Avalonia.Threading.Dispatcher.UIThread.Post(() =>
            {
                Liste.CurrentColumn = GezaehltSpalte;
                Liste.BeginEdit();
            }, Avalonia.Threading.DispatcherPriority.Background);
            return;
        }
        // Only a double click on any other column opens the article editor.
        if (e.PointerPressedEventArgs.ClickCount != 2 || e.Row.DataContext is not InventurMacZeile zeile) return;
        e.PointerPressedEventArgs.Handled = true;
        Liste.CommitEdit();
        int id = zeile.Zeile.Artikel.Id;
        await ArtikelSeite.ImFenster(Fenster, "Artikel bearbeiten – " + zeile.Bezeichnung, (seite, _) => seite.Auswaehlen(id));
        NeuLaden();   // Bestand oder Gruppe könnten sich geändert haben
    }

    // --- Übernehmen ---

    private async void Uebernehmen_Click(object? sender, RoutedEventArgs e) => await Uebernehmen();

    /// <summary>Bucht die gezählten Mengen; false, wenn etwas schiefging oder der Nutzer verzichtet.</summary>
    private Task<bool> Uebernehmen() => Uebernehmen(true);

    private async Task<bool> Uebernehmen(bool fragen)
    {
        Liste.CommitEdit();
        var gezaehlt = _zeilen.Where(z => z.Zeile.Gezaehlt != null).Select(z => z.Zeile).ToList();
        // Nothing to book counts as success, so DarfVerlassen lets the page close.
        if (gezaehlt.Count == 0) return true;
        if (fragen && !await Meldung.Frage(
                $"{gezaehlt.Count} gezählte Mengen zum {Stichtag:dd.MM.yyyy} übernehmen? Der Lagerbestand wird entsprechend korrigiert.",
                "Übernehmen", "Abbrechen", "BrataZa"))
            return false;

        try
        {
            // k is the number of corrected stocks, which is put in front of the refreshed summary.
            int k = new LagerDienst(App.Db).InventurUebernehmen(gezaehlt, Stichtag);
            // Counts are booked, so a plain reload without restoring them is intended here.
            Laden();
            foreach (var id in _dazugeholt.ToList()) ZeileHolen(id);
            Filtern();
            UebersichtText.Text = $"{k} Bestände korrigiert. " + UebersichtText.Text;
            return true;
        }
        catch (Exception ex)
        {
            // fehlgeschlagenen Versuch zurückdrehen, sonst meckert das nächste Speichern
            App.Db.ChangeTracker.Clear();
            await Meldung.Info("Die Übernahme hat nicht geklappt. Es wurde nichts verändert.\n\n" + ex.Message,
                "BrataZa");
            // Reloads from the database after the change tracker was cleared.
            Laden();
            foreach (var id in _dazugeholt.ToList()) ZeileHolen(id);
            Filtern();
            return false;
        }
    }

    // --- Ausgabe ---

    private async void Pdf_Click(object? sender, RoutedEventArgs e)
    {
        Liste.CommitEdit();
        try
        {
            // The PDF, like the Excel export, contains only the rows the filter currently shows.
            BelegSeite.PdfOeffnen(App.Ausgabe.InventurPdf(Sichtbare(), Stichtag));
        }
        catch (Exception ex)
        {
            await Meldung.Info("Die Inventurliste ließ sich nicht erstellen.\n\n" + ex.Message, "BrataZa");
        }
    }

    private async void Excel_Click(object? sender, RoutedEventArgs e)
    {
        Liste.CommitEdit();
        var ziel = await Fenster!.StorageProvider.SaveFilePickerAsync(new FilePickerSaveOptions
        {
            Title = "Inventurliste als Excel-Datei speichern",
            SuggestedFileName = LagerDienst.Dateiname(Stichtag) + ".xlsx",
            DefaultExtension = "xlsx",
            FileTypeChoices = new[] { new FilePickerFileType("Excel-Datei") { Patterns = new[] { "*.xlsx" } } }
        });
        // A cancelled dialog or a location without a local path ends here without saving.
        if (ziel?.TryGetLocalPath() is not { } pfad) return;
        try
        {
            LagerDienst.ExcelSpeichern(pfad, Sichtbare(), Stichtag, App.Db.HoleFirma().Name);
            UebersichtText.Text = "Gespeichert: " + pfad;
        }
        catch (Exception ex)
        {
            await Meldung.Info("Die Datei ließ sich nicht speichern (ist sie noch in Excel geöffnet?).\n\n" + ex.Message,
                "BrataZa");
        }
    }

    // --- Artikel anlegen / dazuholen ---

    /// <summary>Artikel neu anlegen; die gezählte Menge übernimmt gleich die Liste.</summary>
    private async void NeuerArtikel_Click(object? sender, RoutedEventArgs e)
    {
        Liste.CommitEdit();
        var gruppe = GruppeAuswahl.SelectedItem as string;
        // The sentinel becomes null, so the article dialog gets no group preset.
        if (gruppe == AlleGruppen) gruppe = null;
        var suche = (SuchFeld.Text ?? "").Trim();
        // The search text is proposed as a name only when it found nothing; a search for "Dübel"
        // with zero hits suggests "Dübel".
        string? vorschlag = suche != "" && _sichtbar.Count == 0 ? suche : null;

        (int Id, decimal Menge)? ergebnis = null;
        // The callback stores id and quantity and closes the window; closing the window any other
        // way leaves ergebnis null.
        await ArtikelSeite.ImFenster(Fenster, "Neuer Artikel für die Inventur", (seite, fenster) =>
            seite.FuerInventur((id, menge) => { ergebnis = (id, menge); fenster.Close(); }, vorschlag, gruppe));

        // Even without a result, the list is reloaded because articles may have been changed in
        // the dialog.
        if (ergebnis is not { } treffer) { NeuLaden(); return; }
        // Also reloads through NeuLaden, so ZeileHolen searches fresh rows.
        FilterZuruecksetzen();
        var zeile = ZeileHolen(treffer.Id);
        if (zeile == null) return;
        // The count is set on the row before Filtern, so the summary shows it as counted.
        zeile.Zeile.Gezaehlt = treffer.Menge;
        Filtern();
        Liste.SelectedItem = zeile;
        Liste.ScrollIntoView(zeile, null);
        UebersichtText.Text = $"„{zeile.Bezeichnung}“ ({zeile.Nummer}) steht mit {treffer.Menge:#,##0.###} gezählt in der Liste. "
            + "Zum Buchen „Gezählte Mengen übernehmen“ klicken.\n" + UebersichtText.Text;
    }

    /// <summary>Ein vorhandenes Stück zählen, das noch keinen Lagerbestand hatte.</summary>
    private async void VorhandenerArtikel_Click(object? sender, RoutedEventArgs e)
    {
        Liste.CommitEdit();
        var gewaehlt = new List<Artikel>();
        // An article picked twice is added only once.
        await SuchDialog.ArtikelHinzufuegen(Fenster, a => { if (!gewaehlt.Contains(a)) gewaehlt.Add(a); }, false);
        if (gewaehlt.Count == 0) return;

        // Nutzer haken Artikel oft OHNE Bestand an; dann muss der Bestand bei 0 starten
        // (sonst steht er auf „nicht geführt“ und taucht beim Filtern nicht mehr auf)
        if (gewaehlt.Any(a => a.Bestand == null))
        {
            // A stock of 0 makes the article tracked, so LagerDienst returns it as a row again.
            foreach (var a in gewaehlt.Where(a => a.Bestand == null)) a.Bestand = 0;
            App.Db.SaveChanges();
        }

        // Filter zurücksetzen, sonst wären die gerade hinzugefügten Artikel verborgen
        FilterZuruecksetzen();

        InventurMacZeile? zuSetzen = null;
        // The last article whose row was found is selected; ?? keeps an earlier row when an
        // article has been deleted.
        foreach (var a in gewaehlt)
            zuSetzen = ZeileHolen(a.Id) ?? zuSetzen;
        Filtern();

        if (zuSetzen is { } z)
        {
            Liste.SelectedItem = z;
            Liste.ScrollIntoView(z, GezaehltSpalte);
            UebersichtText.Text = (gewaehlt.Count == 1
                    ? $"„{z.Bezeichnung}“ steht in der Liste und wird ab jetzt im Lager geführt. Jetzt in „Gezählt“ die Menge eintippen.\n"
                    : $"{gewaehlt.Count} Artikel stehen in der Liste und werden ab jetzt im Lager geführt. Jetzt in „Gezählt“ die Mengen eintippen.\n")
                + UebersichtText.Text;
            // Sofort in die Zelle gehen.
            // BeginEdit nach dem Layout-Durchlauf, sonst überschreibt die Listen-Aktualisierung die Auswahl.
            Avalonia.Threading.Dispatcher.UIThread.Post(() =>
            {
                Liste.CurrentColumn = GezaehltSpalte;
                Liste.Focus();
                Liste.BeginEdit();
            }, Avalonia.Threading.DispatcherPriority.Background);
        }
    }

    /// <summary>Filter zurücksetzen, damit die zuletzt gezählten Artikel sichtbar bleiben.</summary>
    private void FilterZuruecksetzen()
    {
        // Guarded so clearing the search and the group does not run Filter_Changed for each
        // control.
        _laedt = true;
        SuchFeld.Text = "";
        GruppeAuswahl.SelectedItem = AlleGruppen;
        _laedt = false;
        NeuLaden();
    }

    /// <summary>Die Zeile eines Artikels suchen oder – falls er noch nicht in der Liste steht – holen.</summary>
    private InventurMacZeile? ZeileHolen(int artikelId)
    {
        // The id is remembered even when the row exists already or the article is gone, so later
        // reloads try to bring it back.
        _dazugeholt.Add(artikelId);
        var vorhanden = _zeilen.FirstOrDefault(z => z.Zeile.Artikel.Id == artikelId);
        if (vorhanden != null) return vorhanden;
        // Der Artikel kann inzwischen gelöscht worden sein
        var artikel = App.Db.Artikel.Find(artikelId);
        if (artikel == null) return null;
        // Builds the row for this single article at the current cut-off date.
        var m = Neu(new LagerDienst(App.Db).Zeile(artikelId, Stichtag));
        _zeilen.Add(m);
        return m;
    }

    /// <summary>Vor dem Verlassen fragen, ob nicht übernommen werden soll – sonst gehen die Einträge verloren.</summary>
    public async Task<bool> DarfVerlassen()
    {
        Liste.CommitEdit();
        if (!HatEintraege) return true;
        // Three answers: true books without asking again, null stays on the page, false discards
        // the counts.
        var antwort = await Meldung.SpeichernFrage();
        if (antwort is true)
            return await Uebernehmen(fragen: false);
        if (antwort is null)
            return false;
        // The counts are cleared so that leaving does not ask again.
        foreach (var z in _zeilen) z.Zeile.Gezaehlt = null;
        return true;
    }
}
