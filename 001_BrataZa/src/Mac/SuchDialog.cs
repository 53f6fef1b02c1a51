/*
 * Shows a modal search window with one text box and a result grid, used to pick customers or
 * suppliers, articles, or sold pieces. Each static opener builds a SuchDialog around a search
 * function, adds grid columns through Spalte, shows it modally and then reads Ergebnis. Every text
 * change reruns the search through Fuellen, which replaces the grid rows and preselects the first
 * one. Uebernehmen either stores the unwrapped row and closes, or, when an add callback was given,
 * passes the row on and keeps the window open. The customer opener, outside the supplier role,
 * also offers creating a new address through NeuerKunde.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Styling;
using Avalonia.Themes.Fluent;
using BrataZa.Core.Dienste;
using BrataZa.Core.Modelle;

namespace BrataZa.Mac;

/// <summary>
/// Schnellsuche in Kunden, Artikeln und verkauften Schmuckstücken:
/// ein Suchfeld, eine Trefferliste, per Doppelklick oder Eingabetaste übernehmen.
/// </summary>
public class SuchDialog : Window
{
    /// <summary>
    /// Fixed German culture, so counts and prices look the same on every machine. For example,
    /// 1234.5 with "N2" becomes "1.234,50".
    /// </summary>
    private static readonly System.Globalization.CultureInfo De = System.Globalization.CultureInfo.GetCultureInfo("de-DE");

    private readonly TextBox _suche;
    private readonly TextBlock _anzahl;
    private readonly Button _neuKnopf;
    private readonly DataGrid _liste;
    /// <summary>
    /// Receives the trimmed search text on every keystroke. Fuellen copies its result into a list,
    /// so it may return any enumerable.
    /// </summary>
    private readonly Func<string, IEnumerable> _suchen;
    /// <summary>
    /// When set, the dialog is in multi-pick mode: the buttons are relabelled and taking a row does
    /// not close the window.
    /// </summary>
    private readonly Action<object>? _hinzufuegen;
    /// <summary>
    /// Assigned after construction, and only by the customer opener. While it is null, the new
    /// button does nothing.
    /// </summary>
    private Func<string, Task<object?>>? _neu;
    /// <summary>
    /// Counts the rows passed to _hinzufuegen so far, for the status text.
    /// </summary>
    private int _hinzugefuegt;

    /// <summary>Der gewählte Treffer: Kunde, Artikel oder ZertifikatQuelle.</summary>
    public object? Ergebnis { get; private set; }

    /// <summary>
    /// The constructor is private. The static openers add the columns afterwards through Spalte,
    /// then show the dialog.
    /// </summary>
    private SuchDialog(string titel, Func<string, IEnumerable> suchen, Action<object>? hinzufuegen)
    {
        Title = titel;
        Width = 900; Height = 600; MinWidth = 500; MinHeight = 360;
        ShowInTaskbar = false;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        Background = (IBrush)Application.Current!.FindResource("Karte")!;
        _suchen = suchen; _hinzufuegen = hinzufuegen;

        _suche = new TextBox { Watermark = "Suchen …" };
        _anzahl = new TextBlock { Margin = new Thickness(0, 8, 0, 0) };
        _neuKnopf = new Button { IsVisible = false };
        _liste = new DataGrid
        {
            IsReadOnly = true, CanUserResizeColumns = true, CanUserSortColumns = true,
            SelectionMode = DataGridSelectionMode.Single,
            GridLinesVisibility = DataGridGridLinesVisibility.Horizontal,
            Background = (IBrush)Application.Current.FindResource("Karte")!,
            Margin = new Thickness(0, 10, 0, 0),
        };
        _anzahl.Classes.Add("Leise");

        // Zahlenspalten rechtsbündig.
        _liste.Styles.Add(new Style(x => x.OfType<DataGridCell>().Class("Rechts").Descendant().OfType<TextBlock>())
            { Setters = { new Setter(TextBlock.TextAlignmentProperty, TextAlignment.Right) } });

        var titelText = new TextBlock { Text = titel, FontSize = 17, FontWeight = FontWeight.SemiBold, Margin = new Thickness(0, 0, 0, 10) };
        titelText.FontFamily = (FontFamily)Application.Current.FindResource("Ueberschrift")!;
        // IsDefault lets Enter in the window click this button, so Enter in the search box also
        // takes the selected row.
        var uebernehmenKnopf = new Button
        {
            Content = hinzufuegen != null ? "Hinzufügen" : "Übernehmen",
            IsDefault = true,
        };
        uebernehmenKnopf.Classes.Add("Messing");
        ToolTip.SetTip(uebernehmenKnopf, "Übernimmt den markierten Eintrag (auch mit Doppelklick oder Eingabetaste).");
        uebernehmenKnopf.Click += (_, _) => Uebernehmen();
        // IsCancel maps Escape to this button. In multi-pick mode closing is the normal way to
        // finish, hence the label "Fertig".
        var abbruchKnopf = new Button { Content = hinzufuegen != null ? "Fertig" : "Abbrechen", IsCancel = true };
        ToolTip.SetTip(abbruchKnopf, "Schließt das Fenster ohne Auswahl.");
        abbruchKnopf.Click += (_, _) => Close();
        _neuKnopf.Classes.Add("Messing");
        ToolTip.SetTip(_neuKnopf, "Gibt es die Adresse noch nicht? Hier neu anlegen; danach wird sie gleich übernommen.");
        _neuKnopf.Click += async (_, _) => await Neu();

        var unten = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10, HorizontalAlignment = HorizontalAlignment.Right };
        unten.Children.Add(abbruchKnopf);
        unten.Children.Add(uebernehmenKnopf);
        var zeile = new DockPanel { Margin = new Thickness(0, 14, 0, 0) };
        DockPanel.SetDock(unten, Dock.Right);
        DockPanel.SetDock(_neuKnopf, Dock.Left);
        zeile.Children.Add(unten);
        zeile.Children.Add(_neuKnopf);
        zeile.Children.Add(new Panel()); // Füllt den Rest — die Bedienknöpfe bleiben am Rand.

        // A DockPanel docks its children in the order they are added, and the last child fills
        // what is left. So _anzahl sits above the button row, and the grid takes the middle.
        var inhalt = new DockPanel { Margin = new Thickness(22, 18) };
        DockPanel.SetDock(titelText, Dock.Top);
        DockPanel.SetDock(_suche, Dock.Top);
        DockPanel.SetDock(zeile, Dock.Bottom);
        DockPanel.SetDock(_anzahl, Dock.Bottom);
        inhalt.Children.Add(titelText);
        inhalt.Children.Add(_suche);
        inhalt.Children.Add(zeile);
        inhalt.Children.Add(_anzahl);
        inhalt.Children.Add(_liste);
        Content = inhalt;

        // The search runs synchronously on every change of the text.
        _suche.TextChanged += (_, _) => Fuellen();
        // Pfeil runter/hoch aus dem Suchfeld in die Liste steuern.
        _suche.KeyDown += (_, e) =>
        {
            // ItemsSource is always the list set by Fuellen, so the cast gives the row count. With
            // 3 rows and index 2, Down is left unhandled and goes to the TextBox.
            var anzahl = (_liste.ItemsSource as IList)?.Count ?? 0;
            if (e.Key == Key.Down && _liste.SelectedIndex < anzahl - 1)
            { _liste.SelectedIndex++; Sichtbar(); e.Handled = true; }
            else if (e.Key == Key.Up && _liste.SelectedIndex > 0)
            { _liste.SelectedIndex--; Sichtbar(); e.Handled = true; }
        };
        _liste.DoubleTapped += (_, _) => Uebernehmen();
        _liste.KeyDown += (_, e) =>
        {
            if (e.Key == Key.Enter) { Uebernehmen(); e.Handled = true; }
        };
        // Focusing and selecting the text on open means typing replaces any earlier text at once.
        Opened += (_, _) => { _suche.Focus(); _suche.SelectAll(); };
        // Fills the grid with the result for an empty search before the window is shown.
        Fuellen();
    }

    /// <summary>
    /// Keeps the row chosen with the arrow keys from the search box visible in the grid.
    /// </summary>
    private void Sichtbar()
    {
        var eintrag = _liste.SelectedItem;
        if (eintrag != null) _liste.ScrollIntoView(eintrag, null);
    }

    /// <summary>
    /// A width of 0 or less gives a star column that takes the remaining space; a positive width is
    /// fixed. With rechts the cell gets the "Rechts" class, which the constructor's style
    /// right-aligns. The path binds to a property of the row object.
    /// </summary>
    private void Spalte(string kopf, string pfad, double breite = 0, bool rechts = false)
    {
        var spalte = new DataGridTextColumn
        {
            Header = kopf,
            Binding = new Binding(pfad, BindingMode.Default),
            Width = breite > 0 ? new DataGridLength(breite) : new DataGridLength(1, DataGridLengthUnitType.Star),
        };
        if (rechts) spalte.CellStyleClasses.Add("Rechts");
        _liste.Columns.Add(spalte);
    }

    private void Fuellen()
    {
        // A null text counts as empty. The result is read once into a list, so the count and the
        // grid rows match.
        var treffer = _suchen((_suche.Text ?? "").Trim()).Cast<object>().ToList();
        _liste.ItemsSource = treffer;
        // Preselecting the first row lets Enter take the top hit without any click.
        if (treffer.Count > 0) _liste.SelectedIndex = 0;
        // For example, 1234 hits show as "1.234 Treffer".
        _anzahl.Text = treffer.Count switch
        {
            0 => "Nichts gefunden.",
            1 => "1 Treffer",
            var n => $"{n.ToString("N0", De)} Treffer",
        };
    }

    /// <summary>Aus einer Zeile zurückbekommen, was der Aufrufer erwartet (z.B. Artikel aus SuchArtikelTreffer).</summary>
    private static object? Wert(object? treffer) => treffer switch
    {
        SuchArtikelTreffer a => a.Artikel,
        SuchVerkaufTreffer v => v.Quelle,
        _ => treffer,
    };

    private void Uebernehmen()
    {
        // Does nothing when no row is selected.
        if (_liste.SelectedItem is not { } eintrag) return;
        if (_hinzufuegen != null)
        {
            // Mehrfachauswahl: hinzufügen und das Fenster weiter benutzen.
            _hinzufuegen(Wert(eintrag)!);
            // Counts each row passed on, including the same article chosen twice.
            _hinzugefuegt++;
            // Article rows are labelled by their Bezeichnung; other rows use ToString.
            var bezeichnung = eintrag is SuchArtikelTreffer a ? a.Bezeichnung : eintrag.ToString();
            _anzahl.Text = $"„{bezeichnung}“ hinzugefügt ({_hinzugefuegt} insgesamt). Weiteren Artikel wählen oder „Fertig“.";
            _suche.Focus();
            _suche.SelectAll();
            return;
        }
        // Single-pick mode: the unwrapped value becomes the result, and the opener reads it after
        // ShowDialog returns.
        Ergebnis = Wert(eintrag);
        Close();
    }

    private async Task Neu()
    {
        if (_neu == null) return;
        // Hands the trimmed search text to the create callback. The returned object becomes the
        // result directly, without going through Wert.
        var ergebnis = await _neu((_suche.Text ?? "").Trim());
        // A null result, for example a cancelled creation, keeps the search window open.
        if (ergebnis == null) return;
        Ergebnis = ergebnis;
        Close();
    }

    // --- Oeffnen ---

    /// <summary>
    /// Kunden oder Lieferanten suchen, je nach rolle.
    /// </summary>
    public static async Task<Kunde?> Kunde(Window owner, Adressrolle rolle = Adressrolle.Kunde)
    {
        var dienst = new StammdatenDienst(App.Db);
        var lief = rolle == Adressrolle.Lieferant;
        var dialog = new SuchDialog(lief ? "Lieferant auswählen" : "Kunde auswählen",
            text => dienst.SucheKunden(text, rolle: rolle), null);
        dialog.Spalte("Nr.", lief ? "Lieferantennummer" : "Kundennummer", 100);
        dialog.Spalte("Name", "Anzeigename");
        dialog.Spalte("PLZ", "Plz", 70);
        dialog.Spalte("Ort", "Ort", 180);
        dialog.Spalte("Branche", "Branche", 140);
        if (!lief)
        {
            // Nicht gefunden → gleich neu anlegen und übernehmen; ein Suchtext
            // mit Ziffern wird nicht als Name vorbelegt.
            dialog._neuKnopf.Content = "+ Neuer Kunde …";
            dialog._neuKnopf.IsVisible = true;
            // The search window itself is the owner of the new-customer window. For example,
            // "Meier" is prefilled as the name, while "Meier 12" passes null.
            dialog._neu = async text => await NeuerKunde(dialog,
                text.Any(char.IsDigit) ? null : text);
        }
        await dialog.ShowDialog(owner);
        // Null after a cancel, or when the result is not a Kunde.
        return dialog.Ergebnis as Kunde;
    }

    /// <summary>
    /// Neuen Kunden in einer AdressenSeite im eigenen Fenster anlegen. Nach dem
    /// Speichern schließt das Fenster und liefert die Adresse, sonst null.
    /// </summary>
    public static async Task<Kunde?> NeuerKunde(Window owner, string? name = null)
    {
        // Both locals are captured by the callbacks below and coordinate the two ways this window
        // can close.
        Kunde? neu = null;
        bool schliessenErlaubt = false;
        var seite = new AdressenSeite();
        var fenster = new Window
        {
            Title = "Neuer Kunde",
            Content = new Border { Padding = new Thickness(24, 20), Child = seite },
            Background = (IBrush)Application.Current!.FindResource("Flaeche")!,
            Width = 1200, Height = 820, MinWidth = 900, MinHeight = 600,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            ShowInTaskbar = false,
        };
        seite.FuerNeueAdresse(k =>
        {
            // Setting neu makes the Closing handler let the window close without asking.
            neu = k;
            // Erst aus dem Speicherstapel der Seite raus, dann zu.
            Avalonia.Threading.Dispatcher.UIThread.Post(() => { schliessenErlaubt = true; fenster.Close(); });
        }, name);
        // Schließen ohne gespeicherte Adresse: erst bei der Seite nachfragen (DarfVerlassen).
        fenster.Closing += async (_, e) =>
        {
            // This guard also lets the second Close call, made after confirmation, pass without
            // asking again.
            if (neu != null || schliessenErlaubt) return;
            // The close is cancelled before the await, because the event args are read once the
            // handler returns at its first await.
            e.Cancel = true;
            // If the page refuses, for example because the user keeps unsaved input, the window
            // stays open.
            if (!await seite.DarfVerlassen()) return;
            schliessenErlaubt = true;
            fenster.Close();
        };
        await fenster.ShowDialog(owner);
        // Null when the window was closed without saving.
        return neu;
    }

    public static async Task<Artikel?> Artikel(Window owner)
    {
        var dienst = new StammdatenDienst(App.Db);
        // The settings are loaded once per dialog, not for each search; they feed the gross
        // end-customer price.
        var einst = App.Db.HoleEinstellungen();
        // Each article is wrapped in SuchArtikelTreffer with two preformatted prices, which the
        // Preis and Preis2 columns bind to.
        var dialog = new SuchDialog("Artikel auswählen",
            text => dienst.SucheArtikel(text).Select(a => new SuchArtikelTreffer(a,
                Waehrung(a.PreisGeschaeftskunde),
                Waehrung(PreisRechner.EndkundenpreisBrutto(a, einst)))).ToList(),
            null);
        dialog.Spalte("Nr.", "Artikelnummer", 140);
        dialog.Spalte("Bezeichnung", "Bezeichnung");
        dialog.Spalte("Warengruppe", "Warengruppe", 160);
        dialog.Spalte("GK netto", "Preis", 110, rechts: true);
        dialog.Spalte("Endk. brutto", "Preis2", 110, rechts: true);
        await dialog.ShowDialog(owner);
        return dialog.Ergebnis as Artikel;
    }

    /// <summary>
    /// Mehrfachauswahl für Lieferschein/Rechnung: jeder Doppelklick übernimmt den
    /// Artikel in die Liste (`hinzufuegen`) und lässt den Dialog offen; „Fertig“
    /// (oder Esc) schließt. einkauf=true: Spalten EK netto + GK netto (im Eingang
    /// ist der EK der maßgebliche Preis).
    /// </summary>
    public static async Task ArtikelHinzufuegen(Window owner, Action<Artikel> hinzufuegen, bool einkauf = false)
    {
        var dienst = new StammdatenDienst(App.Db);
        var einst = App.Db.HoleEinstellungen();
        // Wert unwraps each SuchArtikelTreffer to its Artikel before the callback runs, so the
        // cast in the callback holds. With einkauf the two price columns show purchase price and
        // business price.
        var dialog = new SuchDialog("Artikel hinzufügen",
            text => dienst.SucheArtikel(text).Select(a => einkauf
                ? new SuchArtikelTreffer(a, Waehrung(a.Einkaufspreis), Waehrung(a.PreisGeschaeftskunde))
                : new SuchArtikelTreffer(a, Waehrung(a.PreisGeschaeftskunde),
                    Waehrung(PreisRechner.EndkundenpreisBrutto(a, einst)))).ToList(),
            o => hinzufuegen((Artikel)o));
        dialog.Spalte("Nr.", "Artikelnummer", 140);
        dialog.Spalte("Bezeichnung", "Bezeichnung");
        dialog.Spalte("Warengruppe", "Warengruppe", 160);
        // The column headers must follow the same einkauf choice as the row values above.
        dialog.Spalte(einkauf ? "EK netto" : "GK netto", "Preis", 110, rechts: true);
        dialog.Spalte(einkauf ? "GK netto" : "Endk. brutto", "Preis2", 110, rechts: true);
        // Returns nothing; the caller receives the picked articles only through hinzufuegen.
        await dialog.ShowDialog(owner);
    }

    public static async Task<ZertifikatQuelle?> Verkauf(Window owner)
    {
        var dienst = new ZertifikatDienst(App.Db);
        var dialog = new SuchDialog("Verkauftes Schmuckstück wählen",
            text => dienst.SucheVerkaeufe(text, 200).Select(q => new SuchVerkaufTreffer(q)).ToList(), null);
        dialog.Spalte("Rechnung", "Rechnung", 130);
        dialog.Spalte("Bezeichnung", "Bezeichnung");
        dialog.Spalte("Kunde", "Kunde", 180);
        dialog.Spalte("Datum", "Datum", 100);
        dialog.Spalte("Preis brutto", "Preis", 110, rechts: true);
        await dialog.ShowDialog(owner);
        return dialog.Ergebnis as ZertifikatQuelle;
    }

    /// <summary>
    /// A null price gives an empty cell; 1234.5 gives "1.234,50 €".
    /// </summary>
    private static string Waehrung(decimal? p) => p is { } w ? $"{w.ToString("N2", De)} €" : "";
}
