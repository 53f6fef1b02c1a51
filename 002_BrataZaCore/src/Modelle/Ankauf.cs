namespace BrataZa.Core.Modelle;

/// <summary>Stand eines Ankaufs: erst ein Angebot, dann die endgültige Gutschrift.</summary>
public enum AnkaufStatus
{
    Vorlaeufig,
    Endgueltig,
    Storniert,
    /// <summary>
    /// These aliases share values with the three states, so comparisons cannot tell Entwurf,
    /// OffenesAngebot and Vorlaeufig apart.
    /// </summary>
    Entwurf = Vorlaeufig,
    OffenesAngebot = Vorlaeufig,
    Festgeschrieben = Endgueltig,
    Bestaetigt = Endgueltig,
    Gutschrift = Endgueltig
}

public enum AnkaufAuszahlung
{
    Bar,
    Ueberweisung,
    /// <summary>
    /// This alias has the same value as Bar.
    /// </summary>
    Barauszahlung = Bar
}

/// <summary>Ankauf von Edelmetall: Angebot und Gutschrift an den Verkäufer.</summary>
public class Ankauf
{
    public int Id { get; set; }
    public string Nummer { get; set; } = "";
    /// <summary>
    /// Defaults to the local date when the object is created.
    /// </summary>
    public DateOnly Datum { get; set; } = DateOnly.FromDateTime(DateTime.Today);
    public AnkaufStatus Status { get; set; }

    public int? KundeId { get; set; }
    public Kunde? Kunde { get; set; }
    public string Kundennummer { get; set; } = "";
    public string Name { get; set; } = "";
    public string Anschrift { get; set; } = "";
    public bool Unternehmer { get; set; }
    public string SteuerNrVerkaeufer { get; set; } = "";
    public string Ausweis { get; set; } = "";

    public decimal KursGold { get; set; }
    public decimal KursSilber { get; set; }
    public decimal KursPlatin { get; set; }
    public decimal KursPalladium { get; set; }
    public DateTime? KurseStand { get; set; }
    public decimal Abzug { get; set; }

    public decimal? AnalyseGold { get; set; }
    public decimal? AnalyseSilber { get; set; }
    public decimal? AnalysePlatin { get; set; }
    public decimal? AnalysePalladium { get; set; }
    public string AnalyseHinweis { get; set; } = "";

    public AnkaufAuszahlung Auszahlung { get; set; }
    public string Iban { get; set; } = "";
    public string Kontoinhaber { get; set; } = "";
    public string Bemerkung { get; set; } = "";

    public string GutschriftNummer { get; set; } = "";
    public DateOnly? GutschriftDatum { get; set; }
    public decimal Betrag { get; set; }
    public DateTime? FestgeschriebenAm { get; set; }
    public DateTime? StorniertAm { get; set; }
    public string StornoGrund { get; set; } = "";

    /// <summary>
    /// Initialised to local time when the object is created.
    /// </summary>
    public DateTime GeaendertAm { get; set; } = DateTime.Now;

    public List<AnkaufPosten> Posten { get; set; } = new();

    /// <summary>
    /// Also true for Storniert, so a cancelled purchase counts as a credit note.
    /// </summary>
    public bool IstGutschrift => Status != AnkaufStatus.Vorlaeufig;
}

public class AnkaufPosten
{
    public int Id { get; set; }
    public int AnkaufId { get; set; }
    public int Reihenfolge { get; set; }
    public string Metall { get; set; } = "";
    public int Promille { get; set; }
    public decimal Gewicht { get; set; }
    public string Beschreibung { get; set; } = "";
}
