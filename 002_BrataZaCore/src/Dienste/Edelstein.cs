using System.Globalization;

namespace BrataZa.Core.Dienste;

/// <summary>
/// Rechnen rund um Edelsteine – die Karatzahl als Gewicht.
///
/// Bewusst Rechnen und Anzeigen, sonst nichts: die Karatzahl liegt am Artikel in KARAT,
/// nicht in Gramm.
/// </summary>
public static class Edelstein
{
    /// <summary>Einkaufspreis des Steins in Euro je Stück. null, wenn nichts bekannt ist –
    /// ehrlicher als eine erfundene Null.</summary>
    public static decimal? Einkaufspreis(decimal? karat, decimal? preisJeKarat)
    {
        // A missing, zero or negative value on either side gives null, not 0 euros.
        if (karat is null or <= 0 || preisJeKarat is null or <= 0) return null;
        // For example, 0.35 ct at 120.50 per carat gives 42.175, rounded to 42.18 euros.
        return Math.Round(karat.Value * preisJeKarat.Value, 2, MidpointRounding.AwayFromZero);
    }

    public static string Gewicht(decimal? karat)
    {
        if (karat is null or <= 0) return "";
        // At least two decimals and at most three, with a German decimal comma: 1.5 becomes "1,50
        // ct" and 0.125 becomes "0,125 ct".
        return karat.Value.ToString("0.00#", De) + " ct";
    }

    private static readonly CultureInfo De = CultureInfo.GetCultureInfo("de-DE");
}
