using BrataZa.Core.Dienste;
using BrataZa.Core.Modelle;

namespace BrataZa.Tests;

/// <summary>Kalkulation: aus der Checkliste, mit Restmetall zum Tageskurs, als Vorlage und zum Angebot.</summary>
public class KalkulationTests
{
    /// <summary>Eine Kalkulation aus der Checkliste „Trauring": zwei Stunden Arbeit, 5 g Feingold, 3 g Altgold 585 zurück.</summary>
    static Kalkulation AusVorlage(Testdatenbank t)
    {
        var e = t.Db.HoleEinstellungen();
        e.KursGold = 60m;
        var vorlage = new KalkVorlage
        {
            Name = "Trauring",
            Posten = [new() { Nr = 1, Bezeichnung = "Goldschmiedearbeit", Einheit = "Std", Menge = 2 },
                      new() { Nr = 2, Bezeichnung = "Feingold", Einheit = "g", Einzelpreis = 60m }],
        };
        t.Db.KalkVorlagen.Add(vorlage);
        t.Db.SaveChanges();
        var k = new KalkulationDienst(t.Db).Neu(vorlage);
        // New checklist items are not yet answered; every one is confirmed here so the calculation
        // has nothing open.
        foreach (var p in k.Posten) p.Status = PostenStatus.Ja;
        k.Posten[1].Menge = 5m;
        k.Posten.Add(KalkulationDienst.RestmetallPosten("Gold", 585, 3m, e));
        return k;
    }

    [Fact]
    public void Kalkulation_aus_Vorlage_rechnen_und_als_Vorlage_sichern()
    {
        using var t = new Testdatenbank();
        var dienst = new KalkulationDienst(t.Db);
        var k = AusVorlage(t);
        var (arbeit, gold, rest) = (k.Posten[0], k.Posten[1], k.Posten[2]);
        Assert.Equal((30m, Ausweis.Arbeitslohn, 60m, Ausweis.Edelmetall), (arbeit.Einzelpreis, arbeit.Ausweis, gold.Einzelpreis, gold.Ausweis));
        // Building a calculation from the template links every template item to an article.
        Assert.All(t.Db.KalkVorlagen.Local.Single(v => v.Name == "Trauring").Posten, vp => Assert.NotNull(vp.ArtikelId));
        Assert.Equal(("Restmetall zurück (585er Gold)", -24.57m), (rest.Bezeichnung, rest.Einzelpreis));

        gold.Status = PostenStatus.Offen;
        Assert.Equal("Feingold noch nicht berücksichtigt.", KalkulationDienst.OffeneText(KalkulationDienst.Rechnen(k).Offen));
        gold.Status = PostenStatus.Ja;
        var erg = KalkulationDienst.Rechnen(k);
        Assert.Empty(erg.Offen);
        // Cost price 286.29 = 2 × 30 + 5 × 60 + 3 × (−24.57).
        Assert.Equal((286.29m, 286.29m, 784m, 658.82m), (erg.Selbstkosten, erg.Geschaeftskundenpreis, erg.EndkundeBrutto, erg.EndkundeNetto));

        // Ohne Titel wird nicht gespeichert; Restmetall gehört nicht in die Checkliste.
        Assert.Throws<InvalidOperationException>(() => dienst.Speichern(k));
        k.Titel = "Trauring Müller";
        dienst.Speichern(k);
        Assert.Single(dienst.Liste("müller trauring"));
        var neu = dienst.AlsVorlageSpeichern(k, "Trauring schlicht");
        // The new template keeps the unit prices of the material items and resets every quantity
        // to 0; the residual-metal item is left out.
        Assert.Equal([("Goldschmiedearbeit", 0m, 0m), ("Feingold", 0m, 60m)], neu.Posten.Select(p => (p.Bezeichnung, p.Menge, p.Einzelpreis)));
        Assert.Equal(["Trauring", "Trauring schlicht"], dienst.Vorlagen().Select(v => v.Name).Where(n => n.StartsWith("Trauring")));
    }

    [Theory]
    [InlineData(Ausweisart.Gesamt, false, "Trauring Müller", 784.0)]
    [InlineData(Ausweisart.Kategorie, false, "Arbeitslohn", 784.0)]
    [InlineData(Ausweisart.Gesamt, true, "Trauring Müller", 286.29)]
    public void Kalkulation_zum_Angebot(Ausweisart ausweisart, bool geschaeftskunde, string zeile, double betrag)
    {
        using var t = new Testdatenbank();
        var kunde = new Kunde { Nachname = "Müller", Strasse = "Weg 1", Plz = "50667", Ort = "Köln", Typ = geschaeftskunde ? Kundentyp.Geschaeftskunde : Kundentyp.Endkunde };
        new StammdatenDienst(t.Db).Speichern(kunde);
        var k = AusVorlage(t);
        (k.Titel, k.Ausweisart, k.KundeId) = ("Trauring Müller", ausweisart, kunde.Id);

        var angebot = new KalkulationDienst(t.Db).AngebotErstellen(k);

        Assert.Equal((Belegart.Angebot, k.Id, kunde.Id), (angebot.Art, angebot.KalkulationId, angebot.KundeId));
        Assert.Contains(angebot.Positionen, p => p.Bezeichnung == zeile);
        var restmetall = Assert.Single(angebot.Positionen, p => p.Bezeichnung.StartsWith("Restmetall"));
        Assert.True(restmetall.Gesamt < 0);
        // The positions add up to 784 for an end customer (gross) and 286.29 for a business
        // customer (net), whatever the Ausweisart.
        Assert.Equal((decimal)betrag, angebot.Positionen.Sum(p => p.Gesamt));
    }
}
