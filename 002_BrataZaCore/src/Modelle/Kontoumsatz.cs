/*
 * Holds one imported bank transaction with its amount and counterparty details, a Status, and
 * optional links by id to an Eingangsbeleg or an Ankauf.
 */
namespace BrataZa.Core.Modelle;

public class Kontoumsatz
{
    public int Id { get; set; }
    public DateOnly Datum { get; set; }
    public string Name { get; set; } = "";          // Auftraggeber / Empfänger
    public string Verwendungszweck { get; set; } = "";
    public string Buchungstext { get; set; } = "";
    public string Iban { get; set; } = "";
    public decimal Betrag { get; set; }
    public string Hinweis { get; set; } = "";
    public string Schluessel { get; set; } = "";
    public Umsatzstatus Status { get; set; }
    /// <summary>
    /// Both links are nullable, so a transaction may be tied to neither record.
    /// </summary>
    public int? EingangsbelegId { get; set; }
    public int? AnkaufId { get; set; }
    public DateTime EingelesenAm { get; set; } = DateTime.Now;

    public bool VonHand { get; set; }
}
