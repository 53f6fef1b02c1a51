/*
 * Lets the user pick product groups and a percentage, previews the changed business prices per
 * article, applies them through PreisAnpassungDienst and lists earlier adjustments that can be
 * reverted. Every input change runs Vorschau, which reads Prozent and the checked groups, lets the
 * service check and compute preview rows, fills the grid and then calls SummeZeigen for the
 * summary text and the apply button. The _laedt flag keeps Vorschau from running while the group
 * list is being built or rebound. Applying asks for confirmation, hands all rows plus the Bereich
 * text to the service, then clears the field and recomputes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using BrataZa.Core.Dienste;
using BrataZa.Core.Modelle;

namespace BrataZa.Mac;

/// <summary>
/// Prozentuale Preisanpassung für ganze Warengruppen: die Geschäftskundenpreise
/// gehen rauf oder runter, die Endkundenpreise folgen über den
/// Kalkulationsfaktor. Links die Warengruppen, rechts die Artikel mit Vorher/
/// Nachher – der Preis wird erst angezeigt, dann geändert.
/// </summary>
public partial class PreisAnpassungDialog : Window
{
    private readonly PreisAnpassungDienst _dienst;
    private readonly List<PreisAnpassungGruppe> _gruppen;
    /// <summary>
    /// Replaced with a new list on every Vorschau; SummeZeigen and Uebernehmen_Click read whatever
    /// list is current.
    /// </summary>
    private List<PreisAnpassungListenZeile> _zeilen;
    /// <summary>
    /// Alle_Click also sets this around its rebinding of the group list.
    /// </summary>
    private bool _laedt = true;                                     // während des Aufbaus keine Vorschau

    public PreisAnpassungDialog()
    {
        _dienst = new PreisAnpassungDienst(App.Db);
        _zeilen = new List<PreisAnpassungListenZeile>();
        InitializeComponent();

        // Warengruppen links.
        _gruppen = App.Db.Warengruppen.OrderBy(w => w.Name)
            .AsEnumerable()
            .Select(w => new PreisAnpassungGruppe { Id = w.Id, Text = w.Name })
            .Append(new PreisAnpassungGruppe { Id = 0, Text = "(ohne Warengruppe)" })
            .ToList();
        // The last entry, Id 0, stands for articles without a group and is passed to the service
        // like any real group id.
        Gruppen.ItemsSource = _gruppen;

        // Zahlenspalten rechtsbündig, der Hinweis leise.
        foreach (var i in new[] { 4, 5, 6, 7 })
            ((Avalonia.Collections.AvaloniaList<string>)Liste.Columns[i].CellStyleClasses).Add("Zahl");
        ((Avalonia.Collections.AvaloniaList<string>)Liste.Columns[8].CellStyleClasses).Add("Leise");

        _laedt = false;
        Vorschau();

        // Der Fokus soll direkt ins Prozentfeld – dort liegt die eigentliche Arbeit.
        Opened += (_, _) => ProzentFeld.Focus();
    }

    // ═══════════════════ Eingabe ═══════════════════

    /// <summary>Der eingegebene Prozentsatz, je nach Richtung positiv oder negativ.
    /// Null, solange im Feld nichts Verständliches steht; ein leeres Feld gilt als 0.</summary>
    private decimal? Prozent
    {
        get
        {
            // All leading signs are stripped, so the direction comes only from the Senken
            // checkbox: " +10 " with Senken checked gives -10, and "-7,5" with it unchecked gives
            // +7.5.
            string t = (ProzentFeld.Text ?? "").Trim().TrimStart('+', '-');
            if (t == "") return 0;
            var wert = PositionZeile.Zahl(t);
            return wert == null ? null : (Senken.IsChecked == true ? -wert : wert);
        }
    }

    private List<int> GewaehlteGruppen =>
        _gruppen.Where(g => g.Gewaehlt).Select(g => g.Id).ToList();

    /// <summary>Neu rechnen: Ergebnis berechnen, anzeigen, was sich ändert.</summary>
    private void Vorschau()
    {
        if (_laedt) return;

        decimal? prozent = Prozent;
        var gruppen = GewaehlteGruppen;
        // An unreadable number replaces the service check with one fixed message.
        List<string> probleme = prozent is { } p ? PreisAnpassungDienst.Pruefen(p, gruppen)
            : ["Bitte den Prozentsatz als Zahl eingeben, z. B. 7,5."];

        // The band stays hidden while no group is chosen or the field is blank, so nothing is
        // flagged before the user has entered anything; FehlerText is still filled.
        bool leer = gruppen.Count == 0 || (ProzentFeld.Text ?? "").Trim() == "";
        FehlerBand.IsVisible = probleme.Count > 0 && !leer;
        FehlerText.Text = string.Join("\n", probleme);

        // With problems the preview runs at 0 %, so the rows show unchanged prices instead of
        // disappearing; with no group the service is not called at all.
        _zeilen = gruppen.Count == 0 ? []
            : _dienst.Vorschau(gruppen, probleme.Count == 0 ? prozent!.Value : 0)
                .Select(z => new PreisAnpassungListenZeile(z)).ToList();
        Liste.ItemsSource = _zeilen;
        SummeZeigen();
    }

    /// <summary>„32 von 40 Artikeln werden angepasst · 4 ohne festen Preis".</summary>
    private void SummeZeigen()
    {
        // Apply needs a visible, error-free result: a blank field yields Prozent 0, and with
        // groups chosen and text entered the band is visible exactly when there are problems.
        bool moeglich = !FehlerBand.IsVisible && Prozent is { } p && p != 0;
        // Uebernehmen can be switched per row in the grid; rows that are not Moeglich are counted
        // as lacking a fixed price, e.g. "32 von 40 … 4 ohne festen Preis".
        int zahl = _zeilen.Count(z => z.Uebernehmen);
        int ohne = _zeilen.Count(z => !z.Moeglich);

        // Checked in order: no group chosen, no rows, then the count text.
        Summe.Text = GewaehlteGruppen.Count == 0 ? "Bitte links eine oder mehrere Warengruppen wählen."
            : _zeilen.Count == 0 ? "In den gewählten Warengruppen sind keine aktiven Artikel."
            : $"{zahl} von {_zeilen.Count} Artikeln werden angepasst"
              + (ohne > 0 ? $"   ·   {ohne} ohne festen Preis (siehe Hinweis)" : "");
        UebernehmenKnopf.IsEnabled = moeglich && zahl > 0;
    }

    private void Eingabe_Changed(object sender, RoutedEventArgs e)
    {
        // IsCheckedChanged kommt vor der Bindung an: den Haken selbst übernehmen.
        if (sender is CheckBox { DataContext: PreisAnpassungGruppe g } k) g.Gewaehlt = k.IsChecked == true;
        Vorschau();
    }
    /// <summary>
    /// Row checkboxes change no prices, so only the count and the button are refreshed.
    /// </summary>
    private void Zeile_Changed(object sender, RoutedEventArgs e) => SummeZeigen();

    private void Schnellwahl_Click(object sender, RoutedEventArgs e)
    {
        // The button's Tag must hold the percentage as a string; selecting the text lets the next
        // keystroke replace it.
        ProzentFeld.Text = (string)((Control)sender).Tag!;
        ProzentFeld.Focus();
        ProzentFeld.SelectAll();
    }

    private void Alle_Click(object sender, RoutedEventArgs e)
    {
        // Checks every group if at least one is unchecked, otherwise unchecks all.
        bool alleEin = !_gruppen.All(g => g.Gewaehlt);
        foreach (var g in _gruppen) g.Gewaehlt = alleEin;
        // Any Vorschau triggered while the list rebinds is skipped; one preview runs afterwards.
        _laedt = true;
        Gruppen.ItemsSource = null;
        Gruppen.ItemsSource = _gruppen;
        _laedt = false;
        Vorschau();
    }

    // ═══════════════════ Übernahme ═══════════════════

    private string Bereich()
    {
        var gewaehlt = _gruppen.Where(g => g.Gewaehlt).Select(g => g.Text).ToList();
        // This text is stored with the adjustment and shown later in the earlier-adjustments list,
        // e.g. "Getränke, Snacks", or "alle Warengruppen" when every entry including the one
        // without a group is checked.
        return gewaehlt.Count == _gruppen.Count ? "alle Warengruppen" : string.Join(", ", gewaehlt);
    }

    private void Schliessen_Click(object sender, RoutedEventArgs e) => Close();

    private async void Uebernehmen_Click(object sender, RoutedEventArgs e)
    {
        // Eine Änderung in der Liste, die noch im Bearbeitungsmodus offen ist, gehört mit.
        Liste.CommitEdit();
        // Prozent is read again at click time, so this repeats the button's own condition.
        if (Prozent is not { } prozent || prozent == 0) return;

        // The count shown comes from checked rows, but all rows are passed on at the next call.
        int anzahl = _zeilen.Count(z => z.Uebernehmen);
        string richtung = prozent > 0 ? "erhöhen" : "senken";
        if (!await Meldung.Frage(
                $"Die Preise von {anzahl} Artikeln um {Math.Abs(prozent):0.##} % {richtung}?\n\n" +
                "Sie können das später unter „Frühere Anpassungen“ zurücknehmen.",
                "Preise übernehmen", "Abbrechen")) return;

        // On failure the message is shown and the field keeps its value so the user can retry.
        try { _dienst.Ausfuehren(_zeilen.Select(z => z.Z), prozent, Bereich()); }
        catch (InvalidOperationException ex) { await Meldung.Info(ex.Message); return; }

        await Meldung.Info($"Die Preise von {anzahl} Artikeln wurden um {Math.Abs(prozent):0.##} % {(prozent > 0 ? "erhöht" : "gesenkt")}.");
        // Clearing the field makes Prozent 0 and reloads the preview with the newly stored prices.
        ProzentFeld.Text = "";
        Vorschau();
    }

    // ═══════════════════ Frühere Anpassungen ═══════════════════

    /// <summary>Die früheren Anpassungen – und je eine zurücknehmen.</summary>
    private async void Fruehere_Click(object sender, RoutedEventArgs e)
    {
        // Each item carries its PreisAnpassung in Tag; reverted ones are disabled; zero or
        // negative percentages get the minus sign.
        var liste = new ListBox
        {
            MinHeight = 220,
            Margin = new Thickness(0, 0, 0, 12),
            ItemsSource = _dienst.Fruehere().Select(a => new ListBoxItem
            {
                Tag = a,
                Padding = new Thickness(6, 4, 6, 4),
                IsEnabled = !a.Zurueckgenommen,
                Content = $"{a.Zeitpunkt:dd.MM.yyyy HH:mm}   {(a.Prozent > 0 ? "+" : "−")}{Math.Abs(a.Prozent):0.##} %   "
                          + $"{a.Posten.Count} Artikel   {a.Bereich}"
                          + (a.Zurueckgenommen ? "   (zurückgenommen)" : ""),
            }).ToList(),
        };
        var zurueck = new Button { Content = "Auswahl zurücknehmen", IsEnabled = false };
        zurueck.Classes.Add("Messing");
        var zu = new Button { Content = "Schließen", IsCancel = true };

        // Reverting is only offered for an enabled, not yet reverted entry.
        liste.SelectionChanged += (_, _) =>
            zurueck.IsEnabled = liste.SelectedItem is ListBoxItem sel && sel.IsEnabled;

        var fenster = new Window { Title = "Frühere Preisanpassungen", Width = 720, Height = 420,
                                   ShowInTaskbar = false, WindowStartupLocation = WindowStartupLocation.CenterOwner,
                                   Background = Background };
        zu.Click += (_, _) => fenster.Close();
        zurueck.Click += async (_, _) =>
        {
            // Reads the adjustment from the selected item's Tag.
            if (liste.SelectedItem is not ListBoxItem { Tag: PreisAnpassung a }) return;
            if (!await Meldung.Frage(
                    $"Preisanpassung vom {a.Zeitpunkt:dd.MM.yyyy HH:mm} zurücknehmen?\n\n" +
                    $"Die {a.Posten.Count} Artikel bekommen wieder ihren Preis von vorher. Artikel, deren Preis Sie seitdem von Hand geändert haben, bleiben, wie sie sind.",
                    "Zurücknehmen", "Abbrechen")) return;
            try
            {
                // Returns how many prices were reset and how many articles were left alone because
                // they were changed since.
                var (zurueckgesetzt, geaendert) = _dienst.Zuruecknehmen(a);
                await Meldung.Info($"{zurueckgesetzt} Preise zurückgesetzt."
                    + (geaendert > 0 ? $"\n{geaendert} Artikel wurden seitdem geändert und bleiben unverändert." : ""));
            }
            catch (InvalidOperationException ex) { await Meldung.Info(ex.Message); }
            // Rebuilt after every attempt, successful or not, so a reverted entry shows as
            // disabled.
            liste.ItemsSource = _dienst.Fruehere().Select(b => new ListBoxItem
            {
                Tag = b,
                Padding = new Thickness(6, 4, 6, 4),
                IsEnabled = !b.Zurueckgenommen,
                Content = $"{b.Zeitpunkt:dd.MM.yyyy HH:mm}   {(b.Prozent > 0 ? "+" : "−")}{Math.Abs(b.Prozent):0.##} %   "
                          + $"{b.Posten.Count} Artikel   {b.Bereich}"
                          + (b.Zurueckgenommen ? "   (zurückgenommen)" : ""),
            }).ToList();
        };

        var knoepfe = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10,
                                       HorizontalAlignment = HorizontalAlignment.Right,
                                       Children = { zu, zurueck } };
        var inhalt = new DockPanel { Margin = new Thickness(22, 18, 22, 18) };
        DockPanel.SetDock(knoepfe, Dock.Bottom);
        inhalt.Children.Add(knoepfe);
        // Solange es noch nichts zurückzunehmen gibt, steht der Text über der leeren Liste.
        if (liste.ItemCount == 0)
        {
            // Decided once when the window opens and not updated afterwards.
            var hinweis = new TextBlock { Text = "Bisher keine Preisanpassungen.", Margin = new Thickness(0, 0, 0, 8) };
            DockPanel.SetDock(hinweis, Dock.Top);
            inhalt.Children.Add(hinweis);
        }
        inhalt.Children.Add(liste);
        fenster.Content = inhalt;
        await fenster.ShowDialog(this);
        // Reverts may have changed prices, so the preview is recomputed after the window closes.
        Vorschau();
    }
}
