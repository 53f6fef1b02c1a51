/*
 * A WPF page for the receipts of one month: it shows either a list of them or a form for a single
 * receipt, and leaves loading, saving, deleting and attaching files to BelegeingangDienst. Modus
 * switches between the two views. _beleg holds the receipt in the form, and _laedt, _geaendert and
 * _bearbeiten record whether the form is being filled, whether it has unsaved edits, and which
 * view is active. Buttons, file dialogs, drag and drop and the clipboard all create or find a
 * receipt and pass it to Oeffnen, which fills the form. Leaving a receipt goes through
 * DarfWechseln, which silently deletes empty receipts, asks about unsaved edits, and then saves
 * through Uebernehmen and Speichern or reloads the entity.
 */
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Microsoft.Win32;
using BrataZa.Core.Dienste;
using BrataZa.Core.Druck;
using BrataZa.Core.Modelle;

namespace BrataZa.App.Seiten;

/// <summary>
/// Belegeingang: Rechnungen, E-Rechnungen, Eigenbelege und Kontoauszüge eines Monats.
/// Abwechselnd die Übersicht oder ein Beleg, den man bearbeitet und an den man Fotos und Dateien hängt.
/// </summary>
public partial class BelegeingangSeite : UserControl, IVerlassbar
{
    /// <summary>
    /// German culture for month names, dates and amounts on this page, so 1234.5 is shown as
    /// "1.234,50".
    /// </summary>
    private static readonly CultureInfo De = CultureInfo.GetCultureInfo("de-DE");

    /// <summary>
    /// Extensions for the "Belege" filter of the add-file dialog in Datei_Click, joined into
    /// patterns such as "*.pdf;*.xml". Drag and drop does not check this list.
    /// </summary>
    static readonly string[] DateiEndungen =
        { ".pdf", ".xml", ".jpg", ".jpeg", ".png", ".bmp", ".gif", ".tif", ".tiff", ".heic", ".webp",
          ".eml", ".msg", ".txt", ".htm", ".html" };

    /// <summary>
    /// Reasons offered for an Eigenbeleg. Oeffnen puts the first one into the field when an
    /// Eigenbeleg has no reason yet.
    /// </summary>
    static readonly string[] Gruende =
        { "Keine Rechnung erhalten", "Kauf im Internet ohne Rechnung (Bestellbestätigung anbei)",
          "Beleg verloren", "Automat ohne Beleg", "Trinkgeld / Kleinbetrag" };

    /// <summary>
    /// One service per page instance, built from the app database and data folder. Every load,
    /// save, delete and attachment on this page goes through it.
    /// </summary>
    private readonly BelegeingangDienst _dienst = new(App.Db, App.Datenordner);

    /// <summary>
    /// The receipt in the form. It is null until Oeffnen first runs, so members that read it
    /// (NummerZeigen, IstLeer, Handy_Click) rely on edit mode having been entered. DarfWechseln
    /// returns early in list mode before touching it.
    /// </summary>
    private Eingangsbeleg _beleg = null!;
    /// <summary>
    /// First day of the month shown. ListeLaden and NeuesDatum derive their date range from it, and
    /// it moves to a receipt's month after saving or returning to the overview.
    /// </summary>
    private DateOnly _monat = new(DateTime.Today.Year, DateTime.Today.Month, 1);
    /// <summary>
    /// True while Oeffnen fills the form. Field change events raised by those programmatic
    /// assignments then do not mark the receipt as edited.
    /// </summary>
    private bool _laedt;
    /// <summary>
    /// Unsaved edits in the form. DarfWechseln uses this flag to decide whether to ask before
    /// leaving.
    /// </summary>
    private bool _geaendert;
    /// <summary>
    /// Mirrors the view set by Modus. It decides whether dropped files attach to the open receipt
    /// or start new ones.
    /// </summary>
    private bool _bearbeiten;
    /// <summary>
    /// Oeffnen clears this field, so callers must set it after opening. Speichern uses it once and
    /// then resets it.
    /// </summary>
    private int? _umsatzId;          // Kontoumsatz, der zum Beleg werden soll

    public BelegeingangSeite()
    {
        InitializeComponent();
        // The empty payment type is left out of the choices. The field can still be left blank by
        // typing.
        ZahlartFeld.ItemsSource = BelegeingangDienst.Zahlarten.Where(z => z != "").ToList();
        GrundFeld.ItemsSource = Gruende;
        OriginalHinweis.Text = "Papierbelege bitte im Original aufbewahren, einfach nach Monaten abgelegt. " +
                               "Ob die Fotos die Originale ersetzen dürfen (ersetzendes Scannen), klären Sie bitte mit Ihrem Steuerberater.";
        // The list is filled before switching to list view, so the overview is populated when
        // first shown. List mode does not read _beleg, which is still unset here.
        ListeLaden();
        Modus(false);
    }

    // =====================================================================
    // Übersicht und Bearbeitung wechseln sich ab
    // =====================================================================

    /// <summary>Zeigt entweder die Liste der Belege oder den einen Beleg, an dem gearbeitet wird.</summary>
    private void Modus(bool bearbeiten)
    {
        _bearbeiten = bearbeiten;
        // Each chained assignment gives the same visibility to three elements, so the overview and
        // edit controls are always shown opposite to each other.
        UebersichtKnoepfe.Visibility = PaketKnopf.Visibility = UebersichtPanel.Visibility =
            bearbeiten ? Visibility.Collapsed : Visibility.Visible;
        BearbeitenKnoepfe.Visibility = ZurUebersichtKnopf.Visibility = BearbeitenPanel.Visibility =
            bearbeiten ? Visibility.Visible : Visibility.Collapsed;
    }

    private void ListeLaden()
    {
        // Heading with the full German month name and the year.
        MonatText.Text = _monat.ToString("MMMM yyyy", De);
        // The service supplies the von/bis range for the month. The list, the bank reconciliation
        // warning and the sum all use this range.
        var (von, bis) = BelegeingangDienst.Monat(_monat.Year, _monat.Month);
        var belege = _dienst.Liste(von, bis);

        // Filter
        var zuzeigen = belege.Where(b =>
            FilterERechnung.IsChecked == true ? b.Quelle == Belegquelle.ERechnung :
            FilterBelege.IsChecked == true ? b.Quelle is Belegquelle.Papierbeleg or Belegquelle.Eigenbeleg :
            FilterKonto.IsChecked == true ? b.Quelle == Belegquelle.Kontoauszug : true).ToList();

        // Each row keeps the entity for double-click and adds display strings. Statements show no
        // amount, a receipt with no files shows "–", and the status column puts missing data
        // reported by Pruefen first, then "nur in BrataZa", then the handover date.
        Tabelle.ItemsSource = zuzeigen.Select(b => new BelegeingangEintrag(
            b,
            b.Nummer,
            b.Datum.ToString("dd.MM.yyyy", De),
            (b.Quelle == Belegquelle.ERechnung ? "E-Rechnung · " : b.Quelle == Belegquelle.Eigenbeleg ? "Eigenbeleg · " : "") + b.Art,
            b.Lieferant,
            b.Quelle == Belegquelle.Kontoauszug ? "" : $"{b.Betrag:N2} €",
            b.Zahlart,
            b.Dateien.Count == 0 ? "–" : b.Dateien.Count.ToString(),
            BelegeingangDienst.Pruefen(b).Count > 0 ? "⚠ Angaben fehlen"
                : b.NichtAnSteuerberater ? "nur in BrataZa"
                : b.UebergebenAm is { } u ? $"übergeben am {u:dd.MM.yyyy}" : ""
        )).ToList();

        // The sum and the open count cover all receipts of the month, not only the filtered rows.
        // Bank statements are left out of the sum. A receipt counts as open when it has no
        // handover date and is not marked NichtAnSteuerberater.
        var summe = belege.Where(b => b.Quelle != Belegquelle.Kontoauszug).Sum(b => b.Betrag);
        var offene = belege.Count(b => b.UebergebenAm is null && !b.NichtAnSteuerberater);
        // Example: three receipts totalling 150 give "3 Belege, zusammen 150,00 €". The plural "e"
        // is added for every count other than one.
        UebersichtHinweis.Text = belege.Count == 0
            ? "In diesem Monat noch keine Belege. Klicken Sie oben auf „+ Beleg erfassen“ oder ziehen Sie Fotos, " +
              "Scans oder E-Rechnungen einfach auf diese Seite."
            : $"{belege.Count} Beleg{(belege.Count == 1 ? "" : "e")}, zusammen {summe:N2} €" +
              (offene > 0 ? $" · {offene} noch nicht beim Steuerberater" : " · alle im Paket für den Steuerberater") +
              ". Doppelklick öffnet einen Beleg. Fotos, Scans und E-Rechnungen können Sie auch einfach auf diese Seite ziehen.";

        // Stimmen die Bankumsätze des Monats mit den Belegen überein?
        var warnung = new KontoabgleichDienst(App.Db).Warnung(von, bis);
        // An empty string means the bank transactions match. Otherwise the warning goes on its own
        // line in front of the summary.
        if (warnung != "")
            UebersichtHinweis.Text = "⚠ " + warnung + " Bitte unter „Kontoumsätze prüfen …“ klären.\n" + UebersichtHinweis.Text;
    }

    private void Kontoabgleich_Click(object sender, RoutedEventArgs e)
    {
        // The dialog has three outcomes: a proposed new receipt to open and link to a bank
        // transaction, an existing receipt to show, or nothing, in which case the list is
        // reloaded. Cancelling also reloads the list.
        var dialog = new KontoabgleichFenster(_monat) { Owner = Window.GetWindow(this) };
        if (dialog.ShowDialog() == true)
        {
            if (dialog.Vorschlag is { } vorschlag)
            {
                // Oeffnen resets _umsatzId and _geaendert, so both are set only after it. Marking
                // the proposal as changed makes DarfWechseln ask before it is left unsaved.
                Oeffnen(vorschlag);
                _umsatzId = dialog.UmsatzId;          // Kontoumsatz an den Beleg hängen, sobald er gespeichert ist
                _geaendert = true;
            }
            else if (dialog.ZeigeBelegId is { } id)
                Auswaehlen(id);
            else
                ListeLaden();
        }
        else
            ListeLaden();
    }

    private void MonatZurueck_Click(object sender, RoutedEventArgs e) { _monat = _monat.AddMonths(-1); ListeLaden(); }
    private void MonatVor_Click(object sender, RoutedEventArgs e) { _monat = _monat.AddMonths(1); ListeLaden(); }
    /// <summary>
    /// Events raised before the page is loaded, for example while the XAML applies the initial
    /// checked state, are skipped. The constructor already loads the list.
    /// </summary>
    private void Filter_Changed(object sender, RoutedEventArgs e) { if (IsLoaded) ListeLaden(); }

    private void Tabelle_DoppelKlick(object sender, MouseButtonEventArgs e)
    {
        // The receipt is fetched again by the row's Id. If Laden returns null, nothing opens.
        if (Tabelle.SelectedItem is BelegeingangEintrag zeile &&
            _dienst.Laden(zeile.Beleg.Id) is { } b)
            Oeffnen(b);
    }

    /// <summary>Öffnet den Beleg mit der angegebenen Id (z. B. aus dem Abgleich der Kontoumsätze).</summary>
    internal void Auswaehlen(int id)
    {
        // Unknown ids are ignored: nothing opens and the current view stays.
        if (_dienst.Laden(id) is { } b) Oeffnen(b);
    }

    private void Uebersicht_Click(object sender, RoutedEventArgs e)
    {
        // DarfWechseln may save, delete or reload the receipt first, and returns false when the
        // user cancels.
        if (!DarfWechseln()) return;
        // The overview jumps to the receipt's month, so a receipt whose date was moved into
        // another month stays in view.
        _monat = new DateOnly(_beleg.Datum.Year, _beleg.Datum.Month, 1);
        ListeLaden();
        Modus(false);
    }

    // =====================================================================
    // Neuer Beleg: Papier mit Foto, E-Rechnung als Datei, Eigenbeleg, Kontoauszug
    // =====================================================================

    /// <summary>Das Datum, mit dem man in einem Monat arbeitet: im laufenden Monat heute, ansonsten das Ende des gezeigten Monats.</summary>
    private DateOnly NeuesDatum()
    {
        // Example: while viewing the current month, a new receipt is dated today. While viewing an
        // earlier month, it gets the bis date of that month's range.
        var heute = DateOnly.FromDateTime(DateTime.Today);
        return heute.Year == _monat.Year && heute.Month == _monat.Month ? heute :
            BelegeingangDienst.Monat(_monat.Year, _monat.Month).bis;
    }

    /// <summary>
    /// The service creates the new receipt for the given source and date, and it opens straight in
    /// the form.
    /// </summary>
    private void NeuPapier_Click(object sender, RoutedEventArgs e) => Oeffnen(_dienst.Neu(Belegquelle.Papierbeleg, NeuesDatum()));
    private void NeuEigenbeleg_Click(object sender, RoutedEventArgs e) => Oeffnen(_dienst.Neu(Belegquelle.Eigenbeleg, NeuesDatum()));

    private void Kontoauszug_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFileDialog
        {
            Title = "Kontoauszüge (PDF) wählen",
            Filter = "Kontoauszüge|*.pdf;*.jpg;*.jpeg;*.png|Alle Dateien|*.*",
            Multiselect = true
        };
        if (dialog.ShowDialog(Window.GetWindow(this)) != true) return;

        MitWarten(() =>
        {
            // Each chosen file becomes its own statement, dated at the bis date of the shown
            // month. Its note is the file name without extension, and it is saved before the file
            // is attached as Original.
            foreach (var pfad in dialog.FileNames)
            {
                var kopf = _dienst.Neu(Belegquelle.Kontoauszug, BelegeingangDienst.Monat(_monat.Year, _monat.Month).bis);
                kopf.Bemerkung = Path.GetFileNameWithoutExtension(pfad);
                _dienst.Speichern(kopf);
                DateiAnhaengen(kopf, pfad, Dateirolle.Original);
            }
        });

        // The Konto filter makes the new statements visible. The explicit reload also covers the
        // case where that filter was already checked and no change event fires.
        FilterKonto.IsChecked = true;
        ListeLaden();
        Meldung.Info(dialog.FileNames.Length == 1
            ? "Der Kontoauszug ist im " + _monat.ToString("MMMM yyyy", De) + " abgelegt."
            : $"{dialog.FileNames.Length} Kontoauszüge sind im {_monat.ToString("MMMM yyyy", De)} abgelegt.");
    }

    private void ERechnung_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFileDialog
        {
            Title = "E-Rechnungen öffnen (ZUGFeRD-PDF oder XRechnung-XML)",
            Filter = "E-Rechnungen|*.pdf;*.xml|Alle Dateien|*.*",
            Multiselect = true
        };
        // Chosen files go to DateienAufnehmen, which separates recognised e-invoices from the
        // other files.
        if (dialog.ShowDialog(Window.GetWindow(this)) == true)
            DateienAufnehmen(dialog.FileNames);
    }

    // =====================================================================
    // Drag & Drop und Einfügen (Strg+V)
    // =====================================================================

    private void Seite_DragOver(object sender, DragEventArgs e)
    {
        // A copy drop is allowed for file lists and for data Fotos.Lesbar can read as an image.
        // Everything else shows the no-drop cursor.
        e.Effects = e.Data.GetDataPresent(DataFormats.FileDrop) || Fotos.Lesbar(e.Data, true) is not null
            ? DragDropEffects.Copy : DragDropEffects.None;
        e.Handled = true;
    }

    private void Seite_Drop(object sender, DragEventArgs e)
    {
        // A file list takes priority over image data. In edit mode every dropped file is attached
        // to the open receipt as Ergaenzung, with images converted by DateiAnhaengen. In list mode
        // the files go through DateienAufnehmen.
        e.Handled = true;
        if (e.Data.GetData(DataFormats.FileDrop) is string[] dateien && dateien.Length > 0)
        {
            if (_bearbeiten)                                     // am offenen Beleg: alles anheften
                MitWarten(() => { foreach (var datei in dateien) DateiAnhaengen(_beleg, datei, Dateirolle.Ergaenzung); });
            else
                DateienAufnehmen(dateien);
            return;
        }

        // Without a file list, image data such as a picture dragged from another program is read
        // through the returned delegate.
        if (Fotos.Lesbar(e.Data, true) is { } lesen)
            BildAufnehmen(lesen);
    }

    /// <summary>
    /// The extension is lowercased before the lookup, so ".JPG" and ".jpg" both count as images.
    /// </summary>
    private static bool IstBild(string pfad) => Fotos.Endungen.Contains(Path.GetExtension(pfad).ToLowerInvariant());

    /// <summary>
    /// Nimmt beliebige Dateien auf. E-Rechnungen (ZUGFeRD-PDF und XRechnung-XML) werden gelesen, als Beleg angelegt und
    /// die Datei als Original übernommen. Alle übrigen Dateien kommen zusammen auf einen neuen Papierbeleg.
    /// </summary>
    private void DateienAufnehmen(IReadOnlyList<string> dateien)
    {
        // Three groups: newly stored e-invoices, duplicates for the message, and all other paths.
        var neu = new List<Eingangsbeleg>();
        var doppelt = new List<string>();
        var sonstige = new List<string>();

        MitWarten(() =>
        {
            foreach (var pfad in dateien)
            {
                // The service reads the e-invoice, files it as original and reports a duplicate
                // instead of creating it twice; the loop continues with the remaining files.
                if (_dienst.ERechnungEinlesen(pfad) is { } erkannt)
                {
                    // A duplicate is listed as file name plus the stored receipt's supplier and
                    // invoice number in parentheses.
                    if (erkannt.Doppelt is { } vorhanden)
                        doppelt.Add(Path.GetFileName(pfad) + " (" + vorhanden.Lieferant + " " + vorhanden.Rechnungsnummer + ")");
                    else if (erkannt.Beleg is { } beleg)
                        neu.Add(beleg);
                }
                else
                    sonstige.Add(pfad);
            }
        });

        Eingangsbeleg? papier = null;
        // All files that are not e-invoices go onto one new paper receipt. Images become Beleg and
        // other files become Original.
        if (sonstige.Count > 0)
        {
            papier = _dienst.Neu(Belegquelle.Papierbeleg, NeuesDatum());
            MitWarten(() => { foreach (var pfad in sonstige)
                DateiAnhaengen(papier, pfad, IstBild(pfad) ? Dateirolle.Beleg : Dateirolle.Original); });
        }

        if (doppelt.Count > 0)
            Meldung.Info("Diese E-Rechnung" + (doppelt.Count == 1 ? " ist" : "en sind") +
                         " schon im Belegeingang und wurde" + (doppelt.Count == 1 ? "" : "n") +
                         " nicht noch einmal abgelegt:\n\n" + string.Join("\n", doppelt));

        // The paper receipt opens only if it has an Id, which this page treats elsewhere as
        // stored. It takes priority over the e-invoices. Otherwise one new e-invoice opens
        // directly, and several are listed.
        if (papier is not null && papier.Id != 0)
        {
            if (neu.Count > 0)
                Meldung.Info($"{neu.Count} E-Rechnung{(neu.Count == 1 ? " wurde" : "en wurden")} gelesen und abgelegt. " +
                             "Die übrigen Dateien sind keine E-Rechnung und werden jetzt als Beleg erfasst.");
            Oeffnen(papier);
        }
        else if (neu.Count == 1)
            Oeffnen(neu[0]);
        else if (neu.Count > 1)
        {
            Meldung.Info($"{neu.Count} E-Rechnungen wurden gelesen und bei den Lieferanten abgelegt:\n\n" +
                         string.Join("\n", neu.Select(b => $"{b.Datum:dd.MM.yyyy}  {b.Lieferant}  {b.Betrag:N2} €")));
            // The overview jumps to the month of the first new e-invoice. The others may fall in
            // different months.
            _monat = new DateOnly(neu[0].Datum.Year, neu[0].Datum.Month, 1);
            ListeLaden();
        }
    }

    /// <summary>
    /// Hängt eine Datei an einen Beleg. Fotos werden als JPEG übernommen und, wenn eingestellt, automatisch aufbereitet.
    /// Alle übrigen Dateien werden unverändert übernommen.
    /// </summary>
    private void DateiAnhaengen(Eingangsbeleg b, string pfad, Dateirolle rolle)
    {
        try
        {
            // Images are converted to JPEG bytes by Fotos.Beleg. The role Original becomes Beleg
            // for them, and they then go through automatic processing. Other files are handed to
            // the service unchanged by path.
            if (IstBild(pfad))
            {
                var anhang = _dienst.DateiHinzufuegen(b, Fotos.Beleg(pfad), ".jpg",
                    rolle == Dateirolle.Original ? Dateirolle.Beleg : rolle, Path.GetFileNameWithoutExtension(pfad));
                AutomatischAufbereiten(anhang);
            }
            else
                _dienst.DateiHinzufuegen(b, pfad, rolle);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or NotSupportedException
                                        or ArgumentException or InvalidOperationException or System.Runtime.InteropServices.COMException
                                        or FileFormatException)
        {
            Meldung.Fehler("Die Datei " + Path.GetFileName(pfad) + " konnte nicht übernommen werden: " + ex.Message);
        }

        // The file list is refreshed only when the file belongs to the receipt in the form. The
        // selection goes to the last entry in its Dateien list.
        if (_bearbeiten && b == _beleg) DateienZeigen(_beleg.Dateien.LastOrDefault());
    }

    /// <summary>
    /// Nimmt ein Bild aus der Zwischenablage oder aus gezogenen Daten auf.
    /// Das Bild wird sofort gelesen, dabei können COM- und Dateifehler auftreten.
    /// </summary>
    private void BildAufnehmen(Func<byte[]> lesen)
    {
        byte[] bytes;
        // The cursor is restored in finally whether reading the image succeeds or fails. A failure
        // ends the method with a message and creates no receipt.
        try
        {
            Mouse.OverrideCursor = Cursors.Wait;
            bytes = lesen();
        }
        catch (Exception ex) when (ex is IOException or NotSupportedException or ArgumentException
                                        or InvalidOperationException or System.Runtime.InteropServices.COMException
                                        or FileFormatException)
        {
            Meldung.Fehler(ex.Message);
            return;
        }
        finally { Mouse.OverrideCursor = null; }

        // In list mode a pasted or dropped image starts a new paper receipt. Oeffnen sets _beleg
        // and switches to edit mode before the image is attached.
        if (!_bearbeiten) Oeffnen(_dienst.Neu(Belegquelle.Papierbeleg, NeuesDatum()));

        // Title numbering example: a paper receipt with two images gets "Foto 3". Any other
        // receipt with one PDF gets "Bild 2", because that count includes all files. Automatic
        // processing does not run on this path.
        var rolle = _beleg.Quelle == Belegquelle.Papierbeleg ? Dateirolle.Beleg : Dateirolle.Ergaenzung;
        var anhang = _dienst.DateiHinzufuegen(_beleg, bytes, ".jpg", rolle,
            rolle == Dateirolle.Beleg ? $"Foto {_beleg.Dateien.Count(x => x.IstBild) + 1}" : $"Bild {_beleg.Dateien.Count + 1}");
        NummerZeigen();
        DateienZeigen(anhang);
    }

    // =====================================================================

    private void Oeffnen(Eingangsbeleg b)
    {
        // Switching to a different receipt while editing first goes through DarfWechseln. Opening
        // the same receipt again skips the question.
        if (_bearbeiten && b != _beleg && !DarfWechseln()) return;

        // The loading flag keeps the field assignments below from marking the receipt as edited.
        // Clearing _umsatzId stops a pending bank transaction from being linked to another
        // receipt.
        _laedt = true;
        _umsatzId = null;
        _beleg = b;

        // Art: steht die Art des Belegs nicht in der Liste, kommt sie vorn dazu.
        var arten = BelegeingangDienst.Arten(App.Db.HoleEinstellungen());
        // A type missing from the configured list is put at the front, for example one read from
        // an e-invoice. Statements are excluded because Uebernehmen fixes their type.
        if (b.Art != "" && !arten.Contains(b.Art) && b.Quelle != Belegquelle.Kontoauszug) arten.Insert(0, b.Art);
        ArtFeld.ItemsSource = arten;
        ArtFeld.Text = b.Art;
        DatumFeld.SelectedDate = b.Datum.ToDateTime(TimeOnly.MinValue);
        // A zero amount shows as an empty field so a new receipt starts blank. Uebernehmen turns
        // an empty field back into 0.
        BetragFeld.Text = b.Betrag == 0 ? "" : b.Betrag.ToString("N2", De);
        UstFeld.Text = b.Umsatzsteuer?.ToString("N2", De) ?? "";
        LieferantFeld.Text = b.Lieferant;
        RechnungsnummerFeld.Text = b.Rechnungsnummer;
        ZahlartFeld.Text = b.Zahlart;
        BezahltFeld.SelectedDate = b.BezahltAm?.ToDateTime(TimeOnly.MinValue);
        FaelligFeld.SelectedDate = b.FaelligAm?.ToDateTime(TimeOnly.MinValue);
        AnlassFeld.Text = b.Anlass;
        TeilnehmerFeld.Text = b.Teilnehmer;
        GegenstandFeld.Text = b.Gegenstand;
        // An Eigenbeleg without a reason shows the first reason. Because the loading flag is set,
        // this does not count as an edit until saved.
        GrundFeld.Text = b.Grund == "" && b.Quelle == Belegquelle.Eigenbeleg ? Gruende[0] : b.Grund;
        BemerkungFeld.Text = b.Bemerkung;
        SteuerberaterFeld.IsChecked = !b.NichtAnSteuerberater;
        FehlerBand.Visibility = Visibility.Collapsed;

        // Welche Felder gebraucht werden
        var kontoauszug = b.Quelle == Belegquelle.Kontoauszug;
        var eigenbeleg = b.Quelle == Belegquelle.Eigenbeleg;
        var erechnung = b.Quelle == Belegquelle.ERechnung;
        // The amount area is Hidden rather than Collapsed for statements, so it keeps its space in
        // the layout, while the other areas collapse.
        ArtBereich.Visibility = kontoauszug ? Visibility.Collapsed : Visibility.Visible;
        BetragBereich.Visibility = kontoauszug ? Visibility.Hidden : Visibility.Visible;
        RechnungBereich.Visibility = kontoauszug ? Visibility.Collapsed : Visibility.Visible;
        // The due date appears for e-invoices, or for any receipt that already has one.
        FaelligBereich.Visibility = erechnung || b.FaelligAm is not null ? Visibility.Visible : Visibility.Collapsed;
        EigenbelegBereich.Visibility = eigenbeleg ? Visibility.Visible : Visibility.Collapsed;
        LieferantName.Text = eigenbeleg ? "Zahlung an (Empfänger)" : kontoauszug ? "Bank / Konto (optional)" : "Lieferant / Geschäft";
        DatumName.Text = kontoauszug ? "Auszug bis (Datum)" : eigenbeleg ? "Datum der Ausgabe" : "Datum auf dem Beleg";
        RechnungsnummerName.Text = eigenbeleg ? "Bestell-Nr. (optional)" : "Rechnungs-Nr. (optional)";
        BewirtungZeigen();

        NummerZeigen();
        if (erechnung)
        {
            InfoText.Text = "E-Rechnung von " + b.Lieferant + ": Lieferant, Betrag und Fälligkeit wurden automatisch gelesen. " +
                "Das Original bleibt unverändert erhalten. Bitte nur die Art prüfen.";
            InfoBand.Visibility = Visibility.Visible;
        }
        else if (eigenbeleg)
        {
            InfoText.Text = "Aus einem Eigenbeleg ist kein Vorsteuerabzug möglich. Einen Eigenbeleg nur nutzen, wenn es wirklich keine Rechnung gibt; oft lässt sie sich beim Händler noch anfordern.";
            InfoBand.Visibility = Visibility.Visible;
        }
        else
            InfoBand.Visibility = Visibility.Collapsed;

        // The preview starts with the file of lowest Reihenfolge. With no files it shows the hint
        // text.
        DateienZeigen(b.Dateien.OrderBy(d => d.Reihenfolge).FirstOrDefault());
        // The flags are reset only after every field is filled. Callers such as
        // Kontoabgleich_Click may set _geaendert again afterwards.
        _laedt = false;
        _geaendert = false;
        Modus(true);
        // Only paper receipts and Eigenbelege get focus: the type field if the type is empty,
        // otherwise the amount field.
        if (!kontoauszug && !erechnung) (b.Art == "" ? (UIElement)ArtFeld : BetragFeld).Focus();
    }

    private void NummerZeigen()
    {
        // Example: "Eigenbeleg" plus a space and the number, or " (neu)" while the receipt has no
        // number yet.
        MaskeTitel.Text = (_beleg.Quelle switch { Belegquelle.ERechnung => "E-Rechnung", Belegquelle.Eigenbeleg => "Eigenbeleg",
            Belegquelle.Kontoauszug => "Kontoauszug", _ => "Beleg" }) + (_beleg.Nummer != "" ? " " + _beleg.Nummer : " (neu)");
    }

    private void DateienZeigen(EingangsbelegDatei? auswahl)
    {
        DateiListe.ItemsSource = null;
        // Files are sorted by Reihenfolge, then by Id, so files with the same position keep a
        // stable order.
        DateiListe.ItemsSource = _beleg.Dateien.OrderBy(d => d.Reihenfolge).ThenBy(d => d.Id).ToList();
        DateiListe.SelectedItem = auswahl;
        // The preview is cleared directly because no selection change event is raised to do it.
        if (auswahl is null) VorschauZeigen(null);
    }

    private void DateiListe_SelectionChanged(object sender, SelectionChangedEventArgs e) =>
        VorschauZeigen(DateiListe.SelectedItem as EingangsbelegDatei);

    private void VorschauZeigen(EingangsbelegDatei? d)
    {
        Vorschaubild.Source = null;
        VorschauText.Text = "";
        if (d is null)
        {
            // Without a file, the hint names the usual kind of attachment for the receipt's
            // source.
            VorschauText.Text = _beleg.Quelle switch
            {
                Belegquelle.Eigenbeleg => "Noch keine Anlage. Hängen Sie z. B. einen Screenshot der Bestellung oder den PayPal-Beleg an: oben „Datei hinzufügen“, „Einfügen (Strg+V)“ oder einfach hierher ziehen.",
                Belegquelle.Kontoauszug => "Noch kein Kontoauszug. Ziehen Sie das PDF aus dem Onlinebanking hierher.",
                _ => "Noch kein Foto. Fotografieren Sie den Beleg mit „Foto vom Handy“ oder ziehen Sie einen Scan hierher."
            };
            return;
        }

        var pfad = _dienst.Pfad(d);
        // Only image files that still exist on disk get a picture preview. A read or decode
        // failure falls through to the text description below.
        if (d.IstBild && File.Exists(pfad))
        {
            try { Vorschaubild.Source = Fotos.Anzeigen(File.ReadAllBytes(pfad)); return; }
            catch (Exception ex) when (ex is IOException or NotSupportedException or ArgumentException or FileFormatException)
            { /* Welche Art Datei es ist, zeigen wir trotzdem an */ }
        }
        // Endung is compared in upper case. Other extensions are lowercased for display after the
        // title.
        VorschauText.Text = d.Endung switch
        {
            "PDF" => d.Titel + ".pdf\n\nDoppelklick links oder „Vorschau / Drucken / PDF“ zeigt das Dokument.",
            "XML" => d.Titel + ".xml\n\nE-Rechnung als Datei. „Vorschau / Drucken / PDF“ zeigt sie lesbar an.",
            _ => d.Titel + "." + d.Endung.ToLowerInvariant() + "\n\nDoppelklick öffnet die Datei."
        };
    }

    private void DateiOeffnen_Click(object sender, RoutedEventArgs e)
    {
        if (DateiListe.SelectedItem is not EingangsbelegDatei d) return;
        var pfad = _dienst.Pfad(d);
        if (!File.Exists(pfad)) { Meldung.Fehler("Die Datei ist nicht mehr vorhanden."); return; }
        // PDFs open in the internal viewer. XML goes through Vorschau_Click, which saves the
        // receipt and renders it. Anything else opens through the shell's file association.
        if (d.IstPdf) { PdfFenster.Zeigen(pfad, this); return; }
        if (d.Endung == "XML") { Vorschau_Click(sender, e); return; }          // ZUGFeRD / XRechnung: lesbar darstellen
        try { Process.Start(new ProcessStartInfo(pfad) { UseShellExecute = true }); }
        catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or InvalidOperationException)
        { Meldung.Fehler("Die Datei ließ sich nicht öffnen: " + ex.Message); }
    }

    private void DateiEntfernen_Click(object sender, RoutedEventArgs e)
    {
        if (DateiListe.SelectedItem is not EingangsbelegDatei d) return;
        if (!Meldung.Frage("„" + d.Titel + "“ vom Beleg entfernen?")) return;
        // The service may refuse removal with InvalidOperationException, which is shown as
        // information. After removal, the first entry of the unsorted Dateien list is selected.
        try { _dienst.DateiEntfernen(_beleg, d); DateienZeigen(_beleg.Dateien.FirstOrDefault()); }
        catch (InvalidOperationException ex) { Meldung.Info(ex.Message); }
    }

    // =====================================================================
    // Aufbereitung des Fotos
    // =====================================================================

    /// <summary>
    /// Bereitet ein Belegfoto automatisch auf, wenn die Option eingeschaltet ist.
    /// Misslingt das, bleibt das Foto unverändert.
    /// </summary>
    private void AutomatischAufbereiten(EingangsbelegDatei d)
    {
        var e = App.Db.HoleEinstellungen();
        // Processing runs only when the setting is on, and only for images in the Beleg role.
        // Supplements and PDFs are never touched.
        if (!e.BelegfotoAutomatisch || d.Rolle != Dateirolle.Beleg || !d.IstBild) return;
        try
        {
            var bytes = File.ReadAllBytes(_dienst.Pfad(d));
            // The stored mode setting is cast to Bildmodus. The automatic result and a text for
            // the processing applied are passed on together.
            var (foto, bearbeitung) = Belegbild.Automatisch(Fotos.Raster(bytes, 0), (Bildmodus)e.BelegfotoModus, 2200);
            // Both the original bytes and the processed JPEG go to the service, together with the
            // description of the processing.
            _dienst.FotoBearbeitet(d, bytes, Fotos.Jpeg(foto), bearbeitung.Text());
        }
        catch (Exception ex) when (ex is IOException or NotSupportedException or ArgumentException
                                        or InvalidOperationException or System.Runtime.InteropServices.COMException
                                        or FileFormatException)
        { /* Das Foto bleibt unverändert */ }
    }

    private void Bearbeiten_Click(object sender, RoutedEventArgs e)
    {
        // Cropping and brightening need a selected image. PDFs and other files get a hint instead.
        if (DateiListe.SelectedItem is not EingangsbelegDatei d || !d.IstBild)
        {
            Meldung.Info("Bitte links zuerst ein Foto auswählen. Zuschneiden und Aufhellen geht bei Fotos und Bildern, nicht bei PDF-Dateien.");
            return;
        }
        // The file list is refreshed only when the dialog reports success.
        if (FotoBearbeiten(d)) DateienZeigen(d);
    }

    internal bool FotoBearbeiten(EingangsbelegDatei d, Action<BelegfotoFenster>? geoeffnet = null)
    {
        try
        {
            var fenster = new BelegfotoFenster(_dienst, d) { Owner = Window.GetWindow(this) };
            // The optional callback runs once the window has loaded, which gives a caller access
            // to the open window.
            if (geoeffnet is not null) fenster.Loaded += (_, _) => geoeffnet(fenster);
            return fenster.ShowDialog() == true;
        }
        catch (Exception ex) when (ex is IOException or NotSupportedException or ArgumentException
                                        or FileFormatException or System.Runtime.InteropServices.COMException)
        {
            Meldung.Fehler("Das Foto ließ sich nicht öffnen: " + ex.Message);
            return false;
        }
    }

    // =====================================================================
    // Datei hinzufügen: Dialog, Einfügen, Handy-Foto
    // =====================================================================

    private void Handy_Click(object sender, RoutedEventArgs e)
    {
        // Example: "Beleg " plus the supplier, or the type when no supplier is set. Trim removes
        // the trailing space when both are empty, leaving "Beleg".
        var titel = (_beleg.Quelle == Belegquelle.Eigenbeleg ? "Eigenbeleg " : "Beleg ") +
                    (_beleg.Lieferant != "" ? _beleg.Lieferant : _beleg.Art);

        // The callback attaches each photo it gets, runs automatic processing under the wait
        // cursor, and refreshes the title and file list. It returns true to the window.
        new HandyFotoFenster(titel.Trim(), foto =>
        {
            // Rolle ergibt sich aus dem Quelltyp des Belegs: Papier ist das Beleg-Foto, alles andere Ergänzung.
            var rolle = _beleg.Quelle == Belegquelle.Papierbeleg ? Dateirolle.Beleg : Dateirolle.Ergaenzung;
            var anhang = _dienst.DateiHinzufuegen(_beleg, foto, ".jpg", rolle,
                $"Foto {_beleg.Dateien.Count(x => x.IstBild) + 1}");
            MitWarten(() => AutomatischAufbereiten(anhang));
            NummerZeigen();
            DateienZeigen(anhang);
            return true;
        }, true, null) { Owner = Window.GetWindow(this) }.ShowDialog();
    }

    private void Datei_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFileDialog
        {
            Title = "Datei zum Beleg hinzufügen",
            Filter = "Belege|" + string.Join(";", DateiEndungen.Select(x => "*" + x)) + "|Alle Dateien|*.*",
            Multiselect = true
        };
        if (dialog.ShowDialog(Window.GetWindow(this)) != true) return;
        // Roles per file: on a paper receipt, images become Beleg, a non-image becomes Original
        // while the receipt has no files and Ergaenzung after that; on statements everything
        // becomes Original; elsewhere Ergaenzung. Dateien.Count is read again for each file, so a
        // second PDF becomes Ergaenzung.
        MitWarten(() => { foreach (var datei in dialog.FileNames) DateiAnhaengen(_beleg, datei,
            _beleg.Quelle == Belegquelle.Papierbeleg ? (IstBild(datei) ? Dateirolle.Beleg :
                _beleg.Dateien.Count == 0 ? Dateirolle.Original : Dateirolle.Ergaenzung) :
            _beleg.Quelle == Belegquelle.Kontoauszug ? Dateirolle.Original : Dateirolle.Ergaenzung); });
        NummerZeigen();
    }

    private void Einfuegen_Click(object sender, RoutedEventArgs e)
    {
        // A clipboard image goes the same way as a dropped image. Otherwise the user gets a hint
        // on how to take a screenshot.
        if (Fotos.AusZwischenablage(true) is { } lesen) { BildAufnehmen(lesen); return; }
        Meldung.Info("In der Zwischenablage ist kein Bild. Machen Sie z. B. mit Windows-Taste + Umschalt + S einen Screenshot der Bestellung und klicken Sie dann noch einmal hier.");
    }

    private void Seite_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        // Ctrl+V is taken over only outside text boxes, so normal text pasting keeps working.
        // Without an image the key stays unhandled and goes on as usual.
        if (e.Key == Key.V && Keyboard.Modifiers == ModifierKeys.Control && e.OriginalSource is not TextBox)
        {
            if (Fotos.AusZwischenablage(true) is { } lesen)
            {
                BildAufnehmen(lesen);
                e.Handled = true;
            }
        }
    }

    // =====================================================================
    // Felder
    // =====================================================================

    private void Feld_Changed(object sender, RoutedEventArgs e)
    {
        // Changes made while Oeffnen fills the form are not edits. Any real edit also hides the
        // error band.
        if (_laedt) return;
        _geaendert = true;
        FehlerBand.Visibility = Visibility.Collapsed;
    }

    private void Feld_KeyUp(object sender, KeyEventArgs e)
    {
        Feld_Changed(sender, e);
        // Typing in the type field raises no selection change, so the Bewirtung area is updated on
        // key up as well.
        if (sender == ArtFeld) BewirtungZeigen();
    }

    private void ArtFeld_Changed(object sender, SelectionChangedEventArgs e)
    {
        Feld_Changed(sender, e);
        if (_laedt) return;
        // During SelectionChanged the ComboBox Text can still hold the old value, so the new
        // selected item is preferred.
        var art = ArtFeld.SelectedItem as string ?? ArtFeld.Text;
        BewirtungZeigen(art);
    }

    private void BewirtungZeigen(string? art = null)
    {
        art ??= ArtFeld.Text;
        // The Bewirtung fields appear for types that start with "Bewirtung" in any case, and never
        // on statements.
        BewirtungBereich.Visibility = _beleg.Quelle != Belegquelle.Kontoauszug &&
                                      art.StartsWith("Bewirtung", StringComparison.OrdinalIgnoreCase)
            ? Visibility.Visible : Visibility.Collapsed;
    }

    private void Lieferant_Click(object sender, RoutedEventArgs e)
    {
        // The picked contact's display name and Id are stored. The type is filled from the last
        // one used for this supplier, but only while the type field is empty.
        if (Dialoge.Lieferant(this) is not { } k) return;
        LieferantFeld.Text = k.Anzeigename;
        _beleg.LieferantId = k.Id;
        if (ArtFeld.Text == "" && _dienst.LetzteArt(k.Id, k.Anzeigename) is { } art) ArtFeld.Text = art;
    }

    private bool Uebernehmen()
    {
        try
        {
            // Amounts are parsed before anything else is written, so a FormatException leaves the
            // entity unchanged and shows the message in the error band. Statements keep their
            // amount.
            if (_beleg.Quelle != Belegquelle.Kontoauszug)
            {
                _beleg.Betrag = ZahlLesen(BetragFeld, "Betrag") ?? 0;
                _beleg.Umsatzsteuer = ZahlLesen(UstFeld, "Umsatzsteuer-Betrag");
            }
        }
        catch (FormatException ex) { Fehler(ex.Message); return false; }

        // Statements always get the type "Kontoauszug", whatever the type field says.
        _beleg.Art = _beleg.Quelle == Belegquelle.Kontoauszug ? "Kontoauszug" : ArtFeld.Text.Trim();
        if (DatumFeld.SelectedDate is { } dt) _beleg.Datum = DateOnly.FromDateTime(dt);
        // LieferantId is cleared only when the supplier field is emptied; a changed non-empty name
        // keeps it. After Lieferant_Click the field differs from the stored name, so the Id picked
        // there is kept.
        if (LieferantFeld.Text.Trim() != _beleg.Lieferant) _beleg.LieferantId = LieferantFeld.Text.Trim() == "" ? null : _beleg.LieferantId;
        _beleg.Lieferant = LieferantFeld.Text.Trim();
        _beleg.Rechnungsnummer = RechnungsnummerFeld.Text.Trim();
        _beleg.Zahlart = ZahlartFeld.Text.Trim();
        _beleg.BezahltAm = BezahltFeld.SelectedDate is { } bz ? DateOnly.FromDateTime(bz) : null;
        _beleg.FaelligAm = FaelligFeld.SelectedDate is { } fa ? DateOnly.FromDateTime(fa) : null;
        _beleg.Anlass = AnlassFeld.Text.Trim();
        _beleg.Teilnehmer = TeilnehmerFeld.Text.Trim();
        _beleg.Gegenstand = GegenstandFeld.Text.Trim();
        // Only Eigenbelege keep a reason. Every other source stores an empty string.
        _beleg.Grund = _beleg.Quelle == Belegquelle.Eigenbeleg ? GrundFeld.Text.Trim() : "";
        _beleg.Bemerkung = BemerkungFeld.Text.Trim();
        _beleg.NichtAnSteuerberater = SteuerberaterFeld.IsChecked != true;
        return true;
    }

    internal static decimal? ZahlLesen(TextBox t, string name)
    {
        // Empty gives null, which Uebernehmen turns into 0 for the amount. A parsed value is
        // rounded to two places; decimal.Round rounds halves to even, so 12.345 becomes 12.34.
        if (t.Text.Trim() == "") return null;
        if (Dialoge.Zahl(t.Text) is { } z) return decimal.Round(z, 2);
        throw new FormatException("Bitte beim " + name + " eine Zahl eintragen, z. B. 12,50.");
    }

    private void Fehler(string text) { FehlerText.Text = text; FehlerBand.Visibility = Visibility.Visible; }

    private bool Speichern()
    {
        // Order: copy the form into the entity, save through the service (showing an
        // InvalidOperationException in the error band), clear the change flag, link the pending
        // bank transaction, then refresh the title.
        if (!Uebernehmen()) return false;
        try { _dienst.Speichern(_beleg); }
        catch (InvalidOperationException ex) { Fehler(ex.Message); return false; }
        _geaendert = false;

        // The bank transaction is linked only if it still loads. The pending Id is cleared either
        // way, so it is linked at most once.
        if (_umsatzId is { } umsatzId)                  // Kontoumsatz gleich an den Beleg hängen
        {
            var abgleich = new KontoabgleichDienst(App.Db);
            if (abgleich.Laden(umsatzId) is { } umsatz)
                abgleich.Zuordnen(umsatz, _beleg);
            _umsatzId = null;
        }
        NummerZeigen();
        return true;
    }

    private void Speichern_Click(object sender, RoutedEventArgs e)
    {
        if (!Speichern()) return;
        // After saving, the overview moves to the month of the receipt's date.
        _monat = new DateOnly(_beleg.Datum.Year, _beleg.Datum.Month, 1);
        ListeLaden();
        Modus(false);
    }

    private void Vorschau_Click(object sender, RoutedEventArgs e)
    {
        // The receipt is saved first so the PDF matches the form; a failed save stops here. The
        // wait cursor is reset on both the success and the error path.
        if (!Speichern()) return;
        try
        {
            Mouse.OverrideCursor = Cursors.Wait;
            var pfad = App.Ausgabe.EingangsbelegPdf(_beleg);
            Mouse.OverrideCursor = null;
            PdfFenster.Zeigen(pfad, this);
        }
        catch (Exception ex) when (ex is IOException or InvalidOperationException or UnauthorizedAccessException or ArgumentException)
        {
            Mouse.OverrideCursor = null;
            Meldung.Fehler("Das PDF konnte nicht erstellt werden: " + ex.Message);
        }
    }

    private void Loeschen_Click(object sender, RoutedEventArgs e)
    {
        string frage;
        // The question depends on the receipt: a handed-over receipt that is not an e-invoice gets
        // the retention warning, an e-invoice gets its own warning, and everything else a plain
        // question.
        if (_beleg.Quelle != Belegquelle.ERechnung && _beleg.UebergebenAm is not null)
            frage = $"Der Beleg {_beleg.Nummer} wurde am {_beleg.UebergebenAm:dd.MM.yyyy} an den Steuerberater übergeben. " +
                    "Belege müssen 10 Jahre aufbewahrt werden, auf Papier und als Datei. Wirklich löschen? " +
                    "Das geht nur, wenn er versehentlich erfasst wurde.";
        else if (_beleg.Quelle == Belegquelle.ERechnung)
            frage = "Diese E-Rechnung wirklich löschen? Das geht nur, wenn sie versehentlich eingelesen wurde. " +
                    "Rechnungen, die Sie wirklich erhalten haben, müssen aufbewahrt werden.";
        else
            frage = "Den Beleg " + _beleg.Nummer + " mit allen Fotos und Dateien löschen?";

        // A receipt without an Id is deleted without asking.
        if (_beleg.Id != 0 && !Meldung.Frage(frage)) return;
        _dienst.Loeschen(_beleg);
        _geaendert = false;
        ListeLaden();
        Modus(false);
    }

    /// <summary>
    /// A receipt counts as empty with no files, an empty amount field, an empty supplier field, and
    /// a source other than e-invoice.
    /// </summary>
    private bool IstLeer => _beleg.Dateien.Count == 0 && BetragFeld.Text.Trim() == "" && LieferantFeld.Text.Trim() == "" &&
                            _beleg.Quelle != Belegquelle.ERechnung;

    private bool DarfWechseln()
    {
        if (!_bearbeiten) return true;
        // An empty receipt is let go without a question.
        if (IstLeer)
        {
            if (_beleg.Id != 0) _dienst.Loeschen(_beleg);        // Leere Eingaben hinterlassen keinen Beleg
            return true;
        }
        // An unchanged, stored receipt that Pruefen finds complete is left silently. An unchanged
        // receipt with missing data still triggers the question.
        if (!_geaendert && _beleg.Id != 0 && BelegeingangDienst.Pruefen(_beleg).Count == 0) return true;
        // The answer has three values. Yes saves, and the user may leave only if saving works. No
        // discards by reloading a stored receipt from the database context. Cancel stays on the
        // receipt.
        switch (Meldung.SpeichernFrage())
        {
            case true: return Speichern();
            case false:                                          // Verwerfen
                if (_beleg.Id != 0) App.Db.Entry(_beleg).Reload();
                return true;
            default: return false;
        }
    }

    /// <summary>
    /// Leaving the page follows the same rules as switching receipts.
    /// </summary>
    public bool DarfVerlassen() => DarfWechseln();

    /// <summary>
    /// Shows the wait cursor around synchronous work. The finally block restores it even when the
    /// action throws.
    /// </summary>
    private static void MitWarten(Action tun)
    {
        Mouse.OverrideCursor = Cursors.Wait;
        try { tun(); }
        finally { Mouse.OverrideCursor = null; }
    }

    /// <summary>Öffnet das Paket für den Steuerberater und lädt danach die Liste neu.</summary>
    private void Paket_Click(object sender, RoutedEventArgs e)
    {
        // The list is reloaded after the modal dialog closes, whatever its result, so the status
        // column shows its effect.
        new PaketDialog(_monat) { Owner = Window.GetWindow(this) }.ShowDialog();
        ListeLaden();
    }
}
