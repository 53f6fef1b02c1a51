using BrataZa.Core.Dienste;
using BrataZa.Core.Druck;
using BrataZa.Core.Modelle;

namespace BrataZa.Tests;

/// <summary>Wertgutachten und Schmuckzertifikat: rechnen, nummerieren, speichern, als PDF.</summary>
public class GutachtenTests
{
    [Fact]
    public void Gutachten_bewerten_speichern_und_als_pdf()
    {
        using var t = new Testdatenbank();
        t.Db.HoleEinstellungen().KursGold = 60m;
        var kunde = new Kunde { Vorname = "Erika", Nachname = "Mustermann", Strasse = "Hauptstraße 5", Plz = "50667", Ort = "Köln" };
        new StammdatenDienst(t.Db).Speichern(kunde);
        var dienst = new GutachtenDienst(t.Db);

        var g = dienst.Neu();
        // Saving without a customer throws, so KundeSetzen has to come before the first Speichern.
        Assert.Throws<InvalidOperationException>(() => dienst.Speichern(g));
        GutachtenDienst.KundeSetzen(g, kunde);
        g.Stuecke.Add(new GutachtenStueck
        {
            Bezeichnung = "Damenring",
            Arbeitswert = 100m,
            Metalle = [new() { Metall = "Gold", Promille = 585, Gewicht = 10m }, new() { Metall = "Platin", Gewicht = 0m }],
            Steine = [new() { Steinart = "Brillant", Karat = 0.5m, Wert = 500m }, new()],
            Fotos = [new() { Daten = StammdatenTests.Foto() }],
        });
        // 951 = 10 g × 585/1000 × 60 (351) + 100 work + 500 stone; the 0 g platinum and the empty
        // stone add nothing.
        Assert.Equal(951m, GutachtenDienst.Gesamtwert(g));
        // Weiß- und Rotgold gelten zum Goldkurs.
        Assert.Equal([60m, 60m], new[] { "Weißgold", "Rotgold" }.Select(m => GutachtenDienst.Kurs(g, m)));
        g.Stuecke[0].Arbeitswert = -1m;
        // A negative Arbeitswert is rejected on save, just like a missing customer.
        Assert.Throws<InvalidOperationException>(() => dienst.Speichern(g));
        g.Stuecke[0].Arbeitswert = 100m;
        var id = dienst.Speichern(g);
        // Numbers are WG-year-sequence, three digits, starting at 001 in each year.
        Assert.Equal($"WG-{g.Datum.Year}-001", g.Nummer);

        var geladen = dienst.Laden(id)!;
        var stueck = Assert.Single(geladen.Stuecke);
        // Two metals and two stones went in but one of each comes back, so the zero-weight metal
        // and the empty stone are not stored.
        Assert.Equal((1, 1, 1), (stueck.Metalle.Count, stueck.Steine.Count, stueck.Fotos.Count));
        Assert.Equal("Gold 585 (K14)", GutachtenDienst.LegierungText(stueck.Metalle[0]));
        Assert.Equal(951m, GutachtenDienst.Gesamtwert(geladen));
        Assert.True(StammdatenTests.PdfSeiten(new BelegAusgabe(t.Db, t.Ordner).GutachtenPdf(geladen)) >= 1);
        dienst.Speichern(dienst.Kopie(geladen));
        // The copy gets the next number, and the list shows the newest number first.
        Assert.Equal([$"WG-{g.Datum.Year}-002", g.Nummer], dienst.Liste().Select(x => x.Nummer));
    }

    [Fact]
    public void Zertifikat_aus_Artikel_und_Verkauf_als_pdf()
    {
        using var t = new Testdatenbank();
        FesteRechnung.FirmaEintragen(t.Db);
        var kunde = new Kunde { Vorname = "Erika", Nachname = "Mustermann", Strasse = "Hauptstraße 5", Plz = "50667", Ort = "Köln" };
        var stamm = new StammdatenDienst(t.Db);
        stamm.Speichern(kunde);
        var ring = new Artikel { Bezeichnung = "Solitärring", GewichtGold = 5m, PreisGeschaeftskunde = 300m };
        stamm.Speichern(ring);
        t.Db.ArtikelFotos.Add(new ArtikelFoto { ArtikelId = ring.Id, Daten = StammdatenTests.Foto() });
        var belege = new BelegDienst(t.Db);
        var rechnung = belege.Neu(Belegart.Rechnung, kunde);
        rechnung.Positionen.Add(new Belegposition { ArtikelId = ring.Id, Bezeichnung = "Solitärring mit Brillant", Menge = 2, Einzelpreis = 500m });
        belege.Speichern(rechnung);
        belege.Festschreiben(rechnung);
        var dienst = new ZertifikatDienst(t.Db);

        var z = dienst.Neu();
        var verkauf = Assert.Single(dienst.SucheVerkaeufe("solitär"));
        Assert.True(dienst.AusRechnung(z, verkauf.PositionId));
        // Price, invoice number and name come from the finalised invoice position, not from the
        // article's own price.
        Assert.Equal((500m, rechnung.Nummer, "Erika Mustermann"), (z.Preis, z.Rechnungsnummer, z.Name));
        Assert.Equal("Solitärring mit Brillant", z.Bezeichnung);
        Assert.Equal(("Gold", 750, 5m), (z.Metalle[0].Metall, z.Metalle[0].Promille, z.Metalle[0].Gewicht));
        Assert.Single(z.Fotos);
        z.Steine.Add(new ZertifikatStein { Anzahl = 3, Steinart = "Brillant", Karat = 0.3m });
        // The article's GewichtGold becomes a Gold 750 metal line, and the stone count goes in
        // front of the stone type.
        Assert.Equal("Gold 750 (K18), 3 Brillant", ZertifikatDienst.Material(z));

        var id = dienst.Speichern(z);
        Assert.Equal($"ZE-{z.Datum.Year}-001", z.Nummer);
        var geladen = dienst.Laden(id);
        Assert.Equal((1, 1, 1), (geladen.Metalle.Count, geladen.Steine.Count, geladen.Fotos.Count));
        Assert.True(StammdatenTests.PdfSeiten(new BelegAusgabe(t.Db, t.Ordner).ZertifikatPdf(geladen)) >= 1);
        z.Bezeichnung = " ";
        // A blank Bezeichnung is rejected, even after a successful save.
        Assert.Throws<InvalidOperationException>(() => dienst.Speichern(z));
    }
}
