using BrataZa.Core.Dienste;
using BrataZa.Core.Modelle;
using System.Security.Cryptography;
using System.Text;

namespace BrataZa.App;

/// <summary>
/// Das Mailkonto aus den Einstellungen.
///
/// Das Passwort wird mit der Windows-Schutzfunktion (DPAPI) verschlüsselt
/// gespeichert: Es steht damit nicht im Klartext in der Datenbankdatei.
/// </summary>
public static class MailKonto
{
    /// <summary>
    /// Extra entropy for DPAPI; the same bytes must be used for protecting and unprotecting, so
    /// changing them makes stored passwords unreadable.
    /// </summary>
    private static readonly byte[] Zusatz = Encoding.UTF8.GetBytes("BrataZa Mail");

    /// <summary>Erwartet das Klartext-Passwort, liefert den verschlüsselten Wert (Base64) zurück.</summary>
    public static string Schuetzen(string passwort) => passwort == ""
        ? ""
        : Convert.ToBase64String(ProtectedData.Protect(Encoding.UTF8.GetBytes(passwort), Zusatz, DataProtectionScope.CurrentUser));

    public static string Passwort(Einstellungen e)
    {
        // An empty stored value means no password; empty input is also stored as empty instead of
        // being encrypted.
        if (e.SmtpPasswortGeschuetzt == "") return "";
        try
        {
            return Encoding.UTF8.GetString(ProtectedData.Unprotect(Convert.FromBase64String(e.SmtpPasswortGeschuetzt), Zusatz, DataProtectionScope.CurrentUser));
        }
        catch (Exception ex) when (ex is CryptographicException or FormatException)
        {
            // CurrentUser scope ties the value to this Windows user; on another account or machine
            // decryption fails and the user is asked to re-enter it.
            throw new InvalidOperationException(
                "Das gespeicherte Mail-Passwort lässt sich auf diesem Rechner nicht lesen. Bitte unter Einstellungen → E-Mail-Versand neu eingeben.");
        }
    }

    public static MailZugang Zugang(Einstellungen e) => new(e.SmtpServer, e.SmtpPort, e.SmtpBenutzer, Passwort(e), e.ImapServer);

    /// <summary>Absenderadresse (aus den Firmendaten oder dem Benutzernamen).</summary>
    public static string Absender()
    {
        var firma = App.Db.HoleFirma();
        // The company address wins; the SMTP user name is only the fallback.
        var adresse = firma.Email.Trim();
        if (adresse == "") adresse = App.Db.HoleEinstellungen().SmtpBenutzer.Trim();
        // A missing "@" stops sending before any connection is made.
        if (!adresse.Contains('@'))
            throw new InvalidOperationException("Bitte unter Einstellungen → Firmendaten Ihre E-Mail-Adresse eintragen.");
        return adresse;
    }

    public static Task<string> SendenAsync(string an, string betreff, string text, IEnumerable<MailAnhang> anhaenge)
    {
        var einst = App.Db.HoleEinstellungen();
        // The settings decide whether a copy is sent to oneself and whether the mail is filed in
        // the Sent folder.
        return MailVersand.SendenAsync(Zugang(einst), App.Db.HoleFirma().Name, Absender(), an, betreff, text, anhaenge,
            kopieAnMich: einst.MailKopieAnMich, inGesendetAblegen: einst.MailInGesendetAblegen);
    }

    /// <summary>
    /// Sendet ohne Kopie an mich und ohne Ablage im Gesendet-Ordner; wahlweise mit HTML-Teil
    /// (für CID-Bilder), eigenem Absendernamen und Antwortadresse.
    /// </summary>
    public static Task<string> SendenOhneKopieAsync(string an, string betreff, string text, IEnumerable<MailAnhang> anhaenge,
        string html = null, IReadOnlyList<byte[]> bilder = null, string absenderName = null, string antwortAn = null)
    {
        var einst = App.Db.HoleEinstellungen();
        return MailVersand.SendenAsync(Zugang(einst), absenderName ?? App.Db.HoleFirma().Name, Absender(), an, betreff, text, anhaenge,
            kopieAnMich: false, inGesendetAblegen: false, default, html: html, bilder: bilder, antwortAn: antwortAn);
    }

    /// <summary>
    /// Sendet eine Serie, gedrosselt nach <see cref="MailDrossel.PauseVor"/>, wahlweise mit
    /// Abmeldelinks, HTML-Teilen, eigenem Absendernamen und Antwortadresse.
    /// </summary>
    public static Task SerieAsync(IReadOnlyList<(string an, string betreff, string text)> mails,
        IReadOnlyList<MailAnhang> anhaenge, Action<int, Exception> nachJederMail, CancellationToken abbruch,
        IReadOnlyList<string> abmeldeLinks = null, IReadOnlyList<string> htmls = null, IReadOnlyList<byte[]> bilder = null,
        string absenderName = null, string antwortAn = null) =>
        MailVersand.SerieAsync(Zugang(App.Db.HoleEinstellungen()), absenderName ?? App.Db.HoleFirma().Name, Absender(),
            mails, anhaenge, nachJederMail, MailDrossel.PauseVor, abbruch, abmeldeLinks,
            htmls, bilder, antwortAn);
}
