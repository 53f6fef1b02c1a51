/*
 * Turns exceptions from mail sending into sentences for the user; the first matching type decides,
 * and any other exception passes its own message through.
 */
using MailKit.Net.Smtp;
using MailKit.Security;
using BrataZa.Core.Dienste;
using BrataZa.Core.Modelle;

namespace BrataZa.App;

/// <summary>
/// Übersetzt die Fehler des Mail-Versands in Sätze, die man dem Verwender vorlesen kann.
/// </summary>
public static class MailFehler
{
    /// <summary>
    /// InvalidOperationException messages, such as those MailKonto raises, are already written for
    /// the user and are shown unchanged.
    /// </summary>
    public static string Text(Exception ex) => ex switch
    {
        AuthenticationException => "Benutzername oder Passwort wurden vom Mailserver abgelehnt. Bei Gmail ist ein App-Passwort nötig, bei GMX und WEB.DE muss der Zugriff für externe Programme eingeschaltet sein.",
        System.Net.Sockets.SocketException => "Der Mailserver ist nicht erreichbar. Bitte Servername, Port und Internetverbindung prüfen.",
        SmtpCommandException sc => "Der Mailserver hat die Mail abgelehnt (" + sc.Message + ").",
        InvalidOperationException => ex.Message,
        _ => ex.Message,
    };
}
