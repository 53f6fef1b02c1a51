namespace BrataZa.Core.Modelle;

/// <summary>Ein freies Schreiben an einen Kunden, auch eine Mahnung zu einem Beleg.</summary>
public class Brief
{
    public int Id { get; set; }
    public DateOnly Datum { get; set; } = DateOnly.FromDateTime(DateTime.Today);

    public int? KundeId { get; set; }
    public Kunde? Kunde { get; set; }
    public string Kundennummer { get; set; } = "";
    public string Kundenname { get; set; } = "";
    public string Anschrift { get; set; } = "";
    public Kundentyp Kundentyp { get; set; }
    public string Briefanrede { get; set; } = "";
    public bool Duzen { get; set; }

    public string Betreff { get; set; } = "";
    public string Text { get; set; } = "";

    /// <summary>
    /// null when the letter belongs to no document.
    /// </summary>
    public int? BelegId { get; set; }
    public int Mahnstufe { get; set; }

    public DateTime? GedrucktAm { get; set; }
    public DateTime? GesendetAm { get; set; }
    public string GesendetAn { get; set; } = "";

    /// <summary>
    /// Datum, AngelegtAm and GeaendertAm all take the local clock when the object is built, so a
    /// new letter starts with matching stamps.
    /// </summary>
    public DateTime AngelegtAm { get; set; } = DateTime.Now;
    public DateTime GeaendertAm { get; set; } = DateTime.Now;
}
