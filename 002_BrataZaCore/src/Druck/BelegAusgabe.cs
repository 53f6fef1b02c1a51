using BrataZa.Core;
using BrataZa.Core.Daten;
using BrataZa.Core.Dienste;
using BrataZa.Core.Modelle;

namespace BrataZa.Core.Druck;

/// <summary>
/// PDF-Erzeugung aus einem Beleg. Festgeschriebene Rechnungen werden, wie die GoBD es verlangen,
/// im Archiv abgelegt und unveränderbar aufbewahrt; alle übrigen Belege entstehen als Kopie im
/// temporären Arbeitsordner.
/// </summary>
public class BelegAusgabe(BrataZaDb db, string datenordner)
{
    public const string BrataZaHinweis = "Diese Rechnung wurde stolz mit www.rechnungshelfer.example erstellt.";

    public string Archivordner => Path.Combine(datenordner, "Archiv");

    public string Briefkopfordner => Path.Combine(datenordner, "Briefkopf");

    public string Archivpfad(Beleg b)
        => Path.Combine(Archivordner, b.Datum.Year.ToString(), Dateiname(b));

    public static string Dateiname(Beleg b)
    {
        // Drafts without a number are named "Entwurf". Characters invalid in file names, such as
        // "/" in a number, become "-".
        var name = $"{BelegDienst.Bezeichnung(b.Art)} {(b.Nummer != "" ? b.Nummer : "Entwurf")}";
        foreach (var c in Path.GetInvalidFileNameChars())
            name = name.Replace(c, '-');
        return name + ".pdf";
    }

    /// <summary>Die fortlaufend nummerierten Rechnungsarten werden nach dem Festschreiben aufbewahrt.</summary>
    public static bool WirdArchiviert(Beleg b)
        => b.IstRechnungsart && b.Status != Belegstatus.Entwurf;

    public string Pdf(Beleg b)
    {
        if (WirdArchiviert(b)) return Archivieren(b);

        string ordner = Path.Combine(Path.GetTempPath(), "BrataZa");
        Directory.CreateDirectory(ordner);
        return Ablegen(ordner, Dateiname(b), Erzeugen(b));
    }

    /// <summary>Legt die PDF unveränderbar im Archiv ab; vorhandene Dateien bleiben unberührt (GoBD).</summary>
    public string Archivieren(Beleg b)
    {
        if (!WirdArchiviert(b))
            throw new InvalidOperationException("Nur festgeschriebene Rechnungen werden archiviert.");

        string datei = Archivpfad(b);
        // An archived invoice is never rewritten. Later edits to the document do not reach this
        // file, and the log entry below is written only on first creation.
        if (File.Exists(datei)) return datei;

        Directory.CreateDirectory(Path.GetDirectoryName(datei)!);
        File.WriteAllBytes(datei, Erzeugen(b));
        // The read-only flag is set only after the bytes are complete. A failed write therefore
        // leaves no protected partial file, and no log entry is made.
        File.SetAttributes(datei, FileAttributes.ReadOnly);
        db.Belegprotokolle.Add(new Belegprotokoll { BelegId = b.Id, Text = "PDF archiviert: " + Path.GetFileName(datei) });
        db.SaveChanges();
        return datei;
    }

    public static string StandardRechnungsEmail(Firma f)
        => "im Anhang finden Sie unsere Rechnung {Nummer} als PDF-Datei.\n\nHaben Sie ein eigenes E-Mail-Postfach für digitale Rechnungen? Dann teilen Sie mir die Adresse gern mit.";

    public static string RechnungsEmailVorlage(Firma f)
    {
        string v = f.EmailTextRechnung.Replace("\r", "").Trim();
        return v == "" ? StandardRechnungsEmail(f) : v;
    }

    /// <summary>Betreff und Text für das Anschreiben; <paramref name="mitXml"/> meldet, dass eine E-Rechnung-XML beiliegt.</summary>
    public static (string Betreff, string Text) Anschreiben(Beleg b, Firma f, bool mitXml = false)
    {
        string art = BelegDienst.Bezeichnung(b.Art);
        // Trim removes the trailing space when Nummer is empty, so the subject reads "Rechnung –
        // …" instead of "Rechnung  – …".
        string betreff = $"{art} {b.Nummer}".Trim()
            + (b.Betreff != "" ? " – " + b.Betreff : "")
            + (f.Name != "" ? " – " + f.Name : "");
        string anrede = b.Briefanrede != "" ? b.Briefanrede : "Guten Tag,";
        string inhalt = b.Art switch
        {
            Belegart.Angebot => "vielen Dank für Ihre Anfrage. Im Anhang finden Sie unser Angebot",
            Belegart.Auftragsbestaetigung => "vielen Dank für Ihren Auftrag. Im Anhang finden Sie unsere Auftragsbestätigung",
            Belegart.Lieferschein => "im Anhang finden Sie den Lieferschein",
            Belegart.Stornorechnung => "im Anhang finden Sie unsere Stornorechnung",
            Belegart.Bestellung => "im Anhang finden Sie unsere Bestellung",
            _ => "im Anhang finden Sie unsere Rechnung"
        };
        // The e-invoice note is only for invoice types sent to business customers. The wording
        // depends on whether the XML is also attached.
        string xHinweis = WirdArchiviert(b) && b.Kundentyp == Kundentyp.Geschaeftskunde
            ? (mitXml
                ? " Die Rechnung ist eine E-Rechnung nach EN 16931: Die Rechnungsdaten sind im PDF (ZUGFeRD) enthalten und zusätzlich als XML-Datei angehängt."
                : " Die Rechnung ist eine E-Rechnung im ZUGFeRD-Format; die Rechnungsdaten sind im PDF enthalten.")
            : "";
        // Rechnung: die freundliche, frei änderbare Vorlage; alle anderen Belege: der feste Text.
        string gruss;
        if (b.Art == Belegart.Rechnung)
        {
            // The template has had "\r" removed, so paragraphs split reliably on "\n\n". The
            // e-invoice note is appended to the first paragraph only. Split always yields at least
            // one element, so teile[0] exists even for a single-paragraph text.
            var teile = RechnungsEmailVorlage(f)
                .Replace("{Nummer}", b.Nummer)
                .Split("\n\n").ToList();
            teile[0] = teile[0].TrimEnd() + xHinweis;
            gruss = anrede + "\n\n" + Gruss.Du(string.Join("\n\n", teile), b.Duzen) + "\n\n";
        }
        else
        {
            gruss = anrede + "\n\n"
                + Gruss.Du($"{inhalt} {b.Nummer} als PDF-Datei.".Replace("  ", " ") + xHinweis, b.Duzen)
                + Gruss.Schlusssatz(f, b.Duzen);
        }
        // The program note is added only to plain invoices and only when the company has enabled
        // it.
        if (b.Art == Belegart.Rechnung && f.BrataZaHinweisEmail)
            gruss += BrataZaHinweis + "\n\n";
        gruss += Gruss.Email(f, b.Duzen);
        return (betreff, gruss);
    }

    /// <summary>
    /// Kopie der Beleg-PDF im E-Mail-Ordner, ohne Schreibschutz, als Anlage für die Mail.
    /// </summary>
    public string PdfFuerEmail(Beleg b)
    {
        string pdf = Pdf(b);
        string ordner = Path.Combine(Path.GetTempPath(), "BrataZa", "E-Mail");
        Directory.CreateDirectory(ordner);
        string kopie = Path.Combine(ordner, Dateiname(b));
        // The copy overwrites any earlier attachment of the same name. The read-only flag copied
        // from the archive file is then cleared so the next overwrite or cleanup can touch it.
        File.Copy(pdf, kopie, true);
        File.SetAttributes(kopie, FileAttributes.Normal);
        return kopie;
    }

    /// <summary>
    /// Die ZUGFeRD-E-Rechnungs-XML für die Mail-Anlage (gleiche Datenbasis wie im PDF). Null, falls es
    /// keine E-Rechnung wird — nicht festgeschrieben, kein Geschäftskunde, unvollständige Pflichtfelder.
    /// </summary>
    public string? ERechnungFuerEmail(Beleg b)
    {
        // Only fixed invoices for business customers get an XML attachment. It uses the same check
        // and data as the embedded XML in Erzeugen, so the attachment and the PDF contents match.
        // An incomplete invoice yields null instead of an error.
        if (!WirdArchiviert(b) || b.Kundentyp != Kundentyp.Geschaeftskunde) return null;
        var firma = db.HoleFirma();
        var kunde = b.KundeId is { } kid ? db.Kunden.Find(kid) : null;
        if (ERechnung.Pruefen(b, firma, kunde, ERechnung.Profil.Zugferd).Count > 0) return null;

        string ordner = Path.Combine(Path.GetTempPath(), "BrataZa", "E-Mail");
        Directory.CreateDirectory(ordner);
        // The "E-" prefix keeps the XML name distinct from the PDF of the same document.
        string kopie = Path.Combine(ordner, "E-" + Path.ChangeExtension(Dateiname(b), ".xml"));
        File.WriteAllBytes(kopie, ERechnung.Erstellen(b, firma, db.HoleEinstellungen(), kunde, ERechnung.Profil.Zugferd,
            Bezug(b)));
        return kopie;
    }

    /// <summary>
    /// Artikelkatalog als PDF — im temporären Arbeitsordner oder als E-Mail-Anlage.
    /// </summary>
    public string KatalogPdf(Katalog k, IEnumerable<int> artikelIds, bool fuerEmail = false)
    {
        var einst = db.HoleEinstellungen();
        var eintraege = new KatalogDienst(db).Eintraege(k, artikelIds);
        var opt = BelegPdf.OptionenFuer(
            k.Preis == KatalogPreis.Haendler ? Kundentyp.Geschaeftskunde : Kundentyp.PrivatkundeDE,
            einst);
        var pdf = BelegPdf.KatalogErstellen(k, eintraege, db.HoleFirma(), opt,
            einst.KatalogObenErsteMm, einst.KatalogObenFolgeMm);
        string ordner = fuerEmail
            ? Path.Combine(Path.GetTempPath(), "BrataZa", "E-Mail")
            : Path.Combine(Path.GetTempPath(), "BrataZa");
        Directory.CreateDirectory(ordner);
        string name = KatalogDienst.Dateiname(k);
        // Mail attachments first try the plain name and overwrite it, so the recipient sees a
        // clean file name. If that file is still open elsewhere, the IOException falls through to
        // a numbered name.
        if (fuerEmail)
            try { var voll = Path.Combine(ordner, name); File.WriteAllBytes(voll, pdf); return voll; }
            catch (IOException) { /* geöffnet → Ausweichname */ }
        return Ablegen(ordner, name, pdf);
    }

    /// <summary>
    /// Auswahlschein als PDF — im temporären Arbeitsordner oder als E-Mail-Anlage; er wird nicht archiviert.
    /// </summary>
    public string AuswahlPdf(Auswahlschein a, bool fuerEmail = false)
    {
        var einst = db.HoleEinstellungen();
        var kunde = a.KundeId is { } kid ? db.Kunden.Find(kid) : null;
        // Gross prices select the private-customer options; otherwise the business-customer
        // options apply.
        var opt = BelegPdf.OptionenFuer(a.Bruttopreise ? Kundentyp.PrivatkundeDE : Kundentyp.Geschaeftskunde, einst);
        var pdf = BelegPdf.AuswahlErstellen(a, kunde, new AuswahlDienst(db).Eintraege(a), db.HoleFirma(), einst, opt);
        string ordner = fuerEmail
            ? Path.Combine(Path.GetTempPath(), "BrataZa", "E-Mail")
            : Path.Combine(Path.GetTempPath(), "BrataZa");
        Directory.CreateDirectory(ordner);
        string name = AuswahlDienst.Dateiname(a);
        if (fuerEmail)
            try { var voll = Path.Combine(ordner, name); File.WriteAllBytes(voll, pdf); return voll; }
            catch (IOException) { /* geöffnet → Ausweichname, wie bei der Beleg-PDF */ }
        return Ablegen(ordner, name, pdf);
    }

    /// <summary>Einkaufsbeleg bzw. Gutschrift als eigene PDF.</summary>
    public string AnkaufPdf(Ankauf a, bool fuerEmail = false)
    {
        var einst = db.HoleEinstellungen();
        // The PDF is built only on demand, so an archived credit note that already exists is never
        // regenerated.
        byte[] Erzeugen() => BelegPdf.AnkaufErstellen(a, db.HoleFirma(),
            BelegPdf.OptionenFuer(a.Unternehmer ? Kundentyp.Geschaeftskunde : Kundentyp.PrivatkundeDE, einst));
        var name = AnkaufDienst.Dateiname(a);

        // Gutschriften liegen im Archiv. Eine vor dem Festschreiben entstandene Fassung wird umbenannt
        // („alt …“) und bleibt liegen; die endgültige Fassung kommt als neue Datei daneben.
        if (a.IstGutschrift)
        {
            string ordner = Archivordner;
            // Without its own credit-note date, the document date decides the archive year.
            var datei = Path.Combine(ordner, (a.GutschriftDatum ?? a.Datum).Year.ToString(), name);
            // An older archived copy counts as outdated only if it was written more than two
            // seconds before the fixing time, so a file produced in the same moment as the fixing
            // is kept as final. The outdated copy loses its read-only flag and is renamed with its
            // own timestamp, for example "… (alt 2024-03-01 14-05).pdf". The Move overwrites an
            // earlier renamed copy with the same minute stamp.
            if (File.Exists(datei)
                && a.FestgeschriebenAm is { } fest
                && File.GetLastWriteTime(datei) < fest.AddSeconds(-2))
            {
                File.SetAttributes(datei, FileAttributes.Normal);
                File.Move(datei, Path.Combine(Path.GetDirectoryName(datei)!,
                    $"{Path.GetFileNameWithoutExtension(datei)} (alt {File.GetLastWriteTime(datei):yyyy-MM-dd HH-mm}).pdf"), true);
            }
            // After the rename this is false and the final version is written. An existing final
            // version is returned untouched and never regenerated; a version from before the fixing
            // is written anew.
            if (File.Exists(datei) && a.FestgeschriebenAm != null) return datei;
            Directory.CreateDirectory(Path.GetDirectoryName(datei)!);
            if (File.Exists(datei)) File.SetAttributes(datei, FileAttributes.Normal);
            File.WriteAllBytes(datei, Erzeugen());
            File.SetAttributes(datei, FileAttributes.ReadOnly);
            return datei;
        }

        string o = fuerEmail
            ? Path.Combine(Path.GetTempPath(), "BrataZa", "E-Mail")
            : Path.Combine(Path.GetTempPath(), "BrataZa");
        Directory.CreateDirectory(o);
        if (fuerEmail)
            try { var voll = Path.Combine(o, name); File.WriteAllBytes(voll, Erzeugen()); return voll; }
            catch (IOException) { /* geöffnet → Ausweichname */ }
        return Ablegen(o, name, Erzeugen());
    }

    /// <summary>Gutachten — für die Mailversendung oder zum Abspeichern (wie <see cref="AnkaufPdf"/>).</summary>
    public string GutachtenPdf(Gutachten g, bool fuerEmail = false)
    {
        var pdf = BelegPdf.GutachtenErstellen(g, db.HoleFirma(),
            BelegPdf.OptionenFuer(g.Geschaeftskunde ? Kundentyp.Geschaeftskunde : Kundentyp.PrivatkundeDE, db.HoleEinstellungen()));
        string ordner = fuerEmail
            ? Path.Combine(Path.GetTempPath(), "BrataZa", "E-Mail")
            : Path.Combine(Path.GetTempPath(), "BrataZa");
        Directory.CreateDirectory(ordner);
        string name = GutachtenDienst.Dateiname(g);
        if (fuerEmail)
            try { var voll = Path.Combine(ordner, name); File.WriteAllBytes(voll, pdf); return voll; }
            catch (IOException) { /* geöffnet → Ausweichname */ }
        return Ablegen(ordner, name, pdf);
    }

    /// <summary>Zertifikat als PDF — für die Mailversendung oder zum Abspeichern.</summary>
    public string ZertifikatPdf(Zertifikat z, bool fuerEmail = false)
    {
        var pdf = BelegPdf.ZertifikatErstellen(z, db.HoleFirma(),
            BelegPdf.OptionenFuer(z.Geschaeftskunde ? Kundentyp.Geschaeftskunde : Kundentyp.PrivatkundeDE, db.HoleEinstellungen()));
        string ordner = fuerEmail
            ? Path.Combine(Path.GetTempPath(), "BrataZa", "E-Mail")
            : Path.Combine(Path.GetTempPath(), "BrataZa");
        Directory.CreateDirectory(ordner);
        string name = ZertifikatDienst.Dateiname(z);
        if (fuerEmail)
            try { var voll = Path.Combine(ordner, name); File.WriteAllBytes(voll, pdf); return voll; }
            catch (IOException) { /* geöffnet → Ausweichname */ }
        return Ablegen(ordner, name, pdf);
    }

    /// <summary>Inventurliste zum Stichtag als PDF im temporären Arbeitsordner.</summary>
    public string InventurPdf(IReadOnlyList<InventurZeile> zeilen, DateOnly stichtag)
    {
        var pdf = BelegPdf.InventurErstellen(zeilen, stichtag, db.HoleFirma());
        string ordner = Path.Combine(Path.GetTempPath(), "BrataZa");
        Directory.CreateDirectory(ordner);
        return Ablegen(ordner, LagerDienst.Dateiname(stichtag) + ".pdf", pdf);
    }

    /// <summary>
    /// Ein frei gestalteter Brief als PDF — im temporären Arbeitsordner zum Drucken oder (fuerEmail) als Anlage.
    /// </summary>
    public string BriefPdf(Brief br, bool fuerEmail = false)
    {
        var pdf = BelegPdf.BriefErstellen(br, db.HoleFirma(),
            BelegPdf.OptionenFuer(br.Kundentyp, db.HoleEinstellungen()));
        string ordner = fuerEmail
            ? Path.Combine(Path.GetTempPath(), "BrataZa", "E-Mail")
            : Path.Combine(Path.GetTempPath(), "BrataZa");
        Directory.CreateDirectory(ordner);
        string name = BriefDienst.Dateiname(br);
        if (fuerEmail)
            try { var voll = Path.Combine(ordner, name); File.WriteAllBytes(voll, pdf); return voll; }
            catch (IOException) { /* geöffnet → Ausweichname */ }
        return Ablegen(ordner, name, pdf);
    }

    /// <summary>Ein erfasster Eingangsbeleg als PDF im temporären Arbeitsordner.</summary>
    public string EingangsbelegPdf(Eingangsbeleg b)
    {
        var pdf = new BelegeingangDienst(db, datenordner).Pdf(b);
        string ordner = Path.Combine(Path.GetTempPath(), "BrataZa");
        Directory.CreateDirectory(ordner);
        return Ablegen(ordner, BelegeingangDienst.Anzeigename(b) + ".pdf", pdf);
    }

    /// <summary>Datei im temporären Arbeitsordner anlegen und vorher veraltete PDFs (&gt; 2 Tage) wegräumen; gesperrte Reste bleiben liegen und heißen beim nächsten Mal anders.</summary>
    private static string Ablegen(string ordner, string dateiname, byte[] daten)
    {
        // Only PDFs older than two days are removed, so XML attachments in the same folder are
        // left alone. Files that are locked or protected are skipped silently, and the new file
        // then gets a numbered name.
        foreach (var alt in Directory.EnumerateFiles(ordner, "*.pdf"))
        {
            try { if (File.GetLastWriteTime(alt) < DateTime.Now.AddDays(-2)) File.Delete(alt); }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
        }
        var vollerPfad = Path.Combine(ordner, dateiname);
        // Existing names get a counter starting at 2. If "Rechnung 5.pdf" and "Rechnung 5 (2).pdf"
        // exist, the file becomes "Rechnung 5 (3).pdf".
        if (File.Exists(vollerPfad))  // gibt es die Datei schon, entsteht eine nummerierte Kopie
        {
            string stamm = Path.GetFileNameWithoutExtension(dateiname);
            int n = 2;
            do vollerPfad = Path.Combine(ordner, $"{stamm} ({n++}).pdf"); while (File.Exists(vollerPfad));
        }
        File.WriteAllBytes(vollerPfad, daten);
        return vollerPfad;
    }

    /// <summary>Hält im Belegprotokoll fest, dass ein Beleg per E-Mail gesendet oder an ein Mailprogramm übergeben wurde.</summary>
    public void EmailProtokollieren(Beleg b, string an, string programm)
    {
        // Documents not yet saved (Id 0) have nothing to attach a log entry to and are skipped.
        if (b.Id == 0) return;
        db.Belegprotokolle.Add(new Belegprotokoll
        {
            BelegId = b.Id,
            Text = programm == "direkt gesendet"
                ? $"Per E-Mail an {an} gesendet"
                : $"Per E-Mail an {(an != "" ? an : "(Empfänger offen)")} übergeben ({programm})",
        });
        db.SaveChanges();
    }

    public byte[] Erzeugen(Beleg b)
    {
        var einst = db.HoleEinstellungen();
        var firma = db.HoleFirma();
        var kunde = b.KundeId is { } kid ? db.Kunden.Find(kid) : null;
        var opt = BelegPdf.OptionenFuer(b, einst);

        // Fotos nur, wenn gewünscht, und nicht auf dem Lieferschein.
        if (b.FotosDrucken && b.Art != Belegart.Lieferschein)
        {
            // Distinct keeps each article to one photo lookup even if it appears on several lines.
            var artikelIds = b.Positionen.Where(p => p.ArtikelId != null).Select(p => p.ArtikelId!.Value).Distinct().ToList();
            opt.Fotos = ArtikelFotoHilfe.Hauptbilder(db, artikelIds);
        }

        // Festgeschriebene Rechnungen bekommen die ZUGFeRD-XML eingebettet, sofern die Pflichtangaben
        // vollständig sind; sonst bleibt es eine normale PDF.
        if (WirdArchiviert(b) && ERechnung.Pruefen(b, firma, kunde, ERechnung.Profil.Zugferd).Count == 0)
            opt.ERechnungXml = ERechnung.Erstellen(b, firma, einst, kunde, ERechnung.Profil.Zugferd,
                Bezug(b));

        return BelegPdf.Erstellen(b, firma, einst, kunde, opt);
    }

    /// <summary>
    /// Only cancellation invoices reference the invoice they cancel. All other types pass null.
    /// </summary>
    private Beleg? Bezug(Beleg b) => b.Art == Belegart.Stornorechnung && b.BezugId is { } id
        ? db.Belege.Find(id) : null;

    /// <summary>Der strukturierte Datensatz einer Rechnung im XRechnung-Profil (EN 16931) — eigene Datei, nicht im PDF eingebettet. Wirft, wenn Pflichtangaben fehlen.</summary>
    public byte[] XRechnung(Beleg b)
    {
        var firma = db.HoleFirma();
        var kunde = b.KundeId is { } kid ? db.Kunden.Find(kid) : null;
        var unvollstaendig = ERechnung.Pruefen(b, firma, kunde, ERechnung.Profil.XRechnung);
        // Unlike the mail attachment, a missing mandatory field raises an error listing every
        // missing item, one per line.
        if (unvollstaendig.Count > 0)
            throw new InvalidOperationException(string.Join("\n", unvollstaendig));
        return ERechnung.Erstellen(b, firma, db.HoleEinstellungen(), kunde, ERechnung.Profil.XRechnung,
            Bezug(b));
    }

    /// <summary>
    /// Prüft, ob ein PDF mindestens eine Seite hat, und legt es als Briefpapier ab (Briefkopf/&lt;name&gt;.pdf).
    /// </summary>
    public string BriefkopfUebernehmen(string quelle, string name)
    {
        try
        {
            using var strom = File.OpenRead(quelle);
            using var doc = PdfSharp.Pdf.IO.PdfReader.Open(strom, PdfSharp.Pdf.IO.PdfDocumentOpenMode.Import);
            // This InvalidOperationException passes the filter below unchanged. Every other
            // failure, such as an unreadable or encrypted file, is wrapped with a user-facing
            // message.
            if (doc.PageCount == 0) throw new InvalidOperationException("Das PDF hat keine Seiten.");
        }
        catch (Exception e) when (e is not InvalidOperationException)
        {
            throw new InvalidOperationException("Die Datei kann nicht als Briefpapier verwendet werden: " + e.Message);
        }
        Directory.CreateDirectory(Briefkopfordner);
        var ziel = Path.Combine(Briefkopfordner, name + ".pdf");
        // The source is copied byte for byte only after it opened as a valid PDF. An existing
        // letterhead of the same name is replaced.
        File.Copy(quelle, ziel, true);
        return ziel;
    }
}
