/*
 * Log records for bulk operations: import runs, percentage price adjustments and SEPA runs.
 * PreisAnpassung and SepaLauf are headers with a list of posten; each posten links back by the
 * header's id. ImportLauf has no list; instead, Artikel and Kunde refer to it by ImportLaufId.
 */
using System.ComponentModel.DataAnnotations.Schema;

namespace BrataZa.Core.Modelle;

public class ImportLauf
{
    public int Id { get; set; }
    public DateTime Zeitpunkt { get; set; } = DateTime.Now;
    public ImportZiel Ziel { get; set; }
    public string Dateiname { get; set; } = "";
    public string Quelle { get; set; } = "";
    public int Neu { get; set; }
    public int Aktualisiert { get; set; }
    public int Uebersprungen { get; set; }
    public string Protokoll { get; set; } = "";
    public bool RueckgaengigGemacht { get; set; }

    /// <summary>
    /// Marked NotMapped, so it is left out of the database mapping and exists only on the object in
    /// memory.
    /// </summary>
    [NotMapped] public bool LagerEingeschaltet { get; set; }
    /// <summary>
    /// Kept as text; this class does not read or parse it.
    /// </summary>
    public string VorherJson { get; set; } = "";
}

public class PreisAnpassung
{
    public int Id { get; set; }
    public DateTime Zeitpunkt { get; set; } = DateTime.Now;
    public string Bereich { get; set; } = "";
    public decimal Prozent { get; set; }
    public bool Zurueckgenommen { get; set; }
    public List<PreisAnpassungPosten> Posten { get; set; } = new();
}

public class PreisAnpassungPosten
{
    public int Id { get; set; }
    public int PreisAnpassungId { get; set; }
    public int ArtikelId { get; set; }
    /// <summary>
    /// Stores, for one ArtikelId, the price before and after the percentage applied by the header.
    /// </summary>
    public decimal PreisVorher { get; set; }
    public decimal PreisNachher { get; set; }
    public bool OhneMetall { get; set; }
}

public class SepaLauf
{
    public int Id { get; set; }
    public DateTime Zeitpunkt { get; set; } = DateTime.Now;
    public string NachrichtId { get; set; } = "";
    public string Dateiname { get; set; } = "";
    public int Anzahl { get; set; }
    /// <summary>
    /// Stored fields, not computed from Posten, so they must be set together with the list to stay
    /// in step.
    /// </summary>
    public decimal Summe { get; set; }
    public List<SepaLaufPosten> Posten { get; set; } = new();
}

public class SepaLaufPosten
{
    public int Id { get; set; }
    public int SepaLaufId { get; set; }
    public int BelegId { get; set; }
    public int Rate { get; set; }
    public int? KundeId { get; set; }
    public string Mandatsreferenz { get; set; } = "";
    /// <summary>
    /// The sequence is a free string, and Faelligkeit is a DateOnly without time.
    /// </summary>
    public string Sequenz { get; set; } = "";
    public DateOnly Faelligkeit { get; set; }
    public decimal Betrag { get; set; }
}
