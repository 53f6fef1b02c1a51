/*
 * Beleg holds one document's header data, a per-document copy of the customer's master data,
 * payment and tax settings, line items, stored totals and id links to related documents. Computed
 * properties derive the due date, instalment status, imported status, invoice kind and editability
 * from these fields. The totals are plain stored values that nothing here recalculates from
 * Positionen.
 */
namespace BrataZa.Core.Modelle;

/// <summary>
/// Ein Beleg mit Kopfdaten, Positionen und Summen.
/// </summary>
public class Beleg
{
    public int Id { get; set; }
    public Belegart Art { get; set; }

    public string Nummer { get; set; } = "";
    public Belegstatus Status { get; set; }
    /// <summary>
    /// Defaults to the local machine's date at construction, as AngelegtAm and GeaendertAm default
    /// to the local time.
    /// </summary>
    public DateOnly Datum { get; set; } = DateOnly.FromDateTime(DateTime.Today);
    public DateOnly? LeistungVon { get; set; }
    public DateOnly? LeistungBis { get; set; }
    public DateOnly? GueltigBis { get; set; }

    public int? KundeId { get; set; }
    public Kunde? Kunde { get; set; }

    /// <summary>Stammdatenkopie, am Beleg abweichbar.</summary>
    public string Kundennummer { get; set; } = "";
    public string Kundenname { get; set; } = "";
    public string Anschrift { get; set; } = "";
    public string Lieferanschrift { get; set; } = "";
    public string KundeUstIdNr { get; set; } = "";
    public string Briefanrede { get; set; } = "";
    public Kundentyp Kundentyp { get; set; }
    public bool Duzen { get; set; }

    public string Betreff { get; set; } = "";
    public string Kopftext { get; set; } = "";
    public string Fusstext { get; set; } = "";

    public Zahlungsart Zahlungsart { get; set; }
    public int ZahlungszielTage { get; set; } = 14;
    public decimal? Skonto { get; set; }
    public int SkontoTage { get; set; } = 7;
    public int RatenAnzahl { get; set; }
    public DateOnly? RatenBeginn { get; set; }
    public decimal RatenZins { get; set; }
    public Steuerfall Steuerfall { get; set; }

    public bool Bruttopreise { get; set; }

    public bool FotosDrucken { get; set; }
    public int FotoGroesseMm { get; set; } = 30;
    public string Kategorie { get; set; } = "";

    public decimal Rabatt { get; set; }
    public decimal SummeNetto { get; set; }
    public decimal SummeMwSt { get; set; }
    public decimal SummeBrutto { get; set; }

    public int? VorgaengerId { get; set; }
    public int? BezugId { get; set; }
    public int? StornoId { get; set; }
    public int? KalkulationId { get; set; }
    public List<Belegposition> Positionen { get; set; } = new();

    public int? SammelrechnungId { get; set; }

    public DateTime? FestgeschriebenAm { get; set; }

    public DateTime? WareneingangAm { get; set; }

    public DateOnly? BezahltAm { get; set; }
    public int Mahnstufe { get; set; }
    public DateOnly? LetzteMahnungAm { get; set; }
    public int? ImportLaufId { get; set; }

    public DateTime AngelegtAm { get; set; } = DateTime.Now;
    public DateTime GeaendertAm { get; set; } = DateTime.Now;

    /// <summary>
    /// Computed on each read, so changing Datum or ZahlungszielTage moves it. With the default of
    /// 14 days, a Beleg dated the 1st of a month falls due on the 15th.
    /// </summary>
    public DateOnly Faellig => Datum.AddDays(ZahlungszielTage);
    /// <summary>
    /// Only a Rechnung counts as paid in instalments. A Stornorechnung with RatenAnzahl above zero
    /// does not.
    /// </summary>
    public bool MitRaten => Art == Belegart.Rechnung && RatenAnzahl > 0;
    /// <summary>
    /// Any non-null ImportLaufId, whatever its value, marks the Beleg as imported.
    /// </summary>
    public bool IstAltbeleg => ImportLaufId != null;
    /// <summary>
    /// Covers both Rechnung and Stornorechnung, unlike MitRaten, which counts only Rechnung.
    /// </summary>
    public bool IstRechnungsart => Art is Belegart.Rechnung or Belegart.Stornorechnung;

    /// <summary>
    /// Only Entwurf counts as changeable. Every other Status makes this false.
    /// </summary>
    public bool Aenderbar => Status == Belegstatus.Entwurf;
}
