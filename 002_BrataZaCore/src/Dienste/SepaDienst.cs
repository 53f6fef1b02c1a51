/*
 * Lists the invoices and installments that are due for direct debit and builds a pain.008 XML file
 * from the entries the user picks. Offene reads the stored run items so it can skip what was
 * already collected and pick FRST or RCUR per mandate. Erstellen computes the amount, the due date
 * and the missing data for each entry. DateiErstellen checks the company data and the selection,
 * groups the entries into payment blocks, and saves the run, its items and the invoice log entries
 * before it returns the bytes. The bank-day helpers push dates past weekends and fixed holidays,
 * and Text reduces free text to the SEPA character set.
 */
using System.Xml.Linq;
using Microsoft.EntityFrameworkCore;
using BrataZa.Core.Daten;
using BrataZa.Core.Modelle;

namespace BrataZa.Core.Dienste;

/// <summary>SEPA-Lastschrift erzeugen und Einzüge begleiten.</summary>
public class SepaDienst
{
    private readonly BrataZaDb _db;

    /// <summary>Raten, die innerhalb so vieler Tage fällig werden, erscheinen schon jetzt als offene Lastschrift.</summary>
    public const int RatenVorlaufTage = 14;

    public SepaDienst(BrataZaDb db)
    {
        _db = db;
    }

    /// <summary>Alle offenen Lastschriften: festgeschriebene Rechnungen mit Zahlungsart Lastschrift, die noch in keinem Lauf stehen; Raten bis <see cref="RatenVorlaufTage"/> Tage im Voraus.</summary>
    public List<Lastschrift> Offene(DateOnly? heute = null)
    {
        // Passing heute fixes the reference day. Without it, the system date is used for due dates
        // and for the installment lead window.
        var tag = heute ?? DateOnly.FromDateTime(DateTime.Today);
        // The settings are read once here and passed to every Erstellen call, which takes
        // LastschriftTage from them.
        var einstellungen = _db.HoleEinstellungen();
        // Beleg und Rate, die schon in einem Lauf stehen.
        var erledigt = _db.SepaLaufPosten.Select(p => new { p.BelegId, p.Rate }).AsEnumerable()
            .Select(p => (p.BelegId, p.Rate)).ToHashSet();
        // Holds every mandate reference that appears in any stored run item. MandatGenutzt also
        // adds to this set during the loop, so only the first entry per unused mandate gets FRST.
        // For example, a new mandate with two installments due yields FRST, then RCUR.
        var genutzteMandate = _db.SepaLaufPosten.Select(p => p.Mandatsreferenz).Distinct().ToHashSet();
        // Nur festgeschriebene Rechnungen mit Zahlungsart Lastschrift, die nicht aus einem Import stammen.
        var belege = _db.Belege.AsNoTracking()
            .Where(b => b.Art == Belegart.Rechnung
                     && b.Status == Belegstatus.Festgeschrieben
                     && b.Zahlungsart == Zahlungsart.Lastschrift
                     && b.ImportLaufId == null)
            .Include(b => b.Positionen)
            .OrderBy(b => b.Datum).ThenBy(b => b.Nummer)
            .ToList();
        // Loads all customers of the listed invoices in one query. An invoice whose customer is
        // missing ends up with k null and gets an error.
        var kunden = _db.Kunden.AsNoTracking().Where(k => belege.Select(b => b.KundeId).Contains(k.Id)).ToDictionary(k => k.Id);
        var ergebnis = new List<Lastschrift>();
        foreach (var b in belege)
        {
            // Invoices are visited in date and number order, so the oldest invoice of a new
            // mandate receives the FRST sequence.
            var k = b.KundeId is { } id ? kunden.GetValueOrDefault(id) : null;
            // Das erste Mal, dass ein Mandat eingezogen wird, ist FRST; jeder weitere Einzug ist RCUR.
            bool MandatGenutzt() => k is null || k.Mandatsreferenz == "" || !genutzteMandate.Add(k.Mandatsreferenz!);
            // An invoice without installments is tracked as rate 0, which matches the Rate stored
            // in its run item.
            if (b.RatenAnzahl == 0)
            {
                // MandatGenutzt runs only when an entry is actually added, so skipped entries
                // never mark a mandate as used.
                if (!erledigt.Contains((b.Id, 0)))
                    ergebnis.Add(Erstellen(b, k, einstellungen, tag, MandatGenutzt()));
            }
            else foreach (var r in RatenDienst.Plan(b).Where(r => r.Faellig <= tag.AddDays(RatenVorlaufTage) && !erledigt.Contains((b.Id, r.Nr))))
            {
                // Erstellen builds the entry for the whole invoice. The installment amount, due
                // date and number then replace those values through with, while the error list and
                // the sequence are kept.
                var l = Erstellen(b, k, einstellungen, tag, MandatGenutzt());
                // An installment that is already overdue, or due today, is moved to tomorrow and
                // then to the next bank day. For example, if today is Friday and the rate fell due
                // last Monday, Saturday becomes the following Monday.
                var faellig = Bankarbeitstag(r.Faellig < tag.AddDays(1) ? tag.AddDays(1) : r.Faellig);
                ergebnis.Add(l with { Betrag = r.Betrag, Faelligkeit = faellig, Rate = r.Nr });
            }
        }
        // The final order follows due date, then invoice number. This is independent of the order
        // in which FRST was handed out.
        return ergebnis.OrderBy(l => l.Faelligkeit).ThenBy(l => l.Beleg.Nummer).ToList();
    }

    /// <summary>Baut die Lastschrift zu einem Beleg und sammelt, was an Kunde und Betrag für den Einzug fehlt.</summary>
    private static Lastschrift Erstellen(Beleg b, Kunde? k, Einstellungen e, DateOnly heute, bool mandatGenutzt)
    {
        var fehler = new List<string>();
        // Without a customer there is nothing else to check, so only this error is recorded.
        if (k is null) fehler.Add("Die Rechnung hat keinen Kunden.");
        else
        {
            // An empty IBAN is reported even if the validator accepted it.
            if (!IbanPruefer.IstGueltig(k.Iban) || k.Iban == "") fehler.Add("Beim Kunden fehlt eine gültige IBAN.");
            if (string.IsNullOrWhiteSpace(k.Mandatsreferenz)) fehler.Add("Beim Kunden fehlt die Mandatsreferenz.");
            if (k.Mandatsdatum is null) fehler.Add("Beim Kunden fehlt das Datum des Mandats.");
        }
        var betrag = Einzugsbetrag(b);
        // Zero or negative amounts, such as a 100 % Skonto, are reported as errors.
        if (betrag <= 0) fehler.Add("Der Betrag ist nicht größer als 0.");
        // mandatGenutzt is also true when there is no customer or the mandate reference is empty,
        // so such entries get RCUR while carrying errors.
        return new Lastschrift(b, k, betrag, Faelligkeit(b, e, heute), mandatGenutzt ? "RCUR" : "FRST", fehler);
    }

    /// <summary>Brutto abzüglich Skonto, kaufmännisch auf Cent gerundet.</summary>
    public static decimal Einzugsbetrag(Beleg b)
    {
        var brutto = BelegDienst.Berechnen(b).Brutto;
        // Skonto is a percentage. A missing, zero or negative value leaves the gross amount as it
        // is.
        if (b.Skonto is not { } s || s <= 0) return brutto;
        // For example, a gross amount of 119.00 with 2 % Skonto gives 119.00 × 0.98 = 116.62.
        // Exact half cents are rounded away from zero.
        return Math.Round(brutto * (1 - s / 100), 2, MidpointRounding.AwayFromZero);
    }

    /// <summary>Fälligkeit: Rechnungsdatum + Lastschrifttage, auf den nächsten Bankarbeitstag. Der früheste zulässige Tag ist morgen.</summary>
    public static DateOnly Faelligkeit(Beleg b, Einstellungen e, DateOnly heute)
    {
        // The target date is the invoice date plus the configured number of debit days.
        var f = b.Datum.AddDays(e.LastschriftTage);
        // The earliest allowed date is the bank day after today. If today is Friday, this is
        // Monday.
        var frueh = Bankarbeitstag(heute.AddDays(1));
        // The later of the two dates is taken and then moved onto a bank day, in case the target
        // date itself falls on a weekend or holiday.
        return Bankarbeitstag(f < frueh ? frueh : f);
    }

    /// <summary>Nächster Bankarbeitstag nach dem TARGET2-Kalender: ohne Wochenenden, Neujahr, Karfreitag, Ostermontag, 1. Mai und die Weihnachtstage.</summary>
    public static DateOnly Bankarbeitstag(DateOnly d)
    {
        while (!IstBankarbeitstag(d)) d = d.AddDays(1);
        return d;
    }

    public static bool IstBankarbeitstag(DateOnly d)
    {
        // Saturday and Sunday are never bank days.
        if (d.DayOfWeek is DayOfWeek.Saturday or DayOfWeek.Sunday) return false;
        // These are the fixed-date closing days: New Year, 1 May and both Christmas days.
        if ((d.Month, d.Day) is (1, 1) or (5, 1) or (12, 25) or (12, 26)) return false;
        // Easter is recomputed for the year of d on every call.
        var o = Ostersonntag(d.Year);
        // Good Friday is two days before Easter Sunday, and Easter Monday is one day after it.
        return d != o.AddDays(-2) && d != o.AddDays(1);
    }

    /// <summary>Ostersonntag nach der gregorianischen Zählung.</summary>
    private static DateOnly Ostersonntag(int jahr)
    {
        // This is the anonymous Gregorian Easter algorithm. a is the year's place in the 19-year
        // lunar cycle, and b and c are the century and the year within it.
        int a = jahr % 19;
        int b = jahr / 100;
        int c = jahr % 100;
        int d = b / 4;
        int f = b % 4;
        int g = (b + 8) / 25;
        int h = (b - g + 1) / 3;
        // i counts the days from the spring equinox to the paschal full moon, corrected for the
        // century leap rules in d and h.
        int i = (19 * a + b - d - h + 15) % 30;
        int j = c / 4;
        int k = c % 4;
        // l is the number of days from that full moon to the following Sunday.
        int l = (32 + 2 * f + 2 * j - i - k) % 7;
        int m = (a + 11 * i + 22 * l) / 451;
        // o is the month (3 or 4) and p the day of the month, both derived from the same day
        // count.
        int o = (i + l - 7 * m + 114) / 31;
        int p = ((i + l - 7 * m + 114) % 31) + 1;
        return new DateOnly(jahr, o, p);
    }

    /// <summary>Fehler in den Firmendaten, an denen eine SEPA-Datei scheitern würde.</summary>
    public static List<string> FirmaPruefen(Firma f)
    {
        var fehler = new List<string>();
        if (string.IsNullOrWhiteSpace(f.Name)) fehler.Add("In den Einstellungen fehlt Ihr Firmenname.");
        if (!IbanPruefer.IstGueltig(f.Iban) || f.Iban == "") fehler.Add("In den Einstellungen fehlt Ihre IBAN.");
        // The validator result and the empty check mirror the customer checks in Erstellen.
        if (string.IsNullOrWhiteSpace(f.GlaeubigerId)) fehler.Add("In den Einstellungen fehlt Ihre Gläubiger-Identifikationsnummer (bekommen Sie kostenlos bei der Bundesbank).");
        return fehler;
    }

    /// <summary>Erstellt aus den ausgewählten Lastschriften eine SEPA-Datei. Lauf und Belegprotokolle werden zusammen gespeichert.</summary>
    /// <remarks>
    /// Genau diese Auswahl bekommt der Nutzer angezeigt und genau sie wird erstellt — die Datei darf nichts anderes meinen als die Liste,
    /// die er bestätigt hat.
    /// </remarks>
    public (byte[] Datei, SepaLauf Lauf) DateiErstellen(IReadOnlyList<Lastschrift> auswahl, string dateiname, DateTime? jetzt = null)
    {
        var f = _db.HoleFirma();
        var fehler = FirmaPruefen(f);
        // Each entry that is not ready adds one line, made of its label and all of its error
        // texts.
        fehler.AddRange(auswahl.Where(l => !l.Bereit).Select(l => $"{l.Bezeichnung}: {string.Join(" ", l.Fehler)}"));
        if (auswahl.Count == 0) fehler.Add("Es ist keine Rechnung ausgewählt.");
        // All problems are collected first and thrown together. Nothing is written to the database
        // when any check fails.
        if (fehler.Count > 0) throw new InvalidOperationException(string.Join("\n", fehler));

        // A true value for single booking sets BtchBookg to false, so the bank books each debit
        // separately rather than as one sum.
        var einzelbuchung = _db.HoleEinstellungen().LastschriftEinzelbuchung;
        // One timestamp is used for the message id, the creation time, the run and every log
        // entry.
        var jetztX = jetzt ?? DateTime.Now;
        var nachricht = $"WEKO{jetztX:yyyyMMddHHmmssfff}";
        // Je Lastschriftart, Sequenz und Fälligkeitsdatum eine eigene Zahlungs-Information.
        var gruppen = auswahl
            .GroupBy(l => (Lokal: l.Firmenlastschrift ? "B2B" : "CORE", l.Sequenz, l.Faelligkeit))
            .OrderBy(g => g.Key.Faelligkeit).ThenBy(g => g.Key.Lokal).ThenBy(g => g.Key.Sequenz)
            .ToList();

        // The group header counts and sums the whole selection. Each payment block repeats this
        // for its own group.
        var dokument = new XElement(Ns + "CstmrDrctDbtInitn",
            new XElement(Ns + "GrpHdr",
                new XElement(Ns + "MsgId", nachricht),
                new XElement(Ns + "CreDtTm", jetztX.ToString("yyyy-MM-ddTHH:mm:ss", System.Globalization.CultureInfo.InvariantCulture)),
                new XElement(Ns + "NbOfTxs", auswahl.Count),
                new XElement(Ns + "CtrlSum", Betrag(auswahl.Sum(l => l.Betrag))),
                new XElement(Ns + "InitgPty", new XElement(Ns + "Nm", Text(f.Name, 70))))
        );
        // nr numbers the payment blocks in group order, giving ids such as the message id followed
        // by -1, -2 and so on.
        int nr = 0;
        foreach (var g in gruppen)
        {
            nr++;
            // The creditor data is the same in every block. The null-forgiving operator on
            // GlaeubigerId relies on FirmaPruefen having rejected a blank value.
            var info = new XElement(Ns + "PmtInf",
                new XElement(Ns + "PmtInfId", $"{nachricht}-{nr}"),
                new XElement(Ns + "PmtMtd", "DD"),
                new XElement(Ns + "BtchBookg", einzelbuchung ? "false" : "true"),
                new XElement(Ns + "NbOfTxs", g.Count()),
                new XElement(Ns + "CtrlSum", Betrag(g.Sum(l => l.Betrag))),
                new XElement(Ns + "PmtTpInf",
                    new XElement(Ns + "SvcLvl", new XElement(Ns + "Cd", "SEPA")),
                    new XElement(Ns + "LclInstrm", new XElement(Ns + "Cd", g.Key.Lokal)),
                    new XElement(Ns + "SeqTp", g.Key.Sequenz)),
                new XElement(Ns + "ReqdColltnDt", g.Key.Faelligkeit.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture)),
                new XElement(Ns + "Cdtr", new XElement(Ns + "Nm", Text(f.Name, 70))),
                new XElement(Ns + "CdtrAcct", new XElement(Ns + "Id", new XElement(Ns + "IBAN", IbanPruefer.Normalisieren(f.Iban)))),
                Agent("CdtrAgt", f.Bic),
                new XElement(Ns + "ChrgBr", "SLEV"),
                new XElement(Ns + "CdtrSchmeId", new XElement(Ns + "Id",
                    new XElement(Ns + "PrvtId", new XElement(Ns + "Othr",
                        new XElement(Ns + "Id", f.GlaeubigerId!.Replace(" ", "").ToUpperInvariant()),
                        new XElement(Ns + "SchmeNm", new XElement(Ns + "Prtry", "SEPA")))))));
            // The EndToEndId is the invoice number, with -R and the rate number for installments,
            // cut to 35 characters.
            foreach (var l in g)
            {
                var k = l.Kunde!;
                info.Add(new XElement(Ns + "DrctDbtTxInf",
                    new XElement(Ns + "PmtId", new XElement(Ns + "EndToEndId", Text(l.Rate == 0 ? l.Beleg.Nummer : $"{l.Beleg.Nummer}-R{l.Rate}", 35))),
                    new XElement(Ns + "InstdAmt", new XAttribute("Ccy", "EUR"), Betrag(l.Betrag)),
                    new XElement(Ns + "DrctDbtTx", new XElement(Ns + "MndtRltdInf",
                        new XElement(Ns + "MndtId", Text(k.Mandatsreferenz!, 35)),
                        new XElement(Ns + "DtOfSgntr", k.Mandatsdatum!.Value.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture)))),
                    Agent("DbtrAgt", k.Bic),
                    new XElement(Ns + "Dbtr", new XElement(Ns + "Nm", Text(k.Kontoinhaber != "" ? k.Kontoinhaber : k.Anzeigename, 70))),
                    new XElement(Ns + "DbtrAcct", new XElement(Ns + "Id", new XElement(Ns + "IBAN", IbanPruefer.Normalisieren(k.Iban!)))),
                    new XElement(Ns + "RmtInf", new XElement(Ns + "Ustrd",
                        Text(l.Rate == 0
                            ? $"Rechnung {l.Beleg.Nummer} vom {l.Beleg.Datum:dd.MM.yyyy}"
                            : $"Rate {l.Rate} von {l.Beleg.RatenAnzahl} zu Rechnung {l.Beleg.Nummer} vom {l.Beleg.Datum:dd.MM.yyyy}", 140)))));
            }
            dokument.Add(info);
        }
        // The namespace from Ns is applied to every element, including the Document root.
        var xml = new XDocument(new XDeclaration("1.0", "UTF-8", null), new XElement(Ns + "Document", dokument));

        // The stored items become the collected set and the used-mandate set the next time Offene
        // runs.
        var lauf = new SepaLauf
        {
            Zeitpunkt = jetztX,
            NachrichtId = nachricht,
            Dateiname = dateiname,
            Anzahl = auswahl.Count,
            Summe = auswahl.Sum(l => l.Betrag),
            Posten = auswahl.Select(l => new SepaLaufPosten
            {
                BelegId = l.Beleg.Id, Rate = l.Rate, KundeId = l.Kunde?.Id,
                Mandatsreferenz = l.Kunde!.Mandatsreferenz!,
                Sequenz = l.Sequenz, Faelligkeit = l.Faelligkeit, Betrag = l.Betrag,
            }).ToList(),
        };
        // The run and the log entries are added first and then committed together by the single
        // SaveChanges below.
        _db.SepaLaeufe.Add(lauf);
        foreach (var l in auswahl)
            _db.Belegprotokolle.Add(new Belegprotokoll
            {
                BelegId = l.Beleg.Id, Zeitpunkt = jetztX,
                Text = $"Lastschrift{(l.Rate > 0 ? $" Rate {l.Rate}/{l.Beleg.RatenAnzahl}" : "")} über {l.Betrag:N2} € zum {l.Faelligkeit:dd.MM.yyyy} in Datei {dateiname}",
            });
        _db.SaveChanges();

        // The XML is serialized only after the save succeeds, so a failed save returns no file.
        using var ms = new MemoryStream();
        // The writer uses UTF-8 without a byte order mark and indents the output.
        using (var w = System.Xml.XmlWriter.Create(ms, new System.Xml.XmlWriterSettings { Encoding = new System.Text.UTF8Encoding(false), Indent = true }))
            xml.Save(w);
        return (ms.ToArray(), lauf);
    }

    /// <summary>Löscht einen Lauf; an jedem Beleg seiner Posten bleibt ein Protokolleintrag über die Rücknahme.</summary>
    public void LaufZuruecknehmen(SepaLauf lauf)
    {
        // The items are loaded before the run is removed, so each invoice still gets its log
        // entry.
        foreach (var p in _db.SepaLaufPosten.Where(p => p.SepaLaufId == lauf.Id).ToList())
            _db.Belegprotokolle.Add(new Belegprotokoll { BelegId = p.BelegId, Text = "Lastschriftdatei " + lauf.Dateiname + " zurückgenommen" });
        _db.SepaLaeufe.Remove(lauf);
        _db.SaveChanges();
    }

    /// <summary>
    /// Runs are listed newest first, ordered by id.
    /// </summary>
    public List<SepaLauf> Laeufe() => _db.SepaLaeufe.OrderByDescending(l => l.Id).ToList();

    /// <summary>
    /// This is the ISO 20022 namespace for pain.008 version 001.08, used for every element of the
    /// file.
    /// </summary>
    private static readonly XNamespace Ns = "urn:iso:std:iso:20022:tech:xsd:pain.008.001.08";

    /// <summary>
    /// When the BIC is blank, the placeholder NOTPROVIDED is written. Otherwise spaces are removed
    /// and the BIC is upper-cased.
    /// </summary>
    private static XElement Agent(string name, string? bic) => new(Ns + name,
        new XElement(Ns + "FinInstnId", string.IsNullOrWhiteSpace(bic)
            ? new XElement(Ns + "Othr", new XElement(Ns + "Id", "NOTPROVIDED"))
            : new XElement(Ns + "BICFI", bic.Replace(" ", "").ToUpperInvariant())));

    /// <summary>
    /// Amounts always have two decimals and no group separator, for example 1234.5 becomes 1234.50.
    /// </summary>
    private static string Betrag(decimal d) => d.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>SEPA-Zeichensatz: lateinische Buchstaben, Ziffern und / - ? : ( ) . , ' + Leerzeichen. Umlaute und ß werden umschrieben, &amp; wird +, der Rest entakzentuiert; gekürzt auf <paramref name="max"/> Zeichen.</summary>
    public static string Text(string s, int max)
    {
        var sb = new System.Text.StringBuilder();
        // For example, "Müller & Söhne" becomes "Mueller + Soehne". Leading and trailing
        // whitespace is removed first.
        foreach (char c in s.Trim())
            sb.Append(c switch
            {
                'ä' => "ae", 'ö' => "oe", 'ü' => "ue",
                'Ä' => "Ae", 'Ö' => "Oe", 'Ü' => "Ue",
                'ß' => "ss", '&' => "+", '\t' or '\n' or '\r' => " ",
                _ when c is >= 'a' and <= 'z' or >= 'A' and <= 'Z' or >= '0' and <= '9'
                    || "/-?:().,'+ ".Contains(c) => c.ToString(),
                _ => Entakzentuieren(c),
            });
        var t = sb.ToString();
        // The cut happens after transliteration, so a two-letter replacement such as ae counts
        // twice toward max.
        return t.Length <= max ? t : t[..max];
    }

    /// <summary>é → e; Zeichen ohne passende Zerlegung (ł, ø, æ ...) werden zum Leerzeichen.</summary>
    private static string Entakzentuieren(char c)
    {
        // Decomposition splits é into e plus a combining accent. Only the ASCII letter or digit
        // part is kept.
        var ergebnis = c.ToString().Normalize(System.Text.NormalizationForm.FormD)
            .Where(x => x < 128 && char.IsLetterOrDigit(x)).ToArray();
        // Characters that leave nothing behind, such as ł or !, turn into a space.
        return ergebnis.Length == 0 ? " " : new string(ergebnis);
    }
}
