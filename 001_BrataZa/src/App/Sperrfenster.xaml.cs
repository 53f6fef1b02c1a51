/*
 * A window for a locked installation: it explains the lock, lets the user copy their data to a
 * folder of their choice, offers contact links, and asks the licence service to check again with
 * the server, closing with a true dialog result once the lock is lifted.
 */
using System;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;
using System.IO;
using System.Windows;
using System.Windows.Input;
using BrataZa.Core.Dienste;
using BrataZa.Core.Lizenz;

namespace BrataZa.App;

public partial class SperrFenster : Window
{
    public SperrFenster()
    {
        InitializeComponent();
        Text.Text =
            "Diese Installation von BrataZa wurde gesperrt, zum Beispiel weil die Angaben bei der Registrierung nicht gestimmt haben.\n\n" +
            "Ihre bisherigen Daten gehen dabei nicht verloren: Mit „Meine Daten sichern“ speichern Sie sie jederzeit auf einen USB-Stick oder in einen Ordner. " +
            "Wenn Sie meinen, dass es sich um einen Irrtum handelt, melden Sie sich bitte bei uns.";
    }

    private void Mail_Click(object sender, RoutedEventArgs e)
        => App.Oeffnen("mailto:info@hersteller.example?subject=Werk%20Kontor%20gesperrt");

    private void Webseite_Click(object sender, RoutedEventArgs e)
        => App.Oeffnen("https://hersteller.example");

    /// <summary>
    /// Shows a result line in the resource colour "Ok" or "Fehler"; each call overwrites the
    /// previous message.
    /// </summary>
    private void Ergebnis(string text, bool ok)
    {
        ErgebnisText.Text = text;
        ErgebnisText.Foreground = (System.Windows.Media.Brush)FindResource(ok ? "Ok" : "Fehler");
        ErgebnisText.Visibility = Visibility.Visible;
    }

    private void Sichern_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new Microsoft.Win32.OpenFolderDialog { Title = "Ordner für die Sicherung Ihrer Daten wählen (z. B. USB-Stick)" };
        if (dialog.ShowDialog() != true) return;
        // Both paths are normalised with GetFullPath before the case-insensitive prefix
        // comparison, so a target inside the data folder is refused and the backup is not written
        // into the data it copies.
        if (Path.GetFullPath(dialog.FolderName).StartsWith(Path.GetFullPath(App.Datenordner), StringComparison.OrdinalIgnoreCase))
        { Ergebnis("Dieser Ordner gehört zu den BrataZa-Daten selbst. Bitte wählen Sie einen anderen Ort.", false); return; }
        try
        {
            // The wait cursor is cleared in finally, whether the backup succeeds or fails with one
            // of the caught exceptions.
            Mouse.OverrideCursor = Cursors.Wait;
            var datei = new SicherungDienst(App.Db, App.Datenordner).Erstellen(dialog.FolderName);
            Ergebnis("Gesichert: " + datei, true);
        }
        catch (Exception ex) when (ex is InvalidOperationException or IOException or UnauthorizedAccessException)
        { Ergebnis("Die Sicherung hat nicht geklappt: " + ex.Message, false); }
        finally { Mouse.OverrideCursor = null; }
    }

    private async void Pruefen_Click(object sender, RoutedEventArgs e)
    {
        var dienst = new LizenzDienst(App.Db);
        try
        {
            Mouse.OverrideCursor = Cursors.Wait;
            // A caught network, timeout or parsing failure ends the handler early, so the lock
            // state below is read only after a completed server check.
            await dienst.ServerAbgleichAsync(new BrataZaServer(), Version.Parse(App.Version), true);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or JsonException or InvalidOperationException)
        { Ergebnis("Die Verbindung zu hersteller.example hat nicht geklappt. Bitte prüfen Sie die Internetverbindung.", false); return; }
        finally { Mouse.OverrideCursor = null; }

        // Setting DialogResult closes the window and returns true to the caller of ShowDialog,
        // which only works if the window was opened modally.
        if (dienst.Komplettsperre())
            Ergebnis("Die Installation ist weiterhin gesperrt.", false);
        else
            DialogResult = true; // Die Installation ist wieder freigegeben.
    }
}
