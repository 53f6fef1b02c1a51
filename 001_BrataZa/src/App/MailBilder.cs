using System;
using System.IO;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using BrataZa.Core.Dienste;

namespace BrataZa.App;

/// <summary>
/// Bilder für die Unterschrift und den Mailtext als JPEG- oder PNG-Daten: auf die Kante verkleinert und entdreht,
/// damit die Mail sie nicht übergroß und verkehrt herum zeigt.
/// </summary>
public static class MailBilder
{
    public static byte[] Laden(string pfad, BausteinArt art)
    {
        if (art == BausteinArt.Anhang) return Fotos.Verkleinern(pfad);
        // Nichts wird hier beschnitten, nur verkleinert.
        var kante = art == BausteinArt.Foto ? 1200 : 600;
        using var strom = File.OpenRead(pfad);
        var frame = BitmapDecoder.Create(strom, BitmapCreateOptions.PreservePixelFormat,
                                         BitmapCacheOption.OnLoad).Frames[0];
        BitmapSource bild = frame;
        // EXIF orientation values 3, 6 and 8 are the plain rotations; mirrored values and unknown
        // ones are left unturned.
        var drehung = Ausrichtung(frame) switch
        {
            3 => 180,
            6 => 90,
            8 => 270,
            _ => 0
        };
        // Rotating happens before scaling, so the width measured afterwards is the width of the
        // upright picture.
        if (drehung != 0) bild = new TransformedBitmap(bild, new RotateTransform(drehung));
        // Nur verkleinern, nie vergrößern – gemessen an der Breite.
        var faktor = Math.Min(1.0, (double)kante / bild.PixelWidth);
        if (faktor < 1) bild = new TransformedBitmap(bild, new ScaleTransform(faktor, faktor));

        using var ausgabe = new MemoryStream();
        // Only the file extension decides the output format, not the decoded contents.
        if (Path.GetExtension(pfad).Equals(".png", StringComparison.OrdinalIgnoreCase))
        {
            var png = new PngBitmapEncoder();
            png.Frames.Add(BitmapFrame.Create(bild));
            png.Save(ausgabe);
        }
        else
        {
            // JPEG kennt keine Transparenz – auf Weiß legen, sonst wird sie schwarz.
            var zeichnung = new DrawingVisual();
            using (var c = zeichnung.RenderOpen())
            {
                var flaeche = new System.Windows.Rect(0, 0, bild.PixelWidth, bild.PixelHeight);
                c.DrawRectangle(Brushes.White, null, flaeche);
                c.DrawImage(bild, flaeche);
            }
            // Rendered at 96 dpi so that the drawing units from the rectangle above map one to one
            // onto pixels.
            var weiß = new RenderTargetBitmap(bild.PixelWidth, bild.PixelHeight, 96, 96, PixelFormats.Pbgra32);
            weiß.Render(zeichnung);
            var jpeg = new JpegBitmapEncoder { QualityLevel = 85 };
            jpeg.Frames.Add(BitmapFrame.Create(weiß));
            jpeg.Save(ausgabe);
        }
        return ausgabe.ToArray();
    }

    private static int Ausrichtung(BitmapFrame frame)
    {
        try
        {
            if (frame.Metadata is BitmapMetadata materie &&
                materie.GetQuery("System.Photo.Orientation") is ushort wert)
                return wert;
        }
        catch (Exception ex) when (ex is NotSupportedException or InvalidOperationException or ArgumentException)
        {
            // Metadaten nicht lesbar – dann liegt das Bild so da, wie es ist.
        }
        // Value 1 stands for an image that is already upright, so no rotation is applied.
        return 1;
    }
}
