using System.Text;
using BrataZa.Core.Daten;
using BrataZa.Core.Import;
using BrataZa.Core.Modelle;
using Microsoft.EntityFrameworkCore;

namespace BrataZa.Tests;

public class ImportTests
{
    /// <summary>Wie die Importseite: Datei lesen, Spalten vorschlagen, Vorschau.</summary>
    private static (Tabelle, ImportVorschau) Vorschau(BrataZaDb db, string pfad, ImportZiel ziel, ImportOptionen? optionen = null)
    {
        // Same order as the import page: read the file, map the columns from the header, then
        // analyse.
        var tabelle = DateiLeser.Lesen(pfad);
        return (tabelle, new ImportDienst(db).Analysieren(tabelle, ziel, FeldKatalog.Zuordnen(tabelle, ziel), optionen));
    }

    [Fact]
    public void Kunden_aus_Excel_uebernehmen_und_rueckgaengig_machen()
    {
        using var t = new Testdatenbank();
        var pfad = Path.Combine(t.Ordner, "kunden.xlsx");
        using (var mappe = new ClosedXML.Excel.XLWorkbook())
        {
            var blatt = mappe.AddWorksheet("Kunden");
            blatt.Cell(1, 1).InsertData(new object[][]
            {
                ["Kundennr.", "Anrede", "Vorname", "Nachname", "Straße", "PLZ", "Ort", "E-Mail"],
                ["K-100", "Frau", "Erika", "Beispiel", "Hauptstraße 5", 50667, "Köln", "erika@beispiel.de"],
                ["K-101", "Herr", "Hans", "Muster", "Ringstraße 1", 10115, "Berlin", ""],
                ["", "", "", "", "Nebenweg 1", 10115, "Berlin", ""],
            });
            mappe.SaveAs(pfad);
        }
        var (_, vorschau) = Vorschau(t.Db, pfad, ImportZiel.Kunden);
        // The last row has neither a customer number nor a name, so it is faulty: 2 new, 1 faulty.
        Assert.Equal((2, 1), (vorschau.Neu, vorschau.Fehlerhaft));

        var dienst = new ImportDienst(t.Db);
        var lauf = dienst.Ausfuehren(vorschau, pfad, "Excel-Liste");
        var erika = t.Db.Kunden.Single(k => k.Kundennummer == "K-100");
        Assert.Equal(("Erika", "Beispiel", "50667", "Köln", "erika@beispiel.de"), (erika.Vorname, erika.Nachname, erika.Plz, erika.Ort, erika.Email));
        // A second preview of the same file finds both imported rows already present.
        Assert.Equal(2, Vorschau(t.Db, pfad, ImportZiel.Kunden).Item2.Vorhanden);

        // Undo removes every customer from this run, and the run cannot be undone a second time.
        dienst.RueckgaengigMachen(lauf);
        Assert.Empty(t.Db.Kunden);
        Assert.False(dienst.KannRueckgaengig(lauf, out _));
    }

    [Fact]
    public void Artikel_aus_CSV_in_Windows_1252()
    {
        using var t = new Testdatenbank();
        var pfad = Path.Combine(t.Ordner, "artikel.csv");
        // .NET Core knows code page 1252 only after this provider is registered. Without it,
        // GetEncoding(1252) throws.
        Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
        File.WriteAllBytes(pfad, Encoding.GetEncoding(1252).GetBytes(
            "Art.-Nr.;Bezeichnung;EK;Warengruppe;MwSt\r\nR-1;Trauring Weißgold;120,50;Ringe;19\r\n;;120,50;;\r\n"));
        var (tabelle, vorschau) = Vorschau(t.Db, pfad, ImportZiel.Artikel);
        Assert.Equal(("Windows-1252", ';'), (tabelle.Zeichensatz, tabelle.Trennzeichen));
        Assert.Equal((1, 1), (vorschau.Neu, vorschau.Fehlerhaft));

        new ImportDienst(t.Db).Ausfuehren(vorschau, pfad, "");
        var a = t.Db.Artikel.Single();
        Assert.Equal(("R-1", "Trauring Weißgold", 120.50m, "Ringe"),
            (a.Artikelnummer, a.Bezeichnung, a.Einkaufspreis, t.Db.Warengruppen.Find(a.WarengruppeId)!.Name));
    }

    /// <summary>
    /// Gross list price 1190 with 19 % tax for a price quantity of 10: 1190 / 1.19 = 1000 net, / 10
    /// = 100 per piece.
    /// </summary>
    private const string Bmecat = """
        <?xml version="1.0" encoding="UTF-8"?>
        <BMECAT version="2005"><HEADER><SUPPLIER><SUPPLIER_NAME>Beispiel Edelmetall GmbH</SUPPLIER_NAME></SUPPLIER></HEADER>
        <T_NEW_CATALOG><CATALOG_GROUP_SYSTEM><CATALOG_STRUCTURE><GROUP_ID>7</GROUP_ID><GROUP_NAME>Ketten</GROUP_NAME></CATALOG_STRUCTURE></CATALOG_GROUP_SYSTEM>
        <PRODUCT><SUPPLIER_PID>K-45</SUPPLIER_PID><PRODUCT_DETAILS><DESCRIPTION_SHORT>Ankerkette 925 Silber</DESCRIPTION_SHORT></PRODUCT_DETAILS>
        <PRODUCT_ORDER_DETAILS><ORDER_UNIT>C62</ORDER_UNIT><PRICE_QUANTITY>10</PRICE_QUANTITY></PRODUCT_ORDER_DETAILS>
        <PRODUCT_PRICE_DETAILS><PRODUCT_PRICE price_type="gros_list"><PRICE_AMOUNT>1190</PRICE_AMOUNT><TAX>19</TAX></PRODUCT_PRICE></PRODUCT_PRICE_DETAILS></PRODUCT>
        <PRODUCT_TO_CATALOGGROUP_MAP><PROD_ID>K-45</PROD_ID><CATALOG_GROUP_ID>7</CATALOG_GROUP_ID></PRODUCT_TO_CATALOGGROUP_MAP></T_NEW_CATALOG></BMECAT>
        """;

    [Theory]
    [InlineData("katalog.xml", Bmecat, "BMEcat 2005", 100)]
    [InlineData("DATANORM.001", "V;050;Beispiel Edelmetall GmbH\nA;N;K-45;00;Ankerkette;925 Silber;1;2;Stk;12345;;KE\nS;;KE;Ketten\n", "DATANORM 5", 1.2345)]
    public void Lieferantenkatalog_lesen_und_als_Einkauf_uebernehmen(string datei, string inhalt, string format, double einkauf)
    {
        using var t = new Testdatenbank();
        var pfad = Path.Combine(Directory.CreateDirectory(Path.Combine(t.Ordner, "katalog")).FullName, datei);
        File.WriteAllText(pfad, inhalt);
        var optionen = new ImportOptionen { Katalog = true, Lieferant = "Beispiel Edelmetall GmbH" };
        var (tabelle, vorschau) = Vorschau(t.Db, pfad, ImportZiel.Artikel, optionen);
        Assert.Equal(format, tabelle.Format);

        new ImportDienst(t.Db).Ausfuehren(vorschau, pfad, "Katalog");
        var a = t.Db.Artikel.Single();
        Assert.Equal(("Ankerkette 925 Silber", (decimal)einkauf, "K-45", "Beispiel Edelmetall GmbH", "Ketten"),
            (a.Bezeichnung, a.Einkaufspreis, a.LieferantenArtikelnummer, a.Lieferant, t.Db.Warengruppen.Find(a.WarengruppeId)!.Name));
        // Analysing the same catalog again finds nothing new, so a repeated import does not
        // duplicate articles.
        Assert.Equal(0, new ImportDienst(t.Db).Analysieren(tabelle, ImportZiel.Artikel, FeldKatalog.Zuordnen(tabelle, ImportZiel.Artikel), optionen).Neu);
    }

    /// <summary>Eine dBase-III-Datei, wie Hyreka II sie ablegt: Zeichenfelder zu je 34 Stellen.</summary>
    private static void Dbf(string pfad, string[] felder, params string[][] saetze)
    {
        // dBase III header: 32 fixed bytes, one 32-byte descriptor per field, then the 0x0D
        // terminator. Byte 0 is version 3.
        var kopf = new byte[33 + 32 * felder.Length];
        (kopf[0], kopf[^1]) = (3, 0x0D);
        // Offset 4 holds the record count (Int32), offset 8 the header length and offset 10 the
        // record length (both UInt16).
        BitConverter.GetBytes(saetze.Length).CopyTo(kopf, 4);
        BitConverter.GetBytes((ushort)kopf.Length).CopyTo(kopf, 8);
        // Record length is 1 deletion-flag byte plus 34 per field, e.g. 5 fields give 171.
        BitConverter.GetBytes((ushort)(1 + 34 * felder.Length)).CopyTo(kopf, 10);
        for (var i = 0; i < felder.Length; i++)
        {
            // Each descriptor holds the name at +0, the type 'C' at +11 and the length 34 at +16.
            Encoding.ASCII.GetBytes(felder[i]).CopyTo(kopf, 32 + 32 * i);
            (kopf[43 + 32 * i], kopf[48 + 32 * i]) = ((byte)'C', 34);
        }
        // Each record starts with a blank deletion flag, followed by every value padded to 34
        // characters.
        File.WriteAllBytes(pfad, [.. kopf, .. saetze.SelectMany(s => Encoding.ASCII.GetBytes(" " + string.Concat(s.Select(w => w.PadRight(34)))))]);
    }

    [Fact]
    public void Bankdaten_und_Mandate_aus_Hyreka_uebernehmen()
    {
        using var t = new Testdatenbank();
        var stamm = new BrataZa.Core.Dienste.StammdatenDienst(t.Db);
        var kunde = stamm.NeuerKunde();
        kunde.Kundennummer = "K-100"; kunde.Nachname = "Beispiel";
        stamm.Speichern(kunde);
        Dbf(Path.Combine(t.Ordner, "KONTODATEN.DBF"), ["KUNDNUM", "INHABER", "IBAN", "BIC", "AKTIV"],
            ["K-100", "Erika Beispiel", "DE89 3704 0044 0532 0130 00", "cobadeffxxx", "T"],
            ["K-999", "Unbekannt", "DE89370400440532013000", "", "T"],
            ["K-100", "Alt", "DE02120300000000202051", "", "F"]);
        Dbf(Path.Combine(t.Ordner, "sepa_mandat.dbf"), ["KUNDNUM", "MANDATSNR", "ERHALTEN"], ["K-100", "M-100", "20250301"]);

        var hyreka = new HyrekaBankdaten(t.Db);
        var zeilen = hyreka.Vorschau(t.Ordner);
        // K-999 has no matching customer and is listed but not taken over. The inactive "F" row
        // for K-100 does not appear.
        Assert.Equal([("K-100", true), ("K-999", false)], zeilen.Select(z => (z.Kundennummer, z.Uebernehmen)));
        var lauf = hyreka.Ausfuehren(zeilen, t.Ordner);
        Assert.Equal((1, 1), (lauf.Aktualisiert, lauf.Uebersprungen));
        // Spaces are removed from the IBAN, the BIC is upper-cased, the mandate date is read as
        // yyyyMMdd, and the payment method switches to Lastschrift.
        Assert.Equal(("DE89370400440532013000", "COBADEFFXXX", "M-100", new DateOnly(2025, 3, 1), Zahlungsart.Lastschrift),
            (kunde.Iban, kunde.Bic, kunde.Mandatsreferenz, kunde.Mandatsdatum!.Value, kunde.Zahlungsart));
        // A repeated preview flags rows that are already taken over.
        Assert.Equal("Schon vorhanden.", hyreka.Vorschau(t.Ordner)[0].Hinweis);

        var tabelle = new Tabelle { Kopf = ["KUNDNUM", "KUNNAME", "NEUEPLZ"] };
        // With the source program's column map, KUNNAME and NEUEPLZ map to fields a plain header
        // match would not find.
        Assert.Equal(["Kundennummer", "Name", "Plz"], FeldKatalog.Zuordnen(tabelle, ImportZiel.Kunden, Quellprogramme.Alle[0].Spalten));
    }

    [Fact]
    public void Rechnungen_aus_Hyreka_uebernehmen()
    {
        using var t = new Testdatenbank();
        var stamm = new BrataZa.Core.Dienste.StammdatenDienst(t.Db);
        var kunde = stamm.NeuerKunde();
        kunde.Kundennummer = "K-100"; kunde.Nachname = "Beispiel";
        stamm.Speichern(kunde);
        Dbf(Path.Combine(t.Ordner, "RECHNUNG.DBF"), ["RECHNUNGNR", "DATUM", "KUNDNUM", "KUNNAME"],
            ["RE-2025-7", "20250310", "K-100", "Erika Beispiel"], ["RE-2023-1", "20230105", "K-100", "Erika Beispiel"]);
        Dbf(Path.Combine(t.Ordner, "liefpos.dbf"), ["RECHNUNGNR", "ARTIKELNR", "ARTIKELBEZ", "MENGE", "NETTO", "MWST"],
            ["RE-2025-7", "R-1", "Trauring Gelbgold", "2", "150.00", "19"], ["RE-2025-7", "", "Gravur", "1", "20.00", "19"],
            ["RE-2023-1", "", "Reparatur", "1", "40.00", "19"]);

        var hyreka = new HyrekaRechnungen(t.Db);
        var ab = new DateOnly(2025, 1, 1);
        var heute = new DateOnly(2025, 6, 30);
        Assert.True(HyrekaRechnungen.OrdnerPasst(t.Ordner));
        // Only invoices from `ab` on are counted, so the 2023 invoice is skipped. Net 320 = 2 ×
        // 150 + 20.
        Assert.Equal(new RechnungsUebernahme(1, 0, 0, 0, 320m, new DateOnly(2025, 3, 10), new DateOnly(2025, 3, 10)),
            hyreka.Vorschau(t.Ordner, ab, heute));
        var lauf = hyreka.Ausfuehren(t.Ordner, ab, heute);
        Assert.Equal((ImportZiel.Rechnungen, 1), (lauf.Ziel, lauf.Neu));

        var b = t.Db.Belege.Include(x => x.Positionen).Single();
        // Imported invoices are finalised at once and linked to the run. Gross 380.80 = 320 ×
        // 1.19.
        Assert.Equal((Belegart.Rechnung, "RE-2025-7", Belegstatus.Festgeschrieben, kunde.Id, lauf.Id, 320m, 380.80m),
            (b.Art, b.Nummer, b.Status, b.KundeId!.Value, b.ImportLaufId!.Value, b.SummeNetto, b.SummeBrutto));
        Assert.Equal(["Trauring Gelbgold", "Gravur"], b.Positionen.OrderBy(p => p.Nr).Select(p => p.Bezeichnung));
        // Running the preview again reports the invoice as already present.
        Assert.Equal(1, hyreka.Vorschau(t.Ordner, ab, heute).Vorhanden);
    }
}
