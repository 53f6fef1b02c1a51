namespace BrataZa.Core.Druck;

using BrataZa.Core.Modelle;

/// <summary>Ein gedrucktes Feld mit Platzhalter-Schlüssel und Position.</summary>
public record EtikettFeld(string Schluessel, string Name, int X, int Y, int Hoehe, int Breite,
    int MaxBreite, string Praefix = "", bool Gedreht = false,
    string Beschriftung = "", int BeschriftungX = 0, int BeschriftungHoehe = 0);

/// <summary>Ein Barcode auf dem Etikett.</summary>
public record EtikettBarcodeFeld(int X, int Y, int B, int H, int TextY, int TextHoehe,
    bool Gedreht = false, (int X, int Y, int B, int H)? Breit = null, bool Links = false);

/// <summary>
/// Ein Etiketten-Layout — Felder, Logo, Barcode und Sicherheitslinien.
/// </summary>
public class EtikettLayout
{
    /// <summary>
    /// Required and init-only, so a layout's key and name cannot change after it is created.
    /// </summary>
    public required string Schluessel { get; init; }
    public required string Name { get; init; }
    public int Breite { get; init; }
    public int Hoehe { get; init; }

    public int HomeX { get; init; }
    public int HomeY { get; init; }

    /// <summary>
    /// The area uses the same (X, Y, B, H) order as Logo, LogoMitName, Firmenname and the name
    /// lines.
    /// </summary>
    public (int X, int Y, int B, int H) Flaeche { get; init; }
    /// <summary>
    /// Required and read-only after construction. Each field's Schluessel is its placeholder key,
    /// which can match the keys that Automatisch returns.
    /// </summary>
    public required IReadOnlyList<EtikettFeld> Felder { get; init; }

    /// <summary>Logo-Gruppe oben links.</summary>
    public (int X, int Y, int B, int H) Logo { get; init; }
    /// <summary>Logo-Gruppe oben links mit Firmenname.</summary>
    public (int X, int Y, int B, int H) LogoMitName { get; init; }
    public bool LogoGedreht { get; init; }
    /// <summary>Firmenname-Position.</summary>
    public (int X, int Y, int B, int H) Firmenname { get; init; }

    /// <summary>Namensblock-Zeilen, jede als (X, Y, B, H).</summary>
    public IReadOnlyList<(int X, int Y, int B, int H)> NamensZeilen { get; init; } = [];

    /// <summary>
    /// Null means the layout prints no barcode, so callers must check for null before placing one.
    /// </summary>
    public EtikettBarcodeFeld? Barcode { get; init; }

    /// <summary>
    /// Null is allowed here and is a separate state from an empty string.
    /// </summary>
    public string? LogoWie { get; init; }
    public bool OhneFirmenname { get; init; }

    /// <summary>Automatische Werte je Artikel.</summary>
    public required Func<Artikel, EtikettKontext, Dictionary<string, string>> Automatisch { get; init; }

    /// <summary>Sicherheitslinien.</summary>
    public IReadOnlyList<int> Linien { get; init; } = [];

    /// <summary>Hinweis-Text auf dem Etikett.</summary>
    public string Hinweis { get; init; } = "";
}

/// <summary>Kontext für die automatischen Etiketten-Werte.</summary>
public record EtikettKontext(Einstellungen Einstellungen, string Lieferant, bool Endkunde);
