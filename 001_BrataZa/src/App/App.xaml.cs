/*
 * Starts the program and holds its process-wide state. OnStartup sets German formatting, hooks the
 * global exception and tooltip handlers and shows the splash window. It opens the database on a
 * background task, then runs the password, provider-key, registration and lock checks, any of
 * which can end the program before the main window exists. The static Db assigned there is shared
 * by the static helpers for lock checks, printing, restore and license sync, so they only work
 * once startup has set it. After the main window appears, the license, precious-metal rate and
 * expired-selection reminders follow in that order.
 */
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Net.Http;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Markup;
using System.Windows.Threading;
using BrataZa.Core.Daten;
using BrataZa.Core.Druck;
using BrataZa.Core.Dienste;
using BrataZa.Core.Lizenz;
using BrataZa.Core.Modelle;

namespace BrataZa.App;

/// <summary>Startet BrataZa: zeigt den Startbildschirm, öffnet die Datenbank und dann das Hauptfenster.</summary>
public partial class App : Application
{
    /// <summary>
    /// Shown both by Gesperrt and by ServerAbgleich when the server reports the locked edition.
    /// </summary>
    private const string SperrHinweis =
        "BrataZa ist zurzeit gesperrt, weil eine Zahlung für Ihr Abo offen ist. Neue Rechnungen, Angebote, Aufträge, Lieferscheine, Bestellungen, Briefe und Kalkulationen lassen sich deshalb nicht anlegen oder ändern.\n\nAlle bisherigen Daten können Sie weiter ansehen, drucken, als PDF speichern und sichern. Sobald die Zahlung eingegangen ist, schaltet sich BrataZa automatisch wieder frei. Die Kontaktdaten finden Sie auf lizenz-portal.example.";

    /// <summary>Die einzige Datenbank, solange das Programm läuft.</summary>
    public static BrataZaDb Db { get; private set; } = null!;

    /// <summary>Ob Tooltips angezeigt werden.</summary>
    public static bool QuickTipps { get; set; } = true;

    /// <summary>Der Ordner mit Datenbank und Belegdateien.</summary>
    public static string Datenordner => Path.GetDirectoryName(BrataZaDb.StandardPfad())!;

    /// <summary>Belegdateien anlegen, speichern und drucken.</summary>
    public static BrataZa.Core.Druck.BelegAusgabe Ausgabe => new(Db, Datenordner);

    /// <summary>Die Programmversion, wie sie beim Serverabgleich gemeldet wird.</summary>
    public static string Version => typeof(App).Assembly.GetName().Version?.ToString(3) ?? "0.0.0";

    /// <summary>Die Programmversion zum Anzeigen: ohne den nachgestellten „.0",
    /// der immer entsteht, wenn nur drei Stellen vergeben werden.</summary>
    public static string AnzeigeVersion
        => Version.EndsWith(".0") ? Version[..^2] : Version;

    /// <summary>Ist BrataZa wegen einer offenen Abo-Zahlung gesperrt? Meldet das dem Anwender.</summary>
    public static bool Gesperrt()
    {
        // The lock is checked again on every call, and the message is shown here, so callers only
        // need to branch on the returned value.
        var jetzt = Db.Zahlungssperre();
        if (jetzt)
            Meldung.Info(SperrHinweis);
        return jetzt;
    }

    /// <summary>Datei oder Ordner im zugehörigen Programm öffnen.</summary>
    public static void Oeffnen(string pfad)
        => Process.Start(new ProcessStartInfo(pfad) { UseShellExecute = true });

    /// <summary>PDF unmittelbar an den Standarddrucker schicken — ohne Vorschau. Klappt
    /// das nicht, öffnet sich die Vorschau mit einem Hinweis.</summary>
    public static async void Drucken(string pfad)
    {
        try
        {
            // Nothing awaits this async void method, so any print failure has to be caught here;
            // otherwise it would surface as an unhandled dispatcher exception.
            await PdfSeiten.Drucken(pfad, Path.GetFileNameWithoutExtension(pfad), false);
        }
        catch (Exception ex)
        {
            // The fallback hands the file to the preview window, where the user can print
            // manually.
            PdfFenster.Zeigen(pfad);
            Meldung.Info("Der Ausdruck hat nicht geklappt (" + ex.Message +
                "). Die Rechnung ist in der Vorschau geöffnet: Bitte dort auf „Drucken …“ klicken.");
        }
    }

    /// <summary>Erzwungener Neustart, nachdem Daten zurückgeholt wurden: die Aktualisierung
    /// soll unverzüglich starten, statt die Datenbank erst im Beenden-Ereignis freizugeben.</summary>
    public static bool OhneSicherungBeenden { get; private set; }

    /// <summary>Daten aus einer Sicherung zurückholen und BrataZa danach neu starten.</summary>
    public static void Wiederherstellen(string zip, bool mitgenommen = false)
    {
        // The database is disposed before the files are replaced so the database file is released;
        // Db is not reopened afterwards, and the method always ends with a restart.
        Mouse.OverrideCursor = Cursors.Wait;
        Db.Dispose();
        try
        {
            // A plain restore unpacks the zip into the data folder; the carried-along case uses
            // Holen, whose false result means the data was taken over but the source file could
            // not be deleted.
            if (!mitgenommen)
                SicherungDienst.Wiederherstellen(zip, Datenordner);
            else if (!SicherungDienst.Holen(zip, Datenordner))
            {
                Mouse.OverrideCursor = null;
                MessageBox.Show(
                    "Die Daten sind übernommen. Die Datei auf dem Datenträger ließ sich aber nicht löschen:\n"
                    + zip + "\n\nBitte löschen Sie sie von Hand, damit dieselben Daten nicht versehentlich noch einmal geholt werden.",
                    "BrataZa", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }
        catch (Exception ex)
        {
            // A failed restore is reported, but the restart still happens because Db is already
            // disposed and unusable.
            Mouse.OverrideCursor = null;
            MessageBox.Show(
                "Das Wiederherstellen hat nicht geklappt, Ihre bisherigen Daten bleiben unverändert.\n\n"
                + ex.Message + "\n\nBrataZa startet neu.",
                "BrataZa", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
        // Set before Shutdown so code running during exit can see that this is a forced restart.
        OhneSicherungBeenden = true;
        var exe = Environment.ProcessPath;
        // ProcessPath can be null; then no new instance is launched and the program just exits.
        if (exe != null) Process.Start(exe);
        Current.Shutdown(0);
    }

    /// <summary>Weist auf abgelaufene Auswahlen hin und öffnet auf Wunsch die erste.</summary>
    private void AuswahlErinnern(DateOnly heute)
    {
        var faellig = new AuswahlDienst(Db).HeuteErinnern(heute);
        if (faellig.Count == 0) return;
        // Only the first expired selection can be opened directly; the others are only listed.
        var erster = faellig[0];
        // With 11 expired selections the text lists the first 8 and ends with "… und 3 weitere";
        // with exactly one it uses the single-sentence form.
        var text = faellig.Count == 1
            ? $"Die Auswahl für {erster.Kundenname} ({erster.Nummer}) ist am {erster.RueckgabeBis:dd.MM.yyyy} abgelaufen."
            : "Diese Auswahlen sind abgelaufen:\n\n"
              + string.Join("\n", faellig.Take(8).Select(x => $"• {x.Kundenname} ({x.Nummer}), seit {x.RueckgabeBis:dd.MM.yyyy}"))
              + (faellig.Count > 8 ? $"\n• … und {faellig.Count - 8} weitere" : "");
        // The selection is opened only if the user agrees and the main window is a HauptFenster,
        // which holds because this runs at the end of startup.
        if (Meldung.Frage(text + "\n\nBitte fragen Sie beim Kunden nach, ob er abrechnen oder die Auswahl verlängern möchte.\n\nAuswahl jetzt öffnen?")
            && MainWindow is HauptFenster haupt)
            haupt.ZeigeAuswahl(erster.Id);
    }

    /// <summary>Öffnet die Datenbank; im Demoprogramm mit frischen Beispieldaten, sonst nach
    /// einem Umzug aus dem alten Datenordner.</summary>
    private static BrataZaDb DatenbankOeffnen()
    {
        var daten = BrataZaDb.StandardPfad();
        if (BrataZaDb.Demo)
        {
            // In the demo the database is filled with sample data in its own folder, and no
            // migration is attempted.
            var db = BrataZaDb.Oeffnen(daten);
            var ordner = Path.GetDirectoryName(daten)!;
            DemoDaten.Anlegen(db, datenordner: ordner);
            return db;
        }
        var norm = Path.GetDirectoryName(daten)!;
        // Data is moved from the old folder under LocalApplicationData before the database is
        // opened, so the moved database file is the one opened. Stored paths are rewritten only
        // when something was actually moved.
        var alt = Path.Combine(System.Environment.GetFolderPath(
            System.Environment.SpecialFolder.LocalApplicationData), "Kerbkontor");
        var umgezogen = Datenumzug.Uebernehmen(alt, norm);
        var neu = BrataZaDb.Oeffnen(daten);
        if (umgezogen) Datenumzug.PfadeUmstellen(neu, alt, norm);
        return neu;
    }

    /// <summary>Gleicht die Lizenz mit dem Server ab und meldet das Ergebnis.</summary>
    public static async void ServerAbgleich(bool erzwingen = false)
    {
        // The demo never contacts the license server.
        if (BrataZaDb.Demo) return;
        try
        {
            var dienst = new LizenzDienst(Db);
            // Version always has three parts, including the "0.0.0" fallback, so
            // System.Version.Parse accepts it.
            var daten = await dienst.ServerAbgleichAsync(new BrataZaServer(), System.Version.Parse(Version), erzwingen);
            // The release state is refreshed after every successful sync, whether or not the
            // server sent data.
            dienst.FreigabeAktualisieren(DateOnly.FromDateTime(DateTime.Today));
            if (Current.MainWindow is HauptFenster haupt)
                haupt.MenueAktualisieren();
            // A visible start page is reopened so it reflects the new license state.
            if (Current.MainWindow is HauptFenster start && start.ZeigtStartseite)
                start.Oeffne("Start");
            if (daten != null && daten.Komplettsperre)
            {
                // With a full lock the program continues only if the lock window returns true;
                // otherwise it shuts down.
                if (new SperrFenster { Owner = Current.MainWindow }.ShowDialog() != true)
                    Current.Shutdown(0);
                return;
            }
            if (daten != null && daten.Edition == Edition.Gesperrt)
                Meldung.Info(SperrHinweis);
            else if (daten != null)
                Meldung.Info($"BrataZa ist freigeschaltet: {daten.EditionText}, gültig bis {daten.GueltigBis:dd.MM.yyyy}. Vielen Dank!");
            // On a forced check without server data, the current local status is shown so the user
            // still gets an answer.
            if (erzwingen && daten == null)
                Meldung.Info("Abgefragt. Stand: " + dienst.Status(DateOnly.FromDateTime(DateTime.Today)).Text + ".");
        }
        catch (Exception ex) when (ex is HttpRequestException || ex is TaskCanceledException
                                   || ex is JsonException || ex is InvalidOperationException)
        {
            // Only network, timeout, parse and state errors are caught, and they are reported only
            // on a forced check; background syncs fail silently. Other exceptions leave this async
            // void method and reach the dispatcher, where Unerwartet reports them.
            if (erzwingen)
                Meldung.Fehler("Die Verbindung zu lizenz-portal.example hat nicht geklappt. Bitte prüfen Sie die Internetverbindung.");
        }
    }

    protected override async void OnStartup(StartupEventArgs e)
    {
        // Deutsche Formate für Datum und Zahlen überall.
        var kultur = CultureInfo.GetCultureInfo("de-DE");
        // The defaults cover threads created later, the next two lines cover the UI thread already
        // running, and the Language override makes WPF bindings format with German rules too,
        // since they ignore CurrentCulture.
        CultureInfo.DefaultThreadCurrentCulture = kultur;
        CultureInfo.DefaultThreadCurrentUICulture = kultur;
        Thread.CurrentThread.CurrentCulture = kultur;
        Thread.CurrentThread.CurrentUICulture = kultur;
        FrameworkElement.LanguageProperty.OverrideMetadata(typeof(FrameworkElement),
            new FrameworkPropertyMetadata(XmlLanguage.GetLanguage(kultur.IetfLanguageTag)));

        // Registered first so errors in the rest of startup are caught as well.
        DispatcherUnhandledException += Unerwartet;
        // One class handler covers every FrameworkElement; QuickTipps is read each time a tooltip
        // opens, so changing the setting takes effect at once.
        EventManager.RegisterClassHandler(typeof(FrameworkElement),
            ToolTipService.ToolTipOpeningEvent,
            new ToolTipEventHandler((_, ereignis) =>
            {
                if (!QuickTipps) ereignis.Handled = true;
            }));
        base.OnStartup(e);
        // The folder name must be set before DatenbankOeffnen calls StandardPfad, or the demo
        // would use the normal data folder.
        if (e.Args.Any(a => a.Equals("--demo", StringComparison.OrdinalIgnoreCase)))
        {
            BrataZaDb.Ordnername = "BrataZa Demo";
            // Ein Rundgang bekommt jedes Mal einen eigenen, frischen Ordner.
            if (e.Args.Any(a =>
                a.Equals("--tour", StringComparison.OrdinalIgnoreCase) ||
                a.Equals("--tour-gutachten", StringComparison.OrdinalIgnoreCase)))
            {
                var demo = Path.Combine(Environment.GetFolderPath(
                    Environment.SpecialFolder.LocalApplicationData), "BrataZa Demo");
                // Earlier tour folders are removed; folders that are locked or not permitted are
                // skipped and left in place.
                if (Directory.Exists(demo))
                    foreach (var alt in Directory.GetDirectories(demo, "Rundgang *"))
                    {
                        try { Directory.Delete(alt, recursive: true); }
                        catch (IOException) { }
                        catch (UnauthorizedAccessException) { }
                    }
                // The timestamp is precise to the second, giving each tour its own new folder.
                BrataZaDb.Ordnername = Path.Combine(
                    "BrataZa Demo", "Rundgang " + DateTime.Now.ToString("yyyy-MM-dd HHmmss"));
            }
        }
        var anfang = new StartFenster();
        anfang.Show();
        // Der Startbildschirm bleibt mindestens StartFenster.Dauer stehen.
        var minimum = Task.Delay(StartFenster.Dauer);
        try
        {
            // Opening runs off the UI thread so the splash window can keep drawing.
            Db = await Task.Run(DatenbankOeffnen);
            QuickTipps = Db.HoleEinstellungen().QuickTipps;
        }
        catch (Exception ex)
        {
            // The splash is hidden first so the error box is not covered by it.
            anfang.Hide();
            MessageBox.Show("Die Datenbank konnte nicht geöffnet werden.\n\n" + ex.Message,
                "BrataZa", MessageBoxButton.OK, MessageBoxImage.Error);
            Shutdown(1);
            return;
        }
        await minimum;

        // The password dialog appears only when the settings require one; cancelling it ends the
        // program.
        if (PasswortDienst.Abfragen(Db.HoleEinstellungen()))
        {
            anfang.Hide();
            if (new PasswortFenster(Db.HoleEinstellungen()).ShowDialog() != true)
            {
                Shutdown(0);
                return;
            }
        }

        // Ohne Sicherungsziel eines vorgeben.
        var ziel = Db.HoleEinstellungen();
        // An empty backup target gets a fixed default, which is saved at once.
        if (ziel.SicherungZiel == "")
        {
            ziel.SicherungZiel = @"C:\BrataZa Sicherung";
            Db.SaveChanges();
        }
        // Den Anbieter-Schlüssel einlesen bzw. einen Auftrag dazu ausführen.
        if (AnbieterSchluessel.AutomatischEinlesen(ziel, Datenordner))
            Db.SaveChanges();
        // Stays null unless a provider key was created; a non-null value triggers the notice after
        // the main window opens.
        string? dda = null;
        try
        {
            // File errors while creating the key are reported, but startup continues.
            dda = AnbieterSchluessel.AuftragAusfuehren(ziel, Datenordner);
            if (dda != null) Db.SaveChanges();
        }
        catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
        {
            anfang.Hide();
            Meldung.Fehler("Der Anbieter-Schlüssel konnte nicht erzeugt werden: " + ex.Message);
        }
        // Provider status must be set before the registration and lock checks below, which run
        // through LizenzDienst.
        LizenzDienst.IstAnbieter = AnbieterSchluessel.Gueltig(ziel);

        // Ohne Registrierung wird das Programm beendet.
        if (new LizenzDienst(Db).RegistrierungNoetig())
        {
            anfang.Hide();
            if (new RegistrierungFenster().ShowDialog() != true)
            {
                Shutdown(0);
                return;
            }
        }

        // The release state is refreshed before the full-lock check that follows it.
        if (!BrataZaDb.Demo)
            new LizenzDienst(Db).FreigabeAktualisieren(DateOnly.FromDateTime(DateTime.Today));

        // Bei einer Komplettsperre geht es nur über das Sperrfenster weiter.
        if (!BrataZaDb.Demo && new LizenzDienst(Db).Komplettsperre())
        {
            anfang.Hide();
            if (new SperrFenster().ShowDialog() != true)
            {
                Shutdown(0);
                return;
            }
        }

        // These helpers are switched on before the main window is created.
        Spaltenbreiten.Einschalten();
        Haekchen.Einschalten();
        MainWindow = new HauptFenster();
        MainWindow.Show();
        // The splash is faded out only after the main window is visible, so the screen is never
        // empty.
        anfang.Ausblenden();

        // The demo stops here, skipping the server sync, provider-key notice and all reminders.
        if (BrataZaDb.Demo)
        {
            Screenshots.Einschalten((HauptFenster)MainWindow, e.Args);
            return;
        }

        if (dda != null)
            Meldung.Info(
                "Ihr Anbieter-Schlüssel ist erzeugt. Im Arbeitsordner liegen jetzt:\n\n" +
                "• „Anbieter-Schlüssel – GEHEIM“: bitte auf einen USB-Stick kopieren, sicher aufbewahren und danach dort löschen.\n" +
                "• „BrataZa öffentlicher Schlüssel.pem“: kommt in die nächste Programmversion.\n" +
                "• Website\\seite\\api\\config.php: mit den anderen Server-Dateien hochladen.");

        // Not awaited: the sync runs in the background while startup continues with the reminders.
        ServerAbgleich();

        // Auch wer sonst nicht auf den Knopf „Freischalten" kommt, soll hören, wie weit das Programm noch ist.
        var system = new LizenzDienst(Db);
        var heute = DateOnly.FromDateTime(DateTime.Today);
        var zustand = system.FristAktualisieren(heute);
        // The subscription dialog is considered only when no subscription has been requested yet
        // or the program is locked, and GrenzhinweisZeigen must also agree.
        if (Db.HoleEinstellungen().AboAngefragtAm == null || zustand.Gesperrt)
            if (system.GrenzhinweisZeigen(heute))
                new AboBitteFenster(zustand) { Owner = MainWindow }.ShowDialog();

        // StartZaehlen returns true when the reminder about precious-metal rates is due.
        if (new EdelmetallDienst(Db).StartZaehlen(DateTime.Now))
            Meldung.Info("Denken Sie daran, die Edelmetallkurse zu aktualisieren (Einstellungen → Edelmetallkurse), damit Ihre Artikelpreise stimmen und Sie kein Geld verschenken.");

        AuswahlErinnern(heute);
    }

    protected override void OnExit(ExitEventArgs e)
    {
        // Db is still null if opening the database failed, which is why the null check is needed.
        Db?.Dispose();
        base.OnExit(e);
    }

    /// <summary>Fängt unerwartete Ausnahmen ab, meldet sie und lässt das Programm weiterlaufen.</summary>
    private void Unerwartet(object sender, DispatcherUnhandledExceptionEventArgs e)
    {
        MessageBox.Show("Da ist etwas schiefgegangen:\n\n" + e.Exception.Message +
            "\n\nIhre gespeicherten Daten sind sicher.", "BrataZa",
            MessageBoxButton.OK, MessageBoxImage.Warning);
        // Marking the exception handled keeps the program running after the message.
        e.Handled = true;
    }
}
