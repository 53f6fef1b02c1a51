using Avalonia.Controls;
using Avalonia.Interactivity;

namespace BrataZa.Mac;

public partial class MailingSeite : UserControl
{
    /// <summary>Zeigt Anschrift und E-Mail des Empfängers, damit man sie vor dem Versand prüfen kann.</summary>
    private async void EmpfaengerPruefen_Click(object? sender, RoutedEventArgs e)
    {
        // Clicks from a control whose DataContext is not a recipient row do nothing.
        if ((sender as Control)?.DataContext is not MailingEmpfaengerZeile z) return;
        var k = z.Kunde;
        // An empty e-mail address shows as a dash.
        await Meldung.Info($"{k.Anzeigename}\n{k.Strasse}\n{k.Plz} {k.Ort}\n\nE-Mail: {(k.Email != "" ? k.Email : "–")}", "BrataZa");
    }
}
