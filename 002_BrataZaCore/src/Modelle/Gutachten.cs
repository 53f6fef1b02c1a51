/*
 * Models a valuation report as a header and a list of pieces. The header holds the customer data,
 * the metal prices used and the Stichtag. Each piece holds its own lists of metals, stones and
 * photos, which point back to it through GutachtenStueckId.
 */
namespace BrataZa.Core.Modelle;

public class Gutachten
{
    public int Id { get; set; }
    public string Nummer { get; set; } = "";
    public DateOnly Datum { get; set; } = DateOnly.FromDateTime(DateTime.Today);
    public Wertart Wertart { get; set; }
    /// <summary>
    /// Stichtag defaults to today on its own, separately from Datum, so both need setting when they
    /// differ.
    /// </summary>
    public DateOnly Stichtag { get; set; } = DateOnly.FromDateTime(DateTime.Today);
    public string Anlass { get; set; } = "";

    public int? KundeId { get; set; }
    /// <summary>
    /// Kundennummer, Name and Anschrift are stored on the report itself, so they stay filled even
    /// when KundeId is null.
    /// </summary>
    public string Kundennummer { get; set; } = "";
    public string Name { get; set; } = "";
    public string Anschrift { get; set; } = "";
    public bool Geschaeftskunde { get; set; }

    public string Vorbemerkung { get; set; } = "";
    public string Schlusstext { get; set; } = "";

    /// <summary>
    /// The four prices default to 0 until they are filled in. A null KurseStand means no time is
    /// recorded for these prices.
    /// </summary>
    public decimal KursGold { get; set; }
    public decimal KursSilber { get; set; }
    public decimal KursPlatin { get; set; }
    public decimal KursPalladium { get; set; }
    public DateTime? KurseStand { get; set; }

    public DateTime AngelegtAm { get; set; } = DateTime.Now;
    /// <summary>
    /// GeaendertAm is set only when the object is created; nothing in this class refreshes it on
    /// later changes.
    /// </summary>
    public DateTime GeaendertAm { get; set; } = DateTime.Now;

    public List<GutachtenStueck> Stuecke { get; set; } = new();
}

public class GutachtenStueck
{
    public int Id { get; set; }
    public int GutachtenId { get; set; }
    public int Reihenfolge { get; set; }

    public string Bezeichnung { get; set; } = "";
    public string Beschreibung { get; set; } = "";
    public string Punze { get; set; } = "";
    public string Masse { get; set; } = "";
    public string Zustand { get; set; } = "";

    /// <summary>
    /// Gesamtgewicht is nullable so that an unknown weight can be told apart from 0, while
    /// Arbeitswert always has a value and defaults to 0.
    /// </summary>
    public decimal? Gesamtgewicht { get; set; }
    public decimal Arbeitswert { get; set; }

    public List<GutachtenMetall> Metalle { get; set; } = new();
    public List<GutachtenStein> Steine { get; set; } = new();
    public List<GutachtenFoto> Fotos { get; set; } = new();
}

public class GutachtenMetall
{
    public int Id { get; set; }
    public int GutachtenStueckId { get; set; }
    public int Reihenfolge { get; set; }
    public string Metall { get; set; } = "Gold";
    public decimal Gewicht { get; set; }
    /// <summary>
    /// A new metal row starts as "Gold" with Promille 750 until it is changed.
    /// </summary>
    public int Promille { get; set; } = 750;
}

public class GutachtenStein
{
    public int Id { get; set; }
    public int GutachtenStueckId { get; set; }
    public int Reihenfolge { get; set; }
    /// <summary>
    /// Anzahl starts at 1, so a new stone row stands for one stone.
    /// </summary>
    public int Anzahl { get; set; } = 1;
    public string Steinart { get; set; } = "";
    public string Schliff { get; set; } = "";
    public string Farbe { get; set; } = "";
    /// <summary>
    /// Karat is nullable, so a stone can be entered without a weight.
    /// </summary>
    public decimal? Karat { get; set; }
    public string Reinheit { get; set; } = "";
    public string Bemerkung { get; set; } = "";
    public decimal Wert { get; set; }
}

public class GutachtenFoto
{
    public int Id { get; set; }
    public int GutachtenStueckId { get; set; }
    /// <summary>
    /// Photos are ordered by Sortierung rather than by Reihenfolge as in the other lists.
    /// </summary>
    public int Sortierung { get; set; }
    /// <summary>
    /// The image bytes are kept in the record itself and default to an empty array rather than
    /// null.
    /// </summary>
    public byte[] Daten { get; set; } = Array.Empty<byte>();
}
