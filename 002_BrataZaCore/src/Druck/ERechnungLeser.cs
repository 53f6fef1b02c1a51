/*
 * Reads an incoming electronic invoice, either a CII document (root CrossIndustryInvoice) or a UBL
 * Invoice or CreditNote, and fills a GeleseneRechnung with parties, dates, payment data, tax
 * breakdown, totals and line items. Input may be a file path, raw XML bytes or a PDF; for a PDF
 * the XML attachment is first pulled out of the embedded-files name tree, then handled like plain
 * XML. XmlLesen picks the CII or UBL reader by the root element, and both readers use the same
 * namespace-blind helpers K, T, Z and D. Missing elements give empty strings or null rather than
 * exceptions, and unreadable input ends in null.
 */
using System.Globalization;
using System.Text;
using System.Xml;
using System.Xml.Linq;

namespace BrataZa.Core.Druck;

// ZUGFeRD und XRechnung lesen — die umgekehrte Richtung zum Erzeuger. Wir deuten die
// Bedeutung nicht, wir lesen sie aus. Bewusst dünn: kein eigener XML-Parser, keine
// Signaturprüfung, kein Schemacheck. Ziel ist „wer hat mir was in Rechnung gestellt" —
// der Satz danach wird aus den gelesenen Zahlen gebaut, statt sie abzutippen.
//
// Zwei Formate:
//   - CII     rsm:CrossIndustryInvoice   ZUGFeRD/Factur-X (PDF/A-3, Datei factur-x.xml)
//             Rechnung 380 / Gutschrift 381 und weitere Belegarten.
//   - UBL     Invoice  /  CreditNote    XRechnung (XML wie gesendet)
public static class ERechnungLeser
{
    /// <summary>
    /// Numbers and dates are parsed with the invariant culture, so a decimal point is always '.',
    /// whatever the machine's locale.
    /// </summary>
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    /// <summary>
    /// Reads the whole file into memory; exceptions from File.ReadAllBytes are not caught here.
    /// </summary>
    public static GeleseneRechnung? Lesen( string pfad ) => Lesen( File.ReadAllBytes( pfad ) );

    public static GeleseneRechnung? Lesen( byte[] daten )
    {
        // Anything that does not start like a PDF is passed straight on as XML, so plain XRechnung
        // files and raw factur-x.xml both land in XmlLesen.
        var xml = IstPdf( daten ) ? XmlAusPdf( daten ) : daten;
        // Null means either no usable attachment in the PDF or XML that is neither CII nor UBL.
        return xml != null ? XmlLesen( xml ) : null;
    }

    // Der %PDF-Kopf.
    public static bool IstPdf( byte[] daten ) =>
        daten.Length > 4 && daten[0] == 0x25 && daten[1] == 0x50 && daten[2] == 0x44 && daten[3] == 0x46;

    // Die eingebettete Rechnungsdatei aus der Namenstabelle der eingebetteten Dateien holen.
    public static byte[]? XmlAusPdf( byte[] pdf )
    {
        // Every exception other than OutOfMemoryException (damaged PDF, unsupported encryption,
        // odd structure) turns into null, so callers only ever see a result or null.
        try
        {
            using var ms = new MemoryStream( pdf );
            // Import mode opens the document only for reading out its objects; nothing is written
            // back.
            using var doc = PdfSharp.Pdf.IO.PdfReader.Open( ms, PdfSharp.Pdf.IO.PdfDocumentOpenMode.Import );
            // The chain runs catalog → /Names → /EmbeddedFiles; a PDF without attachments gives
            // null here and the list stays empty.
            var namen = ( doc.Internals.Catalog.Elements.GetDictionary( "/Names" )
                         ?.Elements.GetDictionary( "/EmbeddedFiles" ) );
            var gefunden = new List<(string Name, byte[] Daten)>();
            if ( namen != null ) Sammeln( namen, gefunden, 0 );

            // Bekannte Namen zuerst, sonst der erste XML-Anhang, der sich als Rechnung lesen lässt.
            foreach ( var name in new[] { "factur-x.xml", "zugferd-invoice.xml", "xrechnung.xml", "zugferd_invoice.xml" } )
            {
                // On a miss FirstOrDefault returns the default tuple, whose Daten is null, which
                // is what the check below relies on. Name matching ignores case, so "Factur-X.xml"
                // also counts.
                var x = gefunden.FirstOrDefault( g => g.Name.Equals( name, StringComparison.OrdinalIgnoreCase ) ).Daten;
                if ( x != null ) return x;
            }
            // Fallback: each .xml attachment is parsed in order until one is accepted as CII or
            // UBL; the winner is parsed again later by the caller.
            return gefunden.Where( g => g.Name.EndsWith( ".xml", StringComparison.OrdinalIgnoreCase ) )
                           .Select( g => g.Daten ).FirstOrDefault( d => XmlLesen( d ) != null );
        }
        catch ( Exception ex ) when ( ex is not OutOfMemoryException ) { return null; }
    }

    // Aus der Namenstabelle des Datei-Wurzelverzeichnisses, rekursiv über den Baum.
    private static void Sammeln( PdfSharp.Pdf.PdfDictionary knoten,
        List<(string Name, byte[] Daten)> gefunden, int tiefe )
    {
        // Depth 0 is the /EmbeddedFiles root, so at most eleven levels are walked before further
        // /Kids are ignored.
        if ( tiefe > 10 ) return; // begrenzt gegen Schleifen in fremden Baum
        // A name-tree leaf holds a flat array alternating name, file specification; the loop steps
        // by two and skips a trailing unpaired entry.
        var paare = knoten.Elements.GetArray( "/Names" );
        if ( paare != null )
            for ( int i = 0; i + 1 < paare.Elements.Count; i += 2 )
            {
                var name = paare.Elements.GetString( i );
                // The file specification keeps its content under /EF; /F is preferred and /UF is
                // only the fallback when /F is absent.
                var ef = paare.Elements.GetDictionary( i + 1 )?.Elements.GetDictionary( "/EF" );
                var stream = ef?.Elements.GetDictionary( "/F" ) ?? ef?.Elements.GetDictionary( "/UF" );
                // Entries without a stream or stream content are skipped silently instead of
                // failing the whole search.
                var daten = stream?.Stream?.UnfilteredValue;
                if ( daten != null ) gefunden.Add( (name, daten) );
            }
        // Intermediate nodes carry /Kids instead of (or besides) /Names; each child is descended
        // into depth-first, so attachments keep document order.
        var kinder = knoten.Elements.GetArray( "/Kids" );
        if ( kinder != null )
            for ( int i = 0; i < kinder.Elements.Count; i++ )
            {
                var kind = kinder.Elements.GetDictionary( i );
                if ( kind != null ) Sammeln( kind, gefunden, tiefe + 1 );
            }
    }

    // ---- Einlesen (XML) -------------------------------------------------------------

    public static GeleseneRechnung? XmlLesen( byte[] xml )
    {
        XDocument dok;
        // DTDs are prohibited and no resolver is set, so a document containing a DOCTYPE fails to
        // load with an XmlException and yields null like any other malformed XML.
        try { using var ms = new MemoryStream( xml ); dok = XDocument.Load( XmlReader.Create( ms,
                  new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null } ) ); }
        catch ( Exception ex ) when ( ex is XmlException or InvalidOperationException ) { return null; }
        var w = dok.Root; if ( w == null ) return null;
        // Only the root's local name decides the format; for CII the namespace is not checked at
        // all.
        switch ( w.Name.LocalName )
        {
            case "CrossIndustryInvoice": return Cii( w );
            case "Invoice":
            case "CreditNote":
                // A root named Invoice or CreditNote is accepted as UBL only if its namespace URI
                // contains "oasis" in any case; otherwise the switch falls through to null.
                if ( w.Name.NamespaceName.Contains( "oasis", StringComparison.OrdinalIgnoreCase ) ) return Ubl( w );
                break;
        }
        return null;
    }

    // Element über die lokalen Namen, der Namensraum spielt keine Rolle.
    private static XElement? K( XElement? e, params string[] pfad )
    {
        // Each path step takes the first child with that local name; as soon as a step misses,
        // null comes back. An empty path returns e itself.
        foreach ( var teil in pfad )
        {
            if ( e == null ) return null;
            e = e.Elements().FirstOrDefault( x => x.Name.LocalName == teil );
        }
        return e;
    }

    /// <summary>
    /// A null parent gives an empty sequence, so foreach loops over absent sections simply do
    /// nothing.
    /// </summary>
    private static IEnumerable<XElement> Alle( XElement? e, string name ) =>
        e?.Elements().Where( x => x.Name.LocalName == name ) ?? Array.Empty<XElement>();

    /// <summary>
    /// Missing elements become "" rather than null, which is why callers test Length instead of
    /// null.
    /// </summary>
    private static string T( XElement? e, params string[] pfad ) => K( e, pfad )?.Value.Trim() ?? "";

    /// <summary>
    /// NumberStyles.Number allows surrounding whitespace, a leading sign and a decimal point: "
    /// 12.50 " gives 12.50, while "" or "n/a" gives null.
    /// </summary>
    private static decimal? Z( XElement? e, params string[] pfad )
    {
        var t = T( e, pfad );
        return decimal.TryParse( t, NumberStyles.Number, Inv, out var v ) ? v : null;
    }

    // XML "yyyyMMdd" / "yyyy-MM-dd" (und mit Uhrzeit) — erste 10 Zeichen zählen.
    private static DateOnly? D( string text )
    {
        // Tries three forms in turn: eight digits without separators, the dashed ten-character
        // form, and a longer string whose first ten characters are the dashed date, so a timestamp
        // with a time part still yields its day. Anything else, including an empty string, gives
        // null.
        text = text.Trim();
        if ( DateOnly.TryParseExact( text, "yyyyMMdd", Inv, DateTimeStyles.None, out var a ) ) return a;
        if ( DateOnly.TryParseExact( text, "yyyy-MM-dd", Inv, DateTimeStyles.None, out var b ) ) return b;
        if ( text.Length >= 10 && DateOnly.TryParseExact( text[..10], "yyyy-MM-dd", Inv, DateTimeStyles.None, out var c ) ) return c;
        return null;
    }

    /// <summary>
    /// Maps common unit codes to short German labels; several codes share a label (four for "Stk",
    /// two for "Pak"), and an unknown code is passed through unchanged.
    /// </summary>
    private static string Einheit( string code ) => code switch
    {
        "H87" or "C62" or "XPP" or "EA" => "Stk",
        "HUR" => "Std",
        "MIN" => "Min",
        "DAY" => "Tag",
        "MTR" => "m",
        "MTK" => "m²",
        "MTQ" => "m³",
        "LTR" => "l",
        "KGM" => "kg",
        "GRM" => "g",
        "TNE" => "t",
        "LS" => "pauschal",
        "PR" => "Paar",
        "SET" => "Satz",
        "XPK" or "PA" => "Pak",
        "" => "",
        _ => code, // unbekannt → der Code selbst; nicht raten.
    };

    // Die getrimmten, nicht leeren Teile.
    private static List<string> Zeilen( params string[] teile ) =>
        teile.Select( t => t.Trim() ).Where( t => t != "" ).ToList();

    // ---- CII ------------------------------------------------------------------------

    private static GeleseneRechnung Cii( XElement w )
    {
        // The Format text is fixed for every CII document, regardless of which profile produced
        // it.
        var r = new GeleseneRechnung { Format = "ZUGFeRD / XRechnung (CII)" };
        var beleg = K( w, "ExchangedDocument" );
        r.Nummer = T( beleg, "ID" );
        r.Datum = D( T( beleg, "IssueDateTime", "DateTimeString" ) );
        var art = T( beleg, "TypeCode" );
        // Only type code 381 sets IstGutschrift; 389 gets a credit-note label in Art but leaves
        // the flag false.
        r.IstGutschrift = art == "381";
        r.Art = art switch
        {
            "381" => "Gutschrift",
            "384" => "Korrekturrechnung",
            "326" => "Teilrechnung",
            "389" => "Gutschrift (Selbstfakturierung)",
            "876" or "875" or "877" => "Abschlagsrechnung",
            _ => "Rechnung",
        };
        // Each IncludedNote with non-empty Content becomes one entry in Hinweise, in document
        // order.
        foreach ( var note in Alle( beleg, "IncludedNote" ) )
        { var t = T( note, "Content" ); if ( t.Length > 0 ) r.Hinweise.Add( t ); }

        var abwicklung = K( w, "SupplyChainTradeTransaction" );
        var vereinbarung = K( abwicklung, "ApplicableHeaderTradeAgreement" );
        var lieferung = K( abwicklung, "ApplicableHeaderTradeDelivery" );
        var abrechnung = K( abwicklung, "ApplicableHeaderTradeSettlement" );

        var verkaeufer = K( vereinbarung, "SellerTradeParty" );
        r.Verkaeufer = T( verkaeufer, "Name" );
        r.VerkaeuferAnschrift = Anschrift( K( verkaeufer, "PostalTradeAddress" ) );
        // schemeID "VA" fills the VAT ID and "FC" the tax number; other schemes are ignored, and a
        // later entry with the same scheme overwrites an earlier one.
        foreach ( var st in Alle( verkaeufer, "SpecifiedTaxRegistration" ) )
        {
            var id = K( st, "ID" );
            if ( id?.Attribute( "schemeID" )?.Value == "VA" ) r.VerkaeuferUstId = id.Value.Trim();
            else if ( id?.Attribute( "schemeID" )?.Value == "FC" ) r.VerkaeuferSteuernummer = id.Value.Trim();
        }
        var kontakt = K( verkaeufer, "DefinedTradeContact" );
        // Contact person, phone, e-mail and the seller's own URI are joined with " · ", and empty
        // parts are dropped, so no stray separators appear.
        r.VerkaeuferKontakt = string.Join( " · ", Zeilen(
            T( kontakt, "PersonName" ), T( kontakt, "TelephoneUniversalCommunication", "CompleteNumber" ),
            T( kontakt, "EmailURIUniversalCommunication", "URIID" ),
            T( verkaeufer, "URIUniversalCommunication", "URIID" ) ) );

        var kaeufer = K( vereinbarung, "BuyerTradeParty" );
        r.Kaeufer = T( kaeufer, "Name" );
        r.KaeuferAnschrift = Anschrift( K( kaeufer, "PostalTradeAddress" ) );
        r.Leitweg = T( vereinbarung, "BuyerReference" );
        r.Bestellnummer = T( vereinbarung, "BuyerOrderReferencedDocument", "IssuerAssignedID" );

        // The actual delivery date serves as fallback for both ends of the service period when
        // BillingSpecifiedPeriod is missing or lacks a date.
        var liefer = D( T( lieferung, "ActualDeliverySupplyChainEvent", "OccurrenceDateTime", "DateTimeString" ) );
        var ausfuehrung = K( abrechnung, "BillingSpecifiedPeriod" );
        r.LeistungVon = D( T( ausfuehrung, "StartDateTime", "DateTimeString" ) ) ?? liefer;
        r.LeistungBis = D( T( ausfuehrung, "EndDateTime", "DateTimeString" ) ) ?? liefer;
        var waehrung = T( abrechnung, "InvoiceCurrencyCode" );
        // An absent currency code defaults to EUR.
        r.Waehrung = waehrung.Length > 0 ? waehrung : "EUR";

        r.Verwendungszweck = T( abrechnung, "PaymentReference" );
        var zahlung = K( abrechnung, "SpecifiedTradeSettlementPaymentMeans" );
        r.Iban = T( zahlung, "PayeePartyCreditorFinancialAccount", "IBANID" );
        r.Kontoinhaber = T( zahlung, "PayeePartyCreditorFinancialAccount", "AccountName" );
        r.Bic = T( zahlung, "PayeeSpecifiedCreditorFinancialInstitution", "BICID" );
        var bedingung = K( abrechnung, "SpecifiedTradePaymentTerms" );
        r.Zahlungsbedingungen = T( bedingung, "Description" );
        r.Faellig = D( T( bedingung, "DueDateDateTime", "DateTimeString" ) );

        // One GeleseneSteuer per ApplicableTradeTax; missing rate, base or amount become 0 instead
        // of dropping the entry.
        foreach ( var st in Alle( abrechnung, "ApplicableTradeTax" ) )
            r.Steuern.Add( new GeleseneSteuer( Z( st, "RateApplicablePercent" ) ?? 0,
                Z( st, "BasisAmount" ) ?? 0, Z( st, "CalculatedAmount" ) ?? 0, T( st, "CategoryCode" ) ) );

        var summe = K( abrechnung, "SpecifiedTradeSettlementHeaderMonetarySummation" );
        // TaxBasisTotalAmount is preferred; the sum of line totals is only used when it is missing
        // or not a number.
        r.Netto = Z( summe, "TaxBasisTotalAmount" ) ?? Z( summe, "LineTotalAmount" );
        // TaxTotalAmount may occur more than once; the first one that parses as a number wins, and
        // if none does, Steuer stays null.
        r.Steuer = Alle( summe, "TaxTotalAmount" ).Select( x =>
            decimal.TryParse( x.Value.Trim(), NumberStyles.Number, Inv, out var v ) ? v : (decimal?) null
            ).FirstOrDefault( x => x.HasValue );
        r.Brutto = Z( summe, "GrandTotalAmount" );
        r.Vorausbezahlt = Z( summe, "TotalPrepaidAmount" );
        r.Zahlbetrag = Z( summe, "DuePayableAmount" );

        foreach ( var p in Alle( abwicklung, "IncludedSupplyChainTradeLineItem" ) )
        {
            var erzeugnis = K( p, "SpecifiedTradeProduct" );
            var menge = K( p, "SpecifiedLineTradeDelivery", "BilledQuantity" );
            var abrech = K( p, "SpecifiedLineTradeSettlement" );
            // Read into a nullable so a missing net price stays null instead of becoming 0.
            decimal? preis = Z( p, "SpecifiedLineTradeAgreement", "NetPriceProductTradePrice", "ChargeAmount" );
            var basis = Z( p, "SpecifiedLineTradeAgreement", "NetPriceProductTradePrice", "BasisQuantity" );
            // Der Preis gilt für die Basismenge — auf eine Einheit umrechnen.
            if ( preis.HasValue && basis is { } b && b > 0 && b != 1 ) preis = Math.Round( preis.Value / b, 4 );
            var bez = T( erzeugnis, "Name" );
            var zusatz = T( erzeugnis, "Description" );
            // The description is added on a new line only when it differs from the name; with no
            // name it stands alone.
            if ( zusatz.Length > 0 && zusatz != bez ) bez = bez == "" ? zusatz : bez + "\n" + zusatz;
            ( r.Zeilen ).Add( new GeleseneZeile(
                Nummer: T( erzeugnis, "SellerAssignedID" ) is { Length: > 0 } n ? n : T( erzeugnis, "GlobalID" ),
                Bezeichnung: bez,
                Menge: decimal.TryParse( menge?.Value.Trim(), NumberStyles.Number, Inv, out var m ) ? m : 0m,
                Einheit: Einheit( menge?.Attribute( "unitCode" )?.Value ?? "" ),
                Einzelpreis: preis,
                Betrag: Z( abrech, "SpecifiedTradeSettlementLineMonetarySummation", "LineTotalAmount" ) ?? 0m,
                Satz: Z( abrech, "ApplicableTradeTax", "RateApplicablePercent" ) ) );
        }
        return r;
    }

    // CII: LineOne/LineTwo/LineThree + Postleitzahl + Ort + Land.
    private static List<string> Anschrift( XElement? a )
    {
        var zeilen = new List<string>();
        // Each non-empty address line is kept in order; empty ones leave no blank rows.
        var strasse = T( a, "LineOne" ); if ( strasse.Length > 0 ) zeilen.Add( strasse );
        var z2 = T( a, "LineTwo" ); if ( z2.Length > 0 ) zeilen.Add( z2 );
        var z3 = T( a, "LineThree" ); if ( z3.Length > 0 ) zeilen.Add( z3 );
        // Postcode and city share a line; if one of them is missing, Trim removes the leftover
        // space, and if both are missing the line is left out.
        var ort = T( a, "PostcodeCode" ) + " " + T( a, "CityName" ); if ( ort.Trim().Length > 0 ) zeilen.Add( ort.Trim() );
        var land = T( a, "CountryID" );
        // The country code is added only when present and not "DE".
        if ( land.Length > 0 && land != "DE" ) zeilen.Add( T( a, "CountryID" ) );
        return zeilen;
    }

    // ---- UBL ------------------------------------------------------------------------

    private static GeleseneRechnung Ubl( XElement w )
    {
        // A CreditNote root is the only thing that makes the UBL result a credit note; the invoice
        // type code is not looked at.
        var gutschrift = w.Name.LocalName == "CreditNote";
        var r = new GeleseneRechnung { Format = "XRechnung (UBL)", IstGutschrift = gutschrift,
            Art = gutschrift ? "Gutschrift" : "Rechnung" };
        r.Nummer = T( w, "ID" );
        r.Datum = D( T( w, "IssueDate" ) );
        // The header DueDate is preferred; otherwise the due date of the first PaymentMeans is
        // used.
        r.Faellig = D( T( w, "DueDate" ) ) ?? D( T( w, "PaymentMeans", "PaymentDueDate" ) );
        // As in CII, an empty currency code defaults to EUR.
        r.Waehrung = T( w, "DocumentCurrencyCode" ); if ( r.Waehrung.Length == 0 ) r.Waehrung = "EUR";
        r.Leitweg = T( w, "BuyerReference" );
        r.Bestellnummer = T( w, "OrderReference", "ID" );
        foreach ( var n in Alle( w, "Note" ) ) { var t = n.Value.Trim(); if ( t.Length > 0 ) r.Hinweise.Add( t ); }

        var lieferung = K( w, "InvoicePeriod" );
        // Without a period start the actual delivery date is taken, and the end then falls back to
        // that same start, so a single delivery date fills both fields.
        r.LeistungVon = D( T( lieferung, "StartDate" ) ) ?? D( T( w, "Delivery", "ActualDeliveryDate" ) );
        r.LeistungBis = D( T( lieferung, "EndDate" ) ) ?? r.LeistungVon;

        var verk = K( w, "AccountingSupplierParty", "Party" );
        // The registered legal name takes precedence over the trading name PartyName.
        r.Verkaeufer = T( verk, "PartyLegalEntity", "RegistrationName" );
        if ( r.Verkaeufer.Length == 0 ) r.Verkaeufer = T( verk, "PartyName", "Name" );
        r.VerkaeuferAnschrift = UblAnschrift( K( verk, "PostalAddress" ) );
        foreach ( var st in Alle( verk, "PartyTaxScheme" ) )
        {
            var kennung = T( st, "CompanyID" );
            // Only TaxScheme "VAT" counts as the VAT ID; any other scheme, including an empty one,
            // is stored as the tax number, and a later entry overwrites an earlier one.
            if ( T( st, "TaxScheme", "ID" ) == "VAT" ) r.VerkaeuferUstId = kennung;
            else r.VerkaeuferSteuernummer = kennung;
        }
        var kontakt = K( verk, "Contact" );
        r.VerkaeuferKontakt = string.Join( " · ", Zeilen(
            T( kontakt, "Name" ), T( kontakt, "Telephone" ), T( kontakt, "ElectronicMail" ) ) );

        var kaeufer = K( w, "AccountingCustomerParty", "Party" );
        r.Kaeufer = T( kaeufer, "PartyLegalEntity", "RegistrationName" );
        if ( r.Kaeufer.Length == 0 ) r.Kaeufer = T( kaeufer, "PartyName", "Name" );
        r.KaeuferAnschrift = UblAnschrift( K( kaeufer, "PostalAddress" ) );

        // Only the first PaymentMeans is read for bank details and the payment reference.
        var zahlung = K( w, "PaymentMeans" );
        r.Iban = T( zahlung, "PayeeFinancialAccount", "ID" );
        r.Kontoinhaber = T( zahlung, "PayeeFinancialAccount", "Name" );
        r.Bic = T( zahlung, "PayeeFinancialAccount", "FinancialInstitutionBranch", "ID" );
        r.Verwendungszweck = T( zahlung, "PaymentID" );
        r.Zahlungsbedingungen = T( w, "PaymentTerms", "Note" );

        // Only the first TaxTotal is read, both for the total tax and for the per-rate subtotals.
        var steuer = K( w, "TaxTotal" );
        r.Steuer = Z( steuer, "TaxAmount" );
        foreach ( var st in Alle( steuer, "TaxSubtotal" ) )
            r.Steuern.Add( new GeleseneSteuer( Z( st, "TaxCategory", "Percent" ) ?? 0,
                Z( st, "TaxableAmount" ) ?? 0, Z( st, "TaxAmount" ) ?? 0, T( st, "TaxCategory", "ID" ) ) );

        var summe = K( w, "LegalMonetaryTotal" );
        // TaxExclusiveAmount is preferred, with LineExtensionAmount as the fallback, mirroring the
        // CII order.
        r.Netto = Z( summe, "TaxExclusiveAmount" ) ?? Z( summe, "LineExtensionAmount" );
        r.Brutto = Z( summe, "TaxInclusiveAmount" );
        r.Vorausbezahlt = Z( summe, "PrepaidAmount" );
        r.Zahlbetrag = Z( summe, "PayableAmount" );

        // Credit notes use CreditNoteLine and CreditedQuantity, invoices InvoiceLine and
        // InvoicedQuantity; lines of the other kind are not read.
        foreach ( var p in Alle( w, gutschrift ? "CreditNoteLine" : "InvoiceLine" ) )
        {
            var menge = K( p, gutschrift ? "CreditedQuantity" : "InvoicedQuantity" );
            var postenware = K( p, "Item" );
            var bez = T( postenware, "Name" );
            var zusatz = T( postenware, "Description" );
            if ( zusatz.Length > 0 && zusatz != bez ) bez = bez == "" ? zusatz : bez + "\n" + zusatz;
            decimal? preis = Z( p, "Price", "PriceAmount" );
            var basis = Z( p, "Price", "BaseQuantity" );
            // Der Preis gilt für die Basismenge — auf eine Einheit umrechnen.
            if ( preis.HasValue && basis is { } b && b > 0 && b != 1 ) preis = Math.Round( preis.Value / b, 4 );
            ( r.Zeilen ).Add( new GeleseneZeile(
                Nummer: T( postenware, "SellersItemIdentification", "ID" ),
                Bezeichnung: bez,
                Menge: decimal.TryParse( menge?.Value.Trim(), NumberStyles.Number, Inv, out var m ) ? m : 0m,
                Einheit: Einheit( menge?.Attribute( "unitCode" )?.Value ?? "" ),
                Einzelpreis: preis,
                Betrag: Z( p, "LineExtensionAmount" ) ?? 0m,
                Satz: Z( postenware, "ClassifiedTaxCategory", "Percent" ) ) );
        }
        return r;
    }

    /// <summary>
    /// Builds the address lines from a UBL PostalAddress in the same layout as Anschrift does for
    /// CII, so both formats give comparable lists.
    /// </summary>
    private static List<string> UblAnschrift( XElement? a )
    {
        var zeilen = new List<string>();
        var strasse = T( a, "StreetName" ); if ( strasse.Length > 0 ) zeilen.Add( strasse );
        if ( T( a, "AdditionalStreetName" ) is { Length: > 0 } z ) zeilen.Add( z );
        // Only the first AddressLine is read; further ones are ignored.
        if ( T( a, "AddressLine", "Line" ) is { Length: > 0 } z2 ) zeilen.Add( z2 );
        var ort = T( a, "PostalZone" ) + " " + T( a, "CityName" ); if ( ort.Trim().Length > 0 ) zeilen.Add( ort.Trim() );
        var land = T( a, "Country", "IdentificationCode" );
        // As in CII, a German country code is left out and any other non-empty code is added.
        if ( land.Length > 0 && land != "DE" ) zeilen.Add( T( a, "Country", "IdentificationCode" ) );
        return zeilen;
    }

    // ---- Kurzfassung ------------------------------------------------------------------
    // Art, Nummer und Verkäufer in einer Zeile.
    public static string Kurz( GeleseneRechnung r ) =>
        new StringBuilder().Append( r.Art ).Append( ' ' ).Append( r.Nummer )
                           .Append( " von " ).Append( r.Verkaeufer ).ToString();
}
