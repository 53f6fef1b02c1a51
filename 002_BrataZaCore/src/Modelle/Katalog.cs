namespace BrataZa.Core.Modelle;

/// <summary>
/// Ein zusammengestellter gedruckter Katalog aus Artikeln.
/// </summary>
public class Katalog
{
    public int Id { get; set; }
    public string Titel { get; set; } = "";
    public string Einleitung { get; set; } = "";
    public KatalogPreis Preis { get; set; }

    /// <summary>Kantenlänge des Fotos je Artikel im Druck, in Millimetern.</summary>
    public int FotoGroesseMm { get; set; } = 40;

    /// <summary>Nach Warengruppen untergliedern.</summary>
    public bool NachWarengruppen { get; set; } = true;
    public DateTime GeaendertAm { get; set; } = DateTime.Now;

    public List<KatalogArtikel> Artikel { get; set; } = new();
}

/// <summary>
/// Ein Artikel im Katalog.
/// </summary>
public class KatalogArtikel
{
    public int Id { get; set; }
    public int KatalogId { get; set; }
    public int ArtikelId { get; set; }
}
