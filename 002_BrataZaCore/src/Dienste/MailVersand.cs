using MailKit;
using MailKit.Net.Imap;
using MailKit.Net.Smtp;
using MailKit.Security;
using MimeKit;

namespace BrataZa.Core.Dienste;

public sealed record MailAnhang(string Dateiname, byte[] Daten);

/// <summary>
/// Versendet E-Mails über den eigenen Mail-Server des Nutzers.
/// </summary>
public static class MailVersand
{
    /// <summary>
    /// Sendet eine Nachricht. Optional mit HTML-Fassung (mehrteilige Nachricht) und Bildern, die
    /// darin per „cid:" eingebunden werden. Reine Textmails bleiben schlicht im bewährten Weg.
    /// </summary>
    /// <remarks>
    /// Liefert einen Hinweis, wenn die Mail zwar verschickt wurde, aber nicht im Ordner „Gesendet"
    /// abgelegt werden konnte — also etwas ist, was der Nutzer wissen sollte; `null`, wenn alles gut ging.
    /// </remarks>
    public static async Task<string?> SendenAsync(
        MailZugang zugang,
        string absenderName,
        string absender,
        string an,
        string betreff,
        string text,
        IEnumerable<MailAnhang> anhaenge,
        bool kopieAnMich,
        bool inGesendetAblegen,
        CancellationToken abbruch = default,
        string? html = null,
        IReadOnlyList<byte[]>? bilder = null,
        string? antwortAn = null)
    {
        // The sender's own address goes in as a blind copy only, so recipients do not see the
        // copy.
        var mail = Nachricht(absenderName, absender, an, betreff, text, anhaenge, html, bilder, antwortAn);
        if (kopieAnMich)
            mail.Bcc.Add(new MailboxAddress(absenderName, absender));

        using (var smtp = new SmtpClient())
        {
            // Server and user name are trimmed because pasted values often carry spaces; the
            // password is passed as typed.
            await smtp.ConnectAsync(zugang.Server.Trim(), zugang.Port, Sicherheit(zugang.Port), abbruch);
            await smtp.AuthenticateAsync(zugang.Benutzer.Trim(), zugang.Passwort, abbruch);
            // Sending happens before any IMAP work, so a failing sent-folder copy can never stop
            // the mail itself.
            await smtp.SendAsync(mail, abbruch);
            await smtp.DisconnectAsync(true, abbruch);
        }

        // From here on the mail is out; any later error is turned into a notice string instead of
        // an exception, except cancellation.
        if (!inGesendetAblegen) return null;

        try
        {
            await InGesendetAblegenAsync(zugang, mail, abbruch);
            return null;
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // Versand ist gelungen; eine gescheiterte Ablage wird nur als Hinweis gemeldet.
            return "Die E-Mail wurde verschickt, aber nicht im Ordner „Gesendet“ abgelegt: " + ex.Message;
        }
    }

    /// <summary>Baut die Nachricht aus Absender, Empfängern, Betreff, Text und Anhängen.</summary>
    // Die Antwortadresse wird dem Postfach nur aufgesetzt, wenn sie eine ganz normale Adresse ist
    // („Name <adresse>" zählt): der Absender bleibt immer das Postfach des Nutzers — sonst würden
    // Zustellungsprüfungen (SPF) die Mail als Fälschung einordnen.
    public static MimeMessage Nachricht(string absenderName, string absender, string an,
        string betreff, string text, IEnumerable<MailAnhang> anhaenge,
        string? html = null, IReadOnlyList<byte[]>? bilder = null, string? antwortAn = null)
    {
        var mail = new MimeMessage();
        mail.From.Add(new MailboxAddress(absenderName, absender));
        // An empty or unparsable reply address, or one without '@', is silently ignored rather
        // than failing the mail.
        if (antwortAn != null && antwortAn.Length > 0
            && MailboxAddress.TryParse(antwortAn.Trim(), out var antwort)
            && antwort.Address.Contains('@'))
        {
            // The reply address keeps the sender's display name; only its address part is used.
            mail.ReplyTo.Add(new MailboxAddress(absenderName, antwort.Address));
        }

        foreach (var empfaenger in Adressen(an))
            mail.To.Add(empfaenger);
        // Throws only when no recipient at all remains; a malformed address has already thrown
        // inside Adressen.
        if (mail.To.Count == 0)
            throw new InvalidOperationException("Bitte eine Empfängeradresse eingeben.");

        mail.Subject = betreff;
        var inhalt = new BodyBuilder { TextBody = text };
        if (html != null)
        {
            inhalt.HtmlBody = html;
            // Images are only embedded when an HTML body exists; with html null the bilder list is
            // ignored.
            for (var i = 0; i < (bilder?.Count ?? 0); i++)
            {
                var daten = bilder![i];
                var bild = inhalt.LinkedResources.Add(MailGestaltung.Dateiname(i, daten), daten,
                    MailGestaltung.IstPng(daten) ? new ContentType("image", "png") : new ContentType("image", "jpeg"));
                // The content id must match the "cid:" reference produced for the same index, so
                // image order must follow the HTML.
                bild.ContentId = MailGestaltung.ContentId(i);
            }
        }

        foreach (var datei in anhaenge)
            inhalt.Attachments.Add(datei.Dateiname, datei.Daten);

        mail.Body = inhalt.ToMessageBody();
        return mail;
    }

    /// <summary>
    /// Verschickt mehrere Einzelmails nacheinander über EINE Verbindung. Nach je `MailsJeVerbindung`
    /// Mails wird die Verbindung neu aufgebaut (mancher Anbieter trennt zu lange Sitzungen und
    /// verlangt schubweise Anmeldung). Jede Mail kann zusätzlich ihren eigenen Abmeldelink tragen.
    /// </summary>
    public static async Task SerieAsync(
        MailZugang zugang, string absenderName, string absender,
        IReadOnlyList<(string An, string Betreff, string Text)> mails,
        IReadOnlyList<MailAnhang> anhaenge,
        Action<int, Exception?> nachJederMail,
        Func<int, TimeSpan> pauseVor,
        CancellationToken abbruch = default,
        IReadOnlyList<string>? abmeldeLinks = null,
        IReadOnlyList<string>? htmls = null,
        IReadOnlyList<byte[]>? bilder = null,
        string? antwortAn = null)
    {
        // One client serves the whole series; it is disposed even when the loop ends through
        // cancellation or login failure.
        using var smtp = new SmtpClient();

        async Task Verbinden()
        {
            if (smtp.IsConnected) await smtp.DisconnectAsync(true, abbruch);
            await smtp.ConnectAsync(zugang.Server.Trim(), zugang.Port, Sicherheit(zugang.Port), abbruch);
            await smtp.AuthenticateAsync(zugang.Benutzer.Trim(), zugang.Passwort, abbruch);
        }

        await Verbinden();
        for (var i = 0; i < mails.Count; i++)
        {
            abbruch.ThrowIfCancellationRequested();
            // The pause comes before the reconnect, so mail 50 waits first and then gets a fresh
            // session.
            if (i > 0) await Task.Delay(pauseVor(i), abbruch);
            // Reconnects at 50, 100, 150 and so on; the very first connection happens above the
            // loop.
            if (i > 0 && i % MailDrossel.MailsJeVerbindung == 0) await Verbinden();

            var (an, betreff, text) = mails[i];
            Exception? fehler = null;
            try
            {
                var mail = Nachricht(absenderName, absender, an, betreff, text, anhaenge,
                    htmls is not null && i < htmls.Count ? htmls[i] : null, bilder, antwortAn);
                if (abmeldeLinks is not null && i < abmeldeLinks.Count
                    && abmeldeLinks[i] is { Length: > 0 } link)
                    AbmeldeKopf(mail, link);
                try
                {
                    await smtp.SendAsync(mail, abbruch);
                }
                catch (Exception ex) when (ex is IOException or ServiceNotConnectedException or SmtpProtocolException)
                {
                    // Der Anbieter hat die Verbindung mitten in der Serie geschlossen – einmal neu
                    // aufbauen und die Mail erneut versuchen, bevor sie als missglückt gilt.
                    await Verbinden();
                    // Only one retry: a second failure falls through to the outer catch and is
                    // reported for this mail.
                    await smtp.SendAsync(mail, abbruch);
                }
            }
            catch (Exception ex) when (ex is not OperationCanceledException and not AuthenticationException)
            {
                // Eine missglückte Mail beendet nicht die Serie – sie wird gemeldet.
                fehler = ex;
            }

            // Called for every mail, with null on success, so the caller can count progress.
            nachJederMail(i, fehler);
        }

        // Disconnects without the token, so a cancelled token cannot skip closing the session.
        await smtp.DisconnectAsync(true, CancellationToken.None);
    }

    /// <summary>Trägt die Abmelde-Köpfe ein (Link und Ein-Klick-Abmeldung).</summary>
    public static void AbmeldeKopf(MimeMessage mail, string link)
    {
        mail.Headers.Add("List-Unsubscribe", "<" + link + ">");
        mail.Headers.Add("List-Unsubscribe-Post", "List-Unsubscribe=One-Click");
    }

    /// <summary>Legt die Nachricht über IMAP im Ordner „Gesendet“ ab (Kopie im Postfach des Nutzers).</summary>
    private static async Task InGesendetAblegenAsync(MailZugang zugang, MimeMessage mail, CancellationToken abbruch)
    {
        using var imap = new ImapClient();
        // An empty IMAP server falls back to the SMTP host; port 993 with direct TLS is always
        // used.
        await imap.ConnectAsync(zugang.ImapServer.Trim() is { Length: > 0 } ? zugang.ImapServer.Trim() : zugang.Server.Trim(), 993, SecureSocketOptions.SslOnConnect, abbruch);
        await imap.AuthenticateAsync(zugang.Benutzer.Trim(), zugang.Passwort, abbruch);

        IMailFolder? ordner = null;
        // The special "Sent" folder is asked for only when the server advertises SPECIAL-USE or
        // XLIST.
        if ((imap.Capabilities & (ImapCapabilities.SpecialUse | ImapCapabilities.XList)) != 0)
            ordner = imap.GetFolder(SpecialFolder.Sent);
        // Without that flag, or if no folder is returned, top-level folders of the first personal
        // namespace are matched against common names.
        ordner ??= (await imap.GetFoldersAsync(imap.PersonalNamespaces[0], StatusItems.None, false, abbruch))
            .FirstOrDefault(f => f.Name is "Sent" or "Gesendet" or "Gesendete Objekte" or "Gesendete Elemente" or "Sent Items" or "Sent Messages")
            ?? throw new InvalidOperationException("Kein Ordner „Gesendet“ gefunden.");

        // Stored as already read, so the copy does not show up as new mail.
        await ordner.AppendAsync(mail, MessageFlags.Seen, abbruch);
        await imap.DisconnectAsync(true, abbruch);
    }

    /// <summary>
    /// Welche Sicherheit der SMTP-Server erwartet: Port 465 spricht ab der Verbindung verschlüsselt,
    /// alle anderen Ports (587, Regelfall) beginnen unverschlüsselt und schalten per STARTTLS auf
    /// verschlüsselt.
    /// </summary>
    private static SecureSocketOptions Sicherheit(int port) =>
        port == 465 ? SecureSocketOptions.SslOnConnect : SecureSocketOptions.StartTls;

    /// <summary>Zerlegt durch Komma oder Semikolon getrennte Adressen.</summary>
    public static List<MailboxAddress> Adressen(string text) =>
        text.Split([',', ';'], StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries)
            .Select(a =>
            {
                // The '@' check rejects entries TryParse accepts without a domain part; one bad
                // entry fails the whole list.
                if (!MailboxAddress.TryParse(a, out var adresse) || !adresse.Address.Contains('@'))
                    throw new InvalidOperationException($"„{a}“ ist keine gültige E-Mail-Adresse.");
                return adresse;
            })
            .ToList();
}
