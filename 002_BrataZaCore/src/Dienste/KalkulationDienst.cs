/*
 * Turns a calculation's cost items into prices, and from a calculation creates offers, invoices,
 * articles and reusable checklists. Rechnen is the pricing core: it sums item amounts into cost,
 * applies each item's GK factor, derives end-customer prices and collects the items still open.
 * Returned scrap metal is carried as negative-priced items, priced from the day's metal rate by
 * RestmetallPreis. Custom display categories (Ausweis) are stored as lines of one settings text,
 * and their enum values are 100 plus the line index. StuecklistenNachrechnen spreads article price
 * changes through calculations, and through the articles those calculations feed, in up to ten
 * rounds.
 */
using Microsoft.EntityFrameworkCore;
using BrataZa.Core.Daten;
using BrataZa.Core.Modelle;


namespace BrataZa.Core.Dienste;


/// <summary>
/// Kalkulation: Posten rechnen, aus der Kalkulation ein Beleg oder ein Artikel.
/// </summary>
public class KalkulationDienst
{
    /// <summary>
    /// Database context shared by every instance method; the static methods only touch the objects
    /// passed to them.
    /// </summary>
    private readonly BrataZaDb _db;
    public KalkulationDienst(BrataZaDb db) => _db = db;

    /// <summary>
    /// Name of the article group that ArtikelFuer creates on first use and searches to reuse
    /// auto-created articles.
    /// </summary>
    public const string KalkWarengruppe = "Kalkulationsposten";

    // ---------------------------------------------------------------------
    // Rechnen
    // ---------------------------------------------------------------------

    private static readonly (Ausweis, string)[] FesteAusweise =
    {
        (Ausweis.Arbeitslohn, "Arbeitslohn"), (Ausweis.Material, "Material"),
        (Ausweis.Edelmetall, "Edelmetall"), (Ausweis.Edelsteine, "Edelsteine"),
        (Ausweis.Portokosten, "Portokosten")
    };

    /// <summary>
    /// Enum value of the first custom Ausweis, so line i of the custom names maps to (Ausweis)(100
    /// + i). Rechnen also uses this constant as the divisor 100 in its percentage arithmetic.
    /// </summary>
    public const int ErsterEigenerAusweis = 100;

    /// <summary>Rechnet Selbstkosten, GK-Preis, Endkundenpreis netto und brutto, Gewinn und Aufschlag in Prozent
    /// und sammelt die noch offenen Posten. Restmetallposten erhalten den GK-Faktor der Edelmetallposten.</summary>
    public static KalkErgebnis Rechnen(Kalkulation k)
    {
        // Rechnen is not pure: it first overwrites the GK factor of every scrap-metal item, so
        // their negative amounts are marked up like the precious-metal items they offset.
        var faktor = RestmetallFaktor(k);
        foreach (var p in k.Posten.Where(p => p.IstRestmetall))
            p.GkFaktor = faktor;
        var selbstkosten = k.Posten.Sum(p => p.Betrag);
        // Each item is rounded to cents before summing, so the total can differ from rounding the
        // unrounded sum. For example, two items of 10.005 each with factor 1 give 10.01 + 10.01 =
        // 20.02.
        var gk = k.Posten.Sum(p => Math.Round(p.Betrag * p.GkFaktor, 2, MidpointRounding.AwayFromZero));
        var endkunde = PreisRechner.EndkundenpreisBrutto(gk, k.Faktor, k.MwStSatz, k.Aufrunden);
        // endkunde holds the gross price and endKunde the net price; the names differ only in
        // case. The VAT percentage is turned into a fraction, e.g. gross 119.00 at 19 gives 119 /
        // 1.19 = 100.00.
        var endKunde = Math.Round(endkunde / (1 + k.MwStSatz / ErsterEigenerAusweis), 2, MidpointRounding.AwayFromZero);
        var gewinn = endKunde - selbstkosten;
        // Markup is profit over cost in percent, one decimal. For example, cost 200 and net 300
        // give profit 100 and 50.0. With zero or negative cost it is 0, avoiding a division by
        // zero.
        var aufschlag = selbstkosten > 0 ? Math.Round(gewinn / selbstkosten * ErsterEigenerAusweis, 1) : 0;
        var offen = k.Posten.Where(p => p.Status == PostenStatus.Offen).OrderBy(p => p.Nr).ToList();
        return new KalkErgebnis(selbstkosten, gk, endKunde, endkunde, gewinn, aufschlag, offen);
    }

    /// <summary>Metallkurs des Tages. Was nicht Gold, Silber, Platin oder Palladium ist, hat keinen Kurs.</summary>
    public static decimal Kurs(Einstellungen e, string metall) => metall switch
    {
        "Gold" => e.KursGold, "Silber" => e.KursSilber,
        "Platin" => e.KursPlatin, "Palladium" => e.KursPalladium,
        _ => 0
    };

    /// <summary>Wert je Gramm Restmetall zum Tageskurs abzüglich Ankaufabzug, als Minusbetrag.</summary>
    public static decimal RestmetallPreis(string metall, int promille, Einstellungen e) =>
        -Math.Round(promille / 1000m * Kurs(e, metall) * Math.Max(0, 1 - e.AnkaufAbzug / 100m), 2, MidpointRounding.AwayFromZero);

    /// <summary>Bezeichnung eines Restmetallpostens, mit dem Namen der Ankaufsorte, sonst Feingehalt und Metall.</summary>
    public static string RestmetallText(string metall, int promille)
    {
        var sorte = AnkaufDienst.Sorten
            .FirstOrDefault(s => s.Metall == metall && s.Promille == promille);
        return "Restmetall zurück (" + (sorte?.Material ?? $"{promille}er {metall}") + ")";
    }

    /// <summary>Posten für zurückgenommenes Restmetall zum Tageskurs.</summary>
    public static KalkPosten RestmetallPosten(string metall, int promille, decimal gramm, Einstellungen e) => new()
    {
        Gruppe = "Material", Bezeichnung = RestmetallText(metall, promille),
        Menge = gramm, Einheit = "g", Einzelpreis = RestmetallPreis(metall, promille, e),
        Status = PostenStatus.Ja, Ausweis = Ausweis.Edelmetall, RestMetall = metall, RestPromille = promille,
        Hinweis = "Altgoldwert zum Tageskurs abzüglich Scheidegutabzug; erscheint im Angebot als eigene Zeile mit Minusbetrag."
    };

    /// <summary>Rechnet die Restmetallposten auf den Tageskurs um. Gibt zurück, ob sich ein Preis geändert hat.</summary>
    public static bool RestmetallNachrechnen(Kalkulation k, Einstellungen e)
    {
        var geaendert = false;
        foreach (var p in k.Posten.Where(p => p.IstRestmetall))
        {
            // Recomputes from the stored metal and fineness, so only the current rates and the
            // purchase deduction in the settings decide the price.
            var preis = RestmetallPreis(p.RestMetall, p.RestPromille, e);
            // The flag only reports a real change, which StuecklistenNachrechnen uses to decide
            // whether a calculation counts as modified.
            if (p.Einzelpreis != preis)
            {
                p.Einzelpreis = preis;
                geaendert = true;
            }
        }
        return geaendert;
    }

    /// <summary>Nach Betrag gewichteter GK-Faktor der berücksichtigten Edelmetallposten; ohne solche 1.</summary>
    public static decimal RestmetallFaktor(Kalkulation k)
    {
        // Only accepted, positive, non-scrap precious-metal items form the base; open items and
        // scrap items do not weigh in.
        var ziel = k.Posten.Where(p => !p.IstRestmetall && p.Status == PostenStatus.Ja && p.Betrag > 0
            && p.Ausweis == Ausweis.Edelmetall).ToList();
        var basis = ziel.Sum(p => p.Betrag);
        // Amount-weighted mean of the factors, 4 decimals. For example, items of 100 at 1.5 and
        // 300 at 1.1 give (150 + 330) / 400 = 1.2. Without a base it is 1, so scrap stays
        // unmarked.
        return basis > 0 ? Math.Round(ziel.Sum(p => p.Betrag * p.GkFaktor) / basis, 4) : 1;
    }

    /// <summary>
    /// Spreads the scrap total over the visible items instead of showing it as its own line. The
    /// precious-metal items absorb it if they can cover it; otherwise all visible items share it by
    /// amount.
    /// </summary>
    public static List<(KalkPosten Posten, decimal Betrag)> SichtbareBetraege(Kalkulation k)
    {
        var posten = k.Posten
            .Where(p => p.Status == PostenStatus.Ja && p.Betrag > 0 && !p.IstRestmetall)
            .OrderBy(p => p.Nr).ToList();
        var rest = k.Posten.Where(p => p.IstRestmetall).Sum(p => p.Betrag);
        var basis = posten.Where(p => p.Ausweis == Ausweis.Edelmetall).ToList();
        // If precious metal cannot cover the scrap, the base widens to all visible items. For
        // example, metal 100, labour 50 and scrap −120: 100 − 120 ≤ 0, so both share it. Metal
        // becomes 100 − 80 = 20 and labour 50 − 40 = 10, still totalling 30.
        if (basis.Sum(p => p.Betrag) + rest <= 0) basis = posten;
        var summe = basis.Sum(p => p.Betrag);
        // Items outside the base, or every item when there is no scrap or no base sum, keep their
        // amount unchanged.
        return posten.Select(p => (p, rest != 0 && summe > 0 && basis.Contains(p) ? p.Betrag + rest * p.Betrag / summe : p.Betrag)).ToList();
    }

    /// <summary>Hinweis zu den noch offenen Posten.</summary>
    public static string OffeneText(IReadOnlyCollection<KalkPosten> offen) => offen.Count switch
    {
        0 => "Alle Posten sind geprüft.",
        1 => offen.First().Bezeichnung + " noch nicht berücksichtigt.",
        _ => $"{offen.Count} Posten noch nicht berücksichtigt: {string.Join(", ", offen.Select(p => p.Bezeichnung))}."
    };

    // ---------------------------------------------------------------------
    // Neue Kalkulation aus einer Vorlage
    // ---------------------------------------------------------------------

    /// <summary>Legt eine neue Kalkulation an, mit den Posten der Vorlage als offene Posten. Fehlt einer
    /// Vorlagenposition der Artikel, wird er angelegt und der Position zugeordnet.</summary>
    public Kalkulation Neu(KalkVorlage? vorlage = null)
    {
        // Defaults for markup, factor, VAT and rounding come from the settings at creation time;
        // later setting changes do not touch existing calculations.
        var e = _db.HoleEinstellungen();
        var k = new Kalkulation
        {
            Vorlage = vorlage?.Name ?? "",
            Aufschlag = e.StandardGkAufschlag,
            Faktor = e.StandardKalkulationsfaktor,
            MwStSatz = e.StandardMwStSatz,
            Aufrunden = e.EndkundenpreisAufrunden
        };
        if (vorlage != null)
        {
            // Uses the template's loaded items if present, else queries them, so callers may pass
            // a template with or without its items included.
            foreach (var vp in (vorlage.Posten.Count > 0 ? vorlage.Posten
                : _db.KalkVorlagePosten.Where(p => p.KalkVorlageId == vorlage.Id).ToList()).OrderBy(p => p.Nr))
            {
                // Falls back to ArtikelFuer when the item has no article link or the linked
                // article no longer exists; that call also writes the new link back to the
                // template item.
                var artikel = (vp.ArtikelId is { } aid ? _db.Artikel.Find(aid) : null) ?? ArtikelFuer(vp);
                var posten = PostenAusArtikel(artikel, e);
                // Numbers items 1, 2, 3… in template order.
                posten.Nr = k.Posten.Count + 1;
                posten.Gruppe = vp.Gruppe;
                posten.Menge = vp.Menge;
                // Every template item starts as open, so Rechnen lists it until the user accepts
                // or rejects it.
                posten.Status = PostenStatus.Offen;
                posten.Hinweis = vp.Hinweis;
                // A null Ausweis in the template means no override, keeping the suggestion derived
                // from the article.
                posten.Ausweis = vp.Ausweis ?? posten.Ausweis;
                k.Posten.Add(posten);
            }
        }
        return k;
    }

    // ---------------------------------------------------------------------
    // Posten aus Artikeln
    // ---------------------------------------------------------------------

    /// <summary>Eigenkosten eines Artikels: Einkaufspreis, sonst der GK-Preis, ohne beides bei
    /// Arbeitszeit der Stundensatz.</summary>
    public static decimal Kosten(Artikel a, Einstellungen e)
    {
        // A positive purchase price wins; otherwise the GK price is used, even if that is also 0.
        decimal kosten = a.Einkaufspreis is { } ek && ek > 0 ? ek : a.PreisGeschaeftskunde;
        // Only a zero cost falls back to the hourly rate, by unit. For example, "Min" at a rate of
        // 75 gives 1.25. Other units stay 0.
        if (kosten == 0)
            kosten = a.Einheit switch
            {
                "Std" => e.StandardStundensatz,
                "Min" => Math.Round(e.StandardStundensatz / 60, 2, MidpointRounding.AwayFromZero),
                _ => kosten
            };
        return kosten;
    }

    /// <summary>
    /// Builds an accepted item with quantity 1 from an article. Callers such as Neu then overwrite
    /// number, group, quantity, status, note and possibly Ausweis.
    /// </summary>
    public static KalkPosten PostenAusArtikel(Artikel a, Einstellungen e) => new()
    {
        ArtikelId = a.Id,
        Artikelnummer = a.Artikelnummer,
        Bezeichnung = a.Bezeichnung,
        Menge = 1,
        Einheit = a.Einheit,
        Einzelpreis = Kosten(a, e),
        Lieferant = a.Lieferant,
        Status = PostenStatus.Ja,
        Ausweis = AusweisVorschlag(a),
        GkFaktor = GkFaktor(a, e)
    };

    /// <summary>GK-Faktor eines Artikels: GK-Preis geteilt durch die Kosten. Ohne Kosten oder wenn der
    /// GK-Preis nicht darüber liegt: 1.</summary>
    public static decimal GkFaktor(Artikel a, Einstellungen e)
    {
        // Uses the same cost rule as the item price, so factor × cost returns the article's GK
        // price.
        var kosten = Kosten(a, e);
        // For example, GK price 150 over cost 100 gives 1.5. A GK price at or below cost, or no
        // cost, gives 1, so the factor never lowers a price.
        return kosten > 0 && a.PreisGeschaeftskunde > kosten
            ? Math.Round(a.PreisGeschaeftskunde / kosten, 6) : 1;
    }

    /// <summary>Nach Bezeichnung und Einheit vorgeschlagener Ausweis. „vergoldet&quot; und „versilbert&quot; zählen als Material.</summary>
    public static Ausweis AusweisVorschlag(string bezeichnung, string einheit)
    {
        // Keyword checks run in priority order, so the first match wins. "Versand Gold" becomes
        // Portokosten, and "Fassen Brillant" becomes Arbeitslohn, not Edelsteine.
        var b = bezeichnung.ToLowerInvariant();
        if (b.Contains("porto") || b.Contains("versand")) return Ausweis.Portokosten;
        // Unit comparison is case-sensitive and exact, unlike the lowercased description.
        if (einheit is "Std" or "h" or "Min" || b.Contains("fassen") || b.Contains("konstruktion")
            || b.Contains("arbeitszeit") || b.Contains("lohn")) return Ausweis.Arbeitslohn;
        if (b.Contains("stein") || b.Contains("brillant") || b.Contains("diamant")
            || b.Contains("saphir") || b.Contains("rubin") || b.Contains("smaragd")
            || b.Contains("perle")) return Ausweis.Edelsteine;
        // "vergold" or "versilber" anywhere blocks the metal class, so "vergoldetes Silber" falls
        // through to Material.
        if (!b.Contains("vergold") && !b.Contains("versilber")
            && (b.Contains("edelmetall") || b.Contains("gold") || b.Contains("silber")
                || b.Contains("platin") || b.Contains("palladium"))) return Ausweis.Edelmetall;
        return Ausweis.Material;
    }

    /// <summary>Vorgeschlagener Ausweis eines Artikels; Material mit Feingehalt gilt als Edelmetall.</summary>
    public static Ausweis AusweisVorschlag(Artikel a)
    {
        // Fine-metal content only upgrades a Material result; labour, stones and postage
        // suggestions stay as they are.
        var klasse = AusweisVorschlag(a.Bezeichnung, a.Einheit);
        return klasse == Ausweis.Material && (a.FeinGold != 0 || a.FeinSilber != 0
            || a.FeinPlatin != 0 || a.FeinPalladium != 0)
            ? Ausweis.Edelmetall : klasse;
    }

    /// <summary>Die eigenen Ausweisnamen aus den Einstellungen, je Zeile einer.</summary>
    private static string[] EigeneNamen(Einstellungen e) =>
        (e?.EigeneAusweise ?? "").Split('\n').Select(z => z.Trim()).ToArray();

    /// <summary>Die Auswahlliste: die festen Ausweise zuerst, dann die eigenen, zum Schluss die Portokosten.</summary>
    public static List<(Ausweis Art, string Name)> AusweisListe(Einstellungen e)
    {
        // Postage is held back here and appended last, after the custom names.
        var liste = FesteAusweise.Where(f => f.Item1 != Ausweis.Portokosten).ToList();
        var namen = EigeneNamen(e);
        for (var i = 0; i < namen.Length; i++)
            if (namen[i] != "") liste.Add(((Ausweis)(ErsterEigenerAusweis + i), namen[i]));
        liste.Add((Ausweis.Portokosten, "Portokosten"));
        return liste;
    }

    public static string AusweisText(Ausweis a, Einstellungen e = null)
    {
        // FirstOrDefault yields a default tuple with a null name for unknown values, so only fixed
        // Ausweise return here.
        if (FesteAusweise.FirstOrDefault(f => f.Item1 == a).Item2 is { } name) return name;
        var namen = EigeneNamen(e);
        var nummer = (int)a - ErsterEigenerAusweis;
        // Custom values whose line is missing or blank are shown as "Material".
        return nummer >= 0 && nummer < namen.Length && namen[nummer] != "" ? namen[nummer] : "Material";
    }

    /// <summary>Platz eines Ausweises in der Auswahlliste.</summary>
    public static int AusweisRang(Ausweis a, Einstellungen e = null)
    {
        // Unknown Ausweise rank 1 and sort next to the second list entry.
        var rang = AusweisListe(e).FindIndex(x => x.Art == a);
        return rang < 0 ? 1 : rang;
    }

    /// <summary>Legt eine eigene Ausweiskategorie an. Gibt es den Namen schon, wird dessen Ausweis zurückgegeben.</summary>
    public Ausweis EigenenAusweisAnlegen(string name)
    {
        // Line breaks become spaces because names are stored one per line; a break would split the
        // name into two categories.
        name = name.Trim().Replace("\r", "").Replace("\n", " ");
        if (name == "") throw new InvalidOperationException("Bitte einen Namen für die Kategorie eingeben.");
        var e = _db.HoleEinstellungen();
        var bestehend = AusweisListe(e).FirstOrDefault(x =>
            string.Equals(x.Name, name, StringComparison.CurrentCultureIgnoreCase));
        // The match also covers the fixed names, case-insensitively, so "material" returns
        // Ausweis.Material instead of creating a duplicate.
        if (bestehend.Name != null) return bestehend.Art;

        // A text that is only line breaks counts as empty, so the first name lands at index 0 and
        // gets value 100.
        var namen = e.EigeneAusweise.Trim('\n') == "" ? new List<string>() : e.EigeneAusweise.Split('\n').ToList();
        namen.Add(name);
        e.EigeneAusweise = string.Join("\n", namen);
        _db.SaveChanges();
        // The new name is the last line, so its value is 100 + line count − 1, matching how
        // AusweisListe numbers lines.
        return (Ausweis)(ErsterEigenerAusweis + namen.Count - 1);
    }

    /// <summary>Zur Bezeichnung der Position passender Artikel; die Zuordnung wird zurückgeschrieben
    /// und bei späteren Kalkulationen mit gleicher Position mitverwendet.</summary>
    private Artikel ArtikelFuer(KalkVorlagePosten vp)
    {
        var wg = _db.Warengruppen.FirstOrDefault(w => w.Name == KalkWarengruppe);
        if (wg == null)
        {
            wg = new Warengruppe { Name = KalkWarengruppe };
            _db.Warengruppen.Add(wg);
            // Saved immediately so that the group's Id is set before the article lookup filters on
            // it.
            _db.SaveChanges();
        }
        // Reuses an article only on an exact match of group, description and unit, so any wording
        // change creates another article.
        var artikel = _db.Artikel.FirstOrDefault(x =>
            x.WarengruppeId == wg.Id && x.Bezeichnung == vp.Bezeichnung && x.Einheit == vp.Einheit);
        if (artikel == null)
        {
            var stamm = new StammdatenDienst(_db);
            artikel = stamm.NeuerArtikel();
            artikel.Bezeichnung = vp.Bezeichnung;
            artikel.Einheit = vp.Einheit;
            artikel.WarengruppeId = wg.Id;
            // The GK price is set by hand here, from the template's unit price or, for time units,
            // the hourly rate. For example, "Min" at 75 gives 1.25; other units give 0.
            artikel.GkPreisManuell = true;
            artikel.PreisGeschaeftskunde = vp.Einzelpreis != 0 ? vp.Einzelpreis
                : vp.Einheit switch
                {
                    "Std" => _db.HoleEinstellungen().StandardStundensatz,
                    "Min" => Math.Round(_db.HoleEinstellungen().StandardStundensatz / 60, 2, MidpointRounding.AwayFromZero),
                    _ => 0
                };
            artikel.Beschreibung = vp.Hinweis;
            stamm.Speichern(artikel);
        }
        // Linking the template item means later calls to Neu with this template find the article
        // by Id and skip this search.
        vp.ArtikelId = artikel.Id;
        vp.Artikelnummer = artikel.Artikelnummer;
        _db.SaveChanges();
        return artikel;
    }

    /// <summary>Schreibt die verknüpften Artikel auf ihren aktuellen Einkaufspreis um.</summary>
    public void PreiseAusArtikeln(Kalkulation k)
    {
        var e = _db.HoleEinstellungen();
        // Scrap items are repriced first, then linked accepted items get cost, factor, description
        // and number from their article. Open or rejected items and items whose article is gone
        // are left as they are.
        RestmetallNachrechnen(k, e);
        foreach (var p in k.Posten.Where(p => p.Status == PostenStatus.Ja && p.ArtikelId != null))
        {
            var a = _db.Artikel.Find(p.ArtikelId);
            if (a == null) continue;
            p.Einzelpreis = Kosten(a, e);
            p.GkFaktor = GkFaktor(a, e);
            p.Bezeichnung = a.Bezeichnung;
            p.Artikelnummer = a.Artikelnummer;
        }
    }

    // ---------------------------------------------------------------------
    // Vorlagen
    // ---------------------------------------------------------------------

    public KalkVorlage AlsVorlageSpeichern(Kalkulation k, string name)
    {
        name = name.Trim();
        if (name == "") throw new InvalidOperationException("Bitte einen Namen für die Checkliste eingeben.");
        var vorlage = _db.KalkVorlagen.Include(x => x.Posten).FirstOrDefault(x => x.Name == name);
        if (vorlage == null)
        {
            // A new template sorts after all existing ones; with none stored it gets 1.
            vorlage = new KalkVorlage { Name = name, Reihenfolge = (_db.KalkVorlagen.Max(x => (int?)x.Reihenfolge) ?? 0) + 1 };
            _db.KalkVorlagen.Add(vorlage);
        }
        // Saving under an existing name replaces its whole item list rather than merging.
        vorlage.Posten.Clear();
        var nr = 1;
        // Restmetallposten gehören nicht in die Checkliste.
        foreach (var p in k.Posten.Where(p => p.Bezeichnung.Trim() != "" && !p.IstRestmetall).OrderBy(p => p.Nr))
        {
            // Counted units (hours, minutes, grams) are stored with quantity 0 so each new
            // calculation enters them afresh. Time units also drop their price, so ArtikelFuer
            // falls back to the hourly rate.
            var zaehlend = p.Einheit is "Std" or "Min" or "g" or "h";
            vorlage.Posten.Add(new KalkVorlagePosten
            {
                Nr = nr++, Gruppe = p.Gruppe, Bezeichnung = p.Bezeichnung,
                Menge = zaehlend ? 0 : p.Menge, Einheit = p.Einheit,
                Einzelpreis = p.Einheit is "Std" or "Min" ? 0 : p.Einzelpreis,
                Hinweis = p.Hinweis != "" ? p.Hinweis : p.Lieferant, ArtikelId = p.ArtikelId,
                Artikelnummer = p.Artikelnummer,
                Ausweis = p.Ausweis == AusweisVorschlag(p.Bezeichnung, p.Einheit) ? null : p.Ausweis
            });
        }
        _db.SaveChanges();
        return vorlage;
    }

    /// <summary>
    /// Templates come with their items, sorted by their stored order and then by name.
    /// </summary>
    public List<KalkVorlage> Vorlagen() => _db.KalkVorlagen.Include(v => v.Posten)
        .OrderBy(v => v.Reihenfolge).ThenBy(v => v.Name).ToList();

    // ---------------------------------------------------------------------
    // Liste und Speichern
    // ---------------------------------------------------------------------

    public List<Kalkulation> Liste(string? text)
    {
        // Mehrere Begriffe (per Leerzeichen getrennt) müssen alle im selben Kalkulationssatz vorkommen.
        var q = _db.Kalkulationen.Include(k => k.Kunde).Include(k => k.Posten).AsQueryable();
        // Each space-separated term adds another Where, so all terms must match, each in title,
        // template name, or the customer's last name or company.
        foreach (var begriff in (text ?? "").Split(' ', StringSplitOptions.RemoveEmptyEntries))
        {
            var b = $"%{begriff}%";
            q = q.Where(k => EF.Functions.Like(k.Titel, b) || EF.Functions.Like(k.Vorlage, b)
                             || (k.Kunde != null && (EF.Functions.Like(k.Kunde.Nachname, b)
                                                     || EF.Functions.Like(k.Kunde.Firma, b))));
        }
        // Only the 500 most recently changed calculations are returned.
        return q.OrderByDescending(k => k.GeaendertAm).Take(500).ToList();
    }
    public static List<string> Pruefen(Kalkulation k)
    {
        var meldungen = new List<string>();
        if (string.IsNullOrWhiteSpace(k.Titel)) meldungen.Add("Bitte einen Titel eintragen (z. B. „Trauringe Müller“).");
        if (k.Faktor <= 0) meldungen.Add("Der Kalkulationsfaktor muss größer als 0 sein.");
        // Negative prices are allowed only on scrap items, whose price is negative by
        // construction.
        if (k.Posten.Any(p => p.Menge < 0 || (p.Einzelpreis < 0 && !p.IstRestmetall)))
            meldungen.Add("Mengen und Preise dürfen nicht negativ sein.");
        return meldungen;
    }

    public void Speichern(Kalkulation k)
    {
        var fehler = Pruefen(k);
        if (fehler.Count > 0) throw new InvalidOperationException(string.Join(" ", fehler));
        // Items are renumbered by list position, closing gaps left by deletions or reordering.
        for (var i = 0; i < k.Posten.Count; i++) k.Posten[i].Nr = i + 1;
        k.GeaendertAm = DateTime.Now;
        // An Id of 0 marks an unsaved calculation that has to be added; others are already
        // tracked.
        if (k.Id == 0) _db.Kalkulationen.Add(k);
        _db.SaveChanges();
    }

    /// <summary>Löscht die Kalkulation; Belege, die sie nutzen, bleiben erhalten.</summary>
    public void Loeschen(Kalkulation k)
    {
        // An unsaved calculation has nothing stored, so there is nothing to remove.
        if (k.Id == 0) return;
        // Documents are unlinked before removal, so they stay stored without a reference.
        foreach (var beleg in _db.Belege.Where(b => b.KalkulationId == k.Id)) beleg.KalkulationId = null;
        _db.Kalkulationen.Remove(k);
        _db.SaveChanges();
    }

    /// <summary>Erstellt aus der Kalkulation ein Angebot.</summary>
    public Beleg AngebotErstellen(Kalkulation k) => BelegErstellen(k, Belegart.Angebot);

    /// <summary>Erstellt aus der Kalkulation ein Angebot oder eine Rechnung. Zurückgenommenes Restmetall
    /// erscheint als eigene Zeile mit Minusbetrag.</summary>
    public Beleg BelegErstellen(Kalkulation k, Belegart art)
    {
        if (art is not (Belegart.Angebot or Belegart.Rechnung))
            throw new InvalidOperationException("Nur Angebote oder Rechnungen.");
        // The calculation is saved first so the new document can carry its Id.
        if (k.Id == 0) Speichern(k);

        var db = new BelegDienst(_db);
        var kunde = k.KundeId is { } kid ? _db.Kunden.Find(kid) : null;
        var beleg = db.Neu(art, kunde);
        beleg.KalkulationId = k.Id;
        beleg.Betreff = k.Titel;
        // Rechnen also resets the scrap items' GK factor before prices are read.
        var ergebnis = Rechnen(k);
        var einst = _db.HoleEinstellungen();
        // Angebotsbetrag je nach Preisart und Kundentyp des Belegs.
        decimal angebot = beleg.Bruttopreise ? ergebnis.EndkundeBrutto
            : (beleg.Kundentyp == Kundentyp.Endkunde ? ergebnis.EndkundeNetto : ergebnis.Geschaeftskundenpreis);
        // Returned scrap with a negative amount becomes separate lines unless it is folded into
        // the visible amounts below.
        var ruecknahme = k.Posten.Where(p => p.IstRestmetall && p.Betrag < 0).OrderBy(p => p.Nr).ToList();
        var zeilen = k.Posten.Where(p => p.Status == PostenStatus.Ja && p.Betrag > 0 && !p.IstRestmetall).OrderBy(p => p.Nr)
            .Select(p => (Posten: p, Betrag: p.Betrag)).ToList();
        var rueckBetrag = ruecknahme.Sum(p => p.Betrag);
        // Deckt das Restmetall die übrigen Posten, wird es anteilig in die sichtbaren Beträge eingerechnet.
        if (zeilen.Sum(x => x.Betrag) + rueckBetrag <= 0)
        {
            zeilen = SichtbareBetraege(k);
            ruecknahme.Clear();
            rueckBetrag = 0;
        }
        var summe = zeilen.Sum(x => x.Betrag) + rueckBetrag;
        // Without items, cost or a positive sum there is nothing to break down, so the single-line
        // form below is used.
        var ausweisart = zeilen.Count > 0 && ergebnis.Selbstkosten > 0 && summe > 0 ? k.Ausweisart : default(Ausweisart);
        // Scales cost amounts to the offer price. For example, sum 200 and offer 300 give a factor
        // of 1.5, so a 120 item shows 180.
        var faktor = summe > 0 ? angebot / summe : 1m;

        // Return lines get a negated quantity and a negated, scaled unit price: negative grams at
        // a positive price per gram.
        var ruecknahmePositionen = ruecknahme.Select(p => new Belegposition
        {
            Typ = Positionstyp.Frei, Bezeichnung = p.Bezeichnung,
            Menge = -p.Menge, Einheit = p.Einheit,
            Einzelpreis = Math.Round(-p.Einzelpreis * faktor, 2, MidpointRounding.AwayFromZero),
            MwStSatz = k.MwStSatz
        }).ToList();
        // Total of the return lines, used by the single-line form so that item plus returns add up
        // to the offer.
        var rest = ruecknahmePositionen.Sum(p => p.Gesamt);

        if (ausweisart != default(Ausweisart))
        {
            beleg.Positionen.Add(new Belegposition
            {
                Typ = Positionstyp.Text, Bezeichnung = k.Titel,
                Beschreibung = k.Angebotstext, Menge = 0, Einheit = ""
            });
            if (ausweisart == Ausweisart.Einzeln)
            {
                // One line per item, linked to its article if it has one. When its amount was
                // adjusted by the scrap share, the unit price is that amount divided by quantity.
                foreach (var (p, betrag) in zeilen.Where(x => x.Betrag > 0))
                {
                    beleg.Positionen.Add(new Belegposition
                    {
                        Typ = p.ArtikelId != null ? Positionstyp.Artikel : Positionstyp.Frei,
                        ArtikelId = p.ArtikelId, Artikelnummer = p.Artikelnummer,
                        Bezeichnung = p.Bezeichnung, Menge = p.Menge, Einheit = p.Einheit,
                        Einzelpreis = Math.Round((betrag == p.Betrag ? p.Einzelpreis : betrag / p.Menge) * faktor, 2, MidpointRounding.AwayFromZero),
                        MwStSatz = k.MwStSatz
                    });
                }
            }
            else
            {
                // Ausweise immer in der Reihenfolge der Auswahlliste.
                var klassen = zeilen.GroupBy(x => x.Posten.Ausweis).Where(g => g.Sum(x => x.Betrag) > 0)
                    .OrderBy(g => AusweisRang(g.Key, einst));
                // One lump-sum line per category, named with custom names from the settings and
                // ordered by the selection list.
                foreach (var g in klassen)
                    beleg.Positionen.Add(new Belegposition
                    {
                        Typ = Positionstyp.Frei, Bezeichnung = AusweisText(g.Key, einst), Menge = 1,
                        Einheit = "pauschal", Einzelpreis = Math.Round(g.Sum(x => x.Betrag) * faktor, 2, MidpointRounding.AwayFromZero),
                        MwStSatz = k.MwStSatz
                    });
            }
            beleg.Positionen.AddRange(ruecknahmePositionen);
            // Die Rundungsdifferenz nimmt die letzte Zeile mit Menge 1 auf.
            var diff = angebot - beleg.Positionen.Sum(p => p.Gesamt);
            if (diff != 0)
            {
                var letzte = beleg.Positionen.LastOrDefault(p => p.Typ != Positionstyp.Text && p.Menge == 1);
                letzte?.Einzelpreis += diff;
            }
            // With no offer text, the lump-sum labour-and-material form leaves the header line's
            // description empty.
            if (k.Angebotstext.Trim() == "" && ausweisart == Ausweisart.LohnUndMaterial) beleg.Positionen[0].Beschreibung = "";
        }
        else
        {
            // The single line is raised by the returns so that it plus the return lines give the
            // offer amount.
            beleg.Positionen.Add(new Belegposition
            {
                Typ = k.ArtikelId != null ? Positionstyp.Artikel : Positionstyp.Frei,
                ArtikelId = k.ArtikelId, Bezeichnung = k.Titel, Beschreibung = k.Angebotstext,
                Menge = 1, Einheit = "Stk", Einzelpreis = angebot - rest, MwStSatz = k.MwStSatz
            });
            beleg.Positionen.AddRange(ruecknahmePositionen);
        }
        // Document lines are numbered in the order they were added: header, items or categories,
        // then returns.
        for (var i = 0; i < beleg.Positionen.Count; i++) beleg.Positionen[i].Nr = i + 1;
        db.Speichern(beleg);
        return beleg;
    }
    public Artikel AlsArtikelSpeichern(Kalkulation k)
    {
        // Saved first so the article link written below refers to a stored calculation.
        if (k.Id == 0) Speichern(k);
        var artikel = (k.ArtikelId is { } aid ? _db.Artikel.Find(aid) : null) ?? new StammdatenDienst(_db).NeuerArtikel();
        // A frozen price stops the transfer before anything on the article is changed.
        if (artikel.PreisEingefroren)
            throw new InvalidOperationException("Der Preis von „" + artikel.Bezeichnung
                + "“ ist eingefroren. Geben Sie ihn im Artikel frei, dann übernimmt der Artikel die Kalkulation.");
        artikel.Bezeichnung = k.Titel;
        // An existing description is kept; only an empty one takes the offer text.
        if (artikel.Beschreibung == "") artikel.Beschreibung = k.Angebotstext;
        PreiseUebernehmen(k, artikel);
        new StammdatenDienst(_db).Speichern(artikel);
        k.ArtikelId = artikel.Id;
        _db.SaveChanges();
        return artikel;
    }

    /// <summary>Schreibt Einkaufspreis (= Selbstkosten der Kalkulation), GK-Preis und MwSt-Satz aus der
    /// Kalkulation auf den Artikel. Der Kalkulationsfaktor wird nur gemerkt, wenn er von der Vorgabe abweicht.</summary>
    public void PreiseUebernehmen(Kalkulation k, Artikel artikel)
    {
        // Rechnen's cost becomes the purchase price and its GK price the manual GK price, so
        // Kosten and GkFaktor read these values back when the article is used in another
        // calculation.
        var e = Rechnen(k);
        artikel.Einkaufspreis = e.Selbstkosten;
        artikel.GkPreisManuell = true;
        artikel.PreisGeschaeftskunde = e.Geschaeftskundenpreis;
        artikel.MwStSatz = k.MwStSatz;
        // Only a stored article has an article-group navigation to load; a new one (Id 0) is
        // skipped.
        if (artikel.Id != 0) _db.Entry(artikel).Reference(a => a.Warengruppe).Load();
        // A factor equal to the default is stored as null, so the article keeps following the
        // default.
        artikel.Kalkulationsfaktor = k.Faktor != PreisRechner.VorgabeFaktor(artikel, _db.HoleEinstellungen())
            ? k.Faktor : (decimal?)null;
    }

    /// <summary>Rechnet die Kalkulationen nach, die einen der angegebenen Artikel verwenden (ohne Angabe alle),
    /// samt Restmetall zum Tageskurs, und überträgt die Preise auf die verknüpften Artikel. Geänderte Artikel
    /// lösen eine weitere Runde aus. Gibt die Zahl der geänderten Kalkulationen zurück.</summary>
    public int StuecklistenNachrechnen(IReadOnlySet<int>? artikelIds)
    {
        // Only calculations with article links or scrap items can be affected by price or rate
        // changes.
        var geladen = _db.Kalkulationen.Include(k => k.Posten)
            .Where(k => k.Posten.Any(p => p.ArtikelId != null || p.RestMetall != ""))
            .ToList();
        if (geladen.Count == 0) return 0;
        var e = _db.HoleEinstellungen();
        var ergebnis = new HashSet<int>();
        var ausloeser = artikelIds;
        // Höchstens zehn Runden, damit ein Zyklus nicht endlos läuft.
        for (var runde = 0; runde < 10; runde++)
        {
            var neue = new HashSet<int>();
            foreach (var k in geladen)
            {
                // Scrap is repriced in the first round only, since rates do not change between
                // rounds. A calculation whose scrap changed is processed even if none of its
                // articles triggered.
                var geaendert = runde == 0 && RestmetallNachrechnen(k, e);
                // With no given Ids, everything runs in round 0; later rounds only visit
                // calculations using an article changed in the round before.
                if (!geaendert && ausloeser is not null && !k.Posten.Any(p => p.ArtikelId is int aid && ausloeser.Contains(aid))) continue;
                foreach (var p in k.Posten.Where(p => p.ArtikelId != null))
                {
                    if (_db.Artikel.Find(p.ArtikelId) is not { } artikel) continue;
                    var kosten = Kosten(artikel, e);
                    var faktor = GkFaktor(artikel, e);
                    if (p.Einzelpreis != kosten || p.GkFaktor != faktor)
                    {
                        p.Einzelpreis = kosten;
                        p.GkFaktor = faktor;
                        geaendert = true;
                    }
                }
                // A calculation that feeds an unfrozen article pushes its prices there. A real
                // change adds that article as a trigger for the next round, e.g. article A changes
                // kit K1, K1 updates article B, then B's kits update in round 1.
                if (k.ArtikelId is { } aid2 && _db.Artikel.Find(aid2) is { } a && !a.PreisEingefroren)
                {
                    var vorher = a.Einkaufspreis;
                    var vorhergk = a.PreisGeschaeftskunde;
                    PreiseUebernehmen(k, a);
                    if (a.Einkaufspreis != vorher || a.PreisGeschaeftskunde != vorhergk)
                    {
                        a.GeaendertAm = DateTime.Now;
                        neue.Add(a.Id);
                    }
                }
                if (geaendert)
                {
                    k.GeaendertAm = DateTime.Now;
                    ergebnis.Add(k.Id);
                }
            }
            // Each round is saved before the next one reads the updated articles.
            _db.SaveChanges();
            // Geänderte Artikel lösen die Kalkulationen aus, die sie verwenden.
            if (neue.Count == 0) break;
            ausloeser = neue;
        }
        // Counts distinct calculations, so one changed in several rounds counts once.
        return ergebnis.Count;
    }
}
