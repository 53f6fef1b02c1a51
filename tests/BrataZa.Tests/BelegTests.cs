using BrataZa.Core.Dienste;
using BrataZa.Core.Druck;
using BrataZa.Core.Modelle;

namespace BrataZa.Tests;

public class BelegTests
{
    /// <summary>
    /// Fills every firm field an invoice needs for Festschreiben, including UstIdNr and Iban for
    /// the e-invoice tests.
    /// </summary>
    internal static Firma FirmaEintragen(Testdatenbank t)
    {
        var f = t.Db.HoleFirma();
        f.Name = "Goldschmiede Test";
        f.Strasse = "Ringstraße 1";
        f.Plz = "50667";
        f.Ort = "Köln";
        f.Steuernummer = "214/5678/1234";
        f.UstIdNr = "DE123456789";
        f.Telefon = "0221 123456";
        f.Email = "info@goldschmiede.example";
        f.Iban = "DE02120300000000202051";
        t.Db.SaveChanges();
        return f;
    }

    internal static Kunde KundeAnlegen(Testdatenbank t, Kunde k)
    {
        k.Strasse = "Hauptstraße 5";
        k.Plz = "50667";
        k.Ort = "Köln";
        t.Db.Kunden.Add(k);
        t.Db.SaveChanges();
        return k;
    }

    /// <summary>
    /// By default the invoice is fixed and gets its number; with false it stays a draft without
    /// one.
    /// </summary>
    internal static Beleg Rechnung(BelegDienst dienst, Kunde? kunde, decimal preis, bool festschreiben = true)
    {
        var b = dienst.Neu(Belegart.Rechnung, kunde);
        b.Positionen.Add(new Belegposition { Bezeichnung = "Trauring 585", Einzelpreis = preis });
        if (festschreiben) dienst.Festschreiben(b);
        else dienst.Speichern(b);
        return b;
    }

    [Fact]
    public void Angebot_ueber_Auftrag_und_Lieferschein_zur_Rechnung_weiterfuehren()
    {
        using var t = new Testdatenbank();
        FirmaEintragen(t);
        var kunde = KundeAnlegen(t, new Kunde { Anrede = "Frau", Vorname = "Erika", Nachname = "Mustermann" });
        var dienst = new BelegDienst(t.Db);
        var angebot = dienst.Neu(Belegart.Angebot, kunde);
        angebot.Positionen.Add(new Belegposition { Bezeichnung = "Collier", Einzelpreis = 595m });
        dienst.Speichern(angebot);

        var auftrag = dienst.Weiterfuehren(angebot, Belegart.Auftragsbestaetigung);
        var lieferschein = dienst.Weiterfuehren(auftrag, Belegart.Lieferschein);
        var rechnung = dienst.Weiterfuehren(lieferschein, Belegart.Rechnung);

        Assert.NotNull(angebot.GueltigBis);
        // Empty numbers are filtered out. Quote, order confirmation and delivery note each get
        // their own number, while the invoice stays an unnumbered draft until Festschreiben.
        Assert.Equal(3, new[] { angebot.Nummer, auftrag.Nummer, lieferschein.Nummer }.Where(n => n != "").Distinct().Count());
        Assert.Equal(angebot.Id, auftrag.VorgaengerId);
        Assert.Equal(lieferschein.Id, rechnung.VorgaengerId);
        Assert.Equal("", rechnung.Nummer);
        Assert.Equal(595m, rechnung.SummeBrutto);
        Assert.Equal("Sehr geehrte Frau Mustermann,", rechnung.Briefanrede);

        dienst.Festschreiben(rechnung);
        // Only a fixed invoice marks the delivery note as billed, and from then on it cannot be
        // turned into a second invoice.
        Assert.True(dienst.Abgerechnet(lieferschein));
        var ex = Assert.Throws<InvalidOperationException>(() => dienst.Weiterfuehren(lieferschein, Belegart.Rechnung));
        Assert.Contains("schon abgerechnet", ex.Message);
        // A quote cannot be turned into a supplier order.
        Assert.Throws<InvalidOperationException>(() => dienst.Weiterfuehren(angebot, Belegart.Bestellung));
    }

    [Fact]
    public void Bestellung_an_Lieferanten_netto_mit_Einkaufspreis_und_eigenem_Nummernkreis()
    {
        using var t = new Testdatenbank();
        // The firm is a small business, yet the order gets Steuerfall Inland with 19 %.
        FirmaEintragen(t).Kleinunternehmer = true;
        var lieferant = KundeAnlegen(t, new Kunde { Firma = "Scheideanstalt Süd", IstLieferant = true, Typ = Kundentyp.Geschaeftskunde, UnsereKundennummer = "K-4711" });
        var artikel = new Artikel { Artikelnummer = "1001", Bezeichnung = "Lot 585", Einkaufspreis = 40m, LieferantenArtikelnummer = "L-77" };
        t.Db.Artikel.Add(artikel);
        t.Db.SaveChanges();
        var dienst = new BelegDienst(t.Db);

        var b = dienst.Neu(Belegart.Bestellung, lieferant);
        b.Positionen.Add(dienst.PositionAusArtikel(b, artikel, 2));
        dienst.Speichern(b);

        Assert.Equal(Steuerfall.Inland, b.Steuerfall);
        Assert.False(b.Bruttopreise);
        Assert.Equal("K-4711", b.Kundennummer);
        Assert.Equal("L-77", b.Positionen[0].Artikelnummer);
        // 2 × Einkaufspreis 40 = 80 net; 80 × 1.19 = 95.20.
        Assert.Equal((80m, 95.20m), (b.SummeNetto, b.SummeBrutto));
        Assert.StartsWith("BE-", b.Nummer);
        Assert.Equal(BelegDienst.KopftextBestellung, b.Kopftext);

        dienst.KundeSetzen(b, null);
        // Removing the supplier keeps net mode and the entered price.
        Assert.Equal((Steuerfall.Inland, false, 40m), (b.Steuerfall, b.Bruttopreise, b.Positionen[0].Einzelpreis));
    }

    [Fact]
    public void Nummernkreis_ueberspringt_vergebene_Nummern_und_beginnt_im_neuen_Jahr_bei_eins()
    {
        using var t = new Testdatenbank();
        var dienst = new BelegDienst(t.Db);
        var j = DateTime.Today.Year;
        var tag = new DateOnly(j, 6, 1);
        // 0002 is already taken before the counter reaches it, so the counter yields 0001, skips
        // to 0003, and cancellations continue the same RE sequence with 0004.
        t.Db.Belege.Add(new Beleg { Art = Belegart.Rechnung, Nummer = $"RE-{j}-0002" });
        t.Db.SaveChanges();

        Assert.Equal($"RE-{j}-0001", dienst.NaechsteNummer(Belegart.Rechnung, tag));
        Assert.Equal($"RE-{j}-0003", dienst.NaechsteNummer(Belegart.Rechnung, tag));
        Assert.Equal($"RE-{j}-0004", dienst.NaechsteNummer(Belegart.Stornorechnung, tag));
        Assert.Equal($"AN-{j}-0001", dienst.NaechsteNummer(Belegart.Angebot, tag));
        // A new year starts again at 0001. After that, a date in the earlier year is refused.
        Assert.Equal($"RE-{j + 1}-0001", dienst.NaechsteNummer(Belegart.Rechnung, new DateOnly(j + 1, 1, 2)));
        Assert.Throws<InvalidOperationException>(() => dienst.NaechsteNummer(Belegart.Rechnung, tag));
    }

    [Theory]
    [InlineData("RE-", "", true, 4, 7, "RE-2025-0007")]
    [InlineData("R<j><M>/", "-<T>", false, 3, 7, "R2503/007-09")]
    [InlineData("A<J>", "", false, 0, 12, "A202512")]
    public void Nummer_nach_Format_mit_Platzhaltern(string praefix, string nachsilbe, bool mitJahr, int stellen, long zahl, string erwartet)
    {
        // MitJahr puts "2025-" after the prefix. <j>, <M> and <T> become 25, 03 and 09, <J>
        // becomes 2025. Stellen pads the number with zeros (7 → 007), and 0 means no padding.
        var nk = new Nummernkreis { Praefix = praefix, Nachsilbe = nachsilbe, MitJahr = mitJahr, Stellen = stellen, Jahr = 2025 };
        Assert.Equal(erwartet, BelegDienst.Formatieren(nk, zahl, new DateOnly(2025, 3, 9)));
    }

    [Fact]
    public void Kundennummern_ueberspringen_vergebene_und_zaehlen_nach_Import_weiter()
    {
        using var t = new Testdatenbank();
        t.Db.Kunden.Add(new Kunde { Kundennummer = "10001" });
        t.Db.SaveChanges();
        // The next customer number is the highest plus one.
        Assert.Equal("10002", NummernDienst.NaechsteKundennummer(t.Db));

        t.Db.Kunden.Add(new Kunde { Kundennummer = "20500" });
        t.Db.Kunden.Add(new Kunde { Kundennummer = "X-99999" });
        t.Db.SaveChanges();
        // After an import the counter is raised past the highest numeric number: 20500 → 20501.
        // "X-99999" is ignored.
        NummernDienst.ZaehlerNachImportAnpassen(t.Db);
        Assert.Equal("20501", NummernDienst.NaechsteKundennummer(t.Db));
    }

    // Positionen: 100,00 zu 19 % und 5 × 10,00 zu 7 % mit 10 % Positionsrabatt (= 45,00).
    [Theory]
    [InlineData(false, Steuerfall.Inland, 0, 145.00, 22.15, 167.15, 0)]
    [InlineData(false, Steuerfall.Inland, 10, 130.50, 19.94, 150.44, 14.50)]
    [InlineData(true, Steuerfall.Inland, 0, 126.09, 18.91, 145.00, 0)]
    [InlineData(false, Steuerfall.Kleinunternehmer, 0, 145.00, 0, 145.00, 0)]
    [InlineData(false, Steuerfall.Drittland, 10, 130.50, 0, 130.50, 14.50)]
    public void Summen_nach_Steuersatz_Preismodus_Steuerfall_und_Rabatt(bool brutto, Steuerfall fall, decimal rabatt,
        decimal netto, decimal mwst, decimal summe, decimal rabattBetrag)
    {
        // Net 145 = 100 + 5 × 10 × 0.9. Tax 19.00 + 3.15 = 22.15. With 10 % overall: 145 × 0.9 =
        // 130.50 (discount 14.50), tax 17.10 + 2.835 ≈ 19.94. In gross mode: 100/1.19 + 45/1.07 =
        // 84.03 + 42.06 = 126.09.
        var b = new Beleg { Bruttopreise = brutto, Steuerfall = fall, Rabatt = rabatt };
        b.Positionen.Add(new Belegposition { Bezeichnung = "Ring", Einzelpreis = 100m, MwStSatz = 19 });
        // A text line never enters the sums, whatever its price.
        b.Positionen.Add(new Belegposition { Typ = Positionstyp.Text, Bezeichnung = "Hinweis", Einzelpreis = 999m });
        b.Positionen.Add(new Belegposition { Bezeichnung = "Reparatur", Menge = 5, Einzelpreis = 10m, Rabatt = 10, MwStSatz = 7 });

        var s = BelegDienst.Berechnen(b);

        Assert.Equal((netto, mwst, summe, rabattBetrag), (s.Netto, s.MwSt, s.Brutto, s.RabattBetrag));
        // Only Inland keeps one tax group per rate; the tax-free cases collapse into one.
        Assert.Equal(fall == Steuerfall.Inland ? 2 : 1, s.Steuer.Count);
    }

    [Theory]
    [InlineData(false, "", Kundentyp.Endkunde, "", Steuerfall.Inland)]
    [InlineData(false, "AT", Kundentyp.Geschaeftskunde, "ATU12345678", Steuerfall.EuLieferung)]
    [InlineData(false, "AT", Kundentyp.Geschaeftskunde, "", Steuerfall.Inland)]
    [InlineData(false, "AT", Kundentyp.Endkunde, "ATU12345678", Steuerfall.Inland)]
    [InlineData(false, "CH", Kundentyp.Endkunde, "", Steuerfall.Drittland)]
    [InlineData(true, "CH", Kundentyp.Geschaeftskunde, "", Steuerfall.Kleinunternehmer)]
    public void Steuerfall_nach_Firma_und_Kunde(bool kleinunternehmer, string land, Kundentyp typ, string ustId, Steuerfall erwartet)
    {
        var kunde = new Kunde { Land = land, Typ = typ, UstIdNr = ustId };
        // Small business wins over everything. EU plus business customer plus UstIdNr gives
        // EuLieferung. Missing ID or a private customer stays Inland, a country outside the EU
        // gives Drittland, and an empty country counts as Inland.
        Assert.Equal(erwartet, BelegDienst.SteuerfallErmitteln(new Firma { Kleinunternehmer = kleinunternehmer }, kunde));
    }

    [Fact]
    public void EU_Geschaeftskunde_bekommt_steuerfreie_Nettorechnung_nur_mit_eigener_UstId()
    {
        using var t = new Testdatenbank();
        var firma = FirmaEintragen(t);
        firma.UstIdNr = "";
        t.Db.SaveChanges();
        var kunde = KundeAnlegen(t, new Kunde { Firma = "Juwelier Wien", Land = "AT", Typ = Kundentyp.Geschaeftskunde, UstIdNr = "ATU12345678" });
        var dienst = new BelegDienst(t.Db);
        var b = dienst.Neu(Belegart.Rechnung);
        b.Positionen.Add(new Belegposition { Bezeichnung = "Brosche", Einzelpreis = 119m });
        // Switching to EuLieferung turns gross 119 into net 100.
        dienst.KundeSetzen(b, kunde);

        Assert.Equal(Steuerfall.EuLieferung, b.Steuerfall);
        Assert.False(b.Bruttopreise);
        Assert.Equal(100m, b.Positionen[0].Einzelpreis);
        Assert.Contains("AT", b.Anschrift);
        // A tax-free EU invoice needs the firm's own USt-IdNr. The refusal leaves the invoice a
        // draft.
        var ex = Assert.Throws<InvalidOperationException>(() => dienst.Festschreiben(b));
        Assert.Contains("eigene USt-IdNr", ex.Message);
        Assert.Equal(Belegstatus.Entwurf, b.Status);

        firma.UstIdNr = "DE123456789";
        t.Db.SaveChanges();
        dienst.Festschreiben(b);
        Assert.Equal((0m, 100m), (b.SummeMwSt, b.SummeBrutto));
        var gelesen = ERechnungLeser.Lesen(new BelegAusgabe(t.Db, t.Ordner).Erzeugen(b))!;
        Assert.Equal(b.Nummer, gelesen.Nummer);
        Assert.Equal("K", Assert.Single(gelesen.Steuern).Kategorie);
        Assert.Equal(100m, gelesen.Brutto);
    }

    [Theory]
    [InlineData(1, Zahlungsart.Ueberweisung, 5, "2 bis 120 Raten")]
    [InlineData(6, Zahlungsart.Bar, 5, "nur mit Überweisung")]
    [InlineData(6, Zahlungsart.Lastschrift, 31, "Zinssatz")]
    public void Ratenzahlung_wird_vor_dem_Speichern_geprueft(int raten, Zahlungsart art, decimal zins, string meldung)
    {
        using var t = new Testdatenbank();
        var dienst = new BelegDienst(t.Db);
        var b = dienst.Neu(Belegart.Rechnung);
        b.Positionen.Add(new Belegposition { Bezeichnung = "Ring", Einzelpreis = 500m });
        (b.RatenAnzahl, b.Zahlungsart, b.RatenZins) = (raten, art, zins);

        var ex = Assert.Throws<InvalidOperationException>(() => dienst.Speichern(b));
        Assert.Contains(meldung, ex.Message);
        Assert.Empty(t.Db.Belege);
    }

    [Fact]
    public void Ratenplan_mit_Zins_geht_auf_den_Cent_auf()
    {
        var erste = new DateOnly(2025, 7, 1);
        // Monthly interest 1000 × 6 % / 12 = 5.00 and the rate is 86.07. The principal adds up to
        // exactly 1000 and the last rate falls 11 months after the first. (1 + 0.005)^12 − 1 ≈
        // 6.17 %.
        var plan = RatenDienst.Plan(1000m, 12, 6m, erste);

        Assert.Equal(12, plan.Count);
        Assert.Equal(86.07m, plan[0].Betrag);
        Assert.Equal(5.00m, plan[0].Zinsen);
        Assert.Equal(1000m, plan.Sum(r => r.Betrag - r.Zinsen));
        Assert.Equal(new DateOnly(2026, 6, 1), plan[^1].Faellig);
        Assert.Equal(6.17m, RatenDienst.Effektivzins(6m));
        // Without interest the cent remainder goes to the last rate: 33.33, 33.33, 33.34. Zero
        // rates give an empty plan.
        Assert.Equal(new[] { 33.33m, 33.33m, 33.34m }, RatenDienst.Plan(100m, 3, 0m, erste).Select(r => r.Betrag));
        Assert.Empty(RatenDienst.Plan(100m, 0, 0m, erste));

        var b = new Beleg { Art = Belegart.Rechnung, Datum = new DateOnly(2025, 5, 20), RatenAnzahl = 3, Bruttopreise = true };
        b.Positionen.Add(new Belegposition { Bezeichnung = "Ring", Einzelpreis = 100m });
        // The first rate falls on the first of the month after the invoice date: 20 May → 1 June.
        Assert.Equal(new DateOnly(2025, 6, 1), RatenDienst.ErsteRate(b));
        Assert.Equal($"3 Raten zu je {33.33m:N2} €, letzte {33.34m:N2} €, ab 01.06.2025", RatenDienst.Kurztext(b));
    }

    [Fact]
    public void Kunde_der_geduzt_wird_bekommt_den_Kopftext_in_der_Du_Form()
    {
        using var t = new Testdatenbank();
        FirmaEintragen(t);
        var dienst = new BelegDienst(t.Db);
        var b = dienst.Neu(Belegart.Angebot);
        b.Kopftext = "Wir beraten Sie gern. Wenn Sie sich melden, rufen wir zurück.";

        // A personal greeting switches the header text to the du form, verbs included.
        dienst.KundeSetzen(b, KundeAnlegen(t, new Kunde { Vorname = "Max", Nachname = "Muster", PersoenlicheAnrede = "Lieber Max" }));

        Assert.Equal("Wir beraten dich gern. Wenn du dich meldest, rufen wir zurück.", b.Kopftext);
    }

    [Fact]
    public void Rechnung_stornieren_und_korrigieren()
    {
        using var t = new Testdatenbank();
        FirmaEintragen(t);
        var dienst = new BelegDienst(t.Db);
        var kunde = KundeAnlegen(t, new Kunde { Vorname = "Max", Nachname = "Muster" });
        var rechnung = Rechnung(dienst, kunde, 238m);

        // The cancellation negates the quantity, takes a new number from the RE sequence and links
        // back via BezugId. A second cancellation is refused.
        var storno = dienst.Stornieren(rechnung);

        Assert.Equal(Belegart.Stornorechnung, storno.Art);
        Assert.Equal(-238m, storno.SummeBrutto);
        Assert.Equal(-1m, storno.Positionen[0].Menge);
        Assert.Equal(rechnung.Id, storno.BezugId);
        Assert.Equal((Belegstatus.Storniert, storno.Id), (rechnung.Status, rechnung.StornoId));
        Assert.StartsWith("RE-", storno.Nummer);
        Assert.NotEqual(rechnung.Nummer, storno.Nummer);
        Assert.Throws<InvalidOperationException>(() => dienst.Stornieren(rechnung));
        var gelesen = ERechnungLeser.Lesen(new BelegAusgabe(t.Db, t.Ordner).Erzeugen(storno))!;
        // Read back, the cancellation is a credit note with a positive total.
        Assert.Equal((storno.Nummer, true, 238m), (gelesen.Nummer, gelesen.IstGutschrift, gelesen.Brutto));

        var zweite = Rechnung(dienst, kunde, 100m);
        // Correcting cancels the invoice and opens a new draft with the same positions, pointing
        // to the original.
        var (storno2, entwurf) = dienst.Korrigieren(zweite);
        Assert.Equal(zweite.Id, storno2.BezugId);
        Assert.Equal((Belegart.Rechnung, Belegstatus.Entwurf, zweite.Id), (entwurf.Art, entwurf.Status, entwurf.BezugId));
        Assert.Equal(100m, entwurf.SummeBrutto);
    }

    [Fact]
    public void Festgeschriebene_Rechnung_nimmt_nur_Zahlung_und_Mahnung_an()
    {
        using var t = new Testdatenbank();
        FirmaEintragen(t);
        var dienst = new BelegDienst(t.Db);
        var rechnung = Rechnung(dienst, KundeAnlegen(t, new Kunde { Nachname = "Muster" }), 80m);

        // On a fixed invoice only payment date and dunning level may change.
        rechnung.BezahltAm = new DateOnly(2025, 8, 1);
        rechnung.Mahnstufe = 1;
        t.Db.SaveChanges();

        Assert.Throws<InvalidOperationException>(() => dienst.Speichern(rechnung));
        Assert.Throws<InvalidOperationException>(() => dienst.Festschreiben(rechnung));
        Assert.Throws<InvalidOperationException>(() => dienst.Loeschen(rechnung));
        rechnung.Betreff = "geändert";
        // The database itself refuses any other change, not just the service.
        Assert.Throws<InvalidOperationException>(() => t.Db.SaveChanges());
    }

    [Fact]
    public void Rechnung_ohne_Pflichtangaben_wird_nicht_festgeschrieben()
    {
        using var t = new Testdatenbank();
        var dienst = new BelegDienst(t.Db);
        var b = dienst.Neu(Belegart.Rechnung);
        b.Positionen.Add(new Belegposition { Bezeichnung = "Collier", Einzelpreis = 300m });

        // All missing details come in one message, including what applies above 250 €.
        var ex = Assert.Throws<InvalidOperationException>(() => dienst.Festschreiben(b));

        Assert.Contains("Firmennamen", ex.Message);
        Assert.Contains("Steuernummer", ex.Message);
        Assert.Contains("über 250 €", ex.Message);
        Assert.Equal(("", Belegstatus.Entwurf), (b.Nummer, b.Status));
        // A refused Festschreiben uses up no number.
        Assert.Equal(1, t.Db.Nummernkreise.Single(n => n.Art == Belegart.Rechnung).NaechsteNummer);
    }

    [Fact]
    public void Sammelrechnung_aus_Lieferscheinen_eines_Kunden()
    {
        using var t = new Testdatenbank();
        FirmaEintragen(t);
        var dienst = new BelegDienst(t.Db);
        var kunde = KundeAnlegen(t, new Kunde { Nachname = "Muster" });
        var andere = KundeAnlegen(t, new Kunde { Nachname = "Anders" });
        Beleg Lieferschein(Kunde k, decimal preis, decimal rabatt)
        {
            var l = dienst.Neu(Belegart.Lieferschein, k);
            l.Rabatt = rabatt;
            l.Positionen.Add(new Belegposition { Bezeichnung = "Reparatur", Einzelpreis = preis, Rabatt = 10 });
            dienst.Speichern(l);
            return l;
        }
        var l1 = Lieferschein(kunde, 100m, 0);
        var l2 = Lieferschein(kunde, 200m, 5);
        var l3 = Lieferschein(andere, 50m, 0);
        // Delivery notes from different customers are refused.
        Assert.Throws<InvalidOperationException>(() => dienst.Sammelrechnung([l1, l3]));

        // The result has one header line and one item line per note, in note order whatever the
        // input order. Combined discount: 1 − 0.9 × 0.95 = 14.5 %. Total: 100 × 0.9 + 200 × 0.855
        // = 90 + 171.
        var r = dienst.Sammelrechnung([l2, l1]);

        Assert.Equal(4, r.Positionen.Count);
        Assert.Equal($"Lieferschein {l1.Nummer} vom {l1.Datum:dd.MM.yyyy}", r.Positionen[0].Bezeichnung);
        Assert.Equal(14.5m, r.Positionen[3].Rabatt);
        Assert.Equal(90m + 171m, r.SummeBrutto);
        Assert.Equal(r.Id, l1.SammelrechnungId);
        Assert.Equal(new[] { l3.Id }, dienst.OffeneLieferscheine().Select(l => l.Id));
        // A note already billed cannot go into a second collective invoice.
        Assert.Throws<InvalidOperationException>(() => dienst.Sammelrechnung([l1]));
    }

    [Theory]
    [InlineData(Belegart.Angebot)]
    [InlineData(Belegart.Auftragsbestaetigung)]
    [InlineData(Belegart.Lieferschein)]
    [InlineData(Belegart.Bestellung)]
    public void Beleg_als_pdf_ohne_eingebettete_E_Rechnung(Belegart art)
    {
        using var t = new Testdatenbank();
        FirmaEintragen(t);
        var dienst = new BelegDienst(t.Db);
        var b = dienst.Neu(art, KundeAnlegen(t, new Kunde { Firma = "Juwelier Meyer", Typ = Kundentyp.Geschaeftskunde }));
        b.Positionen.Add(new Belegposition { Bezeichnung = "Ring", Einzelpreis = 100m });
        dienst.Speichern(b);

        var pdf = new BelegAusgabe(t.Db, t.Ordner).Erzeugen(b);

        Assert.Equal("%PDF", System.Text.Encoding.ASCII.GetString(pdf, 0, 4));
        using var doc = PdfSharp.Pdf.IO.PdfReader.Open(new MemoryStream(pdf), PdfSharp.Pdf.IO.PdfDocumentOpenMode.Import);
        Assert.True(doc.PageCount >= 1);
        // Only invoices carry an embedded e-invoice.
        Assert.Null(Zugferd.Auslesen(pdf));
    }

    [Fact]
    public void XRechnung_schreiben_und_zuruecklesen()
    {
        using var t = new Testdatenbank();
        FirmaEintragen(t);
        var dienst = new BelegDienst(t.Db);
        var amt = KundeAnlegen(t, new Kunde { Firma = "Stadt Köln", Typ = Kundentyp.Geschaeftskunde, EmailRechnung = "rechnung@stadt.example" });
        var b = dienst.Neu(Belegart.Rechnung, amt);
        b.Positionen.Add(new Belegposition { Bezeichnung = "Amtskette aufarbeiten", Menge = 2, Einzelpreis = 150m, MwStSatz = 19 });
        b.Positionen.Add(new Belegposition { Bezeichnung = "Gravur", Einzelpreis = 20m, MwStSatz = 7 });
        dienst.Festschreiben(b);
        var ausgabe = new BelegAusgabe(t.Db, t.Ordner);

        // For this customer the XRechnung needs a Leitweg-ID.
        var ex = Assert.Throws<InvalidOperationException>(() => ausgabe.XRechnung(b));
        Assert.Contains("Leitweg-ID", ex.Message);

        amt.LeitwegId = "05315-12345-67";
        t.Db.SaveChanges();
        var r = ERechnungLeser.XmlLesen(ausgabe.XRechnung(b))!;

        Assert.Equal(b.Nummer, r.Nummer);
        Assert.Equal("05315-12345-67", r.Leitweg);
        Assert.Equal("Stadt Köln", r.Kaeufer);
        Assert.Equal("DE123456789", r.VerkaeuferUstId);
        // Net 2 × 150 + 20 = 320; tax 57.00 + 1.40 = 58.40.
        Assert.Equal((320m, 58.40m, 378.40m), (r.Netto, r.Steuer, r.Brutto));
        Assert.Equal(new[] { 7m, 19m }, r.Steuern.Select(s => s.Satz).Order());
        Assert.Equal(new[] { 300m, 20m }, r.Zeilen.Select(z => z.Betrag));
        Assert.Equal("DE02120300000000202051", r.Iban);
    }

    [Fact]
    public void Rechnung_per_E_Mail_mit_Anschreiben_PDF_und_XML()
    {
        using var t = new Testdatenbank();
        var firma = FirmaEintragen(t);
        var dienst = new BelegDienst(t.Db);
        var kunde = KundeAnlegen(t, new Kunde { Firma = "Juwelier Meyer", Anrede = "Herr", Nachname = "Meyer", Typ = Kundentyp.Geschaeftskunde, Email = "info@meyer.example" });
        var b = Rechnung(dienst, kunde, 100m);
        var ausgabe = new BelegAusgabe(t.Db, t.Ordner);

        var pdf = ausgabe.PdfFuerEmail(b);
        var xml = ausgabe.ERechnungFuerEmail(b);
        var (betreff, text) = BelegAusgabe.Anschreiben(b, firma, xml != null);
        var mail = MailVersand.Nachricht(firma.Name, firma.Email, kunde.EmailFuer(b.Art), betreff, text,
            new[] { pdf, xml! }.Select(d => new MailAnhang(Path.GetFileName(d), File.ReadAllBytes(d))));

        Assert.True(File.Exists(ausgabe.Archivpfad(b)));
        // The attachment file stays writable, and the archive copy exists alongside it.
        Assert.False(new FileInfo(pdf).IsReadOnly);
        Assert.Equal(b.Nummer, ERechnungLeser.XmlLesen(File.ReadAllBytes(xml!))!.Nummer);
        Assert.Equal($"Rechnung {b.Nummer} – Goldschmiede Test", betreff);
        Assert.StartsWith("Sehr geehrter Herr Meyer,", text);
        Assert.Contains("als XML-Datei angehängt", text);
        Assert.Equal("info@meyer.example", mail.To.Mailboxes.Single().Address);
        Assert.Equal(2, mail.Attachments.Count());
        // An empty recipient is refused.
        Assert.Throws<InvalidOperationException>(() => MailVersand.Nachricht("A", "a@b.example", "", "x", "y", []));
        // A private customer without a business email gets no XML.
        Assert.Null(ausgabe.ERechnungFuerEmail(Rechnung(dienst, KundeAnlegen(t, new Kunde { Nachname = "Privat" }), 50m)));
    }
}
