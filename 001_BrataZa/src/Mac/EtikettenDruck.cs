/*
 * Prints labels on macOS through the CUPS command-line tools and draws an on-screen preview of the
 * same label. Printer names come from lpstat, and a model is guessed by matching each name against
 * a fixed key list. Drucken builds ZPL from the layout's elements plus an optional monochrome
 * logo, then passes it to Senden. Senden hands it to RohSenden, which writes a temporary file and
 * submits it with lp in raw mode. Ausfuehren runs every external command. Vorschau renders the
 * same elements and logo onto an Avalonia Canvas scaled to a chosen pixel width.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using SkiaSharp;
using BrataZa.Core.Druck;
using BrataZa.Core.Modelle;

namespace BrataZa.Mac;

/// <summary>
/// Der Etikettendruck auf dem Mac: Drucker per CUPS, der Auftrag als Rohdruck (<c>-o raw</c>),
/// die Modellwahl aus dem Namen des Druckers, dazu Logo und Vorschau.
/// </summary>
public static class EtikettDruckMac
{
    /// <summary>Die Drucker, die der Mac kennt.</summary>
    public static List<string> Drucker()
    {
        // First tries lpstat -e, taking every trimmed non-empty line as a name; a missing command
        // or nonzero exit code gives an empty list.
        var namen = Ausfuehren("lpstat", ["-e"]) is { } e && e.Code == 0 ? Zeilen(e.Text) : [];
        // Fallback for when -e gave nothing: lines beginning with "printer " or "Drucker " carry
        // the name as their second space-separated token.
        if (namen.Count == 0 && Ausfuehren("lpstat", ["-p"]) is { } p && p.Code == 0)
            namen = Zeilen(p.Text)
                .Where(z => z.StartsWith("printer ", StringComparison.Ordinal) || z.StartsWith("Drucker ", StringComparison.Ordinal))
                .Select(z => z.Split(' ', StringSplitOptions.RemoveEmptyEntries))
                .Where(t => t.Length > 1).Select(t => t[1]).ToList();
        // Duplicates are dropped and names sorted case-insensitively in the current culture.
        return namen.Distinct().OrderBy(n => n, StringComparer.CurrentCultureIgnoreCase).ToList();

        List<string> Zeilen(string text) => text.Split('\n', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries).ToList();
    }

    /// <summary>
    /// Zu welchem Modell ein Drucker passt — an seinem Namen, denn der Mac kennt nur den
    /// Treiber und nicht das Gerät dahinter.
    /// </summary>
    public static string? Modell(string drucker)
    {
        // Both sides keep only letters and digits, so a key such as "O4-350" also matches a
        // printer named "O4_350" or "O4 350". The first matching entry in Modelle wins, so its
        // order decides which name is returned; no match returns null.
        var name = Normal(drucker);
        return Modelle.Where(m => name.Contains(Normal(m.Schluessel), StringComparison.OrdinalIgnoreCase)).Select(m => m.Name).FirstOrDefault();
    }

    /// <summary>Der Kopf der Etiketten, und der Endkunde mit seiner Bezeichnung.</summary>
    public static EtikettKontext Kontext(Artikel a, Einstellungen e)
        => new(e, (a.LieferantId is { } id ? App.Db.Kunden.Find(id)?.Anzeigename : null) ?? a.Lieferant ?? "",
            Etiketten.Endkunde(a, e));

    /// <summary>Die Elemente des Etiketts, ohne Strichcodes, für die es keinen Code gibt.</summary>
    public static List<EtikettElement> Elemente(Einstellungen e, EtikettLayout l,
        IReadOnlyDictionary<string, string> texte, EtikettCode code)
        => [.. Etiketten.Elemente(l, texte, LogoDaten(e, l) is not null, Etiketten.NameFuer(l, e), code)
            .Where(el => el is not EtikettStrichcode { Code: null })];

    /// <summary>
    /// Bundles the filtered elements, the fitted logo, the offset stored for this layout key, the
    /// copy count and the print darkness into one ZPL string.
    /// </summary>
    public static string Zpl(Einstellungen e, EtikettLayout l, IReadOnlyDictionary<string, string> texte,
        EtikettCode code, int anzahl) => Etiketten.Zpl(l, Elemente(e, l, texte, code),
        Logo(e, l), Etiketten.Versatz(e, l.Schluessel), anzahl, e.EtikettDruckstaerke);

    /// <summary>Drucken; <c>null</c> wenn es ging, sonst die Meldung, warum nicht.</summary>
    public static string? Drucken(Einstellungen e, EtikettLayout l,
        IReadOnlyDictionary<string, string> texte, EtikettCode code, int anzahl, string? drucker = null)
        => Senden(drucker ?? e.EtikettenDrucker, Zpl(e, l, texte, code, anzahl));

    /// <summary>Das Testetikett des Layouts.</summary>
    public static string? Testetikett(string drucker, EtikettLayout l, (double X, double Y) versatzMm, int druckstaerke)
        => Senden(drucker, Etiketten.Zpl(l, Etiketten.Testelemente(l), null, versatzMm, 1, druckstaerke));

    /// <summary>
    /// Returns null on success, otherwise a message. Only IOException is turned into a message; any
    /// other exception reaches the caller.
    /// </summary>
    public static string? Senden(string drucker, string zpl)
    {
        // A blank printer name is reported without running any command; otherwise the name is
        // trimmed before use.
        if (drucker.Trim() == "") return "Bitte zuerst in den Einstellungen den Etikettendrucker wählen.";
        try { RohSenden(drucker.Trim(), System.Text.Encoding.UTF8.GetBytes(zpl), "BrataZa Etikett"); return null; }
        catch (IOException fehler) { return fehler.Message; }
    }

    /// <summary>
    /// Die Rohdaten an die Warteschlange des Druckers; <c>-o raw</c> lässt die Datei
    /// ungefiltert hinaus.
    /// </summary>
    public static void RohSenden(string drucker, byte[] daten, string titel)
    {
        // The GUID in the file name keeps simultaneous jobs from overwriting each other's
        // temporary files.
        var datei = Path.Combine(Path.GetTempPath(), $"brataza-etikett-{Guid.NewGuid():N}.zpl");
        File.WriteAllBytes(datei, daten);
        // The temporary file is removed whether lp succeeds or fails, and an IOException during
        // deletion is ignored.
        try
        {
            // A null result means lp could not be started at all, which is reported as the print
            // service being unreachable.
            var auftrag = Ausfuehren("lp", ["-d", drucker, "-o", "raw", "-t", titel, datei])
                ?? throw new IOException("Der Druckdienst des Mac (CUPS, Befehl „lp“) ist nicht erreichbar.");
            // TrimEnd drops the dangling ": " when lp printed nothing, so the message ends after
            // "nicht angenommen".
            if (auftrag.Code != 0) throw new IOException(("Der Drucker „" + drucker + "“ hat den Auftrag nicht angenommen: " + auftrag.Text.Trim()).TrimEnd(' ', ':'));
        }
        finally { try { File.Delete(datei); } catch (IOException) { } }
    }

    /// <summary>Ein Befehl des Mac; <c>null</c>, wenn es den Befehl nicht gibt, sonst Abschluss und Ausgabe.</summary>
    static (int Code, string Text)? Ausfuehren(string programm, IEnumerable<string> argumente)
    {
        try
        {
            // No shell is involved, and each argument goes in separately through ArgumentList, so
            // printer names with spaces need no quoting.
            var info = new ProcessStartInfo(programm) { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true, CreateNoWindow = true };
            foreach (var a in argumente) info.ArgumentList.Add(a);
            // The C locale keeps the tools' output untranslated, which the "printer " prefix match
            // in Drucker relies on.
            info.Environment["LANG"] = "C"; info.Environment["LC_ALL"] = "C";
            using var p = Process.Start(info);
            if (p == null) return null;
            // Stderr and stdout are both read in the background, so neither pipe can fill
            // up and stall the child.
            var fehler = p.StandardError.ReadToEndAsync();
            var ausgabe = p.StandardOutput.ReadToEndAsync();
            // After 20 seconds the process is killed and the code -1 is returned, which every
            // caller treats as failure because it is nonzero.
            if (!p.WaitForExit(20000)) { try { p.Kill(); } catch (InvalidOperationException) { } return (-1, "keine Antwort vom Druckdienst"); }
            // Standard output comes first, then standard error, joined without a separator.
            return (p.ExitCode, ausgabe.Result + fehler.Result);
        }
        catch (System.ComponentModel.Win32Exception) { return null; }
    }

    /// <summary>
    /// The layout's own logo, or the one it borrows, has priority over the logo in the general
    /// settings; empty arrays count as no logo.
    /// </summary>
    public static byte[]? LogoDaten(Einstellungen e, EtikettLayout l)
        => EigenesLogo(l) is { Length: > 0 } gewaehlt ? gewaehlt
            : e.EtikettLogo is { Length: > 0 } altes ? altes : null;

    /// <summary>
    /// Das eigene Logo des Layouts oder des Layouts, dessen Logo es übernimmt. Ein gelöschtes
    /// oder leeres Bild gilt als keines.
    /// </summary>
    public static byte[]? EigenesLogo(EtikettLayout l)
    {
        // LogoWie names another layout whose logo this one uses; without it the layout's own key
        // is looked up.
        var schluessel = l.LogoWie ?? l.Schluessel;
        // Tracked entities are searched before the database, so logos added or changed but not yet
        // saved appear in prints and previews.
        var zeile = App.Db.EtikettLogos.Local.FirstOrDefault(x => x.Layout == schluessel)
            ?? App.Db.EtikettLogos.FirstOrDefault(x => x.Layout == schluessel);
        // Rows already marked for deletion in the context are treated as absent even before
        // saving.
        return zeile is { } z && App.Db.Entry(z).State != Microsoft.EntityFrameworkCore.EntityState.Deleted && z.Daten.Length > 0
            ? z.Daten : null;
    }

    /// <summary>
    /// Das Logo in seiner Fläche des Layouts, bei Firmenname in der Fläche dafür. Ein Bild,
    /// das sich nicht lesen lässt, gilt als keines.
    /// </summary>
    public static Monobild? Logo(Einstellungen e, EtikettLayout l)
    {
        if (LogoDaten(e, l) is not { } daten) return null;
        // The area with room for a company name is used only when this layout has a non-blank name
        // and does not suppress it.
        var (x, y, b, h) = Etiketten.NameFuer(l, e).Trim() != "" && !l.OhneFirmenname ? l.LogoMitName : l.Logo;
        // A non-positive width means the layout has no logo area, so no image is made even when
        // logo data exists.
        if (b <= 0) return null;
        // Unreadable or unsupported image data yields null, so the label still prints without a
        // logo.
        try { return Monobild(daten, b, h); }
        catch (Exception fehler) when (fehler is NotSupportedException or ArgumentException or IOException or InvalidOperationException) { return null; }
    }

    /// <summary>
    /// Schwarzweiß nach der Helligkeit, in die Größe eingepasst und im Seitenverhältnis des Bildes.
    /// </summary>
    public static Monobild Monobild(byte[] daten, int maxB, int maxH)
    {
        using var quelle = SKBitmap.Decode(daten) ?? throw new NotSupportedException("Das Bild ließ sich nicht lesen.");
        // The smaller ratio keeps the aspect ratio inside the box; for example, a 600×200 image in
        // a 300×150 area gets factor min(0.5, 0.75) = 0.5, giving 300×100.
        var faktor = Math.Min((double)maxB / quelle.Width, (double)maxH / quelle.Height);
        // Sizes are truncated but never drop below one pixel, even for extreme aspect ratios.
        var (b, h) = (Math.Max(1, (int)(quelle.Width * faktor)), Math.Max(1, (int)(quelle.Height * faktor)));
        using var bild = new SKBitmap(new SKImageInfo(b, h, SKColorType.Bgra8888, SKAlphaType.Premul));
        using (var flaeche = new SKCanvas(bild))
        {
            // Transparent parts of the source end up white after drawing, so they count as light
            // in the threshold below.
            flaeche.Clear(SKColors.White);
            using var paint = new SKPaint { FilterQuality = SKFilterQuality.High, IsAntialias = true };
            flaeche.DrawBitmap(quelle, new SKRect(0, 0, b, h), paint);
        }

        var ergebnis = new Monobild(b, h);
        // Each row is copied using RowBytes, because rows in memory can be longer than width × 4.
        var zeile = new byte[bild.RowBytes];
        var zeiger = bild.GetPixels();
        for (var y = 0; y < h; y++)
        {
            System.Runtime.InteropServices.Marshal.Copy(zeiger + y * bild.RowBytes, zeile, 0, zeile.Length);
            // Pixels are stored blue, green, red, alpha; the weights 0.114, 0.587 and 0.299 give
            // the brightness, and anything below 128 becomes a black dot (true).
            for (var x = 0; x < b; x++)
                ergebnis[x, y] = (zeile[x * 4 + 0] * 0.114 + zeile[x * 4 + 1] * 0.587 + zeile[x * 4 + 2] * 0.299) < 128;
        }
        return ergebnis;
    }

    /// <summary>
    /// Das Etikett auf der Leinwand: die Fläche auf die gewünschte Breite gebracht, jedes
    /// Element an seiner Stelle. Ein Text, der für sein Feld zu lang ist, erscheint rot.
    /// </summary>
    public static void Vorschau(Avalonia.Controls.Canvas c, EtikettLayout l, IEnumerable<EtikettElement> elemente,
        Monobild? logo, double breitePx)
    {
        c.Children.Clear();
        var (x0, y0, breite, hoehe) = l.Flaeche;
        // Scale from layout units to screen pixels: an area 800 wide drawn at 400 pixels gives
        // 0.5, so a height of 400 becomes 200 pixels.
        var px = breitePx / breite;
        c.Width = breitePx; c.Height = hoehe * px;
        c.ClipToBounds = true;
        c.Children.Add(new Avalonia.Controls.Shapes.Rectangle
        {
            Width = breite * px, Height = hoehe * px, Fill = Avalonia.Media.Brushes.White,
            Stroke = Avalonia.Media.Brushes.Silver, RadiusX = 4, RadiusY = 4,
        });
        // Each y in Linien becomes a dashed guide across the full width, relative to the area's
        // top.
        foreach (var y in l.Linien)
            c.Children.Add(new Avalonia.Controls.Shapes.Line
            {
                StartPoint = new Avalonia.Point(0, (y - y0) * px),
                EndPoint = new Avalonia.Point(breite * px, (y - y0) * px),
                Stroke = Avalonia.Media.Brushes.Silver,
                StrokeDashArray = [4, 3],
            });
        // Die zulässige Breite je Feld des Layouts, nach seiner Stelle.
        var breiten = l.Felder.ToDictionary(f => (f.X, f.Y), f => f.MaxBreite);
        var schrift = new Avalonia.Media.FontFamily("Arial Narrow, Liberation Sans Narrow, Arial, Helvetica");

        foreach (var element in elemente)
        {
            // Element positions are measured from the area's origin, then scaled.
            var seite = (element.X - x0) * px;
            var unten = (element.Y - y0) * px;
            switch (element)
            {
                // Without a logo, picture elements match no case and are skipped; vertically the
                // logo is always centred in its box, horizontally unless Links is set.
                case EtikettBild bild when logo is not null:
                {
                    var mono = bild.Gedreht ? Etiketten.Gedreht(logo) : logo;
                    var bitmap = Bitmap(mono);
                    var bildAnsicht = new Avalonia.Controls.Image { Source = bitmap, Width = logo.Breite * px, Height = logo.Hoehe * px };
                    Avalonia.Controls.Canvas.SetLeft(bildAnsicht, bild.Links ? seite : seite + (bild.B - logo.Breite) / 2.0 * px);
                    Avalonia.Controls.Canvas.SetTop(bildAnsicht, unten + (bild.H - logo.Hoehe) / 2.0 * px);
                    c.Children.Add(bildAnsicht);
                    break;
                }
                case EtikettStrichcode strichcode:
                {
                    var bildAnsicht = new Avalonia.Controls.Image { Source = Bitmap(strichcode.Bild), Width = strichcode.Bild.Breite * px, Height = strichcode.Bild.Hoehe * px };
                    // Nearest-neighbour scaling keeps barcode bars sharp instead of blurring their
                    // edges.
                    Avalonia.Media.RenderOptions.SetBitmapInterpolationMode(bildAnsicht, Avalonia.Media.Imaging.BitmapInterpolationMode.None);
                    Avalonia.Controls.Canvas.SetLeft(bildAnsicht, seite);
                    Avalonia.Controls.Canvas.SetTop(bildAnsicht, unten);
                    c.Children.Add(bildAnsicht);
                    break;
                }
                case EtikettText text:
                {
                    // A layout field at exactly the same position supplies the width limit;
                    // otherwise the text's own block width is used.
                    var max = breiten.TryGetValue((text.X, text.Y), out var grenze) ? grenze : text.BlockBreite;
                    var zeile = new Avalonia.Controls.TextBlock
                    {
                        Text = text.Text, FontFamily = schrift,
                        FontWeight = Avalonia.Media.FontWeight.Bold,
                        FontSize = Math.Max(1, text.Hoehe * px * 0.95),
                        LineHeight = text.Hoehe * px,
                        Foreground = ZuLang(text, max) ? Avalonia.Media.Brushes.Firebrick : Avalonia.Media.Brushes.Black,
                    };
                    // Block texts get a fixed width and are centred in it; other texts keep their
                    // natural width.
                    if (text.BlockBreite > 0)
                    {
                        zeile.Width = text.BlockBreite * px;
                        zeile.TextAlignment = Avalonia.Media.TextAlignment.Center;
                    }
                    // Rotated texts are turned 180° about their own centre, so they stay in place.
                    if (text.Gedreht) { zeile.RenderTransformOrigin = Avalonia.RelativePoint.Center; zeile.RenderTransform = new Avalonia.Media.RotateTransform(180); }
                    Avalonia.Controls.Canvas.SetLeft(zeile, seite);
                    Avalonia.Controls.Canvas.SetTop(zeile, unten);
                    c.Children.Add(zeile);
                    break;
                }
            }
        }
    }

    /// <summary>Ob ein Text nach grober Schätzung breiter ist als sein Feld.</summary>
    public static bool ZuLang(EtikettText t, int maxBreite)
        => maxBreite > 0 && t.Text.Length * t.Breite * 0.6 > maxBreite;

    /// <summary>
    /// Set dots become opaque black and unset dots opaque white; rows are written at the locked
    /// buffer's RowBytes stride.
    /// </summary>
    static Avalonia.Media.Imaging.Bitmap Bitmap(Monobild m)
    {
        var wb = new Avalonia.Media.Imaging.WriteableBitmap(new Avalonia.PixelSize(m.Breite, m.Hoehe), new Avalonia.Vector(96, 96), Avalonia.Platform.PixelFormat.Bgra8888, Avalonia.Platform.AlphaFormat.Opaque);
        var zeile = new byte[m.Breite * 4];
        using (var rahmen = wb.Lock())
        {
            for (var y = 0; y < m.Hoehe; y++)
            {
                for (var x = 0; x < m.Breite; x++)
                { var g = m[x, y] ? (byte)0x00 : (byte)0xFF; zeile[x * 4] = zeile[x * 4 + 1] = zeile[x * 4 + 2] = g; zeile[x * 4 + 3] = 0xFF; }
                System.Runtime.InteropServices.Marshal.Copy(zeile, 0, rahmen.Address + y * rahmen.RowBytes, zeile.Length);
            }
            // Leaving the using block releases the lock after all rows are written and before the
            // bitmap is used.
            return wb;
        }
    }

    /// <summary>Die bekannten Etikettendrucker: Schlüssel und Anzeigename.</summary>
    public static readonly IReadOnlyList<(string Schluessel, string Name)> Modelle =
    [
        ("O4-350", "Argox O4-350 (300 dpi, ZPL)"),
        ("T4ES", "SBARCO T4ES (300 dpi, ZPL)"),
        ("SBARCO", "SBARCO (300 dpi, ZPL)"),
        ("Argox", "Argox (ZPL)"),
        ("Zebra", "Zebra (ZPL)"),
    ];

    /// <summary>
    /// Keeps only letters and digits, so "O4-350" becomes "O4350".
    /// </summary>
    internal static string Normal(string s) => new(s.Where(char.IsLetterOrDigit).ToArray());
}

/// <summary>
/// A barcode choice whose ToString returns Name, so list controls that show items by their string
/// display the readable name instead of the record's default text.
/// </summary>
public sealed record EtikettBarcodeWahl(string Schluessel, string Name)
{
    public override string ToString() => Name;
}
