/*
 * Static arrays that pair enum or number values with German display texts for the selection lists
 * of the input masks. Steuerfaelle is built once, when the class is first used, from all
 * Steuerfall values and the text that BelegDienst.SteuerfallText gives for each.
 */
using System.Linq;
using BrataZa.Core.Dienste;
using BrataZa.Core.Modelle;

namespace BrataZa.App;

/// <summary>
/// Anzeige-/Wert-Paare für die Auswahllisten der Masken.
/// </summary>
public static class Auswahllisten
{
    /// <summary>
    /// Two entries, private end customer first, so that is the first choice offered.
    /// </summary>
    public static readonly Auswahl[] Kundentypen =
    {
        new(Kundentyp.Privat, "Endkunde (privat)"),
        new(Kundentyp.Gewerbe, "Geschäftskunde / Wiederverkäufer"),
    };

    public static readonly Auswahl[] Zahlungsarten =
    {
        new(Zahlungsart.Ueberweisung, "Überweisung"),
        new(Zahlungsart.Lastschrift, "Lastschrift"),
        new(Zahlungsart.Vorauskasse, "Vorauskasse"),
        new(Zahlungsart.PayPal, "PayPal"),
        new(Zahlungsart.EcKarte, "EC-Karte"),
        new(Zahlungsart.Bar, "Bar"),
    };

    public static readonly Auswahl[] Mandatsarten =
    {
        new(Mandatsart.Basislastschrift, "Basis-Lastschrift (privat)"),
        new(Mandatsart.Firmenlastschrift, "Firmen-Lastschrift"),
    };

    /// <summary>In der Reihenfolge der Enum-Werte.</summary>
    public static readonly Auswahl[] Steuerfaelle =
        Enum.GetValues<Steuerfall>()
            .Select(s => new Auswahl(s, BelegDienst.SteuerfallText(s)))
            .ToArray();

    /// <summary>
    /// Plain strings, not Auswahl pairs, so each unit has no separate display text.
    /// </summary>
    public static readonly string[] Einheiten =
        { "Stk", "Std", "Min", "pauschal", "m", "lfm", "m²", "m³", "l", "kg", "t", "g", "ct", "Paar", "Pak", "Gebinde", "Weg" };

    /// <summary>
    /// The values are decimal percentages (19m, 7m, 0m); only the label carries the percent sign.
    /// </summary>
    public static readonly Auswahl[] MwStSaetze =
    {
        new(19m, "19 %"),
        new(7m, "7 %"),
        new(0m, "0 %"),
    };
}
