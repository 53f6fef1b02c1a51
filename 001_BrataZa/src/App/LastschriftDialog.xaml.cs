/*
 * Lists the open direct debits from SepaDienst, lets the user pick the ready ones, writes them to
 * a SEPA XML file and can take back a file already created. Laden wraps each debit in a Zeile and
 * subscribes SummeZeigen to its Geaendert event, so every tick updates the total and the create
 * button. Erstellen_Click has the service build the file bytes together with a run record, and
 * undoes that run if the file cannot be written. Laeufe_Click lists earlier runs and can undo the
 * first one in the list, then reloads.
 */
using System.ComponentModel;
using System.IO;
using System.Windows;
using BrataZa.Core.Dienste;
using BrataZa.Core.Modelle;

namespace BrataZa.App;

public partial class LastschriftDialog : Window
{
    public LastschriftDialog()
    {
        InitializeComponent();
        Fensterplatz.Begleiten(this, "Lastschrift");
        Laden();
    }

    /// <summary>
    /// Row wrapper for the grid; a row starts selected exactly when its debit is ready, so ready
    /// debits are preselected.
    /// </summary>
    public sealed class Zeile(Lastschrift l) : INotifyPropertyChanged
    {
        private bool _ausgewaehlt = l.Bereit;
        public Lastschrift L { get; } = l;

        public bool Ausgewaehlt
        {
            get => _ausgewaehlt;
            set
            {
                // Ticking a debit that is not ready stores false, and the notification still fires
                // so the bound view can read the corrected value.
                _ausgewaehlt = value && L.Bereit;
                PropertyChanged?.Invoke(this, new(nameof(Ausgewaehlt)));
                // Lets the dialog recompute the summary line after each change.
                Geaendert?.Invoke();
            }
        }

        public string Nummer => L.Bezeichnung;
        public DateOnly Datum => L.Beleg.Datum;
        public string Kunde => L.Beleg.Kundenname;
        public decimal Betrag => L.Betrag;
        public DateOnly Faelligkeit => L.Faelligkeit;

        /// <summary>
        /// A ready company debit with sequence FRST gives "Firmenlastschrift, erster Einzug mit
        /// diesem Mandat"; a ready recurring private debit gives an empty text; a debit that is not
        /// ready shows its errors joined by spaces.
        /// </summary>
        public string Hinweis
            => L.Bereit
                ? (L.Firmenlastschrift ? "Firmenlastschrift" : "") + (L.Sequenz == "FRST" ? (L.Firmenlastschrift ? ", " : "") + "erster Einzug mit diesem Mandat" : "")
                : string.Join(" ", L.Fehler);

        public event PropertyChangedEventHandler PropertyChanged;
        public event Action Geaendert;
    }

    private List<Zeile> _zeilen = [];
    private readonly SepaDienst _dienst = new(App.Db);

    private void Laden()
    {
        // Each load builds new rows, so earlier selections are reset to each debit's ready state.
        _zeilen = [.. _dienst.Offene().Select(l => new Zeile(l))];
        foreach (var z in _zeilen) z.Geaendert += SummeZeigen;
        Liste.ItemsSource = _zeilen;

        // The company-data check is separate from the rows; its band is shown only when it returns
        // hints.
        var hinweise = SepaDienst.FirmaPruefen(App.Db.HoleFirma());
        FehlerBand.Visibility = hinweise.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
        FehlerText.Text = string.Join("\n", hinweise);

        // Called once here so the summary reflects the preselected rows before any click.
        SummeZeigen();
    }

    private void SummeZeigen()
    {
        var gewaehlt = _zeilen.Where(z => z.Ausgewaehlt).ToList();
        // Rows that are not ready are counted separately and named in the summary.
        var fehlerhaft = _zeilen.Count(z => !z.L.Bereit);

        Summe.Text = _zeilen.Count == 0
            ? "Keine offenen Lastschriften."
            : $"{gewaehlt.Count} von {_zeilen.Count} ausgewählt   ·   {gewaehlt.Sum(z => z.Betrag):N2} €"
              + (fehlerhaft > 0 ? $"   ·   {fehlerhaft} mit fehlenden Angaben (bitte beim Kunden ergänzen)" : "");

        // Creating is possible only with at least one selected row.
        ErstellenKnopf.IsEnabled = gewaehlt.Count > 0;
    }

    private void Erstellen_Click(object sender, RoutedEventArgs e)
    {
        // Commits a pending checkbox edit in the grid so the selection read next is current.
        Liste.CommitEdit();
        var gewaehlt = _zeilen.Where(z => z.Ausgewaehlt).Select(z => z.L).ToList();

        var dlg = new Microsoft.Win32.SaveFileDialog
        {
            FileName = $"Lastschriften_{DateTime.Now:yyyy-MM-dd_HHmm}.xml",
            Filter = "SEPA-Lastschriftdatei (*.xml)|*.xml",
        };
        // Cancelling the save dialog leaves the service untouched.
        if (dlg.ShowDialog(this) != true) return;

        try
        {
            // Only the file's name is passed on, not its folder.
            var (bytes, lauf) = _dienst.DateiErstellen(gewaehlt, Path.GetFileName(dlg.FileName));
            try
            {
                File.WriteAllBytes(dlg.FileName, bytes);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                // Die Datei gilt nicht als erstellt – sonst wäre die Rechnung erledigt, obwohl niemand sie hochladen kann.
                _dienst.LaufZuruecknehmen(lauf);
                Meldung.Fehler("Die Datei konnte nicht gespeichert werden.\n\n" + ex.Message);
                return;
            }

            Meldung.Info($"Die Lastschriftdatei mit {lauf.Anzahl} Lastschriften über {lauf.Summe:N2} € wurde gespeichert.\n\n"
                       + "Laden Sie sie jetzt im Online-Banking hoch. Sollte die Bank sie ablehnen, können Sie sie unter „Frühere Dateien“ zurücknehmen; die Rechnungen erscheinen dann wieder hier.");
            // Reloads so the list shows what the service reports as open after this run.
            Laden();
        }
        catch (InvalidOperationException ex)
        {
            // Service errors go into the error band, replacing any company hints shown there.
            FehlerBand.Visibility = Visibility.Visible;
            FehlerText.Text = ex.Message;
        }
    }

    private void Laeufe_Click(object sender, RoutedEventArgs e)
    {
        var laeufe = _dienst.Laeufe();
        if (laeufe.Count == 0)
        {
            Meldung.Info("Es wurden noch keine Lastschriftdateien erstellt.");
            return;
        }

        // The first entry is treated as the latest run and is the only one offered for undo.
        var letzter = laeufe[0];
        // At most ten runs are listed in the question.
        var liste = string.Join("\n", laeufe.Take(10).Select(l =>
            $"{l.Zeitpunkt:dd.MM.yyyy HH:mm}   {l.Dateiname}   {l.Anzahl} Lastschriften   {l.Summe:N2} €"));

        if (Meldung.Frage($"Zuletzt erstellte Dateien:\n\n{liste}\n\n"
                        + $"Die letzte Datei ({letzter.Dateiname}) zurücknehmen? "
                        + "Nur tun, wenn die Bank sie abgelehnt hat oder sie nicht hochgeladen wurde, sonst wird doppelt eingezogen."))
        {
            _dienst.LaufZuruecknehmen(letzter);
            Laden();
        }
    }
}
