namespace BrataZa.Core.Dienste;

/// <summary>
/// Ein erfasstes Metall eines Ankaufs: geschätztes Feingewicht,
/// optional durch Analyse ersetzt, mit Kurs und Betrag.
/// </summary>
/// <param name="Metall">Kennung des Metalls.</param>
/// <param name="FeinGeschaetzt">Geschätztes Feingewicht in Gramm.</param>
/// <param name="FeinAnalyse">Durch Analyse ermitteltes Feingewicht in Gramm; <c>null</c> wenn keines vorliegt.</param>
/// <param name="Kurs">Kurs je Gramm Feinmetall.</param>
/// <param name="Betrag">Auszahlungswert.</param>
public record AnkaufMetall(
    string Metall,
    decimal FeinGeschaetzt,
    decimal? FeinAnalyse,
    decimal Kurs,
    decimal Betrag)
{
    /// <summary>Das maßgebliche Feingewicht: die Analyse, falls vorhanden, sonst die Schätzung.</summary>
    public decimal Fein => FeinAnalyse ?? FeinGeschaetzt;

    /// <summary>Ob das Feingewicht aus einer Analyse stammt.</summary>
    public bool AusAnalyse => FeinAnalyse.HasValue;
}
