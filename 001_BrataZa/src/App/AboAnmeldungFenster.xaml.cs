using System.Windows;
using System.Windows.Controls;
using BrataZa.Core.Fachwissen;
using BrataZa.Core.Lizenz;
using BrataZa.Core.Modelle;
using BrataZa.Core.Verschluesselung;

namespace BrataZa.App;

/// <summary>
/// Die Abo-Anmeldung: Der Kunde wählt den Tarif (netto, Brutto in Klammern),
/// prüft seine Firmendaten, gibt Kontoinhaber und IBAN an und erteilt das
/// SEPA-Mandat mit Zustimmung zu den AGB. Nach dem Absenden zeigt ein
/// eigenes Fenster die Bestätigung.
/// </summary>
public partial class AboAnmeldungFenster : Window
{
    private readonly List<RadioButton> _tarife = [];

    public AboAnmeldungFenster()
    {
        InitializeComponent();
        Fensterplatz.Begleiten(this, "AboAnmeldung");

        // Vorauswahl: die Edition des Betriebs, monatlich.
        var goldschmiede = App.Db.HoleEinstellungen().Goldschmiede;
        foreach (var tarif in Anbieter.Tarife)
        {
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
        try { App.Oeffnen(url); }
        catch (Exception ex)
        {
            // The address stays in the message so the page can still be opened by hand.
            FehlerText.Text = "Die Seite ließ sich nicht öffnen (" + ex.Message +
                "). Sie finden sie unter " + url;
        }
    }

    private async void Bestellen_Click(object sender, RoutedEventArgs e)
    {
        // Any error from the previous attempt is cleared first.
        FehlerText.Text = "";
        var firma = App.Db.HoleFirma();
        var kunde = new Kunde
        {
            FirmenName = firma.Name, Strasse = firma.Strasse, PLZ = firma.PLZ,
            Ort = firma.Ort, Email = firma.Email, Telefon = firma.Telefon,
        };
        // The company data is loaded into the contact form and validated there, so gaps are
        // reported before the order goes out.
        Kontakt.Zeigen(kunde);
        var fehler = Kontakt.Pruefen();
        if (fehler != null) { FehlerText.Text = fehler; return; }
        if (Kontoinhaber.Text.Trim().Length < 2)
        { FehlerText.Text = "Bitte den Kontoinhaber angeben."; return; }

        // The cleaned IBAN is the one that is validated and the one that is stored.
        var iban = Zahlungsdaten.BereinigeIban(Iban.Text);
        var ibanFehler = Zahlungsdaten.PruefeIban(iban);
        if (ibanFehler != null) { FehlerText.Text = ibanFehler; return; }

        if (MandatCheck.IsChecked != true)
        { FehlerText.Text = "Bitte die SEPA-Einzugsermächtigung bestätigen."; return; }
        if (AgbCheck.IsChecked != true)
        { FehlerText.Text = "Bitte die AGB / Allgemeinen Geschäftsbedingungen bestätigen, bevor Sie bestellen."; return; }

        var anmeldung = new Anmeldung
        {
            Tarif = _tarife.First(r => r.IsChecked == true).Tag is Tarif t
                ? t.Schluessel : Anbieter.Tarif.Schluessel,
            Required = 1, // Zustimmung vorhanden
            AgbZugestimmt = 1,
            FirmenName = kunde.FirmenName ?? "", Strasse = kunde.Strasse ?? "",
            PLZ = kunde.PLZ ?? "", Ort = kunde.Ort ?? "",
            Email = kunde.Email ?? "", Telefon = kunde.Telefon ?? "",
            ZahlungsartId = "RCUR",
            Kontoinhaber = Kontoinhaber.Text.Trim(), Iban = iban,
            Mandatsdatum = DateOnly.FromDateTime(DateTime.Today),
        };
        // Disabled while the request is running so a second click cannot send a second
        // registration.
        BestellenKnopf.IsEnabled = false;
        BestellenKnopf.Content = "Wird gesendet …";
        try
        {
            await Lizenzanbieter.AnmeldenAsync(anmeldung);
            // The form is hidden before the confirmation opens so only one dialog is visible. The
            // confirmation's result then becomes this window's result for the caller.
            Hide();
            DialogResult = new AboBestaetigungFenster(anmeldung) { Owner = Owner }.ShowDialog() == true;
        }
        catch (Exception ex)
        {
            // Only on failure is the button restored, so the customer can correct the data and
            // send again.
            BestellenKnopf.IsEnabled = true;
            BestellenKnopf.Content = "Kostenpflichtig bestellen";
            FehlerText.Text = ex.Message;
        }
    }
}
