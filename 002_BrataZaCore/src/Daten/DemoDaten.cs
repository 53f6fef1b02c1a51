/*
 * Fills an empty database with a complete sample jeweller's workshop and returns whether it did
 * so. Anlegen first writes the company record and settings, then builds master data through
 * StammdatenDienst, and then builds documents through the business services, which need the ids of
 * the customers and articles saved before them. All dated values are counted back from one
 * reference day, so the demo looks current whenever it is created. When a data folder is given,
 * temporary files are written, handed to the document and receipt services, and deleted again. The
 * generated XRechnung text and MusterPdf supply the file contents for that branch.
 */
using System.Text;
using BrataZa.Core.Dienste;
using BrataZa.Core.Druck;
using BrataZa.Core.Import;
using BrataZa.Core.Modelle;

namespace BrataZa.Core.Daten;

/// <summary>
/// Die Beispieldaten für die Demodatenbank: eine erfundene Goldschmiede mit Lieferanten, Geschäfts-
/// und Endkunden, Artikeln mit Lagerbestand, Fotos und Etiketten, einer Kalkulation mit Angebot,
/// Belegen aller Arten, einem Brief, einem Katalog, einer Auswahl, Ankäufen, einem Gutachten und
/// einem Zertifikat. Mit Datenordner kommen eine Lieferantenerklärung, Eingangsbelege und
/// Bankumsätze für den Kontoabgleich hinzu.
/// </summary>
public static class DemoDaten
{
    /// <summary>Wie die Demodatenbank im Ordner der Programmdaten heißt.</summary>
    public const string Ordnername = "BrataZa Demo";

    /// <summary>Eine XRechnung der Scheideanstalt für den Belegeingang.</summary>
    private const string DemoERechnung = """
        <?xml version="1.0" encoding="UTF-8"?>
        <Invoice xmlns="urn:oasis:names:specification:ubl:schema:xsd:Invoice-2"
                 xmlns:cac="urn:oasis:names:specification:ubl:schema:xsd:CommonAggregateComponents-2"
                 xmlns:cbc="urn:oasis:names:specification:ubl:schema:xsd:CommonBasicComponents-2">
          <cbc:CustomizationID>urn:cen.eu:en16931:2017#compliant#urn:xeinkauf.de:kosit:xrechnung_3.0</cbc:CustomizationID>
          <cbc:ID>RE-88412</cbc:ID>
          <cbc:IssueDate>{DATUM}</cbc:IssueDate>
          <cbc:DueDate>{FAELLIG}</cbc:DueDate>
          <cbc:InvoiceTypeCode>380</cbc:InvoiceTypeCode>
          <cbc:Note>Vielen Dank für Ihren Auftrag. Zahlbar innerhalb 14 Tagen ohne Abzug.</cbc:Note>
          <cbc:DocumentCurrencyCode>EUR</cbc:DocumentCurrencyCode>
          <cbc:BuyerReference>K-48211</cbc:BuyerReference>
          <cac:AccountingSupplierParty><cac:Party>
            <cac:PostalAddress><cbc:StreetName>Industriestraße 4</cbc:StreetName><cbc:CityName>Musterhafen</cbc:CityName><cbc:PostalZone>12340</cbc:PostalZone>
              <cac:Country><cbc:IdentificationCode>DE</cbc:IdentificationCode></cac:Country></cac:PostalAddress>
            <cac:PartyTaxScheme><cbc:CompanyID>DE000000001</cbc:CompanyID><cac:TaxScheme><cbc:ID>VAT</cbc:ID></cac:TaxScheme></cac:PartyTaxScheme>
            <cac:PartyLegalEntity><cbc:RegistrationName>Musterscheideanstalt GmbH</cbc:RegistrationName></cac:PartyLegalEntity>
            <cac:Contact><cbc:Telephone>01234 11220</cbc:Telephone><cbc:ElectronicMail>rechnung@musterscheideanstalt.example</cbc:ElectronicMail></cac:Contact>
          </cac:Party></cac:AccountingSupplierParty>
          <cac:AccountingCustomerParty><cac:Party>
            <cac:PostalAddress><cbc:StreetName>Hauptstr. 1</cbc:StreetName><cbc:CityName>Musterstadt</cbc:CityName><cbc:PostalZone>12345</cbc:PostalZone><cac:Country><cbc:IdentificationCode>DE</cbc:IdentificationCode></cac:Country></cac:PostalAddress>
            <cac:PartyLegalEntity><cbc:RegistrationName>Goldschmiede Muster</cbc:RegistrationName></cac:PartyLegalEntity>
          </cac:Party></cac:AccountingCustomerParty>
          <cac:PaymentMeans><cbc:PaymentMeansCode>58</cbc:PaymentMeansCode><cbc:PaymentID>RE-88412</cbc:PaymentID>
            <cac:PayeeFinancialAccount><cbc:ID>DE02120300000000202051</cbc:ID><cbc:Name>Musterscheideanstalt GmbH</cbc:Name></cac:PayeeFinancialAccount></cac:PaymentMeans>
          <cac:TaxTotal><cbc:TaxAmount currencyID="EUR">152.95</cbc:TaxAmount>
            <cac:TaxSubtotal><cbc:TaxableAmount currencyID="EUR">805.00</cbc:TaxableAmount><cbc:TaxAmount currencyID="EUR">152.95</cbc:TaxAmount>
              <cac:TaxCategory><cbc:ID>S</cbc:ID><cbc:Percent>19</cbc:Percent><cac:TaxScheme><cbc:ID>VAT</cbc:ID></cac:TaxScheme></cac:TaxCategory></cac:TaxSubtotal></cac:TaxTotal>
          <cac:LegalMonetaryTotal><cbc:LineExtensionAmount currencyID="EUR">805.00</cbc:LineExtensionAmount><cbc:TaxExclusiveAmount currencyID="EUR">805.00</cbc:TaxExclusiveAmount>
            <cbc:TaxInclusiveAmount currencyID="EUR">957.95</cbc:TaxInclusiveAmount><cbc:PayableAmount currencyID="EUR">957.95</cbc:PayableAmount></cac:LegalMonetaryTotal>
          <cac:InvoiceLine><cbc:ID>1</cbc:ID><cbc:InvoicedQuantity unitCode="GRM">10</cbc:InvoicedQuantity><cbc:LineExtensionAmount currencyID="EUR">690.00</cbc:LineExtensionAmount>
            <cac:Item><cbc:Name>Golddraht 750 Gelbgold, 1,0 mm</cbc:Name><cac:SellersItemIdentification><cbc:ID>GD-750-10</cbc:ID></cac:SellersItemIdentification>
              <cac:ClassifiedTaxCategory><cbc:ID>S</cbc:ID><cbc:Percent>19</cbc:Percent><cac:TaxScheme><cbc:ID>VAT</cbc:ID></cac:TaxScheme></cac:ClassifiedTaxCategory></cac:Item>
            <cac:Price><cbc:PriceAmount currencyID="EUR">69.00</cbc:PriceAmount></cac:Price></cac:InvoiceLine>
          <cac:InvoiceLine><cbc:ID>2</cbc:ID><cbc:InvoicedQuantity unitCode="GRM">25</cbc:InvoicedQuantity><cbc:LineExtensionAmount currencyID="EUR">97.50</cbc:LineExtensionAmount>
            <cac:Item><cbc:Name>Silberlot 925, mittel</cbc:Name><cac:SellersItemIdentification><cbc:ID>SL-925-M</cbc:ID></cac:SellersItemIdentification>
              <cac:ClassifiedTaxCategory><cbc:ID>S</cbc:ID><cbc:Percent>19</cbc:Percent><cac:TaxScheme><cbc:ID>VAT</cbc:ID></cac:TaxScheme></cac:ClassifiedTaxCategory></cac:Item>
            <cac:Price><cbc:PriceAmount currencyID="EUR">3.90</cbc:PriceAmount></cac:Price></cac:InvoiceLine>
          <cac:InvoiceLine><cbc:ID>3</cbc:ID><cbc:InvoicedQuantity unitCode="H87">1</cbc:InvoicedQuantity><cbc:LineExtensionAmount currencyID="EUR">17.50</cbc:LineExtensionAmount>
            <cac:Item><cbc:Name>Versand versichert</cbc:Name>
              <cac:ClassifiedTaxCategory><cbc:ID>S</cbc:ID><cbc:Percent>19</cbc:Percent><cac:TaxScheme><cbc:ID>VAT</cbc:ID></cac:TaxScheme></cac:ClassifiedTaxCategory></cac:Item>
            <cac:Price><cbc:PriceAmount currencyID="EUR">17.50</cbc:PriceAmount></cac:Price></cac:InvoiceLine>
        </Invoice>
        """;

    /// <summary>Legt alle Beispiele auf einer leeren Datenbank an; die datierten Werte richten sich
    /// nach dem übergebenen Tag. Gibt false zurück, wenn schon Kunden oder Artikel vorhanden sind.</summary>
    public static bool Anlegen(BrataZaDb db, DateOnly? heute = null, string? datenordner = null)
    {
        // The check runs before anything is touched, so a database with even one customer or
        // article is left unchanged, company data included. Callers get false and can tell that
        // nothing was seeded.
        if (db.Kunden.Any() || db.Artikel.Any()) return false; // nur auf einer leeren Datenbank
        // Without an explicit day, the machine's current date is used; passing a fixed day gives
        // reproducible dates for every back-dated record below.
        var tag = heute ?? DateOnly.FromDateTime(DateTime.Today);
        // The company record is fetched and overwritten field by field. Whatever it held before is
        // replaced with the sample master data used on letterheads and in the e-invoice's customer
        // party.
        var j = db.HoleFirma();
        j.Name = "Goldschmiede Muster"; j.Inhaber = "Martina Muster"; j.Strasse = "Musterstraße 12";
        j.Plz = "12345"; j.Ort = "Musterstadt"; j.Telefon = "01234 567890";
        j.Email = "info@goldschmiede-muster.example"; j.Webseite = "www.goldschmiede-muster.example";
        j.Grussformel = "Mit freundlichen Grüßen\n\nMartina Muster";
        j.Signatur = "Goldschmiede Muster · Musterstraße 12 · 12345 Musterstadt\nTelefon 01234 567890 · www.goldschmiede-muster.example";
        j.Steuernummer = "012/345/67890"; j.UstIdNr = "DE123456789"; j.GlaeubigerId = "DE98ZZZ09999999999";
        j.Bank = "Musterbank"; j.Iban = "DE02120300000000202051"; j.Bic = "BYLADEM1001";
        var e = db.HoleEinstellungen();
        e.EinrichtungAbgeschlossen = true; // kein Wizard beim Start
        e.Goldschmiede = true;
        // Metal prices are stored per gram as plain decimals. KurseStand is set to midnight of the
        // reference day, so the prices count as quoted on that day.
        e.KursGold = 118.40m; e.KursSilber = 1.32m; e.KursPlatin = 41.80m; e.KursPalladium = 37.50m;
        e.KurseStand = tag.ToDateTime(TimeOnly.MinValue);
        // The standard hourly rate of 55 matches the price given later to the workshop-hour
        // article, so calculations and invoices agree.
        e.MetallAufschlag = 8m; e.StandardStundensatz = 55m;
        // These time stamps come from the system clock, not from the reference day, so they do not
        // move when heute is passed.
        e.RegistriertAm = DateTime.Now;
        e.SicherungBeimBeenden = true; e.SicherungZiel = @"G:\Meine Ablage\BrataZa Sicherung";
        e.LetzteSicherung = DateTime.Now;
        e.SmtpServer = "smtp.goldschmiede-muster.example"; e.SmtpBenutzer = "info@goldschmiede-muster.example";
        // Company and settings are persisted before any service is created, because the services
        // and local helpers below read these settings, for example AngebotGueltigTage and the
        // label options.
        db.SaveChanges();

        // This one instance is shared by the local helpers Kunde, Warengruppe and Artikel. It must
        // exist before the first of them runs.
        var stamm = new StammdatenDienst(db);

        // ── Kundschaft: Lieferanten, Geschäfts- und Endkunden ──
        var mustermann = Kunde(new Kunde { IstKunde = false, IstLieferant = true, Typ = Kundentyp.Geschaeftskunde, Branche = "Hersteller",
            Firma = "Musterscheideanstalt GmbH", Strasse = "Industriestraße 4", Plz = "12340", Ort = "Musterhafen", Telefon = "01234 11220",
            Email = "bestellung@musterscheideanstalt.example", UnsereKundennummer = "K-48211" });
        // Suppliers are marked IstKunde = false and IstLieferant = true. The first supplier's
        // UnsereKundennummer equals the BuyerReference in the XRechnung template, so the imported
        // e-invoice can be tied to this supplier.
        var beispiel = Kunde(new Kunde { IstKunde = false, IstLieferant = true, Typ = Kundentyp.Geschaeftskunde, Branche = "Hersteller",
            Firma = "Edelstein-Handel Beispiel KG", Strasse = "Am Markt 7", Plz = "12346", Ort = "Steinbach", Telefon = "01234 33440",
            Email = "info@edelstein-beispiel.example", UnsereKundennummer = "4711" });
        var werkstattbedarf = Kunde(new Kunde { IstKunde = false, IstLieferant = true, Typ = Kundentyp.Geschaeftskunde, Branche = "Hersteller",
            Firma = "Werkstattbedarf Muster OHG", Strasse = "Gewerbering 21", Plz = "12347", Ort = "Musterfeld", Telefon = "01234 55660",
            Email = "service@werkstattbedarf.example" });
        // This is the only customer with direct debit. The mandate date lies eight months before
        // the reference day, so it is already in effect for every invoice dated below.
        var herzog = Kunde(new Kunde { Typ = Kundentyp.Geschaeftskunde, Branche = "Juwelier", Firma = "Juwelier Herzog", Anrede = "Herr",
            Vorname = "Stefan", Nachname = "Herzog", Strasse = "Marktplatz 3", Plz = "12349", Ort = "Altstadt", Telefon = "01234 77881",
            Email = "s.herzog@juwelier-herzog.example", EmailRechnung = "rechnungen@juwelier-herzog.example", UstIdNr = "DE987654321",
            Zahlungsart = Zahlungsart.Lastschrift, Kontoinhaber = "Juwelier Herzog", Iban = "DE89370400440532013000", Bank = "Beispielbank",
            Mandatsdatum = tag.AddMonths(-8), Mandatsart = Mandatsart.Firmen });
        var luxus = Kunde(new Kunde { Typ = Kundentyp.Geschaeftskunde, Branche = "Juwelier", Firma = "Uhren & Schmuck Lang GmbH", Anrede = "Frau",
            Vorname = "Petra", Nachname = "Lang", Strasse = "Bahnhofstraße 18", Plz = "12350", Ort = "Neustadt", Telefon = "01234 66123",
            Email = "einkauf@uhren-lang.example", UstIdNr = "DE192837465" });
        var berger = Kunde(new Kunde { Typ = Kundentyp.Geschaeftskunde, Branche = "Goldschmied", Firma = "Goldschmiede am Berg", Anrede = "Herr",
            Vorname = "Jonas", Nachname = "Berger", Strasse = "Bergweg 5", Plz = "12351", Ort = "Hügelheim", Telefon = "01234 99012",
            Email = "werkstatt@goldschmiede-am-berg.example" });
        var winter = Kunde(new Kunde { Typ = Kundentyp.Geschaeftskunde, Branche = "Goldschmied", Firma = "Atelier Silberfaden", Anrede = "Frau",
            Vorname = "Lea", Nachname = "Winter", Strasse = "Gartenstraße 9", Plz = "12352", Ort = "Musterstadt", Telefon = "01234 45678",
            Email = "hallo@atelier-silberfaden.example" });
        // Private customers are created through a helper that builds the e-mail address from the
        // names. The last argument is the advertising consent and is stored inverted as
        // KeineWerbung.
        var mustermann2 = EndkundeAnlegen("Frau", "Erika", "Mustermann", "Lindenallee 4", "12345", "Musterstadt", "01234 100200", true);
        var beispiel2 = EndkundeAnlegen("Herr", "Max", "Beispiel", "Rosenweg 11", "12345", "Musterstadt", "01234 100300", true);
        var schmidt = EndkundeAnlegen("Frau", "Anna", "Schmidt", "Kirchgasse 2", "12348", "Dorfhausen", "01234 100400", true);
        var neumann = EndkundeAnlegen("Herr", "Paul", "Neumann", "Am Bach 7", "12353", "Wiesental", "01234 100500", true);
        var krueger = EndkundeAnlegen("Frau", "Sophie", "Krüger", "Ahornstraße 15", "12345", "Musterstadt", "01234 100600", true);
        // Passing false here makes this the only private customer with KeineWerbung set. The same
        // customer later receives the unsaved-draft invoice.
        var fischer = EndkundeAnlegen("Herr", "Lukas", "Fischer", "Mühlenweg 3", "12354", "Talheim", "01234 100700", false);
        var weber = EndkundeAnlegen("Frau", "Marie", "Weber", "Schillerstraße 22", "12345", "Musterstadt", "01234 100800", true);
        var wagner = EndkundeAnlegen("Herr", "Felix", "Wagner", "Feldweg 8", "12355", "Ackerdorf", "01234 100900", true);
        var becker = EndkundeAnlegen("Frau", "Laura", "Becker", "Goethestraße 6", "12345", "Musterstadt", "01234 101000", true);
        var hoffmann = EndkundeAnlegen("Herr", "Tom", "Hoffmann", "Waldstraße 30", "12356", "Forsthaus", "01234 101100", true);
        var richter = EndkundeAnlegen("Frau", "Julia", "Richter", "Brunnenplatz 1", "12345", "Musterstadt", "01234 101200", true);
        var klein = EndkundeAnlegen("Herr", "Ben", "Klein", "Hafenstraße 14", "12357", "Seestadt", "01234 101300", true);

        // ── Warengruppen ──
        var ringe = Warengruppe("Ringe", null);
        var ketten = Warengruppe("Ketten und Anhänger", null);
        var ohrschmuck = Warengruppe("Ohrschmuck", null);
        var steine = Warengruppe("Edelsteine", null);
        var material = Warengruppe("Material", null);
        var service = Warengruppe("Reparatur und Service", null);

        // ── Artikel ──
        var trauring = Artikel("Trauring Gelbgold 585, 4 mm", ringe, 0, beschreibung: "Klassisches Profil, poliert, inkl. Gravur",
            gold: 5.0m, gkOhneMetall: 165m);
        // A business price of 0 combined with a gold weight and a price without metal leaves the
        // price to be derived from the metal data. Articles given a fixed price, such as the
        // bracelet at 69, keep that value. Because no purchase price is passed, the helper sets
        // GkPreisManuell to true in both cases.
        var vorsteckring = Artikel("Vorsteckring Weißgold 585 mit Brillant 0,10 ct", ringe, 0, beschreibung: "Krappenfassung, Brillant TW/vs",
            gold: 2.7m, gkOhneMetall: 290m);
        var siegelring = Artikel("Siegelring Silber 925 mit Gravurplatte", ringe, 0, silber: 8.0m, gkOhneMetall: 95m);
        var ankerkette = Artikel("Ankerkette Gelbgold 585, 45 cm", ketten, 0, gold: 3.6m, gkOhneMetall: 48m);
        var armband = Artikel("Panzerarmband 925", ketten, 69m, beschreibung: "Silber, massiv\n19 cm");
        var anhaenger = Artikel("Anhänger Lebensbaum Silber 925", ketten, 39m, beschreibung: "Handgesägt, ca. 20 mm");
        var creolen = Artikel("Creolen Gelbgold 585, 15 mm", ohrschmuck, 0, gold: 2.0m, gkOhneMetall: 42m);
        var ohrstecker = Artikel("Ohrstecker Silber 925 mit Zirkonia", ohrschmuck, 18m);
        // Gemstones get a purchase price and a supplier, so GkPreisManuell becomes false. Karat
        // and price per carat are assigned on the next two lines, after the helper has already
        // saved the article. A later save must therefore persist them.
        var brillant = Artikel("Brillant 0,10 ct TW/vs", steine, 0, ek: 145m, lieferant: beispiel, lieferNr: "BR-010-TWVS");
        var saphir = Artikel("Saphir blau, oval 6 × 4 mm", steine, 0, ek: 68.20m, lieferant: beispiel, lieferNr: "SA-64-OV");
        (brillant.Karat, brillant.PreisJeKarat) = (0.10m, 1450m);
        (saphir.Karat, saphir.PreisJeKarat) = (0.62m, 110m);
        // Material is kept in grams or packs with a purchase price per unit. The three metal items
        // come from the first supplier, and each carries a supplier article number for ordering.
        var golddraht = Artikel("Golddraht 585 GG, 1,5 mm", material, 0, "g", ek: 72.80m, lieferant: mustermann, lieferNr: "GD-585-15");
        var silberblech = Artikel("Silberblech 925, 1 mm", material, 0, "g", ek: 1.65m, lieferant: mustermann, lieferNr: "SB-925-10");
        var goldlot = Artikel("Goldlot 585 mittel", material, 0, "g", ek: 78.50m, lieferant: mustermann, lieferNr: "GL-585-M");
        var saegeblaetter = Artikel("Sägeblätter 2/0, 144 Stück", material, 0, "Pck", ek: 19.90m, lieferant: werkstattbedarf, lieferNr: "WB-2-0-144");
        var ringweite = Artikel("Ringweite ändern", service, 25m, beschreibung: "Weiten oder Verkleinern um bis zu 2 Größen");
        var reinigung = Artikel("Reinigung und Politur", service, 12m);
        var gravur = Artikel("Gravur (Schreibschrift, bis 20 Zeichen)", service, 15m);
        var batterie = Artikel("Uhrenbatterie wechseln", service, 6m);
        // The hour is sold in the unit Std at the same 55 as the standard hourly rate.
        var stunde = Artikel("Goldschmiede-Arbeitsstunde", service, 55m, "Std");

        // Lagerstände
        e.LagerAktiv = true;
        // Stock is set only for the listed items. The bracelet and all service articles keep no
        // stock value here. Stock management is switched on just before this loop, on the settings
        // object the context already tracks.
        foreach (var (a, b) in new[] { (trauring, 10m), (vorsteckring, 2m), (siegelring, 3m), (ankerkette, 8m), (anhaenger, 15m),
                     (creolen, 6m), (ohrstecker, 25m), (brillant, 5m), (saphir, 4m), (golddraht, 60m), (silberblech, 400m),
                     (goldlot, 20m), (saegeblaetter, 3m) })
            a.Bestand = b;
        // This save writes the new stock levels together with the gemstone carat data set earlier.
        db.SaveChanges();
        // The two cost prices are set below the purchase prices. For example, gold wire is bought
        // at 72.80 but carried at 68.40 per gram.
        golddraht.Einstandspreis = 68.40m;
        goldlot.Einstandspreis = 74.10m;
        // Every stock posting the context is tracking after the previous save gets the same date,
        // 90 days before the reference day. Postings that are not loaded into Local are not moved.
        foreach (var l in db.Lagerbuchungen.Local) l.Datum = tag.AddDays(-90); // die Zugänge «aus dem letzten Quartal»
        db.SaveChanges();

        // zwei Stücke mit alten Preisen einfrieren
        stamm.PreiseEinfrieren([vorsteckring, creolen], true);
        // The frozen price must already be set by PreiseEinfrieren, otherwise .Value throws. It is
        // lowered to 92 % and rounded down to whole euros, for example 149.90 × 0.92 = 137.908,
        // which becomes 137.
        creolen.EingefrorenerEndkundenpreis = Math.Floor(creolen.EingefrorenerEndkundenpreis!.Value * 0.92m);
        // This date counts from the real current date, not from the reference day.
        creolen.EingefrorenAm = DateTime.Today.AddDays(-24);

        // Fotos der Schmuckstücke aus den Ressourcen
        foreach (var (artikel, bild) in new[] { (trauring, "trauring"), (vorsteckring, "vorsteckring"), (siegelring, "siegelring"),
                     (ankerkette, "ankerkette"), (anhaenger, "anhaenger"), (creolen, "creolen"), (ohrstecker, "ohrstecker"),
                     (saphir, "saphir"), (brillant, "brillant") })
        {
            // Resource names follow DemoFoto.<name>.jpg. A missing resource gives a null stream,
            // and that article simply gets no photo.
            using var stream = typeof(DemoDaten).Assembly.GetManifestResourceStream("DemoFoto." + bild + ".jpg");
            if (stream is not null)
            {
                using var daten = new MemoryStream();
                stream.CopyTo(daten);
                // The article ids exist because each article was saved by the Artikel helper. The
                // whole image is copied into memory and stored as one byte array per photo.
                db.ArtikelFotos.Add(new ArtikelFoto { ArtikelId = artikel.Id, Daten = daten.ToArray() });
            }
        }
        db.SaveChanges();
        // Photo settings are only changed in memory here. The save after them persists them
        // together with the photos.
        e.FotosImAngebot = true;
        e.FotoGroesseMm = 40;

        // Etiketten: Drucker, Logo und angepasste Layouts
        db.SaveChanges();
        // The label printer name and print darkness are stored as plain settings text and number.
        e.EtikettenAktiv = true;
        e.EtikettenDrucker = "Argox O4-350 PPLZ";
        e.EtikettDruckstaerke = 4;
        // The logo is optional. If the resource is missing, EtikettLogo keeps its previous value.
        using (var stream = typeof(DemoDaten).Assembly.GetManifestResourceStream("DemoFoto.etikett-logo.jpg"))
            if (stream is not null)
            {
                using var daten = new MemoryStream();
                stream.CopyTo(daten);
                e.EtikettLogo = daten.ToArray();
            }
        // The sapphire uses the stone layout, and its individual fields are overridden one by one
        // by field key. The key strings have to match the field names that the Steinetikett layout
        // defines.
        saphir.EtikettLayout = "stein";
        foreach (var (feld, wert) in new[] { ("stein", "Saphir"), ("farbe", "blau"), ("form", "oval"), ("schliff", "facettiert"), ("masse", "6 × 4 mm") })
            Etiketten.Ueberschreiben(saphir, Etiketten.Steinetikett, feld, wert);
        e.EtikettBarcode = "code128";
        // Layouts are referenced by their Schluessel, so changing a layout key elsewhere affects
        // which layout these articles use.
        vorsteckring.EtikettLayout = Etiketten.FaltetikettBarcode.Schluessel;
        ankerkette.EtikettLayout = Etiketten.Schlaufenetikett.Schluessel;
        // Only the two left-hand lines of the loop label are overridden. The remaining fields stay
        // as the layout fills them.
        Etiketten.Ueberschreiben(ankerkette, Etiketten.Schlaufenetikett, "links1", "Gelbgold 585");
        Etiketten.Ueberschreiben(ankerkette, Etiketten.Schlaufenetikett, "links2", "3,6 g");
        // Kurzname für den Kassenaufkleber
        e.EtikettKurzname = "Muster Schmuck";
        armband.EtikettLayout = Etiketten.Schlaufenetikett82.Schluessel;

        // This persists the label settings, the logo and the per-article layouts and overrides in
        // one save.
        db.SaveChanges();

        // ── Kalkulation mit Angebot ──
        var kalk = new KalkulationDienst(db);
        // A new calculation is started without a source, then given a title, a customer and text.
        // The output style set just below is LohnUndMaterial.
        var angebot = kalk.Neu(null);
        angebot.Titel = "Verlobungsring mit Saphir";
        angebot.KundeId = krueger.Id;
        angebot.Angebotstext = "Ring aus Gelbgold 585 nach Ihrem Entwurf, Saphir in Zargenfassung, Ringweite 54.";
        angebot.Ausweisart = Ausweisart.LohnUndMaterial;
        foreach (var (art, menge) in new[] { (golddraht, 4.5m), (goldlot, 0.3m), (saphir, 1m), (stunde, 3.5m) })
        {
            // Each line is built from its article and the settings. The quantity then replaces the
            // default, and the status Ja includes the line. For example, 4.5 g of gold wire plus
            // 3.5 workshop hours are charged.
            var p = KalkulationDienst.PostenAusArtikel(art, e);
            p.Menge = menge; p.Status = PostenStatus.Ja;
            angebot.Posten.Add(p);
        }
        // The calculation must be saved before AngebotErstellen turns it into a quote document
        // further down.
        kalk.Speichern(angebot);

        // The Rechnung helper captures this variable. It may only be called after this line, which
        // is why all document creation starts here.
        var belege = new BelegDienst(db);

        // Festgeschriebene Rechnungen
        Rechnung(Belegart.Rechnung, mustermann2, 84, "Reparatur", (ringweite, 1), (reinigung, 1));
        // Fixed invoices are created in order of descending days back, from 84 to 2. Their dates
        // therefore rise with the call order, spread across roughly the last three months.
        Rechnung(Belegart.Rechnung, herzog, 78, "Lieferung Trauringe", (trauring, 4), (gravur, 4));
        Rechnung(Belegart.Rechnung, beispiel2, 70, "Kette", (ankerkette, 1));
        Rechnung(Belegart.Rechnung, schmidt, 61, "Ohrschmuck", (creolen, 1));
        Rechnung(Belegart.Rechnung, berger, 55, "Lohnarbeit Fassen", (stunde, 3));
        Rechnung(Belegart.Rechnung, neumann, 47, "Siegelring", (siegelring, 1), (gravur, 1));
        Rechnung(Belegart.Rechnung, luxus, 40, "Kommission Herbst", (anhaenger, 6), (ohrstecker, 10));
        Rechnung(Belegart.Rechnung, weber, 33, "Uhrenservice", (batterie, 2), (reinigung, 1));
        Rechnung(Belegart.Rechnung, wagner, 26, "Vorsteckring", (vorsteckring, 1));
        Rechnung(Belegart.Rechnung, herzog, 19, "Nachlieferung", (creolen, 3), (ankerkette, 2));
        Rechnung(Belegart.Rechnung, becker, 12, "Gravur und Reinigung", (gravur, 1), (reinigung, 1));
        Rechnung(Belegart.Rechnung, hoffmann, 5, "Ringweite", (ringweite, 1));
        Rechnung(Belegart.Rechnung, winter, 2, "Lohnarbeit", (stunde, 2));

        // das Angebot aus der Kalkulation
        var angebotsbeleg = kalk.AngebotErstellen(angebot);
        // The quote is moved back three days. GueltigBis is then recomputed from the moved date,
        // because any validity set when it was created would still count from the original date.
        angebotsbeleg.Datum = tag.AddDays(-3);
        angebotsbeleg.GueltigBis = angebotsbeleg.Datum.AddDays(e.AngebotGueltigTage);
        // The quote is only saved, never fixed.
        belege.Speichern(angebotsbeleg);

        // offene Vorgänge auf allen Stufen
        Rechnung(Belegart.Angebot, richter, 9, "Trauringe", (trauring, 2), (gravur, 2));
        // Order confirmation and delivery notes are saved as open documents, because the Rechnung
        // helper fixes only documents of type Rechnung. The same business customer receives three
        // delivery notes, 18, 11 and 4 days back.
        Rechnung(Belegart.Auftragsbestaetigung, klein, 6, "Anhänger mit Gravur", (anhaenger, 1), (gravur, 1));
        Rechnung(Belegart.Lieferschein, luxus, 18, "Kommission", (creolen, 2), (armband, 3));
        Rechnung(Belegart.Lieferschein, luxus, 11, "Nachlieferung", (ankerkette, 2));
        Rechnung(Belegart.Lieferschein, luxus, 4, "Kommission Winter", (anhaenger, 4), (ohrstecker, 6));

        // eine Rechnung im Entwurf
        var entwurf = belege.Neu(Belegart.Rechnung, fischer);
        // This invoice is built directly with Speichern instead of the helper, so it is not fixed
        // and stays a draft.
        entwurf.Betreff = "Reparatur Armband";
        // Half a workshop hour is entered as quantity 0.5, so the line amount is half the hourly
        // price.
        entwurf.Positionen.Add(belege.PositionAusArtikel(entwurf, stunde, 0.5m));
        entwurf.Positionen.Add(belege.PositionAusArtikel(entwurf, reinigung, 1));
        belege.Speichern(entwurf);

        // Eine offene Bestellung an die Scheideanstalt
        var bestellung = belege.Neu(Belegart.Bestellung, mustermann);
        // The order to the metal supplier is dated one day back and is only saved. It lists the
        // three materials bought from that supplier.
        bestellung.Datum = tag.AddDays(-1);
        bestellung.Positionen.Add(belege.PositionAusArtikel(bestellung, golddraht, 20));
        bestellung.Positionen.Add(belege.PositionAusArtikel(bestellung, silberblech, 100));
        bestellung.Positionen.Add(belege.PositionAusArtikel(bestellung, goldlot, 5));
        belege.Speichern(bestellung);

        // Ein Brief an einen Geschäftskunden
        var brief = new BriefDienst(db).Neu(berger);
        // A second BriefDienst instance saves the letter. Both instances share the same db
        // context.
        brief.Datum = tag.AddDays(-7);
        brief.Betreff = "Unsere neuen Öffnungszeiten";
        brief.Text = "ab dem 1. des kommenden Monats ist unsere Werkstatt auch samstags von 10 bis 14 Uhr für Sie geöffnet.\n\nWir freuen uns auf Ihren Besuch.";
        new BriefDienst(db).Speichern(brief);

        // Ein Katalog zum Ansehen, mit sieben Stücken
        var katalog = new KatalogDienst(db);
        // The catalogue is saved together with the article ids in the order they should appear.
        // Seven items are listed: the bracelet and all service articles are left out.
        var sammlung = katalog.Neu();
        sammlung.Titel = "Schmuck-Kollektion";
        sammlung.Einleitung = "Alle Stücke fertigen wir in unserer Werkstatt von Hand. Gerne passen wir Größe, Metall und Steine an Ihre Wünsche an.";
        sammlung.Preis = KatalogPreis.Endkunde;
        sammlung.FotoGroesseMm = 40;
        katalog.Speichern(sammlung,
            [trauring.Id, vorsteckring.Id, siegelring.Id, ankerkette.Id, anhaenger.Id, creolen.Id, ohrstecker.Id]);

        // Auswahl auf Probe: vier Stücke zur Ansicht
        var auswahlen = new AuswahlDienst(db);
        // The selection goes to the same customer as the calculation. Its date is moved back 35
        // days before FristSetzen sets a 28-day period.
        var zweige = auswahlen.Neu(krueger);
        zweige.Datum = tag.AddDays(-35);
        AuswahlDienst.FristSetzen(zweige, 28);
        zweige.Bemerkung = "Zur Auswahl für den 30. Geburtstag.";
        // The dictionary maps article id to quantity, one piece each of four stocked items.
        auswahlen.Speichern(zweige, new Dictionary<int, decimal>
        {
            [anhaenger.Id] = 1, [ankerkette.Id] = 1, [ohrstecker.Id] = 1, [creolen.Id] = 1
        });

        // Ankäufe: einer mit Analyse festgeschrieben, einer als Entwurf
        var ankaeufe = new AnkaufDienst(db);
        var ankauf1 = ankaeufe.Neu();
        // KundeSetzen is static and copies customer data onto the purchase record, in the same way
        // as for the appraisal and certificate below.
        AnkaufDienst.KundeSetzen(ankauf1, neumann);
        ankauf1.Datum = tag.AddDays(-12);
        ankauf1.Bemerkung = "Altgold: zwei Eheringe, eine Kette, ein Silberbesteck-Teil.";
        ankauf1.Ausweis = "Personalausweis L01X00T47";
        ankaeufe.Speichern(ankauf1, [
            new AnkaufPosten { Metall = "Gold", Promille = 585, Gewicht = 14.6m, Beschreibung = "Kette, Ring" },
            new AnkaufPosten { Metall = "Gold", Promille = 750, Gewicht = 7.2m, Beschreibung = "Ehering" },
            new AnkaufPosten { Metall = "Silber", Promille = 800, Gewicht = 62m, Beschreibung = "Löffel" }]);
        // Analysis results are added after the first save. The second save passes ToList(), a
        // separate list of the current items, instead of the live collection that the save may
        // rework.
        ankauf1.AnalyseGold = 13.92m; ankauf1.AnalyseSilber = 49.1m; ankauf1.AnalyseHinweis = "Scheideanstalt Muster, Analyse 2026-0815";
        ankaeufe.Speichern(ankauf1, ankauf1.Posten.ToList());
        // Fixing uses its own date, two days back, while the purchase itself is dated twelve days
        // back.
        ankaeufe.Festschreiben(ankauf1, tag.AddDays(-2));
        var ankauf2 = ankaeufe.Neu(); // ein zweiter, offener Beleg – als Entwurf in die Liste
        AnkaufDienst.KundeSetzen(ankauf2, weber);
        ankauf2.Bemerkung = "Erbstücke: Ringe, Ohrstecker, eine Münze.";
        // The second purchase is saved but never fixed, so it stays open. Its date is not set
        // here.
        ankaeufe.Speichern(ankauf2, [
            new AnkaufPosten { Metall = "Gold", Promille = 333, Gewicht = 5.4m, Beschreibung = "Ringe" },
            new AnkaufPosten { Metall = "Gold", Promille = 585, Gewicht = 9.8m, Beschreibung = "Ohrstecker, Anhänger" },
            new AnkaufPosten { Metall = "Gold", Promille = 999, Gewicht = 7.78m, Beschreibung = "Münze 1/4 oz" },
            new AnkaufPosten { Metall = "Silber", Promille = 925, Gewicht = 38.5m, Beschreibung = "Armband" }]);

        // Ein Gutachten für die Hausratversicherung: zwei Stücke mit Fotos
        var gutachten = new GutachtenDienst(db);
        var gut = gutachten.Neu(); GutachtenDienst.KundeSetzen(gut, krueger);
        // Report date and valuation date are both set to one day before the reference day by one
        // chained assignment.
        gut.Datum = gut.Stichtag = tag.AddDays(-1);
        gut.Anlass = "Hausratversicherung";
        // The viewing date is written into the text as dd.MM.yyyy, three days before the reference
        // day.
        gut.Vorbemerkung = $"Die Stücke wurden mir am {tag.AddDays(-3):dd.MM.yyyy} zur Bewertung vorgelegt und nach der Begutachtung zurückgegeben.";
        // Each piece carries its metals, stones and photos as nested lists. Sortierung orders the
        // photos: the first keeps the default, and the second is set to 1. The photo data comes
        // from Bild, so each named resource must exist.
        gut.Stuecke = [
            new GutachtenStueck { Bezeichnung = "Damenring mit Brillant-Solitär",
                Beschreibung = "Solitärring in Weißgold, Krappenfassung mit sechs Krappen in Platin, Ringschiene leicht gewölbt, poliert.",
                Punze = "750, Meisterzeichen KM", Masse = "Ringweite 54", Gesamtgewicht = 4.6m, Zustand = "sehr gut", Arbeitswert = 680,
                Metalle = [new GutachtenMetall { Metall = "Gold", Promille = 750, Gewicht = 3.9m },
                           new GutachtenMetall { Metall = "Platin", Promille = 950, Gewicht = 0.4m }],
                Steine = [new GutachtenStein { Anzahl = 1, Steinart = "Brillant", Schliff = "Brillantschliff", Karat = 0.52m, Farbe = "G (feines Weiß)", Reinheit = "VS1", Wert = 2450 },
                          new GutachtenStein { Anzahl = 6, Steinart = "Brillant", Schliff = "Brillantschliff", Karat = 0.06m, Farbe = "G (feines Weiß)", Reinheit = "SI1", Bemerkung = "in der Schulter", Wert = 180 }],
                Fotos = [new GutachtenFoto { Daten = Bild("brillant") }, new GutachtenFoto { Daten = Bild("vorsteckring"), Sortierung = 1 }] },
            new GutachtenStueck { Bezeichnung = "Anhänger mit Saphir an Ankerkette",
                Beschreibung = "Ovaler Saphir in Zargenfassung, Anhänger in Gelbgold, an einer Ankerkette mit Federring.",
                Punze = "585", Masse = "Kette 45 cm", Gesamtgewicht = 6.8m, Zustand = "gut, leichte Tragespuren", Arbeitswert = 240,
                Metalle = [new GutachtenMetall { Metall = "Gold", Promille = 585, Gewicht = 6.2m }],
                Steine = [new GutachtenStein { Anzahl = 1, Steinart = "Saphir", Schliff = "Oval", Karat = 1.15m, Farbe = "kornblumenblau", Reinheit = "augenrein", Bemerkung = "erhitzt (üblich)", Wert = 690 }],
                Fotos = [new GutachtenFoto { Daten = Bild("saphir") }, new GutachtenFoto { Daten = Bild("ankerkette"), Sortierung = 1 }] }];
        // The appraisal is stored with its nested pieces in one save call.
        gutachten.Speichern(gut);

        // Ein Zertifikat für eine Kundin
        var zertifikate = new ZertifikatDienst(db);
        var z = zertifikate.Neu();
        ZertifikatDienst.KundeSetzen(z, krueger);
        // The sale date is copied from the certificate date, two days back.
        z.Datum = tag.AddDays(-2); z.Verkaufsdatum = z.Datum;
        z.Bezeichnung = "Ring mit gotischen Architekturelementen";
        z.Beschreibung = "Ring aus 750er Gelbgold mit gotischen Architekturelementen: durchbrochenes Maßwerk aus Drei- und Vierpässen, Oberfläche fein mattiert, Kanten poliert.";
        z.Punze = "750, Meisterzeichen";
        z.Masse = "Ringweite 58, Breite 11 mm";
        z.Gesamtgewicht = 14.6m;
        z.Anfertigung = "Handgefertigtes Unikat";
        z.Preis = 3450;
        z.Metalle = [new ZertifikatMetall { Metall = "Gold", Promille = 750, Gewicht = 14.6m }];
        // An empty stone list is set explicitly, since the ring has no stones.
        z.Steine = [];
        z.Fotos = [new ZertifikatFoto { Daten = Bild("massring") }];
        zertifikate.Speichern(z);

        // ── Eine Lieferantenerklärung mit Ablaufdatum ──
        if (datenordner is not null)
        {
            // The PDF is first written to the temp folder under a fixed name. DokumentDienst
            // receives this path and takes its own copy.
            string temp = Path.Combine(Path.GetTempPath(), "Lieferantenerklärung 2026.pdf");
            File.WriteAllBytes(temp, MusterPdf(
                "Lieferantenerklärung 2026 (Muster)", "", "Juwelier Herzog",
                "Gültig bis Ende 2026.", "", "Erfundene Beispieldaten."));
            // Hinzufuegen returns the new document record. Its expiry is set to 21 days after the
            // reference day, and the SaveChanges that follows stores it.
            new DokumentDienst(db, datenordner).Hinzufuegen(herzog.Id, temp, null).GueltigBis = tag.AddDays(21);
            db.SaveChanges();
            // Only IOException is swallowed, so a failed deletion leaves a stray temp file. Other
            // exceptions, such as missing rights, still propagate.
            try { File.Delete(temp); } catch (IOException) { } // die Kopie im Ordner reicht
        }

        // Belege im Belegeingang und Umsätze für den Kontoabgleich
        if (datenordner is not null)
            BelegeingangAnlegen(db, datenordner, tag, mustermann);
        // This is reached only after all saves have succeeded.
        return true;

        // Saves through the shared master-data service and returns the same instance, so callers
        // can use its Id immediately.
        Kunde Kunde(Kunde k)
        {
            stamm.Speichern(k);
            return k;
        }

        Kunde EndkundeAnlegen(string anrede, string vor, string nach, string strasse, string plz, string ort, string tel,
            bool werbung = true) =>
            Kunde(new Kunde { Typ = Kundentyp.Endkunde, Anrede = anrede, Vorname = vor, Nachname = nach,
                Strasse = strasse, Plz = plz, Ort = ort, Telefon = tel,
                Email = vor.ToLowerInvariant() + "." + nach.ToLowerInvariant().Replace("ü", "ue").Replace("ö", "oe").Replace("ä", "ae") + "@example.de",
                KeineWerbung = !werbung });

        // The group is fetched or created by name, given its factor, and saved at once, so
        // articles created next can refer to it.
        Warengruppe Warengruppe(string name, decimal? faktor = null)
        {
            var g = stamm.WarengruppeHolenOderAnlegen(name);
            g.Kalkulationsfaktor = faktor;
            db.SaveChanges();
            return g;
        }

        // Amounts default to zero and the gold alloy to 585. The unit defaults to Stk. ek decides
        // whether the business price counts as manual: it does when no purchase price is given.
        Artikel Artikel(string bez, Warengruppe g, decimal gk, string einheit = "Stk", string beschreibung = "",
            decimal? ek = null, Kunde? lieferant = null, string lieferNr = "",
            decimal gold = 0, int goldLegierung = 585, decimal silber = 0, decimal platin = 0, decimal gkOhneMetall = 0)
        {
            // The supplier is stored both as id and as display text. Without a supplier the id is
            // null and the text is empty.
            var a = new Artikel { Bezeichnung = bez, Warengruppe = g, Einheit = einheit, Beschreibung = beschreibung,
                PreisGeschaeftskunde = gk, GkPreisManuell = ek is null, Einkaufspreis = ek,
                LieferantId = lieferant?.Id, Lieferant = lieferant?.Anzeigename ?? "", LieferantenArtikelnummer = lieferNr,
                GewichtGold = gold, LegierungGold = goldLegierung, GewichtSilber = silber, GewichtPlatin = platin,
                GkOhneMetall = gkOhneMetall };
            // Legierungen.FeinSetzen runs on the filled-in article before it is saved, so whatever
            // it sets is stored with it.
            Legierungen.FeinSetzen(a);
            stamm.Speichern(a);
            return a;
        }

        // Creates one sales document of any type. Only Rechnung is fixed, and every other type is
        // just saved. Only Angebot gets a validity date, for example 9 days back plus
        // AngebotGueltigTage.
        Beleg Rechnung(Belegart art, Kunde k, int tageZurueck, string betreff,
            params (Artikel a, decimal menge)[] posten)
        {
            var b = belege.Neu(art, k);
            b.Datum = tag.AddDays(-tageZurueck);
            if (art == Belegart.Angebot) b.GueltigBis = b.Datum.AddDays(e.AngebotGueltigTage);
            b.Betreff = betreff;
            // Positions are built one per article and quantity, using the document as it stands
            // after date and subject are set.
            foreach (var p in posten) b.Positionen.Add(belege.PositionAusArtikel(b, p.a, p.menge));
            if (art == Belegart.Rechnung) belege.Festschreiben(b);
            else belege.Speichern(b);
            return b;
        }
    }

    /// <summary>
    /// Reads one embedded JPEG resource into a byte array. Unlike the article photo loop, it does
    /// not skip a missing resource: the null stream makes CopyTo throw.
    /// </summary>
    private static byte[] Bild(string name)
    {
        using var stream = typeof(DemoDaten).Assembly.GetManifestResourceStream("DemoFoto." + name + ".jpg")!;
        using var ms = new MemoryStream();
        stream.CopyTo(ms);
        return ms.ToArray();
    }

    /// <summary>Belege im Belegeingang – eine E-Rechnung, ein aufbereitetes Foto, eine Bewirtung, ein
    /// Eigenbeleg und ein Kontoauszug – und die passenden Bankumsätze für den Kontoabgleich.</summary>
    private static void BelegeingangAnlegen(BrataZaDb db, string datenordner, DateOnly tag, Kunde scheide)
    {
        // All receipts are dated within the month of the reference day. Their dates and amounts
        // match three of the bank transactions read at the end.
        var belegeEingang = new BelegeingangDienst(db, datenordner);
        var monat = new DateOnly(tag.Year, tag.Month, 1);
        // Turns a day number into a date in that month and clamps it to the month's last day. With
        // a reference day in February of a non-leap year, Am(31) gives February 28, and Am(4) is
        // always the 4th.
        DateOnly Am(int t) => monat.AddDays(Math.Min(t, DateTime.DaysInMonth(tag.Year, tag.Month)) - 1);
        string ausgepackt = Path.Combine(Path.GetTempPath(), "Musterscheideanstalt RE-88412.xml");
        // The two placeholders in the XRechnung template are filled with ISO dates. The due date
        // is 14 days after the invoice date, in line with the payment note in the invoice.
        File.WriteAllText(ausgepackt, DemoERechnung.Replace("{DATUM}", Am(4).ToString("yyyy-MM-dd"))
            .Replace("{FAELLIG}", Am(4).AddDays(14).ToString("yyyy-MM-dd")));
        // A null result skips the e-invoice entirely. Otherwise the receipt type and payment
        // method are set and it is saved again.
        var eingelesen = belegeEingang.ERechnungEinlesen(ausgepackt);
        if (eingelesen is not null) { eingelesen.Beleg.Art = "Material / Wareneinkauf"; eingelesen.Beleg.Zahlart = "Überweisung"; belegeEingang.Speichern(eingelesen.Beleg); }
        try { File.Delete(ausgepackt); } catch (IOException) { }
        // Tankbeleg als Handyfoto, dazu die aufbereitete Fassung
        var tanken = belegeEingang.Neu(Belegquelle.Papierbeleg, Am(12));
        tanken.Art = "Tanken"; tanken.Lieferant = "Tankstelle Mustermann";
        tanken.Betrag = 71.32m; tanken.Umsatzsteuer = 11.39m; tanken.Zahlart = "Karte";
        belegeEingang.Speichern(tanken);
        // The prepared image is attached as photo. The next call records the editing step with the
        // original phone image, the result image, and the given parameter text unchanged.
        var tankFoto = belegeEingang.DateiHinzufuegen(tanken, Bild("kassenzettel-tanken-aufbereitet"), ".jpg", Dateirolle.Foto, "Foto 1");
        belegeEingang.FotoBearbeitet(tankFoto, Bild("kassenzettel-tanken-handyfoto"), Bild("kassenzettel-tanken-aufbereitet"),
            "0|0.3392,0.2204;0.6749,0.2288;0.7196,0.7714;0.3427,0.7658|1");
        // Bewirtung mit Anlass und Teilnehmern
        var bewirtung = belegeEingang.Neu(Belegquelle.Papierbeleg, Am(21));
        bewirtung.Art = "Bewirtung"; bewirtung.Lieferant = "Gasthof zur Linde"; bewirtung.Rechnungsnummer = "2026-1184";
        bewirtung.Betrag = 79.70m; bewirtung.Umsatzsteuer = 6.79m; bewirtung.Zahlart = "Karte";
        bewirtung.Anlass = "Besprechung Anfertigung Trauringe";
        bewirtung.Teilnehmer = "Herr und Frau Beispiel, Thomas Muster";
        belegeEingang.Speichern(bewirtung);
        belegeEingang.DateiHinzufuegen(bewirtung, Bild("kassenzettel-bewirtung"), ".jpg", Dateirolle.Foto, "Foto 1");
        // Bestellung im Internet ohne Rechnung – der Beleg ist der Screenshot der Bestellung
        var internet = belegeEingang.Neu(Belegquelle.Eigenbeleg, Am(20));
        internet.Art = "Werkzeug / Geräte"; internet.Lieferant = "Weltshop, Tools Store Beispiel";
        internet.Gegenstand = "Ringstock aus Stahl, Größe 1–33";
        internet.Grund = "Kauf im Internet ohne Rechnung (Bestellbestätigung anbei)"; internet.Rechnungsnummer = "8100 4477 1205 6630";
        internet.Betrag = 12.99m; internet.Zahlart = "PayPal";
        belegeEingang.Speichern(internet);
        belegeEingang.DateiHinzufuegen(internet, Bild("screenshot-bestellung"), ".jpg", Dateirolle.Anhang, "Screenshot Bestellung");
        // der Kontoauszug der Bank
        var auszug = belegeEingang.Neu(Belegquelle.Kontoauszug, monat.AddMonths(1).AddDays(-1));
        auszug.Lieferant = "Musterbank";
        auszug.Bemerkung = $"Kontoauszug {monat:MM}/{monat:yyyy} mit Bankgebühren";
        auszug.NichtAnSteuerberater = false;
        belegeEingang.Speichern(auszug);
        // The PDF lines use the 12th and the 21st through AddDays(11) and AddDays(20). These
        // always equal Am(12) and Am(21), since every month has at least 28 days.
        belegeEingang.DateiHinzufuegen(auszug, MusterPdf(
            $"Musterbank - Kontoauszug {monat:MM}/{monat:yyyy}", "", "Erfundene Beispieldaten.", "",
            $"{monat.AddDays(11):dd.MM.yyyy}  Tankstelle Mustermann, Karte        -71,32 EUR",
            $"{monat.AddDays(20):dd.MM.yyyy}  Gasthof zur Linde, Karte           -79,70 EUR"),
            ".pdf", Dateirolle.Original, $"Kontoauszug {monat:MM-yyyy}");

        // ── Umsätze der Bank für den Abgleich ──
        var abgleich = new KontoabgleichDienst(db);
        // Three transactions match receipts by date and amount. The 71.39 debit has no receipt
        // among those created here, and the 9.90 fee falls on the statement's date.
        abgleich.Einlesen(
        [
            DemoUmsatz(Am(12), -71.32m, "Tankstelle Mustermann", "Kartenzahlung", "girocard Tankstelle Mustermann"),
            DemoUmsatz(Am(15), -71.39m, "Adobe Systems Software Ireland Ltd", "Lastschrift", "Adobe Creative Cloud Rechnung IEN0000000001"),
            DemoUmsatz(Am(20), -12.99m, "PayPal Europe S.a.r.l. et Cie S.C.A", "Lastschrift", "PayPal Kauf bei Weltshop Tools Store Beispiel"),
            DemoUmsatz(Am(21), -79.70m, "Gasthof zur Linde", "Kartenzahlung", "girocard Gasthof zur Linde"),
            DemoUmsatz(monat.AddMonths(1).AddDays(-1), -9.90m, "", "Abschluss", "Entgelte Kontoführung"),
        ]);
    }

    /// <summary>Ein Umsatz der Demo-Bank – mit Schlüssel, wie der Abgleich ihn erzeugt.</summary>
    private static Kontoumsatz DemoUmsatz(DateOnly datum, decimal betrag, string name, string text, string zweck) =>
        new() { Datum = datum, Betrag = betrag, Name = name, Buchungstext = text, Verwendungszweck = zweck,
            Schluessel = KontoumsatzLeser.Schluessel(datum, betrag, name, zweck) };

    /// <summary>Eine einfache einseitige PDF-Datei aus Zeilen: Helvetica, eine Zeile je Eintrag,
    /// mit xref-Tabelle.</summary>
    public static byte[] MusterPdf(params string[] zeilen)
    {
        // Every string is encoded as Latin-1, and characters outside it are replaced. The font is
        // declared with WinAnsiEncoding, so accented Latin letters show up.
        var latin = Encoding.Latin1;
        // Starts a text block with Helvetica at 12 pt and a line spacing of 16 pt. The first
        // baseline is 60 pt from the left and 780 pt up the A4 page. Roughly 49 lines fit before
        // the text leaves the page bottom.
        var txt = new StringBuilder("BT /F1 12 Tf 16 TL 60 780 Td\n");
        foreach (var zeile in zeilen) // Klammern sind Zeichenfolgenbegrenzer im Inhaltsstrom
            txt.Append('(').Append(zeile.Replace("\\", "\\\\").Replace("(", "\\(").Replace(")", "\\)")).Append(") Tj T*\n");
        txt.Append("ET\n");
        var inhalt = latin.GetBytes(txt.ToString());
        // These become objects 1 to 4: catalog, page tree, the single A4 page of 595 × 842 pt, and
        // the font. The content stream is object 5, and the page refers to it as 5 0 R.
        string[] koerper =
        {
            "<</Type/Catalog/Pages 2 0 R>>",
            "<</Type/Pages/Kids[3 0 R]/Count 1>>",
            "<</Type/Page/Parent 2 0 R/MediaBox[0 0 595 842]/Resources<</Font<</F1 4 0 R>>>>/Contents 5 0 R>>",
            "<</Type/Font/Subtype/Type1/BaseFont/Helvetica/Encoding/WinAnsiEncoding>>"
        };
        using var ms = new MemoryStream();
        void Schreiben(string s) { var b = latin.GetBytes(s); ms.Write(b, 0, b.Length); }
        var pos = new List<long>();
        Schreiben("%PDF-1.4\n");
        for (int i = 0; i < koerper.Length; i++)
        {
            // The byte offset of each object is recorded before it is written, so pos holds the
            // offsets for objects 1 to 5 in order.
            pos.Add(ms.Position);
            Schreiben($"{i + 1} 0 obj\n{koerper[i]}\nendobj\n");
        }
        pos.Add(ms.Position);
        // Length is the stream's byte count after encoding, and the bytes are written raw between
        // the stream keywords.
        Schreiben($"5 0 obj\n<</Length {inhalt.Length}>>\nstream\n"); ms.Write(inhalt, 0, inhalt.Length);
        Schreiben("\nendstream\nendobj\n");
        long xref = ms.Position;
        // The table has one entry more than there are objects, for the free object 0. Each entry
        // has a 10-digit offset and ends in space plus LF, which gives the fixed 20-byte lines PDF
        // readers expect.
        Schreiben($"xref\n0 {pos.Count + 1}\n0000000000 65535 f \n");
        foreach (long p in pos) Schreiben($"{p:D10} 00000 n \n");
        // startxref gives the byte position of the table, and Size matches the entry count of 6.
        Schreiben($"trailer\n<</Size {pos.Count + 1}/Root 1 0 R>>\nstartxref\n{xref}\n%%EOF\n");
        return ms.ToArray();
    }
}
