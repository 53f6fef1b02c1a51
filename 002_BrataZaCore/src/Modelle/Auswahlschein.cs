namespace BrataZa.Core.Modelle;

public enum AuswahlStatus
{
    Offen,
    Abgeschlossen
}

/// <summary>Ware, die ein Kunde zur Auswahl mitnimmt, mit Rückgabefrist.</summary>
public class Auswahlschein
{
    public int Id { get; set; }
    public string Nummer { get; set; } = "";
    public DateOnly Datum { get; set; } = DateOnly.FromDateTime(DateTime.Today);
    /// <summary>
    /// Abgelaufen compares strictly, so a scheme is still on time on the RueckgabeBis day itself.
    /// Left at its default (DateOnly.MinValue), this date makes a new open scheme count as expired
    /// at once.
    /// </summary>
    public DateOnly RueckgabeBis { get; set; }
    public int Verlaengert { get; set; }
    /// <summary>
    /// Offen is the zero value, so every new scheme starts open.
    /// </summary>
    public AuswahlStatus Status { get; set; }

    public int? KundeId { get; set; }
    public Kunde? Kunde { get; set; }
    public string Kundenname { get; set; } = "";
    public bool Bruttopreise { get; set; } = true;
    public int FotoGroesseMm { get; set; }
    public string Bemerkung { get; set; } = "";

    public byte[]? Unterschrift { get; set; }
    public DateTime? UnterschriebenAm { get; set; }

    public int? RechnungId { get; set; }
    public DateTime? AbgeschlossenAm { get; set; }
    public DateTime GeaendertAm { get; set; } = DateTime.Now;

    public List<AuswahlPosten> Posten { get; set; } = new();

    /// <summary>Offen und die Rückgabefrist ist verstrichen.</summary>
    public bool Abgelaufen(DateOnly heute) => Status == AuswahlStatus.Offen && RueckgabeBis < heute;
}

public class AuswahlPosten
{
    public int Id { get; set; }
    public int AuswahlscheinId { get; set; }
    public int? ArtikelId { get; set; }
    public string Artikelnummer { get; set; } = "";
    public string Bezeichnung { get; set; } = "";
    public string Beschreibung { get; set; } = "";
    public decimal Menge { get; set; }
    public string Einheit { get; set; } = "";
    public decimal Preis { get; set; }
    public decimal MwStSatz { get; set; }
    public bool Verkauft { get; set; }
}
