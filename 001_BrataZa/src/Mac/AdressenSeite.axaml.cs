/*
 * Shows customers and suppliers in one filterable list and loads the selected address into an edit
 * form. The role radio buttons, the branch filter, the search text and the locked-address toggle
 * all lead to Laden, which queries StammdatenDienst and tries to reselect the current address by
 * its Id. Whenever code rather than the user changes a selection, _auswahlWirdGesetzt is set
 * around the change so the change handlers ignore it. A user's list selection or the new button
 * first goes through DarfVerlassen, and only then does Anzeigen put an address into the form.
 */
using System.Collections.ObjectModel;
using System.Linq;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Microsoft.EntityFrameworkCore;
using BrataZa.Core.Modelle;
using BrataZa.Core.Dienste;

namespace BrataZa.Mac;

/// <summary>Adressen: Kunden und Lieferanten auf einer Seite.</summary>
public partial class AdressenSeite : UserControl
{
    public event System.Action<Kunde, Belegart>? NeuerBeleg;
    public event System.Action<int>? BelegOeffnen;
    /// <summary>Öffnet einen neuen Brief an den Kunden.</summary>
    public event System.Action<Kunde>? NeuerBrief;
    public event System.Action<int>? BriefOeffnen;
    /// <summary>
    /// The service is built on App.Db when the page instance is created.
    /// </summary>
    private readonly StammdatenDienst _dienst = new(App.Db);
    private readonly ObservableCollection<Ansprechpartner> _partner = new();
    /// <summary>Eintrag "Alle Branchen" im Branchenfilter: mit ihm wird nicht nach Branche gefiltert.</summary>
    private const string AlleBranchen = "Alle Branchen";
    /// <summary>
    /// A null role means the filter "Alle", where customers and suppliers are listed together; the
    /// page starts on customers.
    /// </summary>
    private Adressrolle? _rolle = Adressrolle.Kunde;
    private Kunde _kunde = new();
    /// <summary>
    /// _bereit is set only at the end of the constructor, so Rolle_Changed and Filter_Changed do
    /// nothing while InitializeComponent raises events.
    /// </summary>
    private bool _auswahlWirdGesetzt, _anzeigeLaeuft, _bereit;
    private System.Action<Kunde>? _neuAngelegt;

    /// <summary>Rolle der neuen Adresse: ohne gewählte Rolle ist sie ein Kunde.</summary>
    private Adressrolle NeueRolle => _rolle ?? Adressrolle.Kunde;
    /// <summary>Die IBAN, wie sie zuletzt geladen wurde.</summary>
    private string _ibanGeladen = "";
    private static System.Action<object>? aap;

    public AdressenSeite()
    {
        InitializeComponent();
        // Each entry is a pair, and only its second element is shown as text in the dropdown.
        TypAuswahl.ItemsSource = Kundentypen.Select(t => t.Item2).ToList();
        ZahlungsartAuswahl.ItemsSource = Zahlungsarten.Select(t => t.Item2).ToList();
        MandatsartAuswahl.ItemsSource = Mandatsarten.Select(t => t.Item2).ToList();
        AnredeAuswahl.ItemsSource = new[] { "Frau", "Herr", "Divers", "Familie", "Firma" };
        PartnerListe.ItemsSource = _partner;
        // die Ablage nimmt Dateien entgegen
        DokumenteBereich.AddHandler(DragDrop.DragEnterEvent, Dokument_DragOver, Avalonia.Interactivity.RoutingStrategies.Direct | Avalonia.Interactivity.RoutingStrategies.Bubble);
        // DragEnter and DragOver share one handler.
        DokumenteBereich.AddHandler(DragDrop.DragOverEvent, Dokument_DragOver, Avalonia.Interactivity.RoutingStrategies.Direct | Avalonia.Interactivity.RoutingStrategies.Bubble);
        DokumenteBereich.AddHandler(DragDrop.DragLeaveEvent, Dokument_DragLeave, Avalonia.Interactivity.RoutingStrategies.Direct | Avalonia.Interactivity.RoutingStrategies.Bubble);
        DokumenteBereich.AddHandler(DragDrop.DropEvent, Dokument_Drop, Avalonia.Interactivity.RoutingStrategies.Direct | Avalonia.Interactivity.RoutingStrategies.Bubble);
        _bereit = true;
    }

    /// <summary>Die Seite öffnen: die bisherige Adresse bleibt gewählt, sofern es sie noch gibt,
    /// sonst steht eine neue Adresse in der Maske.</summary>
    public void Zeigen()
    {
        RolleAnwenden();
        BranchenLaden();
        // An Id of 0 is an address that was never saved, so it starts the form fresh, as does a
        // saved address that has since been deleted from the database.
        int? vorher = _kunde.Id != 0 && App.Db.Kunden.Any(k => k.Id == _kunde.Id) ? _kunde.Id : null;
        Laden(vorher);
        Anzeigen(vorher is null ? _dienst.NeuerKunde(NeueRolle) : _kunde);
        Filter.Focus();
    }

    /// <summary>Wahl von außen: diese Adresse steht gewählt; eine gesperrte wird dafür eingeblendet.</summary>
    public void Auswaehlen(int id)
    {
        // Find returns null for an unknown id, and then nothing on the page changes.
        var k = App.Db.Kunden.Find(id);
        if (k is null) return;
        // Laden passes this checkbox to SucheKunden, so without it a locked address could be
        // missing from the list and could not be selected.
        if (k.Gesperrt) GesperrteAnzeigen.IsChecked = true;
        RolleFuer(k);
        BranchenLaden();
        Laden(id);
        Anzeigen(k);
    }

    private void RolleAnwenden()
    {
        bool lf = _rolle == Adressrolle.Lieferant;
        NeuKnopf.Content = _rolle switch { Adressrolle.Kunde => "+ Neuer Kunde", Adressrolle.Lieferant => "+ Neuer Lieferant", _ => "+ Neue Adresse" };
        // Spalte "Rolle" nur im Filter "Alle": in der gewählten Rolle steht's überall gleich
        ((DataGridTextColumn)Liste.Columns[0]).Binding = new Avalonia.Data.Binding(lf ? "Lieferantennummer" : "Kundennummer");
        Liste.Columns[2].IsVisible = _rolle == null;
    }
    private void Rolle_Changed(object? sender, RoutedEventArgs e)
    {
        // Unchecking the previous radio button also raises this event, so only the newly checked
        // button counts.
        if (!_bereit || sender is not RadioButton rb || rb.IsChecked != true) return;
        // ZeigeLieferanten gives Lieferant, ZeigeAlle gives null, and any other button gives
        // Kunde.
        _rolle = ReferenceEquals(rb, ZeigeLieferanten) ? Adressrolle.Lieferant
               : ReferenceEquals(rb, ZeigeAlle) ? (Adressrolle?)null : Adressrolle.Kunde;
        RolleAnwenden();
        Laden(_kunde.Id != 0 ? _kunde.Id : (int?)null);
        // An unsaved, unedited form is swapped for a blank address of the new role; if the form
        // has edits, it is left as it is.
        if (_kunde.Id == 0 && !HatAenderungen()) Anzeigen(_dienst.NeuerKunde(NeueRolle));
    }
    private void RolleFuer(Kunde k)
    {
        // Setting IsChecked runs Rolle_Changed. For example, with the filter on Kunde and k being
        // only a supplier, the page switches to Lieferanten. Under "Alle" the role stays as it is.
        if (_rolle == Adressrolle.Kunde && !k.IstKunde) { ZeigeLieferanten.IsChecked = true; return; }
        if (_rolle == Adressrolle.Lieferant && !k.IstLieferant) ZeigeKunden.IsChecked = true;
    }
    /// <summary>Branchen-Filter füllen: aus dem Bestand, vorne "Alle Branchen".
    /// Die Auswahl bleibt bestehen, solange die Branche noch gilt.</summary>
    private void BranchenLaden()
    {
        var neu = _dienst.Branchen();
        BrancheAuswahl.ItemsSource = neu;                            // das Formblatt tippt aus derselben Liste
        var vorher = BrancheFilter.SelectedItem as string;
        // The guard keeps BrancheFilter_Changed from reloading the list while the items are
        // swapped.
        _auswahlWirdGesetzt = true;
        BrancheFilter.ItemsSource = new[] { AlleBranchen }.Concat(neu).ToList();
        // If the earlier branch no longer exists in the data, the filter falls back to "Alle
        // Branchen".
        BrancheFilter.SelectedItem = vorher is not null && neu.Contains(vorher) ? vorher : AlleBranchen;
        _auswahlWirdGesetzt = false;
    }
    /// <summary>
    /// Yields null, meaning no branch filter, both for "Alle Branchen" and when nothing is
    /// selected.
    /// </summary>
    private string? GewaehlteBranche => BrancheFilter.SelectedItem as string is { } b && b != AlleBranchen ? b : null;
    private void Laden(int? auswahlId = null)
    {
        var modell = _dienst.SucheKunden(Filter.Text, GesperrteAnzeigen.IsChecked == true, _rolle, GewaehlteBranche, false);
        _auswahlWirdGesetzt = true;                                  // nicht in die Anzeige zurückschreiben
        Liste.ItemsSource = modell;
        // The result holds new objects, so the selection is matched by Id; if the address is
        // filtered out, nothing is selected.
        Liste.SelectedItem = auswahlId is null ? null : modell.FirstOrDefault(k => k.Id == auswahlId);
        _auswahlWirdGesetzt = false;
        // die Deckelung (500) muss sichtbar sein, sonst meint der Anwender, das sei alles
        Anzahl.Text = modell.Count switch
        {
            0 => _rolle == Adressrolle.Kunde ? "Keine Kunden gefunden." : _rolle == Adressrolle.Lieferant ? "Keine Lieferanten gefunden." : "Keine Adressen gefunden.",
            1 => _rolle == Adressrolle.Kunde ? "1 Kunde" : _rolle == Adressrolle.Lieferant ? "1 Lieferant" : "1 Adresse",
            500 => "Die ersten 500 Adressen – bitte Suche verfeinern.",
            _ => modell.Count.ToString("N0", De) + (_rolle == Adressrolle.Kunde ? " Kunden" : _rolle == Adressrolle.Lieferant ? " Lieferanten" : " Adressen")
        };
    }

    private async void Liste_SelectionChanged(object? sender, SelectionChangedEventArgs e)
    {
        // Changes caused by code and multi-row selections are ignored.
        if (_auswahlWirdGesetzt || Liste.SelectedItems.Count > 1) return;
        if (Liste.SelectedItem is not Kunde k || ReferenceEquals(k, _kunde)) return;
        if (!await DarfVerlassen())                                  // hat die Maske Änderungen – fragen
        {
            _auswahlWirdGesetzt = true;
            // The user declined to leave, so the row of the shown address is selected again, or no
            // row if that address is new.
            Liste.SelectedItem = _kunde.Id == 0 ? null : _kunde;
            _auswahlWirdGesetzt = false;
            return;
        }
        Anzeigen(k);
        // nur stellen, wo's abweicht
        _auswahlWirdGesetzt = true;
        // Anzeigen may have reloaded the list, so k is selected again only if the selection moved
        // away.
        if (!ReferenceEquals(Liste.SelectedItem, k)) Liste.SelectedItem = k;
        _auswahlWirdGesetzt = false;
    }

    private void Filter_Changed(object? sender, RoutedEventArgs e)
    {
        // Reloads the list and keeps a saved current address selected if it is still found.
        if (!_auswahlWirdGesetzt && _bereit) Laden(_kunde.Id != 0 ? _kunde.Id : (int?)null);
    }
    /// <summary>
    /// A branch change reloads the list exactly like a text change.
    /// </summary>
    private void BrancheFilter_Changed(object? sender, SelectionChangedEventArgs e) => Filter_Changed(sender, e);

    private async void Neu_Click(object? sender, RoutedEventArgs e)
    {
        // If the user refuses to drop the form's changes, no new address is started.
        if (!await DarfVerlassen()) return;
        _auswahlWirdGesetzt = true;
        // Clearing the selection under the guard keeps Liste_SelectionChanged from reacting.
        Liste.SelectedItem = null;
        _auswahlWirdGesetzt = false;
        Anzeigen(_dienst.NeuerKunde(NeueRolle));
    }
}
