namespace BrataZa.Core.Dienste;

/// <summary>Ranglisteneintrag nach Umsatz.</summary>
public sealed record Rangeintrag(
    string Name, decimal Netto, decimal Menge = 0, string Einheit = "", int Anzahl = 0, int? Id = null);

/// <summary>Summe einer Kategorie: Anzahl Positionen, Netto und Brutto.</summary>
public sealed record KategorieSumme(string Name, int Anzahl, decimal Netto, decimal Brutto);

/// <summary>Kennzahlen-Block eines Jahres.</summary>
public sealed record Kennzahlen(
    decimal Netto, decimal Brutto, int Rechnungen, int Kunden,
    decimal Durchschnitt, decimal? VorjahrNetto)
{
    /// <summary>Wachstum ggü. Vorjahr in % (null wenn unbekannt/Vorjahr ≤ 0).</summary>
    public decimal? Veraenderung =>
        VorjahrNetto is { } v && v > 0 ? (Netto - v) / v * 100 : null;
}
