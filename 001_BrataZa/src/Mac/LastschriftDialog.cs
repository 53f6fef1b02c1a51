/*
 * Lists the open SEPA direct debits from the service in a grid with checkboxes, keeps the summary
 * line and the create button in step with the ticks, and writes the ticked debits to an XML file
 * for online banking. Laden rebuilds the rows from SepaDienst.Offene and hooks each row's
 * Geaendert event to SummeZeigen, so every reload refreshes both the grid and the summary.
 * Erstellen asks for a path first and lets the service build the content and a run record. If
 * writing the file fails, it withdraws that run again. Laeufe lists earlier runs and can withdraw
 * the latest one.
 */
using System.Globalization;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using BrataZa.Core.Daten;
using BrataZa.Core.Dienste;
using BrataZa.Core.Modelle;

namespace BrataZa.Mac;

/// <summary>SEPA-Lastschriften sammeln: alle festgeschriebenen Rechnungen mit Zahlungsart Lastschrift,
/// die noch nicht eingezogen sind. Wer eine Rechnung nicht einziehen will, entfernt den Haken. Aus den
/// ausgewählten entsteht die Datei fürs Online-Banking.</summary>
public class LastschriftDialog : Window
{
    private static readonly CultureInfo De = new("de-DE");

    /// <summary>
    /// One service instance per dialog serves loading, building files, listing runs and withdrawing
    /// runs, all against App.Db.
    /// </summary>
    private readonly SepaDienst _dienst = new(App.Db);

    private readonly DataGrid _liste = BelegDialogHilfe.Tabelle();
    private readonly TextBlock _summe = new() { Margin = new Thickness(0, 8, 0, 0) };
    private readonly Button _erstellen = BelegDialogHilfe.Knopf(
        "Lastschriftdatei erstellen …",
        "Erstellt die SEPA-Datei für Ihr Onlinebanking. Bitte die Datei dort hochladen, sonst wird nichts eingezogen.",
        messing: true);
    private readonly Border _fehlerBand;
    private readonly TextBlock _fehlerText;
    /// <summary>
    /// Laden replaces this list and assigns the same list to the grid, so rows and grid stay in
    /// step.
    /// </summary>
    private List<Zeile> _zeilen = [];

    private LastschriftDialog()
    {
        BelegDialogHilfe.Einrichten(this, "SEPA-Lastschriften", 900, 600, 640, 420);
        _fehlerBand = BelegDialogHilfe.FehlerBand(out _fehlerText);

        BelegDialogHilfe.HakenSpalte(_liste, "", "Ausgewaehlt");
        BelegDialogHilfe.Spalte(_liste, "Rechnung", "Nummer", breite: 170);
        // Sorting uses the DateOnly value, because "dd.MM.yyyy" text would sort by day before
        // month and year.
        BelegDialogHilfe.Spalte(_liste, "vom", "Datum", breite: 110).SortMemberPath = "DatumWert";
        BelegDialogHilfe.Spalte(_liste, "Kunde", "Kunde");
        // Sorts on the decimal amount, because the German-formatted text compares as a string,
        // e.g. "9,00" would land after "10,00".
        BelegDialogHilfe.Spalte(_liste, "Betrag", "BetragText", breite: 90, rechts: true).SortMemberPath = "Betrag";
        BelegDialogHilfe.Spalte(_liste, "Einzug am", "Faelligkeit", breite: 110).SortMemberPath = "FaelligkeitWert";
        BelegDialogHilfe.Spalte(_liste, "Hinweis", "Hinweis", breit: 2);

        var fruehere = BelegDialogHilfe.Knopf("Frühere Dateien …", "Zeigt früher erstellte Lastschriftdateien.");
        fruehere.Click += (_, _) => Laeufe();
        _erstellen.Click += (_, _) => Erstellen();
        var zu = BelegDialogHilfe.Knopf("Schließen", "Schließt das Fenster.");
        zu.IsCancel = true;
        zu.Click += (_, _) => Close();

        Content = BelegDialogHilfe.Rahmen(
            (BelegDialogHilfe.Titel("SEPA-Lastschriften einziehen"), Dock.Top),
            (BelegDialogHilfe.Leise(
                "Hier stehen alle festgeschriebenen Rechnungen mit Zahlungsart Lastschrift, die noch nicht eingezogen wurden. "
                + "BrataZa erstellt daraus eine Datei, die Sie im Online-Banking hochladen (meist unter „Datei-Upload“ oder "
                + "„SEPA-Sammellastschrift“). Der Einzugstermin ist der, den die Rechnung angekündigt hat."), Dock.Top),
            (_fehlerBand, Dock.Top),
            (BelegDialogHilfe.Fuss([fruehere], [_erstellen, zu]), Dock.Bottom),
            (_summe, Dock.Bottom),
            (_liste, null));

        // Loading in the constructor fills the grid, summary and error band before the window is
        // shown.
        Laden();
    }

    public static Task Zeigen(Window owner) => new LastschriftDialog().ShowDialog(owner);

    private void Laden()
    {
        // Each load creates new row objects, so ticks made before a reload are lost and every row
        // starts from its own readiness.
        _zeilen = _dienst.Offene().Select(l => new Zeile(l)).ToList();
        foreach (var z in _zeilen) z.Geaendert += SummeZeigen;
        _liste.ItemsSource = _zeilen;

        // Messages from checking the company data are joined one per line into the error band on
        // every load.
        BelegDialogHilfe.FehlerSetzen(_fehlerBand, _fehlerText,
            string.Join("\n", SepaDienst.FirmaPruefen(App.Db.HoleFirma())));
        SummeZeigen();
    }

    private void SummeZeigen()
    {
        var gewaehlt = _zeilen.Where(z => z.Ausgewaehlt).ToList();
        // Counts rows that are not ready, ticked or not; such rows can never be ticked, see
        // Zeile.Ausgewaehlt.
        var unvollstaendig = _zeilen.Count(z => !z.L.Bereit);
        // Example: three rows, two ticked with 100.50 and 20 gives "2 von 3 ausgewählt · 120,50
        // €", with the sum formatted N2 in de-DE.
        _summe.Text = _zeilen.Count == 0
            ? "Keine offenen Lastschriften."
            : $"{gewaehlt.Count} von {_zeilen.Count} ausgewählt   ·   {gewaehlt.Sum(z => z.Betrag).ToString("N2", De)} €"
              + (unvollstaendig > 0 ? $"   ·   {unvollstaendig} mit fehlenden Angaben (bitte beim Kunden ergänzen)" : "");
        // With nothing ticked the button is disabled, so Erstellen is not started from it with an
        // empty selection.
        _erstellen.IsEnabled = gewaehlt.Count > 0;
    }

    private async void Erstellen()
    {
        // Commits a pending checkbox edit so that a tick just clicked is part of the selection
        // read next.
        _liste.CommitEdit();
        var auswahl = _zeilen.Where(z => z.Ausgewaehlt).Select(z => z.L).ToList();

        var pfad = await BelegDialogHilfe.SpeicherPfad(
            this, "Lastschriftdatei speichern", $"Lastschriften_{DateTime.Now:yyyy-MM-dd_HHmm}.xml",
            "xml", "SEPA-Lastschriftdatei");
        // A cancelled save dialog leaves everything unchanged; no run is created.
        if (pfad is null) return;

        try
        {
            // Only the file name, not the folder, goes to the service. The run is created before
            // the bytes are written, which is why a failed write has to withdraw it.
            var (inhalt, lauf) = _dienst.DateiErstellen(auswahl, Path.GetFileName(pfad));
            try { await File.WriteAllBytesAsync(pfad, inhalt); }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            {
                // Without this the invoices would count as collected although no file exists, and
                // they would no longer appear in the list.
                _dienst.LaufZuruecknehmen(lauf);
                await Meldung.Info("Die Datei konnte nicht gespeichert werden.\n\n" + e.Message, "BrataZa");
                return;
            }

            await Meldung.Info(
                $"Die Lastschriftdatei mit {lauf.Anzahl} Lastschriften über {lauf.Summe.ToString("N2", De)} € wurde gespeichert.\n\n"
                + "Laden Sie sie jetzt im Online-Banking hoch. Sollte die Bank sie ablehnen, können Sie sie unter „Frühere Dateien“ "
                + "zurücknehmen; die Rechnungen erscheinen dann wieder hier.", "BrataZa");
            // Reloading drops the invoices of the new run from the grid.
            Laden();
        }
        catch (InvalidOperationException e)
        {
            // InvalidOperationException messages end up in the error band and the dialog stays
            // open.
            BelegDialogHilfe.FehlerSetzen(_fehlerBand, _fehlerText, e.Message);
        }
    }

    /// <summary>Zeigt die zuletzt erstellten Dateien und bietet an, die letzte zurückzunehmen,
    /// damit ihre Rechnungen wieder zum Einzug bereitstehen.</summary>
    private async void Laeufe()
    {
        var laeufe = _dienst.Laeufe();
        if (laeufe.Count == 0)
        {
            await Meldung.Info("Es wurden noch keine Lastschriftdateien erstellt.", "BrataZa");
            return;
        }

        // The first entry of Laeufe is treated as the latest run, and only it is offered for
        // withdrawal; the list shows at most ten.
        var letzter = laeufe[0];
        var liste = string.Join("\n", laeufe.Take(10).Select(l =>
            $"{l.Zeitpunkt:dd.MM.yyyy HH:mm}   {l.Dateiname}   {l.Anzahl} Lastschriften   {l.Summe.ToString("N2", De)} €"));

        if (await Meldung.Frage(
                $"Zuletzt erstellte Dateien:\n\n{liste}\n\n"
                + $"Die letzte Datei ({letzter.Dateiname}) zurücknehmen? "
                + "Nur tun, wenn die Bank sie abgelehnt hat oder sie nicht hochgeladen wurde, "
                + "sonst wird doppelt eingezogen.",
                "Zurücknehmen", "Abbrechen", "BrataZa"))
        {
            _dienst.LaufZuruecknehmen(letzter);
            // After withdrawal the reload brings that run's invoices back into the grid.
            Laden();
        }
    }

    /// <summary>Anzeigezeile. Der Haken ist das einzig Bearbeitbare daran; jede Änderung meldet
    /// Geaendert, damit die Summenzeile neu berechnet wird.</summary>
    public sealed class Zeile : System.ComponentModel.INotifyPropertyChanged
    {
        private bool _ausgewaehlt;
        public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;
        public event Action? Geaendert;

        /// <summary>
        /// A row starts ticked exactly when its debit is ready.
        /// </summary>
        public Zeile(Lastschrift l) { L = l; _ausgewaehlt = l.Bereit; }

        public Lastschrift L { get; }

        public bool Ausgewaehlt
        {
            get => _ausgewaehlt;
            set
            {
                // A row that is not ready stays unticked whatever the grid sets. PropertyChanged
                // still fires so the checkbox shows the corrected value, and Geaendert updates the
                // summary.
                _ausgewaehlt = value && L.Bereit;
                PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(nameof(Ausgewaehlt)));
                Geaendert?.Invoke();
            }
        }

        public string Nummer => L.Bezeichnung;
        public DateOnly DatumWert => L.Beleg.Datum;
        public string Datum => L.Beleg.Datum.ToString("dd.MM.yyyy");
        public string Kunde => L.Beleg.Kundenname;
        public decimal Betrag => L.Betrag;
        public string BetragText => L.Betrag.ToString("N2", De);
        public DateOnly FaelligkeitWert => L.Faelligkeit;
        public string Faelligkeit => L.Faelligkeit.ToString("dd.MM.yyyy");

        /// <summary>
        /// For a row that is not ready, its error texts are joined with spaces. Otherwise the hint
        /// names a company debit and, for sequence FRST, the first collection, with a comma only
        /// when both apply. A ready row with neither gets empty text.
        /// </summary>
        public string Hinweis => !L.Bereit
            ? string.Join(" ", L.Fehler)
            : (L.Firmenlastschrift ? "Firmenlastschrift" : "")
              + (L.Sequenz == "FRST" ? (L.Firmenlastschrift ? ", " : "") + "erster Einzug mit diesem Mandat" : "");
    }
}
