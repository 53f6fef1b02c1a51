namespace BrataZa.Core.Modelle;

/// <summary>
/// Die Nummernvergabe je Belegart: Präfix, optional Jahr, laufende Zahl mit Stellen, Nachsilbe.
/// </summary>
public class Nummernkreis
{
    public int Id { get; set; }
    public Belegart Art { get; set; }
    public string Praefix { get; set; } = "";
    public string Nachsilbe { get; set; } = "";
    public bool MitJahr { get; set; } = true;
    /// <summary>
    /// The width of the running number, four digits by default.
    /// </summary>
    public int Stellen { get; set; } = 4;
    public int Jahr { get; set; }
    /// <summary>
    /// Starts at 1, so the first number issued is 1.
    /// </summary>
    public long NaechsteNummer { get; set; } = 1;
}
