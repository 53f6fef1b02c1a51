/*
 * Runs the subscription order form. The window lists one radio button per offered tariff and
 * preselects the monthly tariff that matches the business's edition. It also prefills the account
 * holder from the company name and shows the mandate text. On ordering, the checked tariff, the
 * account fields and the two consent checkboxes are merged with the contact form into one
 * Anmeldung and validated. The order is then stored through LizenzDienst and sending every pending
 * order is tried once. The dialog closes with a true result either way, and a message says whether
 * the order arrived or is waiting to be sent.
 */
using System.Net.Http;
using System.Windows;
using System.Windows.Controls;
using BrataZa.Core.Dienste;
using BrataZa.Core.Lizenz;
using BrataZa.Core.Modelle;
using BrataZa.Core.Lizenz;

namespace BrataZa.App;

/// <summary>
/// Die Abo-Anmeldung: Der Kunde wählt den Tarif (netto, Brutto in Klammern),
/// prüft seine Firmendaten, gibt Kontoinhaber und IBAN an und erteilt das
/// SEPA-Mandat mit Zustimmung zu den AGB. Nach dem Absenden zeigt ein
/// eigenes Fenster die Bestätigung.
/// </summary>
public partial class AboAnmeldungFenster : Window
{
    /// <summary>
    /// Filled in tariff order; each button's Tag holds its Tarif so Bestellen_Click can recover the
    /// choice from whichever button is checked.
    /// </summary>
    private readonly List<RadioButton> _tarife = [];

    public AboAnmeldungFenster()
    {
        InitializeComponent();
        Fensterplatz.Begleiten(this, "AboAnmeldung");

        // Vorauswahl: die Edition des Betriebs, monatlich.
        var goldschmiede = App.Db.HoleEinstellungen().Goldschmiede;
        foreach (var tarif in Anbieter.Tarife)
        {
            // Checked only for a monthly tariff whose edition matches the setting: with
            // Goldschmiede set, the monthly Goldschmiede tariff; otherwise a monthly tariff of any
            // other edition.
            var punkt = new RadioButton
            {
                Content = tarif.Text,
                Tag = tarif,
                Margin = new Thickness(0, 6, 0, 0),
                GroupName = "Tarif",
                IsChecked = !tarif.Jaehrlich &&
                    (tarif.Edition == Edition.Goldschmiede) == goldschmiede,
            };
            _tarife.Add(punkt);
            TarifListe.Children.Add(punkt);
        }
        TarifListe.Children.Add(new TextBlock
        {
            Style = (Style)FindResource("Leise"),
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 8, 0, 0),
            Text = "Preise netto zzgl. 19 % MwSt., der Bruttopreis steht jeweils " +
                "in Klammern. Monatsabos sind jederzeit zum Monatsende kündbar, " +
                "Jahresabos laufen zwölf Monate; die genauen Kündigungsfristen " +
                "stehen in den AGB.",
        });

        var firma = App.Db.HoleFirma();
        // Only a default; the field stays editable and is trimmed on ordering.
        Kontoinhaber.Text = firma.Name;
        MandatText.Text = "Ich ermächtige Muster Softwarehaus, Zahlungen für mein BrataZa-Abo " +
            "von meinem Konto mittels Lastschrift einzuziehen. Zugleich weise ich mein Kreditinstitut an, " +
            "die von Muster Softwarehaus auf mein Konto gezogenen Lastschriften einzulösen.\n\n" +
            "Hinweis: Ich kann innerhalb von acht Wochen, beginnend mit dem Belastungsdatum, " +
            "die Erstattung des belasteten Betrages verlangen. Es gelten dabei die mit meinem " +
            "Kreditinstitut vereinbarten Bedingungen. Gläubiger-Identifikationsnummer und " +
            "Mandatsreferenz erhalte ich mit der ersten Rechnung.";
    }

    private void Agb_Click(object sender, RoutedEventArgs e) =>
        LinkOeffnen("https://muster-softwarehaus.example/agb.html");
    private void Widerruf_Click(object sender, RoutedEventArgs e) =>
        LinkOeffnen("https://muster-softwarehaus.example/agb.html#widerruf");

    private void LinkOeffnen(string url)
    {
        // A failure to open the page is not rethrown; the message and the address are shown in the
        // error line instead.
        try { App.Oeffnen(url); }
        catch (Exception ex)
        {
            FehlerText.Text = "Die Seite ließ sich nicht öffnen (" + ex.Message +
                "). Sie finden sie unter " + url;
        }
    }

    private async void Bestellen_Click(object sender, RoutedEventArgs e)
    {
        FehlerText.Text = "";
        // The contact form holds the company data; the order is validated as a whole, so gaps are
        // reported before the order goes out.
        var tarif = _tarife.FirstOrDefault(r => r.IsChecked == true)?.Tag as Tarif;
        // The consent timestamps are set only when the matching box is ticked and stay null
        // otherwise, so Pruefen sees the missing consent.
        var anmeldung = Kontakt.Fuellen(new Anmeldung
        {
            Art = Anmeldung.ArtAbo,
            Wunsch = tarif?.Edition ?? Edition.Handwerk,
            Jaehrlich = tarif?.Jaehrlich ?? false,
            Goldschmiede = tarif?.Edition == Edition.Goldschmiede,
            Kontoinhaber = Kontoinhaber.Text.Trim(), Iban = Iban.Text,
            MandatAm = MandatCheck.IsChecked == true ? DateTime.Now : null,
            AgbAm = AgbCheck.IsChecked == true ? DateTime.Now : null,
        });
        var fehler = anmeldung.Pruefen();
        // Errors are shown one per line and nothing is stored or sent.
        if (fehler.Count > 0) { FehlerText.Text = string.Join("\n", fehler); return; }

        var dienst = new LizenzDienst(App.Db);
        // The order is stored before sending, so a failed send goes out on a later start.
        dienst.AboAnmelden(dienst.Vorbereiten(anmeldung, App.Version));
        // Disabled so the order cannot be submitted twice during the await; it is never re-enabled
        // because the window closes afterwards.
        BestellenKnopf.IsEnabled = false;
        BestellenKnopf.Content = "Wird gesendet …";
        bool zugestellt;
        try
        {
            // Counts as delivered only if sending reports success and the stored pending order
            // (AboAusstehend) has been emptied afterwards.
            zugestellt = await dienst.AusstehendeSendenAsync(new BrataZaServer()) && App.Db.HoleEinstellungen().AboAusstehend == "";
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        {
            zugestellt = false;
        }
        Meldung.Info(zugestellt
            ? "Vielen Dank! Ihre Bestellung ist bei BrataZa angekommen. Sobald sie bearbeitet ist, schaltet sich Ihr Programm beim nächsten Start automatisch frei."
            : "Vielen Dank! Ihre Bestellung ist gespeichert und wird gesendet, sobald eine Internetverbindung besteht.");
        // True in both outcomes, because the order is already stored.
        DialogResult = true;
    }
}
