using System.ComponentModel.DataAnnotations.Schema;
using System.IO;

namespace BrataZa.Core.Modelle;

/// <summary>
/// Ein Dokument zu einem Kunden – Ausweiskopie, Vollmacht o.Ä.
/// </summary>
public class KundenDokument
{
    public int Id { get; set; }
    public int KundeId { get; set; }
    public Kunde Kunde { get; set; } = null!;

    public string Titel { get; set; } = "";

    /// <summary>Dateipfad relativ zur Kundenablage.</summary>
    public string Datei { get; set; } = "";
    public DateOnly? GueltigBis { get; set; }

    /// <summary>Für das Raster, das mit einer <c>DateTime</c> rechnet.</summary>
    [NotMapped]
    public DateTime? GueltigBisDatum
    {
        // A null expiry stays null. A date is returned at midnight.
        get => GueltigBis?.ToDateTime(TimeOnly.MinValue);
        // Only the date part of the value is kept. Null clears GueltigBis.
        set => GueltigBis = value is { } d ? DateOnly.FromDateTime(d) : null;
    }

    /// <summary>Die Endung des Dateinamens in Großbuchstaben.</summary>
    [NotMapped] public string Endung =>
        Path.GetExtension(Datei).TrimStart('.').ToUpperInvariant();
    /// <summary>
    /// Always day, month and four-digit year separated by dots. The time of day is dropped.
    /// </summary>
    [NotMapped] public string Hinzugefuegt => HinzugefuegtAm.ToString("dd.MM.yyyy");
    public DateTime HinzugefuegtAm { get; set; } = DateTime.Now;
}
