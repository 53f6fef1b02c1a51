/*
 * Turns a file or image bytes into a square article photo. Both entry points pass the input
 * through BelegeingangBilder.Beleg. Quadrat then decodes that, crops the centre square, scales it
 * to at most Kante pixels and encodes it as JPEG.
 */
using System;
using SkiaSharp;

namespace BrataZa.Mac;

/// <summary>Artikel-Foto als quadratisches JPEG, mittig beschnitten und auf höchstens <see cref="Kante"/> Pixel verkleinert.</summary>
public static class ArtikelFotoMac
{
    public const int Kante = 591;

    public static byte[] AusDatei(string pfad) => Quadrat(BelegeingangBilder.Beleg(pfad));

    /// <summary>Wie <see cref="AusDatei"/>, aber aus den Bytes eines Bildes.</summary>
    public static byte[] AusDaten(byte[] daten) => Quadrat(BelegeingangBilder.Beleg(daten));

    public static byte[] Quadrat(byte[] jpeg)
    {
        using var quelle = SKBitmap.Decode(jpeg) ?? throw new System.NotSupportedException("Das Bild ließ sich nicht lesen.");
        // For a 1200×800 image, rand is 800 and seite is 591, so the 800×800 square from x=200 is
        // drawn at 591×591. A 400×300 image stays at 300, because the image is never enlarged.
        int rand = Math.Min(quelle.Width, quelle.Height);
        int seite = Math.Min(rand, Kante);
        using var leinwand = new SKBitmap(new SKImageInfo(seite, seite, SKColorType.Bgra8888, SKAlphaType.Premul));
        using (var kohle = new SKCanvas(leinwand))
        {
            kohle.Clear(SKColors.White); // weißer Hintergrund für durchsichtige Bereiche
            var quellrand = SKRect.Create((quelle.Width - rand) / 2f, (quelle.Height - rand) / 2f, rand, rand);
            using var pinsel = new SKPaint { FilterQuality = SKFilterQuality.High, IsAntialias = true };
            kohle.DrawBitmap(quelle, quellrand, new SKRect(0, 0, seite, seite), pinsel);
        }
        using var bild = SKImage.FromBitmap(leinwand);
        // Encodes at quality 88 on the 0–100 scale, and a null result from Encode becomes an
        // exception.
        using var jpg = bild.Encode(SKEncodedImageFormat.Jpeg, 88) ?? throw new InvalidOperationException("Das Foto ließ sich nicht speichern.");
        return jpg.ToArray();
    }
}
