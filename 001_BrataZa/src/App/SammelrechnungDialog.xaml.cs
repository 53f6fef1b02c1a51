/*
 * Loads the open delivery notes from BelegDienst, lets the user filter them by customer name and
 * tick them, then creates one collective invoice per customer key. Each Zeile wraps one Beleg and
 * raises Geaendert whenever its tick is set, so the summary and the button stay current. The
 * _laedt flag mutes the selection handlers while the constructor fills the combo box and date
 * picker. After setup, ticking and display run once explicitly. Created invoices collect in
 * Erstellt, and failed groups are listed in the error band.
 */
using System.Windows;
using System.Windows.Controls;
using BrataZa.Core.Dienste;
using BrataZa.Core.Modelle;

namespace BrataZa.App;

/// <summary>Mehrere Lieferscheine zu je einer Rechnung bündeln.</summary>
public partial class SammelrechnungDialog : Window
{
    const string AlleKunden = "Alle Kunden";
    private readonly BelegDienst _dienst = new(App.Db);
    private List<Zeile> _alle = [];
    private bool _laedt;

    /// <summary>Die im Dialog erstellten Rechnungen (für den Aufrufer).</summary>
    public List<Beleg> Erstellt { get; } = [];

    public SammelrechnungDialog(int? kundeId = null)
    {
        InitializeComponent();
        Fensterplatz.Begleiten(this, "Sammelrechnung");
        _laedt = true;
        _alle = _dienst.OffeneLieferscheine().Select(l => new Zeile(l)).ToList();
        foreach (var z in _alle) z.Geaendert += SummeZeigen;
        var kunden = _alle.Select(z => z.Kunde).Distinct().OrderBy(k => k).ToList();
        KundeAuswahl.ItemsSource = new[] { AlleKunden }.Concat(kunden).ToList();
        // A kundeId that matches no open note gives null here, so the filter falls back to all
        // customers.
        var start = kundeId != null ? _alle.FirstOrDefault(z => z.L.KundeId == kundeId)?.Kunde : null;
        KundeAuswahl.SelectedItem = start ?? AlleKunden;
        BisDatum.SelectedDate = DateTime.Today;
        _laedt = false;
        Anhaken();
        Zeigen();
    }

    /// <summary>Angezeigt wird die Auswahl; geprüft werden aber alle der Liste.</summary>
    private IEnumerable<Zeile> Sichtbar =>
        KundeAuswahl.SelectedItem is string k && k != AlleKunden
            ? _alle.Where(z => z.Kunde == k)
            : _alle;

    /// <summary>Alles bis zum Enddatum anhaken, alles danach abhaken.</summary>
    private void Anhaken()
    {
        // With no date picked, today is the limit. A note dated on the limit day stays ticked,
        // since the comparison is inclusive.
        var bis = DateOnly.FromDateTime(BisDatum.SelectedDate ?? DateTime.Today);
        // Ticks every row, hidden ones too, but only visible ticked rows count in Auswahl.
        foreach (var z in _alle) z.Ausgewaehlt = z.Datum <= bis;
    }

    private void Zeigen()
    {
        Liste.ItemsSource = Sichtbar.ToList();
        SummeZeigen();
    }

    private void Filter_Changed(object sender, SelectionChangedEventArgs e)
    {
        if (!_laedt) Zeigen();
    }

    private void Bis_Changed(object sender, SelectionChangedEventArgs e)
    {
        if (_laedt) return;
        Anhaken();
        Zeigen();
    }

    private List<Zeile> Auswahl => Sichtbar.Where(z => z.Ausgewaehlt).ToList();

    private void SummeZeigen()
    {
        var sel = Auswahl;
        // Counts keys, not names. Two records both named "Meier", with ids 4 and 9, are shown
        // under one filter entry but count as two customers and get two invoices.
        var kunden = sel.Select(z => z.Schluessel).Distinct().Count();
        Summe.Text = _alle.Count == 0
            ? "Keine offenen Lieferscheine."
            : $"{sel.Count} Lieferscheine ausgewählt" +
              $"   ·   {kunden} {(kunden == 1 ? "Kunde" : "Kunden")}" +
              $"   ·   {sel.Sum(z => z.Betrag):N2} € brutto";
        // For example, five ticked notes spread over three keys label the button "3 Rechnungen
        // erstellen".
        ErstellenKnopf.Content = kunden > 1
            ? $"{kunden} Rechnungen erstellen" : "Rechnung erstellen";
        ErstellenKnopf.IsEnabled = sel.Count > 0;
    }

    private void Erstellen_Click(object sender, RoutedEventArgs e)
    {
        // Commits a pending checkbox edit in the grid, so Auswahl reads the current ticks.
        Liste.CommitEdit();
        var fehler = new List<string>();
        foreach (var gruppe in Auswahl.GroupBy(z => z.Schluessel))
        {
            try
            {
                // Each group's Beleg objects go to the service together. One group failing does
                // not stop the others.
                Erstellt.Add(_dienst.Sammelrechnung(gruppe.Select(z => z.L).ToList()));
            }
            catch (InvalidOperationException ex)
            {
                fehler.Add(gruppe.First().Kunde + ": " + ex.Message);
            }
        }
        if (fehler.Count > 0)
        {
            FehlerBand.Visibility = Visibility.Visible;
            FehlerText.Text = string.Join("\n", fehler);
            // If nothing was created, the dialog stays open and shows only the error band.
            if (Erstellt.Count == 0) return;
            MessageBox.Show(this, $"{Erstellt.Count} Rechnung(en) erstellt. Nicht erstellt:" +
                "\n\n" + FehlerText.Text, "Sammelrechnung",
                MessageBoxButton.OK, MessageBoxImage.Information);
        }
        // Closes the dialog as successful even when some groups failed.
        DialogResult = true;
    }

    public sealed class Zeile(Beleg l) : System.ComponentModel.INotifyPropertyChanged
    {
        public Beleg L { get; } = l;

        private bool _ausgewaehlt;
        public bool Ausgewaehlt
        {
            get => _ausgewaehlt;
            set
            {
                // Both events fire on every assignment, even when the value is unchanged.
                _ausgewaehlt = value;
                PropertyChanged?.Invoke(this, new(nameof(Ausgewaehlt)));
                Geaendert?.Invoke();
            }
        }

        public string Nummer => L.Nummer;
        public DateOnly Datum => L.Datum;
        /// <summary>
        /// The placeholder only affects display and the filter. Schluessel still uses the raw empty
        /// name when there is no id.
        /// </summary>
        public string Kunde => L.Kundenname == "" ? "– ohne Kunde –" : L.Kundenname;
        public string Betreff => L.Betreff;
        public decimal Betrag => L.SummeBrutto;

        /// <summary>Schlüssel je Kunde: gleicher Kundenname
        /// an zwei Datensätzen ist nicht derselbe Kunde.</summary>
        public string Schluessel => L.KundeId is int id ? $"#{id}" : L.Kundenname;

        public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;
        /// <summary>Eine Zeile der Sammelrechnung meldet ihr Auswählen.</summary>
        public event Action? Geaendert;
    }
}
