/*
 * Turns an image file into encoded bytes for a mailing block, and turns such bytes back into an
 * Avalonia bitmap for display. Laden reads the file through Lesen, which decodes it to
 * premultiplied RGBA and rotates it according to the orientation stored in the file. A Foto block
 * is then cropped to a centred square of at most 591 pixels and saved as JPEG at quality 88. Any
 * other block is shrunk to at most 1200 pixels wide for a Kopfbild, or 600 otherwise, and saved as
 * PNG when the source file ends in .png, or as JPEG at quality 85 otherwise. Kodieren draws the
 * chosen source area into a target bitmap of the requested size and encodes it.
 */
using Avalonia.Media.Imaging;
using SkiaSharp;
using BrataZa.Core.Dienste;

namespace BrataZa.Mac;

/// <summary>
/// Bereitet Bilder für die Bausteine eines Mailings auf: richtig gedreht, passend
/// zugeschnitten oder verkleinert und als JPEG bzw. PNG gespeichert.
/// </summary>
public static class MailingBilder
{
    private const int FotoKante = 591;

    public static byte[] Laden(string pfad, BausteinArt art)
    {
        using var bild = Lesen(pfad);
        if (art == BausteinArt.Foto)
        {
            // Fotos werden mittig quadratisch zugeschnitten.
            var kante = Math.Min(bild.Width, bild.Height);
            // For example, a 4000×3000 photo gives kante 3000, links 500 and oben 0, and the
            // square is then reduced to 591×591.
            var links = (bild.Width - kante) / 2;
            var oben = (bild.Height - kante) / 2;
            var quelle = new SKRectI(links, oben, links + kante, oben + kante);
            // Math.Min keeps smaller squares at their own size, so they are never enlarged.
            var zielKante = Math.Min(kante, FotoKante);
            return Kodieren(bild, quelle, zielKante, zielKante, false, 88);
        }

        var maxBreite = art == BausteinArt.Kopfbild ? 1200 : 600;
        // The factor is capped at 1, so images are only shrunk. For example, a 2400×1600 image in
        // a block that is not a Kopfbild gives 600/2400 = 0.25, which yields 600×400.
        var faktor = Math.Min(1d, (double)maxBreite / bild.Width);
        // Math.Max(1, …) stops a very thin image from rounding to a zero-pixel side.
        var breite = Math.Max(1, (int)Math.Round(bild.Width * faktor));
        var hoehe = Math.Max(1, (int)Math.Round(bild.Height * faktor));
        var png = Path.GetExtension(pfad).Equals(".png", StringComparison.OrdinalIgnoreCase);
        return Kodieren(bild, new SKRectI(0, 0, bild.Width, bild.Height), breite, hoehe, png, 85);
    }

    private static SKBitmap Lesen(string pfad)
    {
        using var codec = SKCodec.Create(pfad) ?? throw new InvalidOperationException("Dieses Bild lässt sich nicht lesen.");
        var info = new SKImageInfo(codec.Info.Width, codec.Info.Height, SKColorType.Rgba8888, SKAlphaType.Premul);
        var bild = new SKBitmap(info);
        var ergebnis = codec.GetPixels(info, bild.GetPixels());
        // IncompleteInput is accepted, so a truncated file still yields whatever part of the image
        // could be decoded.
        if (ergebnis != SKCodecResult.Success && ergebnis != SKCodecResult.IncompleteInput)
        {
            bild.Dispose();
            throw new InvalidOperationException("Dieses Bild lässt sich nicht lesen.");
        }

        // Die Ausrichtung aus den Bilddaten (z. B. vom Handy) wird gleich eingerechnet.
        var winkel = codec.EncodedOrigin switch
        {
            SKEncodedOrigin.BottomRight => 180,
            SKEncodedOrigin.RightTop => 90,
            SKEncodedOrigin.LeftBottom => 270,
            _ => 0,
        };
        if (winkel == 0)
        {
            return bild;
        }

        // At 90 or 270 degrees, width and height swap: a 4000×3000 source becomes a 3000×4000
        // target. At 180 degrees they stay the same.
        var breite = winkel == 180 ? bild.Width : bild.Height;
        var hoehe = winkel == 180 ? bild.Height : bild.Width;
        var gedreht = new SKBitmap(new SKImageInfo(breite, hoehe, SKColorType.Rgba8888, SKAlphaType.Premul));
        using (var leinwand = new SKCanvas(gedreht))
        {
            // The canvas rotates about the target centre, and the source is then shifted back by
            // half its own size, so its centre lands on the target centre.
            leinwand.Translate(breite / 2f, hoehe / 2f);
            leinwand.RotateDegrees(winkel);
            leinwand.Translate(-bild.Width / 2f, -bild.Height / 2f);
            leinwand.DrawBitmap(bild, 0f, 0f, null);
        }
        // The unrotated bitmap is freed here, and the caller owns the returned one; Laden disposes
        // it with using.
        bild.Dispose();
        return gedreht;
    }

    private static byte[] Kodieren(SKBitmap bild, SKRectI quelle, int breite, int hoehe, bool png, int qualitaet)
    {
        using var ziel = new SKBitmap(new SKImageInfo(breite, hoehe, SKColorType.Rgba8888, SKAlphaType.Premul));
        using (var leinwand = new SKCanvas(ziel))
        {
            // The white fill means transparent source areas come out white in a JPEG, while a PNG
            // keeps them transparent.
            leinwand.Clear(png ? SKColors.Transparent : SKColors.White);
            using var farbe = new SKPaint
            {
                FilterQuality = SKFilterQuality.High,
                IsAntialias = true,
            };
            // Drawing the source rectangle into the target rectangle crops and scales in a single
            // step.
            leinwand.DrawBitmap(bild, quelle, new SKRect(0f, 0f, breite, hoehe), farbe);
        }

        using var abbild = SKImage.FromBitmap(ziel);
        using var daten = abbild.Encode(png ? SKEncodedImageFormat.Png : SKEncodedImageFormat.Jpeg, qualitaet);
        return daten.ToArray();
    }

    public static Bitmap? Anzeige(byte[]? daten)
    {
        if (daten == null || daten.Length <= 0)
        {
            return null;
        }
        try
        {
            // Any failure to decode the bytes gives null, just as empty or missing data does.
            return new Bitmap(new MemoryStream(daten));
        }
        catch (Exception)
        {
            return null;
        }
    }
}
