/*
 * Describes a mailing, either a sent one or a Vorlage, with its text, sender details, optional
 * attachment and a record of the send.
 */
namespace BrataZa.Core.Modelle;

/// <summary>Ein Mailing – der fertige Versand oder seine Vorlage.</summary>
public class Mailing
{
    public int Id { get; set; }

    /// <summary>Der Name einer Vorlage.</summary>
    public string Name { get; set; } = "";
    public MailingArt Art { get; set; }
    public string Betreff { get; set; } = "";
    public string Text { get; set; } = "";

    /// <summary>Die eingefügten Textbausteine.</summary>
    public string Bausteine { get; set; } = "";

    public string AbsenderName { get; set; } = "";
    public string Impressum { get; set; } = "";
    public string AntwortAn { get; set; } = "";
    public bool MitBildern { get; set; }
    /// <summary>
    /// AnhangDaten is nullable, so a mailing can exist without an attachment.
    /// </summary>
    public byte[]? AnhangDaten { get; set; }
    public string AnhangName { get; set; } = "";
    public DateTime GeaendertAm { get; set; } = DateTime.Now;

    /// <summary>
    /// A null VersendetAm means no send time is recorded.
    /// </summary>
    public DateTime? VersendetAm { get; set; }
    public int Empfaengerzahl { get; set; }

    public string Empfaenger { get; set; } = "";

    public string Kreise { get; set; } = "";

    /// <summary>
    /// A Vorlage with a non-blank Name shows that name, trimmed. Every other case shows the trimmed
    /// Betreff, and a blank Betreff such as "  " shows "(ohne Betreff)".
    /// </summary>
    public string Titel => Art == MailingArt.Vorlage && Name.Trim() != ""
        ? Name.Trim()
        : (Betreff.Trim() == "" ? "(ohne Betreff)" : Betreff.Trim());
}
