/*
 * Lists the invoices between two dates, shows their totals and can save the list as CSV. The date
 * range comes either from a preset, computed from today's date in the constructor, or from the two
 * date pickers. Choosing a preset fills both pickers while the _setzt flag is raised and then
 * loads once; a date changed by hand loads directly. Saving writes the rows of the last load
 * through RechnungsausgangDienst.CsvSpeichern.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using BrataZa.Core.Dienste;

namespace BrataZa.App;

/// <summary>
/// Ausfuehrliche Liste der Rechnungen in einem Zeitraum – fuer den Steuerberater.
/// Standard ist der letzte Monat; ueber die Auswahlen im Fenster laesst sich
/// beliebig anderes waehlen, und die Liste laesst sich gleich als Excel-Datei
/// (CSV) ablegen.
/// </summary>
public partial class RechnungsausgangDialog : Window
{
    private List<AusgangZeile> _zeilen = [];
    /// <summary>
    /// Raised while a preset writes both pickers, so their change events do not load once per
    /// picker with a half-updated range.
    /// </summary>
    private bool _setzt;

    public RechnungsausgangDialog()
    {
        InitializeComponent();
        Fensterplatz.Begleiten(this, "Rechnungsausgang");

        var heute = DateOnly.FromDateTime(DateTime.Today);
        var monat = new DateOnly(heute.Year, heute.Month, 1);
        // First month of the quarter: in August (8), (7 / 3) * 3 + 1 = 7, so July 1.
        var quartal = new DateOnly(heute.Year, ((heute.Month - 1) / 3) * 3 + 1, 1);

        // Each end date is the day before the next period starts. For example, for a date in
        // March, "Letzter Monat" is February 1 to the last day of February, leap years included.
        ZeitraumAuswahl.ItemsSource = new[]
        {
            new Zeitraum("Dieser Monat", monat, monat.AddMonths(1).AddDays(-1)),
            new Zeitraum("Letzter Monat", monat.AddMonths(-1), monat.AddDays(-1)),
            new Zeitraum("Dieses Quartal", quartal, quartal.AddMonths(3).AddDays(-1)),
            new Zeitraum("Letztes Quartal", quartal.AddMonths(-3), quartal.AddDays(-1)),
            new Zeitraum("Dieses Jahr", new DateOnly(heute.Year, 1, 1), new DateOnly(heute.Year, 12, 31)),
            new Zeitraum("Letztes Jahr", new DateOnly(heute.Year - 1, 1, 1), new DateOnly(heute.Year - 1, 12, 31)),
        };
        // Index 1 is "Letzter Monat", the default range.
        ZeitraumAuswahl.SelectedIndex = 1;
    }

    private void Zeitraum_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (ZeitraumAuswahl.SelectedItem is not Zeitraum z) return;
        _setzt = true;
        Von.SelectedDate = z.Von.ToDateTime(TimeOnly.MinValue);
        Bis.SelectedDate = z.Bis.ToDateTime(TimeOnly.MinValue);
        _setzt = false;
        Laden();
    }

    private void Datum_Changed(object sender, SelectionChangedEventArgs e)
    {
        // Loads only for changes made by hand; preset changes load in Zeitraum_SelectionChanged.
        if (!_setzt) Laden();
    }

    private void Laden()
    {
        // If either picker is empty, nothing loads and the previous rows stay.
        if (Von.SelectedDate is not { } von || Bis.SelectedDate is not { } bis) return;
        _zeilen = new RechnungsausgangDienst(App.Db).Liste(
            DateOnly.FromDateTime(von), DateOnly.FromDateTime(bis));

        Liste.ItemsSource = _zeilen.Select(z => new AnzeigeZeile(z)).ToList();
        // USt is the 19 % and 7 % tax added together per invoice, matching the Steuer19und7
        // column.
        Summe.Text = _zeilen.Count == 0
            ? "Keine Rechnungen im Zeitraum."
            : $"{_zeilen.Count} Belege   ·   " +
              $"netto {_zeilen.Sum(z => z.Netto):N2} €   ·   " +
              $"USt {_zeilen.Sum(z => z.MwSt19 + z.MwSt7):N2} €   ·   " +
              $"brutto {_zeilen.Sum(z => z.Brutto):N2} €";
    }

    private void Speichern_Click(object sender, RoutedEventArgs e)
    {
        // The dates are used only for the file name; the saved rows are those from the last Laden.
        if (Von.SelectedDate is not { } von || Bis.SelectedDate is not { } bis) return;

        var dialog = new SaveFileDialog
        {
            FileName = $"Rechnungsausgang_{von:yyyy-MM-dd}_bis_{bis:yyyy-MM-dd}.csv",
            Filter = "Excel-Liste (*.csv)|*.csv",
        };
        if (dialog.ShowDialog(this) != true) return;

        // Only IO and access errors are reported; any other exception propagates.
        try
        {
            RechnungsausgangDienst.CsvSpeichern(_zeilen, dialog.FileName);
            Meldung.Info("Die Liste wurde gespeichert.");
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            Meldung.Fehler("Die Datei konnte nicht gespeichert werden.\n\n" + ex.Message);
        }
    }

    private record Zeitraum(string Text, DateOnly Von, DateOnly Bis)
    {
        /// <summary>
        /// Returns the label, so the selection box can show the preset by name.
        /// </summary>
        public override string ToString() => Text;
    }

    /// <summary>Eine Zeile zur Anzeige, mit zusammengelegter MwSt.-Spalte.</summary>
    public record AnzeigeZeile(AusgangZeile Z)
    {
        public string Nummer => Z.Nummer;
        public DateOnly Datum => Z.Datum;
        public string Kunde => Z.Kunde;
        public decimal Netto => Z.Netto;
        public decimal Steuer19und7 => Z.MwSt19 + Z.MwSt7;
        public decimal Brutto => Z.Brutto;
        public string Bezug => Z.Bezug;
    }
}
