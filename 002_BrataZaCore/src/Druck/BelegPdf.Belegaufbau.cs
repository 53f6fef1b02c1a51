/*
 * Builds a MigraDocCore document for one business document (a Beleg). Aufbauen first calls
 * Grundgeruest for the document, section and a left offset. It then places the address and info
 * text frames at fixed page positions and adds the flowing content: title, salutation, item table,
 * totals, notes and closing. The offset also sets mehr, the extra width given to the description
 * column, and Summen moves its block by the same amount so both right edges line up. Below the
 * layout code are helpers that read pixel sizes from PNG and JPEG bytes for logos and item photos.
 */
using BrataZa.Core.Modelle;
using MigraDocCore.DocumentObjectModel;
using MigraDocCore.DocumentObjectModel.Shapes;
using MigraDocCore.DocumentObjectModel.Tables;
using MigraDocCore.DocumentObjectModel.MigraDoc.DocumentObjectModel.Shapes;

namespace BrataZa.Core.Druck;

public static partial class BelegPdf
{
    /// <summary>
    /// Content that flows is added in reading order, so the order of these calls is the order on
    /// the page; only the two text frames are positioned absolutely.
    /// </summary>
    static Document Aufbauen(Beleg b, Firma f, Einstellungen e, Kunde kunde, Optionen optionen)
    {
        var (d, sec, korr) = Grundgeruest(Dienste.BelegDienst.Bezeichnung(b.Art), f, optionen);
        // The extra width depends on the offset Grundgeruest returns, which also serves as the
        // address frame's left margin: an offset of 20 gives 5 mm more description width, an
        // offset of 25 gives none.
        int mehr = 25 - korr;

        // Lieferanschrift statt Kundenadresse, wenn auf dem Lieferschein hinterlegt
        bool mitLieferanschrift = b.Art == Belegart.Lieferschein && b.Lieferanschrift != "";
        // With no delivery address the recipient block is built from customer name and address,
        // and Zeilen drops whichever of the two is blank.
        Anschriftfeld(sec, mitLieferanschrift ? b.Lieferanschrift : Zeilen(b.Kundenname, b.Anschrift), f, optionen.Absenderzeile, korr,
            optionen.AnschriftObenMm);
        Infoblock(sec, b, optionen.InfoblockObenMm);

        var titel = sec.AddParagraph();
        // The frames do not push body text aside, so this gap before the title is what keeps the
        // content clear of them.
        titel.Format.SpaceBefore = Unit.FromMillimeter(optionen.AbstandVorInhaltMm);
        titel.Format.Font.Name = "Archivo"; titel.Format.Font.Bold = true; titel.Format.Font.Size = 14;
        // Trim removes the trailing space left when the number is still empty.
        titel.AddText((Dienste.BelegDienst.Bezeichnung(b.Art) + " " + b.Nummer).Trim());
        if (b.Betreff != "")
        {
            var sub = sec.AddParagraph(b.Betreff);
            sub.Format.Font.Bold = true; sub.Format.SpaceBefore = Unit.FromPoint(2);
        }
        // Any document that is not an invoice type gets letter form: a salutation before the
        // header text and a closing at the end.
        bool brief = !b.IstRechnungsart;
        if (brief)
        {
            var ad = b.Briefanrede != "" ? b.Briefanrede : "Sehr geehrte Damen und Herren,";
            sec.AddParagraph(ad).Format.SpaceBefore = Unit.FromMillimeter(8);
        }
        if (b.Kopftext.Trim() != "")
            sec.AddParagraph(Dienste.Gruss.Du(b.Kopftext.Trim(), b.Duzen)).Format.SpaceBefore = brief ? Unit.FromPoint(8) : Unit.FromMillimeter(8);

        Positionen(sec, b, optionen.Fotos, mehr);
        // A delivery note lists quantities only, so it gets no totals block.
        if (b.Art != Belegart.Lieferschein) Summen(sec, b, mehr);
        Hinweise(sec, b, f, e, kunde);
        if (b.Fusstext.Trim() != "")
            sec.AddParagraph(Dienste.Gruss.Du(b.Fusstext.Trim(), b.Duzen)).Format.SpaceBefore = Unit.FromMillimeter(6);
        if (brief) GrussSetzen(sec, f, b.Duzen);
        return d;
    }

    /// <summary>Grussformel des Belegs. Zeilen knapp zusammen; eine leere Zeile vergroessert den
    /// Abstand vor der naechsten auf 12 mm (Platz zum Unterschreiben).</summary>
    static void GrussSetzen(Section sec, Firma f, bool du = false)
    {
        // The first closing line starts 6 mm below the text above it. For example, lines
        // "Regards", "", "Name" give 6 mm before "Regards", nothing is drawn for the blank, and 12
        // mm come before "Name".
        var vorAbstand = Unit.FromMillimeter(6);
        foreach (var z in Dienste.Gruss.Zeilen(f, du))
        {
            if (z == "") { vorAbstand = Unit.FromMillimeter(12); continue; }
            var p = sec.AddParagraph(z);
            p.Format.SpaceBefore = vorAbstand;
            // KeepWithNext holds each closing line together with the one after it across a page
            // break.
            p.Format.KeepWithNext = true;
            // Resetting to zero keeps the following lines tight until the next blank line widens
            // the gap again.
            vorAbstand = Unit.Zero;
        }
    }

    /// <summary>Kopf der ersten Seite mit Logo (falls vorhanden) und Firmenkopf, auf den Folgeseiten nur
    /// der Firmenname; Fusszeile mit Anschrift, Bankverbindung und Steuerdaten.</summary>
    static void KopfUndFuss(Section sec, Firma f, double breiteMm)
    {
        var kopf = sec.Headers.FirstPage;
        var logo = f.Logo;
        // A null or empty logo falls through to the text-only header.
        if (logo is { Length: > 0 })
        {
            var t = kopf.AddTable();
            var (bildBreite, bildHoehe) = BildGroesse(logo);
            // This is the height at which the logo would be 70 mm wide, capped at LogoHoeheMm. A
            // 1400×400 px logo gives 70·400/1400 = 20 mm. Max(1, …) avoids dividing by zero when
            // the width reads as 0.
            double logoMm = Math.Min(LogoHoeheMm, 70.0 * bildHoehe / Math.Max(1, bildBreite));
            // The logo cell is 75 mm, and the company block takes the rest of the width passed in.
            t.AddColumn(Unit.FromMillimeter(75)); t.AddColumn(Unit.FromMillimeter(breiteMm - 75));
            var row = t.AddRow();
            row.VerticalAlignment = VerticalAlignment.Center;
            var bild = row.Cells[0].AddParagraph().AddImage(Bild(logo));
            bild.LockAspectRatio = true;
            bild.Height = Unit.FromMillimeter(logoMm);
            Firmenkopf(row.Cells[1].AddParagraph(), row.Cells[1].AddParagraph(), f);
        }
        else
        {
            Firmenkopf(kopf.AddParagraph(), kopf.AddParagraph(), f);
        }
        // The empty paragraph exists only for its bottom border, which draws the rule under the
        // header.
        var linie = kopf.AddParagraph();
        linie.Format.Borders.Bottom.Color = Messing;
        linie.Format.Borders.Bottom.Width = Unit.FromPoint(1.2);
        linie.Format.SpaceAfter = 0;

        // The header for later pages carries only the company name, right-aligned.
        var folgekopf = sec.Headers.Primary.AddParagraph(f.Name);
        folgekopf.Format.Alignment = ParagraphAlignment.Right;
        folgekopf.Format.Font.Name = "Archivo"; folgekopf.Format.Font.Bold = true; folgekopf.Format.Font.Size = 11;

        // First-page and later-page footers get identical three-column tables of 55 + 60 + 50 =
        // 165 mm. Blank parts are dropped by Zeilen, and only non-empty values get labels such as
        // "IBAN" or "BIC".
        foreach (var fuss in new[] { sec.Footers.FirstPage, sec.Footers.Primary })
        {
            var t = fuss.AddTable();
            t.Borders.Top.Color = Linie; t.Borders.Top.Width = Unit.FromPoint(0.5);
            t.Format.Font.Size = 7; t.Format.Font.Color = Leise;
            foreach (var breite in new[] { 55, 60, 50 }) t.AddColumn(Unit.FromMillimeter(breite));
            var row = t.AddRow();
            row.TopPadding = Unit.FromPoint(4);
            row.Cells[0].AddParagraph(Zeilen(f.Name, f.Inhaber != "" ? "Inhaber/in: " + f.Inhaber : "", f.Strasse,
                (f.Plz + " " + f.Ort).Trim()));
            row.Cells[1].AddParagraph(Zeilen(f.Bank, f.Iban != "" ? "IBAN " + Dienste.IbanPruefer.Formatieren(f.Iban) : "",
                f.Bic != "" ? "BIC " + f.Bic : ""));
            row.Cells[2].AddParagraph(Zeilen(f.Steuernummer != "" ? "Steuernummer " + f.Steuernummer : "",
                f.UstIdNr != "" ? "USt-IdNr. " + f.UstIdNr : "", f.Telefon != "" ? "Tel. " + f.Telefon : "", f.Email));
        }
    }

    /// <summary>Firmenname gross und rechtsbuendig, darunter die Kontaktzeile klein.</summary>
    static void Firmenkopf(Paragraph name, Paragraph adresse, Firma f)
    {
        name.Format.Alignment = ParagraphAlignment.Right;
        // An empty company name prints a placeholder pointing to the settings, so the header is
        // never blank.
        var text = name.AddFormattedText(f.Name == "" ? "Ihre Firma (Einstellungen)" : f.Name);
        text.Font.Name = "Archivo"; text.Font.Bold = true; text.Font.Size = 18;
        // Parts that are blank after trimming are skipped, so no separator appears twice. Postcode
        // and town are trimmed together, so an empty pair drops out.
        adresse.AddText(string.Join("  ·  ",
            new[] { f.Strasse, (f.Plz + " " + f.Ort).Trim(), f.Telefon, f.Email, f.Webseite }.Where(x => x.Trim() != "")));
        adresse.Format.Alignment = ParagraphAlignment.Right;
        adresse.Format.Font.Size = 8; adresse.Format.Font.Color = Leise;
    }

    /// <summary>PNG (IHDR) oder JPEG (SOF) lesen: Bildgroesse in Pixeln.</summary>
    public static (int Breite, int Hoehe) BildGroesse(byte[] d)
    {
        // The PNG branch needs more than 24 bytes so that the IHDR width (bytes 16–19) and height
        // (20–23), both big-endian, can be read. Any other data is handed to the JPEG parser.
        if (d.Length > 24 && d[0] == 0x89 && d[1] == 0x50 && d[2] == 0x4E && d[3] == 0x47)
            return ((d[16] << 24) | (d[17] << 16) | (d[18] << 8) | d[19], (d[20] << 24) | (d[21] << 16) | (d[22] << 8) | d[23]);
        return JpegGroesse(d);
    }

    /// <summary>„Seite x von y" als Absatz in der Fußzeile.</summary>
    static void Seitenzahl(HeaderFooter fuss, Firma f, bool nurWennMehrseitig = false)
    {
        // MigraDocCore draws every footer element from the footer's top edge, so below a footer
        // table the number goes into a last row of that table, across all its columns.
        var zeile = (fuss.Elements.LastObject as Table)?.AddRow();
        // The number row spans every column and hides its top border, so the footer table's top
        // rule is not drawn again above it. This row only exists if KopfUndFuss has already put a
        // table in this footer; otherwise a plain paragraph is added.
        if (zeile != null) { zeile.Cells[0].MergeRight = zeile.Table.Columns.Count - 1; zeile.Borders.Top.Visible = false; }
        // With no table at the end of the footer, a plain footer paragraph is used instead.
        var p = zeile?.Cells[0].AddParagraph() ?? fuss.AddParagraph();
        p.Format.Alignment = ParagraphAlignment.Right;
        p.Format.Font.Size = 7.5; p.Format.Font.Color = Leise;
        p.Format.SpaceBefore = Unit.FromPoint(3);
        p.AddText("Seite ");
        p.AddPageField();
        p.AddText(" von ");
        p.AddNumPagesField();
    }

    /// <summary>Zeilen zusammensetzen, leere weglassen.</summary>
    static string Zeilen(params string[] teile) => string.Join("\n", teile.Where(t => !string.IsNullOrWhiteSpace(t)));

    /// <summary>Anschriftfeld: Rücksendeangabe klein, erst darunter die EMPFÄNGER-Adresse —
    /// wenn gewünscht gleich deren Lieferanschrift (b.Lieferanschrift).</summary>
    static void Anschriftfeld(Section sec, string zeilen, Firma f, bool mitAbsender, int rand, double feldTopMm)
    {
        // Zeilen des Empfängers sind mit \n getrennt — MigraDoc setzt sie ohnehin um.
        var tf = sec.AddTextFrame();
        // Both axes are measured from the page, so the frame's place does not depend on margins or
        // on content above it.
        tf.RelativeHorizontal = RelativeHorizontal.Page;
        tf.RelativeVertical = RelativeVertical.Page;
        tf.Left = Unit.FromMillimeter(rand);
        tf.Top = Unit.FromMillimeter(feldTopMm);
        tf.Width = Unit.FromMillimeter(85); tf.Height = Unit.FromMillimeter(40);
        tf.WrapFormat.Style = WrapStyle.None;
        tf.WrapFormat.DistanceLeft = tf.Left.Position;
        // Without a sender line an empty paragraph is still added, so the recipient keeps the same
        // height inside the frame.
        var rs = tf.AddParagraph(mitAbsender ? string.Join(" · ",
            new[] { f.Name, f.Strasse, (f.Plz + " " + f.Ort).Trim() }.Where(x => x.Trim() != "")) : "");
        rs.Format.Font.Size = 7; rs.Format.Font.Color = Leise;
        rs.Format.SpaceAfter = Unit.FromMillimeter(3);
        // Carriage returns are removed so CRLF input breaks lines on the LF alone.
        tf.AddParagraph(zeilen.Replace("\r", ""));
    }

    /// <summary>Infoblock: Nr./Datum/Kundennr. — Werte rechtsbündig im Textfeld.</summary>
    static void Infoblock(Section sec, Beleg b, double feldTopMm)
    {
        // The info frame sits 125 mm from the page's left edge and is 65 mm wide, which matches
        // its two columns of 38 + 27 mm.
        var tf = sec.AddTextFrame();
        tf.RelativeHorizontal = RelativeHorizontal.Page;
        tf.RelativeVertical = RelativeVertical.Page;
        tf.Left = Unit.FromMillimeter(125); tf.Top = Unit.FromMillimeter(feldTopMm);
        tf.Width = Unit.FromMillimeter(65);
        tf.WrapFormat.Style = WrapStyle.None;
        tf.WrapFormat.DistanceLeft = tf.Left.Position;

        var t = tf.AddTable();
        void Zeile(string name, string wert)
        {
            // Rows with an empty value are left out, for example a missing customer number. The
            // document number never drops out because an empty one prints as "Entwurf".
            if (wert == "") return;
            var row = t.AddRow();
            row.Cells[0].AddParagraph(name).Format.Font.Color = Leise;
            row.Cells[1].AddParagraph(wert).Format.Alignment = ParagraphAlignment.Right;
        }
        t.Format.Font.Size = 9;
        t.AddColumn(Unit.FromMillimeter(38)); t.AddColumn(Unit.FromMillimeter(27));

        // Any document type not named in this chain is labelled as an invoice.
        Zeile(b.Art == Belegart.Angebot ? "Angebot Nr." : b.Art == Belegart.Auftragsbestaetigung ? "Auftrag Nr." :
              b.Art == Belegart.Lieferschein ? "Lieferschein Nr." : b.Art == Belegart.Stornorechnung ? "Storno Nr." :
              b.Art == Belegart.Bestellung ? "Bestellung Nr." : "Rechnung Nr.", b.Nummer == "" ? "Entwurf" : b.Nummer);
        Zeile("Datum", b.Datum.ToString("dd.MM.yyyy", De));
        Zeile(b.Art == Belegart.Bestellung ? "Unsere Kundennr." : "Kundennummer", b.Kundennummer);
        // A service date is shown only for invoice types and delivery notes, and is labelled as a
        // period when an end date exists.
        if (b.IstRechnungsart || b.Art == Belegart.Lieferschein)
            Zeile(b.LeistungBis is not null ? "Leistungszeitraum" : "Liefer-/Leistungsdatum", Leistung(b));
        if (b.Art == Belegart.Angebot && b.GueltigBis is { } gb) Zeile("gültig bis", gb.ToString("dd.MM.yyyy", De));
        // USt-IdNr. des Kunden nur bei EU- und Drittlandsfällen
        if (b.KundeUstIdNr != "" && b.Steuerfall is Steuerfall.EuLieferung or Steuerfall.EuLeistung or Steuerfall.Drittland)
            Zeile("Ihre USt-IdNr.", b.KundeUstIdNr);
    }

    /// <summary>Leistungs-/Lieferdatum, bei einem Zeitraum z.B. „19.07.24 – 23.07.24".</summary>
    static string Leistung(Beleg b)
    {
        // A missing start date falls back to the document date.
        var von = b.LeistungVon ?? b.Datum; var bis = b.LeistungBis;
        // No end date, or an end equal to the start, prints a single full date. Otherwise both
        // dates use two-digit years, for example 19.07.2024 and 23.07.2024 become "19.07.24 –
        // 23.07.24".
        if (bis is null || bis == von) return von.ToString("dd.MM.yyyy", De);
        return $"{von:dd.MM.yy} – {bis.Value:dd.MM.yy}";
    }

    /// <summary>Positionstabelle. Rabattspalte nur, wenn eine Position Rabatt trägt; Fotospalte nur,
    /// wenn zu einem Artikel ein Foto vorliegt. mehr verbreitert die Bezeichnungsspalte.</summary>
    static void Positionen(Section sec, Beleg b, Dictionary<int, byte[]>? fotos, double mehr)
    {
        bool liefer = b.Art == Belegart.Lieferschein;
        // This is false when no photo dictionary is given or the item has no article id.
        bool HatFoto(Belegposition p) => p.ArtikelId is not null && (fotos?.ContainsKey(p.ArtikelId.Value) ?? false);
        // Rabattspalte, sobald mindestens eine Position einen trägt
        bool rabattSpalte = !liefer && b.Positionen.Any(p => p.Rabatt != 0);
        var t = sec.AddTable();
        t.Format.Font.Size = 9.5;
        t.TopPadding = Unit.FromPoint(3); t.BottomPadding = Unit.FromPoint(3);
        t.Rows.LeftIndent = 0;
        // All three layouts add up to 165 mm before mehr, the same width as the footer table.
        var spalten = liefer ? new double[] { 10, 28, 105, 22 } :
                      rabattSpalte ? new double[] { 10, 77, 22, 24, 12, 20 } : new double[] { 10, 89, 22, 24, 20 };
        int bezIdx = liefer ? 2 : 1;  // Bezeichnungsspalte, sie wächst um mehr
        // The description is index 2 on delivery notes because the article number column comes
        // before it.
        spalten[bezIdx] += mehr;
        // Fotogröße ist Belegsache: 20-50 mm
        var fotoMm = Math.Clamp(b.FotoGroesseMm, 20, 50);
        bool fotoSpalte = b.Positionen.Any(HatFoto);
        int fotoIdx = fotoSpalte ? 1 : 0;
        if (fotoSpalte)
        {
            // The photo layout keeps the total width already computed, including mehr.
            var uebrig = spalten.Sum();
            spalten = liefer ? new double[] { 8, 24, 0, 18 } :
                      rabattSpalte ? new double[] { 8, 0, 16, 22, 13, 22 } : new double[] { 8, 0, 16, 22, 22 };
            // The description absorbs what is left. Example without discount or delivery note,
            // mehr 0, photo 30 mm: 165 − (8+16+22+22) − 34 = 63 mm. The final widths 8, 34, 63,
            // 16, 22, 22 again add up to 165.
            spalten[bezIdx] = uebrig - spalten.Sum() - (fotoMm + 4);
            // Fotospalte direkt hinter „Pos." einschieben
            spalten = new[] { spalten[0], fotoMm + 4 }.Concat(spalten.Skip(1)).ToArray();
            // Inserting the photo column moves the description one place to the right. fotoIdx
            // shifts every later column the same way.
            bezIdx++;
        }
        foreach (var s in spalten) t.AddColumn(Unit.FromMillimeter(s));

        // Kopfzeile auf Folgeseiten wiederholen
        var head = t.AddRow();
        // HeadingFormat repeats this row at the top of each page the table continues onto.
        head.HeadingFormat = true;
        head.Format.Font.Bold = true; head.Format.Font.Size = 8.5; head.Format.Font.Color = Leise;
        head.Borders.Bottom.Color = Graphit; head.Borders.Bottom.Width = 0.8;
        head.TopPadding = Unit.FromMillimeter(6); // Freiraum über dem Tabellenkopf
        var koepfe = liefer ? new[] { "Pos.", "Art.-Nr.", "Bezeichnung", "Menge" } :
                     rabattSpalte ? new[] { "Pos.", "Bezeichnung", "Menge", "Einzelpreis", "Rabatt", "Gesamt" } :
                     new[] { "Pos.", "Bezeichnung", "Menge", "Einzelpreis", "Gesamt" };
        if (fotoSpalte) koepfe = new[] { koepfe[0], "" }.Concat(koepfe.Skip(1)).ToArray();
        for (int k = 0; k < koepfe.Length; k++)
        {
            var cell = head.Cells[k];
            var pr = cell.AddParagraph(koepfe[k]);
            // Quantity and every column after it are right-aligned: from index 2, or 3 on delivery
            // notes, plus one when there is a photo column.
            if (k >= (liefer ? 3 : 2) + (fotoSpalte ? 1 : 0)) pr.Format.Alignment = ParagraphAlignment.Right;
        }

        int lfd = 0;
        // Rows follow Nr. Only non-text rows count up lfd, so text lines Nr 1, items Nr 2 and 3
        // print as positions 1 and 2.
        foreach (var p in b.Positionen.OrderBy(x => x.Nr))
        {
            var row = t.AddRow();
            row.Borders.Bottom.Color = Linie; row.Borders.Bottom.Width = 0.4;
            if (p.Typ == Positionstyp.Text)
            {
                // A text row merges all columns into one and shows no number.
                row.Cells[0].MergeRight = spalten.Length - 1;
                row.Cells[0].AddParagraph(p.Bezeichnung).Format.Font.Bold = true;
                if (p.Beschreibung != "") row.Cells[0].AddParagraph(p.Beschreibung).Format.Font.Size = 8.5;
            }
            else
            {
                lfd++;
                row.Cells[0].AddParagraph(lfd.ToString(De));
                var bez = row.Cells[bezIdx];
                var titel = bez.AddParagraph(p.Bezeichnung);
                if (fotoSpalte)
                {
                    row.TopPadding = Unit.FromMillimeter(2.5);
                    row.BottomPadding = Unit.FromMillimeter(2.5);
                    titel.Format.Font.Bold = true; titel.Format.Font.Size = 10.5;
                    if (!liefer && p.Artikelnummer != "")
                    {
                        var nr = bez.AddParagraph("Art.-Nr. " + p.Artikelnummer);
                        nr.Format.Font.Size = 8; nr.Format.Font.Color = Leise;
                    }
                    if (p.Beschreibung.Trim() != "")
                    {
                        var ps = bez.AddParagraph(p.Beschreibung.Replace("\r", "").Trim());
                        ps.Format.SpaceBefore = Unit.FromPoint(4); ps.Format.Font.Size = 9;
                    }
                    // Artikelfoto in die Fotospalte
                    if (HatFoto(p))
                        FotoEinfuegen(row.Cells[1].AddParagraph(), fotos![p.ArtikelId!.Value], fotoMm);
                }
                else
                {
                    if (p.Beschreibung != "")
                    {
                        var ps = bez.AddParagraph(p.Beschreibung.Replace("\r", ""));
                        ps.Format.Font.Size = 8.5; ps.Format.Font.Color = Leise;
                    }
                    if (!liefer && p.Artikelnummer != "")
                    {
                        var nr = bez.AddParagraph("Art.-Nr. " + p.Artikelnummer);
                        nr.Format.Font.Size = 7.5; nr.Format.Font.Color = Leise;
                    }
                }
                // On delivery notes the article number has its own column, placed after the photo
                // column if there is one.
                if (liefer) row.Cells[1 + (fotoSpalte ? 1 : 0)].AddParagraph(p.Artikelnummer).Format.Font.Size = 8.5;
                // At most three decimals are shown, without trailing zeros, and Trim drops the
                // space when there is no unit.
                var menge = (p.Menge.ToString("0.###", De) + " " + p.Einheit).Trim();
                if (liefer) { Rechts(row.Cells[3 + fotoIdx], menge); }
                else
                {
                    Rechts(row.Cells[2 + fotoIdx], menge);
                    Rechts(row.Cells[3 + fotoIdx], Euro(p.Einzelpreis));
                    // A zero discount leaves the cell empty, so only discounted rows show a
                    // percentage.
                    if (rabattSpalte) Rechts(row.Cells[4 + fotoIdx], p.Rabatt == 0 ? "" : p.Rabatt.ToString("0.##", De) + " %");
                    Rechts(row.Cells[(rabattSpalte ? 5 : 4) + fotoIdx], Euro(p.Gesamt));
                }
            }
        }
    }

    /// <summary>Bilddaten als Bildquelle für MigraDocCore.</summary>
    private static ImageSource.IImageSource Bild(byte[] daten) =>
        ImageSource.FromBinary("base64:" + Convert.ToBase64String(daten), () => daten);

    /// <summary>Artikelfoto in einen Absatz setzen; die längere Bildseite bekommt das Maß mm,
    /// das Seitenverhältnis bleibt erhalten.</summary>
    internal static void FotoEinfuegen(Paragraph absatz, byte[] foto, double mm)
    {
        var bild = absatz.AddImage(Bild(foto));
        var (breite, hoehe) = BildGroesse(foto);
        // The longer side gets the size and the other side follows the aspect ratio. An 800×600 px
        // photo at 30 mm is 30 mm wide and 22.5 mm high; a square photo is sized by width.
        if (hoehe > breite) bild.Height = Unit.FromMillimeter(mm);
        else bild.Width = Unit.FromMillimeter(mm);
        bild.LockAspectRatio = true;
    }

    /// <summary>JPEG-Bildgröße aus dem ersten SOF-Marker; (1, 1), wenn keiner gefunden wird.</summary>
    internal static (int Breite, int Hoehe) JpegGroesse(byte[] d)
    {
        // Index 2 skips the two-byte start-of-image marker.
        int i = 2;
        // The bound keeps bytes up to i+8 readable. Scanning stops at the first byte that does not
        // begin a marker.
        while (i + 9 < d.Length && d[i] == 0xFF)
        {
            byte marker = d[i + 1];
            int laenge = (d[i + 2] << 8) | d[i + 3];
            // SOF markers are C0–CF without C4, C8 and CC. In a SOF segment the height comes
            // before the width, so the pair is swapped to return (width, height).
            if (marker >= 0xC0 && marker <= 0xCF && marker != 0xC4 && marker != 0xC8 && marker != 0xCC)
                return ((d[i + 7] << 8) | d[i + 8], (d[i + 5] << 8) | d[i + 6]);
            // Each segment is skipped using its two-byte big-endian length, which counts itself
            // but not the two marker bytes.
            i += 2 + laenge;
        }
        // The 1×1 fallback gives a square ratio; in FotoEinfuegen that makes the width the side
        // that gets the size.
        return (1, 1);
    }

    /// <summary>Rechtsbündiger Absatz in einer Zelle.</summary>
    static void Rechts(Cell zelle, string text) =>
        zelle.AddParagraph(text).Format.Alignment = ParagraphAlignment.Right;


    /// <summary>
    /// Two decimals with group separators, formatted with De and followed by the euro sign.
    /// </summary>
    static string Euro(decimal betrag) => betrag.ToString("N2", De) + " €";

    /// <summary>
    /// The amounts come from BelegDienst.Berechnen, so the totals block only lays out figures it
    /// did not compute.
    /// </summary>
    static void Summen(Section sec, Beleg b, double mehr)
    {
        // mehr verschiebt die Summenblöcke mit der verbreiterten Bezeichnungsspalte
        var s = Dienste.BelegDienst.Berechnen(b);
        var leerzeile = sec.AddParagraph(); leerzeile.Format.SpaceBefore = Unit.FromMillimeter(2);
        var sum = sec.AddTable();
        // A 65 + mehr mm indent plus 75 + 25 mm columns ends at 165 + mehr. That is the right edge
        // of the item table, so the amounts line up under the "Gesamt" column.
        sum.Rows.LeftIndent = Unit.FromMillimeter(65 + mehr);
        sum.AddColumn(Unit.FromMillimeter(75)); sum.AddColumn(Unit.FromMillimeter(25));
        // KeepTogether stops the totals from being split across two pages.
        sum.KeepTogether = true;

        void Zeile(string name, decimal wert, bool fett)
        {
            var row = sum.AddRow();
            var z1 = row.Cells[0].AddParagraph(name); z1.Format.Alignment = ParagraphAlignment.Right;
            var z2 = row.Cells[1].AddParagraph(Euro(wert)); z2.Format.Alignment = ParagraphAlignment.Right;
            if (fett) { z1.Format.Font.Bold = true; z2.Format.Font.Bold = true; }
        }
        // Rabatt vor der Steuer
        if (s.RabattBetrag != 0) Zeile("abzüglich " + b.Rabatt.ToString("0.##", De) + " % Rabatt", -s.RabattBetrag, false);
        // Gross-price documents show the payable total first, then the tax it contains. Net
        // documents build up from the net sum, to the added tax, to the total.
        if (b.Bruttopreise)
        {
            // Endbetrag zuerst — der Kunde sieht zuerst, was er zahlt
            Zeile(b.Art == Belegart.Angebot ? "Angebotssumme" : "Gesamtbetrag", s.Brutto, true);
            // Rates of zero are skipped, so tax-free amounts get no tax line.
            foreach (var z in s.Steuer.Where(z => z.Satz != 0))
                Zeile("darin enthalten " + z.Satz.ToString("0.#", De) + " % MwSt. auf " + Euro(z.Netto), z.Steuer, false);
        }
        else
        {
            Zeile("Summe netto", s.Netto, false);
            foreach (var z in s.Steuer.Where(z => z.Satz != 0))
                Zeile("zzgl. " + z.Satz.ToString("0.#", De) + " % MwSt. auf " + Euro(z.Netto), z.Steuer, false);
            Zeile(b.Art == Belegart.Angebot ? "Angebotssumme" : "Gesamtbetrag", s.Brutto, true);
        }
    }
}
