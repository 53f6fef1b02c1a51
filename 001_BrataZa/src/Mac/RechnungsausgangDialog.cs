/*
 * Shows a modal list of outgoing invoices for a date span, with totals, and can export it as a CSV
 * file. Picking a preset period sets both date pickers under a guard flag and then loads once;
 * changing a picker by hand reloads straight away. Laden fetches rows from RechnungsausgangDienst,
 * keeps them in _zeilen, wraps them in AnzeigeZeile for the grid and writes the totals line.
 * Speichern writes the last loaded _zeilen to a path the user chooses. The constructor ends by
 * selecting a preset, and that selection triggers the first load.
 */
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using Avalonia.Controls;
using Avalonia.Layout;
using BrataZa.Core.Dienste;

namespace BrataZa.Mac;

/// <summary>
/// Alle festgeschriebenen Rechnungen und Stornorechnungen einer Zeitspanne, mit der
/// Rechnungsnummer als Spalte neben Netto, Steuer und Brutto.
/// </summary>
public class RechnungsausgangDialog : Window
{
    private sealed record Zeitraum(string Text, DateOnly Von, DateOnly Bis)
    {
        public override string ToString() => Text;
    }

    /// <summary>
    /// Each column has a formatted string for display and a raw value for sorting, so
    /// SortMemberPath can sort dates and amounts by value instead of by text. Steuer is the sum of
    /// the 19 % and 7 % VAT amounts.
    /// </summary>
    public sealed record AnzeigeZeile(AusgangZeile Z)
    {
        public string Nummer => Z.Nummer;
        public DateOnly DatumWert => Z.Datum;
        public string Datum => Z.Datum.ToString("dd.MM.yyyy");
        public string Kunde => Z.Kunde;
        public decimal NettoWert => Z.Netto;
        public string Netto => Z.Netto.ToString("N2", De);
        public decimal SteuerWert => Z.MwSt19 + Z.MwSt7;
        public string Steuer => SteuerWert.ToString("N2", De);
        public decimal BruttoWert => Z.Brutto;
        public string Brutto => Z.Brutto.ToString("N2", De);
        public string Bezug => Z.Bezug;
    }

    /// <summary>
    /// Formats with a decimal comma and a thousands dot, e.g. 1234.5 is shown as "1.234,50".
    /// </summary>
    private static readonly CultureInfo De = new("de-DE");

    private readonly ComboBox _zeitraum = new() { Width = 190 };
    private readonly CalendarDatePicker _von = new() { Width = 150 };
    private readonly CalendarDatePicker _bis = new() { Width = 150 };
    private readonly DataGrid _liste = BelegDialogHilfe.Tabelle(true);
    private readonly TextBlock _summe = new() { Margin = new(0, 8, 0, 0) };

    /// <summary>
    /// Holds the rows of the last load; Speichern exports these, not the grid's current sort order.
    /// </summary>
    private List<AusgangZeile> _zeilen = [];
    /// <summary>
    /// True while ZeitraumGewaehlt writes both pickers, so their change handlers do not load a
    /// range in which only one end has been updated.
    /// </summary>
    private bool _setzt;

    private RechnungsausgangDialog()
    {
        BelegDialogHilfe.Einrichten(this, "Rechnungsausgangsliste", 820, 560, 600, 400);

        BelegDialogHilfe.Spalte(_liste, "Nummer", "Nummer", 135);
        BelegDialogHilfe.Spalte(_liste, "Datum", "Datum", 110).SortMemberPath = "DatumWert";
        BelegDialogHilfe.Spalte(_liste, "Kunde", "Kunde");
        BelegDialogHilfe.Spalte(_liste, "Netto", "Netto", 95, true).SortMemberPath = "NettoWert";
        BelegDialogHilfe.Spalte(_liste, "USt", "Steuer", 85, true).SortMemberPath = "SteuerWert";
        BelegDialogHilfe.Spalte(_liste, "Brutto", "Brutto", 95, true).SortMemberPath = "BruttoWert";
        BelegDialogHilfe.Spalte(_liste, "Bezug", "Bezug", 150);

        var jetzt = DateOnly.FromDateTime(DateTime.Today);
        var monatVon = new DateOnly(jetzt.Year, jetzt.Month, 1);
        // Finds the first month of the quarter, e.g. month 5 gives 4 / 3 * 3 + 1 = 4 (April), and
        // month 12 gives 11 / 3 * 3 + 1 = 10.
        var quartalVon = new DateOnly(jetzt.Year, (jetzt.Month - 1) / 3 * 3 + 1, 1);

        // Each end date is inclusive: the start plus one month (or three) minus one day is the
        // last day, so short months and leap years come out right. Stepping back from a January
        // quarter start moves into October of the previous year.
        _zeitraum.ItemsSource = new Zeitraum[]
        {
            new("Dieser Monat", monatVon, monatVon.AddMonths(1).AddDays(-1)),
            new("Letzter Monat", monatVon.AddMonths(-1), monatVon.AddDays(-1)),
            new("Dieses Quartal", quartalVon, quartalVon.AddMonths(3).AddDays(-1)),
            new("Letztes Quartal", quartalVon.AddMonths(-3), quartalVon.AddDays(-1)),
            new("Dieses Jahr", new(jetzt.Year, 1, 1), new(jetzt.Year, 12, 31)),
            new("Letztes Jahr", new(jetzt.Year - 1, 1, 1), new(jetzt.Year - 1, 12, 31))
        };
        _zeitraum.SelectionChanged += (_, _) => ZeitraumGewaehlt();
        _von.SelectedDateChanged += (_, _) => { if (!_setzt) Laden(); };
        _bis.SelectedDateChanged += (_, _) => { if (!_setzt) Laden(); };

        var zeitraum = new StackPanel { Orientation = Orientation.Horizontal };
        zeitraum.Children.Add(Feld("Zeitraum", _zeitraum));
        zeitraum.Children.Add(Feld("von", _von));
        zeitraum.Children.Add(Feld("bis", _bis));
        _liste.Margin = new(0, 12, 0, 0);

        var speichern = BelegDialogHilfe.Knopf("Als Datei speichern …",
                                               "Speichert die Liste als Excel-Datei, z. B. für Ihren Steuerberater.", true);
        speichern.Click += (_, _) => Speichern();
        var schliessen = BelegDialogHilfe.Knopf("Schließen", "Schließt das Fenster.", false);
        schliessen.IsCancel = true;
        schliessen.Click += (_, _) => Close();

        Content = BelegDialogHilfe.Rahmen(
        [
            (BelegDialogHilfe.Titel("Rechnungsausgangsliste"), Dock.Top),
            (BelegDialogHilfe.Leise(
                "Alle festgeschriebenen Rechnungen und Stornorechnungen im Zeitraum, z. B. für den Steuerberater. Die Datei öffnet sich in Excel oder Numbers."),
             Dock.Top),
            (zeitraum, Dock.Top),
            (BelegDialogHilfe.Fuss([], [speichern, schliessen]), Dock.Bottom),
            (_summe, Dock.Bottom),
            (_liste, null)
        ]);

        // Setting the index raises SelectionChanged, which runs ZeitraumGewaehlt and the first
        // Laden, so it has to come after the handlers and the grid are set up.
        _zeitraum.SelectedIndex = 1;
    }

    /// <summary>Öffnet den Rechnungsausgang als Fenster.</summary>
    public static Task Zeigen(Window owner) => new RechnungsausgangDialog().ShowDialog(owner);

    /// <summary>
    /// Stacks a label above the given control, with a right margin that spaces out neighbouring
    /// fields in a row.
    /// </summary>
    internal static StackPanel Feld(string text, Control control)
    {
        var feld = new StackPanel { Margin = new(0, 0, 10, 0) };
        feld.Children.Add(BelegDialogHilfe.Feld(text));
        feld.Children.Add(control);
        return feld;
    }

    private void ZeitraumGewaehlt()
    {
        // An empty selection or an item that is not a preset changes nothing.
        if (_zeitraum.SelectedItem is not Zeitraum z) return;
        _setzt = true;
        _von.SelectedDate = z.Von.ToDateTime(TimeOnly.MinValue);
        _bis.SelectedDate = z.Bis.ToDateTime(TimeOnly.MinValue);
        _setzt = false;
        Laden();
    }

    private void Laden()
    {
        // If either picker is cleared, nothing is loaded and the grid keeps its previous rows.
        if (_von.SelectedDate is not { } von || _bis.SelectedDate is not { } bis) return;

        var dienst = new RechnungsausgangDienst(App.Db);
        _zeilen = dienst.Liste(DateOnly.FromDateTime(von), DateOnly.FromDateTime(bis));
        _liste.ItemsSource = _zeilen.Select(z => new AnzeigeZeile(z)).ToList();

        // The totals are summed from the raw decimals, not from the formatted strings.
        _summe.Text = _zeilen.Count == 0
            ? "Keine Rechnungen im Zeitraum."
            : string.Format(De, "{0} Belege   ·   netto {1:N2} €   ·   USt {2:N2} €   ·   brutto {3:N2} €",
                            _zeilen.Count, _zeilen.Sum(z => z.Netto), _zeilen.Sum(z => z.MwSt19 + z.MwSt7),
                            _zeilen.Sum(z => z.Brutto));
    }

    private async void Speichern()
    {
        if (_von.SelectedDate is not { } von || _bis.SelectedDate is not { } bis) return;

        // The suggested file name comes from the current pickers, while the content comes from
        // _zeilen.
        var datei = await BelegDialogHilfe.SpeicherPfad(
            this, "Rechnungsausgangsliste speichern",
            $"Rechnungsausgang_{von:yyyy-MM-dd}_bis_{bis:yyyy-MM-dd}.csv", "csv", "Excel-Liste (CSV)");
        // A null path means the user cancelled the save dialog.
        if (datei == null) return;

        try
        {
            RechnungsausgangDienst.CsvSpeichern(_zeilen, datei);
            await Meldung.Info("Die Liste wurde gespeichert.", "BrataZa");
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            await Meldung.Info("Die Datei konnte nicht gespeichert werden." + "\n\n" + ex.Message, "BrataZa");
        }
    }
}
