using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using BrataZa.Core.Lizenz;
using BrataZa.Core.Modelle;

namespace BrataZa.Mac;

// Registrieren auf dem Mac.
public partial class RegistrierungFensterMac : Window
{
    // Bei fehlendem Internet dieser Text in roter Schrift unten.
    private const string OhneInternet =
        "BrataZa konnte hersteller.example nicht erreichen. Für die Registrierung " +
        "wird einmal eine Internetverbindung gebraucht, damit Sie den Bestätigungscode bekommen. " +
        "Bitte prüfen Sie die Verbindung und versuchen Sie es noch einmal.";

    private Anmeldung? _anmeldung;
    private bool _ergebnis;

    // Vorschläge für die Branche.
    private static readonly string[] Branchen =
    {
        "Goldschmied", "Juwelier", "Uhrmacher", "Elektro", "Sanitär und Heizung",
        "Maler und Lackierer", "Tischler / Schreiner", "Dachdecker", "Metallbau",
        "Kfz", "Friseur", "Garten- und Landschaftsbau", "Bau", "Sonstiges Handwerk"
    };

    // Die Programmversion für die Anmeldung.
    public static string Version => typeof(App).Assembly.GetName().Version?.ToString(3) + " für Mac";

    public RegistrierungFensterMac()
    {
        InitializeComponent();

        Branche.ItemsSource = Branchen;
        // Without a database only the Branche suggestions are set, and the fields stay empty.
        if (App.Db is null)
        {
            return;
        }

        // Vorbelegen mit den Firmendaten.
        Firma f = App.Db.HoleFirma();
        // Splits at the first space only: "Anna Maria Berg" gives Vorname "Anna" and Nachname
        // "Maria Berg". A single word goes to Nachname with Vorname left empty, and an empty
        // Inhaber leaves both empty.
        string[] n = f.Inhaber.Trim().Split(' ', 2, StringSplitOptions.RemoveEmptyEntries);
        Firma.Text = f.Name;
        Vorname.Text = n.Length > 1 ? n[0] : "";
        Nachname.Text = n.Length > 1 ? n[1] : n.FirstOrDefault() ?? "";
        Strasse.Text = f.Strasse;
        Plz.Text = f.Plz;
        Ort.Text = f.Ort;
        Telefon.Text = f.Telefon;
        Email.Text = f.Email;
        bool goldschmiede = App.Db.HoleEinstellungen().Goldschmiede;
        GoldschmiedeCheck.IsChecked = goldschmiede;
        // Beim Goldschmied die Branche vorausfüllen, sonst leer mit den Vorschlägen.
        Branche.Text = goldschmiede ? "Goldschmied" : "";

        // Der Mauszeiger in die Firma, wenn sie fehlt, sonst direkt in die E-Mail-Adresse.
        Opened += (_, _) => (Firma.Text == "" ? Firma : Email).Focus();
    }

    // Der Aufruf im Programm vor dem ersten Fenster: gibt true zurück, wenn das
    // Programm starten darf - ohne Fenster, wenn keine Registrierung nötig ist.
    public static async Task<bool> Abfragen()
    {
        LizenzDienst dienst = new(App.Db);
        if (!dienst.RegistrierungNoetig())
        {
            return true;
        }

        RegistrierungFensterMac fenster = new();
        TaskCompletionSource fertig = new();
        // The window is shown non-modally. The task completes on any close, including the title
        // bar, and the result is read afterwards.
        fenster.Closed += (_, _) => fertig.TrySetResult();
        fenster.Show();
        await fertig.Task;
        return fenster._ergebnis;
    }

    /// <summary>
    /// This is started without awaiting it. Network errors and timeouts are swallowed so that a
    /// later call can retry.
    /// </summary>
    public static async void AusstehendeSenden()
    {
        try
        {
            await new LizenzDienst(App.Db).AusstehendeSendenAsync(new BrataZaServer());
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        {
            // Ohne Verbindung: ein späterer Versuch sendet nach.
        }
    }

    // Übernimmt die ausgefüllten Felder in die Anmeldung.
    private Anmeldung Fuellen(Anmeldung a) => a with
    {
        Firma = T(Firma),
        Vorname = T(Vorname),
        Nachname = T(Nachname),
        Strasse = T(Strasse),
        Plz = T(Plz),
        Ort = T(Ort),
        Telefon = T(Telefon),
        Email = T(Email),
        Branche = (Branche.Text ?? "").Trim()
    };

    /// <summary>
    /// A null text counts as empty, and surrounding spaces are removed.
    /// </summary>
    private static string T(TextBox t) => (t.Text ?? "").Trim();

    private void Fehler(string text)
    {
        FehlerText.Text = text;
        FehlerText.IsVisible = true;
        FehlerText.BringIntoView();
    }

    private void Datenschutz_Click(object sender, RoutedEventArgs e)
    {
        // Öffentliche Datenschutzerklärung.
        const string url = "https://hersteller.example/datenschutz.html";
        try
        {
            // On macOS, "open" passes the link to the default browser. Elsewhere, shell execution
            // does the same.
            if (OperatingSystem.IsMacOS())
            {
                System.Diagnostics.Process.Start("open", new[] { url });
            }
            else
            {
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(url) { UseShellExecute = true });
            }
        }
        catch (Exception)
        {
            // If no browser can be started, the link is shown as text instead.
            Fehler("Die Datenschutzerklärung finden Sie unter " + url);
        }
    }

    private async void Registrieren_Click(object sender, RoutedEventArgs e)
    {
        FehlerText.IsVisible = false;

        if (_anmeldung is null)
        {
            // 1. Schritt: Anmeldedaten prüfen und den Code anfordern.
            await CodeAnfordern();
        }
        else
        {
            // 2. Schritt: den Code prüfen.
            await CodePruefen();
        }
    }

    // Der Server schickt bei richtigem Code einen Nachweis zurück, der mit der Anmeldung gesendet wird.
    private async Task CodePruefen()
    {
        Anmeldung a = _anmeldung!;
        // Only digits are kept, so "123 456" or "123-456" becomes "123456". The field's MaxLength
        // of 7 leaves room for one separator.
        string code = new(CodeFeld.Text?.Where(char.IsDigit).ToArray() ?? []);
        if (code.Length != 6)
        {
            Fehler("Bitte den 6-stelligen Code aus der E-Mail eintragen.");
            return;
        }

        LizenzDienst dienst = new(App.Db);
        Bestaetigung? b = await Server(s => s.CodePruefenAsync(dienst.InstallationsId(), a.Email, code));
        if (b is null)
        {
            return; // Serverfehler: die Meldung steht schon auf dem Bildschirm.
        }

        // A reply counts as confirmed only if it is Ok and carries a non-empty proof. A missing
        // message falls back to the default text.
        if (!b.Ok || b.Nachweis == "")
        {
            Fehler(b.Meldung != "" ? b.Meldung : "Der Code stimmt nicht.");
            return;
        }

        // Geprüft: die Anmeldung fertigstellen und gleich hinschicken.
        dienst.EmailBestaetigt(a.Email, b.Nachweis);
        await Abschliessen(a with
        {
            EmailNachweis = b.Nachweis
        });
    }

    // 'nochmal' ist der neue Code für dieselbe Anmeldung (aus 'CodeNeu_Click'),
    // ohne den Kontakt neu aus den Feldern zu nehmen - der ist bis zum Schluss gesperrt.
    private async Task CodeAnfordern(Anmeldung? nochmal = null)
    {
        Anmeldung a;
        if (nochmal is not null)
        {
            a = nochmal;
        }
        else
        {
            // A ticked Testen selects the trial, and anything else selects the free edition.
            a = new Anmeldung { Art = "Registrierung", Wunsch = Testen.IsChecked == true ? Edition.Test : Edition.Kostenlos, Goldschmiede = GoldschmiedeCheck.IsChecked == true };
            a = Fuellen(a);
        }

        List<string> fehler = a.Pruefen();
        // Consent is checked again on a resend, so unticking it blocks a new code.
        if (Einwilligung.IsChecked != true)
        {
            fehler.Add("Bitte bestätigen Sie die Einwilligung zur Speicherung Ihrer Angaben.");
        }

        if (fehler.Count > 0)
        {
            Fehler(string.Join("\n", fehler));
            return;
        }

        LizenzDienst dienst = new(App.Db);
        BrataZa.Core.Modelle.Einstellungen e = App.Db.HoleEinstellungen();

        // Ist diese E-Mail-Adresse schon bestätigt, wird ohne neuen Code abgeschlossen.
        if (nochmal is null && e.EmailNachweis != ""
            && string.Equals(e.EmailBestaetigt, a.Email, StringComparison.OrdinalIgnoreCase))
        {
            await Abschliessen(a with
            {
                EmailNachweis = e.EmailNachweis
            });
            return;
        }

        // Sonst den Bestätigungscode an a.Email schicken lassen.
        Bestaetigung? b = await Server(s => s.CodeAnfordernAsync(dienst.InstallationsId(), a.Email));
        if (b is null)
        {
            return; // Serverfehler oder kein Internet: die Meldung steht schon auf dem Bildschirm.
        }

        if (!b.Ok)
        {
            Fehler(b.Meldung);
            return;
        }

        // Die Anmeldung für den Code-Schritt merken.
        _anmeldung = a;

        // Zweiter Schritt: den Code eintragen. Die Felder oben sind gesperrt, damit der Kontakt
        // nicht geändert wird; 'E-Mail-Adresse ändern' entsperrt sie und verwirft den Code.
        Kontakt.IsEnabled = false;
        CodeHinweis.Text = $"Sie haben gerade einen 6-stelligen Code an {a.Email} bekommen. Bitte tragen Sie ihn hier ein.";
        CodeKarte.IsVisible = true;
        RegistrierenKnopf.Content = "Bestätigen und loslegen";
        CodeFeld.Text = "";
        CodeFeld.Focus();
        CodeKarte.BringIntoView();
    }

    private async Task Abschliessen(Anmeldung a)
    {
        LizenzDienst dienst = new(App.Db);
        // The registration is recorded locally before it is sent, so a failed send leaves it
        // pending for a later attempt.
        App.Db.HoleEinstellungen().Goldschmiede = a.Goldschmiede;
        dienst.Registrieren(dienst.Vorbereiten(a, Version));
        // The button stays disabled because the window closes at the end.
        RegistrierenKnopf.IsEnabled = false;
        Cursor = new Cursor(StandardCursorType.Wait);
        try
        {
            try
            {
                await dienst.AusstehendeSendenAsync(new BrataZaServer());
            }
            catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
            {
                // Ohne Verbindung: ein späterer Versuch sendet nach.
            }
        }
        finally
        {
            Cursor = Cursor.Default;
        }

        // Das Programm startet, auch wenn das Senden gerade nicht ging.
        _ergebnis = true;
        Close();
    }

    // Ein Server-Aufruf: Knopf sperren, Mauszeiger warten. Bei fehlendem Internet der Text
    // unten rot - und das Ergebnis dann null.
    private async Task<Bestaetigung?> Server(Func<BrataZaServer, Task<Bestaetigung>> anfrage)
    {
        RegistrierenKnopf.IsEnabled = false;
        Cursor = new Cursor(StandardCursorType.Wait);
        try
        {
            return await anfrage(new BrataZaServer());
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        {
            Fehler(OhneInternet);
            return null;
        }
        finally
        {
            Cursor = Cursor.Default;
            // The button is re-enabled after every call, including successful ones. Abschliessen
            // disables it again.
            RegistrierenKnopf.IsEnabled = true;
        }
    }

    private async void CodeNeu_Click(object sender, RoutedEventArgs e)
    {
        Anmeldung? a = _anmeldung;
        if (a is null)
        {
            return;
        }

        FehlerText.IsVisible = false;
        // The stored registration is reused instead of the fields, which stay locked during the
        // code step.
        await CodeAnfordern(a);
    }

    private void EmailAendern_Click(object sender, RoutedEventArgs e)
    {
        // Zurück zum Anmeldeschritt: die Felder werden wieder änderbar, der Code entfällt.
        _anmeldung = null;
        Kontakt.IsEnabled = true;
        CodeKarte.IsVisible = false;
        FehlerText.IsVisible = false;
        RegistrierenKnopf.Content = "Weiter: Code anfordern";
        Email.Focus();
    }

    private void Beenden_Click(object sender, RoutedEventArgs e)
    {
        // False keeps the program from starting.
        _ergebnis = false;
        Close();
    }
}
