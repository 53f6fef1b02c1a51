using System.Text.Json.Serialization;
using BrataZa.Core.Modelle;
using WKb = BrataZa.Core.Modelle;

namespace BrataZa.Core.Dienste;

/// <summary>
/// Ein Baustein im Aufbau einer Mail. Welche Felder ein Baustein nutzt, haengt von
/// seiner Art ab.
/// </summary>
public class MailBaustein
{
    /// <summary>
    /// The kind decides which of the remaining fields are used; the others keep their defaults.
    /// </summary>
    public BausteinArt Art { get; set; }

    /// <summary>
    /// For a list, every line of the text is its own bullet point, so the starter text makes three
    /// points.
    /// </summary>
    public string Text { get; set; } = "";
    /// <summary>Kasten: die Schaltfläche unter dem Text.</summary>
    public string KnopfText { get; set; } = "";
    /// <summary>Kasten und große Bilder: wohin der Klick geht.</summary>
    public string Link { get; set; } = "";
    /// <summary>Kasten und großes Bild: das eine Bild. Bilder nebeneinander: alle Bilder.</summary>
    public List<MailBild> Bilder { get; set; } = [];

    /// <summary>
    /// Each kind starts with sample content: a single-image kind gets one empty image, "images side
    /// by side" gets four, and Logo and Text get no content.
    /// </summary>
    public static MailBaustein Neu(BausteinArt art) => art switch
    {
        BausteinArt.Bild => new() { Art = art, Bilder = [new MailBild()] },
        BausteinArt.Bilder => new() { Art = art, Bilder = [new(), new(), new(), new()] },
        BausteinArt.Kasten => new()
        {
            Art = art,
            Bilder = [new MailBild()],
            Text = "Ihr Text im Kasten",
            KnopfText = "Mehr erfahren",
        },
        BausteinArt.Ueberschrift => new() { Art = art, Text = "Ihre Überschrift" },
        BausteinArt.Knopf => new() { Art = art, Text = "Mehr erfahren" },
        BausteinArt.Liste => new() { Art = art, Text = "Erster Punkt\nZweiter Punkt\nDritter Punkt" },
        _ => new() { Art = art },
    };

    /// <summary>Der Anzeigename einer Bausteinart.</summary>
    public static string Bezeichnung(BausteinArt art) => art switch
    {
        BausteinArt.Logo => "Logo",
        BausteinArt.Bild => "Großes Bild",
        BausteinArt.Ueberschrift => "Überschrift",
        BausteinArt.Text => "Text",
        BausteinArt.Knopf => "Knopf mit Link",
        BausteinArt.Bilder => "Bilder nebeneinander",
        BausteinArt.Kasten => "Kasten",
        BausteinArt.Liste => "Stichpunkte",
        _ => art.ToString(),
    };
}
