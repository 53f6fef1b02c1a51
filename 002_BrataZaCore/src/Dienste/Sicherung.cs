using System.IO.Compression;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using BrataZa.Core.Daten;

namespace BrataZa.Core.Dienste;

/// <summary>Eine vorhandene Sicherung (ZIP-Datei im Sicherungsordner).</summary>
public record Sicherung(string Pfad, DateTime Zeitpunkt, long Groesse)
{
    public string Name => Path.GetFileName(Pfad);
}

/// <summary>
/// Sichern und Wiederherstellen.
///
/// Eine Sicherung ist ein einziges ZIP. Es enthält:
///   - eine Kopie der Datenbank, erzeugt mit "VACUUM INTO" statt aus dem Dateisystem,
///     damit sie für sich allein stimmig ist und kein WAL braucht,
///   - den übrigen Inhalt des Datenordners.
/// Nicht gesichert werden der Ordner "Sicherung" im Datenordner sowie die Datenbankdateien
/// im Ordner selbst (sie stecken bereits als Kopie im ZIP).
/// </summary>
public class SicherungDienst
{
    private readonly BrataZaDb EfDb;
    private readonly string Datenordner;

    /// <summary>So beginnen die Dateinamen der Sicherungen.</summary>
    public const string Vorsilbe = "BrataZa Sicherung ";

    /// <summary>Vorgabe-Ziel; unter Windows gibt es das Laufwerk C: immer.</summary>
    public const string Standardziel = @"C:\BrataZa Sicherung";
    private const string DbName = "brataza.db";

    /// <summary>Dateiname der Daten, die auf einem Datenträger mitgenommen werden.</summary>
    public const string MitnahmeDatei = "BrataZa Daten zum Mitnehmen.zip";

    private static readonly string[] Ausgenommen = { "Sicherung" };

    public SicherungDienst(BrataZaDb db, string datenordner)
    {
        EfDb = db;
        Datenordner = datenordner;
    }

    /// <summary>Liegen Ziel und Daten auf demselben Laufwerk?</summary>
    public static bool GleichesLaufwerk(string ziel, string datenordner)
        => ziel != "" && string.Equals(
            Path.GetPathRoot(Path.GetFullPath(ziel)),
            Path.GetPathRoot(Path.GetFullPath(datenordner)),
            StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Liest den Zeitpunkt aus dem Dateinamen einer Sicherung; null, wenn das nicht gelingt.
    /// </summary>
    private static DateTime? Zeitpunkt(string pfad)
    {
        var name = Path.GetFileNameWithoutExtension(pfad);
        // Liste only passes files matching Vorsilbe + "*.zip", so the name is at least as long as
        // the prefix. A rest that does not match "yyyy-MM-dd HHmmss" gives null, and Liste then
        // uses the last write time.
        var teil = name[Vorsilbe.Length..];
        return DateTime.TryParseExact(teil, "yyyy-MM-dd HHmmss",
            System.Globalization.CultureInfo.InvariantCulture,
            System.Globalization.DateTimeStyles.None, out var z)
            ? z : null;
    }

    /// <summary>
    /// Erstellt eine Sicherung im angegebenen Ordner. Das Vorgabe-Ziel wird unter Windows
    /// bei Bedarf angelegt; ein anderer, nicht erreichbarer Ordner bedeutet eine Fehlermeldung.
    /// </summary>
    public string Erstellen(string ziel, DateTime? jetzt = null)
    {
        if (string.IsNullOrWhiteSpace(ziel))
            throw new InvalidOperationException("Bitte zuerst einen Ordner für die Sicherung wählen.");

        if (string.Equals(ziel, Standardziel, StringComparison.OrdinalIgnoreCase)
            && OperatingSystem.IsWindows())
            Directory.CreateDirectory(ziel);

        if (!Directory.Exists(ziel))
            throw new InvalidOperationException(
                $"Der Sicherungsordner ist nicht erreichbar: {ziel}\nIst die Festplatte angeschlossen bzw. das Netzlaufwerk verbunden?");

        // The same instant names the file and is stored as LetzteSicherung.
        var zeitpunkt = jetzt ?? DateTime.Now;
        var datei = Path.Combine(ziel, $"{Vorsilbe}{zeitpunkt:yyyy-MM-dd HHmmss}.zip");
        ZipSchreiben(datei);

        var einst = EfDb.HoleEinstellungen();
        einst.LetzteSicherung = zeitpunkt;
        EfDb.SaveChanges();

        // At least one backup is always kept, even if SicherungAnzahl is 0 or negative. Cleanup
        // runs after the new ZIP exists, so the newest one kept is the one just written.
        Aufraeumen(ziel, Math.Max(1, einst.SicherungAnzahl));
        return datei;
    }

    /// <summary>
    /// Schreibt den Sicherungsstand als ZIP: eine Kopie der Datenbank und den Inhalt des
    /// Datenordners. Die Kopie kann vor dem Verpacken über <paramref name="kopieAnpassen"/>
    /// verändert werden.
    /// </summary>
    private void ZipSchreiben(string datei, Action<string>? kopieAnpassen = null)
    {
        var kopie = Path.Combine(Path.GetTempPath(), $"brataza-sicherung-{Guid.NewGuid():N}.db");
        // The archive is built under a ".teil" name and only renamed once complete. A failed write
        // therefore never leaves a file with the final name, and "*.zip" in Liste does not match
        // ".zip.teil".
        var tmp = datei + ".teil";
        try
        {
            // Single quotes in the temp path are doubled so the path stays one SQL string literal.
            EfDb.Database.ExecuteSqlRaw("VACUUM INTO '" + kopie.Replace("'", "''") + "'");
            // Pools are cleared before the copy is edited or zipped, so no pooled connection keeps
            // the file open.
            SqliteConnection.ClearAllPools();        // die Kopie soll nirgends mehr offen stehen
            kopieAnpassen?.Invoke(kopie);

            using (var zip = ZipFile.Open(tmp, ZipArchiveMode.Create))
            {
                // Die Datenbank als erster Eintrag auf der Wurzelebene.
                zip.CreateEntryFromFile(kopie, DbName, CompressionLevel.Optimal);

                foreach (var datei2 in Directory.EnumerateFiles(Datenordner, "*", SearchOption.AllDirectories))
                {
                    var teil = Path.GetRelativePath(Datenordner, datei2);
                    // Der Ordner mit beiseitegelegten Ständen gehört nicht hinein.
                    if (Array.Exists(Ausgenommen, x => x.Length > 0 && teil.Split(
                            Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar)[0]
                        .Equals(x, StringComparison.OrdinalIgnoreCase)))
                        continue;
                    // Die Datenbank und ihr WAL gehören nicht aus dem Ordner, sondern als
                    // Kopie, die für sich allein stimmig ist.
                    if (teil.StartsWith(DbName, StringComparison.OrdinalIgnoreCase))
                        continue;
                    // Entry names use '/', the ZIP separator. Wiederherstellen combines them with
                    // the data folder again.
                    zip.CreateEntryFromFile(datei2, teil.Replace('\\', '/'), CompressionLevel.Fastest);
                }
            }
            File.Move(tmp, datei, overwrite: true);
        }
        finally
        {
            SqliteConnection.ClearAllPools();
            if (File.Exists(kopie)) File.Delete(kopie);
            if (File.Exists(tmp))   File.Delete(tmp);
        }
    }

    /// <summary>
    /// Schreibt die Daten als ZIP auf einen Datenträger, um an einem anderen Rechner weiterzuarbeiten,
    /// und vermerkt in den Einstellungen, seit wann und wohin sie unterwegs sind. In der Kopie selbst
    /// ist dieser Vermerk leer. Liegen auf dem Datenträger schon mitgenommene Daten, wird abgebrochen.
    /// </summary>
    public string Mitnehmen(string ordner, DateTime? jetzt = null)
    {
        if (string.IsNullOrWhiteSpace(ordner) || !Directory.Exists(ordner))
            throw new InvalidOperationException(
                $"Der Datenträger ist nicht erreichbar: {ordner}\nIst die Festplatte angeschlossen?");

        var datei = Path.Combine(ordner, MitnahmeDatei);
        // A second Mitnehmen onto the same drive is refused instead of overwriting a state that
        // has not been fetched yet.
        if (File.Exists(datei))
            throw new InvalidOperationException(
                "Auf diesem Datenträger liegen schon mitgenommene Daten vom " +
                $"{File.GetLastWriteTime(datei):dd.MM.yyyy} um {File.GetLastWriteTime(datei):HH:mm} Uhr. " +
                "Bitte holen Sie diese zuerst auf dem Rechner, an dem Sie weiterarbeiten möchten, " +
                "sonst ginge dieser Stand verloren.");

        ZipSchreiben(datei, kopie =>
        {
            // Direkt statt über EF Core: geändert wird nur die Kopie.
            using var conn = new SqliteConnection($"Data Source={kopie};Pooling=False");
            conn.Open();
            using var cmd = conn.CreateCommand();
            // Only the copy is changed. On the other computer the data is then not marked as being
            // away, while the original keeps the mark set below.
            cmd.CommandText = "UPDATE Einstellungen SET DatenUnterwegsSeit = NULL, DatenUnterwegsNach = ''";
            cmd.ExecuteNonQuery();
        });

        // Erst nach dem Schreiben vermerken, dass die Daten unterwegs sind.
        var einst = EfDb.HoleEinstellungen();
        einst.DatenUnterwegsSeit = jetzt ?? DateTime.Now;
        einst.DatenUnterwegsNach = ordner;
        EfDb.SaveChanges();
        return datei;
    }

    /// <summary>
    /// Stellt die mitgenommenen Daten aus der Datei wieder her und löscht die Datei danach;
    /// gibt zurück, ob das Löschen gelang.
    /// </summary>
    public static bool Holen(string zipPfad, string datenordner)
    {
        Wiederherstellen(zipPfad, datenordner);
        // Read-only is cleared so the delete can work. A failed delete returns false rather than
        // throwing, because the restore has already succeeded.
        try { File.SetAttributes(zipPfad, FileAttributes.Normal); File.Delete(zipPfad); return true; }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { return false; }
    }

    /// <summary>Vorhandene Sicherungen, neueste zuerst.</summary>
    public static List<Sicherung> Liste(string ziel)
    {
        if (string.IsNullOrWhiteSpace(ziel) || !Directory.Exists(ziel))
            return new();

        return Directory.EnumerateFiles(ziel, Vorsilbe + "*.zip")
            .Select(p => new Sicherung(p, Zeitpunkt(p) ?? File.GetLastWriteTime(p), new FileInfo(p).Length))
            .OrderByDescending(s => s.Zeitpunkt)
            .ToList();
    }

    /// <summary>Alles außer den neuesten N löschen.</summary>
    private static void Aufraeumen(string ziel, int behalten)
    {
        // Liste is sorted newest first, so Skip keeps the N newest. For example, 5 files with
        // behalten = 3 deletes the 2 oldest.
        foreach (var alt in Liste(ziel).Skip(behalten))
        {
            try { File.Delete(alt.Pfad); }
            catch (IOException) { /* in Benutzung (Netzlaufwerk, Virenscanner) → nächstes Mal */ }
            catch (UnauthorizedAccessException) { }
        }
    }

    /// <summary>
    /// Prüft, ob eine Datei wie eine BrataZa-Sicherung aufgebaut ist:
    /// ZIP-Archiv mit der Datenbank.
    /// </summary>
    public static void Pruefen(string zipPfad)
    {
        try
        {
            using var zip = ZipFile.OpenRead(zipPfad);
            // A backup must have the database as a root entry named DbName, as ZipSchreiben writes
            // it.
            if (zip.GetEntry(DbName) is null)
                throw new InvalidOperationException("Die Datei ist keine BrataZa-Sicherung.");
        }
        catch (InvalidDataException)
        {
            throw new InvalidOperationException("Die Datei ist beschädigt oder keine ZIP-Datei.");
        }
    }

    /// <summary>
    /// Stellt aus der Datei wieder her.
    /// Die bisherige Datenbank (samt WAL und SHM) wird unter Sicherung/ beiseitegelegt und bei
    /// einem Fehler beim Entpacken zurückgeholt. Einträge, die aus dem Datenordner hinausführen
    /// würden, werden übersprungen.
    /// </summary>
    public static void Wiederherstellen(string zipPfad, string datenordner)
    {
        Pruefen(zipPfad);

        // Pools are cleared so no open connection keeps the database, WAL or SHM locked while they
        // are moved.
        SqliteConnection.ClearAllPools();   // offene Verbindungen schließen, damit die Dateien frei sind

        // 1. Alten Stand beiseite legen (nur wenn er da ist: ein leerer Datenordner ist kein Verlust).
        var alterStand = Path.Combine(datenordner, "Sicherung", $"vor Wiederherstellung {DateTime.Now:yyyy-MM-dd HHmmss}");
        // The old state goes under "Sicherung", which ZipSchreiben skips, so set-aside states
        // never end up in later backups. The name includes the second, so each restore gets its
        // own folder.
        Directory.CreateDirectory(alterStand);
        foreach (var datei in new[] { DbName, DbName + "-wal", DbName + "-shm" })
        {
            var quelle = Path.Combine(datenordner, datei);
            if (File.Exists(quelle))
                File.Move(quelle, Path.Combine(alterStand, datei));
        }

        // 2. Archiv in den Datenordner entpacken.
        try
        {
            using var zip = ZipFile.OpenRead(zipPfad);
            // The trailing separator stops a sibling folder such as "<datenordner>2" from passing
            // the prefix check.
            var basis = Path.GetFullPath(datenordner) + Path.DirectorySeparatorChar;
            // Entries with an empty Name are directory entries; their folders are created from the
            // file paths.
            foreach (var eintrag in zip.Entries.Where(x => x.Name != ""))
            {
                var ziel = Path.GetFullPath(Path.Combine(datenordner, eintrag.FullName));
                if (!ziel.StartsWith(basis, StringComparison.OrdinalIgnoreCase)) continue; // Einträge außerhalb des Datenordners überspringen
                Directory.CreateDirectory(Path.GetDirectoryName(ziel)!);
                // Schreibschutz einer vorhandenen Datei aufheben, damit sie überschrieben werden kann.
                if (File.Exists(ziel)) File.SetAttributes(ziel, FileAttributes.Normal);
                eintrag.ExtractToFile(ziel, overwrite: true);
            }
        }
        catch
        {
            // Rolle zurück: alte Datenbank wiederherstellen.
            foreach (var datei in new[] { DbName, DbName + "-wal", DbName + "-shm" })
            {
                var q = Path.Combine(alterStand, datei);
                // Only the database, WAL and SHM are put back. Other files already extracted from
                // the archive stay in the data folder.
                if (File.Exists(q)) File.Move(q, Path.Combine(datenordner, datei), overwrite: true);
                else if (datei != DbName) File.Delete(Path.Combine(datenordner, datei)); // alter Stand hatte kein WAL
            }
            // After the rollback the original exception is passed on to the caller.
            throw;
        }
    }
}
