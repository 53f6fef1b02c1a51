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
        Laden();
    }

    private void Laden()
    {
        var such = SuchFeld.Text.Trim().ToLowerInvariant();
        // The term is trimmed and lower-cased once; an empty term keeps every order. The number is
        // matched on its raw value, so a draft is found only by customer or town, not by the word
        // "Entwurf" shown in its row.
        Liste.ItemsSource = new BelegDienst().Verzeichnis(BelegTyp.Auftrag)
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
        // Outside a MainWindow host the click does nothing.
        if (NavigationService?.Content is not MainWindow m) return;
        m.AufAuftrag(new BelegDienst().Anlegen(BelegTyp.Auftrag));
    }

    private void Oeffnen()
    {
        if (Liste.SelectedItem is not BelegZeile z) return;
        if (NavigationService?.Content is MainWindow m) m.AufAuftrag(z.Beleg);
    }

    private void Duplizieren_Klick(object sender, RoutedEventArgs e)
    {
        if (Liste.SelectedItem is not BelegZeile z) return;
        if (NavigationService?.Content is MainWindow m)
            m.AufAuftrag(BelegDienst.AlsKopie(z.Beleg, BelegTyp.Auftrag));
    }

    private void ZumKunden_Klick(object sender, RoutedEventArgs e)
    {
        if (Liste.SelectedItem is not BelegZeile z) return;
        if (NavigationService?.Content is MainWindow m) m.AufKunde(z.Beleg.KundenId);
    }

    private void Umwandeln_Klick(object sender, RoutedEventArgs e)
    {
        if (Liste.SelectedItem is not BelegZeile z) return;
        if (DialogFenster.Frage(Window.GetWindow(this), "In Auftragsbestätigung umwandeln",
            "Diesen Auftrag als Auftragsbestätigung führen? Die Nummer bleibt, der Typ wechselt.")
            != true) return;

        // The row's own Beleg is changed in place, so number and Id stay and only the type
        // differs.
        var beleg = z.Beleg;
        beleg.Typ = BelegTyp.Auftragsbestaetigung;
        var (ok, fehler) = new BelegDienst().Speichern(beleg);
        if (!ok)
        {
            DialogFenster.Pruefen(Window.GetWindow(this), "AB", fehler);
            return;
        }
        // Navigation happens only after a successful save.
        if (NavigationService?.Content is MainWindow m) m.AufAuftragsbestaetigung(beleg);
    }

    private void Loeschen_Klick(object sender, RoutedEventArgs e)
    {
        if (Liste.SelectedItem is not BelegZeile z) return;
        if (DialogFenster.Frage(Window.GetWindow(this), "Auftrag löschen",
            $"Auftrag „{z.Beleg.Nummer}“ wirklich löschen? (Bei bereits buchhalterisch erfassten Daten nur vorerfasst: Storno.)")
            != true) return;
        new BelegDienst().Loeschen(z.Beleg.Id);
        // Reloads with the current search term so the deleted row disappears.
        Laden();
    }
}
