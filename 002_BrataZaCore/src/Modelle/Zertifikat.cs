/*
 * Models a certificate with its metal, stone and photo entries held as child lists. Each child row
 * carries a ZertifikatId for the link and an order field (Reihenfolge, or Sortierung for photos).
 * KundeId, ArtikelId and BelegId are optional links.
 */
namespace BrataZa.Core.Modelle;

/// <summary>
/// Zertifikat („Garantieschein") mit Metallen, Steinen und Fotos.
/// </summary>
public class Zertifikat
{
    public int Id { get; set; }
    public string Nummer { get; set; } = "";
    /// <summary>
    /// Defaults to the local date at the moment the object is built, not when it is saved.
    /// </summary>
    public DateOnly Datum { get; set; } = DateOnly.FromDateTime(DateTime.Today);

    // Kunde (Snapshot — das Zertifikat bleibt unveränderlich, auch wenn der
    // Kunde später geändert oder gelöscht wird)
    public string Kundennummer { get; set; } = "";
    public string Name { get; set; } = "";
    public bool Geschaeftskunde { get; set; }

    /// <summary>Verknüpfung zum Kundenstamm (optional).</summary>
    public int? KundeId { get; set; }

    // Artikel / Beleg
    public int? ArtikelId { get; set; }
    public string Artikelnummer { get; set; } = "";
    public string Rechnungsnummer { get; set; } = "";
    public int? BelegId { get; set; }

    public DateOnly? Verkaufsdatum { get; set; }
    public string Bezeichnung { get; set; } = "";
    public string Beschreibung { get; set; } = "";
    public decimal? Preis { get; set; }
    public bool PreisDrucken { get; set; }
    public string Punze { get; set; } = "";
    public decimal? Gesamtgewicht { get; set; }
    public string Masse { get; set; } = "";
    public string Anfertigung { get; set; } = "";
    public string Text { get; set; } = "";

    /// <summary>
    /// Both timestamps are set to local time on construction; nothing in this class updates
    /// GeaendertAm later.
    /// </summary>
    public DateTime AngelegtAm { get; set; } = DateTime.Now;
    public DateTime GeaendertAm { get; set; } = DateTime.Now;

    public List<ZertifikatMetall> Metalle { get; set; } = new();
    public List<ZertifikatStein> Steine { get; set; } = new();
    public List<ZertifikatFoto> Fotos { get; set; } = new();
}

/// <summary>Ein Metallbestandteil mit Feingehalt in Promille und Gewicht.</summary>
public class ZertifikatMetall
{
    public int Id { get; set; }
    public int ZertifikatId { get; set; }
    public int Reihenfolge { get; set; }
    public string Metall { get; set; } = "Gold";
    /// <summary>
    /// Defaults describe 750 per mille gold, i.e. 75 % fine metal, so a new row is valid without
    /// input.
    /// </summary>
    public int Promille { get; set; } = 750;
    public decimal Gewicht { get; set; }
}

/// <summary>Ein Steinbestandteil (Anzahl × Steinart mit optionalen Angaben).</summary>
public class ZertifikatStein
{
    public int Id { get; set; }
    public int ZertifikatId { get; set; }
    public int Reihenfolge { get; set; }
    /// <summary>
    /// Starts at one so a single stone needs no count entered.
    /// </summary>
    public int Anzahl { get; set; } = 1;
    public string Steinart { get; set; } = "";
    public string Schliff { get; set; } = "";
    public decimal? Karat { get; set; }
    public string Farbe { get; set; } = "";
    public string Reinheit { get; set; } = "";
    public string Bemerkung { get; set; } = "";
}

public class ZertifikatFoto
{
    public int Id { get; set; }
    public int ZertifikatId { get; set; }
    public int Sortierung { get; set; }
    /// <summary>
    /// Starts as an empty array rather than null, so length checks work before an image is loaded.
    /// </summary>
    public byte[] Daten { get; set; } = Array.Empty<byte>();
}
