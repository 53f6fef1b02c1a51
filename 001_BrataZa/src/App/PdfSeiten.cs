using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Docnet.Core;
using Docnet.Core.Models;

namespace BrataZa.App;

/// <summary>Die Seiten eines PDFs als Bilder: für die Vorschau und zum Drucken.</summary>
public static class PdfSeiten
{
    /// <summary>Eine Seite als Bild, Breite und Höhe in geräteunabhängigen Einheiten (1/96 Zoll).</summary>
    public record Seite(BitmapSource Bild, double Breite, double Hoehe);

    public static Task<List<Seite>> Rendern(string pfad, int dpi) => Task.Run(() =>
    {
        var seiten = new List<Seite>();
        // PDF sizes are in points of 1/72 inch, so dpi / 72 renders at the requested resolution.
        // At 300 dpi the factor is about 4.17, and a 595 × 842 pt page comes out near 2480 × 3508
        // pixels.
        using var dokument = DocLib.Instance.GetDocReader(pfad, new PageDimensions(dpi / 72.0));
        for (var i = 0; i < dokument.GetPageCount(); i++)
        {
            using var seite = dokument.GetPageReader(i);
            int breite = seite.GetPageWidth(), hoehe = seite.GetPageHeight();
            // Bgra32 has four bytes per pixel, so one row is breite * 4 bytes long.
            var bild = BitmapSource.Create(breite, hoehe, dpi, dpi, PixelFormats.Bgra32, null, seite.GetImage(), breite * 4);
            // The bitmap is made on a worker thread, and only a frozen bitmap can be used from the
            // UI thread.
            bild.Freeze();
            // Pixels are turned back into 1/96-inch units. For example, 2480 px at 300 dpi gives
            // 2480 * 96 / 300 = 793.6.
            seiten.Add(new Seite(bild, breite * 96.0 / dpi, hoehe * 96.0 / dpi));
        }
        return seiten;
    });

    /// <summary>Druckt das PDF; mit <paramref name="mitDialog"/> erst nach Wahl des Druckers, sonst auf dem Standarddrucker.</summary>
    public static async Task Drucken(string pfad, string titel, bool mitDialog)
    {
        // The pages are rendered before the dialog opens, so a cancelled dialog has already spent
        // the rendering time.
        var seiten = await Rendern(pfad, 300);
        var druck = new PrintDialog();
        // Without a dialog, PrintDialog prints to the default printer. A cancelled dialog prints
        // nothing.
        if (mitDialog && druck.ShowDialog() != true) return;
        var dokument = new FixedDocument();
        foreach (var s in seiten)
        {
            var blatt = new FixedPage { Width = s.Breite, Height = s.Hoehe };
            blatt.Children.Add(new Image { Source = s.Bild, Width = s.Breite, Height = s.Hoehe });
            dokument.Pages.Add(new PageContent { Child = blatt });
        }
        druck.PrintDocument(dokument.DocumentPaginator, titel);
    }
}
