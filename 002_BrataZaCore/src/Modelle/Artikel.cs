/*
 * Data model for a stock item and its photos. It holds numbering, pricing inputs, precious-metal
 * content, supplier and label data as plain settable properties with no logic of their own. An
 * item may point to a Warengruppe and to an ImportLauf, each through a nullable id paired with a
 * navigation property. ArtikelFoto points back to its item through ArtikelId.
 */
namespace BrataZa.Core.Modelle;

public class Artikel
{
    public int Id { get; set; }
    public string Artikelnummer { get; set; } = "";

    /// <summary>
    /// Nullable, so an item may have no group; the id and the Warengruppe navigation below describe
    /// the same link.
    /// </summary>
    public int? WarengruppeId { get; set; }
    public Warengruppe? Warengruppe { get; set; }

    public string Bezeichnung { get; set; } = "";
    public string Beschreibung { get; set; } = "";
    public string Einheit { get; set; } = "Stk";

    public decimal PreisGeschaeftskunde { get; set; }
    public bool GkPreisManuell { get; set; } = true;
    /// <summary>
    /// Left null when unset; Warengruppe has nullable fields of the same names, and Einstellungen
    /// holds non-null defaults of 30 and 2.3.
    /// </summary>
    public decimal? GkAufschlag { get; set; }
    public decimal? Kalkulationsfaktor { get; set; }
    public decimal? Einkaufspreis { get; set; }
    public decimal? Bestand { get; set; }
    public decimal? Einstandspreis { get; set; }

    public decimal? Karat { get; set; }
    public decimal? PreisJeKarat { get; set; }

    /// <summary>
    /// The four alloy defaults (750, 925, 950, 950) are set on every new item, even one with none
    /// of that metal.
    /// </summary>
    public int LegierungGold { get; set; } = 750;
    public int LegierungSilber { get; set; } = 925;
    public int LegierungPlatin { get; set; } = 950;
    public int LegierungPalladium { get; set; } = 950;
    public decimal FeinGold { get; set; }
    public decimal FeinSilber { get; set; }
    public decimal FeinPlatin { get; set; }
    public decimal FeinPalladium { get; set; }
    public decimal GewichtGold { get; set; }
    public decimal GewichtSilber { get; set; }
    public decimal GewichtPlatin { get; set; }
    public decimal GewichtPalladium { get; set; }
    public decimal GkOhneMetall { get; set; }
    public decimal? EkOhneMetall { get; set; }
    public decimal? EkBasis { get; set; }
    public bool PreisEingefroren { get; set; }
    public decimal? EingefrorenerEndkundenpreis { get; set; }
    public DateTime? EingefrorenAm { get; set; }

    public string Ean { get; set; } = "";
    public string Lieferant { get; set; } = "";
    public int? LieferantId { get; set; }
    public string LieferantenArtikelnummer { get; set; } = "";

    public string EtikettLayout { get; set; } = "";
    public string EtikettTexte { get; set; } = "";
    public string EtikettPreis { get; set; } = "";

    public bool Aktiv { get; set; } = true;
    public decimal MwStSatz { get; set; } = 19;
    /// <summary>
    /// Both timestamps take local time when the instance is constructed, not UTC.
    /// </summary>
    public DateTime AngelegtAm { get; set; } = DateTime.Now;
    public DateTime GeaendertAm { get; set; } = DateTime.Now;
    public ImportLauf? ImportLauf { get; set; }
    public int? ImportLaufId { get; set; }
}

public class ArtikelFoto
{
    public int Id { get; set; }
    public int ArtikelId { get; set; }
    public Artikel? Artikel { get; set; }
    /// <summary>
    /// Starts as an empty array rather than null, so a new photo has zero bytes until data is
    /// assigned.
    /// </summary>
    public byte[] Daten { get; set; } = Array.Empty<byte>();
    public int Sortierung { get; set; }
    public bool ImKatalog { get; set; }
    public DateTime GeaendertAm { get; set; } = DateTime.Now;
}
