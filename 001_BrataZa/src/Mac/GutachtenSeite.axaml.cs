/*
 * Sets up and displays the appraisal page. It builds the service and page state, switches between
 * the overview table and the edit area, and loads one appraisal into every field and the piece
 * list. It also routes user edits back into the model. `Anzeigen` and `StueckWaehlen` write the
 * controls while `_laedt` is true, and the change handlers return early in that case, so only user
 * edits reach the model and set `_geaendert`. `_eintraege` holds one entry per piece in the order
 * of `_g.Stuecke`, while `_metalle` and `_steine` are rebuilt for the selected piece only.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform.Storage;
using BrataZa.Core.Dienste;
using BrataZa.Core.Modelle;

namespace BrataZa.Mac;

public partial class GutachtenSeite : UserControl
{
    /// <summary>
    /// The page is available only when the `GoldschmiedeAktiv` setting is on.
    /// </summary>
    public static bool Sichtbar => App.Db.HoleEinstellungen().GoldschmiedeAktiv;

    private readonly GutachtenDienst _dienst = new(App.Db);
    private Gutachten _g = null!;                       // das offene Gutachten
    /// <summary>
    /// One list entry per piece, kept in the same order as `_g.Stuecke`.
    /// </summary>
    private readonly List<GutachtenStueckEintrag> _eintraege = [];
    private GutachtenStueck? _stueck;                   // das angezeigte Stück
    private readonly List<GutachtenMetallZeile> _metalle = [];
    private readonly List<GutachtenSteinZeile> _steine = [];
    /// <summary>
    /// Position of the shown photo within the sorted photos of `_stueck`; 0 is the main photo.
    /// </summary>
    private int _fotoIndex;
    /// <summary>
    /// True while code fills controls; change handlers ignore events during that time.
    /// </summary>
    private bool _laedt;
    /// <summary>
    /// Unsaved changes exist; checked before switching away.
    /// </summary>
    private bool _geaendert;
    private bool _bearbeiten;   // Übersicht oder Bearbeiten

    /// <summary>
    /// Fixed German culture for all numbers and dates shown on the page.
    /// </summary>
    private static readonly System.Globalization.CultureInfo De = new("de-DE");

    public GutachtenSeite()
    {
        InitializeComponent(true);

        AnlassFeld.ItemsSource = new[] { "Hausratversicherung", "Schmuckversicherung", "Erbschaft",
            "Schenkung", "Verkauf", "Scheidung", "Nachlass" };
        ZustandFeld.ItemsSource = GutachtenDienst.Zustaende;

        // bei ComboBoxes feuert TextChanged nicht beim Tippen -- deshalb der Property-Wechsel
        AnlassFeld.PropertyChanged += (_, e) =>
        { if (e.Property == ComboBox.TextProperty) Kopf_Changed(null, null); };
        // The condition combo box is wired the same way as the occasion box and feeds the piece
        // fields.
        ZustandFeld.PropertyChanged += (_, e) =>
        { if (e.Property == ComboBox.TextProperty) Stueck_Changed(null, null); };

        // Drag and drop is handled directly on the photo area and when bubbling up from its
        // children; already handled events are not received.
        FotoBereich.AddHandler(DragDrop.DragOverEvent, Foto_DragOver, Avalonia.Interactivity.RoutingStrategies.Direct | Avalonia.Interactivity.RoutingStrategies.Bubble, false);
        FotoBereich.AddHandler(DragDrop.DropEvent, Foto_Drop, Avalonia.Interactivity.RoutingStrategies.Direct | Avalonia.Interactivity.RoutingStrategies.Bubble, false);

        // As a tunnelling handler, paste is seen before the focused child; the handler itself
        // leaves text boxes their own paste.
        AddHandler(KeyDownEvent, Einfuegen_KeyDown, Avalonia.Interactivity.RoutingStrategies.Tunnel);

        // The page starts with a blank appraisal in overview mode.
        Anzeigen(_dienst.Neu());
        Modus(false);
    }

    // Ohne eigenes Fenster fällt das Meldefenster auf das Hauptfenster zurück.
    private Window? Fenster => TopLevel.GetTopLevel(this) as Window ?? Meldung.Hauptfenster;

    /// <summary>Vom Seitenwechsler: die Liste frisch zeigen.</summary>
    public void Zeigen()
    {
        UebersichtLaden();
        Anzeigen(_dienst.Neu());
        Modus(false);
    }

    private void Modus(bool bearbeiten)
    {
        _bearbeiten = bearbeiten;
        // `_bearbeiten` also decides whether paste, Esc and the leave check are active.
        UebersichtBereich.IsVisible = UebersichtKnoepfe.IsVisible = !bearbeiten;
        BearbeitenBereich.IsVisible = BearbeitenKnoepfe.IsVisible = ZurUebersichtKnopf.IsVisible = bearbeiten;
    }

    private void UebersichtLaden()
    {
        var liste = _dienst.Liste().Select(g => new GutachtenListenEintrag(
            g.Id, g.Nummer, g.Datum.ToString("dd.MM.yyyy", De), g.Name,
            GutachtenDienst.WertartName(g.Wertart) + (g.Anlass != "" ? " · " + g.Anlass : ""),
            g.Stuecke.Count, GutachtenDienst.Gesamtwert(g).ToString("N2", De) + " €"))
            .ToList();
        GutachtenTabelle.ItemsSource = liste;
        UebersichtHinweis.Text = liste.Count == 0
            ? "Noch keine Gutachten. Klicken Sie oben auf „+ Neues Gutachten“."
            : "Doppelklick öffnet ein Gutachten. Für die nächste Bewertung derselben Stücke öffnen Sie es " +
              "und klicken „Als neues Gutachten kopieren“.";
    }

    private void TabelleOeffnen()
    {
        // Nothing opens when no row is selected.
        if (GutachtenTabelle.SelectedItem is GutachtenListenEintrag e) Auswaehlen(e.Id);
    }

    private void GutachtenTabelle_DoubleTapped(object? sender, Avalonia.Input.TappedEventArgs e) => TabelleOeffnen();

    private void GutachtenTabelle_KeyDown(object? sender, KeyEventArgs e)
    {
        if (e.Key != Key.Enter) return;
        e.Handled = true; TabelleOeffnen();
    }

    /// <summary>Ein Gutachten aus der Übersicht öffnen.</summary>
    public void Auswaehlen(int id)
    {
        // An unknown id leaves the page unchanged.
        var g = _dienst.Laden(id);
        if (g == null) return;
        Anzeigen(g);
        Modus(true);
    }

    private async void Uebersicht_Click(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        if (!await DarfWechseln()) return;
        UebersichtLaden();
        Modus(false);
    }

    private void Seite_KeyDown(object? sender, KeyEventArgs e)
    {
        // Esc is ignored outside edit mode or when a child control has already handled it.
        if (e.Key != Key.Escape || !_bearbeiten || e.Handled) return;
        e.Handled = true;
        // Esc goes through the same unsaved-changes question as the button.
        Uebersicht_Click(sender, e);          // Esc = zurück zur Übersicht
    }

    private async void Neu_Click(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        if (!await DarfWechseln()) return;
        Anzeigen(_dienst.Neu());
        Modus(true);
        BezeichnungFeld.Focus();
    }

    private static GutachtenStueck NeuesStueck() => new() { Metalle = [new GutachtenMetall()] };

    /// <summary>
    /// Zero shows as an empty field. Otherwise two to four decimals appear without grouping, e.g.
    /// 65.5 becomes "65,50" and 65.1234 becomes "65,1234".
    /// </summary>
    private static string Zahl(decimal x) => x == 0 ? "" : x.ToString("0.00##", De);

    // ------------------------------------------------------------------ Laden

    private void Anzeigen(Gutachten g)
    {
        // All field assignments below happen under `_laedt`, so no change handler writes them
        // back.
        _laedt = true;
        _g = g;
        NameFeld.Text = g.Name;
        AnschriftFeld.Text = g.Anschrift;
        WiederbeschaffungFeld.IsChecked = g.Wertart == Wertart.Wiederbeschaffungswert;
        VerkehrswertFeld.IsChecked = g.Wertart == Wertart.Verkehrswert;
        AnlassFeld.Text = g.Anlass;
        DatumFeld.SelectedDate = g.Datum.ToDateTime(TimeOnly.MinValue);
        StichtagFeld.SelectedDate = g.Stichtag.ToDateTime(TimeOnly.MinValue);
        KursGoldFeld.Text = Zahl(g.KursGold);
        KursSilberFeld.Text = Zahl(g.KursSilber);
        KursPlatinFeld.Text = Zahl(g.KursPlatin);
        KursPalladiumFeld.Text = Zahl(g.KursPalladium);
        VorbemerkungFeld.Text = g.Vorbemerkung;
        SchlusstextFeld.Text = g.Schlusstext;
        KopfTitel.Text = g.Nummer != "" ? "Gutachten " + g.Nummer : "Neues Gutachten";
        // Copy and delete are offered only for stored appraisals.
        KopieKnopf.IsVisible = LoeschenKnopf.IsVisible = g.Id != 0;
        FehlerBand.IsVisible = false;

        _eintraege.Clear();
        _eintraege.AddRange(g.Stuecke.Select(s => new GutachtenStueckEintrag(s)));
        foreach (var e in _eintraege) e.BildAktualisieren();
        ListeAuffrischen();

        // The guard is lifted before `StueckWaehlen`, which saves and restores it itself.
        _laedt = false;
        StueckWaehlen(g.Stuecke.FirstOrDefault());
        // The flag is cleared only after all controls are filled, then values are computed for
        // display.
        _geaendert = false;
        Rechnen();
    }

    // ------------------------------------------------------------------ Liste

    private void ListeAuffrischen()
    {
        // Numbers are 1-based and follow the current order.
        for (var i = 0; i < _eintraege.Count; i++) _eintraege[i].Nr = i + 1;
        // Clearing and assigning a fresh copy makes the list re-read the entries after reordering.
        StueckListe.ItemsSource = null;
        StueckListe.ItemsSource = _eintraege.ToList();
    }

    private void StueckWaehlen(GutachtenStueck? s)
    {
        // The previous guard value is restored at the end, so a call from inside `Anzeigen` does
        // not lift the guard early.
        var zuvor = _laedt;
        _laedt = true;
        _stueck = s;
        // The selection is set under the guard so `StueckListe_SelectionChanged` ignores it.
        StueckListe.SelectedItem = _eintraege.FirstOrDefault(e => e.Stueck == s);
        KeinStueck.IsVisible = s == null;
        StueckKarte.IsVisible = s != null;
        if (s != null)
        {
            StueckTitel.Text = $"Stück {_g.Stuecke.IndexOf(s) + 1}";
            BezeichnungFeld.Text = s.Bezeichnung;
            BeschreibungFeld.Text = s.Beschreibung;
            PunzeFeld.Text = s.Punze;
            MasseFeld.Text = s.Masse;
            // Weight shows up to three decimals; null or zero gives an empty field.
            GesamtgewichtFeld.Text = s.Gesamtgewicht is > 0 ? s.Gesamtgewicht.Value.ToString("0.###", De) : "";
            ZustandFeld.Text = s.Zustand;
            ArbeitswertFeld.Text = s.Arbeitswert > 0 ? s.Arbeitswert.ToString("N2", De) : "";
            ZeilenAufbauen();
            // Each newly shown piece starts at its main photo.
            _fotoIndex = 0;
            FotoZeigen();
        }
        _laedt = zuvor;
        Knoepfe();
    }

    private void ZeilenAufbauen()
    {
        _metalle.Clear();
        _steine.Clear();
        if (_stueck == null) return;
        // Each row model gets `ZeileGeaendert` as its change callback.
        _metalle.AddRange(_stueck.Metalle.Select(m => new GutachtenMetallZeile(m, ZeileGeaendert)));
        _steine.AddRange(_stueck.Steine.Select(x => new GutachtenSteinZeile(x, ZeileGeaendert)));
        // The lists receive copies, so new assignments always replace their items.
        MetallListe.ItemsSource = _metalle.ToList();
        SteinListe.ItemsSource = _steine.ToList();
        foreach (var z in _metalle) z.Rechnen(_g);
    }

    private void Knoepfe()
    {
        // -1 means no piece and disables everything, e.g. with three pieces and index 2, up is
        // enabled and down is disabled.
        var nr = _stueck == null ? -1 : _g.Stuecke.IndexOf(_stueck);
        StueckEntfernenKnopf.IsEnabled = nr >= 0;
        StueckHochKnopf.IsEnabled = nr > 0;
        StueckRunterKnopf.IsEnabled = nr >= 0 && nr < _g.Stuecke.Count - 1;
    }

    private void StueckListe_SelectionChanged(object? sender, SelectionChangedEventArgs e)
    {
        // Programmatic selection, reselecting the same piece and clearing the selection are all
        // ignored.
        if (_laedt) return;
        var a = (StueckListe.SelectedItem as GutachtenStueckEintrag)?.Stueck;
        if (a != null && a != _stueck) StueckWaehlen(a);
    }

    private void Kopf_Changed(object? sender, Avalonia.Interactivity.RoutedEventArgs? e)
    {
        // `_g` may still be null for events raised during construction before the first
        // `Anzeigen`.
        if (_laedt || _g == null) return;
        KopfUebernehmen();
        Markieren();
    }

    private void Datum_Changed(object? sender, SelectionChangedEventArgs e) => Kopf_Changed(sender, e);

    private void Stueck_Changed(object? sender, Avalonia.Interactivity.RoutedEventArgs? e)
    {
        if (_laedt || _stueck == null) return;
        // The designation is stored untrimmed; titles trim it for display.
        _stueck.Bezeichnung = BezeichnungFeld.Text ?? "";
        _stueck.Beschreibung = (BeschreibungFeld.Text ?? "").Replace("\r", "");
        _stueck.Punze = (PunzeFeld.Text ?? "").Trim();
        _stueck.Masse = (MasseFeld.Text ?? "").Trim();
        // The "g" unit is stripped before parsing; a non-positive or unparsable value leaves the
        // weight null.
        _stueck.Gesamtgewicht = PositionZeile.Zahl((GesamtgewichtFeld.Text ?? "").Replace("g", "")) is decimal gewicht and > 0 ? gewicht : null;
        _stueck.Zustand = (ZustandFeld.Text ?? "").Trim();
        // The "€" sign is stripped; a non-positive or unparsable value stores 0.
        _stueck.Arbeitswert = PositionZeile.Zahl((ArbeitswertFeld.Text ?? "").Replace("€", "")) is decimal wert and > 0 ? wert : 0;
        Markieren();
    }

    private void ZeileGeaendert()
    {
        // Row edits during loading are ignored like field edits.
        if (_laedt) return;
        Markieren();
    }

    private void Markieren()
    {
        // Any edit hides an earlier save error and recomputes every shown value.
        _geaendert = true;
        FehlerBand.IsVisible = false;
        Rechnen();
    }
}
