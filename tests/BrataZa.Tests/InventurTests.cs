using BrataZa.Core.Dienste;
using BrataZa.Core.Druck;
using BrataZa.Core.Modelle;
using ClosedXML.Excel;

namespace BrataZa.Tests;

/// <summary>Inventur zum Stichtag: Bestand rückgerechnet, niedrigerer Wert, Zählung übernehmen, PDF und Excel.</summary>
public class InventurTests
{
    [Fact]
    public void Inventur_zum_Stichtag_zaehlen_und_als_pdf_und_excel()
    {
        using var t = new Testdatenbank();
        t.Db.HoleEinstellungen().LagerAktiv = true;
        var stamm = new StammdatenDienst(t.Db);
        var ring = new Artikel { Bezeichnung = "Ring", Bestand = 10m, Einstandspreis = 50m, Einkaufspreis = 40m, PreisGeschaeftskunde = 60m };
        stamm.Speichern(ring);
        stamm.Speichern(new Artikel { Bezeichnung = "Etui", PreisGeschaeftskunde = 5m });
        stamm.Speichern(new Artikel { Bezeichnung = "Arbeitszeit", Einheit = "Std", Bestand = 0m });
        var belege = new BelegDienst(t.Db);
        var bestellung = belege.Neu(Belegart.Bestellung);
        bestellung.Positionen.Add(new Belegposition { ArtikelId = ring.Id, Bezeichnung = "Ring", Menge = 5, Einzelpreis = 50m });
        belege.Speichern(bestellung);
        var lager = new LagerDienst(t.Db);
        var heute = DateOnly.FromDateTime(DateTime.Today);
        // The receipt is booked for tomorrow, and booking the same order a second time throws.
        Assert.Equal(1, lager.WareneingangBuchen(bestellung, heute.AddDays(1)));
        Assert.Throws<InvalidOperationException>(() => lager.WareneingangBuchen(bestellung, heute));
        Assert.Equal(15m, ring.Bestand);

        var stichtag = heute;
        // With alleArtikel the stockless Etui is listed too; by default only the ring remains.
        Assert.Equal(2, lager.Inventur(stichtag, alleArtikel: true).Count);
        var zeilen = lager.Inventur(stichtag);
        var z = Assert.Single(zeilen);
        // Bestand vor dem Wareneingang, bewertet zum niedrigeren heutigen Einkaufspreis.
        Assert.Equal((10m, 40m, true, 400m, 1650m), (z.Bestand, z.Bewertung, z.Abgewertet, z.WertEinkauf, z.WertVerkauf));
        // Devaluation 10 × (50 − 40) = 100, shown as a negative amount. WertEinkauf 400 = 10 × 40.
        Assert.Contains("-100,00 €", LagerDienst.Wertaenderungstext(zeilen));

        z.Gezaehlt = 8m;
        // The count of 8 against 10 on the stichtag is −2, so today's 15 becomes 13 and the later
        // receipt stays.
        Assert.Equal(1, lager.InventurUebernehmen(zeilen, stichtag));
        Assert.Equal(13m, ring.Bestand);
        Assert.Equal(8m, lager.BestandAm(ring, stichtag));

        Assert.True(StammdatenTests.PdfSeiten(new BelegAusgabe(t.Db, t.Ordner).InventurPdf(zeilen, stichtag)) >= 1);
        var datei = Path.Combine(t.Ordner, LagerDienst.Dateiname(stichtag) + ".xlsx");
        LagerDienst.ExcelSpeichern(datei, zeilen, stichtag, "Goldschmiede Test");
        using var mappe = new XLWorkbook(datei);
        var blatt = mappe.Worksheet("Inventur");
        Assert.Equal("Ring", blatt.Cell(5, 2).GetString());
        // 8 counted × 40 valuation = 320.
        Assert.Equal(320.0, blatt.Cell(5, 9).Value.GetNumber());
        Assert.Equal(8.0, blatt.Cell(6, 4).Value.GetNumber());
    }
}
