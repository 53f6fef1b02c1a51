using BrataZa.Core.Daten;
using BrataZa.Core.Modelle;

namespace BrataZa.Core.Dienste;

/// <summary>
/// Kundenkreise, an die ein Rundmail gehen soll. Mehrfachauswahl: enthalten ist jeder
/// Kunde, der in einem der angekreuzten Kreise liegt.
/// </summary>
public sealed record Kundenkreise(
    bool Geschaeftskunden = true, bool Endkunden = true, bool Lieferanten = false,
    bool BrataZa = false, bool MacInteressenten = false,
    bool NutzerWindows = true, bool NutzerMac = true)
{
    /// <summary>
    /// Ob eine Anschrift in den Kreisen liegt. Eine Adresse ist entweder ein
    /// BrataZa-Nutzer oder ein einfacher Kunde/Lieferant. Bei Nutzern trennen
    /// "NutzerWindows" und "NutzerMac" nach der Plattform; reine Mac-Vormerkungen
    /// zählen nur über den Kreis der Mac-Interessenten.
    /// </summary>
    public bool Enthaelt(Kunde k)
    {
        if (RundmailDienst.IstBrataZaNutzer(k))
        {
            // A user is included through the BrataZa circle only if not a mere Mac
            // pre-registration and on a ticked platform; the Mac-interest circle includes anyone
            // with WkMac regardless of the other flags.
            return BrataZa
                && !RundmailDienst.NurMacVormerkung(k)
                && (NutzerWindows && Lizenz.Plattform.IstWindows(k.WkPlattform)
                    || NutzerMac && Lizenz.Plattform.IstMac(k.WkPlattform))
                || MacInteressenten && k.WkMac;
        }
        // Reached only for non-users: a customer counts once via their type's circle, otherwise
        // possibly as supplier.
        if (k.IstKunde && (k.Typ == Kundentyp.Geschaeftskunde ? Geschaeftskunden : Endkunden))
            return true;
        return k.IstLieferant && Lieferanten;
    }
}

/// <summary>
/// Rundmail-Logik ohne Anzeige: Auswahl der Empfänger nach Kundenkreisen, Text je
/// Empfänger mit Anrede und Abmelde-Hinweis, Protokoll des Versands.
/// </summary>
public class RundmailDienst(BrataZaDb db)
{
    /// <summary>Platzhalter für die Anrede – wird je Empfänger durch seine Briefanrede ersetzt.</summary>
    public const string AnredePlatzhalter = "{Anrede}";
    /// <summary>Platzhalter im Abmelde-Hinweis – wird je Empfänger durch seinen persönlichen Code-Link ersetzt.</summary>
    public const string LinkPlatzhalter = "[persönlicher Abmelde-Link]";

    /// <summary>
    /// Empfänger eines Rundmails. `branchen` schränkt sie zusätzlich auf Kunden mit
    /// einer der gewünschten Branchen ein. Gesperrte Kunden werden still übergangen.
    /// Kunden ohne „@“ in der E-Mail-Adresse und Kunden, die keine Werbung wünschen,
    /// werden nicht versandt, sondern gezählt.
    /// </summary>
    public RundmailAuswahl Auswaehlen(Kundenkreise kreise,
        IReadOnlyCollection<string>? branchen = null)
    {
        // Blocked customers are dropped here and appear in neither count.
        var query = db.Kunden.Where(k => !k.Gesperrt);
        // An empty or null list means no industry filter, not an empty result.
        if (branchen is { Count: > 0 })
            query = query.Where(k => branchen.Contains(k.Branche));
        // Enthaelt runs in memory, so everything after AsEnumerable loads all matching rows first.
        var kandidaten = query.AsEnumerable()
            .Where(k => kreise.Enthaelt(k))
            .OrderBy(k => k.Firma == "" ? k.Nachname : k.Firma).ThenBy(k => k.Vorname)
            .ToList();
        // Only the '@' is checked; an address without it counts as missing, not invalid.
        var mitEmail = kandidaten.Where(k => k.Email.Contains('@')).ToList();
        // The counts are disjoint: missing addresses, then those with an address who declined
        // advertising; a declining customer without an address counts only as missing.
        return new RundmailAuswahl(
            mitEmail.Where(k => !k.KeineWerbung).ToList(),
            kandidaten.Count - mitEmail.Count,
            mitEmail.Count(k => k.KeineWerbung));
    }

    /// <summary>
    /// Ob ein Kunde nur als Mac-Interessent vorgemerkt ist, ohne Installations-ID.
    /// </summary>
    public static bool NurMacVormerkung(Kunde k) => k.WkMac && k.WkInstallationsId == "";

    /// <summary>Ob hinter der Anschrift ein BrataZa-Nutzer steht (Installations-ID oder Nutzerstatus vorhanden).</summary>
    public static bool IstBrataZaNutzer(Kunde k) => k.WkInstallationsId != "" || k.WkStatus != "";

    /// <summary>Text für einen Empfänger: Anrede einsetzen, bei Duz-Kunden in die Du-Form umstellen und den Abmelde-Hinweis als Signatur anhängen.</summary>
    public static string TextFuer(string text, Kunde? k, Firma f, bool mac = false, string? abmeldeLink = null)
    {
        // Without a customer the generic salutation is used and no Du-form conversion happens.
        var anrede = k != null ? BelegDienst.Briefanrede(k) : "Sehr geehrte Damen und Herren,";
        if (k?.Duzt == true) text = DuForm.Umstellen(text);
        // "-- " with trailing space is the usual signature separator; TrimEnd keeps the gap before
        // it at exactly one blank line.
        return text.Replace(AnredePlatzhalter, anrede).TrimEnd() + "\n\n-- \n" + Abmeldehinweis(f, mac, abmeldeLink);
    }

    /// <summary>Der Abmelde-Hinweis am Mailschluss – mit persönlichem Link, falls vorhanden, sonst mit der Bitte um eine kurze Antwort.</summary>
    public static string Abmeldehinweis(Firma f, bool mac = false, string? abmeldeLink = null)
    {
        var grund = mac
            ? "Sie erhalten diese E-Mail, weil Sie sich auf unserer Homepage für die Mac-Version von BrataZa vorgemerkt haben."
            : "Sie erhalten diese E-Mail als Kunde" + (f.Name != "" ? " von " + f.Name : "") + ".";
        // An empty link is treated like none and falls back to the reply request.
        if (abmeldeLink is { Length: > 0 })
            return grund + " Sie möchten keine Mailings mehr von uns erhalten? Dann klicken Sie bitte hier:\n"
                         + abmeldeLink + "\nSie werden automatisch aus unserem Verteiler entfernt. "
                         + "Alternativ genügt eine kurze Antwort mit „Abmelden“.";
        // The transmission-cost sentence is omitted for Mac pre-registrations.
        return grund + " Wenn Sie keine weiteren Informationen per E-Mail wünschen, antworten Sie einfach mit „Abmelden“."
            + (mac ? "" : " Dafür entstehen Ihnen keine anderen als die Übermittlungskosten nach den Basistarifen.");
    }

    /// <summary>Startinhalt für „Neuer Text“ – Anrede-Platzhalter, Platz für die Nachricht und die Grußformel.</summary>
    public static string Vorlage(Firma f) => $"{AnredePlatzhalter}\n\n\n\n{Gruss.Email(f)}";

    /// <summary>Den Versand eines Rundmails als Vorgang beim Kunden festhalten.</summary>
    public void Protokollieren(Kunde k, string betreff)
    {
        // The address is stored trimmed as sent; SaveChanges runs per call, so each recipient is
        // committed separately.
        db.Kundenvorgaenge.Add(new Kundenvorgang
            { KundeId = k.Id, Art = Vorgangsart.Rundmail, Betreff = betreff, Text = "an " + k.Email.Trim() });
        db.SaveChanges();
    }
}
