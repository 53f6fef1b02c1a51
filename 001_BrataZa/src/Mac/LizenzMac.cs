/*
 * Connects the shared licence service to the Mac app: start-up checks, server sync, subscription
 * prompts and small control builders for the licence windows. The intended order is that
 * Vorbereiten first sets the Mac version file and refreshes the release state. SperreBeimStart can
 * then block start-up with the lock window, and NachDemStart syncs with the server and may ask for
 * a subscription. Those three and ServerAbgleich do no licence work in demo mode. Each method that
 * needs the licence service creates a new LizenzDienst on App.Db.
 */
using System.Diagnostics;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using BrataZa.Core.Daten;
using BrataZa.Core.Lizenz;

namespace BrataZa.Mac;

/// <summary>Freischaltung und Freigabe auf dem Mac. Die Datei für die Freigabe heisst hier
/// version-mac.json.</summary>
public static class LizenzMac
{
    /// <summary>
    /// Falls back to 1.0.0 when the assembly carries no version. The value is sent with the server
    /// sync and compared with an announced newer version.
    /// </summary>
    public static Version Version => typeof(LizenzMac).Assembly.GetName().Version ?? new Version(1, 0, 0);
    private static DateOnly Heute => DateOnly.FromDateTime(DateTime.Today);

    public static void Vorbereiten()
    {
        // Must be set before any BrataZaServer request, so the Mac version file is queried.
        BrataZaServer.VersionDatei = "version-mac.json";
        if (!BrataZaDb.Demo) new LizenzDienst(App.Db).FreigabeAktualisieren(Heute);
    }

    public static async Task<bool> SperreBeimStart()
    {
        if (BrataZaDb.Demo) return true;
        var dienst = new LizenzDienst(App.Db);
        // Without a full lock start-up continues; with one, the lock window's result decides
        // whether the app may start.
        if (!dienst.Komplettsperre()) return true;
        return await SperrFensterMac.Zeigen(owner: null);
    }

    public static async Task NachDemStart(HauptFenster fenster)
    {
        if (BrataZaDb.Demo) return;
        // The sync runs first so that the deadline computed next is based on fresh licence data.
        await ServerAbgleich(fenster);
        var dienst = new LizenzDienst(App.Db);
        var status = dienst.FristAktualisieren(Heute);
        // The subscription request appears only when none has been asked for yet or the app is
        // locked, and only if GrenzhinweisZeigen allows it today.
        if (App.Db.HoleEinstellungen().AboAngefragtAm is null || status.Gesperrt)
        {
            if (dienst.GrenzhinweisZeigen(Heute)) await AboBitteZeigen(fenster, status);
        }
    }

    public static async Task ServerAbgleich(HauptFenster fenster, bool erzwingen = false)
    {
        if (BrataZaDb.Demo) return;
        try
        {
            var dienst = new LizenzDienst(App.Db);
            var neu = await dienst.ServerAbgleichAsync(new BrataZaServer(), Version, erzwingen);
            dienst.FreigabeAktualisieren(Heute);
            // The main window refreshes after every sync that did not throw, before any message is
            // shown.
            fenster.NachLizenzAbgleich();
            if (neu is not null && neu.Komplettsperre)
            {
                // Under a full lock, a false result from the lock window ends the app immediately.
                if (!await SperrFensterMac.Zeigen(fenster)) fenster.SofortBeenden();
                return;
            }
            if (neu is { Edition: Edition.Gesperrt })
                await Meldung.Info(
                    "BrataZa ist zurzeit gesperrt, weil eine Zahlung für Ihr Abo offen ist. Neue Rechnungen, Angebote, Aufträge, Lieferscheine, Bestellungen, Briefe und Kalkulationen lassen sich deshalb nicht anlegen oder ändern.\n\n" +
                    "Alle bisherigen Daten können Sie weiter ansehen, drucken, als PDF speichern und sichern. Sobald die Zahlung eingegangen ist, schaltet sich BrataZa automatisch wieder frei. Die Kontaktdaten finden Sie auf beispiel-anbieter.example.", "BrataZa");
            else if (neu is not null)
                await Meldung.Info($"BrataZa ist freigeschaltet: {neu.EditionText}, gültig bis {neu.GueltigBis:dd.MM.yyyy}. Vielen Dank!", "BrataZa");

            // A forced query with a null result still reports the current status, plus a note when
            // the stored NeueVersion is newer than this build.
            if (erzwingen && neu is null)
                await Meldung.Info("Abgefragt. Stand: " + dienst.Status(Heute).Text + "." +
                    (LizenzDienst.IstNeuer(App.Db.HoleEinstellungen().NeueVersion, Version) ? "\n\nBrataZa " + App.Db.HoleEinstellungen().NeueVersion + " für Mac ist da (Hinweis auf der Startseite)." : ""), "BrataZa");
        }
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException or System.Text.Json.JsonException or InvalidOperationException)
        {
            // Network, timeout, JSON and InvalidOperationException failures are swallowed, and
            // only a forced query tells the user.
            if (erzwingen)
                await Meldung.Info("Die Verbindung zu beispiel-anbieter.example hat nicht geklappt. Bitte prüfen Sie die Internetverbindung.", "BrataZa");
        }
    }

    /// <summary>
    /// Three cases: when locked, the text names the date since when; with a known lock date, it
    /// names that date; otherwise, including a null status, it uses the generic 30-day wording.
    /// </summary>
    public static string VorwarnText(LizenzStatus? status) => status?.Gesperrt == true
        ? "Seit dem " + $"{status.SperreAb:dd.MM.yyyy}" + " lassen sich ohne Abo keine neuen Rechnungen mehr erstellen. " +
          "Ihre bisherigen Belege, Kunden und Artikel können Sie weiter ansehen, drucken und sichern. Mit einem Abo geht es sofort weiter."
        : (status?.SperreAb is { } ab
            ? $"Bitte beachten Sie: Ohne Abo lassen sich ab dem {ab:dd.MM.yyyy} keine neuen Rechnungen mehr erstellen. "
            : "Bitte beachten Sie: Ohne Abo lassen sich in 30 Tagen keine neuen Rechnungen mehr erstellen. ") +
          "Ihre bisherigen Belege und Daten bleiben natürlich jederzeit zugänglich.";

    public static async Task<bool> RechnungMoeglich(Window? owner)
    {
        var status = new LizenzDienst(App.Db).Status(Heute);
        // An unlocked licence allows the invoice. When locked, the request is shown and the result
        // is false even if a subscription was completed.
        if (!status.Gesperrt) return true;
        await AboBitteZeigen(owner, status);
        return false;
    }

    public static async Task<bool> AboBitteZeigen(Window? owner, LizenzStatus status)
    {
        var fenster = new AboBitteFensterMac(status);
        // The window object is built first, but with a missing or hidden owner nothing is shown
        // and false is returned.
        if (owner is null || !owner.IsVisible) return false;
        // Declining returns false; accepting opens the subscription window and returns that
        // window's result.
        if (!await fenster.ShowDialog<bool>(owner)) return false;
        return await AboAbschliessen(owner);
    }

    public static async Task<bool> AboAbschliessen(Window? owner)
    {
        if (owner is null) return false;
        return await new AboFensterMac().ShowDialog<bool>(owner);
    }

    public static void Oeffnen(string url)
    {
        // On macOS the URL is passed as a separate argument to open; elsewhere the shell opens it.
        if (OperatingSystem.IsMacOS()) Process.Start("open", [url]);
        else Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
    }

    /// <summary>
    /// A size of 0 keeps the default font size and a null margin means zero.
    /// </summary>
    internal static TextBlock Text(string text, string? klasse = null, double groesse = 0, Thickness? margin = null)
    {
        var t = new TextBlock { Text = text, TextWrapping = TextWrapping.Wrap, Margin = margin ?? default };
        if (klasse is not null) t.Classes.Add(klasse);
        if (groesse > 0) t.FontSize = groesse;
        return t;
    }

    /// <summary>
    /// Needs a running Application and looks up the Ueberschrift font resource on every call.
    /// </summary>
    internal static TextBlock Ueberschrift(string text, double groesse = 16, Thickness? rand = null) => new()
    {
        Text = text,
        FontSize = groesse,
        FontWeight = FontWeight.SemiBold,
        TextWrapping = TextWrapping.Wrap,
        Margin = rand ?? default,
        FontFamily = (FontFamily)Application.Current!.FindResource("Ueberschrift")!,
    };

    internal static Control Logo() => new Border
    {
        Background = (IBrush?)Application.Current!.FindResource("Graphit"),
        CornerRadius = new CornerRadius(10),
        Padding = new Thickness(10, 8),
        HorizontalAlignment = HorizontalAlignment.Center,
        Child = new Image
        {
            Source = new Bitmap(AssetLoader.Open(new Uri("avares://BrataZa/Assets/logo.png"))),
            Width = 74,
            Height = 80,
        },
    };

    internal static Button Knopf(string text, bool messing = false)
    {
        var knopf = new Button { Content = text, MinWidth = 100, HorizontalContentAlignment = HorizontalAlignment.Center };
        if (messing) knopf.Classes.Add("Messing");
        return knopf;
    }

    /// <summary>
    /// A button drawn as an underlined text link: transparent, with no border or padding and a hand
    /// cursor.
    /// </summary>
    internal static Button Link(string text) => new()
    {
        Content = new TextBlock { Text = text, TextDecorations = TextDecorations.Underline },
        Background = Brushes.Transparent,
        BorderThickness = default,
        Padding = default,
        Cursor = new Cursor(StandardCursorType.Hand),
        Foreground = (IBrush?)Application.Current!.FindResource("MessingAufHell"),
    };

    /// <summary>
    /// Starts hidden, so it takes no space until something makes it visible.
    /// </summary>
    internal static TextBlock Fehlerzeile() => new()
    {
        Foreground = new SolidColorBrush(Color.Parse("#B3261E")),
        TextWrapping = TextWrapping.Wrap,
        IsVisible = false,
        Margin = new Thickness(0, 10, 0, 0),
    };
}
