namespace BrataZa.Core.Modelle;

/// <summary>
/// Dauerrechnung-Vorlage: erzeugt bis zu <see cref="AnzahlRechnungen"/> Rechnungen im eingestellten Intervall.
/// </summary>
public class Abo
{
    public int Id { get; set; }

    public int KundeId { get; set; }

    public Kunde Kunde { get; set; } = null!;

    public int VorlageBelegId { get; set; }

    /// <summary>
    /// Bezeichnung des Abos.
    /// </summary>
    public string Bezeichnung { get; set; } = "";

    /// <summary>
    /// Next date on which an invoice is due to be created from this plan.
    /// </summary>
    public DateOnly NaechsteRechnung { get; set; }

    /// <summary>
    /// Defaults to monthly billing.
    /// </summary>
    public int IntervallMonate { get; set; } = 1;
    public DateOnly? Ende { get; set; }
    public int AnzahlRechnungen { get; set; }
    public bool Aktiv { get; set; } = true;
    /// <summary>
    /// Local server time, not UTC.
    /// </summary>
    public DateTime AngelegtAm { get; set; } = DateTime.Now;
}
