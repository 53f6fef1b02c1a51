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

    Logokopf = Logo,
    Fuss = Logo,
    Kopfbild = Bild,
    ImLayout = Bild,
    Ueber = Ueberschrift,
    Absatz = Text,
    Link = Knopf,
    Spalten = Knopf,
    Bilder2 = Bilder,
    ZweiSpalten = Bilder,
    Zeile = Bilder,
    Foto = Bilder,
    Anhang = Bilder,
    BildText = Kasten,
    BildMitText = Kasten,
    Zitat = Kasten,
    Trenner = Kasten,
    Aufzaehlpunkte = Liste,
    Aufzaehlung = Liste,
    Freiraum = Liste,
}
