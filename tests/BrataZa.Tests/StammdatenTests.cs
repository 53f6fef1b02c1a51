using BrataZa.Core.Daten;
using BrataZa.Core.Dienste;
using BrataZa.Core.Druck;
using BrataZa.Core.Modelle;
using PdfSharp.Pdf.IO;

namespace BrataZa.Tests;

/// <summary>Adressen, Artikel mit Preisen, Fotos, Warengruppen, Preisanpassung, Etiketten und Katalog.</summary>
public class StammdatenTests
{
    [Fact]
    public void Kunde_mit_Lastschrift_und_Lieferant_anlegen_und_finden()
    {
        using var t = new Testdatenbank();
        var stamm = new StammdatenDienst(t.Db);
        var k = stamm.NeuerKunde();
        (k.Vorname, k.Nachname, k.Ort) = ("Erika", "Mustermann", "Köln");
        (k.Zahlungsart, k.Iban, k.Mandatsdatum) = (Zahlungsart.Lastschrift, "de89 3704 0044 0532 0130 00", new DateOnly(2025, 3, 1));
        Assert.Empty(StammdatenDienst.Pruefen(k));
        stamm.Speichern(k);

        // Customer numbers start at 10001. The mandate reference defaults to the customer number,
        // and the IBAN is stored without spaces in upper case.
        Assert.Equal("10001", k.Kundennummer);
        Assert.Equal("10001", k.Mandatsreferenz);
        Assert.Equal("DE89370400440532013000", k.Iban);
        Assert.Equal(("Commerzbank", "COBADEFFXXX"), BankVerzeichnis.AusIban(k.Iban));
        // An IBAN that is not in the directory gives null.
        Assert.Null(BankVerzeichnis.AusIban("DE93999999990000000001"));

        // Eine neue Kundennummer nimmt die Mandatsreferenz mit, die an der alten hing.
        k.Kundennummer = "K-7";
        stamm.Speichern(k);
        Assert.Equal("K-7", k.Mandatsreferenz);

        var l = stamm.NeuerKunde(Adressrolle.Lieferant);
        l.Firma = "Scheideanstalt Nord";
        stamm.Speichern(l);
        // A supplier gets a supplier number starting at 70001 and no customer number.
        Assert.Equal(("", "70001"), (l.Kundennummer, l.Lieferantennummer));
        // Search words may hit different fields, here first name and city.
        Assert.Equal([k], stamm.SucheKunden("erika köln"));
        Assert.Equal([l], stamm.SucheKunden("", rolle: Adressrolle.Lieferant));

        var doppelt = stamm.NeuerKunde();
        (doppelt.Nachname, doppelt.Kundennummer) = ("Zweiter", "K-7");
        // A customer number already in use is refused.
        Assert.Throws<InvalidOperationException>(() => stamm.Speichern(doppelt));
    }

    [Theory]
    [InlineData("", true, "", false, "Namen")]
    [InlineData("Muster", false, "", false, "Kunde, Lieferant")]
    [InlineData("Muster", true, "DE89370400440532013001", false, "IBAN scheint")]
    [InlineData("Muster", true, "", true, "wird eine IBAN")]
    public void Adresse_pruefen_meldet_was_fehlt(string nachname, bool istKunde, string iban, bool lastschrift, string meldung)
    {
        // Each case lacks one thing that its message names: the name, a role, a valid IBAN, or an
        // IBAN for direct debit.
        var k = new Kunde { Nachname = nachname, IstKunde = istKunde, Iban = iban, Zahlungsart = lastschrift ? Zahlungsart.Lastschrift : default };
        Assert.Contains(StammdatenDienst.Pruefen(k), f => f.Contains(meldung));
    }

    [Fact]
    public void Adressen_entfernen_sperrt_die_noch_gebrauchten()
    {
        using var t = new Testdatenbank();
        var stamm = new StammdatenDienst(t.Db);
        var mitBeleg = new Kunde { Nachname = "Mit Beleg" };
        var ohne = new Kunde { Nachname = "Ohne" };
        stamm.Speichern(mitBeleg);
        stamm.Speichern(ohne);
        var belege = new BelegDienst(t.Db);
        var r = belege.Neu(Belegart.Rechnung, mitBeleg);
        r.Positionen.Add(new Belegposition { Bezeichnung = "Reparatur", Menge = 1, Einzelpreis = 20 });
        belege.Speichern(r);

        // An address still referenced by a document is blocked rather than deleted, and blocked
        // addresses no longer show up in search.
        var (entfernt, gesperrt, _) = stamm.KundenEntfernen([mitBeleg.Id, ohne.Id]);

        Assert.Equal((1, 1), (entfernt, gesperrt));
        Assert.True(t.Db.Kunden.Single().Gesperrt);
        Assert.Empty(stamm.SucheKunden("Beleg"));
    }

    [Fact]
    public void Musterdaten_Artikel_behalten_ihren_Lieferanten_fuer_die_Bestellung()
    {
        using var t = new Testdatenbank();
        DemoDaten.Anlegen(t.Db, datenordner: t.Ordner);
        var stamm = new StammdatenDienst(t.Db);
        var lieferant = stamm.Lieferanten().Single(l => l.Anzeigename == "Musterscheideanstalt GmbH");
        // Demo articles keep their supplier, so filtering by that supplier finds three.
        Assert.Equal(3, stamm.SucheArtikel("", lieferantId: lieferant.Id).Count);
    }

    [Fact]
    public void Artikel_Preise_aus_Einkauf_Warengruppe_und_eigenem_Faktor()
    {
        using var t = new Testdatenbank();
        var stamm = new StammdatenDienst(t.Db);
        var e = t.Db.HoleEinstellungen();
        var ringe = stamm.WarengruppeHolenOderAnlegen("Ringe");
        (ringe.Kalkulationsfaktor, ringe.GkAufschlag) = (2m, 50m);
        // The group lookup ignores case and returns the same instance.
        Assert.Same(ringe, stamm.WarengruppeHolenOderAnlegen("ringe"));
        t.Db.SaveChanges();

        var a = stamm.NeuerArtikel();
        (a.Bezeichnung, a.Einkaufspreis, a.GkPreisManuell, a.WarengruppeId) = ("Bandring", 100m, false, ringe.Id);
        stamm.Speichern(a);

        // Article numbers start at 1001. A group surcharge of 50 on a purchase price of 100 gives
        // a trade price of 150.
        Assert.Equal("1001", a.Artikelnummer);
        Assert.Equal(150m, a.PreisGeschaeftskunde);
        Assert.Equal(238m, PreisRechner.EndkundenpreisBrutto(a, e));
        a.Kalkulationsfaktor = 2.5m;
        // An article factor that differs from the group's factor counts as a deviation.
        Assert.True(PreisRechner.WeichtVomStandardAb(a, e));
        Assert.Equal(298m, PreisRechner.EndkundenpreisBrutto(a, e));
        e.EndkundenpreisAufrunden = false;
        // With rounding up switched off, the unrounded 297.50 remains instead of 298.
        Assert.Equal(297.50m, PreisRechner.EndkundenpreisBrutto(a, e));
        // This is the inverse: the target end price of 285.60 leads back to a factor of 2.4.
        Assert.Equal(2.4m, PreisRechner.FaktorFuerEndkundenpreis(a, e, 285.60m));
        // Search also matches the group name.
        Assert.Equal([a], stamm.SucheArtikel("ringe band"));
    }

    [Fact]
    public void Eingefrorener_Preis_wird_bei_steigendem_Kurs_neu_ausgezeichnet()
    {
        using var t = new Testdatenbank();
        var stamm = new StammdatenDienst(t.Db);
        var e = t.Db.HoleEinstellungen();
        e.KursGold = 50m;
        var a = stamm.NeuerArtikel();
        (a.Bezeichnung, a.FeinGold, a.GkOhneMetall) = ("Anhänger", 1m, 100m);
        stamm.Speichern(a);
        // The price without metal plus fine gold at the current rate: 100 + 1 × 50 = 150.
        Assert.Equal(150m, a.PreisGeschaeftskunde);

        stamm.PreiseEinfrieren([a], true);
        // Freezing fixes the end price. A later rate rise neither changes it nor counts as an
        // update.
        Assert.Equal(411m, a.EingefrorenerEndkundenpreis);
        e.KursGold = 100m;
        Assert.Equal(0, new EdelmetallDienst(t.Db).PreiseNachfuehren());
        Assert.Equal(411m, PreisRechner.EndkundenpreisBrutto(a, e));

        var dienst = new AuszeichnungDienst(t.Db);
        var zuGuenstig = Assert.Single(dienst.ZuGuenstig());
        // An article labelled below its current price is listed with both prices. Re-labelling
        // sets it to the current price and takes it off the list.
        Assert.Equal((411m, 548m), (zuGuenstig.Ausgezeichnet, zuGuenstig.Aktuell));
        Assert.Equal(1, dienst.NeuAuszeichnen([a]));
        Assert.Equal(548m, a.EingefrorenerEndkundenpreis);
        Assert.Empty(dienst.ZuGuenstig());
    }

    [Fact]
    public void Preisanpassung_ausfuehren_und_zuruecknehmen()
    {
        using var t = new Testdatenbank();
        var stamm = new StammdatenDienst(t.Db);
        var wg = stamm.WarengruppeHolenOderAnlegen("Ketten");
        Artikel Neu(string name, decimal gk, decimal? ek)
        {
            // Articles without a purchase price carry a manual trade price.
            var a = new Artikel { Bezeichnung = name, Warengruppe = wg, PreisGeschaeftskunde = gk, Einkaufspreis = ek, GkPreisManuell = ek == null };
            stamm.Speichern(a);
            return a;
        }
        var anker = Neu("Ankerkette", 100m, null);
        var panzer = Neu("Panzerkette", 80m, null);
        var berechnet = Neu("Erbskette", 0m, 40m);
        var dienst = new PreisAnpassungDienst(t.Db);
        // Zero percent and no group give two errors.
        Assert.Equal(2, PreisAnpassungDienst.Pruefen(0m, []).Count);

        var zeilen = dienst.Vorschau([wg.Id], 10m);
        Assert.Equal(3, zeilen.Count);
        // A price calculated from the purchase price cannot be adjusted by percentage.
        Assert.False(zeilen.Single(z => z.Artikel == berechnet).Moeglich);
        var anpassung = dienst.Ausfuehren(zeilen, 10m, "Ketten");
        // The manual prices rise by 10 %: 100 → 110 and 80 → 88.
        Assert.Equal((110m, 88m, 52m), (anker.PreisGeschaeftskunde, panzer.PreisGeschaeftskunde, berechnet.PreisGeschaeftskunde));

        // Ein seither von Hand geänderter Preis bleibt bei der Rücknahme stehen.
        panzer.PreisGeschaeftskunde = 95m;
        t.Db.SaveChanges();
        // One price is restored and one is skipped because it was changed by hand in the meantime.
        // A second undo is refused.
        Assert.Equal((1, 1), dienst.Zuruecknehmen(anpassung));
        Assert.Equal((100m, 95m), (anker.PreisGeschaeftskunde, panzer.PreisGeschaeftskunde));
        Assert.Throws<InvalidOperationException>(() => dienst.Zuruecknehmen(anpassung));
    }

    [Fact]
    public void Etikett_mit_Strichcode_als_Zpl()
    {
        using var t = new Testdatenbank();
        var e = t.Db.HoleEinstellungen();
        var a = new Artikel { Artikelnummer = "12345", Bezeichnung = "Trauring Gelbgold", PreisGeschaeftskunde = 100m };
        var l = Etiketten.Layout("falt-bc");
        var (code, fehler) = Strichcode.Fuer(a, e.EtikettBarcode);
        Assert.Null(fehler);

        var texte = Etiketten.Texte(a, l, new EtikettKontext(e, "", true));
        // The last argument is the number of copies and appears as ^PQ2.
        var zpl = Etiketten.Zpl(l, Etiketten.Elemente(l, texte, false, "", code), null, (0, 0), 2);

        Assert.Equal("VK 274€", texte["preis"]);
        Assert.StartsWith("^XA", zpl);
        Assert.Contains("^BC", zpl);
        Assert.Contains("^FDTrauring Gelbgold^FS", zpl);
        Assert.EndsWith("^PQ2\n^XZ\n", zpl);
    }

    /// <summary>
    /// A stored EAN takes precedence over the article number. A number with letters cannot become
    /// EAN-13, and "Ö" cannot go into Code 128. DataMatrix takes the number as it is. An error is
    /// reported exactly when no code results.
    /// </summary>
    [Theory]
    [InlineData("12345", "", Strichcode.Ean13, "2000000123455")]
    [InlineData("12345", "4006381333931", Strichcode.Ean13, "4006381333931")]
    [InlineData("R-12", "", Strichcode.Ean13, null)]
    [InlineData("Ring-Ö", "", Strichcode.Code128, null)]
    [InlineData("R-12", "", Strichcode.DataMatrix, "R-12")]
    public void Strichcode_fuer_den_Artikel(string nummer, string ean, string art, string? inhalt)
    {
        var (code, fehler) = Strichcode.Fuer(new Artikel { Artikelnummer = nummer, Ean = ean }, art);
        Assert.Equal(inhalt, code?.Inhalt);
        Assert.Equal(inhalt == null, fehler != null);
    }

    [Fact]
    public void Katalog_mit_Hauptbild_als_pdf()
    {
        using var t = new Testdatenbank();
        var stamm = new StammdatenDienst(t.Db);
        var a = new Artikel { Bezeichnung = "Siegelring", PreisGeschaeftskunde = 100m };
        stamm.Speichern(a);
        var jpg = Foto();
        var fotos = new List<ArtikelFoto>
        {
            new() { ArtikelId = a.Id, Daten = [1] },
            new() { ArtikelId = a.Id, Daten = jpg, ImKatalog = true },
            new() { ArtikelId = a.Id, Daten = [2], ImKatalog = true },
        };
        t.Db.ArtikelFotos.AddRange(fotos);
        // Hauptbilder returns the photo marked as main image. KatalogZusatz lists only the other
        // catalogue photos, leaving out the photo that is kept out of the catalogue.
        ArtikelFotoHilfe.AlsHauptbild(fotos, fotos[1]);
        t.Db.SaveChanges();
        Assert.Equal(jpg, ArtikelFotoHilfe.Hauptbilder(t.Db, [a.Id])[a.Id]);
        Assert.Equal(new byte[] { 2 }, Assert.Single(ArtikelFotoHilfe.KatalogZusatz(t.Db, [a.Id])[a.Id]));
        t.Db.ArtikelFotos.Remove(fotos[2]);

        var dienst = new KatalogDienst(t.Db);
        var k = dienst.Neu();
        k.Titel = " Herbst 1/2 ";
        // The title is trimmed, and the duplicate article id is stored only once.
        dienst.Speichern(k, [a.Id, a.Id]);
        Assert.Equal(("Herbst 1/2", 1), (k.Titel, Assert.Single(dienst.Liste()).Artikel.Count));
        Assert.Equal(274m, dienst.Eintraege(k, [a.Id]).Single().Preis);

        var pfad = new BelegAusgabe(t.Db, t.Ordner).KatalogPdf(k, [a.Id]);
        // A "/" cannot appear in a file name, so it becomes "-".
        Assert.StartsWith("Herbst 1-2", Path.GetFileName(pfad));
        Assert.True(PdfSeiten(pfad) >= 1);
    }

    internal static byte[] Foto()
    {
        using var m = new MemoryStream();
        // The test photo is a JPEG embedded in the core assembly.
        typeof(BrataZa.Core.Daten.BrataZaDb).Assembly.GetManifestResourceStream("DemoFoto.trauring.jpg")!.CopyTo(m);
        return m.ToArray();
    }

    /// <summary>Liest eine ausgegebene PDF, zählt ihre Seiten und räumt die Datei weg.</summary>
    internal static int PdfSeiten(string pfad)
    {
        var pdf = File.ReadAllBytes(pfad);
        // Output files may be read-only, and File.Delete fails on read-only files under Windows.
        File.SetAttributes(pfad, FileAttributes.Normal);
        File.Delete(pfad);
        Assert.Equal("%PDF", System.Text.Encoding.ASCII.GetString(pdf, 0, 4));
        using var doc = PdfReader.Open(new MemoryStream(pdf), PdfDocumentOpenMode.Import);
        return doc.PageCount;
    }
}
