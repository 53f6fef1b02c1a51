using BrataZa.Core.Modelle;

namespace BrataZa.Core.Dienste;

/// <summary>Eine fällige Lastschrift zu einem Beleg, gegebenenfalls für eine einzelne Rate.</summary>
public record Lastschrift(Beleg Beleg, Kunde Kunde, decimal Betrag, DateOnly Faelligkeit,
    string Sequenz, List<string> Fehler, int Rate = 0)
{
    /// <summary>
    /// Rate 0 means the whole document; otherwise e.g. "R-17, Rate 2/6".
    /// </summary>
    public string Bezeichnung => Rate != 0 ? $"{Beleg.Nummer}, Rate {Rate}/{Beleg.RatenAnzahl}" : Beleg.Nummer;
    public bool Bereit => Fehler.Count == 0;
    /// <summary>
    /// Null-conditional although Kunde is non-nullable; a null customer yields false.
    /// </summary>
    public bool Firmenlastschrift => Kunde?.Mandatsart == Mandatsart.Firmen;
}
