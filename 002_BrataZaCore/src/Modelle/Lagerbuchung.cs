namespace BrataZa.Core.Modelle;

/// <summary>
/// Eine Buchung im Lager zu einem Artikel.
/// </summary>
public class Lagerbuchung
{
    public int Id { get; set; }
    public int ArtikelId { get; set; }
    public Artikel Artikel { get; set; } = null!;

    /// <summary>Die gebuchte Menge.</summary>
    public decimal Menge { get; set; }

    /// <summary>In welche Lagerart die Buchung eingeht.</summary>
    public Lagerart Art { get; set; }

    /// <summary>
    /// Datum and Zeitpunkt are set independently, so a booking can carry a date other than the
    /// moment it was recorded.
    /// </summary>
    public DateOnly Datum { get; set; } = DateOnly.FromDateTime(DateTime.Today);

    /// <summary>Der genaue Zeitpunkt der Buchung.</summary>
    public DateTime Zeitpunkt { get; set; } = DateTime.Now;

    /// <summary>z. B. „Verkauf 201/2026".</summary>
    public string Text { get; set; } = "";

    public int? BelegId { get; set; }
}
