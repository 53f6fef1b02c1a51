/*
 * Builds three PDFs: an inventory list, a product catalogue and a certificate, plus a helper that
 * measures how far the first-page header reaches. Each generator calls Schriften.Einrichten first
 * and gets a document, section and offset from Grundgeruest. It then fills the section with
 * MigraDoc paragraphs and tables, renders them with PdfDocumentRenderer, sets title, author and
 * creator, and returns the saved bytes. The catalogue and the certificate also pass the finished
 * PDF to Hintergrund with their options. The certificate is rendered repeatedly at smaller sizes
 * until it fits on one page.
 */
using MigraDocCore.DocumentObjectModel;
using MigraDocCore.DocumentObjectModel.Tables;
using MigraDocCore.Rendering;
using PdfSharp.Pdf;
using BrataZa.Core.Dienste;
using BrataZa.Core.Modelle;

namespace BrataZa.Core.Druck;

public static partial class BelegPdf
{
    /// <summary>Inventurliste zum Stichtag mit Warengruppen-Zwischensummen und
    /// Gesamtsumme (Einkauf · Brutto-Verkauf). Querformat.</summary>
    public static byte[] InventurErstellen(IReadOnlyList<InventurZeile> zeilen, DateOnly stichtag, Firma f)
    {
        Schriften.Einrichten();
        var titel = "Inventur zum " + stichtag.ToString("dd.MM.yyyy", De);
        var (doc, s, kopfOben) = Grundgeruest(titel, f, new Optionen { Absenderzeile = false, Quer = true, RandLinks = 20 });
        // Usable width in mm: 297, the long side of A4, minus kopfOben and 20 mm; e.g. with
        // kopfOben 20 this gives 257.
        double nutz = 297 - kopfOben - 20;
        s.PageSetup.BottomMargin = Unit.FromMillimeter(36);
        var p = s.AddParagraph(titel);
        p.Format.Font.Name = "Archivo";
        p.Format.Font.Bold = true;
        p.Format.Font.Size = 18;
        var naehert = s.AddParagraph($"Erstellt am {DateTime.Today.ToString("dd.MM.yyyy", De)} · Bewertung: " +
            "ursprünglicher Einkaufspreis, ist der heutige niedriger, dieser (↓) · " +
            "ohne Einkaufspreis: Geschäftskundenpreis (*)");
        naehert.Format.Font.Size = 8;
        naehert.Format.Font.Color = Leise;
        naehert.Format.SpaceAfter = Unit.FromMillimeter(5);

        // feste Spalten, Bezeichnung füllt den Rest der Nutzbreite
        double[] breiten = [28, 0, 14, 12, 20, 20, 22, 24, 20, 25];
        // The fixed columns sum to 185 mm while slot 1 is still 0, so the description column gets
        // the rest, e.g. 257 − 185 = 72 mm.
        breiten[1] = nutz - breiten.Sum();

        var table = s.AddTable();
        foreach (var w in breiten) table.AddColumn(Unit.FromMillimeter(w));
        // Columns from Menge onward are right-aligned for numbers, except the unit column at index
        // 3.
        for (var i = 2; i < breiten.Length; i++)
            if (i != 3) table.Columns[i].Format.Alignment = ParagraphAlignment.Right;
        table.Columns[3].LeftPadding = Unit.FromMillimeter(3);   // Einh. etwas abgerückt von der Menge

        var kopf = table.AddRow();
        // HeadingFormat repeats this row at the top of every page the table spans.
        kopf.HeadingFormat = true;
        kopf.Format.Font.Bold = true;
        kopf.Borders.Bottom.Color = Graphit;
        kopf.Borders.Bottom.Width = Unit.FromPoint(0.8);
        string[] titel2 = ["Art.-Nr.", "Bezeichnung", "Menge", "Einh.", "EK urspr.", "EK heute", "Bewertung", "Wert EK", "VK brutto", "Wert VK brutto"];
        for (var i = 0; i < titel2.Length; i++) kopf.Cells[i].AddParagraph(titel2[i]);

        // Local helper that appends a bold total row for any subset of lines; LagerDienst.Summen
        // supplies the quantity, purchase value and gross sales value, and gesamt selects the
        // heavier rule and padding used for the grand total.
        void Summenzeile(string text, IEnumerable<InventurZeile> teil, bool gesamt)
        {
            var (mengen, wertEk, wertVk) = LagerDienst.Summen(teil);
            var row = table.AddRow();
            row.Format.Font.Bold = true;
            row.TopPadding = Unit.FromMillimeter(gesamt ? 2 : 1);
            row.Borders.Top.Color = gesamt ? Graphit : Linie;
            row.Borders.Top.Width = Unit.FromPoint(gesamt ? 0.8 : 0.4);
            // The label spans both the article number and description columns.
            row.Cells[0].MergeRight = 1;
            row.Cells[0].AddParagraph(text);
            row.Cells[2].AddParagraph(mengen.ToString("#,##0.###", De));
            row.Cells[7].AddParagraph(Euro(wertEk));
            row.Cells[9].AddParagraph(Euro(wertVk));
            if (!gesamt) row.BottomPadding = Unit.FromMillimeter(2);
        }

        table.Format.Font.Size = 8.5;
        // GroupBy yields groups in order of first appearance, not sorted, and collects
        // non-adjacent lines with the same Warengruppe into one group.
        foreach (var gruppe in zeilen.GroupBy(z => z.Warengruppe))
        {
            var g = table.AddRow();
            g.TopPadding = Unit.FromMillimeter(2);
            // The group title spans all ten columns.
            g.Cells[0].MergeRight = 9;
            // An empty group key is shown as "Ohne Warengruppe".
            var tg = g.Cells[0].AddParagraph(gruppe.Key == "" ? "Ohne Warengruppe" : gruppe.Key);
            tg.Format.Font.Bold = true;
            tg.Format.Font.Color = Messing;
            // KeepWith = 1 keeps the title row on the same page as the following row.
            g.KeepWith = 1;                 // Titel nicht von der ersten Zeile trennen
            foreach (var z in gruppe)
            {
                var r = table.AddRow();
                r.Cells[0].AddParagraph(z.Artikel.Artikelnummer);
                r.Cells[1].AddParagraph(z.Artikel.Bezeichnung);
                r.Cells[2].AddParagraph(z.Menge.ToString("#,##0.###", De));
                r.Cells[3].AddParagraph(z.Artikel.Einheit);
                // When there is no original purchase price (Einstand is null), a dash is shown.
                r.Cells[4].AddParagraph(z.Einstand is { } eu ? Euro(eu) : "–");
                r.Cells[5].AddParagraph(Euro(z.Einkauf) + (z.OhneEinkauf ? "*" : ""));
                r.Cells[6].AddParagraph(Euro(z.Bewertung) + (z.Abgewertet ? " ↓" : ""));
                r.Cells[7].AddParagraph(Euro(z.WertEinkauf));
                r.Cells[8].AddParagraph(Euro(z.Verkauf));
                r.Cells[9].AddParagraph(Euro(z.WertVerkauf));
            }
            // With only one distinct group, the subtotal is skipped because it would equal the
            // grand total; Trim turns an empty key into plain "Summe".
            if (zeilen.Select(z => z.Warengruppe).Distinct().Count() > 1)   // Zwischensumme nur bei mehreren Warengruppen
                Summenzeile(("Summe " + gruppe.Key).Trim(), gruppe, false);
        }

        // The grand total is always written; the count is the number of lines passed in, not a sum
        // of quantities.
        Summenzeile($"Gesamt ({zeilen.Count} Artikel)", zeilen, true);
        var wandel = LagerDienst.Wertaenderungstext(zeilen);
        // The note is added only for a non-null, non-empty text.
        if (wandel is { Length: > 0 })
        {
            var w = s.AddParagraph(wandel);
            w.Format.SpaceBefore = Unit.FromMillimeter(5);
            w.Format.Font.Size = 8.5;
        }

        var renderer = new PdfDocumentRenderer(true) { Document = doc };
        renderer.RenderDocument();
        var pdf = renderer.PdfDocument;
        pdf.Info.Title = titel;
        pdf.Info.Author = f.Name;
        pdf.Info.Creator = "BrataZa";
        using var ms = new MemoryStream();
        // false keeps the MemoryStream open so ToArray can read it afterwards.
        pdf.Save(ms, false);
        return ms.ToArray();
    }

    /// <summary>Preisliste/Katalog: Titel, Stand und Einleitung; Artikel untereinander
    /// mit Foto, Bezeichnung, Art.-Nr., Beschreibung, weiteren Fotos und Preis —
    /// optional nach Warengruppen gegliedert.</summary>
    public static byte[] KatalogErstellen(Katalog k, IReadOnlyList<KatalogEintrag> eintraege,
        Firma f, Optionen optionen, int obenErsteMm = 46, int obenFolgeMm = 46)
    {
        Schriften.Einrichten();
        var (doc, s, kopf) = Grundgeruest(k.Titel, f, optionen);
        // Usable width of the portrait page: 210 mm minus kopf and 20 mm.
        double breit = 210 - kopf - 20;      // Hochformat
        // den oberen Seitenrand im Dokument selbst halten: er greift auch auf Folgeseiten
        var rOben = Math.Clamp(obenFolgeMm, 15, 120);
        var rErste = Math.Clamp(obenErsteMm, 15, 120);
        // The first-page margin is never less than the follow-up margin. E.g. first 46 and
        // follow-up 30 give TopMargin 30 and a title SpaceBefore of 16; first 10 and follow-up 30
        // give 30 and 0.
        rErste = Math.Max(rErste, rOben);
        s.PageSetup.TopMargin = Unit.FromMillimeter(rOben);
        // erste Seite: Titel um die Differenz der Ränder tiefer setzen
        var titel = s.AddParagraph(k.Titel.Trim());
        titel.Format.SpaceBefore = Unit.FromMillimeter(rErste - rOben);
        titel.Format.Font.Name = "Archivo";
        titel.Format.Font.Bold = true;
        titel.Format.Font.Size = 20;
        var stand = s.AddParagraph("Stand " + DateTime.Today.ToString("dd.MM.yyyy", De));
        stand.Format.Font.Size = 8.5;
        stand.Format.Font.Color = Leise;
        if (k.Einleitung.Trim() != "")
        {
            var einl = s.AddParagraph(k.Einleitung.Replace("\r", "").Trim());
            einl.Format.SpaceBefore = Unit.FromMillimeter(5);
        }

        // The photo size is clamped between 20 mm and StandardObenMm.
        int fotoMm = Math.Clamp(k.FotoGroesseMm, 20, BelegPdf.StandardObenMm);
        bool mitFoto = eintraege.Any(x => x.Foto != null);   // ohne jedes Foto entfällt die Bildspalte
        bool mitPreis = k.Preis != KatalogPreis.Ohne;       // ohne Preis: nur Bezeichnung + Nr.
        // Photo column = photo size plus 5 mm gap, price column 32 mm; e.g. fotoMm 30 leaves breit
        // − 35 − 32 for the text column.
        int spFoto = mitFoto ? fotoMm + 5 : 0, spPreis = mitPreis ? 32 : 0;
        // je Warengruppe eine eigene Tabelle
        Table? table = null;
        string? grp = null;
        foreach (var e in eintraege)
        {
            // A new table starts with the first entry and, when grouping, at every change of
            // Warengruppe between consecutive entries. Entries of one group that are not adjacent
            // therefore get a second heading and table.
            if (table == null || (k.NachWarengruppen && e.Warengruppe != grp))
            {
                if (k.NachWarengruppen)
                {
                    grp = e.Warengruppe;
                    // An empty group name is printed as "Weitere Artikel".
                    var gt = s.AddParagraph(grp == "" ? "Weitere Artikel" : grp);
                    gt.Format.SpaceBefore = Unit.FromMillimeter(8);
                    gt.Format.SpaceAfter = Unit.FromMillimeter(1);
                    gt.Format.Font.Name = "Archivo";
                    gt.Format.Font.Bold = true;
                    gt.Format.Font.Size = 13;
                    gt.Format.Font.Color = Messing;
                    // KeepWithNext stops the group heading from being left alone at the bottom of
                    // a page.
                    gt.Format.KeepWithNext = true;
                    gt.Format.Borders.Bottom.Color = Messing;          // Trennstrich unter der Warengruppe
                    gt.Format.Borders.Bottom.Width = Unit.FromPoint(0.8);
                }
                else s.AddParagraph().Format.SpaceBefore = Unit.FromMillimeter(4);
                table = s.AddTable();
                table.Rows.LeftIndent = 0;
                if (mitFoto) table.AddColumn(Unit.FromMillimeter(spFoto));
                table.AddColumn(Unit.FromMillimeter(breit - spFoto - spPreis));
                if (mitPreis) table.AddColumn(Unit.FromMillimeter(spPreis));
            }
            var row = table.AddRow();
            row.TopPadding = Unit.FromMillimeter(3);
            row.BottomPadding = Unit.FromMillimeter(3);
            row.Borders.Bottom.Color = Linie;
            row.Borders.Bottom.Width = Unit.FromPoint(0.4);
            // Running cell index, because the photo and price columns may be absent.
            int c = 0;
            if (mitFoto)
            {
                // An entry without a photo leaves its cell empty while other entries still have
                // photos.
                if (e.Foto != null) FotoEinfuegen(row.Cells[c].AddParagraph(), e.Foto, fotoMm);
                c++;
            }
            var text = row.Cells[c++];
            var name = text.AddParagraph(e.Bezeichnung);
            name.Format.Font.Bold = true;
            name.Format.Font.Size = 11;
            if (e.Artikelnummer != "")
            {
                var nr = text.AddParagraph("Art.-Nr. " + e.Artikelnummer);
                nr.Format.Font.Size = 8;
                nr.Format.Font.Color = Leise;
            }
            if (e.Beschreibung.Trim() != "")
            {
                var b = text.AddParagraph(e.Beschreibung.Replace("\r", "").Trim());
                b.Format.SpaceBefore = Unit.FromPoint(4);
                b.Format.Font.Size = 9.5;
            }
            // weitere Artikelfotos, 60 % der Fotogröße (mind. 15 mm), in einer Zeile
            if (e.WeitereFotos is { Count: > 0 } galerie)
            {
                var fotos = text.AddParagraph();
                fotos.Format.SpaceBefore = Unit.FromMillimeter(2);
                // Gallery images are 60 % of the photo size with a 15 mm floor; e.g. 30 mm gives
                // 18 mm, while 20 mm gives 12, raised to 15.
                var galerieMm = Math.Max(15, fotoMm * 0.6);
                for (var i = 0; i < galerie.Count; i++)
                {
                    if (i > 0) fotos.AddText("  ");
                    FotoEinfuegen(fotos, galerie[i], galerieMm);
                }
            }
            if (mitPreis)
            {
                var pc = row.Cells[c];
                var pp = pc.AddParagraph();
                pp.Format.Alignment = ParagraphAlignment.Right;
                // A missing price is printed as "auf Anfrage".
                var fp = pp.AddFormattedText(e.Preis is { } dp ? Euro(dp) : "auf Anfrage");
                fp.Bold = true;
                fp.Size = 11;
                // "je <unit>" appears only when both a unit and a price exist.
                if (e.Einheit != "" && e.Preis != null)
                {
                    var einh = pc.AddParagraph("je " + e.Einheit);
                    einh.Format.Alignment = ParagraphAlignment.Right;
                    einh.Format.Font.Size = 8;
                    einh.Format.Font.Color = Leise;
                }
            }
        }
        // Mehrwertsteuer-Hinweis je nach Preisart
        var ust = k.Preis switch
        {
            KatalogPreis.Endkunde => "Alle Preise in Euro inkl. gesetzlicher Mehrwertsteuer. ",
            KatalogPreis.Haendler => "Alle Preise in Euro netto zzgl. gesetzlicher Mehrwertsteuer. ",
            _ => ""
        };
        var hinweis = s.AddParagraph(ust + "Abbildungen ähnlich. Änderungen und Irrtümer vorbehalten.");
        hinweis.Format.SpaceBefore = Unit.FromMillimeter(6);
        hinweis.Format.Font.Size = 8;
        hinweis.Format.Font.Color = Leise;

        var renderer = new PdfDocumentRenderer(true) { Document = doc };
        renderer.RenderDocument();
        var pdf = renderer.PdfDocument;
        pdf.Info.Title = k.Titel;
        pdf.Info.Author = f.Name;
        pdf.Info.Creator = "BrataZa";
        // den Hintergrund in die fertige PDF legen
        Hintergrund(pdf, optionen);
        using var ms = new MemoryStream();
        pdf.Save(ms, false);
        return ms.ToArray();
    }

    /// <summary>Schmuckzertifikat als PDF; die Größe wird schrittweise verkleinert,
    /// bis das Zertifikat auf eine Seite passt.</summary>
    public static byte[] ZertifikatErstellen(Modelle.Zertifikat z, Firma f, Optionen optionen)
    {
        Schriften.Einrichten();
        PdfSharpCore.Pdf.PdfDocument? pdf = null;
        // Größe verkleinern, falls der Inhalt nicht auf eine Seite passt
        foreach (var (groesseMm, einzeilen) in new[] {
            (85.0, true), (75.0, true), (66.0, true), (58.0, true), (50.0, true), (42.0, true),
            (60.0, false), (50.0, false), (40.0, false), (32.0, false) })
        {
            // Each attempt builds a fresh document, because a rendered MigraDoc document is not
            // resized in place.
            var doc = ZertifikatDokument(z, f, optionen, groesseMm, einzeilen);
            var renderer = new PdfDocumentRenderer(true) { Document = doc };
            renderer.RenderDocument();
            pdf = renderer.PdfDocument;
            if (pdf.PageCount <= 1) break;
        }
        // If no size fits, the PDF from the last attempt (32 mm, false) is used anyway; pdf is
        // non-null because the size list is not empty.
        pdf!.Info.Title = ("Schmuckzertifikat " + z.Nummer).Trim();
        pdf.Info.Author = f.Name;
        pdf.Info.Creator = "BrataZa";
        Hintergrund(pdf, optionen);
        using var ms = new MemoryStream();
        pdf.Save(ms, false);
        return ms.ToArray();
    }

    /// <summary>Wie tief reichen Logo/Firmensatz/freie Kopfzeilen? Damit die Fußzeile
    /// auf der Kopfseite unter den Kopf und nicht in ihn läuft.</summary>
    private static double KopfUntenMm(Firma f, Optionen optionen)
    {
        try
        {
            var (doc, s, _) = Grundgeruest("Kopf", f, optionen);
            // Setting the top margin to HeaderDistance makes body content begin where the header
            // begins, so measured positions match the header's.
            s.PageSetup.TopMargin = s.PageSetup.HeaderDistance;     // nur den Kopfbereich
            // Kopfelemente als Inhalt übernehmen, um ihre Höhe zu messen
            foreach (DocumentObject e in s.Headers.FirstPage.Elements)
            {
                var tp = e as Paragraph;
                if (tp != null) s.Add(tp.Clone());
                else if (e is Table tt) s.Add(tt.Clone());
            }
            // PrepareDocument lays out the pages without drawing, which is enough to read
            // positions.
            var renderer = new DocumentRenderer(doc);
            renderer.PrepareDocument();
            // The lowest bottom edge (Y + height) among all objects on page 1; 0 if the page has
            // none.
            double unten = renderer.GetRenderInfoFromPage(1)
                .Select(i => i.LayoutInfo.ContentArea.Y.Millimeter + i.LayoutInfo.ContentArea.Height.Millimeter)
                .DefaultIfEmpty(0).Max();
            // Results of 12 mm or less are not trusted and fall through to the estimate.
            if (unten > 12) return unten;
        }
        catch { /* Schätzung wenn die Messung scheitert */ }
        // Fallback when the measurement fails or is too small: 38 mm with a non-empty logo,
        // otherwise 34 mm.
        return (f.Logo is { Length: > 0 }) ? 38 : 34;
    }
}
