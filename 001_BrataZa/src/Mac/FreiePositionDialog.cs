/*
 * Collects one free order line (supplier order number, description, quantity, unit and net
 * purchase price) and exposes the parsed values through public properties once Uebernommen is
 * true. When the number field loses focus and a supplier is set, an article of that supplier with
 * this number is looked up. A hit fills an empty description and price, takes the article's unit
 * and disables the checkbox for creating a new article. Without a hit, a preview shows the sale
 * prices that would follow from the entered price and the chosen product group. On confirm, the
 * inputs are checked in a fixed order, and a new article can be saved through StammdatenDienst on
 * a separately opened database.
 */
using System;
using System.Linq;
using Avalonia.Controls;
using Avalonia.Layout;
using BrataZa.Core.Dienste;
using BrataZa.Core.Modelle;

namespace BrataZa.Mac;

/// Einzelne Position neu anlegen, ohne in eine Artikelliste zu gehen. Alles in einem
/// Fenster: Nummer, Bezeichnung, Menge, Einheit, Einkaufspreis. Optional kann die Position
/// zugleich als neuer Artikel angelegt werden, damit sie beim nächsten Mal in der
/// Artikelauswahl steht.
public class FreiePositionDialog : Window
{
    private readonly Kunde? _lieferant;
    private readonly Einstellungen _einstellungen;
    /// <summary>
    /// Article found for the entered number on the last NummerVerlassen; it stays null without a
    /// supplier or a match. When set, it overrides the checkbox both for visibility and in
    /// Uebernehmen.
    /// </summary>
    private Artikel? _vorhanden;

    private readonly TextBox _nummer;
    private readonly TextBox _bezeichnung;
    private readonly TextBox _menge;
    private readonly ComboBox _einheit;
    private readonly TextBox _preis;
    private readonly CheckBox _artikelCheck;
    private readonly StackPanel _artikelBereich;
    private readonly ComboBox _warengruppe;
    private readonly TextBlock _vorschau, _fehler;
    /// <summary>
    /// Set only in the Opened handler, so VorschauZeigen ignores every text or selection change
    /// raised before the window is shown.
    /// </summary>
    private bool _geoeffnet;

    /// Wahr, wenn die Position übernommen wurde.
    public bool Uebernommen { get; private set; }

    /// Wenn die Position als neuer Artikel angelegt oder ein vorhandener gewählt wurde.
    public Artikel? Artikel { get; private set; }

    public string Bestellnummer => (_nummer.Text ?? "").Trim();
    public string Bezeichnung => (_bezeichnung.Text ?? "").Trim();
    public string Einheit
    {
        // An empty or whitespace-only entry in the editable combo box falls back to "Stk".
        get { string e = (_einheit.Text ?? "").Trim(); return e.Length > 0 ? e : "Stk"; }
    }
    /// <summary>
    /// Menge and Preis are assigned only in Uebernehmen after validation, so after cancelling they
    /// keep their default of 0.
    /// </summary>
    public decimal Menge { get; private set; }
    public decimal Preis { get; private set; }

    /// <summary>
    /// Without a supplier, NummerVerlassen never finds an existing article, and a new article is
    /// created with a null supplier.
    /// </summary>
    public FreiePositionDialog() : this(null) { }

    public FreiePositionDialog(Kunde? lieferant)
    {
        _lieferant = lieferant;
        // Loaded once per dialog; the preview takes its VAT rate and price rules from these
        // settings.
        _einstellungen = App.Db.HoleEinstellungen();

        _nummer = new TextBox { Width = 220, HorizontalAlignment = HorizontalAlignment.Left };
        _bezeichnung = new TextBox();
        _menge = new TextBox { Text = "1", HorizontalContentAlignment = HorizontalAlignment.Right };
        _einheit = new ComboBox
        {
            ItemsSource = Einheiten,
            IsEditable = true,
            Text = "Stk",
            HorizontalAlignment = HorizontalAlignment.Stretch
        };
        _preis = new TextBox { HorizontalContentAlignment = HorizontalAlignment.Right };

        _artikelCheck = new CheckBox
        {
            IsChecked = true,
            Content = "Auch als neuen Artikel anlegen (beim nächsten Mal einfach auswählen)",
            Margin = new Avalonia.Thickness(0, 16, 0, 0)
        };
        _artikelBereich = new StackPanel { Margin = new Avalonia.Thickness(24, 0, 0, 0) };
        _warengruppe = new ComboBox { Width = 260, HorizontalAlignment = HorizontalAlignment.Left };
        _vorschau = BelegDialogHilfe.Leise("", new Avalonia.Thickness(0, 8, 0, 0));
        _fehler = new TextBlock { TextWrapping = Avalonia.Media.TextWrapping.Wrap,
            Margin = new Avalonia.Thickness(0, 10, 0, 0),
            Foreground = new Avalonia.Media.SolidColorBrush(Avalonia.Media.Color.Parse("#B3261E")) };

        // The placeholder is created without an Id, and GewaehlteGruppe only accepts groups with
        // Id > 0, so choosing it means no group. The group named "Kalkulationsposten" is never
        // offered.
        var gruppen = new System.Collections.Generic.List<Warengruppe> { new() { Name = "– keine –" } };
        gruppen.AddRange(App.Db.Warengruppen
            .Where(w => w.Name != "Kalkulationsposten").OrderBy(w => w.Name));
        _warengruppe.ItemsSource = gruppen;
        _warengruppe.DisplayMemberBinding = new Avalonia.Data.Binding("Name");
        _warengruppe.SelectedIndex = 0;

        ToolTip.SetTip(_artikelCheck,
            "Legt die Position zusätzlich als Artikel dieses Lieferanten an. " +
            "Beim nächsten Bestellen finden Sie ihn dann in der Auswahl.");

        // The lookup runs when the field loses focus, not on every keystroke.
        _nummer.LostFocus += (_, _) => NummerVerlassen();
        _preis.TextChanged += (_, _) => VorschauZeigen();
        _warengruppe.SelectionChanged += (_, _) => VorschauZeigen();
        // Hooked to Click, so only user clicks update the visibility; NummerVerlassen calls
        // ArtikelBereichZeigen itself after changing the checkbox's enabled state.
        _artikelCheck.Click += (_, _) => ArtikelBereichZeigen();

        Title = "Neue Position";
        Width = 520; SizeToContent = SizeToContent.Height; CanResize = false;
        ShowInTaskbar = false; WindowStartupLocation = WindowStartupLocation.CenterOwner;
        Background = (Avalonia.Media.IBrush)Avalonia.Application.Current!.FindResource("Karte")!;

        static StackPanel Spalte(string t, Control c, Avalonia.Thickness rand)
        {
            var sp = new StackPanel { Margin = rand };
            sp.Children.Add(BelegDialogHilfe.Feld(t));
            sp.Children.Add(c);
            return sp;
        }

        _artikelBereich.Children.Add(BelegDialogHilfe.Feld("Warengruppe (optional)"));
        _artikelBereich.Children.Add(_warengruppe);
        _artikelBereich.Children.Add(_vorschau);

        var zeile = new Grid { ColumnDefinitions = new ColumnDefinitions("*,*,*") };
        var spM = Spalte("Menge", _menge, new Avalonia.Thickness(0, 0, 6, 0));
        var spE = Spalte("Einheit", _einheit, new Avalonia.Thickness(3, 0, 3, 0));
        var spP = Spalte("Einkaufspreis netto (€)", _preis, new Avalonia.Thickness(6, 0, 0, 0));
        Grid.SetColumn(spE, 1); Grid.SetColumn(spP, 2);
        zeile.Children.Add(spM); zeile.Children.Add(spE); zeile.Children.Add(spP);

        var uebernehmen = BelegDialogHilfe.Knopf(
            "In die Bestellung übernehmen",
            "Fügt die Position in die Bestellung ein.", true);
        uebernehmen.IsDefault = true;
        uebernehmen.Click += (_, _) => Uebernehmen();
        var abbrechen = BelegDialogHilfe.Knopf("Abbrechen", "Schließt das Fenster, ohne etwas einzufügen.");
        abbrechen.IsCancel = true;
        abbrechen.Click += (_, _) => Close();

        var panel = new StackPanel { Margin = new Avalonia.Thickness(22, 18) };
        panel.Children.Add(BelegDialogHilfe.Titel("Neue Position in der Bestellung"));
        panel.Children.Add(BelegDialogHilfe.Leise(lieferant != null
            ? "Lieferant: " + lieferant.Anzeigename
            : "Noch kein Lieferant gewählt – ein neuer Artikel bekommt dann keinen Lieferanten.",
            new Avalonia.Thickness(0, 2, 0, 0)));
        panel.Children.Add(BelegDialogHilfe.Feld("Bestellnummer des Lieferanten"));
        panel.Children.Add(_nummer);
        panel.Children.Add(BelegDialogHilfe.Feld("Bezeichnung"));
        panel.Children.Add(_bezeichnung);
        panel.Children.Add(zeile);
        panel.Children.Add(_artikelCheck);
        panel.Children.Add(_artikelBereich);
        panel.Children.Add(_fehler);
        panel.Children.Add(new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8,
            HorizontalAlignment = HorizontalAlignment.Right, Margin = new Avalonia.Thickness(0, 14, 0, 0),
            Children = { uebernehmen, abbrechen } });
        Content = panel;

        Opened += (_, _) =>
        {
            _geoeffnet = true;
            _nummer.Focus();
            VorschauZeigen();
        };
    }

    /// <summary>
    /// Returns null both for the placeholder and when nothing is selected.
    /// </summary>
    private Warengruppe? GewaehlteGruppe =>
        _warengruppe.SelectedItem is Warengruppe w && w.Id > 0 ? w : null;

    /// Nummer beim Lieferanten bekannt: der vorhandene Artikel wird vorgeschlagen, Preis
    /// und Einheit übernommen. Der Haken „neuen Artikel anlegen“ entfällt dann.
    private void NummerVerlassen()
    {
        // The lookup needs a supplier Id, so without a supplier any previous match is cleared.
        _vorhanden = _lieferant == null ? null
            : new StammdatenDienst(App.Db).LieferantenArtikel(_lieferant.Id, _nummer.Text ?? "");
        if (_vorhanden != null)
        {
            // Only an empty description and an empty price are filled in, so typed values win,
            // while the unit is always replaced by the article's unit.
            if (Bezeichnung == "") _bezeichnung.Text = _vorhanden.Bezeichnung;
            if ((_preis.Text ?? "").Trim() == "" && _vorhanden.Einkaufspreis.HasValue)
                _preis.Text = _vorhanden.Einkaufspreis.Value.ToString("N2", De);
            _einheit.Text = _vorhanden.Einheit;
        }
        // Re-enables the checkbox when the number changes to one without a match; its checked
        // state is left as it was.
        _artikelCheck.IsEnabled = _vorhanden == null;
        ArtikelBereichZeigen();
        VorschauZeigen();
    }

    private void ArtikelBereichZeigen()
    {
        // The area also stays visible for an existing article, so the notice in _vorschau can be
        // seen.
        _artikelBereich.IsVisible = _artikelCheck.IsChecked == true || _vorhanden != null;
    }

    private void VorschauZeigen()
    {
        if (!_geoeffnet) return;
        if (_vorhanden != null)
        {
            // The group cannot be chosen here because the existing article is taken over
            // unchanged.
            _warengruppe.IsEnabled = false;
            _vorschau.Text = $"Diesen Artikel gibt es schon ({_vorhanden.Artikelnummer} " +
                $"{_vorhanden.Bezeichnung}). Er wird in die Bestellung übernommen, es entsteht kein zweiter.";
            return;
        }
        _warengruppe.IsEnabled = true;

        decimal? preis = PositionZeile.Zahl(_preis.Text);
        // An empty, unreadable or negative price shows a general hint instead of figures.
        if (preis is null or < 0)
        {
            _vorschau.Text = "Die Verkaufspreise berechnet BrataZa wie gewohnt aus dem Einkaufspreis.";
            return;
        }
        // A throwaway article that is never saved; GkPreisManuell = false lets PreisRechner derive
        // the business-customer price from the purchase price.
        var uebungsartikel = new Artikel { Einkaufspreis = preis, GkPreisManuell = false,
            Warengruppe = GewaehlteGruppe, MwStSatz = _einstellungen.StandardMwStSatz };
        PreisRechner.GeschaeftskundenpreisAktualisieren(uebungsartikel, _einstellungen);
        _vorschau.Text = string.Format(De,
            "Verkaufspreise: Geschäftskunden {0:N2} € netto (Aufschlag {1:0.#} %), " +
            "Endkunden {2:N2} € inkl. MwSt. (Faktor {3:0.0#}). " +
            "Ändern können Sie das jederzeit unter „Artikel“.",
            uebungsartikel.PreisGeschaeftskunde,
            PreisRechner.WirksamerGkAufschlag(uebungsartikel, _einstellungen),
            PreisRechner.EndkundenpreisBrutto(uebungsartikel, _einstellungen),
            PreisRechner.WirksamerFaktor(uebungsartikel, _einstellungen));
    }

    private void Uebernehmen()
    {
        // Checks run in order: description, quantity, price format, then price present for a new
        // article. The first failure shows its message, focuses the field and keeps the window
        // open.
        if (Bezeichnung == "") { Fehler("Bitte eine Bezeichnung eintragen.", _bezeichnung); return; }
        decimal? menge = PositionZeile.Zahl(_menge.Text);
        if (menge is not > 0) { Fehler("Die Menge muss eine Zahl größer als 0 sein.", _menge); return; }
        string grobPreis = (_preis.Text ?? "").Trim();
        // An empty price counts as 0, which is allowed for a plain line or an existing article.
        decimal? preis = grobPreis == "" ? 0 : PositionZeile.Zahl(grobPreis);
        if (preis is null or < 0)
        {
            Fehler("Der Einkaufspreis muss eine Zahl sein, zum Beispiel 12,50.", _preis);
            return;
        }
        // Neuer Artikel: Einheit und Preis gehören dazu.
        bool neu = _artikelCheck.IsChecked == true && _vorhanden == null;
        // A new article needs an explicitly typed price; typing "0" passes this check, while an
        // empty field does not.
        if (neu && grobPreis == "")
        {
            Fehler("Für den neuen Artikel wird der Einkaufspreis gebraucht, daraus entstehen die Verkaufspreise.",
                _preis);
            return;
        }
        Menge = menge.Value;
        // Rounded to cents with midpoints away from zero, for example 12.345 becomes 12.35.
        Preis = Math.Round(preis!.Value, 2, MidpointRounding.AwayFromZero);

        // An existing article takes precedence over the checkbox; when neither applies, Artikel
        // stays null.
        if (_vorhanden != null)
        {
            Artikel = _vorhanden;
        }
        else if (neu)
        {
            // Über den Stammdatendienst, damit neue Artikel in der Artikelauswahl
            // landen.
            using var db = Core.Daten.BrataZaDb.Oeffnen(Core.Daten.BrataZaDb.StandardPfad());
            // The supplier is fetched again from this separate context, so the new article refers
            // to an entity tracked by the same context that saves it.
            var lieferantInDb = _lieferant == null ? null : db.Kunden.Find(_lieferant.Id);
            var artikel = new StammdatenDienst(db).ArtikelAusBestellung(lieferantInDb,
                Bestellnummer, Bezeichnung, Preis, Einheit, GewaehlteGruppe?.Id);
            // Looked up again by Id in App.Db, so the caller receives the article from the
            // application's main context rather than from the disposed one.
            Artikel = App.Db.Artikel.Find(artikel.Id);
        }
        // Only reached after all checks pass; closing through Abbrechen leaves Uebernommen false.
        Uebernommen = true;
        Close();
    }

    private void Fehler(string text, Control feld)
    {
        // The message stays until the next error replaces it; success closes the window without
        // clearing it.
        _fehler.Text = text;
        feld.Focus();
    }

    private static readonly System.Globalization.CultureInfo De = new("de-DE");
    private static readonly string[] Einheiten =
        ["Stk", "Std", "Min", "pauschal", "m", "lfm", "m²", "m³", "l", "kg", "t", "g",
         "ct", "Paar", "Pak", "Gebinde", "Weg"];
}
