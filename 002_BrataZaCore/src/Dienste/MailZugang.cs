namespace BrataZa.Core.Dienste;

/// <summary>
/// SMTP-Zugang für den Mail-Versand, optional mit IMAP-Server.
/// </summary>
public sealed record MailZugang(string Server, int Port, string Benutzer, string Passwort, string ImapServer = "");
