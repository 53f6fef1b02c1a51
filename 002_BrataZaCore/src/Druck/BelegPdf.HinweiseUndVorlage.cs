/*
 * Builds the note and payment texts at the foot of a document, the instalment plan table, and the
 * helpers that set up, render and decorate the PDF. Hinweise collects notes as strings, drops
 * empty ones, adapts them with Gruss.Du to b.Duzen, and adds them as paragraphs; if MitRaten is
 * set, Ratenplan follows. Zahlungstext hands instalment invoices to RatenText and direct debits to
 * LastschriftText. Schlicht creates the document and section, callers add content with the small
 * helpers, and Fertig renders it to bytes. Hintergrund and Entwurfsvermerk draw onto an already
 * rendered PdfDocument, beneath or over its page content.
 */
namespace BrataZa.Core.Druck;

using BrataZa.Core.Dienste;
using MigraDocCore.DocumentObjectModel;
using BrataZa.Core.Modelle;
using PdfSharpCore.Drawing;
using PdfSharpCore.Pdf;

/// <summary>Dokumente im Vordruck: Briefkopf als Hintergrund, schlicht in Tinte gesetzt.</summary>
public static partial class BelegPdf
{
    /// <summary>Hinweise zur Umsatzsteuer und zur Zahlung, deutsch im Duz- oder Siezton je nach Modus.</summary>
    private static void Hinweise(MigraDocCore.DocumentObjectModel.Section sec, Beleg b,
        Firma f, Einstellungen e, Kunde? kunde)
    {
        var hinweise = new List<string>();
        var steuer = BelegDienst.SteuerHinweis(b.Steuerfall);
        // An empty string from SteuerHinweis means the tax case needs no note.
        if (steuer != "") hinweise.Add(steuer);
        // The sentence applies only when neither end of the service period is set; a single bound
        // suppresses it.
        if (b.IstRechnungsart && b.LeistungVon is null && b.LeistungBis is null)
            hinweise.Add("Liefer- und Leistungsdatum entsprechen dem Rechnungsdatum.");
        if (b.Art == Belegart.Rechnung) hinweise.Add(Zahlungstext(b, f, e, kunde));
        if (b.Art == Belegart.Angebot && b.GueltigBis is { } gueltig)
            hinweise.Add($"Dieses Angebot gilt bis zum {gueltig:dd.MM.yyyy}.");

        // Any empty entries are dropped here so they produce no blank paragraphs.
        var text = hinweise.Where(t => t != "").Select(t => Gruss.Du(t, b.Duzen)).ToList();
        for (var i = 0; i < text.Count; i++)
        {
            var p = sec.AddParagraph(text[i]);
            // The first note is set 6 mm below the preceding content and each later note 2 mm.
            p.Format.SpaceBefore = Unit.FromMillimeter(i == 0 ? 6 : 2);
            p.Format.KeepTogether = true;
            // Each note is tied to the next one. The last note is also tied forward when an
            // instalment plan or a non-blank Fusstext comes after it, so a note is not left alone
            // at the bottom of a page.
            p.Format.KeepWithNext = i < text.Count - 1 || b.MitRaten || b.Fusstext.Trim() != "";
        }
        if (b.MitRaten) Ratenplan(sec, b);
    }

    /// <summary>Ratenplan in bis zu drei Spalten, bei laufenden Zinsen in bis zu zwei Spalten mit Zinsanteil.</summary>
    private static void Ratenplan(MigraDocCore.DocumentObjectModel.Section sec, Beleg b)
    {
        var raten = RatenDienst.Plan(b);
        // An empty plan adds neither a heading nor a table.
        if (raten.Count == 0) return;
        var mitZins = raten.Any(r => r.Zinsen > 0);

        var p = sec.AddParagraph("Ratenplan");
        p.Format.Font.Bold = true;
        p.Format.SpaceBefore = Unit.FromMillimeter(5);
        p.Format.SpaceAfter = Unit.FromMillimeter(1.5);
        p.Format.KeepWithNext = true;

        var spalten = Math.Min(mitZins ? 2 : 3, (raten.Count + 5) / 6);
        var zeilen = (raten.Count + spalten - 1) / spalten;
        var t = sec.AddTable();
        t.Format.Font.Size = Unit.FromPoint(8.5);
        // Widths in mm for rate number, due date, amount and, with interest, the interest share.
        var breiten = mitZins ? new[] { 9.0, 19, 21, 22 } : [9.0, 19, 21];
        for (int s = 0; s < spalten; s++)
        {
            foreach (var breite in breiten) t.AddColumn(Unit.FromMillimeter(breite));
            // Spacer columns go only between blocks, so block s starts at column s ×
            // (breiten.Length + 1), which is the abstand used below.
            if (s < spalten - 1) t.AddColumn(Unit.FromMillimeter(6)); // Zwischenraum
        }
        var kopf = t.AddRow();
        kopf.Format.Font.Bold = true;
        // HeadingFormat makes MigraDoc repeat the header row when the table breaks onto a new
        // page.
        kopf.HeadingFormat = true;
        var abstand = breiten.Length + 1;
        for (int s = 0; s < spalten; s++)
        {
            var o = s * abstand;
            kopf.Cells[o].AddParagraph("Rate");
            kopf.Cells[o + 1].AddParagraph("fällig am");
            Rechts(kopf.Cells[o + 2], "Betrag");
            if (mitZins) Rechts(kopf.Cells[o + 3], "dav. Zinsen");
        }
        for (int z = 0; z < zeilen; z++)
        {
            var row = t.AddRow();
            for (int s = 0; s < spalten; s++)
            {
                // Rates fill each block from top to bottom. With 14 rates and 5 rows, block 0
                // holds rates 0–4, block 1 holds 5–9 and block 2 holds 10–13; the last row of
                // block 2 stays empty through the check below.
                var i = s * zeilen + z;
                if (i >= raten.Count) continue;
                var o = s * abstand;
                row.Cells[o].AddParagraph($"{raten[i].Nr}.");
                row.Cells[o + 1].AddParagraph(raten[i].Faellig.ToString("dd.MM.yyyy", De));
                Rechts(row.Cells[o + 2], Euro(raten[i].Betrag));
                if (mitZins) Rechts(row.Cells[o + 3], Euro(raten[i].Zinsen));
            }
        }
        // With interest, the invoice amount is recovered as the sum of each rate minus its
        // interest.
        var summe = sec.AddParagraph(!mitZins
            ? "Summe der Raten: " + Euro(raten.Sum(r => r.Betrag))
            : $"Summe der Raten: {Euro(raten.Sum(r => r.Betrag))}"
              + $" (Rechnungsbetrag {Euro(raten.Sum(r => r.Betrag - r.Zinsen))}"
              + $" zuzüglich {Euro(raten.Sum(r => r.Zinsen))} Zinsen)");
        summe.Format.Font.Size = Unit.FromPoint(8.5);
        summe.Format.SpaceBefore = Unit.FromMillimeter(1.5);
    }

    /// <summary>Der Zahlungshinweis bei Ratenzahlung, je nach Zahlungsart und Zinsen.</summary>
    private static string RatenText(Beleg b, Firma f, Einstellungen e, Kunde? k, decimal betrag)
    {
        var raten = RatenDienst.Plan(b);
        // Zahlungstext calls this only when MitRaten is set and the gross amount is positive. The
        // plan is expected to have at least one rate.
        var rate = raten[0];
        // When the last rate differs from the first, its amount is named separately. Otherwise one
        // amount describes every rate.
        var zu = raten.Count > 1 && raten[^1].Betrag != rate.Betrag
            ? $"zu je {Euro(rate.Betrag)} (letzte Rate {Euro(raten[^1].Betrag)})" : "zu je " + Euro(rate.Betrag);
        // For direct debit, only the last four characters of the customer's normalised IBAN are
        // shown, with the mandate reference and creditor ID in parentheses. Other payment methods
        // get a PayPal or bank transfer instruction, plus the invoice number for transfers.
        var text = b.Zahlungsart == Zahlungsart.Lastschrift
            ? $"Den Rechnungsbetrag von {Euro(betrag)} zahlen Sie in {raten.Count} monatlichen Raten "
              + $"{zu}. Wir ziehen die Raten zu den Terminen im Ratenplan"
              + (k?.Iban is { Length: > 4 } ki ? " von Ihrem Konto IBAN …" + IbanPruefer.Normalisieren(ki)[^4..] : "")
              + " per SEPA-Lastschrift ein"
              + (k is { Mandatsreferenz.Length: > 0 } ? " (Mandatsreferenz " + k.Mandatsreferenz
                 + (f.GlaeubigerId != "" ? ", Gläubiger-ID " + f.GlaeubigerId : "") + ")" : "")
              + ". Bitte sorgen Sie für ausreichende Deckung."
            : $"Den Rechnungsbetrag von {Euro(betrag)} zahlen Sie in {raten.Count} monatlichen Raten "
              + $"{zu}, jeweils zum Termin im Ratenplan"
              + (b.Zahlungsart == Zahlungsart.PayPal
                  ? " per PayPal" + (f.Email != "" ? " an " + f.Email : "") + "."
                  : (f.Iban != "" ? ", auf unser Konto IBAN " + IbanPruefer.Formatieren(f.Iban)
                     + (f.Bank != "" ? " (" + f.Bank + ")" : "") + "." : ".")
                    + (b.Nummer != "" ? " Bitte geben Sie die Rechnungsnummer " + b.Nummer + " an." : ""));
        var zins = raten.Sum(r => r.Zinsen);
        // The interest sentence gives the nominal rate, the effective rate from
        // RatenDienst.Effektivzins and the total interest over all rates.
        if (zins > 0)
            text += $" Für die Ratenzahlung berechnen wir Zinsen von {b.RatenZins.ToString("0.##", De)} % pro Jahr "
                    + $"(effektiver Jahreszins {RatenDienst.Effektivzins(b.RatenZins).ToString("0.00", De)} %), "
                    + $"zusammen {Euro(zins)}. Die Zinsen sind ein gesondertes Entgelt für die Ratenzahlung und "
                    + $"nach § 4 Nr. 8 Buchst. a UStG umsatzsteuerfrei.";
        else
            text += " Die Ratenzahlung ist zinsfrei.";
        return text;
    }

    /// <summary>
    /// Produces the payment note for an invoice from its gross total. The due date is the document
    /// date plus ZahlungszielTage.
    /// </summary>
    public static string Zahlungstext(Beleg b, Firma f, Einstellungen e, Kunde? kunde)
    {
        var betrag = BelegDienst.Berechnen(b).Brutto;
        var faellig = b.Datum.AddDays(b.ZahlungszielTage);
        var konto = f.Iban != "" ? " auf unser Konto IBAN " + IbanPruefer.Formatieren(f.Iban)
                    + (f.Bank != "" ? " (" + f.Bank + ")" : "") : "";
        // Cash discount on the gross amount, rounded to cents with halves away from zero. For
        // example, 119.00 at 2 % gives 116.62. This text is appended only in the immediate-payment
        // and bank-transfer cases.
        var skonto = b.Skonto is { } s && s > 0
            ? $" Bei Zahlung bis zum {b.Datum.AddDays(b.SkontoTage):dd.MM.yyyy} ziehen Sie bitte "
              + $"{s.ToString("0.##", De)} % Skonto ab "
              + $"({Euro(Math.Round(betrag * (1 - s / 100), 2, MidpointRounding.AwayFromZero))})." : "";
        var nr = b.Nummer != "" ? " Bitte geben Sie die Rechnungsnummer " + b.Nummer + " an." : "";
        // Instalments take precedence over the payment method, but only for a positive total. Zero
        // or negative totals get the normal text.
        if (b.MitRaten && betrag > 0) return RatenText(b, f, e, kunde, betrag);
        return b.Zahlungsart switch
        {
            Zahlungsart.Bar       => "Den Betrag von " + Euro(betrag) + " haben wir bar erhalten.",
            Zahlungsart.EcKarte   => "Der Betrag von " + Euro(betrag) + " wurde per EC-Karte bezahlt.",
            Zahlungsart.PayPal    => $"Bitte zahlen Sie {Euro(betrag)} per PayPal"
                                     + (f.Email != "" ? " an " + f.Email : "") + $" bis zum {faellig:dd.MM.yyyy}.",
            Zahlungsart.Vorauskasse => $"Bitte überweisen Sie den Betrag von {Euro(betrag)} vorab{konto}.{nr}"
                                       + " Nach Zahlungseingang versenden wir die Ware.",
            Zahlungsart.Lastschrift => LastschriftText(b, f, e, kunde, betrag),
            _ => b.ZahlungszielTage == 0
                ? "Der Betrag von " + Euro(betrag) + " ist sofort fällig." + skonto
                : $"Bitte überweisen Sie den Betrag von {Euro(betrag)} bis zum {faellig:dd.MM.yyyy}{konto}.{nr}{skonto}",
        };
    }

    private static string LastschriftText(Beleg b, Firma f, Einstellungen e, Kunde? k, decimal betrag)
    {
        // The debit date is counted from the document date with e.LastschriftTage, not with the
        // invoice's payment term.
        var faellig = b.Datum.AddDays(e.LastschriftTage);
        // The debited amount already has the discount taken off. For example, 200.00 at 3 % gives
        // 194.00.
        var abgezogen = b.Skonto is { } ss && ss > 0
            ? Math.Round(betrag * (1 - ss / 100), 2, MidpointRounding.AwayFromZero) : betrag;
        // The discount note appears only if the discount actually changed the amount.
        var skonto = abgezogen != betrag ? " (abzüglich " + b.Skonto!.Value.ToString("0.##", De) + " % Skonto)" : "";
        var iban = k?.Iban is { Length: > 4 } ki ? " von Ihrem Konto IBAN …"
                   + IbanPruefer.Normalisieren(ki)[^4..] : "";
        var mandat = k is { Mandatsreferenz.Length: > 0 } ? " Mandatsreferenz " + k.Mandatsreferenz : "";
        var glaeubiger = f.GlaeubigerId != "" ? ", Gläubiger-ID " + f.GlaeubigerId : "";
        // TrimStart removes the leading ", " when there is no mandate reference, so the
        // parentheses then start with "Gläubiger-ID". When both parts are empty, no parentheses
        // are added.
        return $"Den Betrag von {Euro(abgezogen)}{skonto} ziehen wir am {faellig:dd.MM.yyyy}{iban} per SEPA-Lastschrift ein"
               + (mandat + glaeubiger != "" ? " (" + (mandat + glaeubiger).TrimStart(',', ' ') + ")" : "")
               + ". Bitte sorgen Sie für ausreichende Deckung.";
    }

    /// <summary>Legt den Briefkopf hinter jede Seite (Folgeseiten nach Möglichkeit eine eigene Vorlage).</summary>
    private static void Hintergrund(PdfDocument pdf, Optionen o)
    {
        // Without a letterhead file, the pages stay unchanged.
        if (o.Briefkopf is null) return;
        using var erste = XPdfForm.FromFile(o.Briefkopf);
        using var folge = o.BriefkopfFolgeseite is not null ? XPdfForm.FromFile(o.BriefkopfFolgeseite) : null;
        for (int i = 0; i < pdf.PageCount; i++)
        {
            // Page 0 uses the first-page template. Later pages use the follow-up template and fall
            // back to the first one when none is set.
            var vorlage = (i == 0 ? erste : folge ?? erste);
            var page = pdf.Pages[i];
            // Prepend draws underneath the existing page content, so the letterhead cannot cover
            // any text.
            using var gfx = XGraphics.FromPdfPage(page, XGraphicsPdfPageOptions.Prepend);
            // The template is stretched to the full page size.
            gfx.DrawImage(vorlage, 0, 0, page.Width.Point, page.Height.Point);
        }
    }

    /// <summary>Diagonales „ENTWURF" über jede Seite — in Zinnober, aber blass.</summary>
    private static void Entwurfsvermerk(PdfDocument pdf)
    {
        var font = new XFont("Archivo", 64, XFontStyle.Bold);
        // An alpha of 40 out of 255 keeps the red watermark faint.
        var brush = new XSolidBrush(XColor.FromArgb(40, 179, 38, 30));
        foreach (var page in pdf.Pages)
        {
            // Append draws over the page content, unlike the background.
            using var gfx = XGraphics.FromPdfPage(page, XGraphicsPdfPageOptions.Append);
            var mitte = new XPoint(page.Width.Point / 2, page.Height.Point / 2);
            // Rotates −45° around the page centre, so the centred text runs diagonally across the
            // page.
            gfx.RotateAtTransform(-45, mitte);
            gfx.DrawString("ENTWURF", font, brush, mitte, XStringFormats.Center);
        }
    }

    /// <summary>Schlichte A4-Vorlage mit Fußzeile, Schrift IBM Plex Sans.</summary>
    private static (Document Doc, MigraDocCore.DocumentObjectModel.Section Sec) Schlicht(string titel, bool quer = false)
    {
        Schriften.Einrichten();
        var doc = new Document { Info = { Title = titel } };
        var normal = doc.Styles["Normal"];
        normal.Font.Name = "IBM Plex Sans";
        normal.Font.Size = 9.5;
        normal.Font.Color = Schrift;

        var sec = doc.AddSection();
        var ps = sec.PageSetup;
        ps.PageFormat = PageFormat.A4;
        if (quer) ps.Orientation = Orientation.Landscape;
        // The top, bottom and right margins all use LogoHoeheMm; the left margin is fixed at 20
        // mm.
        ps.TopMargin = ps.BottomMargin = Unit.FromMillimeter(LogoHoeheMm);
        ps.LeftMargin = Unit.FromMillimeter(20);
        ps.RightMargin = Unit.FromMillimeter(LogoHoeheMm);
        ps.FooterDistance = Unit.FromMillimeter(8);

        var footer = sec.Footers.Primary.AddParagraph();
        footer.Format.Alignment = ParagraphAlignment.Right;
        footer.Format.Font.Size = Unit.FromPoint(7.5);
        footer.Format.Font.Color = Leise;
        // Footer reads "title · Seite X von Y". MigraDoc fills in the page and page count fields
        // during rendering.
        footer.AddText(titel + " · Seite ");
        footer.AddPageField();
        footer.AddText(" von ");
        footer.AddNumPagesField();
        return (doc, sec);
    }

    /// <summary>Dokument rendern und als PDF-Bytes liefern.</summary>
    private static byte[] Fertig(Document doc, string titel, string autor)
    {
        // The true argument makes the renderer create a Unicode-capable PDF.
        var r = new MigraDocCore.Rendering.PdfDocumentRenderer(true) { Document = doc };
        r.RenderDocument();
        var result = r.PdfDocument;
        result.Info.Title = titel;
        result.Info.Author = autor;
        result.Info.Creator = "BrataZa";
        using var mem = new System.IO.MemoryStream();
        // Passing false leaves the memory stream open, and ToArray then copies out the finished
        // PDF.
        result.Save(mem, false);
        return mem.ToArray();
    }

    /// <summary>
    /// Returns the paragraph so callers can adjust its spacing or formatting further.
    /// </summary>
    private static MigraDocCore.DocumentObjectModel.Paragraph Ueberschrift(MigraDocCore.DocumentObjectModel.Section sec,
        string text, double groesse = 15)
    {
        var h = sec.AddParagraph(text);
        h.Format.Font.Name = "Archivo";
        h.Format.Font.Bold = true;
        h.Format.Font.Size = groesse;
        return h;
    }

    private static void Kennzeile(MigraDocCore.DocumentObjectModel.Section sec, string text)
    {
        // A grey line with a 1 pt rule 3 pt below the text and 4 mm of space after it.
        var p = sec.AddParagraph(text);
        p.Format.Font.Size = 8.5;
        p.Format.Font.Color = Leise;
        p.Format.SpaceAfter = Unit.FromMillimeter(4);
        p.Format.Borders.Bottom.Color = Messing;
        p.Format.Borders.Bottom.Width = Unit.FromPoint(1);
        p.Format.Borders.DistanceFromBottom = Unit.FromPoint(3);
    }

    private static MigraDocCore.DocumentObjectModel.Tables.Table Angaben(MigraDocCore.DocumentObjectModel.Section sec,
        double linksMm, double rechtsMm)
    {
        var t = sec.AddTable();
        t.AddColumn(Unit.FromMillimeter(linksMm));
        t.AddColumn(Unit.FromMillimeter(rechtsMm));
        return t;
    }

    private static void Angabe(MigraDocCore.DocumentObjectModel.Tables.Table t, string name, string wert, bool fett = false)
    {
        // A blank value adds no row at all, so optional details simply disappear from the table.
        if (string.IsNullOrWhiteSpace(wert)) return;
        var row = t.AddRow();
        row.TopPadding = Unit.FromPoint(1.5);
        row.Cells[0].AddParagraph(name).Format.Font.Color = Leise;
        row.Cells[1].AddParagraph(wert).Format.Font.Bold = fett;
    }

    /// <summary>
    /// EUR or an empty currency code uses Euro(). Any other code is formatted with two decimals and
    /// group separators under De, followed by the code.
    /// </summary>
    private static string Waehrung(decimal betrag, string waehrung)
        => waehrung is "EUR" or "" ? Euro(betrag) : betrag.ToString("N2", De) + " " + waehrung;
}
