namespace BrataZa.Core.Modelle;

/// <summary>Die Stammdaten des eigenen Betriebs: Anschrift, Bank, Steuerdaten, Briefkopf und E-Mail-Texte.</summary>
public class Firma
{
    public int Id { get; set; }
    /// <summary>
    /// The string fields start as empty strings rather than null.
    /// </summary>
    public string Name { get; set; } = "";
    public string Inhaber { get; set; } = "";
    public string Strasse { get; set; } = "";
    public string Plz { get; set; } = "";
    public string Ort { get; set; } = "";
    /// <summary>
    /// Defaults to the two-letter code DE.
    /// </summary>
    public string Land { get; set; } = "DE";
    public string Telefon { get; set; } = "";
    public string Email { get; set; } = "";
    public string Webseite { get; set; } = "";
    public string Steuernummer { get; set; } = "";
    public string UstIdNr { get; set; } = "";
    public bool Kleinunternehmer { get; set; }
    public string GlaeubigerId { get; set; } = "";
    public string Bank { get; set; } = "";
    public string Iban { get; set; } = "";
    public string Bic { get; set; } = "";
    /// <summary>
    /// null means no logo.
    /// </summary>
    public byte[]? Logo { get; set; }
    public string Grussformel { get; set; } = "";
    public string Signatur { get; set; } = "";
    public string EmailSchlusssatz { get; set; } = "";
    public string EmailTextRechnung { get; set; } = "";
    public bool BrataZaHinweisEmail { get; set; }
}
