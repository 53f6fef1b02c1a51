using BrataZa.Core.Dienste;
using BrataZa.Core.Druck;
using BrataZa.Core.Modelle;

namespace BrataZa.Tests;

public class MahnungTests
{
    [Fact]
    public void Mahnung_schreiben_durchlaeuft_drei_Stufen_mit_Frist_und_Gebuehr()
    {
        using var t = new Testdatenbank();
        var r = FesteRechnung.Anlegen(t.Db, 200m);
        var mahn = new MahnDienst(t.Db);
        var frist = t.Db.HoleEinstellungen().MahnFristTage;

        // On the due date itself nothing can be dunned yet; from the day after, the invoice
        // counts.
        Assert.Equal(0, mahn.AnzahlMahnbar(r.Faellig));
        var tag = r.Faellig.AddDays(1);
        Assert.Equal(1, mahn.AnzahlMahnbar(tag));

        var erinnerung = mahn.Erstellen(r.Id, tag);
        Assert.Equal(1, erinnerung.Mahnstufe);
        Assert.Equal("Zahlungserinnerung zur Rechnung " + r.Nummer, erinnerung.Betreff);
        Assert.Equal(1, r.Mahnstufe);
        Assert.Equal(tag, r.LetzteMahnungAm);
        Assert.Contains(t.Db.Briefe, b => b.BelegId == r.Id && b.Mahnstufe == 1);
        var pdf = File.ReadAllBytes(new BelegAusgabe(t.Db, t.Ordner).BriefPdf(erinnerung));
        Assert.Equal("%PDF", System.Text.Encoding.ASCII.GetString(pdf, 0, 4));

        // Within the grace period after a reminder the next stage is blocked. It opens one day
        // after the period ends.
        var offen = Assert.Single(mahn.Offene(tag.AddDays(frist), false));
        Assert.False(offen.NaechsteStufeMoeglich);
        Assert.Equal(tag.AddDays(frist + 1), offen.NaechsteAb);

        tag = tag.AddDays(frist + 1);
        Assert.Equal(1, mahn.AnzahlMahnbar(tag));
        var mahnung = mahn.Erstellen(r.Id, tag);
        Assert.Equal(2, mahnung.Mahnstufe);
        // Stage 2 adds a fee of 5,00 €, stage 3 a fee of 10,00 €.
        Assert.Contains("5,00 €", mahnung.Text);

        var letzte = mahn.Erstellen(r.Id, tag.AddDays(frist + 1));
        Assert.Equal(3, letzte.Mahnstufe);
        Assert.Contains("10,00 €", letzte.Text);

        // After stage 3 there is no further stage, so NaechsteAb is null and nothing counts as
        // dunnable. Erstellen still returns stage 3 rather than throwing.
        offen = Assert.Single(mahn.Offene(tag.AddDays(100), false));
        Assert.False(offen.NaechsteStufeMoeglich);
        Assert.Null(offen.NaechsteAb);
        Assert.Equal(0, mahn.AnzahlMahnbar(tag.AddDays(100)));
        Assert.Equal(3, mahn.Erstellen(r.Id, tag.AddDays(100)).Mahnstufe);
    }

    [Fact]
    public void Bezahlte_Rechnung_wird_nicht_gemahnt_und_laesst_sich_wieder_oeffnen()
    {
        using var t = new Testdatenbank();
        var r = FesteRechnung.Anlegen(t.Db, 200m);
        var mahn = new MahnDienst(t.Db);
        var spaeter = r.Faellig.AddDays(30);

        mahn.Bezahlt([r.Id], r.Faellig);
        Assert.Empty(mahn.Offene(spaeter, true));
        Assert.Equal(r.Faellig, Assert.Single(mahn.ZuletztBezahlt(50)).BezahltAm);
        // A paid invoice cannot be dunned, and the refusal leaves no letter behind.
        Assert.Throws<InvalidOperationException>(() => mahn.Erstellen(r.Id, spaeter));
        Assert.Empty(t.Db.Briefe);

        mahn.WiederOffen(r.Id);
        var offen = Assert.Single(mahn.Offene(spaeter, false));
        // Reopening counts overdue days from the original due date again: 30.
        Assert.Equal(30, offen.TageUeberfaellig);
        Assert.True(offen.Ueberfaellig);
    }

    [Theory]
    [InlineData(Zahlungsart.Lastschrift, false, 0)]
    [InlineData(Zahlungsart.Lastschrift, true, 1)]
    [InlineData(Zahlungsart.Bar, true, 0)]
    public void Lastschrift_nur_auf_Wunsch_und_Barzahlung_nie_offen(Zahlungsart art, bool mitLastschrift, int erwartet)
    {
        using var t = new Testdatenbank();
        var r = FesteRechnung.Anlegen(t.Db, 200m, zahlungsart: art);
        // Direct-debit invoices appear only when asked for. Cash invoices never appear.
        Assert.Equal(erwartet, new MahnDienst(t.Db).Offene(r.Faellig.AddDays(5), mitLastschrift).Count);
    }
}
