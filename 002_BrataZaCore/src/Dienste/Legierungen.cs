using BrataZa.Core.Modelle;

namespace BrataZa.Core.Dienste;

/// <summary>Ein Feingehalt in Tausendstel mit seiner Beschriftung, etwa „585 (K14)“.</summary>
public record Legierung(int Promille, string Text)
{
    public int Wert => Promille;
    public string Name => Text;
    public override string ToString() => Text;
}

/// <summary>Die gängigen Legierungen je Metall und das Feingewicht daraus.</summary>
public static class Legierungen
{
    public static readonly IReadOnlyList<Legierung> Gold =
    [
        new(333, "333 (K8)"), new(375, "375 (K9)"), new(585, "585 (K14)"), new(750, "750 (K18)"),
        new(900, "900"), new(916, "916 (K22)"), new(999, "999 (Feingold)"),
    ];

    public static readonly IReadOnlyList<Legierung> Silber =
    [
        new(800, "800"), new(835, "835"), new(925, "925 (Sterling)"), new(999, "999 (Feinsilber)"),
    ];

    public static readonly IReadOnlyList<Legierung> Platin =
    [
        new(950, "950"), new(999, "999 (Feinplatin)"),
    ];

    public static readonly IReadOnlyList<Legierung> Palladium =
    [
        new(500, "500"), new(950, "950"), new(999, "999 (Feinpalladium)"),
    ];

    /// <summary>Feingewicht: Gewicht × Promille / 1000.</summary>
    public static decimal Feinmetall(decimal gewicht, int promille) => gewicht * promille / 1000m;

    /// <summary>Die Feingewichte des Artikels aus Gewicht und Legierung je Metall.</summary>
    public static void FeinSetzen(Artikel a)
    {
        // Example: 10 g at 585 gives 5.85 g fine; a Promille of 0 gives 0.
        a.FeinGold = Feinmetall(a.GewichtGold, a.LegierungGold);
        a.FeinSilber = Feinmetall(a.GewichtSilber, a.LegierungSilber);
        a.FeinPlatin = Feinmetall(a.GewichtPlatin, a.LegierungPlatin);
        a.FeinPalladium = Feinmetall(a.GewichtPalladium, a.LegierungPalladium);
    }

    /// <summary>Hat ein Metall nur ein Feingewicht, wird das Gewicht daraus zur Legierung zurückgerechnet.</summary>
    public static void AusFeinmetallUebernehmen(Artikel a)
    {
        // A weight is filled only when it is zero, so an entered weight is never overwritten, and
        // the fine weight itself stays as it is.
        if (a.GewichtGold == 0 && a.FeinGold != 0) a.GewichtGold = Gewicht(a.FeinGold, a.LegierungGold);
        if (a.GewichtSilber == 0 && a.FeinSilber != 0) a.GewichtSilber = Gewicht(a.FeinSilber, a.LegierungSilber);
        if (a.GewichtPlatin == 0 && a.FeinPlatin != 0) a.GewichtPlatin = Gewicht(a.FeinPlatin, a.LegierungPlatin);
        if (a.GewichtPalladium == 0 && a.FeinPalladium != 0) a.GewichtPalladium = Gewicht(a.FeinPalladium, a.LegierungPalladium);
    }

    /// <summary>
    /// Without a positive Promille, the fine weight is taken as the weight. Example: 5.85 fine at
    /// 585 gives 10.000.
    /// </summary>
    private static decimal Gewicht(decimal fein, int promille) =>
        promille > 0 ? Math.Round(fein * 1000m / promille, 3) : fein;
}
