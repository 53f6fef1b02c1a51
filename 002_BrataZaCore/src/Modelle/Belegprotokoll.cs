namespace BrataZa.Core.Modelle;

/// <summary>Ein Eintrag im Protokoll eines Belegs.</summary>
public class Belegprotokoll
{
    public int Id { get; set; }
    public int BelegId { get; set; }
    /// <summary>
    /// The local clock at the time the entry object is created.
    /// </summary>
    public DateTime Zeitpunkt { get; set; } = DateTime.Now;
    public string Text { get; set; } = "";
}
