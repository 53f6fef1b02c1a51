/*
 * Asks for the start password and grants access by setting DialogResult to true. It accepts either
 * the regular password or the emergency password. The emergency password also switches the
 * password prompt off and saves that at once. Failed attempts are counted per window and lock the
 * window for a growing pause. "Passwort vergessen" reveals a panel whose button opens a prepared
 * email asking for the emergency password.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Input;
using BrataZa.Core.Dienste;
using BrataZa.Core.Modelle;

namespace BrataZa.App;

/// <summary>
/// Die Passwortabfrage beim Start: Passwort, Zwangspause bei Fehlversuchen und
/// „Passwort vergessen“ mit der Bitte um das Notfallpasswort per E-Mail.
/// </summary>
public partial class PasswortFenster : Window
{
    private readonly Einstellungen _einstellungen;
    /// <summary>
    /// Counts wrong entries only while this window exists. A restart begins again at zero.
    /// </summary>
    private int _fehlversuche;

    public const string SupportEmail = "hilfe@kontorhilfe.example";

    public PasswortFenster(Einstellungen einstellungen)
    {
        InitializeComponent();
        _einstellungen = einstellungen;
        Loaded += (_, _) => Eingabe.Focus();
    }

    private async void Oeffnen_Click(object sender, RoutedEventArgs e)
    {
        if (PasswortDienst.Pruefen(_einstellungen, Eingabe.Password))
        {
            DialogResult = true;
            return;
        }
        // Notfallpasswort: Passwortabfrage ausschalten und öffnen
        if (PasswortDienst.IstNotfallpasswort(Eingabe.Password))
        {
            // Saved immediately so that the prompt stays off on the next start.
            PasswortDienst.Zuruecksetzen(_einstellungen);
            App.Db.SaveChanges();
            Meldung.Info("BrataZa wurde mit dem Notfallpasswort geöffnet. Die Passwortabfrage ist jetzt ausgeschaltet.\n\nUnter Einstellungen können Sie ein neues Passwort festlegen.");
            DialogResult = true;
            return;
        }

        _fehlversuche++;
        Fehler.Visibility = Visibility.Visible;
        Eingabe.Clear();
        if (_fehlversuche >= 3)
        {
            IsEnabled = false;
            // The pause grows by 2 seconds per further failure: 2 s on the third wrong entry, 4 s
            // on the fourth, capped at 30 s from the seventeenth on. The window stays disabled
            // meanwhile, while the UI thread keeps running because of await.
            await Task.Delay(TimeSpan.FromSeconds(Math.Min(30, 2 * (_fehlversuche - 2))));
            IsEnabled = true;
        }
        Eingabe.Focus();
    }

    private void Vergessen_Click(object sender, RoutedEventArgs e)
    {
        VergessenBand.Visibility = Visibility.Visible;
    }

    private void Email_Click(object sender, RoutedEventArgs e)
    {
        // Subject and body are escaped for the mailto URI, so spaces and line breaks survive.
        var betreff = Uri.EscapeDataString("BrataZa: Notfallpasswort");
        var text = Uri.EscapeDataString("Guten Tag,\n\nich habe mein Passwort für BrataZa vergessen und bitte um das Notfallpasswort.\n\nFirma:\nAnschrift:\nTelefon:\n");
        try
        {
            App.Oeffnen($"mailto:{SupportEmail}?subject={betreff}&body={text}");
        }
        catch (Win32Exception)
        {
            // If no mail handler can be started, the address is shown instead.
            Meldung.Info("Bitte schreiben Sie an " + SupportEmail + ".");
        }
    }

    private void Eingabe_KeyDown(object sender, KeyEventArgs e)
    {
        // Any key press hides the error text from the last failed attempt.
        Fehler.Visibility = Visibility.Collapsed;
    }
}
