/*
 * Suggests which column of an imported table feeds which field of the customer or article model.
 * Two static catalogs give each field a key and an ordered list of synonyms. Normalisieren reduces
 * header texts and synonyms to the same lowercase letters-and-digits form so they can be compared
 * directly. Zuordnen fills one key per column in passes: a remembered template, exact synonyms by
 * rank, prefix matches in both directions, then a sample of cell contents checked by
 * InhaltErkennen. A set of already-assigned keys is shared across these passes, so each later pass
 * only fills columns that are still empty and only with keys not yet used. BankZeile is a separate
 * holder for one customer's bank and mandate values.
 */
using System.Text.RegularExpressions;
using BrataZa.Core.Dienste;
using BrataZa.Core.Modelle;

namespace BrataZa.Core.Import;

/// <summary>
/// Bekannte Felder der Import-Zielmodelle mit ihren plausiblen Spaltennamen. Anhand dieser
/// Synonyme werden die passenden Spalten einer Importdatei vorgeschlagen.
/// </summary>
public static class FeldKatalog
{
    /// <summary>Schlüssel, der "diese Spalte nicht importieren" oder "keine Spalte" bedeutet.</summary>
    public const string Ignorieren = "";

    /// <summary>
    /// Any target other than Kunden yields the article catalog. The static array itself is
    /// returned, not a copy, so a caller that changes its elements changes the catalog for every
    /// later call.
    /// </summary>
    public static Feld[] Fuer(ImportZiel ziel)
    {
        return ziel == ImportZiel.Kunden ? Kunden : Artikel;
    }

    /// <summary>
    /// Keys are compared exactly, case included, and null is returned when no field has the key.
    /// Every catalog key is non-empty, so Ignorieren never finds a field.
    /// </summary>
    public static Feld? Finde(ImportZiel ziel, string schluessel)
    {
        return Fuer(ziel).FirstOrDefault((Feld f) => f.Schluessel == schluessel);
    }

    /// <summary>Spaltennamen vergleichen: ohne Leerzeichen/Sonderzeichen, ä→ae, ö→oe, ü→ue, ß→ss.</summary>
    public static string Normalisieren(string text)
    {
        System.Text.StringBuilder ergebnis = new System.Text.StringBuilder();
        // Trimming and lowercasing happen before the switch so that upper-case umlauts such as 'Ä'
        // also reach the 'ä' case.
        string klein = text.Trim().ToLowerInvariant();
        for (int i = 0; i < klein.Length; i++)
        {
            // Umlauts are expanded and the loop continues. Every other character is kept only if
            // it is a letter or digit, so spaces, hyphens, dots and slashes disappear. Example: "
            // Straße / Hausnr." becomes "strassehausnr", and catalog entries such as "e-mail" or
            // "art.nr" compare as "email" and "artnr".
            switch (klein[i])
            {
                case 'ä':
                    ergebnis.Append("ae");
                    continue;
                case 'ö':
                    ergebnis.Append("oe");
                    continue;
                case 'ü':
                    ergebnis.Append("ue");
                    continue;
                case 'ß':
                    ergebnis.Append("ss");
                    continue;
            }
            if (char.IsLetterOrDigit(klein[i]))
            {
                ergebnis.Append(klein[i]);
            }
        }
        return ergebnis.ToString();
    }

    /// <summary>
    /// Prüft, ob ein Text einem bekannten Spaltennamen (Synonym eines Kunden- oder Artikelfeldes) entspricht.
    /// </summary>
    public static bool IstBekannterSpaltenname(string text)
    {
        // Blank or punctuation-only text normalizes to "" and is rejected before any catalog
        // search.
        string n = Normalisieren(text);

        // Both catalogs are searched whatever the import target is, and each synonym is normalized
        // again on every call.
        return n.Length > 0 &&
            Kunden.Concat(Artikel).Any(f => f.Synonyme.Any(s => Normalisieren(s) == n));
    }

    /// <summary>
    /// Spaltenzuordnung für die Spalten der Tabelle erraten: zuerst die gemerkte Vorlage, dann
    /// die Standard-Synonyme, zuletzt der Inhalt. Jedes Feld landet nur auf einer Spalte; Spalten ohne
    /// Treffer bleiben auf <see cref="Ignorieren"/>. Der Index ist die Spalte, der Wert der Feldschlüssel.
    /// </summary>
    public static string[] Zuordnen(
        Tabelle tabelle, ImportZiel ziel, IReadOnlyDictionary<string, string>? vorlage = null)
    {
        Feld[] felder = Fuer(ziel);
        // One slot per header entry, all starting as Ignorieren. The length comes from Kopf even
        // when the table has no header row, so it also fixes the column count for the content
        // pass.
        string[] zuordnung = Enumerable.ToArray(Enumerable.Repeat("", tabelle.Kopf.Count));
        // Keys already placed on a column. Zuweisen consults this set so that a key is never given
        // to a second column.
        HashSet<string> vergeben = new HashSet<string>();
        // Header names are normalized once here. Every pass below compares against this array, not
        // against the raw header text.
        string[] spalten = Enumerable.ToArray(Enumerable.Select<string, string>(tabelle.Kopf, Normalisieren));

        // Vorlage: gemerkte Übernahme des letzten Imports in dieses Ziel (Spaltenname → Feld)
        if (vorlage != null)
        {
            for (int i = 0; i < spalten.Length; i++)
            {
                foreach (KeyValuePair<string, string> eintrag in vorlage)
                {
                    eintrag.Deconstruct(out var spaltenname, out var schluessel);
                    // The entry is applied only when the normalized template name equals the
                    // column, its key exists in this target's catalog, and the column is still
                    // empty. For each column, the first matching entry in the dictionary's
                    // enumeration order therefore wins. This pass writes directly and checks only
                    // that the column is free, not whether the key is already in vergeben.
                    if (!(Normalisieren(spaltenname) != spalten[i] ||
                          !Enumerable.Any(felder, (Feld f) => f.Schluessel == schluessel) ||
                          !(zuordnung[i] == "")))
                    {
                        zuordnung[i] = schluessel;
                        vergeben.Add(schluessel);
                    }
                }
            }
        }

        // Without a header row, all name-based passes are skipped and only the content sampling
        // below can fill columns.
        if (tabelle.HatKopfzeile)
        {
            // The longest synonym list sets how many ranks are scanned. Max would throw on an
            // empty catalog, but both catalogs have entries.
            int raenge = Enumerable.Max<Feld>(felder, (Feld f) => f.Synonyme.Length);
            // Rank 0 synonyms of all fields are tried before any rank 1 synonym, and so on.
            // Example for articles with columns "Nr" and "Artikelnummer": rank 0 "artikelnummer"
            // claims the second column first, and when "nr" comes up at rank 6 the key is already
            // used, so "Nr" stays empty.
            for (int rang = 0; rang < raenge; rang++)
            {
                // Within one rank, the field that comes earlier in the catalog array gets the
                // first chance at a column.
                foreach (Feld feld in felder)
                {
                    if (rang >= feld.Synonyme.Length)
                    {
                        continue;
                    }
                    string synonym = Normalisieren(feld.Synonyme[rang]);
                    // If a synonym matches several columns, Zuweisen gives the field only to the
                    // lowest free column index.
                    for (int i = 0; i < spalten.Length; i++)
                    {
                        if (spalten[i] == synonym)
                        {
                            Zuweisen(i, feld.Schluessel);
                        }
                    }
                }
            }

            // Artikel: zusätzliche Bezeichnungszeilen (Bezeichnung3/4, Text3/4 ...) gehören an die Beschreibung
            if (ziel == ImportZiel.Artikel)
            {
                for (int i = 0; i < spalten.Length; i++)
                {
                    // The Zusatzzeilen entries are already in normalized form. This step writes
                    // directly rather than through Zuweisen, so any number of extra text columns
                    // can share the Beschreibung key, which is the one key listed in Mehrfach.
                    if (zuordnung[i] == "" && Zusatzzeilen.Contains(spalten[i]))
                    {
                        zuordnung[i] = "Beschreibung";
                        vergeben.Add("Beschreibung");
                    }
                }
            }

            // unbekannte Spalten: Exporte benennen ihre Felder oft abweichend ("Firma-Kunde-Anrede").
            // Ein Anfangs-Treffer mit mindestens 4 Zeichen erkennt diese Spalten wieder, ohne Kurzwörter zu verschlucken.
            for (int i = 0; i < spalten.Length; i++)
            {
                foreach (Feld feld in felder)
                {
                    // A column counts as a match when it starts with a normalized synonym of at
                    // least 4 characters. Example: "Firma-Kunde-Anrede" normalizes to
                    // "firmakundeanrede", which starts with "firma", so it goes to Firma. Short
                    // synonyms like "nr", "str" or "tel" are excluded, so "Telefax" is not taken
                    // by "tel". The first field in catalog order with such a prefix wins the
                    // column.
                    if (Enumerable.Any(Enumerable.Select<string, string>(feld.Synonyme, Normalisieren),
                        (string s) => s.Length >= 4 && spalten[i].StartsWith(s)))
                    {
                        Zuweisen(i, feld.Schluessel);
                    }
                }
            }

            // lange Spaltennamen, mit denen ein Synonym beginnt
            for (int i = 0; i < spalten.Length; i++)
            {
                foreach (Feld feld in felder)
                {
                    // This is the reverse test: a column name of at least 8 characters that is the
                    // start of some synonym. Example: "Verkaufspr" becomes "verkaufspr", which
                    // starts both "verkaufspreis" and "verkaufspreisbrutto". VerkaufspreisNetto
                    // comes first in the array, so it gets the column if that key is still free.
                    if (spalten[i].Length >= 8 && Enumerable.Any(Enumerable.Select<string, string>(feld.Synonyme, Normalisieren),
                        (string s) => s.StartsWith(spalten[i])))
                    {
                        Zuweisen(i, feld.Schluessel);
                    }
                }
            }
        }

        for (int i = 0; i < zuordnung.Length; i++)
        {
            // This pass runs for every column still on Ignorieren, with or without a header row,
            // so a headerless file can only be mapped here.
            if (!(zuordnung[i] != ""))
            {
                // erst hier lesen — Stichprobe über bis zu 50 Datenzeilen, aber nur in leeren Spalten
                List<string> werte = Enumerable.ToList(
                    Enumerable.Where(
                        Enumerable.Select(Enumerable.Take(tabelle.Zeilen, 50), (string[] z) => tabelle.Wert(z, i)),
                        (string w) => w.Length > 0));
                // A column that is blank in the whole sample gets no guess.
                if (werte.Count != 0)
                {
                    string? erkannt = InhaltErkennen(werte, ziel);
                    if (erkannt != null)
                    {
                        // A key already taken by name is not assigned again. For example, once an
                        // "Email" header is matched, a second column that looks like e-mail
                        // addresses stays ignored.
                        Zuweisen(i, erkannt);
                    }
                }
            }
        }

        return zuordnung;
        // The free-column test comes first on purpose. Because of the short-circuit, vergeben.Add
        // runs only when the column can take the key, so an occupied column never uses up a key
        // that another column could still receive.
        void Zuweisen(int spalte, string feld)
        {
            if (zuordnung[spalte] == "" && vergeben.Add(feld))
            {
                zuordnung[spalte] = feld;
            }
        }
    }

    private static string? InhaltErkennen(List<string> werte, ImportZiel ziel)
    {
        // A guess needs at least 80 % of the sampled non-empty values to match. With 10 values, 8
        // must match; with 7 values the bound is 5.6, so 6 are needed.
        bool Meist(Func<string, bool> p) => werte.Count(p) >= werte.Count * 0.8;

        // E-Mail zuerst: eindeutig am @
        if (Meist(w => w.Contains('@') && w.Contains('.')))
            return ziel == ImportZiel.Kunden ? "Email" : null;

        if (ziel == ImportZiel.Kunden)
        {
            // A value counts only if IbanPruefer accepts it and it still has at least 15
            // characters after IbanPruefer's normalization. This test runs before the postcode
            // tests.
            if (Meist(w => IbanPruefer.IstGueltig(w) && IbanPruefer.Normalisieren(w).Length >= 15))
                return "Iban";
            // "10115" matches Plz here. "10115 Berlin" fails this test and is caught by the PlzOrt
            // pattern next, which needs five digits, whitespace and then more text.
            if (Meist(w => w.Length == 5 && w.All(char.IsDigit))) return "Plz";
            if (Meist(w => Regex.IsMatch(w, @"^\d{5}\s+\S"))) return "PlzOrt";
            // Letters, spaces, dots and hyphens, then whitespace, a house number and an optional
            // single letter, with or without a space before it. "Hauptstraße 12a" and "Am Markt 3
            // b" match. Street names that contain digits themselves do not.
            if (Meist(w => Regex.IsMatch(w, @"^[\p{L} .\-]+\s+\d+\s*[a-zA-Z]?$")))
                return "Strasse";
        }
        else if (Meist(w => w.Length is 8 or 13 && w.All(char.IsDigit)))
        {
            // Only the lengths 8 and 13 and all-digit content are tested, matching the EAN-8 and
            // EAN-13 lengths.
            return "Ean";
        }

        // No pattern reached the 80 % share, so the column stays on Ignorieren.
        return null;
    }

    // --- Felder der Zielmodelle ---

    public static readonly Feld[] Kunden = new Feld[]
    {
        new Feld("Kundennummer", "Kundennummer", ImportZiel.Kunden,
            new string[] { "kundennummer", "kundennr", "kdnr", "kundenid", "nummer", "nr", "debitor",
                "debitorennummer", "debitorennr", "kontonummer", "personenkonto",
                "adressnummer", "adressnr", "customernumber", "customerid" }),
        new Feld("Typ", "Kundentyp", ImportZiel.Kunden,
            new string[] { "kundentyp", "typ", "art", "kundenart", "kundengruppe", "gruppe", "preisgruppe", "kategorie" }),
        new Feld("Anrede", "Anrede", ImportZiel.Kunden,
            new string[] { "anrede", "briefanrede", "salutation", "titel" }),
        new Feld("Vorname", "Vorname", ImportZiel.Kunden,
            new string[] { "vorname", "firstname", "givenname" }),
        new Feld("Nachname", "Nachname", ImportZiel.Kunden,
            new string[] { "nachname", "familienname", "zuname", "lastname", "surname" }),
        new Feld("Name", "Name (Vor- und Nachname zusammen)", ImportZiel.Kunden,
            new string[] { "name", "kundenname", "vollername", "kontaktname", "name1" }),
        new Feld("Firma", "Firma", ImportZiel.Kunden,
            new string[] { "firma", "firmenname", "unternehmen", "company", "organisation", "firmenbezeichnung" }),
        new Feld("Zusatz", "Adresszusatz", ImportZiel.Kunden,
            new string[] { "zusatz", "adresszusatz", "name2", "name3", "zusatzzeile", "abteilung", "co" }),
        new Feld("Strasse", "Straße und Hausnummer", ImportZiel.Kunden,
            new string[] { "strasse", "str", "strassehausnummer", "strasseundhausnummer", "anschrift",
                "adresse", "street", "address", "adresszeile1" }),
        new Feld("Hausnummer", "Hausnummer (eigene Spalte)", ImportZiel.Kunden,
            new string[] { "hausnummer", "hausnr", "hnr", "housenumber" }),
        new Feld("Plz", "PLZ", ImportZiel.Kunden,
            new string[] { "plz", "postleitzahl", "zip", "zipcode", "postalcode", "postcode" }),
        new Feld("Ort", "Ort", ImportZiel.Kunden,
            new string[] { "ort", "stadt", "wohnort", "city", "town" }),
        new Feld("PlzOrt", "PLZ und Ort zusammen", ImportZiel.Kunden,
            new string[] { "plzort", "plzundort", "postleitzahlort" }),
        new Feld("Land", "Land", ImportZiel.Kunden,
            new string[] { "land", "staat", "country", "laenderkennzeichen", "lkz" }),
        new Feld("Telefon", "Telefon", ImportZiel.Kunden,
            new string[] { "telefon", "tel", "telefonnummer", "telefon1", "festnetz", "phone",
                "telefongeschaeftlich", "telefonprivat", "telprivat", "telgeschaeftlich",
                "teldienstlich", "telefondienstlich" }),
        new Feld("Mobil", "Mobil", ImportZiel.Kunden,
            new string[] { "mobil", "handy", "mobiltelefon", "mobilnummer", "mobile", "telefon2" }),
        new Feld("Email", "E-Mail", ImportZiel.Kunden,
            new string[] { "email", "emailadresse", "mail", "e-mail", "emailgeschaeftlich", "emailprivat" }),
        new Feld("EmailRechnung", "E-Mail für Rechnungen", ImportZiel.Kunden,
            new string[] { "emailfuerrechnungen", "rechnungsemail", "emailrechnung", "erechnungemail",
                "erechnungsemail", "rechnungsmail", "invoiceemail", "billingemail" }),
        new Feld("Branche", "Branche / Berufszweig", ImportZiel.Kunden,
            new string[] { "branche", "berufszweig", "beruf", "gewerk", "kunbran1", "kunbran", "industry" }),
        new Feld("UstIdNr", "USt-IdNr.", ImportZiel.Kunden,
            new string[] { "ustidnr", "ustid", "umsatzsteuerid", "umsatzsteueridentifikationsnummer",
                "vatid", "vatnumber", "ustidentnr" }),
        new Feld("Zahlungsart", "Zahlungsart", ImportZiel.Kunden,
            new string[] { "zahlungsart", "zahlweise", "zahlungsweise", "zahlungsbedingung", "paymentmethod" }),
        new Feld("Kontoinhaber", "Kontoinhaber", ImportZiel.Kunden,
            new string[] { "kontoinhaber", "inhaber", "accountholder" }),
        new Feld("Iban", "IBAN", ImportZiel.Kunden, new string[] { "iban", "bankverbindung" }),
        new Feld("Bic", "BIC", ImportZiel.Kunden, new string[] { "bic", "swift", "swiftbic" }),
        new Feld("Bank", "Bank", ImportZiel.Kunden, new string[] { "bank", "kreditinstitut", "bankname", "geldinstitut" }),
        new Feld("Mandatsreferenz", "Mandatsreferenz", ImportZiel.Kunden,
            new string[] { "mandatsreferenz", "mandatsref", "mandat", "mandatsnummer", "mandatreference" }),
        new Feld("Mandatsdatum", "Mandatsdatum", ImportZiel.Kunden,
            new string[] { "mandatsdatum", "mandatdatum", "datumdesmandats", "unterschriftsdatum", "mandatunterschrieben" }),
        new Feld("Ansprechpartner", "Ansprechpartner", ImportZiel.Kunden,
            new string[] { "ansprechpartner", "kontaktperson", "kontakt", "contact" }),
        new Feld("Notiz", "Notiz / Bemerkung", ImportZiel.Kunden,
            new string[] { "notiz", "notizen", "bemerkung", "bemerkungen", "info", "hinweis",
                "kommentar", "memo", "note", "notes" }),
    };

    /// <summary>
    /// This has the same layout as Kunden: the key used in the mapping and by Finde, then a display
    /// label, then synonyms in rank order. A plain "Preis" column maps to VerkaufspreisNetto at
    /// rank 0, while "name" reaches Bezeichnung only at rank 3.
    /// </summary>
    public static readonly Feld[] Artikel = new Feld[]
    {
        new Feld("Artikelnummer", "Artikelnummer", ImportZiel.Artikel,
            new string[] { "artikelnummer", "artikelnr", "artnr", "art.nr", "artikelid", "nummer", "nr", "sku",
                "itemnumber", "produktnummer" }),
        new Feld("Bezeichnung", "Bezeichnung", ImportZiel.Artikel,
            new string[] { "bezeichnung", "artikelbezeichnung", "artikelname", "name", "kurztext", "titel",
                "produkt", "produktname", "artikel", "description", "kurzbezeichnung", "bezeichnung1", "text1" }),
        new Feld("Beschreibung", "Beschreibung / Langtext", ImportZiel.Artikel,
            new string[] { "beschreibung", "langtext", "bezeichnung2", "text2", "artikelbe2", "artikelbez2",
                "artikelbeschreibung", "zusatztext", "details", "longdescription" }),
        new Feld("Einheit", "Einheit", ImportZiel.Artikel,
            new string[] { "einheit", "me", "mengeneinheit", "mengeneinh", "unit", "ve", "verpackungseinheit" }),
        new Feld("Warengruppe", "Warengruppe", ImportZiel.Artikel,
            new string[] { "warengruppe", "artikelgruppe", "gruppe", "kategorie", "produktgruppe", "category",
                "wg", "hauptgruppe", "warengrupp" }),
        new Feld("PreisGeschaeftskunde", "Preis Geschäftskunde netto", ImportZiel.Artikel,
            new string[] { "haendlerpreis", "hek", "wiederverkaeuferpreis", "gkpreis", "geschaeftskundenpreis",
                "preisgeschaeftskunde", "vkhaendler", "grosshandelspreis", "b2bpreis", "preis2" }),
        new Feld("VerkaufspreisNetto", "Verkaufspreis Endkunde netto", ImportZiel.Artikel,
            new string[] { "preis", "vk", "vknetto", "verkaufspreis", "verkaufspreisnetto", "nettopreis",
                "preisnetto", "einzelpreis", "vkpreis", "verkpreis", "preis1", "price", "netto" }),
        new Feld("VerkaufspreisBrutto", "Verkaufspreis Endkunde brutto", ImportZiel.Artikel,
            new string[] { "vkbrutto", "bruttopreis", "preisbrutto", "verkaufspreisbrutto", "endkundenpreis",
                "ladenpreis", "listpreis", "uvp", "brutto", "pricegross" }),
        new Feld("Einkaufspreis", "Einkaufspreis", ImportZiel.Artikel,
            new string[] { "ek", "einkaufspreis", "ekpreis", "eknetto", "einkauf", "listenpreis",
                "purchaseprice", "cost" }),
        new Feld("Karat", "Edelstein: Gewicht in Karat", ImportZiel.Artikel,
            new string[] { "karat", "ct", "carat", "karatgewicht", "gewichtct", "gewichtkarat",
                "steingewicht", "caratgewicht" }),
        new Feld("PreisJeKarat", "Edelstein: Einkaufspreis je Karat", ImportZiel.Artikel,
            new string[] { "preisjekarat", "preisprokarat", "preisct", "preisject", "ctpreis",
                "karatpreis", "caratpreis", "preiskarat", "eurct", "europroct", "ekct", "ekjekarat" }),
        new Feld("MwStSatz", "MwSt.-Satz", ImportZiel.Artikel,
            new string[] { "mwst", "mwstsatz", "ust", "ustsatz", "steuersatz", "mehrwertsteuer", "steuer",
                "vat", "taxrate" }),
        new Feld("GkAufschlag", "Aufschlag für Geschäftskundenpreise (%)", ImportZiel.Artikel,
            new string[] { "gkaufschlag", "haendleraufschlag", "aufschlaggeschaeftskunde",
                "aufschlaghaendler", "aufschlag", "ekaufschlag" }),
        new Feld("Kalkulationsfaktor", "Kalkulationsfaktor für Endkundenpreise", ImportZiel.Artikel,
            new string[] { "faktor", "kalkulationsfaktor", "aufschlagfaktor", "kalkfaktor" }),
        new Feld("Ean", "EAN / GTIN", ImportZiel.Artikel,
            new string[] { "ean", "gtin", "barcode", "eancode", "strichcode" }),
        new Feld("Lieferant", "Lieferant", ImportZiel.Artikel,
            new string[] { "lieferant", "hersteller", "lieferantenname", "supplier", "manufacturer", "kreditor" }),
        new Feld("LieferantenArtikelnummer", "Artikelnummer des Lieferanten", ImportZiel.Artikel,
            new string[] { "lieferantenartikelnummer", "lieferantenartnr", "herstellerartikelnummer",
                "herstellernummer", "bestellnummer", "bestellnr", "lieferantennr" }),
        new Feld("EinkaufOhneMetall", "Edelmetall: Einkauf ohne Metall (Fasson)", ImportZiel.Artikel,
            new string[] { "fasson", "facon", "faconkosten", "fassonkosten", "faconpreis", "fassonpreis",
                "einkaufohnemetall", "ekohnemetall" }),
        new Feld("GewichtGold", "Edelmetall: Gewicht Gold (g)", ImportZiel.Artikel,
            new string[] { "gewichtgold", "goldgewicht" }),
        new Feld("LegierungGold", "Edelmetall: Legierung Gold (z. B. 585)", ImportZiel.Artikel,
            new string[] { "legierunggold", "goldlegierung", "feingehaltgold" }),
        new Feld("GewichtSilber", "Edelmetall: Gewicht Silber (g)", ImportZiel.Artikel,
            new string[] { "gewichtsilber", "silbergewicht" }),
        new Feld("LegierungSilber", "Edelmetall: Legierung Silber (z. B. 925)", ImportZiel.Artikel,
            new string[] { "legierungsilber", "silberlegierung", "feingehaltsilber" }),
        new Feld("GewichtPlatin", "Edelmetall: Gewicht Platin (g)", ImportZiel.Artikel,
            new string[] { "gewichtplatin", "platingewicht" }),
        new Feld("LegierungPlatin", "Edelmetall: Legierung Platin (z. B. 950)", ImportZiel.Artikel,
            new string[] { "legierungplatin", "platinlegierung", "feingehaltplatin" }),
        new Feld("GewichtPalladium", "Edelmetall: Gewicht Palladium (g)", ImportZiel.Artikel,
            new string[] { "gewichtpalladium", "palladiumgewicht" }),
        new Feld("LegierungPalladium", "Edelmetall: Legierung Palladium (z. B. 950)", ImportZiel.Artikel,
            new string[] { "legierungpalladium", "palladiumlegierung", "feingehaltpalladium" }),
        new Feld("Bild", "Bild (Dateiname, neben der Importdatei)", ImportZiel.Artikel,
            new string[] { "bild", "foto", "bilddatei", "bildname", "bildpfad", "fotodatei",
                "image", "picture", "abbildung", "produktbild", "artikelbild" }),
        new Feld("Bestand", "Lagerbestand (Menge)", ImportZiel.Artikel,
            new string[] { "bestand", "lagerbestand", "inventurmenge", "lagermenge", "istbestand",
                "bestandsmenge", "stock", "quantity" }),
        new Feld("Aktiv", "Aktiv", ImportZiel.Artikel,
            new string[] { "aktiv", "status", "active", "inaktiv", "gesperrt" }),
    };

    /// <summary>Felder, die mehreren Spalten zugewiesen werden dürfen.</summary>
    public static readonly HashSet<string> Mehrfach = new HashSet<string> { "Beschreibung" };

    // weitere Bezeichnungszeilen, die zur Beschreibung gehören
    private static readonly string[] Zusatzzeilen =
        { "text3", "text4", "text5", "bezeichnung3", "bezeichnung4", "artikelbez3", "artikelbe3",
          "zusatztext2", "zusatztext3", "zeile3", "zeile4" };
}

/// <summary>Eine Zeile mit Bank- und Mandatsdaten eines Kunden aus einer Import-Liste.</summary>
public sealed class BankZeile
{
    /// <summary>
    /// The null! initializer only silences the nullable warning. An instance created without
    /// setting Kunde holds null here.
    /// </summary>
    public Kunde Kunde { get; init; } = null!;
    public string Kundennummer { get; init; } = "";
    public string Kontoinhaber { get; init; } = "";
    public string Bank { get; init; } = "";
    public string Iban { get; init; } = "";
    public string Bic { get; init; } = "";
    public string Mandatsreferenz { get; init; } = "";
    /// <summary>
    /// Null means no mandate date was given.
    /// </summary>
    public DateOnly? Mandatsdatum { get; init; }
    public Mandatsart Mandatsart { get; init; }
    /// <summary>
    /// This is derived from the reference alone. Any non-empty Mandatsreferenz counts as a mandate,
    /// whether or not Mandatsdatum is set.
    /// </summary>
    public bool HatMandat => Mandatsreferenz != "";
    /// <summary>
    /// Unlike the init-only data above, this flag can be changed after construction.
    /// </summary>
    public bool Uebernehmen { get; set; }
    /// <summary>
    /// This can also be set after construction; it starts empty.
    /// </summary>
    public string Hinweis { get; set; } = "";
}
