/*
 * Runs the data-backup page: it shows the chosen backup folder, the time of the last backup and
 * the list of archives, creates backups, restores them, and moves the data to and from a removable
 * drive. Settings are read through App.Db.HoleEinstellungen, and changes are written straight back
 * through App.Db. Anzeigen rebuilds every displayed value from the settings and runs again after
 * the actions that change the folder or the archives. Restoring and fetching both check the ZIP
 * with SicherungDienst.Pruefen, ask the user, and then hand over to App.Wiederherstellen.
 * OrdnerWaehlen and DatenHolen are static, so they can be called without this page.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Microsoft.EntityFrameworkCore;
using Microsoft.Win32;
using BrataZa.App;
using BrataZa.Core.Dienste;

namespace BrataZa.App.Seiten;

/// <summary>Datensicherung: Ziel wählen, Sicherung erstellen, frühere Stände zurückholen.</summary>
public partial class SicherungSeite : UserControl
{
    /// <summary>
    /// True while the constructor loads stored values into the controls, so the change handlers
    /// ignore those programmatic changes instead of saving them back.
    /// </summary>
    private bool _laden = true;

    public SicherungSeite()
    {
        InitializeComponent();

        var einst = App.Db.HoleEinstellungen();
        BeimBeendenCheck.IsChecked = einst.SicherungBeimBeenden;
        // Picks the item whose Tag string equals the stored count; if none matches, as with a
        // stored 7 and no item tagged "7", the second item is selected.
        AnzahlAuswahl.SelectedItem = AnzahlAuswahl.Items.Cast<ComboBoxItem>()
            .FirstOrDefault(i => (string?)i.Tag == einst.SicherungAnzahl.ToString())
            ?? AnzahlAuswahl.Items[1];
        // Cleared only after both controls hold their loaded values, so that later user changes
        // are saved.
        _laden = false;
        Anzeigen();
    }

    /// <summary>
    /// Refreshes every display element from the current settings; callers run it after any change
    /// to the folder or the archives.
    /// </summary>
    private void Anzeigen()
    {
        var einst = App.Db.HoleEinstellungen();

        var ziel = einst.SicherungZiel;
        // An empty string means no folder has been chosen, which also disables the backup button
        // below.
        ZielText.Text = ziel == "" ? "Noch kein Ordner gewählt" : ziel;
        ZielText.Foreground = (Brush)FindResource(ziel == "" ? "TextLeise" : "Text");
        JetztKnopf.IsEnabled = ziel != "";
        // The hint appears when SicherungDienst.GleichesLaufwerk returns true for the target and
        // the data folder.
        ZielHinweis.Visibility = SicherungDienst.GleichesLaufwerk(ziel, App.Datenordner)
            ? Visibility.Visible
            : Visibility.Collapsed;

        LetzteText.Text = einst.LetzteSicherung is { } letzte
            ? $"Letzte Sicherung: {letzte:dd.MM.yyyy} um {letzte:HH:mm} Uhr"
            : "Es wurde noch keine Sicherung erstellt.";
        // The extra warning is skipped in demo mode and for the folder C:\BrataZa Sicherung, which
        // is compared without regard to case.
        if (ziel != "" && !Directory.Exists(ziel) && !Core.Daten.BrataZaDb.Demo
            // Der Sicherungsordner ist gerade nicht da:
            // der Stick fehlt oder der Netzlaufwerks-Buchstabe ist beim Start weg.
            && !string.Equals(ziel, @"C:\BrataZa Sicherung", StringComparison.OrdinalIgnoreCase))
        {
            LetzteText.Text += "\nDer Ordner ist gerade nicht erreichbar. Ist die Festplatte angeschlossen bzw. das Netzlaufwerk verbunden?";
        }

        // Each archive from SicherungDienst.Liste is wrapped in a Zeile, so the columns can bind
        // to its formatted properties.
        var liste = SicherungDienst.Liste(ziel).Select(s => new Zeile(s)).ToList();
        Liste.ItemsSource = liste;
        // With no folder chosen the list is also empty, but the empty-list text stays hidden
        // because the missing folder is already shown above.
        LeerText.Visibility = ziel != "" && liste.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    private void OrdnerWaehlen_Click(object sender, RoutedEventArgs ev)
    {
        // If the choice is cancelled or rejected, the page and the result text stay unchanged.
        if (!OrdnerWaehlen("Ordner für die Datensicherung wählen")) return;
        ErgebnisText.Text = "";
        Anzeigen();

        if (Meldung.Frage("Der Ordner ist eingestellt. Jetzt gleich eine erste Sicherung erstellen?"))
        {
            Sichern();
        }
    }

    /// <summary>
    /// Öffnet den Ordner-Dialog für die Datensicherung und merkt sich die Auswahl.
    /// Gibt false zurück, wenn nichts gewählt wurde.
    /// </summary>
    public static bool OrdnerWaehlen(string titel = "Ordner für die Datensicherung wählen")
    {
        var einst = App.Db.HoleEinstellungen();
        var dialog = new OpenFolderDialog
        {
            Title = titel,
        };
        // The stored folder is offered as the starting point only if it still exists.
        if (einst.SicherungZiel != "" && Directory.Exists(einst.SicherungZiel))
        {
            dialog.InitialDirectory = einst.SicherungZiel;
        }

        if (dialog.ShowDialog() != true) return false;
        var ordner = dialog.FolderName;

        // Die Sicherung in den Datenordner selbst wäre sinnlos (gleiches Laufwerk) und würde
        // beim Erstellen ihre eigenen Daten einpacken.
        if (Path.GetFullPath(ordner).StartsWith(Path.GetFullPath(App.Datenordner), StringComparison.OrdinalIgnoreCase))
        {
            Meldung.Fehler("Dieser Ordner gehört zu den BrataZa-Daten selbst. Bitte wählen Sie einen anderen Ort, am besten eine USB-Festplatte, ein Netzlaufwerk oder Ihren Google-Drive-Ordner.");
            return false;
        }

        // ExecuteUpdate writes the column straight to the database and bypasses the change
        // tracker. The next lines set the tracked entity's current and original values to the same
        // folder, so the entity shows the new path and a later SaveChanges sees no pending change
        // for it.
        App.Db.Einstellungen.Where(x => x.Id == einst.Id)
            .ExecuteUpdate(x => x.SetProperty(y => y.SicherungZiel, ordner));
        var kanal = App.Db.Entry(einst).Property(x => x.SicherungZiel);
        kanal.CurrentValue = ordner;
        kanal.OriginalValue = ordner;
        return true;
    }

    private void Einstellung_Click(object sender, RoutedEventArgs ev)
    {
        if (_laden) return;
        // Saved at once; during the constructor's loading the guard skips this.
        App.Db.HoleEinstellungen().SicherungBeimBeenden = BeimBeendenCheck.IsChecked == true;
        App.Db.SaveChanges();
    }

    private void Anzahl_Changed(object sender, SelectionChangedEventArgs ev)
    {
        if (_laden || AnzahlAuswahl.SelectedItem is not ComboBoxItem auswahl) return;
        // The count comes from the Tag string of the chosen item, and int.Parse throws if a Tag is
        // not a number.
        App.Db.HoleEinstellungen().SicherungAnzahl = int.Parse((string)auswahl.Tag);
        App.Db.SaveChanges();
    }

    private void Jetzt_Click(object sender, RoutedEventArgs ev) => Sichern();

    /// <summary>
    /// Shared by the backup button and by the offer made after a folder is chosen.
    /// </summary>
    private void Sichern()
    {
        try
        {
            Mouse.OverrideCursor = Cursors.Wait;
            var dienst = new SicherungDienst(App.Db, App.Datenordner);
            // Erstellen receives the stored target and returns the new file's path; only the file
            // name is shown.
            var datei = dienst.Erstellen(App.Db.HoleEinstellungen().SicherungZiel);
            ErgebnisText.Foreground = (Brush)FindResource("Ok");
            ErgebnisText.Text = "Gesichert: " + Path.GetFileName(datei);
        }
        catch (Exception e) when (e is InvalidOperationException or IOException or UnauthorizedAccessException)
        {
            ErgebnisText.Foreground = (Brush)FindResource("Fehler");
            ErgebnisText.Text = "Die Sicherung hat nicht geklappt: " + e.Message;
        }
        finally
        {
            Mouse.OverrideCursor = null;
        }
        // Refreshes the last-backup time and the list, so a new archive appears.
        Anzeigen();
    }

    /// <summary>Eine Zeile der Sicherungsliste für die Spaltenbindungen.</summary>
    public record Zeile(Sicherung S)
    {
        public DateTime Zeitpunkt => S.Zeitpunkt;
        public string Name => S.Name;
        /// <summary>
        /// Sizes under 1,048,576 bytes are shown in KB and never below 1, so 500 bytes reads "1
        /// KB". For 3,145,728 bytes, 3145728 / 1024 / 1024 = 3, which is shown in MB with one
        /// decimal.
        /// </summary>
        public string GroesseText => S.Groesse < 1048576
            ? $"{Math.Max(1, S.Groesse / 1024):N0} KB"
            : $"{S.Groesse / 1024.0 / 1024:N1} MB";
    }

    // ---------- Wiederherstellen ----------

    private void Liste_DoubleClick(object sender, MouseButtonEventArgs e)
    {
        // Only a double-click while a row is selected starts a restore, so clicking empty space
        // shows no prompt.
        if (Liste.SelectedItem is Zeile) Wiederherstellen_Click(sender, e);
    }

    private void Wiederherstellen_Click(object sender, RoutedEventArgs e)
    {
        if (Liste.SelectedItem is not Zeile zeile)
        {
            Meldung.Info("Bitte wählen Sie zuerst in der Liste die Sicherung aus, die Sie zurückholen möchten.");
            return;
        }
        // The description built here is inserted into the confirmation question.
        Wiederherstellen(zeile.S.Pfad, $"vom {zeile.Zeitpunkt:dd.MM.yyyy} um {zeile.Zeitpunkt:HH:mm} Uhr");
    }

    private void AndereDatei_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFileDialog
        {
            Title = "Sicherungsdatei wählen",
            Filter = "BrataZa-Sicherung (*.zip)|*.zip",
        };
        if (dialog.ShowDialog() != true) return;
        // An archive outside the list, for example one on another drive, is restored the same way,
        // with its file name as the description.
        Wiederherstellen(dialog.FileName, "„" + Path.GetFileName(dialog.FileName) + "“");
    }

    /// <summary>Prüft, fragt nach und lässt <see cref="App"/> wiederherstellen und neu starten.</summary>
    private static void Wiederherstellen(string zip, string bezeichnung)
    {
        try
        {
            // Pruefen reports an unusable archive by throwing InvalidOperationException, whose
            // message is shown unchanged; nothing is altered in that case.
            SicherungDienst.Pruefen(zip);
        }
        catch (InvalidOperationException ex)
        {
            Meldung.Fehler(ex.Message);
            return;
        }

        if (!Meldung.Frage($"Die Sicherung {bezeichnung} wiederherstellen?\n\nAlle Änderungen seit dieser Sicherung gehen dabei verloren. Ihr jetziger Stand wird vorher aufgehoben.\n\nBrataZa startet danach neu."))
        {
            return;
        }
        // Reached only after the user confirms; App carries out the restore and the restart.
        App.Wiederherstellen(zip, mitgenommen: false);
    }

    // ---------- Daten am Tag mitnehmen ----------

    /// <summary>
    /// Die Datenbank auf einen frei wählbaren Ordner (meist einen USB-Stick) sichern und die
    /// Arbeit auf diesem Rechner sperren. Am anderen Rechner holt sie "Daten holen ..." zurück.
    /// </summary>
    private void Mitnehmen_Click(object sender, RoutedEventArgs ev)
    {
        var dialog = new OpenFolderDialog
        {
            Title = "Datenträger wählen, auf den die Daten mitgenommen werden (z. B. die mobile Festplatte)",
        };
        // Den zuletzt gewählten Stick vorschlagen, falls er noch eingesteckt ist
        var einst = App.Db.HoleEinstellungen();
        // Suggests the last used drive only while it is still reachable.
        if (einst.DatenUnterwegsNach != "" && Directory.Exists(einst.DatenUnterwegsNach))
        {
            dialog.InitialDirectory = einst.DatenUnterwegsNach;
        }
        if (dialog.ShowDialog() != true) return;
        var ordner = dialog.FolderName;

        // Auf den Datenordner selbst mitzunehmen hätte nichts zu bedeuten und würde beim
        // Einpacken seine eigenen Daten einpacken.
        if (Path.GetFullPath(ordner).StartsWith(Path.GetFullPath(App.Datenordner), StringComparison.OrdinalIgnoreCase))
        {
            Meldung.Fehler("Dieser Ordner gehört zu den BrataZa-Daten selbst. Bitte wählen Sie den Datenträger, den Sie mitnehmen.");
            return;
        }

        // Nothing is written until the user confirms, because this computer is locked afterwards.
        if (!Meldung.Frage($"Daten und Lizenz jetzt nach „{ordner}“ mitnehmen?\n\nDanach ist BrataZa auf diesem Rechner gesperrt, bis Sie die Daten mit „Daten zurückholen“ wieder hierher holen."))
        {
            return;
        }

        try
        {
            Mouse.OverrideCursor = Cursors.Wait;
            var dienst = new SicherungDienst(App.Db, App.Datenordner);
            // Mitnehmen writes to the chosen folder. The failures caught below return early, so
            // the success message and the lock refresh are skipped.
            dienst.Mitnehmen(ordner);
        }
        catch (Exception e) when (e is InvalidOperationException or IOException or UnauthorizedAccessException)
        {
            Mouse.OverrideCursor = null;
            Meldung.Fehler("Die Daten konnten nicht mitgenommen werden: " + e.Message);
            return;
        }
        finally
        {
            Mouse.OverrideCursor = null;
        }

        Meldung.Info($"Fertig. Ihre Daten und Ihre Lizenz liegen jetzt auf „{ordner}“.\n\nSchließen Sie den Datenträger am anderen Rechner an und wählen Sie dort unter „Datensicherung“ den Knopf „Daten holen …“.");
        // When the page sits in the main window, that window is told to refresh its lock so the
        // block takes effect at once.
        if (Window.GetWindow(this) is HauptFenster fenster)
        {
            fenster.SperreAktualisieren();
        }
    }

    private void Holen_Click(object sender, RoutedEventArgs e) => DatenHolen();

    /// <summary>
    /// Die mitgenommene Datei auf diesen Rechner holen: die Datenbank ersetzen und die Lizenz
    /// mitbringen. Die Datei auf dem Datenträger wird danach gelöscht.
    /// </summary>
    /// <param name="ordner">
    /// Wo die mitgenommene Datei schon liegt (der Startbildschirm gibt den gemerkten Stick vor);
    /// leer öffnet die Dateiwahl.
    /// </param>
    public static void DatenHolen(string ordner = "")
    {
        // The file name is fixed, so a known drive is checked for exactly that archive. If the
        // archive is missing or no folder is given, the file dialog opens, starting in that folder
        // when it exists.
        var datei = ordner != "" ? Path.Combine(ordner, "BrataZa Daten zum Mitnehmen.zip") : "";
        string zip;
        if (datei != "" && File.Exists(datei))
        {
            zip = datei;
        }
        else
        {
            var dialog = new OpenFileDialog
            {
                Title = "Mitgenommene Daten wählen („BrataZa Daten zum Mitnehmen.zip“ auf dem Datenträger)",
                Filter = "Mitgenommene BrataZa-Daten|BrataZa Daten zum Mitnehmen.zip|Alle ZIP-Dateien (*.zip)|*.zip",
            };
            if (ordner != "" && Directory.Exists(ordner))
            {
                dialog.InitialDirectory = ordner;
            }
            // Cancelling the dialog ends the call without a message.
            if (dialog.ShowDialog() != true) return;
            zip = dialog.FileName;
        }

        try
        {
            SicherungDienst.Pruefen(zip);
        }
        catch (InvalidOperationException ex)
        {
            Meldung.Fehler(ex.Message);
            return;
        }

        // The archive's last-write time is shown in the question as the date of the data.
        var stand = File.GetLastWriteTime(zip);
        // When DatenUnterwegsSeit is set on this computer, the warning about replacing the current
        // data is left out of the question.
        var unterwegs = App.Db.HoleEinstellungen().DatenUnterwegsSeit is not null;
        var frage = $"Die Daten vom {stand:dd.MM.yyyy} um {stand:HH:mm} Uhr auf diesen Rechner holen?\n\n" + (unterwegs
            ? ""
            : "Die Daten, die jetzt auf diesem Rechner sind, werden dabei ersetzt. Der jetzige Stand wird vorher aufgehoben.\n\n")
            + "Die Datei auf dem Datenträger wird danach gelöscht. BrataZa startet neu.";
        if (!Meldung.Frage(frage))
        {
            return;
        }
        // mitgenommen is true only when data are brought back; restoring an ordinary backup passes
        // false.
        App.Wiederherstellen(zip, mitgenommen: true);
    }

    private void Explorer_Click(object sender, RoutedEventArgs e)
    {
        // Opens the backup folder only when one is set and reachable; otherwise a hint is shown.
        var ziel = App.Db.HoleEinstellungen().SicherungZiel;
        if (ziel == "" || !Directory.Exists(ziel))
        {
            Meldung.Info("Bitte wählen Sie zuerst einen erreichbaren Ordner für die Sicherung.");
            return;
        }
        App.Oeffnen(ziel);
    }
}
