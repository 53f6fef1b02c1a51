/*
 * Computes sales figures for a chosen date range and fills text fields and charts from an
 * AuswertungDienst built on App.Db. The constructor restores saved filter choices through
 * Spaltenbreiten, then sets _bereit and runs Aktualisieren once. After that, period, date and grid
 * changes trigger a full refresh, while the article sort and the articles/product-groups toggle
 * only redraw the top-articles chart through ArtikelZeigen. Each refresh recomputes the inclusive
 * range from today's date via Zeitraum.
 */
using System.Windows;
using System.Windows.Controls;
using System.Globalization;
using BrataZa.Core.Dienste;
using BrataZa.Core.Modelle;
using Microsoft.EntityFrameworkCore;

namespace BrataZa.App.Seiten;

/// <summary>Auswertung: KPIs, Verlauf und Ranglisten für den gewählten Zeitraum.</summary>
public partial class AuswertungSeite : UserControl
{
    /// <summary>
    /// All numbers are formatted with German separators, so N2 turns 1234.5 into "1.234,50".
    /// </summary>
    private static readonly CultureInfo De = CultureInfo.GetCultureInfo("de-DE");
    /// <summary>
    /// Stays false until restoring has finished, so selection events raised while
    /// StandWiederherstellen sets indices return early instead of refreshing with half-restored
    /// filters.
    /// </summary>
    private bool _bereit;

    public AuswertungSeite()
    {
        InitializeComponent();
        StandWiederherstellen();
        _bereit = true;
        // Runs the single initial refresh now that every filter holds its restored value.
        Aktualisieren();
    }

    /// <summary>Letzte Auswahl der Filter wiederherstellen und danach jede Änderung merken.</summary>
    private void StandWiederherstellen()
    {
        Wert(ZeitraumAuswahl, "Auswertung.Zeitraum");
        Wert(RasterAuswahl, "Auswertung.Raster");
        Wert(ArtikelSortierung, "Auswertung.Sortierung");
        // Matches only a stored value above zero; the toggle handlers below store 1 for product
        // groups and 0 for articles.
        if (Spaltenbreiten.Wert("Auswertung.Warengruppen") is > 0)
        {
            ZeigeWarengruppen.IsChecked = true;
        }
        // Zeitraum_Changed returned early during restore, so the free range panel and its default
        // dates have to be set here.
        if ((ZeitraumAuswahl.SelectedItem as ComboBoxItem)?.Tag as string == "frei")
        {
            FreiBereich.Visibility = Visibility.Visible;
            VonDatum.SelectedDate = new DateTime(DateTime.Today.Year, 1, 1);
            BisDatum.SelectedDate = DateTime.Today;
        }
        // Handlers are attached only after restoring, so applying saved indices does not write
        // them back.
        ZeitraumAuswahl.SelectionChanged += (_, _) => Spaltenbreiten.WertMerken("Auswertung.Zeitraum", ZeitraumAuswahl.SelectedIndex);
        RasterAuswahl.SelectionChanged += (_, _) => Spaltenbreiten.WertMerken("Auswertung.Raster", RasterAuswahl.SelectedIndex);
        ArtikelSortierung.SelectionChanged += (_, _) => Spaltenbreiten.WertMerken("Auswertung.Sortierung", ArtikelSortierung.SelectedIndex);
        ZeigeArtikel.Checked += (_, _) => Spaltenbreiten.WertMerken("Auswertung.Warengruppen", 0);
        ZeigeWarengruppen.Checked += (_, _) => Spaltenbreiten.WertMerken("Auswertung.Warengruppen", 1);
    }

    /// <summary>Gewählter Zeitraum als Datumsbereich (jeweils inklusive).</summary>
    private (DateOnly Von, DateOnly Bis) Zeitraum()
    {
        var heute = DateOnly.FromDateTime(DateTime.Today);
        var monat = new DateOnly(heute.Year, heute.Month, 1);
        // Quarter start is computed from the month: in August, (8 - 1) / 3 * 3 + 1 = 7 gives 1
        // July to 30 September. "12monate" covers the current month plus the eleven before it. An
        // unknown or missing tag falls back to the current calendar year.
        return (ZeitraumAuswahl.SelectedItem as ComboBoxItem)?.Tag as string switch
        {
            "heute" => (heute, heute),
            "woche" => (AuswertungDienst.Anfang(heute, Raster.Woche), AuswertungDienst.Anfang(heute, Raster.Woche).AddDays(6)),
            "monat" => (monat, monat.AddMonths(1).AddDays(-1)),
            "vormonat" => (monat.AddMonths(-1), monat.AddDays(-1)),
            "quartal" => (new DateOnly(heute.Year, (heute.Month - 1) / 3 * 3 + 1, 1),
                          new DateOnly(heute.Year, (heute.Month - 1) / 3 * 3 + 1, 1).AddMonths(3).AddDays(-1)),
            "vorjahr" => (new DateOnly(heute.Year - 1, 1, 1), new DateOnly(heute.Year - 1, 12, 31)),
            "12monate" => (monat.AddMonths(-11), monat.AddMonths(1).AddDays(-1)),
            "alle" => (ErstesRechnungsdatum(heute), new DateOnly(heute.Year, 12, 31)),
            "frei" => (VonDatum.SelectedDate is { } v ? DateOnly.FromDateTime(v) : monat,
                       BisDatum.SelectedDate is { } b ? DateOnly.FromDateTime(b) : heute),
            _ => (new DateOnly(heute.Year, 1, 1), new DateOnly(heute.Year, 12, 31))
        };
    }

    /// <summary>Jahresanfang der ältesten Rechnung, ersatzweise der des laufenden Jahres, wenn noch keine vorliegt.</summary>
    private static DateOnly ErstesRechnungsdatum(DateOnly heute)
        => new((App.Db.Belege.Where(b => b.Art == Belegart.Rechnung).Select(b => (DateOnly?)b.Datum).Min() ?? heute).Year, 1, 1);

    private void Aktualisieren()
    {
        if (!_bereit) return;
        var (von, bis) = Zeitraum();
        // A free range entered backwards is swapped rather than rejected.
        if (bis < von) (von, bis) = (bis, von);

        // A non-empty grid tag must be an exact Raster name for Enum.Parse. An empty tag leaves
        // the choice to RasterFuer.
        var raster = (RasterAuswahl.SelectedItem as ComboBoxItem)?.Tag as string is { Length: > 0 } r
            ? Enum.Parse<Raster>(r)
            : AuswertungDienst.RasterFuer(von, bis);
        // Example: a 401-day range chosen with a daily grid is shown per month instead.
        if (raster == Raster.Tag && bis.DayNumber - von.DayNumber > 400) raster = Raster.Monat;   // Tagesraster nur für kurze Zeiträume, sonst geht die Zeitachse unter

        var dienst = new AuswertungDienst(App.Db);
        ZeitraumText.Text = von == bis ? $"{von:dd.MM.yyyy}" : $"{von:dd.MM.yyyy} bis {bis:dd.MM.yyyy}";

        var k = dienst.Kennzahlen(von, bis);
        UmsatzText.Text = k.Netto.ToString("N2", De) + " €";
        // Without a prior-year value, Veraenderung is null and a fallback text is shown. Negative
        // changes use a typographic minus, so -4.26 becomes "−4,3".
        VorjahrText.Text = k.Veraenderung is { } v ? $"{v.ToString("+0.0;−0.0", De)} % zum Vorjahreszeitraum ({k.VorjahrNetto!.Value.ToString("N0", De)} €)" : "Kein Vorjahresumsatz zum Vergleich";
        RechnungenText.Text = k.Rechnungen.ToString(De);
        BruttoText.Text = "brutto " + k.Brutto.ToString("N2", De) + " €";
        KundenText.Text = k.Kunden.ToString(De);
        DurchschnittText.Text = k.Durchschnitt.ToString("N2", De) + " €";

        // Verlauf im gewählten Raster
        VerlaufTitel.Text = raster switch
        {
            Raster.Tag => "Umsatz je Tag",
            Raster.Woche => "Umsatz je Woche",
            Raster.Monat => "Umsatz je Monat",
            _ => "Umsatz je Jahr"
        };
        // The tooltip shows a single date for one-day buckets and a from–to span otherwise.
        Verlauf.Werte = dienst.Verlauf(von, bis, raster).Select(a => new DiagrammWert(a.Bezeichnung, (double)a.Netto,
            $"{(a.Von == a.Bis ? a.Von.ToString("dd.MM.yyyy") : $"{a.Von:dd.MM.} – {a.Bis:dd.MM.yyyy}")}: {a.Netto.ToString("N2", De)} € netto, {a.Rechnungen} Rechnung(en)")).ToList();

        ArtikelZeigen(dienst, von, bis);

        TopKunden.Werte = dienst.Kunden(von, bis, 10).Select(x => new DiagrammWert(x.Name, (double)x.Netto, $"{x.Name}: {x.Netto.ToString("N2", De)} € netto aus {x.Anzahl} Rechnung(en)")).ToList();
        // int.MaxValue asks for every product group, not a top list.
        Warengruppen.Werte = dienst.Warengruppen(von, bis, int.MaxValue).Select(x => new DiagrammWert(x.Name, (double)x.Netto, "")).ToList();
        Kundentypen.Werte = dienst.Kundentypen(von, bis).Select(x => new DiagrammWert(x.Name, (double)x.Netto, "")).ToList();

        var kategorien = dienst.Kategorien(von, bis);
        // The category card appears if categories are configured in the settings or if any revenue
        // falls into a named category. Otherwise the card is hidden and the table source is
        // cleared.
        var auswertung = BelegDienst.Kategorien(App.Db.HoleEinstellungen()).Count > 0 || kategorien.Any(k => k.Name != "ohne Kategorie");
        KategorienKarte.Visibility = auswertung ? Visibility.Visible : Visibility.Collapsed;
        KategorienTabelle.ItemsSource = auswertung ? kategorien : null;
    }

    /// <summary>Rangliste der meistverkauften Artikel; "Warengruppen" wechselt auf die Verteilung nach Warengruppe.</summary>
    private void ArtikelZeigen(AuswertungDienst dienst, DateOnly von, DateOnly bis)
    {
        var nachWarengruppe = ZeigeWarengruppen.IsChecked == true;
        ArtikelSortierung.Visibility = nachWarengruppe ? Visibility.Collapsed : Visibility.Visible;
        if (nachWarengruppe)
        {
            TopArtikel.Werte = dienst.Warengruppen(von, bis, 10).Select(x => new DiagrammWert(x.Name, (double)x.Netto, $"{x.Name}: {x.Netto.ToString("N2", De)} € netto in {x.Anzahl} Rechnung(en)")).ToList();
            return;
        }
        // Sort index 1 means ranking by quantity, any other index by the service's own order.
        var nachMenge = ArtikelSortierung.SelectedIndex == 1;
        var liste = dienst.Artikel(von, bis, nachMenge ? 1000 : 10);   // größere Liste holen, bevor sie nach Menge neu geordnet wird
        if (nachMenge) liste = liste.OrderByDescending(x => x.Menge).Take(10).ToList();
        TopArtikel.Werte = liste.Select(x =>
        {
            // Quantities drop trailing zeros, so 2.50 shows as "2,5" followed by the unit.
            var name = nachMenge ? $"{x.Name} ({x.Menge.ToString("0.##", De)} {x.Einheit})" : x.Name;
            return new DiagrammWert(name, (double)x.Netto, $"{x.Name}: {x.Menge.ToString("0.##", De)} {x.Einheit}, {x.Netto.ToString("N2", De)} € netto in {x.Anzahl} Rechnung(en)");
        }).ToList();
    }

    private void Zeitraum_Changed(object sender, SelectionChangedEventArgs e)
    {
        if (!_bereit) return;
        var frei = (ZeitraumAuswahl.SelectedItem as ComboBoxItem)?.Tag as string == "frei";
        FreiBereich.Visibility = frei ? Visibility.Visible : Visibility.Collapsed;
        // Dates are filled only when Von is empty, so returning to the free range keeps the dates
        // entered before.
        if (frei && VonDatum.SelectedDate is null) { VonDatum.SelectedDate = new DateTime(DateTime.Today.Year, 1, 1); BisDatum.SelectedDate = DateTime.Today; }
        Aktualisieren();
    }

    private void Datum_Changed(object sender, SelectionChangedEventArgs e) => Aktualisieren();

    private void Raster_Changed(object sender, SelectionChangedEventArgs e) => Aktualisieren();
    /// <summary>
    /// Forwards with null event args, which ArtikelSortierung_Changed never reads.
    /// </summary>
    private void Beste_Changed(object sender, RoutedEventArgs e) => ArtikelSortierung_Changed(sender, null!);

    /// <summary>
    /// Redraws only the top-articles chart; the key figures and other charts stay as they are.
    /// </summary>
    private void ArtikelSortierung_Changed(object sender, SelectionChangedEventArgs e)
    {
        if (!_bereit) return;
        var (von, bis) = Zeitraum();
        if (bis < von) (von, bis) = (bis, von);
        ArtikelZeigen(new AuswertungDienst(App.Db), von, bis);
    }

    /// <summary>
    /// Applies a stored index only if it lies within 0 to Items.Count - 1, so an out-of-range value
    /// keeps the selection from XAML.
    /// </summary>
    internal static void Wert(ComboBox c, string name)
    { if (Spaltenbreiten.Wert(name) is { } w && w >= 0 && w < c.Items.Count) c.SelectedIndex = (int)w; }
}
