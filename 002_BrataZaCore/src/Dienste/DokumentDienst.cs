using Microsoft.EntityFrameworkCore;
using BrataZa.Core.Daten;
using BrataZa.Core.Modelle;

namespace BrataZa.Core.Dienste;

/// <summary>
/// Dokumente zu einem Kunden (etwa Rahmenvertrag oder Handelsregisterauszug): Kopien im
/// Datenordner, wahlweise mit Ablaufdatum, vor dem das Programm rechtzeitig warnt.
/// </summary>
public class DokumentDienst
{
    private readonly BrataZaDb _db;
    private readonly string _datenordner;

    /// <summary>Ordner im Datenordner für die Kopien.</summary>
    public const string Ordnername = "Dokumente";

    /// <summary>Ab so vielen Tagen vor dem Ablauf gilt ein Dokument als ablaufend.</summary>
    public const int VorlaufTage = 30;

    public DokumentDienst(BrataZaDb db, string datenordner)
    {
        _db = db;
        _datenordner = datenordner;
    }

    public List<KundenDokument> Fuer(int kundeId) =>
        _db.KundenDokumente.Where(d => d.KundeId == kundeId)
            .OrderByDescending(d => d.HinzugefuegtAm).ToList();

    /// <summary>
    /// Datei is stored relative to the data folder. The full path is only built here.
    /// </summary>
    public string Pfad(KundenDokument d) => Path.Combine(_datenordner, d.Datei);

    /// <summary>
    /// Datei in den Datenordner kopieren und vermerken. Gibt es dort schon eine Datei gleichen
    /// Namens, wird die Kopie durchnummeriert.
    /// </summary>
    /// <param name="jetzt">
    /// Zeitpunkt der Aufnahme; ohne Angabe der aktuelle Zeitpunkt.
    /// </param>
    public KundenDokument Hinzufuegen(int kundeId, string quelle, DateTime? jetzt = null)
    {
        if (!File.Exists(quelle))
            throw new InvalidOperationException("Die Datei wurde nicht gefunden: " + quelle);

        // One subfolder per customer, named by its Id.
        string ordner = Path.Combine(_datenordner, Ordnername, kundeId.ToString());
        Directory.CreateDirectory(ordner);

        string name = Path.GetFileNameWithoutExtension(quelle);
        string erweiterung = Path.GetExtension(quelle);
        string ziel = Path.Combine(ordner, name + erweiterung);

        // Numbering starts at 2: "Vertrag.pdf", then "Vertrag (2).pdf", "Vertrag (3).pdf".
        for (int i = 2; File.Exists(ziel); i++)
            ziel = Path.Combine(ordner, $"{name} ({i}){erweiterung}");

        // File.Copy without overwrite; the loop above has already picked a free name.
        File.Copy(quelle, ziel);
        // Die Kopie soll änderbar sein, auch wenn die Quelle schreibgeschützt war.
        File.SetAttributes(ziel, FileAttributes.Normal);

        KundenDokument d = new()
        {
            KundeId = kundeId,
            Titel = name,
            Datei = Path.GetRelativePath(_datenordner, ziel),
            HinzugefuegtAm = jetzt ?? DateTime.Now,
        };
        _db.KundenDokumente.Add(d);
        _db.SaveChanges();
        return d;
    }

    /// <summary>
    /// Eintrag und zugehörige Datei entfernen.
    /// </summary>
    public void Entfernen(KundenDokument d)
    {
        string datei = Pfad(d);
        // Once the row is deleted here, a failing file delete below leaves only an orphan file and
        // no row.
        _db.KundenDokumente.Remove(d);
        _db.SaveChanges();

        // DB zuerst: lieber eine Datei zu viel als eine Zeile ohne Datei.
        if (File.Exists(datei))
        {
            // Schreibschutz aufheben, damit sich die Datei löschen lässt.
            File.SetAttributes(datei, FileAttributes.Normal);
            File.Delete(datei);
        }
    }

    /// <summary>
    /// Was in den nächsten <see cref="VorlaufTage"/> Tagen abläuft oder schon abgelaufen ist. Nur
    /// Dokumente mit Ablaufdatum; gesperrte Kunden melden nichts.
    ///
    /// Läuft bei einem Kunden noch ein Dokument über diese Frist hinaus, meldet er keines.
    /// </summary>
    public List<AblaufendesDokument> Ablaufend(DateOnly heute)
    {
        // The limit is inclusive: with VorlaufTage 30, a document valid up to exactly heute+30
        // counts as expiring.
        DateOnly grenze = heute.AddDays(VorlaufTage);
        var mitAblauf = _db.KundenDokumente.AsNoTracking().Include(d => d.Kunde)
            .Where(d => d.GueltigBis != null && !d.Kunde.Gesperrt)
            .ToList();

        // The latest expiry per customer. Documents without GueltigBis are already filtered out
        // and do not count.
        var laengste = mitAblauf.GroupBy(d => d.KundeId)
            .ToDictionary(g => g.Key, g => g.Max(d => d.GueltigBis!.Value));

        return mitAblauf
            .Where(d => d.GueltigBis!.Value <= grenze && laengste[d.KundeId] <= grenze)
            .OrderBy(d => d.GueltigBis)
            .Select(d => new AblaufendesDokument(d.Id, d.KundeId, d.Kunde.Anzeigename, d.Titel, d.GueltigBis!.Value))
            .ToList();
    }
}

/// <summary>Eine Zeile der Übersicht: was bis wann läuft.</summary>
public sealed record AblaufendesDokument(int DokumentId, int KundeId, string Kundenname, string Titel, DateOnly GueltigBis);
