namespace BrataZa.Core.Modelle;

public enum Positionstyp
{
    Artikel,
    Frei,
    Text
}

/// <summary>
/// Eine Zeile eines Belegs: Artikel, freie Position oder reine Textzeile.
/// </summary>
public class Belegposition
{
    public int Id { get; set; }
    public int BelegId { get; set; }
    public int Nr { get; set; }
    public Positionstyp Typ { get; set; }

    public int? ArtikelId { get; set; }
    public string Artikelnummer { get; set; } = "";
    public string Bezeichnung { get; set; } = "";
    public string Beschreibung { get; set; } = "";

    public decimal Menge { get; set; } = 1;
    public string Einheit { get; set; } = "Stk";
    /// <summary>
    /// Gesamt example: Menge 2, Einzelpreis 50 and Rabatt 10 give 2 × 50 × 0.9 = 90.00. Half cents
    /// round away from zero.
    /// </summary>
    public decimal Einzelpreis { get; set; }
    /// <summary>Positionsrabatt in Prozent.</summary>
    public decimal Rabatt { get; set; }
    public decimal MwStSatz { get; set; } = 19;

    /// <summary>Menge mal Einzelpreis abzüglich Positionsrabatt, auf Cent gerundet.</summary>
    public decimal Gesamt => Math.Round(Menge * Einzelpreis * (1 - Rabatt / 100), 2, MidpointRounding.AwayFromZero);
}
