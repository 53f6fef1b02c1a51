/*
 * Builds the start page's dashboard. The constructor reads the company and settings from the
 * shared App.Db, may mark setup as finished, fills three counters and then calls one method per
 * card. Each card method sets its card's visibility and text from a service query for today's
 * date. Some card methods store the first matching record or month in a nullable field, so the
 * card's click handler opens exactly that item and does nothing while the field is null. The other
 * handlers either navigate through the HauptFenster passed in, open a modal dialog and redraw one
 * card, or reopen "Start" so that every card is rebuilt.
 */
using System;
using System.Linq;
using System.Windows.Controls;

namespace BrataZa.App.Seiten;

public partial class StartSeite : UserControl
{
    /// <summary>
    /// Main window used for all navigation from this page; it is set once in the constructor.
    /// </summary>
    readonly HauptFenster _fenster;
    /// <summary>
    /// Id of the first expired selection, set by AuswahlKarteZeigen and read by Auswahl_Click.
    /// </summary>
    int? _ersteAuswahl;
    /// <summary>
    /// Customer of the first expiring document, set by DokumentKarteZeigen and read by
    /// Dokument_Click.
    /// </summary>
    int? _dokumentKunde;
    /// <summary>
    /// Start of the due tax-advisor package month, set by PaketKarteZeigen and passed to
    /// PaketDialog.
    /// </summary>
    DateOnly? _paketMonat;

    public StartSeite(HauptFenster fenster)
    {
        InitializeComponent();
        _fenster = fenster;

        var db = App.Db;
        var firma = db.HoleFirma();
        if (!string.IsNullOrWhiteSpace(firma.Name))
        {
            Begruessung.Text = "Guten Tag, " + firma.Name;
        }

        var einstellungen = db.HoleEinstellungen();

        // Wer die Daten schon mitgebracht hat (Firmenname und ein Import vorhanden),
        // braucht den Einrichtungsschirm nicht.
        if (!einstellungen.EinrichtungAbgeschlossen
            && !string.IsNullOrWhiteSpace(firma.Name)
            && db.ImportLaeufe.Any())
        {
            einstellungen.EinrichtungAbgeschlossen = true;
            db.SaveChanges();
        }

        GoldschmiedeHaken.IsChecked = einstellungen.Goldschmiede;
        GoldschmiedeHaken.IsEnabled = BrataZa.Core.Lizenz.Freigabe.Goldschmiede;
        // The setup card shows only until EinrichtungAbgeschlossen is set, either by the check
        // above or by Ausblenden_Click.
        Einrichtung.Visibility = einstellungen.EinrichtungAbgeschlossen
            ? System.Windows.Visibility.Collapsed
            : System.Windows.Visibility.Visible;

        // Only unlocked customers and active articles are counted, but every product group is. N0
        // adds thousands separators.
        AnzahlKunden.Text = db.Kunden.Count(k => !k.Gesperrt).ToString("N0");
        AnzahlArtikel.Text = db.Artikel.Count(a => a.Aktiv).ToString("N0");
        AnzahlWarengruppen.Text = db.Warengruppen.Count().ToString("N0");

        KurseZeigen(einstellungen);
        AboKarteZeigen();
        SicherungKarteZeigen(einstellungen);
        LizenzKartenZeigen(einstellungen);

        var tp = new BrataZa.Core.Dienste.TestphaseDienst(db, App.Datenordner);
        TestphaseKarte.Visibility = tp.KarteZeigen()
            ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;

        // Erinnerung: zu günstig ausgezeichnete, noch nicht angepasste Artikel.
        int zuGuenstig = new BrataZa.Core.Dienste.AuszeichnungDienst(db).ZuGuenstig().Count;
        AuszeichnenKarte.Visibility = zuGuenstig > 0 ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
        AuszeichnenTitel.Text = zuGuenstig == 1
            ? "1 ausgezeichnetes Stück ist zu günstig"
            : $"{zuGuenstig} ausgezeichnete Stücke sind zu günstig";

        AuswahlKarteZeigen();
        DokumentKarteZeigen();

        // Overdue invoices are counted only while dunning is switched on. Otherwise mahnbar stays
        // 0 and the card is hidden.
        int mahnbar = einstellungen.MahnwesenAktiv
            ? new BrataZa.Core.Dienste.MahnDienst(db).AnzahlMahnbar(DateOnly.FromDateTime(DateTime.Today))
            : 0;
        MahnKarte.Visibility = mahnbar > 0 ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;

        PaketKarteZeigen();

        MahnTitel.Text = mahnbar == 1
            ? "1 Rechnung überfällig"
            : $"{mahnbar} Rechnungen überfällig";
    }

    void LizenzKartenZeigen(BrataZa.Core.Modelle.Einstellungen e)
    {
        // The update card appears only if the stored NeueVersion is newer than the running
        // version. Version.Parse throws if App.Version is not a valid version string.
        UpdateKarte.Visibility = BrataZa.Core.Lizenz.LizenzDienst.IstNeuer(e.NeueVersion, Version.Parse(App.Version))
            ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
        UpdateTitel.Text = "BrataZa " + e.NeueVersion + " ist da";

        var status = new BrataZa.Core.Lizenz.LizenzDienst(App.Db, null).Status(DateOnly.FromDateTime(DateTime.Today));

        // The limit card needs AboNoetig and then either no recorded subscription request or a
        // lock. After a request is recorded, the card stays hidden until Gesperrt becomes true.
        GrenzeKarte.Visibility = status.AboNoetig && (e.AboAngefragtAm is null || status.Gesperrt)
            ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
        GrenzeTitel.Text = status.Gesperrt
            ? "Neue Rechnungen nur noch mit Abo"
            : "Ihr Betrieb wächst – Zeit für ein Abo";
        GrenzeText.Text = $"Ihr Umsatz lag in den letzten 3 Monaten im Schnitt bei {status.Umsatzschnitt:N2} € netto im Monat, " +
                          $"kostenlos ist BrataZa bis {2500m:N0} €. Bitte seien Sie fair und unterstützen " +
                          "Sie uns mit einem Abo, ab 16,90 € im Monat zzgl. MwSt. " +
                          "(20,11 € inkl. MwSt.). " +
                          AboBitteFenster.VorwarnText(status);
        // The button is made visible on every call, because the payment-lock branch below may hide
        // it.
        AboKnopf.Visibility = System.Windows.Visibility.Visible;

        // Zahlungssperre vor der Umsatzgrenze: die Karte sagt, was los ist und wohin man sich wendet.
        if (status.Zahlungssperre)
        {
            // A payment lock overrides the limit case: the card is forced visible, its title and
            // text are replaced and the subscription button is hidden. The Replace turns the
            // paragraph break into a space, so the text reads as one block.
            GrenzeKarte.Visibility = System.Windows.Visibility.Visible;
            GrenzeTitel.Text = "BrataZa ist gesperrt: eine Zahlung ist offen";
            GrenzeText.Text = ("BrataZa ist zurzeit gesperrt, weil eine Zahlung für Ihr Abo offen ist. " +
                              "Neue Rechnungen, Angebote, Aufträge, Lieferscheine, Bestellungen, Briefe und " +
                              "Kalkulationen lassen sich deshalb nicht anlegen oder ändern.\n\n" +
                              "Alle bisherigen Daten können Sie weiter ansehen, drucken, als PDF speichern und sichern. " +
                              "Sobald die Zahlung eingegangen ist, schaltet sich BrataZa automatisch wieder frei. " +
                              "Die Kontaktdaten finden Sie auf hersteller.example.").Replace("\n\n", " ");
            AboKnopf.Visibility = System.Windows.Visibility.Collapsed;
        }
    }

    void Update_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        var url = App.Db.HoleEinstellungen().NeueVersionUrl;
        if (url.StartsWith("https://")) App.Oeffnen(url);
    }

    void TestphaseBeenden_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        // Reopening "Start" builds a fresh page, so every card reflects the changed trial state.
        if (new TestphaseDialog { Owner = System.Windows.Window.GetWindow(this) }.ShowDialog() == true)
            _fenster.Oeffne("Start");
    }

    void TestphaseAusblenden_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        // Declining the question leaves everything unchanged.
        if (!Meldung.Frage("Arbeiten Sie schon richtig mit BrataZa? Dann wird der Hinweis „Testphase beenden“ für immer ausgeblendet. Gelöscht wird dabei nichts."))
            return;
        new BrataZa.Core.Dienste.TestphaseDienst(App.Db, App.Datenordner).Ausblenden();
        _fenster.Oeffne("Start");
    }

    void Abo_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        if (new AboAnmeldungFenster { Owner = System.Windows.Window.GetWindow(this) }.ShowDialog() == true)
            _fenster.Oeffne("Start");
    }

    void Auszeichnen_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        _fenster.ZeigeNeuAuszuzeichnende();
    }

    void DokumentKarteZeigen()
    {
        var heute = DateOnly.FromDateTime(DateTime.Today);
        // The list's order decides which customer the card's click opens, because only entry 0 is
        // remembered.
        var liste = new BrataZa.Core.Dienste.DokumentDienst(App.Db, App.Datenordner).Ablaufend(heute);
        DokumentKarte.Visibility = liste.Count > 0 ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
        if (liste.Count == 0) return;
        _dokumentKunde = liste[0].KundeId;
        DokumentTitel.Text = liste.Count == 1 ? "1 Dokument läuft ab" : $"{liste.Count} Dokumente laufen ab";
        // At most five lines are listed. For example, 7 documents give five lines plus "… und 2
        // weitere". Entries dated before today read "abgelaufen am", all others "gültig bis".
        DokumentText.Text = string.Join("\n", liste.Take(5).Select(d =>
            $"{d.Kundenname}: {d.Titel}, {(d.GueltigBis < heute ? "abgelaufen am" : "gültig bis")} {d.GueltigBis:dd.MM.yyyy}"))
            + (liste.Count > 5 ? $"\n… und {liste.Count - 5} weitere" : "")
            + "\nBitte rechtzeitig ein neues anfordern und bei der Adresse ablegen.";
    }

    void Dokument_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        if (_dokumentKunde is int kunde) _fenster.ZeigeKunde(kunde);
    }

    void AuswahlKarteZeigen()
    {
        // As with documents, only the first entry's Id is kept for the click.
        var abgelaufen = new BrataZa.Core.Dienste.AuswahlDienst(App.Db).Abgelaufen(DateOnly.FromDateTime(DateTime.Today));
        AuswahlKarte.Visibility = abgelaufen.Count > 0 ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
        if (abgelaufen.Count == 0) return;
        _ersteAuswahl = abgelaufen[0].Id;
        AuswahlTitel.Text = abgelaufen.Count == 1 ? "1 Auswahl ist abgelaufen" : $"{abgelaufen.Count} Auswahlen sind abgelaufen";
        // Same five-line cap as the document card: 6 expired selections show five lines and "… und
        // 1 weitere".
        AuswahlText.Text = string.Join("\n", abgelaufen.Take(5).Select(a => $"{a.Kundenname} ({a.Nummer}), fällig seit {a.RueckgabeBis:dd.MM.yyyy}"))
            + (abgelaufen.Count > 5 ? $"\n… und {abgelaufen.Count - 5} weitere" : "")
            + "\nBitte fragen Sie nach, ob der Kunde abrechnen oder verlängern möchte.";
    }

    void Auswahl_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        if (_ersteAuswahl is int id) _fenster.ZeigeAuswahl(id);
    }

    void Mahnungen_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        _fenster.Oeffne("Mahnungen");
    }

    void PaketKarteZeigen()
    {
        var heute = DateOnly.FromDateTime(DateTime.Today);
        var dienst = new BrataZa.Core.Dienste.BelegeingangDienst(App.Db, App.Datenordner);
        var faellig = dienst.PaketFaellig(heute);
        // PaketFaellig returns null when no package is due, which hides the card and leaves
        // _paketMonat as it was.
        PaketKarte.Visibility = faellig is null ? System.Windows.Visibility.Collapsed : System.Windows.Visibility.Visible;
        if (faellig is not { } f) return;
        _paketMonat = f.Von;
        var monat = f.Von.ToString("MMMM yyyy", System.Globalization.CultureInfo.GetCultureInfo("de-DE"));
        // Up to and including Bis the card reads as a reminder. From the next day on it reads as
        // overdue.
        PaketTitel.Text = heute <= f.Bis ? $"Paket für den Steuerberater: {monat}" : $"Paket für den Steuerberater überfällig: {monat}";
        PaketText.Text = heute <= f.Bis
            ? $"Bitte bis zum {f.Bis:dd.MM.yyyy} an Ihren Steuerberater geben. Prüfen Sie vorher, ob alle Belege des Monats erfasst sind."
            : $"Es sollte bis zum {f.Bis:dd.MM.yyyy} bei Ihrem Steuerberater sein.";

        // The checked range runs from Von to the day before the same day one month later, so a Von
        // on the 1st covers that whole calendar month.
        var warnung = new BrataZa.Core.Dienste.KontoabgleichDienst(App.Db)
            .Warnung(f.Von, f.Von.AddMonths(1).AddDays(-1));
        // An empty string means the account entries raise nothing; any other text is appended as a
        // warning line.
        if (warnung != "")
            PaketText.Text += "\n⚠ Laut Kontoumsätzen: " + warnung + " Im Belegeingang unter „Kontoumsätze prüfen …“ klären.";
    }

    void Paket_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        if (_paketMonat is not { } monat) return;
        new PaketDialog(monat) { Owner = System.Windows.Window.GetWindow(this) }.ShowDialog();
        // After the dialog closes, the card is recomputed, so a handed-over package can disappear
        // or move to the next due month.
        PaketKarteZeigen();
    }

    void SicherungKarteZeigen(BrataZa.Core.Modelle.Einstellungen e)
    {
        // Without a target folder the card always asks for setup, whatever the backup dates say.
        if (e.SicherungZiel == "")
        {
            SicherungTitel.Text = "Datensicherung einrichten";
            SicherungText.Text = "Wählen Sie einmal einen Ordner (USB-Festplatte, " +
                                 "Netzlaufwerk oder Google Drive). Danach sichert " +
                                 "BrataZa bei jedem Beenden automatisch.";
        }
        else if (e.LetzteSicherung is { } letzte ? letzte < DateTime.Now.AddDays(-7) : !e.SicherungBeimBeenden)
        {
            // Reached when the last backup is more than 7 days old, or when there is none and
            // backup on exit is off. With no backup yet but backup on exit on, the card is hidden
            // instead.
            SicherungTitel.Text = "Länger keine Datensicherung";
            SicherungText.Text = e.LetzteSicherung is { } l
                ? $"Die letzte Sicherung ist vom {l:dd.MM.yyyy}. Ist die Sicherungsfestplatte angeschlossen?"
                : "Es wurde noch keine Sicherung erstellt.";
        }
        else { SicherungKarte.Visibility = System.Windows.Visibility.Collapsed; return; }
        // Both message branches end here; the hiding branch has already returned.
        SicherungKarte.Visibility = System.Windows.Visibility.Visible;
    }

    void Sicherung_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        _fenster.Oeffne("Sicherung");
    }

    void AboKarteZeigen()
    {
        // The title is set even when the count is 0, but the card is then collapsed.
        int faellig = new BrataZa.Core.Dienste.AboDienst(App.Db).AnzahlFaellig();
        AboKarte.Visibility = faellig > 0 ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
        AboTitel.Text = faellig == 1 ? "1 Abo-Rechnung fällig" : $"{faellig} Abo-Rechnungen fällig";
    }

    void Abos_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        new AboDialog { Owner = System.Windows.Window.GetWindow(this) }.ShowDialog();
        // The count is reread after the dialog, since invoices may have been created in it.
        AboKarteZeigen();
    }

    void Firma_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        _fenster.Oeffne("Einstellungen");
    }

    void Import_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        _fenster.Oeffne("Import");
    }

    void Ausblenden_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        var db = App.Db;
        // The same flag the constructor sets automatically, so the setup card also stays hidden on
        // later starts.
        db.HoleEinstellungen().EinrichtungAbgeschlossen = true;
        db.SaveChanges();
        Einrichtung.Visibility = System.Windows.Visibility.Collapsed;
    }

    void Goldschmiede_Changed(object sender, System.Windows.RoutedEventArgs e)
    {
        var einst = App.Db.HoleEinstellungen();
        // If the stored flag already matches the box, nothing is saved and the menu is not
        // refreshed.
        if (einst.Goldschmiede == (GoldschmiedeHaken.IsChecked == true)) return;
        einst.Goldschmiede = GoldschmiedeHaken.IsChecked == true;
        App.Db.SaveChanges();

        // The menu is refreshed only when the hosting window is a HauptFenster.
        if (System.Windows.Window.GetWindow(this) is HauptFenster h) h.MenueAktualisieren();
        KurseZeigen(einst);
    }

    void KurseZeigen(BrataZa.Core.Modelle.Einstellungen e)
    {
        // Visibility follows GoldschmiedeAktiv, a separate property from the Goldschmiede flag
        // that the checkbox edits.
        KursKarte.Visibility = e.GoldschmiedeAktiv
            ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;

        KursGold.Text = Kurs(e.KursGold);
        KursSilber.Text = Kurs(e.KursSilber);
        KursPlatin.Text = Kurs(e.KursPlatin);
        KursPalladium.Text = Kurs(e.KursPalladium);

        // Prices count as stale when no timestamp exists or it is at least 7 days old. For
        // example, 8.6 days gives TotalDays 8.6 ≥ 7, and the text shows "vor 8 Tagen" because Days
        // drops the fraction.
        bool alt = e.KurseStand is not { } wann || (DateTime.Now - wann).TotalDays >= 7;
        KursStand.Text = e.KurseStand is { } s
            ? $"Stand {s:dd.MM.yyyy HH:mm}" + (alt ? $", vor {(DateTime.Now - s).Days} Tagen. Bitte aktualisieren." : "")
            : "Noch keine Kurse eingetragen.";
        // Stale prices are drawn with the "Fehler" brush and current ones with "TextLeise"; both
        // come from the page's resources.
        KursStand.Foreground = alt
            ? (System.Windows.Media.Brush)FindResource("Fehler")
            : (System.Windows.Media.Brush)FindResource("TextLeise");
    }

    /// <summary>
    /// Zero or negative prices show a dash instead of an amount. Positive ones get two decimals in
    /// the current culture.
    /// </summary>
    internal static string Kurs(decimal k) => k > 0 ? $"{k:N2} €" : "–";

    void Kunden_Click(object sender, System.Windows.Input.MouseButtonEventArgs e) => _fenster.Oeffne("Kunden");
    void Artikel_Click(object sender, System.Windows.Input.MouseButtonEventArgs e) => _fenster.Oeffne("Artikel");
}
