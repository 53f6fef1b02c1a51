using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using BrataZa.Core.Daten;
using BrataZa.Core.Dienste;
using BrataZa.Core.Modelle;

namespace BrataZa.Core.Lizenz;

/// <summary>Beim Anbieter: nimmt Anmeldungen aus dem Briefkasten entgegen und schaltet frei.</summary>
public class AnbieterDienst(BrataZaDb db, string privaterSchluessel, string token = "")
{
    private readonly BrataZaDb _db = db;
    private readonly string _privaterSchluessel = privaterSchluessel;
    private readonly string _token = token;

    /// <summary>Nachweis, dass die Anmeldung von einer mit dem Anbieter-Token paketierten
    /// Aufklappseite aus BrataZa selbst kam (geteiltes Geheimnis).</summary>
    public static string Nachweis(string token, string installationsId, string email)
    {
        return Convert.ToHexStringLower(HMACSHA256.HashData(
            Encoding.UTF8.GetBytes(token),
            Encoding.UTF8.GetBytes(installationsId + "|" + email.Trim().ToLowerInvariant())));
    }

    /// <summary>Prüft den Nachweis. Ohne eingestelltes Token gibt es nichts zu prüfen.</summary>
    public bool? EmailBestaetigt(Anmeldung a)
    {
        if (_token == "") return null;
        // The comparison takes constant time, so how long it runs does not reveal how many leading
        // characters matched. An empty proof is rejected outright.
        return a.EmailNachweis != "" && CryptographicOperations.FixedTimeEquals(
            Encoding.ASCII.GetBytes(a.EmailNachweis),
            Encoding.ASCII.GetBytes(Nachweis(_token, a.InstallationsId, a.Email)));
    }

    /// <summary>Öffnet einen Briefumschlag mit dem privaten Schlüssel des Anbieters.</summary>
    public Anmeldung Oeffnen(string umschlag)
    {
        return JsonSerializer.Deserialize<Anmeldung>(Paket.Entschluesseln(umschlag, _privaterSchluessel))
            ?? throw new InvalidDataException("Leere Anmeldung.");
    }

    /// <summary>Übernimmt eine Anmeldung in den Kundenbestand.</summary>
    public Uebernahme Uebernehmen(Anmeldung a)
    {
        void Setzen(string wert, Action<string> ziel)
        {
            if (wert.Trim() != "") ziel(wert.Trim());
        }

        // Vormerkung für die Mac-Version: kein Schlüssel, nur der Eintrag.
        if (a.Art == "Mac-Vormerkung") return MacVormerken(a);

        // Ein Kunde pro Installation.
        var k = _db.Kunden.FirstOrDefault(x => x.WkInstallationsId == a.InstallationsId);

        // Diese Adresse gibt es im Bestand schon, sie hat aber nie etwas von einer Anmeldung
        // erfahren. Sie wird die des Programms, statt es noch einmal als Kunden zu führen.
        var alt = false;
        if (k is null)
        {
            // Passing 0 as ohneId excludes no customer here, assuming no stored customer has Id 0.
            // Only entries without an installation and without a block are candidates.
            var v = VorhandeneAdresse(a.Firma, a.Vorname, a.Nachname, a.Plz, a.Ort, a.Email, 0);
            if (v is not null)
            {
                k = v;
                alt = true;
                k.WkInstallationsId = a.InstallationsId;
                k.IstKunde = true;
                // Nur ausfüllen, was der Bestand nicht hat. Was da steht, ist ein Kunde, und
                // sein Name und seine Anrede gehören nicht der Anmeldung.
                Ergaenzen(k, a.Firma, a.Vorname, a.Nachname, a.Strasse,
                    a.Plz, a.Ort, a.Telefon, a.Email, a.Branche);
            }
        }

        var neu = k is null;

        // A matched existing address skips this block. Its filled fields were already completed by
        // Ergaenzen, and overwriting them here would replace the name and salutation already on
        // file. A customer found by installation id is overwritten with every non-empty value from
        // the registration.
        if (k is null || !alt)
        {
            k ??= new Kunde { WkInstallationsId = a.InstallationsId, Typ = Kundentyp.Geschaeftskunde, IstKunde = true };
            Setzen(a.Firma, v => k.Firma = v);
            Setzen(a.Vorname, v => k.Vorname = v);
            Setzen(a.Nachname, v => k.Nachname = v);
            Setzen(a.Strasse, v => k.Strasse = v);
            Setzen(a.Plz, v => k.Plz = v);
            Setzen(a.Ort, v => k.Ort = v);
            Setzen(a.Telefon, v => k.Telefon = v);
            Setzen(a.Email, v => k.Email = v);
            Setzen(a.Branche, v => k.Branche = v);
        }

        var text = (a.Wunsch == Edition.Goldschmiede ? "Goldschmiede" : "Handwerk")
            + " " + (a.Jaehrlich ? "jährlich" : "monatlich");
        string notiz;

        if (a.Art == "Abo")
        {
            k.Zahlungsart = Zahlungsart.Lastschrift;
            k.Kontoinhaber = a.Kontoinhaber.Trim();
            k.Iban = IbanPruefer.Normalisieren(a.Iban);
            k.Mandatsdatum = a.MandatAm.HasValue
                ? DateOnly.FromDateTime(a.MandatAm.Value) : DateOnly.FromDateTime(a.Zeitpunkt);
            k.Mandatsart = Mandatsart.Basis;
            k.WkStatus = "Abo angefragt: " + text;
            notiz = "Abo angefragt: " + text + ", SEPA-Mandat erteilt"
                + (a.AgbAm.HasValue ? $", AGB akzeptiert am {a.AgbAm.Value:dd.MM.yyyy HH:mm}" : "");
        }
        else
        {
            // A trial runs 30 days from the registration time. For example, a registration on
            // 01.03 shows "Test bis 31.03.yyyy".
            k.WkStatus = a.Wunsch == Edition.Test
                ? $"Test bis {DateOnly.FromDateTime(a.Zeitpunkt).AddDays(30):dd.MM.yyyy}"
                : "Kostenlos (Kleinunternehmer)";
            notiz = "Registriert: " + k.WkStatus + (a.Goldschmiede ? ", nutzt Goldschmiede-Funktionen" : "");
        }

        if (alt) notiz += ", mit vorhandener Adresse zusammengeführt" + AbweichendeEmail(k, a.Email);
        // EmailBestaetigt returns null when no token is set. In that case the note gets no remark
        // either way.
        notiz += EmailBestaetigt(a) is true ? ", E-Mail-Adresse bestätigt" :
            EmailBestaetigt(a) is false ? ", E-Mail-Adresse NICHT bestätigt (ältere Version oder verändertes Programm)" : "";

        // Eine Registrierung ohne bestätigte Adresse bleibt am Kunden zu erkennen, ohne dass
        // dafür der Notizentext gelesen werden muss.
        if (a.Art == "Registrierung" && EmailBestaetigt(a) is false)
        {
            // This is appended after the note text is built, so the note keeps the plain status.
            k.WkStatus += " – E-Mail nicht bestätigt";
        }

        // Every entry is appended as its own timestamped line. Trimming removes the leading
        // newline when there is no earlier note.
        k.Notiz = (k.Notiz.Trim() + $"\n{a.Zeitpunkt:dd.MM.yyyy HH:mm} BrataZa {a.Version}: {notiz}").Trim();
        k.WkPlattform = Plattform.Dazu(k.WkPlattform, Plattform.AusVersion(a.Version));
        new StammdatenDienst(_db).Speichern(k);
        return new Uebernahme(k, a, neu, alt);
    }

    /// <summary>Trägt bei registrierten Kunden ohne Plattform diese aus dem Notizentext nach.</summary>
    public static int PlattformNachtragen(BrataZaDb db)
    {
        var offen = db.Kunden.Where(k => k.WkInstallationsId != "" && k.WkPlattform == "").ToList();
        foreach (var k in offen) k.WkPlattform = Plattform.AusNotiz(k.Notiz);
        if (offen.Count > 0) db.SaveChanges();
        return offen.Count;
    }

    /// <summary>
    /// Umlauts are folded before everything except letters and digits is dropped. For example,
    /// "Müller &amp; Söhne" and "mueller-soehne" both become "muellersoehne".
    /// </summary>
    private static string Schluessel(string text) => new(text.ToLowerInvariant()
        .Replace("ä", "ae").Replace("ö", "oe").Replace("ü", "ue").Replace("ß", "ss")
        .Where(char.IsLetterOrDigit).ToArray());

    /// <summary>Stimmt ein angegebener Wert mit dem überein, was der Kunde hat. Ist einer leer
    /// (nicht angegeben oder nicht eingestellt), entscheidet der andere: Name ohne Ort reicht,
    /// und ein eingestellter Ort, der mit abweichender Schreibweise ankommt, wird auch erkannt.</summary>
    private static bool Passt(string a, string b)
        => a.Trim() == "" || b.Trim() == "" || Schluessel(a) == Schluessel(b);

    /// <summary>Sucht unter den Kunden ohne Installation und ohne Sperre die eine Adresse, die zur
    /// Anmeldung passt: nach E-Mail-Adresse, nach Firma oder nach Name am selben Ort.</summary>
    public Kunde? VorhandeneAdresse(string firma, string vorname, string nachname,
        string plz, string ort, string email, int ohneId)
    {
        var frei = _db.Kunden.Where(k => k.WkInstallationsId == "" && !k.Gesperrt && k.Id != ohneId)
            .ToList();
        // A blank postcode or town on either side counts as a match. A name without a town is
        // therefore compared against every free entry.
        var stadt = frei.Where(k => Passt(k.Plz, plz) && Passt(k.Ort, ort)).ToList();

        var mail = email.Trim().ToLowerInvariant();
        if (mail.Contains('@'))
        {
            // The email is matched against all free entries, not only those in the same town. The
            // billing email address counts as well.
            var m = frei.Where(k => k.Email.Trim().ToLowerInvariant() == mail
                || k.EmailRechnung.Trim().ToLowerInvariant() == mail).ToList();
            // If the address matches several entries, the search stops here and returns null,
            // without falling back to a company or name match.
            if (m.Count > 0) return Eindeutig(m);
        }

        var firmaKey = Schluessel(firma);
        // Company keys shorter than 3 characters are skipped, so very short names do not merge
        // unrelated entries.
        if (firmaKey.Length >= 3)
        {
            var f = stadt.Where(k => Schluessel(k.Firma) == firmaKey).ToList();
            if (f.Count > 0) return Eindeutig(f);
        }

        // Ein Privatkunde hat keinen Firmennamen. Zwei gleichnamige in derselben Stadt wären
        // zu prüfen, ein einmaliger ist einer.
        var name = Schluessel(vorname) + "|" + Schluessel(nachname);
        // For a name match the surname needs at least 2 characters and the first name must not be
        // empty. Two people with the same name in the same town give null.
        if (Schluessel(nachname).Length >= 2 && Schluessel(vorname) != "")
            return Eindeutig(stadt.Where(k => Schluessel(k.Vorname) + "|" + Schluessel(k.Nachname) == name));

        return null;
    }

    /// <summary>Füllt die Felder, die der Kunde leer hat, mit dem, was die Anmeldung bringt.
    /// Eingetragenes bleibt.</summary>
    private static void Ergaenzen(Kunde k, string firma, string vorname, string nachname,
        string strasse, string plz, string ort, string telefon, string email, string branche)
    {
        void Leer(string alt, string wert, Action<string> ziel)
        {
            if (alt.Trim() == "" && wert.Trim() != "") ziel(wert.Trim());
        }
        Leer(k.Firma, firma, v => k.Firma = v);
        Leer(k.Vorname, vorname, v => k.Vorname = v);
        Leer(k.Nachname, nachname, v => k.Nachname = v);
        Leer(k.Strasse, strasse, v => k.Strasse = v);
        Leer(k.Plz, plz, v => k.Plz = v);
        Leer(k.Ort, ort, v => k.Ort = v);
        Leer(k.Telefon, telefon, v => k.Telefon = v);
        Leer(k.Email, email, v => k.Email = v);
        Leer(k.Branche, branche, v => k.Branche = v);
    }

    /// <summary>Zusammengeführt wird an der Korrespondenzadresse. Weicht die E-Mail-Adresse der
    /// Anmeldung von ihr ab, bleibt sie am Vermerk stehen, statt verlorenzugehen.</summary>
    private static string AbweichendeEmail(Kunde k, string email)
        => email.Trim() != "" && !string.Equals(k.Email.Trim(), email.Trim(),
            StringComparison.OrdinalIgnoreCase)
            ? $" (registriert mit E-Mail {email.Trim()})" : "";

    /// <summary>Ein registrierter Kunde ohne Belege und sonstige Verweise, dessen Adresse schon
    /// in einer älteren Eintragung ohne Installation steht, wird an diese zusammengeführt und
    /// entfernt. Die Installation geht dabei an die ältere Eintragung.</summary>
    public List<Kunde> DoppelteZusammenfuehren()
    {
        var geloest = new List<Kunde>();
        foreach (var d in _db.Kunden.Where(k => k.WkInstallationsId != "").ToList())
        {
            int id = d.Id;
            // A duplicate that any voucher, letter, calculation, SEPA item, subscription, document
            // or article points to is left alone, because removing it would orphan those rows.
            // Only events and contact persons are moved below.
            if (_db.Belege.Any(x => x.KundeId == id) || _db.Briefe.Any(x => x.KundeId == id)
                || _db.Auswahlscheine.Any(x => x.KundeId == id)
                || _db.Kalkulationen.Any(x => x.KundeId == id)
                || _db.SepaLaufPosten.Any(x => x.KundeId == id) || _db.Abos.Any(x => x.KundeId == id)
                || _db.KundenDokumente.Any(x => x.KundeId == id)
                || _db.Artikel.Any(x => x.LieferantId == id)) continue;

            var ziel = VorhandeneAdresse(d.Firma, d.Vorname, d.Nachname,
                d.Plz, d.Ort, d.Email, id);
            // Only an entry created no later than the duplicate is a target, so two registered
            // duplicates are never merged in the wrong direction. This pass only moves a younger
            // registration onto an older plain address.
            if (ziel is null || ziel.AngelegtAm > d.AngelegtAm) continue;

            ziel.WkInstallationsId = d.WkInstallationsId;
            ziel.WkStatus = d.WkStatus;
            ziel.WkLizenzBis = d.WkLizenzBis;
            ziel.WkLizenzcode = d.WkLizenzcode;
            ziel.WkMac = ziel.WkMac || d.WkMac;
            ziel.WkPlattform = Plattform.Dazu(ziel.WkPlattform, d.WkPlattform);
            ziel.IstKunde = true;
            Ergaenzen(ziel, d.Firma, d.Vorname, d.Nachname, d.Strasse,
                d.Plz, d.Ort, d.Telefon, d.Email, d.Branche);
            ziel.Notiz = (ziel.Notiz.Trim() + "\n" + d.Notiz.Trim() + $"\n{DateTime.Now:dd.MM.yyyy HH:mm}"
                + $" Doppelte Adresse {d.Kundennummer} hierher übernommen" + AbweichendeEmail(ziel, d.Email)).Trim();
            ziel.GeaendertAm = DateTime.Now;
            // ExecuteUpdate runs straight against the database and bypasses the change tracker, so
            // these rows move even before SaveChanges. The duplicate is removed only afterwards.
            _db.Kundenvorgaenge.Where(x => x.KundeId == id).ExecuteUpdate(x => x.SetProperty(v => v.KundeId, ziel.Id));
            _db.Ansprechpartner.Where(x => x.KundeId == id).ExecuteUpdate(x => x.SetProperty(v => v.KundeId, ziel.Id));
            // The installation id is cleared on the duplicate before removal, so during this save
            // the id is never on two customers at once.
            d.WkInstallationsId = "";
            _db.Kunden.Remove(d);
            _db.SaveChanges();
            new StammdatenDienst(_db).Speichern(ziel);
            geloest.Add(ziel);
        }
        return geloest;
    }

    /// <summary>Nur bei genau einem Treffer. Mehrere sind mehrere Kunden.</summary>
    internal static Kunde? Eindeutig(IEnumerable<Kunde> treffer)
    {
        // Taking two is enough to tell "exactly one" from "several" without loading every hit.
        var liste = treffer.Take(2).ToList();
        return liste.Count == 1 ? liste[0] : null;
    }

    private Uebernahme MacVormerken(Anmeldung a)
    {
        // A Mac pre-registration without an '@' throws. AbholenAsync then counts the letter as
        // done and deletes it.
        if (!a.Email.Contains('@')) throw new InvalidDataException("Mac-Vormerkung ohne E-Mail-Adresse.");
        var email = a.Email.Trim();
        // The search runs in memory over every customer, including blocked ones and those with an
        // installation, because the trimmed case-insensitive comparison is done on the client. The
        // first hit wins.
        var k = _db.Kunden.AsEnumerable().FirstOrDefault(x =>
            string.Equals(x.Email.Trim(), email, StringComparison.OrdinalIgnoreCase));
        var neu = k is null;
        k ??= new Kunde
        {
            Typ = Kundentyp.Geschaeftskunde,
            IstKunde = true,
            Email = email,
            Firma = a.Firma.Trim(),
            Vorname = a.Vorname.Trim(),
            Nachname = a.Nachname.Trim(),
            Plz = a.Plz.Trim(),
            Ort = a.Ort.Trim(),
            Telefon = a.Telefon.Trim(),
            Branche = a.Branche.Trim(),
        };
        k.IstKunde = true;
        k.WkMac = true;
        if (k.WkStatus == "") k.WkStatus = "Mac-Interessent";
        k.Notiz = (k.Notiz.Trim() + $"\n{a.Zeitpunkt:dd.MM.yyyy HH:mm} Homepage: für die Mac-Version vorgemerkt,"
            + $" Einwilligung in Benachrichtigung per E-Mail am {a.EinwilligungAm:dd.MM.yyyy HH:mm}").Trim();
        new StammdatenDienst(_db).Speichern(k);
        return new Uebernahme(k, a, neu, false);
    }

    /// <summary>Holt die Anmeldungen aus dem Briefkasten, übernimmt sie und räumt ab.</summary>
    public async Task<List<Uebernahme>> AbholenAsync(BrataZaServer server, string token)
    {
        var ergebnis = new List<Uebernahme>();
        var erledigt = new List<string>();
        // Letters that cannot be opened or read are also marked done, so a broken letter is not
        // fetched again forever. Any other exception escapes before the delete, and every letter
        // in this batch stays in the mailbox.
        foreach (var d in await server.AbholenAsync(token))
        {
            try
            {
                ergebnis.Add(Uebernehmen(Oeffnen(d.Inhalt)));
                erledigt.Add(d.Id);
            }
            catch (Exception e) when (e is InvalidDataException or JsonException
                or CryptographicException or FormatException)
            {
                erledigt.Add(d.Id);
            }
        }
        // Deletion happens only after the whole batch has been processed, so an abort leaves every
        // letter for the next fetch.
        if (erledigt.Count > 0) await server.LoeschenAsync(token, erledigt);
        return ergebnis;
    }

    /// <summary>Schaltet einen Kunden frei und gibt den Lizenzschlüssel zurück.</summary>
    public string Freischalten(Kunde k, Edition edition, DateOnly bis)
        => Code(k, edition, bis, false);

    private string Code(Kunde k, Edition edition, DateOnly bis, bool komplett)
    {
        if (k.WkInstallationsId == "")
            throw new InvalidOperationException("Dieser Kunde hat sich nicht aus BrataZa registriert.");
        // Without a company name, the licence carries the person's name. If both are empty, the
        // licence carries an empty string.
        var firma = k.Firma != "" ? k.Firma : (k.Vorname + " " + k.Nachname).Trim();
        var daten = new LizenzDaten(k.WkInstallationsId, k.Kundennummer, firma,
            edition, bis, DateOnly.FromDateTime(DateTime.Today), DateTime.Now, komplett);
        var code = LizenzCode.Erstellen(daten, _privaterSchluessel);
        k.WkLizenzcode = code;
        if (komplett)
        {
            k.WkStatus = $"Installation gesperrt seit {DateTime.Today:dd.MM.yyyy}";
            k.Notiz = (k.Notiz.Trim() + $"\n{DateTime.Now:dd.MM.yyyy HH:mm} Installation komplett gesperrt").Trim();
        }
        else if (edition == Edition.Gesperrt)
        {
            k.WkStatus = $"Gesperrt seit {DateTime.Today:dd.MM.yyyy} (Zahlung offen)";
            k.Notiz = (k.Notiz.Trim() + $"\n{DateTime.Now:dd.MM.yyyy HH:mm} Freischaltung ausgesetzt (Zahlung offen)").Trim();
        }
        else
        {
            // For a block, the licence end date on the customer stays as it was. Only the code and
            // the status change.
            k.WkLizenzBis = bis;
            k.WkStatus = $"{daten.EditionText} bis {bis:dd.MM.yyyy}";
            k.Notiz = (k.Notiz.Trim() + $"\n{DateTime.Now:dd.MM.yyyy HH:mm} Freigeschaltet: {daten.EditionText} bis {bis:dd.MM.yyyy}").Trim();
        }
        _db.SaveChanges();
        return code;
    }

    /// <summary>Setzt den Lizenzschlüssel eines Kunden bei offener Zahlung auf gesperrt und gibt
    /// ihn zurück.</summary>
    public string Sperren(Kunde k)
        => Freischalten(k, Edition.Gesperrt, DateOnly.FromDateTime(DateTime.Today).AddYears(10));

    /// <summary>Sperrt die ganze Installation.</summary>
    public string KomplettSperren(Kunde k)
        => Code(k, Edition.Gesperrt, DateOnly.FromDateTime(DateTime.Today).AddYears(10), true);

    public List<Kunde> Installationen()
        => [.. _db.Kunden.Where(k => k.WkInstallationsId != "" || k.WkMac).OrderByDescending(k => k.GeaendertAm)];
}
