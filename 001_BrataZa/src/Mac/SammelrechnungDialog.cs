/*
 * Builds a modal window that loads the open delivery notes once, lets the user tick them by
 * customer and cut-off date, and turns the ticked ones into one draft invoice per customer through
 * BelegDienst. The constructor fills _alle and wires each row's Geaendert event to SummeZeigen. It
 * then calls Anhaken before Zeigen, so the first summary already reflects the default ticks.
 * Sichtbar filters _alle by the chosen customer, and both the summary and Erstellen work only on
 * visible ticked rows. The static Zeigen awaits the closed window and returns Erstellt, which may
 * be empty.
 */
using System.Globalization;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using BrataZa.Core.Dienste;
using BrataZa.Core.Modelle;

namespace BrataZa.Mac;

/// <summary>
/// Listet alle offenen Lieferscheine und erstellt je Kunde eine Sammelrechnung. Vorgabe ist der
/// übergebene Kunde, sonst "Alle Kunden". Angehakt werden zunächst alle Lieferscheine bis zum
/// gewählten Tag.
/// </summary>
public class SammelrechnungDialog : Window
{
    private const string AlleKunden = "Alle Kunden";

    private static readonly CultureInfo De = new("de-DE");

    private readonly BelegDienst _dienst;
    private readonly List<Zeile> _alle;
    private readonly ComboBox _kundeAuswahl;
    private readonly CalendarDatePicker _bisDatum;
    private readonly DataGrid _liste;
    private readonly TextBlock _summe;
    private readonly Button _erstellen;
    private readonly Border _fehlerBand;
    private readonly TextBlock _fehlerText;
    /// <summary>
    /// Set while the constructor assigns the initial customer and date, so the change handlers
    /// neither re-tick nor rebuild the grid before the layout exists.
    /// </summary>
    private bool _laedt;

    /// <summary>Alle in diesem Dialog erstellten Rechnungen (Entwürfe).</summary>
    public List<Beleg> Erstellt { get; }

    private SammelrechnungDialog(int? kundeId)
    {
        _dienst = new BelegDienst(App.Db);
        _kundeAuswahl = new ComboBox { Width = 300 };
        _bisDatum = new CalendarDatePicker { Width = 150 };
        _liste = BelegDialogHilfe.Tabelle();
        _summe = new TextBlock { Margin = new Thickness(0, 8, 0, 0) };
        _erstellen = BelegDialogHilfe.Knopf("Rechnung erstellen",
            "Erstellt je Kunde eine Rechnung (Entwurf) aus den angehakten Lieferscheinen.", true);
        Erstellt = [];

        BelegDialogHilfe.Einrichten(this, "Sammelrechnung", 900, 600, 640, 420);
        _fehlerBand = BelegDialogHilfe.FehlerBand(out _fehlerText);
        ToolTip.SetTip(_kundeAuswahl, "Nur die Lieferscheine dieses Kunden zeigen.");
        ToolTip.SetTip(_bisDatum, "Angehakt werden alle Lieferscheine bis zu diesem Tag, z. B. bis Monatsende.");

        BelegDialogHilfe.HakenSpalte(_liste, "", "Ausgewaehlt");
        BelegDialogHilfe.Spalte(_liste, "Lieferschein", "Nummer", 150);
        // Sorting uses the DateOnly and decimal values rather than the formatted text, so 02.01.
        // of a later year sorts after 31.12.
        BelegDialogHilfe.Spalte(_liste, "vom", "Datum", 110).SortMemberPath = "DatumWert";
        BelegDialogHilfe.Spalte(_liste, "Kunde", "Kunde");
        BelegDialogHilfe.Spalte(_liste, "Betreff", "Betreff");
        BelegDialogHilfe.Spalte(_liste, "Brutto", "BetragText", breite: 110, rechts: true).SortMemberPath = "Betrag";

        _laedt = true;
        _alle = _dienst.OffeneLieferscheine().Select(l => new Zeile(l)).ToList();
        foreach (var z in _alle)
            z.Geaendert += SummeZeigen;
        var kunden = _alle.Select(z => z.Kunde).Distinct().OrderBy(k => k).ToList();
        _kundeAuswahl.ItemsSource = new[] { AlleKunden }.Concat(kunden).ToList();
        // The customer's display name comes from the first row with that KundeId. If that customer
        // has no open delivery note, vorgabe is null and "Alle Kunden" is selected instead.
        var vorgabe = kundeId is not null
            ? _alle.FirstOrDefault(z => z.L.KundeId == kundeId)?.Kunde : null;
        _kundeAuswahl.SelectedItem = vorgabe ?? AlleKunden;
        _bisDatum.SelectedDate = DateTime.Today;
        _laedt = false;

        // A customer change only refilters; the existing ticks are kept.
        _kundeAuswahl.SelectionChanged += (_, _) => { if (!_laedt) Zeigen(); };
        // A date change re-ticks every row, including hidden ones, and then redraws the grid.
        _bisDatum.SelectedDateChanged += (_, _) =>
        {
            if (_laedt)
                return;
            Anhaken();
            Zeigen();
        };

        var schliessen = BelegDialogHilfe.Knopf("Schließen", "Schließt das Fenster.");
        schliessen.IsCancel = true;
        schliessen.Click += (_, _) => Close();
        _erstellen.Click += (_, _) => Erstellen();

        Content = BelegDialogHilfe.Rahmen(
            (BelegDialogHilfe.Titel("Sammelrechnung aus Lieferscheinen"), Dock.Top),
            (BelegDialogHilfe.Leise(
                "Hier stehen alle Lieferscheine, die noch nicht abgerechnet sind. Haken Sie die gewünschten an: Je Kunde entsteht eine Rechnung als Entwurf, gegliedert nach Lieferscheinen, mit dem Leistungszeitraum vom ersten bis zum letzten Lieferschein. Bitte prüfen und dann wie gewohnt drucken oder senden.", null), Dock.Top),
            (new WrapPanel {
                    Margin = new Thickness(0, 0, 0, 10),
                    Children =
                    {
                        new TextBlock { Text = "Kunde", VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 8, 0) },
                        _kundeAuswahl,
                        new TextBlock { Text = "Lieferscheine bis", VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(20, 0, 8, 0) },
                        _bisDatum,
                    },
                }, Dock.Top),
            (_fehlerBand, Dock.Top),
            (BelegDialogHilfe.Fuss([], [_erstellen, schliessen]), Dock.Bottom),
            (_summe, Dock.Bottom),
            (_liste, null));

        Anhaken();
        Zeigen();
    }

    /// <summary>Zeigt den Dialog und liefert nach dem Schließen die erstellten Rechnungen.</summary>
    public static async Task<List<Beleg>> Zeigen(Window owner, int? kundeId = null)
    {
        var dialog = new SammelrechnungDialog(kundeId);
        await dialog.ShowDialog(owner);
        return dialog.Erstellt;
    }

    /// <summary>Zeilen des momentan gewählten Kunden.</summary>
    private IEnumerable<Zeile> Sichtbar
    {
        get
        {
            // Anything that is not a string, or is the "Alle Kunden" entry, shows every row.
            // Otherwise rows are matched by display name.
            if (_kundeAuswahl.SelectedItem is not string kunde || kunde == AlleKunden)
                return _alle;
            return _alle.Where(z => z.Kunde == kunde);
        }
    }

    /// <summary>Hakt alles an, was bis zum gewählten Tag inklusive liegt.</summary>
    private void Anhaken()
    {
        // Without a date, today is used. With a cut-off of 31.03., a note dated 31.03. is ticked
        // because the test is inclusive, and a note dated 01.04. is not.
        var bis = DateOnly.FromDateTime(_bisDatum.SelectedDate ?? DateTime.Today);
        foreach (var z in _alle)
            z.Ausgewaehlt = z.DatumWert <= bis;
    }

    /// <summary>Listet die sichtbaren Lieferscheine und fasst die Auswahl gleich zusammen.</summary>
    private void Zeigen()
    {
        _liste.ItemsSource = Sichtbar.ToList();
        SummeZeigen();
    }

    /// <summary>Die angehakten Lieferscheine.</summary>
    private List<Zeile> Auswahl => Sichtbar.Where(z => z.Ausgewaehlt).ToList();

    /// <summary>Fasst die angehakten Lieferscheine zusammen.</summary>
    private void SummeZeigen()
    {
        var gewählt = Auswahl;
        // Customers are counted by Schluessel, not by display name, so two customers with the same
        // name but different IDs count as two.
        var kunden = gewählt.Select(z => z.Schluessel).Distinct().Count();
        // The empty message appears only when there are no open notes at all. If the filter merely
        // hides every row, the text reads "0 Lieferscheine ausgewählt".
        _summe.Text = _alle.Count == 0
            ? "Keine offenen Lieferscheine."
            : $"{gewählt.Count} Lieferscheine ausgewählt   ·   {kunden} {(kunden == 1 ? "Kunde" : "Kunden")}   ·   {gewählt.Sum(z => z.Betrag).ToString("N2", De)} € brutto";
        _erstellen.Content = kunden > 1 ? $"{kunden} Rechnungen erstellen" : "Rechnung erstellen";
        _erstellen.IsEnabled = gewählt.Count > 0;
    }

    /// <summary>Erstellt je Kunde eine Sammelrechnung aus der Auswahl.</summary>
    private async void Erstellen()
    {
        // Commits a checkbox edit that is still pending, so the tick is applied before Auswahl is
        // read.
        _liste.CommitEdit();
        var probleme = new List<string>();
        // Each customer key becomes one call to Sammelrechnung with that customer's delivery
        // notes.
        foreach (var satz in Auswahl.GroupBy(z => z.Schluessel))
        {
            try
            {
                Erstellt.Add(_dienst.Sammelrechnung([.. satz.Select(z => z.L)]));
            }
            catch (InvalidOperationException ex)
            {
                // An InvalidOperationException is recorded with the customer's name, and the loop
                // goes on with the next customer. Other exception types are not caught here.
                probleme.Add($"{satz.First().Kunde}: {ex.Message}");
            }
        }

        if (probleme.Count > 0)
        {
            BelegDialogHilfe.FehlerSetzen(_fehlerBand, _fehlerText, string.Join("\n", probleme));
            // If every group failed, the dialog stays open with only the error band shown.
            if (Erstellt.Count == 0)
                return;
            // On partial success, shows how many invoices were created and which customers failed,
            // then closes the window.
            await Meldung.Info($"{Erstellt.Count} Rechnung(en) erstellt. Nicht erstellt:\n\n" +
                               _fehlerText.Text, "Sammelrechnung");
        }
        Close();
    }

    /// <summary>Anzeigewerte eines Lieferscheins mit Auswahlhaken.</summary>
    public sealed class Zeile : System.ComponentModel.INotifyPropertyChanged
    {
        public Zeile(Beleg l)
        {
            L = l;
        }

        /// <summary>Der Lieferschein selbst, zum Erstellen der Rechnung.</summary>
        public Beleg L { get; }

        public bool Ausgewaehlt
        {
            get;
            set
            {
                // Assigning an unchanged value returns early, so Anhaken setting the same tick
                // raises neither PropertyChanged nor Geaendert.
                if (field == value)
                    return;
                field = value;
                PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(nameof(Ausgewaehlt)));
                Geaendert?.Invoke();
            }
        }

        public string Nummer => L.Nummer;
        public string Datum => L.Datum.ToString("dd.MM.yyyy");
        public DateOnly DatumWert => L.Datum;
        /// <summary>
        /// An empty customer name is shown as a placeholder, but grouping still uses the empty name
        /// through Schluessel.
        /// </summary>
        public string Kunde => L.Kundenname == "" ? "– ohne Kunde –" : L.Kundenname;
        public string Betreff => L.Betreff;
        public decimal Betrag => L.SummeBrutto;
        public string BetragText => L.SummeBrutto.ToString("N2", De) + " €";
        /// <summary>
        /// The key prefixes a known KundeId with "#" so it cannot be confused with a free-text
        /// name. For example, ID 7 gives "#7", and with no ID the raw name is the key.
        /// </summary>
        public string Schluessel => L.KundeId is { } id ? $"#{id}" : L.Kundenname;

        public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;
        public event Action? Geaendert;
    }
}
