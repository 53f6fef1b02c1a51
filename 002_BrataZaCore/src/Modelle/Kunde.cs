namespace BrataZa.Core.Modelle;

/// <summary>
/// One record serves as customer, supplier or both. Kundennummer and Lieferantennummer are separate
/// fields for the two roles.
/// </summary>
public class Kunde
{
    public int Id { get; set; }
    public string Kundennummer { get; set; } = "";
    /// <summary>
    /// Ist der Datensatz ein Kunde? Ein Name kann zugleich Lieferant sein.
    /// </summary>
    public bool IstKunde { get; set; } = true;
    /// <summary>
    /// With both flags false, Rolle still reports "Kunde".
    /// </summary>
    public bool IstLieferant { get; set; }
    public string Branche { get; set; } = "";
    public string Lieferantennummer { get; set; } = "";
    /// <summary>Unsere Nummer beim Lieferanten.</summary>
    public string UnsereKundennummer { get; set; } = "";
    public Kundentyp Typ { get; set; }

    public string Anrede { get; set; } = "";
    public string PersoenlicheAnrede { get; set; } = "";
    /// <summary>Per Du, wenn die persönliche Anrede weder Herr noch Frau enthält.</summary>
    public bool Duzt => AnredeDuzt(PersoenlicheAnrede);

    /// <summary>
    /// Per Du, wenn eine Anrede dasteht, die kein "Herr"/"Frau" enthält.
    /// Die Anrede kann vor oder nach dem Namen stehen, mit oder ohne Punkt/Doppelpunkt
    /// ("Herr Müller", "Frau: Maier", "Hr. Meier"). Erkennung ganzer Wörter – "Herrmann"
    /// als Vorname löst sie nicht aus. Eine leere Anrede gilt nicht als Du.
    /// </summary>
    public static bool AnredeDuzt(string? anrede)
    {
        // Null becomes "" before trimming, so null and blank input both give false.
        var a = (anrede ?? "").Trim();
        if (a == "") return false;
        // A letter directly before or after the word blocks the match. "Herrmann" and "Jungfrau"
        // therefore do not count as Herr/Frau. Case is ignored: "Liebe Anna" gives true, "HERRN
        // Weber" gives false.
        return !System.Text.RegularExpressions.Regex.IsMatch(
            a, @"(?<![\p{L}])(frau|herr|herrn|fr\.|hr\.)(?![\p{L}])",
            System.Text.RegularExpressions.RegexOptions.IgnoreCase);
    }
    public string Vorname { get; set; } = "";
    public string Nachname { get; set; } = "";
    public string Firma { get; set; } = "";
    public string Zusatz { get; set; } = "";

    public string Strasse { get; set; } = "";
    public string Plz { get; set; } = "";
    public string Ort { get; set; } = "";
    public string Land { get; set; } = "DE";

    public string Telefon { get; set; } = "";
    public string Mobil { get; set; } = "";
    public string Email { get; set; } = "";
    /// <summary>Rechnungen gehen an diese Adresse, die übrige Korrespondenz an die allgemeine</summary>
    public string EmailRechnung { get; set; } = "";
    public string UstIdNr { get; set; } = "";
    /// <summary>
    /// Die Leitweg-ID einer Behörde für den XRechnung-Austausch.
    /// </summary>
    public string LeitwegId { get; set; } = "";
    /// <summary>Die E-Mail, die auf Rechnungen gehört, sonst die allgemeine.</summary>
    public string RechnungsEmail =>
        EmailRechnung.Trim() != "" ? EmailRechnung.Trim() : Email.Trim();

    /// <summary>
    /// Die Adresse, an die ein Beleg dieser Art geht. Rechnung und Gutschrift kriegen die
    /// Rechnungsadresse, fällt die leer, die allgemeine. Alles andere geht an Email.
    /// </summary>
    public string EmailFuer(Belegart art) =>
        art is Belegart.Rechnung or Belegart.Stornorechnung ? RechnungsEmail : Email.Trim();

    public string LieferName { get; set; } = "";
    public string LieferStrasse { get; set; } = "";
    public string LieferPlz { get; set; } = "";
    public string LieferOrt { get; set; } = "";
    public string LieferLand { get; set; } = "";
    public bool AbweichendeLieferadresse { get; set; }

    public Zahlungsart Zahlungsart { get; set; }
    public decimal? Skonto { get; set; }

    public string Kontoinhaber { get; set; } = "";
    public string Iban { get; set; } = "";
    public string Bic { get; set; } = "";
    public string Bank { get; set; } = "";
    public DateOnly? Mandatsdatum { get; set; }
    public Mandatsart Mandatsart { get; set; }
    public string Mandatsreferenz { get; set; } = "";

    public bool KeineWerbung { get; set; }

    public string Notiz { get; set; } = "";

    public string WkInstallationsId { get; set; } = "";
    public string WkStatus { get; set; } = "";
    public string WkLizenzcode { get; set; } = "";
    public DateOnly? WkLizenzBis { get; set; }
    public string WkPlattform { get; set; } = "";
    public bool WkMac { get; set; }
    /// <summary>
    /// Local time taken when the object is constructed. Rows loaded by EF get the stored value
    /// instead.
    /// </summary>
    public DateTime AngelegtAm { get; set; } = DateTime.Now;
    public DateTime GeaendertAm { get; set; } = DateTime.Now;

    public bool Gesperrt { get; set; }
    /// <summary>
    /// Nullable, so a record need not stem from an import run.
    /// </summary>
    public int? ImportLaufId { get; set; }
    public ImportLauf? ImportLauf { get; set; }

    /// <summary>Wie wird der Name angezeigt: Firma vor Person.</summary>
    public string Anzeigename =>
        string.IsNullOrWhiteSpace(Firma) ? $"{Vorname} {Nachname}".Trim() : Firma;

    /// <summary>
    /// Die Rolle im Programm. Ein Name kann Kunde und Lieferant zugleich sein.
    /// </summary>
    public string Rolle =>
        IstKunde && IstLieferant ? "Kunde und Lieferant"
        : IstLieferant ? "Lieferant"
        : "Kunde";

    public List<Ansprechpartner> Ansprechpartner { get; set; } = new();
}

public class Ansprechpartner
{
    public int Id { get; set; }
    public int KundeId { get; set; }
    public string Name { get; set; } = "";
    public string Funktion { get; set; } = "";
    public string Telefon { get; set; } = "";
    public string Email { get; set; } = "";
}
