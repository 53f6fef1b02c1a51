using System.Xml.Linq;
using BrataZa.Core.Dienste;
using BrataZa.Core.Modelle;

namespace BrataZa.Tests;

public class SepaTests
{
    private static readonly XNamespace Ns = "urn:iso:std:iso:20022:tech:xsd:pain.008.001.08";
    // Der erste Montag im März des laufenden Jahres: fünf Tage später ist Samstag, vor Ostern.
    private static readonly DateOnly Tag = Enumerable.Range(2, 7).Select(d => new DateOnly(DateTime.Today.Year, 3, d))
        .First(d => d.DayOfWeek == DayOfWeek.Monday);

    private static (SepaDienst Sepa, BelegDienst Belege, Kunde Kunde) Einrichten(Testdatenbank t, Kunde kunde)
    {
        // No direct debit is ready without a creditor id.
        BelegTests.FirmaEintragen(t).GlaeubigerId = "DE98ZZZ09999999999";
        kunde.Zahlungsart = Zahlungsart.Lastschrift;
        BelegTests.KundeAnlegen(t, kunde);
        return (new SepaDienst(t.Db), new BelegDienst(t.Db), kunde);
    }

    /// <summary>
    /// Finalises an invoice dated Tag. With rates, the first rate starts eight days after Tag.
    /// </summary>
    private static Beleg Rechnung(BelegDienst dienst, Kunde kunde, decimal preis, int raten = 0)
    {
        var b = dienst.Neu(Belegart.Rechnung, kunde);
        b.Datum = Tag;
        (b.RatenAnzahl, b.RatenBeginn) = (raten, raten > 0 ? Tag.AddDays(8) : null);
        b.Positionen.Add(new Belegposition { Bezeichnung = "Collier", Einzelpreis = preis });
        dienst.Festschreiben(b);
        return b;
    }

    [Fact]
    public void Lastschriften_sammeln_und_als_pain008_ausgeben()
    {
        using var t = new Testdatenbank();
        var (sepa, belege, kunde) = Einrichten(t, new Kunde
        {
            Vorname = "Jörg", Nachname = "Müller", Skonto = 2, Iban = "de89 3704 0044 0532 0130 00",
            Mandatsreferenz = "M-1", Mandatsdatum = Tag.AddDays(-30),
        });
        var r1 = Rechnung(belege, kunde, 119m);

        var l = Assert.Single(sepa.Offene(Tag));
        Assert.True(l.Bereit);
        // A 2 % discount gives 119 × 0.98 = 116.62. The first collection under a mandate is FRST
        // and falls due seven days after Tag.
        Assert.Equal((116.62m, "FRST", Tag.AddDays(7)), (l.Betrag, l.Sequenz, l.Faelligkeit));

        var (datei, lauf) = sepa.DateiErstellen([l], "ls.xml", Tag.ToDateTime(new TimeOnly(10, 0)));
        var xml = XDocument.Load(new MemoryStream(datei));
        Assert.Equal("116.62", xml.Descendants(Ns + "CtrlSum").First().Value);
        Assert.Equal("FRST", xml.Descendants(Ns + "SeqTp").Single().Value);
        Assert.Equal(Tag.AddDays(7).ToString("yyyy-MM-dd"), xml.Descendants(Ns + "ReqdColltnDt").Single().Value);
        // The IBAN is written without spaces in upper case, and the debtor name is spelt in ASCII.
        Assert.Equal("DE89370400440532013000", xml.Descendants(Ns + "DbtrAcct").Single().Value);
        Assert.Equal("Joerg Mueller", xml.Descendants(Ns + "Dbtr").Single().Value);
        Assert.Equal(r1.Nummer, xml.Descendants(Ns + "EndToEndId").Single().Value);
        // Once it has been written to a file, the debit is no longer open.
        Assert.Empty(sepa.Offene(Tag));

        Rechnung(belege, kunde, 50m);
        // With one collection already made under the mandate, the next one is RCUR. Withdrawing
        // the run reopens the first debit as FRST.
        Assert.Equal("RCUR", Assert.Single(sepa.Offene(Tag)).Sequenz);
        sepa.LaufZuruecknehmen(lauf);
        Assert.Equal(new[] { "FRST", "RCUR" }, sepa.Offene(Tag).Select(x => x.Sequenz));
    }

    [Fact]
    public void Raten_werden_einzeln_eingezogen_wenn_sie_bald_faellig_sind()
    {
        using var t = new Testdatenbank();
        var (sepa, belege, kunde) = Einrichten(t, new Kunde
        {
            Nachname = "Muster", Iban = "DE89370400440532013000", Mandatsreferenz = "M-2", Mandatsdatum = Tag,
        });
        var b = Rechnung(belege, kunde, 119m, raten: 3);

        var l = Assert.Single(sepa.Offene(Tag));

        // 119 / 3 = 39.666…, which rounds to 39.67. Only the first rate falls due soon; two months
        // later all three are due.
        Assert.Equal((1, 39.67m, Tag.AddDays(8)), (l.Rate, l.Betrag, l.Faelligkeit));
        Assert.Equal($"{b.Nummer}, Rate 1/3", l.Bezeichnung);
        Assert.Equal(3, sepa.Offene(Tag.AddMonths(2)).Count);
    }

    [Fact]
    public void Lastschrift_ohne_Mandat_und_Glaeubiger_Id_wird_abgelehnt()
    {
        using var t = new Testdatenbank();
        var (sepa, belege, kunde) = Einrichten(t, new Kunde { Nachname = "Muster", Iban = "DE89370400440532013001" });
        Rechnung(belege, kunde, 100m);
        t.Db.HoleFirma().GlaeubigerId = "";
        t.Db.SaveChanges();

        var l = Assert.Single(sepa.Offene(Tag));
        Assert.False(l.Bereit);
        // The missing creditor id, the invalid IBAN and the missing mandate each give one error.
        Assert.Equal(3, l.Fehler.Count);
        var ex = Assert.Throws<InvalidOperationException>(() => sepa.DateiErstellen([l], "ls.xml"));
        Assert.Contains("Gläubiger-Identifikationsnummer", ex.Message);
        Assert.Contains("gültige IBAN", ex.Message);
        // A refused file leaves no run recorded.
        Assert.Empty(sepa.Laeufe());
    }

    /// <summary>
    /// An empty IBAN passes. A wrong check digit, a missing character or a missing country code
    /// fails.
    /// </summary>
    [Theory]
    [InlineData("DE89 3704 0044 0532 0130 00", true)]
    [InlineData("GB82WEST12345698765432", true)]
    [InlineData("", true)]
    [InlineData("DE89370400440532013001", false)]
    [InlineData("DE8937040044053201300", false)]
    [InlineData("1289370400440532013000", false)]
    public void Iban_nach_Mod97_pruefen(string iban, bool gueltig)
    {
        Assert.Equal(gueltig, IbanPruefer.IstGueltig(iban));
    }

    /// <summary>
    /// 24 December is itself a banking day; 25 and 26 December are not.
    /// </summary>
    [Theory]
    [InlineData("2024-03-29", "2024-04-02")]  // Karfreitag und Ostermontag
    [InlineData("2024-12-24", "2024-12-24")]
    [InlineData("2024-12-25", "2024-12-27")]
    [InlineData("2024-06-01", "2024-06-03")]  // Samstag
    public void Naechster_Bankarbeitstag_nach_TARGET2(string tag, string erwartet)
    {
        Assert.Equal(DateOnly.Parse(erwartet), SepaDienst.Bankarbeitstag(DateOnly.Parse(tag)));
    }
}
