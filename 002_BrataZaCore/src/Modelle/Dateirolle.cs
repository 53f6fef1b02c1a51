namespace BrataZa.Core.Modelle;

/// <summary>Wozu eine Datei an einem Eingangsbeleg gehört.</summary>
public enum Dateirolle
{
    Original,
    Foto,
    Anhang,

    /// <summary>
    /// These aliases share the base values, so each one is equal to one of the three roles.
    /// </summary>
    Scan = Original,
    Kontoauszug = Original,
    Beleg = Foto,
    Anlage = Anhang,
    Ausdruck = Anhang,
    Ergaenzung = Anhang,
}
