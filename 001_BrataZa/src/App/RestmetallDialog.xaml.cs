/*
 * Dialog that values leftover metal as a cost deduction. The user picks a grade from the purchase
 * calculator's list and enters grams. A live preview shows the value per gram and, once a weight
 * is entered, the total deducted. Confirming requires a positive weight and an entered rate. It
 * builds a `KalkPosten` into `Ergebnis` and closes with `DialogResult` true.
 */
using System.Windows;
using BrataZa.Core.Dienste;
using BrataZa.Core.Modelle;

namespace BrataZa.App;

/// <summary>
/// Übernimmt Restmetall als Posten der Kalkulation - nach Tageskurs ein Abschlag bei den Kosten.
/// Die wählbaren Sorten kommen aus dem Ankaufrechner.
/// </summary>
public partial class RestmetallDialog : Window
{
    private readonly Einstellungen _einst;
    public KalkPosten? Ergebnis { get; private set; }

    /// <summary>Die wählbaren Metalle - dieselben, die der Ankaufrechner kennt.</summary>
    public sealed record Sorte(AnkaufSorte Wert)
    {
        public string Text => Wert.Zusatz == "" ? Wert.Material : $"{Wert.Material} ({Wert.Zusatz})";
    }

    public RestmetallDialog(Einstellungen einst)
    {
        InitializeComponent();
        Fensterplatz.Begleiten(this, "Restmetall");
        _einst = einst;
        var sorten = AnkaufDienst.Sorten.Select(s => new Sorte(s)).ToList();
        SorteAuswahl.ItemsSource = sorten;
        // Preselects 750 gold if the list has it, otherwise the first entry; an empty list would
        // throw here.
        SorteAuswahl.SelectedItem = sorten.FirstOrDefault(s => s.Wert.Metall == "Gold" && s.Wert.Promille == 750) ?? sorten[0];
        // Focuses the weight field only once the window has loaded.
        Loaded += (_, _) => GrammFeld.Focus();
        Vorschau();
    }

    void Werte_Changed(object sender, RoutedEventArgs e) => Vorschau();

    void Vorschau()
    {
        // Change handlers can run while `InitializeComponent` is still building controls, before
        // `VorschauText` exists.
        if (VorschauText is null || SorteAuswahl.SelectedItem is not Sorte s) return;
        var kurs = KalkulationDienst.Kurs(_einst, s.Wert.Metall);
        if (kurs <= 0)
        {
            VorschauText.Text = $"Für {s.Wert.Metall} ist noch kein Kurs eingetragen. Bitte zuerst unter Einstellungen → " +
                                "Edelmetallkurse den Kurs eintragen.";
            return;
        }

        // The per-gram price is negative, because it reduces costs; it is negated for display. For
        // example, 10 g at -45.126 gives 451.26 € deducted.
        var pro = KalkulationDienst.RestmetallPreis(s.Wert.Metall, s.Wert.Promille, _einst);
        // Text that cannot be parsed counts as 0, which hides the deduction line.
        var g = Dialoge.Zahl(GrammFeld.Text) ?? 0;
        VorschauText.Text =
            $"Wert je Gramm: {-pro:N2} € (Kurs {kurs:N2} €/g Feinmetall, abzüglich {_einst.AnkaufAbzug:0.#} % " +
            "Scheidegutabzug)" +
            (g > 0 ? $"\nVon Ihren Kosten werden {Math.Round(g * -pro, 2, MidpointRounding.AwayFromZero):N2} € abgezogen." : "");
    }

    void Uebernehmen_Click(object sender, RoutedEventArgs e)
    {
        if (SorteAuswahl.SelectedItem is not Sorte s) return;
        if (Dialoge.Zahl(GrammFeld.Text) is not { } g || g <= 0) { FehlerText.Text = "Bitte das Gewicht in Gramm eintragen, zum Beispiel 12,4."; return; }
        // The rate is checked again because the preview only warns and does not block.
        if (KalkulationDienst.Kurs(_einst, s.Wert.Metall) <= 0)
        {
            FehlerText.Text = "Ohne Kurs lässt sich das Restmetall nicht bewerten. Bitte zuerst den Kurs in den Einstellungen eintragen.";
            return;
        }

        Ergebnis = KalkulationDienst.RestmetallPosten(s.Wert.Metall, s.Wert.Promille, g, _einst);
        DialogResult = true;
    }
}
