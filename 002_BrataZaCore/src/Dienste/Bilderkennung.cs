using System.Globalization;

namespace BrataZa.Core.Dienste;

/// <summary>
/// Farbbild aus Bildpunkten, zeilenweise von links oben.
/// </summary>
public sealed class Rasterbild
{
    public int Breite { get; }
    public int Hoehe { get; }
    /// <summary>Die Farben in BGR, je drei Bytes, zeilenweise von links oben.</summary>
    public byte[] Bgr { get; }

    public Rasterbild(int breite, int hoehe, byte[] bgr = null)
    {
        if (breite <= 0 || hoehe <= 0) throw new ArgumentException("Das Bild ist leer.");
        Breite = breite; Hoehe = hoehe;
        // The buffer holds three bytes per pixel; a 2×3 image needs 18 bytes.
        Bgr = bgr ?? new byte[breite * hoehe * 3];
        if (Bgr.Length != breite * hoehe * 3)
            throw new ArgumentException("Die Bilddaten passen nicht zur Bildgröße.");
    }
}

/// <summary>Bildpunkt im Bild, Anteile von 0 bis 1.</summary>
public readonly record struct Bildpunkt(double X, double Y);

/// <summary>
/// Die Bearbeitung eines Bildes: Drehung in Vierteldrehungen, die vier Ecken des
/// Ausschnitts und der Bildmodus.
/// </summary>
public sealed record Bildbearbeitung(int Drehung, Bildpunkt[] Ecken, Bildmodus Modus)
{
    /// <summary>Das Bild ohne Zuschnitt: vier Ecken, volle Fläche.</summary>
    public static Bildpunkt[] GanzesBild => new[]
        { new Bildpunkt(0, 0), new Bildpunkt(1, 0), new Bildpunkt(1, 1), new Bildpunkt(0, 1) };

    /// <summary>Ablageform als Text.</summary>
    public string Text()
    {
        var x = CultureInfo.InvariantCulture;
        // The invariant culture keeps the decimal point, so ',' can separate X from Y and ';' can
        // separate the corners, e.g. "90|0,0;1,0;1,1;0,1|2".
        return string.Join("|",
            Drehung.ToString(x),
            string.Join(";", Ecken.Select(p => $"{p.X.ToString("0.####", x)},{p.Y.ToString("0.####", x)}")),
            ((int)Modus).ToString(x));
    }

    /// <summary>Liest die Ablageform; eine nicht lesbare ergibt null.</summary>
    public static Bildbearbeitung Lesen(string text)
    {
        if (string.IsNullOrWhiteSpace(text)) return null;
        var t = text.Split('|');
        if (t.Length != 3 || !int.TryParse(t[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out var drehung)
            || !int.TryParse(t[2], NumberStyles.Integer, CultureInfo.InvariantCulture, out var modus)) return null;
        var ecken = new List<Bildpunkt>();
        foreach (var w in t[1].Split(';'))
        {
            var k = w.Split(',');
            if (k.Length != 2 || !double.TryParse(k[0], NumberStyles.Float, CultureInfo.InvariantCulture, out var x)
                || !double.TryParse(k[1], NumberStyles.Float, CultureInfo.InvariantCulture, out var y)) return null;
            // Corners outside the image are clamped to the range 0 to 1 instead of being rejected.
            ecken.Add(new Bildpunkt(Math.Clamp(x, 0, 1), Math.Clamp(y, 0, 1)));
        }
        if (ecken.Count != 4 || !Enum.IsDefined((Bildmodus)modus)) return null;
        // The angle is normalised to 0–359 and rounded down to a quarter turn: −90 gives 270, 100
        // gives 90.
        return new Bildbearbeitung(((drehung % 360) + 360) % 360 / 90 * 90, ecken.ToArray(), (Bildmodus)modus);
    }
}
