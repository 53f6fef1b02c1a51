using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Threading;
using Microsoft.EntityFrameworkCore;
using BrataZa.Core.Dienste;
using BrataZa.Core.Modelle;

namespace BrataZa.Mac;

/// <summary>
/// Der Katalog-Baukasten: Artikel anhaken, Titel, Preis und Optionen setzen, als Vorschau prüfen
/// (Drucken/PDF) oder per E-Mail verschicken.
/// </summary>
public partial class KatalogSeite : UserControl
{
    // ── Anbindung ──────────────────────────────────────────────────────────────
    /// <summary>Sichtbarkeit der Katalog-Seite (an einer Stelle, für die Menüleiste).</summary>
    public static bool Sichtbar => true;

    private readonly KatalogDienst _dienst = new(App.Db);

    public KatalogSeite()
    {
        InitializeComponent();

        // Preise und Zahlen rechtsbündig, wie bei den Artikelpreisen
        KatalogArtikelListe.Columns[5].CellStyleClasses.Add("Zahl");
        // Indexes 5 and 6 are the Endkunde and Händler netto columns. They must follow the column
        // order in the XAML.
        KatalogArtikelListe.Columns[6].CellStyleClasses.Add("Zahl");
    }

    // ── Zustand ────────────────────────────────────────────────────────────────
    private const string AlleGruppen = "Alle Warengruppen";

    private Katalog? _katalog;       // der gerade geöffnete Katalog (ohne Id: neu)
    private List<KatalogArtikelZeile> _zeilen = [];
    private bool _laedt;             // unterdrückt Änderungs-Meldungen beim Laden der Felder
    private bool _geaendert;         // ungesicherte Änderungen?

    /// <summary>
    /// Falls back to the main window when the page is not hosted in a window.
    /// </summary>
    private Window Fenster => TopLevel.GetTopLevel(this) as Window ?? Meldung.Hauptfenster;

    // ══ Neuaufbau ═════════════════════════════════════════════════════════════

    /// <summary>Lädt die Seite neu; der geöffnete Katalog bleibt, solange es ihn noch gibt.</summary>
    public void Zeigen()
    {
        var e = App.Db.HoleEinstellungen();
        ObenErsteFeld.Text = e.KatalogObenErsteMm.ToString();
        ObenFolgeFeld.Text = e.KatalogObenFolgeMm.ToString();

        // A catalogue is kept only if it has an id and still exists in the database. An unsaved
        // new catalogue is replaced by a fresh one on every call.
        var aktiver = _katalog is { Id: not 0 } k && App.Db.Kataloge.Any(x => x.Id == k.Id) ? k : null;

        // Articles must load before Anzeigen, because Anzeigen ticks the rows in _zeilen.
        ArtikelLaden();
        KatalogeLaden(aktiver?.Id);
        Anzeigen(aktiver ?? _dienst.Neu());
    }

    /// <summary>Lädt alle aktiven Artikel (ohne Kalkulationsposten), die Liste der Warengruppen und den Endkundenpreis.</summary>
    private void ArtikelLaden()
    {
        _laedt = true;
        var e = App.Db.HoleEinstellungen();
        var mitFoto = App.Db.ArtikelFotos.Select(f => f.ArtikelId).ToHashSet();
        _zeilen = App.Db.Artikel.Include(a => a.Warengruppe)
            .Where(a => a.Aktiv).Where(a => a.Warengruppe == null || a.Warengruppe.Name != "Kalkulationsposten")
            .OrderBy(a => a.Bezeichnung).AsEnumerable()
            .Select(a => new KatalogArtikelZeile(a, PreisRechner.EndkundenpreisBrutto(a, e), mitFoto.Contains(a.Id), AuswahlGeaendert))
            .ToList();

        var zuvor = GruppeAuswahl.SelectedItem as string;
        // "Alle Warengruppen" always comes first. Articles without a product group show up only
        // under it, because empty names are left out of the list.
        var gruppen = new[] { AlleGruppen }.Concat(_zeilen.Select(z => z.Warengruppe).Where(g => g != "").Distinct().Order()).ToList();
        GruppeAuswahl.ItemsSource = gruppen;
        // Keeps the previous group if it still exists, otherwise falls back to all groups.
        GruppeAuswahl.SelectedItem = zuvor is not null && gruppen.Contains(zuvor) ? zuvor : AlleGruppen;

        // Filter_Changed is suppressed while loading, so the list is filtered once here.
        _laedt = false;
        Filtern();
    }

    /// <summary>Filtert die Liste nach Warengruppe, Suche und „nur angehakte“.</summary>
    private bool Passt(KatalogArtikelZeile z)
    {
        if (NurGewaehlt.IsChecked == true && !z.Gewaehlt) return false;
        if (GruppeAuswahl.SelectedItem is string g && g != AlleGruppen && z.Warengruppe != g) return false;
        var suche = (SuchFeld.Text ?? "").Trim();
        return suche == "" || z.Bezeichnung.Contains(suche, StringComparison.CurrentCultureIgnoreCase)
            || z.Artikelnummer.Contains(suche, StringComparison.CurrentCultureIgnoreCase);
    }

    private void Filtern() => KatalogArtikelListe.ItemsSource = _zeilen.Where(Passt).ToList();

    /// <summary>Doppelklick auf einen Artikel öffnet ihn zur Pflege; die Liste liest danach neu.</summary>
    private async void Liste_CellPointerPressed(object? sender, DataGridCellPointerPressedEventArgs e)
    {
        if (e.PointerPressedEventArgs.ClickCount != 2) return;
        if (e.Row.DataContext is not KatalogArtikelZeile { } z) return;
        // Ein Doppelklick irgendwo auf der Zeile gilt dem Artikel;
        // nur in der Häkchen-Spalte bleibt das Doppelklicken dem Haken überlassen.
        if (KatalogArtikelListe.Columns.IndexOf(e.Column) == 0) return;
        e.PointerPressedEventArgs.Handled = true;

        await ArtikelSeite.ImFenster(Fenster, "Artikel bearbeiten – " + z.Bezeichnung, (seite, _) => seite.Auswaehlen(z.ArtikelId));
        ArtikelNeuLaden();
    }

    /// <summary>Lädt die Liste neu (z.B. nach einer Artikelpflege), ohne die Anhakungen zu verlieren.</summary>
    private void ArtikelNeuLaden()
    {
        // The rows are rebuilt, so the ticks are carried over by article id.
        var gewaehlt = _zeilen.Where(z => z.Gewaehlt).Select(z => z.ArtikelId).ToHashSet();
        // Geänderte Einträge liegen im Kontext noch mit den alten Werten vor; neu einlesen.
        foreach (var e in App.Db.ChangeTracker.Entries<Artikel>().ToList()) e.Reload();
        ArtikelLaden();
        foreach (var z in _zeilen) z.Setzen(gewaehlt.Contains(z.ArtikelId));
        Filtern();
        AnzahlZeigen();
    }

    /// <summary>Lädt die Liste der gespeicherten Kataloge.</summary>
    private void KatalogeLaden(int? auswahl)
    {
        // Keeps KatalogAuswahl_Changed from reacting while the items and selection are set.
        _laedt = true;
        var liste = _dienst.Liste().Select(k => new KatalogListenEintrag(k)).ToList();
        KatalogAuswahl.ItemsSource = liste;
        // If the id is null or not found, nothing is selected.
        KatalogAuswahl.SelectedItem = liste.FirstOrDefault(k => k.Katalog.Id == auswahl);
        _laedt = false;
    }

    /// <summary>Zeigt einen Katalog: Texte, Preisangabe, Optionen und die Auswahl in der Liste.</summary>
    private void Anzeigen(Katalog k)
    {
        _laedt = true;
        _katalog = k;
        TitelFeld.Text = k.Titel;
        EinleitungFeld.Text = k.Einleitung;

        var anhaken = k.Artikel.Select(a => a.ArtikelId).ToHashSet();
        foreach (var z in _zeilen) z.Setzen(anhaken.Contains(z.ArtikelId));

        PreisEndkunde.IsChecked = k.Preis == KatalogPreis.Endkunde;
        PreisHaendler.IsChecked = k.Preis == KatalogPreis.Haendler;
        PreisOhne.IsChecked = k.Preis == KatalogPreis.OhneAngabe;
        // Maps millimetres to the combo index: 50 and up is Groß, 40–49 is Mittel, anything lower
        // (including 0) is Klein. For example, 45 mm selects Mittel.
        FotoGroesseAuswahl.SelectedIndex = k.FotoGroesseMm >= 50 ? 2 : k.FotoGroesseMm >= 40 ? 1 : 0;
        GliedernFeld.IsChecked = k.NachWarengruppen;

        // Only saved catalogues can be deleted.
        LoeschenKnopf.IsEnabled = k.Id != 0;
        FehlerBand.IsVisible = false;
        Filtern();
        _laedt = false;
        // Reset last, so that setting the fields above never counts as a change.
        _geaendert = false;
        AnzahlZeigen();
    }

    private List<int> Gewaehlte() => _zeilen.Where(z => z.Gewaehlt).Select(z => z.ArtikelId).ToList();

    private void AnzahlZeigen()
    {
        var n = _zeilen.Count(z => z.Gewaehlt);
        AnzahlText.Text = n == 1 ? "1 Artikel im Katalog" : $"{n} Artikel im Katalog";
    }

    private void AuswahlGeaendert()
    {
        // Ticks set while loading do not count as user changes.
        if (_laedt) return;
        _geaendert = true;
        AnzahlZeigen();
    }

    /// <summary>Überträgt die Textfelder an das Katalog-Objekt.</summary>
    private void Text_Changed(object? sender, TextChangedEventArgs e)
    {
        if (_laedt || _katalog is null) return;
        var titel = TitelFeld.Text ?? "";
        var einleitung = EinleitungFeld.Text ?? "";
        // TextChanged also fires when a field is set in code. Equal values must not flag a change.
        if (titel == _katalog.Titel && einleitung == _katalog.Einleitung) return;
        _katalog.Titel = titel;
        _katalog.Einleitung = einleitung;
        _geaendert = true;
    }

    private void Filter_Changed(object? sender, SelectionChangedEventArgs e) { if (!_laedt) Filtern(); }
    private void Suche_Changed(object? sender, TextChangedEventArgs e) { if (!_laedt && _katalog is not null) Filtern(); }
    private void Filter_Click(object? sender, RoutedEventArgs e) => Filtern();
    private void AlleAn_Click(object? sender, RoutedEventArgs e) => AlleSetzen(true);
    private void AlleAb_Click(object? sender, RoutedEventArgs e) => AlleSetzen(false);

    /// <summary>Hakt alle gerade angezeigten Artikel an oder aus (über die gefilterte Liste).</summary>
    private void AlleSetzen(bool wert)
    {
        if (KatalogArtikelListe.ItemsSource is not IEnumerable<KatalogArtikelZeile> zeilen) return;
        foreach (var z in zeilen.ToList()) z.Gewaehlt = wert;
        // With "Nur angehakte" on, unticked rows have to drop out of the view.
        if (NurGewaehlt.IsChecked == true) Filtern();
    }

    private void Preis_Click(object? sender, RoutedEventArgs e)
    {
        if (_katalog is null) return;
        // Endkunde is the fallback when neither other button is checked.
        var preis = PreisHaendler.IsChecked == true ? KatalogPreis.Haendler
            : PreisOhne.IsChecked == true ? KatalogPreis.OhneAngabe : KatalogPreis.Endkunde;
        if (preis == _katalog.Preis) return;
        _katalog.Preis = preis;
        _geaendert = true;
    }

    private void FotoGroesse_Changed(object? sender, SelectionChangedEventArgs e)
    {
        if (_laedt || _katalog is null) return;
        // The tags are "30", "40" and "50". Reselecting the same size flags nothing.
        if (FotoGroesseAuswahl.SelectedItem is not ComboBoxItem { Tag: string t } || _katalog.FotoGroesseMm == int.Parse(t)) return;
        _katalog.FotoGroesseMm = int.Parse(t);
        _geaendert = true;
    }

    private void Gliedern_Click(object? sender, RoutedEventArgs e)
    {
        if (_katalog is null || _katalog.NachWarengruppen == (GliedernFeld.IsChecked == true)) return;
        _katalog.NachWarengruppen = GliedernFeld.IsChecked == true;
        _geaendert = true;
    }

    /// <summary>Der obere Blattrand ist wie beim Angebot eine Einstellung; Eingaben gelten gleich.</summary>
    private void Abstand_LostFocus(object? sender, RoutedEventArgs e) => AbstaendeUebernehmen();

    private void AbstaendeUebernehmen()
    {
        var e = App.Db.HoleEinstellungen();
        // Values are clamped to 15–120 mm, so 8 becomes 15. Text that does not parse keeps the
        // stored value, and the field is rewritten with it.
        if (int.TryParse((ObenErsteFeld.Text ?? "").Trim(), out var erste)) e.KatalogObenErsteMm = Math.Clamp(erste, 15, 120);
        if (int.TryParse((ObenFolgeFeld.Text ?? "").Trim(), out var folge)) e.KatalogObenFolgeMm = Math.Clamp(folge, 15, 120);
        ObenErsteFeld.Text = e.KatalogObenErsteMm.ToString();
        ObenFolgeFeld.Text = e.KatalogObenFolgeMm.ToString();
        // Saved immediately as a setting. It is independent of the catalogue and of _geaendert.
        // Unsaved catalogue values are held back during this save and put back afterwards.
        var katalog = _katalog is { Id: not 0 } k && App.Db.Entry(k) is { State: not EntityState.Detached } x ? x : null;
        var ungesichert = katalog?.CurrentValues.Clone();
        katalog?.CurrentValues.SetValues(katalog.OriginalValues);
        try { App.Db.SaveChanges(); }
        finally { if (ungesichert is not null) katalog!.CurrentValues.SetValues(ungesichert); }
    }

    // ══ Kataloge wechseln, neu, löschen ═══════════════════════════════════════

    /// <summary>Fragt bei ungesicherten Änderungen nach dem Speichern.</summary>
    public async Task<bool> DarfVerlassen()
    {
        if (_katalog is null || !_geaendert) return true;
        // A new catalogue with nothing ticked is left without asking, even if a title was typed.
        if (_katalog.Id == 0 && Gewaehlte().Count == 0) return true;
        // Null means cancel, so the page stays. Saving can still fail the tick check and return
        // false.
        return await Meldung.SpeichernFrage() is { } speichern && (speichern ? Speichern() : Verwerfen());
    }

    /// <summary>Verwirft ungesicherte Änderungen: bestehende Kataloge neu einlesen.</summary>
    private bool Verwerfen()
    {
        // A new catalogue is simply dropped. An existing one is reread to undo edits kept in
        // memory.
        if (_katalog is { Id: not 0 })
            App.Db.Entry(_katalog).Reload();
        _geaendert = false;
        return true;
    }

    private async void KatalogAuswahl_Changed(object? sender, SelectionChangedEventArgs e)
    {
        // Reselecting the open catalogue does nothing.
        if (_laedt || KatalogAuswahl.SelectedItem is not KatalogListenEintrag { Katalog: { } k } || k == _katalog) return;
        // On cancel, the combo goes back to the open catalogue, or to none for a new one.
        if (!await DarfVerlassen()) { KatalogeLaden(_katalog is { Id: not 0 } c ? c.Id : null); return; }
        // Saving reloads the combo with the old catalogue selected; select the picked one again.
        if ((KatalogAuswahl.SelectedItem as KatalogListenEintrag)?.Katalog != k) KatalogeLaden(k.Id);
        Anzeigen(k);
    }

    private async void Neu_Click(object? sender, RoutedEventArgs e)
    {
        if (!await DarfVerlassen()) return;
        KatalogeLaden(null);
        Anzeigen(_dienst.Neu());
    }

    private void Speichern_Click(object? sender, RoutedEventArgs e) => Speichern();

    private async void Loeschen_Click(object? sender, RoutedEventArgs e)
    {
        if (_katalog is not { Id: not 0 } k) return;
        if (!await Meldung.Frage($"Den Katalog „{k.Titel}“ wirklich löschen? Die Artikel selbst bleiben erhalten.", "Löschen", "Abbrechen", "BrataZa")) return;
        _dienst.Loeschen(k);
        KatalogeLaden(null);
        Anzeigen(_dienst.Neu());
    }

    /// <summary>Speichert den Katalog; true, wenn alles in Ordnung ist (bei Fehlern erscheint die Meldung).</summary>
    private bool Speichern()
    {
        if (_katalog is null || Pruefen() is not { } ids) return false;
        _dienst.Speichern(_katalog, ids);
        _geaendert = false;
        LoeschenKnopf.IsEnabled = true;
        // The title field is rewritten from the object under _laedt, so Text_Changed does not flag
        // it again.
        _laedt = true;
        TitelFeld.Text = _katalog.Titel;
        _laedt = false;
        KatalogeLaden(_katalog.Id);
        return true;
    }

    private List<int>? Pruefen()
    {
        var ids = Gewaehlte();
        if (ids.Count == 0) { FehlerZeigen("Bitte haken Sie mindestens einen Artikel an."); return null; }
        FehlerBand.IsVisible = false;
        return ids;
    }

    private void FehlerZeigen(string text)
    {
        FehlerText.Text = text;
        FehlerBand.IsVisible = true;
    }

    // ══ Vorschau, E-Mail ══════════════════════════════════════════════════════

    /// <summary>Erstellt das PDF und liefert seinen Pfad; bei Fehlern null.</summary>
    private string? Pdf(bool fuerEmail = false)
    {
        if (_katalog is null || Pruefen() is not { } ids) return null;
        // Takes over margin text that may still be in an unfocused edit before the PDF is built.
        AbstaendeUebernehmen();
        try
        {
            return App.Ausgabe.KatalogPdf(_katalog, ids, fuerEmail);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidOperationException)
        {
            FehlerZeigen("Das PDF konnte nicht erstellt werden: " + ex.Message);
            return null;
        }
    }

    private void Vorschau_Click(object? sender, RoutedEventArgs e)
    {
        if (Pdf() is { } pfad) BelegSeite.PdfOeffnen(pfad);
    }

    private async void Email_Click(object? sender, RoutedEventArgs e)
    {
        if (_katalog is null || Pdf(fuerEmail: true) is not { } pfad) return;
        var firma = App.Db.HoleFirma();

        var titel = _katalog.Titel.Trim();
        // The company name is appended only when it is not empty.
        var betreff = titel + (firma.Name != "" ? " – " + firma.Name : "");
        var text = "Guten Tag,\n\nim Anhang finden Sie unseren Katalog „" + titel + "“ als PDF-Datei." + Gruss.Schlusssatz(firma, false) + Gruss.Email(firma, false);

        // The recipient is left empty.
        await MailFenster.MitDateiSenden(Fenster, "", betreff, text, [pfad]);
    }

#pragma warning disable IDE1006
    /// <summary>Testhilfen: Artikel anhaken, PDF erstellen, speichern.</summary>
    internal void TestAnhaken(int anzahl) { foreach (var z in _zeilen.Take(anzahl)) z.Gewaehlt = true; }
    internal string? TestPdf() => Pdf();
    internal bool TestSpeichern() => Speichern();
#pragma warning restore IDE1006
}
