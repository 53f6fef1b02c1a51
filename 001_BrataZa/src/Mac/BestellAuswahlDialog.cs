/*
 * A modal window shows every article of one supplier with an editable quantity column and returns
 * the articles that were given a quantity. The constructor builds the rows once into _alle, adding
 * for each article the date and quantity of its latest order from this supplier. Laden filters
 * _alle into the grid without copying rows, so quantities typed into a row stay on that row while
 * the search changes. Uebernehmen collects rows with a positive quantity into _ergebnis and closes
 * the window. Zeigen awaits the closed window and hands back _ergebnis, which stays null on
 * cancel.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using BrataZa.Core.Dienste;
using BrataZa.Core.Modelle;
using Avalonia.Threading;

namespace BrataZa.Mac;

/// <summary>
/// Artikel-Auswahl für eine Bestellung.
///
/// Hier listen wir <b>alle Artikel des Lieferanten</b>, nicht nur diejenigen,
/// für die schon einmal bestellt wurde.
///
/// Jede Zeile bekommt ein (leeres) Feld für die Menge. Alle eingetragenen
/// Artikel gehen mit ihrer Menge auf einmal in die Bestellung.
///
/// Die Spalten "Best.-Nr." und "Zuletzt bestellt" zeigen, was Sie für
/// die Entscheidung brauchen. Die Suche filtert rein clientseitig.
/// </summary>
public class BestellAuswahlDialog : Window
{
    /// <summary>Zeile in der Auswahlliste — der Artikel mit der eingetragenen Menge.</summary>
    public sealed class BestellZeile
    {
        public BestellZeile(Artikel artikel, string zuletzt)
        {
            Artikel = artikel;
            Zuletzt = zuletzt;
        }

        public Artikel Artikel { get; }
        public decimal? Menge { get; set; }
        /// <summary>
        /// Text bound to the editable quantity column. The getter shows at most three decimals in
        /// German format (2.5 becomes "2,5") and shows an empty string when no quantity is set. The
        /// setter stores the value that PositionZeile.Zahl parses from the input.
        /// </summary>
        public string MengeText
        {
            get => Menge?.ToString("0.###", De) ?? "";
            set => Menge = PositionZeile.Zahl(value);
        }
        /// <summary>
        /// Falls back to the internal article number when the supplier's own number is an empty
        /// string.
        /// </summary>
        public string Bestellnummer => Artikel.LieferantenArtikelnummer != ""
            ? Artikel.LieferantenArtikelnummer : Artikel.Artikelnummer;
        public string Bezeichnung => Artikel.Bezeichnung;
        public string Einheit => Artikel.Einheit;
        public decimal? Einkaufspreis => Artikel.Einkaufspreis;
        public string EkText => Artikel.Einkaufspreis?.ToString("N2", De) ?? "";
        public string Zuletzt { get; }
    }

    private readonly List<BestellZeile> _alle;
    private readonly TextBox _suche = new() { Watermark = "Bezeichnung oder Nummer" };
    private readonly DataGrid _liste = BelegDialogHilfe.Tabelle(false);
    private readonly TextBlock _anzahl;
    private List<(Artikel Artikel, decimal Menge)>? _ergebnis;

    private BestellAuswahlDialog(Kunde lieferant)
    {
        BelegDialogHilfe.Einrichten(this, "Artikel des Lieferanten",
            breite: 860, hoehe: 600, minBreite: 560, minHoehe: 380);
        ToolTip.SetTip(_suche, "Bezeichnung oder Nummer");
        // The recount is posted to run later on the UI thread rather than inside the edit event
        // itself.
        _liste.CellEditEnded += (_, _) => Dispatcher.UIThread.Post(
            AnzahlZeigen, DispatcherPriority.Background);
        _anzahl = BelegDialogHilfe.Leise("", new Thickness(0, 8, 0, 0));

        // Sorting uses the decimal value instead of the text, so 10 sorts after 9 and not before
        // it.
        BelegDialogHilfe.Spalte(_liste, "Menge", "MengeText", 80, true, null, false).SortMemberPath = "Menge";
        BelegDialogHilfe.Spalte(_liste, "Best.-Nr.", nameof(BestellZeile.Bestellnummer), 110);
        BelegDialogHilfe.Spalte(_liste, "Bezeichnung", nameof(BestellZeile.Bezeichnung), 0);
        BelegDialogHilfe.Spalte(_liste, "Einheit", nameof(BestellZeile.Einheit), 80);
        // The price column also sorts on the number rather than on the formatted text.
        BelegDialogHilfe.Spalte(_liste, "EK netto", nameof(BestellZeile.EkText), 95, true).SortMemberPath = "Einkaufspreis";
        BelegDialogHilfe.Spalte(_liste, "Zuletzt bestellt", nameof(BestellZeile.Zuletzt), 125);
        _liste.Margin = new Thickness(0, 10, 0, 0);

        // ── Artikel dieses Lieferanten, mit der Menge der letzten Bestellung ─
        var artikel = new StammdatenDienst(App.Db).SucheArtikel(null, false, lieferant.Id);
        var artikelIds = artikel.Select(a => a.Id).ToList();
        // Joins the positions of these articles with this supplier's orders. AsEnumerable does the
        // grouping in memory, and each group keeps only its newest entry by date, so an article
        // ordered twice shows only the later order.
        var zuletzt = App.Db.Belegpositionen
            .Where(p => p.ArtikelId != null && artikelIds.Contains(p.ArtikelId.Value))
            .Join(App.Db.Belege.Where(b => b.Art == Belegart.Bestellung && b.KundeId == lieferant.Id),
                p => p.BelegId, b => b.Id, (p, b) => new { p.ArtikelId, b.Datum, p.Menge })
            .AsEnumerable()
            .GroupBy(x => x.ArtikelId!.Value)
            .ToDictionary(g => g.Key, g => g.OrderByDescending(x => x.Datum).First());

        // Rows are sorted by description once. Because _alle owns the rows, every entered quantity
        // lives there.
        _alle = artikel
            .OrderBy(a => a.Bezeichnung)
            .Select(a => new BestellZeile(a, zuletzt.TryGetValue(a.Id, out var z) ? $"{z.Datum:dd.MM.yy} ({z.Menge.ToString("0.###", De)})" : ""))
            .ToList();

        // Commits the open cell first, so a quantity still being typed is stored before the grid
        // gets a new ItemsSource.
        _suche.TextChanged += (_, _) => { _liste.CommitEdit(); Laden(); };

        var uebernehmen = BelegDialogHilfe.Knopf("In die Bestellung übernehmen",
            "Übernimmt alle Artikel mit eingetragener Menge in die Bestellung.", true);
        uebernehmen.Click += (_, _) => Uebernehmen();

        var abbrechen = BelegDialogHilfe.Knopf("Abbrechen", "Schließt das Fenster, ohne etwas zu übernehmen.");
        abbrechen.IsCancel = true;
        abbrechen.Click += (_, _) => Close();

        var titel = BelegDialogHilfe.Titel($"Artikel von {lieferant.Anzeigename}");
        titel.Margin = new Thickness(0, 0, 0, 4);

        Content = BelegDialogHilfe.Rahmen(
            (titel, Dock.Top),
            (BelegDialogHilfe.Leise("Tragen Sie bei den Artikeln, die Sie bestellen möchten, die Menge ein. " +
                "Artikel ohne Menge werden nicht übernommen.", new Thickness(0, 0, 0, 10)), Dock.Top),
            (_suche, Dock.Top),
            (BelegDialogHilfe.Fuss([], [uebernehmen, abbrechen]), Dock.Bottom),
            (_anzahl, Dock.Bottom),
            (_liste, null));
        Laden();
        Opened += (_, _) => _suche.Focus();
    }

    /// <summary>Übernommene Artikel mit Menge, oder null bei Abbruch.</summary>
    public static async Task<List<(Artikel Artikel, decimal Menge)>?> Zeigen(Window owner, Kunde lieferant)
    {
        var d = new BestellAuswahlDialog(lieferant);
        await d.ShowDialog(owner);
        // Stays null when the window is closed with Abbrechen or any other way than Uebernehmen.
        return d._ergebnis;
    }

    private void Laden()
    {
        // Each word must occur, ignoring case, in the description, the article number or the order
        // number. "schraube 8" keeps only rows that match both words, and an empty search keeps
        // all rows.
        var woerter = (_suche.Text ?? "").Split(' ', StringSplitOptions.RemoveEmptyEntries);
        _liste.ItemsSource = _alle
            .Where(z => woerter.All(w => z.Artikel.Bezeichnung.Contains(w, StringComparison.CurrentCultureIgnoreCase)
                || z.Artikel.Artikelnummer.Contains(w, StringComparison.CurrentCultureIgnoreCase)
                || z.Bestellnummer.Contains(w, StringComparison.CurrentCultureIgnoreCase)))
            .ToList();
        AnzahlZeigen();
    }

    private void AnzahlZeigen()
    {
        // Counts across all rows, visible or filtered out. A null, zero or negative quantity does
        // not count.
        var mit = _alle.Count(z => z.Menge is > 0);
        _anzahl.Text = _alle.Count.ToString("N0", De) + " Artikel beim Lieferanten"
            + (mit > 0 ? ", " + mit.ToString("N0", De) + " mit Menge" : "");
    }

    private async void Uebernehmen()
    {
        // Without this commit, a quantity still open in a cell would be missing from the
        // selection.
        _liste.CommitEdit();
        var auswahl = _alle
            .Where(z => z.Menge is > 0)
            .Select(z => (z.Artikel, Menge: z.Menge!.Value))
            .ToList();
        // If nothing was chosen, the window stays open and _ergebnis remains unset.
        if (auswahl.Count == 0)
        {
            await Meldung.Info("Bitte bei mindestens einem Artikel eine Menge eintragen.", "BrataZa");
            return;
        }
        _ergebnis = auswahl;
        Close();
    }

    /// <summary>
    /// German culture gives decimal commas and thousands dots in all displayed numbers.
    /// </summary>
    private static readonly System.Globalization.CultureInfo De = new("de-DE");
}
