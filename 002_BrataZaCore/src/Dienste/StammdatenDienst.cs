using Microsoft.EntityFrameworkCore;
using BrataZa.Core.Daten;
using BrataZa.Core.Modelle;

namespace BrataZa.Core.Dienste;

/// <summary>
/// Alles, was man für Kunden und Artikel braucht: suchen, anlegen, speichern, entfernen.
/// Was alte Vorgänge noch brauchen, wird gesperrt oder nicht mehr geführt statt gelöscht.
/// </summary>
public class StammdatenDienst
{
    private readonly BrataZaDb _db;

    public StammdatenDienst(BrataZaDb db) => _db = db;

    // ---------------- Suchen ----------------

    /// <summary>Sucht Kunden nach dem Text. Jedes Wort muss irgendwo passen.</summary>
    /// <returns>Die gefundenen Kunden, nach Firma und dann nach Name sortiert.</returns>
    /// <param name="text">Das Suchwort. Es wird überall dort gesucht, wo ein Mensch danach fragt: Name, Ort, E-Mail und so weiter.</param>
    /// <param name="gesperrteAnzeigen">Ob die gesperrten Kunden mit aufgelistet werden.</param>
    /// <param name="rolle">Welche Rolle der Kunde hat. Kunde ist die Voreinstellung, alle einblenden geht auch.</param>
    /// <param name="branche">Nur Kunden aus dieser Branche.</param>
    public List<Kunde> SucheKunden(string text, bool gesperrteAnzeigen = false, Adressrolle? rolle = Adressrolle.Kunde,
        string branche = null, bool nurBrataZa = false)
    {
        IQueryable<Kunde> abfrage = _db.Kunden.AsQueryable();

        if (nurBrataZa)
            abfrage = abfrage.Where(k => k.WkInstallationsId != "" || k.WkStatus != "");
        if (!gesperrteAnzeigen)
            abfrage = abfrage.Where(k => !k.Gesperrt);
        // A null role applies no role filter, so both customers and suppliers are listed.
        if (rolle == Adressrolle.Kunde)
            abfrage = abfrage.Where(k => k.IstKunde);
        else if (rolle == Adressrolle.Lieferant)
            abfrage = abfrage.Where(k => k.IstLieferant);
        if (!string.IsNullOrEmpty(branche))
            abfrage = abfrage.Where(k => k.Branche == branche);

        // The words are combined with AND: "ring gold" finds only rows that contain both words
        // somewhere in the listed fields.
        foreach (string wort in Woerter(text))
        {
            // The word is put into the LIKE pattern as it stands, so a % or _ that the user types
            // acts as a wildcard.
            string w = "%" + wort + "%";
            abfrage = abfrage.Where(k =>
                EF.Functions.Like(k.Kundennummer, w) ||
                EF.Functions.Like(k.Firma, w) ||
                EF.Functions.Like(k.Vorname, w) ||
                EF.Functions.Like(k.Nachname, w) ||
                EF.Functions.Like(k.Ort, w) ||
                EF.Functions.Like(k.Plz, w) ||
                EF.Functions.Like(k.Email, w) ||
                EF.Functions.Like(k.EmailRechnung, w) ||
                EF.Functions.Like(k.Telefon, w) ||
                EF.Functions.Like(k.Branche, w) ||
                EF.Functions.Like(k.Lieferantennummer, w) ||
                EF.Functions.Like(k.WkStatus, w));
        }

        // Rows without a company sort by last name. At most 500 rows come back; anything beyond
        // that is dropped without notice.
        return abfrage
            .OrderBy(k => k.Firma == "" ? k.Nachname : k.Firma)
            .ThenBy(k => k.Vorname)
            .Take(500)
            .ToList();
    }

    /// <summary>Sucht Artikel nach der Artikelnummer, der Bezeichnung und allem, was dazugehört.</summary>
    /// <returns>Die gefundenen Artikel, nach Bezeichnung sortiert.</returns>
    /// <param name="text">Das Suchwort. Es wird in Nummer, Bezeichnung, Beschreibung, EAN und Warengruppe gesucht.</param>
    /// <param name="inaktiveAnzeigen">Ob auch die Artikel angezeigt werden, die nicht mehr geführt werden.</param>
    /// <param name="lieferantId">Nur die Artikel dieses Lieferanten.</param>
    public List<Artikel> SucheArtikel(string text, bool inaktiveAnzeigen = false, int? lieferantId = null)
    {
        IQueryable<Artikel> abfrage = _db.Artikel
            .Include(a => a.Warengruppe)
            .AsQueryable();

        if (!inaktiveAnzeigen)
            abfrage = abfrage.Where(a => a.Aktiv);
        if (lieferantId is { } lid)
            abfrage = abfrage.Where(a => a.LieferantId == lid);

        foreach (string wort in Woerter(text))
        {
            string w = "%" + wort + "%";
            abfrage = abfrage.Where(a =>
                EF.Functions.Like(a.Artikelnummer, w) ||
                EF.Functions.Like(a.Bezeichnung, w) ||
                EF.Functions.Like(a.Beschreibung, w) ||
                EF.Functions.Like(a.Ean, w) ||
                (a.Warengruppe != null && EF.Functions.Like(a.Warengruppe.Name, w)));
        }

        // Like the customer search, this is capped at 500 rows.
        return abfrage.OrderBy(a => a.Bezeichnung).Take(500).ToList();
    }

    /// <summary>Eine neue Adresse mit den Grundwerten.</summary>
    /// <returns>Eine noch leere Adresse, wie sie für Kunden und Lieferanten gebraucht wird.</returns>
    /// <param name="rolle">Ob die neue Adresse ein Kunde oder ein Lieferant ist.</param>
    public Kunde NeuerKunde(Adressrolle rolle = Adressrolle.Kunde)
    {
        // An empty Kundennummer makes Speichern assign the next number from the number range.
        return new Kunde
        {
            Kundennummer = "",
            Skonto = null,
            IstKunde = rolle == Adressrolle.Kunde,
            IstLieferant = rolle == Adressrolle.Lieferant,
            Typ = rolle == Adressrolle.Lieferant ? Kundentyp.Lieferant : Kundentyp.Privat,
        };
    }

    /// <summary>Die voreingestellten Schmuck-Branchen. Was der Handwerker selbst eintippt, kommt noch dazu.</summary>
    public static readonly string[] StandardBranchen = ["Goldschmied", "Juwelier", "Hersteller"];

    /// <summary>Die Branchen, die es schon gibt: die aufgeschriebenen Standardwerte und was der Handwerker selbst bei Kunden und Lieferanten eingetragen hat. Ohne Doppelte, nach Buchstaben geordnet.</summary>
    public List<string> Branchen()
    {
        List<string> eigene = _db.Kunden.Where(k => k.Branche != "").Select(k => k.Branche).Distinct().ToList();
        // Distinct keeps the first spelling it meets, and the user's own entries come first. So an
        // entered "goldschmied" replaces the standard "Goldschmied" instead of appearing next to
        // it.
        return eigene.Concat(StandardBranchen)
            .Distinct(StringComparer.CurrentCultureIgnoreCase)
            .Order()
            .ToList();
    }

    /// <summary>Die Lieferanten: alle nicht gesperrten Adressen, die als Lieferanten arbeiten. Für die Zuordnung bei Artikeln und die Bestellung.</summary>
    public List<Kunde> Lieferanten()
    {
        // The sort runs in memory on the loaded suppliers, not in the database.
        return _db.Kunden.Where(k => k.IstLieferant && !k.Gesperrt).AsEnumerable()
            .OrderBy(k => k.Anzeigename).ToList();
    }

    /// <summary>Ein neuer Artikel, mit dem Mehrwertsteuer-Satz der in den Einstellungen steht. Die Einheit und die Preise legt der Handwerker selbst fest.</summary>
    public Artikel NeuerArtikel()
    {
        return new Artikel
        {
            MwStSatz = _db.HoleEinstellungen().StandardMwStSatz,
        };
    }

    /// <summary>Eine Kopie eines Artikels, ohne Artikelnummer und mit „(Kopie)" hinter der Bezeichnung. Gespeichert wird sie erst mit <see cref="Speichern(Artikel)"/>.</summary>
    /// <returns>Der noch nicht gespeicherte Kopie-Artikel.</returns>
    /// <param name="a">Der Ausgangsartikel. Wird nicht verändert.</param>
    public static Artikel Kopie(Artikel a)
    {
        // Fields not listed here keep their defaults. Among them is the article number, so
        // Speichern assigns a new one.
        return new Artikel
        {
            Bezeichnung = a.Bezeichnung + " (Kopie)",
            Beschreibung = a.Beschreibung,
            Einheit = a.Einheit,
            WarengruppeId = a.WarengruppeId,
            Warengruppe = a.Warengruppe,
            LieferantId = a.LieferantId,
            Lieferant = a.Lieferant,
            PreisGeschaeftskunde = a.PreisGeschaeftskunde,
            GkPreisManuell = a.GkPreisManuell,
            GkAufschlag = a.GkAufschlag,
            Kalkulationsfaktor = a.Kalkulationsfaktor,
            MwStSatz = a.MwStSatz,
            Einkaufspreis = a.Einkaufspreis,
            Karat = a.Karat,
            PreisJeKarat = a.PreisJeKarat,
            FeinGold = a.FeinGold,
            FeinSilber = a.FeinSilber,
            FeinPlatin = a.FeinPlatin,
            FeinPalladium = a.FeinPalladium,
            GewichtGold = a.GewichtGold,
            LegierungGold = a.LegierungGold,
            GewichtSilber = a.GewichtSilber,
            LegierungSilber = a.LegierungSilber,
            GewichtPlatin = a.GewichtPlatin,
            LegierungPlatin = a.LegierungPlatin,
            GewichtPalladium = a.GewichtPalladium,
            LegierungPalladium = a.LegierungPalladium,
            GkOhneMetall = a.GkOhneMetall,
            EkOhneMetall = a.EkOhneMetall,
            EkBasis = a.EkBasis,
        };
    }

    /// <summary>Prüft eine Adresse, bevor sie gespeichert wird.</summary>
    public static List<string> Pruefen(Kunde k)
    {
        var fehler = new List<string>();

        if (string.IsNullOrWhiteSpace(k.Firma) && string.IsNullOrWhiteSpace(k.Nachname))
            fehler.Add("Bitte einen Namen oder eine Firma eintragen.");

        if (!k.IstKunde && !k.IstLieferant)
            fehler.Add("Bitte ankreuzen, ob die Adresse Kunde, Lieferant oder beides ist.");

        // The IBAN is checked even when the payment type is not direct debit.
        if (!IbanPruefer.IstGueltig(k.Iban))
            fehler.Add("Die IBAN scheint nicht zu stimmen. Bitte noch einmal prüfen.");

        // Für Lastschrift braucht es IBAN und Mandatsdatum
        if (k.Zahlungsart == Zahlungsart.Lastschrift)
        {
            if (string.IsNullOrWhiteSpace(k.Iban))
                fehler.Add("Für Lastschrift wird eine IBAN benötigt.");
            if (!k.Mandatsdatum.HasValue)
                fehler.Add("Für Lastschrift wird das Datum des Mandats benötigt.");
        }

        return fehler;
    }

    /// <summary>Prüft einen Artikel bevor er gespeichert wird, damit keine Rechnung mit Müll ausgedruckt wird.</summary>
    public static List<string> Pruefen(Artikel a)
    {
        var fehler = new List<string>();

        if (string.IsNullOrWhiteSpace(a.Bezeichnung))
            fehler.Add("Bitte eine Bezeichnung eintragen.");

        // The pattern is false for null, so a missing factor passes and only 0 or a negative value
        // is rejected.
        if (a.Kalkulationsfaktor is <= 0)
            fehler.Add("Der Kalkulationsfaktor für Endkundenpreise muss größer als 0 sein.");
        if (a.GkAufschlag < 0)
            fehler.Add("Der Aufschlag für Geschäftskundenpreise darf nicht negativ sein.");

        if (a.FeinGold < 0 || a.FeinSilber < 0 || a.FeinPlatin < 0 || a.FeinPalladium < 0 ||
            a.GewichtGold < 0 || a.GewichtSilber < 0 || a.GewichtPlatin < 0 || a.GewichtPalladium < 0)
            fehler.Add("Das Edelmetall-Gewicht darf nicht negativ sein.");

        // Ohne manuellen Geschäftskundenpreis rechnet der Preis-Rechner ihn aus
        if (!a.GkPreisManuell && a.Einkaufspreis is null && !PreisRechner.HatEdelmetall(a))
            fehler.Add("Bitte einen Geschäftskundenpreis oder einen Einkaufspreis eintragen.");

        return fehler;
    }

    // ---------------- Speichern ----------------

    /// <summary>Speichert eine Adresse, vergibt fehlende Kunden- und Lieferantennummern und setzt die Mandatsreferenz.</summary>
    public void Speichern(Kunde k)
    {
        // Trim requires these strings to be non-null; a null value throws here.
        k.Kundennummer = k.Kundennummer.Trim();
        k.Lieferantennummer = k.Lieferantennummer.Trim();
        k.Branche = k.Branche.Trim();

        // Ein Kunde braucht eine Kundennummer, ein Lieferant eine Lieferantennummer.
        if (k.IstKunde && k.Kundennummer == "")
            k.Kundennummer = NummernDienst.NaechsteKundennummer(_db);
        else if (k.Kundennummer != "" &&
            _db.Kunden.Any(x => x.Kundennummer == k.Kundennummer && x.Id != k.Id))
            throw new InvalidOperationException($"Die Kundennummer {k.Kundennummer} ist schon vergeben.");

        // An address that is not a supplier and has no supplier number is left alone.
        if (k.IstLieferant && k.Lieferantennummer == "")
            k.Lieferantennummer = NummernDienst.NaechsteLieferantennummer(_db);
        else if (k.Lieferantennummer != "" &&
            _db.Kunden.Any(x => x.Lieferantennummer == k.Lieferantennummer && x.Id != k.Id))
            throw new InvalidOperationException($"Die Lieferantennummer {k.Lieferantennummer} ist schon vergeben.");

        // Die IBAN in einheitlicher Form speichern
        k.Iban = IbanPruefer.Normalisieren(k.Iban);

        // Die alte Nummer merken: hängt eine Mandatsreferenz daran, wandert sie mit der neuen Nummer mit
        string alteKundennummer = k.Id == 0 ? null : _db.Entry(k).Property(x => x.Kundennummer).OriginalValue;
        // The old number has to be read from the change tracker before SaveChanges, while the
        // tracker still holds the loaded value even though the number may have been reassigned
        // above. A reference that equals the old number then follows the new one. New addresses
        // (Id 0) pass null, so only an empty reference gets filled.
        MandatsreferenzSetzen(k, alteKundennummer);

        k.GeaendertAm = DateTime.Now;
        if (k.Id == 0)
            _db.Kunden.Add(k);
        _db.SaveChanges();
    }

    /// <summary>Speichert einen Artikel. Fehlt die Artikelnummer, kommt sie vom Nummernkreis; eine eingetragene darf nicht schon vergeben sein.</summary>
    public void Speichern(Artikel a)
    {
        // A number that is only whitespace counts as missing and is replaced.
        if (string.IsNullOrWhiteSpace(a.Artikelnummer))
            a.Artikelnummer = NummernDienst.NaechsteArtikelnummer(_db);
        else if (_db.Artikel.Any(x => x.Artikelnummer == a.Artikelnummer && x.Id != a.Id))
            throw new InvalidOperationException($"Die Artikelnummer {a.Artikelnummer} ist schon vergeben.");

        // Die Warengruppe nachladen und den Lieferanten über den Namen zuordnen
        if (a.Warengruppe is null && a.WarengruppeId.HasValue)
            a.Warengruppe = _db.Warengruppen.Find(a.WarengruppeId.Value);
        // The supplier is matched from the Lieferant text on every save, so a text with no match
        // clears an existing LieferantId.
        LieferantZuordnen(a);
        // The business price is recalculated only after group and supplier are in place.
        PreisRechner.GeschaeftskundenpreisAktualisieren(a, _db.HoleEinstellungen());

        a.GeaendertAm = DateTime.Now;
        if (a.Id == 0)
            _db.Artikel.Add(a);
        _db.SaveChanges();
    }

    /// <summary>Ordnet die markierten Artikel einem Lieferanten zu, oder nimmt die Zuordnung weg wenn <c>lieferant</c> leer ist. Der angezeigte Lieferant-Text wird mitgesetzt.</summary>
    public void LieferantSetzen(IEnumerable<Artikel> artikel, Kunde lieferant)
    {
        foreach (Artikel a in artikel)
        {
            // A null supplier clears both the link and the displayed text.
            a.LieferantId = lieferant?.Id;
            a.Lieferant = lieferant?.Anzeigename ?? "";
            a.GeaendertAm = DateTime.Now;
        }

        _db.SaveChanges();
    }

    /// <summary>Hält die Geschäftskundenpreise der markierten Artikel mit <see cref="PreisRechner.Einfrieren(Artikel, Einstellungen)"/> fest oder gibt sie mit <see cref="PreisRechner.Freigeben(Artikel, Einstellungen)"/> wieder frei. Beim Freigeben werden die Preise einer hinterlegten <see cref="Kalkulation"/> wieder übernommen. Speichert selbst und setzt nur Artikel um, deren Zustand sich tatsächlich ändert.</summary>
    /// <param name="artikel">Die markierten Artikel.</param>
    /// <param name="einfrieren"><c>true</c> hält den berechneten Preis fest, <c>false</c> gibt ihn wieder frei.</param>
    public void PreiseEinfrieren(IEnumerable<Artikel> artikel, bool einfrieren)
    {
        Einstellungen e = _db.HoleEinstellungen();
        foreach (Artikel a in artikel)
        {
            // Articles already in the requested state are skipped, so a price that is already
            // frozen is not frozen again with today's values.
            if (a.PreisEingefroren == einfrieren) continue;
            // The group is loaded before PreisRechner is called, so the article carries its
            // Warengruppe during the call.
            if (a.WarengruppeId is not null && a.Warengruppe is null)
                _db.Entry(a).Reference(x => x.Warengruppe).Load();
            if (einfrieren)
                PreisRechner.Einfrieren(a, e);
            else
            {
                PreisRechner.Freigeben(a, e);
                // Only the first Kalkulation pointing at this article is taken over, and only when
                // prices are released.
                Kalkulation k = _db.Kalkulationen
                    .Include(k => k.Posten)
                    .FirstOrDefault(k => k.ArtikelId == a.Id);
                if (k is not null)
                    new KalkulationDienst(_db).PreiseUebernehmen(k, a);
            }

            a.GeaendertAm = DateTime.Now;
        }

        _db.SaveChanges();
    }

    /// <summary>Sucht den Artikel eines Lieferanten nach dessen Bestellnummer.</summary>
    public Artikel LieferantenArtikel(int lieferantId, string bestellnummer)
    {
        string nr = bestellnummer.Trim();
        // An order number that is empty after trimming returns null without running a query.
        return nr == "" ? null : _db.Artikel
            .FirstOrDefault(a => a.LieferantId == lieferantId && a.LieferantenArtikelnummer == nr);
    }

    /// <summary>Legt einen neuen Artikel aus einer Bestelllzeile an: Bezeichnung, Bestellnummer, Einkaufspreis, Einheit. Der Lieferant wird zugeordnet.</summary>
    public Artikel ArtikelAusBestellung(
        Kunde lieferant,
        string bestellnummer,
        string bezeichnung,
        decimal einkaufspreis,
        string einheit,
        int? warengruppeId)
    {
        Artikel a = NeuerArtikel();
        a.Bezeichnung = bezeichnung.Trim();
        a.LieferantenArtikelnummer = bestellnummer.Trim();
        a.Einkaufspreis = einkaufspreis;
        // Der Einkaufspreis speist den Geschäftskundenpreis, der Endkundenpreis zieht darüber nach
        a.GkPreisManuell = false;
        // An empty unit keeps the default of the new article.
        if (einheit.Trim() != "")
            a.Einheit = einheit.Trim();
        a.WarengruppeId = warengruppeId;
        a.Lieferant = lieferant?.Anzeigename ?? "";
        Speichern(a); // ordnet den Lieferanten über den Namen zu
        // Hat die Zuordnung über den Namen nicht gegriffen, den Lieferanten direkt setzen
        if (lieferant is not null && a.LieferantId != lieferant.Id)
        {
            a.LieferantId = lieferant.Id;
            _db.SaveChanges();
        }

        return a;
    }

    /// <summary>Ordnet einem Artikel den Lieferanten zu, dessen Anzeigename zum eingetragenen Lieferant-Text passt. Ohne Text oder Treffer bleibt keine Zuordnung.</summary>
    public void LieferantZuordnen(Artikel a)
    {
        string name = a.Lieferant.Trim();
        Kunde bisher = a.LieferantId is { } bisherId ? _db.Kunden.Find(bisherId) : null;
        if (name != "" && bisher is not null &&
            string.Equals(bisher.Anzeigename, name, StringComparison.CurrentCultureIgnoreCase))
            return;
        a.LieferantId = name == ""
            ? null
            : Lieferanten().FirstOrDefault(l =>
                string.Equals(l.Anzeigename, name, StringComparison.CurrentCultureIgnoreCase))?.Id;
    }

    /// <summary>Die Vorgabe für eine Mandatsreferenz ist die Kundennummer. Sie wird gesetzt, wenn noch keine Referenz da ist oder die Referenz der alten Kundennummer entspricht.</summary>
    public static void MandatsreferenzSetzen(Kunde k, string alteKundennummer = null)
    {
        if (string.IsNullOrWhiteSpace(k.Mandatsreferenz) || k.Mandatsreferenz == alteKundennummer)
            k.Mandatsreferenz = k.Kundennummer;
    }

    /// <summary>Sperrt eine Adresse oder gibt sie wieder frei. Der Kunde bleibt für alte Vorgänge erhalten.</summary>
    public void Sperren(Kunde k, bool gesperrt = true)
    {
        k.Gesperrt = gesperrt;
        k.GeaendertAm = DateTime.Now;
        _db.SaveChanges();
    }

    /// <summary>Entfernt die angehakten Adressen. Wo eine noch gebraucht wird, sperrt sie.</summary>
    /// <returns>Wie viele entfernt und wie viele gesperrt wurden, dazu die Dateien der entfernten Unterlagen.</returns>
    /// <param name="ids">Die angehakten Adressen.</param>
    public (int entfernt, int gesperrt, List<string> dateien) KundenEntfernen(IReadOnlyCollection<int> ids)
    {
        List<Kunde> kunden = _db.Kunden.Where(k => ids.Contains(k.Id)).ToList();

        // Was noch in Vorgängen steckt, kommt nicht weg, sondern wird gesperrt
        var benutzt = new HashSet<int>();
        // Any reference in vouchers, letters, SEPA items, subscriptions, selection slips or
        // customer cases keeps the address. Only the requested ids are queried.
        benutzt.UnionWith(_db.Belege.Where(b => b.KundeId != null && ids.Contains(b.KundeId.Value)).Select(b => b.KundeId!.Value));
        benutzt.UnionWith(_db.Briefe.Where(b => b.KundeId != null && ids.Contains(b.KundeId.Value)).Select(b => b.KundeId!.Value));
        benutzt.UnionWith(_db.SepaLaufPosten.Where(p => p.KundeId != null && ids.Contains(p.KundeId.Value)).Select(p => p.KundeId!.Value));
        benutzt.UnionWith(_db.Abos.Where(a => ids.Contains(a.KundeId)).Select(a => a.KundeId));
        benutzt.UnionWith(_db.Auswahlscheine.Where(a => a.KundeId != null && ids.Contains(a.KundeId.Value)).Select(a => a.KundeId!.Value));
        benutzt.UnionWith(_db.Kundenvorgaenge.Where(v => ids.Contains(v.KundeId)).Select(v => v.KundeId));

        List<int> loeschen = kunden.Where(k => !benutzt.Contains(k.Id)).Select(k => k.Id).ToList();
        // Only addresses that are not yet locked get a new change time.
        foreach (Kunde k in kunden.Where(k => benutzt.Contains(k.Id) && !k.Gesperrt))
        {
            k.Gesperrt = true;
            k.GeaendertAm = DateTime.Now;
        }

        // Die Unterlagen gehen mit, ihre Dateien gehen an den Aufrufer zurück
        List<KundenDokument> dokumente = _db.KundenDokumente.Where(d => loeschen.Contains(d.KundeId)).ToList();
        _db.KundenDokumente.RemoveRange(dokumente);
        _db.Ansprechpartner.RemoveRange(_db.Ansprechpartner.Where(a => loeschen.Contains(a.KundeId)));
        // Calculations keep existing and only lose their link to the removed address.
        foreach (Kalkulation k in _db.Kalkulationen.Where(k => k.KundeId != null && loeschen.Contains(k.KundeId.Value)))
            k.KundeId = null;

        // Ein Lieferant, der entfernt wird, hinterlässt keine tote Nummer an den Artikeln
        foreach (Artikel a in _db.Artikel.Where(a => a.LieferantId != null && loeschen.Contains(a.LieferantId.Value)))
            a.LieferantId = null;

        _db.Kunden.RemoveRange(kunden.Where(k => loeschen.Contains(k.Id)));
        _db.SaveChanges();
        // The second count is every found address that was kept, including ones that were already
        // locked, so it can be larger than the number of addresses locked in this call. Ids with
        // no matching row count in neither figure.
        return (loeschen.Count, kunden.Count - loeschen.Count,
            dokumente.Select(d => d.Datei).ToList());
    }

    /// <summary>Entfernt die angehakten Artikel. Fotos und Preisanpassungs-Posten gehen mit; wo noch Belegpositionen darauf zeigen, wird der Artikel nur nicht mehr geführt.</summary>
    public (int entfernt, int inaktiv) ArtikelEntfernen(IReadOnlyCollection<int> ids)
    {
        List<Artikel> artikel = _db.Artikel.Where(a => ids.Contains(a.Id)).ToList();
        var benutzt = _db.Belegpositionen
            .Where(p => p.ArtikelId != null && ids.Contains(p.ArtikelId.Value))
            .Select(p => p.ArtikelId!.Value).Distinct().ToHashSet();

        List<int> loeschen = artikel.Where(a => !benutzt.Contains(a.Id)).Select(a => a.Id).ToList();
        // Only articles that are still active are switched off and stamped. An article with a
        // voucher line is never deleted.
        foreach (Artikel a in artikel.Where(a => benutzt.Contains(a.Id) && a.Aktiv))
        {
            a.Aktiv = false;
            a.GeaendertAm = DateTime.Now;
        }

        // Die Fotos und Preisanpassungs-Posten der entfernten Artikel gehen mit
        _db.ArtikelFotos.RemoveRange(_db.ArtikelFotos.Where(f => loeschen.Contains(f.ArtikelId)));
        _db.PreisAnpassungPosten.RemoveRange(_db.PreisAnpassungPosten.Where(p => loeschen.Contains(p.ArtikelId)));
        // Calculations survive the article and only lose their link to it.
        foreach (Kalkulation k in _db.Kalkulationen.Where(k => k.ArtikelId != null && loeschen.Contains(k.ArtikelId.Value)))
            k.ArtikelId = null;

        _db.Artikel.RemoveRange(artikel.Where(a => loeschen.Contains(a.Id)));
        _db.SaveChanges();
        return (loeschen.Count, artikel.Count - loeschen.Count);
    }

    /// <summary>Markiert einen Artikel als nicht mehr geführt oder wieder als geführt, ohne Nachfrage.</summary>
    public void Aktivieren(Artikel a, bool aktiv)
    {
        a.Aktiv = aktiv;
        a.GeaendertAm = DateTime.Now;
        _db.SaveChanges();
    }

    /// <summary>Sucht eine Warengruppe nach dem Namen, zuerst unter den noch ungespeicherten, dann in der Datenbank, und legt sie sonst neu an. Gespeichert wird hier nicht.</summary>
    public Warengruppe WarengruppeHolenOderAnlegen(string name)
    {
        name = name.Trim();
        // The Local set is searched first, so a group added earlier in this context but not yet
        // saved is reused instead of added twice. The database lookup loads every group and
        // compares in memory, ignoring case: "ringe" finds "Ringe".
        Warengruppe treffer = _db.Warengruppen.Local.FirstOrDefault(w => string.Equals(w.Name, name, StringComparison.OrdinalIgnoreCase))
            ?? _db.Warengruppen.AsEnumerable().FirstOrDefault(w => string.Equals(w.Name, name, StringComparison.OrdinalIgnoreCase));
        if (treffer is not null)
            return treffer;
        var neu = new Warengruppe { Name = name };
        _db.Warengruppen.Add(neu);
        return neu;
    }

    // ---------------- intern ----------------

    /// <summary>Zerlegt die Sucheingabe in einzelne Wörter. Jedes muss vorkommen.</summary>
    private static IEnumerable<string> Woerter(string text) =>
        (text ?? "").Split(' ', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
}
