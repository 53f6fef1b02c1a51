using BrataZa.Core.Dienste;
using BrataZa.Core.Druck;
using BrataZa.Core.Modelle;

namespace BrataZa.Tests;

public class RechnungTests
{
    [Fact]
    public void Rechnung_anlegen_festschreiben_und_als_pdf_ausgeben()
    {
        using var t = new Testdatenbank();
        FesteRechnung.FirmaEintragen(t.Db);

        var dienst = new BelegDienst(t.Db);
        var rechnung = dienst.Neu(Belegart.Rechnung);
        rechnung.Kundenname = "Erika Mustermann";
        rechnung.Anschrift = "Hauptstraße 5\n50667 Köln";
        rechnung.Positionen.Add(new Belegposition { Bezeichnung = "Trauring 585 Gelbgold", Menge = 2, Einzelpreis = 238m });
        dienst.Speichern(rechnung);
        // A draft has no number. The number is assigned only when the invoice is finalised.
        Assert.Equal("", rechnung.Nummer);

        dienst.Festschreiben(rechnung);

        Assert.Equal(Belegstatus.Festgeschrieben, rechnung.Status);
        Assert.NotEqual("", rechnung.Nummer);
        // 2 × 238 = 476.
        Assert.Equal(476m, rechnung.SummeBrutto);
        var pdf = new BelegAusgabe(t.Db, t.Ordner).Erzeugen(rechnung);
        Assert.Equal("%PDF", System.Text.Encoding.ASCII.GetString(pdf, 0, 4));
        // The PDF carries embedded ZUGFeRD data that can be read back.
        Assert.NotNull(Zugferd.Auslesen(pdf));
    }
}
