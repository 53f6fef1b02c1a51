/*
 * Describes an incoming receipt and the files attached to it. Each EingangsbelegDatei points back
 * to its receipt through EingangsbelegId and is also held in the receipt's Dateien list.
 * Properties marked NotMapped are computed from stored fields on every read and are not mapped to
 * the database by Entity Framework.
 */
using System.ComponentModel.DataAnnotations.Schema;
using System.IO;

namespace BrataZa.Core.Modelle;

public class Eingangsbeleg
{
    public int Id { get; set; }
    public Belegquelle Quelle { get; set; }

    /// <summary>Die eigene laufende Nummer des Belegs.</summary>
    public string Nummer { get; set; } = "";

    public string Art { get; set; } = "";
    /// <summary>
    /// Datum defaults to the local date at the moment the object is created, not to any date taken
    /// from the receipt.
    /// </summary>
    public DateOnly Datum { get; set; } = DateOnly.FromDateTime(DateTime.Today);
    public string Lieferant { get; set; } = "";
    public int? LieferantId { get; set; }
    public string Rechnungsnummer { get; set; } = "";
    public decimal Betrag { get; set; }
    /// <summary>
    /// Umsatzsteuer is nullable, unlike Betrag, so a receipt can carry no tax amount at all instead
    /// of 0.
    /// </summary>
    public decimal? Umsatzsteuer { get; set; }
    public string Zahlart { get; set; } = "";
    public DateOnly? FaelligAm { get; set; }
    public DateOnly? BezahltAm { get; set; }

    // Bewirtung
    public string Anlass { get; set; } = "";
    public string Teilnehmer { get; set; } = "";
    // Privatentnahme
    public string Gegenstand { get; set; } = "";
    public string Grund { get; set; } = "";
    /// <summary>
    /// The match is case-insensitive and checks only the start of Art, so "bewirtung extern" counts
    /// and an empty Art does not.
    /// </summary>
    [NotMapped] public bool IstBewirtung =>
        Art.StartsWith("Bewirtung", StringComparison.OrdinalIgnoreCase);

    public string Bemerkung { get; set; } = "";
    public DateTime ErfasstAm { get; set; } = DateTime.Now;
    public DateTime? UebergebenAm { get; set; }   // an den Steuerberater
    public bool NichtAnSteuerberater { get; set; }

    /// <summary>Dateien zum Beleg.</summary>
    public List<EingangsbelegDatei> Dateien { get; set; } = new();
}

public class EingangsbelegDatei
{
    public int Id { get; set; }
    public int EingangsbelegId { get; set; }
    public Dateirolle Rolle { get; set; }

    /// <summary>Lfd. Nummerierung innerhalb der Rolle.</summary>
    public int Reihenfolge { get; set; }

    /// <summary>Pfad relativ zum Belegordner.</summary>
    public string Datei { get; set; } = "";
    public string Titel { get; set; } = "";
    public DateTime HinzugefuegtAm { get; set; } = DateTime.Now;

    /// <summary>Ursprungsdatei, falls dies eine Bearbeitung ist.</summary>
    public string Ursprung { get; set; } = "";

    /// <summary>Wie die Ursprungsdatei bearbeitet wurde.</summary>
    public string Bearbeitung { get; set; } = "";

    /// <summary>
    /// Only an exactly empty Ursprung counts as unedited, so a value of a single space already
    /// marks the file as edited.
    /// </summary>
    [NotMapped] public bool IstBearbeitet => Ursprung != "";

    /// <summary>
    /// The extension comes from Datei, loses its dot and is upper-cased, so "a/scan.jpeg" gives
    /// "JPEG" and a name without an extension gives "".
    /// </summary>
    [NotMapped] public string Endung =>
        Path.GetExtension(Datei).TrimStart('.').ToUpperInvariant();

    /// <summary>
    /// Only JPG, JPEG and PNG count as images, so a TIFF file is neither a picture nor a PDF here.
    /// </summary>
    [NotMapped] public bool IstBild =>
        Endung is "JPG" or "JPEG" or "PNG";

    [NotMapped] public bool IstPdf => Endung == "PDF";

    /// <summary>
    /// A Foto file reads "Foto, aufbereitet" when it has an Ursprung and "Foto/Scan" otherwise,
    /// Original reads "Original", and every other Rolle falls back to "Anhang".
    /// </summary>
    [NotMapped] public string RolleText => Rolle == Dateirolle.Foto
        ? (IstBearbeitet ? "Foto, aufbereitet" : "Foto/Scan")
        : Rolle == Dateirolle.Original ? "Original" : "Anhang";
}
