using System.Collections.ObjectModel;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Platform.Storage;
using BrataZa.Core.Dienste;
using BrataZa.Core.Modelle;

namespace BrataZa.Mac;

/// <summary>
/// Belege im Mac-Programm: eine Seite, die zwischen Liste und Formular wechselt. Eine Seite genügt
/// für alle Belegarten, weil der Ablauf derselbe ist.
/// </summary>
public partial class BelegSeite : UserControl
{
    private readonly BelegDienst _dienst = new(App.Db);
    private readonly ObservableCollection<PositionZeile> _zeilen = [];
    private BrataZa.Core.Modelle.Belegart _art = BrataZa.Core.Modelle.Belegart.Rechnung;
    private Beleg? _beleg;
    private bool _anzeigeLaeuft;
    private bool _geaendert;
    private bool _kategorienLaden;
    private const string AlleKategorien = "Alle Kategorien";
    private const string OhneKategorie = "(ohne Kategorie)";
    private const string KeineKategorie = "(keine)";
    private (decimal, decimal, decimal)? _standVorEdit;
    private (TextBox, EventHandler<TextChangedEventArgs>)? _vorschauFeld;

    /// <summary>Der Titel der Liste je Belegart.</summary>
    public static string Listentitel(BrataZa.Core.Modelle.Belegart art) => art switch
    {
        BrataZa.Core.Modelle.Belegart.Angebot => "Angebote",
        BrataZa.Core.Modelle.Belegart.Auftragsbestaetigung => "Aufträge",
        BrataZa.Core.Modelle.Belegart.Lieferschein => "Lieferscheine",
        BrataZa.Core.Modelle.Belegart.Bestellung => "Bestellungen",
        _ => "Rechnungen",
    };

    public event Action<int>? KalkulationOeffnen;

    public BelegSeite()
    {
        InitializeComponent();
        Positionen.ItemsSource = _zeilen;
        // The entries follow the order of Enum.GetValues, which is ascending by underlying value.
        ZahlungsartAuswahl.ItemsSource = Enum.GetValues<Zahlungsart>()
            .Select(BelegDienst.ZahlungsartText).ToList();
        SteuerAuswahl.ItemsSource = Enum.GetValues<Steuerfall>()
            .Select(s => new AuswahlEintrag(s, BelegDienst.SteuerfallText(s))).ToList();
    }

    /// <summary>
    /// Columns are taken by position, so these indexes must follow the column order in the XAML;
    /// reordering columns there changes which column gets relabelled or hidden.
    /// </summary>
    private DataGridColumn KdNrSpalte => Liste.Columns[2];
    private DataGridColumn KundeSpalte => Liste.Columns[3];
    private DataGridColumn KategorieSpalte => Liste.Columns[8];

    /// <summary>
    /// Das Fenster, an dem die Seite hängt; hängt sie an keinem, das Hauptfenster.
    /// </summary>
    private Window Fenster => TopLevel.GetTopLevel(this) as Window ?? Meldung.Hauptfenster!;

    /// <summary>Die Art der gerade angezeigten Liste.</summary>
    public BrataZa.Core.Modelle.Belegart Art => _art;

    /// <summary>Ist ein Beleg offen?</summary>
    public bool BelegOffen => BelegBereich.IsVisible;

    public void Zeigen(BrataZa.Core.Modelle.Belegart art)
    {
        _art = art;
        ListenTitel.Text = Listentitel(art);
        NeuKnopf.Content = art switch
        {
            BrataZa.Core.Modelle.Belegart.Bestellung => "+ Neue Bestellung",
            BrataZa.Core.Modelle.Belegart.Angebot => "+ Neues Angebot",
            BrataZa.Core.Modelle.Belegart.Auftragsbestaetigung => "+ Neuer Auftrag",
            BrataZa.Core.Modelle.Belegart.Lieferschein => "+ Neuer Lieferschein",
            _ => "+ Neue Rechnung",
        };

        var einkauf = art == BrataZa.Core.Modelle.Belegart.Bestellung;
        var rechnung = art == BrataZa.Core.Modelle.Belegart.Rechnung;
        NeuMitKundeKnopf.IsVisible = NeuOhneKundeKnopf.IsVisible = !einkauf;
        StorniertAnzeigen.IsVisible = rechnung;
        // Ausgangs-, Lastschrift- und Abo-Liste gibt es nur bei Rechnungen.
        AusgangKnopf.IsVisible = LastschriftKnopf.IsVisible = AboListeKnopf.IsVisible = rechnung;
        // Sammelrechnung nur aus Lieferscheinen.
        SammelKnopf.IsVisible = art == BrataZa.Core.Modelle.Belegart.Lieferschein;
        // Bei Bestellungen Lieferant statt Kunde, ohne Kundennummer.
        KundeSpalte.Header = einkauf ? "Lieferant" : "Kunde";
        KdNrSpalte.IsVisible = !einkauf;
        // The checkbox is hidden for non-invoice lists but still feeds the query in Laden, so it
        // is cleared here to keep cancelled documents out of those lists.
        if (!rechnung) StorniertAnzeigen.IsChecked = false;
        // Ein offener Beleg weicht der Liste.
        Laden();
        BelegZeigen(false);
    }

    /// <summary>Wählt bei Bestellungen einen Lieferanten, sonst einen Kunden.</summary>
    private Task<Kunde?> PartnerWaehlen(BrataZa.Core.Modelle.Belegart art) =>
        SuchDialog.Kunde(Fenster, art == BrataZa.Core.Modelle.Belegart.Bestellung ? Adressrolle.Lieferant : Adressrolle.Kunde);

    private void Laden(int? auswahl = null)
    {
        KategorienEinrichten();
        // Bei Lieferscheinen zeigt die Liste, ob sie schon abgerechnet sind.
        HashSet<int>? offen = _art == BrataZa.Core.Modelle.Belegart.Lieferschein
            ? _dienst.OffeneLieferscheine().Select(l => l.Id).ToHashSet()
            : null;
        // The status text exists only for delivery notes: it is "offen" when the id is in the open
        // set and "abgerechnet" otherwise. For every other type it stays null. The HashSet makes
        // that check one lookup per row.
        var zeilen = _dienst.Liste(_art, Filter.Text, StorniertAnzeigen.IsChecked == true,
                GewaehlterKategorieFilter())
            .Select(b => new BelegListenZeile(b, offen == null ? null : offen.Contains(b.Id) ? "offen" : "abgerechnet"))
            .ToList();
        Liste.ItemsSource = zeilen;
        // The rows are new objects after each load, so the selection is found again by id; a
        // missing id leaves nothing selected.
        Liste.SelectedItem = auswahl is { } id ? zeilen.FirstOrDefault(z => z.Id == id) : null;
        if (Liste.SelectedItem != null) Liste.ScrollIntoView(Liste.SelectedItem, null);
        // A count of exactly 500 gets the "newest 500" hint instead of a number.
        Anzahl.Text = zeilen.Count switch
        {
            0 => "Noch keine Belege.",
            1 => "1 Beleg",
            500 => "Die neuesten 500 Belege – bitte Suche verfeinern.",
            _ => zeilen.Count.ToString("N0", De) + " Belege",
        };
    }

    /// <summary>Umschalten: Listenbereich raus, Belegbereich rein – kein Fensterwechsel.</summary>
    private void BelegZeigen(bool offen)
    {
        ListenBereich.IsVisible = !offen;
        BelegBereich.IsVisible = offen;
        // Zurück in der Liste: Fokus ins Suchfeld.
        if (!offen)
            Avalonia.Threading.Dispatcher.UIThread.Post(
                () => Filter.Focus(NavigationMethod.Unspecified), Avalonia.Threading.DispatcherPriority.Input);
    }

    /// <summary>
    /// Nur Rechnungen hängen an der Lizenz; die übrigen Belegarten sind immer möglich.
    /// </summary>
    private async Task<bool> RechnungMoeglich() =>
        _art != BrataZa.Core.Modelle.Belegart.Rechnung ||
        await LizenzMac.RechnungMoeglich(TopLevel.GetTopLevel(this) as Window);

    private async void Neu_Click(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        // Unsaved changes are dealt with before the licence is checked. If leaving is refused, the
        // licence check never runs and nothing changes.
        if (!await DarfVerlassen() || !await RechnungMoeglich()) return;
        Laden();
        Anzeigen(_dienst.Neu(_art));
        BelegZeigen(true);
    }

    private async void NeuMitKunde_Click(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        if (!await DarfVerlassen() || !await RechnungMoeglich()) return;
        // The partner is chosen only after both checks pass. Cancelling the dialog returns null
        // and leaves the current view unchanged.
        var k = await PartnerWaehlen(_art);
        if (k == null) return;
        Laden();
        Anzeigen(_dienst.Neu(_art, k));
        BelegZeigen(true);
    }

    /// <summary>
    /// Starting without a customer takes exactly the same path as the plain New button, including
    /// the leave and licence checks.
    /// </summary>
    private void NeuOhneKunde_Click(object? sender, Avalonia.Interactivity.RoutedEventArgs e) =>
        Neu_Click(sender, e);

}
