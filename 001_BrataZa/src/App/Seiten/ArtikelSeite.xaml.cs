/*
 * Edits one article at a time next to a searchable list, with a live price preview, sales figures,
 * a label designer and a photo strip. Every input change schedules Vorschau, which builds a
 * throwaway Artikel from the raw field texts, computes prices and feeds the label preview; the
 * real _artikel only changes through bindings, AlleFelderUebernehmen and Speichern. The list, the
 * form and the shared database context App.Db are kept in step by calling Laden and then Anzeigen
 * after every save or bulk action. The flags _auswahlWirdGesetzt and _etikettWirdGesetzt mark
 * changes made by code so the matching event handlers ignore them. Leaving the article (list
 * click, new, delete, navigation) goes through DarfVerlassen, which asks the user to save or
 * discard.
 */
using System.Globalization;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using Microsoft.EntityFrameworkCore;
using BrataZa.App;
using BrataZa.Core.Dienste;
using BrataZa.Core.Druck;
using BrataZa.Core.Modelle;
using static BrataZa.Core.Dienste.ArtikelFotoHilfe;

namespace BrataZa.App.Seiten;

public partial class ArtikelSeite : UserControl, IVerlassbar
{
    /// <summary>
    /// German culture for parsing and formatting, so "1.234,50" reads as 1234.50 regardless of the
    /// system culture.
    /// </summary>
    private static readonly CultureInfo De = CultureInfo.GetCultureInfo("de-DE");
    /// <summary>
    /// Both the service and the settings are created once per page; the settings snapshot is not
    /// reread, while several methods call App.Db.HoleEinstellungen() again for current values.
    /// </summary>
    private readonly StammdatenDienst _dienst = new(App.Db);
    private readonly Einstellungen _einstellungen = App.Db.HoleEinstellungen();
    /// <summary>
    /// The article shown in the form; replaced by Anzeigen and edited through the form's bindings.
    /// </summary>
    private Artikel _artikel = new();
    /// <summary>
    /// Set while Laden or other code changes the list selection, so Liste_SelectionChanged does not
    /// treat it as a user click.
    /// </summary>
    private bool _auswahlWirdGesetzt;

    /// <summary>
    /// One entry of the supplier filter; a null Id is the "all suppliers" entry.
    /// </summary>
    private sealed record LieferantWahl(int? Id, string Name);
    /// <summary>
    /// Static, so the chosen sales period carries over to the next article and to later instances
    /// of the page.
    /// </summary>
    private static int _verkaufZeitraum = 1;   // 0=Monat 1=Jahr 2=Vorjahr 3=Ganze Zeit

    // Der Preis aus Lieferanten-Preislisten ist sowohl als Einkaufs- wie als Verkaufspreis
    // ein Erfahrungswert und kann veraltet sein. Deshalb stehen die Hinweise an den Preisfeldern
    // und auf dem Ausdruck.
    public const string TagespreisHinweis =
        "Preise aus Lieferanten-Preislisten können veraltet sein. Bitte erfragen Sie vor dem Angebot oder Verkauf den aktuellen Tagespreis beim Lieferanten.";

    /// <summary>
    /// Wiring order matters: handlers are attached before Laden and Anzeigen fill the fields, so
    /// the first display already runs the preview.
    /// </summary>
    public ArtikelSeite()
    {
        InitializeComponent();
        PreviewKeyDown += Seite_PreviewKeyDown;

        // A stored list share is applied only between 0.15 and 0.85; for example 0.4 gives the
        // list 0.4* and the form 0.6*, while 0.9 is ignored and the XAML widths stay.
        if (Spaltenbreiten.Wert("Artikel.Liste") is { } breite and > 0.15 and < 0.85)
        {
            ListenSpalte.Width = new GridLength(breite, GridUnitType.Star);
            MaskenSpalte.Width = new GridLength(1 - breite, GridUnitType.Star);
        }

        MwStAuswahl.ItemsSource = Auswahllisten.MwStSaetze;
        LieferantAuswahl.ItemsSource = _dienst.Lieferanten().Select(l => l.Anzeigename).ToList();
        LieferantFilterLaden();
        EinheitAuswahl.ItemsSource = new[] { "Stk", "Std", "Min", "pauschal", "m", "lfm", "m²", "m³", "l", "kg", "t", "g", "ct", "Paar", "Pak", "Gebinde" };

        // Änderungen an den Eingaben wirken sich sofort auf die Vorschau aus.
        foreach (var eingabe in new[] { PreisFeld, FaktorFeld, EkFeld, GkAufschlagFeld,
                                        GoldFeld, SilberFeld, PlatinFeld, PalladiumFeld,
                                        BezeichnungFeld, NummerFeld, KaratFeld, KaratPreisFeld })
            eingabe.TextChanged += (_, _) => VorschauSpaeter();
        // Karat und Karatpreis von Hand ergeben den Einkaufspreis.
        KaratFeld.TextChanged += (_, _) => SteinEinkaufSetzen(KaratFeld);
        // The Endkunde feature writes FaktorFeld itself while the Endkunde field has focus; this
        // focus check keeps that programmatic write from clearing the wish.
        FaktorFeld.TextChanged += (_, _) => {
            // Wer den Faktor von Hand ändert, gibt die Steuerung vom Endkundenpreis ab.
            if (FaktorFeld.IsKeyboardFocusWithin) _endkundeWunsch = null;
        };
        // Debounce for the end-customer price: each keystroke restarts the 500 ms timer, so the
        // factor is only recalculated after typing pauses.
        _endkundeTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(500) };
        _endkundeTimer.Tick += (_, _) => {
            _endkundeTimer.Stop();
            // If the user has already left the field, LostFocus has handled it, so the tick does
            // nothing.
            if (EndkundeFeld.IsKeyboardFocusWithin) EndkundeUebernehmen(beimTippen: true);
        };
        EndkundeFeld.TextChanged += (_, _) => {
            if (EndkundeFeld.IsKeyboardFocusWithin) {
                _endkundeTimer.Stop();
                _endkundeTimer.Start();
            }
        };
        KaratPreisFeld.TextChanged += (_, _) => SteinEinkaufSetzen(KaratPreisFeld);

        KlappenVorbereiten();
        GoldLegierung.ItemsSource = Legierungen.Gold;
        SilberLegierung.ItemsSource = Legierungen.Silber;
        PlatinLegierung.ItemsSource = Legierungen.Platin;
        PalladiumLegierung.ItemsSource = Legierungen.Palladium;
        foreach (var box in new[] { GoldLegierung, SilberLegierung, PlatinLegierung, PalladiumLegierung })
            box.SelectionChanged += (_, _) => VorschauSpaeter();
        MwStAuswahl.SelectionChanged += (_, _) => VorschauSpaeter();
        // The Warengruppe box is editable; its inner text box raises TextChanged, which is caught
        // here as a routed event.
        WarengruppeAuswahl.AddHandler(TextBoxBase.TextChangedEvent, new TextChangedEventHandler((_, _) => VorschauSpaeter()));

        RundungHinweis.Text = _einstellungen.EndkundenpreisAufrunden
            ? "Der Bruttopreis wird auf volle Euro aufgerundet (änderbar in den Einstellungen)."
            : "Der Bruttopreis wird nicht gerundet.";

        BestandSpalte.Visibility = _einstellungen.LagerAktiv ? Visibility.Visible : Visibility.Collapsed;
        Laden();
        Anzeigen(_dienst.NeuerArtikel());
        Loaded += (_, _) => Filter.Focus();
    }

    /// <summary>
    /// Rebuilds the list from the current filters and reselects auswahlId if it is among the
    /// results; otherwise no row is selected.
    /// </summary>
    private void Laden(int? auswahlId = null)
    {
        // Neu auszuzeichnende (Höherkalkulation) melden sich unabhängig von Suche und Filter.
        MenueEtikettenDrucken.Visibility = App.Db.HoleEinstellungen().GoldschmiedeAktiv ? Visibility.Visible : Visibility.Collapsed;
        // The under-priced articles are fetched on every reload, independent of search text and
        // filters, to drive the "Neu auszuzeichnen" toggle and the warning mark on each row.
        var warnung = new AuszeichnungDienst(App.Db).ZuGuenstig();
        var warnIds = warnung.Select(v => v.Artikel.Id).ToHashSet();
        if (warnIds.Count == 0) NurNeuAuszeichnen.IsChecked = false;   // sonst bliebe der Filter ohne Treffer
        NurNeuAuszeichnen.Visibility = warnIds.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
        NurNeuAuszeichnen.Content = $"Neu auszuzeichnen ({warnIds.Count:N0})";

        // With the toggle on, the list shows exactly the warned articles and ignores search text,
        // inactive and supplier filters.
        var artikel = NurNeuAuszeichnen.IsChecked == true
            ? warnung.Select(v => v.Artikel).ToList()
            : _dienst.SucheArtikel(Filter.Text, InaktiveAnzeigen.IsChecked == true,
                (LieferantFilter.SelectedItem as LieferantWahl)?.Id);
        // Each row carries the gross end-customer price computed now, so list prices follow
        // current rates and settings.
        var ergebnis = artikel
            .Select(a => new ArtikelZeile(a, PreisRechner.EndkundenpreisBrutto(a, _einstellungen), warnIds.Contains(a.Id)))
            .ToList();

        // Karat columns appear only when at least one listed article has a karat value.
        var karatVorhanden = ergebnis.Any(z => z.Artikel.Karat != null);
        KaratSpalte.Visibility = KaratPreisSpalte.Visibility = karatVorhanden ? Visibility.Visible : Visibility.Collapsed;
        _auswahlWirdGesetzt = true;
        Liste.ItemsSource = ergebnis;
        Liste.SelectedItem = auswahlId is { } id ? ergebnis.FirstOrDefault(z => z.Artikel.Id == id) : null;
        _auswahlWirdGesetzt = false;
        // Exactly 500 hits is read as the search limit being reached and asks for a narrower
        // search.
        Anzahl.Text = ergebnis.Count switch {
            0 => "Keine Artikel gefunden.",
            1 => "1 Artikel",
            500 => "Die ersten 500 Artikel – bitte Suche verfeinern.",
            var n => $"{n:N0} Artikel"
        };
        // The group names are reloaded too, so groups created while saving show up in the
        // dropdown.
        WarengruppeAuswahl.ItemsSource = App.Db.Warengruppen.OrderBy(w => w.Name).Select(w => w.Name).ToList();
    }

    /// Zeigt nur die als neu auszuzeichnend gemeldeten Artikel (Sprung aus der Warn-Meldung).
    public void NeuAuszuzeichnendeZeigen()
    {
        NurNeuAuszeichnen.IsChecked = true;
        Laden();
        // After switching to the filter, the first warned article is opened straight away.
        if (Liste.Items.Count > 0 && Liste.Items[0] is ArtikelZeile erster) Auswaehlen(erster.Artikel.Id);
    }

    /// <summary>
    /// Opens the article with the given Id, switching on inactive articles first so it appears in
    /// the list; an unknown Id does nothing.
    /// </summary>
    public void Auswaehlen(int id)
    {
        var artikel = App.Db.Artikel.Include(x => x.Warengruppe).FirstOrDefault(x => x.Id == id);
        if (artikel is null) return;
        if (!artikel.Aktiv) InaktiveAnzeigen.IsChecked = true;
        Laden(id);
        Anzeigen(artikel);
    }

    // ------------------------------------------------------------ Anzeigen

    private void KatalogHinweisZeigen(Artikel a)
    {
        // The band is shown only when the article's import run has a Quelle starting with
        // "Katalog"; without an import run or with another source it stays hidden.
        var lauf = a.ImportLaufId is { } id ? App.Db.ImportLaeufe.AsNoTracking().FirstOrDefault(l => l.Id == id) : null;
        bool vomKatalog = lauf != null && lauf.Quelle.StartsWith("Katalog", StringComparison.Ordinal);
        KatalogBand.Visibility = vomKatalog ? Visibility.Visible : Visibility.Collapsed;
        if (vomKatalog)
            KatalogText.Text = $"Übernommen aus der Preisliste{(a.Lieferant != "" ? " von " + a.Lieferant : "")} am {lauf!.Zeitpunkt:dd.MM.yyyy}. {TagespreisHinweis}";
    }

    /// <summary>
    /// Shows an article in the form and resets all derived parts: metal and stone sections, stock,
    /// photos, sales, the frozen state, labels and preview.
    /// </summary>
    private void Anzeigen(Artikel a)
    {
        _artikel = a;
        _endkundeWunsch = null;
        // Setting null first forces WPF to re-evaluate every binding, because assigning the same
        // object again would not refresh fields the code has overwritten.
        Maske.DataContext = null;    // Bindungen neu aufbauen, auch wenn derselbe Artikel wieder angezeigt wird
        Maske.DataContext = a;
        // Edelmetall und Stein zeigen, wenn die Goldschmiede-Funktionen an sind oder der Artikel Werte dafür hat.
        var goldschmied = App.Db.HoleEinstellungen().GoldschmiedeAktiv;
        // Sections for metal and stone stay visible for articles that carry such values even when
        // the goldsmith features are off, so existing data is never hidden.
        MetallBereich.Visibility = goldschmied || PreisRechner.HatEdelmetall(a) ? Visibility.Visible : Visibility.Collapsed;
        SteinBereich.Visibility = goldschmied || a.Karat != null || a.PreisJeKarat != null ? Visibility.Visible : Visibility.Collapsed;
        WarengruppeAuswahl.Text = a.Warengruppe?.Name ?? "";
        LagerZeigen(a);
        FotoZeigen();
        VerkaufZeigen();
        // The GK price field is not bound; it is filled from the article here and read back in
        // Speichern.
        PreisFeld.Text = GkFeldText(a);
        EinfrierenHaken.IsChecked = a.PreisEingefroren;
        EinfrierenZeigen();
        KatalogHinweisZeigen(a);
        // An Id of 0 marks an article not yet saved; copy is only possible for saved ones.
        MaskeTitel.Text = a.Id == 0 ? "Neuer Artikel" : a.Bezeichnung;
        KopierenKnopf.IsEnabled = a.Id != 0;
        FehlerZeigen([]);
        EtikettAufbauen();
        Vorschau();
    }

    // --------------------------------------------------------- Umsatz mit diesem Artikel

    private void VerkaufZeigen()
    {
        // Unsaved articles have no sales, so the card is hidden.
        if (_artikel.Id == 0) { VerkaufKarte.Visibility = Visibility.Collapsed; return; }
        VerkaufKarte.Visibility = Visibility.Visible;

        // Die Voreinstellung aus dem Zeitraum-Menü. Umgestellt wird in VerkaufZeitraum_Changed.
        if (VerkaufZeitraum.SelectedIndex != _verkaufZeitraum) { VerkaufZeitraum.SelectedIndex = _verkaufZeitraum; return; }

        // Each period is paired with a comparison one year earlier: "monat" is the first of this
        // month up to today against the same days last year, the default is the year to date
        // against the same span of last year, "vorjahr" is last year against the year before, and
        // "alle" has no comparison.
        var heute = DateOnly.FromDateTime(DateTime.Today);
        var monatsanfang = new DateOnly(heute.Year, heute.Month, 1);

        // Zeitraum und Vergleichszeitraum aus der Auswahl.
        var (von, bis, vgVon, vgBis, vergleich) = ((VerkaufZeitraum.SelectedItem as ComboBoxItem)?.Tag as string) switch {
            "monat" => (monatsanfang, heute, monatsanfang.AddYears(-1), heute.AddYears(-1), "im selben Zeitraum letztes Jahr"),
            "vorjahr" => (new DateOnly(heute.Year - 1, 1, 1), new DateOnly(heute.Year - 1, 12, 31), new DateOnly(heute.Year - 2, 1, 1), new DateOnly(heute.Year - 2, 12, 31), $"im Jahr {heute.Year - 2}"),
            "alle" => (DateOnly.MinValue, DateOnly.MaxValue, DateOnly.MinValue, DateOnly.MinValue, ""),
            _ => (new DateOnly(heute.Year, 1, 1), heute, new DateOnly(heute.Year - 1, 1, 1), heute.AddYears(-1), "im selben Zeitraum letztes Jahr"),
        };
        var auswertung = new AuswertungDienst(App.Db);
        var kasten = auswertung.ArtikelVerkauf(_artikel.Id, von, bis);
        // Falls back to the article's own unit when the sales data report none.
        var einheit = kasten.Einheit != "" ? kasten.Einheit : _artikel.Einheit;
        VerkaufMenge.Text = $"{kasten.Menge.ToString("#,##0.##", De)} {einheit}";
        VerkaufUmsatz.Text = $"{kasten.Netto.ToString("N2", De)} €";
        VerkaufRechnungen.Text = kasten.Anzahl.ToString(De);
        // An empty comparison text marks the "alle" period, which skips the second query.
        if (vergleich == "") { VerkaufVergleich.Text = ""; return; }
        var vorher = auswertung.ArtikelVerkauf(_artikel.Id, vgVon, vgBis);
        VerkaufVergleich.Text = $"Zum Vergleich {vergleich}: {vorher.Menge.ToString("#,##0.##", De)} {einheit}, {vorher.Netto.ToString("N2", De)} €";
    }

    private void VerkaufZeitraum_Changed(object sender, SelectionChangedEventArgs e)
    {
        // An index of -1 appears while the selection is cleared; it is not stored.
        if (VerkaufZeitraum.SelectedIndex < 0) return;
        _verkaufZeitraum = VerkaufZeitraum.SelectedIndex;  // für den nächsten Artikel merken
        VerkaufZeigen();
    }

    /// <summary>
    /// Locks price, metal and stone inputs while the freeze box is ticked and explains the state;
    /// the explanation differs between an already frozen article and one that will be frozen on
    /// saving.
    /// </summary>
    private void EinfrierenZeigen()
    {
        var ein = EinfrierenHaken.IsChecked == true;
        PreisFelder.IsEnabled = MetallBereich.IsEnabled = SteinBereich.IsEnabled = !ein;
        EinfrierenText.Text = ein
            ? (_artikel.PreisEingefroren && _artikel.EingefrorenerEndkundenpreis is { } f
                ? $"Eingefroren am {_artikel.EingefrorenAm:dd.MM.yyyy} zu {f:N2} € brutto. Zum Ändern des Preises den Haken entfernen."
                : "Wird beim Speichern zum angezeigten Endkundenpreis eingefroren.")
            : "Für ausgezeichnete Stücke: Der Preis bleibt dann, auch wenn sich Kurse oder Einkaufspreise ändern.";

        // Ausgezeichnete Stücke mit verändertem Kurs- oder Einkaufspreis erkennen.
        var vergleich = ein ? new AuszeichnungDienst(App.Db).Vergleichen(_artikel) : null;
        // The comparison with today's price is only made for ticked articles; the row shows when
        // the difference is nonzero.
        AuszeichnenZeile.Visibility = vergleich is not null && vergleich.Differenz != 0 ? Visibility.Visible : Visibility.Collapsed;
        if (vergleich is null) return;

        // Signed format, so for example a difference of 12.5 is shown as "+12,50" and a drop as
        // "-12,50".
        var diff = vergleich.Differenz.ToString("+#,##0.00;-#,##0.00", De);
        var mitDrucker = App.Db.HoleEinstellungen().EtikettenNutzbar;
        AuszeichnenDruckKnopf.Visibility = mitDrucker ? Visibility.Visible : Visibility.Collapsed;
        AuszeichnenText.Text = !vergleich.ZuGuenstig
            ? $"Nach heutigem Preis {vergleich.Aktuell:N2} € ({diff} €)."
            : mitDrucker
                ? $"⚠ Heute kostet das Stück {vergleich.Aktuell:N2} € ({diff} €). Klicken Sie „Neuen Preis übernehmen und Etikett drucken“ und tauschen Sie das Etikett am Stück aus."
                : $"⚠ Heute kostet das Stück {vergleich.Aktuell:N2} € ({diff} €). Klicken Sie „Neu auszeichnen“ und ändern Sie danach das Preisschild am Stück.";
        // A price that is now too low opens the price section and colours the text with the error
        // brush; otherwise the default colour is restored.
        if (vergleich.ZuGuenstig) KlappePreise.IsExpanded = true;
        if (vergleich.ZuGuenstig) AuszeichnenText.Foreground = (Brush)FindResource("Fehler");
        else AuszeichnenText.ClearValue(TextBlock.ForegroundProperty);
    }

    private void NeuAuszeichnen_Click(object sender, RoutedEventArgs e) => NeuAuszeichnen(drucken: false);
    private void NeuAuszeichnenDrucken_Click(object sender, RoutedEventArgs e) => NeuAuszeichnen(drucken: true);

    /// <summary>
    /// Saves pending edits first (a failed save aborts), sets the frozen price to today's value
    /// through the service and reloads; with drucken it also opens the label section and prints
    /// right away.
    /// </summary>
    private void NeuAuszeichnen(bool drucken)
    {
        if (HatAenderungen() && !Speichern()) return;
        // A return of 0 means the service renewed nothing, so the form is left as it is.
        if (new AuszeichnungDienst(App.Db).NeuAuszeichnen([_artikel]) == 0) return;
        // Kept in a local because Laden and Anzeigen run before the message uses its new frozen
        // price.
        var artikel = _artikel;
        Laden(artikel.Id);
        Anzeigen(artikel);
        Anzahl.Text = $"Neu ausgezeichnet zu {artikel.EingefrorenerEndkundenpreis:N2} €. " + Anzahl.Text;
        if (drucken && EtikettBereich.Visibility == Visibility.Visible)
        {
            EtikettBereich.IsExpanded = true;
            // alle: true refills every label field, including one with focus, so the print uses
            // the new price.
            EtikettAktualisieren(alle: true);
            EtikettDrucken_Click(this, new RoutedEventArgs());
            EtikettBereich.BringIntoView();
        }
    }

    private void EinfrierenHaken_Click(object sender, RoutedEventArgs e)
    {
        EinfrierenZeigen();
        Vorschau();
    }

    /// <summary>
    /// Converts a weight field and its alloy choice into fine metal grams and writes the note
    /// beside the field; an empty or unreadable weight counts as 0 and a missing alloy gives 0 fine
    /// metal.
    /// </summary>
    private static decimal Fein(TextBox gewicht, ComboBox legierung, TextBlock anzeige, string name)
    {
        var g = Zahl(gewicht) ?? 0m;
        var fein = legierung.SelectedValue is int haltigkeit ? Legierungen.Feinmetall(g, haltigkeit) : 0m;
        anzeige.Text = g > 0 ? fein.ToString("0.###", De) + " g " + name : "";
        return fein;
    }

    /// <summary>Ohne Edelmetall bestimmt der Steinpreis den Einkaufspreis. Gesetzt wird er nur,
    /// wenn Karat oder Karatpreis gerade von Hand eingegeben werden.</summary>
    private void SteinEinkaufSetzen(TextBox feld)
    {
        // Only typing in the karat fields sets the purchase price, so loading an article never
        // overwrites a stored purchase price; with precious metal the stone value is only shown,
        // not copied.
        if (!feld.IsKeyboardFocusWithin || MitEdelmetall()) return;
        if (Edelstein.Einkaufspreis(Zahl(KaratFeld), Zahl(KaratPreisFeld)) is { } ek)
            EkFeld.Text = ek.ToString("N2", De);
    }

    /// <summary>
    /// True when any of the four metal weight fields holds a positive number.
    /// </summary>
    private bool MitEdelmetall() => (new[] { GoldFeld, SilberFeld, PlatinFeld, PalladiumFeld })
        .Any(f => Zahl(f) is { } g && g > 0);

    /// <summary>
    /// Puts a short summary after the section title, for example "Edelmetall   ·   3,2 g Gold 585";
    /// an empty summary leaves just the title.
    /// </summary>
    private static void Kopf(Expander klappe, string titel, string kurz)
        => klappe.Header = kurz == "" ? titel : titel + "   ·   " + kurz;

    /// <summary>Öffnet nur die genannten Abschnitte und schließt die übrigen.</summary>
    internal void BereicheZeigen(params Expander[] offen)
    {
        // Every expander in the form is opened or closed; those not passed in are closed.
        foreach (var klappe in Maske.Children.OfType<Expander>())
            klappe.IsExpanded = offen.Contains(klappe);
        // Forces layout now so a caller can scroll to an opened section immediately.
        Maske.UpdateLayout();
    }

    /// <summary>Bevorzugt die gemerkte Einklappung; ohne Merker sind Artikel und Preise offen.</summary>
    private void KlappenVorbereiten()
    {
        foreach (var klappe in Maske.Children.OfType<Expander>())
        {
            var schluessel = "Artikel.Klappe." + klappe.Name;
            // A stored value above 0 means open; with nothing stored only the Artikel and Preise
            // sections start open. Each later expand or collapse is stored as 1 or 0 under the
            // expander's name.
            klappe.IsExpanded = Spaltenbreiten.Wert(schluessel) is { } offen
                ? offen > 0 : (klappe == KlappeArtikel || klappe == KlappePreise);
            klappe.Expanded += (_, _) => Spaltenbreiten.WertMerken(schluessel, 1);
            klappe.Collapsed += (_, _) => Spaltenbreiten.WertMerken(schluessel, 0);
        }
    }

    /// <summary>Nach dem Tippen erscheint die Preisvorschau erst, wenn die Oberfläche Zeit hat.</summary>
    private void VorschauSpaeter()
        => Dispatcher.BeginInvoke(new Action(Vorschau), DispatcherPriority.Background);

    /// <summary>
    /// Computes every derived price from the raw field texts without touching _artikel, updates
    /// hints, headers and the preview panel, and hands the probe article to the end-customer
    /// control and the label preview.
    /// </summary>
    private void Vorschau()
    {
        // Warengruppe mit dem Namen aus dem Eingabefeld nachschlagen; der Vergleich ohne
        // Groß-/Kleinschreibung läuft im Speicher.
        var wgName = WarengruppeAuswahl.Text.Trim();
        // An empty name means no group; the lookup loads all groups and compares names ignoring
        // case, so "Ringe" matches "ringe".
        var warengruppe = wgName == ""
            ? null
            : App.Db.Warengruppen.AsEnumerable()
                .FirstOrDefault(w => string.Equals(w.Name, wgName, StringComparison.OrdinalIgnoreCase));
        var ek = Zahl(EkFeld);
        // Probeartikel immer neu aufbauen: niemals den echten _artikel anfassen.
        var art = new Artikel {
            Kalkulationsfaktor = Zahl(FaktorFeld) is > 0 and var f ? f : null,
            GkAufschlag = Zahl(GkAufschlagFeld) is >= 0 and var g ? g : null,
            MwStSatz = MwStAuswahl.SelectedValue is decimal mw ? mw : _artikel.MwStSatz,
            Warengruppe = warengruppe,
            Einkaufspreis = ek,
            GkPreisManuell = PreisFeld.Text.Trim() != "",
            FeinGold = Fein(GoldFeld, GoldLegierung, GoldFein, "Feingold"),
            FeinSilber = Fein(SilberFeld, SilberLegierung, SilberFein, "Feinsilber"),
            FeinPlatin = Fein(PlatinFeld, PlatinLegierung, PlatinFein, "Feinplatin"),
            FeinPalladium = Fein(PalladiumFeld, PalladiumLegierung, PalladiumFein, "Feinpalladium"),
        };
        var edelmetall = PreisRechner.HatEdelmetall(art);
        var metall = edelmetall ? PreisRechner.Metallwert(art, _einstellungen) : 0m;
        var vorgabeAufschlag = PreisRechner.WirksamerGkAufschlag(art, _einstellungen);
        var handNetto = Zahl(PreisFeld);
        // The hand price counts as absent when the field is empty or when
        // PreisRechner.GkNullNebenEinkauf says so for this entry next to the purchase price.
        var ohneHandpreis = PreisFeld.Text.Trim() == "" || PreisRechner.GkNullNebenEinkauf(true, handNetto, ek);
        if (ohneHandpreis) handNetto = null;
        art.GkPreisManuell = !ohneHandpreis;
        // A GK price from the purchase price is computed only without a hand price; it already
        // includes the metal, as the hint below states.
        var gk = handNetto is null && ek is { } einkauf ? PreisRechner.GeschaeftskundenpreisAusEinkauf(einkauf, vorgabeAufschlag) : (decimal?)null;
        // Worked cases with metal worth 40: hand price 100 gives 100 without metal and GK 140; no
        // hand price and no purchase price gives 0 without metal and GK 40; a purchase-based GK
        // stays unchanged.
        var ohneMetall = handNetto ?? (gk - metall ?? 0m);
        art.PreisGeschaeftskunde = gk ?? ohneMetall + metall;
        GkName.Text = edelmetall ? "Geschäftskundenpreis netto ohne Edelmetall (€)" : "Geschäftskundenpreis netto (€)";
        GkHinweis.Text = ohneHandpreis
            ? (ek is { } handEk ? $"berechnet: Einkauf {handEk:N2} € + {vorgabeAufschlag:0.#} % = {art.PreisGeschaeftskunde:N2} € Geschäftskundenpreis" + (edelmetall ? $"\nDer Einkaufspreis enthält das Edelmetall ({metall:N2} €), es wird nicht zusätzlich gerechnet." : "") : (edelmetall ? $"leer lassen, wenn der Artikel nur aus Edelmetall besteht\n+ Edelmetall {metall:N2} € = {art.PreisGeschaeftskunde:N2} € Geschäftskundenpreis" : "eigenes Produkt: Preis hier eintragen; Zukaufteil: leer lassen und Einkaufspreis eintragen"))
            : "von Hand eingegeben – leeren, um aus dem Einkaufspreis zu rechnen" + (edelmetall ? $"\n+ Edelmetall {metall:N2} € = {art.PreisGeschaeftskunde:N2} € Geschäftskundenpreis" : "");

        // Missing rates are listed by name so the user knows which setting to fill in.
        var fehlen = PreisRechner.FehlendeKurse(art, _einstellungen);
        MetallHinweis.Text = !edelmetall ? "" : fehlen.Count > 0
            ? "Für " + string.Join(", ", fehlen) + " ist noch kein Kurs eingetragen (Einstellungen → Edelmetallkurse)."
            : $"Metallwert {metall:N2} € netto" + (_einstellungen.KurseStand is { } kurs ? $", Kurse vom {kurs:dd.MM.yyyy}." : ".");
        // The section header lists each metal with a positive weight, its grams and the chosen
        // alloy value.
        Kopf(MetallBereich, "Edelmetall", string.Join(", ",
            new (TextBox Gewicht, ComboBox Legierung, string Name)[] {
                (GoldFeld, GoldLegierung, "Gold"), (SilberFeld, SilberLegierung, "Silber"),
                (PlatinFeld, PlatinLegierung, "Platin"), (PalladiumFeld, PalladiumLegierung, "Palladium") }
                .Where(m => Zahl(m.Gewicht) is { } g && g > 0)
                .Select(m => $"{Zahl(m.Gewicht)!.Value.ToString("0.###", De)} g {m.Name} {m.Legierung.SelectedValue}")));

        var karat = Zahl(KaratFeld);
        var einkaufStein = Edelstein.Einkaufspreis(karat, Zahl(KaratPreisFeld));
        SteinErgebnisName.Text = edelmetall ? "ergibt Steinwert" : "ergibt Einkaufspreis";
        SteinErgebnis.Text = einkaufStein is { } ist ? $"= {ist:N2} €" : "";
        // The stone hint tells apart three cases: metal present (stone value not copied), purchase
        // price equal to the stone value, or a purchase price changed by hand.
        SteinHinweis.Text = einkaufStein is { } wert
            ? (edelmetall ? "Das Stück enthält auch Edelmetall. Der Steinwert wird deshalb nicht als Einkaufspreis eingetragen; rechnen Sie ihn in den Einkaufs- oder Geschäftskundenpreis ein."
                : ek == wert ? "Ist als Einkaufspreis eingetragen. Den Geschäftskundenpreis leer lassen, dann gilt Einkauf + Aufschlag."
                : "Der Einkaufspreis oben weicht davon ab, er wurde von Hand geändert.")
            : "";
        Kopf(SteinBereich, "Edelstein", Edelstein.Gewicht(karat) + (einkaufStein is { } e ? $", Einkauf {e:N2} €" : ""));

        VorschauMetall.Text = $"{metall:N2} €";
        VorschauMetallName.Visibility = VorschauMetall.Visibility = edelmetall ? Visibility.Visible : Visibility.Collapsed;
        GkAufschlagName.Text = $"Aufschlag auf Einkauf in % (leer = Standard {PreisRechner.VorgabeGkAufschlag(art, _einstellungen):0.#} %)";
        VorschauEk.Text = ek is { } einkaufspreis ? $"{einkaufspreis:N2} €" : "–";
        var faktor = PreisRechner.WirksamerFaktor(art, _einstellungen);
        var standard = PreisRechner.VorgabeFaktor(art, _einstellungen);
        // Der Haken „einfrieren“ gilt ab dem Speichern; in der Vorschau zählt er schon mit.
        if (EinfrierenHaken.IsChecked == true && _artikel.PreisEingefroren)
        {
            art.PreisEingefroren = true;
            art.EingefrorenerEndkundenpreis = _artikel.EingefrorenerEndkundenpreis;
        }
        var brutto = PreisRechner.EndkundenpreisBrutto(art, _einstellungen);
        var netto = PreisRechner.EndkundenpreisNetto(art, _einstellungen);
        VorschauBrutto.Text = $"{brutto:N2} €";
        // The field being typed in is not overwritten, so the user's entry survives each preview
        // run.
        if (!EndkundeFeld.IsKeyboardFocusWithin) EndkundeFeld.Text = brutto.ToString("N2", De);
        EndkundeFeld.IsEnabled = !art.PreisEingefroren;
        if (art.PreisEingefroren)
            EndkundeHinweis.Text = "Der Preis ist eingefroren (ausgezeichnet). Zum Ändern den Haken oben entfernen.";
        else if (_endkundeWunsch is { } wunsch && wunsch != brutto)
            EndkundeHinweis.Text = $"{wunsch:N2} € lässt sich nicht genau treffen, weil Endkundenpreise auf volle Euro aufgerundet werden (Einstellungen).";
        else if (_endkundeWunsch is not null)
            EndkundeHinweis.Text = $"Faktor {faktor:0.####} für diesen Artikel gerechnet. Wird mit „Speichern“ übernommen.";
        else
            EndkundeHinweis.Text = "eintippen oder korrigieren – der Faktor wird passend gerechnet";
        // Probeartikel mit der aktuellen Vorschau für die Steuerung vom Endkundenpreis aus.
        _vorschauProbe = art;
        VorschauGk.Text = $"{art.PreisGeschaeftskunde:N2} €";
        VorschauFaktor.Text = $"{faktor:0.0###}";
        VorschauFaktorName.Text = art.Kalkulationsfaktor != null ? "Faktor Endkunde (eigener)"
            : warengruppe?.Kalkulationsfaktor != null ? "Faktor Endkunde (Warengruppe)" : "Faktor Endkunde (Standard)";
        VorschauNetto.Text = $"{netto:N2} €";
        // Margin on net price over purchase: net 150 with purchase 100 gives 50 %; without a
        // positive purchase price a dash is shown.
        VorschauMarge.Text = ek is > 0 ? $"{(netto / ek.Value - 1) * 100:N0} %" : "–";
        FaktorName.Text = $"Kalkulationsfaktor für Endkundenpreise (leer = Standard {standard:0.0#})";
        var abweichend = PreisRechner.WeichtVomStandardAb(art, _einstellungen);
        AbweichungBand.Visibility = abweichend ? Visibility.Visible : Visibility.Collapsed;
        AbweichungText.Text = $"Eigener Faktor {faktor:0.0#}, Standard ist {standard:0.0#}" + (warengruppe?.Kalkulationsfaktor != null ? $" (Warengruppe {warengruppe.Name})." : ".");

        // Text fields and supplier data are added only now, after the prices, because the label
        // probe needs them as well.
        art.Bezeichnung = BezeichnungFeld.Text;
        art.Beschreibung = _artikel.Beschreibung;
        art.Karat = karat;
        art.Artikelnummer = NummerFeld.Text;
        art.Lieferant = _artikel.Lieferant;
        art.LieferantId = _artikel.LieferantId;
        _etikettProbe = art;

        EtikettAktualisieren();
    }

    // ------------------------------------------------------------ Etiketten

    // Layout und Eingabezeilen des Etiketts. Von Hand geänderte Felder merkt sich der Artikel,
    // die übrigen kommen aus den Artikeldaten.
    private EtikettLayout _etikettLayout = Etiketten.Faltetikett;
    private readonly List<(EtikettFeld Feld, TextBox Eingabe, Button Automatik)> _etikettZeilen = [];
    /// <summary>
    /// The probe from the last preview run; labels use it so they show unsaved prices and texts.
    /// </summary>
    private Artikel? _etikettProbe;
    /// <summary>
    /// Set while code fills label inputs, so EtikettFeldGeaendert does not store that text as an
    /// override.
    /// </summary>
    private bool _etikettWirdGesetzt;

    /// <summary>
    /// Rebuilds the layout choice, price choice and one input row per field of the article's
    /// layout; does nothing beyond hiding the section when labels are not usable.
    /// </summary>
    private void EtikettAufbauen()
    {
        var einstellungen = App.Db.HoleEinstellungen();
        EtikettBereich.Visibility = einstellungen.EtikettenNutzbar ? Visibility.Visible : Visibility.Collapsed;
        if (!einstellungen.EtikettenNutzbar) return;

        _etikettWirdGesetzt = true;
        if (EtikettAuswahl.ItemsSource == null) EtikettAuswahl.ItemsSource = Etiketten.Layouts;
        _etikettLayout = Etiketten.LayoutFuer(_artikel, einstellungen);
        EtikettAuswahl.SelectedItem = _etikettLayout;
        EtikettPreisAuswahl.SelectedIndex = Etiketten.Endkunde(_artikel, einstellungen) ? 0 : 1;
        EtikettMeldung.Text = "";

        EtikettFelder.Children.Clear();
        _etikettZeilen.Clear();
        foreach (var feld in _etikettLayout.Felder)
        {
            var zeile = new DockPanel { Margin = new Thickness(0, 2, 0, 2) };
            var name = new TextBlock { Text = feld.Name, Width = 100, VerticalAlignment = VerticalAlignment.Center };
            var knopf = new Button { Content = "↺ automatisch", Style = (Style)FindResource("KnopfLink"),
                Margin = new Thickness(6, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center,
                ToolTip = "Eigene Eingabe verwerfen, Text wieder aus den Artikeldaten nehmen." };
            var eingabe = new TextBox();
            DockPanel.SetDock(name, Dock.Left);
            DockPanel.SetDock(knopf, Dock.Right);
            zeile.Children.Add(name);
            zeile.Children.Add(knopf);
            zeile.Children.Add(eingabe);
            eingabe.TextChanged += (_, _) => EtikettFeldGeaendert(feld, eingabe.Text);
            // The button removes this field's override and refills all fields from the article
            // data.
            knopf.Click += (_, _) => { Etiketten.Ueberschreiben(_artikel, _etikettLayout, feld.Schluessel, null); EtikettAktualisieren(alle: true); };
            EtikettFelder.Children.Add(zeile);
            _etikettZeilen.Add((feld, eingabe, knopf));
        }
        _etikettWirdGesetzt = false;
    }

    /// Inhalt der Standardregel für die eingetragenen Artikelwerte.
    private Dictionary<string, string> EtikettAutomatisch()
    {
        var einstellungen = App.Db.HoleEinstellungen();
        var art = _etikettProbe ?? _artikel;
        art.EtikettPreis = _artikel.EtikettPreis;
        // A linked supplier's current display name wins over the stored text; without a link or
        // when the supplier is not found, the stored text is used.
        var lieferant = art.LieferantId is { } id ? App.Db.Kunden.Find(id)?.Anzeigename ?? art.Lieferant : art.Lieferant;
        return _etikettLayout.Automatisch(art, new EtikettKontext(einstellungen, lieferant ?? "", Etiketten.Endkunde(_artikel, einstellungen)));
    }

    /// <summary>
    /// Fills each label input with its override or its automatic text and draws the preview;
    /// without usable labels or rows it does nothing.
    /// </summary>
    private void EtikettAktualisieren(bool alle = false)
    {
        if (EtikettBereich.Visibility != Visibility.Visible || _etikettZeilen.Count == 0) return;
        var automatisch = EtikettAutomatisch();
        var ueberschrieben = Etiketten.Ueberschrieben(_artikel);
        var texte = new Dictionary<string, string>();
        _etikettWirdGesetzt = true;
        foreach (var (feld, eingabe, knopf) in _etikettZeilen)
        {
            // Overrides are stored per layout and field under "layout.field", so switching layouts
            // keeps each layout's own edits.
            var vonHand = ueberschrieben.TryGetValue(_etikettLayout.Schluessel + "." + feld.Schluessel, out var eigen);
            var automatischerText = vonHand ? eigen! : automatisch.GetValueOrDefault(feld.Schluessel, "");
            // Das Feld mit dem Cursor wird nur bei „alle“ neu gefüllt, damit das Tippen nicht gestört wird.
            if (alle || !eingabe.IsKeyboardFocusWithin) eingabe.Text = automatischerText;
            // Hidden, not collapsed, so the rows keep their alignment when no override exists.
            knopf.Visibility = vonHand ? Visibility.Visible : Visibility.Hidden;
            // The focused field contributes what the user is typing, so the preview follows each
            // keystroke.
            texte[feld.Schluessel] = eingabe.IsKeyboardFocusWithin ? eingabe.Text : automatischerText;
        }
        _etikettWirdGesetzt = false;
        EtikettVorschauZeichnen(texte);
    }

    /// <summary>
    /// Stores the user's text as an override unless it equals the automatic text, in which case any
    /// override is removed.
    /// </summary>
    private void EtikettFeldGeaendert(EtikettFeld feld, string text)
    {
        if (_etikettWirdGesetzt) return;
        var a = EtikettAutomatisch().GetValueOrDefault(feld.Schluessel, "");
        Etiketten.Ueberschreiben(_artikel, _etikettLayout, feld.Schluessel, text == a ? null : text);
        EtikettAktualisieren();
    }

    /// <summary>
    /// The texts as they stand in the inputs, overrides included, are what gets printed.
    /// </summary>
    private Dictionary<string, string> EtikettTexte() => _etikettZeilen.ToDictionary(z => z.Feld.Schluessel, z => z.Eingabe.Text);

    /// Das Logo wird zwischengemerkt, solange Layout, Logodaten und Firmenname gleich bleiben.
    private (string schluessel, byte[]? daten, string firma, Monobild? bild) _logoCache;

    private Monobild? EtikettLogo()
    {
        var einstellungen = App.Db.HoleEinstellungen();
        var daten = Etikettendruck.LogoDaten(einstellungen, _etikettLayout);
        if (_logoCache.schluessel != _etikettLayout.Schluessel || !Equals(_logoCache.daten, daten)
            || _logoCache.firma != Etiketten.NameFuer(_etikettLayout, einstellungen))
            _logoCache = (_etikettLayout.Schluessel, daten, Etiketten.NameFuer(_etikettLayout, einstellungen), Etikettendruck.Logo(einstellungen, _etikettLayout));
        return _logoCache.bild;
    }

    /// Der zu druckende Code und der Hinweis dazu für das gewählte Layout.
    private (EtikettCode? code, string? hinweis) EtikettBarcode()
    {
        var (code, text) = Strichcode.Fuer(_etikettProbe ?? _artikel, App.Db.HoleEinstellungen().EtikettBarcode);
        return (code, Etiketten.BarcodeHinweis(_etikettLayout, code, text));
    }

    private void EtikettVorschauZeichnen(IReadOnlyDictionary<string, string> texte)
    {
        var einstellungen = App.Db.HoleEinstellungen();
        var (code, hinweis) = EtikettBarcode();
        var elemente = Etiketten.Elemente(_etikettLayout, texte, EtikettLogo() is not null,
            Etiketten.NameFuer(_etikettLayout, einstellungen), code);
        var (_, _, breit, hoch) = _etikettLayout.Flaeche;
        // The preview width follows the label's aspect: breit 60 and hoch 30 give 340, while a
        // square label gives 170 and is raised to the minimum 232.
        Etikettendruck.Vorschau(EtikettVorschau, _etikettLayout, elemente, EtikettLogo(),
            Math.Clamp(170.0 * breit / hoch, 232, 380));

        // Fields are matched to drawn texts by their position, so each position may occur only
        // once per layout, as ToDictionary throws on duplicates.
        var felder = _etikettLayout.Felder.ToDictionary(f => (f.X, f.Y));
        var zuLang = elemente.OfType<EtikettText>()
            .Where(t => felder.TryGetValue((t.X, t.Y), out var f) && Etikettendruck.ZuLang(t, f.MaxBreite))
            .Select(t => felder[(t.X, t.Y)].Name).ToList();
        EtikettHinweis.Foreground = zuLang.Count > 0 || hinweis != null
            ? System.Windows.Media.Brushes.Firebrick : (Brush)FindResource("TextLeise");
        // Overlong fields come first, then the layout's barcode hint, then a general note on how
        // exact the preview is.
        EtikettHinweis.Text = zuLang.Count > 0
                ? string.Join(", ", zuLang) + " ist vermutlich zu lang für das Etikett, bitte kürzen."
                : hinweis ?? (_etikettLayout.Barcode != null && code != null
                    ? "Vorschau ungefähr; der Barcode wird genau so gedruckt."
                    : "Vorschau ungefähr; der Drucker hat seine eigene Schrift.");
    }

    private void EtikettAuswahl_Changed(object sender, SelectionChangedEventArgs ev)
    {
        if (_etikettWirdGesetzt || EtikettAuswahl.SelectedItem is not EtikettLayout wahl) return;
        // Wer das Standardlayout wählt, überschreibt nichts.
        _artikel.EtikettLayout = wahl.Schluessel == App.Db.HoleEinstellungen().EtikettStandardLayout ? "" : wahl.Schluessel;
        EtikettAufbauen();
        EtikettAktualisieren(alle: true);
    }

    private void EtikettPreis_Changed(object sender, SelectionChangedEventArgs ev)
    {
        if (_etikettWirdGesetzt || EtikettPreisAuswahl.SelectedIndex < 0) return;
        var vk = EtikettPreisAuswahl.SelectedIndex == 0;   // EtikettPreisAuswahl: 0=VK 1=GK
        // Like the layout, a choice equal to the default is stored as "", otherwise "VK" or "GK"
        // is stored.
        _artikel.EtikettPreis = vk == App.Db.HoleEinstellungen().EtikettPreisEndkunde ? "" : vk ? "VK" : "GK";
        EtikettAktualisieren(alle: true);
    }

    private void EtikettDrucken_Click(object sender, RoutedEventArgs ev)
    {
        // The count must be a whole number from 1 to 999; anything else shows a message and prints
        // nothing.
        if (!int.TryParse(EtikettAnzahl.Text.Trim(), out var anzahl) || anzahl is < 1 or > 999)
        {
            EtikettMeldung.Text = "Bitte eine Anzahl von 1 bis 999 eintragen.";
            return;
        }
        // Drucken returns an error text or null on success.
        var fehler = Etikettendruck.Drucken(App.Db.HoleEinstellungen(), _etikettLayout, EtikettTexte(), EtikettBarcode().code, anzahl);
        EtikettMeldung.Text = fehler ?? (anzahl == 1 ? "Etikett ist an den Drucker gegangen." : $"{anzahl} Etiketten sind an den Drucker gegangen.");
    }

    /// <summary>
    /// Only a hand-entered GK price is shown; for a new article a value of 0 leaves the field
    /// empty. With precious metal the price without metal is shown, since the field means that.
    /// </summary>
    private static string GkFeldText(Artikel a)
        => a.GkPreisManuell && (a.Id != 0 || a.PreisGeschaeftskunde != 0)
            ? (PreisRechner.HatEdelmetall(a) ? a.GkOhneMetall : a.PreisGeschaeftskunde).ToString("N2")
            : "";

    /// <summary>
    /// Returns null for empty or unreadable text; a euro sign is allowed, so "1.234,50 €" gives
    /// 1234.50.
    /// </summary>
    private static decimal? Zahl(TextBox feld)
        => decimal.TryParse(feld.Text.Replace("€", "").Trim(), NumberStyles.Number, CultureInfo.GetCultureInfo("de-DE"), out var d) ? d : null;

    /// <summary>Die Preisvorschau läuft beim Tippen weiter. Der Endkundenpreis gilt aber erst als
    /// übernommen, wenn er bestätigt wird oder Fokus und Eingabe zur Ruhe kommen.</summary>
    private readonly DispatcherTimer _endkundeTimer;
    /// <summary>
    /// The probe of the last preview run, used to compute a factor from a wished end price.
    /// </summary>
    private Artikel? _vorschauProbe;
    /// <summary>
    /// The end price the user asked for; set when a factor was derived from it, cleared on a new
    /// article or when the factor is typed by hand.
    /// </summary>
    private decimal? _endkundeWunsch;

    /// <summary>
    /// Enter confirms the typed end price at once instead of waiting for the timer.
    /// </summary>
    private void EndkundeFeld_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Enter) return;
        EndkundeUebernehmen();
        e.Handled = true;
    }

    private void EndkundeFeld_LostFocus(object sender, RoutedEventArgs e) => EndkundeUebernehmen();

    /// <summary>Steuerung vom Endkundenpreis aus: Beim Eintippen den Faktor für den
    /// angezeigten Preis setzen.</summary>
    private void EndkundeUebernehmen(bool beimTippen = false)
    {
        _endkundeTimer.Stop();
        Vorschau();
        if (_vorschauProbe is not { PreisEingefroren: false } probe || Zahl(EndkundeFeld) is not { } wunsch || wunsch <= 0) return;
        var aktuell = PreisRechner.EndkundenpreisBrutto(probe, _einstellungen);
        if (wunsch == aktuell && _endkundeWunsch is null) return;
        var faktor = PreisRechner.FaktorFuerEndkundenpreis(probe, _einstellungen, wunsch);
        // No factor can be derived without a purchase or GK price; on confirmation the field
        // returns to the current price, while typing keeps the user's digits.
        if (faktor is null)
        {
            EndkundeHinweis.Text = "Dafür braucht der Artikel zuerst einen Einkaufs- oder Geschäftskundenpreis.";
            if (!beimTippen) EndkundeFeld.Text = aktuell.ToString("N2", De);
            return;
        }
        _endkundeWunsch = wunsch;
        // Up to eight decimals keep the factor precise enough for the wished price; the text
        // change schedules a preview, and the second Vorschau call shows the result at once.
        FaktorFeld.Text = faktor.Value.ToString("0.########", De);
        Vorschau();
    }

    private void FaktorZuruecksetzen_Click(object sender, RoutedEventArgs e)
    {
        // Setting null makes the article use the group or standard factor again.
        _artikel.Kalkulationsfaktor = null;
        FaktorFeld.Text = "";
        Vorschau();
    }

    /// <summary>Übernimmt die eingegebenen Rechenwerte auch dann, wenn der Benutzer nicht aus dem Feld geht.</summary>
    private void AlleFelderUebernehmen()
    {
        foreach (var feld in new[] { FaktorFeld, EkFeld, GkAufschlagFeld, KaratFeld, KaratPreisFeld })
            feld.GetBindingExpression(TextBox.TextProperty)?.UpdateSource();
        // Auch das Feld mit dem Cursor übernehmen, sofern es in beide Richtungen gebunden ist.
        if (System.Windows.Input.Keyboard.FocusedElement is TextBox { } offen
            && offen.GetBindingExpression(TextBox.TextProperty) is { ParentBinding.Mode: not BindingMode.OneWay } q) q.UpdateSource();
        // Metal weights are written here and the fine metal amounts are then recomputed from them.
        _artikel.GewichtGold = Zahl(GoldFeld) ?? 0;
        _artikel.GewichtSilber = Zahl(SilberFeld) ?? 0;
        _artikel.GewichtPlatin = Zahl(PlatinFeld) ?? 0;
        _artikel.GewichtPalladium = Zahl(PalladiumFeld) ?? 0;
        Legierungen.FeinSetzen(_artikel);
    }

    /// <summary>Einheitsbestand des Artikels zeigen, wenn die Lagerverwaltung eingeschaltet ist.</summary>
    private void LagerZeigen(Artikel a)
    {
        LagerBereich.Visibility = !_einstellungen.LagerAktiv && a.Bestand == null
            ? Visibility.Collapsed : Visibility.Visible;
        Kopf(LagerBereich, "Lager", a.Bestand is { } bestand ? "Bestand " + bestand.ToString("#,##0.###", De) + " " + a.Einheit : "");

        // Die letzten drei Lagerbewegungen zeigen.
        var bewegungen = a.Id == 0 ? [] : new LagerDienst(App.Db).Bewegungen(a.Id, 3);
        // Movement amounts carry a sign, for example "+2" or "-1", and zero is shown as "0".
        BewegungenText.Text = bewegungen.Count > 0
            ? "Zuletzt: " + string.Join(" · ", bewegungen.Select(l => $"{l.Datum:dd.MM.yy} {l.Menge:+#,##0.###;-#,##0.###;0} {l.Text}"))
            : a.Bestand is null ? "Leer = wird nicht gezählt." : "";
    }

    /// <summary>Gibt es ungespeicherte Änderungen? Übrige ChangeTracker-Einträge gelten als Änderungen am Artikel.</summary>
    private bool HatAenderungen()
    {
        // Must run first, or typed values still in the controls would be missed.
        AlleFelderUebernehmen();   // rohe Eingaben vor dem Vergleich übernehmen
        var wg = WarengruppeAuswahl.Text.Trim();
        // Preisfeld und Einfrier-Haken stehen nicht im Artikel und werden eigens verglichen.
        if (PreisFeld.Text.Trim() != GkFeldText(_artikel)
            || EinfrierenHaken.IsChecked == true != _artikel.PreisEingefroren)
            return true;
        if (_artikel.Id == 0)
            return _artikel.Bezeichnung != "" || _artikel.Einkaufspreis is not null
                || wg != "";
        if (wg != (_artikel.Warengruppe?.Name ?? "")) return true;
        App.Db.ChangeTracker.DetectChanges();
        return App.Db.ChangeTracker.Entries().Any(e => e.State is EntityState.Added or EntityState.Modified or EntityState.Deleted);
    }

    /// <summary>Ungespeicherte Änderungen abfragen. Weiter wenn gespeichert oder verworfen wurde.</summary>
    public bool DarfVerlassen()
    {
        if (!HatAenderungen()) return true;
        return Meldung.SpeichernFrage() switch {
            true => Speichern(),
            false => Verwerfen(),
            _ => false,
        };
    }

    /// <summary>
    /// Writes the form into _artikel, validates, saves and redisplays; returns false and shows the
    /// errors when the GK price, the validation or the service fails.
    /// </summary>
    private bool Speichern()
    {
        AlleFelderUebernehmen();
        // Leeres Preisfeld: der Geschäftskundenpreis wird gerechnet. Sonst gilt der Eintrag,
        // bei Edelmetall als Preis ohne Metall.
        if (PreisFeld.Text.Trim() == "" || PreisRechner.GkNullNebenEinkauf(true, Zahl(PreisFeld), _artikel.Einkaufspreis))
            _artikel.GkPreisManuell = false;
        else if (Zahl(PreisFeld) is { } hand)
        {
            _artikel.GkPreisManuell = true;
            if (PreisRechner.HatEdelmetall(_artikel)) _artikel.GkOhneMetall = hand;
            else _artikel.PreisGeschaeftskunde = hand;
        }
        else
        {
            FehlerZeigen(["Der Geschäftskundenpreis ist keine gültige Zahl."]);
            return false;
        }
        // Validation runs before the group is created, so an invalid article does not leave a new
        // group behind.
        var fehler = StammdatenDienst.Pruefen(_artikel);
        if (fehler.Count > 0) { FehlerZeigen(fehler); return false; }

        var wg = WarengruppeAuswahl.Text.Trim();
        _artikel.Warengruppe = wg == "" ? null : _dienst.WarengruppeHolenOderAnlegen(wg);
        // Clearing the foreign key as well keeps an emptied group from being kept through the Id.
        if (wg == "") _artikel.WarengruppeId = null;
        // Ein Faktor gleich dem Standard wird nicht als eigener gespeichert.
        if (_artikel.Kalkulationsfaktor is { } kalk && kalk == PreisRechner.VorgabeFaktor(_artikel, _einstellungen))
            _artikel.Kalkulationsfaktor = null;

        // Unfreezing happens before the save and freezing after it, so a newly frozen price is
        // taken from the saved values.
        var eingefroren = EinfrierenHaken.IsChecked == true;
        if (!eingefroren && _artikel.PreisEingefroren) PreisRechner.Freigeben(_artikel, _einstellungen);
        try
        {
            _dienst.Speichern(_artikel);
            if (eingefroren && !_artikel.PreisEingefroren)
                _dienst.PreiseEinfrieren([_artikel], einfrieren: true);
        }
        catch (InvalidOperationException ex) { FehlerZeigen([ex.Message]); return false; }
        Laden(_artikel.Id);
        Anzeigen(_artikel);
        return true;
    }

    /// <summary>
    /// Undoes pending changes in App.Db: new entities are detached, changed or deleted ones are
    /// reloaded from the database. It returns true so DarfVerlassen can continue.
    /// </summary>
    private bool Verwerfen()
    {
        foreach (var eintrag in App.Db.ChangeTracker.Entries().ToList())
        {
            if (eintrag.State == EntityState.Added) eintrag.State = EntityState.Detached;
            else if (eintrag.State is EntityState.Deleted or EntityState.Modified) eintrag.Reload();
        }
        return true;
    }

    private void FehlerZeigen(List<string> fehler)
    {
        FehlerBand.Visibility = fehler.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
        FehlerText.Text = string.Join("\n", fehler);
    }

    // ------------------------------------------------------------ Ereignisse

    private void Liste_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Clicking the row of the article already shown changes nothing.
        if (_auswahlWirdGesetzt || Liste.SelectedItem is not ArtikelZeile zeile || zeile.Artikel == _artikel) return;
        if (!DarfVerlassen())
        {
            // When the user cancels, the row of the current article is selected again under the
            // guard, so the list matches the form.
            _auswahlWirdGesetzt = true;
            Liste.SelectedItem = (Liste.ItemsSource as List<ArtikelZeile>)?.FirstOrDefault(x => x.Artikel == _artikel);
            _auswahlWirdGesetzt = false;
            return;
        }
        Anzeigen(zeile.Artikel);
    }

    /// <summary>Mehrfachauswahl lesen, nur gespeicherte Artikel.</summary>
    private List<Artikel> Markierte()
        => Liste.SelectedItems.OfType<ArtikelZeile>().Select(z => z.Artikel).Where(a => a.Id != 0).ToList();

    /// <summary>
    /// Delete on the list runs the same confirmation and delete as the menu item.
    /// </summary>
    private void Liste_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Delete) return;
        // Entf löscht die markierten Artikel nach Rückfrage.
        e.Handled = true;
        Loeschen_Click(sender, e);
    }

    private void Loeschen_Click(object sender, RoutedEventArgs e)
    {
        var ausgewaehlt = Markierte();
        if (ausgewaehlt.Count == 0)
        {
            Meldung.Info("Bitte zuerst einen oder mehrere Artikel in der Liste markieren.");
            return;
        }
        var ids = ausgewaehlt.Select(a => a.Id).ToList();
        // Schon verwendete Artikel bleiben in der Datenbank, sonst leiden alte Rechnungen.
        var verwendet = App.Db.Belegpositionen.Where(p => p.ArtikelId != null && ids.Contains(p.ArtikelId.Value))
            .Select(p => p.ArtikelId).Distinct().Count();
        var was = ausgewaehlt.Count == 1
            ? $"den Artikel „{ausgewaehlt[0].Bezeichnung}“"
            : $"{ausgewaehlt.Count:N0} markierte Artikel";
        var hinweis = verwendet == 0 ? "" : "\n\n" + (verwendet == 1
            ? "Ein Artikel steht" : $"{verwendet:N0} Artikel stehen")
            + " schon in Angeboten, Lieferscheinen oder Rechnungen. Diese werden nicht gelöscht, sondern nur ausgeblendet (inaktiv), damit die Belege vollständig bleiben.";
        if (!Meldung.Frage($"Wirklich {was} löschen?{hinweis}\n\nGelöschte Artikel lassen sich nicht wiederherstellen.")) return;
        // The form's own unsaved changes are settled after the delete question, so cancelling
        // either one keeps everything.
        if (!DarfVerlassen()) return;

        var (geloescht, ausgeblendet) = _dienst.ArtikelEntfernen(ids);
        Laden();
        Anzeigen(_dienst.NeuerArtikel());
        Anzahl.Text = $"{geloescht:N0} gelöscht" + (ausgeblendet > 0 ? $", {ausgeblendet:N0} ausgeblendet" : "") + ". " + Anzahl.Text;
    }

    private void Ausblenden_Click(object sender, RoutedEventArgs e) => AktivSetzen(false);
    private void Aktivieren_Click(object sender, RoutedEventArgs e) => AktivSetzen(true);

    /// <summary>
    /// Sets the active flag for every marked saved article, after saving pending edits; a failed
    /// save stops it. SaveChanges writes every tracked change in App.Db.
    /// </summary>
    private void AktivSetzen(bool aktiv)
    {
        var artikel = Markierte();
        if (artikel.Count == 0)
        {
            Meldung.Info("Bitte zuerst einen oder mehrere Artikel in der Liste markieren.");
            return;
        }
        if (HatAenderungen() && !Speichern()) return;
        foreach (var a in artikel) { a.Aktiv = aktiv; a.GeaendertAm = DateTime.Now; }
        App.Db.SaveChanges();
        Laden();
        Anzeigen(_dienst.NeuerArtikel());
    }

    private void Filter_Changed(object sender, RoutedEventArgs e)
    {
        // Filter events can fire while InitializeComponent is still building the page, before the
        // list exists.
        if (!IsInitialized) return;
        Laden(_artikel.Id != 0 ? _artikel.Id : null);
    }

    private void LieferantFilterLaden()
    {
        // The previous supplier choice is kept by Id across reloads; if that supplier is gone,
        // "Alle Lieferanten" is selected.
        var vorher = (LieferantFilter.SelectedItem as LieferantWahl)?.Id;
        var wahlen = new List<LieferantWahl> { new(null, "Alle Lieferanten") };
        wahlen.AddRange(_dienst.Lieferanten().Select(l => new LieferantWahl(l.Id, l.Anzeigename)));
        LieferantFilter.ItemsSource = wahlen;
        LieferantFilter.SelectedItem = wahlen.FirstOrDefault(l => l.Id == vorher) ?? wahlen[0];
    }

    private void LieferantZuordnen_Click(object sender, RoutedEventArgs e)
    {
        var ausgewaehlt = Markierte();
        if (ausgewaehlt.Count == 0)
        {
            Meldung.Info("Bitte zuerst einen oder mehrere Artikel in der Liste markieren.");
            return;
        }
        if (HatAenderungen() && !Speichern()) return;
        // Only suppliers that are not blocked count, matching what the selection dialog offers.
        if (!App.Db.Kunden.Any(k => k.IstLieferant && !k.Gesperrt))
        {
            Meldung.Info("Es gibt noch keine Lieferanten. Legen Sie sie unter „Adressen“ an und setzen Sie dort den Haken bei „Lieferant“.");
            return;
        }
        var lieferant = Dialoge.Lieferant(this);
        if (lieferant is null) return;
        _dienst.LieferantSetzen(ausgewaehlt, lieferant);
        Laden(_artikel.Id != 0 ? _artikel.Id : null);
        Anzahl.Text = $"{ausgewaehlt.Count:N0} Artikel {lieferant.Anzeigename} zugeordnet. " + Anzahl.Text;
    }

    private void Einfrieren_Click(object sender, RoutedEventArgs e) => EinfrierenSetzen(true);
    private void Freigeben_Click(object sender, RoutedEventArgs e) => EinfrierenSetzen(false);

    private void EinfrierenSetzen(bool einfrieren)
    {
        var ausgewaehlt = Markierte();
        if (ausgewaehlt.Count == 0)
        {
            Meldung.Info("Bitte zuerst einen oder mehrere Artikel in der Liste markieren.");
            return;
        }
        // Erst ungespeicherte Änderungen sichern, damit der Preis zur angezeigten Vorschau passt.
        if (HatAenderungen() && !Speichern()) return;
        // Counted before the change, so the message reports only articles whose frozen state
        // actually changed.
        var geaendert = ausgewaehlt.Count(a => a.PreisEingefroren != einfrieren);
        _dienst.PreiseEinfrieren(ausgewaehlt, einfrieren);
        Laden(_artikel.Id != 0 ? _artikel.Id : null);
        if (_artikel.Id != 0) Anzeigen(_artikel);
        Anzahl.Text = $"{geaendert:N0} {(geaendert == 1 ? "Preis" : "Preise")} {(einfrieren ? "eingefroren" : "freigegeben")}. " + Anzahl.Text;
    }

    private void MarkierteNeuAuszeichnen_Click(object sender, RoutedEventArgs e)
    {
        // Only frozen articles can be renewed; other marked articles are silently left out.
        var ausgewaehlt = Markierte().Where(a => a.PreisEingefroren).ToList();
        if (ausgewaehlt.Count == 0)
        {
            Meldung.Info("Bitte zuerst einen oder mehrere eingefrorene Artikel (🔒 oder ⚠) in der Liste markieren.");
            return;
        }
        if (HatAenderungen() && !Speichern()) return;
        var anzahl = new AuszeichnungDienst(App.Db).NeuAuszeichnen(ausgewaehlt);
        Laden(_artikel.Id != 0 ? _artikel.Id : null);
        if (_artikel.Id != 0) Anzeigen(_artikel);
        Anzahl.Text = $"{anzahl:N0} {(anzahl == 1 ? "Stück" : "Stücke")} neu ausgezeichnet. " + Anzahl.Text;
    }

    private void MarkierteNeuAuszeichnenDrucken_Click(object sender, RoutedEventArgs e)
    {
        // Wer die Sammelzeile trotzdem anklickt, braucht eine Antwort statt eines stummen Knopfes.
        var einstellungen = App.Db.HoleEinstellungen();
        if (!einstellungen.EtikettenNutzbar)
        {
            Meldung.Info(!einstellungen.GoldschmiedeAktiv
                ? "Der Etikettendruck gehört zu den Goldschmiede-Funktionen. Bitte zuerst unter „Einstellungen“ die Goldschmiede-Funktionen einschalten."
                : "Bitte zuerst unter „Einstellungen“ → „Etikettendrucker“ den Etikettendruck einschalten.");
            return;
        }
        var ausgewaehlt = Markierte().Where(a => a.PreisEingefroren).ToList();
        if (ausgewaehlt.Count == 0)
        {
            Meldung.Info("Bitte zuerst einen oder mehrere eingefrorene Artikel (🔒 oder ⚠) in der Liste markieren.");
            return;
        }
        if (HatAenderungen() && !Speichern()) return;
        // Renewal happens for all selected frozen articles first; labels are then printed one per
        // article with each article's own layout, text and code.
        var anzahl = new AuszeichnungDienst(App.Db).NeuAuszeichnen(ausgewaehlt);
        var gedruckt = 0;
        string? fehler = null;
        foreach (var artikel in ausgewaehlt)
        {
            var layout = Etiketten.LayoutFuer(artikel, einstellungen);
            var lieferant = artikel.LieferantId is { } id ? App.Db.Kunden.Find(id)?.Anzeigename ?? artikel.Lieferant : artikel.Lieferant;
            var texte = Etiketten.Texte(artikel, layout, new EtikettKontext(einstellungen, lieferant ?? "", Etiketten.Endkunde(artikel, einstellungen)));
            fehler = Etikettendruck.Drucken(einstellungen, layout, texte, Strichcode.Fuer(artikel, einstellungen.EtikettBarcode).Item1, 1);
            // The first print error stops the loop; articles after it are renewed but not printed,
            // and the count reports only successful prints.
            if (fehler != null) break;   // beim ersten Druckfehler abbrechen
            gedruckt++;
        }
        Laden(_artikel.Id != 0 ? _artikel.Id : null);
        if (_artikel.Id != 0) Anzeigen(_artikel);
        Anzahl.Text = $"{anzahl:N0} {(anzahl == 1 ? "Stück" : "Stücke")} neu ausgezeichnet, {gedruckt:N0} {(gedruckt == 1 ? "Etikett" : "Etiketten")} gedruckt. " + Anzahl.Text;
        if (fehler != null) Meldung.Info(fehler);
    }


    private void PreiseAnpassen_Click(object sender, RoutedEventArgs e)
    {
        // The dialog changes prices in the database, so pending edits are settled first and the
        // list and form are reloaded afterwards.
        if (!DarfVerlassen()) return;
        new PreisAnpassungDialog { Owner = Window.GetWindow(this) }.ShowDialog();
        Laden(_artikel.Id != 0 ? _artikel.Id : null);
        Anzeigen(_artikel.Id == 0 ? _dienst.NeuerArtikel() : _artikel);
    }

    private void Neu_Click(object sender, RoutedEventArgs e)
    {
        if (!DarfVerlassen()) return;
        Liste.SelectedItem = null;
        Anzeigen(_dienst.NeuerArtikel());
    }

    /// <summary>Neuer Artikel mit allen Angaben und Fotos des angezeigten.</summary>
    private void Kopieren_Click(object sender, RoutedEventArgs e)
    {
        var original = _artikel;
        if (original.Id == 0 || !DarfVerlassen()) return;
        // Photos are read untracked and added as new entities tied to the copy, so they are saved
        // with it and the original keeps its own.
        var fotos = Sortieren(App.Db.ArtikelFotos.AsNoTracking().Where(f => f.ArtikelId == original.Id));
        var kopie = StammdatenDienst.Kopie(original);
        // Clearing the list selection under the guard keeps the old row from staying highlighted
        // while the copy is shown.
        _auswahlWirdGesetzt = true;
        Liste.SelectedItem = null;
        _auswahlWirdGesetzt = false;
        foreach (var foto in fotos)
            App.Db.ArtikelFotos.Add(new ArtikelFoto { Artikel = kopie, Daten = foto.Daten, Sortierung = foto.Sortierung, ImKatalog = foto.ImKatalog });
        Anzeigen(kopie);
        MaskeTitel.Text = "Kopie von " + original.Artikelnummer;
        BezeichnungFeld.Focus();
        BezeichnungFeld.SelectAll();
    }

    private void NeueWarengruppe_Click(object sender, RoutedEventArgs e)
    {
        // The dialog starts from the standard factor and markup; after a successful dialog the new
        // group is chosen and the preview recalculated.
        var dialog = new WarengruppeDialog(_einstellungen.StandardKalkulationsfaktor, _einstellungen.StandardGkAufschlag) { Owner = Window.GetWindow(this) };
        if (dialog.ShowDialog() != true || dialog.Ergebnis is null) return;
        WarengruppeAuswahl.ItemsSource = App.Db.Warengruppen.OrderBy(w => w.Name).Select(w => w.Name).ToList();
        WarengruppeAuswahl.Text = dialog.Ergebnis.Name;
        Vorschau();
    }

    private void Speichern_Click(object sender, RoutedEventArgs e) => Speichern();

    // ------------------------------------------------------------ Inventur

    private Action<int, decimal>? _inventur;

    /// <summary>Die Seite legt einen Artikel für die Inventur an und meldet Id und gezählte Menge zurück.</summary>
    public void FuerInventur(Action<int, decimal> uebernehmen, string? bezeichnung, string? warengruppe)
    {
        _inventur = uebernehmen;
        InventurLeiste.Visibility = Visibility.Visible;
        SpeichernKnopf.Visibility = Visibility.Collapsed;
        KopierenKnopf.Visibility = Visibility.Collapsed;
        Liste.SelectedItem = null;
        var artikel = _dienst.NeuerArtikel();
        if (bezeichnung != null) artikel.Bezeichnung = bezeichnung;
        Anzeigen(artikel);
        // The group text is set after Anzeigen because Anzeigen overwrites it from the new
        // article.
        if (warengruppe != null) WarengruppeAuswahl.Text = warengruppe;
        // Focus is moved on Loaded, as the controls cannot take focus before the page is shown.
        Loaded += (_, _) => {
            BezeichnungFeld.Focus();
            BezeichnungFeld.SelectAll();
        };
    }

    private void InventurUebernehmen_Click(object sender, RoutedEventArgs e)
    {
        // The counted amount must be a number of 0 or more; the article is saved first so the
        // callback gets its real Id.
        if (Zahl(InventurMengeFeld) is not { } menge || menge < 0)
        {
            FehlerZeigen(["Die gezählte Menge muss eine Zahl sein, zum Beispiel 3."]);
            InventurMengeFeld.Focus();
            return;
        }
        if (!Speichern()) return;
        _inventur?.Invoke(_artikel.Id, menge);
    }

    private void Verwerfen_Click(object sender, RoutedEventArgs e)
    {
        Verwerfen();
        Anzeigen(_artikel.Id == 0 ? _dienst.NeuerArtikel() : _artikel);
    }

    /// <summary>
    /// Stores the list's share of both columns, rounded to three places; for example 400 and 600
    /// pixels store 0.4.
    /// </summary>
    private void Trenner_DragCompleted(object sender, DragCompletedEventArgs e)
    {
        var gesamt = ListenSpalte.ActualWidth + MaskenSpalte.ActualWidth;
        if (gesamt > 0)
            Spaltenbreiten.WertMerken("Artikel.Liste", Math.Round(ListenSpalte.ActualWidth / gesamt, 3));
    }

    // --- Fotos des Artikels: bis zu 6 gespeicherte Fotos, eines ist das Hauptbild.

    private List<ArtikelFoto> FotoListe()
    {
        // Saved photos from the database plus ones added but not yet saved for this article,
        // matched by reference for a new article or by Id; Distinct drops duplicates and photos
        // marked for deletion are excluded.
        var liste = _artikel.Id != 0 ? App.Db.ArtikelFotos.Where(f => f.ArtikelId == _artikel.Id).ToList() : [];
        // Neue, noch nicht gespeicherte Fotos am Artikel (bzw. seinen ungespeicherten Bildern) anfügen.
        var hinzu = App.Db.ChangeTracker.Entries<ArtikelFoto>()
            .Where(e => e.State == EntityState.Added && (ReferenceEquals(e.Entity.Artikel, _artikel) || (_artikel.Id != 0 && e.Entity.ArtikelId == _artikel.Id)))
            .Select(e => e.Entity);
        return Sortieren(liste.Concat(hinzu).Distinct().Where(f => App.Db.Entry(f).State != EntityState.Deleted));
    }

    /// <summary>
    /// Photo positions follow Sortieren's order, and index 0 is the main image.
    /// </summary>
    private int _fotoIndex;                       // gezeigtes Foto: 0 = Hauptbild
    private Artikel? _fotoArtikel;                // welcher Artikel zuletzt – bei einem anderen wieder ab 0

    private void FotoZeigen()
    {
        // A different article restarts at the main image; the same article keeps the current index
        // across refreshes.
        if (!ReferenceEquals(_fotoArtikel, _artikel)) { _fotoArtikel = _artikel; _fotoIndex = 0; }
        var fotos = FotoListe();
        // Clamps the index into the list; with no photos it becomes 0 and the empty note is shown.
        _fotoIndex = Math.Clamp(_fotoIndex, 0, Math.Max(0, fotos.Count - 1));
        var foto = fotos.Count > 0 ? fotos[_fotoIndex] : null;

        FotoBild.Source = Fotos.Anzeigen(foto?.Daten);
        FotoLeer.Visibility = foto is null ? Visibility.Visible : Visibility.Collapsed;
        FotoEntfernenKnopf.IsEnabled = foto is not null;
        FotoUeberschrift.Text = fotos.Count <= 1 ? "Fotos" : $"Fotos ({fotos.Count})";

        // Kleine Bilder zum Anklicken; das angezeigte ist markiert. Bei nur einem Foto bleibt
        // die Reihe ausgeblendet.
        FotoLeiste.Children.Clear();
        FotoLeiste.Visibility = fotos.Count > 1 ? Visibility.Visible : Visibility.Collapsed;
        for (var nr = 0; nr < fotos.Count && fotos.Count > 1; nr++)
        {
            // A copy of the loop variable for the click handler, so each thumbnail opens its own
            // photo.
            var zeiger = nr;
            var rand = new Border {
                Width = 52, Height = 52, Margin = new Thickness(0, 0, 6, 6),
                CornerRadius = new CornerRadius(3), BorderThickness = new Thickness(2),
                Cursor = Cursors.Hand, Background = (Brush)FindResource("Flaeche"),
                BorderBrush = (Brush)FindResource(nr == _fotoIndex ? "MessingAufHell" : "Linie"),
            };
            rand.Child = new Image { Source = Fotos.Anzeigen(fotos[nr].Daten), Stretch = Stretch.Uniform, Margin = new Thickness(2) };
            rand.ToolTip = nr == 0 ? "Hauptbild" : fotos[nr].ImKatalog ? $"Foto {nr + 1}, wird auch im Katalog gedruckt" : $"Foto {nr + 1}";
            rand.MouseLeftButtonUp += (_, _) => { _fotoIndex = zeiger; FotoZeigen(); };
            FotoLeiste.Children.Add(rand);
        }

        FotoOptionen.Visibility = fotos.Count > 1 ? Visibility.Visible : Visibility.Collapsed;
        var hauptbild = _fotoIndex == 0;
        FotoInfo.Text = hauptbild
            ? "Hauptbild: wird in Angeboten, Rechnungen, Auswahl und Katalog gedruckt."
            : $"Foto {_fotoIndex + 1} von {fotos.Count}";
        HauptbildKnopf.Visibility = hauptbild ? Visibility.Collapsed : Visibility.Visible;
        KatalogHaken.Visibility = hauptbild ? Visibility.Collapsed : Visibility.Visible;
        KatalogHaken.IsChecked = foto?.ImKatalog ?? false;
    }

    private void Hauptbild_Click(object sender, RoutedEventArgs e)
    {
        var fotos = FotoListe();
        // The main image itself or an index out of range has nothing to move.
        if (_fotoIndex <= 0 || _fotoIndex >= fotos.Count) return;
        AlsHauptbild(fotos, fotos[_fotoIndex]);
        _fotoIndex = 0;
        FotoZeigen();
    }

    private void KatalogHaken_Click(object sender, RoutedEventArgs e)
    {
        var fotos = FotoListe();
        // The catalog flag is stored on the photo entity and saved with the article.
        if (_fotoIndex >= fotos.Count) return;
        fotos[_fotoIndex].ImKatalog = KatalogHaken.IsChecked == true;
        FotoZeigen();
    }

    private bool FotoSetzen(string pfad)
        => FotoSetzen(() => Fotos.Verkleinern(pfad));

    /// <summary>Das Foto immer an den Artikel ketten – bei Neuanlage gibt es noch keine
    /// Id, dann hängt es ungespeichert am Artikel und kommt beim Speichern mit.
    /// Gelesen wird erst, wenn feststeht, dass das Foto noch reinpasst.</summary>
    private bool FotoSetzen(Func<byte[]> lesen)
    {
        var fotos = FotoListe();
        if (fotos.Count >= 6)
        {
            Meldung.Info($"Ein Artikel kann höchstens {6} Fotos haben. Entfernen Sie zuerst ein Foto.");
            return false;
        }
        byte[] daten;
        // Read and format errors are reported to the user; other exception types are not caught
        // here.
        try { daten = lesen(); }
        catch (Exception ex) when (ex is IOException or NotSupportedException or UnauthorizedAccessException or ArgumentException or InvalidOperationException or System.Runtime.InteropServices.COMException or FileFormatException)
        {
            Meldung.Fehler("Das Bild konnte nicht gelesen werden.\n\n" + ex.Message);
            return false;
        }
        // Positions are renumbered first so the new photo's Sortierung equals the number of
        // existing ones, placing it last.
        Nummerieren(fotos);
        App.Db.ArtikelFotos.Add(new ArtikelFoto { Artikel = _artikel, Daten = daten, Sortierung = fotos.Count });
        _fotoArtikel = _artikel;
        _fotoIndex = fotos.Count;
        FotoZeigen();
        return true;
    }

    private void FotoVomHandy_Click(object sender, RoutedEventArgs e)
    {
        // Bound fields are pushed first so the window title uses the name and number just typed.
        AlleFelderUebernehmen();
        var titel = _artikel.Bezeichnung.Trim() == "" ? "Neuer Artikel" : _artikel.Bezeichnung.Trim();
        if (_artikel.Artikelnummer.Trim() != "") titel = _artikel.Artikelnummer.Trim() + " · " + titel;
        new HandyFotoFenster(titel, klein => FotoSetzen(() => klein), false, null) { Owner = Window.GetWindow(this) }.ShowDialog();
    }

    private void FotoWaehlen_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new Microsoft.Win32.OpenFileDialog
        {
            Title = "Fotos für den Artikel wählen", Filter = Fotos.Filter, Multiselect = true,
        };
        if (dialog.ShowDialog(Window.GetWindow(this)) != true) return;
        // Files are added in order; the first that fails, by limit or read error, stops the rest.
        MitWarten(() => { foreach (var pfad in dialog.FileNames) if (!FotoSetzen(pfad)) break; });
    }

    private void FotoEntfernen_Click(object sender, RoutedEventArgs e)
    {
        var fotos = FotoListe();
        if (_fotoIndex >= fotos.Count) return;
        var foto = fotos[_fotoIndex];
        // A photo never saved is simply detached; a saved one is marked for deletion and removed
        // on the next save.
        if (App.Db.Entry(foto).State == EntityState.Added) App.Db.Entry(foto).State = EntityState.Detached;
        else App.Db.ArtikelFotos.Remove(foto);
        fotos.RemoveAt(_fotoIndex);
        Nummerieren(fotos);
        // After removing the last photo the index moves to the new last one; when none remain it
        // becomes -1 and FotoZeigen clamps it to 0.
        if (_fotoIndex >= fotos.Count) _fotoIndex = fotos.Count - 1;
        FotoZeigen();
    }

    /// <summary>Bringt das Ziehen ein Bild mit, das sich als Foto lesen lässt?</summary>
    private static bool BildDabei(DragEventArgs e) => Fotos.Lesbar(e.Data, false) is not null;

    private void Foto_DragOver(object sender, DragEventArgs e)
    {
        // Copy is offered only when the dragged data can be read as an image, which controls the
        // cursor shown during the drag.
        e.Effects = BildDabei(e) ? DragDropEffects.Copy : DragDropEffects.None;
        e.Handled = true;
    }

    private void Foto_Drop(object sender, DragEventArgs e)
    {
        // Bilddateien und Bilder aus dem Browser.
        if (Fotos.Lesbar(e.Data, false) is { } lesen)
            MitWarten(() => FotoSetzen(lesen));
        else
            Meldung.Info("Das ist kein Bild, das BrataZa übernehmen kann. Ziehen Sie eine Bilddatei (JPG, PNG …) oder ein Bild aus dem Browser hierher.");
    }

    private void FotoEinfuegen_Click(object sender, RoutedEventArgs e) => FotoAusZwischenablage(true);

    /// <summary>True wenn ein Bild in der Zwischenablage lag.</summary>
    private bool FotoAusZwischenablage(bool meldenWennLeer)
    {
        // Images are accepted only while an article is bound to the form.
        if (Maske.DataContext is not Artikel) return false;
        var lesen = Fotos.AusZwischenablage(false);
        if (lesen == null)
        {
            if (meldenWennLeer) Meldung.Info("In der Zwischenablage ist kein Bild.\n\nKopieren Sie zuerst ein Bild, zum Beispiel im Browser mit der rechten Maustaste → „Bild kopieren“, und klicken Sie dann auf „Einfügen“ oder drücken Sie Strg+V.");
            return false;
        }
        MitWarten(() => FotoSetzen(lesen));
        return true;
    }

    /// <summary>
    /// Ctrl+V pastes an image as a photo when no text would be pasted instead; the key is marked
    /// handled only when an image was taken.
    /// </summary>
    private void Seite_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        // Strg+V am Artikel ohne Textfeld-Fokus (Liste, Filter, Maskenhintergrund).
        if (e.Key != Key.V || Keyboard.Modifiers != ModifierKeys.Control) return;
        // Ein Textfeld mit Fokus bekommt die Zwischenablage als Text und nichts hier.
        if (Keyboard.FocusedElement is TextBoxBase or ComboBox && Clipboard.ContainsText()) return;
        // Nothing is reported when the clipboard has no image, because the key press may have had
        // another purpose.
        if (FotoAusZwischenablage(meldenWennLeer: false)) e.Handled = true;
    }

    private static void MitWarten(Action tun)
    {
        // JPEG lesen und verkleinern, bei mehreren Dateien ein paar Sekunden.
        Mouse.OverrideCursor = Cursors.Wait;
        // The finally block restores the normal cursor even when reading fails.
        try { tun(); } finally { Mouse.OverrideCursor = null; }
    }
}
