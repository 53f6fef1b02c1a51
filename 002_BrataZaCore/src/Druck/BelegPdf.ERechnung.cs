/*
 * Lays out a received e-invoice as a readable PDF page with MigraDoc. It draws a header table with
 * the supplier block beside the invoice dates and references, then a buyer line and a table of
 * line items. Below those come a sums table, payment details, the invoice's free-text notes and a
 * closing note that the electronic invoice itself is authoritative. The shared helpers Schlicht,
 * Kennzeile, Angaben, Angabe and Fertig frame the document. Fertig returns the finished bytes.
 */
using MigraDocCore.DocumentObjectModel;
using MigraDocCore.DocumentObjectModel.Tables;

namespace BrataZa.Core.Druck;

public static partial class BelegPdf
{
    /// <summary>
    /// Lesbare Ansicht einer empfangenen E-Rechnung – damit sie (nach § 14b UStG
    /// aufbewahrungspflichtig) nicht nur in der XML liegt, sondern für den Prüfer direkt
    /// lesbar ist. Ausdrücklich als „Ansicht" des unveränderten Originals gekennzeichnet
    /// (GoBD): das rechtlich maßgebliche Dokument ist der zugeferierte Datensatz.
    /// </summary>
    public static byte[] ERechnungAnsicht(GeleseneRechnung r, string belegnummer)
    {
        // Trim drops the joining space when one part is empty: an empty Art with Nummer "R-1"
        // gives the title "R-1".
        string titel = (r.Art + " " + r.Nummer).Trim();
        var (dok, sec) = Schlicht(titel, false);
        Kennzeile(sec, "Lesbare Ansicht einer E-Rechnung (" + r.Format + ") · erstellt von BrataZa"
                       + (belegnummer != "" ? " · Belegeingang " + belegnummer : ""));

        // Kopf: Lieferant + Rechnungsdaten in zwei schlichten Spalten.
        var infos = new List<(string, string, bool)>();   // label, wert, fett
        // Only non-blank values become rows, so the header never shows a label without a value.
        void Info(string l, string? v, bool fett = false) { if (!string.IsNullOrWhiteSpace(v)) infos.Add((l, v!, fett)); }
        Info(r.Art, r.Nummer, true);
        Info("Datum", r.Datum?.ToString("dd.MM.yyyy", De));
        if (r.LeistungVon is { } lv)
        {
            // A range is printed only when an end date exists and differs from the start;
            // otherwise the single start date is shown.
            Info("Leistung", r.LeistungBis is { } lb && lb != lv
                ? $"{lv:dd.MM.yyyy} – {lb:dd.MM.yyyy}" : lv.ToString("dd.MM.yyyy", De));
        }
        Info("Fällig am", r.Faellig?.ToString("dd.MM.yyyy", De));
        Info("Bestellung", r.Bestellnummer);
        Info("Käufer-Referenz", r.Leitweg);

        var kopf = sec.AddTable();
        kopf.AddColumn(Unit.FromMillimeter(95)); kopf.AddColumn(Unit.FromMillimeter(32)); kopf.AddColumn(Unit.FromMillimeter(45));
        kopf.Columns[2].Format.Alignment = ParagraphAlignment.Right;
        // At least one row is created even with no info entries, because Rows[0] is read just
        // below for the supplier cell.
        for (int i = 0; i < Math.Max(1, infos.Count); i++)
        {
            var zl = kopf.AddRow();
            if (i < infos.Count)
            {
                // Labels go in the middle column and values in the right-aligned last column;
                // column 0 is left free for the supplier block.
                zl.Cells[1].AddParagraph(infos[i].Item1).Format.Font.Color = Leise;
                zl.Cells[2].AddParagraph(infos[i].Item2).Format.Font.Bold = infos[i].Item3;
            }
        }
        var lie = kopf.Rows[0].Cells[0];
        // The supplier cell spans every header row; with 5 info rows, MergeDown is 4.
        lie.MergeDown = kopf.Rows.Count - 1;
        var liePara = lie.AddParagraph(r.Verkaeufer == "" ? "(Verkäufer ohne Namen)" : r.Verkaeufer);
        liePara.Format.Font.Bold = true;
        liePara.Format.Font.Size = 12;
        foreach (var a in r.VerkaeuferAnschrift) lie.AddParagraph(a);
        if (r.VerkaeuferUstId != "") lie.AddParagraph("USt-IdNr. " + r.VerkaeuferUstId).Format.Font.Color = Leise;
        if (r.VerkaeuferSteuernummer != "") lie.AddParagraph("Steuernummer " + r.VerkaeuferSteuernummer).Format.Font.Color = Leise;
        if (r.VerkaeuferKontakt != "") lie.AddParagraph(r.VerkaeuferKontakt).Format.Font.Color = Leise;

        var an = sec.AddParagraph();
        an.Format.SpaceBefore = Unit.FromMillimeter(6);
        an.AddFormattedText("Rechnung an: ", TextFormat.NotBold).Color = Leise;
        // The buyer name and address lines are joined, with empty parts skipped. An empty Kaeufer
        // with address "Str. 1", "12345 Ort" prints "Str. 1, 12345 Ort".
        an.AddText(string.Join(", ", new[] { r.Kaeufer }.Concat(r.KaeuferAnschrift).Where(x => x != "")));

        // Positionen. Die Bezeichnung ist die Leistungsbeschreibung des Lieferanten – für den
        // Prüfer also einzeln lesbar.
        var pos = sec.AddTable();
        pos.Format.Font.Size = 8.5;
        pos.TopPadding = Unit.FromPoint(1.5);
        pos.BottomPadding = Unit.FromPoint(1.5);
        double[] posMm = [8, 0, 16, 14, 22, 12, 24];
        // The description column takes whatever is left of 172 mm. The other columns sum to 96 mm
        // (slot 1 is still 0 at that point), so it gets 76 mm.
        posMm[1] = 172 - posMm.Sum();
        foreach (var mm in posMm) pos.AddColumn(Unit.FromMillimeter(mm));
        // Right-aligns the numeric columns: Menge, Einzelpreis, USt and Betrag netto.
        foreach (int c in new[] { 2, 4, 5, 6 }) pos.Columns[c].Format.Alignment = ParagraphAlignment.Right;
        pos.Columns[3].LeftPadding = Unit.FromMillimeter(2);
        var ph = pos.AddRow();
        // HeadingFormat makes MigraDoc repeat this header row at the top of each page the table
        // runs onto.
        ph.HeadingFormat = true;
        ph.Format.Font.Bold = true;
        ph.TopPadding = Unit.FromMillimeter(6);
        ph.Borders.Bottom.Color = Graphit;
        ph.Borders.Bottom.Width = Unit.FromPoint(0.8);
        var kb = new[] { "Pos.", "Bezeichnung", "Menge", "Einh.", "Einzelpreis", "USt", "Betrag netto" };
        for (int i = 0; i < kb.Length; i++) ph.Cells[i].AddParagraph(kb[i]);
        // Positions are numbered 1, 2, 3… in list order, independent of any numbering in the
        // invoice data.
        int pn = 0;
        foreach (var z in r.Zeilen)
        {
            var row = pos.AddRow();
            row.Borders.Bottom.Color = Linie;
            row.Borders.Bottom.Width = Unit.FromPoint(0.3);
            row.Cells[0].AddParagraph((++pn).ToString());
            row.Cells[1].AddParagraph(z.Bezeichnung);
            if (z.Nummer != "") row.Cells[1].AddParagraph("Art.-Nr. " + z.Nummer).Format.Font.Color = Leise;
            // Up to three decimals, with trailing zeros dropped, so 2.500 prints as 2.5 in the De
            // notation.
            row.Cells[2].AddParagraph(z.Menge.ToString("#,##0.###", De));
            row.Cells[3].AddParagraph(z.Einheit);
            // Shows at least two and up to four decimals; a missing unit price leaves the cell
            // empty.
            row.Cells[4].AddParagraph(z.Einzelpreis?.ToString("#,##0.00##", De) ?? "");
            // A rate of 19 prints as "19 %"; a line without a rate stays blank.
            row.Cells[5].AddParagraph(z.Satz is { } s ? $"{s:0.##} %" : "");
            row.Cells[6].AddParagraph(z.Betrag.ToString("N2", De));
        }

        // Summen, rechtsbündig freistehend.
        var sum = sec.AddTable();
        sum.Format.Font.Size = 9.5;
        sum.AddColumn(Unit.FromMillimeter(112)); sum.AddColumn(Unit.FromMillimeter(36)); sum.AddColumn(Unit.FromMillimeter(24));
        sum.Columns[2].Format.Alignment = ParagraphAlignment.Right;
        sum.AddRow().Height = Unit.FromMillimeter(3);
        Zeile("Summe netto", r.Netto);
        // Per-rate lines are used when tax subtotals exist; otherwise only the single total tax is
        // shown.
        if (r.Steuern.Count > 0)
            foreach (var s in r.Steuern)
                Zeile($"USt {s.Satz:0.##} % auf {s.Basis.ToString("N2", De)}", s.Betrag);
        else
            Zeile("Umsatzsteuer", r.Steuer);
        Zeile("Gesamtbetrag", r.Brutto, fett: true, linie: true);
        // A null amount fails the pattern, so only a positive prepaid amount gets a line.
        if (r.Vorausbezahlt is > 0) Zeile("Bereits gezahlt", r.Vorausbezahlt);
        // "Zu zahlen" appears only when it differs from the gross total, which avoids a duplicate
        // figure.
        if (r.Zahlbetrag != null && r.Zahlbetrag != r.Brutto) Zeile("Zu zahlen", r.Zahlbetrag, fett: true);

        // This local function is declared after its first calls, which C# allows. It appends to
        // the sum table captured above.
        void Zeile(string l, decimal? v, bool fett = false, bool linie = false)
        {
            var row = sum.AddRow();
            if (fett) row.Format.Font.Bold = true;
            if (linie) row.Borders.Top.Color = Graphit;
            row.Cells[1].AddParagraph(l);
            row.Cells[2].AddParagraph(v?.ToString("N2", De) ?? "");
        }

        // Zahlung.
        sec.AddParagraph().Format.SpaceBefore = Unit.FromMillimeter(6);
        var za = Angaben(sec, 40, 132);
        Angabe(za, "Zahlungsbedingungen", r.Zahlungsbedingungen);
        Angabe(za, "Empfänger", r.Kontoinhaber);
        // The IBAN is shown after formatting through IbanPruefer.Formatieren, not as raw data.
        Angabe(za, "IBAN", BrataZa.Core.Dienste.IbanPruefer.Formatieren(r.Iban));
        Angabe(za, "BIC", r.Bic);
        Angabe(za, "Verwendungszweck", r.Verwendungszweck);

        foreach (var h in r.Hinweise)
        {
            // Each note from the invoice becomes its own small paragraph, in the order received.
            var p = sec.AddParagraph(h);
            p.Format.SpaceBefore = Unit.FromMillimeter(3);
            p.Format.Font.Size = 8.5;
        }

        // Hinweis auf den Charakter der Darstellung.
        var fuss = sec.AddParagraph("Diese Ansicht wurde aus den Daten der E-Rechnung erzeugt. Rechtlich maßgeblich ist "
                          + "die elektronische Rechnung des Lieferanten, die BrataZa unverändert aufbewahrt.");
        fuss.Format.SpaceBefore = Unit.FromMillimeter(8);
        fuss.Format.Font.Size = 7.5;
        fuss.Format.Font.Color = Leise;

        return Fertig(dok, titel, r.Verkaeufer);
    }
}
