using BrataZa.Core.Modelle;

namespace BrataZa.Core.Import;

/// <summary>Ein Zielfeld der Kontakt- oder Artikeltabelle.</summary>
public record Feld(
    string Schluessel,
    string Anzeige,
    ImportZiel Ziel,
    string[] Synonyme
);
