namespace BrataZa.Core.Modelle;

public enum Vorgangsart
{
    /// <summary>
    /// Email is the zero value, so an entry without an Art reads as an e-mail.
    /// </summary>
    Email,
    Rundmail,
    Abmeldung
}

/// <summary>Ein Eintrag im Verlauf eines Kunden, etwa eine gesendete E-Mail oder eine Abmeldung.</summary>
public class Kundenvorgang
{
    public int Id { get; set; }
    public int KundeId { get; set; }
    public DateTime Zeitpunkt { get; set; } = DateTime.Now;
    public Vorgangsart Art { get; set; }
    public string Betreff { get; set; } = "";
    public string Text { get; set; } = "";
    /// <summary>
    /// BelegId and BriefId are both optional. Either one can link the entry to a document or a
    /// letter.
    /// </summary>
    public int? BelegId { get; set; }
    public int? BriefId { get; set; }
}
