using BrataZa.Core.Modelle;
using WKb = BrataZa.Core.Modelle;

namespace BrataZa.Core.Dienste;

/// <summary>
/// Wer in den Mails als Absender steht, dazu das Impressum fuer den Fuss und die Antwortadresse.
/// </summary>
public sealed record MailAbsender(string Name, string Impressum, string AntwortAn = "")
{
    /// <summary>Was die Firma einem neuen Auftritt als Absender und Impressum mitgibt.</summary>
    public static MailAbsender Standard(WKb.Firma f) => new(f.Name.Trim(), StandardImpressum(f));

    /// <summary>
    /// Name, Strasse, Ort, darunter die Umsatzsteuer-ID, falls vorhanden.
    /// </summary>
    public static string StandardImpressum(WKb.Firma f)
    {
        // Empty parts are dropped, so no separator stands alone; with a blank street the result is
        // "Name · Postcode Town". A blank postcode and town still leave a space, which Trim
        // removes.
        string kopf = string.Join(" · ", new[] { f.Name, f.Strasse, $"{f.Plz} {f.Ort}" }
            .Select(t => t.Trim()).Where(t => t != ""));
        // The VAT ID goes on a second line only when it is not blank.
        return f.UstIdNr.Trim() != "" ? kopf + "\n" + $"USt-IdNr. {f.UstIdNr.Trim()}" : kopf;
    }

    /// <summary>Aus der Mail; wo dort nichts steht, gelten Name und Impressum der Firma.</summary>
    public static MailAbsender Von(Mailing m, WKb.Firma f) => new(
        m.AbsenderName.Trim() != "" ? m.AbsenderName.Trim() : f.Name.Trim(),
        m.Impressum.Trim() != "" ? m.Impressum.Trim() : StandardImpressum(f),
        m.AntwortAn.Trim());

    /// <summary>Eine Firma, die nur den Absendernamen traegt.</summary>
    public WKb.Firma AlsFirma => new() { Name = Name };
}
