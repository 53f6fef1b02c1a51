/*
 * Stores catalogues in the database and turns a chosen set of article ids into rows for printing
 * and export. Speichern syncs the catalogue's article links with the id list, normalises the title
 * and timestamp, adds unsaved catalogues and saves. Eintraege loads the articles with their group,
 * main photos and extra photos, sorts them and picks a price by the catalogue's price mode.
 * Dateiname builds a file name from the same title rule.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using ClosedXML.Excel;
using Microsoft.EntityFrameworkCore;
using BrataZa.Core.Daten;
using BrataZa.Core.Modelle;

namespace BrataZa.Core.Dienste;

/// <summary>Eine aufbereitete Zeile für Katalog-Druck und -Export.</summary>
public record KatalogEintrag(
    string Warengruppe,
    string Artikelnummer,
    string Bezeichnung,
    string Beschreibung,
    string Einheit,
    decimal? Preis,
    byte[]? Foto,
    IReadOnlyList<byte[]>? WeitereFotos = null);

/// <summary>Liest die gespeicherten Kataloge, übersetzt sie in Artikel und gibt sie auf Anfrage frei.</summary>
public class KatalogDienst
{
    private readonly BrataZaDb _db;

    public KatalogDienst(BrataZaDb db) => _db = db;

    public List<Katalog> Liste() => _db.Kataloge.Include(k => k.Artikel).OrderBy(k => k.Titel).ToList();

    public Katalog Neu()
    {
        var einstellungen = _db.HoleEinstellungen();
        // New catalogues get the configured photo size, but at least 40 mm.
        return new Katalog { Titel = "Neuer Katalog", FotoGroesseMm = System.Math.Max(einstellungen.FotoGroesseMm, 40) };
    }

    /// <summary>Speichert den Katalog mit der übergebenen Artikelauswahl.</summary>
    public void Speichern(Katalog k, IEnumerable<int> artikelIds)
    {
        // Duplicate ids are removed so the same article cannot be linked twice.
        var ids = artikelIds.Distinct().ToList();

        // Artikel, die raus sollen, aus der Sammlung lösen …
        k.Artikel.RemoveAll(a => !ids.Contains(a.ArtikelId));
        // … und Neue nur aufnehmen, wenn sie noch nicht drin sind.
        foreach (var id in ids.Where(id => k.Artikel.All(a => a.ArtikelId != id)))
        {
            k.Artikel.Add(new KatalogArtikel { ArtikelId = id });
        }

        // A title that is empty or only whitespace falls back to "Katalog". Any other title is
        // stored without its outer spaces.
        k.Titel = k.Titel.Trim() == "" ? "Katalog" : k.Titel.Trim();
        k.GeaendertAm = System.DateTime.Now;
        // Id 0 marks a catalogue that is not stored yet, so it must be added before saving.
        if (k.Id == 0)
        {
            _db.Kataloge.Add(k);
        }
        _db.SaveChanges();
    }

    public void Loeschen(Katalog k)
    {
        // A catalogue that was never saved has nothing to delete.
        if (k.Id == 0)
        {
            return;
        }
        _db.Kataloge.Remove(k);
        _db.SaveChanges();
    }

    /// <summary>Bereitet die Artikel einer Auswahl für Druck und Tabellenblatt auf.</summary>
    public List<KatalogEintrag> Eintraege(Katalog k, IEnumerable<int> artikelIds)
    {
        var ids = artikelIds.ToHashSet();
        var einstellungen = _db.HoleEinstellungen();
        var artikel = _db.Artikel.Include(a => a.Warengruppe).Where(a => ids.Contains(a.Id)).ToList();

        var fotos = ArtikelFotoHilfe.Hauptbilder(_db, ids);
        var weitere = ArtikelFotoHilfe.KatalogZusatz(_db, ids);

        return artikel
            .OrderBy(a => k.NachWarengruppen ? (a.Warengruppe?.Name ?? "\uFFFF") : "")
            .ThenBy(a => a.Bezeichnung, System.StringComparer.CurrentCultureIgnoreCase)
            .Select(a =>
            {
                var wg = a.Warengruppe?.Name ?? "";
                var nr = a.Artikelnummer;
                var bez = a.Bezeichnung;
                var bes = a.Beschreibung;
                var me = a.Einheit;
                decimal? preis = k.Preis switch
                {
                    KatalogPreis.Endkunde => PreisRechner.EndkundenpreisBrutto(a, einstellungen),
                    KatalogPreis.Haendler => a.PreisGeschaeftskunde,
                    _ => null
                };
                // Empty photo byte arrays become null, so consumers only need a null check.
                var foto = fotos.TryGetValue(a.Id, out var b) && b.Length > 0 ? b : null;
                var wf = weitere.TryGetValue(a.Id, out var w) && w.Count > 0 ? w : null;
                return new KatalogEintrag(wg, nr, bez, bes, me, preis, foto, wf);
            })
            .ToList();
    }

    /// <summary>Einen sicheren Dateinamen für den Katalog ableiten.</summary>
    public static string Dateiname(Katalog k)
    {
        var name = k.Titel.Trim() == "" ? "Katalog" : k.Titel.Trim();
        // Each character that is invalid in file names becomes '-', e.g. "Herbst/Winter" gives
        // "Herbst-Winter.pdf".
        foreach (var z in Path.GetInvalidFileNameChars())
        {
            name = name.Replace(z, '-');
        }
        return name + ".pdf";
    }
}
