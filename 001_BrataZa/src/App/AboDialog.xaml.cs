/*
 * Shows all recurring invoices as an editable grid. Each row is a Zeile that writes edits straight
 * into its Abo, saves them at once through App.Db and then calls SummeZeigen to refresh the totals
 * and the due count. Erstellen_Click commits any open edit and asks for confirmation before
 * AboService creates the due invoices. Each invoice is then archived as a PDF, and the list is
 * reloaded. If direct sending is on, it offers to email invoices to customers with a billing
 * address, optionally printing copies. It finally offers to preview the archived invoices that
 * were not sent.
 */
using System.ComponentModel;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using Microsoft.EntityFrameworkCore;
using BrataZa.Core.Druck;
using BrataZa.Core.Dienste;
using BrataZa.Core.Modelle;
using Daten = BrataZa.Core.Modelle.Beleg;

namespace BrataZa.App;

/// <summary>
/// Die wiederkehrenden Rechnungen: die Liste aller Abos mit Betrag,
/// Intervall, nächstem Termin und Status, direkt in der Tabelle bearbeitbar.
/// „Rechnungen erstellen" fragt nach, erstellt die fälligen Rechnungen,
/// archiviert sie und sendet sie auf Wunsch per E-Mail oder öffnet sie in
/// der Vorschau.
/// </summary>
public partial class AboDialog : Window
{
    private readonly AboDienst _dienst = new(App.Db);
    /// <summary>
    /// Rebuilt on every Laden and used as the grid's ItemsSource.
    /// </summary>
    private List<Zeile> _zeilen = [];

    /// <summary>
    /// Pairs each billing interval in months with its label, from monthly to yearly.
    /// </summary>
    public static readonly Auswahl[] Abstaende =
    [
        new(1, "monatlich"), new(3, "vierteljährlich"),
        new(6, "halbjährlich"), new(12, "jährlich"),
    ];

    /// <summary>
    /// A given neuesAboId selects and scrolls to that Abo after loading, and a hint asks the user
    /// to check its interval and date.
    /// </summary>
    public AboDialog(int? neuesAboId = null)
    {
        InitializeComponent();
        Fensterplatz.Begleiten(this, "Abos");
        Laden(neuesAboId);
        if (neuesAboId is not null)
            Hinweis("Das Abo ist angelegt. Bitte prüfen Sie den Abstand und den Termin der nächsten Rechnung. " +
                "Jede Rechnung bekommt den Leistungszeitraum ab diesem Termin.");
    }

    // ------------------------------------------------------------ Liste

    private void Laden(int? auswahl = null)
    {
        // The amount is computed once per load, so a row's Betrag does not change after edits
        // until the next Laden.
        _zeilen = _dienst.Liste()
            .Select(a => new Zeile(a, _dienst.Betrag(a), SummeZeigen))
            .ToList();
        Liste.ItemsSource = _zeilen;
        // With auswahl null no Id matches, so nothing is selected.
        var gewaehlt = _zeilen.FirstOrDefault(z => z.A.Id == auswahl);
        if (gewaehlt is not null)
        {
            Liste.SelectedItem = gewaehlt;
            Liste.ScrollIntoView(gewaehlt);
        }
        SummeZeigen();
    }

    private void SummeZeigen()
    {
        int faellig = _dienst.AnzahlFaellig();
        var aktiv = _zeilen.Where(z => z.A.Aktiv).ToList();
        // Averages active Abos per month by dividing the amount by the interval; for example, 120
        // € quarterly adds 40 €. Math.Max keeps an interval of 0 from dividing by zero. "Noch
        // keine Abos." appears only when the list is empty, not when every Abo is inactive.
        Summe.Text = _zeilen.Count is 0 ? "Noch keine Abos."
            : $"{aktiv.Count} aktive Abos   ·   monatlich im Schnitt {aktiv.Sum(z => z.Betrag / Math.Max(1, z.A.IntervallMonate)):N2} € brutto";
        ErstellenKnopf.Content = faellig switch
        {
            0 => "Keine Rechnung fällig",
            1 => "1 fällige Rechnung erstellen",
            _ => $"{faellig} fällige Rechnungen erstellen",
        };
        ErstellenKnopf.IsEnabled = faellig > 0;
        // Called with nulls (hence the nullable parameters) because a rebuilt list may have lost
        // the selection the buttons depend on.
        Liste_SelectionChanged(null, null);
    }

    private void Hinweis(string text)
    {
        HinweisText.Text = text;
        // An empty text hides the whole band.
        HinweisBand.Visibility = text == "" ? Visibility.Collapsed : Visibility.Visible;
    }

    private void Liste_SelectionChanged(object? sender, SelectionChangedEventArgs? e)
    {
        bool gewaehlt = Liste.SelectedItem is Zeile;
        VorlageKnopf.IsEnabled = gewaehlt;
        LoeschenKnopf.IsEnabled = gewaehlt;
    }

    private void Vorlage_Click(object sender, RoutedEventArgs e)
    {
        if (Liste.SelectedItem is not Zeile z) return;
        // If the template document no longer exists, the click does nothing.
        if (App.Db.Belege.Find(z.A.VorlageBelegId) is not { } vorlage) return;
        // The dialog closes first; the main window, if it is a HauptFenster, then shows the
        // template.
        Close();
        (Application.Current.MainWindow as HauptFenster)?.ZeigeBeleg(vorlage);
    }

    private void Loeschen_Click(object sender, RoutedEventArgs e)
    {
        if (Liste.SelectedItem is not Zeile z) return;
        if (!Meldung.Frage($"Abo „{z.A.Bezeichnung}“ für {z.Kunde} löschen?\n\n" +
            "Bereits erstellte Rechnungen bleiben erhalten. Wenn Sie das Abo nur anhalten möchten, nehmen Sie " +
            "stattdessen das Häkchen bei „aktiv“ weg.")) return;
        // Reloading without an id leaves nothing selected.
        _dienst.Loeschen(z.A);
        Laden();
    }

    private async void Erstellen_Click(object sender, RoutedEventArgs e)
    {
        // Commits a half-finished cell edit so its setter saves it before the due count is taken.
        Liste.CommitEdit(DataGridEditingUnit.Row, true);
        int faellig = _dienst.AnzahlFaellig();
        if (!Meldung.Frage($"{faellig} Abo-Rechnung{(faellig == 1 ? "" : "en")} jetzt erstellen?\n\n" +
            "Sie bekommen das heutige Rechnungsdatum, ihren Leistungszeitraum und eine Rechnungsnummer " +
            "und werden dabei festgeschrieben. Rechnungen mit Lastschrift erscheinen danach unter " +
            "„SEPA-Lastschriften einziehen“.")) return;

        var ergebnis = _dienst.RechnungenErstellen();

        // Jede Rechnung archivieren; das PDF dient danach für Druck und Vorschau.
        var pdfs = new List<(Daten Beleg, string? Pfad)>();
        // An archive failure does not stop the loop; the invoice gets a null path, which later
        // keeps it out of printing and preview but not out of email.
        foreach (var b in ergebnis.Rechnungen)
            try { pdfs.Add((b, App.Ausgabe.Archivieren(b))); }
            catch { pdfs.Add((b, null)); }

        Laden(); // die Liste aktualisieren, bevor der E-Mail-Dialog kommt

        // For three invoices this reads "3 Rechnungen erstellt: <first> bis <last>." using the
        // numbers of the first and last list entries; errors from creation are appended below.
        string hinweis = ergebnis.Rechnungen.Count == 0
            ? "Es wurde keine Rechnung erstellt."
            : $"{ergebnis.Rechnungen.Count} Rechnung{(ergebnis.Rechnungen.Count == 1 ? "" : "en")} erstellt: " +
                $"{ergebnis.Rechnungen[0].Nummer}" +
                (ergebnis.Rechnungen.Count > 1 ? $" bis {ergebnis.Rechnungen[^1].Nummer}" : "") + ".";
        if (ergebnis.Fehler.Count > 0)
            hinweis += "\n\nNicht erstellt:\n" + string.Join("\n", ergebnis.Fehler);
        Hinweis(hinweis);

        // With nothing created there is nothing to send or show, so the hint is also shown as a
        // message.
        if (ergebnis.Rechnungen.Count == 0)
        {
            Meldung.Info(hinweis);
            return;
        }

        // Direkt versenden: die Rechnungen an Kunden mit hinterlegter Rechnungs-E-Mail.
        var vonDenMails = new List<(Daten Beleg, string Mail)>();
        // Only with direct sending on, and only for customers whose billing address is longer than
        // three characters and contains '@'; the address is trimmed.
        if (App.Db.HoleEinstellungen().DirektVersand)
            foreach (var x in pdfs)
                if (x.Beleg.KundeId is { } kid &&
                    App.Db.Kunden.Find(kid)?.RechnungsEmail is { Length: > 3 } mail &&
                    mail.Contains('@'))
                    vonDenMails.Add((x.Beleg, mail.Trim()));

        var gesendet = new HashSet<int>();
        if (vonDenMails.Count > 0 &&
            Meldung.Frage($"{hinweis}\n\n{vonDenMails.Count} davon jetzt per E-Mail an die Kunden senden?"))
        {
            // The window is locked while sending; each invoice's failure is caught, so the loop
            // goes on and the failure is listed.
            IsEnabled = false;
            var fehler = new List<string>();
            foreach (var (beleg, an) in vonDenMails)
                try
                {
                    string pdf = App.Ausgabe.PdfFuerEmail(beleg);
                    string? erech = App.Ausgabe.ERechnungFuerEmail(beleg);
                    var (betreff, text) = BelegAusgabe.Anschreiben(beleg, App.Db.HoleFirma(), erech is not null);
                    var anhang = new List<MailAnhang> { new(Path.GetFileName(pdf), File.ReadAllBytes(pdf)) };
                    // The e-invoice is attached only when one was produced; the same condition
                    // chooses the cover text.
                    if (erech is not null) anhang.Add(new(Path.GetFileName(erech), File.ReadAllBytes(erech)));
                    await MailKonto.SendenAsync(an, betreff, text, anhang);
                    App.Ausgabe.EmailProtokollieren(beleg, an, "direkt gesendet");
                    // The id is recorded only after both sending and logging succeed, which
                    // decides both the copy printing and the later preview.
                    gesendet.Add(beleg.Id);
                }
                catch (Exception ex) { fehler.Add($"{beleg.Nummer} an {an}: {ex.Message}"); }
            IsEnabled = true;
            // Copies are printed only for invoices that were sent and have an archived PDF.
            if (App.Db.HoleEinstellungen().KopieDrucken)
                foreach (var x in pdfs.Where(x => gesendet.Contains(x.Beleg.Id) && x.Pfad != null))
                    App.Drucken(x.Pfad!);
            Hinweis(hinweis + $"\n\n{gesendet.Count} per E-Mail gesendet." +
                (fehler.Count > 0 ? "\nNicht gesendet:\n" + string.Join("\n", fehler) : ""));
        }

        // What remains to preview: invoices not sent by email that have an archived PDF.
        var zumZeigen = pdfs.Where(p => !gesendet.Contains(p.Beleg.Id) && p.Pfad != null).ToList();
        if (zumZeigen.Count > 0 &&
            Meldung.Frage($"{zumZeigen.Count} Rechnung{(zumZeigen.Count == 1 ? "" : "en")} jetzt in der Vorschau öffnen, zum Drucken oder Versenden?"))
            foreach (var (_, pfad) in zumZeigen)
                try { PdfFenster.Zeigen(pfad!, this); }
                catch (Exception ex)
                {
                    Meldung.Fehler("Das PDF ließ sich nicht öffnen: " + ex.Message);
                    // The first failing preview stops the remaining ones.
                    return;
                }
    }

    // ------------------------------------------------------------ Zeile

    /// <summary>Eine Zeile der Liste: direkt schreibbare Eigenschaften, damit die Tabelle wie Excel ist.</summary>
    public sealed class Zeile(Core.Modelle.Abo a, decimal betrag, Action geaendert) : INotifyPropertyChanged
    {
        public Core.Modelle.Abo A { get; } = a;
        public string Kunde => A.Kunde?.Anzeigename ?? "";
        public decimal Betrag { get; } = betrag;
        public int Anzahl => A.AnzahlRechnungen;
        public string Faellig
        {
            // Counts the periods due up to today; shows empty rather than 0 when none are due.
            get { int n = AboDienst.Zeitraeume(A, DateOnly.FromDateTime(DateTime.Today)).Count; return n > 0 ? n.ToString() : ""; }
        }

        public bool Aktiv
        {
            get => A.Aktiv;
            set { A.Aktiv = value; Fertig(); }
        }
        public string Bezeichnung
        {
            get => A.Bezeichnung;
            // A blank or whitespace name keeps the old one, though Fertig still saves and
            // refreshes.
            set { A.Bezeichnung = value.Trim() is { Length: > 0 } t ? t : A.Bezeichnung; Fertig(); }
        }
        public object IntervallMonate
        {
            get => A.IntervallMonate;
            // Typed as object so that a non-int value from the grid is ignored instead of written.
            set { if (value is int m) { A.IntervallMonate = m; Fertig(); } }
        }
        public DateTime? Naechste
        {
            get => A.NaechsteRechnung.ToDateTime(TimeOnly.MinValue);
            // Clearing the date is ignored, because the next invoice date cannot be empty; Ende,
            // by contrast, accepts null and clears the end.
            set { if (value is { } d) { A.NaechsteRechnung = DateOnly.FromDateTime(d); Fertig(); } }
        }
        public DateTime? Ende
        {
            get => A.Ende?.ToDateTime(TimeOnly.MinValue);
            set { A.Ende = value is { } d ? DateOnly.FromDateTime(d) : null; Fertig(); }
        }

        /// <summary>
        /// Runs after every accepted edit. It saves immediately and raises a change only for
        /// Faellig, the one computed value that edits affect. It then calls the dialog's callback
        /// so the totals and the create button follow.
        /// </summary>
        private void Fertig()
        {
            App.Db.SaveChanges();
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Faellig)));
            geaendert();
        }

        public event PropertyChangedEventHandler? PropertyChanged;
    }
}
