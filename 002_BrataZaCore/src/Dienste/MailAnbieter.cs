/*
 * Holds a fixed table of mail providers, each with an SMTP server and port, an IMAP server, a flag
 * and a German setup hint for the sending address. The ports are 465 or 587, and MailVersand uses
 * implicit TLS for 465 and STARTTLS for every other port. The All-Inkl and "Anderer Anbieter"
 * entries have empty server names, so their hints tell the user where to find the server. Only the
 * Gmail entry sets SelbstAblegen.
 */
namespace BrataZa.Core.Dienste;

/// <summary>
/// Serverdaten für die Sendeadresse — weil kaum jemand seinen Ausgangsserver (SMTP) auswendig weiß
/// und viele Anbieter für Programme ein eigenes Passwort verlangen.
/// </summary>
public sealed record MailAnbieter(string Name, string Smtp, int Port, string Imap, bool SelbstAblegen, string Hinweis)
{
    /// <summary>Die bekannten Anbieter.</summary>
    public static readonly MailAnbieter[] Alle =
    [
        new("All-Inkl (eigene Domain)", "", 587, "", false,
            "Server wie im KAS-Menü beim Postfach angegeben, z. B. w0123456.kasserver.com. Benutzer ist die Postfach-Kennung (z. B. m0123456) oder die E-Mail-Adresse."),
        new("Gmail / Google Workspace", "smtp.gmail.com", 587, "imap.gmail.com", true,
            "Google verlangt ein App-Passwort: Google-Konto → Sicherheit → Bestätigung in zwei Schritten einschalten → App-Passwörter. Das normale Passwort funktioniert nicht."),
        new("GMX", "mail.gmx.net", 587, "imap.gmx.net", false,
            "Bei GMX muss der Zugriff erst erlaubt werden: GMX im Browser → E-Mail → Einstellungen → POP3/IMAP Abruf → „E-Mails über externe Programme senden und empfangen“ einschalten."),
        new("WEB.DE", "smtp.web.de", 587, "imap.web.de", false,
            "Bei WEB.DE muss der Zugriff erst erlaubt werden: WEB.DE im Browser → E-Mail → Einstellungen → POP3/IMAP Abruf → „E-Mails über externe Programme senden und empfangen“ einschalten."),
        new("T-Online", "securesmtp.t-online.de", 465, "secureimap.t-online.de", false,
            "T-Online verlangt ein eigenes E-Mail-Passwort für Programme. Es wird im E-Mail Center unter Einstellungen → Passwörter festgelegt."),
        new("IONOS (1&1)", "smtp.ionos.de", 587, "imap.ionos.de", false,
            "Benutzer ist die vollständige E-Mail-Adresse."),
        new("Strato", "smtp.strato.de", 465, "imap.strato.de", false,
            "Benutzer ist die vollständige E-Mail-Adresse."),
        new("Anderer Anbieter", "", 587, "", false,
            "Die Serverdaten stehen in den Hilfeseiten Ihres E-Mail-Anbieters (Stichwort „SMTP“).")
    ];

    /// <summary>
    /// Returns only Name, so formatting an entry as text shows the provider name instead of the
    /// record's default text listing every property, including the long hint.
    /// </summary>
    public override string ToString() => Name;
}
