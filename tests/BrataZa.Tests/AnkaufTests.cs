using BrataZa.Core.Dienste;
using BrataZa.Core.Druck;
using BrataZa.Core.Modelle;

namespace BrataZa.Tests;

/// <summary>Edelmetall-Ankauf (Angebot, Gutschrift, Storno) und Artikelpreise nach dem Tageskurs.</summary>
public class AnkaufTests
{
    [Fact]
    public void Ankauf_vom_Angebot_zur_Gutschrift()
    {
        using var t = new Testdatenbank();
        var e = t.Db.HoleEinstellungen();
        (e.KursGold, e.KursSilber, e.AnkaufAbzug) = (60m, 0.8m, 10m);
        var verkaeufer = new Kunde { Firma = "Schmuck GmbH", Strasse = "Ringstraße 1", Plz = "50667", Ort = "Köln", Typ = Kundentyp.Geschaeftskunde, UstIdNr = "DE123456789" };
        new StammdatenDienst(t.Db).Speichern(verkaeufer);
        var dienst = new AnkaufDienst(t.Db);
        var heute = DateOnly.FromDateTime(DateTime.Today);

        var a = dienst.Neu();
        AnkaufDienst.KundeSetzen(a, verkaeufer);
        dienst.Speichern(a, [
            new AnkaufPosten { Metall = "Gold", Promille = 585, Gewicht = 10m, Beschreibung = "Ringe" },
            new AnkaufPosten { Metall = "Silber", Promille = 925, Gewicht = 100m },
            new AnkaufPosten { Metall = "Gold", Promille = 750, Gewicht = 0m },
        ]);
        Assert.Equal($"AK-{heute.Year}-001", a.Nummer);
        // The item weighing 0 g is dropped, so two items remain.
        Assert.Equal(2, a.Posten.Count);
        // Gold: 10 g × 0.585 = 5.85 g × 60 = 351.00, less 10 % = 315.90. Silver: 100 g × 0.925 =
        // 92.5 g × 0.8 = 74.00, less 10 % = 66.60. VAT on the silver is 66.60 × 0.19 = 12.654,
        // which rounds to 12.65.
        Assert.Equal([315.90m, 66.60m], AnkaufDienst.Abrechnung(a).Select(m => m.Betrag));
        // Umsatzsteuer nur auf das Weißmetall eines Unternehmers.
        Assert.Equal(12.65m, AnkaufDienst.Umsatzsteuer(a));
        Assert.Empty(AnkaufDienst.Fehlt(a));
        Assert.True(StammdatenTests.PdfSeiten(new BelegAusgabe(t.Db, t.Ordner).AnkaufPdf(a)) >= 1);

        // Betrag is 315.90 + 66.60 + 12.65 = 395.15.
        dienst.Festschreiben(a, heute);
        Assert.Equal((AnkaufStatus.Endgueltig, $"GU-{heute.Year}-0001", 395.15m), (a.Status, a.GutschriftNummer, a.Betrag));
        // Once the purchase is final, saving throws.
        Assert.Throws<InvalidOperationException>(() => dienst.Speichern(a, a.Posten));
        var gutschrift = new BelegAusgabe(t.Db, t.Ordner).AnkaufPdf(a);
        // The final credit note is written under the Archiv folder.
        Assert.StartsWith(Path.Combine(t.Ordner, "Archiv"), gutschrift);
        Assert.True(StammdatenTests.PdfSeiten(gutschrift) >= 1);
        Assert.Contains("395,15", dienst.AnkaufbuchCsv(heute, heute));

        // A blank reason is rejected.
        Assert.Throws<InvalidOperationException>(() => dienst.Stornieren(a, " "));
        dienst.Stornieren(a, "doppelt erfasst");
        Assert.Contains("storniert am", dienst.AnkaufbuchCsv(heute, heute));
    }

    [Fact]
    public void Analyse_ersetzt_Gewichte_und_Auszahlung_braucht_Ausweis_und_Iban()
    {
        using var t = new Testdatenbank();
        var e = t.Db.HoleEinstellungen();
        (e.KursGold, e.AnkaufAbzug) = (60m, 10m);
        var dienst = new AnkaufDienst(t.Db);
        var a = dienst.Neu();
        (a.Name, a.Anschrift) = ("Max Muster", "Hauptstraße 5\n50667 Köln");
        // Saving without positions throws.
        Assert.Throws<InvalidOperationException>(() => dienst.Speichern(a, []));

        // The assay replaces the estimate: 40 g × 60 = 2400, less 10 % = 2160. FeinGeschaetzt
        // stays 100 × 0.585 = 58.5.
        a.AnalyseGold = 40m;
        dienst.Speichern(a, [new AnkaufPosten { Metall = "Gold", Promille = 585, Gewicht = 100m }]);
        var gold = Assert.Single(AnkaufDienst.Abrechnung(a));
        Assert.Equal((58.5m, 2160m), (gold.FeinGeschaetzt, gold.Betrag));
        // A private seller owes no VAT.
        Assert.Equal(0m, AnkaufDienst.Umsatzsteuer(a));
        Assert.True(AnkaufDienst.AusweisFehlt(a));

        a.Auszahlung = AnkaufAuszahlung.Ueberweisung;
        Assert.Contains("IBAN für die Überweisung", AnkaufDienst.Fehlt(a));
        a.Iban = "DE89370400440532013001";
        // Even with an IBAN, a missing ID document blocks committing, and the status stays
        // Vorlaeufig.
        Assert.Throws<InvalidOperationException>(() => dienst.Festschreiben(a, a.Datum));
        Assert.Equal(AnkaufStatus.Vorlaeufig, a.Status);
    }

    [Fact]
    public void Edelmetallpreise_folgen_dem_Tageskurs()
    {
        using var t = new Testdatenbank();
        var stamm = new StammdatenDienst(t.Db);
        var e = t.Db.HoleEinstellungen();
        e.KursGold = 60m;
        var gesetzt = new Artikel { Bezeichnung = "Kette", FeinGold = 2m, GkOhneMetall = 100m };
        var ausEinkauf = new Artikel { Bezeichnung = "Ring", FeinGold = 1m, Einkaufspreis = 300m, GkPreisManuell = false };
        var ohne = new Artikel { Bezeichnung = "Etui", PreisGeschaeftskunde = 5m };
        foreach (var a in new[] { gesetzt, ausEinkauf, ohne }) stamm.Speichern(a);
        // Kette: 2 × 60 + 100 = 220. Ring: 300 − 1 × 60 = 240 without metal.
        Assert.Equal((220m, 240m, 390m), (gesetzt.PreisGeschaeftskunde, ausEinkauf.EkOhneMetall, ausEinkauf.PreisGeschaeftskunde));

        e.KursGold = 70m;
        var dienst = new EdelmetallDienst(t.Db);
        // The Etui has no fine gold, so only two articles count.
        Assert.Equal(2, dienst.ArtikelMitEdelmetall().Count);
        Assert.Equal(2, dienst.PreiseNachfuehren());
        // Kette: 2 × 70 + 100 = 240. Ring: 240 + 70 = 310. The sale price keeps its ratio to the
        // purchase price: 390 / 300 = 403 / 310.
        Assert.Equal((240m, 310m, 403m), (gesetzt.PreisGeschaeftskunde, ausEinkauf.Einkaufspreis, ausEinkauf.PreisGeschaeftskunde));
        Assert.Equal(5m, ohne.PreisGeschaeftskunde);
    }
}
