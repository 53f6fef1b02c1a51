using System.IO.Compression;
using BrataZa.Core.Daten;
using BrataZa.Core.Dienste;
using BrataZa.Core.Modelle;
using Microsoft.EntityFrameworkCore;

namespace BrataZa.Tests;

public class SicherungTests
{
    [Fact]
    public void Sichern_aufraeumen_und_wiederherstellen()
    {
        using var t = new Testdatenbank();
        // The target folder lies outside the test folder, so the finally block removes it.
        var ziel = Directory.CreateTempSubdirectory("brataza-usb-").FullName;
        try
        {
            t.Db.HoleFirma().Name = "Goldschmiede Test";
            // With SicherungAnzahl 2, three backups leave only the two newest, listed newest
            // first.
            t.Db.HoleEinstellungen().SicherungAnzahl = 2;
            t.Db.SaveChanges();
            var archiv = Path.Combine(t.Ordner, "Archiv", "2026", "Rechnung RE-1.pdf");
            Directory.CreateDirectory(Path.GetDirectoryName(archiv)!);
            File.WriteAllText(archiv, "%PDF-1.4");
            var dienst = new SicherungDienst(t.Db, t.Ordner);
            for (var tag = 1; tag <= 3; tag++)
                dienst.Erstellen(ziel, new DateTime(2026, 3, tag, 18, 0, 0));

            var liste = SicherungDienst.Liste(ziel);
            Assert.Equal([new DateTime(2026, 3, 3, 18, 0, 0), new DateTime(2026, 3, 2, 18, 0, 0)], liste.Select(s => s.Zeitpunkt));
            t.Db.HoleFirma().Name = "Anders";
            t.Db.SaveChanges();
            File.Delete(archiv);
            // The open database is closed before the restore replaces its file.
            t.Db.Dispose();
            SicherungDienst.Wiederherstellen(liste[0].Pfad, t.Ordner);
            using (var db = BrataZaDb.Oeffnen(Path.Combine(t.Ordner, "brataza.db")))
                Assert.Equal("Goldschmiede Test", db.HoleFirma().Name);
            Assert.True(File.Exists(archiv));
            // The replaced database is kept exactly once under "Sicherung".
            Assert.Single(Directory.GetFiles(Path.Combine(t.Ordner, "Sicherung"), "brataza.db", SearchOption.AllDirectories));
        }
        finally { Directory.Delete(ziel, true); }
    }

    [Theory]
    [InlineData("kein zip", "Die Datei ist beschädigt oder keine ZIP-Datei.")]
    [InlineData("zip", "Die Datei ist keine BrataZa-Sicherung.")]
    public void Wiederherstellen_lehnt_fremde_Dateien_ab(string art, string meldung)
    {
        using var t = new Testdatenbank();
        var pfad = Path.Combine(t.Ordner, "fremd.zip");
        if (art == "zip")
            using (var zip = ZipFile.Open(pfad, ZipArchiveMode.Create)) zip.CreateEntry("notiz.txt");
        else
            File.WriteAllText(pfad, art);
        // A foreign file is refused with a readable message, and the current database stays in
        // place.
        Assert.Equal(meldung, Assert.Throws<InvalidOperationException>(() => SicherungDienst.Wiederherstellen(pfad, t.Ordner)).Message);
        Assert.True(File.Exists(Path.Combine(t.Ordner, "brataza.db")));
    }

    [Fact]
    public void Aeltere_Datenbank_bekommt_fehlende_Datumsspalte_mit_Wert()
    {
        using var t = new Testdatenbank();
        t.Db.Kataloge.Add(new Katalog { Titel = "Trauringe" });
        t.Db.SaveChanges();
        // Opening the older file adds the missing column again and fills it with today's date.
        t.Db.Database.ExecuteSqlRaw("ALTER TABLE \"Kataloge\" DROP COLUMN \"GeaendertAm\"");
        t.Db.Dispose();

        using var db = BrataZaDb.Oeffnen(Path.Combine(t.Ordner, "brataza.db"));
        Assert.Equal(DateTime.Today, db.Kataloge.Single().GeaendertAm.Date);
    }

    [Fact]
    public void Daten_mitnehmen_und_am_anderen_Rechner_holen()
    {
        using var t = new Testdatenbank();
        var stick = Directory.CreateDirectory(Path.Combine(t.Ordner, "..", Path.GetFileName(t.Ordner) + "-stick")).FullName;
        var anderer = stick + "-pc";
        try
        {
            var dienst = new SicherungDienst(t.Db, t.Ordner);
            var datei = dienst.Mitnehmen(stick);
            Assert.Equal(stick, t.Db.HoleEinstellungen().DatenUnterwegsNach);
            // While the data is away, taking it along a second time is refused.
            Assert.Throws<InvalidOperationException>(() => dienst.Mitnehmen(stick));

            // Fetching moves the file off the stick and clears the "away" marker in the fetched
            // copy.
            Assert.True(SicherungDienst.Holen(datei, anderer));
            Assert.False(File.Exists(datei));
            using var db = BrataZaDb.Oeffnen(Path.Combine(anderer, "brataza.db"));
            Assert.Equal(("", null), (db.HoleEinstellungen().DatenUnterwegsNach, db.HoleEinstellungen().DatenUnterwegsSeit));
        }
        finally
        {
            // Pooled SQLite connections keep the database files open, which would make deleting
            // the folders fail.
            Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
            Directory.Delete(stick, true);
            Directory.Delete(anderer, true);
        }
    }

    [Fact]
    public void Einstellungen_neue_Kurse_rechnen_Edelmetallartikel_nach()
    {
        using var t = new Testdatenbank();
        var e = t.Db.HoleEinstellungen();
        // With no metal surcharge, only the rate change moves the price.
        e.KursGold = 60m; e.MetallAufschlag = 0m;
        t.Db.SaveChanges();
        var stamm = new StammdatenDienst(t.Db);
        var ring = stamm.NeuerArtikel();
        ring.Bezeichnung = "Goldring"; ring.FeinGold = 1m; ring.Einkaufspreis = 100m;
        stamm.Speichern(ring);
        var gk = ring.PreisGeschaeftskunde;

        e.KursGold = 80m;
        t.Db.SaveChanges();
        Assert.Equal(1, new EdelmetallDienst(t.Db).PreiseNachfuehren());
        // The purchase price follows the fine gold content: 100 + 1 × (80 − 60) = 120.
        Assert.Equal(120m, ring.Einkaufspreis);
        Assert.True(ring.PreisGeschaeftskunde > gk);
        // A second run at the same rate updates nothing.
        Assert.Equal(0, new EdelmetallDienst(t.Db).PreiseNachfuehren());
    }

    [Fact]
    public void Passwort_setzen_pruefen_und_zuruecksetzen()
    {
        using var t = new Testdatenbank();
        var e = t.Db.HoleEinstellungen();
        Assert.False(PasswortDienst.Abfragen(e));
        // A three-letter password is refused.
        Assert.Throws<ArgumentException>(() => PasswortDienst.Setzen(e, "abc"));
        PasswortDienst.Setzen(e, "Goldring");
        // Setting a password does not switch the prompt on; only PasswortAktiv does.
        e.PasswortAktiv = true;
        t.Db.SaveChanges();

        using (var db = BrataZaDb.Oeffnen(Path.Combine(t.Ordner, "brataza.db")))
        {
            var gespeichert = db.HoleEinstellungen();
            Assert.True(PasswortDienst.Abfragen(gespeichert));
            Assert.True(PasswortDienst.Pruefen(gespeichert, "Goldring"));
            // The check is case-sensitive, and neither the hash nor the salt contains the plain
            // text.
            Assert.False(PasswortDienst.Pruefen(gespeichert, "goldring"));
            Assert.DoesNotContain("Goldring", gespeichert.PasswortHash + gespeichert.PasswortSalz);
        }
        Assert.False(PasswortDienst.IstNotfallpasswort("Goldring"));
        // Resetting switches the prompt off and invalidates the old password.
        PasswortDienst.Zuruecksetzen(e);
        Assert.False(PasswortDienst.Abfragen(e));
        Assert.False(PasswortDienst.Pruefen(e, "Goldring"));
    }
}
