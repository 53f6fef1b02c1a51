/*
 * Turns a parsed table into customer or article records in three stages. Analysieren builds an
 * ImportVorschau: each row becomes an ImportZeile holding a new Kunde or Artikel, its errors and
 * hints, the names of the properties the file actually filled (GesetzteFelder), and an action
 * chosen by matching it against existing records. Ausfuehren takes that preview and, in one
 * transaction, inserts or updates the records and stores snapshots of every overwritten record as
 * JSON on an ImportLauf. RueckgaengigMachen uses those snapshots and the ImportLaufId stamped on
 * new records to undo a run. KannRueckgaengig gates the undo.
 */
using System.Globalization;
using System.Linq.Expressions;
using System.Reflection;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.EntityFrameworkCore;
using BrataZa.Core.Daten;
using BrataZa.Core.Dienste;
using BrataZa.Core.Modelle;

namespace BrataZa.Core.Import;

/// <summary>
/// Übernimmt eine vorbereitete Tabelle in die Datenbank – mit Vorschau, Protokoll und Rückgängig.
/// </summary>
public class ImportDienst
{
    /// <summary>
    /// Shared context for analysis, execution and undo. Every write in Ausfuehren and
    /// RueckgaengigMachen goes through it inside an explicit transaction.
    /// </summary>
    private readonly BrataZaDb _db;
    /// <summary>
    /// Used both to store and to read back the undo snapshot. With IgnoreCycles, object cycles in
    /// the serialized entities are dropped instead of making serialization throw.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new()
    { ReferenceHandler = ReferenceHandler.IgnoreCycles };

    public ImportDienst(BrataZaDb db) => _db = db;

    // ------------------------------------------------------------------ Analyse

    /// <summary>
    /// Baut die Vorschau: ordnet die Spalten ihren Feldern zu, gleicht Dubletten ab,
    /// prüft auf Fehler und liefert die Daten so, wie sie gespeichert würden.
    /// </summary>
    public ImportVorschau Analysieren(Tabelle tabelle, ImportZiel ziel, string[] zuordnung,
        ImportOptionen? optionen = null)
    {
        // A missing options object means the defaults of ImportOptionen.
        optionen ??= new ImportOptionen();
        // zuordnung holds one target field name per column, in column order. Several columns may
        // carry the same field name, and the field readers join their values.
        if (zuordnung.Length != tabelle.Kopf.Count)
            throw new ArgumentException("Die Zuordnung passt nicht zur Anzahl der Spalten.");

        var vorschau = new ImportVorschau { Ziel = ziel, Optionen = optionen };
        // The settings are loaded here but only the article path uses them, for the default VAT
        // rate, metal prices and price factors.
        var einstellungen = _db.HoleEinstellungen();

        if (ziel == ImportZiel.Kunden)
            AnalysiereKunden(tabelle, zuordnung, optionen, vorschau);
        else
            AnalysiereArtikel(tabelle, zuordnung, optionen, vorschau, einstellungen);

        return vorschau;
    }

    private void AnalysiereKunden(Tabelle tabelle, string[] zuordnung,
        ImportOptionen optionen, ImportVorschau vorschau)
    {
        // All customers are loaded once, untracked, and indexed three ways. When several share a
        // key, GroupBy/First keeps the first one, so duplicate keys in the database never throw.
        var vorhandene = _db.Kunden.AsNoTracking().ToList();
        var nachNummer = vorhandene.Where(k => k.Kundennummer != "")
            .GroupBy(k => k.Kundennummer).ToDictionary(g => g.Key, g => g.First());
        var nachNamePlz = vorhandene.GroupBy(NamePlzSchluessel)
            .ToDictionary(g => g.Key, g => g.First());
        var nachEmail = vorhandene.Where(k => k.Email != "")
            .GroupBy(k => k.Email.ToLowerInvariant()).ToDictionary(g => g.Key, g => g.First());

        var gesehen = new HashSet<string>();
        for (var i = 0; i < tabelle.Zeilen.Count; i++)
        {
            var zeile = BaueKunde(tabelle, tabelle.Zeilen[i], zuordnung, i + (tabelle.HatKopfzeile ? 2 : 1));
            var k = zeile.Kunde!;

            // Without number takeover the file's customer number is dropped and removed from
            // GesetzteFelder, so an update never writes it and a new customer later gets a
            // generated one.
            if (!optionen.NummernUebernehmen)
            { k.Kundennummer = ""; zeile.GesetzteFelder.Remove(nameof(Kunde.Kundennummer)); }

            // Branche aus Freitext erkennen
            if (optionen.BrancheErkennen && k.Branche != "")
                k.Branche = Werte.BrancheErkennen(k.Branche) ?? k.Branche;
            // A business customer with no sector gets one recognised from the addition or the
            // company name, and the field is then marked as set.
            if (optionen.BrancheErkennen && k.Branche == "" && k.Typ == Kundentyp.Geschaeftskunde)
            {
                var erkannt = Werte.BrancheErkennen(k.Zusatz) ?? Werte.BrancheErkennen(k.Firma);
                if (erkannt != null) { k.Branche = erkannt; zeile.GesetzteFelder.Add(nameof(Kunde.Branche)); }
            }

            // Doppelte Zeilen innerhalb der Datei nur einmal anlegen
            var schl = k.Kundennummer != "" ? "nr:" + k.Kundennummer : "np:" + NamePlzSchluessel(k);
            // Only rows without errors take part in the within-file duplicate check. Because of
            // the &&, rows with errors never enter the set. The key is the customer number, or the
            // name/PLZ key when there is no number.
            if (zeile.Fehler.Count == 0 && !gesehen.Add(schl))
            {
                zeile.Aktion = ZeilenAktion.Ueberspringen;
                zeile.Hinweise.Add("Steht in der Datei doppelt und wird nur einmal übernommen.");
                vorschau.Zeilen.Add(zeile);
                continue;
            }

            // Dublette?
            Kunde? vorhanden = null;
            // A number match alone is not trusted. The match must also agree on name+PLZ, on
            // e-mail (case-insensitive), or on PLZ plus at least one shared name word.
            if (k.Kundennummer != "" && nachNummer.TryGetValue(k.Kundennummer, out var trefferNr))
            {
                // Gleicher Name und PLZ, gleiche E-Mail oder ähnlicher Name am selben Ort: derselbe Kunde
                if (NamePlzSchluessel(trefferNr) == NamePlzSchluessel(k)
                    || (k.Email != "" && string.Equals(trefferNr.Email, k.Email, StringComparison.OrdinalIgnoreCase))
                    || GleicheNummerAnderesFormat(trefferNr, k))
                    vorhanden = trefferNr;
                else
                {
                    // Dieselbe Nummer, anderer Kunde: der neue Kunde bekommt eine eigene Nummer
                    zeile.Hinweise.Add($"Die Kundennummer {k.Kundennummer} gehört schon zu „{trefferNr.Anzeigename}“. Der Kunde bekommt eine neue Nummer.");
                    // Clearing the number here makes the later lookups fall back to name/PLZ,
                    // e-mail and fuzzy name. It also defers the row to number generation at
                    // execution.
                    k.Kundennummer = "";
                    zeile.GesetzteFelder.Remove(nameof(Kunde.Kundennummer));
                }
            }
            // Second lookup: the exact normalised Firma|Nachname|Vorname|PLZ key.
            vorhanden ??= nachNamePlz.GetValueOrDefault(NamePlzSchluessel(k));
            if (vorhanden == null && k.Email != "")
                vorhanden = nachEmail.GetValueOrDefault(k.Email.ToLowerInvariant());
            // Gleiche PLZ und die Namenswörter des einen stecken im anderen: nur ein eindeutiger Treffer zählt
            if (vorhanden == null && k.Plz.Trim() != "")
            {
                // Take(2) is enough to tell one candidate from several. Two or more candidates
                // with the same PLZ and overlapping names are ambiguous, and the row is left
                // unmatched.
                var mitGleicherPlz = vorhandene.Where(v =>
                    v.Plz.Trim() == k.Plz.Trim() && GleicherNameAndereFelder(v, k)).Take(2).ToList();
                if (mitGleicherPlz.Count == 1) vorhanden = mitGleicherPlz[0];
            }

            // Decides the row's action from the match and the duplicate option. Rows with errors
            // are left untouched.
            Dublette(zeile, vorhanden, optionen);
            vorschau.Zeilen.Add(zeile);
        }
    }

    private void AnalysiereArtikel(Tabelle tabelle, string[] zuordnung,
        ImportOptionen optionen, ImportVorschau vorschau, Einstellungen einstellungen)
    {
        // Existing articles are indexed by own number, EAN, supplier plus supplier number, and
        // normalised description. The first record wins on duplicate keys.
        var vorhandene = _db.Artikel.AsNoTracking().ToList();
        var nachNummer = vorhandene.GroupBy(a => a.Artikelnummer)
            .ToDictionary(g => g.Key, g => g.First());
        var nachEan = vorhandene.Where(a => a.Ean != "")
            .GroupBy(a => a.Ean).ToDictionary(g => g.Key, g => g.First());
        var nachLieferantNummer = vorhandene.Where(a => a.LieferantenArtikelnummer != "")
            .GroupBy(LieferantSchluessel).ToDictionary(g => g.Key, g => g.First());
        var nachBezeichnung = vorhandene.GroupBy(a => FeldKatalog.Normalisieren(a.Bezeichnung))
            .ToDictionary(g => g.Key, g => g.First());

        var gesehen = new HashSet<string>();
        // Suppliers from the address book, looked up by normalised display name so that spelling
        // and case differences in the file still link up.
        var lieferanten = _db.Kunden.AsNoTracking().Where(k => k.IstLieferant).AsEnumerable()
            .GroupBy(k => FeldKatalog.Normalisieren(k.Anzeigename))
            .ToDictionary(g => g.Key, g => g.First());

        for (var i = 0; i < tabelle.Zeilen.Count; i++)
        {
            var zeile = BaueArtikel(tabelle, tabelle.Zeilen[i], zuordnung,
                i + (tabelle.HatKopfzeile ? 2 : 1), einstellungen, optionen);
            var a = zeile.Artikel!;

            // Lieferant aus dem Adressbuch verknüpfen
            if (a.Lieferant != "" && lieferanten.TryGetValue(FeldKatalog.Normalisieren(a.Lieferant), out var lief))
            {
                // The row takes the address book's id and its exact display name, replacing the
                // file's spelling.
                a.LieferantId = lief.Id;
                a.Lieferant = lief.Anzeigename;
                zeile.GesetzteFelder.Add(nameof(Artikel.LieferantId));
            }

            // Same as for customers: without number takeover the article number is dropped before
            // matching and before duplicate detection.
            if (!optionen.NummernUebernehmen)
            { a.Artikelnummer = ""; zeile.GesetzteFelder.Remove(nameof(Artikel.Artikelnummer)); }

            // Rows without a number are deduplicated by normalised description, so two number-less
            // rows with the same text are imported once.
            var schl = a.Artikelnummer != "" ? "nr:" + a.Artikelnummer
                : "bz:" + FeldKatalog.Normalisieren(a.Bezeichnung);
            if (zeile.Fehler.Count == 0 && !gesehen.Add(schl))
            {
                zeile.Aktion = ZeilenAktion.Ueberspringen;
                zeile.Hinweise.Add("Steht in der Datei doppelt und wird nur einmal übernommen.");
                vorschau.Zeilen.Add(zeile);
                continue;
            }

            Artikel? vorhanden = null;
            // Catalog mode matches by supplier number, then EAN, then own number. The own number
            // only counts if the existing article has no supplier or the same normalised supplier,
            // because different suppliers may reuse the same numbers.
            if (optionen.Katalog)
            {
                // Katalog: die Lieferantennummer zählt vor allem anderen
                if (a.LieferantenArtikelnummer != "")
                    vorhanden = nachLieferantNummer.GetValueOrDefault(LieferantSchluessel(a));
                vorhanden ??= a.Ean != "" ? nachEan.GetValueOrDefault(a.Ean) : null;
                if (vorhanden == null && a.Artikelnummer != ""
                    && nachNummer.TryGetValue(a.Artikelnummer, out var treffer)
                    && (treffer.Lieferant == "" || FeldKatalog.Normalisieren(treffer.Lieferant)
                        == FeldKatalog.Normalisieren(a.Lieferant)))
                    vorhanden = treffer;
            }
            else
            {
                // Normal mode order: own number, EAN, supplier number, and the description only
                // for rows without their own number.
                if (a.Artikelnummer != "")
                    vorhanden = nachNummer.GetValueOrDefault(a.Artikelnummer);
                vorhanden ??= a.Ean != "" ? nachEan.GetValueOrDefault(a.Ean) : null;
                vorhanden ??= a.LieferantenArtikelnummer != ""
                    ? nachLieferantNummer.GetValueOrDefault(LieferantSchluessel(a)) : null;
                // Ohne eigene Nummer zählt die gleiche Bezeichnung als Wiederholung
                // (mit Nummer zählt nur Nummer, EAN oder Lieferantennummer: 2002.26 und 2002.27 heißen fast gleich)
                vorhanden ??= a.Artikelnummer == "" ? nachBezeichnung.GetValueOrDefault(FeldKatalog.Normalisieren(a.Bezeichnung)) : null;
            }

            // After this, an update in catalog mode is narrowed to purchase and supplier data. A
            // new catalog article whose number is already taken by an article of another supplier
            // loses that number.
            Dublette(zeile, vorhanden, optionen);

            // Bei einem vorhandenen Artikel übernimmt der Katalog nur Einkauf und Lieferantenangaben
            if (optionen.Katalog && zeile.Aktion == ZeilenAktion.Aktualisieren && vorhanden != null)
                NurEinkaufAktualisieren(zeile, vorhanden);
            else if (optionen.Katalog && zeile.Aktion == ZeilenAktion.Neu && vorhanden == null
                && a.Artikelnummer != "" && nachNummer.ContainsKey(a.Artikelnummer))
            {
                // Clearing the number sends the article to number generation at execution instead
                // of colliding with the existing article.
                a.Artikelnummer = ""; zeile.GesetzteFelder.Remove(nameof(Artikel.Artikelnummer));
                zeile.Hinweise.Add("Die Artikelnummer ist schon an einen anderen Artikel vergeben; BrataZa vergibt eine neue.");
            }
            vorschau.Zeilen.Add(zeile);
        }
    }


    /// <summary>
    /// Vorhandenen Artikel nur am Einkauf und bei der Lieferantenverknüpfung aktualisieren.
    /// Der Verkaufspreis bleibt, ebenso eine von Hand gepflegte Bezeichnung.
    /// </summary>
    private static void NurEinkaufAktualisieren(ImportZeile zeile, Artikel vorhanden)
    {
        // neu is the article built from the file. vorhanden is the untracked database copy it
        // matched.
        var neu = zeile.Artikel!;
        var felder = new[]
            { nameof(Artikel.Einkaufspreis), nameof(Artikel.Lieferant), nameof(Artikel.LieferantId),
              nameof(Artikel.LieferantenArtikelnummer),
              nameof(Artikel.EkOhneMetall), nameof(Artikel.EkBasis),
              nameof(Artikel.GewichtGold), nameof(Artikel.LegierungGold), nameof(Artikel.FeinGold),
              nameof(Artikel.GewichtSilber), nameof(Artikel.LegierungSilber), nameof(Artikel.FeinSilber),
              nameof(Artikel.GewichtPlatin), nameof(Artikel.LegierungPlatin), nameof(Artikel.FeinPlatin),
              nameof(Artikel.GewichtPalladium), nameof(Artikel.LegierungPalladium), nameof(Artikel.FeinPalladium) };
        // The EAN is only carried over when the existing article has none. An existing EAN is
        // never overwritten by a catalog.
        var eanNeu = zeile.GesetzteFelder.Contains(nameof(Artikel.Ean)) && vorhanden.Ean == "";
        // Restricts the fields an update will write to the purchase, supplier and metal fields
        // listed above. Everything else in the row, including sale prices and description, is
        // ignored on update.
        zeile.GesetzteFelder.IntersectWith(felder);
        if (eanNeu) zeile.GesetzteFelder.Add(nameof(Artikel.Ean));
        // Hints from BaueArtikel are discarded and replaced by the single summary built below.
        zeile.Hinweise.Clear();

        // Only fields the file actually filled count as changes. An empty supplier column never
        // counts as different.
        var lieferantGeaendert =
            (zeile.GesetzteFelder.Contains(nameof(Artikel.Lieferant)) && vorhanden.Lieferant != neu.Lieferant)
            || (zeile.GesetzteFelder.Contains(nameof(Artikel.LieferantenArtikelnummer))
                && vorhanden.LieferantenArtikelnummer != neu.LieferantenArtikelnummer);

        // No new purchase price, or an unchanged one: the row is skipped unless supplier data or a
        // missing EAN would be added.
        if (neu.Einkaufspreis is not { } einkaufNeu || einkaufNeu == vorhanden.Einkaufspreis)
        {
            if (!lieferantGeaendert && !eanNeu)
            {
                zeile.Aktion = ZeilenAktion.Ueberspringen;
                zeile.Hinweise.Add($"„{vorhanden.Bezeichnung}“: Einkaufspreis unverändert.");
            }
            else
                zeile.Hinweise.Add($"„{vorhanden.Bezeichnung}“: Lieferantenangaben werden ergänzt.");
            return;
        }

        // Euro amounts in the hint use German formatting.
        var de = System.Globalization.CultureInfo.GetCultureInfo("de-DE");
        var hinweis = vorhanden.Einkaufspreis is { } einkaufAlt
            ? $"Einkauf {einkaufAlt.ToString("N2", de)} € → {einkaufNeu.ToString("N2", de)} €"
            : $"Einkauf neu {einkaufNeu.ToString("N2", de)} €";
        // Percent change example: old 100, new 110 gives (110−100)/100·100 = 10, shown as "+10,0
        // %". A zero or missing old price leaves the percentage out, which avoids dividing by
        // zero.
        if (vorhanden.Einkaufspreis is { } einkauf && einkauf > 0 && einkaufNeu > 0)
            hinweis += " (" + ((einkaufNeu - einkauf) / einkauf * 100).ToString("+0.0;-0.0", de) + " %)";
        hinweis += vorhanden.GkPreisManuell
            ? ". Geschäftskundenpreis ist von Hand gepflegt und bleibt."
            : ". Geschäftskundenpreis rechnet sich neu.";
        zeile.Hinweise.Add($"„{vorhanden.Bezeichnung}“: {hinweis}");
    }

    /// <summary>
    /// treffer is a Kunde or an Artikel. The row's action is only changed when there is a match and
    /// the row has no errors.
    /// </summary>
    private static void Dublette(ImportZeile zeile, object? treffer, ImportOptionen optionen)
    {
        if (treffer == null || zeile.Fehler.Count > 0) return;
        // Vorhanden is what Ausfuehren later uses to find the record to update.
        zeile.Vorhanden = treffer;
        switch (optionen.Dubletten)
        {
            case DublettenAktion.Ueberspringen: zeile.Aktion = ZeilenAktion.Ueberspringen; break;
            case DublettenAktion.Aktualisieren: zeile.Aktion = ZeilenAktion.Aktualisieren; break;
            // Any other duplicate option creates a new record despite the match. The match is
            // forgotten and the file's number cleared so that it cannot clash with the existing
            // record.
            default:
                // Trotz Treffer neu anlegen, dann mit eigener Nummer
                zeile.Aktion = ZeilenAktion.Neu;
                zeile.Vorhanden = null;
                if (zeile.Kunde != null) { zeile.Kunde.Kundennummer = ""; zeile.GesetzteFelder.Remove(nameof(Kunde.Kundennummer)); }
                if (zeile.Artikel != null) { zeile.Artikel.Artikelnummer = ""; zeile.GesetzteFelder.Remove(nameof(Artikel.Artikelnummer)); }
                zeile.Hinweise.Add("Ist vermutlich schon vorhanden, wird aber wie gewünscht neu angelegt.");
                break;
        }
    }

    /// <summary>
    /// Gleiche Postleitzahl und mindestens ein gemeinsames Namenswort: derselbe Kunde, nur anders geschrieben.
    /// </summary>
    internal static bool GleicheNummerAnderesFormat(Kunde vorhanden, Kunde neu)
        => vorhanden.Plz.Trim() != "" && vorhanden.Plz.Trim() == neu.Plz.Trim()
            && NamensWoerter(vorhanden).Overlaps(NamensWoerter(neu));

    /// <summary>
    /// Gleicher Name, aber eine Angabe fehlt oder steht anders: die Namenswörter des einen stecken im anderen.
    /// </summary>
    internal static bool GleicherNameAndereFelder(Kunde a, Kunde b)
    {
        // Both names need at least two significant words, and all words of one must appear in the
        // other. Example: {anna, schmidt} against {anna, schmidt, goldschmiede} is true. A single
        // word like {schmidt} never matches.
        var wa = NamensWoerter(a);
        var wb = NamensWoerter(b);
        return wa.Count >= 2 && wb.Count >= 2
            && (wa.IsSubsetOf(wb) || wb.IsSubsetOf(wa));
    }

    /// <summary>
    /// Lowercases Firma, Vorname and Nachname, splits on spaces and common punctuation, and drops
    /// words under three letters and salutation or legal-form words. Example: "Müller GmbH &amp;
    /// Co" gives {müller}.
    /// </summary>
    private static HashSet<string> NamensWoerter(Kunde k)
        => $"{k.Firma} {k.Vorname} {k.Nachname}".ToLowerInvariant()
            .Split([' ', ',', '.', '-', '/', '&'], StringSplitOptions.RemoveEmptyEntries)
            .Where(w => w.Length >= 3 && w is not ("herr" or "frau" or "gmbh" or "herrn" or "firma" or "familie" or "und"))
            .ToHashSet();

    /// <summary>
    /// Exact-match key from normalised company, surname and first name plus the trimmed PLZ.
    /// Customers without name parts still get a key such as "||" plus the PLZ.
    /// </summary>
    private static string NamePlzSchluessel(Kunde k)
        => FeldKatalog.Normalisieren(k.Firma) + "|" + FeldKatalog.Normalisieren(k.Nachname) + "|"
           + FeldKatalog.Normalisieren(k.Vorname) + "|" + k.Plz.Trim();

    /// <summary>
    /// Supplier numbers are only unique per supplier, so the key combines the normalised supplier
    /// name with the trimmed number.
    /// </summary>
    private static string LieferantSchluessel(Artikel a)
        => FeldKatalog.Normalisieren(a.Lieferant) + "|" + a.LieferantenArtikelnummer.Trim();

    /// <summary>
    /// Simpler word comparison on space-split words without filtering. Both sides must have words,
    /// and one word set must contain the other.
    /// </summary>
    internal static bool GleicheNamen(string a, string b)
    {
        static HashSet<string> W(string s) => s.ToLowerInvariant().Split(' ', StringSplitOptions.RemoveEmptyEntries).ToHashSet();
        var wa = W(a);
        var wb = W(b);
        return wa.Count > 0 && wb.Count > 0 && (wa.IsSubsetOf(wb) || wb.IsSubsetOf(wa));
    }

    // ------------------------------------------------------------------ Zeilen lesen

    private static ImportZeile BaueKunde(Tabelle t, string[] werte, string[] zuordnung, int zeilennummer)
    {
        // Builds a fresh, untracked Kunde from one file row. The row object carries the customer,
        // its errors, hints and the set of filled properties.
        var k = new Kunde();
        var z = new ImportZeile { Zeilennummer = zeilennummer, Kunde = k };

        // Collects the non-empty values of every column mapped to this field, in column order.
        // They are joined with a line break for fields in FeldKatalog.Mehrfach and with a space
        // otherwise. Example: "Hauptstr." and "5" in two Strasse columns give "Hauptstr. 5".
        string Feld(string feld)
        {
            var teile = new List<string>();
            for (var i = 0; i < zuordnung.Length; i++)
                if (zuordnung[i] == feld)
                {
                    var w = t.Wert(werte, i);
                    if (w != "") teile.Add(w);
                }
            return string.Join(FeldKatalog.Mehrfach.Contains(feld) ? "\n" : " ", teile);
        }
        // Empty values are ignored. A filled value is applied and its property name recorded. This
        // set later decides which columns overwrite an existing record on update, so a property
        // written without Setze and without an explicit Add is never updated.
        void Setze(string prop, string wert, Action<string> setzen)
        {
            if (wert == "") return;
            setzen(wert);
            z.GesetzteFelder.Add(prop);
        }

        Setze(nameof(k.Kundennummer), Feld("Kundennummer"), v => k.Kundennummer = v);
        Setze(nameof(k.Anrede), Feld("Anrede"), v => k.Anrede = v);
        Setze(nameof(k.Vorname), Feld("Vorname"), v => k.Vorname = v);
        Setze(nameof(k.Nachname), Feld("Nachname"), v => k.Nachname = v);
        Setze(nameof(k.Firma), Feld("Firma"), v => k.Firma = v);

        // Name: direkt in Ordnung, als Firma wenn er nach Firma aussieht, sonst vorn/hinten zerlegen
        var name = Feld("Name");
        var zusatz = Feld("Zusatz");

        // Person im Zusatz (etwa „Nachname, Vorname“): in der Datei ist der Familienname oft vorangestellt
        var erkannt = k.Vorname == "" && k.Nachname == "" && Werte.Typ(Feld("Typ")) != Kundentyp.Endkunde
            ? Werte.PersonErkennen(zusatz) : null;
        if (erkannt is { } p)
        {
            // The Name column becomes the company unless it only repeats the person found in the
            // addition.
            if (k.Firma == "" && name != "" && !GleicheNamen(name, p.Vorname + " " + p.Nachname))
                Setze(nameof(k.Firma), name, v => k.Firma = v);
            Setze(nameof(k.Vorname), p.Vorname, v => k.Vorname = v);
            Setze(nameof(k.Nachname), p.Nachname, v => k.Nachname = v);
            // Name and addition are consumed, so neither is used again below.
            name = "";
            zusatz = "";
        }

        if (name != "")
        {
            // Name alone: it becomes the company if it looks like one. If no person name exists,
            // it is split into first and last name. Otherwise, if no company is set, it becomes
            // the company.
            if (k.Vorname == "" && k.Nachname == "" && k.Firma == "" && Werte.SiehtAusWieFirma(name))
                Setze(nameof(k.Firma), name, v => k.Firma = v);
            else if (k.Vorname == "" && k.Nachname == "")
            {
                var (vn, nn) = Werte.NameZerlegen(name);
                Setze(nameof(k.Vorname), vn, v => k.Vorname = v);
                Setze(nameof(k.Nachname), nn, v => k.Nachname = v);
            }
            else if (k.Firma == "")
                Setze(nameof(k.Firma), name, v => k.Firma = v);
        }
        Setze(nameof(k.Zusatz), zusatz, v => k.Zusatz = v);

        // Straße: Nummer, die die Datei getrennt führt, an den Namen hängen
        var strasse = (Feld("Strasse") + " " + Feld("Hausnummer")).Trim();
        Setze(nameof(k.Strasse), strasse, v => k.Strasse = v);

        // The country is set before the PLZ fix below, which depends on it being "DE".
        Setze(nameof(k.Land), Feld("Land"), v => k.Land = Werte.Land(v));
        Setze(nameof(k.Plz), Feld("Plz"), v => k.Plz = v);
        Setze(nameof(k.Ort), Feld("Ort"), v => k.Ort = v);

        // PLZ und Ort in einer Spalte, falls die Datei sie so führt
        var plzOrt = Feld("PlzOrt");
        if (plzOrt != "")
        {
            // A combined PLZ/Ort column only fills whichever of the two the separate columns left
            // empty.
            var (plz, ort) = Werte.PlzOrtZerlegen(plzOrt);
            if (k.Plz == "") Setze(nameof(k.Plz), plz, v => k.Plz = v);
            if (k.Ort == "") Setze(nameof(k.Ort), ort, v => k.Ort = v);
        }

        // Deutsche Postleitzahlen sind fünfstellig; viele Dateien nehmen
        // sie als Zahl an, und 01067 wird dann 1067.
        if (k.Land == "DE" && k.Plz.Length == 4 && k.Plz.All(char.IsDigit)) k.Plz = "0" + k.Plz;

        Setze(nameof(k.Telefon), Feld("Telefon"), v => k.Telefon = v);
        Setze(nameof(k.Mobil), Feld("Mobil"), v => k.Mobil = v);
        Setze(nameof(k.Email), Feld("Email"), v => k.Email = v.Trim());
        Setze(nameof(k.EmailRechnung), Feld("EmailRechnung"), v => k.EmailRechnung = v.Trim());
        // VAT id and BIC are stored without spaces and in upper case.
        Setze(nameof(k.UstIdNr), Feld("UstIdNr"), v => k.UstIdNr = v.Replace(" ", "").ToUpperInvariant());
        Setze(nameof(k.Notiz), Feld("Notiz"), v => k.Notiz = v);
        Setze(nameof(k.Branche), Feld("Branche"), v => k.Branche = v.Trim());
        Setze(nameof(k.Kontoinhaber), Feld("Kontoinhaber"), v => k.Kontoinhaber = v);
        Setze(nameof(k.Bic), Feld("Bic"), v => k.Bic = v.Replace(" ", "").ToUpperInvariant());
        Setze(nameof(k.Bank), Feld("Bank"), v => k.Bank = v);
        Setze(nameof(k.Mandatsreferenz), Feld("Mandatsreferenz"), v => k.Mandatsreferenz = v);

        var mandatsdatum = Feld("Mandatsdatum");
        if (mandatsdatum != "")
        {
            var d = Werte.Datum(mandatsdatum);
            // An unreadable mandate date is not stored, only reported. It also counts as missing
            // for the direct-debit rules below.
            if (d != null) { k.Mandatsdatum = d; z.GesetzteFelder.Add(nameof(k.Mandatsdatum)); }
            else z.Hinweise.Add($"Mandatsdatum „{mandatsdatum}“ nicht erkannt.");
        }

        var iban = Feld("Iban");
        if (iban != "")
        {
            // An invalid IBAN is not stored. It is appended to the note, which the note column may
            // already have filled, and the note is marked as set.
            if (IbanPruefer.IstGueltig(iban))
                Setze(nameof(k.Iban), IbanPruefer.Normalisieren(iban), v => k.Iban = v);
            else
            {
                z.Hinweise.Add("IBAN ungültig, sie steht zur Prüfung in der Notiz.");
                k.Notiz = (k.Notiz + "\nIBAN aus Altprogramm (bitte prüfen): " + iban).Trim();
                z.GesetzteFelder.Add(nameof(k.Notiz));
            }
        }

        var typ = Werte.Typ(Feld("Typ"));
        // Without a readable type, a company or a VAT id means business customer, otherwise end
        // customer.
        k.Typ = typ ?? (k.Firma != "" || k.UstIdNr != "" ? Kundentyp.Geschaeftskunde : Kundentyp.Endkunde);
        // The inferred end-customer default is not marked as set, so an update never demotes an
        // existing business customer.
        if (typ.HasValue || k.Firma != "" || k.UstIdNr != "") z.GesetzteFelder.Add(nameof(k.Typ));

        var zahlung = Feld("Zahlungsart");
        var zart = Werte.Zahlung(zahlung);
        // Ohne Angabe: hat die Datei IBAN und Mandatsdatum, ist das eine Einzugsermächtigung
        if (zart == null && zahlung == "" && k.Iban != "" && k.Mandatsdatum != null)
            zart = Zahlungsart.Lastschrift;
        // An unrecognised payment method leaves zart null, so Zahlungsart is neither changed nor
        // marked.
        if (zart == null && zahlung != "")
            z.Hinweise.Add($"Zahlungsart „{zahlung}“ nicht erkannt, Überweisung eingestellt.");
        // Lastschrift geht nur mit IBAN und Mandatsdatum, sonst wäre der Kunde nie einziehbar
        if (zart == Zahlungsart.Lastschrift && (k.Iban == "" || k.Mandatsdatum == null))
        {
            z.Hinweise.Add("Lastschrift ohne vollständiges Mandat (IBAN und Datum), Überweisung eingestellt.");
            zart = Zahlungsart.Ueberweisung;
        }
        // Only a recognised or derived payment method is applied and marked.
        if (zart != null) { k.Zahlungsart = zart.Value; z.GesetzteFelder.Add(nameof(k.Zahlungsart)); }

        // Die Mandatsreferenz der Datei steht auf dem unterschriebenen Mandat und bleibt,
        // auch wenn sie von der Kundennummer abweicht.
        if (k.Mandatsreferenz != "" && k.Kundennummer != "" && k.Mandatsreferenz != k.Kundennummer)
            z.Hinweise.Add($"Bisherige Mandatsreferenz {k.Mandatsreferenz} bleibt erhalten, weil das unterschriebene Mandat darauf lautet.");

        // The column becomes one contact person. On update these are merged by name rather than
        // overwritten.
        var ansprechpartner = Feld("Ansprechpartner");
        if (ansprechpartner != "")
            k.Ansprechpartner.Add(new Ansprechpartner { Name = ansprechpartner });

        // A row with no name parts at all is an error and is never imported.
        if (k.Firma == "" && k.Nachname == "" && k.Vorname == "")
            z.Fehler.Add("Name fehlt.");
        else if (k.Firma == "" && k.Nachname == "")
        {
            // Nur ein Vorname: als Nachname führen
            k.Nachname = k.Vorname; k.Vorname = "";
            // Nachname has to be marked as set because the first name moved into it after Setze
            // ran.
            z.GesetzteFelder.Add(nameof(k.Nachname));
        }
        // Only a missing "@" is flagged. This is a hint, not an error, so the row is still
        // imported.
        if (k.Email != "" && !k.Email.Contains('@'))
            z.Hinweise.Add("E-Mail-Adresse sieht unvollständig aus.");

        return z;
    }

    private static ImportZeile BaueArtikel(Tabelle t, string[] werte, string[] zuordnung,
        int zeilennummer, Einstellungen e, ImportOptionen optionen)
    {
        // Threshold between a rate written as a fraction and one written as a percentage.
        var mwstMindest = 1;
        // Starts from the standard VAT rate of the settings. A file column overrides it below.
        var a = new Artikel { MwStSatz = e.StandardMwStSatz };
        var z = new ImportZeile { Zeilennummer = zeilennummer, Artikel = a };

        string Feld(string feld)
        {
            var teile = new List<string>();
            for (var i = 0; i < zuordnung.Length; i++)
                if (zuordnung[i] == feld)
                {
                    var w = t.Wert(werte, i);
                    if (w != "") teile.Add(w);
                }
            return string.Join(FeldKatalog.Mehrfach.Contains(feld) ? "\n" : " ", teile);
        }
        void Setze(string prop, string wert, Action<string> setzen)
        {
            if (wert == "") return;
            setzen(wert);
            z.GesetzteFelder.Add(prop);
        }
        // Reads a field as an amount. It returns null for an empty field or for unreadable text,
        // and unreadable text also adds a hint.
        decimal? Betrag(string feld, string bezeichnung)
        {
            var text = Feld(feld);
            if (text == "") return null;
            var wert = Werte.Betrag(text);
            if (wert == null) z.Hinweise.Add($"{bezeichnung} „{text}“ nicht erkannt.");
            return wert;
        }

        Setze(nameof(a.Artikelnummer), Feld("Artikelnummer"), v => a.Artikelnummer = v);
        Setze(nameof(a.Bezeichnung), Feld("Bezeichnung"), v => a.Bezeichnung = v);
        Setze(nameof(a.Beschreibung), Feld("Beschreibung"), v => a.Beschreibung = v);
        Setze(nameof(a.Einheit), Feld("Einheit"), v => a.Einheit = Werte.Einheit(v));
        Setze(nameof(a.Ean), Feld("Ean"), v => a.Ean = v.Replace(" ", ""));
        Setze(nameof(a.Lieferant), Feld("Lieferant"), v => a.Lieferant = v);
        // Ohne Lieferant in der Datei, und immer im Katalog, gilt der Lieferant aus den Optionen
        if (a.Lieferant == "" || optionen.Katalog) Setze(nameof(a.Lieferant), optionen.Lieferant.Trim(), v => a.Lieferant = v);
        // Im Katalog ist die Artikelnummer zugleich die Lieferantennummer, sofern die Datei keine eigene führt
        if (optionen.Katalog && a.LieferantenArtikelnummer == "") Setze(nameof(a.LieferantenArtikelnummer), a.Artikelnummer, v => a.LieferantenArtikelnummer = v);
        // Runs after the catalog default, so a dedicated supplier-number column overrides the
        // copied article number.
        Setze(nameof(a.LieferantenArtikelnummer), Feld("LieferantenArtikelnummer"), v => a.LieferantenArtikelnummer = v);

        var warengruppe = Feld("Warengruppe");
        // Stored on the row, because the product group is only looked up or created during
        // execution.
        if (warengruppe != "") z.WarengruppeName = warengruppe;
        var bild = Feld("Bild");
        if (bild != "") z.Bild = bild;

        var mwst = Betrag("MwStSatz", "MwSt.-Satz");
        if (mwst.HasValue)
        {
            // Auch 0,19 statt 19 wird als Prozentsatz gelesen
            a.MwStSatz = mwst >= mwstMindest ? mwst.Value
                : mwst > 0 ? mwst.Value * 100 : mwst.Value;
            z.GesetzteFelder.Add(nameof(a.MwStSatz));
            if (a.MwStSatz is not (0 or 7 or 19)) z.Hinweise.Add($"Ungewöhnlicher MwSt.-Satz {a.MwStSatz} %.");
        }

        var aktiv = Werte.JaNein(Feld("Aktiv"));
        if (aktiv.HasValue)
        {
            // Uses the header of the first column mapped to Aktiv. A header meaning "inactive" or
            // "blocked" inverts the yes/no value.
            var spalte = FeldKatalog.Normalisieren(t.Kopf[Array.IndexOf(zuordnung, "Aktiv")]);
            a.Aktiv = spalte is "inaktiv" or "gesperrt" ? !aktiv.Value : aktiv.Value;
            z.GesetzteFelder.Add(nameof(a.Aktiv));
        }

        var bestand = Betrag("Bestand", "Lagerbestand");
        // A filled stock value also makes Ausfuehren switch on stock keeping.
        if (bestand.HasValue) { a.Bestand = bestand; z.GesetzteFelder.Add(nameof(a.Bestand)); }

        // Einkaufspreis kann direkt kommen oder aus Karat und Preis je Karat berechnet werden
        var ein = Betrag("Einkaufspreis", "Einkaufspreis");
        var karat = Betrag("Karat", "Karat");
        var preisJeKarat = Betrag("PreisJeKarat", "Preis je Karat");
        // Only positive carat and price-per-carat values are stored.
        if (karat.HasValue && karat.Value > 0) { a.Karat = karat; z.GesetzteFelder.Add(nameof(a.Karat)); }
        if (preisJeKarat.HasValue && preisJeKarat.Value > 0) { a.PreisJeKarat = preisJeKarat; z.GesetzteFelder.Add(nameof(a.PreisJeKarat)); }
        // A direct purchase price of 0 or none gives way to the gemstone calculation, if Edelstein
        // can compute one from the two values.
        if ((ein is null or 0) && Edelstein.Einkaufspreis(karat, preisJeKarat) is { } rechnungEk) ein = rechnungEk;

        // Gold, Silber, Platin und Palladium mit Legierung (750, 900, 950)
        void Metall(string name, IReadOnlyList<Legierung> liste, Action<decimal, int> setzen, string gewichtFeld, string legierungFeld)
        {
            // No or non-positive weight means the metal is skipped completely, including its
            // alloy.
            var gew = Betrag("Gewicht" + name, "Gewicht " + name);
            if (gew is null or <= 0) return;
            // Defaults: 585 for gold, 925 for silver, 950 for platinum and palladium.
            var legFallback = name switch { "Gold" => 585, "Silber" => 925, _ => 950 };
            var leg = legFallback;
            var text = Feld("Legierung" + name);
            if (text != "")
            {
                var zahl = Werte.Betrag(text);
                // Only an alloy listed for that metal is taken. Example: "750" is used if the gold
                // list holds 750. Other numbers keep the default with a hint, and non-numeric text
                // keeps it silently.
                if (zahl.HasValue && liste.Any(x => x.Promille == (int)zahl.Value)) leg = (int)zahl.Value;
                else if (zahl.HasValue) z.Hinweise.Add($"Legierung {name} „{text}“ unbekannt, {leg} angenommen.");
            }
            setzen(gew.Value, leg);
            z.GesetzteFelder.Add(gewichtFeld);
            z.GesetzteFelder.Add(legierungFeld);
        }
        Metall("Gold", Legierungen.Gold, (g, l) => { a.GewichtGold = g; a.LegierungGold = l; }, nameof(a.GewichtGold), nameof(a.LegierungGold));
        Metall("Silber", Legierungen.Silber, (g, l) => { a.GewichtSilber = g; a.LegierungSilber = l; }, nameof(a.GewichtSilber), nameof(a.LegierungSilber));
        Metall("Platin", Legierungen.Platin, (g, l) => { a.GewichtPlatin = g; a.LegierungPlatin = l; }, nameof(a.GewichtPlatin), nameof(a.LegierungPlatin));
        Metall("Palladium", Legierungen.Palladium, (g, l) => { a.GewichtPalladium = g; a.LegierungPalladium = l; }, nameof(a.GewichtPalladium), nameof(a.LegierungPalladium));
        Legierungen.FeinSetzen(a);
        // When any precious metal is present, all four fine-content fields count as set, so an
        // update also clears metals the file does not carry.
        var metall = PreisRechner.HatEdelmetall(a);
        if (metall)
            foreach (var f in new[] { nameof(a.FeinGold), nameof(a.FeinSilber), nameof(a.FeinPlatin), nameof(a.FeinPalladium) })
                z.GesetzteFelder.Add(f);

        var fasson = Betrag("EinkaufOhneMetall", "Fasson");
        if (fasson.HasValue)
        {
            // With metal, the purchase price becomes labour cost plus current metal value,
            // replacing any direct purchase price. EkOhneMetall and EkBasis keep both parts.
            if (metall)
            {
                // Fehlt ein Metallkurs, zählt vorerst nur die Fasson
                foreach (var m in PreisRechner.FehlendeKurse(a, e))
                    z.Hinweise.Add($"Noch kein {m}kurs eingetragen: Einkauf vorerst nur Fasson.");
                ein = fasson + PreisRechner.Metallwert(a, e);
                a.EkOhneMetall = fasson; a.EkBasis = ein;
                z.GesetzteFelder.Add(nameof(a.EkOhneMetall)); z.GesetzteFelder.Add(nameof(a.EkBasis));
            }
            else ein ??= fasson;
        }
        if (ein.HasValue) { a.Einkaufspreis = ein; z.GesetzteFelder.Add(nameof(a.Einkaufspreis)); }

        // Verkaufspreise: Geschäftskundenpreis direkt, sonst aus dem Nettopreis oder aus dem Brutto
        var gk = Betrag("PreisGeschaeftskunde", "Geschäftskundenpreis");
        var netto = Betrag("VerkaufspreisNetto", "Verkaufspreis");
        var brutto = Betrag("VerkaufspreisBrutto", "Bruttopreis");
        var kalkFaktor = Betrag("Kalkulationsfaktor", "Kalkulationsfaktor");
        var gkAufschlag = Betrag("GkAufschlag", "Aufschlag für Geschäftskundenpreise");
        // A negative markup is ignored.
        if (gkAufschlag is >= 0) { a.GkAufschlag = gkAufschlag; z.GesetzteFelder.Add(nameof(a.GkAufschlag)); }
        // Mit Einkaufspreis gilt ein Preis von 0 als nicht angegeben
        if (ein is > 0)
        {
            // With a positive purchase price, a zero sale price counts as missing so that a price
            // can be derived. Without a purchase price, 0 stays a real price.
            if (netto == 0) netto = null;
            if (brutto == 0) brutto = null;
            if (gk == 0) gk = null;
        }

        // Nur der Bruttopreis wurde angegeben; den Nettopreis holen wir aus dem Steuersatz
        var netRechnung = !netto.HasValue && brutto.HasValue;
        // Example: gross 119 at 19 % gives 119 / 1.19 = 100 net.
        if (netRechnung) netto = brutto!.Value / (1m + a.MwStSatz / 100m);

        // In der Grundeinstellung ist der Verkaufspreis der Datei der Geschäftskundenpreis
        if (gk == null && netto.HasValue && !netRechnung && optionen.Verkaufspreis == default)
        {
            // The file's net price becomes the business price, rounded half away from zero: 12.345
            // becomes 12.35. Net is then cleared, so no factor is derived from it.
            gk = Math.Round(netto.Value, 2, MidpointRounding.AwayFromZero);
            netto = null;
        }

        var standardFaktor = e.StandardKalkulationsfaktor;
        if (gk.HasValue)
        {
            a.PreisGeschaeftskunde = gk.Value;
            z.GesetzteFelder.Add(nameof(a.PreisGeschaeftskunde));
            // The manual flag is marked together with the price so that an update copies both.
            z.GesetzteFelder.Add(nameof(a.GkPreisManuell));
            if (kalkFaktor is > 0) a.Kalkulationsfaktor = kalkFaktor;
            else if (netto.HasValue && gk > 0)
            {
                // Den Faktor nur speichern, wenn er vom Standard abweicht
                var faktor = Math.Round(netto.Value / gk.Value, 2);
                if (faktor != standardFaktor) a.Kalkulationsfaktor = faktor;
            }
            if (a.Kalkulationsfaktor.HasValue) z.GesetzteFelder.Add(nameof(a.Kalkulationsfaktor));
        }
        else if (netto.HasValue)
        {
            // Geschäftskundenpreis aus dem Verkaufspreis zurückrechnen
            var faktor = kalkFaktor is > 0 ? kalkFaktor.Value : standardFaktor;
            // Example: net 100 with factor 1.8 gives 55.555…, which is cut toward zero to 55.55.
            a.PreisGeschaeftskunde = Math.Round(netto.Value / faktor, 2, MidpointRounding.ToZero);
            z.GesetzteFelder.Add(nameof(a.GkPreisManuell));
            if (kalkFaktor is > 0) a.Kalkulationsfaktor = kalkFaktor;
            z.GesetzteFelder.Add(nameof(a.PreisGeschaeftskunde));
            if (a.Kalkulationsfaktor.HasValue) z.GesetzteFelder.Add(nameof(a.Kalkulationsfaktor));
            // A net price of 0 still sets a business price of 0 but adds no hint.
            if (netto != 0)
                z.Hinweise.Add($"Geschäftskundenpreis aus dem Verkaufspreis berechnet (Faktor {faktor:0.##}).");
        }
        else if (ein.HasValue)
        {
            // Einkauf ohne Preis: Geschäftskundenpreis mit Aufschlag
            var gkAuf = gkAufschlag is >= 0 ? gkAufschlag.Value : e.StandardGkAufschlag;
            // Marks the price as calculated, so later purchase changes can recompute it.
            a.GkPreisManuell = false;
            a.PreisGeschaeftskunde = PreisRechner.GeschaeftskundenpreisAusEinkauf(ein.Value, gkAuf);
            z.GesetzteFelder.Add(nameof(a.GkPreisManuell));
            z.GesetzteFelder.Add(nameof(a.PreisGeschaeftskunde));
            z.Hinweise.Add($"Geschäftskundenpreis aus dem Einkaufspreis berechnet (+{gkAuf:0.#} %).");
        }

        // Ohne Bezeichnung, aber mit Nummer: die Nummer ist die Bezeichnung
        if (a.Bezeichnung == "" && a.Artikelnummer != "")
        {
            a.Bezeichnung = a.Artikelnummer;
            z.GesetzteFelder.Add(nameof(a.Bezeichnung));
            z.Hinweise.Add("Ohne Bezeichnung: die Artikelnummer wird als Bezeichnung verwendet.");
        }

        // No description and no number makes the row an error. Without a description text too, the
        // row is treated as a non-article line such as a totals row.
        if (a.Bezeichnung == "") z.Fehler.Add(Feld("Beschreibung") == "" ? "Kein Artikel (z. B. Summenzeile)." : "Bezeichnung fehlt.");
        if (a.PreisGeschaeftskunde < 0) z.Hinweise.Add("Negativer Preis (z. B. Rabatt- oder Gutscheinartikel).");
        return z;
    }

    // ------------------------------------------------------------------ Ausführen

    /// <summary>
    /// Übernimmt die fehlerfreien Zeilen. Alles in einer Transaktion und mit Protokoll.
    /// </summary>
    public ImportLauf Ausfuehren(ImportVorschau vorschau, string dateiname, string quelle,
        Func<string, byte[]>? fotoLaden = null)
    {
        // Everything below, including the run record, is rolled back if anything throws before
        // Commit.
        using var transaktion = _db.Database.BeginTransaction();
        var lauf = new ImportLauf { Ziel = vorschau.Ziel, Dateiname = Path.GetFileName(dateiname), Quelle = quelle };
        _db.ImportLaeufe.Add(lauf);
        // Saving the run first gives it the id that new records carry as ImportLaufId. Undo
        // depends on that id.
        _db.SaveChanges();

        // Collects snapshots of overwritten records, new product groups and photos added to
        // existing articles. It is stored on the run at the end.
        var rueck = new Rueckgaengigdaten();
        var protokoll = new StringBuilder();
        var stamm = new Dienste.StammdatenDienst(_db);
        // Zeilen ohne eigene Nummer bekommen ihre Nummer erst, wenn alle anderen
        // gespeichert sind und die Zähler stimmen
        var referenzOffen = new List<ImportZeile>();

        foreach (var zeile in vorschau.Zeilen)
        {
            // Error rows and skipped rows are both counted as skipped. Only error rows are written
            // to the log.
            if (zeile.Fehler.Count > 0) { protokoll.AppendLine($"Zeile {zeile.Zeilennummer}: nicht übernommen – {string.Join(" ", zeile.Fehler)}"); lauf.Uebersprungen++; continue; }
            if (zeile.Aktion == ZeilenAktion.Ueberspringen) { lauf.Uebersprungen++; continue; }

            // Warengruppe nachschlagen oder neu anlegen
            if (vorschau.Ziel == ImportZiel.Artikel && zeile.WarengruppeName != null)
            {
                var wg = stamm.WarengruppeHolenOderAnlegen(zeile.WarengruppeName);
                // A product group with id 0 was just created. Saving assigns its generated key,
                // and that key is recorded so undo can remove the group.
                if (wg.Id == 0) { _db.SaveChanges(); rueck.NeueWarengruppen.Add(wg.Id); }
                zeile.Artikel!.WarengruppeId = wg.Id;
                zeile.Artikel.Warengruppe = wg;
                zeile.GesetzteFelder.Add(nameof(Artikel.WarengruppeId));
            }

            if (zeile.Aktion == ZeilenAktion.Aktualisieren)
            {
                // Vorhanden laden, Änderungen nur an den gesetzten Feldern
                object entity = vorschau.Ziel == ImportZiel.Kunden
                    ? _db.Kunden.Find(((Kunde)zeile.Vorhanden!).Id)!
                    : _db.Artikel.Find(((Artikel)zeile.Vorhanden!).Id)!;
                var eintrag = _db.Entry(entity);
                // ToObject copies the entity's current values before they are overwritten. That
                // copy is what undo restores.
                var vorher = eintrag.CurrentValues.ToObject();
                if (vorher is Kunde vk) rueck.Kunden.Add(vk); else rueck.Artikel.Add((Artikel)vorher);

                var werte = zeile.Kunde as object ?? zeile.Artikel!;
                foreach (var feld in zeile.GesetzteFelder)
                    eintrag.Property(feld).CurrentValue = werte.GetType().GetProperty(feld)!.GetValue(werte);
                if (entity is Kunde k) { k.GeaendertAm = DateTime.Now; _db.Entry(k).Collection(x => x.Ansprechpartner).Load();
                                         // Contact persons are loaded and only added when no
                                         // existing one has the same trimmed name, ignoring case.
                                         // Existing contacts are never changed or removed.
                                         foreach (var ap in zeile.Kunde!.Ansprechpartner.Where(a => !k.Ansprechpartner.Any(v => string.Equals(v.Name.Trim(), a.Name.Trim(), StringComparison.OrdinalIgnoreCase))))
                                             k.Ansprechpartner.Add(new Ansprechpartner { Name = ap.Name, Funktion = ap.Funktion, Telefon = ap.Telefon, Email = ap.Email }); }
                if (entity is Artikel art)
                {
                    art.GeaendertAm = DateTime.Now;
                    // The product group navigation is refreshed before the business price is
                    // recomputed.
                    if (art.WarengruppeId is { } wgid) art.Warengruppe = _db.Warengruppen.Find(wgid);
                    // Geschäftskundenpreis neu rechnen
                    PreisRechner.GeschaeftskundenpreisAktualisieren(art, _db.HoleEinstellungen());
                }
                lauf.Aktualisiert++;
            }
            else
            {
                if (zeile.Kunde != null)
                {
                    zeile.Kunde.ImportLaufId = lauf.Id;
                    // Rows without a number are held back. They are added only after the counters
                    // have been adjusted below.
                    if (zeile.Kunde.Kundennummer == "") { referenzOffen.Add(zeile); }
                    else _db.Kunden.Add(zeile.Kunde);
                }
                else
                {
                    zeile.Artikel!.ImportLaufId = lauf.Id;
                    PreisRechner.GeschaeftskundenpreisAktualisieren(zeile.Artikel, _db.HoleEinstellungen());
                    if (zeile.Artikel.Artikelnummer == "") referenzOffen.Add(zeile);
                    else _db.Artikel.Add(zeile.Artikel);
                }
                lauf.Neu++;
            }
        }
        // Saves all inserts and updates that have numbers, so that the counter adjustment sees the
        // imported numbers before any new number is handed out.
        _db.SaveChanges();
        Dienste.NummernDienst.ZaehlerNachImportAnpassen(_db);
        foreach (var offen in referenzOffen)
        {
            if (offen.Kunde != null)
            {
                // Each call draws the next number from the adjusted counter, in row order.
                offen.Kunde.Kundennummer = Dienste.NummernDienst.NaechsteKundennummer(_db);
                _db.Kunden.Add(offen.Kunde);
            }
            else
            {
                offen.Artikel!.Artikelnummer = Dienste.NummernDienst.NaechsteArtikelnummer(_db);
                _db.Artikel.Add(offen.Artikel);
            }
        }
        // Neu angelegte Kunden bekommen ihre Mandatsreferenz
        foreach (var z in vorschau.Zeilen.Where(z => z.Kunde != null && z.Fehler.Count == 0 && z.Aktion == ZeilenAktion.Neu))
            Dienste.StammdatenDienst.MandatsreferenzSetzen(z.Kunde!, null);

        // Fotos aus dem HTML-Katalog: Bildpfad relativ zur Datei
        if (fotoLaden != null)
        {
            // New articles need their generated ids before photos can be attached to them.
            _db.SaveChanges();
            // Image paths in the file are resolved relative to the directory of the imported file.
            var verzeichnis = Path.GetDirectoryName(Path.GetFullPath(dateiname)) ?? "";
            foreach (var zeile in vorschau.Zeilen.Where(z => z.Bild != null && z.Artikel != null && z.Fehler.Count == 0))
            {
                var artikelId = zeile.Aktion switch
                {
                    ZeilenAktion.Neu => zeile.Artikel!.Id,
                    ZeilenAktion.Aktualisieren => ((Artikel)zeile.Vorhanden!).Id,
                    _ => 0
                };
                // An article that already has a photo keeps it. The file's image is ignored.
                if (artikelId == 0 || _db.ArtikelFotos.Any(f => f.ArtikelId == artikelId)) continue;
                var pfad = zeile.Bild!.Replace('\\', Path.DirectorySeparatorChar).Replace('/', Path.DirectorySeparatorChar);
                var voll = Path.GetFullPath(Path.Combine(verzeichnis, pfad));
                // Paths leading outside the catalog directory, for example through "..", are
                // refused and logged.
                if (!LiegtIn(verzeichnis, voll)) { protokoll.AppendLine($"Zeile {zeile.Zeilennummer}: Bild „{zeile.Bild}“ liegt außerhalb des Katalogordners und wird nicht übernommen."); continue; }
                if (!File.Exists(voll)) { protokoll.AppendLine($"Zeile {zeile.Zeilennummer}: Bild „{zeile.Bild}“ nicht gefunden."); continue; }
                // fotoLaden supplies the image bytes. A failure is logged and only that image is
                // skipped.
                try { _db.ArtikelFotos.Add(new ArtikelFoto { ArtikelId = artikelId, Daten = fotoLaden(voll) }); }
                catch (Exception ex) { protokoll.AppendLine($"Zeile {zeile.Zeilennummer}: Bild „{zeile.Bild}“ nicht lesbar ({ex.Message})."); continue; }
                // Bei neuen Artikeln geht das Bild beim Rückgängigmachen mit dem Artikel weg
                if (zeile.Aktion == ZeilenAktion.Aktualisieren) rueck.NeueFotos.Add(artikelId);
            }
        }

        var e = _db.HoleEinstellungen();
        // Kommen Lagerbestände mit, wird die Lagerführung eingeschaltet
        if (!e.LagerAktiv && vorschau.Zeilen.Any(z => z.Fehler.Count == 0 && z.GesetzteFelder.Contains(nameof(Artikel.Bestand))))
        {
            e.LagerAktiv = true;
            lauf.LagerEingeschaltet = true;
            protokoll.AppendLine("Die Datei enthält Lagerbestände: „Lagerbestand führen“ ist jetzt eingeschaltet (Einstellungen).");
        }

        // The run stores the preview summary followed by the execution log.
        lauf.Protokoll = (vorschau.Zusammenfassung + "\n" + protokoll).Trim();
        // Serialized while the transaction is still open, so the run and its undo data are
        // committed together with the changes.
        lauf.VorherJson = JsonSerializer.Serialize(rueck, Json);
        _db.SaveChanges();
        transaktion.Commit();
        return lauf;
    }

    /// <summary>
    /// Computes the path relative to the base. Example: base C:\kat with C:\kat\bilder\a.jpg gives
    /// "bilder\a.jpg", which is inside. C:\andere\a.jpg gives "..\andere\a.jpg", and a path on
    /// another drive stays rooted; both are outside. An empty base is always outside.
    /// </summary>
    private static bool LiegtIn(string basis, string pfad)
    {
        if (basis == "") return false;
        var relativ = Path.GetRelativePath(basis, pfad);
        return !Path.IsPathRooted(relativ) && relativ != ".."
            && !relativ.StartsWith(".." + Path.DirectorySeparatorChar, StringComparison.Ordinal);
    }

    // ------------------------------------------------------------------ Rückgängig

    /// <summary>Prüft, ob sich der Import noch rückgängig machen lässt.</summary>
    public bool KannRueckgaengig(ImportLauf lauf, out string grund)
    {
        grund = "";
        // An undone run cannot be undone twice.
        if (lauf.RueckgaengigGemacht) { grund = "Dieser Import wurde schon rückgängig gemacht."; return false; }
        // Runs for the same target are undone newest first. The snapshots of a later run may
        // depend on this run's values.
        if (_db.ImportLaeufe.Any(l => l.Ziel == lauf.Ziel && l.Id > lauf.Id && !l.RueckgaengigGemacht))
        { grund = "Danach gab es einen weiteren Import. Bitte zuerst diesen rückgängig machen."; return false; }

        // Sind schon Belege gegen die Kunden gebucht, geht die Rückgabe nicht mehr
        if (lauf.Ziel == ImportZiel.Kunden && _db.Belege.Any(b => b.ImportLaufId == null
            && b.Kunde != null && b.Kunde.ImportLaufId == lauf.Id))
        { grund = "Einige der übernommenen Kunden stehen schon in Belegen. Der Import kann nicht mehr rückgängig gemacht werden."; return false; }
        // Any document line that points to an article created by this run blocks the undo.
        if (lauf.Ziel == ImportZiel.Artikel && _db.Belegpositionen.Any(p => p.ArtikelId != null
            && _db.Artikel.Any(a => a.Id == p.ArtikelId && a.ImportLaufId == lauf.Id)))
        { grund = "Einige der übernommenen Artikel stehen schon in Belegen. Der Import kann nicht mehr rückgängig gemacht werden."; return false; }
        return true;
    }

    public void RueckgaengigMachen(ImportLauf lauf)
    {
        // The same checks run again here, so direct callers cannot skip them.
        if (!KannRueckgaengig(lauf, out var grund)) throw new InvalidOperationException(grund);
        using var transaktion = _db.Database.BeginTransaction();

        // Belege, die dieser Import angelegt hat, samt Positionen entfernen
        _db.Belege.RemoveRange(_db.Belege.Include(b => b.Positionen)
            .Where(b => b.ImportLaufId == lauf.Id));
        _db.SaveChanges();

        // Removes every customer and article this run created. Deferred-number records carry the
        // run id too.
        _db.Kunden.RemoveRange(_db.Kunden.Where(k => k.ImportLaufId == lauf.Id));
        _db.Artikel.RemoveRange(_db.Artikel.Where(a => a.ImportLaufId == lauf.Id));
        _db.SaveChanges();

        // Runs without stored data restore nothing.
        var rueck = string.IsNullOrEmpty(lauf.VorherJson)
            ? new Rueckgaengigdaten() : JsonSerializer.Deserialize<Rueckgaengigdaten>(lauf.VorherJson, Json)!;

        foreach (var alt in rueck.Kunden)
        {
            var x = _db.Kunden.Find(alt.Id);
            // Puts the saved values back onto records this run updated. Records deleted in the
            // meantime are skipped.
            if (x != null) _db.Entry(x).CurrentValues.SetValues(alt);
        }
        foreach (var alt in rueck.Artikel)
        {
            var x = _db.Artikel.Find(alt.Id);
            if (x != null) _db.Entry(x).CurrentValues.SetValues(alt);
        }

        // Fotos, die der Import zu vorhandenen Artikeln gelegt hat
        _db.ArtikelFotos.RemoveRange(_db.ArtikelFotos.Where(f => rueck.NeueFotos.Contains(f.ArtikelId)));

        _db.SaveChanges();

        // Warengruppen, die der Import neu angelegt hat, wieder entfernen – falls niemand sie benutzt
        foreach (var id in rueck.NeueWarengruppen)
        {
            var wg = _db.Warengruppen.Find(id);
            // A new product group is kept if any remaining article still uses it.
            if (wg != null && !_db.Artikel.Any(a => a.WarengruppeId == id))
                _db.Warengruppen.Remove(wg);
        }

        // Marking the run lets KannRueckgaengig refuse a second undo and lets earlier runs be
        // undone again.
        lauf.RueckgaengigGemacht = true;
        _db.SaveChanges();
        transaktion.Commit();
    }
}
