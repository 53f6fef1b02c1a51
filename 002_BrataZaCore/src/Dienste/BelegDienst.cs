/*
 * Creates, validates, numbers, saves, locks, cancels and lists business documents such as quotes,
 * order confirmations, delivery notes, invoices, cancellation invoices and purchase orders, along
 * with the German VAT and wording rules for them. Static helpers compute the tax case, per-rate
 * totals, price mode conversion, salutations and number formats, while the instance methods work
 * on the injected database context. A document usually starts with Neu, gets a customer through
 * KundeSetzen and is stored with Speichern; invoices are then locked by Festschreiben and can
 * later be cancelled with Stornieren or Korrigieren. Weiterfuehren and Sammelrechnung build new
 * documents from existing ones. Multi-step operations open a transaction only when none is active,
 * so nested calls join the caller's transaction.
 */
using System.Globalization;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;
using BrataZa.Core.Daten;
using BrataZa.Core.Modelle;

namespace BrataZa.Core.Dienste;

public class BelegDienst(BrataZaDb db)
{
    /// <summary>
    /// Country codes that SteuerfallErmitteln treats as EU member states; lookups ignore case, and
    /// both "GR" and "EL" are listed for Greece.
    /// </summary>
    private static readonly HashSet<string> EuLaender = new(StringComparer.OrdinalIgnoreCase)
    {
        "AT", "BE", "BG", "CY", "CZ", "DK", "EE", "ES", "FI", "FR", "GR", "EL", "HR", "HU",
        "IE", "IT", "LT", "LU", "LV", "MT", "NL", "PL", "PT", "RO", "SE", "SI", "SK",
    };

    /// <summary>
    /// Fixed header and footer texts for purchase orders; StandardKopftext and StandardFusstext
    /// return these instead of the configurable settings texts.
    /// </summary>
    public const string KopftextBestellung = "hiermit bestellen wir:";
    public const string FusstextBestellung = "Bitte bestätigen Sie uns die Bestellung und den Liefertermin. Vielen Dank!";

    /// <summary>
    /// Display name for each document type; any value not listed falls back to the enum name.
    /// </summary>
    public static string Bezeichnung(Belegart art) => art switch
    {
        Belegart.Angebot => "Angebot",
        Belegart.Auftragsbestaetigung => "Auftragsbestätigung",
        Belegart.Lieferschein => "Lieferschein",
        Belegart.Rechnung => "Rechnung",
        Belegart.Stornorechnung => "Stornorechnung",
        Belegart.Bestellung => "Bestellung",
        _ => art.ToString(),
    };

    /// <summary>
    /// Status label for lists; a cancelled document reads "Storno" if it is itself the cancellation
    /// invoice and "storniert" if it is the cancelled original, and an unknown status gives an
    /// empty string.
    /// </summary>
    public static string StatusText(Beleg b) => b.Status switch
    {
        Belegstatus.Entwurf => "Entwurf",
        Belegstatus.Festgeschrieben => "festgeschrieben",
        Belegstatus.Storniert => b.Art == Belegart.Stornorechnung ? "Storno" : "storniert",
        _ => "",
    };

    /// <summary>
    /// Human-readable label of a tax case for selection lists; unknown values fall back to the enum
    /// name.
    /// </summary>
    public static string SteuerfallText(Steuerfall s) => s switch
    {
        Steuerfall.Inland => "Inland (mit Umsatzsteuer)",
        Steuerfall.Kleinunternehmer => "Kleinunternehmer (§ 19 UStG)",
        Steuerfall.EuLieferung => "EU-Geschäftskunde: Warenlieferung",
        Steuerfall.EuLeistung => "EU-Geschäftskunde: Dienstleistung",
        Steuerfall.Drittland => "Kunde außerhalb der EU",
        _ => s.ToString(),
    };

    /// <summary>
    /// Legal note printed for tax cases without VAT; Inland, and any unlisted value, gives an empty
    /// string, so no note appears.
    /// </summary>
    public static string SteuerHinweis(Steuerfall s) => s switch
    {
        Steuerfall.Kleinunternehmer => "Gemäß § 19 UStG wird keine Umsatzsteuer berechnet.",
        Steuerfall.EuLieferung => "Steuerfreie innergemeinschaftliche Lieferung gemäß § 4 Nr. 1b UStG.",
        Steuerfall.EuLeistung => "Steuerschuldnerschaft des Leistungsempfängers (Reverse Charge).",
        Steuerfall.Drittland => "Steuerfreie Ausfuhrlieferung gemäß § 4 Nr. 1a UStG.",
        _ => "",
    };

    public static string ZahlungsartText(Zahlungsart z) => z switch
    {
        Zahlungsart.Ueberweisung => "Überweisung",
        Zahlungsart.Lastschrift => "Lastschrift",
        Zahlungsart.Vorauskasse => "Vorauskasse",
        Zahlungsart.PayPal => "PayPal",
        Zahlungsart.EcKarte => "EC-Karte",
        Zahlungsart.Bar => "Bar",
        _ => z.ToString(),
    };

    // --- Steuerrecht ---

    /// <summary>Der Steuerfall-Vorschlag nach Kleinunternehmer-Status und Kunde.</summary>
    public static Steuerfall SteuerfallErmitteln(Firma firma, Kunde? kunde)
    {
        // Small-business status of the own company overrides everything, even for foreign
        // customers.
        if (firma.Kleinunternehmer)
        {
            return Steuerfall.Kleinunternehmer;
        }
        if (kunde is null)
        {
            return Steuerfall.Inland;
        }
        // Normalises the country so that " at" and "AT" match the same way; a missing or empty
        // country counts as domestic, just like "DE".
        var land = (kunde.Land ?? "").Trim().ToUpperInvariant();
        if (land is "" or "DE")
        {
            return Steuerfall.Inland;
        }
        // Any code outside the EU list, including unknown or mistyped codes, is treated as an
        // export to a third country.
        if (!EuLaender.Contains(land))
        {
            return Steuerfall.Drittland;
        }
        // Within the EU only a business customer with a VAT ID gets the tax-free EU delivery case;
        // private customers or customers without an ID are taxed as domestic. EuLeistung is never
        // suggested here and can only be set by hand.
        return kunde.Typ == Kundentyp.Geschaeftskunde && !string.IsNullOrWhiteSpace(kunde.UstIdNr)
            ? Steuerfall.EuLieferung
            : Steuerfall.Inland;
    }

    /// <summary>Der Satz, der auf eine Position wirklich angewendet wird. Außer im Steuerfall Inland ist die Steuer 0 – aber die Position behält den eingetragenen Satz.</summary>
    public static decimal WirksamerSatz(Beleg b, Belegposition p)
        => b.Steuerfall == Steuerfall.Inland ? p.MwStSatz : 0m;

    /// <summary>
    /// Groups all non-text positions by their effective VAT rate, highest rate first, and computes
    /// net, tax and gross per group after the document discount. Every tax case other than Inland
    /// ends up in a single 0 % group. Example net mode, 10 % discount, positions totalling 100.00
    /// at 19 %: discounted 90.00, tax 17.10, gross 107.10, discount 10.00. In gross mode the same
    /// 100.00 becomes gross 90.00, tax 90 × 19 / 119 = 14.37, net 75.63.
    /// </summary>
    public static Belegsummen Berechnen(Beleg b)
    {
        var zeilen = new List<SteuerZeile>();
        var rabattNetto = 0m;
        foreach (var gruppe in b.Positionen.Where(p => p.Typ != Positionstyp.Text)
                                           .GroupBy(p => WirksamerSatz(b, p))
                                           .OrderByDescending(g => g.Key))
        {
            // Gesamt is the position's own total, so any position discount is already applied
            // before the document discount.
            var roh = gruppe.Sum(p => p.Gesamt);
            var mitRabatt = Math.Round(roh * (1 - b.Rabatt / 100), 2, MidpointRounding.AwayFromZero);
            // Sums the rounding-adjusted discount in whatever price mode the document uses, so in
            // gross mode this is a gross amount.
            rabattNetto += roh - mitRabatt;
            decimal netto;
            decimal steuer;
            decimal brutto;
            if (b.Bruttopreise)
            {
                brutto = mitRabatt;
                // Extracts the tax contained in a gross amount; only this figure is rounded, and
                // net is the remainder, so net plus tax always equals the gross sum exactly.
                steuer = Math.Round(brutto * gruppe.Key / (100 + gruppe.Key), 2, MidpointRounding.AwayFromZero);
                netto = brutto - steuer;
            }
            else
            {
                netto = mitRabatt;
                // Tax is rounded per rate group rather than per position, so document totals can
                // differ by cents from a sum of rounded position taxes.
                steuer = Math.Round(netto * gruppe.Key / 100, 2, MidpointRounding.AwayFromZero);
                brutto = netto + steuer;
            }
            zeilen.Add(new SteuerZeile(gruppe.Key, netto, steuer, brutto));
        }
        // Document totals are sums of the already rounded group lines, which keeps the printed tax
        // table and the totals consistent.
        return new Belegsummen(zeilen.Sum(z => z.Netto), zeilen.Sum(z => z.Steuer),
            zeilen.Sum(z => z.Brutto), rabattNetto, zeilen);
    }

    /// <summary>
    /// Writes the results of Berechnen into the stored sum fields; every save, lock and cancel path
    /// calls this so the stored sums match the positions.
    /// </summary>
    public static void SummenSetzen(Beleg b)
    {
        var s = Berechnen(b);
        b.SummeNetto = s.Netto;
        b.SummeMwSt = s.MwSt;
        b.SummeBrutto = s.Brutto;
    }

    /// <summary>Preismodus umstellen – die Einzelpreise werden umgerechnet.</summary>
    public static void PreismodusSetzen(Beleg b, bool brutto)
    {
        // Returns early when the mode already matches, so repeated calls never convert prices
        // twice.
        if (b.Bruttopreise == brutto)
        {
            return;
        }
        foreach (var p in b.Positionen.Where(p => p.Typ != Positionstyp.Text))
        {
            // Converts with each position's own entered rate, not the effective rate, so a net
            // 10.00 at 19 % becomes 11.90 and converts back to 10.00. Because of rounding to
            // cents, repeated switching can drift by a cent.
            var faktor = 1 + p.MwStSatz / 100;
            p.Einzelpreis = Math.Round(brutto ? p.Einzelpreis * faktor : p.Einzelpreis / faktor, 2, MidpointRounding.AwayFromZero);
        }
        b.Bruttopreise = brutto;
    }

    // --- Belege anlegen, laden, speichern ---

    public Beleg Neu(Belegart art, Kunde? kunde = null)
    {
        // Cancellation invoices are created only by Stornieren, which also links them to the
        // cancelled invoice.
        if (art == Belegart.Stornorechnung)
        {
            throw new InvalidOperationException("Stornorechnungen entstehen nur über „Korrigieren“ oder „Stornieren“.");
        }
        var e = db.HoleEinstellungen();
        // Payment term and default texts come from the settings, and the document date is whatever
        // the Beleg model sets by default.
        var b = new Beleg
        {
            Art = art,
            ZahlungszielTage = e.StandardZahlungszielTage,
            Kopftext = StandardKopftext(art, e),
            Fusstext = StandardFusstext(art, e),
        };
        if (art == Belegart.Angebot)
        {
            // A quote's validity is counted from its document date using the configured number of
            // days.
            b.GueltigBis = b.Datum.AddDays(e.AngebotGueltigTage);
        }
        b.FotosDrucken = BrataZa.Core.Druck.BelegPdf.MitFotos(art, e);
        b.FotoGroesseMm = e.FotoGroesseMm;
        // With no customer yet, the tax case is Kleinunternehmer or Inland, depending only on the
        // company.
        b.Steuerfall = SteuerfallErmitteln(db.HoleFirma(), null);
        // New documents start in gross mode; this is safe because no positions exist yet, so no
        // prices need converting. KundeSetzen may switch the mode later.
        b.Bruttopreise = true;
        if (art == Belegart.Bestellung)
        {
            // Bestellung an einen Lieferanten: immer netto zzgl. gesetzlicher MwSt – unabhängig vom Kleinunternehmer-Status
            b.Steuerfall = Steuerfall.Inland;
            b.Bruttopreise = false;
        }
        if (kunde is not null)
        {
            // Applying the customer last lets it overwrite the tax case, price mode and salutation
            // chosen above.
            KundeSetzen(b, kunde);
        }
        return b;
    }

    /// <summary>
    /// Header text per document type; invoices and any unlisted type use the invoice text.
    /// </summary>
    public static string StandardKopftext(Belegart art, Einstellungen e) => art switch
    {
        Belegart.Bestellung => KopftextBestellung,
        Belegart.Angebot => e.KopftextAngebot,
        Belegart.Auftragsbestaetigung => e.KopftextAuftrag,
        Belegart.Lieferschein => e.KopftextLieferschein,
        _ => e.KopftextRechnung,
    };

    /// <summary>
    /// Footer text per document type, with the same invoice fallback as StandardKopftext.
    /// </summary>
    public static string StandardFusstext(Belegart art, Einstellungen e) => art switch
    {
        // Der Fußtext einer Bestellung ist eine Standardfloskel – er kommt nicht aus dem Kunden-Fußtext
        Belegart.Bestellung => FusstextBestellung,
        Belegart.Angebot => e.FusstextAngebot,
        Belegart.Auftragsbestaetigung => e.FusstextAuftrag,
        Belegart.Lieferschein => e.FusstextLieferschein,
        _ => e.FusstextRechnung,
    };

    /// <summary>Passt die Anrede in Kopf- und Fußtext an die Du- oder Sie-Form des Kunden an.</summary>
    private void TexteAnredeAnpassen(Beleg b)
    {
        // Compares against the current default texts, so only untouched default texts are switched
        // back when the informal form is turned off.
        var e = db.HoleEinstellungen();
        string Anpassen(string text, string standard)
        {
            if (b.Duzen)
            {
                return DuForm.Umstellen(text);
            }
            // In formal form, a text that equals the informal version of the default is restored
            // to the formal default; any other text, including edited ones, is kept as is.
            return text == DuForm.Umstellen(standard) ? standard : text;
        }
        b.Kopftext = Anpassen(b.Kopftext, StandardKopftext(b.Art, e));
        b.Fusstext = Anpassen(b.Fusstext, StandardFusstext(b.Art, e));
    }

    /// <summary>Kunden auf den Beleg übernehmen – Anschrift, Zahlungsart-Vorgaben, Steuerfall.</summary>
    public void KundeSetzen(Beleg b, Kunde? k)
    {
        // Changing the customer is only allowed while the document is still editable.
        if (!b.Aenderbar)
        {
            throw new InvalidOperationException("Der Beleg ist festgeschrieben.");
        }
        b.Kunde = k;
        b.KundeId = k?.Id;
        // Removing the customer clears the customer-specific fields but leaves the name and
        // address text on the document as they were.
        if (k is null)
        {
            b.Kundennummer = "";
            b.Briefanrede = "";
            b.Duzen = false;
            b.Kundentyp = Kundentyp.Endkunde;
            b.KundeUstIdNr = "";
        }
        else
        {
            // Purchase orders go to a supplier, so they take the address and salutation but force
            // domestic VAT and net prices.
            if (b.Art == Belegart.Bestellung)
            {
                AnschriftUebernehmen(b, k);
                TexteAnredeAnpassen(b);
                b.Steuerfall = Steuerfall.Inland;          // Bestellung an Lieferant – immer gesetzliche MwSt
                PreismodusSetzen(b, false);                // Bestellung immer netto
                return;                                    // Zahlungsart/Skonto nicht von eigenem Kunden kopieren
            }
            AnschriftUebernehmen(b, k);
            b.Zahlungsart = k.Zahlungsart;
            // For direct debit the customer's discount falls back to the configured direct-debit
            // default when none is stored; for other payment types the customer's value is taken
            // as is, even when empty.
            b.Skonto = k.Zahlungsart != Zahlungsart.Lastschrift ? k.Skonto
                : (k.Skonto ?? db.HoleEinstellungen().StandardSkontoLastschrift);
        }
        TexteAnredeAnpassen(b);
        // Reached when the customer is removed from a purchase order, which keeps the order on
        // domestic VAT and net prices.
        if (b.Art == Belegart.Bestellung)
        {
            b.Steuerfall = Steuerfall.Inland;              // Bestellung an Lieferant – immer gesetzliche MwSt
            PreismodusSetzen(b, false);                    // Bestellung immer netto
            return;
        }
        b.Steuerfall = SteuerfallErmitteln(db.HoleFirma(), k);
        // Gross prices are used only for end customers in the domestic or small-business case;
        // business customers and all tax-free cases switch to net, converting any existing
        // position prices.
        PreismodusSetzen(b, b.Kundentyp == Kundentyp.Endkunde
                            && b.Steuerfall is Steuerfall.Inland or Steuerfall.Kleinunternehmer);
    }

    public static void AnschriftUebernehmen(Beleg b, Kunde k)
    {
        // On a purchase order the number shown is our own customer number at the supplier, not the
        // supplier's number in our records.
        b.Kundennummer = b.Art == Belegart.Bestellung ? k.UnsereKundennummer : k.Kundennummer;
        b.Kundentyp = k.Typ;
        b.KundeUstIdNr = k.UstIdNr;
        // The document name is the company if one is set, otherwise salutation plus full name.
        var name = $"{k.Anrede} {k.Vorname} {k.Nachname}".Trim();
        b.Briefanrede = Briefanrede(k);
        b.Duzen = k.Duzt;
        b.Kundenname = string.IsNullOrWhiteSpace(k.Firma) ? name : k.Firma.Trim();

        var zeilen = new List<string>();
        // A contact person line is added only when there is both a company and a surname, so
        // private customers do not get their name twice.
        if (!string.IsNullOrWhiteSpace(k.Firma) && !string.IsNullOrWhiteSpace(k.Nachname))
        {
            zeilen.Add((k.Vorname + " " + k.Nachname).Trim());
        }
        zeilen.Add(k.Zusatz);
        zeilen.Add(k.Strasse);
        zeilen.Add((k.Plz + " " + k.Ort).Trim());
        // The country line is left out for Germany and for empty values.
        if (!string.IsNullOrWhiteSpace(k.Land) && !k.Land.Equals("DE", StringComparison.OrdinalIgnoreCase))
        {
            zeilen.Add(k.Land);
        }
        // Blank lines are dropped and the rest trimmed, so missing parts of an address leave no
        // gaps.
        b.Anschrift = string.Join("\n", zeilen.Where(z => !string.IsNullOrWhiteSpace(z)).Select(z => z.Trim()));

        // The delivery address is cleared unless the customer has a different one, and any line
        // that is exactly "DE" is dropped from it.
        b.Lieferanschrift = k.AbweichendeLieferadresse
            ? string.Join("\n", new[] { k.LieferName, k.LieferStrasse, (k.LieferPlz + " " + k.LieferOrt).Trim(), k.LieferLand }
                .Where(z => !string.IsNullOrWhiteSpace(z) && !z.Equals("DE", StringComparison.OrdinalIgnoreCase))
                .Select(z => z.Trim()))
            : "";
    }

    /// <summary>Die richtige Anrede – persönlich hinterlegt, Sehr geehrte/r ... oder Sehr geehrte Damen und Herren.</summary>
    public static string Briefanrede(Kunde k)
    {
        // A stored personal salutation wins and ends in a comma unless it already ends with a
        // comma or exclamation mark, so "Hallo zusammen" becomes "Hallo zusammen,".
        var persoenlich = (k.PersoenlicheAnrede ?? "").Trim();
        if (persoenlich != "")
        {
            return persoenlich.EndsWith(',') || persoenlich.EndsWith('!') ? persoenlich : persoenlich + ",";
        }
        // The salutation is matched by prefix and ignores case, so "Frau Dr." still gives the
        // female form.
        var anrede = (k.Anrede ?? "").Trim().ToLowerInvariant();
        if (k.Nachname.Trim() != "")
        {
            if (anrede.StartsWith("frau"))
            {
                return "Sehr geehrte Frau " + k.Nachname.Trim() + ",";
            }
            if (anrede.StartsWith("herr"))
            {
                return "Sehr geehrter Herr " + k.Nachname.Trim() + ",";
            }
        }
        // Used when there is no surname or when the salutation begins with neither "Frau" nor
        // "Herr".
        return "Sehr geehrte Damen und Herren,";
    }

    /// <summary>Der Standardpreis eines Artikels nach Preisliste des Kunden.</summary>
    public decimal Artikelpreis(Beleg b, Artikel a)
    {
        // Settings are read up front because the end-customer price helpers take them as input.
        var e = db.HoleEinstellungen();
        if (b.Art == Belegart.Bestellung)
        {
            // A missing purchase price gives 0.
            return a.Einkaufspreis ?? 0m;                  // Einkaufspreis an den Lieferanten – kein Kundenpreis
        }
        // Loads the product group when only its id is set, before the end-customer price helpers
        // receive the article.
        a.Warengruppe ??= a.WarengruppeId is int gid ? db.Warengruppen.Find(gid) : null;
        if (b.Kundentyp == Kundentyp.Geschaeftskunde)
        {
            // Business customers get their stored net price; in gross mode it is grossed up with
            // the article's rate, whatever the document's tax case.
            return !b.Bruttopreise
                ? a.PreisGeschaeftskunde
                : Math.Round(a.PreisGeschaeftskunde * (1 + a.MwStSatz / 100), 2, MidpointRounding.AwayFromZero);
        }
        return !b.Bruttopreise
            ? PreisRechner.EndkundenpreisNetto(a, e)
            : PreisRechner.EndkundenpreisBrutto(a, e);
    }

    /// <summary>Alle Artikelpositionen eines Belegs auf die aktuellen Preise setzen.</summary>
    public void ArtikelpreiseNeuSetzen(Beleg b)
    {
        // Only article positions that still reference an article are repriced; articles that no
        // longer exist keep their old price.
        foreach (var p in b.Positionen.Where(p => p.Typ == Positionstyp.Artikel && p.ArtikelId is not null))
        {
            if (db.Artikel.Find(p.ArtikelId) is { } a)
            {
                p.Einzelpreis = Artikelpreis(b, a);
            }
        }
    }

    /// <summary>
    /// Builds a position from an article using the document's price list; on purchase orders the
    /// supplier's article number replaces our own when one is set.
    /// </summary>
    public Belegposition PositionAusArtikel(Beleg b, Artikel a, decimal menge = 1m)
        => new()
        {
            Typ = Positionstyp.Artikel,
            ArtikelId = a.Id,
            Artikelnummer = (b.Art == Belegart.Bestellung && a.LieferantenArtikelnummer != "")
                ? a.LieferantenArtikelnummer : a.Artikelnummer,
            Bezeichnung = a.Bezeichnung,
            Beschreibung = a.Beschreibung,
            Menge = menge,
            Einheit = a.Einheit,
            Einzelpreis = Artikelpreis(b, a),
            MwStSatz = a.MwStSatz,
        };

    // --- Prüfung ---

    public static List<string> Pruefen(Beleg b)
    {
        // Returns every problem found as a message, and an empty list means the document passes;
        // Speichern and Festschreiben join these messages into one exception.
        var fehler = new List<string>();
        if (b.Rabatt is < 0 or > 100)
        {
            fehler.Add("Der Rabatt muss zwischen 0 und 100 % liegen.");
        }
        if (b.Positionen.Any(p => p.Rabatt is < 0 or > 100))
        {
            fehler.Add("Positionsrabatte müssen zwischen 0 und 100 % liegen.");
        }
        // Text positions may have an empty description, but every other kind needs one.
        if (b.Positionen.Any(p => p.Typ != Positionstyp.Text && string.IsNullOrWhiteSpace(p.Bezeichnung)))
        {
            fehler.Add("Jede Position braucht eine Bezeichnung.");
        }
        if (b.ZahlungszielTage < 0)
        {
            fehler.Add("Das Zahlungsziel darf nicht negativ sein.");
        }
        if (b.LeistungVon is { } vonL && b.LeistungBis is { } bisL && bisL < vonL)
        {
            fehler.Add("Das Ende des Leistungszeitraums liegt vor dem Beginn.");
        }
        // Instalment rules apply only when an instalment count is set; 0 means no instalments.
        if (b.RatenAnzahl > 0)
        {
            if (b.RatenAnzahl is < 2 or > 120)
            {
                fehler.Add("Bei Ratenzahlung sind 2 bis 120 Raten möglich.");
            }
            if (b.RatenZins is < 0 or > 30)
            {
                fehler.Add("Der Zinssatz für die Ratenzahlung muss zwischen 0 und 30 % liegen.");
            }
            if (b.Zahlungsart is Zahlungsart.Vorauskasse or Zahlungsart.Bar or Zahlungsart.EcKarte)
            {
                fehler.Add("Ratenzahlung geht nur mit Überweisung, Lastschrift oder PayPal.");
            }
            if (b.RatenBeginn is { } rb && rb < b.Datum)
            {
                fehler.Add("Die erste Rate kann nicht vor dem Rechnungsdatum fällig sein.");
            }
        }
        return fehler;
    }

    /// <summary>Pflichtangaben, sobald eine Rechnung endgültig geschrieben wird (§ 14 UStG).</summary>
    public static List<string> PflichtangabenPruefen(Beleg b, Firma f)
    {
        // Checks the mandatory invoice details and returns all messages; Festschreiben adds them
        // to the results of Pruefen.
        var fehler = new List<string>();
        if (string.IsNullOrWhiteSpace(f.Name) || string.IsNullOrWhiteSpace(f.Strasse) || string.IsNullOrWhiteSpace(f.Ort))
        {
            fehler.Add("Bitte unter Einstellungen Ihren Firmennamen und Ihre vollständige Anschrift eintragen.");
        }
        if (string.IsNullOrWhiteSpace(f.Steuernummer) && string.IsNullOrWhiteSpace(f.UstIdNr))
        {
            fehler.Add("Bitte unter Einstellungen Ihre Steuernummer oder USt-IdNr. eintragen.");
        }
        if (!b.Positionen.Any(p => p.Typ != Positionstyp.Text))
        {
            fehler.Add("Die Rechnung hat noch keine Positionen.");
        }
        // The 250 € limit is checked on the absolute gross total, so a negative invoice of the
        // same size is also caught.
        if (Math.Abs(Berechnen(b).Brutto) > 250m && (string.IsNullOrWhiteSpace(b.Kundenname) || string.IsNullOrWhiteSpace(b.Anschrift)))
        {
            fehler.Add("Bei Rechnungen über 250 € sind Name und Anschrift des Kunden Pflicht.");
        }
        // Tax-free EU invoices need the customer's VAT ID from the document, which
        // AnschriftUebernehmen copies from the customer.
        if (b.Steuerfall is Steuerfall.EuLieferung or Steuerfall.EuLeistung && string.IsNullOrWhiteSpace(b.KundeUstIdNr))
        {
            fehler.Add("Für Rechnungen ohne Umsatzsteuer an EU-Kunden ist die USt-IdNr. des Kunden Pflicht.");
        }
        if (b.Steuerfall is Steuerfall.EuLieferung or Steuerfall.EuLeistung && string.IsNullOrWhiteSpace(f.UstIdNr))
        {
            fehler.Add("Für Rechnungen an EU-Kunden brauchen Sie eine eigene USt-IdNr. (Einstellungen).");
        }
        return fehler;
    }

    public void Speichern(Beleg b)
    {
        // Locked documents are rejected before anything is changed.
        if (!b.Aenderbar)
        {
            throw new InvalidOperationException("Festgeschriebene Belege können nicht geändert werden.");
        }
        var fehler = Pruefen(b);
        if (fehler.Count > 0)
        {
            throw new InvalidOperationException(string.Join(" ", fehler));
        }
        // Renumbers positions 1, 2, 3 … in list order, so the list order is the print order.
        for (var i = 0; i < b.Positionen.Count; i++)
        {
            b.Positionen[i].Nr = i + 1;
        }
        // The address block is taken again from the stored customer on every save, so hand edits
        // of name, address or salutation on a document with a customer are overwritten.
        if (b.KundeId is int kid && (b.Kunde ?? db.Kunden.Find(kid)) is { } k)
        {
            AnschriftUebernehmen(b, k);
        }
        SummenSetzen(b);
        // Must be read before SaveChanges assigns the database id.
        var neu = b.Id == 0;
        using var tx = Transaktion();
        // Rechnungen und Korrekturbelege bekommen ihre Nummer erst beim Festschreiben –
        // Entwürfe, die ohne Festschreiben verworfen werden, hinterlassen keine Lücke in der Nummernfolge
        if (!b.IstRechnungsart && b.Nummer == "")
        {
            // Other document types get their number on the first save; a number that is already
            // set is never replaced.
            b.Nummer = NaechsteNummer(b.Art, b.Datum);
        }
        b.GeaendertAm = DateTime.Now;
        if (neu)
        {
            db.Belege.Add(b);
        }
        // Saved first so a new document has its id before the log entry uses it.
        db.SaveChanges();
        Protokoll(b, neu ? $"{Bezeichnung(b.Art)} angelegt" : "geändert");
        db.SaveChanges();
        // tx is null when a caller already opened a transaction; the commit is then left to that
        // caller.
        tx?.Commit();
    }

    /// <summary>Festschreiben: die Rechnung wird unveränderlich und bekommt ihre feste Nummer.</summary>
    public void Festschreiben(Beleg b)
    {
        // Locking is limited to ordinary invoices; cancellation invoices are locked when
        // Stornieren creates them.
        if (b.Art != Belegart.Rechnung)
        {
            throw new InvalidOperationException("Nur Rechnungen werden festgeschrieben.");
        }
        if (!b.Aenderbar)
        {
            throw new InvalidOperationException("Die Rechnung ist schon festgeschrieben.");
        }
        // Runs the licence check for today before any validation or change.
        new BrataZa.Core.Lizenz.LizenzDienst(db, null).SperrePruefen(DateOnly.FromDateTime(DateTime.Today));
        var fehler = Pruefen(b);
        // The address is refreshed from the customer before the mandatory details are checked, so
        // the check sees the stored customer data.
        if (b.KundeId is int kid && (b.Kunde ?? db.Kunden.Find(kid)) is { } k)
        {
            AnschriftUebernehmen(b, k);
        }
        fehler.AddRange(PflichtangabenPruefen(b, db.HoleFirma()));
        if (fehler.Count > 0)
        {
            throw new InvalidOperationException(string.Join("\n", fehler));
        }
        using var tx = Transaktion();
        for (var i = 0; i < b.Positionen.Count; i++)
        {
            b.Positionen[i].Nr = i + 1;
        }
        SummenSetzen(b);
        // The invoice number is taken only here, inside the transaction, together with the status
        // change.
        b.Nummer = NaechsteNummer(Belegart.Rechnung, b.Datum);
        b.Status = Belegstatus.Festgeschrieben;
        b.FestgeschriebenAm = DateTime.Now;
        b.GeaendertAm = DateTime.Now;
        if (b.Id == 0)
        {
            db.Belege.Add(b);
        }
        db.SaveChanges();
        Protokoll(b, $"festgeschrieben als {b.Nummer}, {b.SummeBrutto:N2} € brutto");
        // Stock is booked after the first save, so the invoice already has its id and number.
        new LagerDienst(db).RechnungBuchen(b);
        db.SaveChanges();
        tx?.Commit();
    }

    public void Loeschen(Beleg b)
    {
        if (!b.Aenderbar)
        {
            throw new InvalidOperationException("Festgeschriebene Belege können nicht gelöscht werden. Bitte stornieren.");
        }
        // A document that was never saved only needs dropping in memory, so nothing is logged or
        // deleted.
        if (b.Id == 0)
        {
            return;
        }
        // Logged before removal while the id is still valid; the replace closes the double space
        // left when a draft has no number.
        Protokoll(b, $"{Bezeichnung(b.Art)} {b.Nummer} gelöscht (Entwurf)".Replace("  ", " "));
        // Unlinks draft successors so they survive without a dangling predecessor; successors that
        // are not drafts keep their link.
        foreach (var kind in db.Belege.Where(x => x.VorgaengerId == b.Id && x.Status == Belegstatus.Entwurf))
        {
            kind.VorgaengerId = null;
        }
        db.Belege.Remove(b);
        db.SaveChanges();
    }

    // --- Belegkette ---

    /// <summary>Kopiert einen Beleg – Positionen, Zahlungsangaben, Leistungszeitraum – in einen neuen Beleg.</summary>
    public Beleg Weiterfuehren(Beleg quelle, Belegart ziel)
    {
        // An einen Lieferschein, der schon abgerechnet ist, gibt es keine neue Rechnung –
        // die vorhandene ist zu verwenden
        if (quelle.Art == Belegart.Lieferschein && ziel == Belegart.Rechnung && Abgerechnet(quelle))
        {
            // Checked first, so nothing is created for a delivery note that is already invoiced.
            throw new InvalidOperationException(
                $"Lieferschein {quelle.Nummer} ist schon abgerechnet. Bitte die vorhandene Rechnung verwenden.");
        }
        var kunde = quelle.KundeId is int id ? db.Kunden.Find(id) : null;
        // Neu applies the customer as stored now; the source's tax case and price mode are copied
        // over it below.
        var b = Neu(ziel, kunde);
        if (quelle.Art == ziel)
        {
            b.FotosDrucken = quelle.FotosDrucken;      // Kopie derselben Belegart übernimmt die Einstellung der Quelle
        }
        b.FotoGroesseMm = quelle.FotoGroesseMm;            // …und die Fotogröße der Quelle
        // Without a customer, the name and address are copied as text from the source.
        if (kunde is null)
        {
            b.Kundenname = quelle.Kundenname;
            b.Anschrift = quelle.Anschrift;
        }
        // Switching the mode before positions are added means nothing is converted, and the copied
        // prices keep the source's mode.
        PreismodusSetzen(b, quelle.Bruttopreise);
        b.Steuerfall = quelle.Steuerfall;
        b.Betreff = quelle.Betreff;
        b.Rabatt = quelle.Rabatt;
        b.Zahlungsart = quelle.Zahlungsart;
        b.Skonto = quelle.Skonto;
        b.SkontoTage = quelle.SkontoTage;
        b.ZahlungszielTage = quelle.ZahlungszielTage;
        b.LeistungVon = quelle.LeistungVon;
        b.LeistungBis = quelle.LeistungBis;
        if (ziel == Belegart.Rechnung)
        {
            // Ratenzahlung läuft bei einer weitergeführten Rechnung mit (z.B. Angebot → Rechnung)
            b.RatenAnzahl = quelle.RatenAnzahl;
            b.RatenBeginn = quelle.RatenBeginn;
            b.RatenZins = quelle.RatenZins;
        }
        b.KalkulationId = quelle.KalkulationId;
        if (quelle.IstRechnungsart && ziel == Belegart.Rechnung)
        {
            // A category is only carried over from an invoice-type source into a new invoice.
            b.Kategorie = quelle.Kategorie;
        }
        // A copy of the same type is not linked as a successor; only a change of type records the
        // chain.
        b.VorgaengerId = quelle.Art != ziel ? quelle.Id : null;
        // Purchase orders convert only into purchase orders and other documents never into one;
        // this check runs before saving, so nothing is stored on failure.
        if ((quelle.Art == Belegart.Bestellung) != (ziel == Belegart.Bestellung))
        {
            throw new InvalidOperationException("Eine Bestellung lässt sich nur als neue Bestellung kopieren.");
        }
        foreach (var p in quelle.Positionen.OrderBy(p => p.Nr))
        {
            b.Positionen.Add(Kopie(p, 1));
        }
        if (ziel == Belegart.Bestellung)
        {
            // Copied prices are replaced with current purchase prices.
            ArtikelpreiseNeuSetzen(b);                     // Einkaufspreise statt Verkaufspreise
        }
        // Speichern assigns numbers, totals and the id, and adds the log entry.
        Speichern(b);
        return b;
    }

    /// <summary>Lieferscheine, auf die noch nicht abgerechnet wurde – die Vorlage der Sammelrechnung.</summary>
    public List<Beleg> OffeneLieferscheine()
    {
        // Ein Lieferschein zählt als abgerechnet – und steht deshalb nicht mehr zur Auswahl –
        // sobald irgendeine gültige Rechnung auf ihn verweist: als Einzelrechnung (VorgaengerId)
        // oder über die Sammelrechnung (SammelrechnungId)
        var gueltig = db.Belege.Where(r => r.Art == Belegart.Rechnung && r.Status != Belegstatus.Storniert);
        // The invoice filter is a query, so both checks run as subqueries in a single database
        // query; positions are loaded for building collective invoices.
        return db.Belege.Include(b => b.Positionen)
            .Where(l => l.Art == Belegart.Lieferschein)
            .Where(l => !gueltig.Any(r => r.VorgaengerId == l.Id))
            .Where(l => l.SammelrechnungId == null || !gueltig.Any(r => r.Id == l.SammelrechnungId))
            .OrderBy(l => l.Kundenname).ThenBy(l => l.Datum).ThenBy(l => l.Id)
            .ToList();
    }

    /// <summary>Ist der Lieferschein schon in einer Rechnung abgerechnet (egal ob als Einzel- oder Sammelrechnung)?</summary>
    public bool Abgerechnet(Beleg lieferschein)
        => lieferschein.Art == Belegart.Lieferschein
           && lieferschein.Id != 0
           && !OffeneLieferscheine().Any(l => l.Id == lieferschein.Id);

    /// <summary>Rechnung über mehrere Lieferscheine eines Kunden.</summary>
    public Beleg Sammelrechnung(IReadOnlyList<Beleg> lieferscheine)
    {
        if (lieferscheine.Count == 0)
        {
            throw new InvalidOperationException("Bitte mindestens einen Lieferschein auswählen.");
        }
        if (lieferscheine.Any(l => l.Art != Belegart.Lieferschein))
        {
            throw new InvalidOperationException("Eine Sammelrechnung entsteht nur aus Lieferscheinen.");
        }
        // Sorted by date, then id, so the earliest note fixes customer, tax case, payment terms
        // and the subject month.
        var liste = lieferscheine.OrderBy(l => l.Datum).ThenBy(l => l.Id).ToList();
        var erster = liste[0];
        // With no customer record, the notes must also share the same customer name text.
        if (liste.Any(l => l.KundeId != erster.KundeId || (erster.KundeId is null && l.Kundenname != erster.Kundenname)))
        {
            throw new InvalidOperationException("Eine Sammelrechnung geht immer an einen Kunden. Bitte nur Lieferscheine eines Kunden auswählen.");
        }
        if (liste.Any(l => l.Steuerfall != erster.Steuerfall))
        {
            throw new InvalidOperationException("Die Lieferscheine haben unterschiedliche Steuerfälle und passen nicht in eine Rechnung.");
        }
        // Rejects the whole selection if any note is already invoiced, naming the first such note.
        var offen = OffeneLieferscheine().Select(l => l.Id).ToHashSet();
        if (liste.FirstOrDefault(l => !offen.Contains(l.Id)) is { } schon)
        {
            throw new InvalidOperationException($"Lieferschein {schon.Nummer} ist schon abgerechnet.");
        }
        var kunde = erster.KundeId is int id ? db.Kunden.Find(id) : null;
        var b = Neu(Belegart.Rechnung, kunde);
        if (kunde is null)
        {
            b.Kundenname = erster.Kundenname;
            b.Anschrift = erster.Anschrift;
        }
        // Set before adding positions so the mode is only switched on an empty invoice; notes in
        // the other mode are converted one by one below.
        PreismodusSetzen(b, erster.Bruttopreise);
        b.Steuerfall = erster.Steuerfall;
        b.Zahlungsart = erster.Zahlungsart;
        b.ZahlungszielTage = erster.ZahlungszielTage;
        b.Skonto = erster.Skonto;
        b.SkontoTage = erster.SkontoTage;
        // The service period runs from the earliest start to the latest end, using a note's date
        // when it has no period.
        b.LeistungVon = liste.Min(l => l.LeistungVon ?? l.Datum);
        b.LeistungBis = liste.Max(l => l.LeistungBis ?? l.Datum);
        // One calendar month gives a subject with the German month name and year, otherwise the
        // date range is used.
        b.Betreff = liste.Select(l => (l.Datum.Year, l.Datum.Month)).Distinct().Count() == 1
            ? $"Sammelrechnung {CultureInfo.GetCultureInfo("de-DE").DateTimeFormat.GetMonthName(erster.Datum.Month)} {erster.Datum.Year}"
            : $"Sammelrechnung {b.LeistungVon:dd.MM.yyyy} – {b.LeistungBis:dd.MM.yyyy}";
        foreach (var l in liste)
        {
            // Each note's positions are preceded by a text line naming that note, with quantity 0
            // so it adds nothing to the totals.
            b.Positionen.Add(new Belegposition
            {
                Typ = Positionstyp.Text,
                Bezeichnung = $"Lieferschein {l.Nummer} vom {l.Datum:dd.MM.yyyy}",
                Menge = 0,
                Einheit = "",
            });
            foreach (var p in l.Positionen.OrderBy(p => p.Nr))
            {
                var kopie = Kopie(p, 1);
                // Weicht der Preismodus des Lieferscheins von dem der Rechnung ab,
                // werden die Einzelpreise umgerechnet
                if (l.Bruttopreise != b.Bruttopreise && kopie.Typ != Positionstyp.Text)
                {
                    // Converted with the position's own rate and kept to four decimals, so the
                    // later sums stay close to the note's values.
                    kopie.Einzelpreis = Math.Round(l.Bruttopreise
                        ? kopie.Einzelpreis / (1 + kopie.MwStSatz / 100)
                        : kopie.Einzelpreis * (1 + kopie.MwStSatz / 100), 4);
                }
                // Der Rabatt des Lieferscheins wird in den Positionsrabatt eingerechnet
                if (l.Rabatt != 0 && kopie.Typ != Positionstyp.Text)
                {
                    // Position and document discount are combined by multiplying the remaining
                    // shares: 10 % and 5 % give 100 × (1 − 0.90 × 0.95) = 14.5 %.
                    kopie.Rabatt = Math.Round(100 * (1 - (1 - kopie.Rabatt / 100) * (1 - l.Rabatt / 100)), 4);
                }
                b.Positionen.Add(kopie);
            }
        }
        // Opened before Speichern, so the invoice and the links on the notes are committed
        // together.
        using var tx = Transaktion();
        Speichern(b);                                      // setzt auch die Summen
        foreach (var l in liste)
        {
            // Uses the invoice id that Speichern has just assigned.
            l.SammelrechnungId = b.Id;
            Protokoll(l, "in Sammelrechnung übernommen");
        }
        Protokoll(b, $"Sammelrechnung aus {string.Join(", ", liste.Select(l => l.Nummer))}");
        db.SaveChanges();
        tx?.Commit();
        return b;
    }

    /// <summary>Storno: neuer Beleg mit negativen Positionen, Korrektureintrag im Lager.</summary>
    public Beleg Stornieren(Beleg rechnung)
    {
        // Only locked invoices can be cancelled, and a cancelled one cannot be cancelled again.
        if (rechnung.Art != Belegart.Rechnung || rechnung.Status != Belegstatus.Festgeschrieben)
        {
            throw new InvalidOperationException("Nur festgeschriebene Rechnungen können storniert werden.");
        }
        var heute = DateOnly.FromDateTime(DateTime.Today);
        // Copies the header of the invoice as it was locked, not the current customer record, so
        // the cancellation matches what was billed.
        var storno = new Beleg
        {
            Art = Belegart.Stornorechnung,
            Datum = heute < rechnung.Datum ? rechnung.Datum : heute,   // nie vor der stornierten Rechnung
            LeistungVon = rechnung.LeistungVon ?? rechnung.Datum,
            LeistungBis = rechnung.LeistungBis,
            KundeId = rechnung.KundeId,
            Kundennummer = rechnung.Kundennummer,
            Kundentyp = rechnung.Kundentyp,
            Kundenname = rechnung.Kundenname,
            Anschrift = rechnung.Anschrift,
            Lieferanschrift = rechnung.Lieferanschrift,
            KundeUstIdNr = rechnung.KundeUstIdNr,
            Briefanrede = rechnung.Briefanrede,
            Duzen = rechnung.Duzen,
            Betreff = "Storno zu Rechnung " + rechnung.Nummer,
            Kategorie = rechnung.Kategorie,
            Kopftext = $"hiermit stornieren wir unsere Rechnung {rechnung.Nummer} vom {rechnung.Datum:dd.MM.yyyy}.",
            Fusstext = "",
            Zahlungsart = rechnung.Zahlungsart,
            ZahlungszielTage = 0,
            Steuerfall = rechnung.Steuerfall,
            Bruttopreise = rechnung.Bruttopreise,
            Rabatt = rechnung.Rabatt,
            BezugId = rechnung.Id,
            KalkulationId = rechnung.KalkulationId,
            Status = Belegstatus.Storniert   // ein Storno ist von Anfang an unveränderbar
        };
        // Negated quantities with unchanged prices make every total of the cancellation the exact
        // negative of the invoice.
        foreach (var p in rechnung.Positionen.OrderBy(p => p.Nr))
        {
            storno.Positionen.Add(Kopie(p, -1));
        }
        SummenSetzen(storno);
        using var tx = Transaktion();
        // Shares the invoice number range, and the date rule keeps it from ever being earlier than
        // the invoice.
        storno.Nummer = NaechsteNummer(Belegart.Stornorechnung, storno.Datum);
        storno.FestgeschriebenAm = DateTime.Now;   // festgeschrieben wie jede Rechnung
        db.Belege.Add(storno);
        // Saved first so the cancellation's id can be stored on the invoice.
        db.SaveChanges();
        rechnung.Status = Belegstatus.Storniert;
        rechnung.StornoId = storno.Id;
        rechnung.GeaendertAm = DateTime.Now;
        db.SaveChanges();
        Protokoll(storno, $"Stornorechnung {storno.Nummer} zu {rechnung.Nummer} erstellt");
        Protokoll(rechnung, $"storniert durch {storno.Nummer}");
        // Stock is corrected only after both documents are saved and linked.
        new LagerDienst(db).StornoBuchen(rechnung, storno);
        db.SaveChanges();
        tx?.Commit();
        return storno;
    }

    /// <summary>„Rechnung korrigieren": storniert die Rechnung und legt die korrigierte Fassung als neuen Entwurf an.</summary>
    public (Beleg Storno, Beleg Entwurf) Korrigieren(Beleg rechnung)
    {
        // One outer transaction, so if creating the new draft fails the cancellation is rolled
        // back too.
        using var tx = Transaktion();
        var storno = Stornieren(rechnung);
        // Copying from the now cancelled invoice gives an editable draft invoice with the same
        // positions and terms.
        var neu = Weiterfuehren(rechnung, Belegart.Rechnung);
        neu.BezugId = rechnung.Id;               // die korrigierte Fassung bezieht sich auf die ursprüngliche Rechnung
        // The new draft takes the original's predecessor, so it sits in the same document chain as
        // the invoice it replaces.
        neu.VorgaengerId = rechnung.VorgaengerId;
        db.SaveChanges();
        Protokoll(neu, $"Korrektur-Entwurf zu {rechnung.Nummer}");
        db.SaveChanges();
        tx?.Commit();
        return (storno, neu);
    }

    /// <summary>
    /// Copies a position with its number; a sign of -1 negates only the quantity, so prices and
    /// discounts keep their sign.
    /// </summary>
    internal static Belegposition Kopie(Belegposition p, int vorzeichen)
        => new()
        {
            Nr = p.Nr,
            Typ = p.Typ,
            ArtikelId = p.ArtikelId,
            Artikelnummer = p.Artikelnummer,
            Bezeichnung = p.Bezeichnung,
            Beschreibung = p.Beschreibung,
            Menge = p.Menge * vorzeichen,
            Einheit = p.Einheit,
            Einzelpreis = p.Einzelpreis,
            Rabatt = p.Rabatt,
            MwStSatz = p.MwStSatz,
        };

    // --- Nummernkreise ---

    /// <summary>Nummer nach einem Format mit Platzhaltern.</summary>
    public static string Formatieren(Nummernkreis nk, long zahl, DateOnly datum)
        => Platzhalter(nk.Praefix, datum)
           + (nk.MitJahr ? $"{nk.Jahr}-" : "")
           + zahl.ToString().PadLeft(Math.Clamp(nk.Stellen, 1, 12), '0')
           + Platzhalter(nk.Nachsilbe, datum);

    /// <summary>Platzhalter im Prä- und Suffix: &lt;J&gt; Jahr vierstellig, &lt;j&gt; zweistellig, &lt;M&gt; Monat, &lt;T&gt; Tag.</summary>
    public static string Platzhalter(string text, DateOnly datum)
        => text.Replace("<J>", datum.Year.ToString("0000")).Replace("<j>", (datum.Year % 100).ToString("00"))
               .Replace("<M>", datum.Month.ToString("00")).Replace("<T>", datum.Day.ToString("00"));

    /// <summary>Vorschau der nächsten Nummer für Einstellungen – Format ist nutzerdefiniert.</summary>
    public static string Vorschau(Nummernkreis nk, DateOnly datum)
        => Formatieren(new Nummernkreis
        {
            Praefix = nk.Praefix,
            Nachsilbe = nk.Nachsilbe,
            MitJahr = nk.MitJahr,
            Stellen = nk.Stellen,
            Jahr = datum.Year
        }, nk.MitJahr && datum.Year > nk.Jahr ? 1 : nk.NaechsteNummer, datum);

    /// <summary>Nächste freie Nummer für diese Belegart.</summary>
    public string NaechsteNummer(Belegart art, DateOnly datum)
    {
        // Cancellation invoices draw from the invoice range.
        var kreisArt = art == Belegart.Stornorechnung ? Belegart.Rechnung : art;  // Korrekturbelege teilen sich den Rechnungskreis
        var kreis = db.Nummernkreise.FirstOrDefault(n => n.Art == kreisArt);
        if (kreis is null)
        {
            // The first use of a type creates its range, with a default prefix for invoices and
            // purchase orders; it is saved with the caller's next SaveChanges.
            kreis = new Nummernkreis
            {
                Art = kreisArt,
                Praefix = kreisArt == Belegart.Rechnung ? "RE-" : kreisArt == Belegart.Bestellung ? "BE-" : "",
                Jahr = datum.Year
            };
            db.Nummernkreise.Add(kreis);
        }
        if (kreis.MitJahr)
        {
            // Ein neues Jahr beginnt die Nummern wieder bei 1 –
            // ein Belegdatum vor dem laufenden Jahr des Kreises ist nicht erlaubt.
            if (datum.Year > kreis.Jahr)
            {
                kreis.Jahr = datum.Year;
                kreis.NaechsteNummer = 1;
            }
            else if (datum.Year < kreis.Jahr)
            {
                throw new InvalidOperationException(
                    $"Das Belegdatum liegt im Jahr {datum.Year}, die Nummern laufen schon im Jahr {kreis.Jahr}. Bitte das Datum prüfen.");
            }
        }
        string nr;
        do
        {
            // Advances the counter past numbers already used by any document, so hand-entered or
            // imported numbers are skipped; the new counter is stored with the caller's save.
            nr = Formatieren(kreis, kreis.NaechsteNummer++, datum);
        } while (db.Belege.Any(b => b.Nummer == nr));
        return nr;
    }

    // --- Rechnungskategorien (nur Rechnungen und ihre Stornos) ---

    /// <summary>Die in den Einstellungen gepflegten Kategorien – doppelte Einträge fallen heraus.</summary>
    public static List<string> Kategorien(Einstellungen? e) => (e?.RechnungsKategorien ?? "")
        .Replace("\r", "").Split('\n').Select(z => z.Trim()).Where(z => z != "")
        .Distinct(StringComparer.CurrentCultureIgnoreCase).ToList();

    /// <summary>Die Kategorie einer Rechnung setzen – an den Stornos dazu.</summary>
    public void KategorieSetzen(Beleg b, string kategorie)
    {
        // The category is trimmed first, so changes that only differ in spaces are treated as no
        // change.
        kategorie = kategorie.Trim();
        if (b.Kategorie == kategorie)
        {
            return;
        }
        var alt = b.Kategorie;
        b.Kategorie = kategorie;
        // Unsaved or still editable documents only change in memory and get no log entry.
        if (b.Id == 0 || b.Aenderbar)
        {
            return;                       // ein Entwurf übernimmt die Kategorie beim Speichern
        }
        // Die Stornos der Rechnung erhalten dieselbe Kategorie
        foreach (var storno in db.Belege.Where(x => x.Art == Belegart.Stornorechnung && x.BezugId == b.Id).ToList())
        {
            storno.Kategorie = kategorie;
        }
        Protokoll(b, $"Kategorie: „{(alt == "" ? "keine" : alt)}“ → „{(kategorie == "" ? "keine" : kategorie)}“");
        db.SaveChanges();
    }

    // --- Abfragen ---

    public List<Beleg> Liste(Belegart art, string text, bool storniertAnzeigen = false, string? kategorie = null)
    {
        // Builds one database query step by step; nothing runs until ToList.
        var q = db.Belege.AsQueryable();
        // Rechnungen, Angebote, Lieferscheine usw. – bei Rechnungen inklusive Korrekturbelegen (Storno)
        q = art == Belegart.Rechnung
            ? q.Where(b => b.Art == Belegart.Rechnung || b.Art == Belegart.Stornorechnung)
            : q.Where(b => b.Art == art);
        if (!storniertAnzeigen)
        {
            q = q.Where(b => b.Status != Belegstatus.Storniert);
        }
        if (kategorie is not null)
        {
            q = q.Where(b => b.Kategorie == kategorie);
        }
        // Each word narrows the result further, so all words must match, each in at least one of
        // number, name, customer number or subject.
        foreach (var w in (text ?? "").Split(' ', StringSplitOptions.RemoveEmptyEntries))
        {
            // EF.Functions.Like ist bei SQLite case-insensitive für ASCII – Teilstringsuche direkt per SQL
            var muster = "%" + w + "%";
            q = q.Where(b => EF.Functions.Like(b.Nummer, muster)
                          || EF.Functions.Like(b.Kundenname, muster)
                          || EF.Functions.Like(b.Kundennummer, muster)
                          || EF.Functions.Like(b.Betreff, muster));
        }
        // Newest first, limited to 500 rows.
        return q.OrderByDescending(b => b.Datum).ThenByDescending(b => b.Id).Take(500).ToList();
    }

    /// <summary>
    /// Loads positions ordered by number together with the customer; returns null for an unknown
    /// id.
    /// </summary>
    public Beleg? Laden(int id)
        => db.Belege.Include(b => b.Positionen.OrderBy(p => p.Nr)).Include(b => b.Kunde)
            .FirstOrDefault(b => b.Id == id);

    /// <summary>
    /// Includes both successors in the chain and documents that refer to this one, such as
    /// cancellations and corrections.
    /// </summary>
    public List<Beleg> Nachfolger(Beleg b) => b.Id == 0 ? []
        : db.Belege.Where(x => x.VorgaengerId == b.Id || x.BezugId == b.Id).ToList();

    public List<Belegprotokoll> ProtokollLesen(Beleg b)
        => db.Belegprotokolle.Where(p => p.BelegId == b.Id).OrderBy(p => p.Id).ToList();

    // --- Intern ---

    private IDbContextTransaction? Transaktion()
        => db.Database.CurrentTransaction is null ? db.Database.BeginTransaction() : null;

    /// <summary>
    /// Only adds the entry; callers must save, and must call this once the document has its id.
    /// </summary>
    private void Protokoll(Beleg b, string text) => db.Belegprotokolle.Add(new Belegprotokoll
    {
        BelegId = b.Id,
        Text = text
    });
}
