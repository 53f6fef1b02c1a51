/*
 * Gates app start-up behind a password window. Abfragen reads the stored settings and, if a
 * password is required, shows the window and waits until it closes. The button handlers set the
 * shared _ergebnis flag before closing, and Abfragen returns that flag to say whether the main
 * window may open. A wrong password counts toward a growing lockout, while the emergency password
 * resets the password check and saves the change.
 */
using Avalonia.Interactivity;
using Avalonia.Media;
using System;
using System.Diagnostics;
using System.Threading.Tasks;
using BrataZa.Core.Dienste;
using BrataZa.Core.Modelle;

namespace BrataZa.Mac;

public partial class PasswortFensterMac : Avalonia.Controls.Window
{
    public const string SupportEmail = "support@brataza.example";

    private readonly Einstellungen _einstellungen;
    private int _fehlversuche;
    private bool _ergebnis;

    /// <summary>
    /// Parameterless path that uses freshly constructed settings instead of the ones loaded from
    /// App.Db.
    /// </summary>
    public PasswortFensterMac() : this(new Einstellungen()) { }

    private PasswortFensterMac(Einstellungen einstellungen)
    {
        InitializeComponent();
        _einstellungen = einstellungen;
        Opened += (_, _) => Eingabe.Focus();
    }

    /// <summary>
    /// Prüft, ob geöffnet werden darf.  Ergebnis: ob das Hauptfenster
    /// aufgehen soll.
    /// </summary>
    public static async Task<bool> Abfragen()
    {
        var einstellungen = App.Db.HoleEinstellungen();

        // Keine Passwortabfrage verlangt: Tor auf.
        if (!PasswortDienst.Abfragen(einstellungen))
            return true;

        var fenster = new PasswortFensterMac(einstellungen);
        var fertig = new TaskCompletionSource();
        // The window is non-modal, so completion is tied to Closed; closing through the title bar
        // leaves _ergebnis at its default false.
        fenster.Closed += (_, _) => fertig.TrySetResult();
        fenster.Show();
        await fertig.Task;
        // Read only after Closed has fired, so the value set by whichever handler closed the
        // window is the final one.
        return fenster._ergebnis;
    }

    private async void Oeffnen_Click(object? sender, RoutedEventArgs e)
    {
        string eingabe = Eingabe.Text ?? "";

        if (PasswortDienst.Pruefen(_einstellungen, eingabe))
        {
            _ergebnis = true;
            Close();
            return;
        }

        if (PasswortDienst.IstNotfallpasswort(eingabe))
        {
            PasswortDienst.Zuruecksetzen(_einstellungen);
            App.Db.SaveChanges();
            _ergebnis = true;
            // Hidden rather than closed so Abfragen keeps waiting until the notice is dismissed;
            // the Close below then finishes it with true.
            Hide();
            await Meldung.Info(
                "BrataZa wurde mit dem Notfallpasswort geöffnet. " +
                "Die Passwortabfrage ist jetzt ausgeschaltet.\n\n" +
                "Unter Einstellungen können Sie ein neues Passwort festlegen.",
                "BrataZa");
            Close();
            return;
        }

        _fehlversuche++;
        Fehler.IsVisible = true;
        Eingabe.Text = "";

        if (_fehlversuche >= 3)
        {
            IsEnabled = false;
            // Lockout starts at the third miss: 3 gives 2 s, 4 gives 4 s, 17 gives 30 s, and 18
            // would give 32 s but is capped at 30.
            await Task.Delay(
                TimeSpan.FromSeconds(Math.Min(30, 2 * (_fehlversuche - 2))));
            IsEnabled = true;
        }

        Eingabe.Focus();
    }

    private void Beenden_Click(object? sender, RoutedEventArgs e)
    {
        _ergebnis = false;
        Close();
    }

    private void Vergessen_Click(object? sender, RoutedEventArgs e)
    {
        VergessenBand.IsVisible = true;
    }

    private async void Email_Click(object? sender, RoutedEventArgs e)
    {
        // Escaping turns spaces and line breaks into percent codes so subject and body survive
        // inside the mailto URI.
        string betreff = Uri.EscapeDataString("BrataZa: Notfallpasswort");
        string text = Uri.EscapeDataString(
            "Guten Tag,\n\n" +
            "ich habe mein Passwort für BrataZa vergessen und bitte " +
            "um das Notfallpasswort.\n\n" +
            "Firma:\nAnschrift:\nTelefon:\n");
        string adresse = $"mailto:{SupportEmail}?subject={betreff}&body={text}";

        try
        {
            // macOS hands the link to the open command; other systems use shell execution.
            if (OperatingSystem.IsMacOS())
                Process.Start("open", new[] { adresse });
            else
                Process.Start(new ProcessStartInfo(adresse) { UseShellExecute = true });
        }
        catch (Exception)
        {
            // If no mail handler starts, the support address is shown for manual use.
            await Meldung.Info(
                $"Bitte schreiben Sie an {SupportEmail}.", "BrataZa");
        }
    }

    private void Eingabe_KeyDown(object? sender, Avalonia.Input.KeyEventArgs e)
    {
        // Eine neue Eingabe blendet die Fehlermeldung aus.
        if (e.Key != Avalonia.Input.Key.Enter)
            Fehler.IsVisible = false;
    }
}
