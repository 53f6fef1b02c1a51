namespace BrataZa.Core.Modelle;

/// <summary>Ob ein Mailing ein Entwurf, eine Vorlage oder schon versendet ist.</summary>
public enum MailingArt
{
    Entwurf,
    Vorlage,
    Versendet,

    /// <summary>
    /// Draft has the same value as Entwurf.
    /// </summary>
    Draft = Entwurf,
}
