/*
 * Runs the appraisal page, which shows either a list of saved appraisals or an editor for one
 * appraisal with its pieces, their metal and stone rows and their photos. Edits go straight into
 * the loaded Gutachten in _g and its selected piece _stueck. The row wrappers and list entries
 * hold references into that same model and report input back through ZeileGeaendert. The edit
 * handlers end in Markieren, which sets the unsaved flag and calls Rechnen to refresh all computed
 * texts. While fields are filled from the model, _laedt is raised so that change handlers neither
 * write half-filled values back nor mark the page dirty. Saving writes through the service, then
 * reloads the stored appraisal and restores the chosen piece and photo.
 */
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using Microsoft.Win32;
using BrataZa.Core.Dienste;
using BrataZa.Core.Modelle;

namespace BrataZa.App.Seiten;

/// <summary>
/// Das Gutachten. Zwei Bereiche lösen einander ab:
///
/// Übersicht — jedes bisherige Gutachten samt Gesamtwert. Ein Doppelklick öffnet eine Zeile;
/// „+ Neues Gutachten" öffnet die Erfassung mit einem neuen Gutachten und einem leeren Stück.
/// Die nächste Bewertung derselben Stücke entsteht durch „Als neues Gutachten kopieren" aus
/// einem früheren.
///
/// Erfassung — die Angaben des Gutachtens, die Liste der Stücke und das gerade gewählte Stück
/// mit Fotos, Metallen, Edelsteinen und seinem Wert.
/// </summary>
public partial class GutachtenSeite : UserControl, IVerlassbar
{
    /// <summary>
    /// Formats the dates ("dd.MM.yyyy") and the decimal-comma numbers that this page writes into
    /// its fields and texts.
    /// </summary>
    private static readonly CultureInfo De = CultureInfo.GetCultureInfo("de-DE");
    /// <summary>
    /// Every load, save, copy and delete on this page goes through this one service instance.
    /// </summary>
    private readonly GutachtenDienst _dienst = new(App.Db);

    /// <summary>
    /// Set by Anzeigen, which the constructor already calls, so it holds an appraisal before any
    /// handler can run.
    /// </summary>
    private Gutachten _g = null!;
    /// <summary>
    /// Kept in the same order as _g.Stuecke. Removing and moving pieces work by index on both lists
    /// at once, so the two must never drift apart.
    /// </summary>
    private readonly List<GutachtenStueckEintrag> _eintraege = [];
    private GutachtenStueck? _stueck;          // das gerade erfasste Stück
    /// <summary>
    /// Row wrappers for the selected piece only. ZeilenAufbauen rebuilds them whenever the piece or
    /// its rows change.
    /// </summary>
    private readonly List<GutachtenMetallZeile> _metalle = [];
    private readonly List<GutachtenSteinZeile> _steine = [];
    /// <summary>
    /// The index refers to the list from GutachtenDienst.FotosSortiert, not to the raw order of
    /// _stueck.Fotos.
    /// </summary>
    private int _fotoIndex;                    // welches Foto gerade unter der Lupe liegt

    private bool _laedt;                       // während des Einlesens nichts als "geändert" melden
    private bool _geaendert;
    private bool _bearbeiten;

    public GutachtenSeite()
    {
        InitializeComponent();
        // A stored width is used only in the range 320 to below 1000. For example, 1200 is ignored
        // and the width from the layout stays.
        if (Spaltenbreiten.Wert("Gutachten.Seitenteil") is { } breit
            && breit is >= 320 and < 1000)
            SeitenSpalte.Width = new GridLength(breit);
        // These are fixed suggestions. KopfUebernehmen stores whatever text the field holds.
        AnlassFeld.ItemsSource = new[] { "Hausratversicherung", "Schmuckversicherung",
            "Erbschaft", "Schenkung", "Verkauf", "Scheidung", "Nachlass" };
        ZustandFeld.ItemsSource = GutachtenDienst.Zustaende;
        PreviewKeyDown += Seite_PreviewKeyDown;
        // The list is filled first. A blank appraisal is then shown so that _g is set even though
        // the page starts in overview mode.
        UebersichtLaden();
        Anzeigen(_dienst.Neu());               // leere Fassung
        Modus(false);
    }

    /// <summary>
    /// Stores the rounded width under the same key that the constructor reads back.
    /// </summary>
    private void Trenner_DragCompleted(object sender, DragCompletedEventArgs e) =>
        Spaltenbreiten.WertMerken("Gutachten.Seitenteil",
            Math.Round(SeitenSpalte.ActualWidth));

    // --- Modus ----------------------------------------------------------------

    private void Modus(bool bearbeiten)
    {
        // The overview parts and the editor parts are always toggled as opposites, so exactly one
        // area is visible.
        _bearbeiten = bearbeiten;
        UebersichtPanel.Visibility = UebersichtKnoepfe.Visibility =
            bearbeiten ? Visibility.Collapsed : Visibility.Visible;
        BearbeitenPanel.Visibility = BearbeitenKnoepfe.Visibility = ZurUebersichtKnopf.Visibility =
            bearbeiten ? Visibility.Visible : Visibility.Collapsed;
    }

    // --- Übersicht ------------------------------------------------------------

    private void UebersichtLaden()
    {
        // Purpose joins the value-type name and the occasion with " · ", and only when an occasion
        // is set. The total is formatted with two decimals and a euro sign.
        List<GutachtenListenEintrag> liste = _dienst.Liste().Select(g => new GutachtenListenEintrag(
            g.Id,
            g.Nummer,
            g.Datum.ToString("dd.MM.yyyy", De),
            g.Name,
            GutachtenDienst.WertartName(g.Wertart) + (g.Anlass != "" ? " · " + g.Anlass : ""),
            g.Stuecke.Count,
            $"{GutachtenDienst.Gesamtwert(g):N2} €")).ToList();
        GutachtenTabelle.ItemsSource = liste;
        // The hint differs only between an empty list and a non-empty one.
        UebersichtHinweis.Text = liste.Count == 0
            ? "Noch keine Gutachten. Klicken Sie oben auf „+ Neues Gutachten“."
            : "Doppelklick öffnet ein Gutachten. Für die nächste Bewertung derselben Stücke "
              + "öffnen Sie es und klicken „Als neues Gutachten kopieren“.";
    }

    private void GutachtenTabelle_DoppelKlick(object sender, MouseButtonEventArgs e)
    {
        // A double click on empty space selects no row and does nothing.
        if (GutachtenTabelle.SelectedItem is GutachtenListenEintrag zeile) Oeffnen(zeile.Id);
    }

    /// <summary>
    /// An unknown id returns silently and leaves page and mode unchanged.
    /// </summary>
    internal void Oeffnen(int id)
    {
        Gutachten? g = _dienst.Laden(id);
        if (g is null) return;
        Anzeigen(g);
        Modus(true);
    }

    /// <summary>Ein Stück in der Erfassung zeigen.</summary>
    internal void StueckZeigen(int index)
    {
        // Indexes outside the piece list are ignored.
        if (index >= 0 && index < _g.Stuecke.Count) StueckWaehlen(_g.Stuecke[index]);
    }

    private void Uebersicht_Click(object sender, RoutedEventArgs e)
    {
        // Cancelling or a failed save keeps the editor open. Otherwise the list is reloaded so its
        // totals reflect what was stored.
        if (!DarfWechseln()) return;
        UebersichtLaden();
        Modus(false);
    }

    private void Neu_Click(object sender, RoutedEventArgs e)
    {
        // The unsaved-changes question is asked only when coming from the editor.
        if (_bearbeiten && !DarfWechseln()) return;
        Gutachten neu = _dienst.Neu();
        // A new appraisal starts with one empty piece, so the editor opens on a piece card and not
        // on the empty notice.
        neu.Stuecke.Add(NeuesStueck());
        Anzeigen(neu);
        Modus(true);
        NameFeld.Focus();
    }

    /// <summary>Ein leeres Stück mit einer Metallzeile.</summary>
    private static GutachtenStueck NeuesStueck() => new()
    {
        Metalle = [new GutachtenMetall()],
    };

    /// <summary>
    /// Zero shows as an empty field. Other values show at least two and at most four decimals, e.g.
    /// 1.5 becomes "1,50" and 1.23456 becomes "1,2346".
    /// </summary>
    private static string Zahl(decimal x) => x == 0m ? "" : x.ToString("0.00##", De);

    /// <summary>Einen Betrag aus einem Feld lesen; Leeres, Unlesbares und Negatives gilt als 0.</summary>
    internal static decimal ZahlLesen(TextBox t) => Dialoge.Zahl(t.Text) is { } x && x >= 0m ? x : 0m;

    // --- Anzeigen -------------------------------------------------------------

    private void Anzeigen(Gutachten g)
    {
        // Without this flag, every field assignment below would fire Kopf_Changed and copy partly
        // filled fields back into the new appraisal.
        _laedt = true;
        _g = g;

        NameFeld.Text = g.Name;
        AnschriftFeld.Text = g.Anschrift;
        // Both options are set explicitly. KopfUebernehmen later reads only the market-value
        // option; anything else counts as replacement value.
        WiederbeschaffungFeld.IsChecked = g.Wertart == Wertart.Wiederbeschaffung;
        VerkehrswertFeld.IsChecked = g.Wertart == Wertart.Verkehrswert;
        AnlassFeld.Text = g.Anlass;
        // DateOnly values are turned into midnight DateTimes for the date pickers.
        DatumFeld.SelectedDate = g.Datum.ToDateTime(TimeOnly.MinValue);
        StichtagFeld.SelectedDate = g.Stichtag.ToDateTime(TimeOnly.MinValue);
        KursGoldFeld.Text = Zahl(g.KursGold);
        KursSilberFeld.Text = Zahl(g.KursSilber);
        KursPlatinFeld.Text = Zahl(g.KursPlatin);
        KursPalladiumFeld.Text = Zahl(g.KursPalladium);
        VorbemerkungFeld.Text = g.Vorbemerkung;
        SchlusstextFeld.Text = g.Schlusstext;
        // An unsaved appraisal has no number yet, so it gets a generic title.
        KopfTitel.Text = g.Nummer != "" ? "Gutachten " + g.Nummer : "Neues Gutachten";
        // Copying and deleting need a stored appraisal, and Id 0 means not yet saved. The click
        // handlers check this again.
        KopieKnopf.Visibility = LoeschenKnopf.Visibility =
            g.Id == 0 ? Visibility.Collapsed : Visibility.Visible;
        FehlerBand.Visibility = Visibility.Collapsed;

        // Wrappers are rebuilt for the new model objects, and thumbnails are loaded once here
        // rather than on every recalculation.
        _eintraege.Clear();
        foreach (GutachtenStueck s in g.Stuecke) _eintraege.Add(new GutachtenStueckEintrag(s));
        foreach (GutachtenStueckEintrag e in _eintraege) e.BildAktualisieren();
        ListeAuffrischen();
        // The flag is cleared before choosing a piece. StueckWaehlen raises and restores the flag
        // on its own.
        _laedt = false;
        // Opens the first piece, or shows the no-piece notice when the appraisal has none.
        StueckWaehlen(g.Stuecke.FirstOrDefault());
        // The flag is cleared after filling all fields, so a loaded appraisal starts unchanged.
        // Rechnen then fills the computed texts without touching the flag.
        _geaendert = false;
        Rechnen();
    }

    /// <summary>Nummern der Stückzeilen neu verteilen — nach Anfügen, Entfernen und Umsortieren.</summary>
    private void ListeAuffrischen()
    {
        // The numbers are 1-based positions, and each entry's Titel is built from Nr.
        for (int i = 0; i < _eintraege.Count; i++) _eintraege[i].Nr = i + 1;
        // Setting the source to null and back makes the list re-read the same List object, which
        // raises no change notifications of its own.
        StueckListe.ItemsSource = null;
        StueckListe.ItemsSource = _eintraege;
    }

    /// <summary>Das Stück in der Erfassung zeigen. Währenddessen gilt die Seite als ladend, damit
    /// das Markieren des Eintrags in der Liste nicht noch einmal <see
    /// cref="StueckWaehlen"/> anstößt.</summary>
    private void StueckWaehlen(GutachtenStueck? s)
    {
        // The caller's flag value is restored afterwards instead of being forced to false, so a
        // call made during loading stays in loading state.
        bool vorher = _laedt;
        _laedt = true;
        _stueck = s;
        // Marking the entry fires SelectionChanged. With _laedt raised,
        // StueckListe_SelectionChanged returns without choosing the piece again.
        StueckListe.SelectedItem = _eintraege.FirstOrDefault(e => e.Stueck == s);
        KeinStueck.Visibility = s is null ? Visibility.Visible : Visibility.Collapsed;
        StueckKarte.Visibility = s is null ? Visibility.Collapsed : Visibility.Visible;
        if (s is not null)
        {
            // A provisional title. Rechnen adds the designation once it runs.
            StueckTitel.Text = $"Stück {_g.Stuecke.IndexOf(s) + 1}";
            BezeichnungFeld.Text = s.Bezeichnung;
            BeschreibungFeld.Text = s.Beschreibung;
            PunzeFeld.Text = s.Punze;
            MasseFeld.Text = s.Masse;
            // A null or zero weight leaves the field empty. Otherwise up to three decimals are
            // shown, e.g. 12.5 shows as "12,5".
            GesamtgewichtFeld.Text = s.Gesamtgewicht > 0 ? s.Gesamtgewicht.Value.ToString("0.###", De) : "";
            ZustandFeld.Text = s.Zustand;
            // Shown with thousands separators, e.g. 1234.5 as "1.234,50". Stueck_Changed strips
            // the euro sign before reading it back.
            ArbeitswertFeld.Text = s.Arbeitswert > 0 ? s.Arbeitswert.ToString("N2", De) : "";
            ZeilenAufbauen();
            // Each newly shown piece starts at its main image.
            _fotoIndex = 0;
            FotoZeigen();
        }
        _laedt = vorher;
        // The move and remove buttons are updated even when no piece is shown, which disables
        // them.
        Knoepfe();
    }

    private void ZeilenAufbauen()
    {
        // Clearing comes first, so without a piece both row lists stay empty.
        _metalle.Clear();
        _steine.Clear();
        if (_stueck is null) return;
        // The wrappers hold the piece's own model objects, so row input lands directly in _stueck
        // and then calls ZeileGeaendert.
        _metalle.AddRange(_stueck.Metalle.Select(m => new GutachtenMetallZeile(m, ZeileGeaendert)));
        _steine.AddRange(_stueck.Steine.Select(x => new GutachtenSteinZeile(x, ZeileGeaendert)));
        // Resetting to null forces the lists to show the rebuilt rows.
        MetallListe.ItemsSource = null;
        MetallListe.ItemsSource = _metalle;
        SteinListe.ItemsSource = null;
        SteinListe.ItemsSource = _steine;
    }

    private void Knoepfe()
    {
        // The value is -1 without a piece. For example, with three pieces and the last one chosen
        // (nr 2), up is enabled and down is disabled.
        int nr = _stueck is null ? -1 : _g.Stuecke.IndexOf(_stueck);
        StueckEntfernenKnopf.IsEnabled = nr >= 0;
        StueckHochKnopf.IsEnabled = nr > 0;
        StueckRunterKnopf.IsEnabled = nr >= 0 && nr < _g.Stuecke.Count - 1;
    }

    // --- Stückliste und Angaben ------------------------------------------------

    private void StueckListe_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Ignores selections made by code, a cleared selection and a re-selection of the piece
        // already shown.
        if (_laedt || StueckListe.SelectedItem is not GutachtenStueckEintrag ausgewaehlt
            || ausgewaehlt.Stueck == _stueck) return;
        StueckWaehlen(ausgewaehlt.Stueck);
    }

    private void Kopf_Changed(object sender, RoutedEventArgs e)
    {
        // On any change, the whole head is copied from all fields, not just the field that
        // changed.
        if (_laedt) return;
        KopfUebernehmen();
        Markieren();
    }

    private void Stueck_Changed(object sender, RoutedEventArgs e)
    {
        // Each change copies every field of the piece card into the model.
        if (_laedt || _stueck is null) return;
        _stueck.Bezeichnung = BezeichnungFeld.Text;
        _stueck.Beschreibung = BeschreibungFeld.Text.Replace("\r", "");
        _stueck.Punze = PunzeFeld.Text.Trim();
        _stueck.Masse = MasseFeld.Text.Trim();
        // A trailing "g" is stripped, so "12,5 g" can be read. Unreadable or non-positive input
        // stores null rather than 0.
        _stueck.Gesamtgewicht = Dialoge.Zahl(GesamtgewichtFeld.Text.Replace("g", "")) is { } gew && gew > 0 ? gew : null;
        _stueck.Zustand = ZustandFeld.Text.Trim();
        // Unlike the weight, an empty or invalid labour value becomes 0.
        _stueck.Arbeitswert = Dialoge.Zahl(ArbeitswertFeld.Text.Replace("€", "")) is { } wert && wert > 0 ? wert : 0m;
        Markieren();
    }

    private void ZeileGeaendert()
    {
        if (_laedt) return;
        Markieren();                          // Rechnen() läuft sowieso nach Markieren()
    }

    private void Markieren()
    {
        // Any earlier save error is hidden, since the edit may have resolved it.
        _geaendert = true;
        FehlerBand.Visibility = Visibility.Collapsed;
        Rechnen();
    }

    /// <summary>Die Angaben des Kopfes aus den Feldern ins Gutachten übernehmen.</summary>
    private void KopfUebernehmen()
    {
        _g.Name = NameFeld.Text.Trim();
        _g.Anschrift = AnschriftFeld.Text.Replace("\r", "").Trim();
        // Only a checked market-value option gives Verkehrswert. Unchecked or undetermined counts
        // as replacement value.
        _g.Wertart = VerkehrswertFeld.IsChecked == true ? Wertart.Verkehrswert : Wertart.Wiederbeschaffung;
        _g.Anlass = AnlassFeld.Text.Trim();
        // A cleared date picker keeps the previously stored date instead of erasing it.
        if (DatumFeld.SelectedDate is { } datum) _g.Datum = DateOnly.FromDateTime(datum);
        if (StichtagFeld.SelectedDate is { } stichtag) _g.Stichtag = DateOnly.FromDateTime(stichtag);
        // Empty, unreadable or negative rates become 0.
        _g.KursGold = ZahlLesen(KursGoldFeld);
        _g.KursSilber = ZahlLesen(KursSilberFeld);
        _g.KursPlatin = ZahlLesen(KursPlatinFeld);
        _g.KursPalladium = ZahlLesen(KursPalladiumFeld);
        _g.Vorbemerkung = VorbemerkungFeld.Text.Replace("\r", "");
        _g.Schlusstext = SchlusstextFeld.Text.Replace("\r", "");
    }

    // --- Zusammenzug und Wert --------------------------------------------------

    /// <summary>
    /// Alles, was sich errechnet: die Zeilenwerte je Metall und der Zusammenzug. Wird nach jeder
    /// Änderung gerufen.
    /// </summary>
    private void Rechnen()
    {
        // The metal rows need _g because their value depends on the appraisal's rates. Entries for
        // every piece are refreshed, because one rate change affects all of them.
        foreach (GutachtenMetallZeile z in _metalle) z.Rechnen(_g);
        foreach (GutachtenStueckEintrag e in _eintraege) e.Aktualisieren(_g);

        string wertart = GutachtenDienst.WertartName(_g.Wertart);
        GesamtTitel.Text = "Gesamtwert";
        GesamtText.Text = $"{GutachtenDienst.Gesamtwert(_g):N2} €";
        // A null result is treated like an empty list, so no missing-rate sentence is added.
        List<string>? fehlt = GutachtenDienst.KursFehlt(_g);
        // Only exactly one piece uses the singular "Stück", so 0 and 2 both read "Stücke".
        GesamtZusatz.Text = wertart + ", " + _g.Stuecke.Count + " "
            + (_g.Stuecke.Count == 1 ? "Stück" : "Stücke")
            + ", Stichtag " + _g.Stichtag.ToString("dd.MM.yyyy", De)
            + (fehlt is { Count: > 0 } ? ". Es fehlt der Kurs für " + string.Join(", ", fehlt) + "." : ".");
        // Without a stored timestamp for the rates, the text asks the user to check them.
        KurseStandText.Text = _g.KurseStand is { } st
            ? $"Aus den Einstellungen übernommen: Stand {st:dd.MM.yyyy HH:mm} Uhr."
            : "Stand unbekannt. Bitte Kurse prüfen.";

        // Piece texts are refreshed only while a piece is selected. WertZusatz splits the piece
        // value into metal, stones and labour.
        if (_stueck is not null)
        {
            StueckTitel.Text = $"Stück {_g.Stuecke.IndexOf(_stueck) + 1}"
                               + (_stueck.Bezeichnung.Trim() != "" ? ": " + _stueck.Bezeichnung.Trim() : "");
            WertTitel.Text = wertart + " des Stücks";
            WertText.Text = $"{GutachtenDienst.Wert(_g, _stueck):N2} €";
            WertZusatz.Text = $"Edelmetall {GutachtenDienst.Metallwert(_g, _stueck):N2} € "
                              + $"+ Edelsteine {GutachtenDienst.Steinwert(_stueck):N2} €"
                              + $" + Herstellung {_stueck.Arbeitswert:N2} €";
        }
    }

    // --- Stücke: anfügen, entfernen, umsortieren --------------------------------

    private void StueckNeu_Click(object sender, RoutedEventArgs e)
    {
        GutachtenStueck neu = NeuesStueck();
        // The new piece is appended to both lists at the same index, which keeps them parallel.
        _g.Stuecke.Add(neu);
        _eintraege.Add(new GutachtenStueckEintrag(neu));
        ListeAuffrischen();
        StueckWaehlen(neu);
        Markieren();
        BezeichnungFeld.Focus();
    }

    private void StueckEntfernen_Click(object sender, RoutedEventArgs e)
    {
        if (_stueck is null) return;
        // The position is read before removal and serves both as the fallback name and as the
        // index for both lists.
        int nr = _g.Stuecke.IndexOf(_stueck);
        string name = _stueck.Bezeichnung.Trim() != "" ? "„" + _stueck.Bezeichnung.Trim() + "“" : $"Stück {nr + 1}";
        if (!Meldung.Frage($"{name} aus dem Gutachten entfernen? Fotos und Angaben des Stücks gehen dabei verloren."))
            return;
        _g.Stuecke.RemoveAt(nr);
        _eintraege.RemoveAt(nr);
        ListeAuffrischen();
        // Selection moves to the piece now at the same position, or to the new last one. For
        // example, removing index 2 of three gives Math.Min(2, 1) = 1.
        StueckWaehlen(_g.Stuecke.Count == 0 ? null : _g.Stuecke[Math.Min(nr, _g.Stuecke.Count - 1)]);
        Markieren();
    }

    private void Verschieben(int richtung)
    {
        if (_stueck is null) return;
        int nr = _g.Stuecke.IndexOf(_stueck);
        // Moves past either end are ignored. The buttons are already disabled there through
        // Knoepfe.
        int ziel = nr + richtung;
        if (ziel < 0 || ziel >= _g.Stuecke.Count) return;
        (_g.Stuecke[ziel], _g.Stuecke[nr]) = (_g.Stuecke[nr], _g.Stuecke[ziel]);
        (_eintraege[ziel], _eintraege[nr]) = (_eintraege[nr], _eintraege[ziel]);
        // After the swap, the numbers are reassigned and the same piece is selected again, so its
        // title shows the new position.
        ListeAuffrischen();
        StueckWaehlen(_stueck);
        Markieren();
    }

    private void StueckHoch_Click(object sender, RoutedEventArgs e) => Verschieben(-1);
    private void StueckRunter_Click(object sender, RoutedEventArgs e) => Verschieben(+1);

    // --- Metalle ----------------------------------------------------------------

    private void MetallNeu_Click(object sender, RoutedEventArgs e)
    {
        if (_stueck is null) return;
        // The default metal alternates: Platin follows a Gold row, and any other last row or no
        // rows at all gives Gold.
        string metall = _stueck.Metalle.Count > 0
            && _stueck.Metalle[^1].Metall == "Gold" ? "Platin" : "Gold";
        _stueck.Metalle.Add(new GutachtenMetall
        { Metall = metall, Promille = GutachtenDienst.StandardPromille(metall) });
        // The new model object needs its own wrapper, so all rows are rebuilt.
        ZeilenAufbauen();
        Markieren();
    }

    private void MetallEntfernen_Click(object sender, RoutedEventArgs e)
    {
        if (_stueck is null) return;
        // The button's DataContext is its row. Clicks from any other element are ignored.
        if (sender is not FrameworkElement { DataContext: GutachtenMetallZeile zeile }) return;
        _stueck.Metalle.Remove(zeile.Modell);
        ZeilenAufbauen();
        Markieren();
    }

    // --- Edelsteine ------------------------------------------------------------

    private void SteinNeu_Click(object sender, RoutedEventArgs e)
    {
        if (_stueck is null) return;
        // The stone starts with default values, and the user fills in its details.
        _stueck.Steine.Add(new GutachtenStein());
        ZeilenAufbauen();
        Markieren();
    }

    private void SteinEntfernen_Click(object sender, RoutedEventArgs e)
    {
        if (_stueck is null) return;
        if (sender is not FrameworkElement { DataContext: GutachtenSteinZeile zeile }) return;
        _stueck.Steine.Remove(zeile.Modell);
        ZeilenAufbauen();
        Markieren();
    }

    // --- Fotos ------------------------------------------------------------------

    /// <summary>Das Foto unter der Lupe zeigen und die Leiste darunter aufbauen.</summary>
    private void FotoZeigen()
    {
        if (_stueck is null) return;
        // All photo positions on this page use this sorted list.
        List<GutachtenFoto> fotos = GutachtenDienst.FotosSortiert(_stueck);
        // Clamps the index after a removal. For example, with three photos left and the index at
        // 3, it moves to 2; with no photos it becomes 0.
        if (_fotoIndex >= fotos.Count) _fotoIndex = Math.Max(0, fotos.Count - 1);
        GutachtenFoto? zeigen = fotos.Count > 0 ? fotos[_fotoIndex] : null;

        FotoBild.Source = Fotos.Anzeigen(zeigen?.Daten);
        FotoLeer.Visibility = zeigen is null ? Visibility.Visible : Visibility.Collapsed;
        FotoEntfernenKnopf.IsEnabled = zeigen is not null;
        // Only a photo other than the first can be made the main image.
        HauptbildKnopf.Visibility = _fotoIndex > 0 ? Visibility.Visible : Visibility.Collapsed;
        FotoUeberschrift.Text = fotos.Count == 0
            ? "Fotos"
            : _fotoIndex == 0
                ? $"Fotos ({fotos.Count}) · Hauptbild"
                : $"Fotos ({fotos.Count}) · Foto {_fotoIndex + 1}";

        // The strip is rebuilt on every call and shown only when there are at least two photos.
        FotoLeiste.Children.Clear();
        FotoLeiste.Visibility = fotos.Count > 1 ? Visibility.Visible : Visibility.Collapsed;
        for (int nr = 0; nr < fotos.Count; nr++)
        {
            // The click handler needs its own copy of the loop index. The for-loop variable is a
            // single shared variable, so every handler would otherwise see its final value.
            int gemeint = nr;
            Border rand = new()
            {
                Width = 48, Height = 48,
                Margin = new Thickness(0, 0, 6, 0),
                Cursor = Cursors.Hand,
                BorderThickness = new Thickness(nr == _fotoIndex ? 2 : 1),
                BorderBrush = (System.Windows.Media.Brush)FindResource(
                    nr == _fotoIndex ? "MessingAufHell" : "Linie"),
                CornerRadius = new CornerRadius(3),
                Child = new System.Windows.Controls.Image
                {
                    Source = Fotos.Anzeigen(fotos[nr].Daten),
                    Stretch = System.Windows.Media.Stretch.UniformToFill,
                    Margin = new Thickness(1),
                },
                ToolTip = nr == 0 ? "Hauptbild" : $"Foto {nr + 1}",
            };
            // A click selects that photo and redraws both the view and the strip.
            rand.MouseLeftButtonUp += (_, _) => { _fotoIndex = gemeint; FotoZeigen(); };
            FotoLeiste.Children.Add(rand);
        }
    }

    /// <summary>Nach einer Fotoänderung: Bild in der Stückliste und Anzeige nachziehen.</summary>
    private void FotosGeaendert()
    {
        // The piece's first photo may have changed, so its thumbnail in the piece list is
        // reloaded.
        _eintraege.FirstOrDefault(e => e.Stueck == _stueck)?.BildAktualisieren();
        FotoZeigen();
        Markieren();
    }

    /// <summary>Ein Foto an das Stück hängen und gleich zeigen. Ein Stück hat höchstens
    /// sechs Fotos.</summary>
    private bool FotoSetzen(Func<byte[]> lesen)
    {
        if (_stueck is null) return false;
        // At six photos nothing is read. Returning false makes multi-file loops stop.
        if (_stueck.Fotos.Count >= 6)
        {
            Meldung.Info("Ein Stück kann höchstens 6 Fotos haben. "
                         + "Entfernen Sie zuerst ein Foto.");
            return false;
        }
        byte[] daten;
        try
        {
            // Only the listed exception types are caught and shown as a message. Any other
            // exception propagates.
            daten = lesen();
        }
        catch (Exception ex) when (ex is IOException or NotSupportedException or InvalidOperationException
                                        or ArgumentException or UnauthorizedAccessException
                                        or System.Runtime.InteropServices.COMException)
        {
            Meldung.Fehler("Das Bild ließ sich nicht lesen.\n\n" + ex.Message);
            return false;
        }
        // Existing photos are numbered first, and the new one then takes the current count as its
        // Sortierung.
        GutachtenDienst.FotosNummerieren(_stueck);
        _stueck.Fotos.Add(new GutachtenFoto { Daten = daten, Sortierung = _stueck.Fotos.Count });
        // The view jumps to the last position, where the newly added photo is expected.
        _fotoIndex = _stueck.Fotos.Count - 1;
        FotosGeaendert();
        return true;
    }

    private void FotoVomHandy_Click(object sender, RoutedEventArgs e)
    {
        if (_stueck is null) return;
        // The phone window is labelled with the designation, or with "Stück n" when there is none.
        string bezeichnung = _stueck.Bezeichnung.Trim() != ""
            ? _stueck.Bezeichnung.Trim()
            : $"Stück {_g.Stuecke.IndexOf(_stueck) + 1}";
        // Each full image from the phone goes through FotoSetzen, so the six-photo limit and the
        // error messages apply here as well.
        new HandyFotoFenster(bezeichnung,
            voll => FotoSetzen(() => voll),
            false,
            kurz => Fotos.Gutachten(new MemoryStream(kurz)))
        { Owner = Window.GetWindow(this) }.ShowDialog();
    }

    private void FotoWaehlen_Click(object sender, RoutedEventArgs e)
    {
        OpenFileDialog dlg = new()
        {
            Title = "Fotos für das Stück wählen",
            Filter = Fotos.Filter,
            Multiselect = true,
        };
        // A cancelled dialog changes nothing.
        if (dlg.ShowDialog(Window.GetWindow(this)) != true) return;
        // The finally block resets the wait cursor even when a conversion throws.
        Mouse.OverrideCursor = Cursors.Wait;
        try
        {
            // The loop stops at the first file that fails or hits the limit, and later files are
            // skipped.
            foreach (string datei in dlg.FileNames)
                if (!FotoSetzen(() => Fotos.Gutachten(datei))) break;
        }
        finally { Mouse.OverrideCursor = null; }
    }

    /// <summary>Das gezeigte Foto ans Hauptbild schieben — das erste Foto des Stücks.</summary>
    private void Hauptbild_Click(object sender, RoutedEventArgs e)
    {
        if (_stueck is null) return;
        List<GutachtenFoto> fotos = GutachtenDienst.FotosSortiert(_stueck);
        // Nothing happens when the main image itself or an out-of-range index is shown.
        if (_fotoIndex <= 0 || _fotoIndex >= fotos.Count) return;
        GutachtenFoto foto = fotos[_fotoIndex];
        // Moves the photo to the front and renumbers all of them. For example, A, B, C with C
        // shown become C, A, B with Sortierung 0, 1, 2.
        fotos.RemoveAt(_fotoIndex);
        fotos.Insert(0, foto);
        for (int i = 0; i < fotos.Count; i++) fotos[i].Sortierung = i;
        _fotoIndex = 0;
        FotosGeaendert();
    }

    private void FotoEntfernen_Click(object sender, RoutedEventArgs e)
    {
        if (_stueck is null) return;
        List<GutachtenFoto> fotos = GutachtenDienst.FotosSortiert(_stueck);
        // An index at or past the end means there is nothing to remove.
        if (_fotoIndex >= fotos.Count) return;
        // The photo object is removed from the piece and the rest are renumbered. FotoZeigen then
        // clamps the index to the remaining photos.
        _stueck.Fotos.Remove(fotos[_fotoIndex]);
        GutachtenDienst.FotosNummerieren(_stueck);
        FotosGeaendert();
    }

    // --- Foto hereinziehen ------------------------------------------------------

    private void Foto_DragOver(object sender, DragEventArgs e)
    {
        // Copy is offered only when Fotos.Lesbar finds readable data; otherwise the drop is
        // refused.
        e.Effects = Fotos.Lesbar(e.Data, false) is not null ? DragDropEffects.Copy : DragDropEffects.None;
        e.Handled = true;
    }

    /// <summary>Gezogene Bilddateien an das Stück hängen; kommen keine Dateien, ein gezogenes
    /// Bild.</summary>
    private void Foto_Drop(object sender, DragEventArgs e)
    {
        // Dropped files are filtered by lower-case extension, and files with other extensions are
        // silently skipped.
        if (e.Data.GetDataPresent(DataFormats.FileDrop)
            && e.Data.GetData(DataFormats.FileDrop) is string[] alleDateien)
        {
            foreach (string datei in alleDateien.Where(
                         d => Fotos.Endungen.Contains(Path.GetExtension(d).ToLowerInvariant())))
                if (!FotoSetzen(() => Fotos.Gutachten(datei))) break;
            // A file drop ends here even when no file matched, so it never falls through to the
            // image branch.
            return;
        }
        // Without files, dragged image data is read as a stream and converted like a file.
        if (Fotos.Lesbar(e.Data, true) is { } lesen)
            FotoSetzen(() => Fotos.Gutachten(new MemoryStream(lesen())));
    }

    /// <summary>
    /// Strg+V: ein kopiertes Bild wird an das gewählte Stück gehängt. Hält ein Textfeld den
    /// Fokus und liegt Text in der Zwischenablage, gilt die Taste dem Textfeld.
    /// </summary>
    private void Seite_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        // Acts only in the editor with a piece selected, and only for Ctrl alone, so Ctrl+Shift+V
        // is not handled.
        if (!_bearbeiten || _stueck is null || e.Key != Key.V
            || Keyboard.Modifiers != ModifierKeys.Control) return;
        // With a text box focused and text in the clipboard, the keystroke is left to the text
        // box.
        if (Keyboard.FocusedElement is TextBox && System.Windows.Clipboard.ContainsText()) return;
        if (Fotos.Lesbar(System.Windows.Clipboard.GetDataObject(), true) is not { } lesen) return;
        // The key is marked handled only when an image was found, so otherwise it passes on
        // unchanged.
        e.Handled = true;
        FotoSetzen(() => Fotos.Gutachten(new MemoryStream(lesen())));
    }

    // --- Kunde, Kurse, Text ------------------------------------------------------

    private void Kunde_Click(object sender, RoutedEventArgs e)
    {
        Kunde? k = Dialoge.Kunde(this);
        if (k is not null) KundeUebernehmen(k);
    }

    private void NeuerKunde_Click(object sender, RoutedEventArgs e)
    {
        string namensteil = NameFeld.Text.Trim();
        // The typed name pre-fills the new-customer dialog, and an empty name passes null.
        Kunde? k = Dialoge.NeuerKunde(this, namensteil != "" ? namensteil : null);
        if (k is not null) KundeUebernehmen(k);
    }

    private void KundeUebernehmen(Kunde k)
    {
        // KundeSetzen puts the customer into _g. The fields are then filled under _laedt so that
        // Kopf_Changed does not re-read the whole head.
        GutachtenDienst.KundeSetzen(_g, k);
        _laedt = true;
        NameFeld.Text = _g.Name;
        AnschriftFeld.Text = _g.Anschrift;
        _laedt = false;
        Markieren();
    }

    /// <summary>Die aktuellen Kurse aus den Einstellungen übernehmen.</summary>
    private void KurseHolen_Click(object sender, RoutedEventArgs e)
    {
        // A fresh appraisal from the service serves only as the source of current rates and their
        // timestamp. It is neither shown nor saved.
        Gutachten kurse = _dienst.Neu();
        // The fields are written quietly and then read back into _g all at once by
        // KopfUebernehmen.
        _laedt = true;
        KursGoldFeld.Text = Zahl(kurse.KursGold);
        KursSilberFeld.Text = Zahl(kurse.KursSilber);
        KursPlatinFeld.Text = Zahl(kurse.KursPlatin);
        KursPalladiumFeld.Text = Zahl(kurse.KursPalladium);
        _laedt = false;
        // The timestamp has no field of its own, so it is copied directly.
        _g.KurseStand = kurse.KurseStand;
        KopfUebernehmen();
        Markieren();
    }

    private void Standardtext_Click(object sender, RoutedEventArgs e)
    {
        // Replaces any existing closing text without asking.
        SchlusstextFeld.Text =
            "Die Bewertung erfolgte nach bestem Wissen anhand einer Sichtprüfung der vorgelegten "
            + "Stücke, ohne die Fassungen zu öffnen. Gewichte gefasster Edelsteine sind aus den "
            + "Maßen geschätzt. Der Edelmetallwert beruht auf den Edelmetallkursen am Stichtag.\n"
            + "Das Gutachten gilt nur für die beschriebenen und abgebildeten Stücke und nur zum "
            + "Stichtag. Es ist für den Auftraggeber und den genannten Zweck bestimmt; eine "
            + "Weitergabe an Dritte bedarf der Zustimmung des Gutachters. Für Eigenschaften, die "
            + "ohne Demontage oder Laboruntersuchung nicht erkennbar sind (z. B. Behandlungen von "
            + "Edelsteinen), wird keine Haftung übernommen.";
    }

    // --- Speichern, Löschen, Berichte ---------------------------------------------

    /// <summary>Das Gutachten schreiben und die Seite wieder einlesen — das gewählte Stück und
    /// das gezeigte Foto bleiben dabei gewählt.</summary>
    private bool Speichern()
    {
        // The head is copied first, so the latest field values are saved even if no change event
        // ran.
        KopfUebernehmen();
        // App.Gesperrt is consulted only for appraisals not yet stored. Returning false counts as
        // a failed save for the callers.
        if (_g.Id == 0 && App.Gesperrt()) return false;
        int nr;
        // Only InvalidOperationException is shown in the error band; other exceptions propagate.
        // The returned value is the id used to reload.
        try { nr = _dienst.Speichern(_g); }
        catch (InvalidOperationException ex) { FehlerZeigen(ex.Message); return false; }
        // Positions are remembered because the reload creates new model objects. A piece not found
        // gives -1, which Math.Max turns into 0.
        int ausgewaehlt = _stueck is null ? 0 : Math.Max(0, _g.Stuecke.IndexOf(_stueck));
        int gemerkt = _fotoIndex;
        // Anzeigen selects the first piece and the main image, so both are restored below.
        Anzeigen(_dienst.Laden(nr));
        if (ausgewaehlt < _g.Stuecke.Count) StueckWaehlen(_g.Stuecke[ausgewaehlt]);
        // FotoZeigen clamps the remembered index if the photo list has become shorter.
        _fotoIndex = gemerkt;
        FotoZeigen();
        _geaendert = false;
        // The overview is refreshed so its totals and numbers match what was stored.
        UebersichtLaden();
        return true;
    }

    private void Speichern_Click(object sender, RoutedEventArgs e) => Speichern();

    private bool DarfWechseln()
    {
        if (!_geaendert) return true;
        bool? antwort = Meldung.SpeichernFrage();
        // True saves, and a failed save keeps the page. False discards. Null cancels the change.
        return antwort == true ? Speichern() : antwort == false ? Verwerfen() : false;
    }

    /// <summary>Ungesicherte Änderungen verwerfen.</summary>
    private bool Verwerfen()
    {
        // Only the flag is cleared. The edited appraisal stays in _g until the next Anzeigen
        // replaces it.
        _geaendert = false;
        return true;
    }

    /// <summary>
    /// In overview mode the page can always be left without a question.
    /// </summary>
    public bool DarfVerlassen() => !_bearbeiten || DarfWechseln();

    private void FehlerZeigen(string text)
    {
        FehlerText.Text = text;
        FehlerBand.Visibility = Visibility.Visible;
    }

    private void Kopie_Click(object sender, RoutedEventArgs e)
    {
        // Only stored appraisals can be copied, and unsaved changes are settled first.
        if (_g.Id == 0 || !DarfWechseln()) return;
        // The copy is built from freshly loaded stored data. The appraisal in memory is used only
        // if loading returns null.
        Gutachten kopie = _dienst.Kopie(_dienst.Laden(_g.Id) ?? _g);
        Anzeigen(kopie);
        // The copy exists only in memory, so it is marked unsaved and leaving the page asks first.
        _geaendert = true;
        Meldung.Info("Die Stücke sind mit Fotos übernommen, Datum und Edelmetallkurse sind von heute. "
                     + "Prüfen Sie die Werte der Edelsteine und den Herstellungsaufwand und speichern "
                     + "Sie das neue Gutachten.");
    }

    private void Loeschen_Click(object sender, RoutedEventArgs e)
    {
        if (_g.Id == 0) return;
        if (!Meldung.Frage($"Das Gutachten {_g.Nummer} für {_g.Name} wirklich löschen? "
                           + "Fotos und Angaben gehen dabei verloren."))
            return;
        // After deleting, a blank appraisal is shown and the page returns to the overview.
        _dienst.Loeschen(_g.Id);
        _geaendert = false;
        UebersichtLaden();
        Anzeigen(_dienst.Neu());
        Modus(false);
    }

    private string? Pdf(bool fuerEmail = false)
    {
        // Every PDF first saves the appraisal. A failed save yields null and no file.
        if (!Speichern()) return null;
        // The email flag is passed through to the output. The result is used as the PDF path.
        try { return App.Ausgabe.GutachtenPdf(_g, fuerEmail); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidOperationException)
        {
            FehlerZeigen("Das PDF konnte nicht erstellt werden: " + ex.Message);
            return null;
        }
    }

    private void Vorschau_Click(object sender, RoutedEventArgs e)
    {
        Mouse.OverrideCursor = Cursors.Wait;
        string? pdf;
        try { pdf = Pdf(); }
        finally { Mouse.OverrideCursor = null; }
        // The preview opens only when a PDF path came back.
        if (pdf is not null) PdfFenster.Zeigen(pdf, this);
    }

    private void Email_Click(object sender, RoutedEventArgs e)
    {
        string? pdf = Pdf(fuerEmail: true);
        if (pdf is null) return;
        Firma firma = App.Db.HoleFirma();
        // Without a linked customer, a generic greeting and an empty recipient are used.
        Kunde? kunde = _g.KundeId is { } id ? App.Db.Kunden.Find(id) : null;
        // Without a linked customer, the greeting falls back to "Guten Tag,".
        string anrede = kunde is not null ? BelegDienst.Briefanrede(kunde) : "Guten Tag,";
        bool du = kunde?.Duzt ?? false;
        string betreff = Gruss.Du("Wertgutachten " + _g.Nummer + (firma.Name != "" ? " – " + firma.Name : ""), du);
        string text = anrede + "\n\n" + Gruss.Du("im Anhang finden Sie das Wertgutachten " + _g.Nummer + " als PDF-Datei.", du)
                      + Gruss.Schlusssatz(firma, du) + Gruss.Email(firma, du);
        try
        {
            // The settings decide between the built-in mail dialog and handing the message to
            // EmailUebergabe.
            if (App.Db.HoleEinstellungen().DirektVersand)
                new MailDialog(kunde?.Email ?? "", betreff, text, [pdf], null)
                { Owner = Window.GetWindow(this) }.ShowDialog();
            else
                EmailUebergabe.Senden(kunde?.Email ?? "", betreff, text, pdf);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidOperationException
                                        or System.ComponentModel.Win32Exception)
        {
            FehlerZeigen("Die E-Mail konnte nicht vorbereitet werden: " + ex.Message);
        }
    }
}
