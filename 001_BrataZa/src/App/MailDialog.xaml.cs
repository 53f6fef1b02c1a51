/*
 * Lets the user write a mail prefilled by the caller and send it through MailKonto.SendenAsync.
 * Attachment files are read into memory when given and when added. After a successful send the
 * dialog sets Empfaenger and Gesendet for the caller and, if a print path was passed, prints that
 * file when the print-copy option is on. A failed send leaves the dialog open with a readable
 * error from MailFehler.
 */
using System.IO;
using System.Windows;
using BrataZa.Core.Dienste;
using BrataZa.Core.Modelle;

namespace BrataZa.App;

/// <summary>
/// Mail verfassen und direkt aus dem Programm heraus über das in den
/// Einstellungen eingetragene Mailkonto senden.
/// </summary>
public partial class MailDialog : Window
{
    /// <summary>
    /// Attachments are held as bytes; an unreadable path passed in makes the constructor throw.
    /// </summary>
    private readonly List<MailAnhang> _anhaenge;
    private readonly string _druckPfad;

    /// <summary>Empfänger, an den gesendet wurde.</summary>
    public string Empfaenger { get; private set; } = "";
        public bool Gesendet { get; private set; }

    public MailDialog(string an, string betreff, string text, IEnumerable<string> anhangPfade, string druckPfad = null)
    {
        _druckPfad = druckPfad;
        InitializeComponent();
        Fensterplatz.Begleiten(this, "Mail");
        AnFeld.Text = an;
        BetreffFeld.Text = betreff;
        TextFeld.Text = text;
        _anhaenge = anhangPfade.Select(p => new MailAnhang(Path.GetFileName(p), File.ReadAllBytes(p))).ToList();
        AnhaengeZeigen();

        var firma = App.Db.HoleFirma();
        // Shows the company address, or the SMTP user name when that address is empty.
        VonText.Text = "Von: " + (firma.Email != "" ? firma.Email : App.Db.HoleEinstellungen().SmtpBenutzer);
        // The print-copy option appears only with a print path and starts from the stored setting.
        if (druckPfad != null)
        {
            KopieCheck.Visibility = Visibility.Visible;
            KopieCheck.IsChecked = App.Db.HoleEinstellungen().KopieDrucken;
        }

        // Focuses the recipient field when it is empty, otherwise the body.
        Loaded += (_, _) => (AnFeld.Text == "" ? (UIElement)AnFeld : TextFeld).Focus();
    }

    private void AnhaengeZeigen()
    {
        // Sizes round up by one: 500 bytes shows as 1 KB, 2048 bytes as 3 KB.
        AnhangText.Text = _anhaenge.Count == 0
            ? "Kein Anhang"
            : "Anhang: " + string.Join(", ", _anhaenge.Select(a => $"{a.Dateiname} ({a.Daten.Length / 1024 + 1} KB)"));
    }

    private void Anhang_Click(object sender, RoutedEventArgs e)
    {
        var dlg = new Microsoft.Win32.OpenFileDialog
        {
            Filter = "Alle Dateien|*.*|PDF und Bilder|*.pdf;*.jpg;*.jpeg;*.png",
            Multiselect = true,
        };
        if (dlg.ShowDialog(this) != true) return;

        foreach (var pfad in dlg.FileNames)
            _anhaenge.Add(new MailAnhang(Path.GetFileName(pfad), File.ReadAllBytes(pfad)));

        // Summed as long; the warning does not remove any attachment.
        if (_anhaenge.Sum(a => (long)a.Daten.Length) > 20 * 1024 * 1024)
            Meldung.Info("Die Anhänge sind zusammen größer als 20 MB. Viele Postfächer nehmen so große Mails nicht an.");

        AnhaengeZeigen();
    }

    private async void Senden_Click(object sender, RoutedEventArgs e)
    {
        FehlerText.Text = "";
        // Both buttons stay disabled while sending, so the mail cannot be sent twice or the dialog
        // closed mid-send.
        SendenKnopf.IsEnabled = AbbrechenKnopf.IsEnabled = false;
        SendenKnopf.Content = "Wird gesendet …";

        try
        {
            // Kopie an mich und Ablegen im Gesendet-Ordner nach den Einstellungen.
            var hinweis = await MailKonto.SendenAsync(AnFeld.Text, BetreffFeld.Text, TextFeld.Text, _anhaenge);
            // Set only after a successful send, with surrounding spaces trimmed.
            Empfaenger = AnFeld.Text.Trim();
            Gesendet = true;

            if (hinweis != null) Meldung.Info(hinweis);

            if (_druckPfad != null)
            {
                var einst = App.Db.HoleEinstellungen();
                // The stored setting is changed and saved only when the checkbox differs from it.
                if (einst.KopieDrucken != (KopieCheck.IsChecked == true))
                {
                    einst.KopieDrucken = KopieCheck.IsChecked == true;
                    App.Db.SaveChanges();
                }
                if (einst.KopieDrucken) App.Drucken(_druckPfad);
            }

            Close();
        }
        catch (Exception ex)
        {
            // The buttons are re-enabled so the user can correct the input and try again.
            FehlerText.Text = "Die E-Mail wurde nicht gesendet: " + MailFehler.Text(ex);
            SendenKnopf.IsEnabled = AbbrechenKnopf.IsEnabled = true;
            SendenKnopf.Content = "Senden";
        }
    }
}
