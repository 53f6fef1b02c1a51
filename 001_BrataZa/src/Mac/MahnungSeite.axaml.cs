/*
 * Avalonia page for dunning work: it lists open invoices with an overdue summary or, once toggled,
 * up to 50 recently paid ones. Every action writes through a freshly created MahnDienst and then
 * calls Anzeigen, which reloads the list, the summary text and the button labels. The _bezahlte
 * flag switches the page between these two modes and changes what the Bezahlt button does. Opening
 * an invoice or a letter is passed to the host through the two events.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.VisualTree;
using BrataZa.Core.Dienste;
using BrataZa.Core.Modelle;

namespace BrataZa.Mac;

public partial class MahnungSeite : UserControl
{
    /// <summary>
    /// False shows open invoices (work mode) and true shows the recently paid ones; only
    /// Bezahlte_Click toggles it.
    /// </summary>
    private bool _bezahlte;

    /// <summary>
    /// If the host leaves BriefOeffnen unsubscribed, Mahnen_Click falls back to creating and
    /// opening the PDF itself.
    /// </summary>
    public event Action<int>? BelegOeffnen;
    public event Action<int>? BriefOeffnen;

    /// <summary>
    /// Reads the settings from the database on every access, so the value is never cached.
    /// </summary>
    public static bool Sichtbar => App.Db.HoleEinstellungen().MahnwesenAktiv;

    public MahnungSeite()
    {
        InitializeComponent();
        BezahltDatum.SelectedDate = DateTime.Today;
    }

    private static DateOnly Heute => DateOnly.FromDateTime(DateTime.Today);

    public void Zeigen()
    {
        // Refills the payment date only if the user cleared it, so a date picked earlier is kept.
        BezahltDatum.SelectedDate ??= DateTime.Today;
        Anzeigen();
    }

    /// <summary>
    /// Navigation is never blocked because each action saves immediately and the page holds no
    /// unsaved edits.
    /// </summary>
    public Task<bool> DarfVerlassen() => Task.FromResult(true);

    // ============================================================
    // A N Z E I G E N  -  die offenen oder die zuletzt bezahlten
    // ============================================================
    private void Anzeigen()
    {
        var dienst = new MahnDienst(App.Db);

        List<MahnZeile> zeilen;
        if (_bezahlte)
        {
            // Paid rows carry no open-item data (null), so the overdue check in Mahnen_Click does
            // not apply to them.
            zeilen = dienst.ZuletztBezahlt(50).Select(b => new MahnZeile(b, null)).ToList();

            UebersichtText.Text =
                "Zuletzt als bezahlt markiert. Versehentlich markiert? Rechnung wählen und „Wieder offen“.";
        }
        else
        {
            var offene = dienst.Offene(Heute, LastschriftCheck.IsChecked == true);
            zeilen = offene.Select(o => new MahnZeile(o.Beleg, o)).ToList();

            var ueberfaellig = offene.Where(o => o.Ueberfaellig).ToList();
            // For example, 3 open invoices totalling 450 with one overdue at 200 give "3 offen
            // über 450,00 €, davon 1 überfällig über 200,00 €." when the culture uses a decimal
            // comma.
            UebersichtText.Text = offene.Count == 0
                ? "Keine offenen Rechnungen."
                : $"{offene.Count} offen über {offene.Sum(o => o.Beleg.SummeBrutto):N2} €, " +
                  $"davon {ueberfaellig.Count} überfällig über " +
                  $"{ueberfaellig.Sum(o => o.Beleg.SummeBrutto):N2} €.";
        }

        Liste.ItemsSource = zeilen;
        LeerText.IsVisible = zeilen.Count == 0;
        LeerText.Text = _bezahlte
            ? "Noch keine Rechnung als bezahlt markiert."
            : "Keine offenen Rechnungen. Alles bezahlt.";

        // Schaltflächen und Datum nur im Arbeitsmodus, Schaltflächen beschriften
        MahnKnopf.IsVisible = AmText.IsVisible = BezahltDatum.IsVisible = !_bezahlte;
        // The checkbox stays in the layout but becomes invisible and unclickable, rather than
        // being removed like the buttons above.
        LastschriftCheck.Opacity = _bezahlte ? 0 : 1;
        LastschriftCheck.IsHitTestVisible = !_bezahlte;
        BezahltKnopf.Content = _bezahlte ? "Wieder offen" : "Bezahlt";
        UmschaltKnopf.Content = _bezahlte
            ? "Zurück zu den offenen Rechnungen"
            : "Zuletzt bezahlte anzeigen";
    }

    /// <summary>
    /// Returns every selected row, so callers must handle zero, one or many.
    /// </summary>
    private List<MahnZeile> Gewaehlt() => Liste.SelectedItems.OfType<MahnZeile>().ToList();

    // ============================================================
    // E V E N T S
    // ============================================================
    private void Lastschrift_Click(object? sender, RoutedEventArgs e) => Anzeigen();

    private void Bezahlte_Click(object? sender, RoutedEventArgs e)
    {
        _bezahlte = !_bezahlte;
        Anzeigen();
    }

    private async void Bezahlt_Click(object? sender, RoutedEventArgs e)
    {
        var gewaehlt = Gewaehlt();
        if (gewaehlt.Count == 0)
        {
            await Meldung.Info("Bitte zuerst eine oder mehrere Rechnungen in der Liste anklicken.");
            return;
        }

        var dienst = new MahnDienst(App.Db);
        if (_bezahlte)
        {
            // Reopening needs no confirmation and handles each invoice with its own call.
            foreach (var z in gewaehlt) dienst.WiederOffen(z.B.Id);
        }
        else
        {
            var datum = DateOnly.FromDateTime(BezahltDatum.SelectedDate ?? DateTime.Today);
            // A single invoice is marked without asking. Two invoices of 100 and 50 would first
            // ask to mark 150,00 € as paid on the chosen date.
            if (gewaehlt.Count > 1 && !await Meldung.Frage(
                    $"{gewaehlt.Count} Rechnungen über {gewaehlt.Sum(z => z.Betrag):N2} € als bezahlt am " +
                    $"{datum:dd.MM.yyyy} markieren?",
                    "Als bezahlt markieren", "Abbrechen")) return;
            dienst.Bezahlt(gewaehlt.Select(z => z.B.Id), datum);
        }
        Anzeigen();
    }

    private async void Mahnen_Click(object? sender, RoutedEventArgs e)
    {
        var gewaehlt = Gewaehlt();
        if (gewaehlt.Count != 1)
        {
            await Meldung.Info("Bitte genau eine Rechnung in der Liste anklicken.");
            return;
        }
        var z = gewaehlt[0];

        // The warning appears only for open rows whose next stage is not yet allowed and whose
        // stage is below 3. At stage 0 the due date is shown, and otherwise the shown deadline is
        // the day before NaechsteAb.
        if (z.O is { NaechsteStufeMoeglich: false } && z.B.Mahnstufe < 3)
        {
            var hinweis = z.B.Mahnstufe == 0
                ? $"Die Rechnung ist erst am {z.B.Faellig:dd.MM.yyyy} fällig."
                : $"Die Frist der letzten {MahnDienst.StufeName(z.B.Mahnstufe)} läuft noch bis " +
                  $"{z.O.NaechsteAb?.AddDays(-1):dd.MM.yyyy}.";
            if (!await Meldung.Frage(hinweis + " Trotzdem jetzt schreiben?", "Trotzdem schreiben", "Abbrechen"))
                return;
        }

        Brief brief;
        try
        {
            // Refusals from Erstellen arrive as InvalidOperationException, and their message is
            // shown unchanged.
            brief = new MahnDienst(App.Db).Erstellen(z.B.Id, Heute);
        }
        catch (InvalidOperationException ex)
        {
            await Meldung.Info(ex.Message);
            return;
        }

        // The list is refreshed as soon as the letter is saved, before control passes to the host.
        Anzeigen();

        if (BriefOeffnen is not null)
        {
            BriefOeffnen(brief.Id);
            return;
        }

        // Fallback ohne Briefe-Seite: PDF direkt erzeugen und zeigen.
        try
        {
            BelegSeite.PdfOeffnen(App.Ausgabe.BriefPdf(brief, false));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidOperationException)
        {
            // Only file, access and invalid-operation errors are reported here, and the letter
            // stays saved either way.
            await Meldung.Info(
                "Die " + MahnDienst.StufeName(brief.Mahnstufe) + " ist gespeichert, das PDF konnte aber " +
                "nicht erstellt werden: " + ex.Message);
        }
    }

    private void Oeffnen_Click(object? sender, RoutedEventArgs e)
    {
        // With several rows selected, only the first one is opened.
        var z = Gewaehlt().FirstOrDefault();
        if (z is not null) BelegOeffnen?.Invoke(z.B.Id);
    }

    private void Liste_DoubleTapped(object? sender, TappedEventArgs e)
    {
        // The double tap only counts when it lands inside a data row, not on the header or on
        // empty space.
        if (e.Source is Avalonia.Visual v && v.FindAncestorOfType<DataGridRow>(true) is not null)
            Oeffnen_Click(sender, e);
    }

    private void Liste_KeyDown(object? sender, KeyEventArgs e)
    {
        // Accepts Cmd or Ctrl with A, and marks the key as handled so the default handling does
        // not run as well.
        if (e.Key == Key.A && (e.KeyModifiers.HasFlag(KeyModifiers.Meta) ||
                               e.KeyModifiers.HasFlag(KeyModifiers.Control)))
        {
            Liste.SelectAll();
            e.Handled = true;
        }
    }
}
