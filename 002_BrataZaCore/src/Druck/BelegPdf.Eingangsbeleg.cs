/*
 * Builds the PDFs for incoming receipts: a receipt sheet with scanned images, a substitute receipt
 * with a signature block, and a landscape-width overview grouped by area. Each method opens its
 * document with Schlicht, fills one section and returns the bytes from Fertig. Bilder is shared by
 * the first two. It appends images after the data and scales each to fit the page.
 */
using MigraDocCore.DocumentObjectModel;
using MigraDocCore.DocumentObjectModel.Shapes;
using MigraDocCore.DocumentObjectModel.Tables;
using MigraDocCore.Rendering;
using PdfSharp.Fonts;
using BrataZa.Core.Modelle;

namespace BrataZa.Core.Druck;

/// <summary>
/// Die in diesem Programm erzeugten PDFs: Eigenbelege, Belegblätter, Übersichten
/// sowie die Lese-Ansicht einer empfangenen E-Rechnung – bewusst schlicht.
/// </summary>
public static partial class BelegPdf
{
    /// <summary>
    /// The data table comes first. Hospitality receipts get extra fields and a signature line, and
    /// the receipt images follow at the end.
    /// </summary>
    public static byte[] Belegblatt(Eingangsbeleg b, IReadOnlyList<byte[]> bilder, Firma f)
    {
        string titel = "Beleg " + b.Nummer;
        var (dokument, sec) = Schlicht(titel, false);
        Kennzeile(sec, $"{f.Name} · Belegeingang · erfasst am {b.ErfasstAm:dd.MM.yyyy}");
        // Trimming spaces and dashes removes the separator when a part is empty: an empty Art with
        // Lieferant "X" gives "X".
        Ueberschrift(sec, (b.Art + " – " + b.Lieferant).Trim(' ', '–'), 13);

        var t = Angaben(sec, 34, 138);
        t.Rows.LeftIndent = 0;
        Angabe(t, "Beleg-Nr.", b.Nummer, fett: true);
        Angabe(t, "Datum", b.Datum.ToString("dd.MM.yyyy", De));
        Angabe(t, "Betrag", Euro(b.Betrag), fett: true);
        if (b.Umsatzsteuer is { } ust) Angabe(t, "darin USt", Euro(ust));
        Angabe(t, "Rechnungs-Nr.", b.Rechnungsnummer);
        // The payment method and the paid date are joined with ", ", and whichever is missing is
        // left out.
        Angabe(t, "Bezahlt", string.Join(", ", new[] { b.Zahlart, b.BezahltAm?.ToString("dd.MM.yyyy", De) ?? "" }.Where(x => x != "")));
        Angabe(t, "Bemerkung", b.Bemerkung);

        if (b.IstBewirtung)
        {
            Angabe(t, "Anlass", b.Anlass);
            Angabe(t, "Bewirtete Personen", b.Teilnehmer);
            // The host falls back to the company name when no owner is set.
            Angabe(t, "Bewirtender", f.Inhaber != "" ? f.Inhaber : f.Name);
            var unterschrift = sec.AddParagraph("Ort, Datum, Unterschrift: ______________________________________________");
            unterschrift.Format.SpaceBefore = Unit.FromMillimeter(10);
            unterschrift.Format.Font.Size = 9;
            var nachweis = sec.AddParagraph("Angaben zum Nachweis von Bewirtungsaufwendungen nach § 4 Abs. 5 Nr. 2 EStG.");
            nachweis.Format.Font.Size = 7.5;
            nachweis.Format.Font.Color = Leise;
        }

        // A hospitality receipt already carries the signature block, so its first image starts a
        // new page. Otherwise the first image may stay on page 1, at most 185 mm tall.
        Bilder(sec, bilder, !b.IstBewirtung, 185);
        return Fertig(dokument, titel, f.Name);
    }

    /// <param name="hoeheSeite1Mm">Auf der mit Kopf und Daten gefüllten ersten Seite ist
    /// weniger Platz.</param>
    private static void Bilder(Section sec, IReadOnlyList<byte[]> bilder, bool erstesAufSeite1, double hoeheSeite1Mm)
    {
        for (int i = 0; i < bilder.Count; i++)
        {
            // Only the first image can share page 1, and only when the caller allows it. Every
            // other image gets a page break before it.
            bool seite1 = i == 0 && erstesAufSeite1;
            var p = seite1 ? sec.AddParagraph() : sec.AddParagraph();
            if (seite1) p.Format.SpaceBefore = Unit.FromMillimeter(6);
            else p.Format.PageBreakBefore = true;
            p.Format.Alignment = ParagraphAlignment.Center;
            var (w, h) = BildGroesse(bilder[i]);
            double ziel = 172, hoehe = seite1 ? hoeheSeite1Mm : 245;
            // The scale is the smaller of the two fit ratios. Math.Max(1, …) keeps a zero
            // dimension from dividing by zero. Example: w=1000, h=2000 on page 1 gives min(0.172,
            // 0.0925), a width of 92.5 mm and a height of 185.
            double f = Math.Min(ziel / Math.Max(1, w), hoehe / Math.Max(1, h));
            var img = p.AddImage(Bild(bilder[i]));
            // Only the width is set; the locked aspect ratio derives the height from it.
            img.LockAspectRatio = true;
            img.Width = Unit.FromMillimeter(w * f);
        }
    }

    /// <summary>
    /// A substitute receipt for spending without a proper invoice. Empty supplier and subject print
    /// as "–", and an empty reason defaults to "Keine Rechnung erhalten".
    /// </summary>
    public static byte[] Eigenbeleg(Eingangsbeleg b, IReadOnlyList<byte[]> bilder, Firma f)
    {
        string titel = "Eigenbeleg " + b.Nummer;
        var (dokument, sec) = Schlicht(titel, false);
        Kennzeile(sec, f.Name + " · " + string.Join(", ", new[] { f.Strasse, (f.Plz + " " + f.Ort).Trim() }.Where(x => x != "")));

        Ueberschrift(sec, "Eigenbeleg", 15);
        var unter = sec.AddParagraph("Ersatzbeleg für eine Ausgabe ohne ordnungsgemäße Rechnung");
        unter.Format.Font.Color = Leise;
        unter.Format.SpaceAfter = Unit.FromMillimeter(6);

        var t = Angaben(sec, 48, 124);
        Angabe(t, "Beleg-Nr.", b.Nummer, fett: true);
        Angabe(t, "Datum der Ausgabe", b.Datum.ToString("dd.MM.yyyy", De));
        Angabe(t, "Betrag (brutto)", Euro(b.Betrag), fett: true);
        Angabe(t, "Empfänger (Zahlung an)", b.Lieferant == "" ? "–" : b.Lieferant);
        Angabe(t, "Gegenstand / Leistung", b.Gegenstand == "" ? "–" : b.Gegenstand);
        Angabe(t, "Art der Ausgabe", b.Art);
        Angabe(t, "Bestell-/Vorgangs-Nr.", b.Rechnungsnummer);
        Angabe(t, "Bezahlt", string.Join(", ", new[] { b.Zahlart, b.BezahltAm?.ToString("dd.MM.yyyy", De) ?? "" }.Where(x => x != "")));
        Angabe(t, "Grund für den Eigenbeleg", b.Grund == "" ? "Keine Rechnung erhalten" : b.Grund);
        Angabe(t, "Bemerkung", b.Bemerkung);
        // One image reads "1 Bild" and three read "3 Bilder"; with no images the value is empty.
        Angabe(t, "Anlagen", bilder.Count == 0 ? "" : $"{bilder.Count} Bild{(bilder.Count == 1 ? "" : "er")} (z. B. Bestellbestätigung, Zahlungsnachweis), auf den folgenden Seiten");

        var hinweis = sec.AddParagraph(EigenbelegHinweis);
        hinweis.Format.SpaceBefore = Unit.FromMillimeter(8);
        hinweis.Format.Font.Size = 8.5;
        hinweis.Format.Font.Bold = true;

        sec.AddParagraph("Ich bestätige die Richtigkeit der Angaben.").Format.SpaceBefore = Unit.FromMillimeter(10);
        // The signature row has a 60 mm place/date cell, a 10 mm gap and a 90 mm signature cell,
        // with lines under the two outer cells.
        var unt = sec.AddTable();
        unt.AddColumn(Unit.FromMillimeter(60));
        unt.AddColumn(Unit.FromMillimeter(10));
        unt.AddColumn(Unit.FromMillimeter(90));
        var ur = unt.AddRow();
        ur.Height = Unit.FromMillimeter(16);
        // The 16 mm row height with bottom alignment puts the prefilled place and date directly on
        // the line.
        ur.VerticalAlignment = VerticalAlignment.Bottom;
        ur.Cells[0].AddParagraph((f.Ort != "" ? f.Ort + ", " : "") + DateTime.Today.ToString("dd.MM.yyyy"));
        ur.Cells[0].Borders.Bottom.Width = ur.Cells[2].Borders.Bottom.Width = Unit.FromPoint(0.6);
        var ul = unt.AddRow();
        ul.Format.Font.Size = 7.5;
        ul.Format.Font.Color = Leise;
        ul.Cells[0].AddParagraph("Ort, Datum");
        ul.Cells[2].AddParagraph("Unterschrift" + (f.Inhaber != "" ? " (" + f.Inhaber + ")" : ""));

        // Every image here starts on its own page, so the page-1 height of 0 is never used.
        Bilder(sec, bilder, false, 0);
        return Fertig(dokument, titel, f.Name);
    }

    /// <summary>
    /// Rows are grouped by Bereich, and LINQ GroupBy keeps the order in which each area first
    /// appears. Each group gets a merged title row and its rows, plus a sum row except for bank
    /// statements.
    /// </summary>
    public static byte[] Uebersicht(string titel, IReadOnlyList<UebersichtZeile> zeilen, Firma f)
    {
        var (dokument, sec) = Schlicht(titel, true);

        Kennzeile(sec, f.Name + " · erstellt am " + DateTime.Today.ToString("dd.MM.yyyy") + " mit BrataZa");
        Ueberschrift(sec, titel, 16);

        var t = sec.AddTable();
        t.Format.Font.Size = 8;
        t.TopPadding = Unit.FromPoint(1.2);
        t.BottomPadding = Unit.FromPoint(1.2);
        double[] bm = { 24, LogoHoeheMm, 34, 0, 30, 22, LogoHoeheMm, 24, 50 };
        // The Kunde / Lieferant column gets what remains of 259 mm after the fixed widths.
        bm[3] = 259 - bm.Sum();
        foreach (var mm in bm) t.AddColumn(Unit.FromMillimeter(mm));
        t.Columns[5].Format.Alignment = t.Columns[6].Format.Alignment = ParagraphAlignment.Right;
        t.Columns[7].LeftPadding = Unit.FromMillimeter(3);
        var k = t.AddRow();
        k.HeadingFormat = true;
        k.Format.Font.Bold = true;
        k.Borders.Bottom.Color = Graphit;
        k.Borders.Bottom.Width = Unit.FromPoint(0.8);
        var kb = new[] { "Nr.", "Datum", "Art", "Kunde / Lieferant", "Rechnungs-Nr.", "Betrag", "USt", "Zahlart", "Datei im Paket" };
        for (int i = 0; i < kb.Length; i++) k.Cells[i].AddParagraph(kb[i]);

        var bereiche = zeilen.GroupBy(z => z.Bereich).ToArray();
        foreach (var bereich in bereiche)
        {
            var hd = t.AddRow();
            hd.TopPadding = Unit.FromMillimeter(2);
            // The area title spans all nine columns, and KeepWith keeps it on the same page as its
            // first data row.
            hd.Cells[0].MergeRight = bm.Length - 1;
            var hp = hd.Cells[0].AddParagraph(bereich.Key);
            hp.Format.Font.Bold = true;
            hp.Format.Font.Color = Messing;
            hd.KeepWith = 1;

            foreach (var z in bereich)
            {
                var row = t.AddRow();
                row.Borders.Bottom.Color = Linie;
                row.Borders.Bottom.Width = Unit.FromPoint(0.3);
                row.Cells[0].AddParagraph(z.Nummer);
                row.Cells[1].AddParagraph(z.Datum.ToString("dd.MM.yyyy", De));
                row.Cells[2].AddParagraph(z.Art);
                row.Cells[3].AddParagraph(z.Partner);
                if (z.Hinweis != "") row.Cells[3].AddParagraph(z.Hinweis).Format.Font.Color = Leise;
                row.Cells[4].AddParagraph(z.Rechnungsnummer);
                // Bank statement rows show no amount, and that area gets no sum row below.
                row.Cells[5].AddParagraph(z.Bereich == "Kontoauszüge" ? "" : Euro(z.Betrag));
                row.Cells[6].AddParagraph(z.Umsatzsteuer == null ? "" : Euro(z.Umsatzsteuer.Value));
                row.Cells[7].AddParagraph(z.Zahlart);
                row.Cells[8].AddParagraph(Path.GetFileName(z.Datei)).Format.Font.Size = 7;
            }
            if (bereich.Key != "Kontoauszüge")
            {
                var s = t.AddRow();
                s.Format.Font.Bold = true;
                s.Cells[3].AddParagraph($"Summe {bereich.Key} ({bereich.Count()})");
                s.Cells[5].AddParagraph(Euro(bereich.Sum(z => z.Betrag)));
                var mit = bereich.Where(z => z.Umsatzsteuer != null).ToList();
                // VAT is summed only over rows that have a value. If no row in the area has VAT,
                // the cell stays empty rather than showing zero.
                if (mit.Count > 0) s.Cells[6].AddParagraph(Euro(mit.Sum(z => z.Umsatzsteuer!.Value)));
            }
        }
        // With no rows, the table holds only its header, followed by this notice.
        if (zeilen.Count == 0)
            sec.AddParagraph("Für diesen Zeitraum sind keine Belege vorhanden.").Format.SpaceBefore = Unit.FromMillimeter(6);

        return Fertig(dokument, titel, f.Name);
    }
}
