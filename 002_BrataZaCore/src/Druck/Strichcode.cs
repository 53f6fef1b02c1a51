using BrataZa.Core.Modelle;
using ZXing;
using ZXing.Common;
using Datamatrix = ZXing.Datamatrix;
using OneD = ZXing.OneD;

namespace BrataZa.Core.Druck;

/// <summary>
/// Was auf den Etiketten als Code steht: der Inhalt und die Art des Codes.
///
/// Drei Arten. Code 128 ist der Standard und trägt die Artikelnummer.
/// EAN-13 nimmt die EAN des Artikels; hat er keine gültige, werden die
/// Ziffern der Artikelnummer mit 20 vorn auf zwölf Stellen aufgefüllt und
/// um die Prüfziffer auf 13 verlängert. DataMatrix ist der 2D-Code, braucht
/// aber einen 2D-Scanner.
/// </summary>
public record EtikettCode(string Inhalt, string Art);

public static class Strichcode
{
    public const string Code128 = "code128";
    public const string Ean13 = "ean13";
    public const string DataMatrix = "datamatrix";
    public const int Modul = 2;
    public const int Ruhezone = 10;

    /// <summary>
    /// The empty kind means "no barcode". Fuer returns neither a code nor an error for it.
    /// </summary>
    public static IReadOnlyList<(string Art, string Worte)> Arten { get; } =
    [
        (Code128, "Code 128 mit der Artikelnummer (empfohlen)"),
        (Ean13, "EAN-13 (EAN des Artikels oder Hausnummer 20…)"),
        (DataMatrix, "DataMatrix (2D-Code, braucht 2D-Scanner)"),
        ("", "kein Barcode"),
    ];

    /// <summary>
    /// Der Code für den Artikel — oder der Grund, warum keiner da ist:
    /// Artikelnummer, EAN oder Hausnummer 20…, ein 2D-Code (DataMatrix),
    /// oder am Ende einfach nichts.
    /// </summary>
    public static (EtikettCode Code, string Fehler) Fuer(Artikel a, string art)
    {
        // With no barcode wanted, both parts are null. Callers must treat a null error as "nothing
        // to report", not as success with a code.
        if (art == "")
        {
            return (null!, null!);
        }
        var nummer = a.Artikelnummer.Trim();
        if (art == Ean13)
        {
            var ean = a.Ean.Trim();
            if (EanGueltig(ean))
            {
                return (new EtikettCode(ean, Ean13), null!);
            }
            if (nummer == "")
            {
                return (null!, "Der Barcode kommt, sobald der Artikel eine Artikelnummer hat.");
            }
            // Ruhezone doubles as the 10-digit limit here: the prefix 20 plus ten padded digits
            // gives the twelve digits before the check digit.
            if (!nummer.All(char.IsAsciiDigit) || nummer.Length > Ruhezone)
            {
                return (null!, "Für EAN-13 braucht der Artikel eine EAN oder eine Artikelnummer aus höchstens 10 Ziffern.");
            }
            // For example, number 12345 becomes "200000012345". Its check digit is 5, giving
            // "2000000123455".
            string zwoelf = "20" + nummer.PadLeft(Ruhezone, '0');
            char pruefziffer = Pruefziffer(zwoelf);
            return (new EtikettCode(string.Concat(zwoelf.AsSpan(), new ReadOnlySpan<char>(in pruefziffer)), Ean13), null!);
        }
        if (nummer == "")
        {
            return (null!, "Der Barcode kommt, sobald der Artikel eine Artikelnummer hat.");
        }
        // Code 128 here accepts only printable ASCII, 0x20 to 0x7E. DataMatrix skips this check
        // and gets the trimmed number as is.
        if (art == Code128 && nummer.Any(c => c < 0x20 || c > 0x7e))
        {
            return (null!, "Die Artikelnummer enthält Zeichen, die Code 128 nicht kann (z. B. Umlaute).");
        }
        // Any kind other than ean13 or datamatrix ends up as Code 128.
        return (new EtikettCode(nummer, art == DataMatrix ? DataMatrix : Code128), null!);
    }

    /// <summary>
    /// Ob die Nummer eine gültige EAN-13 ist: 13 Ziffern mit stimmender
    /// Prüfziffer.
    /// </summary>
    public static bool EanGueltig(string ean)
    {
        // The length and digit tests run first, so ean[..12] and ean[12] are only reached for 13
        // ASCII digits.
        return ean.Length == 13 && ean.All(char.IsAsciiDigit)
            && Pruefziffer(ean[..12]) == ean[12];
    }

    /// <summary>
    /// Die Prüfziffer hinter den zwölf Ziffern: die Quersumme, abwechselnd
    /// mal 1 und mal 3 gewichtet, bis zur nächsten glatten Zehn aufgefüllt.
    /// </summary>
    public static char Pruefziffer(string zwoelf)
    {
        int summe = 0;
        for (int i = 0; i < zwoelf.Length; i++)
        {
            // Even positions (0-based) weigh 1, odd ones weigh 3. For "200000012345" the sum is
            // 2+3+2+9+4+15 = 35.
            summe += (zwoelf[i] - '0') * (i % 2 == 0 ? 1 : 3);
        }
        // (10 - 35 % 10) % 10 = 5. The outer modulo turns a sum already ending in 0 into check
        // digit 0 rather than 10.
        return (char)('0' + (Ruhezone - summe % Ruhezone) % Ruhezone);
    }

    /// <summary>
    /// Wieviele Pixel breit der Code ist: DataMatrix als gestrecktes Bild
    /// plus vier Pixel, der Balkencode zu zwei Pixeln je Modul samt zehn
    /// Modulen Ruhezone auf jeder Seite.
    /// </summary>
    public static int Platzbedarf(EtikettCode code, int hoehe)
    {
        if (code.Art == DataMatrix)
        {
            Monobild? bild = Bild(code, hoehe);
            // int.MaxValue marks a code that cannot be drawn, so any width comparison treats it as
            // never fitting.
            return bild is null ? int.MaxValue : bild.Breite + 4;
        }
        var reihe = Matrix(code);
        // With no margin from ZXing, ten modules of quiet zone are added per side at two pixels
        // each. For an EAN-13 of 95 modules: (95 + 20) * 2 = 230 pixels.
        return reihe is null ? int.MaxValue : (reihe.Width + 20) * 2;
    }

    /// <summary>
    /// Die Pixel des Codes: der Balkencode als Streifen über die ganze Höhe,
    /// zwei Pixel je Modul; der DataMatrix-Code ganzzahlig gestreckt,
    /// höchstens sechs- und mindestens dreifach, sonst null. Nichts um den
    /// Code herum.
    /// </summary>
    public static Monobild? Bild(EtikettCode code, int hoehe)
    {
        var m = Matrix(code);
        if (m is null)
        {
            return null;
        }
        if (code.Art == DataMatrix)
        {
            // Only whole-number scaling keeps the modules square. For example, height 60 and 14
            // modules gives 60 / 14 = 4, so 56 × 56 pixels.
            int streckung = Math.Min(hoehe / m.Height, 6);
            // Below threefold, the code is given up rather than drawn too small to scan.
            if (streckung < 3)
            {
                return null;
            }
            var streng = new Monobild(m.Width * streckung, m.Height * streckung);
            for (int y = 0; y < streng.Hoehe; y++)
            {
                for (int x = 0; x < streng.Breite; x++)
                {
                    streng[x, y] = m[x / streckung, y / streckung];
                }
            }
            return streng;
        }
        var bild = new Monobild(m.Width * 2, hoehe);
        for (int x = 0; x < bild.Breite; x++)
        {
            // A 1D code has identical rows, so only row 0 is read and each module fills two pixel
            // columns.
            if (m[x / 2, 0])
            {
                for (int y = 0; y < hoehe; y++)
                {
                    bild[x, y] = true;
                }
            }
        }
        return bild;
    }

    /// <summary>
    /// Die Kantenlänge der DataMatrix in Modulen; für die anderen Arten null.
    /// </summary>
    public static int? MatrixGroesse(EtikettCode code)
    {
        // Matrix is square because of FORCE_SQUARE, so the width alone gives the edge length.
        return code.Art == DataMatrix ? Matrix(code)?.Width : null;
    }

    private static BitMatrix? Matrix(EtikettCode code)
    {
        // A margin of 0 keeps ZXing from adding its own quiet zone, which Platzbedarf and the
        // label layout add themselves.
        var optionen = new Dictionary<EncodeHintType, object> { { EncodeHintType.MARGIN, 0 } };
        try
        {
            return code.Art switch
            {
                Ean13 => new OneD.EAN13Writer().encode(code.Inhalt, BarcodeFormat.EAN_13, 1, 1, optionen),
                DataMatrix => OhneRand(new Datamatrix.DataMatrixWriter().encode(code.Inhalt, BarcodeFormat.DATA_MATRIX, 1, 1,
                    new Dictionary<EncodeHintType, object> { { EncodeHintType.DATA_MATRIX_SHAPE, Datamatrix.Encoder.SymbolShapeHint.FORCE_SQUARE } })),
                _ => new OneD.Code128Writer().encode(code.Inhalt, BarcodeFormat.CODE_128, 1, 1, optionen),
            };
        }
        catch (ArgumentException)
        {
            // Content the writer rejects comes back as null, which Bild and Platzbedarf turn into
            // "no image" or "never fits".
            return null;
        }
    }

    /// <summary>Die Matrix auf das Rechteck beschnitten, das die schwarzen
    /// Module umschließt.</summary>
    private static BitMatrix OhneRand(BitMatrix m)
    {
        int[] rand = m.getEnclosingRectangle();
        // The rectangle is returned as left, top, width, height. If it already covers the whole
        // matrix, no copy is made.
        if (rand is null || (rand[0] == 0 && rand[1] == 0 && rand[2] == m.Width && rand[3] == m.Height))
        {
            return m;
        }
        var schlank = new BitMatrix(rand[2], rand[3]);
        for (int y = 0; y < rand[3]; y++)
        {
            for (int x = 0; x < rand[2]; x++)
            {
                if (m[rand[0] + x, rand[1] + y])
                {
                    schlank[x, y] = true;
                }
            }
        }
        return schlank;
    }
}
