using BrataZa.Core.Dienste;
using BrataZa.Core.Modelle;

namespace BrataZa.Tests;

/// <summary>Auswertung, Suche und die Zahlen der Startseite.</summary>
public class AuswertungTests
{
    private static readonly DateOnly Heute = DateOnly.FromDateTime(DateTime.Today);

    [Fact]
    public void Auswertung_zaehlt_Rechnungen_Stornos_mindern_Entwuerfe_fehlen()
    {
        using var t = new Testdatenbank();
        FesteRechnung.Anlegen(t.Db, 119m);
        FesteRechnung.Anlegen(t.Db, 238m, "Hans Muster");
        var belege = new BelegDienst(t.Db);
        belege.Stornieren(FesteRechnung.Anlegen(t.Db, 595m));
        var entwurf = belege.Neu(Belegart.Rechnung);
        entwurf.Positionen.Add(new Belegposition { Bezeichnung = "Kette", Menge = 1, Einzelpreis = 1190m });
        belege.Speichern(entwurf);
        var (von, bis) = BelegeingangDienst.Monat(Heute.Year, Heute.Month);
        var dienst = new AuswertungDienst(t.Db);

        var k = dienst.Kennzahlen(von, bis);
        // Net 300 = 119/1.19 + 238/1.19. The 595 invoice and its cancellation net to zero, and the
        // draft is not counted. The average is 300 / 2 invoices = 150. With no prior-year invoices
        // VorjahrNetto stays null.
        Assert.Equal((300m, 357m, 2, 2, 150m, (decimal?)null), (k.Netto, k.Brutto, k.Rechnungen, k.Kunden, k.Durchschnitt, k.VorjahrNetto));
        Assert.Equal([("Hans Muster", 200m), ("Erika Beispiel", 100m)], dienst.Kunden(von, bis).Select(r => (r.Name, r.Netto)));
        var artikel = Assert.Single(dienst.Artikel(von, bis));
        Assert.Equal(("Trauring 585 Gelbgold", 300m, 2m, 2), (artikel.Name, artikel.Netto, artikel.Menge, artikel.Anzahl));
        var verlauf = Assert.Single(dienst.Verlauf(von, bis, Raster.Monat));
        Assert.Equal((300m, 2), (verlauf.Netto, verlauf.Rechnungen));
        // A single month is grouped by day.
        Assert.Equal(Raster.Tag, AuswertungDienst.RasterFuer(von, bis));
    }

    [Fact]
    public void Suche_findet_Kunden_Artikel_Belege_und_Kalkulationen()
    {
        using var t = new Testdatenbank();
        var stamm = new StammdatenDienst(t.Db);
        var kunde = stamm.NeuerKunde();
        kunde.Vorname = "Erika"; kunde.Nachname = "Beispiel"; kunde.Gesperrt = true;
        stamm.Speichern(kunde);
        var ring = stamm.NeuerArtikel();
        ring.Bezeichnung = "Trauring Gelbgold"; ring.Einkaufspreis = 100m; ring.Aktiv = false;
        ring.Warengruppe = stamm.WarengruppeHolenOderAnlegen("Ringe");
        stamm.Speichern(ring);
        FesteRechnung.Anlegen(t.Db, 119m);
        var angebot = new BelegDienst(t.Db).Neu(Belegart.Angebot);
        angebot.Kundenname = "Erika Beispiel";
        new BelegDienst(t.Db).Speichern(angebot);
        t.Db.Kalkulationen.Add(new Kalkulation { Titel = "Trauringe Beispiel" });
        t.Db.SaveChanges();

        var belege = new BelegDienst(t.Db);
        // Blocked customers are found only when the second argument is true.
        Assert.Single(stamm.SucheKunden("beisp", true));
        Assert.Empty(stamm.SucheKunden("beisp"));
        // Each search word may match a different field (group "Ringe", name "Gelbgold"). The
        // article is inactive and is still found with true.
        Assert.Single(stamm.SucheArtikel("ringe gelbgold", true));
        Assert.Empty(stamm.SucheArtikel("ringe silber", true));
        // Search by customer name ignores case and covers both the fixed invoice and the quote.
        Assert.Equal(2, belege.Liste(Belegart.Rechnung, "erika beispiel").Concat(belege.Liste(Belegart.Angebot, "erika beispiel")).Count());
        Assert.Single(new KalkulationDienst(t.Db).Liste("beispiel"));
    }

    [Fact]
    public void Startseite_Testphase_beenden_loescht_Scheinrechnungen()
    {
        using var t = new Testdatenbank();
        var rechnung = FesteRechnung.Anlegen(t.Db, 119m);
        var dienst = new TestphaseDienst(t.Db, t.Ordner);
        Assert.True(dienst.KarteZeigen());
        Assert.Equal("1 Rechnung", dienst.Umfang().Aufzaehlung());
        // A time 31 days ahead is refused, as is 0 as the first argument.
        Assert.Throws<InvalidOperationException>(() => dienst.Beenden(1, 1, DateTime.Now.AddDays(31)));
        Assert.Throws<InvalidOperationException>(() => dienst.Beenden(0, 1));

        var ordner = dienst.Beenden(1, 1);
        Assert.Empty(t.Db.Belege);
        Assert.Single(SicherungDienst.Liste(ordner));
        Assert.Contains(rechnung.Nummer, File.ReadAllText(Path.Combine(ordner, "Protokoll Testphase beendet.txt")));
        Assert.False(dienst.KarteZeigen());
        // After ending the test phase the counter starts over, so the next invoice gets the
        // deleted invoice's number again.
        Assert.Equal(rechnung.Nummer, FesteRechnung.Anlegen(t.Db, 119m).Nummer);
        // Ending the test phase works only once.
        Assert.Throws<InvalidOperationException>(() => dienst.Beenden(1, 1));
    }
}
