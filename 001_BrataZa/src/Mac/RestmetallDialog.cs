/*
 * A modal dialog that values leftover metal returned to the refinery and turns it into a
 * calculation entry. The user picks an alloy and types a weight in grams. Each change recomputes a
 * preview from the stored fine-metal rate and the deduction in the settings. Confirming checks the
 * input, builds the entry through KalkulationDienst.RestmetallPosten and closes the window. Fragen
 * shows the window modally and returns that entry, or null if the user cancelled or input was
 * rejected.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using BrataZa.Core.Dienste;
using BrataZa.Core.Modelle;
using Einst = BrataZa.Core.Modelle.Einstellungen;

namespace BrataZa.Mac;

/// <summary>
/// Restmetall an die Scheideanstalt zurückgegeben - der Wert wird wie
/// Altgold berechnet und mindert die Kosten.
/// </summary>
public class RestmetallDialog : Window
{
    /// <summary>
    /// Set only by Uebernehmen after all checks pass, so it stays null when the window is closed
    /// any other way.
    /// </summary>
    public KalkPosten? Ergebnis { get; private set; }

    private readonly Einst _einst;
    private readonly ComboBox _sorteAuswahl;
    private readonly TextBox _grammFeld;
    private readonly TextBlock _vorschau, _fehler;

    private RestmetallDialog(Einst einst)
    {
        _einst = einst;
        Title = "Restmetall zurück";
        if (Application.Current is { } app)
            Background = (IBrush)app.FindResource("Karte")!;
        Width = 440; SizeToContent = SizeToContent.Height; CanResize = false;
        ShowInTaskbar = false; WindowStartupLocation = WindowStartupLocation.CenterOwner;

        // The ComboBox shows each entry through Sorte.ToString. Gold at 750 per mille is
        // preselected when it is in the list; otherwise the first entry is.
        var sorten = AnkaufDienst.Sorten.Select(s => new Sorte(s)).ToList();
        _sorteAuswahl = new ComboBox { ItemsSource = sorten,
            SelectedItem = sorten.FirstOrDefault(s => s.Wert.Metall == "Gold" && s.Wert.Promille == 750) ?? sorten[0],
            HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Stretch };
        _sorteAuswahl.SelectionChanged += (_, _) => Vorschau();
        _grammFeld = new TextBox { Width = 120, HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Left,
            HorizontalContentAlignment = Avalonia.Layout.HorizontalAlignment.Right };
        _grammFeld.TextChanged += (_, _) => Vorschau();
        _vorschau = new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 6, 0, 0) };
        _fehler = new TextBlock { TextWrapping = TextWrapping.Wrap,
            Foreground = new SolidColorBrush(Color.Parse("#B3261E")) };

        // IsDefault lets Enter trigger this button and IsCancel lets Escape trigger the cancel
        // button.
        var uebernehmen = new Button { Content = "Übernehmen", IsDefault = true };
        uebernehmen.Classes.Add("Messing");
        ToolTip.SetTip(uebernehmen, "Fügt das Restmetall als Posten in die Kalkulation ein.");
        uebernehmen.Click += (_, _) => Uebernehmen();
        var abbrechen = new Button { Content = "Abbrechen", IsCancel = true };
        ToolTip.SetTip(abbrechen, "Schließt das Fenster ohne Änderung.");
        abbrechen.Click += (_, _) => Close();

        var stck = new StackPanel { Margin = new Thickness(22, 18), Spacing = 4 };
        stck.Children.Add(new TextBlock { Text = "Restmetall zurück", FontSize = 17, FontWeight = FontWeight.SemiBold,
            FontFamily = (FontFamily)Application.Current!.FindResource("Ueberschrift")! });
        stck.Children.Add(new TextBlock { TextWrapping = TextWrapping.Wrap,
            Foreground = (IBrush)Application.Current!.FindResource("TextLeise")!, Margin = new Thickness(0, 4, 0, 0),
            Text = "Metall, das beim Werkstück übrig bleibt und zur Scheideanstalt zurückgeht. Es wird wie Altgold bewertet und von Ihren Kosten abgezogen. Der Kunde sieht davon nichts." });
        stck.Children.Add(Label("Legierung"));
        stck.Children.Add(_sorteAuswahl);
        stck.Children.Add(Label("Gewicht in Gramm"));
        stck.Children.Add(_grammFeld);
        stck.Children.Add(_vorschau);
        stck.Children.Add(_fehler);
        stck.Children.Add(new StackPanel
        {
            Orientation = Avalonia.Layout.Orientation.Horizontal, Spacing = 10,
            HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Right,
            Margin = new Thickness(0, 10, 0, 0),
            Children = { abbrechen, uebernehmen }
        });
        Content = stck;
        Opened += (_, _) => _grammFeld.Focus();
        // The event handlers are attached before this call, so the preview is filled once for the
        // default alloy and then kept current.
        Vorschau();
    }

    public static async Task<KalkPosten?> Fragen(Window owner, Einst einst)
    {
        var d = new RestmetallDialog(einst);
        await d.ShowDialog(owner);
        return d.Ergebnis;
    }

    /// <summary>"42,50" - auch die schließende Null nach dem Komma bleibt.</summary>
    private static readonly System.Globalization.CultureInfo De = new("de-DE");

    private void Vorschau()
    {
        if (_sorteAuswahl.SelectedItem is not Sorte s) return;
        decimal kurs = KalkulationDienst.Kurs(_einst, s.Wert.Metall);
        // A missing or non-positive rate replaces the value line with a hint, because a per-gram
        // value cannot be derived from it.
        if (kurs <= 0)
        {
            _vorschau.Text = "Für " + s.Wert.Metall + " ist noch kein Kurs eingetragen. Bitte zuerst unter Einstellungen → Edelmetallkurse den Kurs eintragen.";
            return;
        }
        // The preview shows this price with its sign flipped, both per gram and as the total
        // deducted from costs.
        decimal j = KalkulationDienst.RestmetallPreis(s.Wert.Metall, s.Wert.Promille, _einst);
        // Unparseable or empty input counts as 0, which hides the total line instead of showing an
        // error.
        decimal grm = PositionZeile.Zahl(_grammFeld.Text) ?? 0;
        // The format "0.#" shows the deduction with at most one decimal, e.g. 2.5 as "2,5" and 3
        // as "3". The total is rounded away from zero: 1.3 g at -41.25 gives 53.625, shown as
        // 53,63 €.
        _vorschau.Text = string.Format(De, "Wert je Gramm: {0:N2} € (Kurs {1:N2} €/g Feinmetall, abzüglich {2:0.#} % Scheidegutabzug)", -j, kurs, _einst.AnkaufAbzug)
            + (grm > 0 ? string.Format(De, "\nVon Ihren Kosten werden {0:N2} € abgezogen.", Math.Round(grm * -j, 2, MidpointRounding.AwayFromZero)) : "");
    }

    private void Uebernehmen()
    {
        if (_sorteAuswahl.SelectedItem is not Sorte s) return;
        // Rejected input sets the error text and leaves the window open, so Ergebnis stays null.
        if (PositionZeile.Zahl(_grammFeld.Text) is not { } grm || grm <= 0)
        { _fehler.Text = "Bitte das Gewicht in Gramm eintragen, zum Beispiel 12,4."; return; }
        // The rate is checked again here because the preview only warns about a missing rate and
        // does not block confirming.
        if (KalkulationDienst.Kurs(_einst, s.Wert.Metall) <= 0)
        { _fehler.Text = "Ohne Kurs lässt sich das Restmetall nicht bewerten. Bitte zuerst den Kurs in den Einstellungen eintragen."; return; }
        Ergebnis = KalkulationDienst.RestmetallPosten(s.Wert.Metall, s.Wert.Promille, grm, _einst);
        Close();
    }

    /// <summary>
    /// Builds the small muted caption that sits above each input field.
    /// </summary>
    private static TextBlock Label(string t) => new() { Text = t, FontSize = 12,
        Foreground = (IBrush)Application.Current!.FindResource("TextLeise")!, Margin = new Thickness(0, 8, 0, 0) };

    /// <summary>Eine Legierung zur Auswahl.</summary>
    public sealed record Sorte(AnkaufSorte Wert) { public override string ToString() => Wert.Zusatz == "" ? Wert.Material : Wert.Material + " (" + Wert.Zusatz + ")"; }
}
