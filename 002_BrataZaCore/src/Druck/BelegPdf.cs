/*
 * Builds a precious-metal purchase document as a PDF with MigraDocCore and returns it as bytes.
 * The document is an offer, a credit note, or a cancelled credit note. AnkaufErstellen lays the
 * page out top to bottom: skeleton and address, a page-anchored info frame, title and notes, an
 * item table, an optional per-metal settlement table, totals, tax and payment notes, the ownership
 * declaration and a signature table. It then renders the model, sets PDF metadata, applies the
 * background and saves to memory. Its local functions InfoZeile and Summenzeile write into the
 * tables it and st, so they may only run after those tables exist.
 */
using MigraDocCore.DocumentObjectModel;
using MigraDocCore.DocumentObjectModel.Shapes;
using MigraDocCore.DocumentObjectModel.Tables;
using MigraDocCore.Rendering;
using PdfSharp.Pdf;
using BrataZa.Core.Dienste;
using BrataZa.Core.Modelle;

namespace BrataZa.Core.Druck;

/// <summary>
/// Ankaufangebot / vorläufige Gutschrift als PDF.
/// </summary>
public static partial class BelegPdf
{
    /// <summary>
    /// Printed only on offers, never on credit notes, because a credit note already carries final
    /// figures.
    /// </summary>
    public const string AnkaufSchaetzungText =
        "Unverbindliche Schätzung. Maßgeblich für Ihre Gutschrift ist der in der Scheideanstalt analysierte "
        + "Feingehalt und der Kurs am Tag der Abrechnung.";

    /// <summary>
    /// Printed on every document just above the signature table and kept on the same page as it.
    /// </summary>
    public const string AnkaufEigentumText =
        "Ich versichere, dass die oben aufgeführten Gegenstände mein Eigentum sind, frei von Rechten Dritter, "
        + "und dass ich sie verkaufen darf. Mit dem Ankauf zu den genannten Bedingungen bin ich einverstanden.";

    public const int StandardObenMm = 50;
    private const double LogoHoeheMm = 18;
    private const double InfoblockZeileMm = 4.4;

    public const string EigenbelegHinweis =
        "Eigenbeleg (Ersatzbeleg), da keine ordnungsgemäße Rechnung vorliegt. Aus einem Eigenbeleg ist kein Vorsteuerabzug möglich.";

    // ---- Ankauf: Angebot / vorläufige Gutschrift ----

    public static byte[] AnkaufErstellen(Ankauf a, Firma f, Optionen optionen)
    {
        Schriften.Einrichten();
        var istGutschrift = a.IstGutschrift;
        var storniert = a.Status == AnkaufStatus.Storniert;
        // Cancellation wins over the credit-note flag, so a cancelled credit note gets "Gutschrift
        // <Nr> – STORNIERT". The same title feeds the heading paragraph and the PDF metadata
        // title.
        var titel = storniert ? $"Gutschrift {a.GutschriftNummer} – STORNIERT"
            : istGutschrift ? $"Gutschrift {a.GutschriftNummer}" : "Ankaufangebot";
        var (doc, sec, nutzH) = Grundgeruest(titel, f, optionen);
        // Width available to the body tables: 210 mm minus nutzH minus another 20 mm. For example,
        // nutzH of 25 leaves 165 mm, and every table below divides exactly this width.
        var nutzB = 210 - nutzH - 20;

        // Anschrift
        Anschriftfeld(sec, Zeilen(a.Name, a.Anschrift), f, optionen.Absenderzeile, nutzH, optionen.AnschriftObenMm);

        // Infoblock rechts
        var ib = sec.AddTextFrame();
        // The frame is positioned against the page instead of the text flow, from 125 mm to 190
        // mm, and WrapStyle.None keeps it from pushing the body text down.
        ib.RelativeHorizontal = RelativeHorizontal.Page;
        ib.RelativeVertical = RelativeVertical.Page;
        ib.Left = Unit.FromMillimeter(125);
        ib.Width = Unit.FromMillimeter(65);
        ib.Top = Unit.FromMillimeter(optionen.InfoblockObenMm);
        ib.WrapFormat.Style = WrapStyle.None;
        // MigraDocCore places a page-relative frame at its left wrap distance, not at Left.
        ib.WrapFormat.DistanceLeft = ib.Left.Position;
        var it = ib.AddTable();
        it.Format.Font.Size = 9;
        // The two columns add up to 65 mm, the frame width.
        it.AddColumn(Unit.FromMillimeter(35));
        it.AddColumn(Unit.FromMillimeter(30));
        if (istGutschrift)
        {
            // Only credit notes get this bold first row.
            InfoZeile("Gutschrift Nr.", a.GutschriftNummer, true);
        }
        // An empty purchase number is shown as "Entwurf".
        InfoZeile("Ankauf Nr.", a.Nummer == "" ? "Entwurf" : a.Nummer);
        // Credit notes show the credit date and fall back to the purchase date when it is null;
        // offers always show the purchase date.
        InfoZeile("Datum", (istGutschrift ? a.GutschriftDatum ?? a.Datum : a.Datum).ToString("dd.MM.yyyy", De));
        if (istGutschrift && a.GutschriftDatum != a.Datum)
        {
            InfoZeile("Angenommen am", a.Datum.ToString("dd.MM.yyyy", De));
        }
        InfoZeile("Kundennummer", a.Kundennummer);

        var titelP = sec.AddParagraph(titel);
        // This gap, taken from the options, separates the body from the address and info area
        // above it.
        titelP.Format.SpaceBefore = Unit.FromMillimeter(optionen.AbstandVorInhaltMm);
        titelP.Format.Font.Name = "Archivo";
        titelP.Format.Font.Bold = true;
        titelP.Format.Font.Size = 14;
        var untertitel = sec.AddParagraph(istGutschrift ? "Ankauf von Edelmetall"
            : "Vorläufige Gutschrift für den Ankauf von Edelmetall");
        untertitel.Format.Font.Color = Leise;
        untertitel.Format.Font.Size = 9.5;
        if (storniert)
        {
            var hinweis = sec.AddParagraph(
                $"Diese Gutschrift wurde am {a.StorniertAm:dd.MM.yyyy} storniert und ist ungültig."
                + (a.StornoGrund != "" ? $" Grund: {a.StornoGrund}" : ""));
            hinweis.Format.SpaceBefore = Unit.FromMillimeter(3);
            hinweis.Format.Font.Bold = true;
            hinweis.Format.Font.Color = new Color(176, 30, 30);
        }
        var ein = sec.AddParagraph(istGutschrift
            ? "für das uns übergebene Edelmetall schreiben wir Ihnen gut:"
            : "für das uns angebotene Edelmetall machen wir Ihnen folgendes Angebot:");
        ein.Format.SpaceBefore = Unit.FromMillimeter(6);
        if (a.Bemerkung.Trim() != "")
        {
            // Carriage returns are removed so that CRLF line breaks end up as plain line feeds in
            // the paragraph.
            sec.AddParagraph(a.Bemerkung.Replace("\r", "").Trim()).Format.SpaceBefore = Unit.FromPoint(6);
        }

        // Decides the layout. With analysis, items show only estimated fine weight and the money
        // moves to the per-metal table. Without analysis, each item row carries its own credit
        // amount.
        var mitAnalyse = AnkaufDienst.MitAnalyse(a);
        var ohneEmpf = !mitAnalyse;

        // Posten
        var tabP = sec.AddTable();
        tabP.Rows.LeftIndent = 0;
        const double cMat = 26, cGew = 30, cFein = 32;
        // The first column takes what is left after the fixed 88 mm. With nutzB of 165 it is 77
        // mm, so the four columns fill nutzB exactly.
        var colMat = nutzB - cMat - cGew - cFein;
        tabP.AddColumn(Unit.FromMillimeter(colMat));
        tabP.AddColumn(Unit.FromMillimeter(cMat));
        tabP.AddColumn(Unit.FromMillimeter(cGew));
        tabP.AddColumn(Unit.FromMillimeter(cFein));
        // With analysis the fourth header stays empty, but the column still exists so widths match
        // the metal table.
        Kopfzeile(tabP, "Material", "Gewicht", mitAnalyse ? "Fein geschätzt" : "Feingehalt", ohneEmpf ? "Gutschrift" : "");
        // Items with zero or negative weight are left out, and the rest follow their Reihenfolge.
        foreach (var p in a.Posten.Where(p => p.Gewicht > 0).OrderBy(p => p.Reihenfolge))
        {
            var r = tabP.AddRow();
            r.TopPadding = Unit.FromMillimeter(1.8);
            r.BottomPadding = Unit.FromMillimeter(1.8);
            r.Borders.Bottom.Color = Linie;
            r.Borders.Bottom.Width = Unit.FromPoint(0.4);
            r.Cells[0].AddParagraph(AnkaufDienst.Material(p)).Format.Font.Bold = true;
            // Joins the extra info and the trimmed description with " · " and drops empty parts. A
            // lone description "Ring" gives just "Ring"; if both are empty, no sub-line is added.
            var z = string.Join(" · ", new[] { AnkaufDienst.Zusatz(p), p.Beschreibung.Trim() }.Where(x => x != ""));
            if (z != "")
            {
                var sub = r.Cells[0].AddParagraph(z);
                sub.Format.Font.Size = 8.5;
                sub.Format.Font.Color = Leise;
            }
            Rechts(r.Cells[1], Gramm(p.Gewicht));
            // Fine weight uses three decimals, while gross weight uses the default two.
            Rechts(r.Cells[2], Gramm(AnkaufDienst.Fein(p), 3));
            if (ohneEmpf)
            {
                Rechts(r.Cells[3], Euro(AnkaufDienst.Betrag(a, p)));
            }
        }

        // Abrechnung pro Metall (nur wenn etwas analysiert wurde)
        var metalle = AnkaufDienst.Abrechnung(a);
        if (mitAnalyse)
        {
            var hd = sec.AddParagraph("Abrechnung nach Analyse der Scheideanstalt"
                + (a.AnalyseHinweis.Trim() != "" ? $" ({a.AnalyseHinweis.Trim()})" : ""));
            hd.Format.SpaceBefore = Unit.FromMillimeter(4);
            hd.Format.Font.Bold = true;
            hd.Format.KeepWithNext = true;
            var tabM = sec.AddTable();
            tabM.Rows.LeftIndent = 0;
            const double cMet = 26, cPf = 30, cKu = 32;
            // Same fixed widths as the item table, so the columns of both tables line up.
            var colMet = nutzB - cMet - cPf - cKu;
            tabM.AddColumn(Unit.FromMillimeter(colMet));
            tabM.AddColumn(Unit.FromMillimeter(cMet));
            tabM.AddColumn(Unit.FromMillimeter(cPf));
            tabM.AddColumn(Unit.FromMillimeter(cKu));
            Kopfzeile(tabM, "Metall", "Feinmetall", "Preis je g fein", "Gutschrift");
            foreach (var m in metalle)
            {
                var r = tabM.AddRow();
                r.TopPadding = Unit.FromMillimeter(1.8);
                r.BottomPadding = Unit.FromMillimeter(1.8);
                r.Borders.Bottom.Color = Linie;
                r.Borders.Bottom.Width = Unit.FromPoint(0.4);
                // The suffix tells whether the fine metal comes from the refinery analysis or from
                // a weight-based estimate.
                r.Cells[0].AddParagraph(m.Metall + (m.AusAnalyse ? " (laut Analyse)" : " (nach Gewicht geschätzt)"));
                Rechts(r.Cells[1], Gramm(m.Fein, 3));
                Rechts(r.Cells[2], Euro(AnkaufDienst.AnkaufKurs(a, m.Metall)));
                Rechts(r.Cells[3], Euro(m.Betrag));
            }
        }

        // Summen
        var summe = AnkaufDienst.Summe(a);
        var st = sec.AddTable();
        st.Rows.LeftIndent = 0;
        st.AddColumn(Unit.FromMillimeter(nutzB - 60));
        st.AddColumn(Unit.FromMillimeter(60));
        var mwst = AnkaufDienst.Umsatzsteuer(a);
        // The payout is net plus tax. For example, a sum of 1000.00 and tax of 38.00 pays 1038.00;
        // without tax the payout equals the sum.
        var zahlen = summe + mwst;
        // The net and tax rows appear only when tax is positive; otherwise the table holds just
        // the bold total row.
        if (mwst > 0)
        {
            Summenzeile("", summe);
            // The rate is printed as a whole percentage because MwstSatz times 100 is formatted
            // with "0".
            Summenzeile($"zzgl. {AnkaufDienst.MwstSatz * 100:0} % Umsatzsteuer auf Silber, Platin, Palladium" +
                $" ({Euro(AnkaufDienst.NettoWeissmetall(a))})", mwst);
        }
        var rs = st.AddRow();
        rs.TopPadding = Unit.FromMillimeter(3);
        rs.BottomPadding = Unit.FromMillimeter(1);
        rs.Borders.Bottom.Color = Graphit;
        rs.Borders.Bottom.Width = Unit.FromPoint(0.8);
        // Tax present selects "Auszahlungsbetrag", otherwise "Gutschrift gesamt". Offers append
        // "(vorläufig)" in both cases.
        rs.Cells[0].AddParagraph(mwst > 0 ? (istGutschrift ? "Auszahlungsbetrag"
            : "Auszahlungsbetrag (vorläufig)") : (istGutschrift ? "Gutschrift gesamt"
            : "Gutschrift gesamt (vorläufig)")).Format.Font.Bold = true;
        var rsWert = rs.Cells[1].AddParagraph(Euro(zahlen));
        rsWert.Format.Alignment = ParagraphAlignment.Right;
        rsWert.Format.Font.Bold = true;
        rsWert.Format.Font.Size = 12;

        // Kurse und Hinweise
        var kurse = string.Join(", ", metalle.Select(m =>
            $"{m.Metall} {Euro(AnkaufDienst.AnkaufKurs(a, m.Metall))} je g"));
        var hint = sec.AddParagraph($"Ankaufpreis je Gramm Feinmetall: {kurse}"
            + (a.KurseStand != null ? $" (Tageskurs: Stand {a.KurseStand:dd.MM.yyyy})." : "."));
        hint.Format.SpaceBefore = Unit.FromMillimeter(4);
        // Private sellers get one blanket tax note. Business sellers get up to three notes, one
        // each for gold, positive tax and a non-empty tax number.
        if (!a.Unternehmer)
        {
            sec.AddParagraph("Ankauf ohne Umsatzsteuer.").Format.SpaceBefore = Unit.FromMillimeter(3);
        }
        else
        {
            if (AnkaufDienst.MitGold(a))
            {
                sec.AddParagraph("Gold: Gutschrift ohne Umsatzsteuer, Steuerschuldnerschaft des Leistungsempfängers (§ 13b UStG).")
                    .Format.SpaceBefore = Unit.FromMillimeter(3);
            }
            if (mwst > 0)
            {
                sec.AddParagraph($"Silber, Platin, Palladium: zzgl. {AnkaufDienst.MwstSatz * 100:0} % Umsatzsteuer.")
                    .Format.SpaceBefore = Unit.FromMillimeter(3);
            }
            if (a.SteuerNrVerkaeufer.Trim() != "")
            {
                sec.AddParagraph("Steuernummer/USt-IdNr. des Verkäufers: " + a.SteuerNrVerkaeufer.Trim())
                    .Format.SpaceBefore = Unit.FromMillimeter(3);
            }
        }
        if (!istGutschrift)
        {
            sec.AddParagraph(AnkaufSchaetzungText).Format.SpaceBefore = Unit.FromMillimeter(3);
        }
        if (a.Auszahlung != AnkaufAuszahlung.Bar)
        {
            var iban = a.Iban.Trim();
            // Credit notes state the amount to be transferred, and offers only the method. The
            // account holder is appended only when an IBAN is present. The presence test uses the
            // trimmed IBAN, but the untrimmed value is passed to the formatter.
            sec.AddParagraph((istGutschrift
                    ? $"Wir überweisen {Euro(zahlen)} auf Ihr Konto"
                    : "Auszahlung per Überweisung auf Ihr Konto")
                + (iban != "" ? $" IBAN {IbanPruefer.Formatieren(a.Iban)}"
                    + (a.Kontoinhaber.Trim() != "" ? $" ({a.Kontoinhaber.Trim()})" : "") : "") + ".")
                .Format.SpaceBefore = Unit.FromMillimeter(6);
        }
        else
        {
            // Cash payout: credit notes name the amount, offers just say "bar".
            sec.AddParagraph(istGutschrift
                    ? $"Der Betrag von {Euro(zahlen)} wird bar ausgezahlt."
                    : "Auszahlung: bar.")
                .Format.SpaceBefore = Unit.FromMillimeter(6);
        }
        if (a.Ausweis.Trim() != "")
        {
            sec.AddParagraph("Ausweis des Verkäufers: " + a.Ausweis.Trim()).Format.SpaceBefore = Unit.FromMillimeter(3);
        }

        // Eigentumserklärung vor der Unterschriftenzeile
        var eigentum = sec.AddParagraph(AnkaufEigentumText);
        eigentum.Format.SpaceBefore = Unit.FromMillimeter(5);
        eigentum.Format.Font.Size = 9;
        // Keeps the declaration on the same page as the signature table, which KeepTogether in
        // turn holds in one piece.
        eigentum.Format.KeepWithNext = true;

        // Unterschrift
        var ut = sec.AddTable();
        ut.Rows.LeftIndent = 0;
        ut.KeepTogether = true;
        ut.AddColumn(Unit.FromMillimeter(60));
        ut.AddColumn(Unit.FromMillimeter(15));
        // The widths 60 + 15 + (nutzB − 75) equal nutzB; the 15 mm middle column is a borderless
        // gap between the two signature lines.
        ut.AddColumn(Unit.FromMillimeter(nutzB - 75));
        var u1 = ut.AddRow();
        // An empty row at least 14 mm high leaves room to sign.
        u1.Height = Unit.FromMillimeter(14);
        u1.HeightRule = RowHeightRule.AtLeast;
        var u2 = ut.AddRow();
        // Only cells 0 and 2 get a top border, which draws two separate signature lines.
        foreach (var i in new[] { 0, 2 })
        {
            u2.Cells[i].Borders.Top.Color = Graphit;
            u2.Cells[i].Borders.Top.Width = Unit.FromPoint(0.6);
        }
        u2.Format.Font.Size = 8;
        u2.Format.Font.Color = Leise;
        u2.Cells[0].AddParagraph("Ort, Datum");
        // Cash credit notes add a receipt confirmation. Trim drops the trailing space of
        // "Unterschrift " when the name is empty.
        u2.Cells[2].AddParagraph(istGutschrift && a.Auszahlung == AnkaufAuszahlung.Bar
            ? ("Unterschrift " + a.Name + " (Betrag in bar erhalten)").Trim()
            : $"Unterschrift {a.Name}".Trim());

        // The true argument makes the MigraDoc renderer embed fonts with Unicode encoding, so
        // umlauts and the en dash render correctly.
        var renderer = new PdfDocumentRenderer(true) { Document = doc };
        renderer.RenderDocument();
        var pdf = renderer.PdfDocument;
        pdf.Info.Title = titel;
        pdf.Info.Author = f.Name;
        pdf.Info.Creator = "BrataZa";
        // Runs after rendering because it works on the finished PdfDocument, not on the MigraDoc
        // model.
        Hintergrund(pdf, optionen);
        using var ms = new MemoryStream();
        // The false argument leaves the stream open for ToArray; the using declaration disposes it
        // on return.
        pdf.Save(ms, false);
        return ms.ToArray();

        // Appends a label/value row to the info table; only the credit number row sets fett.
        void InfoZeile(string bezeichnung, string wert, bool fett = false)
        {
            var zeile = it.AddRow();
            zeile.Cells[0].AddParagraph(bezeichnung).Format.Font.Color = Leise;
            zeile.Cells[1].AddParagraph(wert).Format.Font.Bold = fett;
        }

        // Appends a label and right-aligned euro row to the totals table.
        void Summenzeile(string bezeichnung, decimal betrag)
        {
            var zeile = st.AddRow();
            zeile.Cells[0].AddParagraph(bezeichnung);
            Rechts(zeile.Cells[1], Euro(betrag));
        }
    }

    /// <summary>Kopfzeile einer Tabelle, Spaltentitel in Großbuchstaben.</summary>
    private static void Kopfzeile(Table t, params string[] texte)
    {
        var r = t.AddRow();
        // Marks the row as a heading so it repeats at the top of each page when the table breaks.
        r.HeadingFormat = true;
        r.Format.Font.Bold = true;
        r.Format.Font.Size = 8.5;
        r.Format.Font.Color = Leise;
        r.TopPadding = Unit.FromMillimeter(5);
        r.Borders.Bottom.Color = Graphit;
        r.Borders.Bottom.Width = Unit.FromPoint(0.8);
        // The first title stays left-aligned and the others go right through Rechts. There must be
        // no more titles than the table has columns; both callers pass four.
        r.Cells[0].AddParagraph(texte[0].ToUpperInvariant());
        for (var i = 1; i < texte.Length; i++)
        {
            Rechts(r.Cells[i], texte[i].ToUpperInvariant());
        }
    }

    /// <summary>
    /// Uses the numeric format N with stellen decimal places, then adds " g"; stellen 3 prints
    /// three decimals.
    /// </summary>
    private static string Gramm(decimal g, int stellen = 2) =>
        g.ToString("N" + stellen, De) + " g";
}
