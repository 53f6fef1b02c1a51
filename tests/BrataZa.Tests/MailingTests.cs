using BrataZa.Core.Daten;
using BrataZa.Core.Dienste;
using BrataZa.Core.Druck;
using BrataZa.Core.Modelle;

namespace BrataZa.Tests;

public class MailingTests
{
    /// <summary>
    /// Creates a saved customer with a full postal address; mehr adjusts flags before saving.
    /// </summary>
    private static Kunde Kunde(BrataZaDb db, string nachname, string email, Action<Kunde>? mehr = null)
    {
        var stamm = new StammdatenDienst(db);
        var k = stamm.NeuerKunde();
        k.Anrede = "Frau"; k.Vorname = "Erika"; k.Nachname = nachname; k.Email = email;
        k.Strasse = "Hauptstraße 5"; k.Plz = "50667"; k.Ort = "Köln";
        mehr?.Invoke(k);
        stamm.Speichern(k);
        return k;
    }

    [Fact]
    public void Brief_schreiben_finden_als_pdf_und_versandt_vermerken()
    {
        using var t = new Testdatenbank();
        var kunde = Kunde(t.Db, "Beispiel", "erika@beispiel.de");
        var dienst = new BriefDienst(t.Db);
        var brief = dienst.Neu(kunde);
        // A letter without subject and text is refused.
        Assert.Throws<InvalidOperationException>(() => dienst.Speichern(brief));
        brief.Betreff = "Reparatur Ihrer Kette";
        brief.Text = "Ihre Kette ist fertig und kann abgeholt werden.";
        dienst.Speichern(brief);

        Assert.Equal(("Frau Erika Beispiel", "Sehr geehrte Frau Beispiel,"), (brief.Kundenname, brief.Briefanrede));
        // Every search word must match, ignoring case. "Uhr" appears nowhere, so the second search
        // finds nothing.
        Assert.Single(dienst.Liste("kette abgeholt"));
        Assert.Empty(dienst.Liste("Kette Uhr"));
        var ausgabe = new BelegAusgabe(t.Db, t.Ordner);
        var pdf = File.ReadAllBytes(ausgabe.BriefPdf(brief));
        Assert.Equal(1, FesteRechnung.Seiten(pdf));

        // Briefpapier aus den Einstellungen: nur ein lesbares PDF wird übernommen.
        var papier = Path.Combine(t.Ordner, "papier.pdf");
        File.WriteAllBytes(papier, pdf);
        // Taking over the letterhead keeps the letter at one page but makes the file larger.
        t.Db.HoleEinstellungen().BriefkopfEndkunde = ausgabe.BriefkopfUebernehmen(papier, "Endkunde");
        t.Db.SaveChanges();
        var mitKopf = File.ReadAllBytes(ausgabe.BriefPdf(brief, fuerEmail: true));
        Assert.Equal(1, FesteRechnung.Seiten(mitKopf));
        Assert.True(mitKopf.Length > pdf.Length);
        File.WriteAllText(papier, "kein PDF");
        // A file that is not a PDF is refused as a letterhead.
        Assert.Throws<InvalidOperationException>(() => ausgabe.BriefkopfUebernehmen(papier, "Endkunde"));

        // Marking the letter as sent logs an email contact, and deleting the letter removes that
        // entry again.
        dienst.Gesendet(brief, kunde.Email);
        Assert.Equal(Vorgangsart.Email, t.Db.Kundenvorgaenge.Single(v => v.KundeId == kunde.Id).Art);
        dienst.Loeschen(brief);
        Assert.Empty(t.Db.Kundenvorgaenge);
    }

    [Fact]
    public void Mailing_Empfaenger_auswaehlen_Text_und_Versand_merken()
    {
        using var t = new Testdatenbank();
        var erika = Kunde(t.Db, "Beispiel", "erika@beispiel.de");
        Kunde(t.Db, "Ohnewerbung", "o@beispiel.de", k => k.KeineWerbung = true);
        Kunde(t.Db, "Ohnemail", "");
        Kunde(t.Db, "Gesperrt", "g@beispiel.de", k => k.Gesperrt = true);
        Kunde(t.Db, "Lieferant", "l@beispiel.de", k => { k.IstKunde = false; k.IstLieferant = true; });
        var rundmail = new RundmailDienst(t.Db);

        // Only erika is selected. The customer without an address and the one who objected are
        // counted; the blocked customer and the supplier are dropped without being counted.
        var auswahl = rundmail.Auswaehlen(new Kundenkreise());
        Assert.Equal((erika.Id, 1, 1), (auswahl.Empfaenger.Single().Id, auswahl.OhneEmail, auswahl.Widersprochen));
        // Including suppliers adds the supplier to erika.
        Assert.Equal(2, rundmail.Auswaehlen(new Kundenkreise(Lieferanten: true)).Empfaenger.Count);

        // The salutation placeholder is filled in per customer. "-- \n" separates the signature,
        // and the unsubscribe link is appended.
        var text = RundmailDienst.TextFuer(RundmailDienst.AnredePlatzhalter + "\n\nNeue Kollektion.", erika, t.Db.HoleFirma(), false, "https://abmelden/1");
        Assert.StartsWith("Sehr geehrte Frau Beispiel,\n\nNeue Kollektion.\n\n-- \n", text);
        Assert.Contains("https://abmelden/1", text);

        var mailings = new MailingDienst(t.Db);
        // Even when called twice, the sample template exists only once.
        mailings.MusterAnlegen();
        mailings.MusterAnlegen();
        var vorlage = new Mailing { Art = MailingArt.Vorlage, Name = "Herbst", Betreff = "Herbstaktion", Text = text };
        mailings.Speichern(vorlage);
        Assert.Equal(["Herbst", MailingDienst.MusterName], mailings.Liste(MailingArt.Vorlage).Select(z => z.Titel));

        // Recording a send again under the same id adds to its recipient count (1 + 1 = 2). Only
        // Protokollieren writes a customer contact; VersandMerken writes none.
        var id = mailings.VersandMerken(vorlage, null, [erika], "Endkunden");
        mailings.VersandMerken(vorlage, id, [erika], "Endkunden");
        rundmail.Protokollieren(erika, vorlage.Betreff);
        Assert.Equal(2, mailings.Holen(id)!.Empfaengerzahl);
        Assert.Equal(1, mailings.Anzahl(MailingArt.Vorlage));
        Assert.Equal(Vorgangsart.Rundmail, t.Db.Kundenvorgaenge.Single().Art);
    }

    [Fact]
    public async Task Abmeldung_ueber_den_Link_wird_abgeholt_und_gesetzt()
    {
        using var t = new Testdatenbank();
        var erika = Kunde(t.Db, "Beispiel", "erika@beispiel.de");
        var dienst = new AbmeldeDienst(t.Db);
        // The secret is created once and then returned unchanged.
        var geheimnis = dienst.Geheimnis();
        Assert.Equal(geheimnis, dienst.Geheimnis());
        var code = AbmeldeDienst.Link(geheimnis, erika.Id, "http://x/").Split("&k=")[1];
        // The code from the link yields the customer id only with the secret it was made with.
        Assert.Equal(erika.Id, AbmeldeDienst.Pruefen(geheimnis, code));
        Assert.Null(AbmeldeDienst.Pruefen(AbmeldeDienst.NeuesGeheimnis(), code));

        // The server answers with the valid code and with one entry whose code does not verify.
        // Only the valid one takes effect.
        using var server = new LokalerServer(k =>
        {
            k.Response.ContentType = "application/json";
            k.Response.OutputStream.Write(System.Text.Encoding.UTF8.GetBytes(
                $$"""{"abmeldungen":[{"k":"{{code}}","zeit":1767225600},{"k":"99.0123456789abcdef","zeit":1}]}"""));
        });
        Assert.Equal(["Erika Beispiel"], await dienst.AbholenAsync(server: server.Adresse));
        // The fetch request carries the secret.
        Assert.StartsWith("/api/abmelden.php?abholen=1\ng=" + geheimnis, server.Anfragen[0]);
        Assert.True(t.Db.Kunden.Find(erika.Id)!.KeineWerbung);
        Assert.Equal(Vorgangsart.Abmeldung, t.Db.Kundenvorgaenge.Single().Art);
        // The same answer fetched again changes nothing, because the customer already objects to
        // advertising. She also drops out of the mailing selection.
        Assert.Empty(await dienst.AbholenAsync(server: server.Adresse));
        Assert.Empty(new RundmailDienst(t.Db).Auswaehlen(new Kundenkreise()).Empfaenger);
    }
}
