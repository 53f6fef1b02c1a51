using BrataZa.Core.Daten;

namespace BrataZa.Core.Daten;

/// <summary>
/// Übernimmt die Daten einer bestehenden Kerbkontor-Installation in den neuen
/// Ordner und stellt die darin gespeicherten Pfade auf den neuen Speicherort um.
/// </summary>
public static class Datenumzug
{
    public const string AlterDateiname = "kerbkontor.db";
    public const string NeuerDateiname = "brataza.db";

    /// <summary>
    /// Kopiert alle Dateien aus dem alten Ordner in den neuen und benennt
    /// dabei kerbkontor.db zu brataza.db um. Gibt false zurück, wenn die
    /// Brataza-Datenbank im neuen Ordner schon existiert oder die alte
    /// Datenbank fehlt. Die alten Dateien bleiben unverändert.
    /// </summary>
    public static bool Uebernehmen(string altOrdner, string neuOrdner)
    {
        string alteDatei = Path.Combine(altOrdner, AlterDateiname);
        // The check against the new database runs first, so an existing Brataza installation is
        // never overwritten.
        if (File.Exists(Path.Combine(neuOrdner, NeuerDateiname)) || !File.Exists(alteDatei)) return false;

        Directory.CreateDirectory(neuOrdner);

        foreach (string quelle in Directory.GetFiles(altOrdner, "*", SearchOption.AllDirectories))
        {
            string relativ = Path.GetRelativePath(altOrdner, quelle);
            // Only the part up to the first separator counts, so kerbkontor.db and files beside it
            // such as kerbkontor.db-wal or kerbkontor.db-shm get the new name together; a
            // subfolder whose name starts with kerbkontor.db is renamed as well.
            if (relativ.StartsWith(AlterDateiname, StringComparison.OrdinalIgnoreCase))
                relativ = NeuerDateiname + relativ[AlterDateiname.Length..];

            string ziel = Path.Combine(neuOrdner, relativ);
            Directory.CreateDirectory(Path.GetDirectoryName(ziel)!);
            // With overwrite false, a file already in the new folder under the same name throws,
            // and files copied up to that point stay behind.
            File.Copy(quelle, ziel, overwrite: false);
            File.SetAttributes(ziel, File.GetAttributes(quelle)); // Attribute vom Original übernehmen
        }
        return true;
    }

    /// <summary>
    /// Ersetzt jeden gespeicherten Pfad, der im alten Datenordner liegt, durch
    /// denselben Pfad im neuen Ordner — sonst zeigen die Briefkopf-Einstellungen
    /// nach dem Umzug nirgendwohin.
    /// </summary>
    public static void PfadeUmstellen(BrataZaDb db, string altOrdner, string neuOrdner)
    {
        // The appended separator keeps a sibling folder such as C:\Kerbkontor2 from matching
        // C:\Kerbkontor; altOrdner must not end in a separator, or the cut at Length + 1 drops the
        // first character of the rest.
        string Um(string pfad)
            => pfad.StartsWith(altOrdner + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)
                ? Path.Combine(neuOrdner, pfad[(altOrdner.Length + 1)..])
                : pfad;

        var e = db.HoleEinstellungen();
        e.BriefkopfEndkunde           = Um(e.BriefkopfEndkunde);
        e.BriefkopfEndkundeFolgeseite = Um(e.BriefkopfEndkundeFolgeseite);
        e.BriefkopfGeschaeftskunde    = Um(e.BriefkopfGeschaeftskunde);
        e.BriefkopfGeschaeftskundeFolgeseite = Um(e.BriefkopfGeschaeftskundeFolgeseite);
        db.SaveChanges();
    }
}
