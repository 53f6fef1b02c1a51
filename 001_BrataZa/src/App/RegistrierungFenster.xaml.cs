/*
 * Registers a new installation in two stages driven by the same button. The first click checks the
 * contact data and consent and asks the server for a code. Storing the request in `_anmeldung`
 * switches the next click to checking the code. A matching code stores the confirmation proof and
 * finishes: the installation is registered, pending data is sent and the window closes with
 * `DialogResult` true. If the entered e-mail already has stored proof, no code is requested and it
 * finishes at once.
 */
using System.Net.Http;
using System.Windows;
using System.Windows.Input;
using BrataZa.Core.Dienste;
using BrataZa.Core.Lizenz;

namespace BrataZa.App;

/// <summary>Neues BrataZa: Grunddaten eintragen, per E-Mail-Code bestätigen und kostenlos oder im
/// Testbetrieb starten.</summary>
public partial class RegistrierungFenster : Window
{
    /// <summary>
    /// Null means stage one. It is set only after the server accepted a code request and cleared
    /// again by `EmailAendern_Click`; `Registrieren_Click` branches on it.
    /// </summary>
    private Anmeldung? _anmeldung; // steht fest, sobald der Code angefordert wurde

    const string OhneInternet =
        "BrataZa konnte brataza.example nicht erreichen. Für die Registrierung wird einmal eine " +
        "Internetverbindung gebraucht, damit wir Ihnen den Bestätigungscode schicken können. Bitte prüfen " +
        "Sie die Verbindung und versuchen Sie es noch einmal.";

    public RegistrierungFenster()
    {
        InitializeComponent();
        // Keeps the window inside the screen's work area, in height and in width.
        MaxHeight = SystemParameters.WorkArea.Height;
        if (Width > SystemParameters.WorkArea.Width) Width = SystemParameters.WorkArea.Width;
        GoldschmiedeCheck.IsChecked = App.Db.HoleEinstellungen().Goldschmiede;
    }

    void Datenschutz_Click(object sender, RoutedEventArgs e) =>
        App.Oeffnen("https://brataza.example/datenschutz.html");

    void Holen_Click(object sender, RoutedEventArgs e) =>
        BrataZa.App.Seiten.SicherungSeite.DatenHolen("");

    void Fehler(string text)
    {
        FehlerText.Text = text;
        FehlerText.Visibility = Visibility.Visible;
        FehlerText.BringIntoView();
    }

    /// <summary>
    /// One button serves both stages, so the click is routed by whether a code has already been
    /// requested.
    /// </summary>
    async void Registrieren_Click(object sender, RoutedEventArgs e)
    {
        FehlerText.Visibility = Visibility.Collapsed;

        if (_anmeldung is null)
        {
            await CodeAnfordern();
            return;
        }

        await CodePruefen();
    }

    /// <summary>Grunddaten prüfen, abschicken, Code-Feld freischalten. Nochmal anfordern schickt nur einen neuen Code.</summary>
    private async Task CodeAnfordern(Anmeldung? nochmal = null)
    {
        // On a resend the stored request is reused unchanged; otherwise a new one is filled from
        // the contact fields plus the edition and goldsmith choices.
        var neu = nochmal ?? Kontakt.Fuellen(new Anmeldung {
            Art = "Registrierung",
            Wunsch = Testen.IsChecked == true ? Edition.Test : Edition.Kostenlos,
            Goldschmiede = GoldschmiedeCheck.IsChecked == true
        });

        var hinweise = neu.Pruefen();
        // Consent is checked on resends too, and the message is collected with the data problems
        // so all of them show at once.
        if (Einwilligung.IsChecked != true) hinweise.Add("Bitte bestätigen Sie die Einwilligung zur Speicherung Ihrer Angaben.");
        if (hinweise.Count > 0) { Fehler(string.Join("\n", hinweise)); return; }

        var dienst = new LizenzDienst(App.Db);
        var e = App.Db.HoleEinstellungen();

        // Die Adresse ist schon bestätigt: ohne neuen Code abschließen.
        if (nochmal is null && e.EmailNachweis != "" &&
            string.Equals(e.EmailBestaetigt, neu.Email, StringComparison.OrdinalIgnoreCase))
        {
            await Abschliessen(neu with { EmailNachweis = e.EmailNachweis });
            return;
        }

        // A null answer means a network failure that `Server` has already reported.
        var antwort = await Server(s => s.CodeAnfordernAsync(dienst.InstallationsId(), neu.Email));
        if (antwort is null) return; // Meldung steht schon da
        if (!antwort.Ok) { Fehler(antwort.Meldung); return; }

        // Stage two starts only after the server confirmed; a failed request leaves the form in
        // stage one.
        _anmeldung = neu;
        // Locks the contact fields so the address the code went to cannot change; changing it goes
        // through `EmailAendern_Click`.
        Kontakt.IsEnabled = false;
        CodeHinweis.Text = $"Wir haben Ihnen gerade einen 6-stelligen Code an {neu.Email} geschickt. Bitte tragen Sie ihn hier ein.";
        CodeKarte.Visibility = Visibility.Visible;
        RegistrierenKnopf.Content = "Bestätigen und loslegen";
        CodeFeld.Text = "";
        CodeFeld.Focus();
        CodeKarte.BringIntoView();
    }

    private async Task CodePruefen()
    {
        var a = _anmeldung!;
        // Keeps digits only: "123 456" becomes "123456", while "12-345" leaves five digits and is
        // rejected.
        var code = new string(CodeFeld.Text.Where(char.IsDigit).ToArray());
        if (code.Length != 6) { Fehler("Bitte den 6-stelligen Code aus der E-Mail eintragen."); return; }

        var dienst = new LizenzDienst(App.Db);
        var antwort = await Server(s => s.CodePruefenAsync(dienst.InstallationsId(), a.Email, code));
        if (antwort is null) return;

        // An empty proof counts as failure even when `Ok` is set, since finishing needs it.
        if (!antwort.Ok || antwort.Nachweis == "")
        {
            Fehler(antwort.Meldung != "" ? antwort.Meldung : "Der Code stimmt nicht.");
            return;
        }

        // The confirmation is stored before finishing, so a later attempt with the same address
        // can skip the code.
        dienst.EmailBestaetigt(a.Email, antwort.Nachweis);
        await Abschliessen(a with { EmailNachweis = antwort.Nachweis });
    }

    /// <summary>Alles in Ordnung: Installation bei uns anmelden und in den Arbeitsbereich.</summary>
    private async Task Abschliessen(Anmeldung a)
    {
        var dienst = new LizenzDienst(App.Db);

        // Sets the goldsmith flag on the settings object returned by `HoleEinstellungen`.
        App.Db.HoleEinstellungen().Goldschmiede = a.Goldschmiede;
        dienst.Registrieren(dienst.Vorbereiten(a, App.Version));

        RegistrierenKnopf.IsEnabled = false;
        Mouse.OverrideCursor = System.Windows.Input.Cursors.Wait;
        // Network errors while sending are ignored: the window still closes with success, and the
        // button stays disabled.
        try { await dienst.AusstehendeSendenAsync(new BrataZaServer()); }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException) { }
        finally { Mouse.OverrideCursor = null; }

        DialogResult = true;
    }

    /// <summary>
    /// Locks the button and shows a wait cursor for one request. On network errors or timeouts it
    /// shows the offline message and returns null; other exceptions propagate, and the button is
    /// re-enabled in every case.
    /// </summary>
    private async Task<Bestaetigung?> Server(Func<BrataZaServer, Task<Bestaetigung?>> anfrage)
    {
        RegistrierenKnopf.IsEnabled = false;
        Mouse.OverrideCursor = System.Windows.Input.Cursors.Wait;
        try { return await anfrage(new BrataZaServer()); }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException) { Fehler(OhneInternet); return null; }
        finally { Mouse.OverrideCursor = null; RegistrierenKnopf.IsEnabled = true; }
    }

    private async void CodeNeu_Click(object sender, RoutedEventArgs e)
    {
        // Resending is possible only after a code was requested.
        if (_anmeldung is not { } a) return;
        FehlerText.Visibility = Visibility.Collapsed;
        await CodeAnfordern(a); // gleiche Daten, nur der Code kommt neu
    }

    private void EmailAendern_Click(object sender, RoutedEventArgs e)
    {
        // Returns to stage one so the data can be edited and a new code requested.
        _anmeldung = null;
        Kontakt.IsEnabled = true;
        CodeKarte.Visibility = Visibility.Collapsed;
        FehlerText.Visibility = Visibility.Collapsed;
        RegistrierenKnopf.Content = "Weiter: Code anfordern";
        Kontakt.Email.Focus();
    }
}
