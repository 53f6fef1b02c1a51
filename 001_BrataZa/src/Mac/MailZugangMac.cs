using System.Security.Cryptography;
using System.Text;
using MailKit.Net.Smtp;
using MailKit.Security;
using BrataZa.Core.Dienste;
using BrataZa.Core.Modelle;

namespace BrataZa.Mac;

/// <summary>
/// Das Mailkonto aus den Einstellungen. Das Passwort steht verschlüsselt in der Datenbank; der
/// Schlüssel liegt in einer eigenen Datei im Datenordner dieses Rechners.
/// </summary>
public static class MailZugangMac
{
    private static string Schluesseldatei => Path.Combine(App.Datenordner, "mailschluessel");

    /// <summary>
    /// The key is made once: 32 random bytes, an AES-256 key, written on first use and read back on
    /// every later call. If the file is deleted, a new key is created, and passwords stored under
    /// the old one fail to decrypt in Passwort.
    /// </summary>
    private static byte[] Schluessel()
    {
        if (File.Exists(Schluesseldatei)) return File.ReadAllBytes(Schluesseldatei);
        var neu = RandomNumberGenerator.GetBytes(32);
        Directory.CreateDirectory(App.Datenordner);
        File.WriteAllBytes(Schluesseldatei, neu);
        // Only the owner may read or write the key file. On Windows the file keeps its default
        // permissions.
        if (!OperatingSystem.IsWindows()) File.SetUnixFileMode(Schluesseldatei, UnixFileMode.UserRead | UnixFileMode.UserWrite);
        return neu;
    }

    /// <summary>Erwartet das Klartext-Passwort, liefert den verschlüsselten Wert (Base64).</summary>
    public static string Schuetzen(string? passwort)
    {
        if (string.IsNullOrEmpty(passwort)) return "";
        var klar = Encoding.UTF8.GetBytes(passwort);
        var nonce = RandomNumberGenerator.GetBytes(12);
        var geheim = new byte[klar.Length];
        var tag = new byte[16];
        using (var aes = new AesGcm(Schluessel(), 16)) aes.Encrypt(nonce, klar, geheim, tag);
        // Stored layout is 12 bytes nonce, 16 bytes tag, then the ciphertext. Example: a 10-byte
        // password gives 38 bytes, or 52 Base64 characters.
        return Convert.ToBase64String([.. nonce, .. tag, .. geheim]);
    }

    public static string Passwort(Einstellungen e)
    {
        // An empty stored value means no password was saved.
        if (e.SmtpPasswortGeschuetzt == "") return "";
        try
        {
            var daten = Convert.FromBase64String(e.SmtpPasswortGeschuetzt);
            // 28 is the 12-byte nonce plus the 16-byte tag in front of the ciphertext.
            var klar = new byte[daten.Length - 28];
            // A wrong key or altered data fails the tag check with a CryptographicException, which
            // the catch below turns into the message.
            using (var aes = new AesGcm(Schluessel(), 16)) aes.Decrypt(daten[..12], daten[28..], daten[12..28], klar);
            return Encoding.UTF8.GetString(klar);
        }
        catch (Exception ex) when (ex is CryptographicException or FormatException or ArgumentException or IOException)
        {
            throw new InvalidOperationException(
                "Das gespeicherte Mail-Passwort lässt sich auf diesem Rechner nicht lesen. Bitte unter Einstellungen → E-Mail neu eingeben.");
        }
    }

    /// <summary>
    /// Passwort can throw, so a Zugang is never built with an unreadable password.
    /// </summary>
    public static MailZugang Zugang(Einstellungen e) => new(e.SmtpServer, e.SmtpPort, e.SmtpBenutzer, Passwort(e), e.ImapServer);

    /// <summary>Absenderadresse: aus den Firmendaten, sonst der Benutzername des Postfachs.</summary>
    public static string Absender()
    {
        var adresse = App.Db.HoleFirma().Email.Trim();
        if (adresse == "") adresse = App.Db.HoleEinstellungen().SmtpBenutzer.Trim();
        // The only format check is the presence of an '@'.
        if (!adresse.Contains('@'))
            throw new InvalidOperationException("Bitte unter Einstellungen → Firma Ihre E-Mail-Adresse eintragen.");
        return adresse;
    }

    /// <summary>Sendet mit Kopie an mich und Ablage in „Gesendet“, wie eingestellt; liefert einen Hinweis oder null.</summary>
    public static Task<string?> SendenAsync(string an, string betreff, string text, IEnumerable<MailAnhang>? anhaenge = null)
    {
        var einst = App.Db.HoleEinstellungen();
        return MailVersand.SendenAsync(Zugang(einst), App.Db.HoleFirma().Name, Absender(), an, betreff, text, anhaenge ?? [],
            einst.MailKopieAnMich, einst.MailInGesendetAblegen);
    }

    /// <summary>Die Fehler des Mail-Versands als Satz für den Benutzer.</summary>
    public static string FehlerText(Exception ex) => ex switch
    {
        AuthenticationException => "Benutzername oder Passwort wurden vom Mailserver abgelehnt.",
        System.Net.Sockets.SocketException => "Der Mailserver ist nicht erreichbar. Bitte Servername, Port und Internetverbindung prüfen.",
        SmtpCommandException sc => "Der Mailserver hat die Mail abgelehnt (" + sc.Message + ").",
        _ => ex.Message,
    };
}
