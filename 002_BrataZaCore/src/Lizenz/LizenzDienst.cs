using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using BrataZa.Core.Daten;
using BrataZa.Core.Dienste;
using BrataZa.Core.Modelle;

namespace BrataZa.Core.Lizenz;

/// <summary>
/// Alles rund um den Freischaltcode: Erstell-Anmeldung, Freischaltung, Prüfung und Sperre.
/// </summary>
public class LizenzDienst
{
    private BrataZaDb vk;
    private readonly string _schluessel;
    /// <summary>Testphase: so viele Tage lang gilt die volle Edition.</summary>
    public const int TestTage = 30;

    /// <summary>Meldung der kostenfreien Zahlungssperre (kein Login, nur kostenpflichtige Bestandteile gesperrt).</summary>
    public const string ZahlungssperreText = "BrataZa ist zurzeit gesperrt, weil eine Zahlung für Ihr Abo offen ist. Neue Rechnungen, Angebote, Aufträge, Lieferscheine, Bestellungen, Briefe und Kalkulationen lassen sich deshalb nicht anlegen oder ändern.\n\nAlle bisherigen Daten können Sie weiter ansehen, drucken, als PDF speichern und sichern. Sobald die Zahlung eingegangen ist, schaltet sich BrataZa automatisch wieder frei. Die Kontaktdaten finden Sie auf anbieter.example.";

    /// <summary>Meldung der kompletten, frei abschaltbaren Server-Sperre.</summary>
    public const string KomplettsperreText = "Diese Installation von BrataZa wurde gesperrt, zum Beispiel weil die Angaben bei der Registrierung nicht gestimmt haben.\n\nIhre bisherigen Daten gehen dabei nicht verloren: Mit „Meine Daten sichern“ speichern Sie sie jederzeit auf einen USB-Stick oder in einen Ordner. Wenn Sie meinen, dass es sich um einen Irrtum handelt, melden Sie sich bitte bei uns.";

    public const string SperrText =
        "Ihr Umsatz liegt seit über einem Monat über der kostenlosen Grenze, deshalb lassen sich ohne Abo keine neuen Rechnungen mehr erstellen. " +
        "Alle bisherigen Belege, Kunden und Artikel können Sie weiter ansehen, drucken und sichern.\n\n" +
        "Mit einem Abo geht es sofort weiter: Einstellungen → „Ihr BrataZa“ → „Abo abschließen …“.";

    /// <param name="oeffentlicherSchluessel">Schlüssel, mit dem sich die Anmeldung verschlüsselt.</param>
    public LizenzDienst(BrataZaDb db, string? oeffentlicherSchluessel = null)
    {
        vk = db;
        _schluessel = SchluesselSetzen(vk, oeffentlicherSchluessel ??
            "-----BEGIN PUBLIC KEY-----\n" +
            "MIIBojANBgkqhkiG9w0BAQEFAAOCAY8AMIIBigKCAYEAyEDOgZs+RoLiRCL9tCOu\n" +
            "kek5lekWbH+dXwquV69/XlXReTDqK2uMT91XbCO3w4VDxh4Fy3xyUsEIFOeuCzP4\n" +
            "pxuNix3hGQIX2D4tDfMrLac/otU8NMO2c5oiSEKN+P4sKgzfdlhSUBDG7xIrqHG2\n" +
            "kiOYdPzHxhEp6fo9tahz7r4pDmtbn1uiBizUU3/LBL01MJIa0PWj/e++RH5jJpoZ\n" +
            "vZWT2IJP57/praV1/+ujKQI9vpVbA0TGMJnpaPDl5zl/2Cg/ujxoEQjvyV7NtSLH\n" +
            "PGc55CvRocnjEX2cy3ZdCfqUvAXGgN8OxlzFyMAxwwXklYjRBj5QV47qqHHMcOYC\n" +
            "PjwLD2DwiMQ3YOFg4xWtTx8MbNZCAQYaHQLeoXGspZfmEP1rGnQzzyPjHjqHFT9I\n" +
            "DOPCJsvHgXz7vq/QmjaWjm7WVZkHRXoC2aXURsySPtK80eWRFbcinBtQhZFEGW6O\n" +
            "lIq8Y6rwM1zG0uXl2GRjsa12bGhGjlQsxn/rlXTw4KFdAgMBAAE=\n" +
            "-----END PUBLIC KEY-----");
    }

    private static string SchluesselSetzen(BrataZaDb db, string schluessel) => db.LizenzSchluessel = schluessel;

    public static bool IstAnbieter { get; set; }

    /// <summary>Geräte-Id: wird beim ersten Bedarf erzeugt.</summary>
    public string InstallationsId()
    {
        var e = vk.HoleEinstellungen();
        if (e.InstallationsId == "")
        {
            e.InstallationsId = Guid.NewGuid().ToString("N");
            vk.SaveChanges();
        }
        return e.InstallationsId;
    }

    /// <summary>Muss beim Start erfasst und an den Server gemeldet werden?</summary>
    public bool RegistrierungNoetig()
    {
        var e = vk.HoleEinstellungen();
        return e.RegistriertAm == null && e.RegistrierungAusstehend == "" && !IstAnbieter;
    }

    /// <summary>Der derzeit eingetragene Freischaltcode, geprüft.</summary>
    public LizenzDaten? Lizenz()
    {
        var code = vk.HoleEinstellungen().Lizenzcode;
        return code == "" ? null : LizenzCode.Pruefen(code, InstallationsId(), _schluessel);
    }

    /// <summary>Umsatzschnitt der letzten drei abgeschlossenen Monate (Netto, ohne Entwürfe).</summary>
    public decimal Umsatzschnitt(DateOnly heute)
    {
        // Drei abgeschlossene Monate vor dem laufenden: November..Januar zum Beispiel.
        var bis = new DateOnly(heute.Year, heute.Month, 1).AddDays(-1);
        // Example: heute = 15 February gives von = 1 November and bis = 31 January, so the running
        // month never counts. Both bounds are inclusive.
        var von = new DateOnly(heute.Year, heute.Month, 1).AddMonths(-3);
        // Cancellation invoices are summed together with invoices, so their amounts offset the
        // invoices they cancel. Drafts never count.
        var summe = vk.Belege.AsNoTracking()
            .Where(b => (b.Art == Belegart.Rechnung || b.Art == Belegart.Stornorechnung)
                        && b.Status != Belegstatus.Entwurf
                        && b.Datum >= von && b.Datum <= bis)
            .Select(b => b.SummeNetto)
            .AsEnumerable()
            .Sum();
        // The divisor is always 3, even if the business has existed for less than three months. A
        // total of 7,600.00 gives 2,533.33.
        return Math.Round(summe / 3, 2);
    }

    public LizenzStatus Status(DateOnly heute)
    {
        var e = vk.HoleEinstellungen();
        // Lizenz() returns null when no code is stored or the code fails the check, so from here
        // on null means the free edition.
        var lizenz = Lizenz();
        // Abgelaufene Berechtigung wirkt wie keine: wird die Datenbank im
        // abgelaufenen Zustand kopiert, lebt die Berechtigung nicht auf einem
        // anderen Rechner weiter. Der Zeitraum wird mit dem Code selbst geprüft.
        if (lizenz is not null && lizenz.Edition != Edition.Gesperrt && !lizenz.Gueltig(heute))
            lizenz = lizenz with { Edition = Edition.Kostenlos };
        var schnitt = Umsatzschnitt(heute);
        // A test phase counts if either the stored end date has not passed or a still valid test
        // code is entered.
        var test = e.TestBis is { } bis && heute <= bis
                   || lizenz is { Edition: Edition.Test } l && l.Gueltig(heute);
        // Der Anbieter selbst braucht kein Abo.
        bool ohneAbo = !IstAnbieter && schnitt > 2500m;
        var status = new LizenzStatus(
            lizenz?.Edition ?? Edition.Kostenlos,
            lizenz,
            schnitt,
            ohneAbo,
            test,
            e.TestBis);
        // Without a recorded GrenzeSeit there is no deadline yet. FristAktualisieren sets it, so
        // Status alone never blocks.
        if (!status.AboNoetig || e.GrenzeSeit is not { } seit) return status;
        // Example: limit exceeded since 1 March gives a block from 31 March. A request on 20 March
        // moves it to 19 April. An earlier request never shortens the deadline.
        var abWann = seit.AddDays(TestTage);
        // Wer ein Abo angefragt hat, behält trotz überschrittener Grenze noch einen Monat Fristverlängerung.
        if (e.AboAngefragtAm is { } angefragt && DateOnly.FromDateTime(angefragt).AddDays(TestTage) > abWann)
            abWann = DateOnly.FromDateTime(angefragt).AddDays(TestTage);
        // Gesperrt becomes true on the SperreAb day itself, not the day after.
        return status with { SperreAb = abWann, Gesperrt = heute >= abWann };
    }
    /// <summary>
    /// GrenzeSeit is set only on the first day the limit is exceeded and cleared as soon as it is
    /// not. That keeps the deadline from moving forward on every call.
    /// </summary>
    public LizenzStatus FristAktualisieren(DateOnly heute)
    {
        var e = vk.HoleEinstellungen();
        var ohneAbo = Status(heute).AboNoetig;
        if (ohneAbo && e.GrenzeSeit is null)
            e.GrenzeSeit = heute;
        else if (!ohneAbo && e.GrenzeSeit is not null)
            e.GrenzeSeit = null;
        else
            return Status(heute);
        vk.SaveChanges();
        return Status(heute);
    }

    /// <summary>Wirft eine verständliche Meldung, wenn neue Belege nicht mehr erlaubt sind.</summary>
    public void SperrePruefen(DateOnly heute)
    {
        // Only the revenue block is checked here. Komplettsperre and the payment block are queried
        // separately.
        if (Status(heute).Gesperrt)
            throw new InvalidOperationException(SperrText);
    }

    /// <summary>Komplette Sperre laut eingetragenem Freischaltcode.</summary>
    public bool Komplettsperre() => Lizenz() is { Komplettsperre: true };

    /// <summary>Goldschmiede-Bestandteile in einer laufenden Testphase frei, sonst nur mit passender Edition.</summary>
    public bool GoldschmiedeErlaubt(DateOnly heute)
    {
        // Der Anbieter hat immer alles frei.
        if (IstAnbieter) return true;
        var e = vk.HoleEinstellungen();
        var lizenz = Lizenz();
        if (lizenz is { Edition: Edition.Beta or Edition.Goldschmiede } && lizenz.Gueltig(heute))
            return true;
        if (lizenz is { Edition: Edition.Test } && lizenz.Gueltig(heute)) return true;
        if (e.TestBis is { } bis && heute <= bis) return true;
        // Without a completed registration this stays true. After it, the components remain free
        // for 30 days from the send date, inclusive.
        return e.RegistriertAm is not { } am || heute <= DateOnly.FromDateTime(am).AddDays(TestTage);
    }

    /// <summary>Im laufenden Programm freischalten, Neustart nicht nötig.</summary>
    public void FreigabeAktualisieren(DateOnly heute) => Freigabe.Goldschmiede = GoldschmiedeErlaubt(heute);

    /// <summary>Trägt die bestätigte E-Mail-Adresse samt Nachweis ein.</summary>
    public void EmailBestaetigt(string email, string nachweis)
    {
        var e = vk.HoleEinstellungen();
        e.EmailBestaetigt = email.Trim();
        e.EmailNachweis = nachweis;
        vk.SaveChanges();
    }

    /// <summary>Darf der Hinweis jetzt gezeigt werden? (Wöchentlich, ab einer Woche vor der Sperre täglich.)</summary>
    public bool GrenzhinweisZeigen(DateOnly heute)
    {
        var e = vk.HoleEinstellungen();
        var status = Status(heute);
        if (!status.AboNoetig) return false;
        // Daily from seven days before SperreAb, weekly before that. Without a deadline the
        // interval is always weekly.
        var intervall = status.SperreAb is { } bis && heute >= bis.AddDays(-7) ? 1 : 7;
        // Checking also records the date, so a true result counts as shown. Callers must display
        // the notice each time they get true.
        if (e.GrenzeHinweisAm is { } zuletzt && zuletzt.AddDays(intervall) > heute) return false;
        e.GrenzeHinweisAm = heute;
        vk.SaveChanges();
        return true;
    }

    /// <summary>Ergänzt die Anmeldung um Geräte-Id, Version, Zeitpunkt und bereinigte IBAN.</summary>
    public Anmeldung Vorbereiten(Anmeldung a, string version) => a with
    {
        InstallationsId = InstallationsId(),
        Version = version,
        Zeitpunkt = DateTime.Now,
        Iban = IbanPruefer.Normalisieren(a.Iban)
    };

    /// <summary>Registrierung: Paket verschlüsseln und zum Senden merken.</summary>
    public void Registrieren(Anmeldung a)
    {
        // Invalid input throws before anything is stored, so a failed call leaves no pending
        // package and no test phase.
        var fehler = a.Pruefen();
        if (fehler.Count > 0) throw new InvalidOperationException(string.Join("\n", fehler));
        var e = vk.HoleEinstellungen();
        e.RegistrierungAusstehend = Paket.Verschluesseln(JsonSerializer.Serialize(a), _schluessel);
        // Die Testphase gibt es nur einmal.
        if (a.Wunsch == Edition.Test && e.TestBis is null)
            e.TestBis = DateOnly.FromDateTime(DateTime.Today).AddDays(TestTage);
        // Company data and the pending package are stored in the same SaveChanges.
        FirmaErgaenzen(a);
        vk.SaveChanges();
    }

    /// <summary>Abo nach der Testphase anfragen: eigenes Paket, begonnene Testphase bleibt bestehen.</summary>
    public void AboAnmelden(Anmeldung a)
    {
        var fehler = a.Pruefen();
        if (fehler.Count > 0) throw new InvalidOperationException(string.Join("\n", fehler));
        var e = vk.HoleEinstellungen();
        // Eigenes Paket: noch nicht abgeholtes Testphasen-Paket darf den Wechsel nicht überschreiben.
        e.AboAusstehend = Paket.Verschluesseln(JsonSerializer.Serialize(a), _schluessel);
        // The request time moves the block deadline in Status, even before the package has been
        // sent.
        e.AboAngefragtAm = DateTime.Now;
        vk.SaveChanges();
    }

    /// <summary>Am Rechner bereits vorhandene Firmendaten gehen vor: überschrieben wird nur Leeres.</summary>
    private void FirmaErgaenzen(Anmeldung a)
    {
        var f = vk.HoleFirma();
        if (f.Name == "") f.Name = a.Firma != "" ? a.Firma : $"{a.Vorname} {a.Nachname}".Trim();
        if (f.Inhaber == "") f.Inhaber = $"{a.Vorname} {a.Nachname}".Trim();
        if (f.Strasse == "") f.Strasse = a.Strasse;
        if (f.Plz == "") f.Plz = a.Plz;
        if (f.Ort == "") f.Ort = a.Ort;
        if (f.Telefon == "") f.Telefon = a.Telefon;
        if (f.Email == "") f.Email = a.Email;
    }

    /// <summary>Ausstehende Meldungen an den Server senden.</summary>
    public async Task<bool> AusstehendeSendenAsync(BrataZaServer server)
    {
        var e = vk.HoleEinstellungen();
        var gesendet = false;
        // Registrierung und Abo einzeln behandeln: schlägt die eine fehl, geht die andere nicht verloren.
        if (e.RegistrierungAusstehend != "" && await server.SendenAsync(e.RegistrierungAusstehend))
        {
            e.RegistrierungAusstehend = "";
            e.RegistriertAm = DateTime.Now;
            gesendet = true;
        }
        if (e.AboAusstehend != "" && await server.SendenAsync(e.AboAusstehend))
        {
            e.AboAusstehend = "";
            gesendet = true;
        }
        // Saved unconditionally, even when nothing was sent.
        vk.SaveChanges();
        return gesendet;
    }

    /// <summary>Freischaltcode eintragen; ein älterer als der eingetragene wird abgelehnt.</summary>
    public LizenzDaten Eintragen(string code)
    {
        // The code must belong to this installation's id, so a copied code is rejected here.
        var neu = LizenzCode.Pruefen(code, InstallationsId(), _schluessel)
                  ?? throw new InvalidOperationException("Der Freischaltcode ist ungültig oder gehört zu einer anderen Installation.");
        var alt = Lizenz();
        // A code of the same age as the entered one is accepted. Only a strictly older one is
        // rejected.
        if (alt is not null && neu.AelterAls(alt))
            throw new InvalidOperationException("Dieser Freischaltcode ist älter als der eingetragene und gilt nicht mehr.");
        var e = vk.HoleEinstellungen();
        e.Lizenzcode = code.Trim();
        // The Goldschmiede flag is only ever set here, never cleared, even if a later code has
        // another edition.
        if (neu.Edition == Edition.Goldschmiede) e.Goldschmiede = true;
        vk.SaveChanges();
        return neu;
    }

    /// <summary>Ist die angebotene Version neuer als die laufende? Ohne lesbare Versionsnummer: nein.</summary>
    public static bool IstNeuer(string version, Version aktuell) =>
        Version.TryParse(version, out var neu) && neu > aktuell;

    /// <summary>
    /// Holt höchstens alle zwölf Stunden Freischaltcode und Versionsnachricht vom Server.
    /// </summary>
    public async Task<LizenzDaten?> ServerAbgleichAsync(BrataZaServer server, Version aktuell, bool erzwingen = false)
    {
        var e = vk.HoleEinstellungen();
        // Pending packages go out on every call, even when the twelve-hour limit stops the rest.
        await AusstehendeSendenAsync(server);
        // Ist die bekannte Version inzwischen eingespielt, gibt es nichts mehr zu melden.
        if (e.NeueVersion != "" && !IstNeuer(e.NeueVersion, aktuell))
        {
            e.NeueVersion = "";
            e.NeueVersionUrl = "";
            // Resetting the check time lets the next call query the server right away after an
            // update.
            e.LetzteServerPruefung = null;
            vk.SaveChanges();
        }
        // Ohne Erzwingen höchstens alle zwölf Stunden.
        if (!erzwingen && e.LetzteServerPruefung is { } zuletzt && zuletzt > DateTime.Now.AddHours(-12))
            return null;
        LizenzDaten? neu = null;
        // Der Server kennt die Installation erst nach Registrierung oder Abo-Anfrage.
        if (e.RegistriertAm is not null || e.AboAngefragtAm is not null)
        {
            var code = await server.LizenzHolenAsync(InstallationsId());
            // An unchanged code is skipped, so repeated checks do not rewrite the same code.
            if (code is not null && code != e.Lizenzcode)
            {
                var geholt = LizenzCode.Pruefen(code, InstallationsId(), _schluessel);
                var eingetragen = Lizenz();
                // An older server code is silently ignored here, so Eintragen never throws on that
                // case.
                if (geholt is not null && (eingetragen is null || !geholt.AelterAls(eingetragen)))
                    neu = Eintragen(code);
            }
        }
        // A missing answer (null) keeps the stored version notice. Only a real answer can clear
        // it.
        var info = await server.VersionHolenAsync();
        if (info is not null && IstNeuer(info.Version, aktuell))
        {
            e.NeueVersion = info.Version;
            e.NeueVersionUrl = info.Url;
        }
        else if (info is not null)
        {
            e.NeueVersion = "";
            e.NeueVersionUrl = "";
        }
        // The check time is set even when no code or version came back.
        e.LetzteServerPruefung = DateTime.Now;
        vk.SaveChanges();
        return neu;
    }
}

/// <summary>
/// Verschlüsselte Paketform: zufälliger Schlüssel, mit öffentlichem RSA-Schlüssel gesichert,
/// Inhalt mit AES-GCM verschlüsselt.
/// </summary>
public static class Paket
{
    private record Umschlag(int V, string K, string N, string C, string T);

    public static string Verschluesseln(string inhalt, string oeffentlicherSchluessel)
    {
        using var rsa = RSA.Create();
        rsa.ImportFromPem(oeffentlicherSchluessel);
        // 32 random bytes give an AES-256 key. A new key and a 12-byte nonce are drawn for each
        // package, so no nonce repeats under one key.
        var schluessel = RandomNumberGenerator.GetBytes(32);
        var iv = RandomNumberGenerator.GetBytes(12);
        var roh = Encoding.UTF8.GetBytes(inhalt);
        var cipher = new byte[roh.Length];
        // The 16-byte tag must match the tag size passed to AesGcm. Entschluesseln uses the same
        // size.
        var tag = new byte[16];
        using (var aes = new AesGcm(schluessel, 16))
            aes.Encrypt(iv, roh, cipher, tag);
        // Only the holder of the private key can recover the AES key. OAEP with SHA-256 must match
        // on both sides.
        var gesicherterSchluessel = rsa.Encrypt(schluessel, RSAEncryptionPadding.OaepSHA256);
        // The key is wiped once it exists only in its RSA-encrypted form.
        CryptographicOperations.ZeroMemory(schluessel);
        return JsonSerializer.Serialize(new Umschlag(1,
            Convert.ToBase64String(gesicherterSchluessel),
            Convert.ToBase64String(iv),
            Convert.ToBase64String(cipher),
            Convert.ToBase64String(tag)));
    }

    public static string Entschluesseln(string umschlag, string privaterSchluessel)
    {
        var u = JsonSerializer.Deserialize<Umschlag>(umschlag) ?? throw new InvalidDataException("Leeres Paket.");
        // Only format 1 is read. Any other value throws before any key is used.
        if (u.V != 1) throw new InvalidDataException("Unbekanntes Paketformat.");
        using var rsa = RSA.Create();
        rsa.ImportFromPem(privaterSchluessel);
        var schluessel = rsa.Decrypt(Convert.FromBase64String(u.K), RSAEncryptionPadding.OaepSHA256);
        var cipher = Convert.FromBase64String(u.C);
        var roh = new byte[cipher.Length];
        using var aes = new AesGcm(schluessel, 16);
        // A changed ciphertext, nonce or tag makes Decrypt throw instead of returning altered
        // text.
        aes.Decrypt(Convert.FromBase64String(u.N), cipher, Convert.FromBase64String(u.T), roh);
        return Encoding.UTF8.GetString(roh);
    }
}
