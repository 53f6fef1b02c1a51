/*
 * Lets the user pick a license edition and an end date for a customer and returns them in Edition
 * and Bis when confirmed. The preset comes from the customer's status, notes and trade, and each
 * change of edition resets the date to today plus that edition's months.
 */
using System.Windows;
using BrataZa.Core.Lizenz;
using BrataZa.Core.Modelle;

namespace BrataZa.App;

public partial class FreischaltDialog : Window
{
    private record Wahl(Edition Edition, string Text, int Monate)
    {
        /// <summary>
        /// The selection list shows Text as its label.
        /// </summary>
        public override string ToString() => Text;
    }

    private static readonly Wahl[] Auswahl =
    [
        new(Edition.Handwerk, "Handwerk (Abo)", 12),
        new(Edition.Goldschmiede, "Handwerk mit Goldschmiede-Funktionen (Abo)", 12),
        new(Edition.Beta, "Beta-Tester (kostenlos, 2 Jahre)", 24),
        new(Edition.Test, "Test verlängern", 1),
        new(Edition.Kostenlos, "Kostenlos (z. B. Sperre aufheben)", 120),
    ];

    public Edition Edition { get; private set; }
    public DateOnly Bis { get; private set; }

    public FreischaltDialog(Kunde k)
    {
        InitializeComponent();

        KundeText.Text = k.Firma != "" ? k.Firma : (k.Vorname + " " + k.Nachname).Trim();
        StandText.Text = k.WkStatus;
        EditionAuswahl.ItemsSource = Auswahl;

        // Voreinstellung: wer schon einmal dabei war, bleibt bei seiner Art
        var goldschmied = k.WkStatus.Contains("Goldschmiede") || k.Notiz.Contains("Goldschmiede-Funktionen bis")
                          || k.Branche is "Goldschmied" or "Juwelier";
        // Index 4 is the free edition, used for a locked installation without a license date.
        // Index 1 is Goldschmiede; all other customers get Handwerk.
        EditionAuswahl.SelectedIndex =
            k.WkStatus.StartsWith("Installation gesperrt") && k.WkLizenzBis == null ? 4
            : goldschmied ? 1
            : 0;

        // Bestehendes Datum zeigen, sonst gilt die Laufzeit der gewählten Art
        if (k.WkLizenzBis is { } bis && bis > DateOnly.FromDateTime(DateTime.Today))
            BisDatum.SelectedDate = bis.ToDateTime(TimeOnly.MinValue);
    }

    private void Edition_Changed(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
    {
        // Bei Wechsel der Art die Laufzeit neu setzen
        if (EditionAuswahl.SelectedItem is Wahl w)
            BisDatum.SelectedDate = DateTime.Today.AddMonths(w.Monate);
    }

    private void Ok_Click(object sender, RoutedEventArgs e)
    {
        // No edition, no date or a past date leaves the dialog open without a message.
        if (EditionAuswahl.SelectedItem is not Wahl w || BisDatum.SelectedDate is not { } d || d < DateTime.Today)
            return;
        Edition = w.Edition;
        // The time of day is dropped.
        Bis = DateOnly.FromDateTime(d);
        DialogResult = true;
    }
}
