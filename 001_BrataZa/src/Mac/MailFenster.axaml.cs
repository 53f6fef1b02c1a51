using Avalonia.Controls;
using System.Diagnostics;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using BrataZa.Core.Druck;
using BrataZa.Core.Dienste;
using BrataZa.Core.Modelle;

namespace BrataZa.Mac;

/// <summary>
/// E-Mail verfassen: Empfänger, Betreff und Text sind vorbelegt und dürfen geändert werden,
/// Empfänger auch mehrere (Komma). Angehängt wird das PDF des Belegs und – wenn der Beleg eine
/// E-Rechnung ist – die ZUGFeRD-Datei. Gesendet wird bei eingestellten
/// E-Mail-Zugängen selbst; sonst an macOS Mail übergeben. Erst nach dem echten Versand wird
/// die Übergabe protokolliert.
/// </summary>
public partial class MailFenster : Window
{
    public string Empfaenger { get; private set; } = "";
    public bool Gesendet { get; private set; }
    public string? Hinweis { get; private set; }
    public bool KopieGewuenscht { get; private set; }
    private readonly List<MailAnhang> _anhaenge;
    private readonly string? _druckPfad;

    public MailFenster() : this("", "", "", [], null) { }

    public MailFenster(string an, string betreff, string text,
                       IEnumerable<string> anhangPfade, string? druckPfad = null)
    {
        _druckPfad = druckPfad;
        InitializeComponent();
        AnFeld.Text = an;
        BetreffFeld.Text = betreff;
        TextFeld.Text = text;
        _anhaenge = [];
        foreach (var pfad in anhangPfade)
            _anhaenge.Add(new MailAnhang(Path.GetFileName(pfad), File.ReadAllBytes(pfad)));
        AnhaengeZeigen();
        // Der Absender ist die eigene E-Mail-Adresse – nicht irgendein Postfach, in dem zufällig
        // ein Mail-Konto angelegt ist. Erst wenn die Firma keine hat, gilt der Mail-Zugang.
        var firma = App.Db.HoleFirma();
        VonText.Text = "Von: " + (firma.Email != "" ? firma.Email : App.Db.HoleEinstellungen().SmtpBenutzer);
        if (druckPfad != null)
        {
            KopieCheck.IsVisible = true;
            KopieCheck.IsChecked = App.Db.HoleEinstellungen().KopieDrucken;
        }
        // The To field gets focus when it is empty, otherwise the text, where editing usually
        // starts.
        Opened += (_, _) => (string.IsNullOrWhiteSpace(AnFeld.Text) ? AnFeld : TextFeld).Focus();
    }

    /// <summary>Das PDF eines Belegs als Anhang an die Standard-Mail-App übergeben.</summary>
    public static async Task MitBelegSenden(Window owner, Beleg b)
    {
        // Eine Rechnung, die noch nicht festgeschrieben ist, trägt nur den „Entwurf"-Stempel auf
        // dem PDF – und in der E-Mail „Entwurf Re-0005". Wer sie so verschickt, versendet eine
        // andere Rechnung als die, die im Kassenbuch und im Rechnungsarchiv steht (die tragen die
        // endgültige Nummer). Festgeschrieben wird sie über „Drucken / PDF" – danach ist sie gesperrt.
        if (b.Art == Belegart.Rechnung && b.Aenderbar)
        {
            await Meldung.Info("Bitte die Rechnung zuerst mit „Drucken / PDF“ festschreiben. "
                + "Erst dann bekommt sie ihre endgültige Nummer und kann verschickt werden.",
                "BrataZa");
            return;
        }
        var kunde = b.KundeId is { } id ? App.Db.Kunden.Find(id) : null;

        try
        {
            var pdf = App.Ausgabe.PdfFuerEmail(b);
            var eRechnung = App.Ausgabe.ERechnungFuerEmail(b);
            List<string> anhaenge = [pdf];
            if (eRechnung != null) anhaenge.Add(eRechnung);
            var (betreff, text) = BelegAusgabe.Anschreiben(b, App.Db.HoleFirma(), eRechnung != null);
            var empfaenger = kunde?.EmailFuer(b.Art) ?? "";
            // This is only set for archived documents. Without it the dialog hides the copy
            // checkbox.
            var druckPdf = BelegAusgabe.WirdArchiviert(b) ? App.Ausgabe.Pdf(b) : null;

            if (App.Db.HoleEinstellungen().DirektVersand)
            {
                // Vorschau zeigen, Klick auf „Senden" geht raus.
                var fenster = new MailFenster(empfaenger, betreff, text, anhaenge, druckPdf);
                await fenster.ShowDialog(owner);
                // Closing with Abbrechen leaves Gesendet false, so nothing is logged and no copy
                // is opened.
                if (!fenster.Gesendet) return;
                App.Ausgabe.EmailProtokollieren(b, fenster.Empfaenger, "direkt gesendet");
                await fenster.Nachbereiten();
                return;
            }

            // Übergabe an macOS Mail erst protokollieren, wenn sie wirklich geglückt ist.
            var uebergang = await AnMailAppUebergeben(owner, empfaenger, betreff, text, anhaenge);
            if (uebergang == null) return;          // abgebrochen
            App.Ausgabe.EmailProtokollieren(b, empfaenger, uebergang);
            // No checkbox is shown on this path, so the stored setting alone decides whether a
            // copy is printed.
            if (druckPdf != null && App.Db.HoleEinstellungen().KopieDrucken)
                BelegSeite.PdfOeffnen(druckPdf);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException
                                      or InvalidOperationException or System.ComponentModel.Win32Exception)
        {
            // Other exception types are not caught here and propagate to the caller.
            await Meldung.Info("Die E-Mail konnte nicht vorbereitet werden: " + e.Message, "BrataZa");
        }
    }

    /// <summary>Eine beliebige Datei (z. B. die Bilanzliste) per E-Mail schicken.</summary>
    public static async Task<string?> MitDateiSenden(
        Window owner, string an, string betreff, string text, IReadOnlyList<string> anhaenge)
    {
        try
        {
            if (App.Db.HoleEinstellungen().DirektVersand)
            {
                var fenster = new MailFenster(an, betreff, text, anhaenge, null);
                await fenster.ShowDialog(owner);
                if (!fenster.Gesendet) return null;
                await fenster.Nachbereiten();
                return fenster.Empfaenger;
            }
            // On this path the preset address is returned, because the mail app's edits are not
            // visible here.
            return await AnMailAppUebergeben(owner, an, betreff, text, anhaenge) != null ? an : null;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException
                                      or InvalidOperationException or System.ComponentModel.Win32Exception)
        {
            await Meldung.Info("Die E-Mail konnte nicht vorbereitet werden: " + e.Message, "BrataZa");
            return null;
        }
    }

    /// <summary>
    /// This runs after the dialog has closed, so the hint from sending and the print copy appear on
    /// top of the owner window.
    /// </summary>
    private async Task Nachbereiten()
    {
        if (Hinweis != null)
            await Meldung.Info(Hinweis, "BrataZa");
        if (KopieGewuenscht && _druckPfad != null)
            BelegSeite.PdfOeffnen(_druckPfad);
    }

    private void AnhaengeZeigen()
    {
        // The size always rounds up by one whole KB. For example, 1500 bytes shows "2 KB", 2048
        // bytes shows "3 KB" and an empty file shows "1 KB".
        AnhangText.Text = _anhaenge.Count == 0 ? "Kein Anhang"
            : "Anhang: " + string.Join(", ", _anhaenge.Select(
                a => $"{a.Dateiname} ({a.Daten.Length / 1024 + 1} KB)"));
    }

    /// <summary>Beliebige Datei mitschicken, z. B. ein Prospekt oder eine Leistungsbeschreibung.</summary>
    private async void Anhang_Click(object? sender, RoutedEventArgs e)
    {
        var dateien = await StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = "Datei anhängen",
            AllowMultiple = true,
            FileTypeFilter = [FilePickerFileTypes.All,
                              new FilePickerFileType("PDF und Bilder") { Patterns = ["*.pdf", "*.jpg", "*.jpeg", "*.png"] }]
        });
        foreach (var datei in dateien)
        {
            try
            {
                await using var strom = await datei.OpenReadAsync();
                using var ms = new MemoryStream();
                await strom.CopyToAsync(ms);
                _anhaenge.Add(new MailAnhang(datei.Name, ms.ToArray()));
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                FehlerZeigen($"„{datei.Name}“ ließ sich nicht lesen: {ex.Message}");
            }
        }
        // The sum is taken as long so that many large files cannot overflow an int. The limit is
        // 20 × 1024 × 1024 = 20,971,520 bytes, and exceeding it only triggers a warning.
        if (_anhaenge.Sum(a => (long)a.Daten.Length) > 20L * 1024 * 1024)
            await Meldung.Info("Die Anhänge sind zusammen größer als 20 MB. "
                + "Viele Postfächer nehmen so große Mails nicht an.", "BrataZa");
        AnhaengeZeigen();
    }

    private void FehlerZeigen(string text)
    {
        FehlerText.Text = text;
        FehlerText.IsVisible = text != "";
    }

    private async void Senden_Click(object? sender, RoutedEventArgs e)
    {
        FehlerZeigen("");
        // Both buttons stay disabled while sending, so a second click or a cancel can't interrupt
        // the send. They are re-enabled only on failure.
        SendenKnopf.IsEnabled = AbbrechenKnopf.IsEnabled = false;
        SendenKnopf.Content = "Wird gesendet …";
        try
        {
            Hinweis = await MailZugangMac.SendenAsync(AnFeld.Text ?? "", BetreffFeld.Text ?? "",
                                                      TextFeld.Text ?? "", _anhaenge);
            // This is set only after SendenAsync returns. It is the trimmed text as actually sent,
            // which may differ from the preset recipient.
            Empfaenger = (AnFeld.Text ?? "").Trim();
            Gesendet = true;
            if (_druckPfad != null)
            {
                var einst = App.Db.HoleEinstellungen();
                // The checkbox state becomes the new default, and it is saved only when it
                // changed.
                if (einst.KopieDrucken != (KopieCheck.IsChecked ?? false))
                {
                    einst.KopieDrucken = KopieCheck.IsChecked ?? false;
                    App.Db.SaveChanges();
                }
                KopieGewuenscht = einst.KopieDrucken;
            }
            Close();
        }
        catch (Exception ex)
        {
            // An async void handler has no caller to observe an exception, so every failure is
            // shown here. Gesendet stays false and the window stays open for another try.
            FehlerZeigen("Die E-Mail wurde nicht gesendet: " + MailZugangMac.FehlerText(ex));
            SendenKnopf.IsEnabled = AbbrechenKnopf.IsEnabled = true;
            SendenKnopf.Content = "Senden";
        }
    }
    private void Abbrechen_Click(object? sender, RoutedEventArgs e) => Close();

    /// <summary>Empfänger, Betreff, Text und Anhänge an die Standard-Mail-App übergeben.</summary>
    private static async Task<string?> AnMailAppUebergeben(
        Window owner, string an, string betreff, string text, IReadOnlyList<string> anhaenge)
    {
        // Returning null here means "cancelled", so the caller logs nothing.
        if (App.Selbsttest) return null;
        // This path cannot attach files, so the paths are listed for the user to attach by hand.
        if (!OperatingSystem.IsMacOS())
        {
            Process.Start(new ProcessStartInfo($"mailto:{an}?subject={Uri.EscapeDataString(betreff)}&body={Uri.EscapeDataString(text)}")
                          { UseShellExecute = true });
            await Meldung.Info("Ihr E-Mail-Programm wurde geöffnet. Bitte hängen Sie die Datei von Hand an:\n"
                + string.Join("\n", anhaenge) + "\n\nTipp: Tragen Sie unter Einstellungen → E-Mail-Versand "
                + "Ihr Postfach ein, dann sendet BrataZa direkt.", "BrataZa");
            // The returned string is the channel recorded by EmailProtokollieren. Null means
            // nothing was handed over.
            return "Standard-E-Mail-Programm";
        }

        // Empfänger, Betreff und Text stehen als Aufrufargumente – nie im AppleScript-Quelltext,
        // in den sie nur per Escaping gehörten.
        var empfaenger = an.Split([',', ';'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        List<string> args = [betreff, text, empfaenger.Length.ToString()];
        args.AddRange(empfaenger);
        // The script turns each path into a POSIX file alias, which needs an absolute path.
        args.AddRange(anhaenge.Select(Path.GetFullPath));
        if (await Ausfuehren("osascript", ["-e", MailSkript, ..args]) == 0)
            return "Mail";

        // Ohne Automation-Genehmigung für „Mail" legt „open -a Mail" eine neue E-Mail samt Anhang an;
        // Empfänger, Betreff und Text kommen dann über die Zwischenablage. Klappt auch das nicht,
        // wird das E-Mail-Programm per mailto: geöffnet und die Datei im Finder-Fenster markiert.
        if (await Ausfuehren("open", ["-a", "Mail", .. anhaenge]) != 0)
        {
            // The subject and text are percent-escaped so that spaces, "&" or "?" in them don't
            // split the mailto query.
            await Ausfuehren("open", [$"mailto:{an}?subject={Uri.EscapeDataString(betreff)}&body={Uri.EscapeDataString(text)}"]);
            // This needs at least one attachment. Only the first one is revealed in Finder.
            await Ausfuehren("open", ["-R", anhaenge[0]]);
            await Meldung.Info("Ihr E-Mail-Programm wurde geöffnet. Es kann Anhänge nicht automatisch übernehmen: "
                + "Bitte ziehen Sie die PDF-Datei aus dem geöffneten Finder-Fenster in die E-Mail.\n\n"
                + "Tipp: Tragen Sie unter Einstellungen → E-Mail-Versand Ihr Postfach ein, dann sendet BrataZa direkt.",
                "BrataZa");
            return "Standard-E-Mail-Programm";
        }
        if (owner.Clipboard is { } zwischen)
            await zwischen.SetTextAsync($"{an}\n\n{betreff}\n\n{text}");
        await Meldung.Info("„Mail“ wurde mit einer neuen E-Mail samt Anhang geöffnet. "
            + "Empfänger, Betreff und Text konnten nicht übernommen werden; sie liegen in der "
            + "Zwischenablage (⌘V).\n\nDamit BrataZa das künftig selbst eintragen darf: "
            + "Systemeinstellungen → Datenschutz & Sicherheit → Automation → BrataZa → „Mail“ einschalten."
            + "\n\nTipp: Tragen Sie unter Einstellungen → E-Mail-Versand Ihr Postfach ein, "
            + "dann sendet BrataZa direkt.", "BrataZa");
        return "Mail";
    }

    /// <summary>Legt eine Nachricht in Mail.app an und hängt die Dateien als Aufrufargument an.</summary>
    private const string MailSkript = """
        on run argv
            set betreff to item 1 of argv
            set inhalt to item 2 of argv
            set anzahl to (item 3 of argv) as integer
            tell application "Mail"
                set m to make new outgoing message with properties {subject:betreff, content:inhalt & return & return, visible:true}
                tell m
                    repeat with i from 4 to (3 + anzahl)
                        make new to recipient at end of to recipients with properties {address:(item i of argv)}
                    end repeat
                end tell
                repeat with i from (4 + anzahl) to (count of argv)
                    set datei to (POSIX file (item i of argv)) as alias
                    tell content of m
                        make new attachment with properties {file name:datei} at after last paragraph
                    end tell
                end repeat
                activate
            end tell
        end run
        """;

    /// <summary>Startet ein Programm ohne Shell-Quoting und wartet auf sein Ende.</summary>
    private static async Task<int> Ausfuehren(string programm, IEnumerable<string> argumente)
    {
        var info = new ProcessStartInfo(programm) { UseShellExecute = false, RedirectStandardError = true, RedirectStandardOutput = true };
        // Each ArgumentList entry arrives as one argument, so spaces, quotes or line breaks in the
        // subject or text need no quoting.
        foreach (var a in argumente) info.ArgumentList.Add(a);
        try
        {
            using var p = Process.Start(info);
            // -1 counts as failure just like a non-zero exit code, so the caller falls through to
            // the next fallback.
            if (p == null) return -1;
            await p.WaitForExitAsync();
            return p.ExitCode;
        }
        catch (System.ComponentModel.Win32Exception) { return -1; }
    }
}
