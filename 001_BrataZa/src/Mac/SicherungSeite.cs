/*
 * Runs the backup page: it loads the stored backup settings into the controls, lets the user pick
 * a target folder, creates ZIP backups through SicherungDienst, lists the existing ones and
 * restores a chosen archive. Every setting is written at once with ExecuteUpdate. The tracked
 * settings entity is then updated by hand so the cached object from HoleEinstellungen matches the
 * database. Ziel decides the effective target everywhere, falling back to MacStandardziel when
 * nothing usable is stored. Zeigen must run before the controls show valid state; _laden keeps
 * change handlers quiet meanwhile. Restoring disposes App.Db and always ends the process, with a
 * restart where one is possible.
 */
using System.Diagnostics;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;
using Microsoft.EntityFrameworkCore;
using BrataZa.Core.Daten;
using BrataZa.Core.Dienste;
using BrataZa.Core.Modelle;

namespace BrataZa.Mac;

/// <summary>Datensicherung: als ZIP-Datei in einen frei wählbaren Ordner, von Hand oder beim Beenden.</summary>
public partial class SicherungSeite : UserControl
{
    /// <summary>Vorgeschlagener Sicherungsordner unter dem Mac: „BrataZa Sicherung“ in den Dokumenten.</summary>
    public static string MacStandardziel
        => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Documents", "BrataZa Sicherung");
    
    public SicherungSeite()
    {
        InitializeComponent();
    }
    
    /// <summary>
    /// Starts as true so selection and check events raised by InitializeComponent or by Zeigen
    /// setting the controls do not write anything to the database.
    /// </summary>
    private bool _laden = true;
    
    /// <summary>
    /// Falls back to Meldung.Hauptfenster when this control is not yet attached to a window, so
    /// pickers still have a TopLevel.
    /// </summary>
    private TopLevel? Oben => TopLevel.GetTopLevel(this) ?? Meldung.Hauptfenster;
    
    public void Zeigen()
    {
        _laden = true;
        var e = App.Db.HoleEinstellungen();
        BeimBeendenCheck.IsChecked = e.SicherungBeimBeenden;
        // Picks the item whose string Tag equals the stored count, e.g. SicherungAnzahl 5 selects
        // the item tagged "5". Without a match the second item is used. The resulting
        // SelectionChanged is ignored because _laden is still true.
        AnzahlAuswahl.SelectedItem = AnzahlAuswahl.Items.OfType<ComboBoxItem>()
            .FirstOrDefault(i => (string?)i.Tag == e.SicherungAnzahl.ToString()) ?? AnzahlAuswahl.Items[1];
        _laden = false;
        ErgebnisText.Text = "";
        Anzeigen();
    }
    
    /// <summary>
    /// Leaving is always allowed, because every change on this page is written immediately and
    /// nothing stays pending.
    /// </summary>
    public Task<bool> DarfVerlassen() => Task.FromResult(true);
    
    /// <summary>Der Speicherort, den die Sicherung verwenden soll. Ist keiner gespeichert oder ein Windows-Pfad, gilt der Vorschlag.</summary>
    public static string Ziel(string gespeichert, out bool vorschlag)
    {
        // The suggestion applies for an empty value or a Windows-style path, e.g. a stored
        // "D:\Sicherung" on the Mac resolves to MacStandardziel with vorschlag true.
        vorschlag = gespeichert == "" || IstWindowsPfad(gespeichert);
        return vorschlag ? MacStandardziel : gespeichert;
    }

    /// <summary>
    /// Detects a drive letter ("C:") or a UNC prefix of two backslashes. On Windows it always
    /// returns false, so stored paths are kept there.
    /// </summary>
    private static bool IstWindowsPfad(string p)
        => !OperatingSystem.IsWindows() && ((p.Length >= 2 && p[1] == ':') || p.StartsWith("\\\\", StringComparison.Ordinal));

    private void Anzeigen()
    {
        var e = App.Db.HoleEinstellungen();
        var ziel = Ziel(e.SicherungZiel, out var vorschlag);
        ZielText.Text = ziel;
        // A suggested target is drawn with the muted "TextLeise" brush; a folder the user chose
        // uses the normal "Text" brush.
        ZielText.Foreground = (Avalonia.Media.IBrush?)this.FindResource(vorschlag ? "TextLeise" : "Text");
        VorschlagText.IsVisible = vorschlag;
        // The hint appears only for a user-chosen folder that ZielAufDiesemRechner places on this
        // machine.
        ZielHinweis.IsVisible = !vorschlag && ZielAufDiesemRechner(ziel);

        LetzteText.Text = e.LetzteSicherung is { } t
            ? $"Letzte Sicherung: {t:dd.MM.yyyy} um {t:HH:mm} Uhr"
            : "Es wurde noch keine Sicherung erstellt.";

        // The unreachable warning is skipped for the suggestion, which Erstellen creates on
        // demand, and in demo mode.
        if (!vorschlag && !Directory.Exists(ziel) && !BrataZaDb.Demo)
            LetzteText.Text += "\nDer Ordner ist gerade nicht erreichbar. Ist die Festplatte angeschlossen bzw. das Netzlaufwerk verbunden?";

        // LeerText is shown when SicherungDienst.Liste finds no backups in the target.
        var zeilen = SicherungDienst.Liste(ziel).Select(s => new SicherungsZeile(s)).ToList();
        Liste.ItemsSource = zeilen;
        LeerText.IsVisible = zeilen.Count == 0;
    }

    private static bool ZielAufDiesemRechner(string ziel)
    {
        // On Windows, "on this machine" means the target shares a drive with the data folder.
        if (OperatingSystem.IsWindows()) return SicherungDienst.GleichesLaufwerk(ziel, App.Datenordner);

        // Unter dem Mac gelten externe Platten und Netzlaufwerke unter /Volumes sowie die Cloud-Ordner
        // als Orte außerhalb dieses Rechners.
        var voll = Path.GetFullPath(ziel);
        // GetFullPath normalizes the target first; the prefix checks below are ordinal and
        // therefore case-sensitive.
        var home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        return !voll.StartsWith("/Volumes/", StringComparison.Ordinal)
            && !voll.StartsWith(Path.Combine(home, "Library", "Mobile Documents"), StringComparison.Ordinal)
            && !voll.StartsWith(Path.Combine(home, "Library", "CloudStorage"), StringComparison.Ordinal);
    }
    
    private async void OrdnerWaehlen_Click(object? sender, RoutedEventArgs ev)
    {
        // Stops when the picker was cancelled or the chosen folder was rejected.
        if (!await OrdnerWaehlen(Oben)) return;
        ErgebnisText.Text = "";
        Anzeigen();
        if (await Meldung.Frage("Der Ordner ist eingestellt. Jetzt gleich eine erste Sicherung erstellen?", "Jetzt sichern", "Später"))
            Sichern();
    }

    public static async Task<bool> OrdnerWaehlen(TopLevel? oben, string titel = "Ordner für die Datensicherung wählen")
    {
        var ziel = Ziel(App.Db.HoleEinstellungen().SicherungZiel, out var vorschlag);
        // A target that does not exist yet, such as an uncreated suggestion, makes the picker
        // start in the home folder instead.
        if (!Directory.Exists(ziel)) ziel = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        var dlg = new FolderPickerOpenOptions
        {
            Title = titel,
            AllowMultiple = false,
            SuggestedStartLocation = await oben.StorageProvider.TryGetFolderFromPathAsync(ziel),
        };
        var auswahl = await oben.StorageProvider.OpenFolderPickerAsync(dlg);
        // TryGetLocalPath yields null for folders without a local path; that is handled like a
        // cancel.
        var pfad = auswahl.Count > 0 ? auswahl[0].TryGetLocalPath() : null;
        if (pfad is null) return false;
        // Refuses the data folder and anything beneath it, compared case-insensitively on full
        // paths, so backups are not written into the data they save.
        if (Path.GetFullPath(pfad).StartsWith(Path.GetFullPath(App.Datenordner), StringComparison.OrdinalIgnoreCase))
        {
            await Meldung.Info("Dieser Ordner gehört zu den BrataZa-Daten selbst. Bitte wählen Sie einen anderen Ort, am besten eine USB-Festplatte, ein Netzlaufwerk oder Ihren iCloud-Drive-Ordner.");
            return false;
        }
        ZielSpeichern(pfad);
        return true;
    }

    private static void ZielSpeichern(string ordner)
    {
        var e = App.Db.HoleEinstellungen();
        // ExecuteUpdate writes straight to the database and bypasses the change tracker.
        App.Db.Einstellungen.Where(x => x.Id == e.Id)
            .ExecuteUpdate(x => x.SetProperty(y => y.SicherungZiel, ordner));
        // Setting both current and original value makes the cached entity show the new target
        // without being marked modified, so a later SaveChanges does not write it again.
        var pruef = App.Db.Entry(e).Property(x => x.SicherungZiel);
        pruef.CurrentValue = ordner; pruef.OriginalValue = ordner;
    }
    
    private void Einstellung_Changed(object? sender, RoutedEventArgs ev)
    {
        if (_laden) return;
        var e = App.Db.HoleEinstellungen();
        var an = BeimBeendenCheck.IsChecked == true;
        App.Db.Einstellungen.Where(x => x.Id == e.Id)
            .ExecuteUpdate(x => x.SetProperty(y => y.SicherungBeimBeenden, an));
        var pruef = App.Db.Entry(e).Property(x => x.SicherungBeimBeenden);
        pruef.CurrentValue = an; pruef.OriginalValue = an;
    }
    
    private void Anzahl_Changed(object? sender, SelectionChangedEventArgs ev)
    {
        // Ignores events while loading and items without a string Tag. int.Parse throws if a Tag
        // is not a number.
        if (_laden || AnzahlAuswahl.SelectedItem is not ComboBoxItem i || i.Tag is not string wert) return;
        var e = App.Db.HoleEinstellungen();
        var zahl = int.Parse(wert);
        App.Db.Einstellungen.Where(x => x.Id == e.Id)
            .ExecuteUpdate(x => x.SetProperty(y => y.SicherungAnzahl, zahl));
        var pruef = App.Db.Entry(e).Property(x => x.SicherungAnzahl);
        pruef.CurrentValue = zahl; pruef.OriginalValue = zahl;
    }
    
    private void Jetzt_Click(object? sender, RoutedEventArgs ev) => Sichern();

    private void Sichern()
    {
        // Only InvalidOperationException, IOException and UnauthorizedAccessException become a
        // message here; other exceptions propagate.
        try
        {
            var datei = Erstellen();
            ErgebnisText.Foreground = new Avalonia.Media.SolidColorBrush(Avalonia.Media.Color.Parse("#2E7D32"));
            ErgebnisText.Text = "Gesichert: " + Path.GetFileName(datei);
        }
        catch (Exception x) when (x is InvalidOperationException or IOException or UnauthorizedAccessException)
        {
            ErgebnisText.Foreground = new Avalonia.Media.SolidColorBrush(Avalonia.Media.Color.Parse("#B3261E"));
            ErgebnisText.Text = "Die Sicherung hat nicht geklappt: " + x.Message;
        }
        // Runs after success and after failure alike, so the last-backup text and the list always
        // reflect the current state.
        Anzeigen();
    }

    private static string Erstellen()
    {
        var e = App.Db.HoleEinstellungen();
        var ziel = Ziel(e.SicherungZiel, out var vorschlag);
        // When the suggestion is used, the folder is created and stored. From then on Ziel sees a
        // non-empty, non-Windows path and treats it as chosen.
        if (vorschlag) { Directory.CreateDirectory(ziel); ZielSpeichern(ziel); }
        return new SicherungDienst(App.Db, App.Datenordner).Erstellen(ziel);
    }

    /// <summary>Vom Programm-Beenden aufgerufen. Liefert null, wenn alles gut ging oder nichts zu sichern war, sonst den
    /// Fehlertext. Demo-Daten werden nicht gesichert.</summary>
    public static async Task<string?> BeimBeendenSichern(Window? owner)
    {
        var e = App.Db.HoleEinstellungen();
        // Returns null without any window when backup on exit is switched off or demo data is
        // loaded.
        if (!e.SicherungBeimBeenden || BrataZaDb.Demo) return null;

        // The target may still be the suggestion here; Erstellen creates and stores it.
        var ziel = Ziel(e.SicherungZiel, out _);
        // Ein kleiner Schriftzug in Messing, den der Nutzer dann auch sieht.
        var hinweis = new SicherungHinweis();
        // The owner's title also announces the backup.
        if (owner != null) owner.Title = "BrataZa – Datensicherung läuft …";
        await hinweis.Zeigen(owner, "Datensicherung läuft …", "Ihre Daten werden gesichert nach:\n" + ziel);
        try
        {
            Erstellen();
            // The success text stays up for the 150 ms inside Zeigen plus 1.5 s before the hint
            // closes.
            await hinweis.Zeigen(owner, "✓ Datensicherung erstellt", $"Gesichert am {DateTime.Now:dd.MM.yyyy} um {DateTime.Now:HH:mm} Uhr nach:\n{ziel}");
            await Task.Delay(1500);
            return null;
        }
        catch (Exception x) when (x is InvalidOperationException or IOException or UnauthorizedAccessException)
        {
            // The error is returned instead of shown, so the caller decides how to report it
            // during shutdown.
            return "Die Datensicherung beim Beenden hat nicht geklappt:\n\n" + x.Message
                 + "\n\nIhre Daten sind auf diesem Rechner gespeichert. Sie können die Sicherung beim nächsten Mal oder unter „Datensicherung“ nachholen.";
        }
        finally
        {
            // Closes the hint on every path, including exceptions this method does not catch.
            hinweis.Close();
        }
    }
    
    private void Liste_DoubleTapped(object? sender, Avalonia.Input.TappedEventArgs e)
    {
        // A double-tap restores only when a row is selected, so an empty-area tap does not trigger
        // the "select first" message.
        if (Liste.SelectedItem is SicherungsZeile) Wiederherstellen_Click(sender, e);    }
    
    private async void Wiederherstellen_Click(object? sender, RoutedEventArgs e)
    {
        if (Liste.SelectedItem is not SicherungsZeile zeile)
        {
            await Meldung.Info("Bitte wählen Sie zuerst in der Liste die Sicherung aus, die Sie zurückholen möchten.");
            return;
        }
        // The label is built from the backup's timestamp in day.month.year and hour:minute form.
        await Wiederherstellen(zeile.S.Pfad, $"vom {zeile.S.Zeitpunkt:dd.MM.yyyy} um {zeile.S.Zeitpunkt:HH:mm} Uhr");
    }
    
    private async void AndereDatei_Click(object? sender, RoutedEventArgs e)
    {
        var oben = Oben;
        var dlg = new FilePickerOpenOptions
        {
            Title = "Sicherungsdatei wählen",
            AllowMultiple = false,
            FileTypeFilter = new[] { new FilePickerFileType("BrataZa-Sicherung") { Patterns = new[] { "*.zip" }, AppleUniformTypeIdentifiers = new[] { "public.zip-archive" } } },
        };
        var auswahl = await oben.StorageProvider.OpenFilePickerAsync(dlg);
        var pfad = auswahl.Count > 0 ? auswahl[0].TryGetLocalPath() : null;
        if (pfad is null) return;
        await Wiederherstellen(pfad, "„" + Path.GetFileName(pfad) + "“");
    }
    
    private static async Task Wiederherstellen(string zip, string bezeichnung)
    {
        // Pruefen reports problems as InvalidOperationException with a user-facing message;
        // nothing has changed yet, so the method just shows it and stops.
        try { SicherungDienst.Pruefen(zip); }
        catch (InvalidOperationException x) { await Meldung.Info(x.Message); return; }

        var antwort = await Meldung.Frage("Die Sicherung " + bezeichnung + " wiederherstellen?\n\nAlle Änderungen seit dieser Sicherung gehen dabei verloren. Ihr jetziger Stand wird vorher aufgehoben.\n\nBrataZa startet danach neu.",
            "Wiederherstellen", "Abbrechen");
        if (!antwort) return;
    
        // Die Datei muss frei sein, bevor sie ersetzt wird. Da ohnehin neu gestartet wird, ist das auf diesem Weg am einfachsten.
        App.Db.Dispose();
        // Decided before restoring so both the success and failure message can say whether a
        // restart follows.
        var neustart = KannNeustarten(out var programm);
        var textEnde = neustart ? "BrataZa startet jetzt neu."
            : "BrataZa wird jetzt beendet. Bitte starten Sie das Programm danach neu.";
        string gemeldet;
        try
        {
            SicherungDienst.Wiederherstellen(zip, App.Datenordner);
            gemeldet = "Die Sicherung ist wiederhergestellt. " + textEnde;
        }
        catch (Exception x)
        {
            gemeldet = "Das Wiederherstellen hat nicht geklappt, Ihre bisherigen Daten bleiben unverändert.\n\n" + x.Message + "\n\n" + textEnde;
        }

        await Meldung.Info(gemeldet);
        if (neustart)
        {
            // Ein Mac-Programmpaket (.app) wird mit „open -n“ als neue Instanz gestartet.
            try
            {
                // A .app bundle is started with "open -n" as a new instance; anything else is
                // executed directly. Start failures are swallowed and the process exits anyway.
                if (programm.EndsWith(".app", StringComparison.Ordinal))
                    Process.Start("open", ["-n", programm]);
                else
                    Process.Start(programm);
            }
            catch (Exception x) when (x is System.ComponentModel.Win32Exception or InvalidOperationException) { }
        }
        Environment.Exit(0);
    }

    /// <summary>Ermittelt, ob und womit das Programm nach dem Wiederherstellen neu gestartet werden kann. Unter dem Mac wird
    /// dafür aus der Binärdatei im Paketordner wieder die .app, die macOS öffnen kann.</summary>
    private static bool KannNeustarten(out string programm)
    {
        // No restart without a known process path or during a self-test.
        programm = Environment.ProcessPath ?? "";
        if (programm == "" || App.Selbsttest) return false;
        var mac = programm.IndexOf(".app/Contents/MacOS/", StringComparison.Ordinal);
        if (OperatingSystem.IsMacOS() && mac > 0)
        {
            // Cuts after ".app", e.g. "/Applications/BrataZa.app/Contents/MacOS/BrataZa" becomes
            // "/Applications/BrataZa.app" (index of ".app/" plus the four characters of ".app").
            programm = programm[..(mac + 4)];
            return true;
        }
        // When the process is the dotnet host, a restart would only launch dotnet itself, so none
        // is offered.
        return !Path.GetFileNameWithoutExtension(programm).Equals("dotnet", StringComparison.OrdinalIgnoreCase);
    }
    
    private async void Finder_Click(object? sender, RoutedEventArgs e)
    {
        var ziel = Ziel(App.Db.HoleEinstellungen().SicherungZiel, out _);
        if (!Directory.Exists(ziel))
        {
            await Meldung.Info("Bitte wählen Sie zuerst einen erreichbaren Ordner für die Sicherung oder erstellen Sie eine erste Sicherung.");
            return;
        }
        // On macOS the folder opens via "open"; elsewhere shell execution hands the path to the
        // system's file manager.
        if (OperatingSystem.IsMacOS())
            Process.Start("open", [ziel]);
        else Process.Start(new ProcessStartInfo(ziel) { UseShellExecute = true });
    }

    /// <summary>Kleines rahmenloses Fenster, das während der Sicherung beim Beenden den Stand zeigt.</summary>
    private sealed class SicherungHinweis : Window
    {
        private readonly TextBlock _titel;
        private readonly TextBlock _text;

        public SicherungHinweis()
        {
            // Borderless, fixed size fitted to its content, kept on top and kept out of the
            // taskbar.
            SystemDecorations = SystemDecorations.None;
            CanResize = false;
            SizeToContent = SizeToContent.WidthAndHeight;
            ShowInTaskbar = false;
            Topmost = true;
            Background = (Avalonia.Media.IBrush?)Avalonia.Application.Current!.FindResource("Graphit");
            _titel = new TextBlock
            {
                FontSize = 17,
                FontWeight = Avalonia.Media.FontWeight.SemiBold,
                Foreground = (Avalonia.Media.IBrush?)Avalonia.Application.Current!.FindResource("MessingAufDunkel"),
            };
            _text = new TextBlock
            {
                FontSize = 13,
                Margin = new Avalonia.Thickness(0, 8, 0, 0),
                Foreground = Avalonia.Media.Brushes.White,
                TextWrapping = Avalonia.Media.TextWrapping.Wrap,
                MaxWidth = 420,
            };
            var stapel = new StackPanel
            {
                Margin = new Avalonia.Thickness(28, 22, 28, 22),
                MinWidth = 340,
            };
            stapel.Children.Add(_titel);
            stapel.Children.Add(_text);
            Content = stapel;
        }

        public async Task Zeigen(Window? owner, string titel, string text)
        {
            _titel.Text = titel;
            _text.Text = text;
            // Only the first call shows the window; later calls just replace the title and text.
            if (!IsVisible)
            {
                WindowStartupLocation = owner != null ? WindowStartupLocation.CenterOwner : WindowStartupLocation.CenterScreen;
                if (owner != null) Show(owner);
                else Show();
            }
            // The short pause lets the new text render before the caller continues, since
            // Erstellen then runs synchronously.
            await Task.Delay(150);
        }
    }
}
