/*
 * Loads a preview of bank connections from the folder in _ordner, wraps each row in a bindable
 * Zeile, and lets the user choose which rows are applied to customers. Laden rebuilds the list
 * from that folder. It shows an error band when kontodaten.dbf is missing or reading fails, and
 * hooks each row's change event to the counter. Uebernehmen_Click passes every underlying row to
 * _dienst.Ausfuehren, sets Uebernommen and reloads, so the list shows the state after the run.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Windows;
using Microsoft.Win32;
using BrataZa.Core.Import;
using BrataZa.Core.Modelle;

namespace BrataZa.App;

/// <summary>
/// Nimmt die Bankverbindungen aus Hyreka II in BrataZa auf.
/// </summary>
public partial class BankdatenDialog : Window
{
    /// <summary>
    /// Grid wrapper around one BankZeile; ticking or unticking raises PropertyChanged so the dialog
    /// can recount.
    /// </summary>
    public sealed class Zeile : INotifyPropertyChanged
    {
        public Zeile(BankZeile z)
        {
            Z = z;
            // Taken from the row's initial flag, so a row that arrives unselected can never be
            // selected later.
            Moeglich = z.Uebernehmen;
        }

        public BankZeile Z { get; }

        /// <summary>Ob die Zeile überhaupt übernommen werden kann.</summary>
        public bool Moeglich { get; }

        public bool Uebernehmen
        {
            get => Z.Uebernehmen;
            set
            {
                // The AND with Moeglich keeps impossible rows out: ticking one writes false into
                // the BankZeile, but the event still fires.
                Z.Uebernehmen = value && Moeglich;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Uebernehmen)));
            }
        }

        public string Nummer => Z.Kundennummer;
        /// <summary>
        /// Falls back to the account holder when no customer is linked.
        /// </summary>
        public string Kunde => Z.Kunde?.Anzeigename ?? Z.Kontoinhaber;
        public string Iban => Z.Iban;
        public string Bank => Z.Bank;
        /// <summary>
        /// Empty without a mandate; otherwise the reference followed by the date as day.month.year.
        /// </summary>
        public string Mandat => Z.HatMandat
            ? $"{Z.Mandatsreferenz} vom {Z.Mandatsdatum:dd.MM.yyyy}" : "";
        public string Hinweis => Z.Hinweis;

        public event PropertyChangedEventHandler? PropertyChanged;
    }

    private readonly HyrekaBankdaten _dienst = new(App.Db);
    private string _ordner = HyrekaBankdaten.StandardOrdner;
    private List<Zeile> _zeilen = [];

    public bool Uebernommen { get; private set; }

    public BankdatenDialog()
    {
        InitializeComponent();
        Fensterplatz.Begleiten(this, "Bankdaten");
        Laden();
    }

    private void Laden()
    {
        OrdnerText.Text = "Hyreka-Datenbank: " + _ordner;
        // Cleared first so that a failed read leaves an empty grid instead of the previous
        // folder's rows.
        _zeilen = [];
        try
        {
            if (!HyrekaBankdaten.OrdnerPasst(_ordner))
            {
                Fehler("In diesem Ordner liegt keine Hyreka-Datei kontodaten.dbf. " +
                       "Bitte den Ordner „database\\Standard“ von Hyreka II wählen.");
            }
            else
            {
                _zeilen = _dienst.Vorschau(_ordner).Select(z => new Zeile(z)).ToList();
                Fehler(null);
            }
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or ArgumentException
                                  or IndexOutOfRangeException)
        {
            // Only these exception types become a message in the band; any other exception
            // propagates.
            Fehler("Die Hyreka-Daten konnten nicht gelesen werden: " + e.Message);
        }

        // Handlers are attached to the freshly created rows on every load; the old rows are
        // dropped with the old list.
        foreach (var z in _zeilen)
        {
            // Der Zähler unten rechnet mit, also auch beim Abwählen einzelner Zeilen.
            z.PropertyChanged += (_, _) => SummeZeigen();
        }
        Liste.ItemsSource = _zeilen;
        SummeZeigen();
    }

    private void Fehler(string? text)
    {
        FehlerBand.Visibility = text == null ? Visibility.Collapsed : Visibility.Visible;
        FehlerText.Text = text ?? "";
    }

    private void SummeZeigen()
    {
        var ersetzt = _zeilen.Count(z => z.Uebernehmen);
        var mitMandat = _zeilen.Count(z => z.Uebernehmen && z.Z.HatMandat);
        // Counts rows that can never be applied, independent of the current selection.
        var difference = _zeilen.Count(z => !z.Moeglich);
        Summe.Text = _zeilen.Count == 0 ? ""
            : $"{_zeilen.Count} Bankverbindungen in Hyreka   ·   " +
              $"{ersetzt} werden übernommen, davon {mitMandat} mit SEPA-Mandat   ·   " +
              $"{difference} nicht (siehe Hinweis)";
        // Applying needs at least one selected row.
        UebernehmenKnopf.IsEnabled = ersetzt > 0;
    }

    private void Ordner_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFolderDialog
        {
            Title = "Hyreka-Ordner „database\\Standard“ wählen",
            InitialDirectory = Directory.Exists(_ordner) ? _ordner : null,
        };
        // Cancelling keeps the previous folder and list untouched.
        if (dialog.ShowDialog(this) != true)
        {
            return;
        }
        _ordner = dialog.FolderName;
        Laden();
    }

    private void Uebernehmen_Click(object sender, RoutedEventArgs e)
    {
        // Commits a pending grid edit so a checkbox toggled right before the click is counted.
        Liste.CommitEdit();
        var ersetzt = _zeilen.Count(z => z.Uebernehmen);
        if (!Meldung.Frage(
            $"Bei {ersetzt} Kunden die Bankverbindung ergänzen?\n\n" +
            "Du kannst das unter Einstellungen → Bisherige Datenübernahmen wieder rückgängig machen."))
        {
            return;
        }
        try
        {
            // All rows are passed, selected or not; the choice travels only in each BankZeile's
            // Uebernehmen flag.
            var lauf = _dienst.Ausfuehren(_zeilen.Select(z => z.Z), _ordner);
            Uebernommen = true;
            // Only the first line of the run's protocol is shown.
            Meldung.Info(lauf.Protokoll.Split('\n')[0]);
        }
        catch (InvalidOperationException ex)
        {
            // On failure the list is not reloaded and Uebernommen keeps its value.
            Meldung.Fehler(ex.Message);
            return;
        }
        Laden();
    }
}
