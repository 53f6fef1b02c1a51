using BrataZa.Core.Daten;

namespace BrataZa.Tests;

/// <summary>Eine frische Datenbank in einem eigenen Ordner, wie das Programm sie mit Oeffnen anlegt.</summary>
public sealed class Testdatenbank : IDisposable
{
    public string Ordner { get; } = Directory.CreateTempSubdirectory("brataza-test-").FullName;
    public BrataZaDb Db { get; }

    public Testdatenbank()
    {
        Db = BrataZaDb.Oeffnen(Path.Combine(Ordner, "brataza.db"));
    }

    public void Dispose()
    {
        Db.Dispose();
        // Pooled connections keep the database file open, so deleting the folder would fail
        // without this.
        Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
        // A leftover temp folder must not fail the test.
        try { Directory.Delete(Ordner, true); } catch (IOException) { }
    }
}
