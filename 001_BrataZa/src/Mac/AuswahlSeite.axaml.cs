using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Microsoft.EntityFrameworkCore;
using BrataZa.Core;
using BrataZa.Core.Dienste;
using BrataZa.Core.Modelle;

namespace BrataZa.Mac;

/// <summary>
/// Die Auswahl: Hier gibt der Kaufmann mit, welche Teile im Geschäft liegen, und leiht
/// welche davon aus.
/// </summary>
public partial class AuswahlSeite : UserControl
{
    /// <summary>
    /// Ein fertiger Beleg wurde in der Warenwirtschaft aufgeschlagen und ist bearbeitbar.
    /// </summary>
    public event Action<Beleg>? BelegErstellt;

    /// <summary>
    /// Eine Rechnung soll geöffnet werden.
    /// </summary>
    public event Action<int>? BelegOeffnen;

    /// <summary>Die Auswahl ist immer sichtbar.</summary>
    public static bool Sichtbar => true;
    
    private readonly AuswahlDienst _dienst = new(App.Db);
    
    private List<AuswahlStueckZeile> _zeilen = [];

    private Auswahlschein _auswahl = null!;
    private bool _laedt;
    private bool _geaendert;
    private bool _bereit;
    private const string AlleGruppen = "Alle Warengruppen";
    private static DateOnly Heute => DateOnly.FromDateTime(DateTime.Today);
    
    public AuswahlSeite()
    {
        InitializeComponent();
        SpaltePreis.CellStyleClasses.Add("Zahl");
        SpalteMenge.CellStyleClasses.Add("Zahl");
    }

    /// <summary>
    /// Columns are found by position, so reordering them in the markup shifts these.
    /// </summary>
    private DataGridColumn SpalteVerkauft => AuswahlArtikelListe.Columns[1];
    private DataGridColumn SpalteMenge => AuswahlArtikelListe.Columns[2];
    private DataGridColumn SpaltePreis => AuswahlArtikelListe.Columns[7];

    /// <summary>Das Fenster, in dem diese Seite steht – der Warnhinweis legt sich davor.</summary>
    private Window Fenster => TopLevel.GetTopLevel(this) as Window ?? Meldung.Hauptfenster;

    /// <summary>Noch im Ausleihschritt – erst dann werden Positionen verkauft oder entfernt.</summary>
    private bool Offen => _auswahl.Status == AuswahlStatus.Offen;

    // ── Was man sieht ─────────────────────────────────────────────────────────────

    /// <summary>Die Seite kommt nach vorn – je nachdem, wo man von ihr fortging, steht sie
    /// auf der zuletzt geöffneten Auswahl oder leer bereit für eine neue.</summary>
    public void Zeigen()
    {
        BedingungenFeld.Text = App.Db.HoleEinstellungen().AuswahlBedingungen;
        // Only a slip opened earlier and already saved (Id != 0) is reloaded. The first call, or a
        // slip Laden no longer finds, starts a new one.
        var bleiben = _bereit && _auswahl.Id != 0 ? _dienst.Laden(_auswahl.Id) : null;
        _bereit = true;
        var auswahl = bleiben ?? _dienst.Neu(null);
        ListeLaden(bleiben?.Id);
        Anzeigen(auswahl);
    }

    /// <summary>Eine bestimmte Auswahl öffnen – von der Kundenseite aus.</summary>
    public void Auswaehlen(int id)
    {
        var auswahl = _dienst.Laden(id);
        if (auswahl == null) return;
        _bereit = true;
        BedingungenFeld.Text = App.Db.HoleEinstellungen().AuswahlBedingungen;
        // Ist die übergebene Auswahl nicht mehr offen, den Filter öffnen, sonst
        // findet man sie in der Liste nicht.
        if (auswahl.Status != AuswahlStatus.Offen) AbgeschlosseneZeigen.IsChecked = true;
        ListeLaden(auswahl.Id);
        Anzeigen(auswahl);
    }

    /// <summary>Die Artikelliste neu aufbauen – je nachdem, welche Auswahl gerade offen ist.</summary>
    private void ZeilenLaden()
    {
        // Restore the previous flag rather than clearing it, because this also runs inside an
        // outer load that set it.
        var altes = _laedt;
        _laedt = true;
        var e = App.Db.HoleEinstellungen();

        var offen = Offen;
        var mitFoto = App.Db.ArtikelFotos.Select(f => f.ArtikelId).ToHashSet();

        // Items already on the slip stay listed even when inactive or in the "Kalkulationsposten"
        // group.
        var inAuswahl = _auswahl.Posten.Where(p => p.ArtikelId.HasValue).Select(p => p.ArtikelId!.Value).ToHashSet();
        var artikel = App.Db.Artikel
            .Include(a => a.Warengruppe)
            .Where(a => (a.Aktiv && (a.Warengruppe == null || a.Warengruppe.Name != "Kalkulationsposten"))
                        || inAuswahl.Contains(a.Id))
            .OrderBy(a => a.Bezeichnung)
            .ToList();

        _zeilen = artikel.Select(a => new AuswahlStueckZeile(a.Id, a.Artikelnummer, a.Bezeichnung,
            a.Warengruppe?.Name ?? "", mitFoto.Contains(a.Id),
            _auswahl.Bruttopreise ? PreisRechner.EndkundenpreisBrutto(a, e) : a.PreisGeschaeftskunde,
            offen, AuswahlGeaendert)).ToList();

        // Positions whose item the query above no longer returns still get a row. It uses the
        // number, name and price stored on the position, with no group and no photo.
        foreach (var pos in _auswahl.Posten.Where(p => p.ArtikelId.HasValue &&
                     artikel.All(a => a.Id != p.ArtikelId!.Value)))
            _zeilen.Add(new AuswahlStueckZeile(pos.ArtikelId!.Value, pos.Artikelnummer, pos.Bezeichnung, "",
                false, pos.Preis, offen, AuswahlGeaendert));

        var merkeGruppe = GruppeAuswahl.SelectedItem as string;
        // Rows with no group give no entry here, so they only show under all groups.
        var je = _zeilen.Select(z => z.Warengruppe).Where(g => g != "").Distinct().Order().ToList();
        GruppeAuswahl.ItemsSource = new List<string>([AlleGruppen, .. je]);
        // Keep the chosen group if it still occurs, otherwise fall back to all groups.
        GruppeAuswahl.SelectedItem = merkeGruppe is { } g && je.Contains(g) ? g : AlleGruppen;
        _laedt = altes;
    }

    private bool Passt(AuswahlStueckZeile z)
    {
        if (NurGewaehlt.IsChecked == true && !z.Gewaehlt) return false;
        if (GruppeAuswahl.SelectedItem is string gruppe && gruppe != AlleGruppen && z.Warengruppe != gruppe)
            return false;
        var suche = (SuchFeld.Text ?? "").Trim();
        return suche == "" ||
               z.Bezeichnung.Contains(suche, StringComparison.CurrentCultureIgnoreCase) ||
               z.Artikelnummer.Contains(suche, StringComparison.CurrentCultureIgnoreCase);
    }

    private void Filtern()
    {
        AuswahlArtikelListe.ItemsSource = _zeilen.Where(Passt).ToList();
    }

    private void Gruppe_Changed(object? sender, SelectionChangedEventArgs e)
    { if (!_laedt && _bereit) Filtern(); }

    private void Suche_Changed(object? sender, TextChangedEventArgs e)
    { if (!_laedt && _bereit) Filtern(); }

    private void Filter_Click(object? sender, RoutedEventArgs e) => Filtern();

    /// <summary>Die Liste aus dem Beleg stellen: welche Stücke liegen, was zugesagt ist
    /// und was verkauft wird.</summary>
    private void ZeilenSetzen()
    {
        var einstellungen = App.Db.HoleEinstellungen();
        var ids = _zeilen.Select(z => z.ArtikelId).ToList();
        var artikel = App.Db.Artikel
            .Include(a => a.Warengruppe)
            .Where(a => ids.Contains(a.Id)).ToDictionary(a => a.Id);
        foreach (var z in _zeilen)
        {
            var posten = _auswahl.Posten.FirstOrDefault(x => x.ArtikelId == z.ArtikelId);
            // Rows not on the slip default to quantity 1, so ticking one counts a single piece.
            z.Setzen(posten != null, posten?.Verkauft ?? false, posten?.Menge ?? 1m);
            // A position's own price wins over the current master price.
            if (posten != null)
                z.Preis = posten.Preis;
            else if (artikel.TryGetValue(z.ArtikelId, out var a))
                z.Preis = _auswahl.Bruttopreise
                    ? PreisRechner.EndkundenpreisBrutto(a, einstellungen)
                    : a.PreisGeschaeftskunde;
        }
    }

    /// <summary>Etwas an der Auswahl geändert – auch von den Eingabefeldern unten.</summary>
    private void AuswahlGeaendert()
    {
        // Changes made while loading do not count as edits.
        if (_laedt) return;
        _geaendert = true;
        AnzahlZeigen();
    }

    private void Liste_CellEditEnded(object? sender, DataGridCellEditEndedEventArgs e) => AnzahlZeigen();

    private void AnzahlZeigen()
    {
        var gewaehlt = _zeilen.Where(z => z.Gewaehlt).ToList();
        // For example, 2 pieces at 12.50 € plus 1 at 40.00 € gives a value of 65.00 €.
        var euro = gewaehlt.Sum(z => z.Menge * z.Preis);
        var text = gewaehlt.Count == 1 ? "1 Stück in der Auswahl" : $"{gewaehlt.Count} Stücke in der Auswahl";
        if (gewaehlt.Count > 0) text += $", Warenwert {euro:N2} €";
        var verkauft = gewaehlt.Where(z => z.Verkauft).ToList();
        if (verkauft.Count > 0)
            text += $"  ·  verkauft: {verkauft.Count} für {verkauft.Sum(z => z.Menge * z.Preis):N2} €";
        AnzahlText.Text = text;
    }

    /// <summary>Die gewählten Teile mit ihren Stückzahlen – für den Beleg.</summary>
    private Dictionary<int, decimal> Gewaehlte() =>
        _zeilen.Where(z => z.Gewaehlt).ToDictionary(z => z.ArtikelId, z => z.Menge);

    // ── Artikelstamm per Doppelklick ──────────────────────────────────────────────
    private async void Liste_CellPointerPressed(object? sender, DataGridCellPointerPressedEventArgs e)
    {
        if (e.PointerPressedEventArgs.ClickCount != 2 || e.Row.DataContext is not AuswahlStueckZeile z) return;
        // Ab der Spalte Auswahl – Kontrollkästchen und Menge bleiben die
        // gewohnte Bearbeitung mit einem Klick.
        if (AuswahlArtikelListe.Columns.IndexOf(e.Column) < 3) return;
        // Aufmaßpositionen und versteckte Stamm-Einträge kennt der Artikelstamm
        // nicht – der Doppelklick öffnet nur den eigenen Stamm.
        if (!App.Db.Artikel.Any(a => a.Id == z.ArtikelId)) return;
        e.PointerPressedEventArgs.Handled = true;
        // Commit a cell still being edited first, so the snapshot below holds the typed value.
        AuswahlArtikelListe.CommitEdit();
        await ArtikelSeite.ImFenster(Fenster, $"Artikel bearbeiten – {z.Bezeichnung}",
            (seite, _) => seite.Auswaehlen(z.ArtikelId));
        // Der Stamm kann in Preisen, Bestand oder Schlagworten geändert sein –
        // die Zeilen stehen im Speicher, darum frisch laden und die Auswahl
        // wieder darüberlegen.
        var gewaehlt = _zeilen.ToDictionary(x => x.ArtikelId, x => (x.Gewaehlt, x.Verkauft, x.Menge));
        // The reload sets rows through Setzen, which would mark the slip changed. The flag is
        // saved here and restored after the rebuild, so opening an item never makes the slip look
        // edited.
        var geaendert = _geaendert;
        _laedt = true;
        // A tracking query hands back already tracked Artikel instances without overwriting their
        // values. Only Reload picks up what was changed in the item window.
        foreach (var eintrag in App.Db.ChangeTracker.Entries<Artikel>().ToList())
            eintrag.Reload();
        ZeilenLaden();
        ZeilenSetzen();
        // Rows missing from the snapshot keep the state ZeilenSetzen gave them from the stored
        // slip.
        foreach (var x in _zeilen)
            if (gewaehlt.TryGetValue(x.ArtikelId, out var s)) x.Setzen(s.Gewaehlt, s.Verkauft, s.Menge);
        Filtern();
        _laedt = false;
        _geaendert = geaendert;
        AnzahlZeigen();
    }

    // ── Die Auswahlliste ──────────────────────────────────────────────────────────

    /// <summary>Die Auswahlliste nennt die Auswahlen ihres Filters.</summary>
    private void ListeLaden(int? auswahl = null)
    {
        var altes = _laedt;
        _laedt = true;
        var eintraege = _dienst.Liste(AbgeschlosseneZeigen.IsChecked == true)
            .Select(a => new AuswahlListenEintragMac(a,
                $"{a.Nummer} · {a.Kundenname} · {AuswahlDienst.StatusText(a, Heute)}")).ToList();
        AuswahlListe.ItemsSource = eintraege;
        // With no id, nothing matches and the list is left without a selection.
        AuswahlListe.SelectedItem = eintraege.FirstOrDefault(x => x.Auswahl.Id == auswahl);
        _laedt = altes;
    }

    private void AbgeschlosseneZeigen_Click(object? sender, RoutedEventArgs e)
        => ListeLaden(_auswahl.Id != 0 ? _auswahl.Id : null);

    private async void AuswahlListe_Changed(object? sender, SelectionChangedEventArgs e)
    {
        // Ignore changes made while the list is being filled, and re-selecting the slip already
        // shown.
        if (_laedt ||
            AuswahlListe.SelectedItem is not AuswahlListenEintragMac eintrag ||
            ReferenceEquals(eintrag.Auswahl, _auswahl)) return;
        if (!await DarfVerlassen())
        {
            // Put the selection back on the current slip. ListeLaden sets the load flag, so this
            // does not re-enter the handler.
            ListeLaden(_auswahl.Id != 0 ? _auswahl.Id : null);
            return;
        }
        Anzeigen(eintrag.Auswahl);
    }
}
