namespace BrataZa.Core.Lizenz;

/// <summary>Der Inhalt einer Lizenz.</summary>
public record LizenzDaten(
    string InstallationsId,
    string Kundennummer,
    string Name,
    Edition Edition,
    DateOnly GueltigBis,
    DateOnly Ausgestellt,
    DateTime? Erstellt = null,
    bool Komplett = false)
{
    /// <summary>Ist die ganze Installation gesperrt?</summary>
  public bool Komplettsperre => Edition == Edition.Gesperrt && Komplett;

    /// <summary>Ist diese Lizenz älter als die Vergleichslizenz?
  /// Nach Tagen entscheidet die genaue Uhrzeit; fehlt sie,
  /// zählt nur der Tag.</summary>
  public bool AelterAls(LizenzDaten andere)
        => (Ausgestellt, Erstellt ?? DateTime.MinValue)
            .CompareTo((andere.Ausgestellt, andere.Erstellt ?? DateTime.MinValue)) < 0;

    /// <summary>Ist es eine bezahlte Edition?
  /// Testlizenzen und Sperren sind es nicht.</summary>
  public bool Bezahlt => Edition is Edition.Handwerk
        or Edition.Goldschmiede or Edition.Beta;

    /// <summary>
    /// The expiry day itself still counts as valid, so GueltigBis is inclusive.
    /// </summary>
    public bool Gueltig(DateOnly heute) => heute <= GueltigBis;

    /// <summary>
    /// A blocked licence reads differently depending on whether the whole installation is blocked
    /// or only payment is open.
    /// </summary>
    public string EditionText => Edition switch
    {
        Edition.Handwerk => "Handwerk",
        Edition.Goldschmiede => "Handwerk mit Goldschmiede-Funktionen",
        Edition.Beta => "Beta-Tester",
        Edition.Test => "Test",
        Edition.Gesperrt => Komplett ? "Installation gesperrt" : "Gesperrt (Zahlung offen)",
        _ => "Kostenlos",
    };
}
