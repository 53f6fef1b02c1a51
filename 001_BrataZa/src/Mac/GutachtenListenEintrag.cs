namespace BrataZa.Mac;

/// <summary>
/// Eine Zeile der Gutachtenliste: Nummer, Datum, Kunde, Zweck, Anzahl der Stücke und Wert als Text.
/// </summary>
public sealed record GutachtenListenEintrag(int Id, string Nummer, string Datum, string Name, string Zweck,
    int Stuecke, string Wert);
