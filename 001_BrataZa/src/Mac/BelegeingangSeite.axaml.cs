/*
 * Runs the receipt inbox page, which switches between a monthly overview and an edit form for a
 * single receipt. `_monat`, `_beleg` and the flags `_laedt`, `_bearbeiten` and `_bereit` are
 * shared with the rest of the partial class. `_bearbeiten` decides whether dropped files create
 * new receipts or attach to the open one. The overview filters the month's receipts by source,
 * shows a total and counts receipts not yet handed over. File pickers, drag and drop, and the
 * creation of bank statements and e-invoices all feed into the shared file-intake methods.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;
using BrataZa.Core.Dienste;
using BrataZa.Core.Modelle;

namespace BrataZa.Mac;

/// <summary>
/// Belegeingang: Fotos, Scans, Eigenbelege, Kontoauszüge und E-Rechnungen, nach Monaten geordnet.
/// <para>
/// Die Übersicht zeigt je Monat die Belege mit Filter, Summe und dem Stand der Übergabe an den
/// Steuerberater. Dateien und Bilder lassen sich direkt auf die Seite ziehen.
/// </para>
/// </summary>
public partial class BelegeingangSeite : UserControl {
    readonly BelegeingangDienst _dienst = new(App.Db, App.Datenordner);
    /// <summary>
    /// Always the first day of the shown month; every assignment in this class builds or shifts a
    /// first-of-month date.
    /// </summary>
    DateOnly _monat;
    /// <summary>
    /// The receipt shown in the edit form; replaced when a receipt is opened.
    /// </summary>
    Eingangsbeleg _beleg = new();
    /// <summary>
    /// The reason text as loaded; `HatAenderungen` compares the reason field with it.
    /// </summary>
    string _grundAnfang = "";
    bool _laedt = false, _bearbeiten = false, _bereit = false;

    public BelegeingangSeite() {
        // Starts on the first day of the current month.
        _monat = new DateOnly(DateTime.Today.Year, DateTime.Today.Month, 1);
        InitializeComponent();
        // Empty entries are left out of the payment options.
        ZahlartFeld.ItemsSource = BelegeingangDienst.Zahlarten.Where(z => z != "").ToList();
        GrundFeld.ItemsSource = Gruende;
        OriginalHinweis.Text = "Papierbelege bitte im Original aufbewahren, einfach nach Monaten abgelegt. Ob die Fotos die Originale ersetzen dürfen (ersetzendes Scannen), klären Sie bitte mit Ihrem Steuerberater.";

        ArtFeld.PropertyChanged += ArtFeld_PropertyChanged;

        // Dateien ziehen
        AddHandler(DragDrop.DragOverEvent, Seite_DragOver, RoutingStrategies.Direct | RoutingStrategies.Bubble);
        AddHandler(DragDrop.DropEvent, Seite_Drop, RoutingStrategies.Direct | RoutingStrategies.Bubble);

        // The tunnel route lets ⌘V be caught before the focused control handles the key.
        AddHandler(KeyDownEvent, Seite_KeyDown, RoutingStrategies.Tunnel);
        // Set last, so change events raised while the controls are initialised are ignored.
        _bereit = true;
    }
    /// <summary>
    /// Falls back to the main window when the page is not attached to a window.
    /// </summary>
    Window? Fenster => TopLevel.GetTopLevel(this) as Window ?? Meldung.Hauptfenster;

    public void Zeigen() { ListeLaden(); Modus(false); }
    public async Task<bool> DarfVerlassen() => await DarfWechseln();

    void Modus(bool bearbeiten) {
        _bearbeiten = bearbeiten;
        // The overview controls and the edit controls are always shown exactly opposite to each
        // other.
        UebersichtPanel.IsVisible = UebersichtKnoepfe.IsVisible = PaketKnopf.IsVisible = !bearbeiten;
        BearbeitenPanel.IsVisible = BearbeitenKnoepfe.IsVisible = ZurUebersichtKnopf.IsVisible = bearbeiten;
    }

    // ================= Übersicht =================

    void ListeLaden() {
        MonatText.Text = _monat.ToString("MMMM yyyy", De);
        var (von, bis) = BelegeingangDienst.Monat(_monat.Year, _monat.Month);
        var belege = _dienst.Liste(von, bis);
        // The radio filters are checked in a fixed order: e-invoices, then paper and own receipts,
        // then bank statements; with none checked, everything is shown.
        var liste = belege.Where(b =>
              FilterERechnung.IsChecked == true ? b.Quelle == Belegquelle.ERechnung
            : FilterBelege.IsChecked == true ? (b.Quelle == Belegquelle.Papierbeleg || b.Quelle == Belegquelle.Eigenbeleg)
            : FilterKonto.IsChecked == true ? b.Quelle == Belegquelle.Kontoauszug
            : true).ToList();
        Tabelle.ItemsSource = liste.Select(b => {
            string art = b.Quelle == Belegquelle.ERechnung ? "E-Rechnung · " + b.Art
                       : b.Quelle == Belegquelle.Eigenbeleg ? "Eigenbeleg · " + b.Art
                       : b.Art;
            // "–" stands for a receipt without files, otherwise the file count.
            string akte = b.Dateien.Count == 0 ? "–" : b.Dateien.Count.ToString();
            // Missing details take precedence over the handed-over date in the status column.
            string zustand = BelegeingangDienst.Pruefen(b).Count > 0 ? "⚠ Angaben fehlen"
                           : b.UebergebenAm is { } dat ? $"übergeben am {dat:dd.MM.yyyy}"
                           : "";
            // Bank statements get an empty amount text and 0 as their sort value.
            return new BelegeingangEintrag(b, b.Nummer, b.Datum.ToString("dd.MM.yyyy", De), art, b.Lieferant,
                b.Quelle == Belegquelle.Kontoauszug ? "" : b.Betrag.ToString("N2", De) + " €",
                b.Quelle == Belegquelle.Kontoauszug ? 0m : b.Betrag, b.Zahlart, akte, zustand);
        }).ToList();
        // The total and the open count use all receipts of the month, not just the filtered ones;
        // bank statements are left out of the total.
        decimal summe = belege.Where(b => b.Quelle != Belegquelle.Kontoauszug).Sum(b => b.Betrag);
        int offen = belege.Count(b => b.UebergebenAm == null);
        UebersichtHinweis.Text = belege.Count == 0
            ? "In diesem Monat noch keine Belege. Klicken Sie oben auf „+ Beleg erfassen“ oder ziehen Sie Fotos, Scans oder E-Rechnungen einfach aus dem Finder auf diese Seite."
            : $"{belege.Count} Beleg{(belege.Count == 1 ? "" : "e")}, zusammen {summe.ToString("N2", De)} €"
              + (offen > 0 ? $" · {offen} noch nicht beim Steuerberater" : " · alle im Paket für den Steuerberater") + ". Doppelklick öffnet einen Beleg. Fotos, Scans und E-Rechnungen können Sie auch einfach aus dem Finder auf diese Seite ziehen.";
    }

    void MonatZurueck_Click(object? sender, RoutedEventArgs e) { _monat = _monat.AddMonths(-1); ListeLaden(); }
    void MonatVor_Click(object? sender, RoutedEventArgs e) { _monat = _monat.AddMonths(1); ListeLaden(); }
    /// <summary>
    /// Unchecking a radio button also raises this event, so only the newly checked one triggers a
    /// reload.
    /// </summary>
    void Filter_Changed(object? sender, RoutedEventArgs e) { if (_bereit && sender is RadioButton { IsChecked: true }) ListeLaden(); }

    async void Tabelle_DoubleTapped(object? sender, TappedEventArgs e) => await MarkiertenOeffnen();
    async void Tabelle_KeyDown(object? sender, KeyEventArgs e) {
        if (e.Key != Key.Enter) return;
        e.Handled = true;
        await MarkiertenOeffnen();
    }
    /// <summary>
    /// The receipt is reloaded by its Id instead of using the list object, so the form gets the
    /// stored state.
    /// </summary>
    async Task MarkiertenOeffnen() {
        if (Tabelle.SelectedItem is BelegeingangEintrag akt)
            if (_dienst.Laden(akt.Beleg.Id) is { } belege) await Oeffnen(belege);
    }

    /// <summary>Öffnet den Beleg mit der angegebenen Id direkt.</summary>
    public async void Auswaehlen(int id) {
        if (_dienst.Laden(id) is { } beleg) await Oeffnen(beleg);
    }

    // ================= Anlegen =================

    async void Uebersicht_Click(object? sender, RoutedEventArgs e) {
        // Leaving the form is refused while `DarfWechseln` says no.
        if (!await DarfWechseln()) return;
        // Returns to the month of the receipt just edited.
        _monat = new DateOnly(_beleg.Datum.Year, _beleg.Datum.Month, 1);
        ListeLaden();
        Modus(false);
    }

    /// <summary>
    /// New receipts get today's date when the current month is shown, otherwise the end of the
    /// shown month.
    /// </summary>
    DateOnly NeuesDatum() {
        var heute = DateOnly.FromDateTime(DateTime.Today);
        return heute.Year == _monat.Year && heute.Month == _monat.Month
            ? heute : BelegeingangDienst.Monat(_monat.Year, _monat.Month).bis;
    }

    async void NeuPapier_Click(object? sender, RoutedEventArgs e) => await Oeffnen(_dienst.Neu(Belegquelle.Papierbeleg, NeuesDatum()));
    async void NeuEigenbeleg_Click(object? sender, RoutedEventArgs e) => await Oeffnen(_dienst.Neu(Belegquelle.Eigenbeleg, NeuesDatum()));

    // ================= Kontoauszüge und E-Rechnungen öffnen =================

    async Task<List<string>> DateienWaehlen(string titel, FilePickerFileType typ) {
        // The null-forgiving operator assumes the page has a window or a main window to host the
        // picker.
        var storage = Fenster!.StorageProvider;
        var wahl = await storage.OpenFilePickerAsync(new FilePickerOpenOptions {
            Title = titel, AllowMultiple = true,
            FileTypeFilter = new[] { typ, FilePickerFileTypes.All },
        });
        // Picked items without a local path are dropped.
        return wahl.Select(f => f.TryGetLocalPath()).OfType<string>().ToList();
    }

    /// <summary>
    /// Each ending becomes a wildcard pattern, for example ".pdf" becomes "*.pdf".
    /// </summary>
    static FilePickerFileType Typ(string name, IEnumerable<string> endungen) => new(name) {
        Patterns = endungen.Select(x => "*" + x).ToList()
    };

    /// <summary>
    /// Legt je gewählter Datei einen Kontoauszug im angezeigten Monat (zum Monatsletzten) an,
    /// mit dem Dateinamen als Bemerkung, und zeigt danach die Kontoauszüge.
    /// </summary>
    async void Kontoauszug_Click(object? sender, RoutedEventArgs e) {
        var dateien = await DateienWaehlen("Kontoauszüge (PDF) wählen", Typ("Kontoauszüge", new[] { ".pdf", ".jpg", ".jpeg", ".png" }));
        if (dateien.Count == 0) return;
        foreach (var datei in dateien) {
            // Each file becomes its own bank statement, dated on the last day of the shown month.
            // It is saved before the file is attached.
            var beleg = _dienst.Neu(Belegquelle.Kontoauszug, BelegeingangDienst.Monat(_monat.Year, _monat.Month).bis);
            beleg.Bemerkung = Path.GetFileNameWithoutExtension(datei);
            _dienst.Speichern(beleg);
            await DateiAnhaengen(beleg, datei, Dateirolle.Kontoauszug);
        }
        FilterKonto.IsChecked = true;
        ListeLaden();
        await Meldung.Info(dateien.Count == 1
            ? $"Der Kontoauszug ist im {_monat.ToString("MMMM yyyy", De)} abgelegt."
            : $"{dateien.Count} Kontoauszüge sind im {_monat.ToString("MMMM yyyy", De)} abgelegt.", "BrataZa");
    }

    async void ERechnung_Click(object? sender, RoutedEventArgs e) {
        var dateien = await DateienWaehlen("E-Rechnungen öffnen (ZUGFeRD-PDF oder XRechnung-XML)", Typ("E-Rechnungen", new[] { ".pdf", ".xml" }));
        if (dateien.Count > 0) await DateienAufnehmen(dateien);
    }

    // ================= Ziehen =================

    static List<string> GezogeneDateien(DragEventArgs e) =>
        (e.DataTransfer.TryGetFiles() ?? Array.Empty<IStorageItem>())
        .Select(f => f.TryGetLocalPath()).OfType<string>().Where(File.Exists).ToList();

    /// <summary>
    /// The copy effect is offered for files and for bitmaps; other data is refused.
    /// </summary>
    void Seite_DragOver(object? sender, DragEventArgs e) {
        // Dateien ziehen, oder ein Bild direkt aus einer anderen App einfügen
        e.DragEffects = e.DataTransfer.Contains(DataFormat.File) || e.DataTransfer.Contains(DataFormat.Bitmap)
            ? DragDropEffects.Copy : DragDropEffects.None;
        e.Handled = true;
    }
    async void Seite_Drop(object? sender, DragEventArgs e) {
        e.Handled = true;
        var dateien = GezogeneDateien(e);
        // Without files, a dragged bitmap is taken as a photo, if there is one.
        if (dateien.Count == 0) {
            if (GezogenesBild(e) is { } bytes) await BildAufnehmen(bytes); // irgendein Bild einfügen
            return;
        }
        // In edit mode files are added to the open receipt as Anlage; in the overview they go
        // through e-invoice detection and become new receipts.
        if (_bearbeiten) {
            // Zum geöffneten Beleg dazulegen
            foreach (var datei in dateien)
                await DateiAnhaengen(_beleg, datei, Dateirolle.Anlage);
            NummerZeigen();
        } else {
            await DateienAufnehmen(dateien); // irgendwo in der Übersicht: neue Belege anlegen
        }
    }

    /// <summary>
    /// Ein hereingezogenes Bild ohne Datei als Belegfoto holen. Gibt null zurück, wenn kein Bild
    /// dabei ist oder es sich nicht lesen lässt.
    /// </summary>
    static byte[]? GezogenesBild(DragEventArgs e) {
        // Decoding or saving errors of the listed types lead to null, the same result as having no
        // bitmap.
        try {
            var bild = e.DataTransfer.TryGetBitmap();
            if (bild is null) return null;
            using var ms = new MemoryStream();
            bild.Save(ms);
            return BelegeingangBilder.Beleg(ms.ToArray());
        } catch (Exception ex) when (ex is NotSupportedException or InvalidOperationException or ArgumentException or IOException)
                        { return null; }
    }
}
