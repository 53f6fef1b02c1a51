using System.IO;
using System.Net.Http;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using BrataZa.Core.Dienste;

namespace BrataZa.App;

/// <summary>
/// Verkleinert gewählte Bilder (Foto, Beleg, Logo) auf ein handliches Maß,
/// bevor sie gespeichert und in Dokumente eingesetzt werden.
/// Alles WPF-eigene Bildverarbeitung — keine zusätzliche Grafikbibliothek.
/// </summary>
public static class Fotos
{
    /// <summary>Längste Seite des verkleinerten, quadratischen Fotos in Bildpunkten.</summary>
    public const int Kante = 591;

    /// <summary>Längste Seite der Gutachtenbilder in Bildpunkten.</summary>
    public const int GutachtenKante = 1200;

    /// <summary>Längste Seite der Belegkopien in Bildpunkten, damit sie lesbar bleiben.</summary>
    public const int BelegKante = 2200;

    /// <summary>Dateidialog-Filter für Bilder.</summary>
    public static string Filter => "Bilder|" + string.Join(";", Endungen.Select(e => "*" + e));

    /// <summary>Öffnet eine Bilddatei vom Datenträger und liefert JPEG-Bytes.</summary>
    public static byte[] Verkleinern(string pfad)
    {
        using var datei = File.OpenRead(pfad);
        return Verkleinern(datei);
    }

    /// <summary>Liefert JPEG-Bytes aus einer jeden Bilddatei.</summary>
    public static byte[] Verkleinern(Stream datei)
    {
        // OnLoad reads the whole picture now, so the stream can be closed by the caller right
        // after this returns.
        var decoder = BitmapDecoder.Create(datei, BitmapCreateOptions.DelayCreation,
            BitmapCacheOption.OnLoad);
        var rahmen = decoder.Frames[0];
        BitmapSource bitmap = rahmen;

        // An der Kamerarichtung ausgerichtet (Exif): ein hochkant gehaltenes Foto
        // liegt sonst auf der Seite. Die Drehung steht nur in den Metadaten und
        // ginge mit der Neukodierung verloren.
        var ausrichtung = Ausrichtung(rahmen);
        // Only orientations 3, 6 and 8 are turned. Mirrored values (2, 4, 5, 7) are left as they
        // are. Rotation has to come before the crop, or a portrait photo would be cut along the
        // wrong axis.
        var grad = ausrichtung == 3 ? 180 : ausrichtung == 6 ? 90 : ausrichtung == 8 ? 270 : 0;
        if (grad != 0)
            bitmap = new TransformedBitmap(bitmap, new RotateTransform(grad));

        // Quadratisch, mittig zugeschnitten
        var seite = Math.Min(bitmap.PixelWidth, bitmap.PixelHeight);
        // Crop offsets are centered. For example, 4000×3000 gives side 3000 and x offset 500.
        if (bitmap.PixelWidth != bitmap.PixelHeight)
            bitmap = new CroppedBitmap(bitmap, new Int32Rect(
                (bitmap.PixelWidth - seite) / 2, (bitmap.PixelHeight - seite) / 2, seite, seite));

        // Längste Seite höchstens bis zur Kante
        var faktor = Math.Min(1.0, (double)Kante / Math.Max(bitmap.PixelWidth, bitmap.PixelHeight));
        // Pictures smaller than the edge are never enlarged. For example, 3000 px square gives
        // 591/3000 ≈ 0.197.
        if (faktor < 1)
            bitmap = new TransformedBitmap(bitmap, new ScaleTransform(faktor, faktor));

        // Auf weiß abflachen: ein PNG mit transparentem Rand würde sonst
        // schwarz kodiert; außerdem verwirft JPEG den Alpha-Kanal ohnehin still
        var visual = new DrawingVisual();
        using (var ctx = visual.RenderOpen())
        {
            var rand = new Rect(0, 0, bitmap.PixelWidth, bitmap.PixelHeight);
            ctx.DrawRectangle(Brushes.White, null, rand);
            ctx.DrawImage(bitmap, rand);
        }
        // 96 DPI makes device-independent units equal to pixels, so the rectangle drawn above
        // fills the target exactly.
        var gestempelt = new RenderTargetBitmap(
            bitmap.PixelWidth, bitmap.PixelHeight, 96, 96, PixelFormats.Pbgra32);
        gestempelt.Render(visual);

        var encoder = new JpegBitmapEncoder { QualityLevel = 88 };
        encoder.Frames.Add(BitmapFrame.Create(gestempelt));
        using var speicher = new MemoryStream();
        encoder.Save(speicher);
        return speicher.ToArray();
    }

    /// <summary>Öffnet ein Gutachtenbild: <em>ganz</em>, verkleinert.</summary>
    public static byte[] Gutachten(string pfad)
    {
        using var datei = File.OpenRead(pfad);
        return Gutachten(datei);
    }

    /// <inheritdoc cref="Gutachten(string)"/>
    public static byte[] Gutachten(Stream datei) => Ganz(datei, GutachtenKante, qualitaet: 88);

    /// <summary>Öffnet eine Belegkopie: <em>ganz</em>, verkleinert.</summary>
    public static byte[] Beleg(string pfad)
    {
        using var datei = File.OpenRead(pfad);
        return Beleg(datei);
    }

    /// <inheritdoc cref="Beleg(string)"/>
    public static byte[] Beleg(Stream datei) => Ganz(datei, BelegKante, qualitaet: 90);

    /// <summary>Bild verkleinern, an der Kamerarichtung ausgerichtet, <em>ganz</em> — nicht zugeschnitten.</summary>
    private static byte[] Ganz(Stream datei, int kante, int qualitaet)
    {
        var decoder = BitmapDecoder.Create(datei, BitmapCreateOptions.DelayCreation,
            BitmapCacheOption.OnLoad);
        var rahmen = decoder.Frames[0];
        BitmapSource bitmap = rahmen;

        var ausrichtung = Ausrichtung(rahmen);
        var grad = ausrichtung == 3 ? 180 : ausrichtung == 6 ? 90 : ausrichtung == 8 ? 270 : 0;
        if (grad != 0)
            bitmap = new TransformedBitmap(bitmap, new RotateTransform(grad));

        // Unlike Verkleinern, there is no crop here, so the whole picture stays visible. For
        // example, 4000×3000 at edge 2200 gives a factor of 0.55, which makes 2200×1650.
        var faktor = Math.Min(1.0, (double)kante / Math.Max(bitmap.PixelWidth, bitmap.PixelHeight));
        if (faktor < 1)
            bitmap = new TransformedBitmap(bitmap, new ScaleTransform(faktor, faktor));

        var visual = new DrawingVisual();
        using (var ctx = visual.RenderOpen())
        {
            var rand = new Rect(0, 0, bitmap.PixelWidth, bitmap.PixelHeight);
            ctx.DrawRectangle(Brushes.White, null, rand);
            ctx.DrawImage(bitmap, rand);
        }
        var gestempelt = new RenderTargetBitmap(
            bitmap.PixelWidth, bitmap.PixelHeight, 96, 96, PixelFormats.Pbgra32);
        gestempelt.Render(visual);

        var encoder = new JpegBitmapEncoder { QualityLevel = qualitaet };
        encoder.Frames.Add(BitmapFrame.Create(gestempelt));
        using var speicher = new MemoryStream();
        encoder.Save(speicher);
        return speicher.ToArray();
    }

    /// <summary>
    /// Liefert ein Bild aus einem Datenobjekt (Ziehen oder Zwischenablage), sobald es
    /// irgendwo lesbar steckt: als Datei, als fertige PNG- oder JPEG-Daten, als Bitmap
    /// oder als Adresse eines Bildes im Netz. Sonst null.
    /// </summary>
    public static Func<byte[]>? Lesbar(IDataObject? d, bool beleg = false)
    {
        if (d == null)
            return null;
        try
        {
            if (d.GetDataPresent(DataFormats.FileDrop))
            {
                var ziele = d.GetData(DataFormats.FileDrop) as string[];
                // Only the first dropped file is checked, and only by its extension. Further files
                // are ignored.
                return ziele is { Length: > 0 }
                    && Endungen.Contains(Path.GetExtension(ziele[0]).ToLowerInvariant())
                    ? (() => beleg ? Beleg(ziele[0]) : Verkleinern(ziele[0]))
                    : null;
            }

            // Fertige Bilddaten, wie Browser sie ablegen
            foreach (var format in new[] { "PNG", "image/png", "JFIF", "image/jpeg" })
            {
                // The stream is copied at once, because the data object may no longer be readable
                // when the returned function runs later.
                if (d.GetDataPresent(format)
                    && d.GetData(format) is MemoryStream s && s.Length > 0)
                {
                    var daten = s.ToArray();
                    return () => Umwandeln(beleg, new MemoryStream(daten));
                }
            }

            if (d.GetDataPresent(DataFormats.Bitmap)
                && d.GetData(DataFormats.Bitmap) is BitmapSource gezogen)
            {
                // Encoded to PNG right away for the same reason: the dragged source may change
                // before the function is called.
                var png = AlsPng(gezogen);
                return () => Umwandeln(beleg, new MemoryStream(png));
            }

            // A web address is only fetched when the returned function runs, not while the drop or
            // paste is being examined.
            if (BildAdresse(d) is { } adresse)
                return () => Laden(adresse, beleg);
        }
        catch (Exception ex) when (ex is System.Runtime.InteropServices.COMException
            or OutOfMemoryException or InvalidOperationException)
        {
            // nicht lesbar — der Aufrufer sagt, dass kein Bild da ist
        }
        return null;
    }

    /// <summary>Das Bild aus der Zwischenablage, oder null.</summary>
    public static Func<byte[]>? AusZwischenablage(bool beleg = false)
    {
        try
        {
            if (Lesbar(Clipboard.GetDataObject(), beleg) is { } lesbar)
                return lesbar;
            // This is the fallback when the data object gave nothing usable, but WPF can still
            // supply an image.
            if (Clipboard.ContainsImage()
                && Clipboard.GetImage() is BitmapSource bild)
            {
                // sofort als PNG sichern: die Zwischenablage kann sich bis zum Aufruf ändern
                var png = AlsPng(bild);
                return () => Umwandeln(beleg, new MemoryStream(png));
            }
        }
        catch (System.Runtime.InteropServices.COMException)
        {
            // Zwischenablage belegt: nächstes Mal klappt's
        }
        return null;
    }

    private static byte[] AlsPng(BitmapSource bild)
    {
        var encoder = new PngBitmapEncoder();
        encoder.Frames.Add(BitmapFrame.Create(bild));
        using var ms = new MemoryStream();
        encoder.Save(ms);
        return ms.ToArray();
    }

    /// <summary>
    /// Die Adresse eines kopierten Bildes: aus dem mitkopierten HTML oder aus einer
    /// als Text kopierten Adresse, die auf ein Bild endet.
    /// </summary>
    internal static string? BildAdresse(IDataObject d)
    {
        // Das HTML: die Quelle des ersten Bildes
        if (d.GetDataPresent(DataFormats.Html)
            && d.GetData(DataFormats.Html) is string html
            && Regex.Match(html, @"<img[^>]+src\s*=\s*[""']([^""']+)[""']", RegexOptions.IgnoreCase) is { Success: true } bild)
        {
            // Attributes in HTML encode ampersands, so a src containing "&amp;" has to be decoded
            // into a usable address.
            var ziel = System.Net.WebUtility.HtmlDecode(bild.Groups[1].Value);
            if (ziel.StartsWith("data:image/", StringComparison.OrdinalIgnoreCase) || IstWebadresse(ziel))
                return ziel;
        }

        // Sonst eine Adresse als blanker Text
        foreach (var format in new[] { "UniformResourceLocatorW", "UniformResourceLocator",
            DataFormats.UnicodeText, DataFormats.Text })
        {
            if (!d.GetDataPresent(format) || d.GetData(format) is not { } rohdaten)
                continue;
            // URL formats arrive as a MemoryStream of UTF-16 text, padded with trailing NULs.
            var text = (rohdaten is MemoryStream ms
                    ? Encoding.Unicode.GetString(ms.ToArray())
                    : rohdaten.ToString() ?? "").Trim('\0', ' ', '\r', '\n');
            // The non-W URL format is ANSI and is decoded with the default encoding instead of
            // UTF-16.
            if (format == "UniformResourceLocator" && rohdaten is MemoryStream ansi)
                text = Encoding.Default.GetString(ansi.ToArray()).Trim('\0', ' ');

            // A plain text address counts only when its path ends with a picture extension, so
            // ordinary links are not fetched.
            if (IstWebadresse(text)
                && Endungen.Any(e => new Uri(text).AbsolutePath.EndsWith(e, StringComparison.OrdinalIgnoreCase)))
                return text;
        }
        return null;
    }

    private static bool IstWebadresse(string s) =>
        Uri.TryCreate(s, UriKind.Absolute, out var uri)
        && (uri.Scheme == Uri.UriSchemeHttps || uri.Scheme == Uri.UriSchemeHttp);

    /// <summary>
    /// Holt die Bilddaten einer kopierten Adresse — oder liest sie aus einer
    /// als Adresse eingebetteten <c>data:</c>-Grafik heraus.
    /// </summary>
    internal static byte[] Laden(string adresse, bool beleg = false)
    {
        if (adresse.StartsWith("data:", StringComparison.OrdinalIgnoreCase))
        {
            var komma = adresse.IndexOf(',');
            // Only base64 data addresses are accepted. A percent-encoded data address is rejected
            // here.
            if (komma < 0 || !adresse[..komma].Contains(";base64", StringComparison.OrdinalIgnoreCase))
                throw new IOException("Das Bildformat wird nicht unterstützt.");
            return Umwandeln(beleg, new MemoryStream(Convert.FromBase64String(adresse[(komma + 1)..])));
        }

        try
        {
            // The 30,000,000-byte buffer limit and the 20-second timeout keep a large or stalled
            // download from blocking the waiting UI call forever.
            using var http = new HttpClient
            {
                Timeout = TimeSpan.FromSeconds(20),
                MaxResponseContentBufferSize = 30_000_000,
            };
            http.DefaultRequestHeaders.UserAgent.ParseAdd("BrataZa");
            // This blocks synchronously because callers expect bytes, not a Task.
            var daten = http.GetByteArrayAsync(adresse).GetAwaiter().GetResult();
            return Umwandeln(beleg, new MemoryStream(daten));
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        {
            // Network failures and timeouts become IOException, so callers handle them like file
            // errors and show this text.
            throw new IOException(
                "Das Bild konnte nicht aus dem Internet geladen werden. Speichern Sie es "
                + "notfalls zuerst auf dem Rechner und ziehen Sie dann die Datei hierher.", ex);
        }
    }

    private static byte[] Umwandeln(bool beleg, Stream daten) =>
        beleg ? Beleg(daten) : Verkleinern(daten);

    /// <summary>Logos: höchstens 1200 × 400 Bildpunkte, als PNG (Transparenz bleibt erhalten).</summary>
    public static byte[] LogoVerkleinern(string pfad)
    {
        using var datei = File.OpenRead(pfad);
        var decoder = BitmapDecoder.Create(datei, BitmapCreateOptions.DelayCreation,
            BitmapCacheOption.OnLoad);
        BitmapSource bitmap = decoder.Frames[0];
        // Both limits apply at once. For example, 3000×600 gives min(0.4, 0.667), which is 0.4,
        // making 1200×240.
        var faktor = Math.Min(1.0, Math.Min(1200.0 / bitmap.PixelWidth, 400.0 / bitmap.PixelHeight));
        if (faktor < 1)
            bitmap = new TransformedBitmap(bitmap, new ScaleTransform(faktor, faktor));

        // PNG keeps alpha, so unlike photos a logo is not flattened onto white.
        var encoder = new PngBitmapEncoder();
        encoder.Frames.Add(BitmapFrame.Create(bitmap));
        using var speicher = new MemoryStream();
        encoder.Save(speicher);
        return speicher.ToArray();
    }

    /// <summary>
    /// Ausrichtung aus den Exif-Daten (Orientation, 1–8). Fehlen sie oder sind sie
    /// beschädigt: 1, also gerade lassen.
    /// </summary>
    private static int Ausrichtung(BitmapFrame frame)
    {
        try
        {
            // Only a ushort value is accepted. Any other type or a missing query falls back to 1.
            return frame.Metadata is BitmapMetadata m
                && m.GetQuery("System.Photo.Orientation") is ushort o ? o : 1;
        }
        catch (Exception ex) when (ex is NotSupportedException or InvalidOperationException or ArgumentException)
        {
            return 1; // gerade lassen
        }
    }

    /// <summary>
    /// Bild als Rohpixel (BGR, 24 Bit). <paramref name="maxKante"/> > 0 verkleinert
    /// vorweg auf höchstens diese längste Seite; 0 behält die volle Auflösung.
    /// </summary>
    public static Rasterbild Raster(byte[] daten, int maxKante = 0)
    {
        var decoder = BitmapDecoder.Create(new MemoryStream(daten), BitmapCreateOptions.DelayCreation,
            BitmapCacheOption.OnLoad);
        BitmapSource bitmap = decoder.Frames[0];
        if (maxKante > 0 && Math.Max(bitmap.PixelWidth, bitmap.PixelHeight) > maxKante)
        {
            var f = (double)maxKante / Math.Max(bitmap.PixelWidth, bitmap.PixelHeight);
            bitmap = new TransformedBitmap(bitmap, new ScaleTransform(f, f));
        }
        // The stride is width × 3 bytes, with no row padding. Rasterbild.Bgr has to hold at least
        // width × height × 3 bytes.
        var wandlung = new FormatConvertedBitmap(bitmap, PixelFormats.Bgr24, null, 0);
        var raster = new Rasterbild(wandlung.PixelWidth, wandlung.PixelHeight, null);
        wandlung.CopyPixels(raster.Bgr, wandlung.PixelWidth * 3, 0);
        return raster;
    }

    /// <summary>Ein Rohpixelraster als eingefrorene Bildquelle, etwa zur Anzeige.</summary>
    public static BitmapSource Quelle(Rasterbild r)
    {
        var bild = BitmapSource.Create(r.Breite, r.Hoehe, 96, 96, PixelFormats.Bgr24, null,
            r.Bgr, r.Breite * 3);
        // Freezing lets the bitmap be used from threads other than the one that created it.
        bild.Freeze();
        return bild;
    }

    /// <summary>Das Raster als JPEG-Bytes.</summary>
    public static byte[] Jpeg(Rasterbild r)
    {
        var encoder = new JpegBitmapEncoder { QualityLevel = 88 };
        encoder.Frames.Add(BitmapFrame.Create(Quelle(r)));
        using var speicher = new MemoryStream();
        encoder.Save(speicher);
        return speicher.ToArray();
    }

    /// <summary>Bytes als eingefrorenes Bild zur Anzeige, oder null.</summary>
    public static BitmapImage? Anzeigen(byte[]? daten)
    {
        if (daten == null || daten.Length == 0)
            return null;
        var bild = new BitmapImage();
        bild.BeginInit();
        // OnLoad decodes at once, so the MemoryStream is not needed after EndInit.
        bild.CacheOption = BitmapCacheOption.OnLoad;
        bild.StreamSource = new MemoryStream(daten);
        bild.EndInit();
        bild.Freeze();
        return bild;
    }

    /// <summary>Dateiendungen, die das Programm als Bild entgegennimmt.</summary>
    public static readonly string[] Endungen =
        [".jpg", ".jpeg", ".png", ".bmp", ".gif", ".tif", ".tiff", ".heic", ".webp"];
}
