using BrataZa.Core.Modelle;

namespace BrataZa.Core.Import;

/// <summary>GK- und Endkundenpreis eines Artikels aus Hyreka und der neue Endkundenpreis.</summary>
public sealed class PreisZeile
{
    public string Artikelnummer { get; init; } = "";
    public Artikel Artikel { get; init; } = null!;
    public decimal GkHyreka { get; init; }
    public decimal? EndkundeHyreka { get; init; }
    /// <summary>
    /// The new retail price is compared with the Hyreka prices; Moeglich says whether it can be
    /// taken over.
    /// </summary>
    public decimal EndkundeNeu { get; init; }
    public bool Moeglich { get; init; }
    public bool Uebernehmen { get; set; }
    public string Hinweis { get; set; } = "";
}
