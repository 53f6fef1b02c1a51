/*
 * Lets the user pick product groups and a percentage, shows a per-article preview of old and new
 * prices from PreisAnpassungDienst, and then applies the rows marked for change. Vorschau rebuilds
 * the rows from the current inputs, and SummeZeigen recounts them and decides whether the apply
 * button is enabled. The _laedt flag stops Vorschau from running while the group list is being
 * bound. Fruehere_Click builds a second window in code that lists past adjustments and can revert
 * one. After applying, reverting or closing that window, the preview is rebuilt from the database.
 */
using System.Windows;
using Microsoft.EntityFrameworkCore;
using BrataZa.Core.Dienste;
using BrataZa.Core.Modelle;

namespace BrataZa.App;

/// <summary>
/// Allgemeine Preisänderung:
///
/// 1. Warengruppen ankreuzen   – nichts wird angefasst
/// 2. Prozent eingeben         – Erhöhen / Senken
/// 3. Vorschau prüfen          – jede Zeile alt → neu
/// 4. Übernehmen               – erst jetzt wird gespeichert
///
/// Gewinne und Verluste werden niemals gerundet; gerundet wird nur die
/// Endkundenpreisliste. Artikel ohne festen Preis bleiben unberührt.
/// </summary>
public partial class PreisAnpassungDialog : Window
{
    /// <summary>
    /// One checkbox entry in the group list; the constructor appends an entry with Id 0 for
    /// articles that have no product group.
    /// </summary>
    public sealed class Gruppe
    {
        public int Id { get; init; }
        public string Text { get; init; } = "";
        public bool Gewaehlt { get; set; }
    }

    /// <summary>
    /// Wraps a service row for the grid and raises PropertyChanged when its tick changes, so the
    /// summary can recount.
    /// </summary>
    public sealed class Zeile : System.ComponentModel.INotifyPropertyChanged
    {
        public Zeile(PreisAnpassungZeile z) => Z = z;

        public PreisAnpassungZeile Z { get; }

        public bool Uebernehmen
        {
            get => Z.Uebernehmen;
            set
            {
                // A row without a fixed price cannot be ticked: setting true on it stores false,
                // but the change event still fires.
                Z.Uebernehmen = value && Z.Moeglich;
                PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(nameof(Uebernehmen)));
            }
        }

        public bool Moeglich                => Z.Moeglich;
        public string Nummer                => Z.Artikel.Artikelnummer;
        public string Bezeichnung           => Z.Artikel.Bezeichnung;
        public string Warengruppe           => Z.Artikel.Warengruppe?.Name ?? "";
        public decimal GkAlt                => Z.GkAlt;
        public decimal GkNeu                => Z.GkNeu;
        public decimal EndkundeAlt          => Z.EndkundeAlt;
        public decimal EndkundeNeu          => Z.EndkundeNeu;
        public string Hinweis               => Z.Hinweis;

        public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;
    }

    /// <summary>
    /// Uses the same App.Db context as the group query in the constructor.
    /// </summary>
    private readonly PreisAnpassungDienst _dienst = new(App.Db);

    private List<Gruppe> _gruppen = [];
    private List<Zeile> _zeilen = [];
    /// <summary>
    /// Starts as true so that change events fired during InitializeComponent and the first binding
    /// do not call Vorschau before _gruppen is filled.
    /// </summary>
    private bool _laedt = true;

    public PreisAnpassungDialog()
    {
        InitializeComponent();
        Fensterplatz.Begleiten(this, "PreisAnpassung");

        // Sorting runs in the query, and AsEnumerable moves the rest into memory, so the "(ohne
        // Warengruppe)" entry is always last.
        _gruppen = App.Db.Warengruppen
            .OrderBy(w => w.Name).AsEnumerable()
            .Select(w => new Gruppe { Id = w.Id, Text = w.Name })
            .Append(new Gruppe { Id = 0, Text = "(ohne Warengruppe)" })
            .ToList();
        Gruppen.ItemsSource = _gruppen;
        _laedt = false;

        Vorschau();
        Loaded += (_, _) => ProzentFeld.Focus();
    }

    /// <summary>Prozentsatz aus dem Feld – das Vorzeichen kommt aus "Senken".</summary>
    private decimal? Prozent
    {
        get
        {
            // The sign is stripped, so direction comes only from the "Senken" option: "-5" without
            // Senken gives 5, and with Senken it gives -5.
            var t = ProzentFeld.Text.Trim().TrimStart('+', '-');
            // An empty field counts as 0 rather than as invalid, so no parse error appears before
            // anything is typed.
            if (t == "") return 0m;
            var zahl = Dialoge.Zahl(t);
            return zahl is null ? null : Senken.IsChecked == true ? -zahl : zahl;
        }
    }

    private List<int> GewaehlteGruppen => _gruppen.Where(g => g.Gewaehlt).Select(g => g.Id).ToList();

    private void Vorschau()
    {
        if (_laedt) return;

        var prozent = Prozent;
        var gruppen = GewaehlteGruppen;

        // An unparseable entry (null) is reported with a single fixed message instead of calling
        // Pruefen.
        var fehler = prozent is not null
            ? PreisAnpassungDienst.Pruefen(prozent.Value, gruppen)
            : ["Bitte den Prozentsatz als Zahl eingeben, z. B. 7,5."];

        // The error band stays hidden until groups are chosen and something is typed, so an
        // untouched dialog shows no errors.
        FehlerBand.Visibility = fehler.Count > 0 && gruppen.Count > 0 && ProzentFeld.Text.Trim() != ""
            ? Visibility.Visible : Visibility.Collapsed;
        FehlerText.Text = string.Join("\n", fehler);

        // If there are errors, the preview is computed with 0 %, so the articles are still listed
        // with unchanged prices. If no groups are chosen, the service is not called.
        _zeilen = gruppen.Count == 0 ? [] : _dienst.Vorschau(gruppen, fehler.Count == 0 ? prozent!.Value : 0m)
            .Select(z => new Zeile(z)).ToList();
        // Each rebuild creates new rows, and each new row gets its own handler.
        foreach (var z in _zeilen)
            z.PropertyChanged += (_, _) => SummeZeigen();

        Liste.ItemsSource = _zeilen;
        SummeZeigen();
    }

    private void SummeZeigen()
    {
        // Applying needs a hidden error band and a non-zero percentage. An empty field yields 0,
        // so it fails here even though the band is hidden.
        var pruefungOk = FehlerBand.Visibility != Visibility.Visible && Prozent is { } p && p != 0m;
        var uebernehme = _zeilen.Count(z => z.Uebernehmen);
        var ohne = _zeilen.Count(z => !z.Moeglich);
        Summe.Text = GewaehlteGruppen.Count == 0
            ? "Bitte links eine oder mehrere Warengruppen wählen."
            : _zeilen.Count == 0
                ? "In den gewählten Warengruppen sind keine aktiven Artikel."
                : $"{uebernehme} von {_zeilen.Count} Artikeln werden angepasst" +
                  (ohne > 0 ? $"   ·   {ohne} ohne festen Preis (siehe Hinweis)" : "");

        // Also needs at least one ticked row.
        UebernehmenKnopf.IsEnabled = pruefungOk && uebernehme > 0;
    }

    private void Eingabe_Changed(object sender, RoutedEventArgs e) => Vorschau();

    private void Schnellwahl_Click(object sender, RoutedEventArgs e)
    {
        ProzentFeld.Text = (string)((System.Windows.Controls.Button)sender).Tag;
        ProzentFeld.Focus();
        ProzentFeld.SelectAll();
    }

    private void Alle_Click(object sender, RoutedEventArgs e)
    {
        // Works as a toggle: if every group is already chosen, all are cleared; otherwise all are
        // chosen.
        var alle = !_gruppen.All(g => g.Gewaehlt);
        foreach (var g in _gruppen) g.Gewaehlt = alle;
        // Gruppe raises no change events, so the list is rebound to refresh its checkboxes. _laedt
        // suppresses Vorschau while this happens, and Vorschau then runs once.
        _laedt = true;
        Gruppen.ItemsSource = null;
        Gruppen.ItemsSource = _gruppen;
        _laedt = false;
        Vorschau();
    }

    private void Zeile_Click(object sender, RoutedEventArgs e) => SummeZeigen();

    private string Bereich()
    {
        var namen = _gruppen.Where(g => g.Gewaehlt).Select(g => g.Text).ToList();
        // The label reads "alle Warengruppen" only when every entry is chosen, including the
        // no-group entry; otherwise the chosen names are joined with commas.
        return namen.Count == _gruppen.Count ? "alle Warengruppen" : string.Join(", ", namen);
    }

    private void Uebernehmen_Click(object sender, RoutedEventArgs e)
    {
        // Commits a pending checkbox edit in the grid so that the count below sees it.
        Liste.CommitEdit();
        // Re-reads the field and does nothing for an invalid value or 0 %.
        if (Prozent is not { } prozent || prozent == 0m) return;

        var anzahl = _zeilen.Count(z => z.Uebernehmen);
        var richtung = prozent > 0 ? "erhöhen" : "senken";
        if (!Meldung.Frage(
                $"Die Preise von {anzahl} Artikeln um {Math.Abs(prozent):0.##} % {richtung}?\n\n" +
                "Du kannst das später unter „Frühere Anpassungen“ zurücknehmen."))
            return;

        try
        {
            // Every row is passed with its Uebernehmen flag, together with the scope label from
            // Bereich().
            _dienst.Ausfuehren(_zeilen.Select(z => z.Z), prozent, Bereich());
        }
        catch (InvalidOperationException ex)
        {
            Meldung.Fehler(ex.Message);
            return;
        }

        Meldung.Info($"Die Preise von {anzahl} Artikeln wurden um {Math.Abs(prozent):0.##} % {(prozent > 0 ? "erhöht" : "gesenkt")}.");
        // Clearing the field and rebuilding shows the prices as they are now stored.
        ProzentFeld.Text = "";
        Vorschau();
    }

    private void Fruehere_Click(object sender, RoutedEventArgs e)
    {
        var liste = new System.Windows.Controls.ListBox { MinHeight = 220, Margin = new Thickness(0, 0, 0, 12) };

        // Reused after each revert. Reverted entries stay in the list but are disabled and marked
        // "(zurückgenommen)".
        void Laden()
        {
            liste.ItemsSource = _dienst.Fruehere().Select(a => new System.Windows.Controls.ListBoxItem
            {
                Tag = a,
                Padding = new Thickness(6, 4, 6, 4),
                IsEnabled = !a.Zurueckgenommen,
                Content = $"{a.Zeitpunkt:dd.MM.yyyy HH:mm}   " +
                          $"{(a.Prozent > 0 ? "+" : "−")}{Math.Abs(a.Prozent):0.##} %   " +
                          $"{a.Posten.Count} Artikel   {a.Bereich}" +
                          (a.Zurueckgenommen ? "   (zurückgenommen)" : "")
            }).ToList();
        }
        Laden();

        var zurueck = new System.Windows.Controls.Button
        {
            Content = "Auswahl zurücknehmen", Style = (Style)FindResource("KnopfHaupt"), IsEnabled = false
        };
        // The revert button is enabled only when an entry that has not been reverted is selected.
        liste.SelectionChanged += (_, _) =>
            zurueck.IsEnabled = liste.SelectedItem is System.Windows.Controls.ListBoxItem { IsEnabled: true };

        zurueck.Click += (_, _) =>
        {
            var gewaehlt = liste.SelectedItem as System.Windows.Controls.ListBoxItem;
            if (gewaehlt?.Tag is not PreisAnpassung a) return;
            if (!Meldung.Frage(
                    $"Preisanpassung vom {a.Zeitpunkt:dd.MM.yyyy HH:mm} zurücknehmen?\n\n" +
                    $"Die {a.Posten.Count} Artikel bekommen wieder ihren Preis von vorher. " +
                    "Artikel, deren Preis du seitdem von Hand geändert hast, bleiben, wie sie sind."))
                return;

            try
            {
                // Returns how many prices were reset and how many articles were skipped.
                var (zurueckgenommen, uebersprungen) = _dienst.Zuruecknehmen(a);
                Meldung.Info($"{zurueckgenommen} Preise zurückgesetzt." +
                             (uebersprungen > 0 ? $"\n{uebersprungen} Artikel wurden seitdem geändert und bleiben unverändert." : ""));
            }
            catch (InvalidOperationException ex) { Meldung.Fehler(ex.Message); }
            // Reloads even after an error, so the list matches the stored state.
            Laden();
        };

        var schliessen = new System.Windows.Controls.Button { Content = "Schließen", IsCancel = true, Margin = new Thickness(0) };
        var knoepfe = new System.Windows.Controls.StackPanel
        {
            Orientation = System.Windows.Controls.Orientation.Horizontal, HorizontalAlignment = System.Windows.HorizontalAlignment.Right
        };
        knoepfe.Children.Add(zurueck);
        knoepfe.Children.Add(schliessen);

        var hinweis = new System.Windows.Controls.TextBlock { Text = "Bisher keine Preisanpassungen.", Margin = new Thickness(0, 0, 0, 8) };

        var kopf = new System.Windows.Controls.DockPanel { Margin = new Thickness(22, 18, 22, 18) };
        // The buttons are added first and docked at the bottom. The list is added last and fills
        // the remaining space.
        System.Windows.Controls.DockPanel.SetDock(knoepfe, System.Windows.Controls.Dock.Bottom);
        kopf.Children.Add(knoepfe);
        // Checked only once, when the window is built.
        if (liste.Items.Count == 0)
        {
            System.Windows.Controls.DockPanel.SetDock(hinweis, System.Windows.Controls.Dock.Top);
            kopf.Children.Add(hinweis);
        }
        kopf.Children.Add(liste);

        var fenster = new Window { Title = "Frühere Preisanpassungen", Width = 720, Height = 420, Owner = this,
            WindowStartupLocation = WindowStartupLocation.CenterOwner, ShowInTaskbar = false,
            FontFamily = FontFamily, FontSize = FontSize, Background = Background,
            Content = kopf };
        Fensterplatz.Begleiten(fenster, "FruehereAnpassungen");
        fenster.ShowDialog();
        // A revert may have changed prices, so the preview is rebuilt after the window closes.
        Vorschau();
    }
}
