/*
 * Lists either the open invoices or the recently paid ones, switched by `_bezahlte`, and lets the
 * user mark the selected rows as paid, reopen them, write a dunning letter for exactly one row, or
 * open an invoice. Each handler creates a new `MahnDienst` on `App.Db`. Every handler that changes
 * data then calls `Anzeigen`, which rebuilds the list, summary, empty text and button labels for
 * the current mode. `Zeile` wraps a `Beleg` with an optional `OffenePosten`, so both modes bind to
 * the same columns.
 */
using System.Windows;
using System.Windows.Controls;
using BrataZa.Core.Dienste;
using BrataZa.Core.Modelle;

namespace BrataZa.App.Seiten;

public partial class MahnungSeite : UserControl
{
    private readonly HauptFenster _fenster;
    /// <summary>
    /// False shows open invoices and true shows recently paid ones. This flag also decides whether
    /// the paid button marks rows paid or reopens them.
    /// </summary>
    private bool _bezahlte;

    public MahnungSeite(HauptFenster fenster)
    {
        InitializeComponent();
        _fenster = fenster;
        // Defaults the payment date to today. `Bezahlt_Click` also falls back to today if the
        // picker is cleared.
        BezahltDatum.SelectedDate = DateTime.Today;
        Anzeigen();
    }

    private static DateOnly Heute => DateOnly.FromDateTime(DateTime.Today);

    private void Anzeigen()
    {
        var dienst = new MahnDienst(App.Db);
        List<Zeile> zeilen;
        if (_bezahlte)
        {
            // Die kürzlich bezahlten Rechnungen, eine zurückholen, falls sie versehentlich als bezahlt markiert wurden
            zeilen = dienst.ZuletztBezahlt(50).Select(b => new Zeile(b, null)).ToList();
            UebersichtText.Text = "Zuletzt als bezahlt markiert. Versehentlich markiert? Rechnung wählen und „Wieder offen“.";
        }
        else
        {
            // Whether the direct-debit checkbox is ticked is passed to `Offene`, so toggling it
            // changes which invoices are listed.
            var offene = dienst.Offene(Heute, LastschriftCheck.IsChecked == true);
            zeilen = offene.Select(o => new Zeile(o.Beleg, o)).ToList();
            var ueberfaellig = offene.Where(o => o.Ueberfaellig).ToList();
            UebersichtText.Text = offene.Count == 0
                ? "Keine offenen Rechnungen."
                : $"{offene.Count} offen über {offene.Sum(o => o.Beleg.SummeBrutto):N2} €, " +
                  $"davon {ueberfaellig.Count} überfällig über {ueberfaellig.Sum(o => o.Beleg.SummeBrutto):N2} €.";
        }

        Liste.ItemsSource = zeilen;
        LeerText.Visibility = zeilen.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        LeerText.Text = _bezahlte ? "Noch keine Rechnung als bezahlt markiert." : "Keine offenen Rechnungen. Alles bezahlt.";
        var offeneAnsicht = !_bezahlte;
        // The chained assignment gives all three date and dunning controls the same visibility.
        // `LastschriftCheck` below uses `Hidden` instead, so it keeps its layout space.
        MahnKnopf.Visibility = AmText.Visibility = BezahltDatum.Visibility = offeneAnsicht ? Visibility.Visible : Visibility.Collapsed;
        LastschriftCheck.Visibility = _bezahlte ? Visibility.Hidden : Visibility.Visible;
        BezahltKnopf.Content = _bezahlte ? "Wieder offen" : "Bezahlt";
        UmschaltKnopf.Content = _bezahlte ? "Zurück zu den offenen Rechnungen" : "Zuletzt bezahlte anzeigen";
    }

    /// <summary>
    /// Returns the selected rows, or an empty list when nothing is selected.
    /// </summary>
    private List<Zeile> Gewaehlt() => Liste.SelectedItems.OfType<Zeile>().ToList();

    private void Lastschrift_Click(object sender, RoutedEventArgs e) => Anzeigen();

    private void Bezahlte_Click(object sender, RoutedEventArgs e)
    {
        _bezahlte = !_bezahlte;
        Anzeigen();
    }

    private void Bezahlt_Click(object sender, RoutedEventArgs e)
    {
        var zeilen = Gewaehlt();
        if (zeilen.Count == 0)
        {
            Meldung.Info("Bitte zuerst eine oder mehrere Rechnungen in der Liste anklicken.");
            return;
        }
        var dienst = new MahnDienst(App.Db);
        if (_bezahlte)
        {
            // Zurück auf offen
            foreach (var z in zeilen) dienst.WiederOffen(z.B.Id);
        }
        else
        {
            DateOnly tag = BezahltDatum.SelectedDate is { } d ? DateOnly.FromDateTime(d) : Heute;
            // Mehrere auf einmal nur nach Rückfrage, ein einzelnes Ausgleichen bleibt ohne Nachfrage
            if (zeilen.Count > 1 && !Meldung.Frage($"{zeilen.Count} Rechnungen über {zeilen.Sum(z => z.Betrag):N2} € als bezahlt am {tag:dd.MM.yyyy} markieren?"))
                return;
            dienst.Bezahlt(zeilen.Select(z => z.B.Id), tag);
        }
        Anzeigen();
    }

    private void Mahnen_Click(object sender, RoutedEventArgs e)
    {
        var zeilen = Gewaehlt();
        if (zeilen.Count != 1)
        {
            Meldung.Info("Bitte genau eine Rechnung in der Liste anklicken.");
            return;
        }
        var zeile = zeilen[0];
        // Warns only for open rows whose next stage is not yet due and whose stage is below 3.
        // Stage 3 or higher, or a row from the paid view, goes straight to `Erstellen`.
        if (zeile.O is { NaechsteStufeMoeglich: false } && zeile.B.Mahnstufe < 3)
        {
            // Noch vor der Frist: nur auf Nachfrage, damit nicht versehentlich zu früh gemahnt wird.
            var grund = zeile.B.Mahnstufe == 0
                ? $"Die Rechnung ist erst am {zeile.Faellig:dd.MM.yyyy} fällig."
                : $"Die Frist der letzten {MahnDienst.StufeName(zeile.B.Mahnstufe)} läuft noch bis {zeile.O.NaechsteAb?.AddDays(-1):dd.MM.yyyy}.";
            if (!Meldung.Frage(grund + " Trotzdem jetzt schreiben?")) return;
        }
        try
        {
            // Dated today; the new letter is then opened in the main window via its Id.
            var brief = new MahnDienst(App.Db).Erstellen(zeile.B.Id, Heute);
            _fenster.ZeigeBrief(brief.Id);
        }
        catch (InvalidOperationException ex)
        {
            // The exception message from `Erstellen` is shown to the user as it is.
            Meldung.Info(ex.Message);
        }
    }

    private void Oeffnen_Click(object sender, RoutedEventArgs e)
    {
        // With several rows selected, only the first one is opened.
        var zeile = Gewaehlt().FirstOrDefault();
        if (zeile is not null) _fenster.ZeigeBeleg(zeile.B);
    }

    private void Liste_DoubleClick(object sender, System.Windows.Input.MouseButtonEventArgs e) => Oeffnen_Click(sender, e);

    public record Zeile(Beleg B, OffenePosten? O)
    {
        public string Nummer => B.Nummer;
        public string Kunde => B.Kundenname;
        public DateOnly Datum => B.Datum;
        public DateOnly Faellig => B.Faellig;
        public decimal Betrag => B.SummeBrutto;
        /// <summary>
        /// Shows overdue days for open rows, otherwise the payment date for paid ones, otherwise
        /// nothing.
        /// </summary>
        public string UeberfaelligText => O is not null && O.TageUeberfaellig > 0
            ? $"{O.TageUeberfaellig} Tage"
            : B.BezahltAm is { } ba ? $"bez. {ba:dd.MM.}" : "";
        public string Stand => B.Mahnstufe == 0 ? "–" : $"{MahnDienst.StufeName(B.Mahnstufe)} vom {B.LetzteMahnungAm:dd.MM.yyyy}";
        /// <summary>
        /// At stage 1 with the next stage not yet allowed, this reads as the stage-2 name plus "ab"
        /// and the `NaechsteAb` date.
        /// </summary>
        public string Naechster => O is null ? ""
            : B.Mahnstufe >= 3 ? "Mahnbescheid oder Inkasso prüfen"
            : O.NaechsteStufeMoeglich ? MahnDienst.StufeName(B.Mahnstufe + 1) + " möglich"
            : $"{MahnDienst.StufeName(B.Mahnstufe + 1)} ab {O.NaechsteAb:dd.MM.yyyy}";
    }
}
