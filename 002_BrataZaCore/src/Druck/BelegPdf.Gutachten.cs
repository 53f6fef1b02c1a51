/*
 * Builds PDF output for the BelegPdf partial class in two ways: merging several PDF byte arrays
 * into one file, and composing a valuation report as a letter. The report starts with fonts and a
 * base document from Grundgeruest and adds the address field, an absolutely placed info block and
 * a summary table with one row per piece. It then adds one detail block per piece via
 * StueckDrucken, a valuation basis and a signature table. Piece values and totals in the table,
 * the detail blocks and both total rows come from the same GutachtenDienst calls. The MigraDoc
 * document is rendered before Hintergrund edits the finished PdfDocument, and only then is it
 * saved.
 */
using MigraDocCore.DocumentObjectModel;
using MigraDocCore.DocumentObjectModel.Shapes;
using MigraDocCore.DocumentObjectModel.Tables;
using MigraDocCore.Rendering;
using PdfSharp.Pdf;
using PdfSharp.Pdf.Advanced;
using PdfSharp.Pdf.IO;
using BrataZa.Core.Dienste;
using BrataZa.Core.Modelle;

namespace BrataZa.Core.Druck;

/// <summary>
/// Deutsche Geschäftsbriefe als PDF (MigraDoc/PDFsharp): Rechnung, Auftragsbestätigung, Angebot,
/// Lieferschein, Gutschrift, Mahnung, Preisliste. Layout nach DIN 5008 Form B.
/// </summary>
public static partial class BelegPdf
{
    /// <summary>
    /// Zusammendruck wie im DMS-Beleg-Druck: gescannte Beleganhänge hinter ein erzeugtes Dokument
    /// hängen. Unlesbare Anhänge werden übersprungen (Anzahl im Rückgabewert).
    /// </summary>
    public static (byte[] Daten, int UeberspringtAnzahl) Zusammenfuegen(
        IEnumerable<byte[]> teile, string titel)
    {
        // The target document is disposed at the end of the method, so its bytes are copied out
        // with ToArray before returning.
        using var ziel = new PdfDocument();
        ziel.Info.Title = titel;
        ziel.Info.Creator = "BrataZa";
        var ungelesen = 0;
        foreach (var teil in teile)
        {
            try
            {
                using var ms = new MemoryStream(teil);
                // PDFsharp only allows pages from another document to be added when the source is
                // opened in Import mode.
                using var quelle = PdfReader.Open(ms, PdfDocumentOpenMode.Import);
                foreach (var seite in quelle.Pages)
                    ziel.AddPage(seite);
            }
            catch (Exception ex) when (ex is not OutOfMemoryException)
            {
                // Any failure is counted instead of rethrown, including a null part, because new
                // MemoryStream(null) throws. Out-of-memory still propagates.
                ungelesen++;
            }
        }
        if (ziel.PageCount == 0)
            ziel.AddPage(); // ein ausschließlich aus unlesbaren Anhängen bestehendes Ergebnis muss lesbar bleiben
        using var ausgabe = new MemoryStream();
        // Passing false keeps the MemoryStream open so that ToArray can still read it.
        ziel.Save(ausgabe, false);
        // Example: three parts, one of them corrupt, give the pages of the other two plus an
        // unreadable count of 1.
        return (ausgabe.ToArray(), ungelesen);
    }

    /// <summary>Wertgutachten (Versicherung/Scheidung/Nachlass/Verkauf/Ankauf) mit Fotos je Stück.</summary>
    public static byte[] GutachtenErstellen(Gutachten g, Firma f, Optionen optionen)
    {
        Schriften.Einrichten();
        var (doc, sec, oben) = Grundgeruest("Wertgutachten", f, optionen);
        // Example: if Grundgeruest returns 25 for oben, the usable width is 210 − 25 − 20 = 165
        // mm. All column widths below are derived from this value.
        var breite = 210 - oben - 20; // Satzspiegel zwischen den Seitenrändern des Grundgerüsts

        Anschriftfeld(sec, Zeilen(g.Name, g.Anschrift), f, optionen.Absenderzeile, oben, optionen.AnschriftObenMm);
        // The info block is positioned relative to the page, from 125 mm to 190 mm horizontally.
        // With WrapStyle.None the body text does not flow around it, so the title's SpaceBefore
        // has to push the content below it.
        var it = sec.AddTextFrame();
        it.RelativeHorizontal = RelativeHorizontal.Page;
        it.RelativeVertical = RelativeVertical.Page;
        it.Left = Unit.FromMillimeter(125);
        it.Top = Unit.FromMillimeter(optionen.InfoblockObenMm);
        it.Width = Unit.FromMillimeter(65);
        it.WrapFormat.Style = WrapStyle.None;
        it.WrapFormat.DistanceLeft = it.Left.Position;
        var infotab = it.AddTable();
        infotab.Format.Font.Size = Unit.FromPoint(9);
        // The two columns, 35 + 30 mm, fill the 65 mm frame exactly.
        infotab.AddColumn(Unit.FromMillimeter(35));
        infotab.AddColumn(Unit.FromMillimeter(30));
        void Info(string bez, string wert, bool fett)
        {
            var row = infotab.AddRow();
            row.Cells[0].AddParagraph(bez);
            var p = row.Cells[1].AddParagraph(wert);
            p.Format.Font.Bold = fett;
        }
        void Begleitabsatz(string text, double vorMm, double groesse = 10)
        {
            var p = sec.AddParagraph(text);
            p.Format.SpaceBefore = Unit.FromMillimeter(vorMm);
            p.Format.Font.Size = Unit.FromPoint(groesse);
        }
        // A blank number prints "Entwurf". Further down, the PDF title is trimmed, so it then
        // reads just "Wertgutachten".
        Info("Gutachten Nr.", g.Nummer == "" ? "Entwurf" : g.Nummer, true);
        Info("Datum", g.Datum.ToString("dd.MM.yyyy", De), false);
        Info("Stichtag", g.Stichtag.ToString("dd.MM.yyyy", De), false);
        Info("Kundennummer", g.Kundennummer, false);

        // Kopf: Titel, Art/Anlass/Stichtag, Begleittext, Tabelle
        var titel = sec.AddParagraph("Wertgutachten");
        titel.Format.SpaceBefore = Unit.FromMillimeter(optionen.AbstandVorInhaltMm);
        titel.Format.Font.Name = "Archivo";
        titel.Format.Font.Bold = true;
        titel.Format.Font.Size = Unit.FromPoint(14);
        // The subtitle is built as "<value type> · <occasion> · Stichtag dd.MM.yyyy". The occasion
        // part and its separator are dropped when the occasion is blank.
        var art = sec.AddParagraph(GutachtenDienst.WertartName(g.Wertart)
                                   + (g.Anlass.Trim() != "" ? " · " + g.Anlass.Trim() : "")
                                   + " · Stichtag " + g.Stichtag.ToString("dd.MM.yyyy", De));
        art.Format.Font.Color = Leise;
        art.Format.Font.Size = Unit.FromPoint(9.5);
        Begleitabsatz(GutachtenDienst.WertartText(g.Wertart), 5, 9.5);
        if (g.Vorbemerkung.Trim() != "") Begleitabsatz(g.Vorbemerkung, 3);

        var table = sec.AddTable();
        table.Rows.LeftIndent = 0;
        table.AddColumn(Unit.FromMillimeter(12));           // Nr.
        // The description column takes the remaining width. With a width of 165 mm it is 165 − 12
        // − 34 = 119 mm.
        table.AddColumn(Unit.FromMillimeter(breite - 12 - 34)); // Bezeichnung
        table.AddColumn(Unit.FromMillimeter(34));           // Wert
        Kopfzeile(table, "Nr.", "Stück", GutachtenDienst.WertartName(g.Wertart));
        // Only the header cell of column 1 is realigned; the other header cells keep the alignment
        // Kopfzeile gave them.
        Links(table, 1);

        // Row numbers are i + 1, the same numbering StueckDrucken uses, so summary rows and detail
        // blocks correspond.
        for (var i = 0; i < g.Stuecke.Count; i++)
        {
            var s = g.Stuecke[i];
            var row = table.AddRow();
            row.TopPadding = Unit.FromMillimeter(1.5);
            row.BottomPadding = Unit.FromMillimeter(1.5);
            row.Borders.Bottom.Color = Linie;
            row.Borders.Bottom.Width = Unit.FromPoint(0.4);
            row.Cells[0].AddParagraph($"{i + 1}");
            row.Cells[1].AddParagraph(StueckName(s, i));
            Rechts(row.Cells[2], Euro(GutachtenDienst.Wert(g, s)));
        }
        Summenzeile(sec, breite, "Gesamtwert", GutachtenDienst.Gesamtwert(g), 12);

        var ueb = sec.AddParagraph("Die Stücke im Einzelnen");
        ueb.Format.SpaceBefore = Unit.FromMillimeter(10);
        ueb.Format.Font.Name = "Archivo";
        ueb.Format.Font.Bold = true;
        ueb.Format.Font.Size = Unit.FromPoint(12);
        // KeepWithNext keeps this heading on the same page as the first piece block.
        ueb.Format.KeepWithNext = true;

        for (var i = 0; i < g.Stuecke.Count; i++)
            StueckDrucken(sec, g, g.Stuecke[i], i, breite);

        var grund = sec.AddParagraph("Bewertungsgrundlage");
        grund.Format.SpaceBefore = Unit.FromMillimeter(9);
        grund.Format.Font.Bold = true;
        grund.Format.KeepWithNext = true;
        // Only metals with a positive rate for this report are listed. If none have one, the whole
        // rate paragraph is omitted, and the date of the rates is appended only when KurseStand
        // has a value.
        var kurse = GutachtenDienst.Metalle.Where(m => GutachtenDienst.Kurs(g, m) > 0)
            .Select(m => m + " " + Euro(GutachtenDienst.Kurs(g, m))).ToList();
        if (kurse.Count > 0)
            Begleitabsatz("Edelmetallkurse je Gramm Feinmetall am Stichtag: "
                          + string.Join(", ", kurse)
                          + (g.KurseStand is { } k ? " (Stand " + k.ToString("dd.MM.yyyy", De) + ")." : "."),
                          2, 9);
        if (g.Schlusstext.Trim() != "") Begleitabsatz(g.Schlusstext, 2, 9);

        // Schlusssumme, Unterschriften
        Summenzeile(sec, breite, "Gesamtwert (" + GutachtenDienst.WertartName(g.Wertart) + ") am "
                    + g.Stichtag.ToString("dd.MM.yyyy", De), GutachtenDienst.Gesamtwert(g), 11);

        var schluss = sec.AddTable();
        schluss.Rows.LeftIndent = 0; // das Gutachten steht bündig zum Briefkopf (Satzspiegel des Grundgerüsts)
        schluss.KeepTogether = true; // Unterschriftszeile nie allein auf der folgenden Seite
        schluss.AddColumn(Unit.FromMillimeter(60));
        schluss.AddColumn(Unit.FromMillimeter(15));
        // Columns of 60 and 15 mm plus the rest leave a 15 mm gap between the two signature lines.
        // With 165 mm the right column is 90 mm.
        schluss.AddColumn(Unit.FromMillimeter(breite - 75));
        var orte = schluss.AddRow();
        // A minimum height of 20 mm with bottom alignment leaves room above the place and date, so
        // that text sits just above the signature lines.
        orte.Height = Unit.FromMillimeter(20);
        orte.HeightRule = RowHeightRule.AtLeast;
        orte.VerticalAlignment = VerticalAlignment.Bottom;
        orte.Cells[0].AddParagraph((f.Ort.Trim() != "" ? f.Ort.Trim() + ", " : "")
                                   + g.Datum.ToString("dd.MM.yyyy", De));
        var unterschrift = schluss.AddRow();
        // Only cells 0 and 2 get a top border, which draws two separate signature lines with no
        // line over the gap.
        foreach (var c in new[] { 0, 2 })
        {
            unterschrift.Cells[c].Borders.Top.Color = Graphit;
            unterschrift.Cells[c].Borders.Top.Width = Unit.FromPoint(0.6);
        }
        unterschrift.Format.Font.Size = Unit.FromPoint(8);
        unterschrift.Format.Font.Color = Leise;
        unterschrift.Cells[0].AddParagraph("Ort, Datum");
        // The owner is named if present; otherwise the company name is used. If both are blank,
        // the parenthesis is left out.
        var sachverstaendiger = f.Inhaber.Trim() != "" ? f.Inhaber.Trim() : f.Name.Trim();
        unterschrift.Cells[2].AddParagraph("Unterschrift und Stempel"
                                           + (sachverstaendiger != "" ? " (" + sachverstaendiger + ")" : ""));

        // The true argument selects Unicode text encoding. PdfDocument is only available after
        // RenderDocument, and Hintergrund must run on the rendered pages before Save.
        var pdf = new PdfDocumentRenderer(true) { Document = doc };
        pdf.RenderDocument();
        var d = pdf.PdfDocument;
        d.Info.Title = ("Wertgutachten " + g.Nummer).Trim();
        d.Info.Author = f.Name;
        d.Info.Creator = "BrataZa";
        Hintergrund(d, optionen);
        using var ms = new MemoryStream();
        d.Save(ms, false);
        return ms.ToArray();
    }

    /// <summary>Richtet die angegebenen Spalten der Kopfzeile linksbündig aus.</summary>
    static void Links(Table t, params int[] spalten)
    {
        // Reads Rows[0], so the header row must already exist. Cells that are empty or whose first
        // element is not a Paragraph are left unchanged.
        foreach (var c in spalten)
            if (t.Rows[0].Cells[c].Elements.Count > 0 && t.Rows[0].Cells[c].Elements[0] is Paragraph p)
                p.Format.Alignment = ParagraphAlignment.Left;
    }

    /// <summary>
    /// Example: a blank description at index 2 gives "Stück 3".
    /// </summary>
    static string StueckName(GutachtenStueck s, int i)
        => s.Bezeichnung.Trim() != "" ? s.Bezeichnung.Trim() : $"Stück {i + 1}";

    /// <summary>Hervorgehobene Summenzeile (Gesamtwert).</summary>
    static void Summenzeile(Section sec, double breite, string text, decimal betrag, double groesse)
    {
        // Each call adds a separate two-column table right after the current content. The amount
        // column is fixed at 50 mm; with a width of 165 mm the label gets 115 mm. The size
        // parameter applies only to the amount.
        var t = sec.AddTable();
        t.Rows.LeftIndent = 0;
        t.AddColumn(Unit.FromMillimeter(breite - 50));
        t.AddColumn(Unit.FromMillimeter(50));
        var row = t.AddRow();
        row.TopPadding = Unit.FromMillimeter(2.5);
        row.BottomPadding = Unit.FromMillimeter(1);
        row.Borders.Bottom.Color = Graphit;
        row.Borders.Bottom.Width = Unit.FromPoint(0.8);
        var b = row.Cells[0].AddParagraph(text);
        b.Format.Font.Bold = true;
        var w = row.Cells[1].AddParagraph(Euro(betrag));
        w.Format.Alignment = ParagraphAlignment.Right;
        w.Format.Font.Bold = true;
        w.Format.Font.Size = Unit.FromPoint(groesse);
    }

    /// <summary>Einzelstück mit Fotos, Punze/Maßen, Metall, Steinen und Wertanteil.</summary>
    static void StueckDrucken(Section sec, Gutachten g, GutachtenStueck s, int i, double breite)
    {
        // The first photo in the sorted order is printed large, and every later one is printed
        // small.
        var fotos = GutachtenDienst.FotosSortiert(s);
        var fotoB = 58.0; // Fotospalte
        var wertB = 30.0;
        // Example: with a width of 165 mm the middle text column is 165 − 58 − 30 = 77 mm.
        var textB = breite - fotoB - wertB;

        var table = sec.AddTable();
        table.Rows.LeftIndent = 0;
        // KeepTogether keeps each piece's single-row table on one page instead of splitting photos
        // from text.
        table.KeepTogether = true;
        table.AddColumn(Unit.FromMillimeter(fotoB));
        table.AddColumn(Unit.FromMillimeter(textB));
        table.AddColumn(Unit.FromMillimeter(wertB));
        var row = table.AddRow();
        // The first piece gets more top padding and a heavier Graphit rule to separate it from the
        // section heading. Later pieces get a thinner Linie rule.
        row.TopPadding = Unit.FromMillimeter(i == 0 ? 8 : 5);
        row.BottomPadding = Unit.FromMillimeter(5);
        row.Borders.Top.Color = i == 0 ? Graphit : Linie;
        row.Borders.Top.Width = Unit.FromPoint(i == 0 ? 0.8 : 0.5);
        row.VerticalAlignment = VerticalAlignment.Top;

        // Fotos
        var fotoZelle = row.Cells[0];
        table.Columns[0].RightPadding = Unit.FromMillimeter(5);
        if (fotos.Count > 0)
        {
            // The main photo is 58 − 5 = 53 mm wide, so it fits within the column's 5 mm right
            // padding.
            FotoEinfuegen(fotoZelle.AddParagraph(), fotos[0].Daten, fotoB - 5);
            if (fotos.Count > 1)
            {
                // weitere Fotos klein darunter
                var reihe = fotoZelle.AddParagraph();
                reihe.Format.SpaceBefore = Unit.FromMillimeter(1.5);
                foreach (var zw in fotos.Skip(1))
                {
                    // The small photos, 16.5 mm each with a space between them, share one
                    // paragraph and wrap at the cell width.
                    FotoEinfuegen(reihe, zw.Daten, 16.5);
                    reihe.AddText(" ");
                }
            }
        }

        // Mitte: Punze, Maße, Metall, Steine
        var mitte = row.Cells[1];
        table.Columns[1].RightPadding = Unit.FromMillimeter(3);
        var kopf = mitte.AddParagraph($"{i + 1}. {StueckName(s, i)}");
        kopf.Format.Font.Name = "Archivo";
        kopf.Format.Font.Bold = true;
        kopf.Format.Font.Size = Unit.FromPoint(11);
        kopf.Format.SpaceAfter = Unit.FromPoint(3);
        if (s.Beschreibung.Trim() != "")
            foreach (var zeile in s.Beschreibung.Replace("\r", "").Split('\n', StringSplitOptions.RemoveEmptyEntries))
            {
                var p = mitte.AddParagraph(zeile.Trim());
                p.Format.Font.Size = Unit.FromPoint(9);
                p.Format.SpaceAfter = Unit.FromPoint(2);
            }

        // The weight appears only when it has a value above zero. Entries whose value is blank are
        // removed, so Punze "585" with the rest blank prints just "Punze: 585".
        var stammdaten = new[]
        {
            ("Punze", s.Punze), ("Maße", s.Masse),
            ("Gewicht", s.Gesamtgewicht is > 0 ? Gramm(s.Gesamtgewicht.Value, 2) : ""),
            ("Zustand", s.Zustand)
        }.Where(x => x.Item2.Trim() != "").Select(x => x.Item1 + ": " + x.Item2.Trim()).ToList();
        if (stammdaten.Count > 0)
        {
            var p = mitte.AddParagraph(string.Join("  ·  ", stammdaten));
            p.Format.Font.Size = Unit.FromPoint(8.5);
            p.Format.Font.Color = Leise;
            p.Format.SpaceAfter = Unit.FromPoint(2);
        }

        // The nested table is built on its own and attached to the middle cell only if at least
        // one group added rows. Its columns take 77 − 3 − 22 = 52 mm for the text and 22 mm for
        // the amount, which allows for the middle column's 3 mm right padding.
        var innen = new Table();
        void Gruppe(string titel)
        {
            var r = innen.AddRow();
            r.TopPadding = Unit.FromMillimeter(2);
            var p = r.Cells[0].AddParagraph(titel.ToUpperInvariant());
            p.Format.Font.Bold = true;
            p.Format.Font.Size = Unit.FromPoint(7.5);
            p.Format.Font.Color = Leise;
            r.Borders.Bottom.Color = Linie;
            r.Borders.Bottom.Width = Unit.FromPoint(0.4);
        }
        void Posten(string text, string zusatz, decimal betrag)
        {
            var r = innen.AddRow();
            r.TopPadding = Unit.FromPoint(1.5);
            r.Cells[0].AddParagraph(text);
            if (zusatz != "")
            {
                var z = r.Cells[0].AddParagraph(zusatz);
                z.Format.Font.Size = Unit.FromPoint(7.5);
                z.Format.Font.Color = Leise;
            }
            Rechts(r.Cells[1], Euro(betrag));
        }
        innen.Borders.Visible = false;
        innen.Format.Font.Size = Unit.FromPoint(8.5);
        innen.AddColumn(Unit.FromMillimeter(textB - 3 - 22));
        innen.AddColumn(Unit.FromMillimeter(22));

        // Metals with zero weight are skipped. Each line shows the alloy and gross weight to 2
        // decimals, with the fine weight to 3 decimals times the rate as a smaller note.
        var metalle = s.Metalle.Where(m => m.Gewicht > 0).ToList();
        if (metalle.Count > 0)
        {
            Gruppe("Edelmetall");
            foreach (var m in metalle)
                Posten(GutachtenDienst.LegierungText(m) + ", " + Gramm(m.Gewicht, 2),
                       Gramm(GutachtenDienst.Fein(m), 3) + " fein × " + Euro(GutachtenDienst.Kurs(g, m.Metall)),
                       GutachtenDienst.Metallwert(g, m));
        }

        // A stone is listed if it has a type, a positive value or a positive carat weight. For
        // several stones, the count prefix and "zus." mark the weight as a total.
        var steine = s.Steine.Where(x => x.Steinart.Trim() != "" || x.Wert > 0 || x.Karat is > 0).ToList();
        if (steine.Count > 0)
        {
            Gruppe("Edelsteine");
            foreach (var x in steine)
            {
                var teil1 = string.Join(", ", new[] { (x.Anzahl > 1 ? $"{x.Anzahl} × " : "") + x.Steinart.Trim(),
                    x.Schliff.Trim(), x.Karat is > 0 ? Edelstein.Gewicht(x.Karat) + (x.Anzahl > 1 ? " zus." : "") : "" }
                    .Where(y => y.Trim() != ""));
                var zusatz = string.Join(" · ", new[] { x.Farbe.Trim() != "" ? "Farbe " + x.Farbe.Trim() : "",
                    x.Reinheit.Trim() != "" ? "Reinheit " + x.Reinheit.Trim() : "", x.Bemerkung.Trim() }
                    .Where(y => y != ""));
                Posten(teil1, zusatz, x.Wert);
            }
        }

        // Any nonzero labour value is printed, including negative ones.
        if (s.Arbeitswert != 0)
        {
            Gruppe("Herstellung");
            Posten("Herstellungsaufwand", "Arbeit, Fassen, Gestaltung", s.Arbeitswert);
        }
        if (innen.Rows.Count > 0) mitte.Elements.Add(innen);

        // Wertanteil
        var preisZelle = row.Cells[2];
        // The value cell shows the value type name as a small label above the piece's bold value
        // from GutachtenDienst.Wert.
        var wertL = preisZelle.AddParagraph(GutachtenDienst.WertartName(g.Wertart));
        wertL.Format.Alignment = ParagraphAlignment.Right;
        wertL.Format.Font.Size = Unit.FromPoint(7.5);
        wertL.Format.Font.Color = Leise;
        var wert = preisZelle.AddParagraph(Euro(GutachtenDienst.Wert(g, s)));
        wert.Format.Alignment = ParagraphAlignment.Right;
        wert.Format.Font.Bold = true;
        wert.Format.Font.Size = Unit.FromPoint(12);
    }
}
