using Microsoft.EntityFrameworkCore;
using BrataZa.Core.Daten;
using BrataZa.Core.Modelle;

namespace BrataZa.Core.Dienste;

/// <summary>
/// Regeln rund um die Fotos eines Artikels (bis zu sechs je Artikel):
/// in welcher Reihenfolge, welches davon das Hauptbild (Suche, Katalog), welche zusaetzlich
/// im Katalog gezeigt werden.
/// </summary>
public static class ArtikelFotoHilfe
{
    /// <summary>So viele Fotos hoechstens je Artikel.</summary>
    public const int Hoechstens = 6;

    /// <summary>Die Reihenfolge: erst die festgelegte Reihenfolge, gleiche dann nach Anlegung.</summary>
    public static List<ArtikelFoto> Sortieren(IEnumerable<ArtikelFoto> fotos)
        => fotos.OrderBy(f => f.Sortierung).ThenBy(f => f.Id == 0 ? int.MaxValue : f.Id).ToList();

    /// <summary>Das Hauptbild (erstes Foto) je Artikel - fuer Suche und Katalog.</summary>
    public static Dictionary<int, byte[]> Hauptbilder(BrataZaDb db, ICollection<int> artikelIds)
    {
        // Filters in the database, then groups and sorts in memory so the shared Sortieren order
        // decides the main photo. Every group has at least one photo, so [0] cannot fail; articles
        // without photos get no key.
        return db.ArtikelFotos.Where(f => artikelIds.Contains(f.ArtikelId))
                              .AsEnumerable().GroupBy(f => f.ArtikelId)
                              .ToDictionary(g => g.Key, g => Sortieren(g)[0].Daten);
    }

    /// <summary>Das Hauptbild eines Artikels.</summary>
    public static ArtikelFoto? Hauptbild(BrataZaDb db, int artikelId)
        => Sortieren(db.ArtikelFotos.Where(f => f.ArtikelId == artikelId)).FirstOrDefault();

    /// <summary>Bilder je Artikel, die beim Katalog-Foto ausgewaehlt sind (ohne das Hauptbild).</summary>
    public static Dictionary<int, List<byte[]>> KatalogZusatz(BrataZaDb db, ICollection<int> artikelIds)
    {
        // Skip(1) drops the main photo by the same order as Hauptbilder. Photos with empty data
        // are left out even if marked for the catalogue.
        return db.ArtikelFotos.Where(f => artikelIds.Contains(f.ArtikelId))
            .AsEnumerable().GroupBy(f => f.ArtikelId)
            .ToDictionary(g => g.Key,
                g => Sortieren(g).Skip(1).Where(f => f.ImKatalog && f.Daten.Length > 0)
                                 .Select(f => f.Daten).ToList());
    }

    /// <summary>Die Reihenfolge nach Zaehlung neu festlegen (0, 1, 2 ...).</summary>
    public static void Nummerieren(IList<ArtikelFoto> fotos)
    {
        // Writes only changed values, so Entity Framework Core marks only those photos as
        // modified. Example: Sortierung 0, 2, 5 becomes 0, 1, 2.
        for (var i = 0; i < fotos.Count; i++)
            if (fotos[i].Sortierung != i) fotos[i].Sortierung = i;
    }

    /// <summary>Ein Foto als Hauptbild festlegen: nach vorn, Reihenfolge nachziehen.</summary>
    public static void AlsHauptbild(IList<ArtikelFoto> fotos, ArtikelFoto foto)
        => Nummerieren(fotos.Where(f => f != foto).Prepend(foto).ToList());
}
