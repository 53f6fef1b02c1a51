/*
 * Turns receipt pictures into compact JPEG bytes and into raw pixel surfaces. Beleg and Gutachten
 * decode an image with SkiaSharp, turn it upright from its EXIF origin, shrink it so the longer
 * side is at most 2200 or 1200 pixels, paint it on white and encode it as JPEG. On macOS, when
 * SkiaSharp rejects an image, the sips command first converts it to JPEG in a temporary file, and
 * the result runs through the same path. Raster produces a tightly packed BGR Rasterbild, and Jpeg
 * and Quelle turn such a raster back into a JPEG or an Avalonia bitmap. QrCode scales a code from
 * HandyFotoEmpfang into a bitmap.
 */
using SkiaSharp;
using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using BrataZa.Core.Druck;
using BrataZa.Core.Dienste;

namespace BrataZa.Mac
{
    /// <summary>Bearbeitet Belegbilder. SkiaSharp löst die EXIF-Lage, verkleinert und
    /// speichert das Bild als JPEG auf weißer Fläche. Was SkiaSharp nicht lesen kann,
    /// wandelt auf macOS vorher sips um.
    /// </summary>
    public static class BelegeingangBilder
    {
        /// <summary>
        /// These are the maximum length, in pixels, of the longer image side: 2200 for receipts and
        /// 1200 for Gutachten pictures.
        /// </summary>
        public const int BelegKante = 2200;
        public const int GutachtenKante = 1200;

        public static readonly string[] Endungen = new[] { ".jpg", ".jpeg", ".png", ".bmp", ".gif", ".tif", ".tiff", ".heic", ".heif", ".webp" };

        /// <summary>
        /// The check uses only the file extension, without case: "Scan.HEIC" matches ".heic". It
        /// does not look at the file content.
        /// </summary>
        public static bool IstBild(string pfad) => ((ReadOnlySpan<string>)Endungen).Contains(Path.GetExtension(pfad).ToLowerInvariant());

        public static byte[] Beleg(string pfad)
        {
            byte[] daten = File.ReadAllBytes(pfad);
            // The sips fallback runs only on macOS and only for NotSupportedException. On other
            // systems, or for other errors, the exception reaches the caller.
            try
            {
                return Beleg(daten);
            }
            catch (NotSupportedException) when (OperatingSystem.IsMacOS())
            {
                return Beleg(MitSipsUmwandeln(pfad));
            }
        }

        /// <summary>Kleine Fassung für Gutachten-Bilder, immer als JPEG.</summary>
        public static byte[] Gutachten(string pfad) => Gutachten(Beleg(pfad));

        /// <summary>
        /// This runs the bytes through Ganz again, limited to 1200 pixels at quality 88. Because
        /// Gutachten(pfad) calls Beleg first, a picture from a file is decoded and encoded twice.
        /// </summary>
        public static byte[] Gutachten(byte[] daten) => Ganz(daten, GutachtenKante, 88);

        public static byte[] Beleg(byte[] daten) => Ganz(daten, BelegKante, 90);

        private static byte[] Ganz(byte[] daten, int kante, int qualitaet)
        {
            using var bild = Lesen(daten, ausrichten: true);
            // Scaling only shrinks an image: a 4000×3000 picture gives 2200/4000 = 0.55 and
            // becomes 2200×1650, while a 1000×800 picture keeps factor 1.0. Math.Max(1, …) keeps
            // very thin images at least one pixel wide or high.
            double skalierung = Math.Min(1.0, (double)kante / Math.Max(bild.Width, bild.Height));
            int breite = Math.Max(1, (int)Math.Round(bild.Width * skalierung));
            int hoehe = Math.Max(1, (int)Math.Round(bild.Height * skalierung));
            using var flach = new SKBitmap(new SKImageInfo(breite, hoehe, SKColorType.Bgra8888, SKAlphaType.Premul));
            using (var flaeche = new SKCanvas(flach))
            {
                // Clearing to white first flattens transparent areas onto white, because JPEG
                // stores no alpha.
                flaeche.Clear(SKColors.White);
                using var feiner = new SKPaint { FilterQuality = SKFilterQuality.High, IsAntialias = true };
                flaeche.DrawBitmap(bild, new SKRect(0, 0, breite, hoehe), feiner);
            }
            return Kodieren(flach, qualitaet);
        }

        /// <summary>Was SkiaSharp nicht lesen kann (TIFF, HEIC …), wird in eine temporäre Datei geschrieben,
        /// mit <c>sips</c> umgewandelt und geht zurück durch dieselbe Pipeline.</summary>
        public static byte[] BelegUeberSips(byte[] daten, string endung)
        {
            // The temporary file keeps the given extension so that sips can recognise the format.
            // The extension is inserted as given, so it must include its dot, for example ".heic".
            string datei = Path.Combine(Path.GetTempPath(), $"brataza-{Guid.NewGuid():N}{endung}");
            File.WriteAllBytes(datei, daten);
            try
            {
                return Beleg(MitSipsUmwandeln(datei));
            }
            finally
            {
                try { File.Delete(datei); } catch (IOException) { }
            }
        }

        private static byte[] MitSipsUmwandeln(string pfad)
        {
            string puffer = Path.Combine(Path.GetTempPath(), $"brataza-{Guid.NewGuid():N}.jpg");
            try
            {
                // Each argument goes through ArgumentList, so paths with spaces reach sips as
                // single arguments.
                var start = new ProcessStartInfo("sips") { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
                foreach (string s in new[] { "-s", "format", "jpeg", pfad, "--out", puffer }) start.ArgumentList.Add(s);
                using var prozess = Process.Start(start) ?? throw new NotSupportedException("Das Bildformat wird nicht unterstützt.");
                prozess.StandardOutput.ReadToEnd();   // sonst blockiert das Lesen am voll gelaufenen Pipe-Puffer
                prozess.StandardError.ReadToEnd();
                prozess.WaitForExit();
                // A non-zero exit code or a missing output file is reported as
                // NotSupportedException, the same error the SkiaSharp path throws for formats it
                // cannot read.
                if (prozess.ExitCode != 0 || !File.Exists(puffer)) throw new NotSupportedException("Das Bildformat wird nicht unterstützt.");
                return File.ReadAllBytes(puffer);
            }
            catch (System.ComponentModel.Win32Exception e)
            {
                throw new NotSupportedException("Das Bildformat wird nicht unterstützt.", e);
            }
            finally
            {
                // The converted file is deleted in every case, including after a successful read
                // of its bytes.
                try { File.Delete(puffer); } catch (IOException) { }
            }
        }

        private static SKBitmap Lesen(byte[] daten, bool ausrichten)
        {
            // SKData gets its own copy of the bytes, so the codec does not depend on the caller's
            // array.
            using var puffer = SKData.CreateCopy(daten);
            using var codec = SKCodec.Create(puffer) ?? throw new NotSupportedException("Das Bildformat wird nicht unterstützt.");
            // Every source is decoded into premultiplied 32-bit BGRA, whatever its stored format,
            // and the rest of the class relies on that layout.
            var info = new SKImageInfo(codec.Info.Width, codec.Info.Height, SKColorType.Bgra8888, SKAlphaType.Premul);
            var bild = SKBitmap.Decode(codec, info) ?? throw new NotSupportedException("Das Bild ließ sich nicht lesen.");
            if (!ausrichten) return bild;

            // Only the three pure rotations are mapped. Every other origin, including the mirrored
            // ones, gives 0 and leaves the pixels as stored.
            int grad = codec.EncodedOrigin switch
            {
                SKEncodedOrigin.BottomRight => 180,
                SKEncodedOrigin.RightTop => 90,
                SKEncodedOrigin.LeftBottom => 270,
                _ => 0,
            };
            if (grad == 0) return bild;
            // The unrotated bitmap is disposed here, and the caller owns the returned one.
            var gedreht = Drehen(bild, grad);
            bild.Dispose();
            return gedreht;
        }

        private static SKBitmap Drehen(SKBitmap q, int grad)
        {
            // For 90 or 270 degrees width and height swap: a 4000×3000 source becomes a 3000×4000
            // target.
            int breite = grad % 180 == 0 ? q.Width : q.Height;
            int hoehe = grad % 180 == 0 ? q.Height : q.Width;
            var ziel = new SKBitmap(new SKImageInfo(breite, hoehe, SKColorType.Bgra8888, SKAlphaType.Premul));
            using var flaeche = new SKCanvas(ziel);
            // This moves the origin to the target centre, rotates, then shifts back by half the
            // source size. The source turns about its own centre and fills the swapped target
            // exactly.
            flaeche.Translate(breite / 2f, hoehe / 2f);
            flaeche.RotateDegrees(grad);
            flaeche.Translate(-q.Width / 2f, -q.Height / 2f);
            flaeche.DrawBitmap(q, 0, 0);
            return ziel;
        }

        private static byte[] Kodieren(SKBitmap bild, int qualitaet)
        {
            using var bild2 = SKImage.FromBitmap(bild);
            using var daten = bild2.Encode(SKEncodedImageFormat.Jpeg, qualitaet) ?? throw new InvalidOperationException("Das Bild ließ sich nicht als JPEG speichern.");
            return daten.ToArray();
        }

        /// <summary>Lädt das Belegbild ohne EXIF-Ausrichtung, verkleinert es bei Bedarf und legt es als BGR-Fläche mit weiß hinterlegtem Alpha ab.</summary>
        public static Rasterbild Raster(byte[] daten, int maxKante = 0)
        {
            // No EXIF rotation is applied here, so the raster keeps the pixel orientation as
            // stored.
            var quelle = Lesen(daten, ausrichten: false);
            try
            {
                Rasterbild flaeche;
                // The image is scaled only when a limit is given and exceeded: 3000×2000 with
                // maxKante 1000 gives factor 1/3 and 1000×667.
                if (maxKante > 0 && Math.Max(quelle.Width, quelle.Height) > maxKante)
                {
                    double skalierung = (double)maxKante / Math.Max(quelle.Width, quelle.Height);
                    var skaliert = quelle.Resize(
                        new SKImageInfo(Math.Max(1, (int)Math.Round(quelle.Width * skalierung)),
                                        Math.Max(1, (int)Math.Round(quelle.Height * skalierung)),
                                        SKColorType.Bgra8888, SKAlphaType.Premul),
                        SKFilterQuality.High);
                    if (skaliert == null) throw new InvalidOperationException("Das Bild ließ sich nicht verkleinern.");
                    // The old bitmap is released and replaced, so the finally block disposes
                    // whichever bitmap is current.
                    quelle.Dispose();
                    quelle = skaliert;
                }
                flaeche = new Rasterbild(quelle.Width, quelle.Height);
                // Rows are copied one at a time through a RowBytes-sized buffer, because a row in
                // memory can be longer than Width × 4 bytes.
                var abzug = new byte[quelle.RowBytes];
                nint startAdr = quelle.GetPixels();
                for (int y = 0; y < quelle.Height; y++)
                {
                    Marshal.Copy(startAdr + y * quelle.RowBytes, abzug, 0, abzug.Length);
                    for (int x = 0; x < quelle.Width; x++)
                    {
                        int q = x * 4, z = (y * quelle.Width + x) * 3;
                        // With premultiplied colour, adding 255 − alpha blends the pixel onto
                        // white. A fully transparent pixel (0,0,0,0) becomes 255 in each channel.
                        // A half-transparent red with premultiplied red 128 and alpha 128 becomes
                        // blue 127, green 127 and red 255, and Math.Min caps any overshoot.
                        int u = 255 - abzug[q + 3];
                        flaeche.Bgr[z] = (byte)Math.Min(255, abzug[q] + u);
                        flaeche.Bgr[z + 1] = (byte)Math.Min(255, abzug[q + 1] + u);
                        flaeche.Bgr[z + 2] = (byte)Math.Min(255, abzug[q + 2] + u);
                    }
                }
                return flaeche;
            }
            finally
            {
                quelle.Dispose();
            }
        }

        private static byte[] Bgra(Rasterbild r)
        {
            // Each BGR triple is widened to four bytes with alpha fixed at 255, matching the
            // opaque targets in Jpeg and Quelle.
            var bgra = new byte[r.Breite * r.Hoehe * 4];
            for (int i = 0, z = 0; i < r.Bgr.Length; i += 3, z += 4)
            {
                bgra[z] = r.Bgr[i]; bgra[z + 1] = r.Bgr[i + 1]; bgra[z + 2] = r.Bgr[i + 2]; bgra[z + 3] = 255;
            }
            return bgra;
        }

        public static byte[] Jpeg(Rasterbild r)
        {
            using var flach = new SKBitmap(new SKImageInfo(r.Breite, r.Hoehe, SKColorType.Bgra8888, SKAlphaType.Opaque));
            var bgra = Bgra(r);
            nint ziel = flach.GetPixels();
            // The packed source rows are written at the bitmap's own RowBytes stride, because the
            // target rows can carry padding.
            for (int y = 0; y < r.Hoehe; y++)
                Marshal.Copy(bgra, y * r.Breite * 4, ziel + y * flach.RowBytes, r.Breite * 4);
            return Kodieren(flach, 88);
        }

        /// <summary>Stellt das Rasterbild als Avalonia-Bitmap für die Vorschau dar; die Zeilen
        /// werden nach dem Zeilenabstand des gesperrten Puffers kopiert.</summary>
        public static Avalonia.Media.Imaging.Bitmap Quelle(Rasterbild r)
        {
            // The bitmap is created at 96 DPI as opaque BGRA, the same byte order that Bgra
            // produces.
            var bmp = new Avalonia.Media.Imaging.WriteableBitmap(new Avalonia.PixelSize(r.Breite, r.Hoehe),
                new Avalonia.Vector(96, 96), Avalonia.Platform.PixelFormat.Bgra8888, Avalonia.Platform.AlphaFormat.Opaque);
            var bgra = Bgra(r);
            using var puffer = bmp.Lock();
            for (int y = 0; y < r.Hoehe; y++)
                Marshal.Copy(bgra, y * r.Breite * 4, puffer.Address + y * puffer.RowBytes, r.Breite * 4);
            return bmp;
        }

        /// <summary>Stellt ein Bild in Avalonia dar. Scheitert die Darstellung, liefert sie null.</summary>
        public static Avalonia.Media.Imaging.Bitmap? Anzeigen(byte[]? daten)
        {
            // Missing or empty data gives null without trying to decode.
            if (daten == null || daten.Length == 0) return null;
            try { return new Avalonia.Media.Imaging.Bitmap(new MemoryStream(daten)); }
            catch (Exception e) when (e is ArgumentException or InvalidOperationException or NotSupportedException or IOException) { return null; }
        }

        /// <summary>QR-Code als weiße Bildfläche mit schwarzen Modulen, je Modul
        /// <paramref name="punkt"/> × <paramref name="punkt"/> Pixel.</summary>
        public static Avalonia.Media.Imaging.Bitmap QrCode(string inhalt, int punkt = 8)
        {
            Monobild m = HandyFotoEmpfang.QrCode(inhalt);
            int breite = m.Breite * punkt, hoehe = m.Hoehe * punkt;
            var pixel = new byte[breite * hoehe * 4];
            for (int y = 0; y < hoehe; y++)
                for (int x = 0; x < breite; x++)
                {
                    // A true module becomes black and a false one white. Each module fills a punkt
                    // × punkt block, so a code 30 modules wide at punkt 8 becomes 240 pixels wide.
                    byte w = m[x / punkt, y / punkt] ? (byte)0 : (byte)255;
                    int idx = (y * breite + x) * 4;
                    pixel[idx] = pixel[idx + 1] = pixel[idx + 2] = w;
                    pixel[idx + 3] = 255;
                }
            var bmp = new Avalonia.Media.Imaging.WriteableBitmap(new Avalonia.PixelSize(breite, hoehe), new Avalonia.Vector(96, 96), Avalonia.Platform.PixelFormat.Bgra8888, Avalonia.Platform.AlphaFormat.Opaque);
            // The using block releases the lock before the bitmap is returned, so the bitmap is
            // unlocked before the caller uses it.
            using (var puffer = bmp.Lock())
                for (int y = 0; y < hoehe; y++)
                    Marshal.Copy(pixel, y * breite * 4, puffer.Address + y * puffer.RowBytes, breite * 4);
            return bmp;
        }
    }
}
