/*
 * Lists a supplier's articles in a grid, shows when each was last ordered from that supplier and
 * in what quantity, and collects the quantities the user enters. The constructor loads all rows
 * into _alle once. Laden only filters that list for display, while the count and the result are
 * always read from _alle, so quantities entered stay in place when the search text changes.
 */
using System.Windows;
using System.Windows.Controls;
using BrataZa.Core.Modelle;

namespace BrataZa.App;

/// <summary>Artikel-Auswahl einer Bestellung: die Artikel des Lieferanten in einem Dialog auflisten, Menge eintragen, alle mit einem Rutsch – statt sie einzeln ins Bestellformular zu tippen.</summary>
public partial class BestellAuswahlDialog : Window
{
    /// <summary>Die gewählten Artikel mit ihrer Menge.</summary>
    public List<(Artikel Artikel, decimal Menge)> Ergebnis { get; } = [];

    /// <summary>
    /// The grid shows a filtered subset of these same row objects, so a quantity typed into a
    /// visible row is stored here as well.
    /// </summary>
    private readonly List<BestellZeile> _alle;

    public BestellAuswahlDialog(Kunde lieferant)
    {
        InitializeComponent();

        Fensterplatz.Begleiten(this, "Bestellauswahl");
        TitelText.Text = "Artikel von " + lieferant.Anzeigename;

        var artikel = new Core.Dienste.StammdatenDienst(App.Db).SucheArtikel(null, false, lieferant.Id);
        // These ids restrict the position query below to the supplier's own articles.
        var ids = artikel.Select(a => a.Id).ToList();

        // Zuletzt bestelltes (und in welcher Menge) je Artikel – die Erinnerung beim Nachbestellen
        var zuletzt = App.Db.Belegpositionen
            .Where(p => p.ArtikelId != null && ids.Contains(p.ArtikelId.Value))
            .Join(App.Db.Belege.Where(b => b.Art == Belegart.Bestellung && b.KundeId == lieferant.Id),
                p => p.BelegId, b => b.Id,
                (p, b) => new { ArtikelId = p.ArtikelId!.Value, b.Datum, p.Menge })
            .AsEnumerable()
            .GroupBy(x => x.ArtikelId)
            .ToDictionary(g => g.Key, g => g.OrderByDescending(x => x.Datum).First());

        // Rows are sorted by Bezeichnung; an article never ordered from this supplier gets an
        // empty last-order text.
        _alle = artikel.OrderBy(a => a.Bezeichnung)
            .Select(a => new BestellZeile(a, zuletzt.TryGetValue(a.Id, out var letzte)
                ? $"{letzte.Datum:dd.MM.yy} ({letzte.Menge:0.###})" : ""))
            .ToList();

        Laden();
        Loaded += (_, _) => Suche.Focus();
    }

    private void Laden()
    {
        var woerter = Suche.Text.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        // Every search word must appear in at least one of the three fields, ignoring case; empty
        // search text yields no words, so All is true and every row shows.
        var sicht = _alle.Where(z => woerter.All(w => z.Artikel.Bezeichnung.Contains(w, StringComparison.CurrentCultureIgnoreCase)
            || z.Artikel.Artikelnummer.Contains(w, StringComparison.CurrentCultureIgnoreCase)
            || z.Bestellnummer.Contains(w, StringComparison.CurrentCultureIgnoreCase))).ToList();
        Liste.ItemsSource = sicht;
        AnzahlZeigen();
    }

    private void AnzahlZeigen()
    {
        // A null or non-positive Menge is not counted, and hidden rows are counted too.
        var gewaehlt = _alle.Count(z => z.Menge is > 0);
        Anzahl.Text = $"{_alle.Count:N0} Artikel beim Lieferanten" + (gewaehlt > 0 ? $", {gewaehlt:N0} mit Menge" : "");
    }

    private void Suche_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
    {
        // Commits the open edit before ItemsSource is replaced, so a quantity still being typed is
        // not lost.
        Liste.CommitEdit(DataGridEditingUnit.Row, true);
        Laden();
    }

    private void Liste_CellEditEnding(object sender, DataGridCellEditEndingEventArgs e)
    {
        // Deferred to Background priority because the edited value is not yet written to the row
        // when CellEditEnding fires.
        Dispatcher.BeginInvoke(AnzahlZeigen, System.Windows.Threading.DispatcherPriority.Background);
    }

    private void Uebernehmen_Click(object sender, RoutedEventArgs e)
    {
        Liste.CommitEdit(DataGridEditingUnit.Row, true);
        Ergebnis.AddRange(_alle.Where(z => z.Menge is > 0).Select(z => (z.Artikel, z.Menge!.Value)));
        // With no positive quantity the dialog stays open; DialogResult true closes it.
        if (Ergebnis.Count == 0) { Meldung.Info("Bitte bei mindestens einem Artikel eine Menge eintragen."); return; }
        DialogResult = true;
    }
}
