using ClosedXML.Excel;
using Microsoft.EntityFrameworkCore;
using System.ComponentModel;
using BrataZa.Core.Daten;
using BrataZa.Core.Modelle;

namespace BrataZa.Core.Dienste;

/// <summary>Eine Zeile der Inventurliste: ein Artikel mit seinem Bestand zum Stichtag.</summary>
public class InventurZeile : INotifyPropertyChanged
{
    /// <summary>Der Artikel. Auf dem Bildschirm kommen Name und Warengruppe aus ihm.</summary>
    public required Artikel Artikel { get; init; }

    /// <summary>Der Name der Warengruppe, leer, wenn der Artikel keiner angehört.</summary>
    public string Warengruppe => Artikel.Warengruppe?.Name ?? "";

    /// <summary>Der Bestand zum Stichtag. Nicht, wenn der Artikel keine Menge führt.</summary>
    public decimal? Bestand { get; init; }

    /// <summary>Der Einstandspreis aus dem Artikelstamm.
    /// Nicht, wenn nie einer hinterlegt wurde.</summary>
    public decimal? Einstand { get; init; }

    /// <summary>Der Einkaufspreis heute, die Kosten des Artikels aus der Kalkulation.</summary>
    public decimal Einkauf { get; init; }

    /// <summary>Ob für den Artikel noch kein Einkaufspreis hinterlegt ist. Dann steht in
    /// <see cref="Einkauf"/> der Geschäftskundenpreis, und die
    /// Tabellenangabe wird mit einem Stern bezeichnet.</summary>
    public bool OhneEinkauf { get; init; }

    /// <summary>Der Verkaufspreis brutto für Endkunden.</summary>
    public decimal Verkauf { get; init; }

    /// <summary>Der Wert je Einheit: der Einstand, höchstens der Einkaufspreis heute.
    /// Ohne Einstand zählt der Einkaufspreis.</summary>
    public decimal Bewertung => Einstand is { } e && e < Einkauf ? e : Einkauf;

    /// <summary>Ob der Einkaufspreis heute unter dem Einstand liegt.</summary>
    public bool Abgewertet => Einstand is { } e && Einkauf < e;

    /// <summary>Der Einstand in Euro, ein Strich, wenn keiner hinterlegt ist.</summary>
    public string EinstandText => Einstand is { } e ? e.ToString("N2") + " €" : "–";

    /// <summary>Der Einkauf in Euro, mit dem Stern, wenn er der Geschäftskundenpreis ist.</summary>
    public string EinkaufText => Einkauf.ToString("N2") + " €" + (OhneEinkauf ? "*" : "");

    /// <summary>Die Bewertung in Euro, mit dem Pfeil, wenn sie die niedrigere ist.</summary>
    public string BewertungText => Bewertung.ToString("N2") + " €" + (Abgewertet ? " ↓" : "");

    private decimal? _gezaehlt;

    /// <summary>Was gezählt wurde. Leer, wenn der Artikel nicht gezählt wurde.</summary>
    public decimal? Gezaehlt
    {
        get => _gezaehlt;
        set { _gezaehlt = value; Melden(); }
    }

    /// <summary>Der Bestand, mit dem gerechnet wird.</summary>
    public decimal Menge => Gezaehlt ?? Bestand ?? 0m;

    /// <summary>Der Unterschied zum Bestand.</summary>
    public decimal? Differenz => Gezaehlt - (Bestand ?? 0m);

    /// <summary>Der Wert der Menge zur Bewertung.</summary>
    public decimal WertEinkauf => Math.Round(Menge * Bewertung, 2, MidpointRounding.AwayFromZero);

    /// <summary>Der Wert der Menge zum Verkaufspreis brutto.</summary>
    public decimal WertVerkauf => Math.Round(Menge * Verkauf, 2, MidpointRounding.AwayFromZero);

    /// <summary>Die Wertänderung der Zeile seit dem Einkauf: Menge mal die Abweichung des
    /// Einkaufspreises heute vom Einstand. Null ohne Einstand oder ohne Einkaufspreis.</summary>
    public decimal Wertaenderung => Einstand is { } e && !OhneEinkauf
        ? Math.Round(Menge * (Einkauf - e), 2, MidpointRounding.AwayFromZero)
        : 0m;

    /// <summary>Ob in dem Artikel der Zeile ein Edelmetall steckt.</summary>
    public bool MitEdelmetall => PreisRechner.HatEdelmetall(Artikel);

    /// <inheritdoc />
    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>
    /// Every value that depends on the count is signalled as well, so bound views refresh all of
    /// them together.
    /// </summary>
    private void Melden()
    {
        foreach (var name in new[] { nameof(Gezaehlt), nameof(Menge), nameof(Differenz),
            nameof(WertEinkauf), nameof(WertVerkauf) })
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }
    }
}

public class LagerDienst
{
    private readonly BrataZaDb db;

    public LagerDienst(BrataZaDb db) => this.db = db;

    /// <summary>Ob der Lagerbestand geführt wird.</summary>
    public bool Aktiv => db.HoleEinstellungen().LagerAktiv;

    private void Buchen(Artikel a, decimal menge, Lagerart art, DateOnly datum,
        int? belegId, string? text)
    {
        // A zero quantity changes nothing, so no posting is written for it. Stock stays null as
        // well, so the article keeps carrying no quantity.
        if (menge == 0m) return;
        // A null stock counts as zero, so the first posting starts stock tracking for the article.
        a.Bestand = (a.Bestand ?? 0m) + menge;
        db.Lagerbuchungen.Add(new Lagerbuchung
        {
            Artikel = a, Menge = menge, Art = art, Datum = datum,
            BelegId = belegId, Text = text,
        });
    }

    // -------------------- Bewegungen --------------------

    /// <summary>Bucht die Artikel einer Rechnung aus dem Lager aus, soweit sie einen
    /// Bestand führen.</summary>
    public void RechnungBuchen(Beleg b)
    {
        // Only invoices move stock, and only while stock keeping is switched on.
        if (!Aktiv || b.Art != Belegart.Rechnung) return;
        // Text-Zeilen auf der Rechnung führen keinen Artikel.
        foreach (var p in b.Positionen
            .Where(p => p.ArtikelId != null && p.Typ != Positionstyp.Text))
        {
            // Articles that carry no quantity (stock null) are not taken out of stock on
            // invoicing.
            if (db.Artikel.Find(p.ArtikelId) is not { } a || a.Bestand == null) continue;
            Buchen(a, -p.Menge, Lagerart.Verkauf, b.Datum, b.Id, "Rechnung " + b.Nummer);
        }
    }

    public void StornoBuchen(Beleg rechnung, Beleg storno)
    {
        // Zurück ist, was die Rechnung gebucht hat: die Mengen kommen aus den
        // Buchungen der Rechnung, nicht aufs Neue aus den Positionen.
        var zurück = db.Lagerbuchungen.Where(l => l.BelegId == rechnung.Id).AsEnumerable()
            .GroupBy(l => l.ArtikelId)
            .Select(g => (artikelId: g.Key, menge: g.Sum(l => l.Menge)))
            .ToList();
        foreach (var (artikelId, menge) in zurück)
        {
            if (db.Artikel.Find(artikelId) is not { } a) continue;
            Buchen(a, -menge, Lagerart.Storno, storno.Datum, storno.Id,
                "Storno " + storno.Nummer + " zu Rechnung " + rechnung.Nummer);
        }
    }

    /// <summary>Wareneingang aus einer offenen Bestellung: die Bestell-Menge wird
    /// eingebucht und der Einstandspreis neu mit dem bisherigen Bestand gewogen.</summary>
    public int WareneingangBuchen(Beleg bestellung, DateOnly datum)
    {
        if (bestellung.Art != Belegart.Bestellung)
            throw new InvalidOperationException("Wareneingang gibt es nur für Bestellungen.");
        // A goods receipt may be booked only once per order, otherwise the quantities would come
        // in twice.
        if (bestellung.WareneingangAm is not null)
            throw new InvalidOperationException(
                $"Der Wareneingang ist schon am {bestellung.WareneingangAm:dd.MM.yyyy} gebucht.");
        var angefasst = 0;
        // Text-Zeilen auf der Bestellung führen keinen Artikel.
        foreach (var p in bestellung.Positionen
            .Where(p => p.ArtikelId != null && p.Typ != Positionstyp.Text && p.Menge != 0))
        {
            if (db.Artikel.Find(p.ArtikelId) is not { } a) continue;

            // A negative stock counts as zero here, so it cannot pull the weighted cost in an odd
            // direction or divide by a value near zero.
            var bestand = Math.Max(a.Bestand ?? 0m, 0m);   // ins Negative rechnet der Wareneingang nicht
            // Weighted purchase cost over stock at or above zero: 10 units at 4.00 plus 5 received
            // at 5.50 gives (40 + 27.50) / 15 = 4.50. With no stock on hand or no earlier cost,
            // the order's unit price is taken over as it stands.
            a.Einstandspreis = bestand > 0 && a.Einstandspreis is { } einstand
                ? Math.Round((bestand * einstand + p.Menge * p.Einzelpreis) / (bestand + p.Menge),
                    2, MidpointRounding.AwayFromZero)
                : p.Einzelpreis;
            Buchen(a, p.Menge, Lagerart.Wareneingang, datum, bestellung.Id,
                "Wareneingang Bestellung " + bestellung.Nummer);
            angefasst++;
        }
        // The date stamp also blocks a second receipt for the same order. Only one SaveChanges
        // runs, so the postings, the costs and the stamp are written together.
        bestellung.WareneingangAm = DateTime.Now;
        db.SaveChanges();
        return angefasst;
    }

    // -------------------- Abfragen --------------------

    public List<Lagerbuchung> Bewegungen(int artikelId, int anzahl = 5) =>
        db.Lagerbuchungen.AsNoTracking().Where(l => l.ArtikelId == artikelId)
            .OrderByDescending(l => l.Datum).ThenByDescending(l => l.Id).Take(anzahl).ToList();

    /// <summary>Buchungen nach dem Stichtag je Artikel, für die Rückrechnung.</summary>
    private Dictionary<int, decimal> SpaetereBuchungen(DateOnly stichtag) =>
        db.Lagerbuchungen.AsNoTracking()
            .Where(l => l.Datum > stichtag)
            .ToList()
            .GroupBy(l => l.ArtikelId)
            .ToDictionary(g => g.Key, g => g.Sum(l => l.Menge));

    // -------------------- Inventur --------------------

    /// <summary>Der Bestand des Artikels zum Stichtag. Keine Menge führt, bleibt er leer.</summary>
    public decimal? BestandAm(Artikel a, DateOnly stichtag) =>
        a.Bestand is { } b
            ? b - db.Lagerbuchungen.AsNoTracking()
                .Where(l => l.ArtikelId == a.Id && l.Datum > stichtag)
                .AsEnumerable()
                .Sum(l => l.Menge)
            : null;

    /// <summary>Die Inventurliste zum Stichtag.</summary>
    public List<InventurZeile> Inventur(DateOnly stichtag, bool alleArtikel = false, int? warengruppeId = null)
    {
        var e = db.HoleEinstellungen();
        // Stock at the cut-off date is worked out backwards from today's stock: 20 in stock with
        // +5 and -2 booked after the cut-off gives 20 - 3 = 17. The later postings are loaded once
        // for all rows.
        var spaeter = SpaetereBuchungen(stichtag);

        var q = db.Artikel.Include(a => a.Warengruppe).Where(a => a.Aktiv);
        // Unless all articles are wanted, only those that carry a quantity are listed.
        if (!alleArtikel) q = q.Where(a => a.Bestand != null);
        if (warengruppeId is { } wg) q = q.Where(a => a.WarengruppeId == wg);

        return q.AsEnumerable()
            // Kalkulationsposten und Zeitleistungen gehören nicht in die Inventur.
            .Where(a => a.Warengruppe?.Name != "Kalkulationsposten"
                && a.Einheit is not ("Std" or "Min"))
            .OrderBy(a => a.Warengruppe?.Name ?? "\uffff")
            .ThenBy(a => a.Artikelnummer, StringComparer.CurrentCulture)
            .Select(a => Zeile(a, spaeter, e))
            .ToList();
    }

    /// <summary>Die Inventurzeile eines Artikels zum Stichtag.</summary>
    public InventurZeile Zeile(int artikelId, DateOnly stichtag) =>
        Zeile(db.Artikel.Include(x => x.Warengruppe).First(x => x.Id == artikelId),
            SpaetereBuchungen(stichtag), db.HoleEinstellungen());

    /// <summary>
    /// The purchase price today comes from the costing. Only a purchase price above zero counts as
    /// given, so zero or null sets the star marker.
    /// </summary>
    private static InventurZeile Zeile(Artikel a, Dictionary<int, decimal> spaeter, Einstellungen e) =>
        new()
        {
            Artikel = a,
            Bestand = a.Bestand == null
                ? (decimal?)null
                : a.Bestand.Value - spaeter.GetValueOrDefault(a.Id),
            Einstand = a.Einstandspreis,
            Einkauf = KalkulationDienst.Kosten(a, e),
            OhneEinkauf = !(a.Einkaufspreis is > 0m),
            Verkauf = PreisRechner.EndkundenpreisBrutto(a, e),
        };

    /// <summary>Übernimmt die gezählten Mengen als Inventurbuchungen zum Stichtag.
    /// Nicht gezählte Zeilen bleiben unverändert.</summary>
    public int InventurUebernehmen(IEnumerable<InventurZeile> zeilen, DateOnly stichtag)
    {
        var angefasst = 0;
        // Rows without a count are skipped, so a count of zero is not the same as no count.
        foreach (var z in zeilen.Where(z => z.Gezaehlt != null))
        {
            var a = db.Artikel.Find(z.Artikel.Id)!;
            // The difference is measured against the stock at the cut-off date, not today's stock,
            // because the count refers to that date. Later postings stay as they are, so today's
            // stock shifts by the same difference.
            var diff = z.Gezaehlt!.Value - BestandAm(a, stichtag).GetValueOrDefault();
            // Ohne Unterschied wird nur ein bisher nicht geführter Bestand auf null gesetzt
            // und mit einer Buchung ohne Menge vermerkt.
            if (diff == 0 && a.Bestand != null) continue;
            // An article that carried no stock and is counted at zero still has to start carrying
            // one. Buchen would skip a zero quantity, so stock is set directly and a posting with
            // no quantity records it.
            if (diff == 0)
            {
                // Stock is set directly here because Buchen returns at once when the quantity is
                // zero.
                a.Bestand = 0;
                db.Lagerbuchungen.Add(new Lagerbuchung
                {
                    Artikel = a, Art = Lagerart.Inventur, Datum = stichtag,
                    Text = $"Inventur zum {stichtag:dd.MM.yyyy}",
                });
            }
            else
            {
                Buchen(a, diff, Lagerart.Inventur, stichtag, null, $"Inventur zum {stichtag:dd.MM.yyyy}");
            }
            angefasst++;
        }
        // All count postings are saved together in one SaveChanges.
        db.SaveChanges();
        return angefasst;
    }

    /// <summary>Summen der zu übernehmenden Zeilen.</summary>
    public static (decimal menge, decimal wert, decimal verkaufswert) Summen(IEnumerable<InventurZeile> zeilen)
    {
        var liste = zeilen.ToList();
        return (liste.Sum(z => z.Menge), liste.Sum(z => z.WertEinkauf),
            liste.Sum(z => z.WertVerkauf));
    }

    /// <summary>Die Wertänderung aller Zeilen und davon die der Artikel mit Edelmetall.</summary>
    public static (decimal gesamt, decimal edelmetall) Wertaenderung(IEnumerable<InventurZeile> zeilen)
    {
        var liste = zeilen.ToList();
        return (liste.Sum(z => z.Wertaenderung),
            liste.Where(z => z.MitEdelmetall).Sum(z => z.Wertaenderung));
    }

    /// <summary>Der Satz unter der Tabelle zur Wertänderung, leer, wenn es sie nicht gibt.</summary>
    public static string Wertaenderungstext(IEnumerable<InventurZeile> zeilen)
    {
        // Positive amounts get a plus sign and are formatted in German no matter which culture is
        // current.
        string h(decimal x) => (x > 0m ? "+" : "") + x.ToString("N2",
            System.Globalization.CultureInfo.GetCultureInfo("de-DE")) + " €";
        var (gesamt, edelmetall) = Wertaenderung(zeilen);
        // When there is no change in value, no sentence is written under the table.
        if (gesamt == 0m && edelmetall == 0m) return "";
        return "Wertänderung seit dem Einkauf zu heutigen Einkaufspreisen: "
            + h(gesamt)
            + (edelmetall != 0m ? ", davon Artikel mit Edelmetall " + h(edelmetall) : "")
            + (gesamt > 0m
                ? ". Der Anstieg wird nicht bewertet (höchstens ursprünglicher Einkaufspreis)."
                : ". Der niedrigere Wert ist in der Bewertung schon berücksichtigt.");
    }

    /// <summary>Dateiname der Inventurliste, ohne Endung.</summary>
    public static string Dateiname(DateOnly stichtag) => $"Inventur {stichtag:yyyy-MM-dd}";

    /// <summary>Die Inventur als Arbeitsmappe: ein Blatt mit der Liste, die Werte als
    /// Formeln, darunter die Summen und der Satz zur Wertänderung.</summary>
    public static void ExcelSpeichern(string pfad, IReadOnlyList<InventurZeile> zeilen,
        DateOnly stichtag, string firma)
    {
        using var wb = new XLWorkbook();
        var ws = wb.AddWorksheet("Inventur");

        ws.Cell(1, 1).Value = $"Inventur zum {stichtag:dd.MM.yyyy}";
        ws.Cell(1, 1).Style.Font.Bold = true;
        ws.Cell(1, 1).Style.Font.FontSize = 14;
        ws.Cell(2, 1).Value = firma;

        string[] koepfe = { "Artikelnummer", "Bezeichnung", "Warengruppe", "Menge", "Einheit",
            "Ursprünglicher Einkauf", "Einkauf heute", "Bewertung je Einheit", "Wert Bewertung",
            "VK brutto je Einheit (inkl. MwSt.)", "Wert VK brutto", "Hinweis" };
        for (var i = 0; i < koepfe.Length; i++) ws.Cell(4, i + 1).Value = koepfe[i];
        ws.Row(4).Style.Font.Bold = true;

        var zeile = 5;
        foreach (var z in zeilen)
        {
            ws.Cell(zeile, 1).Value = z.Artikel.Artikelnummer;
            ws.Cell(zeile, 2).Value = z.Artikel.Bezeichnung;
            ws.Cell(zeile, 3).Value = z.Warengruppe;
            ws.Cell(zeile, 4).Value = z.Menge;
            ws.Cell(zeile, 5).Value = z.Artikel.Einheit;
            // With no cost stored, the cell stays empty rather than showing zero.
            if (z.Einstand is { } e) ws.Cell(zeile, 6).Value = e;
            ws.Cell(zeile, 7).Value = z.Einkauf;
            ws.Cell(zeile, 8).Value = z.Bewertung;
            // Values are written as formulas, so the workbook recalculates when a count is changed
            // there. The cells hold the quantity and unit value without rounding to cents.
            ws.Cell(zeile, 9).FormulaA1 = $"D{zeile}*H{zeile}";
            ws.Cell(zeile, 10).Value = z.Verkauf;
            ws.Cell(zeile, 11).FormulaA1 = $"D{zeile}*J{zeile}";
            var hinweise = new List<string>();
            if (z.Abgewertet) hinweise.Add("heute günstiger: niedrigerer Wert");
            if (z.OhneEinkauf) hinweise.Add("ohne Einkaufspreis: Geschäftskundenpreis");
            ws.Cell(zeile, 12).Value = string.Join(", ", hinweise);
            zeile++;
        }

        ws.Cell(zeile, 2).Value = "Summe";
        // The sums cover rows 5 through the last row. With no rows the range runs from D5 to D4.
        ws.Cell(zeile, 4).FormulaA1 = $"SUM(D5:D{zeile - 1})";
        ws.Cell(zeile, 9).FormulaA1 = $"SUM(I5:I{zeile - 1})";
        ws.Cell(zeile, 11).FormulaA1 = $"SUM(K5:K{zeile - 1})";
        ws.Row(zeile).Style.Font.Bold = true;

        var hinweistext = Wertaenderungstext(zeilen);
        if (hinweistext.Length != 0)
            ws.Cell(zeile + 2, 1).Value = hinweistext;

        ws.Range(5, 4, zeile, 4).Style.NumberFormat.Format = "#,##0.###";
        foreach (var spalte in new[] { 6, 7, 8, 9, 10, 11 })
            ws.Range(5, spalte, zeile, spalte).Style.NumberFormat.Format = "#,##0.00 €";

        ws.Columns().AdjustToContents();
        // The title, company and header rows stay visible while scrolling.
        ws.SheetView.FreezeRows(4);
        wb.SaveAs(pfad);
    }
}
