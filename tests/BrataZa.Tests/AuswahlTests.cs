using BrataZa.Core.Dienste;
using BrataZa.Core.Druck;
using BrataZa.Core.Modelle;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;

namespace BrataZa.Tests;

/// <summary>Auswahlschein: anlegen, unterschreiben, verlängern, als PDF, abrechnen.</summary>
public class AuswahlTests
{
    /// <summary>
    /// The slip's lifecycle in order. Each step relies on the state the one before it left behind.
    /// </summary>
    [Fact]
    public void Auswahl_unterschreiben_verlaengern_und_abrechnen()
    {
        using var t = new Testdatenbank();
        var stamm = new StammdatenDienst(t.Db);
        var kunde = new Kunde { Vorname = "Erika", Nachname = "Mustermann" };
        stamm.Speichern(kunde);
        var ring = new Artikel { Bezeichnung = "Solitärring", PreisGeschaeftskunde = 100m };
        var kette = new Artikel { Bezeichnung = "Collier", PreisGeschaeftskunde = 200m };
        stamm.Speichern(ring);
        stamm.Speichern(kette);
        var dienst = new AuswahlDienst(t.Db);
        var heute = DateOnly.FromDateTime(DateTime.Today);

        var a = dienst.Neu(kunde);
        Assert.Equal(heute.AddDays(28), a.RueckgabeBis);
        // Speichern returns whether an existing signature was dropped. There is none yet, and
        // after signing the same pieces keep it, so both calls return false.
        Assert.False(dienst.Speichern(a, new Dictionary<int, decimal> { [ring.Id] = 1, [kette.Id] = 1 }));
        Assert.Equal($"AW-{a.Datum.Year}-001", a.Nummer);
        // For this private customer the slip price is 2.74 times PreisGeschaeftskunde: 100 → 274,
        // 200 → 548.
        Assert.Equal([274m, 548m], a.Posten.OrderBy(p => p.Preis).Select(p => p.Preis));

        dienst.Unterschreiben(a, Png());
        Assert.False(dienst.Speichern(a, new Dictionary<int, decimal> { [ring.Id] = 1, [kette.Id] = 1 }));
        Assert.NotNull(a.Unterschrift);
        var pdf = new BelegAusgabe(t.Db, t.Ordner).AuswahlPdf(a);
        Assert.True(StammdatenTests.PdfSeiten(pdf) >= 1);
        // Was unterschrieben ist, gilt nur für die Stücke, wie sie da lagen.
        Assert.True(dienst.Speichern(a, new Dictionary<int, decimal> { [ring.Id] = 1 }));
        Assert.Null(a.Unterschrift);

        // 28 days plus 7 gives 35, and the extension count goes to 1. The slip counts as expired
        // only from day 36 on.
        dienst.Verlaengern(a, 7, heute);
        Assert.Equal((heute.AddDays(35), 1), (a.RueckgabeBis, a.Verlaengert));
        Assert.Empty(dienst.Abgelaufen(heute));
        Assert.Single(dienst.Abgelaufen(heute.AddDays(36)));

        a.Posten.Single().Verkauft = true;
        var rechnung = dienst.Abrechnen(a)!;
        Assert.Equal((AuswahlStatus.Abgeschlossen, rechnung.Id), (a.Status, a.RechnungId));
        Assert.Equal(kunde.Id, rechnung.KundeId);
        Assert.Equal(274m, Assert.Single(rechnung.Positionen).Einzelpreis);
        Assert.Equal("abgerechnet", AuswahlDienst.StatusText(a, heute));
        // Once billed, the slip can no longer be extended.
        Assert.Throws<InvalidOperationException>(() => dienst.Verlaengern(a, 7, heute));

        dienst.Wiedereroeffnen(a);
        Assert.Equal(AuswahlStatus.Offen, a.Status);
        // Reopening removes the invoice created by Abrechnen, so no Beleg is left.
        Assert.Empty(t.Db.Belege);
    }

    [Fact]
    public void Auswahl_fuer_Geschaeftskunden_netto_und_nur_mit_Kunde()
    {
        using var t = new Testdatenbank();
        var a0 = new Artikel { Bezeichnung = "Ohrstecker", PreisGeschaeftskunde = 40m };
        new StammdatenDienst(t.Db).Speichern(a0);
        var dienst = new AuswahlDienst(t.Db);
        var a = dienst.Neu();
        var stuecke = new Dictionary<int, decimal> { [a0.Id] = 2 };
        // A slip without a customer cannot be saved.
        Assert.Throws<InvalidOperationException>(() => dienst.Speichern(a, stuecke));

        var haendler = new Kunde { Firma = "Juwelier Stein", Typ = Kundentyp.Geschaeftskunde };
        new StammdatenDienst(t.Db).Speichern(haendler);
        dienst.KundeSetzen(a, haendler);
        dienst.Speichern(a, stuecke);
        Assert.False(a.Bruttopreise);
        // A business customer gets net prices: PreisGeschaeftskunde 40 unchanged.
        Assert.Equal(40m, a.Posten.Single().Preis);

        // With nothing marked as sold there is no invoice, and the status reads as returned.
        Assert.Null(dienst.Abrechnen(a));
        Assert.Equal("zurückgegeben", AuswahlDienst.StatusText(a, a.Datum));
    }

    /// <summary>
    /// A blank 60×20 PNG is enough to serve as a signature.
    /// </summary>
    static byte[] Png()
    {
        using var bild = new Image<Rgba32>(60, 20);
        using var m = new MemoryStream();
        bild.SaveAsPng(m);
        return m.ToArray();
    }
}
