using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using BrataZa.Core.Dienste;
using BrataZa.Core.Lizenz;
using BrataZa.Core.Modelle;

namespace BrataZa.Tests;

/// <summary>Freischaltcodes nur mit einem Schlüsselpaar, das der Test selbst erzeugt und dem LizenzDienst übergibt.</summary>
public class LizenzTests
{
    private static readonly DateOnly Heute = DateOnly.FromDateTime(DateTime.Today);
    private static readonly Anmeldung Gueltig = new()
    {
        Vorname = "Erika", Nachname = "Beispiel", Strasse = "Hauptstraße 5", Plz = "50667", Ort = "Köln",
        Email = "erika@goldschmiede-beispiel.de", Wunsch = Edition.Test,
    };

    [Fact]
    public async Task Registrieren_Testphase_und_Freischaltcode_vom_Server()
    {
        using var t = new Testdatenbank();
        // A fresh key pair per test; the service gets only the public key.
        using var rsa = RSA.Create(2048);
        var dienst = new LizenzDienst(t.Db, rsa.ExportSubjectPublicKeyInfoPem());
        var id = dienst.InstallationsId();
        Assert.True(dienst.RegistrierungNoetig());
        dienst.Registrieren(dienst.Vorbereiten(Gueltig, "1.0"));
        Assert.False(dienst.RegistrierungNoetig());
        var status = dienst.Status(Heute);
        // The test phase runs 30 days from today.
        Assert.Equal((true, Heute.AddDays(30), $"Test bis {Heute.AddDays(30):dd.MM.yyyy}"), (status.ImTest, status.TestBis, status.Text));

        var code = LizenzCode.Erstellen(new LizenzDaten(id, "K-1", "Erika Beispiel", Edition.Goldschmiede, Heute.AddYears(1), Heute),
            rsa.ExportPkcs8PrivateKeyPem());
        Assert.Null(LizenzCode.Pruefen(code, id));
        // The local server answers by path: senden.php acknowledges, lizenz.php returns the code,
        // any other path returns version info.
        using var server = new LokalerServer(k => k.Response.OutputStream.Write(Encoding.UTF8.GetBytes(k.Request.Url!.AbsolutePath switch
        {
            "/api/senden.php" => "{\"ok\":true}",
            "/api/lizenz.php" => code,
            _ => "{\"version\":\"9.0\",\"url\":\"http://127.0.0.1/neu\"}",
        })));
        var neu = await dienst.ServerAbgleichAsync(new BrataZaServer(server.Adresse), new Version(1, 0), erzwingen: true);

        Assert.Equal(Edition.Goldschmiede, neu!.Edition);
        var e = t.Db.HoleEinstellungen();
        // After the sync the pending registration is cleared, the newer version is noted and the
        // edition flag is set.
        Assert.Equal(("", "9.0", true), (e.RegistrierungAusstehend, e.NeueVersion, e.Goldschmiede));
        // The registration packet follows the first line of the first request and opens only with
        // the private key.
        Assert.Contains("\"Nachname\":\"Beispiel\"", Paket.Entschluesseln(server.Anfragen[0].Split('\n', 2)[1], rsa.ExportPkcs8PrivateKeyPem()));
        Assert.True(dienst.Status(Heute).Bezahlt);
        // One day after GueltigBis the status falls back to Kostenlos.
        Assert.Equal(Edition.Kostenlos, dienst.Status(Heute.AddYears(1).AddDays(1)).Edition);
    }

    [Fact]
    public void Fremde_aeltere_oder_veraenderte_Codes_abgelehnt_Zahlungssperre_greift()
    {
        using var t = new Testdatenbank();
        using var rsa = RSA.Create(2048);
        var oeffentlich = rsa.ExportSubjectPublicKeyInfoPem();
        var dienst = new LizenzDienst(t.Db, oeffentlich);
        var id = dienst.InstallationsId();
        string Code(Edition ed, DateOnly ausgestellt, string? fuer = null, bool komplett = false) => LizenzCode.Erstellen(
            new LizenzDaten(fuer ?? id, "K-1", "Test", ed, Heute.AddYears(1), ausgestellt, Komplett: komplett), rsa.ExportPkcs8PrivateKeyPem());

        var handwerk = Code(Edition.Handwerk, Heute);
        // A service without this public key rejects a code signed with the private key.
        Assert.Throws<InvalidOperationException>(() => new LizenzDienst(t.Db).Eintragen(handwerk));
        dienst = new LizenzDienst(t.Db, oeffentlich);
        Assert.Equal(Edition.Handwerk, dienst.Eintragen(handwerk).Edition);
        Assert.Throws<InvalidOperationException>(() => dienst.Eintragen(Code(Edition.Goldschmiede, Heute, "andere Installation")));
        // Rejected: a code issued before the one already entered.
        Assert.Throws<InvalidOperationException>(() => dienst.Eintragen(Code(Edition.Goldschmiede, Heute.AddDays(-1))));
        // Header and payload from one code with the signature from another.
        var falsch = "WK1." + Code(Edition.Beta, Heute).Split('.')[1] + "." + handwerk.Split('.')[2];
        Assert.Throws<InvalidOperationException>(() => dienst.Eintragen(falsch));

        dienst.Eintragen(Code(Edition.Gesperrt, Heute));
        Assert.Equal((true, false, false), (dienst.Status(Heute).Zahlungssperre, dienst.Status(Heute).AboNoetig, dienst.Komplettsperre()));
        t.Db.Briefe.Add(new Brief { Kundenname = "Erika Beispiel", Betreff = "Angebot" });
        // Under Gesperrt every SaveChanges throws, not just finalising.
        Assert.StartsWith("BrataZa ist zurzeit gesperrt", Assert.Throws<InvalidOperationException>(() => t.Db.SaveChanges()).Message);
        // Discards the rejected Brief so it is not saved again.
        t.Db.ChangeTracker.Clear();
        dienst.Eintragen(Code(Edition.Gesperrt, Heute, komplett: true));
        Assert.True(dienst.Komplettsperre());
    }

    [Fact]
    public void Umsatzgrenze_Frist_Sperre_und_Aufschub_durch_Abo_Anfrage()
    {
        using var t = new Testdatenbank();
        var monat = new DateOnly(Heute.Year, Heute.Month, 1);
        for (var m = 1; m <= 3; m++)
            t.Db.Belege.Add(new Beleg { Art = Belegart.Rechnung, Status = Belegstatus.Festgeschrieben, Nummer = $"RE-{m}", Datum = monat.AddMonths(-m), SummeNetto = 3000m });
        t.Db.Belege.Add(new Beleg { Art = Belegart.Rechnung, Datum = monat.AddMonths(-1), SummeNetto = 9000m });
        t.Db.Belege.Add(new Beleg { Art = Belegart.Rechnung, Status = Belegstatus.Festgeschrieben, Nummer = "RE-4", Datum = monat, SummeNetto = 9000m });
        t.Db.SaveChanges();
        var dienst = new LizenzDienst(t.Db);
        // The unfinalised 9000 and the current month's 9000 do not count: (3 × 3000) / 3 = 3000.
        Assert.Equal(3000m, dienst.Umsatzschnitt(Heute));
        var status = dienst.FristAktualisieren(Heute);
        Assert.Equal((true, Heute.AddDays(30), false), (status.AboNoetig, status.SperreAb, status.Gesperrt));

        var e = t.Db.HoleEinstellungen();
        // Moving GrenzeSeit back 30 days makes the grace period end today.
        e.GrenzeSeit = Heute.AddDays(-30);
        t.Db.SaveChanges();
        Assert.True(dienst.Status(Heute).Gesperrt);
        var belege = new BelegDienst(t.Db);
        var rechnung = belege.Neu(Belegart.Rechnung);
        belege.Speichern(rechnung);
        Assert.Equal(LizenzDienst.SperrText, Assert.Throws<InvalidOperationException>(() => belege.Festschreiben(rechnung)).Message);

        // A pending subscription request lifts the lock and sets the deadline 30 days ahead.
        e.AboAngefragtAm = DateTime.Now;
        t.Db.SaveChanges();
        Assert.Equal((false, Heute.AddDays(30)), (dienst.Status(Heute).Gesperrt, dienst.Status(Heute).SperreAb));
        e.TestBis = Heute;
        Assert.False(dienst.Status(Heute).AboNoetig);
        Assert.Null(dienst.FristAktualisieren(Heute).SperreAb);
    }

    [Fact]
    public async Task Anbieter_uebernimmt_Registrierung_und_schaltet_die_Installation_frei()
    {
        using var kunde = new Testdatenbank();
        using var anbieter = new Testdatenbank();
        using var rsa = RSA.Create(2048);
        var dienst = new LizenzDienst(kunde.Db, rsa.ExportSubjectPublicKeyInfoPem());
        dienst.Registrieren(dienst.Vorbereiten(Gueltig, "1.0"));
        var umschlag = kunde.Db.HoleEinstellungen().RegistrierungAusstehend;
        using var server = new LokalerServer(k =>
        {
            if (k.Request.HttpMethod == "GET")
                k.Response.OutputStream.Write(JsonSerializer.SerializeToUtf8Bytes(new[] { new BrataZaServer.Eingang("a1", umschlag) }));
        });
        var verlag = new AnbieterDienst(anbieter.Db, rsa.ExportPkcs8PrivateKeyPem());

        var u = Assert.Single(await verlag.AbholenAsync(new BrataZaServer(server.Adresse), "token"));
        var k = Assert.Single(verlag.Installationen());
        Assert.Equal((true, dienst.InstallationsId(), "Erika", "Beispiel", "50667", "erika@goldschmiede-beispiel.de", $"Test bis {Heute.AddDays(30):dd.MM.yyyy}"),
            (u.Neu, k.WkInstallationsId, k.Vorname, k.Nachname, k.Plz, k.Email, k.WkStatus));
        // The second request deletes the fetched entry a1 from the server.
        Assert.EndsWith("{\"loeschen\":[\"a1\"]}", server.Anfragen[1]);

        var daten = dienst.Eintragen(verlag.Freischalten(k, Edition.Goldschmiede, Heute.AddYears(1)));
        Assert.Equal((Edition.Goldschmiede, Heute.AddYears(1), "Erika Beispiel"), (daten.Edition, daten.GueltigBis, daten.Name));
        Assert.Equal((Edition.Goldschmiede, true), (dienst.Status(Heute).Edition, dienst.Status(Heute).Bezahlt));
        Assert.False(LizenzCode.SchluesselPasst(rsa.ExportPkcs8PrivateKeyPem()));
    }

    [Theory]
    [InlineData("Nachname", "Mustermann", "Bitte Ihren richtigen Namen eintragen.")]
    [InlineData("Strasse", "Hauptstraße", "Bitte bei der Straße auch die Hausnummer angeben.")]
    [InlineData("Plz", "12345", "Die Postleitzahl scheint nicht zu stimmen.")]
    [InlineData("Email", "erika@mailinator.com", "Bitte eine E-Mail-Adresse angeben, unter der Sie dauerhaft erreichbar sind (keine Wegwerf- oder Beispieladresse).")]
    public void Registrierung_mit_unsinnigen_Angaben_wird_abgelehnt(string feld, string wert, string meldung)
    {
        // The `with` copy keeps the shared Gueltig unchanged; reflection sets the property named
        // by the test case.
        var anmeldung = Gueltig with { };
        typeof(Anmeldung).GetProperty(feld)!.SetValue(anmeldung, wert);
        Assert.Empty(Gueltig.Pruefen());
        Assert.Equal(meldung, Assert.Single(anmeldung.Pruefen()));
        using var t = new Testdatenbank();
        Assert.Throws<InvalidOperationException>(() => new LizenzDienst(t.Db).Registrieren(anmeldung));
        // A rejected registration stores nothing and starts no test phase.
        Assert.Equal(("", null), (t.Db.HoleEinstellungen().RegistrierungAusstehend, t.Db.HoleEinstellungen().TestBis));
    }
}
