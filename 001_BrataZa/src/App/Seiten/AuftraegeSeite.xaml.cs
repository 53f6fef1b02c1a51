/*
 * Lists receipts of kind Auftragsbestaetigung from BelegDienst, filtered by the search box, and
 * lets the user open, derive, convert or delete the selected one. Each action except the filter
 * needs a selected BelegZeile, and navigation goes through the enclosing HauptFenster, being
 * skipped when the page sits in no such window. Each call creates a new BelegDienst over App.Db.
 */
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using BrataZa.App;
using BrataZa.Core.Dienste;
using BrataZa.Core.Modelle;

namespace BrataZa.App.Seiten;

/// <summary>
/// Aufträge sind Belege mit Typ Auftrag — die Nummer wird beim Speichern vergeben.
/// Im Dokument lässt sich der Auftrag zur AB umwandeln.
/// </summary>
public partial class AuftraegeSeite : Page
{
    public AuftraegeSeite()
    {
        InitializeComponent();
        // Runs after InitializeComponent because it reads SuchFeld and Liste.
        Laden();
    }

    private void Laden()
    {
        // Trimmed and lower-cased once, so matching ignores case and outer spaces; e.g. " Köln "
        // becomes "köln" and finds "KÖLN"; an empty term keeps every row.
        var such = SuchFeld.Text.Trim().ToLowerInvariant();
        // Kunde and Ort are matched on their display values from BelegZeile, while the number
        // comes from the raw receipt.
        Liste.ItemsSource = new BelegDienst(App.Db).Liste(Belegart.Auftragsbestaetigung, "").Select(b => new BelegZeile(b))
            .Where(z =>
                such.Length == 0
                || z.Beleg.Nummer.ToLowerInvariant().Contains(such)
                || z.Kunde.ToLowerInvariant().Contains(such)
                || z.Ort.ToLowerInvariant().Contains(such))
            .ToList();
    }

    private void SuchFeld_TextChanged(object sender, TextChangedEventArgs e) => Laden();
    private void Liste_DoppelKlick(object sender, System.Windows.Input.MouseButtonEventArgs e) => Oeffnen();

    private void Bearbeiten_Klick(object sender, RoutedEventArgs e) => Oeffnen();

    private void Neu_Klick(object sender, RoutedEventArgs e)
    {
        if (Window.GetWindow(this) is not HauptFenster m) return;
        // NeuFuer(null) runs only if Inhalt then holds a BelegSeite; otherwise nothing more
        // happens.
        m.Oeffne("Auftraege");
        (m.Inhalt.Content as BelegSeite)?.NeuFuer(null);
    }

    private void Oeffnen()
    {
        if (Liste.SelectedItem is not BelegZeile z) return;
        if (Window.GetWindow(this) is HauptFenster m) m.ZeigeBeleg(z.Beleg);
    }

    private void Duplizieren_Klick(object sender, RoutedEventArgs e)
    {
        if (Liste.SelectedItem is not BelegZeile z) return;
        if (Window.GetWindow(this) is HauptFenster m)
            m.ZeigeBeleg(new BelegDienst(App.Db).Weiterfuehren(z.Beleg, Belegart.Auftragsbestaetigung));
    }

    private void ZumKunden_Klick(object sender, RoutedEventArgs e)
    {
        if (Liste.SelectedItem is not BelegZeile z) return;
        if (Window.GetWindow(this) is HauptFenster m && z.Beleg.KundeId is { } id) m.ZeigeKunde(id);
    }

    private void Umwandeln_Klick(object sender, RoutedEventArgs e)
    {
        if (Liste.SelectedItem is not BelegZeile z) return;
        if (!Meldung.Frage("Diesen Auftrag als Auftragsbestätigung führen? Die Nummer bleibt, der Typ wechselt.")) return;

        var beleg = z.Beleg;
        // Art is set on the listed object itself; an InvalidOperationException from Speichern
        // shows its message and skips navigation.
        beleg.Art = Belegart.Auftragsbestaetigung;
        try { new BelegDienst(App.Db).Speichern(beleg); }
        catch (InvalidOperationException fehler)
        {
            Meldung.Fehler(fehler.Message);
            return;
        }
        if (Window.GetWindow(this) is HauptFenster m) m.ZeigeBeleg(beleg);
    }

    private void Loeschen_Klick(object sender, RoutedEventArgs e)
    {
        if (Liste.SelectedItem is not BelegZeile z) return;
        if (!Meldung.Frage($"Auftrag „{z.Beleg.Nummer}“ wirklich löschen? (Bei bereits buchhalterisch erfassten Daten nur vorerfasst: Storno.)")) return;
        new BelegDienst(App.Db).Loeschen(z.Beleg);
        // Rebuilds the list from the service, keeping the current search term.
        Laden();
    }
}
