/*
 * Edits jewellery certificates on one page with two modes: an overview table of the stored
 * certificates and an editor for the single certificate held in _z. Anzeigen copies a model into
 * the form while _laedt mutes the change handlers. Each later field change runs Uebernehmen, which
 * writes the whole form back into _z, and Markieren, which sets _geaendert. Metal and stone rows
 * edit their model objects directly and report through a callback. Photos, taking data from an
 * invoice, article or customer, saving, copying, deleting, PDF and e-mail go through
 * ZertifikatDienst and helpers. DarfWechseln asks before unsaved edits are left.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using BrataZa.Core.Dienste;
using BrataZa.Core.Modelle;

namespace BrataZa.App.Seiten;

public partial class ZertifikatSeite : UserControl, IVerlassbar
{
    /// <summary>
    /// The German culture fixes the date pattern and the decimal comma for shown prices and
    /// weights, whatever the user's settings.
    /// </summary>
    private static readonly CultureInfo De = CultureInfo.GetCultureInfo("de-DE");

    /// <summary>
    /// _dienst works on the shared App.Db context, and every load, save, copy and delete here goes
    /// through it.
    /// </summary>
    private readonly ZertifikatDienst _dienst = new(App.Db);
    /// <summary>
    /// _z is set by Anzeigen in the constructor before any handler can run, hence the
    /// null-forgiving start value.
    /// </summary>
    private Zertifikat _z = null!;
    /// <summary>
    /// _metalle and _steine wrap the items of _z.Metalle and _z.Steine and are rebuilt from them by
    /// ZeilenAufbauen.
    /// </summary>
    private readonly List<ZertifikatMetallZeile> _metalle = new();
    private readonly List<ZertifikatSteinZeile> _steine = new();

    /// <summary>
    /// _fotoIndex points into the sorted photo list, where 0 is the main photo; FotoZeigen pulls it
    /// back when it points past the end.
    /// </summary>
    private int _fotoIndex;
    /// <summary>
    /// _laedt is true only while Anzeigen fills the fields, so the change events this raises do not
    /// count as edits.
    /// </summary>
    private bool _laedt;
    /// <summary>
    /// _geaendert marks unsaved edits and is what DarfWechseln checks.
    /// </summary>
    private bool _geaendert;
    /// <summary>
    /// _bearbeiten is true while the editor rather than the overview is shown.
    /// </summary>
    private bool _bearbeiten;

    public ZertifikatSeite()
    {
        InitializeComponent();
        var arbeitsbreite = Spaltenbreiten.Wert("Zertifikat.Seitenteil");
        // A stored panel width is used only from 300 up to below 1000, so an odd saved value
        // cannot squeeze or blow up the layout.
        if (arbeitsbreite is { } breite && breite is >= 300 and < 1000)
            SeitenSpalte.Width = new GridLength(breite);
        AnfertigungFeld.ItemsSource = ZertifikatDienst.Anfertigungen;
        PreviewKeyDown += Seite_PreviewKeyDown;
        // The page starts in overview mode, but the editor already holds a fresh unsaved
        // certificate, so _z is set from the start.
        UebersichtLaden();
        Anzeigen(_dienst.Neu());
        Modus(false);
    }

    /// <summary>
    /// After each drag the splitter width is stored, rounded to whole pixels, and the constructor
    /// reads it back next time.
    /// </summary>
    private void Trenner_DragCompleted(object sender, System.Windows.Controls.Primitives.DragCompletedEventArgs e)
        => Spaltenbreiten.WertMerken("Zertifikat.Seitenteil",
            Math.Round(SeitenSpalte.ActualWidth));

    // ---- Modus
    private void Modus(bool bearbeiten)
    {
        _bearbeiten = bearbeiten;
        // Overview and editor panels with their buttons are shown mutually exclusively; the
        // back-to-overview button belongs to the editor set.
        UebersichtPanel.Visibility = UebersichtKnoepfe.Visibility
            = bearbeiten ? Visibility.Collapsed : Visibility.Visible;
        BearbeitenPanel.Visibility = BearbeitenKnoepfe.Visibility
            = ZurUebersichtKnopf.Visibility = bearbeiten ? Visibility.Visible : Visibility.Collapsed;
    }

    // ---- Übersicht
    private void UebersichtLaden()
    {
        // Each certificate becomes a list entry with its date already formatted as text, and the
        // entry keeps the Id so a row can be opened.
        var eintraege = _dienst.Liste().Select(z => new ZertifikatListenEintrag(
            z.Id, z.Nummer, z.Datum.ToString("dd.MM.yyyy", De), z.Bezeichnung,
            ZertifikatDienst.Material(z), z.Name, z.Rechnungsnummer)).ToList();
        ZertifikatTabelle.ItemsSource = eintraege;
        UebersichtHinweis.Text = eintraege.Count == 0
            ? "Noch keine Zertifikate. Klicken Sie oben auf „+ Neues Zertifikat“ und übernehmen Sie " +
              "das verkaufte Stück aus der Rechnung."
            : "Doppelklick öffnet ein Zertifikat.";
    }

    private void ZertifikatTabelle_DoppelKlick(object sender, MouseButtonEventArgs e)
    {
        if (ZertifikatTabelle.SelectedItem is ZertifikatListenEintrag eintrag) Oeffnen(eintrag.Id);
    }

    internal void Oeffnen(int id)
    {
        // An id that no longer loads is ignored, and the page stays as it was.
        var z = _dienst.Laden(id);
        if (z is null) return;
        Anzeigen(z);
        Modus(true);
    }

    private void Uebersicht_Click(object sender, RoutedEventArgs e)
    {
        if (!DarfWechseln()) return;
        // The table is reloaded on return so that saved or deleted certificates show up.
        UebersichtLaden();
        Modus(false);
    }

    private void Neu_Click(object sender, RoutedEventArgs e)
    {
        // In overview mode the question is skipped; in the editor, unsaved edits are asked about
        // before the certificate is replaced.
        if (_bearbeiten && !DarfWechseln()) return;
        Anzeigen(_dienst.Neu());
        Modus(true);
    }

    // ---- Anzeigen und Übernehmen
    private void Anzeigen(Zertifikat z)
    {
        // All field assignments below run under _laedt. Both flags are reset at the end, so a
        // freshly shown certificate counts as unchanged.
        _laedt = true;
        _z = z;
        NameFeld.Text = z.Name;
        DatumFeld.SelectedDate = z.Datum.ToDateTime(TimeOnly.MinValue);
        VerkaufsdatumFeld.SelectedDate = z.Verkaufsdatum?.ToDateTime(TimeOnly.MinValue);
        RechnungFeld.Text = z.Rechnungsnummer;
        // A missing or zero price leaves the field empty; for example, 1234.5 shows as 1.234,50.
        PreisFeld.Text = z.Preis is > 0 ? z.Preis.Value.ToString("N2", De) : "";
        PreisDruckenFeld.IsChecked = z.PreisDrucken;
        TextFeld.Text = z.Text;
        BezeichnungFeld.Text = z.Bezeichnung;
        BeschreibungFeld.Text = z.Beschreibung;
        PunzeFeld.Text = z.Punze;
        MasseFeld.Text = z.Masse;
        // The weight shows up to three decimals without trailing zeros; for example, 12.5 shows as
        // 12,5.
        GesamtgewichtFeld.Text = z.Gesamtgewicht is > 0 ? z.Gesamtgewicht.Value.ToString("0.###", De) : "";
        ArtikelnummerFeld.Text = z.Artikelnummer;
        AnfertigungFeld.Text = z.Anfertigung;
        KopfTitel.Text = z.Nummer != "" ? "Zertifikat " + z.Nummer : "Neues Zertifikat";
        // The hint band appears only for a certificate that is unsaved and has no BelegId.
        TippBand.Visibility = z.Id == 0 && z.BelegId is null ? Visibility.Visible : Visibility.Collapsed;
        // Copy and delete need a stored certificate, so they are hidden while Id is 0.
        KopieKnopf.Visibility = LoeschenKnopf.Visibility = z.Id == 0 ? Visibility.Collapsed : Visibility.Visible;
        FehlerBand.Visibility = Visibility.Collapsed;

        ZeilenAufbauen();
        // Each shown certificate starts at the main photo; Speichern restores its own position
        // afterwards.
        _fotoIndex = 0;
        FotoZeigen();

        _laedt = false;
        _geaendert = false;
    }

    // Metalle und Steine bekommen je eine eigene, beobachtete Zeile, damit ein Eingabefeld
    // wirklich an das Modell gebunden ist.
    private void ZeilenAufbauen()
    {
        _metalle.Clear();
        _steine.Clear();
        _metalle.AddRange(_z.Metalle.Select(m => new ZertifikatMetallZeile(m, ZeileGeaendert)));
        _steine.AddRange(_z.Steine.Select(x => new ZertifikatSteinZeile(x, ZeileGeaendert)));
        // The same List instance is assigned again, and List raises no change notifications, so
        // clearing ItemsSource first makes the lists redraw.
        MetallListe.ItemsSource = null;
        MetallListe.ItemsSource = _metalle;
        SteinListe.ItemsSource = null;
        SteinListe.ItemsSource = _steine;
    }

    private void Kopf_Changed(object sender, RoutedEventArgs e)
    {
        if (_laedt) return;
        // Every header or item edit writes the whole form into _z, so _z is current whenever a
        // button handler or Speichern reads it.
        Uebernehmen();
        Markieren();
    }

    private void Stueck_Changed(object sender, RoutedEventArgs e)
    {
        if (_laedt) return;
        Uebernehmen();
        Markieren();
    }

    private void ZeileGeaendert()
    {
        // A row edit has already changed its model object, so only the changed flag is needed.
        if (_laedt) return;
        Markieren();
    }

    private void Markieren()
    {
        _geaendert = true;
        // Any edit hides the last save error, since it may no longer apply.
        FehlerBand.Visibility = Visibility.Collapsed;
    }

    private void Uebernehmen()
    {
        // Short texts are trimmed, while the long texts keep their spacing but lose carriage
        // returns, so line breaks are stored as a single newline.
        _z.Name = NameFeld.Text.Trim();
        // An empty date picker leaves the previous date in place, while an empty sale date clears
        // it.
        if (DatumFeld.SelectedDate is { } d) _z.Datum = DateOnly.FromDateTime(d);
        _z.Verkaufsdatum = VerkaufsdatumFeld.SelectedDate is { } v ? DateOnly.FromDateTime(v) : null;
        _z.Rechnungsnummer = RechnungFeld.Text.Trim();
        // A null or non-positive result from Dialoge.Zahl stores null.
        _z.Preis = Dialoge.Zahl(PreisFeld.Text) is > 0 and { } p ? p : null;
        _z.PreisDrucken = PreisDruckenFeld.IsChecked == true;
        _z.Text = TextFeld.Text.Replace("\r", "");
        _z.Bezeichnung = BezeichnungFeld.Text;
        _z.Beschreibung = BeschreibungFeld.Text.Replace("\r", "");
        _z.Punze = PunzeFeld.Text.Trim();
        _z.Masse = MasseFeld.Text.Trim();
        // For the weight, the letter g is removed first so that a unit typed after the number is
        // not passed on.
        _z.Gesamtgewicht = Dialoge.Zahl(GesamtgewichtFeld.Text.Replace("g", "")) is > 0 and { } g ? g : null;
        _z.Artikelnummer = ArtikelnummerFeld.Text.Trim();
        _z.Anfertigung = AnfertigungFeld.Text.Trim();
    }

    // ---- Metalle und Steine
    private void MetallNeu_Click(object sender, RoutedEventArgs e)
    {
        // New metals alternate between the two: Gold follows anything but Gold, and Platin follows
        // Gold. An empty list therefore gets Gold, then Platin, then Gold again.
        var metall = _z.Metalle.Count > 0 && _z.Metalle[^1].Metall == "Gold" ? "Platin" : "Gold";
        _z.Metalle.Add(new ZertifikatMetall { Metall = metall,
            Promille = GutachtenDienst.StandardPromille(metall) });
        // Rows are rebuilt after each add or remove so the row list matches _z again.
        ZeilenAufbauen();
        Markieren();
    }

    private void MetallEntfernen_Click(object sender, RoutedEventArgs e)
    {
        // The clicked button's DataContext is the row wrapper, and its Modell is the object
        // removed from _z.
        if ((sender as FrameworkElement)?.DataContext is not ZertifikatMetallZeile m) return;
        _z.Metalle.Remove(m.Modell);
        ZeilenAufbauen();
        Markieren();
    }

    private void SteinNeu_Click(object sender, RoutedEventArgs e)
    {
        _z.Steine.Add(new ZertifikatStein());
        ZeilenAufbauen();
        Markieren();
    }

    private void SteinEntfernen_Click(object sender, RoutedEventArgs e)
    {
        if ((sender as FrameworkElement)?.DataContext is not ZertifikatSteinZeile x) return;
        _z.Steine.Remove(x.Modell);
        ZeilenAufbauen();
        Markieren();
    }

    // ---- Fotos: gezeigt wird immer genau ein Bild, das erste ist das Hauptbild.

    private void FotoZeigen()
    {
        // If _fotoIndex points past the end, it moves to the last photo. For example, after the
        // fourth of four photos is removed it becomes 2, and with no photos it stays 0.
        var fotos = ZertifikatDienst.FotosSortiert(_z);
        if (_fotoIndex >= fotos.Count) _fotoIndex = Math.Max(0, fotos.Count - 1);
        var foto = fotos.Count > 0 ? fotos[_fotoIndex] : null;
        FotoBild.Source = Fotos.Anzeigen(foto?.Daten);
        FotoLeer.Visibility = foto is null ? Visibility.Visible : Visibility.Collapsed;
        FotoEntfernenKnopf.IsEnabled = foto is not null;
        // The main-photo button is shown only for a photo that is not already first.
        HauptbildKnopf.Visibility = _fotoIndex > 0 ? Visibility.Visible : Visibility.Collapsed;
        FotoUeberschrift.Text = fotos.Count == 0 ? "Fotos"
            : _fotoIndex == 0 ? $"Fotos ({fotos.Count}) · Hauptbild"
                              : $"Fotos ({fotos.Count}) · Foto {_fotoIndex + 1}";

        // The thumbnail strip is rebuilt from scratch and hidden when there is at most one photo;
        // the shown photo gets a thicker border in the highlight brush.
        FotoLeiste.Children.Clear();
        FotoLeiste.Visibility = fotos.Count > 1 ? Visibility.Visible : Visibility.Collapsed;
        for (var n = 0; n < fotos.Count; n++)
        {
            // nr copies the loop variable so each click handler keeps its own index instead of the
            // final value of n.
            var nr = n;
            var karte = new Border
            {
                Width = 48, Height = 48, Margin = new Thickness(0, 0, 6, 0), Cursor = Cursors.Hand,
                BorderThickness = new Thickness(n == _fotoIndex ? 2 : 1),
                BorderBrush = (Brush)FindResource(n == _fotoIndex ? "MessingAufHell" : "Linie"),
                CornerRadius = new CornerRadius(3),
                ToolTip = n == 0 ? "Hauptbild" : $"Foto {n + 1}",
                Child = new Image
                {
                    Source = Fotos.Anzeigen(fotos[n].Daten), Stretch = System.Windows.Media.Stretch.Uniform,
                    Margin = new Thickness(1),
                },
            };
            karte.MouseLeftButtonUp += (_, _) => { _fotoIndex = nr; FotoZeigen(); };
            FotoLeiste.Children.Add(karte);
        }
    }

    private void FotosGeaendert()
    {
        FotoZeigen();
        Markieren();
    }

    // Ein neues Foto kommt hinten in die Reihe; vorher werden die Nummern aller Fotos
    // neu durchgezählt.
    private bool FotoSetzen(Func<byte[]> lesen)
    {
        // The six-photo limit is checked before reading, so a full certificate never opens the
        // source.
        if (_z.Fotos.Count >= 6)
        {
            Meldung.Info("Ein Zertifikat kann höchstens 6 Fotos haben. " +
                         "Entfernen Sie zuerst ein Foto.");
            return false;
        }
        byte[] daten;
        // Read failures of the listed kinds become a message and a false result, which callers use
        // to stop adding further files.
        try { daten = lesen(); }
        catch (Exception ex) when (ex is IOException or NotSupportedException
            or InvalidOperationException or ArgumentException
            or UnauthorizedAccessException or COMException)
        {
            Meldung.Fehler("Das Bild ließ sich nicht lesen.\n\n" + ex.Message);
            return false;
        }
        // Numbering is refreshed first, then the new photo gets the old count as Sortierung and
        // becomes the shown one. For example, with three photos it gets 3, and _fotoIndex becomes
        // 3.
        ZertifikatDienst.FotosNummerieren(_z);
        _z.Fotos.Add(new ZertifikatFoto { Daten = daten, Sortierung = _z.Fotos.Count });
        _fotoIndex = _z.Fotos.Count - 1;
        FotosGeaendert();
        return true;
    }

    /// <summary>
    /// The phone dialog gets the item name as its title, or a fixed default when the name is blank.
    /// It also gets a callback that stores a received image through FotoSetzen, and a converter for
    /// image bytes.
    /// </summary>
    private void FotoVomHandy_Click(object sender, RoutedEventArgs e)
        => new HandyFotoFenster(_z.Bezeichnung.Trim() is { Length: > 0 } b ? b : "Schmuckzertifikat",
            voll => FotoSetzen(() => voll), false,
            d => Fotos.Gutachten(new MemoryStream(d))) { Owner = Window.GetWindow(this) }.ShowDialog();

    private void FotoWaehlen_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new Microsoft.Win32.OpenFileDialog
        {
            Title = "Fotos für das Zertifikat wählen",
            Filter = Fotos.Filter,
            Multiselect = true,
        };
        if (dialog.ShowDialog(Window.GetWindow(this)) != true) return;
        // The wait cursor covers reading all chosen files and is reset in finally, even when an
        // exception that FotoSetzen does not catch escapes.
        Mouse.OverrideCursor = Cursors.Wait;
        try
        {
            foreach (var datei in dialog.FileNames)
            {
                // The loop stops at the first file that fails or would exceed the limit; photos
                // added before it stay.
                if (!FotoSetzen(() => Fotos.Gutachten(datei))) break;
            }
        }
        finally { Mouse.OverrideCursor = null; }
    }

    private void Hauptbild_Click(object sender, RoutedEventArgs e)
    {
        var fotos = ZertifikatDienst.FotosSortiert(_z);
        // The shown photo moves to the front, and Sortierung is rewritten in list order. For
        // example, with A B C and C shown, the order becomes C A B, numbered 0, 1, 2.
        if (_fotoIndex <= 0 || _fotoIndex >= fotos.Count) return;
        var f = fotos[_fotoIndex];
        fotos.RemoveAt(_fotoIndex);
        fotos.Insert(0, f);
        for (var n = 0; n < fotos.Count; n++) fotos[n].Sortierung = n;
        _fotoIndex = 0;
        FotosGeaendert();
    }

    private void FotoEntfernen_Click(object sender, RoutedEventArgs e)
    {
        var fotos = ZertifikatDienst.FotosSortiert(_z);
        // After removal the rest are renumbered, and FotoZeigen moves the index back if it now
        // points past the end.
        if (_fotoIndex >= fotos.Count) return;
        _z.Fotos.Remove(fotos[_fotoIndex]);
        ZertifikatDienst.FotosNummerieren(_z);
        FotosGeaendert();
    }

    private void Foto_DragOver(object sender, DragEventArgs e)
    {
        // Drag-over only checks whether the data can be read as an image, and shows a copy or
        // no-drop cursor accordingly.
        e.Effects = Fotos.Lesbar(e.Data, false) is null ? DragDropEffects.None : DragDropEffects.Copy;
        e.Handled = true;
    }

    private void Foto_Drop(object sender, DragEventArgs e)
    {
        // Ziehen aus dem Dateimanager; mehrere hereingezogene Dateien kommen nacheinander dazu
        if (e.Data.GetDataPresent(DataFormats.FileDrop)
            && e.Data.GetData(DataFormats.FileDrop) is string[] dateien)
        {
            // Only files whose lower-cased extension is in Fotos.Endungen are taken; the others
            // are skipped.
            foreach (var datei in dateien.Where(d => Fotos.Endungen
                .Contains(Path.GetExtension(d).ToLowerInvariant())))
            {
                if (!FotoSetzen(() => Fotos.Gutachten(datei))) break;
            }
            // A file drop returns here even when no file qualified, so the preview-image path
            // below is not tried.
            return;
        }
        // Ziehen aus dem Web- oder Mailprogramm bringt ein Vorschaubild mit
        if (Fotos.Lesbar(e.Data, true) is { } lesen)
            FotoSetzen(() => Fotos.Gutachten(new MemoryStream(lesen())));
    }

    private void Seite_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        // Ctrl+V is taken over only in edit mode, and not when text would be pasted into a focused
        // text box.
        if (!_bearbeiten || e.Key != Key.V || Keyboard.Modifiers != ModifierKeys.Control) return;
        if (Keyboard.FocusedElement is TextBox && Clipboard.ContainsText()) return;
        if (Fotos.Lesbar(Clipboard.GetDataObject(), true) is not { } lesen) return;
        // Marking the key as handled keeps the paste from also reaching the focused control.
        e.Handled = true;
        FotoSetzen(() => Fotos.Gutachten(new MemoryStream(lesen())));
    }

    // ---- aus der Rechnung und aus dem Artikelstamm
    private void AusRechnung_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new SuchDialog("Verkauftes Schmuckstück wählen",
            text => _dienst.SucheVerkaeufe(text, 200).Select(q => new Treffer(q, q.Rechnungsnummer,
                q.Bezeichnung, q.Kunde, q.Datum.ToString("dd.MM.yyyy", De),
                $"{q.PreisBrutto:N2} €")).ToList(), "", "Verkaufssuche")
        { Owner = Window.GetWindow(this), InfoTitel = "Kunde", PreisTitel = ("Datum", "Preis brutto") };
        if (dialog.ShowDialog() != true || dialog.Ergebnis is not ZertifikatQuelle q) return;

        // The form is written back before the service fills in data, so earlier edits are kept. A
        // false result leaves the form as it was.
        Uebernehmen();
        if (!_dienst.AusRechnung(_z, q.PositionId)) return;
        NeuZeigen();
    }

    private void AusArtikel_Click(object sender, RoutedEventArgs e)
    {
        var artikel = Dialoge.Artikel(this);
        if (artikel is null) return;
        // Same order as for the invoice: form into _z first, then the service fills in the article
        // data.
        Uebernehmen();
        if (!_dienst.ArtikelUebernehmen(_z, artikel.Id)) return;
        NeuZeigen();
    }

    private void Kunde_Click(object sender, RoutedEventArgs e)
    {
        var kunde = Dialoge.Kunde(this);
        if (kunde is null) return;
        Uebernehmen();
        ZertifikatDienst.KundeSetzen(_z, kunde);
        NeuZeigen();
    }

    private void NeuZeigen()
    {
        // Redisplaying clears _geaendert, so Markieren sets it again, because _z was changed but
        // not saved. The hint band is hidden even when Anzeigen would still show it.
        Anzeigen(_z);
        TippBand.Visibility = Visibility.Collapsed;
        Markieren();
    }

    private void Standardtext_Click(object sender, RoutedEventArgs e)
    {
        TextFeld.Text = "Dieses Zertifikat bestätigt die Echtheit des oben beschriebenen und " +
            "abgebildeten Schmuckstücks sowie die Angaben zu Edelmetall und Edelsteinen. " +
            "Es dient als Nachweis, zum Beispiel gegenüber Versicherungen, und sollte zusammen " +
            "mit der Rechnung aufbewahrt werden.";
    }

    // ---- Speichern
    private bool Speichern()
    {
        Uebernehmen();
        // A new certificate is not saved while App.Gesperrt returns true; edits to stored ones
        // still are.
        if (_z.Id == 0 && App.Gesperrt()) return false;
        int id;
        // Service errors arrive as InvalidOperationException and are shown in the error band
        // instead of a dialog. False then tells callers to stop.
        try { id = _dienst.Speichern(_z); }
        catch (InvalidOperationException ex)
        {
            FehlerZeigen(ex.Message);
            return false;
        }
        // Anzeigen resets the photo index, so the position is kept across the reload that brings
        // in the assigned number.
        var position = _fotoIndex;
        Anzeigen(_dienst.Laden(id)!);      // Nummer erscheint, das gezeigte Foto bleibt
        _fotoIndex = position;
        FotoZeigen();
        _geaendert = false;
        // The overview is refreshed now so it is current when the user goes back.
        UebersichtLaden();
        return true;
    }

    private void Speichern_Click(object sender, RoutedEventArgs e) => Speichern();

    private bool DarfWechseln()
    {
        // With no edits, leaving is allowed. Otherwise null from Meldung.SpeichernFrage means
        // stay, true means save first and leave only if that works, and false means discard.
        if (!_geaendert) return true;
        var antwort = Meldung.SpeichernFrage();
        if (antwort is null) return false;
        return antwort.Value ? Speichern() : Verwerfen();
    }

    private bool Verwerfen()
    {
        // Discarding only clears the flag, and the edited _z stays in memory until another
        // certificate is shown.
        _geaendert = false;
        return true;
    }

    /// <summary>
    /// From the overview the page may always be left; in the editor the save question applies.
    /// </summary>
    public bool DarfVerlassen() => !_bearbeiten || DarfWechseln();

    private void FehlerZeigen(string text)
    {
        FehlerText.Text = text;
        FehlerBand.Visibility = Visibility.Visible;
    }

    private void Kopie_Click(object sender, RoutedEventArgs e)
    {
        // A copy needs a stored source, and it is marked changed so leaving it asks to save.
        if (_z.Id == 0 || !DarfWechseln()) return;
        Anzeigen(_dienst.Kopie(_z));
        _geaendert = true;
        Meldung.Info("Schmuckstück, Fotos und Material sind übernommen. Wählen Sie jetzt den Kunden oder die Rechnung und speichern Sie das neue Zertifikat.");
    }

    private void Loeschen_Click(object sender, RoutedEventArgs e)
    {
        if (_z.Id == 0) return;
        if (!Meldung.Frage($"Das Zertifikat {_z.Nummer} „{_z.Bezeichnung}“ wirklich löschen?")) return;
        _dienst.Loeschen(_z.Id);
        _geaendert = false;
        UebersichtLaden();
        // After deleting, the editor gets a blank certificate and the page returns to the
        // overview.
        Anzeigen(_dienst.Neu());
        Modus(false);
    }

    // ---- PDF
    // Speichert vorher selbst
    private string? Pdf(bool fuerEmail = false)
    {
        // A failed save yields null, with its error already shown in the band.
        if (!Speichern()) return null;
        try { return App.Ausgabe.ZertifikatPdf(_z, fuerEmail); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException
            or InvalidOperationException)
        {
            FehlerZeigen("Das PDF konnte nicht erstellt werden: " + ex.Message);
            return null;
        }
    }

    private void Vorschau_Click(object sender, RoutedEventArgs e)
    {
        // The wait cursor is reset in finally before the viewer opens, and the viewer opens only
        // for a created file.
        Mouse.OverrideCursor = Cursors.Wait;
        string? pdf;
        try { pdf = Pdf(); }
        finally { Mouse.OverrideCursor = null; }
        if (pdf is not null) PdfFenster.Zeigen(pdf, this);
    }

    private void Email_Click(object sender, RoutedEventArgs e)
    {
        if (Pdf(true) is not { } pdf) return;
        var firma = App.Db.HoleFirma();
        // Without a linked customer the mail gets a neutral greeting and an empty recipient.
        var kunde = _z.KundeId is { } kid ? App.Db.Kunden.Find(kid) : null;
        var anrede = kunde is not null ? BelegDienst.Briefanrede(kunde) : "Guten Tag,";
        var duzt = kunde?.Duzt ?? false;
        // The subject is the item name, followed after a dash by the company name when one is set,
        // adjusted by Gruss.Du to the customer's duzt flag.
        var betreff = Gruss.Du(("Schmuckzertifikat " + _z.Bezeichnung).Trim() +
            (firma.Name != "" ? " – " + firma.Name : ""), duzt);
        var text = anrede + "\n\n" + Gruss.Du("im Anhang finden Sie das Zertifikat für Ihr " +
            "Schmuckstück „" + _z.Bezeichnung.Trim() + "“ als PDF-Datei. Bitte bewahren Sie es " +
            "zusammen mit der Rechnung gut auf.", duzt) + Gruss.Schlusssatz(firma, duzt)
            + Gruss.Email(firma, duzt);
        try
        {
            // The DirektVersand setting chooses between the built-in mail dialog and handing the
            // message to EmailUebergabe.
            if (App.Db.HoleEinstellungen().DirektVersand)
                new MailDialog(kunde?.Email ?? "", betreff, text, [pdf]) { Owner = Window.GetWindow(this) }.ShowDialog();
            else EmailUebergabe.Senden(kunde?.Email ?? "", betreff, text, pdf);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException
            or InvalidOperationException or System.ComponentModel.Win32Exception)
        {
            FehlerZeigen("Die E-Mail konnte nicht vorbereitet werden: " + ex.Message);
        }
    }
}
