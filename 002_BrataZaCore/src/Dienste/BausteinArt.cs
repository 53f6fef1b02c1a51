namespace BrataZa.Core.Dienste;

/// <summary>Die Art eines Bausteins im Aufbau einer Mail.</summary>
public enum BausteinArt
{
    Logo,
    Bild,
    Ueberschrift,
    Text,
    Knopf,
    Bilder,
    Kasten,
    Liste,

    /// <summary>
    /// These aliases share values with the eight main kinds, so the stored number always maps to a
    /// main kind.
    /// </summary>
    Logokopf = Logo,
    Kopfbild = Bild,
    Absatz = Text,
    Link = Knopf,
    Bilder2 = Bilder,
    ZweiSpalten = Bilder,
    Foto = Bilder,
    Anhang = Bilder,
    BildText = Kasten,
    BildMitText = Kasten,
    Zitat = Kasten,
    Aufzaehlpunkte = Liste,
    Aufzaehlung = Liste,
}
