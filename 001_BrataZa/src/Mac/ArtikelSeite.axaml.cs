using System;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using BrataZa.Core.Dienste;
using BrataZa.Core.Modelle;
using BrataZa.Mac;

namespace BrataZa.Mac;

// Artikel: links die Liste mit Suche, rechts die Maske.
public partial class ArtikelSeite : UserControl
{
    private readonly StammdatenDienst _dienst;
    private Einstellungen _einstellungen;
    private Artikel _artikel;
    private string _stand;
    private bool _auswahlWirdGesetzt;
    private bool _anzeigeLaeuft;
    private bool _vorschauGeplant;
    private decimal? _endkundeWunsch;
    private Artikel _vorschauProbe;
    private readonly DispatcherTimer _endkundeTimer;

    public const string TagespreisHinweis = "Preise aus Lieferanten-Preislisten können veraltet sein. Bitte erfragen Sie vor dem Angebot oder Verkauf den aktuellen Tagespreis beim Lieferanten.";

    private Action<int, decimal> _inventur;
    private int _fotoIndex;
    private Artikel _fotoArtikel;
    private bool _fotoWirdGezeigt;
    private static Action<object> _rueckmeldung;

    public ArtikelSeite()
    {
        _dienst = new StammdatenDienst(App.Db);
        _einstellungen = App.Db.HoleEinstellungen();
        _artikel = new Artikel();
        _stand = "";
        _endkundeTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(500) };

        InitializeComponent();

        // Zahlen nach rechts, und nach Wert statt nach Text sortieren,
        // sonst kommt 10 vor 9 und 20 vor 19.
        foreach (var spalte in new[] { BestandSpalte, KaratSpalte, KaratPreisSpalte, Liste.Columns[7], Liste.Columns[8] })
            spalte.CellStyleClasses.Add("Zahl");
        // These names must match properties of the row objects, or sorting by that column fails.
        BestandSpalte.SortMemberPath = "BestandWert";
        KaratSpalte.SortMemberPath = "KaratWert";
        KaratPreisSpalte.SortMemberPath = "KaratPreisWert";
        Liste.Columns[7].SortMemberPath = "GkWert";
        Liste.Columns[8].SortMemberPath = "BruttoWert";

        EinheitAuswahl.ItemsSource = Einheiten;
        GoldLegierung.ItemsSource = Legierungen.Gold;
        SilberLegierung.ItemsSource = Legierungen.Silber;
        PlatinLegierung.ItemsSource = Legierungen.Platin;
        PalladiumLegierung.ItemsSource = Legierungen.Palladium;

        // Jede Änderung an einem Preis- oder Stammfeld stößt die Vorschau
        // neu an.
        foreach (var feld in new[] { PreisFeld, FaktorFeld, EkFeld, GkAufschlagFeld,
                                     GoldFeld, SilberFeld, PlatinFeld, PalladiumFeld,
                                     BezeichnungFeld, NummerFeld, KaratFeld, KaratPreisFeld })
            feld.TextChanged += (_, _) => VorschauSpaeter();

        // Karat und Karatpreis setzen den Steineinkauf. Die Umrechnung geht
        // vom geänderten Feld aus.
        KaratFeld.TextChanged += (_, _) => SteinEinkaufSetzen(KaratFeld);
        KaratPreisFeld.TextChanged += (_, _) => SteinEinkaufSetzen(KaratPreisFeld);

        // Bubble as well as Direct, so drops onto child elements of the card still arrive here.
        FotoKarte.AddHandler(DragDrop.DragOverEvent, Foto_DragOver,
                             RoutingStrategies.Direct | RoutingStrategies.Bubble);
        FotoKarte.AddHandler(DragDrop.DropEvent, Foto_Drop,
                             RoutingStrategies.Direct | RoutingStrategies.Bubble);

        // Tunnel routing lets the page see keys before the focused child control can handle them.
        AddHandler(KeyDownEvent, Seite_KeyDown, RoutingStrategies.Tunnel);

        // Wer am Faktor dreht, gibt den Endkundenwunsch auf. Das Zuweisen
        // aus den eigenen Feldern zählt nicht, deshalb gilt das nur bei
        // eigener Tastatureingabe.
        FaktorFeld.TextChanged += (_, _) =>
        {
            if (FaktorFeld.IsKeyboardFocusWithin) _endkundeWunsch = null;
        };

        // Legierung, Steuer und Warengruppe stoßen die Vorschau neu an.
        foreach (var auswahl in new[] { GoldLegierung, SilberLegierung, PlatinLegierung,
                                        PalladiumLegierung, MwStAuswahl })
            auswahl.SelectionChanged += (_, _) => VorschauSpaeter();
        // Watching Text instead of SelectionChanged also catches a group name typed by hand.
        WarengruppeAuswahl.PropertyChanged += (_, e) => { if (e.Property == ComboBox.TextProperty) VorschauSpaeter(); };

        // Ein Tippen im Endkundenfeld rechnet erst nach einer halben
        // Sekunde Ruhe.
        _endkundeTimer.Tick += (_, _) =>
        {
            // The timer fires once per pause. If focus has already left the field, the tick does
            // nothing.
            _endkundeTimer.Stop();
            if (EndkundeFeld.IsKeyboardFocusWithin) EndkundeUebernehmen(beimTippen: true);
        };
        EndkundeFeld.TextChanged += (_, _) =>
        {
            if (EndkundeFeld.IsKeyboardFocusWithin)
            {
                // Stopping before starting restarts the 500 ms countdown on every keystroke, so a
                // quick burst of typing yields only one calculation, after the last key.
                _endkundeTimer.Stop();
                _endkundeTimer.Start();
            }
        };
    }

    /// <summary>
    /// Falls back to the main window while the page is not yet attached to a window.
    /// </summary>
    private Window Fenster => TopLevel.GetTopLevel(this) as Window ?? Meldung.Hauptfenster;

    private DataGridColumn BestandSpalte => Liste.Columns[4];

    private DataGridColumn KaratSpalte => Liste.Columns[5];

    private DataGridColumn KaratPreisSpalte => Liste.Columns[6];
}
