/*
 * Builds the MigraDoc document for a jewellery certificate, using a page frame from Grundgeruest
 * and the layout settings in Optionen. The page is filled top to bottom in call order: a centred
 * title with a brass rule, number and date, the photos, the name and description lines, a table of
 * details, optional free text and a block for place, date and signature. The local helper Zeile
 * only collects detail rows into a list, and the table is drawn from that list afterwards, so
 * every Zeile call must come before the table is built.
 */
using MigraDocCore.DocumentObjectModel;
using MigraDocCore.DocumentObjectModel.Tables;
using BrataZa.Core.Dienste;
using BrataZa.Core.Modelle;

namespace BrataZa.Core.Druck;

public static partial class BelegPdf
{
    private static readonly System.Globalization.CultureInfo De = System.Globalization.CultureInfo.GetCultureInfo("de-DE");
    private static readonly Color Graphit = new(31, 38, 45);
    private static readonly Color Leise = new(74, 74, 74);
    private static readonly Color Schrift = new(0, 0, 0);
    private static readonly Color Linie = new(201, 205, 198);
    private static readonly Color Messing = new(154, 107, 18);

    private static Document ZertifikatDokument(Zertifikat z, Firma f, Optionen optionen, double groesse, bool mitLeiste)
    {
        var (dokument, sec, kopf) = Grundgeruest("Schmuckzertifikat", f, optionen);
        // Text width: the 210 mm page less the third value from Grundgeruest and another 20 mm.
        var breite = 210d - kopf - 20;
        // With a letterhead, the address offset minus 5 is clamped to 30–90 mm (45 gives 40, 20
        // gives 30). Without one, content starts at FolgeObenMm or 9 mm below the header's lower
        // edge, whichever is lower on the page.
        var erste = optionen.Briefkopf != null ? Math.Clamp(optionen.AnschriftObenMm - 5, 30, 90) : Math.Max(optionen.FolgeObenMm, KopfUntenMm(f, optionen) + 9);
        sec.PageSetup.TopMargin = Unit.FromMillimeter(erste);
        sec.PageSetup.BottomMargin = Unit.FromMillimeter(optionen.Briefkopf != null ? 38 : 36);

        Zentriert("Schmuckzertifikat", 24, true).Format.Font.Name = "Archivo";
        var zier = Zentriert("", 2, false, null, 1);
        // Indenting both sides by half the width less 25 mm leaves a centred 50 mm paragraph, and
        // its bottom border draws the short brass rule.
        zier.Format.LeftIndent = Unit.FromMillimeter(breite / 2 - 25);
        zier.Format.RightIndent = Unit.FromMillimeter(breite / 2 - 25);
        zier.Format.Borders.Bottom.Color = Messing;
        zier.Format.Borders.Bottom.Width = Unit.FromPoint(1.2);
        // A certificate with an empty number is labelled "Entwurf".
        Zentriert($"Nr. {(z.Nummer == "" ? "Entwurf" : z.Nummer)}  ·  {z.Datum.ToString("dd.MM.yyyy", De)}", 9, false, Leise, 3);

        // Fotos: eines groß, die weiteren in einer Reihe darunter.
        var fotos = ZertifikatDienst.FotosSortiert(z);
        if (fotos.Count > 0)
        {
            var fp = Zentriert("", 10, false, null, 5);
            var (w1, h1) = JpegGroesse(fotos[0].Daten);
            // Wide photos are enlarged by their aspect ratio, capped at 1.4. 1200×1000 gives 1.2 ×
            // groesse and 1600×1000 gives 1.4 × groesse. Math.Max guards against a height of 0.
            FotoEinfuegen(fp, fotos[0].Daten, w1 > h1 ? groesse * Math.Min(1.4, (double)w1 / Math.Max(1, h1)) : groesse);
            if (fotos.Count > 1 && mitLeiste)
            {
                var reihe = Zentriert("", 10, false, null, 2);
                foreach (var weiteres in fotos.Skip(1))
                {
                    // Thumbnails are at most 22 and at most a third of the main size, separated by
                    // two spaces in one centred paragraph.
                    FotoEinfuegen(reihe, weiteres.Daten, Math.Min(22, groesse / 3));
                    reihe.AddText("  ");
                }
            }
        }

        Zentriert(z.Bezeichnung.Trim(), 15, true, null, fotos.Count > 0 ? 5 : 10).Format.Font.Name = "Archivo";
        // Removing CR lets CRLF text split on LF, and blank lines are dropped.
        foreach (var zeile in z.Beschreibung.Replace("\r", "").Split('\n', StringSplitOptions.RemoveEmptyEntries))
            Zentriert(zeile.Trim(), 9.5, false, null, 1.5);

        // Each entry holds a label, a value and an optional smaller note printed under the value.
        var angaben = new List<(string, string, string)>();

        var metalle = z.Metalle.Where(m => m.Metall.Trim() != "").ToList();
        for (var i = 0; i < metalle.Count; i++)
        {
            var m = metalle[i];
            // Only the first metal row carries the label, so several metals read as one block.
            Zeile(i == 0 ? "Edelmetall" : "",
                ZertifikatDienst.LegierungText(m) + (m.Gewicht > 0 ? ", " + Gramm(m.Gewicht, 2) : ""));
        }
        var steine = z.Steine.Where(x => x.Steinart.Trim() != "" || x.Karat > 0).ToList();
        for (var i = 0; i < steine.Count; i++)
        {
            var x = steine[i];
            // Blank parts are left out before joining. Three stones of "Brillant" with no cut and
            // a carat weight give "3 × Brillant, <weight> zus.".
            var beschreibung = string.Join(", ", new[]
            {
                (x.Anzahl > 1 ? $"{x.Anzahl} × " : "") + x.Steinart.Trim(),
                x.Schliff.Trim(),
                x.Karat is > 0 ? Edelstein.Gewicht(x.Karat) + (x.Anzahl > 1 ? " zus." : "") : "",
            }.Where(y => y.Trim() != ""));
            var zusatz = string.Join(" · ", new[] { x.Farbe.Trim() != "" ? "Farbe " + x.Farbe.Trim() : "", x.Reinheit.Trim() != "" ? "Reinheit " + x.Reinheit.Trim() : "", x.Bemerkung.Trim() }.Where(y => y != ""));
            Zeile(i == 0 ? (steine.Count == 1 ? "Edelstein" : "Edelsteine") : "", beschreibung, zusatz);
        }
        // A null or zero weight yields an empty value, which Zeile discards.
        Zeile("Gesamtgewicht", z.Gesamtgewicht is > 0 ? Gramm(z.Gesamtgewicht.Value, 2) : "");
        Zeile("Maße", z.Masse);
        Zeile("Punze / Stempel", z.Punze);
        Zeile("Anfertigung", z.Anfertigung);
        Zeile("Artikelnummer", z.Artikelnummer);
        Zeile("Ausgestellt für", z.Name);
        // If neither a sale date nor an invoice number is set, the joined text is empty and the
        // row is omitted.
        Zeile("Gekauft", string.Join(", ", new[]
        {
            z.Verkaufsdatum is { } d ? "am " + d.ToString("dd.MM.yyyy", De) : "",
            z.Rechnungsnummer.Trim() != "" ? "Rechnung " + z.Rechnungsnummer.Trim() : ""
        }.Where(x => x != "")));
        if (z.PreisDrucken && z.Preis is > 0)
            Zeile("Kaufpreis", Euro(z.Preis.Value) + " inkl. MwSt.");
        // With no rows collected, neither the spacer nor the table is added.
        if (angaben.Count > 0)
        {
        sec.AddParagraph().Format.SpaceBefore = Unit.FromMillimeter(3);
        var t = sec.AddTable();
        t.Rows.LeftIndent = Unit.FromMillimeter(8);
        t.Format.Font.Size = Unit.FromPoint(9.5);
        t.AddColumn(Unit.FromMillimeter(42));
        // The value column takes what is left after the 8 mm indent, a matching 8 mm on the right
        // and the 42 mm label column.
        t.AddColumn(Unit.FromMillimeter(breite - 16 - 42));
        for (var i = 0; i < angaben.Count; i++)
        {
            var (zeile, ergebnis, zusatz) = angaben[i];
            var r = t.AddRow();
            r.TopPadding = Unit.FromMillimeter(1.1);
            r.BottomPadding = Unit.FromMillimeter(1.1);
            r.Borders.Bottom.Color = Linie;
            r.Borders.Bottom.Width = Unit.FromPoint(0.4);
            // Only the first row gets the darker top rule that opens the table.
            if (i == 0) { r.Borders.Top.Color = Graphit; r.Borders.Top.Width = Unit.FromPoint(0.8); }
            r.Cells[0].AddParagraph(zeile).Format.Font.Color = Leise;
            r.Cells[1].AddParagraph(ergebnis);
            if (zusatz != "") { var komm = r.Cells[1].AddParagraph(zusatz); komm.Format.Font.Size = Unit.FromPoint(8); komm.Format.Font.Color = Leise; }
        }
        }

        if (z.Text.Trim() != "")
        {
        // The first text paragraph is set 5 mm off the preceding content, and later ones 1.5 mm.
        var vor = 5.0;
        foreach (var zeile in z.Text.Replace("\r", "").Split('\n', StringSplitOptions.RemoveEmptyEntries))
        {
            var p = sec.AddParagraph(zeile.Trim());
            p.Format.Font.Size = Unit.FromPoint(9);
            p.Format.LeftIndent = Unit.FromMillimeter(8);
            p.Format.RightIndent = Unit.FromMillimeter(8);
            p.Format.SpaceBefore = Unit.FromMillimeter(vor);
            vor = 1.5;
        }
        }

        // Ort/Datum links, Unterschriftsfeld rechts
        var fu = sec.AddTable();
        // KeepTogether stops the place/date and signature rows from being split across a page
        // break.
        fu.Rows.LeftIndent = Unit.FromMillimeter(8); fu.KeepTogether = true;
        // The 12 mm middle column is an unruled gap between the two signature lines.
        fu.AddColumn(Unit.FromMillimeter(60)); fu.AddColumn(Unit.FromMillimeter(12)); fu.AddColumn(Unit.FromMillimeter(breite - 16 - 72));
        // A minimum height with bottom alignment puts the date just above the line in the next
        // row.
        var fuz = fu.AddRow(); fuz.Height = Unit.FromMillimeter(16); fuz.HeightRule = RowHeightRule.AtLeast; fuz.VerticalAlignment = VerticalAlignment.Bottom;
        fuz.Cells[0].AddParagraph((f.Ort.Trim() != "" ? f.Ort.Trim() + ", " : "") + z.Datum.ToString("dd.MM.yyyy", De));
        var sig = fu.AddRow();
        foreach (var feld in new[] { 0, 2 }) { sig.Cells[feld].Borders.Top.Color = Graphit; sig.Cells[feld].Borders.Top.Width = Unit.FromPoint(0.6); }
        sig.Format.Font.Size = Unit.FromPoint(8); sig.Format.Font.Color = Leise;
        sig.Cells[0].AddParagraph("Ort, Datum");
        // Falls back to the firm's name when no owner is set, and adds nothing if both are blank.
        var person = f.Inhaber.Trim() != "" ? f.Inhaber.Trim() : f.Name.Trim();
        sig.Cells[2].AddParagraph("Unterschrift und Stempel" + (person != "" ? " (" + person + ")" : ""));

        return dokument;

        // Appends to sec immediately, so the order of calls fixes the order on the page.
        Paragraph Zentriert(string text, double groesse, bool fett = false, Color? farbe = null, double vorMm = 0)
        {
            var absatz = sec.AddParagraph(text);
            absatz.Format.Alignment = ParagraphAlignment.Center;
            absatz.Format.Font.Size = Unit.FromPoint(groesse);
            absatz.Format.Font.Bold = fett;
            if (farbe is { } farbwert) absatz.Format.Font.Color = farbwert;
            absatz.Format.SpaceBefore = Unit.FromMillimeter(vorMm);
            return absatz;
        }

        void Zeile(string titelZeile, string wert, string zusatz = "")
        {
            // Values that are blank after trimming are dropped, so optional fields produce no
            // empty rows.
            if (wert.Trim() != "") angaben.Add((titelZeile, wert.Trim(), zusatz.Trim()));
        }
    }

    /// <summary>
    /// Layout settings for the print. The getter-only properties are recomputed from the other
    /// settings on every read.
    /// </summary>
    public sealed class Optionen
    {
        public string? Briefkopf { get; set; }
        public string? BriefkopfFolgeseite { get; set; }
        public bool AlsEntwurf { get; set; }
        public byte[]? ERechnungXml { get; set; }
        /// <summary>
        /// Content moves down by exactly as much as the address is set below StandardObenMm. Ten
        /// millimetres lower gives 108, and a higher address never goes under 98.
        /// </summary>
        public double InhaltObenMm => 98 + Math.Max(0, AnschriftObenMm - StandardObenMm);
        /// <summary>
        /// An explicit setting wins but is clamped to 15–150 mm. Otherwise the value comes from
        /// FolgeObenAutomatisch.
        /// </summary>
        public double FolgeObenMm => FolgeObenEinstellungMm is { } wert
            ? Math.Clamp(wert, 15, 150)
            : FolgeObenAutomatisch(Briefkopf != null, BriefkopfFolgeseite != null, InhaltObenMm, Quer);
        public double? FolgeObenEinstellungMm { get; set; }
        /// <summary>
        /// Never negative: 0 when the follow-page top already lies at or below the content start.
        /// </summary>
        public double AbstandVorInhaltMm => Math.Max(0, InhaltObenMm - FolgeObenMm);
        public bool Quer { get; set; }
        public double InfoblockObenMm { get; set; } = StandardObenMm;
        public double AnschriftObenMm { get; set; } = StandardObenMm;
        public bool Absenderzeile { get; set; } = true;
        public Dictionary<int, byte[]> Fotos { get; set; } = new();
        public int RandLinks { get; set; } = 25;
    }
}
