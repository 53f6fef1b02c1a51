/*
 * A page that lists certificates from ZertifikatDienst in an overview and edits one certificate at
 * a time in a separate edit mode. Opening a row, or creating a new one, goes through Anzeigen,
 * which fills every field from the model, and then Modus, which switches which areas are visible.
 * Field edits flow back through Uebernehmen into the shared model _z and set the _geaendert flag.
 * Metal and stone rows are rebuilt from the model's lists after each add or remove. Photos are
 * shown in sorted order, with the first one treated as the main image, and are capped at six.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using BrataZa.Core.Dienste;
using BrataZa.Core.Modelle;

namespace BrataZa.Mac;

public partial class ZertifikatSeite : UserControl
{
    private readonly ZertifikatDienst _dienst;
    /// <summary>
    /// Assigned by Anzeigen in the constructor before any handler can run, so later code relies on
    /// it being non-null.
    /// </summary>
    private Zertifikat _z = null!;
    private readonly List<ZertifikatMetallZeile> _metalle = new();
    private readonly List<ZertifikatSteinZeile> _steine = new();
    private int _fotoIndex;
    /// <summary>
    /// True while Anzeigen fills the controls, so the change handlers neither copy half-filled
    /// fields back into _z nor mark the certificate as changed.
    /// </summary>
    private bool _laedt;
    /// <summary>
    /// Set by Markieren on any edit and cleared at the end of Anzeigen, so merely loading a
    /// certificate never counts as an edit.
    /// </summary>
    private bool _geaendert;
    private bool _bearbeiten;

    public static bool Sichtbar => App.Db.HoleEinstellungen().GoldschmiedeAktiv;

    public ZertifikatSeite()
    {
        _dienst = new ZertifikatDienst(App.Db);
        InitializeComponent();
        AnfertigungFeld.ItemsSource = ZertifikatDienst.Anfertigungen;
        // A ComboBox raises this for typed text as well, so free text in the field reaches the
        // model, not only a picked list entry.
        AnfertigungFeld.PropertyChanged += (_, e) =>
        { if (e.Property == ComboBox.TextProperty) Stueck_Changed(null, null); };

        FotoBereich.AddHandler(DragDrop.DragOverEvent, Foto_DragOver);
        FotoBereich.AddHandler(DragDrop.DropEvent, Foto_Drop);
        // Tunnel routing lets this page see key presses before the focused child control does.
        AddHandler(KeyDownEvent, Einfuegen_KeyDown, RoutingStrategies.Tunnel);

        // Showing an empty certificate here guarantees _z is set before the user can trigger
        // anything.
        Anzeigen(_dienst.Neu());
        Modus(bearbeiten: false);
    }

    /// <summary>
    /// Falls back to Meldung.Hauptfenster when the control is not hosted directly in a Window.
    /// </summary>
    private Window? Fenster => TopLevel.GetTopLevel(this) as Window ?? Meldung.Hauptfenster;

    // ---- Anzeigesteuerung ------------------------------------------------

    public void Zeigen()
    {
        // Reloads the list and resets to a blank certificate in overview mode, discarding whatever
        // was displayed.
        UebersichtLaden();
        Anzeigen(_dienst.Neu());
        Modus(false);
    }

    private void Modus(bool bearbeiten)
    {
        _bearbeiten = bearbeiten;
        // The overview and edit areas are always toggled as opposites, so exactly one of them is
        // visible.
        UebersichtBereich.IsVisible = UebersichtKnoepfe.IsVisible = !bearbeiten;
        BearbeitenBereich.IsVisible = BearbeitenKnoepfe.IsVisible = ZurUebersichtKnopf.IsVisible = bearbeiten;
    }

    // ---- Übersicht ---------------------------------------------------------

    private void UebersichtLaden()
    {
        var zeilen = _dienst.Liste()
            .Select(z => new ZertifikatListenEintrag(z.Id, z.Nummer, z.Datum.ToString("dd.MM.yyyy", De),
                z.Bezeichnung, ZertifikatDienst.Material(z), z.Name, z.Rechnungsnummer)).ToList();
        ZertifikatTabelle.ItemsSource = zeilen;
        // When the list is empty, the hint explains how to create the first certificate instead of
        // describing the double-click.
        UebersichtHinweis.Text = zeilen.Count == 0
            ? "Noch keine Zertifikate. Klicken Sie oben auf „+ Neues Zertifikat“ und übernehmen Sie das verkaufte Stück aus der Rechnung."
            : "Doppelklick öffnet ein Zertifikat.";
    }

    private void TabelleOeffnen()
    {
        if (ZertifikatTabelle.SelectedItem is ZertifikatListenEintrag eintrag) Auswaehlen(eintrag.Id);
    }

    private void ZertifikatTabelle_DoubleTapped(object? sender, TappedEventArgs e) => TabelleOeffnen();

    private void ZertifikatTabelle_KeyDown(object? sender, KeyEventArgs e)
    {
        if (e.Key != Key.Enter) return;
        e.Handled = true;
        TabelleOeffnen();
    }

    public void Auswaehlen(int id)
    {
        var z = _dienst.Laden(id);
        if (z is null) return;
        Anzeigen(z);
        Modus(true);
    }

    private async void Uebersicht_Click(object? sender, RoutedEventArgs e)
    {
        // When DarfWechseln returns false, the page stays in edit mode with the current
        // certificate untouched.
        if (!await DarfWechseln()) return;
        UebersichtLaden();
        Modus(false);
    }

    private void Seite_KeyDown(object? sender, KeyEventArgs e)
    {
        // Escape acts only in edit mode and only if no inner control has already handled it, so
        // closing a dropdown with Escape does not also leave the page.
        if (e.Key != Key.Escape || !_bearbeiten || e.Handled) return;
        e.Handled = true;
        Uebersicht_Click(sender, e);
    }

    private async void Neu_Click(object? sender, RoutedEventArgs e)
    {
        // From the overview a new certificate opens without asking; from edit mode the user is
        // asked first whether to leave.
        if (_bearbeiten && !await DarfWechseln()) return;
        Anzeigen(_dienst.Neu());
        Modus(true);
    }

    // ---- Anzeigen ----------------------------------------------------------

    private void Anzeigen(Zertifikat z)
    {
        _laedt = true;
        _z = z;

        NameFeld.Text = z.Name;
        DatumFeld.SelectedDate = z.Datum.ToDateTime(TimeOnly.MinValue);
        VerkaufsdatumFeld.SelectedDate = z.Verkaufsdatum?.ToDateTime(TimeOnly.MinValue);
        RechnungFeld.Text = z.Rechnungsnummer;
        // Zero or missing prices show as an empty box; a price of 1234.5 becomes "1234.50" with
        // De's group and decimal separators.
        PreisFeld.Text = z.Preis is > 0m ? z.Preis.Value.ToString("N2", De) : "";
        PreisDruckenFeld.IsChecked = z.PreisDrucken;
        TextFeld.Text = z.Text;

        BezeichnungFeld.Text = z.Bezeichnung;
        BeschreibungFeld.Text = z.Beschreibung;
        PunzeFeld.Text = z.Punze;
        MasseFeld.Text = z.Masse;
        // "0.###" keeps at most three decimals and drops trailing zeros, so 12.500 shows as 12.5
        // with De's decimal separator.
        GesamtgewichtFeld.Text = z.Gesamtgewicht is > 0m ? z.Gesamtgewicht.Value.ToString("0.###", De) : "";
        ArtikelnummerFeld.Text = z.Artikelnummer;
        AnfertigungFeld.Text = z.Anfertigung;

        KopfTitel.Text = z.Nummer != "" ? "Zertifikat " + z.Nummer : "Neues Zertifikat";
        // The tip appears only for an unsaved certificate (Id 0) that has no BelegId; copy and
        // delete are offered only for saved ones.
        TippBand.IsVisible = z.Id == 0 && z.BelegId is null;
        KopieKnopf.IsVisible = LoeschenKnopf.IsVisible = z.Id != 0;
        FehlerBand.IsVisible = false;

        ZeilenAufbauen();
        _fotoIndex = 0;
        FotoZeigen();

        _laedt = false;
        _geaendert = false;
    }

    private void ZeilenAufbauen()
    {
        _metalle.Clear();
        _steine.Clear();
        // Each row wrapper gets ZeileGeaendert as a callback, so edits inside a row mark the page
        // as changed without copying the header fields.
        _metalle.AddRange(_z.Metalle.Select(m => new ZertifikatMetallZeile(m, ZeileGeaendert)));
        _steine.AddRange(_z.Steine.Select(s => new ZertifikatSteinZeile(s, ZeileGeaendert)));
        // A fresh list copy is assigned so that each ItemsSource receives a new instance and the
        // list controls redraw after adds and removes.
        MetallListe.ItemsSource = _metalle.ToList();
        SteinListe.ItemsSource = _steine.ToList();
    }

    private void Kopf_Changed(object? sender, RoutedEventArgs e)
    {
        if (_laedt || _z is null) return;
        Uebernehmen();
        Markieren();
    }

    private void Datum_Changed(object? sender, SelectionChangedEventArgs e) => Kopf_Changed(sender, e);

    /// <summary>
    /// The event argument is nullable because the ComboBox PropertyChanged lambda calls this with
    /// null.
    /// </summary>
    private void Stueck_Changed(object? sender, RoutedEventArgs? e)
    {
        if (_laedt || _z is null) return;
        Uebernehmen();
        Markieren();
    }

    /// <summary>Eine Legierungs- oder Steinzeile hat sich geändert.</summary>
    private void ZeileGeaendert()
    {
        if (_laedt) return;
        Markieren();
    }

    private void Markieren()
    {
        _geaendert = true;
        FehlerBand.IsVisible = false;
    }

    /// <summary>Überträgt die Felder in das Modell.</summary>
    private void Uebernehmen()
    {
        // Every call copies all header and item fields, not just the one that changed.
        _z.Name = (NameFeld.Text ?? "").Trim();
        // An empty date picker leaves the previous Datum in place, whereas an empty sale date sets
        // Verkaufsdatum to null.
        if (DatumFeld.SelectedDate is { } d) _z.Datum = DateOnly.FromDateTime(d);
        _z.Verkaufsdatum = VerkaufsdatumFeld.SelectedDate is { } v ? DateOnly.FromDateTime(v) : null;
        _z.Rechnungsnummer = (RechnungFeld.Text ?? "").Trim();
        // The euro sign is stripped before parsing; a result that is not above zero is stored as
        // null rather than 0. PositionZeile.Zahl is evaluated twice.
        _z.Preis = PositionZeile.Zahl((PreisFeld.Text ?? "").Replace("€", "")) is > 0m ? PositionZeile.Zahl((PreisFeld.Text ?? "").Replace("€", "")) : null;
        _z.PreisDrucken = PreisDruckenFeld.IsChecked == true;
        _z.Text = (TextFeld.Text ?? "").Replace("\r", "");

        // Bezeichnung is stored as typed, without trimming.
        _z.Bezeichnung = BezeichnungFeld.Text ?? "";
        // Carriage returns are removed, so line breaks are stored as LF only.
        _z.Beschreibung = (BeschreibungFeld.Text ?? "").Replace("\r", "");
        _z.Punze = (PunzeFeld.Text ?? "").Trim();
        _z.Masse = (MasseFeld.Text ?? "").Trim();
        // A trailing "g" unit is stripped; a weight that is not above zero becomes null.
        _z.Gesamtgewicht = PositionZeile.Zahl((GesamtgewichtFeld.Text ?? "").Replace("g", "")) is > 0m
            ? PositionZeile.Zahl((GesamtgewichtFeld.Text ?? "").Replace("g", "")) : null;
        _z.Artikelnummer = (ArtikelnummerFeld.Text ?? "").Trim();
        _z.Anfertigung = (AnfertigungFeld.Text ?? "").Trim();
    }

    private void MetallNeu_Click(object? sender, RoutedEventArgs e)
    {
        // Metals alternate: with no rows the previous metal is taken as Platin, so the first added
        // is Gold; after Gold comes Platin, and after anything else comes Gold.
        var letzte = _z.Metalle.Count > 0 ? _z.Metalle[^1].Metall : "Platin";
        var metall = letzte == "Gold" ? "Platin" : "Gold";
        _z.Metalle.Add(new ZertifikatMetall { Metall = metall, Promille = GutachtenDienst.StandardPromille(metall) });
        ZeilenAufbauen();
        Markieren();
    }

    private void MetallEntfernen_Click(object? sender, RoutedEventArgs e)
    {
        if ((sender as Control)?.DataContext is not ZertifikatMetallZeile zeile) return;
        // The row's underlying model object is removed from _z, then all rows are rebuilt from the
        // model.
        _z.Metalle.Remove(zeile.Modell);
        ZeilenAufbauen();
        Markieren();
    }

    private void SteinNeu_Click(object? sender, RoutedEventArgs e)
    {
        _z.Steine.Add(new ZertifikatStein());
        ZeilenAufbauen();
        Markieren();
    }

    private void SteinEntfernen_Click(object? sender, RoutedEventArgs e)
    {
        if ((sender as Control)?.DataContext is not ZertifikatSteinZeile zeile) return;
        _z.Steine.Remove(zeile.Modell);
        ZeilenAufbauen();
        Markieren();
    }

    // ---- Fotos -------------------------------------------------------------
    //
    // Bildreihenfolge: das erste Foto ist zugleich das Hauptbild.

    private void FotoZeigen()
    {
        var fotos = ZertifikatDienst.FotosSortiert(_z);
        // Clamps the index after a photo is removed, e.g. an index of 3 with three photos left
        // becomes 2; with no photos it becomes 0.
        if (_fotoIndex >= fotos.Count) _fotoIndex = Math.Max(0, fotos.Count - 1);
        var foto = fotos.Count > 0 ? fotos[_fotoIndex] : null;

        FotoBild.Source = BelegeingangBilder.Anzeigen(foto?.Daten);
        FotoLeer.IsVisible = foto is null;
        FotoEntfernenKnopf.IsEnabled = foto is not null;
        // The main-image button is hidden when the first photo, which already is the main image,
        // is shown.
        HauptbildKnopf.IsVisible = _fotoIndex > 0;
        FotoUeberschrift.Text = fotos.Count == 0 ? "Fotos"
            : _fotoIndex == 0 ? $"Fotos ({fotos.Count}) · Hauptbild" : $"Fotos ({fotos.Count}) · Foto {_fotoIndex + 1}";

        FotoLeiste.Children.Clear();
        FotoLeiste.IsVisible = fotos.Count > 1;
        // Thumbnails are built only when there are at least two photos, since a single photo needs
        // no strip.
        for (var i = 0; i < fotos.Count && fotos.Count > 1; i++)
        {
            // A per-iteration copy, so each thumbnail's click handler selects its own index rather
            // than the loop's final value.
            var nr = i;
            var rahmen = new Border
            {
                Width = 48, Height = 48, Margin = new Thickness(0, 0, 6, 0),
                Cursor = new Cursor(StandardCursorType.Hand), CornerRadius = new CornerRadius(3),
                BorderThickness = new Thickness(i == _fotoIndex ? 2 : 1),
                ClipToBounds = true,
                BorderBrush = (IBrush)Application.Current!.FindResource(i == _fotoIndex ? "MessingAufHell" : "Linie")!,
                Child = new Image { Source = BelegeingangBilder.Anzeigen(fotos[i].Daten), Stretch = Stretch.UniformToFill, Margin = new Thickness(1) },
            };
            ToolTip.SetTip(rahmen, i == 0 ? "Hauptbild" : $"Foto {i + 1}");
            rahmen.PointerReleased += (_, _) => { _fotoIndex = nr; FotoZeigen(); };
            FotoLeiste.Children.Add(rahmen);
        }
    }

    private void FotosGeaendert()
    {
        FotoZeigen();
        Markieren();
    }

    private bool Voll()
    {
        // Below six photos there is room; otherwise the user is told and the photo is rejected.
        // The message call is not awaited.
        if (_z.Fotos.Count < 6) return false;
        Meldung.Info("Ein Zertifikat kann höchstens 6 Fotos haben. Entfernen Sie zuerst ein Foto.", "BrataZa");
        return true;
    }

    /// <summary>Liest ein Foto im Hintergrund ein und hängt es an; ein unlesbares Bild wird gemeldet.</summary>
    private async Task<bool> FotoAus(Func<byte[]> lesen)
    {
        // The image is read on a background thread; only the three listed exception types are
        // reported to the user, and any other exception propagates.
        try { return FotoSetzen(await Task.Run(lesen)); }
        catch (Exception ex) when (ex is NotSupportedException or InvalidOperationException or IOException)
        {
            await Meldung.Info("Das Bild ließ sich nicht lesen: " + ex.Message, "BrataZa");
            return false;
        }
    }

    private bool FotoSetzen(byte[] daten)
    {
        if (Voll()) return false;
        ZertifikatDienst.FotosNummerieren(_z);
        // Sortierung is taken from the count before the add, so with two photos the new one gets
        // 2, and _fotoIndex then becomes 2, selecting it.
        _z.Fotos.Add(new ZertifikatFoto { Daten = daten, Sortierung = _z.Fotos.Count });
        _fotoIndex = _z.Fotos.Count - 1;
        FotosGeaendert();
        return true;
    }

    private async void FotoVomHandy_Click(object? sender, RoutedEventArgs e)
    {
        // The trimmed Bezeichnung is used as the subject, with "Schmuckzertifikat" when it is
        // empty.
        var betreff = _z.Bezeichnung.Trim() != "" ? _z.Bezeichnung.Trim() : "Schmuckzertifikat";
        // FotoSetzen is passed as the callback, so phone photos go through the same six-photo
        // limit and index update as other sources.
        await new BelegHandyFotoFenster(betreff, FotoSetzen, "beim Zertifikat eingesetzt (mit „Speichern“ übernehmen)",
            BelegeingangBilder.Gutachten).ShowDialog(Fenster);
    }
}
