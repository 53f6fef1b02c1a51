/*
 * Embeds invoice XML in a finished PDF and reads it back. Einbetten opens the PDF with PDFsharp
 * and adds the embedded-file stream, its file specification, a names tree, the catalog's /AF array
 * and an sRGB output intent. It then raises the version to 1.7 and saves. MetadatenErgaenzen works
 * on the saved bytes as text: it finds the catalog's XMP stream and appends an incremental update
 * that replaces this stream with a copy extended by Kennung and Erweiterung. Auslesen searches the
 * catalog's /Names/EmbeddedFiles array for an entry named Dateiname.
 */
using PdfSharp.Pdf;
using PdfSharp.Pdf.IO;

namespace BrataZa.Core.Druck;

/// <summary>
/// Die Einbettung der ZUGFeRD-XML in die Rechnungs-PDFs: als Anhang des PDFs
/// (PDF/A-3), mit dem PDF/A-3-Kennsatz und dem Factur-X-Schema in den
/// XMP-Metadaten. Die ergänzten Metadaten werden als neue Revision an die
/// fertige Datei angehängt.
/// </summary>
public static class Zugferd
{
    /// <summary>
    /// Used as the attachment name and as the key that Auslesen searches for; Erweiterung repeats
    /// the same name literally in fx:DocumentFileName.
    /// </summary>
    public const string Dateiname = "factur-x.xml";

    // Die PDF/A-3-Kennung und die Erweiterung für das Factur-X-Schema unter
    // dem Präfix fx, samt den Werten für die eingebettete Datei (EN 16931).
    private const string Kennung =
        "      <rdf:Description rdf:about=\"\" xmlns:pdfaid=\"http://www.aiim.org/pdfa/ns/id/\">\n" +
        "        <pdfaid:part>3</pdfaid:part>\n" +
        "        <pdfaid:conformance>B</pdfaid:conformance>\n" +
        "      </rdf:Description>\n";

    /// <summary>
    /// First declares the fx schema and its four properties, then sets their values.
    /// MetadatenErgaenzen inserts it directly after Kennung.
    /// </summary>
    private const string Erweiterung =
        "      <rdf:Description rdf:about=\"\" xmlns:pdfaExtension=\"http://www.aiim.org/pdfa/ns/extension/\" xmlns:pdfaSchema=\"http://www.aiim.org/pdfa/ns/schema#\" xmlns:pdfaProperty=\"http://www.aiim.org/pdfa/ns/property#\">\n" +
        "        <pdfaExtension:schemas>\n" +
        "          <rdf:Bag>\n" +
        "            <rdf:li rdf:parseType=\"Resource\">\n" +
        "              <pdfaSchema:schema>Factur-X PDFA Extension Schema</pdfaSchema:schema>\n" +
        "              <pdfaSchema:namespaceURI>urn:factur-x:pdfa:CrossIndustryDocument:invoice:1p0#</pdfaSchema:namespaceURI>\n" +
        "              <pdfaSchema:prefix>fx</pdfaSchema:prefix>\n" +
        "              <pdfaSchema:property>\n" +
        "                <rdf:Seq>\n" +
        "                  <rdf:li rdf:parseType=\"Resource\">\n" +
        "                    <pdfaProperty:name>DocumentFileName</pdfaProperty:name>\n" +
        "                    <pdfaProperty:valueType>Text</pdfaProperty:valueType>\n" +
        "                    <pdfaProperty:category>external</pdfaProperty:category>\n" +
        "                    <pdfaProperty:description>The name of the embedded XML document</pdfaProperty:description>\n" +
        "                  </rdf:li>\n" +
        "                  <rdf:li rdf:parseType=\"Resource\">\n" +
        "                    <pdfaProperty:name>DocumentType</pdfaProperty:name>\n" +
        "                    <pdfaProperty:valueType>Text</pdfaProperty:valueType>\n" +
        "                    <pdfaProperty:category>external</pdfaProperty:category>\n" +
        "                    <pdfaProperty:description>The type of the hybrid document in capital letters, e.g. INVOICE or ORDER</pdfaProperty:description>\n" +
        "                  </rdf:li>\n" +
        "                  <rdf:li rdf:parseType=\"Resource\">\n" +
        "                    <pdfaProperty:name>Version</pdfaProperty:name>\n" +
        "                    <pdfaProperty:valueType>Text</pdfaProperty:valueType>\n" +
        "                    <pdfaProperty:category>external</pdfaProperty:category>\n" +
        "                    <pdfaProperty:description>The actual version of the standard applying to the embedded XML document</pdfaProperty:description>\n" +
        "                  </rdf:li>\n" +
        "                  <rdf:li rdf:parseType=\"Resource\">\n" +
        "                    <pdfaProperty:name>ConformanceLevel</pdfaProperty:name>\n" +
        "                    <pdfaProperty:valueType>Text</pdfaProperty:valueType>\n" +
        "                    <pdfaProperty:category>external</pdfaProperty:category>\n" +
        "                    <pdfaProperty:description>The conformance level of the embedded XML document</pdfaProperty:description>\n" +
        "                  </rdf:li>\n" +
        "                </rdf:Seq>\n" +
        "              </pdfaSchema:property>\n" +
        "            </rdf:li>\n" +
        "          </rdf:Bag>\n" +
        "        </pdfaExtension:schemas>\n" +
        "      </rdf:Description>\n" +
        "      <rdf:Description rdf:about=\"\" xmlns:fx=\"urn:factur-x:pdfa:CrossIndustryDocument:invoice:1p0#\">\n" +
        "        <fx:DocumentType>INVOICE</fx:DocumentType>\n" +
        "        <fx:DocumentFileName>factur-x.xml</fx:DocumentFileName>\n" +
        "        <fx:Version>1.0</fx:Version>\n" +
        "        <fx:ConformanceLevel>EN 16931</fx:ConformanceLevel>\n" +
        "      </rdf:Description>\n";

    /// <summary>
    /// Hängt die XML an ein fertiges Rechnungs-PDF an: mit der
    /// Anhangsbeziehung am Katalog, dem sRGB-Ausgabeprofil und dem Kennsatz
    /// in den XMP-Metadaten.
    /// </summary>
    public static byte[] Einbetten(byte[] pdf, byte[] xml)
    {
        using var quelle = new MemoryStream(pdf);
        using PdfDocument beleg = PdfReader.Open(quelle, PdfDocumentOpenMode.Modify);
        beleg.Options.CompressContentStreams = true;
        PdfDictionary katalog = beleg.Internals.Catalog;

        var datei = new PdfDictionary(beleg);
        datei.Elements.SetName("/Type", "/EmbeddedFile");
        datei.Elements.SetName("/Subtype", "/text/xml");
        var parameter = new PdfDictionary(beleg);
        // /Size is the XML's length in bytes.
        parameter.Elements.SetInteger("/Size", xml.Length);
        DateTime geaendert = DateTime.Now;
        parameter.Elements.SetDateTime("/ModDate", geaendert);
        datei.Elements["/Params"] = parameter;
        datei.CreateStream(xml);
        beleg.Internals.AddObject(datei);

        var quellen = new PdfDictionary(beleg);
        // /F and /UF both reference the same stream; Auslesen reads /F.
        quellen.Elements["/F"] = datei.Reference;
        quellen.Elements["/UF"] = datei.Reference;
        var anhang = new PdfDictionary(beleg);
        anhang.Elements.SetName("/Type", "/Filespec");
        anhang.Elements.SetString("/F", Dateiname);
        anhang.Elements.SetString("/UF", Dateiname);
        anhang.Elements.SetString("/Desc", "Rechnungsdaten im Format ZUGFeRD / Factur-X (EN 16931)");
        // /Alternative marks the XML as another representation of the visible invoice content.
        anhang.Elements.SetName("/AFRelationship", "/Alternative");
        anhang.Elements["/EF"] = quellen;
        beleg.Internals.AddObject(anhang);

        var baum = new PdfDictionary(beleg);
        var namen = new PdfArray(beleg);
        // A names array alternates key and value. Here it holds the single pair ["factur-x.xml",
        // reference to the file specification], which is the pair layout Auslesen walks.
        namen.Elements.Add(new PdfString(Dateiname));
        namen.Elements.Add(anhang.Reference);
        baum.Elements["/Names"] = namen;
        beleg.Internals.AddObject(baum);

        // Ein vorhandenes /Names im Katalog bleibt; der Anhangsbaum kommt nur
        // dazu.
        PdfDictionary namen2 = katalog.Elements.GetDictionary("/Names") ?? new PdfDictionary(beleg);
        // An /EmbeddedFiles entry already present in the names dictionary is replaced by the new
        // tree.
        namen2.Elements["/EmbeddedFiles"] = baum.Reference;
        katalog.Elements["/Names"] = namen2;
        // Die AF-Beziehung auch am Katalog, nicht nur am Anhang.
        var verbund = new PdfArray(beleg);
        verbund.Elements.Add(anhang.Reference);
        // Any existing /AF is replaced by an array holding only this attachment.
        katalog.Elements["/AF"] = verbund;
        katalog.Elements["/OutputIntents"] = Farbprofil(beleg);

        // PDF/A-3 setzt mindestens PDF 1.7 voraus.
        if (beleg.Version < 17)
        {
            // PDFsharp stores the version as major times ten plus minor, so 17 means PDF 1.7.
            beleg.Version = 17;
        }

        // Gespeichert; die Metadaten kommen als neue Revision dahinter.
        using var speicher = new MemoryStream();
        // closeStream: false keeps speicher open, so ToArray can still read it.
        beleg.Save(speicher, closeStream: false);
        // The metadata step needs the byte offsets of the written file, so it can only run after
        // saving.
        return MetadatenErgaenzen(speicher.ToArray());
    }

    /// <summary>
    /// Die Kennung und die Erweiterung in die XMP-Metadaten einfügen; als neue
    /// Revision mit neuem Metadatenstrom unter derselben Objektnummer.
    /// </summary>
    private static byte[] MetadatenErgaenzen(byte[] pdf)
    {
        // Latin1 maps each byte to exactly one char, so string indexes equal byte offsets. This is
        // what lets zeiger and kopf.Index serve as file positions later.
        string roh = System.Text.Encoding.Latin1.GetString(pdf);
        int letzterAbschnitt = roh.LastIndexOf("startxref", StringComparison.Ordinal);
        // The last startxref holds the offset of the newest cross-reference section; for example,
        // "startxref\n1234" gives zeiger 1234.
        long zeiger = long.Parse(System.Text.RegularExpressions.Regex.Match(roh[letzterAbschnitt..], @"startxref\s+(\d+)").Groups[1].Value);
        // Expects a classic "trailer" keyword after that offset. If no such trailer follows, the
        // method throws.
        System.Text.RegularExpressions.Match autoTrailer = System.Text.RegularExpressions.Regex.Match(roh[(int)zeiger..], @"trailer\s*(<<.*?>>)", System.Text.RegularExpressions.RegexOptions.Singleline);
        if (!autoTrailer.Success)
        {
            throw new InvalidOperationException("PDF-Trailer nicht gefunden.");
        }
        string trailer = autoTrailer.Groups[1].Value;
        // The trailer's /Root reference gives the catalog's object number.
        string wurzel = System.Text.RegularExpressions.Regex.Match(trailer, @"/Root\s+(\d+)\s+0\s+R").Groups[1].Value;
        // The lookbehind keeps, for example, "12 0 obj" from matching when the search is for
        // object 2. The first occurrence in the file is taken.
        string katalog = System.Text.RegularExpressions.Regex.Match(roh, @"(?<![0-9])" + wurzel + @"\s+0\s+obj\s*(.*?)endobj", System.Text.RegularExpressions.RegexOptions.Singleline).Groups[1].Value;
        string meta = System.Text.RegularExpressions.Regex.Match(katalog, @"/Metadata\s+(\d+)\s+0\s+R").Groups[1].Value;
        if (meta == "")
        {
            throw new InvalidOperationException("PDF-Metadaten nicht gefunden.");
        }
        // Matches the metadata object's dictionary up to "stream" and its line end, so kopf.Index
        // + kopf.Length is the first byte of the stream data.
        System.Text.RegularExpressions.Match kopf = System.Text.RegularExpressions.Regex.Match(roh, @"(?<![0-9])" + meta + @"\s+0\s+obj\s*<<(.*?)>>\s*stream\r?\n", System.Text.RegularExpressions.RegexOptions.Singleline);
        int laenge = int.Parse(System.Text.RegularExpressions.Regex.Match(kopf.Groups[1].Value, @"/Length\s+(\d+)").Groups[1].Value);
        // Der XMP-Strom muss ungefiltert vorliegen, damit er als Text
        // ergänzt werden kann.
        if (kopf.Groups[1].Value.Contains("/Filter", StringComparison.Ordinal))
        {
            throw new InvalidOperationException("PDF-Metadaten sind komprimiert.");
        }
        // Decodes the stream bytes from the original array as UTF-8, because XMP in a PDF is
        // UTF-8.
        string xmp = System.Text.Encoding.UTF8.GetString(pdf, kopf.Index + kopf.Length, laenge);
        int schluss = xmp.IndexOf("</rdf:RDF>", StringComparison.Ordinal);
        if (schluss < 0)
        {
            throw new InvalidOperationException("Die PDF-Metadaten haben ein unerwartetes Format.");
        }
        // Inserted before the closing </rdf:RDF>, so the new rdf:Description elements become
        // siblings of the existing ones.
        xmp = xmp.Insert(schluss, Kennung + Erweiterung);
        // The new /Length is the UTF-8 byte count, not the character count.
        byte[] daten = System.Text.Encoding.UTF8.GetBytes(xmp);
        System.IO.MemoryStream ms = new System.IO.MemoryStream();
        void Schreibe(string s) => ms.Write(System.Text.Encoding.Latin1.GetBytes(s));
        try
        {
            ms.Write(pdf);
            // Makes sure the appended revision starts on a line of its own.
            if (pdf[^1] != '\n')
            {
                Schreibe("\n");
            }
            // The byte offset of "n 0 obj", which the new xref entry points to.
            long stromOffset = ms.Position;
            // Reuses the metadata object's number with generation 0. The update therefore
            // supersedes the old stream, and the catalog's reference stays valid unchanged.
            Schreibe($"{meta} 0 obj\n<</Type/Metadata/Subtype/XML/Length {daten.Length}>>\nstream\n");
            ms.Write(daten);
            Schreibe("\nendstream\nendobj\n");
            long xrefOffset = ms.Position;
            // One subsection with a single 20-byte entry. For meta "7" at offset 5000 it reads
            // "xref\n7 1\n0000005000 00000 n \n".
            Schreibe($"xref\n{meta} 1\n{stromOffset:D10} 00000 n \n");
            string trailerNeu = System.Text.RegularExpressions.Regex.Replace(trailer, @"/Prev\s+\d+", "");
            // Any old /Prev is dropped, and the new /Prev points at the previous xref section,
            // chaining the revisions. All other trailer keys are copied as they are.
            trailerNeu = trailerNeu.Substring(0, trailerNeu.LastIndexOf(">>", StringComparison.Ordinal)) + $"/Prev {zeiger}>>";
            // startxref points at the new xref section, so readers start with this revision.
            Schreibe($"trailer\n{trailerNeu}\nstartxref\n{xrefOffset}\n%%EOF\n");
            return ms.ToArray();
        }
        finally
        {
            ms.Dispose();
        }
    }

    /// <summary>
    /// Der Ausgabezweck für PDF/A mit dem sRGB-2014-Profil, das PDFsharp
    /// mitbringt.
    /// </summary>
    private static PdfArray Farbprofil(PdfDocument doc)
    {
        using Stream quelle = typeof(PdfDocument).Assembly.GetManifestResourceStream("PdfSharp.Resources.sRGB2014.icc")
            ?? throw new InvalidOperationException("Farbprofil sRGB nicht gefunden.");
        using var profil = new MemoryStream();
        quelle.CopyTo(profil);
        var stream = new PdfDictionary(doc);
        // /N 3 gives the profile's three colour components (RGB).
        stream.Elements.SetInteger("/N", 3);
        stream.CreateStream(profil.ToArray());
        doc.Internals.AddObject(stream);
        var ausgabe = new PdfDictionary(doc);
        ausgabe.Elements.SetName("/Type", "/OutputIntent");
        // GTS_PDFA1 is the output-intent subtype that PDF/A uses, PDF/A-3 included.
        ausgabe.Elements.SetName("/S", "/GTS_PDFA1");
        ausgabe.Elements.SetString("/OutputConditionIdentifier", "sRGB IEC61966-2.1");
        ausgabe.Elements.SetString("/RegistryName", "http://www.color.org");
        ausgabe.Elements.SetString("/Info", "sRGB IEC61966-2.1");
        ausgabe.Elements["/DestOutputProfile"] = stream.Reference;
        var ausgaben = new PdfArray(doc);
        ausgaben.Elements.Add(ausgabe);
        return ausgaben;
    }

    /// <summary>Die eingebettete XML, oder null.</summary>
    public static byte[]? Auslesen(byte[] pdf)
    {
        using var quelle = new MemoryStream(pdf);
        using PdfDocument doc = PdfReader.Open(quelle, PdfDocumentOpenMode.Import);
        PdfDictionary? baum = doc.Internals.Catalog.Elements.GetDictionary("/Names")
            ?.Elements.GetDictionary("/EmbeddedFiles");
        // A missing /Names or /EmbeddedFiles gives null, and the method returns null.
        PdfArray? namen = baum?.Elements.GetArray("/Names");
        if (namen is null)
        {
            return null;
        }
        // Steps through key/value pairs; the i + 1 bound skips a trailing key without a value.
        // Only the root's /Names array is searched, and /Kids are not followed.
        for (int i = 0; i + 1 < namen.Elements.Count; i += 2)
        {
            if (namen.Elements.GetString(i) != Dateiname)
            {
                continue;
            }
            // The value is the file specification; its /EF /F entry holds the stream.
            PdfDictionary? anhang = namen.Elements.GetDictionary(i + 1)?.Elements.GetDictionary("/EF")
                ?.Elements.GetDictionary("/F");
            // UnfilteredValue returns the decoded bytes even when the stream is compressed. The
            // first matching name returns, even if its stream is absent.
            return anhang?.Stream.UnfilteredValue;
        }
        return null;
    }
}
