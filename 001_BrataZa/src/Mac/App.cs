using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using BrataZa.Core.Daten;
using BrataZa.Core.Druck;
using BrataZa.Core.Dienste;
using BrataZa.Core.Lizenz;
using BrataZa.Core.Modelle;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml;

namespace BrataZa.Mac;

public class App : Application
{
    /// <summary>Die geöffneten Programmargumente – zum manuellen Testen, z.B. `--selbsttest Dateiname.png`.</summary>
    public static string[] Argumente { get; set; } = Array.Empty<string>();

    public static BrataZaDb Db { get; private set; } = null!;
    public static BelegAusgabe Ausgabe { get; private set; } = null!;

    /// <summary>Der Ordner der Datenbank.</summary>
    public static string Datenordner => Path.GetFullPath(Path.GetDirectoryName(BrataZaDb.StandardPfad())!);

    /// <summary>Selbsttest: Programm ohne Rückfragen starten – Fenster zeigen und ein Bildschirmfoto speichern.</summary>
    public static bool Selbsttest { get; private set; }

    public override void Initialize()
    {
        AvaloniaXamlLoader.Load(this);
    }

    public override void OnFrameworkInitializationCompleted()
    {
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
        {
            // A filename may follow "--selbsttest" as the next argument; tx is needed again to
            // read it.
            int tx = Array.IndexOf(Argumente, "--selbsttest");
            // Vor dem Öffnen der Datenbank umstellen – die Demo bekommt ihren eigenen Ordner.
            if (Argumente.Contains("--demo") || tx >= 0) BrataZaDb.Ordnername = "BrataZa Demo";
            Selbsttest = tx >= 0;

            // Registered before the database is opened and any window exists, so errors in later
            // dispatcher work are reported too.
            Avalonia.Threading.Dispatcher.UIThread.UnhandledException += Unerwartet;
            Db = DatenbankOeffnen();
            Ausgabe = new BelegAusgabe(Db, Datenordner);
            SpaltenMac.Einschalten();
            TrennerMac.Einschalten();
            // Read before the class handler below, so the first window already gets the stored
            // setting.
            _quickTipps = Db.HoleEinstellungen().QuickTipps;
            // Jedes geladene Fenster übernimmt die Quick-Tipps-Einstellung.
            Avalonia.Controls.Control.LoadedEvent.AddClassHandler<Window>((w, _) => ToolTip.SetServiceEnabled(w, _quickTipps));

            if (!Selbsttest) LizenzMac.Vorbereiten();
            // Expiry and lock are only checked outside self-test and demo; otherwise both stay
            // false.
            bool abgelaufen = !Selbsttest && !BrataZaDb.Demo && new LizenzDienst(Db).RegistrierungNoetig();
            // ZUERST: die Aktivierung senden – auch bei einem abgelaufenen Programm.
            if (!Selbsttest && !BrataZaDb.Demo) RegistrierungFensterMac.AusstehendeSenden();
            bool gesperrt = !Selbsttest && !BrataZaDb.Demo && new LizenzDienst(Db).Komplettsperre();
            // Only when PasswortDienst.Abfragen returns false and the licence is neither expired
            // nor locked does the main window open directly; every other case goes through the
            // dialogs.
            if (Selbsttest || (!abgelaufen && !gesperrt && !PasswortDienst.Abfragen(Db.HoleEinstellungen())))
            {
                var fenster = new HauptFenster();
                desktop.MainWindow = fenster;
                // "--selbsttest bild.png" saves to bild.png; if "--selbsttest" is the last
                // argument, "selbsttest.png" is used.
                if (Selbsttest) fenster.Selbsttest(tx + 1 < Argumente.Length ? Argumente[tx + 1] : "selbsttest.png");
                else NachDemStart(fenster);
            }
            else
            {
                // Bis das Hauptfenster steht, beendet nur ein ausdrücklicher Aufruf das Programm.
                desktop.ShutdownMode = ShutdownMode.OnExplicitShutdown;
                MitPasswortStarten(desktop);
            }
        }
        base.OnFrameworkInitializationCompleted();
    }

    /// <summary>Holt Abmeldungen ab – zuerst nach 20 Sekunden, danach alle 15 Minuten,
    /// aber nur, solange keine ungespeicherten Änderungen anstehen.</summary>
    private static void AbmeldungenBeobachten()
    {
        var timer = new Avalonia.Threading.DispatcherTimer { Interval = TimeSpan.FromSeconds(20) };
        timer.Tick += async (_, _) =>
        {
            // Stopped while the fetch is awaited so ticks never overlap; the first run switches
            // the interval from 20 seconds to 15 minutes.
            timer.Stop();
            timer.Interval = TimeSpan.FromMinutes(15);
            try
            {
                if (!Db.ChangeTracker.HasChanges())
                    await new AbmeldeDienst(Db).AbholenAsync();
            }
            catch (Exception) { }
            timer.Start();
        };
        timer.Start();
    }

    /// <summary>Unbehandelte Fehler werden protokolliert und gemeldet, statt das Programm zu beenden. Im Selbsttest wird nichts abgefangen.</summary>
    private static void Unerwartet(object? sender, Avalonia.Threading.DispatcherUnhandledExceptionEventArgs e)
    {
        // In self-test the exception stays unhandled.
        if (Selbsttest) return;
        Console.Error.WriteLine("Unerwarteter Fehler: " + e.Exception);
        // Marking it handled keeps the program running; the message is not awaited.
        e.Handled = true;
        _ = Meldung.Info("Da ist etwas schiefgegangen:\n\n" + e.Exception.Message
            + "\n\nIhre gespeicherten Daten sind sicher.", "BrataZa");
    }

    /// <summary>Fragt Passwort, Registrierung und Sperre ab und öffnet erst danach das Hauptfenster.</summary>
    private static async void MitPasswortStarten(IClassicDesktopStyleApplicationLifetime desktop)
    {
        // At this point only an explicit Shutdown ends the program, so every refusal must call it.
        if (!await PasswortFensterMac.Abfragen()) { desktop.Shutdown(); return; }
        if (!await RegistrierungFensterMac.Abfragen()) { desktop.Shutdown(); return; }
        if (!await LizenzMac.SperreBeimStart()) { desktop.Shutdown(); return; }
        var fenster = new HauptFenster();
        desktop.MainWindow = fenster;
        // Switched only once the main window is set; from now on closing it ends the program.
        desktop.ShutdownMode = ShutdownMode.OnMainWindowClose;
        NachDemStart(fenster);
        // The window is created only after the dialogs, so it has to be shown here.
        fenster.Show();
    }

    /// <summary>Erinnert an abgelaufene Auswahlen und öffnet auf Wunsch die erste davon.</summary>
    private static async System.Threading.Tasks.Task AuswahlErinnern(HauptFenster fenster, DateOnly heute)
    {
        var abgelaufen = new AuswahlDienst(Db).HeuteErinnern(heute);
        if (abgelaufen.Count == 0) return;
        // Only the first expired selection can be opened from this question.
        var a = abgelaufen[0];
        bool oeffnen = await Meldung.Frage(
            (abgelaufen.Count == 1
                ? $"Die Auswahl für {a.Kundenname} ({a.Nummer}) ist am {a.RueckgabeBis:dd.MM.yyyy} abgelaufen."
                : "Diese Auswahlen sind abgelaufen:\n\n" + string.Join("\n",
                    abgelaufen.Take(8).Select(x => $"• {x.Kundenname} ({x.Nummer}), seit {x.RueckgabeBis:dd.MM.yyyy}"))
                  + (abgelaufen.Count > 8 ? $"\n• … und {abgelaufen.Count - 8} weitere" : ""))
                  + "\n\nBitte fragen Sie beim Kunden nach, ob er abrechnen oder die Auswahl verlängern möchte.\n\nAuswahl jetzt öffnen?",
            "Öffnen", "Später", "BrataZa");
        if (oeffnen) fenster.AuswahlZeigen(a.Id);
    }

    private static bool _quickTipps = true;

    /// <summary>„Quick-Tipps" aus den Einstellungen – schaltet die Tooltips ein oder aus.
    /// Greift sofort in jedem offenen Fenster.</summary>
    public static bool QuickTipps
    {
        get => _quickTipps;
        set
        {
            _quickTipps = value;
            // Without an application lifetime only the field changes; windows loaded later still
            // pick the value up through the Loaded handler.
            if (Current?.ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
                foreach (Window w in desktop.Windows) ToolTip.SetServiceEnabled(w, value);
        }
    }

    private static void NachDemStart(HauptFenster fenster)
    {
        if (BrataZaDb.Demo) return; // die Demo braucht weder Lizenzprüfung noch Abruf oder Erinnerungen

        AbmeldungenBeobachten();

        EventHandler? geoeffnet = null;
        // The handler removes itself, so it runs only on the first Opened.
        geoeffnet = async (_, _) =>
        {
            fenster.Opened -= geoeffnet;
            await System.Threading.Tasks.Task.Delay(300); // das Programm zuerst zeigen
            await LizenzMac.NachDemStart(fenster);
            if (new EdelmetallDienst(Db).StartZaehlen(DateTime.Now))
                await Meldung.Info("Denken Sie daran, die Edelmetallkurse zu aktualisieren (Einstellungen → Edelmetallkurse), damit Ihre Artikelpreise stimmen und Sie kein Geld verschenken.", "BrataZa");
            // Each reminder is awaited in turn, so the dialogs appear one after another.
            await AuswahlErinnern(fenster, DateOnly.FromDateTime(DateTime.Today));
        };
        fenster.Opened += geoeffnet;
    }

    private static BrataZaDb DatenbankOeffnen()
    {
        string pfad = BrataZaDb.StandardPfad();
        var db = BrataZaDb.Oeffnen(pfad);
        // Demo data is created in the database's own folder.
        if (BrataZaDb.Demo) DemoDaten.Anlegen(db, null, Path.GetDirectoryName(pfad)!);
        return db;
    }
}
