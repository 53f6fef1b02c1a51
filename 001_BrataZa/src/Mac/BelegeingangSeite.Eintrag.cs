using Avalonia.Controls;

namespace BrataZa.Mac;

public partial class BelegeingangSeite : UserControl
{
}

/// <summary>Eine Zeile der Belegliste eines Monats.</summary>
public sealed record BelegeingangEintrag(BrataZa.Core.Modelle.Eingangsbeleg Beleg, string AnzeigeNummer, string Datum,
    string Art, string Lieferant, string BetragText, decimal BetragWert, string Zahlart, string Dateien,
    string SteuerberaterAnzeige);
