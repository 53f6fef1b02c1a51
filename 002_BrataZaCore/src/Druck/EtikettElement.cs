/*
 * Describes positioned label drawing elements (text, image, frame, barcode), all sharing top-left
 * coordinates from a common base record, plus a monochrome bitmap whose dots sit in one flat
 * array.
 */
namespace BrataZa.Core.Druck;

/// <summary>
/// Ein Element auf der Zeichnung eines Etiketten-Layouts, mit Position von der linken oberen Ecke.
/// </summary>
public abstract record class EtikettElement(int X, int Y)
{
}

public record class EtikettText(int X, int Y, int Hoehe, int Breite, bool Gedreht, string Text, int BlockBreite = 0)
    : EtikettElement(X, Y)
{
}

public record class EtikettBild(int X, int Y, int B, int H, bool Gedreht, bool Links = false)
    : EtikettElement(X, Y)
{
}

public record class EtikettRahmen(int X, int Y, int B, int H, int Staerke)
    : EtikettElement(X, Y)
{
}

public record class EtikettStrichcode(int X, int Y, Monobild Bild, EtikettCode? Code = null, bool Gedreht = false)
    : EtikettElement(X, Y)
{
}


public class Monobild(int breite, int hoehe)
{
    public int Breite { get; } = breite;
    public int Hoehe { get; } = hoehe;
    /// <summary>
    /// Holds breite * hoehe dots, one per pixel, all initially false.
    /// </summary>
    public bool[] Punkte { get; } = new bool[breite * hoehe];

    public bool this[int x, int y]
    {
        // Dots are stored row by row: with width 10, point (3, 2) maps to index 2 * 10 + 3 = 23.
        get => Punkte[y * Breite + x];
        set => Punkte[y * Breite + x] = value;
    }
}
