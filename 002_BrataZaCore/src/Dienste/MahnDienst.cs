using System.Globalization;
using BrataZa.Core.Daten;
using BrataZa.Core.Modelle;

namespace BrataZa.Core.Dienste;

/// <summary>
/// Mahnwesen in drei Stufen: Zahlungserinnerung, Mahnung, letzte Mahnung.
/// Gemahnt werden festgeschriebene Rechnungen ohne Zahlungseingang, nach Fälligkeit
/// und nach Ablauf der Frist der vorigen Stufe; jedes Schreiben wird ein Brief.
/// </summary>
public class MahnDienst
{
    private static readonly CultureInfo De = CultureInfo.GetCultureInfo("de-DE");
    private readonly BrataZaDb _db;

    public MahnDienst(BrataZaDb db)
    {
        _db = db;
    }

    /// <summary>
    /// Stages outside 1 to 3 give an empty name; Erstellen only passes 1 to 3, since it reads
    /// name[0].
    /// </summary>
    public static string StufeName(int stufe) => stufe switch
    {
        1 => "Zahlungserinnerung",
        2 => "Mahnung",
        3 => "letzte Mahnung",
        _ => "",
    };

    /// <summary>Offene Rechnungen, älteste Fälligkeit zuerst; Lastschrift-Rechnungen nur auf Wunsch.</summary>
    public List<OffenePosten> Offene(DateOnly heute, bool mitLastschrift)
    {
        int frist = _db.HoleEinstellungen().MahnFristTage;
        // Bar und EC-Karte sind an der Kasse bezahlt.
        var belege = _db.Belege
            .Where(b => b.Art == Belegart.Rechnung && b.Status == Belegstatus.Festgeschrieben && b.BezahltAm == null
                     && b.Zahlungsart != Zahlungsart.Bar && b.Zahlungsart != Zahlungsart.EcKarte
                     && (mitLastschrift || b.Zahlungsart != Zahlungsart.Lastschrift))
            .ToList();
        // Oldest due date first; equal due dates are ordered by number so the list order is
        // stable.
        return belege.OrderBy(b => b.Faellig).ThenBy(b => b.Nummer).Select(b =>
        {
            // Die nächste Stufe geht am Tag nach der Fälligkeit bzw. nach dem Fristende der letzten Mahnung.
            DateOnly? ab = b.Mahnstufe >= 3 ? null
                : b.Mahnstufe == 0 || b.LetzteMahnungAm is null ? b.Faellig.AddDays(1)
                : b.LetzteMahnungAm.Value.AddDays(frist + 1);
            // TageUeberfaellig is negative before the due date and 0 on it. At stage 3 NaechsteAb
            // is null, so no next stage counts as possible. Example: last dunning on 1 March with
            // a 14-day deadline allows the next stage from 16 March.
            return new OffenePosten(b, heute.DayNumber - b.Faellig.DayNumber, ab is { } a && heute >= a, ab);
        }).ToList();
    }

    /// <summary>Rechnungen, für die jetzt die nächste Mahnstufe möglich ist (ohne Lastschriften).</summary>
    public int AnzahlMahnbar(DateOnly heute) => Offene(heute, false).Count(o => o.NaechsteStufeMoeglich);

    public List<Beleg> ZuletztBezahlt(int anzahl) => _db.Belege
        .Where(b => b.Art == Belegart.Rechnung && b.BezahltAm != null)
        .OrderByDescending(b => b.BezahltAm).ThenByDescending(b => b.GeaendertAm)
        .Take(anzahl).ToList();

    /// <summary>
    /// Unknown ids are skipped; all changes are written with a single SaveChanges.
    /// </summary>
    public void Bezahlt(IEnumerable<int> belegIds, DateOnly am)
    {
        foreach (int id in belegIds)
            if (_db.Belege.Find(id) is { } b)
            {
                b.BezahltAm = am;
                b.GeaendertAm = DateTime.Now;
            }
        _db.SaveChanges();
    }

    public void WiederOffen(int belegId)
    {
        if (_db.Belege.Find(belegId) is not { } b) return;
        b.BezahltAm = null;
        b.GeaendertAm = DateTime.Now;
        _db.SaveChanges();
    }

    /// <summary>
    /// Schreibt die nächste Stufe (nach der letzten Mahnung wieder eine letzte Mahnung) als Brief
    /// und vermerkt sie an der Rechnung.
    /// </summary>
    public Brief Erstellen(int belegId, DateOnly heute)
    {
        var b = _db.Belege.Find(belegId)
                ?? throw new InvalidOperationException("Die Rechnung wurde nicht gefunden.");
        if (b.Art != Belegart.Rechnung || b.Status != Belegstatus.Festgeschrieben)
            throw new InvalidOperationException("Gemahnt werden nur festgeschriebene Rechnungen.");
        if (b.BezahltAm is not null)
            throw new InvalidOperationException($"Die Rechnung {b.Nummer} ist schon bezahlt.");

        var e = _db.HoleEinstellungen();
        // The stage is capped at 3, so dunning past the last stage writes another letzte Mahnung
        // with the third fee.
        int stufe = Math.Min(b.Mahnstufe + 1, 3);
        decimal gebuehr = stufe switch { 1 => e.MahnGebuehr1, 2 => e.MahnGebuehr2, _ => e.MahnGebuehr3 };
        // The payment deadline is counted from today, not from the due date.
        var frist = heute.AddDays(e.MahnFristTage);
        string name = StufeName(stufe);

        // The text is formatted with the German culture, so N2 prints e.g. 1.234,50 and dates use
        // dots.
        string text = string.Create(De,
            $"unsere Rechnung {b.Nummer} vom {b.Datum:dd.MM.yyyy} über {b.SummeBrutto:N2} € war am {b.Faellig:dd.MM.yyyy} fällig. Bis heute konnten wir keinen Zahlungseingang feststellen.");
        if (gebuehr > 0)
            text += string.Create(De,
                $"\n\nFür dieses Schreiben berechnen wir eine Gebühr von {gebuehr:N2} €, zusammen {b.SummeBrutto + gebuehr:N2} €.");
        text += string.Create(De, $"\n\nBitte überweisen Sie den Betrag bis zum {frist:dd.MM.yyyy}.");
        text += stufe == 3
            ? "\n\nDies ist unsere letzte Mahnung. Geht der Betrag nicht fristgerecht ein, geben wir die Forderung ohne weitere Ankündigung in das gerichtliche Mahnverfahren."
            : "\n\nSollten Sie inzwischen bezahlt haben, betrachten Sie dieses Schreiben bitte als gegenstandslos.";

        var brief = new Brief
        {
            Datum = heute,
            KundeId = b.KundeId,
            Kundennummer = b.Kundennummer,
            Kundenname = b.Kundenname,
            Anschrift = b.Anschrift,
            Kundentyp = b.Kundentyp,
            Briefanrede = b.Briefanrede,
            Duzen = b.Duzen,
            Betreff = $"{char.ToUpper(name[0])}{name[1..]} zur Rechnung {b.Nummer}",
            Text = Gruss.Du(text, b.Duzen),
            BelegId = b.Id,
            Mahnstufe = stufe,
        };
        // The letter and the stage update on the invoice are saved together in one SaveChanges.
        _db.Briefe.Add(brief);
        b.Mahnstufe = stufe;
        b.LetzteMahnungAm = heute;
        b.GeaendertAm = DateTime.Now;
        _db.SaveChanges();
        return brief;
    }
}
