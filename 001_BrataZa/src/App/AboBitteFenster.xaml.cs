using System.Windows;
using BrataZa.Core.Dienste;
using BrataZa.Core.Lizenz;

namespace BrataZa.App;

/// <summary>
/// Die Vorwarnung: Der Umsatzschnitt der letzten Monate liegt über der
/// Grenze, bis zu der das Programm kostenlos ist. Das Fenster nennt den
/// Schnitt und den Termin der Sperre und führt zur Abo-Anmeldung.
/// </summary>
public partial class AboBitteFenster : Window
{
    public AboBitteFenster(LizenzStatus status)
    {
        InitializeComponent();
        Umsatz.Text = "herzlichen Glückwunsch, Ihr Betrieb wächst! Ihr Umsatz lag in den " +
            $"letzten 3 Monaten im Schnitt bei " +
            $"{status.Umsatzschnitt:N2} € netto im Monat und damit über der Grenze " +
            $"von {2500m:N0} €, bis zu der BrataZa kostenlos ist.";
        Vorwarnung.Text = VorwarnText(status);
        // Once blocked there is no "later", so the button only closes the window.
        if (status.Gesperrt)
            Spaeter.Content = "Schließen";
    }

    /// <summary>Der Text der Vorwarnung oder, nach Eintritt der Sperre, der Sperre.</summary>
    public static string VorwarnText(LizenzStatus status)
    {
        // Without a status or a known block date, the text only speaks of the 30-day period.
        if (status is null || (!status.Gesperrt && status.SperreAb is null))
            return "Bitte beachten Sie: Ohne Abo lassen sich in 30 Tagen keine neuen Rechnungen mehr erstellen. " +
                "Ihre bisherigen Belege und Daten bleiben natürlich jederzeit zugänglich.";
        if (status.Gesperrt)
            return $"Seit dem {status.SperreAb:dd.MM.yyyy} lassen sich ohne Abo keine neuen Rechnungen mehr erstellen. " +
                "Ihre bisherigen Belege, Kunden und Artikel können Sie weiter ansehen, drucken und sichern. " +
                "Mit einem Abo geht es sofort weiter.";
        return $"Bitte beachten Sie: Ohne Abo lassen sich ab dem {status.SperreAb:dd.MM.yyyy} keine neuen Rechnungen mehr erstellen. " +
            "Ihre bisherigen Belege und Daten bleiben natürlich jederzeit zugänglich.";
    }

    private void Abo_Click(object sender, RoutedEventArgs e)
    {
        Hide();
        // Hidden first, so the registration replaces this window. Its result is passed on to the
        // caller.
        DialogResult = new AboAnmeldungFenster { Owner = Owner }.ShowDialog() == true;
    }
}
