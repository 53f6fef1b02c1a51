/*
 * Builds the PDF files for a selection delivery note, for a general document (`Beleg`) and for a
 * letter, and works out the layout options from the settings for each customer type. Each builder
 * calls `Schriften.Einrichten` first and takes its base document from `Grundgeruest`, except
 * `Erstellen`, which gets its document from `Aufbauen`. Each then lays out content with MigraDoc,
 * renders it with PdfSharp and fills in the PDF metadata. Next it calls `Hintergrund` on the
 * rendered PDF and saves the result to a byte array. The static helpers turn `Einstellungen` into
 * an `Optionen` instance (letterhead paths, info-block top, address top, follow-page top, sender
 * line). The builders then read those positions.
 */
using MigraDocCore.DocumentObjectModel;
using MigraDocCore.DocumentObjectModel.Shapes;
using MigraDocCore.DocumentObjectModel.Tables;
using MigraDocCore.Rendering;
using PdfSharp.Pdf;
using BrataZa.Core.Dienste;
using BrataZa.Core.Modelle;

namespace BrataZa.Core.Druck;

public static partial class BelegPdf
{
    /// <summary>Auswahllieferschein als PDF.</summary>
    public static byte[] AuswahlErstellen(Auswahlschein a, Kunde? kunde, IReadOnlyList<AuswahlEintrag> eintraege,
        Firma f, Einstellungen e, Optionen optionen)
    {
        Schriften.Einrichten();
        // Returns the document, its only section and the left margin, already clamped to 15–30 mm.
        var (doc, sec, randLinks) = Grundgeruest("Auswahllieferschein", f, optionen);
        // Usable width is the A4 portrait width less the left margin and the fixed 20 mm right
        // margin, e.g. randLinks 25 gives 165 mm; this builder always uses portrait width.
        double textbreite = 210 - randLinks - 20;

        // A throwaway `Beleg` holds the recipient data so `BelegDienst.AnschriftUebernehmen` can
        // fill it from the customer; without a customer only the name from the selection note is
        // set, and the other recipient fields keep the `Beleg` defaults.
        var empfaenger = new Beleg { Art = Belegart.Lieferschein };
        if (kunde != null) BelegDienst.AnschriftUebernehmen(empfaenger, kunde);
        else empfaenger.Kundenname = a.Kundenname;

        Anschriftfeld(sec, Zeilen(empfaenger.Kundenname, empfaenger.Anschrift), f,
            optionen.Absenderzeile, randLinks, optionen.AnschriftObenMm);

        // The info block is a frame placed relative to the page at 125 mm from the left, 65 mm
        // wide, with its top taken from the options; `WrapStyle.None` keeps body text from flowing
        // around it.
        var info = sec.AddTextFrame();
        info.RelativeHorizontal = RelativeHorizontal.Page;
        info.RelativeVertical = RelativeVertical.Page;
        info.Left = Unit.FromMillimeter(125);
        info.Top = Unit.FromMillimeter(optionen.InfoblockObenMm);
        info.Width = Unit.FromMillimeter(65);
        info.WrapFormat.Style = WrapStyle.None;
        info.WrapFormat.DistanceLeft = info.Left.Position;
        var itab = info.AddTable();
        itab.Format.Font.Size = Unit.FromPoint(9);
        // The two columns add up to 38 + 27 = 65 mm, the frame width.
        itab.AddColumn(Unit.FromMillimeter(38));
        itab.AddColumn(Unit.FromMillimeter(27));
        // Rows with an empty value are skipped, so a note without a customer number shows no
        // customer-number row.
        void InfoZeile(string bez, string wert, bool fett = false)
        {
            if (wert == "") return;
            var r = itab.AddRow();
            r.Cells[0].AddParagraph(bez).Format.Font.Color = Leise;
            var p = r.Cells[1].AddParagraph(wert);
            p.Format.Alignment = ParagraphAlignment.Right;
            if (fett) p.Format.Font.Bold = true;
        }
        // An unnumbered selection note shows "Entwurf" in place of a number.
        InfoZeile("Auswahl Nr.", a.Nummer == "" ? "Entwurf" : a.Nummer);
        InfoZeile("Datum", a.Datum.ToString("dd.MM.yyyy", De));
        InfoZeile("Kundennummer", empfaenger.Kundennummer);
        InfoZeile("Rückgabe bis", a.RueckgabeBis.ToString("dd.MM.yyyy", De), true);

        // `Trim` drops the trailing space when the number is empty.
        var titel = sec.AddParagraph($"Auswahllieferschein {a.Nummer}".Trim());
        titel.Format.SpaceBefore = Unit.FromMillimeter(optionen.AbstandVorInhaltMm);
        titel.Format.Font.Name = "Archivo";
        titel.Format.Font.Bold = true;
        titel.Format.Font.Size = Unit.FromPoint(14);
        sec.AddParagraph(empfaenger.Briefanrede != "" ? empfaenger.Briefanrede : "Sehr geehrte Damen und Herren,")
            .Format.SpaceBefore = Unit.FromMillimeter(6);
        sec.AddParagraph(Gruss.Du($"wir überlassen Ihnen die folgenden Stücke zur Auswahl bis zum {a.RueckgabeBis.ToString("dd.MM.yyyy", De)}:",
                empfaenger.Duzen))
            .Format.SpaceBefore = Unit.FromPoint(6);
        // The remark is added only if it is not blank; carriage returns are removed so only `\n`
        // remains.
        if (a.Bemerkung.Trim() != "")
            sec.AddParagraph(a.Bemerkung.Replace("\r", "").Trim()).Format.SpaceBefore = Unit.FromPoint(6);

        // Photo size is held to 20–50 mm, e.g. 60 becomes 50 and 10 becomes 20.
        int fotoMm = Math.Clamp(a.FotoGroesseMm, 20, 50);
        // The photo column exists only if at least one entry has a photo; entries without one get
        // an empty cell there.
        bool fotos = eintraege.Any(x => x.Foto != null);
        // Die Bildspalte ist etwas breiter angelegt als das Bild
        int bildspalte = fotos ? fotoMm + 5 : 0;
        var tab = sec.AddTable();
        tab.Rows.LeftIndent = 0;
        tab.AddColumn(Unit.FromMillimeter(8));
        if (fotos) tab.AddColumn(Unit.FromMillimeter(bildspalte));
        // The description column takes what is left, e.g. textbreite 165 with 30 mm photos (column
        // 35): 165 − 8 − 35 − 18 − 30 = 74 mm, or 109 mm without photos.
        tab.AddColumn(Unit.FromMillimeter(textbreite - 8 - bildspalte - 18 - 30));   // Bezeichnung
        tab.AddColumn(Unit.FromMillimeter(18));   // Menge
        tab.AddColumn(Unit.FromMillimeter(30));   // Preis

        var kopf = tab.AddRow();
        // As a heading row it is repeated at the top of each page the table spans.
        kopf.HeadingFormat = true;
        kopf.Format.Font.Bold = true;
        kopf.Format.Font.Size = Unit.FromPoint(8.5);
        kopf.Format.Font.Color = Leise;
        kopf.TopPadding = Unit.FromMillimeter(5);
        kopf.Borders.Bottom.Color = Graphit;
        kopf.Borders.Bottom.Width = Unit.FromPoint(0.8);
        // The index skips the photo column when present, so header cells stay over the right data
        // columns.
        int ki = 0;
        kopf.Cells[ki++].AddParagraph("Pos.");
        if (fotos) ki++;
        kopf.Cells[ki++].AddParagraph("Bezeichnung");
        Rechts(kopf.Cells[ki++], "Menge");
        Rechts(kopf.Cells[ki], a.Bruttopreise ? "Preis inkl. MwSt." : "Preis netto");

        int pos = 0;
        foreach (var x in eintraege)
        {
            var r = tab.AddRow();
            r.TopPadding = Unit.FromMillimeter(2.5);
            r.BottomPadding = Unit.FromMillimeter(2.5);
            r.Borders.Bottom.Color = Linie;
            r.Borders.Bottom.Width = Unit.FromPoint(0.4);

            // The same index pattern as the header keeps each cell in its column whether or not a
            // photo column exists.
            int i = 0;
            r.Cells[i++].AddParagraph((++pos).ToString(De));
            if (fotos)
            {
                if (x.Foto != null) FotoEinfuegen(r.Cells[i].AddParagraph(), x.Foto, fotoMm);
                // The index advances even when this entry has no photo, so the following cells
                // stay aligned.
                i++;
            }
            var beschr = r.Cells[i++];
            var bez = beschr.AddParagraph(x.Bezeichnung);
            bez.Format.Font.Bold = true;
            bez.Format.Font.Size = Unit.FromPoint(10.5);
            if (x.Artikelnummer != "")
            {
                var an = beschr.AddParagraph("Art.-Nr. " + x.Artikelnummer);
                an.Format.Font.Size = Unit.FromPoint(8);
                an.Format.Font.Color = Leise;
            }
            if (x.Beschreibung.Trim() != "")
            {
                var b = beschr.AddParagraph(x.Beschreibung.Replace("\r", "").Trim());
                b.Format.SpaceBefore = Unit.FromPoint(4);
                b.Format.Font.Size = Unit.FromPoint(9);
            }
            // Quantity is written with up to three decimals and the unit appended; `Trim` removes
            // the trailing space when the unit is empty.
            Rechts(r.Cells[i++], (x.Menge.ToString("0.###", De) + " " + x.Einheit).Trim());
            var cp = r.Cells[i].AddParagraph();
            cp.Format.Alignment = ParagraphAlignment.Right;
            cp.AddFormattedText(Euro(x.Gesamt)).Font.Bold = true;
            // The unit price line appears only when the quantity differs from 1, since otherwise
            // it would equal the line total.
            if (x.Menge != 1)
            {
                var ep = r.Cells[i].AddParagraph("je " + Euro(x.Preis));
                ep.Format.Alignment = ParagraphAlignment.Right;
                ep.Format.Font.Size = Unit.FromPoint(8);
                ep.Format.Font.Color = Leise;
            }
        }

        // The total is the sum of the line totals (`Gesamt`) of all entries; an empty list gives
        // 0.
        decimal gesamt = eintraege.Sum(x => x.Gesamt);
        var summe = sec.AddTable();
        summe.Rows.LeftIndent = 0;
        summe.AddColumn(Unit.FromMillimeter(textbreite - 60));
        summe.AddColumn(Unit.FromMillimeter(60));
        var sr = summe.AddRow();
        sr.TopPadding = Unit.FromMillimeter(3);
        sr.Borders.Bottom.Color = Graphit;
        sr.Borders.Bottom.Width = Unit.FromPoint(0.8);
        var bez2 = sr.Cells[0];
        // The label reads "Position" for exactly one entry and "Positionen" for any other count,
        // including zero.
        bez2.AddParagraph($"Warenwert gesamt ({eintraege.Count} "
            + $"{(eintraege.Count == 1 ? "Position" : "Positionen")})").Format.Font.Bold = true;
        var pr = sr.Cells[1].AddParagraph(Euro(gesamt));
        pr.Format.Alignment = ParagraphAlignment.Right;
        pr.Format.Font.Bold = true;
        pr.Format.Font.Size = Unit.FromPoint(11);
        // The closing note follows the same `Bruttopreise` flag as the price column header.
        var m = sec.AddParagraph(a.Bruttopreise
            ? "Alle Preise in Euro inkl. gesetzlicher Mehrwertsteuer."
            : "Alle Preise in Euro netto zzgl. gesetzlicher Mehrwertsteuer.");
        m.Format.Font.Size = Unit.FromPoint(8);
        m.Format.Font.Color = Leise;
        m.Format.SpaceBefore = Unit.FromPoint(3);

        // The selection conditions come from the settings; `KeepWithNext` ties them to the receipt
        // declaration on the same page.
        var bed = e.AuswahlBedingungen.Replace("\r", "").Trim();
        if (bed != "")
        {
            var b = sec.AddParagraph(Gruss.Du(bed, empfaenger.Duzen));
            b.Format.SpaceBefore = Unit.FromMillimeter(6);
            b.Format.Font.Size = Unit.FromPoint(9);
            b.Format.KeepWithNext = true;
        }

        var erklaerung = sec.AddParagraph("Die oben aufgeführten Stücke habe ich vollständig und unbeschädigt erhalten:");
        erklaerung.Format.SpaceBefore = Unit.FromMillimeter(5);
        erklaerung.Format.Font.Size = Unit.FromPoint(9);
        // `KeepWithNext` ties the declaration to the signature table below it.
        erklaerung.Format.KeepWithNext = true;

        var unten = sec.AddTable();
        unten.Rows.LeftIndent = 0;
        // Ort/Datum und Unterschrift bleiben auf einer Seite zusammen
        unten.KeepTogether = true;
        unten.AddColumn(Unit.FromMillimeter(60));
        unten.AddColumn(Unit.FromMillimeter(15));
        // The first column is 60 mm and the second is a 15 mm gap; the signature column takes the
        // rest, e.g. 165 − 75 = 90 mm.
        unten.AddColumn(Unit.FromMillimeter(textbreite - 75));
        var ur = unten.AddRow();
        // A row at least 20 mm high with bottom alignment sets place/date and signature directly
        // above the signature lines.
        ur.Height = Unit.FromMillimeter(20);
        ur.HeightRule = RowHeightRule.AtLeast;
        ur.VerticalAlignment = MigraDocCore.DocumentObjectModel.Tables.VerticalAlignment.Bottom;
        // Place and date appear only when a signing date is set; the company's town is prefixed
        // only if it is not blank.
        if (a.UnterschriebenAm is DateTime dat)
            ur.Cells[0].AddParagraph((f.Ort.Trim() != "" ? f.Ort.Trim() + ", " : "")
                + dat.ToString("dd.MM.yyyy", De));
        // The signature image is added only when the signature data has at least one element.
        if (a.Unterschrift is { Length: > 0 } sig)
        {
            var bild = ur.Cells[2].AddParagraph().AddImage(Bild(sig));
            var (bw, bh) = BildGroesse(sig);
            // Breite aus dem Seitenverhältnis für etwa 22 mm Höhe, höchstens 70 mm
            double mm = Math.Min(70, 22.0 * bw / Math.Max(1, bh));
            // Example: 300 by 120 gives 22 × 2.5 = 55 mm; 400 by 100 gives 88, capped at 70;
            // `Max(1, bh)` keeps a zero height from dividing by zero.
            bild.Width = Unit.FromMillimeter(mm);
            bild.LockAspectRatio = true;
        }
        // This second row draws top borders on the outer cells only, so the 15 mm gap has no line.
        var linien = unten.AddRow();
        linien.Cells[0].Borders.Top.Color = Graphit;
        linien.Cells[0].Borders.Top.Width = Unit.FromPoint(0.6);
        linien.Cells[2].Borders.Top.Color = Graphit;
        linien.Cells[2].Borders.Top.Width = Unit.FromPoint(0.6);
        linien.Format.Font.Size = Unit.FromPoint(8);
        linien.Format.Font.Color = Leise;
        linien.Cells[0].AddParagraph("Ort, Datum");
        linien.Cells[2].AddParagraph($"Unterschrift {empfaenger.Kundenname}".Trim());

        // Passing true creates the PdfSharp renderer in Unicode mode.
        var renderer = new PdfDocumentRenderer(true) { Document = doc };
        renderer.RenderDocument();
        var pdf = renderer.PdfDocument;
        pdf.Info.Title = $"Auswahllieferschein {a.Nummer}".Trim();
        pdf.Info.Author = f.Name;
        pdf.Info.Creator = "BrataZa";
        // `Hintergrund` runs on the rendered PDF before saving, so it sees the final pages.
        Hintergrund(pdf, optionen);

        using var ms = new MemoryStream();
        pdf.Save(ms, false);
        return ms.ToArray();
    }

    /// <summary>Nur Angebot, Auftragsbestätigung und Rechnung zeigen – je nach Einstellung –
    /// eine Bildspalte; alle anderen Belege bekommen kein Bild, auch wenn eines hinterlegt ist.</summary>
    public static bool MitFotos(Belegart art, Einstellungen e) => art switch
    {
        Belegart.Angebot => e.FotosImAngebot,
        Belegart.Auftragsbestaetigung => e.FotosInAuftragsbestaetigung,
        Belegart.Rechnung => e.FotosInRechnung,
        _ => false,
    };

    /// <summary>Optionen nach der Kundenart des Belegs; Rechnungsentwürfe bekommen den
    /// Entwurfsvermerk.</summary>
    public static Optionen OptionenFuer(Beleg b, Einstellungen e)
    {
        // Takes the options for the customer type, then sets the draft flag only for invoice-type
        // documents still in draft status.
        var o = OptionenFuer(b.Kundentyp, e);
        o.AlsEntwurf = b.IstRechnungsart && b.Status == Belegstatus.Entwurf;
        return o;
    }

    public static Optionen OptionenFuer(Kundentyp typ, Einstellungen e)
    {
        // Business-customer settings apply only when the business letterhead path is not empty;
        // otherwise all end-customer values are used. A path that is set but whose file does not
        // exist still selects business settings, with `Briefkopf` null.
        bool gk = typ == Kundentyp.Geschaeftskunde && e.BriefkopfGeschaeftskunde != "";
        string? briefkopf = Vorhanden(gk ? e.BriefkopfGeschaeftskunde : e.BriefkopfEndkunde);
        return new Optionen
        {
            Briefkopf = briefkopf,
            BriefkopfFolgeseite = Vorhanden(gk ? e.BriefkopfGeschaeftskundeFolgeseite
                : e.BriefkopfEndkundeFolgeseite),
            InfoblockObenMm = InfoblockOben(e, gk, briefkopf != null),
            AnschriftObenMm = AnschriftOben(e, gk),
            FolgeObenEinstellungMm = gk ? e.FolgeseiteObenGeschaeftskunde : e.FolgeseiteObenEndkunde,
            // Ohne Briefkopf immer mit Absenderzeile, mit Briefkopf nur, wenn eingestellt
            Absenderzeile = briefkopf == null || e.AbsenderzeileMitBriefpapier,
            RandLinks = e.RandLinksMm,
        };
    }

    /// <summary>Oberkante des Infoblocks: der eingestellte Wert, sonst 50 mm und mit
    /// Briefpapier bis zu acht Zeilen tiefer.</summary>
    public static int InfoblockOben(Einstellungen e, bool gk, bool mitBriefpapier = true)
    {
        // An explicit setting wins; otherwise the top is StandardObenMm plus the shift (clamped to
        // 0–8) times InfoblockZeileMm, rounded. For example, a shift of 10 counts as 8, and
        // without letterhead paper the shift is 0.
        int? wert = gk ? e.InfoblockObenGeschaeftskunde : e.InfoblockObenEndkunde;
        return wert ?? (int)Math.Round(StandardObenMm
            + (mitBriefpapier ? Math.Clamp(gk ? e.InfoblockTieferGeschaeftskunde : e.InfoblockTieferEndkunde, 0, 8) : 0)
            * InfoblockZeileMm);
    }

    /// <summary>Oberkante des Inhalts auf Folgeseiten: Mit Briefkopf, aber ohne eigenen
    /// Folgeseitenbogen und hochkant beginnt er bei der angegebenen Höhe, sonst bei 32 mm.</summary>
    public static double FolgeObenAutomatisch(bool briefkopf, bool folgeBriefkopf, double inhaltObenMm, bool quer = false)
        => briefkopf && !folgeBriefkopf && !quer ? inhaltObenMm : 32;

    public static int FolgeseiteOben(Einstellungen e, bool gk)
    {
        // An explicit follow-page top is held to 15–150 mm, e.g. 200 becomes 150.
        if ((gk ? e.FolgeseiteObenGeschaeftskunde : e.FolgeseiteObenEndkunde) is int wert)
            return Math.Clamp(wert, 15, 150);
        // Without an explicit value the top is derived from whether the letterhead files exist.
        var briefkopf = gk ? e.BriefkopfGeschaeftskunde : e.BriefkopfEndkunde;
        var folgeBriefkopf = gk ? e.BriefkopfGeschaeftskundeFolgeseite : e.BriefkopfEndkundeFolgeseite;
        // 98 mm, dazu so viel, wie das Anschriftfeld tiefer als 50 mm liegt
        int inhalt = 98 + Math.Max(0, AnschriftOben(e, gk) - StandardObenMm);
        // The derived content top is used only with a main letterhead and no follow-page
        // letterhead; any other case yields 32 mm. Example: an address field 10 mm below
        // StandardObenMm gives 108.
        return (int)FolgeObenAutomatisch(
            Vorhanden(briefkopf) != null, Vorhanden(folgeBriefkopf) != null, inhalt);
    }

    /// <summary>Oberkante des Anschriftfelds: der eingestellte Wert, sonst 50 mm nach DIN 5008.</summary>
    public static int AnschriftOben(Einstellungen e, bool gk)
        => (gk ? e.AnschriftObenGeschaeftskunde : e.AnschriftObenEndkunde) ?? StandardObenMm;

    /// <summary>
    /// Gives null for an empty path or a missing file; callers treat null as "no letterhead".
    /// </summary>
    static string? Vorhanden(string pfad) => pfad != "" && File.Exists(pfad) ? pfad : null;

    public static byte[] Erstellen(Beleg b, Firma f, Einstellungen e, Kunde? kunde, Optionen? optionen = null)
    {
        // Missing options fall back to a default `Optionen` instance.
        optionen ??= new Optionen();
        Schriften.Einrichten();
        var doc = Aufbauen(b, f, e, kunde, optionen);
        var renderer = new PdfDocumentRenderer(true) { Document = doc };
        // The e-invoice XML is embedded only when it is present and the document is not a draft.
        var mitZugferd = optionen.ERechnungXml != null && !optionen.AlsEntwurf;
        renderer.RenderDocument();
        var pdf = renderer.PdfDocument;
        pdf.Info.Title = $"{BelegDienst.Bezeichnung(b.Art)} {b.Nummer}".Trim();
        pdf.Info.Author = f.Name;
        pdf.Info.Creator = "BrataZa";
        Hintergrund(pdf, optionen);
        // The draft mark is applied after the background, on the rendered pages.
        if (optionen.AlsEntwurf) Entwurfsvermerk(pdf);
        using var ms = new MemoryStream();
        pdf.Save(ms, false);
        // Die E-Rechnung wird in das fertig gesicherte PDF eingebettet
        return mitZugferd ? Zugferd.Einbetten(ms.ToArray(), optionen.ERechnungXml!) : ms.ToArray();
    }

    public static byte[] BriefErstellen(Brief br, Firma f, Optionen optionen)
    {
        Schriften.Einrichten();
        var (doc, sec, randLinks) = Grundgeruest("Brief", f, optionen);

        Anschriftfeld(sec, Zeilen(br.Kundenname, br.Anschrift), f, optionen.Absenderzeile, randLinks,
            optionen.AnschriftObenMm);

        var info = sec.AddTextFrame();
        info.RelativeHorizontal = RelativeHorizontal.Page;
        info.RelativeVertical = RelativeVertical.Page;
        info.Left = Unit.FromMillimeter(125);
        info.Top = Unit.FromMillimeter(optionen.InfoblockObenMm);
        info.Width = Unit.FromMillimeter(65);
        info.WrapFormat.Style = WrapStyle.None;
        info.WrapFormat.DistanceLeft = info.Left.Position;
        var itab = info.AddTable();
        itab.Format.Font.Size = Unit.FromPoint(9);
        itab.AddColumn(Unit.FromMillimeter(38));
        itab.AddColumn(Unit.FromMillimeter(27));
        void InfoZeile(string bez, string wert)
        {
            var r = itab.AddRow();
            r.Cells[0].AddParagraph(bez).Format.Font.Color = Leise;
            r.Cells[1].AddParagraph(wert).Format.Alignment = ParagraphAlignment.Right;
        }
        // The date row is always present; the customer-number row only when a number is set.
        InfoZeile("Datum", br.Datum.ToString("dd.MM.yyyy", De));
        if (br.Kundennummer != "") InfoZeile("Kundennummer", br.Kundennummer);

        var betreff = sec.AddParagraph(br.Betreff.Trim());
        betreff.Format.SpaceBefore = Unit.FromMillimeter(optionen.AbstandVorInhaltMm);
        betreff.Format.Font.Bold = true;
        // A blank salutation is replaced by the standard formal German greeting.
        sec.AddParagraph(br.Briefanrede.Trim() != ""
            ? br.Briefanrede.Trim() : "Sehr geehrte Damen und Herren,").Format.SpaceBefore = Unit.FromMillimeter(8);
        // The text is split into paragraphs at blank lines and single line breaks become line
        // breaks inside a paragraph, e.g. "A\nB\n\nC" gives "A⏎B" and "C".
        foreach (var abschnitt in br.Text.Replace("\r", "").Trim().Split("\n\n", StringSplitOptions.RemoveEmptyEntries))
        {
            var p = sec.AddParagraph();
            p.Format.SpaceBefore = Unit.FromPoint(8);
            // `Trim('\n')` removes leftover newlines when more than two follow each other, which
            // would otherwise start a paragraph with an empty line.
            var zeilen = abschnitt.Trim('\n').Split('\n');
            for (int i = 0; i < zeilen.Length; i++)
            {
                if (i > 0) p.AddLineBreak();
                p.AddText(zeilen[i]);
            }
        }
        // The closing greeting is set with the company data and the letter's `Duzen` flag.
        GrussSetzen(sec, f, br.Duzen);

        var renderer = new PdfDocumentRenderer(true) { Document = doc };
        renderer.RenderDocument();
        var pdf = renderer.PdfDocument;
        // The PDF title is the subject as entered, untrimmed.
        pdf.Info.Title = br.Betreff;
        pdf.Info.Author = f.Name;
        pdf.Info.Creator = "BrataZa";
        Hintergrund(pdf, optionen);

        using var ms = new MemoryStream();
        pdf.Save(ms, false);
        return ms.ToArray();
    }

    static (Document Doc, Section Sec, int RandLinks) Grundgeruest(string titel, Firma f, Optionen optionen)
    {
        // Ohne Briefkopf setzt das Dokument Kopf und Fuß selbst
        bool ohneKopf = optionen.Briefkopf == null;

        // The `Normal` style sets font, size, colour and line spacing for every paragraph that
        // does not override them.
        var doc = new Document { Info = { Title = titel } };
        var normal = doc.Styles["Normal"];
        normal.Font.Name = "IBM Plex Sans";
        normal.Font.Size = Unit.FromPoint(10);
        normal.Font.Color = Schrift;
        // Zeilenabstand mindestens 12,5 pt
        normal.ParagraphFormat.LineSpacingRule = LineSpacingRule.AtLeast;
        normal.ParagraphFormat.LineSpacing = Unit.FromPoint(12.5);

        var sec = doc.AddSection();
        var ps = sec.PageSetup;
        // Linker Rand zwischen 15 und 30 mm; quer nur ohne Briefkopf
        int randLinks = Math.Clamp(optionen.RandLinks, 15, 30);
        ps.PageFormat = PageFormat.A4;
        // Landscape is honoured only without a letterhead; with one the page stays portrait.
        bool quer = optionen.Quer && ohneKopf;
        if (quer) ps.Orientation = Orientation.Landscape;
        // The section's top margin is the follow-page value from the options and applies to every
        // page of the section.
        ps.TopMargin = Unit.FromMillimeter(optionen.FolgeObenMm);
        // Without a letterhead the bottom margin is 30 mm and the footer sits 10 mm from the edge;
        // with a letterhead they are 34 mm and 27 mm.
        ps.BottomMargin = Unit.FromMillimeter(ohneKopf ? 30 : 34);
        ps.LeftMargin = Unit.FromMillimeter(randLinks);
        ps.RightMargin = Unit.FromMillimeter(20);
        ps.HeaderDistance = Unit.FromMillimeter(12);
        ps.FooterDistance = Unit.FromMillimeter(ohneKopf ? 10 : 27);
        // A separate first-page header and footer lets the first page differ from the follow
        // pages.
        ps.DifferentFirstPageHeaderFooter = true;
        // Header and footer are built here only without a letterhead, at the usable width, e.g.
        // 297 − 20 − 20 = 257 mm in landscape with a 20 mm left margin.
        if (ohneKopf)
            KopfUndFuss(sec, f, (quer ? 297 : 210) - randLinks - 20);

        // Seitenzahlen in den Fußzeilen
        Seitenzahl(sec.Footers.Primary, ohneKopf ? null : f, false);
        // The first-page footer gets no company and the flag true, while the primary footer gets
        // the company only when there is no letterhead.
        Seitenzahl(sec.Footers.FirstPage, null, true);
        return (doc, sec, randLinks);
    }
}
