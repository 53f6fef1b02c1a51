using BrataZa.Core.Dienste;
using BrataZa.Core.Modelle;

namespace BrataZa.Mac;

/// <summary>Eine Zeile der Mahnliste. Bezahlte Rechnungen haben keinen offenen Posten, dann ist O null.</summary>
public record MahnZeile(Beleg B, OffenePosten? O)
{
    public string Nummer => B.Nummer;
    public string Kunde => B.Kundenname;
    public string Datum => B.Datum.ToString("dd.MM.yyyy");
    public string Faellig => B.Faellig.ToString("dd.MM.yyyy");
    public decimal Betrag => B.SummeBrutto;
    /// <summary>Offene Zeilen zeigen die Tage im Verzug, bezahlte das Zahldatum.</summary>
    public string Ueberfaellig => O is not null && O.TageUeberfaellig > 0
        ? $"{O.TageUeberfaellig} Tage"
        : B.BezahltAm is { } ba ? $"bez. {ba:dd.MM.}" : "";
    /// <summary>
    /// Level 0 means no reminder yet and shows a dash.
    /// </summary>
    public string Stand => B.Mahnstufe == 0 ? "–" : $"{MahnDienst.StufeName(B.Mahnstufe)} vom {B.LetzteMahnungAm:dd.MM.yyyy}";
    /// <summary>
    /// Paid rows (O null) show nothing. From level 3 on, only a hint is shown. Otherwise the next
    /// level's name is shown, so level 1 gives the name of level 2.
    /// </summary>
    public string Naechster => O is null ? ""
        : B.Mahnstufe >= 3 ? "Mahnbescheid oder Inkasso prüfen"
        : O.NaechsteStufeMoeglich ? MahnDienst.StufeName(B.Mahnstufe + 1) + " möglich"
        : $"{MahnDienst.StufeName(B.Mahnstufe + 1)} ab {O.NaechsteAb:dd.MM.yyyy}";
}
