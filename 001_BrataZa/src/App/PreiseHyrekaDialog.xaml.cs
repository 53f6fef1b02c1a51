/*
 * Shows a preview of new prices read from a Hyreka database folder and writes the chosen ones
 * through HyrekaPreise only after the user confirms. Laden checks the folder, builds the preview,
 * wraps each PreisZeile in a Zeile for the grid and hooks every wrapper so that ticking or
 * unticking a row recounts the summary line. Choosing another folder reloads everything. Applying
 * first commits the grid edit, then asks, then hands all rows to the service and reloads, so the
 * grid shows the state after the run.
 */
using System.IO;
using System.Windows;
using Microsoft.Win32;
using BrataZa.Core.Import;

namespace BrataZa.App;

/// <summary>
/// Preise direkt aus der Hyreka-Datenbank (artikel.dbf und artikelpreis.dbf) ziehen.
/// Vorher sieht man jeden Artikel mit dem neuen Preis; erst der Klick auf
/// „Übernehmen“ schreibt etwas. Der Lauf steht in den bisherigen Übernahmen.
/// </summary>
public partial class PreiseHyrekaDialog : Window
{
    /// <summary>
    /// One service over App.Db is used for both the preview and the run.
    /// </summary>
    private readonly HyrekaPreise _dienst = new(App.Db);
    private string _ordner = HyrekaBankdaten.StandardOrdner;
    /// <summary>
    /// Stays null when the folder does not fit or reading failed; SummeZeigen then leaves out the
    /// note about tiered and customer prices.
    /// </summary>
    private PreisVorschau? _vorschau;
    private List<Zeile> _zeilen = [];

    /// <summary>
    /// Set to true after a successful run and never reset, so the caller can tell whether anything
    /// was written while the window was open.
    /// </summary>
    public bool Uebernommen { get; private set; }

    public PreiseHyrekaDialog()
    {
        InitializeComponent();
        Fensterplatz.Begleiten(this, "PreiseHyreka");
        Laden();
    }

    private void Laden()
    {
        OrdnerText.Text = "Hyreka-Datenbank: " + _ordner;
        // Clearing the rows and preview first means that after an error the list is empty and the
        // apply button ends up disabled.
        _zeilen = [];
        _vorschau = null;

        // Only IO, access, argument and index errors are shown in the band; any other exception
        // propagates.
        try
        {
            if (!HyrekaPreise.OrdnerPasst(_ordner))
            {
                Fehler("In diesem Ordner liegen keine Hyreka-Dateien artikel.dbf und artikelpreis.dbf. Bitte den Ordner „database\\Standard“ von Hyreka II wählen.");
            }
            else
            {
                _vorschau = _dienst.Vorschau(_ordner);
                _zeilen = _vorschau.Zeilen.Select(z => new Zeile(z)).ToList();
                // Passing null hides the error band left over from an earlier load.
                Fehler(null);
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException
            or ArgumentException or IndexOutOfRangeException)
        {
            Fehler("Die Hyreka-Daten konnten nicht gelesen werden: " + ex.Message);
        }

        // Fresh wrappers are made on each load, so handlers are attached only to the current rows.
        foreach (var z in _zeilen)
            z.PropertyChanged += (_, _) => SummeZeigen();
        Liste.ItemsSource = _zeilen;
        SummeZeigen();
    }

    private void Fehler(string? text)
    {
        FehlerBand.Visibility = text is null ? Visibility.Collapsed : Visibility.Visible;
        FehlerText.Text = text ?? "";
    }

    private void SummeZeigen()
    {
        var uebernehmen = _zeilen.Count(z => z.Uebernehmen);
        // Example: 3 tiered and 2 customer prices append a second line naming both counts; 0 and 0
        // append nothing.
        var zurueck = _vorschau is { Staffelpreise: var staffel, Kundenpreise: var kunden } && staffel + kunden > 0
            ? $"\nNoch nicht übernommen: {staffel} Staffelpreise (ab Menge) und {kunden} kundenbezogene Preise, die kann BrataZa noch nicht."
            : "";

        Summe.Text = _zeilen.Count == 0 ? ""
            : $"{_zeilen.Count} Artikel mit Preis in Hyreka   ·   " +
              $"{uebernehmen} werden übernommen   ·   {_zeilen.Count(z => !z.Moeglich)} nicht (siehe Hinweis){zurueck}";
        // Disabled when no row is ticked, which includes an empty list.
        UebernehmenKnopf.IsEnabled = uebernehmen > 0;
    }

    private void Ordner_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFolderDialog
        {
            Title = "Hyreka-Ordner „database\\Standard“ wählen",
            InitialDirectory = Directory.Exists(_ordner) ? _ordner : null,
        };
        // Cancelling keeps the old folder and skips the reload.
        if (dialog.ShowDialog(this) != true) return;

        _ordner = dialog.FolderName;
        Laden();
    }

    private void Uebernehmen_Click(object sender, RoutedEventArgs e)
    {
        // Writes a checkbox edit that is still open into its Zeile before the ticked rows are
        // counted.
        Liste.CommitEdit();
        var anzahl = _zeilen.Count(z => z.Uebernehmen);

        if (!Meldung.Frage($"Bei {anzahl} Artikeln den Preis aus Hyreka übernehmen?\n\n" +
                            "Du kannst das unter Einstellungen → Bisherige Datenübernahmen wieder rückgängig machen."))
            return;

        try
        {
            // Every row is passed, ticked or not; each carries its own Uebernehmen flag.
            var lauf = _dienst.Ausfuehren(_zeilen.Select(z => z.Z));
            Uebernommen = true;
            // Only the first line of the run's protocol is shown.
            Meldung.Info(lauf.Protokoll.Split('\n')[0]);
        }
        catch (InvalidOperationException ex)
        {
            Meldung.Fehler(ex.Message);
            // Returning here skips the reload, so the preview stays as it was.
            return;
        }

        Laden();
    }

    /// <summary>Eine Zeile der Vorschau: Artikel, bisheriger und neuer Preis und der Hinweis dazu.</summary>
    public sealed class Zeile : System.ComponentModel.INotifyPropertyChanged
    {
        public Zeile(PreisZeile z) => Z = z;

        public PreisZeile Z { get; }

        public bool Moeglich => Z.Moeglich;

        public bool Uebernehmen
        {
            get => Z.Uebernehmen;
            set
            {
                // A row that is not possible can never be ticked: value true with Moeglich false
                // stores false. The event is still raised so the checkbox and the summary follow
                // the stored value.
                Z.Uebernehmen = value && Moeglich;
                PropertyChanged?.Invoke(this, new(nameof(Uebernehmen)));
            }
        }

        public string? Nummer => Z.Artikelnummer;
        public string Bezeichnung => Z.Artikel?.Bezeichnung ?? "";
        public string Warengruppe => Z.Artikel?.Warengruppe?.Name ?? "";

        /// <summary>Der bisher hinterlegte Geschäftskundenpreis.</summary>
        public decimal? GkAlt => Z.Artikel?.PreisGeschaeftskunde;

        /// <summary>Der neue GK-Preis aus Hyreka.</summary>
        public decimal GkNeu => Z.GkHyreka;

        /// <summary>Der neue Endkundenpreis, wenn einer über null liegt.</summary>
        public decimal? Endkunde => Z.EndkundeNeu > 0 ? Z.EndkundeNeu : null;

        /// <summary>Der Endkundenpreis aus Hyreka.</summary>
        public decimal? EndkundeHyreka => Z.EndkundeHyreka;

        public string Hinweis => Z.Hinweis;

        public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;
    }
}
