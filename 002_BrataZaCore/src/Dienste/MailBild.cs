namespace BrataZa.Core.Dienste;

/// <summary>Ein Bild in einem Mail-Baustein.</summary>
public class MailBild
{
    /// <summary>
    /// Null or empty data counts as an empty image slot.
    /// </summary>
    public byte[]? Daten { get; set; }

    /// <summary>Wohin der Klick auf das Bild geht.</summary>
    public string Link { get; set; } = "";
}
