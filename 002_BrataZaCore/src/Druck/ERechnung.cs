/*
 * Turns a document (Beleg) with its seller, customer and settings into a UN/CEFACT Cross Industry
 * Invoice XML for the ZUGFeRD or XRechnung profile, returned as UTF-8 bytes. Pruefen collects
 * user-facing German hints about missing data. Rechnen converts the positions into discount-free
 * lines grouped by tax rate, reconciled against BelegDienst.Berechnen. Erstellen calls Rechnen and
 * assembles the document context, header, line items, agreement, delivery and settlement in the
 * order the CII schema sequences expect. The only shared state is the four read-only namespaces,
 * and Erstellen never calls Pruefen, so a caller that wants the hints must run it separately.
 */
using System.Globalization;
using System.IO;
using System.Text;
using System.Xml;
using System.Xml.Linq;
using BrataZa.Core.Dienste;
using BrataZa.Core.Modelle;

namespace BrataZa.Core.Druck;

/// <summary>
/// Erzeugt die maschinenlesbare E-Rechnung (ZUGFeRD / XRechnung) nach EN 16931 im
/// UN-CEFACT-Format CII. Ohne einen weiteren Rechner zu prüfen – das XML entsteht direkt
/// aus denselben Rechenregeln wie Vorschau, PDF und GoBD-Prüfung.
/// </summary>
public static class ERechnung
{
    /// <summary>Die gewünschte E-Rechnung.</summary>
    public enum Profil
    {
        /// <summary>Hybride Rechnung: PDF + eingebettetes CII-XML. Empfänger sind Unternehmen.</summary>
        Zugferd,
        /// <summary>Reine EN-16931-Rechnung für Behörden.</summary>
        XRechnung,
    }

    /// <summary>
    /// Written into GuidelineSpecifiedDocumentContextParameter by Erstellen. ZUGFeRD carries the
    /// bare EN 16931 identifier, while XRechnung carries the extended CIUS identifier for XRechnung
    /// 3.0.
    /// </summary>
    public const string ZugferdKennung = "urn:cen.eu:en16931:2017";
    public const string XRechnungKennung = "urn:cen.eu:en16931:2017#compliant#urn:xeinkauf.de:kosit:xrechnung_3.0";

    /// <summary>
    /// Namespaces of the CII root (rsm), reusable aggregates (ram), unqualified data types (udt)
    /// and qualified data types (qdt). Erstellen declares each of them with its prefix on the root
    /// element.
    /// </summary>
    private static readonly XNamespace Rsm = "urn:un:unece:uncefact:data:standard:CrossIndustryInvoice:100";
    private static readonly XNamespace Ram = "urn:un:unece:uncefact:data:standard:ReusableAggregateBusinessInformationEntity:100";
    private static readonly XNamespace Udt = "urn:un:unece:uncefact:data:standard:UnqualifiedDataType:100";
    private static readonly XNamespace Qdt = "urn:un:unece:uncefact:data:standard:QualifiedDataType:100";

    /// <summary>Was die E-Rechnung verlangt, ohne in ihr neu aufzutauchen.</summary>
    public static List<string> Pruefen(Beleg b, Firma f, Kunde? k, Profil profil)
    {
        // An empty list means nothing was found missing. The messages are German texts meant to be
        // shown to the user as they stand.
        var hinweise = new List<string>();
        // Drafts and non-invoice documents are only reported here, not rejected. Erstellen would
        // still build XML for them.
        if (!b.IstRechnungsart || b.Status == Belegstatus.Entwurf)
            hinweise.Add("Nur festgeschriebene Rechnungen können als E-Rechnung ausgegeben werden.");

        // An empty string counts as missing. Whitespace-only values pass this test.
        if (f.Strasse == "" || f.Plz == "" || f.Ort == "")
            hinweise.Add("In den Einstellungen fehlt Ihre vollständige Anschrift.");
        // One of the two tax identifiers is enough here. Verkaeufer writes whichever ones are
        // present.
        if (f.UstIdNr == "" && f.Steuernummer == "")
            hinweise.Add("In den Einstellungen fehlen Steuernummer oder USt-IdNr.");

        // For these two cases Kategorie yields "K" or "AE", and both parties need a VAT ID.
        if (b.Steuerfall is Steuerfall.EuLieferung or Steuerfall.EuLeistung)
        {
            if (f.UstIdNr == "") hinweise.Add("Für EU-Rechnungen wird Ihre USt-IdNr benötigt.");
            if (b.KundeUstIdNr == "") hinweise.Add("Für EU-Rechnungen wird die USt-IdNr des Kunden benötigt.");
        }

        // The XRechnung-only requirements. The ZUGFeRD profile skips everything in this block.
        if (profil == Profil.XRechnung)
        {
            // With no customer, the customer-side checks are skipped. Only the missing customer is
            // reported.
            if (k == null)
                hinweise.Add("Eine XRechnung braucht einen Kunden.");
            else
            {
                // Only reported. Erstellen falls back to the customer number as BuyerReference
                // when the Leitweg-ID is empty.
                if (k.LeitwegId == "")
                    hinweise.Add("Beim Kunden fehlt die Leitweg-ID (steht in der Bestellung der Behörde).");
                if (k.RechnungsEmail == "")
                    hinweise.Add("Beim Kunden fehlt die E-Mail-Adresse.");
                if (k.Plz == "" || k.Ort == "")
                    hinweise.Add("Beim Kunden fehlen PLZ oder Ort.");
            }
            // Seller phone and email end up in DefinedTradeContact, written by Verkaeufer.
            if (f.Telefon == "")
                hinweise.Add("In den Einstellungen fehlt Ihre Telefonnummer (Pflicht in der XRechnung).");
            if (f.Email == "")
                hinweise.Add("In den Einstellungen fehlt Ihre E-Mail-Adresse (Pflicht in der XRechnung).");
            // Ueberweisung and Vorauskasse end up as SEPA transfer ("58") in Zahlungsmittel, which shows
            // the seller's IBAN.
            if ((b.Zahlungsart == Zahlungsart.Ueberweisung || b.Zahlungsart == Zahlungsart.Vorauskasse) && f.Iban == "")
                hinweise.Add("In den Einstellungen fehlt Ihre IBAN.");
        }
        // Messages appear in the order the checks run.
        return hinweise;
    }

    /// <summary>Umsatzsteuer-Kategorie je Steuerfall und Satz.</summary>
    public static string Kategorie(Steuerfall s, decimal satz) => s switch
    {
        Steuerfall.Kleinunternehmer => "E", // Steuerbefreiung nach § 19 UStG
        Steuerfall.EuLieferung => "K",      // innergemeinschaftliche Lieferung
        Steuerfall.EuLeistung => "AE",      // Reverse Charge
        Steuerfall.Drittland => "G",        // Ausfuhr
        _ => satz == 0 ? "Z" : "S",         // null Prozent sonst steuerlos statt steuerfrei
    };

    /// <summary>
    /// Free-text exemption reason written as ExemptionReason in the header tax breakdown. "S" and
    /// "Z" return null, so no reason element is written for them.
    /// </summary>
    private static string? Befreiungsgrund(string kategorie) => kategorie switch
    {
        "E" => "Kein Ausweis von Umsatzsteuer, da Kleinunternehmer gemäß § 19 UStG",
        "K" => "Steuerfreie innergemeinschaftliche Lieferung gemäß § 4 Nr. 1b UStG",
        "AE" => "Steuerschuldnerschaft des Leistungsempfängers (Reverse Charge)",
        "G" => "Steuerfreie Ausfuhrlieferung gemäß § 4 Nr. 1a UStG",
        _ => null,
    };

    /// <summary>
    /// Code written as ExemptionReasonCode. Category "E" has a reason text from Befreiungsgrund but
    /// no code here, so only the text is written for it.
    /// </summary>
    private static string? Befreiungscode(string kategorie) => kategorie switch
    {
        "K" => "VATEX-EU-IC",
        "AE" => "VATEX-EU-AE",
        "G" => "VATEX-EU-G",
        _ => null,
    };

    /// <summary>
    /// Die Positionen so, wie sie in der E-Rechnung erscheinen: rabattfrei, weil die EN 16931
    /// Einzelpreis und Zeilensumme trennt. Je Steuersatz ein Nachlass. Ihre Summen entsprechen
    /// damit denen von Vorschau, PDF und GoBD-CSV.
    /// </summary>
    public static (List<Zeile> Zeilen, List<Steuer> Steuer) Rechnen(Beleg b)
    {
        // A Stornorechnung flips every quantity and amount to negative. All sums built below
        // inherit this sign.
        var vorzeichen = b.Art == Belegart.Stornorechnung ? -1m : 1m;
        // The reference totals per rate. Every group below must find its rate there.
        var vgl = BelegDienst.Berechnen(b); // die Wahrheit der ganzen Anwendung
        var zeilen = new List<Zeile>();
        var steuer = new List<Steuer>();

        // Text positions carry no amounts and are dropped. Ordering by Nr before grouping makes
        // the last element of each group its highest position number.
        foreach (var gruppe in b.Positionen.Where(p => p.Typ != Positionstyp.Text)
                                           .OrderBy(p => p.Nr)
                                           .GroupBy(p => BelegDienst.WirksamerSatz(b, p)))
        {
            var satz = gruppe.Key;
            var kat = Kategorie(b.Steuerfall, satz);
            // Single throws when the reference calculation has no entry, or more than one, for
            // this rate.
            var sz = vgl.Steuer.Single(s => s.Satz == satz);
            // The reference net for this rate, signed. It becomes the tax basis of the group, and
            // the lines plus any allowance must reconcile to it.
            var bisZeilensumme = sz.Netto * vorzeichen;

            var roh = new List<Zeile>();
            foreach (var p in gruppe)
            {
                // The quantity is signed as well, so a cancellation shows negative quantities with
                // positive unit prices.
                var menge = p.Menge * vorzeichen;
                decimal nettobetrag, nettopreis;
                decimal? bruttopreis = null;
                if (b.Bruttopreise)
                {
                    // Gross-price documents: the net amount is backed out of the gross line total
                    // and rounded to cents. For example, 119.00 at 19 % gives 119 / 1.19 = 100.00;
                    // with quantity 3 the net unit price is 33.3333 (four places). Zero quantity
                    // gives a price of 0 instead of dividing by zero.
                    nettobetrag = Math.Round(p.Gesamt * vorzeichen / (1 + satz / 100m), 2, MidpointRounding.AwayFromZero);
                    nettopreis = menge == 0 ? 0 : Math.Round(nettobetrag / menge, 4, MidpointRounding.AwayFromZero);
                }
                else
                {
                    // Net-price documents: the line total is taken as is. The unit price has the
                    // line discount applied, so 50.00 with 10 % gives 45.0000.
                    nettobetrag = p.Gesamt * vorzeichen;
                    nettopreis = Math.Round(p.Einzelpreis * (1 - p.Rabatt / 100m), 4, MidpointRounding.AwayFromZero);
                    // Only set for net prices with a line discount. Position then writes a gross
                    // price of 50.00 with a 5.00 allowance for the example above.
                    if (p.Rabatt != 0) bruttopreis = p.Einzelpreis; // der Listenpreis vor Abzug
                }
                roh.Add(new Zeile(p, menge, nettopreis, bruttopreis, nettobetrag, kat, satz));
            }

            // Der Gesamtrabatt wird Position für Position gerundet, die EN 16931 verlangt aber
            // Zeilen, die sich auf die Zeilensumme addieren. Die verbleibende Rundungsdifferenz
            // landet auf der letzten Position – einzige Abweichung gegenüber Vorschau und PDF.
            var summe = roh.Sum(z => z.Nettobetrag);
            // A positive difference means the lines sum to more than the reference net for this
            // rate. With a document discount (b.Rabatt) this difference is kept as a header
            // allowance.
            var nachlass = summe - bisZeilensumme;
            // Without a document discount any difference is only rounding. For example, reference
            // 99.99 and lines summing to 100.00 give 0.01, so a last line of 40.00 becomes 39.99
            // and its unit price is recomputed from the new amount.
            if (b.Rabatt == 0 && nachlass != 0 && roh.Count > 0)
            {
                var z = roh[^1];
                var neuerNetto = z.Nettobetrag - nachlass;
                roh[^1] = z with
                {
                    Nettobetrag = neuerNetto,
                    Nettopreis = z.Menge == 0 ? 0 : Math.Round(neuerNetto / z.Menge, 4, MidpointRounding.AwayFromZero),
                };
                // After the adjustment the lines match the reference exactly, so no allowance is
                // written for this rate.
                summe = bisZeilensumme;
                nachlass = 0;
            }

            // Groups are appended one rate after another, which breaks the position order until
            // the sort below.
            zeilen.AddRange(roh);
            // Zeilensumme is the sum of the lines, Basis the reference net and Betrag the
            // reference tax, all signed. Erstellen reads these values without recomputing them.
            steuer.Add(new Steuer(kat, satz, summe, nachlass, bisZeilensumme, sz.Steuer * vorzeichen));
        }

        // Restores position order across rate groups. For example, Nr 1 and 3 at 19 % and Nr 2 at
        // 7 % come out of the loop as 1, 3, 2 and are sorted back to 1, 2, 3.
        zeilen.Sort((x, y) => x.Position.Nr.CompareTo(y.Position.Nr));
        return (zeilen, steuer);
    }

    /// <param name="bezug">Die stornierte Rechnung, auf die eine Stornorechnung verweist.</param>
    public static byte[] Erstellen(Beleg b, Firma f, Einstellungen e, Kunde? k, Profil profil = Profil.Zugferd,
        Beleg? bezug = null)
    {
        // The lines and tax groups drive both the line items and the header totals below.
        var (zeilen, steuer) = Rechnen(b);
        var storno = b.Art == Belegart.Stornorechnung;
        var vorzeichen = storno ? -1m : 1m;
        // The grand total is taken from the reference calculation, not rebuilt from the sums
        // below. In the next statement the pattern binds before &&. Bar or EcKarte outside
        // a cancellation count as fully prepaid, which makes DuePayableAmount 0.
        var brutto = BelegDienst.Berechnen(b).Brutto * vorzeichen;

        // Diese Zahlungsarten gelten als bereits beglichen
        var vorausbezahlt = b.Zahlungsart is Zahlungsart.Bar or Zahlungsart.EcKarte && !storno ? brutto : 0m;

        // Built in the element order the schema expects. The XRechnung business-process parameter
        // therefore precedes the guideline parameter.
        var context = new XElement(Rsm + "ExchangedDocumentContext");
        if (profil == Profil.XRechnung)
            context.Add(new XElement(Ram + "BusinessProcessSpecifiedDocumentContextParameter",
                new XElement(Ram + "ID", "urn:fdc:peppol.eu:2017:poacc:billing:01:1.0")));
        context.Add(new XElement(Ram + "GuidelineSpecifiedDocumentContextParameter",
            new XElement(Ram + "ID", profil == Profil.XRechnung ? XRechnungKennung : ZugferdKennung)));

        // Type code 381 marks a credit note (used for the cancellation) and 380 a commercial
        // invoice.
        var dokument = new XElement(Rsm + "ExchangedDocument",
            new XElement(Ram + "ID", b.Nummer),
            new XElement(Ram + "TypeCode", storno ? "381" : "380"),
            new XElement(Ram + "IssueDateTime", Datum(b.Datum)));
        // Betreff and Kopftext each become a note only when they contain non-whitespace, and they
        // are trimmed.
        foreach (var text in new[] { b.Betreff, b.Kopftext }.Where(t => !string.IsNullOrWhiteSpace(t)))
            dokument.Add(new XElement(Ram + "IncludedNote", new XElement(Ram + "Content", text.Trim())));
        // The seller's legal details always follow as a note with subject code REG.
        dokument.Add(new XElement(Ram + "IncludedNote",
            new XElement(Ram + "Content", Rechtliches(f)),
            new XElement(Ram + "SubjectCode", "REG")));

        // Line items go into the transaction first. The header agreement, delivery and settlement
        // are added after them, in that order.
        var trade = new XElement(Rsm + "SupplyChainTradeTransaction");
        foreach (var z in zeilen)
            trade.Add(Position(z));

        var vereinbarung = new XElement(Ram + "ApplicableHeaderTradeAgreement");
        // Buyer reference, in this order: the customer's Leitweg-ID, then for XRechnung the
        // customer number, otherwise none. An empty result writes no BuyerReference element.
        var leitweg = k?.LeitwegId is { Length: > 0 } lw ? lw : profil == Profil.XRechnung ? b.Kundennummer : "";
        if (leitweg != "")
            vereinbarung.Add(new XElement(Ram + "BuyerReference", leitweg));
        // Seller before buyer, as the agreement's sequence requires.
        vereinbarung.Add(Verkaeufer(f), Kaeufer(b, k));
        trade.Add(vereinbarung);

        // The delivery block is always written because it carries the mandatory delivery date.
        var lieferung = new XElement(Ram + "ApplicableHeaderTradeDelivery");
        // A ship-to party appears for EU deliveries or when a delivery address is filled in. Its
        // name is the first non-empty line of that address, falling back to the customer name.
        if (b.Steuerfall == Steuerfall.EuLieferung || b.Lieferanschrift != "")
            lieferung.Add(new XElement(Ram + "ShipToTradeParty",
                new XElement(Ram + "Name", Erste(b.Lieferanschrift) ?? b.Kundenname),
                new XElement(Ram + "PostalTradeAddress",
                    new XElement(Ram + "CountryID",
                        Land(k?.AbweichendeLieferadresse == true && k.LieferLand != "" ? k.LieferLand : k?.Land)))));
        // Das Liefer-/Leistungsdatum ist in der EN 16931 Pflicht (BT-72)
        lieferung.Add(new XElement(Ram + "ActualDeliverySupplyChainEvent",
            new XElement(Ram + "OccurrenceDateTime", Datum(b.LeistungBis ?? b.LeistungVon ?? b.Datum))));
        // Delivery date falls back from LeistungBis to LeistungVon to the document date.
        trade.Add(lieferung);

        // Settlement children are added in schema order: creditor reference, payment reference,
        // currency, payment means, tax breakdown, period, allowances, terms, totals and referenced
        // invoice.
        var abrechnung = new XElement(Ram + "ApplicableHeaderTradeSettlement");
        // The creditor identifier is only meaningful for direct debit. Spaces are stripped from
        // it.
        if (b.Zahlungsart == Zahlungsart.Lastschrift && f.GlaeubigerId != "")
            abrechnung.Add(new XElement(Ram + "CreditorReferenceID", f.GlaeubigerId.Replace(" ", "")));
        // The invoice number doubles as the remittance reference.
        abrechnung.Add(new XElement(Ram + "PaymentReference", b.Nummer));
        abrechnung.Add(new XElement(Ram + "InvoiceCurrencyCode", "EUR"));
        // Zahlungsmittel adds the payment means block and the bank accounts that match it.
        abrechnung.Add(Zahlungsmittel(b, f, k));
        // One tax breakdown per rate group, using the reference tax and basis from Rechnen.
        foreach (var s in steuer)
        {
            var basis = new XElement(Ram + "ApplicableTradeTax",
                new XElement(Ram + "CalculatedAmount", Betrag(s.Betrag)),
                new XElement(Ram + "TypeCode", "VAT"));
            // Exemption reason and code are inserted at their schema positions, and only for
            // categories that define them.
            if (Befreiungsgrund(s.Kategorie) is { } befreiungsgrund)
                basis.Add(new XElement(Ram + "ExemptionReason", befreiungsgrund));
            basis.Add(new XElement(Ram + "BasisAmount", Betrag(s.Basis)),
                new XElement(Ram + "CategoryCode", s.Kategorie));
            if (Befreiungscode(s.Kategorie) is { } befreiungscode)
                basis.Add(new XElement(Ram + "ExemptionReasonCode", befreiungscode));
            basis.Add(new XElement(Ram + "RateApplicablePercent", Zahl(s.Satz)));
            abrechnung.Add(basis);
        }
        // A billing period is written when either service date exists. With only LeistungVon, it
        // serves as both start and end.
        if (b.LeistungVon is not null || b.LeistungBis is not null)
        {
            var zr = new XElement(Ram + "BillingSpecifiedPeriod");
            if (b.LeistungVon is { } zrVon) zr.Add(new XElement(Ram + "StartDateTime", Datum(zrVon)));
            // The null-forgiving access is reached only when LeistungBis is null, and then the
            // enclosing condition guarantees LeistungVon has a value.
            zr.Add(new XElement(Ram + "EndDateTime", Datum(b.LeistungBis ?? b.LeistungVon!.Value)));
            abrechnung.Add(zr);
        }
        // One document-level allowance per rate with a remaining Nachlass, reason code 95
        // (discount). For example, lines of 200.00 against a reference net of 180.00 give basis
        // 200.00, amount 20.00 and the document's Rabatt as the percentage.
        foreach (var s in steuer.Where(s => s.Nachlass != 0))
            abrechnung.Add(new XElement(Ram + "SpecifiedTradeAllowanceCharge",
                new XElement(Ram + "ChargeIndicator", new XElement(Udt + "Indicator", "false")),
                new XElement(Ram + "CalculationPercent", Zahl(b.Rabatt)),
                new XElement(Ram + "BasisAmount", Betrag(s.Zeilensumme)),
                new XElement(Ram + "ActualAmount", Betrag(s.Nachlass)),
                new XElement(Ram + "ReasonCode", "95"),
                new XElement(Ram + "Reason", "Rabatt"),
                new XElement(Ram + "CategoryTradeTax",
                    new XElement(Ram + "TypeCode", "VAT"),
                    new XElement(Ram + "CategoryCode", s.Kategorie),
                    new XElement(Ram + "RateApplicablePercent", Zahl(s.Satz)))));
        // A cancellation carries only a refund note, with no due date or mandate. The cancelled
        // invoice number is added when a reference document is passed.
        if (storno)
            abrechnung.Add(new XElement(Ram + "SpecifiedTradePaymentTerms", new XElement(Ram + "Description",
                $"Gutschrift durch Storno" + (bezug != null ? $" der Rechnung {bezug.Nummer}" : "") +
                ". Ein bereits gezahlter Betrag wird erstattet.")));
        else
        {
            // Regular invoices: the text comes from Zahlungsbedingung and may include the
            // structured Skonto line.
            var zahlung = new XElement(Ram + "SpecifiedTradePaymentTerms",
                new XElement(Ram + "Description", Zahlungsbedingung(b, f, e, k)));
            // Cash and card payments get no due date. Direct debit is due after the configured
            // debit days, everything else after the document's payment term.
            if (b.Zahlungsart is not (Zahlungsart.Bar or Zahlungsart.EcKarte))
                zahlung.Add(new XElement(Ram + "DueDateDateTime", Datum(b.Zahlungsart == Zahlungsart.Lastschrift
                    ? b.Datum.AddDays(e.LastschriftTage) : b.Datum.AddDays(b.ZahlungszielTage))));
            // The mandate reference is written only for direct debit and only when the customer
            // has one.
            if (b.Zahlungsart == Zahlungsart.Lastschrift && k?.Mandatsreferenz is { Length: > 0 } m)
                zahlung.Add(new XElement(Ram + "DirectDebitMandateID", m));
            abrechnung.Add(zahlung);
        }

        // The line total and allowances come from Rechnen. TaxBasisTotalAmount therefore equals
        // the sum of the group bases, such as 200.00 − 20.00 = 180.00.
        var netto = zeilen.Sum(z => z.Nettobetrag);
        var nachlaesse = steuer.Sum(s => s.Nachlass);
        // Charges are always zero. If the reference calculation gives tax 34.20 and gross 214.20
        // for a cash sale, prepaid is 214.20 and due is 0.00.
        abrechnung.Add(new XElement(Ram + "SpecifiedTradeSettlementHeaderMonetarySummation",
            new XElement(Ram + "LineTotalAmount", Betrag(netto)),
            new XElement(Ram + "ChargeTotalAmount", Betrag(0)),
            new XElement(Ram + "AllowanceTotalAmount", Betrag(nachlaesse)),
            new XElement(Ram + "TaxBasisTotalAmount", Betrag(netto - nachlaesse)),
            new XElement(Ram + "TaxTotalAmount", new XAttribute("currencyID", "EUR"), Betrag(steuer.Sum(s => s.Betrag))),
            new XElement(Ram + "GrandTotalAmount", Betrag(brutto)),
            new XElement(Ram + "TotalPrepaidAmount", Betrag(vorausbezahlt)),
            new XElement(Ram + "DuePayableAmount", Betrag(brutto - vorausbezahlt))));
        // The cancelled invoice is referenced by number and date, using the qdt date type in
        // format 102 (yyyyMMdd).
        if (storno && bezug != null)
            abrechnung.Add(new XElement(Ram + "InvoiceReferencedDocument",
                new XElement(Ram + "IssuerAssignedID", bezug.Nummer),
                new XElement(Ram + "FormattedIssueDateTime",
                    new XElement(Qdt + "DateTimeString", new XAttribute("format", "102"),
                        bezug.Datum.ToString("yyyyMMdd", CultureInfo.InvariantCulture)))));
        // Settlement closes the transaction, after the line items, agreement and delivery.
        trade.Add(abrechnung);

        // Namespace prefixes are declared on the root so the output uses rsm, ram, udt and qdt
        // instead of generated prefixes.
        var rechnung = new XDocument(new XDeclaration("1.0", "UTF-8", null),
            new XElement(Rsm + "CrossIndustryInvoice",
                new XAttribute(XNamespace.Xmlns + "rsm", Rsm),
                new XAttribute(XNamespace.Xmlns + "ram", Ram),
                new XAttribute(XNamespace.Xmlns + "udt", Udt),
                new XAttribute(XNamespace.Xmlns + "qdt", Qdt),
                context, dokument, trade));

        // UTF8Encoding(false) writes no byte-order mark. The writer is disposed in its own block
        // so all content is flushed before ToArray reads the stream.
        using var speicher = new MemoryStream();
        using (var w = XmlWriter.Create(speicher, new XmlWriterSettings { Encoding = new UTF8Encoding(false), Indent = true }))
            rechnung.Save(w);
        return speicher.ToArray();
    }

    /// <summary>
    /// Builds one line item from a Zeile in the order line document, product, agreement, delivery
    /// and settlement. The amounts arrive already signed and rounded from Rechnen.
    /// </summary>
    private static XElement Position(Zeile z)
    {
        // Identification and texts come from the original position, while prices, amounts and tax
        // come from the Zeile.
        var p = z.Position;
        var produkt = new XElement(Ram + "SpecifiedTradeProduct");
        if (p.Artikelnummer != "")
            produkt.Add(new XElement(Ram + "SellerAssignedID", p.Artikelnummer));
        // A blank designation is replaced by "Position", because the product name element is
        // always written.
        produkt.Add(new XElement(Ram + "Name", p.Bezeichnung.Trim() == "" ? "Position" : p.Bezeichnung.Trim()));
        if (p.Beschreibung.Trim() != "")
            produkt.Add(new XElement(Ram + "Description", p.Beschreibung.Trim()));

        var preise = new XElement(Ram + "SpecifiedLineTradeAgreement");
        // The gross price and its allowance are written only when Rechnen set a list price. The
        // allowance is list price minus net price, for example 50.00 − 45.00 = 5.00.
        if (z.Bruttopreis is { } brutto)
            preise.Add(new XElement(Ram + "GrossPriceProductTradePrice",
                new XElement(Ram + "ChargeAmount", Preis(brutto)),
                new XElement(Ram + "AppliedTradeAllowanceCharge",
                    new XElement(Ram + "ChargeIndicator", new XElement(Udt + "Indicator", "false")),
                    new XElement(Ram + "ActualAmount", Preis(brutto - z.Nettopreis)))));
        // The net price is always present. Preis prints between two and four decimals, so 33.3333
        // stays as is and 45.0000 becomes 45.00.
        preise.Add(new XElement(Ram + "NetPriceProductTradePrice",
            new XElement(Ram + "ChargeAmount", Preis(z.Nettopreis))));

        // Category and rate repeat the group values from Rechnen, so each line matches a header
        // tax breakdown.
        var steuerart = new XElement(Ram + "ApplicableTradeTax",
            new XElement(Ram + "TypeCode", "VAT"),
            new XElement(Ram + "CategoryCode", z.Kategorie),
            new XElement(Ram + "RateApplicablePercent", Zahl(z.Satz)));

        // LineID is the position number, so the numbering keeps any gaps left by text positions.
        return new XElement(Ram + "IncludedSupplyChainTradeLineItem",
            new XElement(Ram + "AssociatedDocumentLineDocument",
                new XElement(Ram + "LineID", p.Nr.ToString(CultureInfo.InvariantCulture))),
            produkt,
            preise,
            new XElement(Ram + "SpecifiedLineTradeDelivery",
                new XElement(Ram + "BilledQuantity", new XAttribute("unitCode", Einheit(p.Einheit)), Zahl(z.Menge))),
            new XElement(Ram + "SpecifiedLineTradeSettlement",
                steuerart,
                new XElement(Ram + "SpecifiedTradeSettlementLineMonetarySummation",
                    new XElement(Ram + "LineTotalAmount", Betrag(z.Nettobetrag)))));
    }

    /// <summary>
    /// Seller party built in schema order: ID, name, contact, address, electronic address and tax
    /// registrations.
    /// </summary>
    private static XElement Verkaeufer(Firma f)
    {
        // The ID element is added only when there is no VAT ID but a tax number exists.
        var u = new XElement(Ram + "SellerTradeParty");
        // Die EN 16931 kennt unter BT-32 nur die USt-IdNr; die Steuernummer ist Deutschland-Verwaltung.
        if (f.UstIdNr.Trim() == "" && f.Steuernummer.Trim() != "")
            u.Add(new XElement(Ram + "ID", f.Steuernummer.Trim()));
        // The company name is written as is, with no check for an empty value.
        u.Add(new XElement(Ram + "Name", f.Name));
        // The contact name falls back to the company name when no owner is set.
        var kontakt = new XElement(Ram + "DefinedTradeContact",
            new XElement(Ram + "PersonName", f.Inhaber != "" ? f.Inhaber : f.Name));
        if (f.Telefon != "")
            kontakt.Add(new XElement(Ram + "TelephoneUniversalCommunication", new XElement(Ram + "CompleteNumber", f.Telefon)));
        if (f.Email != "")
            kontakt.Add(new XElement(Ram + "EmailURIUniversalCommunication", new XElement(Ram + "URIID", f.Email)));
        u.Add(kontakt);
        u.Add(Adresse(f.Plz, f.Strasse, "", f.Ort, f.Land));
        // The email is written a second time as the seller's electronic address, with scheme EM.
        if (f.Email != "")
            u.Add(new XElement(Ram + "URIUniversalCommunication", new XElement(Ram + "URIID", new XAttribute("schemeID", "EM"), f.Email)));
        // BT-32: die Steuernummer als nationale Steuer-ID (FC), die USt-IdNr nach ISO 6523 (VA)
        if (f.Steuernummer != "")
            u.Add(new XElement(Ram + "SpecifiedTaxRegistration",
                new XElement(Ram + "ID", new XAttribute("schemeID", "FC"), f.Steuernummer)));
        // Both registrations can appear together. Only the VAT ID has its spaces removed.
        if (f.UstIdNr != "")
            u.Add(new XElement(Ram + "SpecifiedTaxRegistration",
                new XElement(Ram + "ID", new XAttribute("schemeID", "VA"), f.UstIdNr.Replace(" ", ""))));
        // Verkaeufer reads only Firma and never depends on the customer or the document.
        return u;
    }

    /// <summary>
    /// Buyer party: the number and name come from the document, while contact, address and email
    /// come from the customer record when one is passed.
    /// </summary>
    private static XElement Kaeufer(Beleg b, Kunde? k)
    {
        // Kaeufer is added to the agreement right after the seller party.
        var u = new XElement(Ram + "BuyerTradeParty");
        // The customer number becomes the buyer ID only when it is non-empty.
        if (b.Kundennummer != "")
            u.Add(new XElement(Ram + "ID", b.Kundennummer));
        // An empty customer name is written as "Barverkauf".
        u.Add(new XElement(Ram + "Name", b.Kundenname != "" ? b.Kundenname : "Barverkauf"));
        // Without a customer record the address shrinks to country DE.
        if (k != null)
        {
            // A contact person is added only for a company customer that also has a surname. The
            // trim removes the gap when the first name is empty.
            if (k.Firma != "" && k.Nachname != "")
                u.Add(new XElement(Ram + "DefinedTradeContact",
                    new XElement(Ram + "PersonName", $"{k.Vorname} {k.Nachname}".Trim())));
            u.Add(Adresse(k.Plz, k.Strasse, k.Zusatz, k.Ort, k.Land));
            if (k.RechnungsEmail != "")
                u.Add(new XElement(Ram + "URIUniversalCommunication",
                    new XElement(Ram + "URIID", new XAttribute("schemeID", "EM"), k.RechnungsEmail)));
        }
        else
            u.Add(new XElement(Ram + "PostalTradeAddress", new XElement(Ram + "CountryID", "DE")));
        // The buyer's VAT ID comes from the document, not from the customer record, with spaces
        // removed.
        if (b.KundeUstIdNr != "")
            u.Add(new XElement(Ram + "SpecifiedTaxRegistration",
                new XElement(Ram + "ID", new XAttribute("schemeID", "VA"), b.KundeUstIdNr.Replace(" ", ""))));
        // The result is added to the header agreement by Erstellen.
        return u;
    }

    /// <summary>
    /// Empty parts are omitted, but CountryID is always written, defaulting to DE through Land.
    /// </summary>
    private static XElement Adresse(string plz, string strasse, string zusatz, string ort, string land)
    {
        // Children are added in postcode, line one, line two, city, country order.
        var a = new XElement(Ram + "PostalTradeAddress");
        if (plz != "") a.Add(new XElement(Ram + "PostcodeCode", plz));
        if (strasse != "") a.Add(new XElement(Ram + "LineOne", strasse));
        if (zusatz != "") a.Add(new XElement(Ram + "LineTwo", zusatz));
        if (ort != "") a.Add(new XElement(Ram + "CityName", ort));
        a.Add(new XElement(Ram + "CountryID", Land(land)));
        return a;
    }

    /// <summary>
    /// Maps the payment type to a payment means code and label. Any type not listed, including
    /// transfer and prepayment, becomes SEPA credit transfer (58).
    /// </summary>
    private static XElement Zahlungsmittel(Beleg b, Firma f, Kunde? k)
    {
        // The codes used are 59 for SEPA direct debit, 10 for cash, 48 for bank card, 68 for
        // online payment service and 58 for SEPA credit transfer.
        var (typ, anzeige) = b.Zahlungsart switch
        {
            Zahlungsart.Lastschrift => ("59", "SEPA-Lastschrift"),
            Zahlungsart.Bar => ("10", "Barzahlung"),
            Zahlungsart.EcKarte => ("48", "Kartenzahlung"),
            Zahlungsart.PayPal => ("68", "PayPal"),
            _ => ("58", "SEPA-Überweisung"),
        };
        // The label is written to Information for the reader. The code is what machines evaluate.
        var m = new XElement(Ram + "SpecifiedTradeSettlementPaymentMeans",
            new XElement(Ram + "TypeCode", typ),
            new XElement(Ram + "Information", anzeige));
        // For direct debit the customer's IBAN is written as the debited account, normalised by
        // IbanPruefer.
        if (typ == "59" && k?.Iban is { Length: > 0 } kontoIban)
            m.Add(new XElement(Ram + "PayerPartyDebtorFinancialAccount",
                new XElement(Ram + "IBANID", IbanPruefer.Normalisieren(kontoIban))));
        // For credit transfer the seller's IBAN and name are written, and the BIC only when one is
        // set, with spaces removed.
        if (typ == "58" && f.Iban != "")
        {
            m.Add(new XElement(Ram + "PayeePartyCreditorFinancialAccount",
                new XElement(Ram + "IBANID", IbanPruefer.Normalisieren(f.Iban)),
                new XElement(Ram + "AccountName", f.Name)));
            if (f.Bic != "")
                m.Add(new XElement(Ram + "PayeeSpecifiedCreditorFinancialInstitution",
                    new XElement(Ram + "BICID", f.Bic.Replace(" ", ""))));
        }
        // Erstellen adds the returned element after the currency code.
        return m;
    }

    /// <summary>
    /// Starts from the same payment text as the PDF, so both documents show identical terms.
    /// </summary>
    private static string Zahlungsbedingung(Beleg b, Firma f, Einstellungen e, Kunde? k)
    {
        // Any Skonto line is appended after this text.
        var text = BelegPdf.Zahlungstext(b, f, e, k);
        // Skonto is appended as a structured line in invariant number format, only for Ueberweisung and
        // Vorauskasse. For example, 2 % within 10 days gives "#SKONTO#TAGE=10#PROZENT=2.00#".
        if (b.Skonto is { } prozent && prozent > 0 && b.Zahlungsart is Zahlungsart.Ueberweisung or Zahlungsart.Vorauskasse)
            text += $"\n#SKONTO#TAGE={b.SkontoTage}#PROZENT={prozent.ToString("0.00", CultureInfo.InvariantCulture)}#\n";
        // Only called for non-cancelled documents.
        return text;
    }

    /// <summary>
    /// Joins company name, owner, address and tax identifiers with ", ", for example "Name,
    /// Inhaber: Owner, Street, 12345 Town, Steuernummer 123".
    /// </summary>
    private static string Rechtliches(Firma f)
    {
        var teile = new List<string> { f.Name };
        // The owner is omitted when empty or identical to the company name.
        if (f.Inhaber != "" && f.Inhaber != f.Name) teile.Add($"Inhaber: {f.Inhaber}");
        // The address part is always added, even when its fields are empty.
        teile.Add($"{f.Strasse}, {f.Plz} {f.Ort}");
        if (f.Steuernummer != "") teile.Add($"Steuernummer {f.Steuernummer}");
        if (f.UstIdNr != "") teile.Add($"USt-IdNr. {f.UstIdNr}");
        // Erstellen writes the joined text as a note with subject code REG.
        return string.Join(", ", teile);
    }

    /// <summary>Zählt im Feld unter „Einheit einer Position" – also auf Deutsch.</summary>
    public static string Einheit(string einheit) => einheit.Trim().ToLowerInvariant() switch
    {
        "stk" or "stück" or "st" or "stck" => "H87",
        "std" or "stunde" or "stunden" or "h" => "HUR",
        "min" => "MIN",
        "tag" or "tage" => "DAY",
        "psch" or "pausch." or "pauschal" => "LS",
        "lfm" or "m" => "MTR",
        "cm" => "CMT",
        "mm" => "MMT",
        "km" => "KMT",
        "qm" or "m²" or "m2" => "MTK",
        "cbm" or "m³" or "m3" => "MTQ",
        "liter" or "l" => "LTR",
        "kg" => "KGM",
        "tonne" or "to" or "t" => "TNE",
        "g" => "GRM",
        "ct" or "kt" => "CTM", // Karat
        "paar" => "PR",
        "pak" or "paket" => "PK",
        "satz" => "SET",
        _ => "C62", // „ein Stück"
    };

    /// <summary>Das Länderfeld ist frei – die E-Rechnung braucht aber den ISO-Code.</summary>
    private static string Land(string? land) => string.IsNullOrWhiteSpace(land) ? "DE"
        : land.Trim().Length == 2 ? land.Trim().ToUpperInvariant()
        : land.Trim().ToLowerInvariant() switch
        {
            "deutschland" or "germany" => "DE",
            "austria" or "österreich" => "AT",
            "switzerland" or "schweiz" => "CH",
            "niederlande" => "NL",
            "frankreich" => "FR",
            "italien" => "IT",
            "belgien" => "BE",
            "luxemburg" => "LU",
            "dänemark" => "DK",
            "polen" => "PL",
            _ => "DE",
        };

    /// <summary>Liefer-/Empfängeranschrift stehen in der App mehrzeilig – die erste Zeile genügt.</summary>
    private static string? Erste(string mehrzeilig)
        => mehrzeilig.Split('\n').Select(z => z.Trim()).FirstOrDefault(z => z != "");

    /// <summary>
    /// Dates use format 102, so a date of 5 March of a year Y is written as Y0305.
    /// </summary>
    private static XElement Datum(DateOnly d) => new(Udt + "DateTimeString",
        new XAttribute("format", "102"), d.ToString("yyyyMMdd", CultureInfo.InvariantCulture));

    /// <summary>
    /// Money amounts always have two decimals in invariant format, so 1234.5 gives "1234.50" and
    /// −20 gives "-20.00".
    /// </summary>
    private static string Betrag(decimal d) => d.ToString("0.00", CultureInfo.InvariantCulture);
    /// <summary>
    /// Unit prices keep up to four decimals and at least two.
    /// </summary>
    private static string Preis(decimal d) => d.ToString("0.00##", CultureInfo.InvariantCulture);
    /// <summary>
    /// Quantities and percentages drop trailing zeros, so 19 gives "19" and 7.50 gives "7.5".
    /// </summary>
    private static string Zahl(decimal d) => d.ToString("0.####", CultureInfo.InvariantCulture);

    /// <summary>Eine rabattfreie Rechnungszeile. Die Beträge sind jeweils für die ganze Zeile.</summary>
    public sealed record Zeile(Belegposition Position, decimal Menge, decimal Nettopreis, decimal? Bruttopreis,
        decimal Nettobetrag, string Kategorie, decimal Satz);

    /// <summary>Umsatzsteuer je Satz und Kategorie der E-Rechnung.</summary>
    public sealed record Steuer(string Kategorie, decimal Satz, decimal Zeilensumme, decimal Nachlass,
        decimal Basis, decimal Betrag);
}
