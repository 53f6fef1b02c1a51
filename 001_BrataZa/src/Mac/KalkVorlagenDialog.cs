/*
 * Edits the calculation templates in a modal window. Each template is a checklist of cost items.
 * One database context stays open for the window's lifetime, and every add, copy, delete and cell
 * edit stays in memory until Speichern calls SaveChanges. Choosing a template on the left makes
 * VorlageZeigen rebuild the grid rows from that template's Posten list. Insert, remove and move
 * change the Posten list and the row collection at the same index, then renumber Nr from 1. The
 * _setzt flag stops the selection and text handlers from reacting while code rewrites the list or
 * name field itself.
 */
using System.Collections.ObjectModel;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using Microsoft.EntityFrameworkCore;
using BrataZa.Core.Daten;
using BrataZa.Core.Dienste;
using BrataZa.Core.Modelle;

namespace BrataZa.Mac;

/// <summary>Pflege der Kalkulationsvorlagen – jede Vorlage ist eine frei gestaltbare Checkliste
/// mit Kostenposten. Posten lassen sich aus dem Artikelstamm hinzufuegen; Preise kommen beim
/// Kalkulieren aus dem Artikel.</summary>
public class KalkVorlagenDialog : Window
{
    /// <summary>
    /// The context is disposed on Closed. Any tracked additions and removals are written only if
    /// Speichern reaches SaveChanges.
    /// </summary>
    private readonly BrataZaDb _db = BrataZaDb.Oeffnen(BrataZaDb.StandardPfad());
    /// <summary>
    /// Kept in display order, so its index equals the list box item index, which Gewaehlt relies
    /// on.
    /// </summary>
    private readonly List<KalkVorlage> _vorlagen;
    private readonly ListBox _vorlagenListe = new();
    private readonly TextBox _nameFeld = new();
    /// <summary>
    /// Row wrappers for the selected template, parallel to its Posten list, so an index into one is
    /// valid for the other.
    /// </summary>
    private readonly ObservableCollection<KalkVorlagenZeile> _zeilen = new();
    private readonly DataGrid _postenListe;
    private readonly TextBlock _fehler;
    /// <summary>
    /// _gespeichert becomes true only after SaveChanges succeeds and is what Bearbeiten returns.
    /// </summary>
    private bool _setzt, _gespeichert;

    private KalkVorlagenDialog()
    {
        Title = "Kalkulationsvorlagen";
        Width = 1060; Height = 640; MinWidth = 760; MinHeight = 420;
        ShowInTaskbar = false; WindowStartupLocation = WindowStartupLocation.CenterScreen;
        Background = (IBrush)Application.Current!.FindResource("Karte")!;

        _vorlagen = _db.KalkVorlagen.Include(v => v.Posten).OrderBy(v => v.Reihenfolge).ThenBy(v => v.Name).ToList();
        // The items are sorted by Nr in memory because every later index-based edit assumes the
        // list order matches Nr.
        foreach (KalkVorlage v in _vorlagen) v.Posten.Sort((a, b) => a.Nr.CompareTo(b.Nr));

        _postenListe = new DataGrid
        {
            ItemsSource = _zeilen, CanUserSortColumns = false, CanUserResizeColumns = true,
            GridLinesVisibility = DataGridGridLinesVisibility.Horizontal,
            SelectionMode = DataGridSelectionMode.Single,
            Background = (IBrush)Application.Current!.FindResource("Karte")!,
        };
        Spalte("Gruppe", nameof(KalkVorlagenZeile.Gruppe), 110);
        Spalte("Art.-Nr.", nameof(KalkVorlagenZeile.Artikelnummer), 90, nurLesen: true);
        // A width of 0 makes this the star column. It is column index 2, which Frei opens for
        // editing.
        Spalte("Kostenposten", nameof(KalkVorlagenZeile.Bezeichnung), 0);
        Spalte("Menge", nameof(KalkVorlagenZeile.Menge), 72);
        Spalte("Einheit", nameof(KalkVorlagenZeile.Einheit), 80);
        Spalte("Preis €", nameof(KalkVorlagenZeile.Einzelpreis), 90);
        Spalte("Hinweis", nameof(KalkVorlagenZeile.Hinweis), 170);

        _fehler = new TextBlock
        {
            VerticalAlignment = VerticalAlignment.Center, TextWrapping = TextWrapping.Wrap,
            Foreground = new SolidColorBrush(Color.Parse("#B3261E")),
        };

        // ListeZeigen suppresses this through _setzt and calls VorlageZeigen itself afterwards.
        _vorlagenListe.SelectionChanged += (_, _) => VorlageZeigen();
        _nameFeld.TextChanged += (_, _) =>
        {
            // Ignores text written by code and typing while no template is selected.
            if (_setzt || Gewaehlt is not KalkVorlage v) return;
            v.Name = (_nameFeld.Text ?? "").Trim();
            // Refreshes the left list as the user types. Because the name field has focus,
            // ListeZeigen leaves its text alone, so the caret is not disturbed.
            ListeZeigen(v);
        };

        // ----- linke Seite: Vorlagen (Checklisten)
        DockPanel linksOben = new();
        WrapPanel vorlagenLeiste = new() { ItemSpacing = 6, LineSpacing = 6, Margin = new Thickness(0, 0, 0, 8) };
        vorlagenLeiste.Children.Add(Knopf("+ Neue Vorlage",
            "Legt eine neue, leere Checkliste an.", Neu, messing: true));
        vorlagenLeiste.Children.Add(Knopf("Kopieren", "Kopiert die markierte Checkliste, z. B. um eine eigene Variante anzulegen.", Kopieren));
        vorlagenLeiste.Children.Add(Knopf("Löschen", "Löscht die markierte Checkliste.", Loeschen));
        DockPanel.SetDock(vorlagenLeiste, Dock.Top);

        StackPanel namenLeiste = new() { Margin = new Thickness(0, 8, 0, 0), Spacing = 3 };
        namenLeiste.Children.Add(Hint("Name der Vorlage"));
        namenLeiste.Children.Add(_nameFeld);
        DockPanel.SetDock(namenLeiste, Dock.Bottom);

        linksOben.Children.Add(vorlagenLeiste);
        linksOben.Children.Add(namenLeiste);
        // Added last, so it fills the height left between the top and bottom bars.
        linksOben.Children.Add(_vorlagenListe); // legt sich in die verbleibende Hoehe

        // ----- rechte Seite: Posten der markierten Vorlage
        DockPanel posten = new();
        WrapPanel postenLeiste = new() { ItemSpacing = 6, LineSpacing = 6, Margin = new Thickness(0, 0, 0, 8) };
        postenLeiste.Children.Add(Knopf("+ Artikel …", "Einen Artikel aus Ihrem Artikelstamm in die Checkliste aufnehmen", Artikel, messing: true));
        postenLeiste.Children.Add(Knopf("+ freier Posten", "Fügt einen Posten ohne Artikel ein.", Frei));
        postenLeiste.Children.Add(Knopf("Entfernen", "Entfernt den markierten Posten aus der Checkliste.", Entfernen));
        postenLeiste.Children.Add(Knopf("↑ nach oben", "Schiebt den markierten Posten nach oben.", () => Schieben(-1)));
        postenLeiste.Children.Add(Knopf("↓ nach unten", "Schiebt den markierten Posten nach unten.", () => Schieben(+1)));
        DockPanel.SetDock(postenLeiste, Dock.Top);
        posten.Children.Add(postenLeiste);
        posten.Children.Add(_postenListe);

        // Left column of 230 px, a 16 px gap, and the item editor takes the rest.
        Grid zeilen = new() { ColumnDefinitions = new ColumnDefinitions("230,16,*") };
        Grid.SetColumn(posten, 2);
        zeilen.Children.Add(linksOben);
        zeilen.Children.Add(posten);

        // ----- Aktionsleiste
        Button speichern = Knopf("Speichern und schließen", "Speichert Ihre Checklisten und schließt das Fenster.", Speichern, messing: true);
        Button abbrechen = Knopf("Abbrechen", "Schließt das Fenster ohne zu speichern.", Close);
        // Escape triggers Abbrechen. Closing without Speichern disposes the context, so nothing is
        // written.
        abbrechen.IsCancel = true;
        DockPanel aktionen = new() { Margin = new Thickness(0, 14, 0, 0) };
        StackPanel aktionsSt = new() { Orientation = Orientation.Horizontal, Spacing = 10 };
        aktionsSt.Children.Add(abbrechen);
        aktionsSt.Children.Add(speichern);
        DockPanel.SetDock(aktionsSt, Dock.Right);
        aktionen.Children.Add(aktionsSt);
        aktionen.Children.Add(_fehler);

        TextBlock ueberschrift = new() { Text = "Kalkulationsvorlagen (Checklisten)", FontSize = 17, FontWeight = FontWeight.SemiBold,
            FontFamily = (FontFamily)Application.Current!.FindResource("Ueberschrift")! };
        TextBlock hinweis = Hint(
            "Jede Vorlage ist eine Checkliste mit Kostenposten. Eigene Checklisten bauen Sie aus Ihren Artikeln: „+ Neue Vorlage“, dann „+ Artikel …“. "
            + "Die Preise kommen beim Kalkulieren aus dem Artikel; Arbeitszeit ohne Preis bekommt den Stundensatz. Zeile entfernen mit „Entfernen“, "
            + "Reihenfolge mit den Pfeilen ändern.");
        hinweis.Margin = new Thickness(0, 2, 0, 12);

        DockPanel wurzel = new() { Margin = new Thickness(22, 18) };
        DockPanel.SetDock(ueberschrift, Dock.Top);
        DockPanel.SetDock(hinweis, Dock.Top);
        DockPanel.SetDock(aktionen, Dock.Bottom);
        wurzel.Children.Add(ueberschrift);
        wurzel.Children.Add(hinweis);
        wurzel.Children.Add(aktionen);
        wurzel.Children.Add(zeilen);
        Content = wurzel;

        // Starts with the first template selected, or none if there are no templates.
        ListeZeigen(_vorlagen.FirstOrDefault());
        Closed += (_, _) => _db.Dispose();
    }

    /// <summary>
    /// Waits for the modal window and reports true only after a successful save.
    /// </summary>
    public static async Task<bool> Bearbeiten(Window owner)
    {
        KalkVorlagenDialog dialog = new();
        await dialog.ShowDialog(owner);
        return dialog._gespeichert;
    }

    /// <summary>
    /// A positive width gives a fixed column with that minimum, while 0 gives a star column with a
    /// 200 px minimum. Editable columns bind TwoWay so cell edits write back through
    /// KalkVorlagenZeile.
    /// </summary>
    private void Spalte(string kopf, string pfad, double breite, bool nurLesen = false)
        => _postenListe.Columns.Add(new DataGridTextColumn
        {
            Header = kopf,
            Binding = new Avalonia.Data.Binding(pfad) { Mode = nurLesen ? Avalonia.Data.BindingMode.OneWay : Avalonia.Data.BindingMode.TwoWay },
            IsReadOnly = nurLesen,
            Width = breite > 0 ? new DataGridLength(breite) : new DataGridLength(1, DataGridLengthUnitType.Star),
            MinWidth = breite > 0 ? breite : 200,
        });

    private void ListeZeigen(KalkVorlage? auswahl)
    {
        _setzt = true;
        _vorlagenListe.ItemsSource = null;
        // Empty names appear as "(ohne Namen)" so the entry stays clickable.
        _vorlagenListe.ItemsSource = _vorlagen.Select(v => v.Name == "" ? "(ohne Namen)" : v.Name).ToList();
        // The selection comes from the template's position. For example, with three templates and
        // the second chosen, the index is 1, and null gives -1 for no selection.
        _vorlagenListe.SelectedIndex = auswahl == null ? -1 : _vorlagen.IndexOf(auswahl);
        _setzt = false;
        // Runs only after _setzt is cleared, otherwise VorlageZeigen would return at once.
        VorlageZeigen(nameNichtSetzen: _nameFeld.IsFocused);
    }

    /// <summary>
    /// Null when nothing is selected or the index is outside _vorlagen.
    /// </summary>
    private KalkVorlage? Gewaehlt => _vorlagenListe.SelectedIndex is >= 0 and int i && i < _vorlagen.Count ? _vorlagen[i] : null;

    /// <summary>Baut die Liste der gewaehlten Vorlage neu auf. Das Namensfeld wird dabei
    /// nicht neu gesetzt, solange man gerade darin tippt.</summary>
    private void VorlageZeigen(bool nameNichtSetzen = false)
    {
        if (_setzt) return;
        // Commits a pending cell edit into the old row before the rows are cleared.
        _postenListe.CommitEdit();
        KalkVorlage? v = Gewaehlt;
        _zeilen.Clear();
        if (v != null) foreach (KalkVorlagePosten p in v.Posten) _zeilen.Add(new KalkVorlagenZeile(p));
        // With no template selected the grid is disabled, so no item can be edited without an
        // owner.
        _postenListe.IsEnabled = v != null;
        if (nameNichtSetzen) return;
        _setzt = true;
        _nameFeld.Text = v?.Name ?? "";
        _setzt = false;
    }

    private void Neu()
    {
        // New templates sort after all others. For example, existing orders 1, 3 and 2 give 4, and
        // an empty list gives 1.
        KalkVorlage v = new() { Name = "Neue Vorlage", Reihenfolge = (_vorlagen.Count == 0 ? 0 : _vorlagen.Max(x => x.Reihenfolge)) + 1 };
        // Added to both the list and the context, so SaveChanges inserts it.
        _vorlagen.Add(v); _db.KalkVorlagen.Add(v);
        ListeZeigen(v);
        // Selects the default name so typing replaces it.
        _nameFeld.Focus(); _nameFeld.SelectAll();
    }

    private void Kopieren()
    {
        KalkVorlage? v = Gewaehlt;
        if (v == null) return;
        _postenListe.CommitEdit();
        // Builds fresh item objects so the copy gets its own rows. Nr is not copied and is
        // assigned at save.
        KalkVorlage kopie = new()
        {
            Name = v.Name + " (Kopie)", Reihenfolge = v.Reihenfolge,
            Posten = v.Posten.Select(p => new KalkVorlagePosten
            {
                Gruppe = p.Gruppe, Bezeichnung = p.Bezeichnung, Menge = p.Menge,
                Einheit = p.Einheit, Einzelpreis = p.Einzelpreis, Hinweis = p.Hinweis,
                ArtikelId = p.ArtikelId, Artikelnummer = p.Artikelnummer, Ausweis = p.Ausweis,
            }).ToList(),
        };
        _vorlagen.Add(kopie); _db.KalkVorlagen.Add(kopie);
        ListeZeigen(kopie);
    }

    private async void Loeschen()
    {
        KalkVorlage? v = Gewaehlt;
        if (v == null) return;
        // Awaits the confirmation, and a No leaves everything untouched.
        if (!await Meldung.Frage($"Vorlage „{v.Name}“ löschen? Bestehende Kalkulationen bleiben erhalten.",
                ja: "Löschen", nein: "Abbrechen", ueberschrift: "BrataZa")) return;
        _vorlagen.Remove(v);
        _db.KalkVorlagen.Remove(v);
        // Afterwards the first remaining template is selected, or none.
        ListeZeigen(_vorlagen.FirstOrDefault());
    }

    /// <summary>Fuegt den Posten hinter der markierten Zeile der aktuellen Vorlage ein, sonst am Ende.</summary>
    private void Einfuegen(KalkVorlage v, KalkVorlagePosten p)
    {
        KalkVorlagePosten? zuletzt = (_postenListe.SelectedItem as KalkVorlagenZeile)?.Posten;
        // Inserts after the selected row, or at the end. For example, with 5 items and the row at
        // index 2 selected, stelle is 3, and with no selection it is 5.
        int stelle = zuletzt != null ? v.Posten.IndexOf(zuletzt) + 1 : v.Posten.Count;
        v.Posten.Insert(stelle, p);
        // Renumbers so Nr matches the new list order.
        for (int i = 0; i < v.Posten.Count; i++) v.Posten[i].Nr = i + 1;
        KalkVorlagenZeile zeile = new(p);
        // Inserted at the same index to keep rows parallel to Posten.
        _zeilen.Insert(stelle, zeile);
        // Selecting the new row makes the next insertion land after it.
        _postenListe.SelectedItem = zeile;
        _postenListe.ScrollIntoView(zeile, null);
    }

    private async void Artikel()
    {
        KalkVorlage? v = Gewaehlt;
        if (v == null) return;
        _postenListe.CommitEdit();
        // Settings are read once, before the search window opens, and reused for every article
        // picked.
        Einstellungen einst = _db.HoleEinstellungen();
        await SuchDialog.ArtikelHinzufuegen(this, a =>
        {
            Einfuegen(v, new KalkVorlagePosten
            {
                Gruppe = (_postenListe.SelectedItem as KalkVorlagenZeile)?.Gruppe ?? "Material",
                ArtikelId = a.Id, Artikelnummer = a.Artikelnummer, Bezeichnung = a.Bezeichnung,
                Menge = a.Einheit is "Std" or "Min" or "g" ? 0 : 1, Einheit = a.Einheit,
                Einzelpreis = KalkulationDienst.Kosten(a, einst),
            });
        }, einkauf: false);
    }

    private void Frei()
    {
        KalkVorlage? v = Gewaehlt;
        if (v == null) return;
        _postenListe.CommitEdit();
        // The group is taken from the selected row, or "Sonstiges" if none.
        Einfuegen(v, new KalkVorlagePosten { Gruppe = (_postenListe.SelectedItem as KalkVorlagenZeile)?.Gruppe ?? "Sonstiges", Einheit = "pauschal" });
        // Background priority defers editing until pending dispatcher work for the new row has
        // run. Editing then opens in the Kostenposten column.
        Dispatcher.UIThread.Post(() =>
        {
            _postenListe.CurrentColumn = _postenListe.Columns[2];
            _postenListe.BeginEdit();
        }, DispatcherPriority.Background);
    }

    private void Entfernen()
    {
        KalkVorlage? v = Gewaehlt;
        if (v == null || _postenListe.SelectedItem is not KalkVorlagenZeile zeile) return;
        // Cancels rather than commits because the row is being thrown away.
        _postenListe.CancelEdit();
        v.Posten.Remove(zeile.Posten);
        _zeilen.Remove(zeile);
        for (int i = 0; i < v.Posten.Count; i++) v.Posten[i].Nr = i + 1;
    }

    private void Schieben(int richtung)
    {
        KalkVorlage? v = Gewaehlt;
        if (v == null || _postenListe.SelectedItem is not KalkVorlagenZeile zeile) return;
        _postenListe.CommitEdit();
        int alt = v.Posten.IndexOf(zeile.Posten), neu = alt + richtung;
        // Moves past either end do nothing. For example, with 4 items, index 0 with -1 gives -1,
        // and index 3 with +1 gives 4.
        if (alt < 0 || neu < 0 || neu >= v.Posten.Count) return;
        v.Posten.RemoveAt(alt); v.Posten.Insert(neu, zeile.Posten);
        for (int i = 0; i < v.Posten.Count; i++) v.Posten[i].Nr = i + 1;
        // Moves the row by the same indices and reselects it, so repeated clicks keep moving the
        // same item.
        _zeilen.Move(alt, neu);
        _postenListe.SelectedItem = zeile;
    }

    private void Speichern()
    {
        _postenListe.CommitEdit();
        // Checks every name before anything changes. On a failure the message appears in the
        // footer and the window stays open.
        if (_vorlagen.Any(v => string.IsNullOrWhiteSpace(v.Name)))
        {
            _fehler.Text = "Jede Vorlage braucht einen Namen.";
            return;
        }
        foreach (KalkVorlage v in _vorlagen)
        {
            // Items with an empty Kostenposten are dropped here, for example a free item whose
            // text was never filled in, and the rest are renumbered from 1.
            v.Posten.RemoveAll(p => string.IsNullOrWhiteSpace(p.Bezeichnung));
            for (int i = 0; i < v.Posten.Count; i++) v.Posten[i].Nr = i + 1;
        }
        try { _db.SaveChanges(); }
        catch (DbUpdateException e)
        {
            // Shows the database's inner message where there is one. The window stays open with
            // the in-memory state, including the removals above.
            _fehler.Text = e.InnerException?.Message ?? e.Message;
            return;
        }
        _gespeichert = true;
        Close();
    }

    /// <summary>Text-Knopf mit Tooltip; auf Wunsch mit Messing-Akzent.</summary>
    internal static Button Knopf(string text, string tip, Action klick, bool messing = false)
    {
        Button knopf = new() { Content = text, Padding = new Thickness(10, 5) };
        if (messing) knopf.Classes.Add("Messing");
        ToolTip.SetTip(knopf, tip);
        knopf.Click += (_, _) => klick();
        return knopf;
    }

    /// <summary>
    /// Small wrapped text in the "TextLeise" brush, for labels and explanations.
    /// </summary>
    private TextBlock Hint(string t) => new()
    {
        Text = t, TextWrapping = TextWrapping.Wrap, FontSize = 12,
        Foreground = (IBrush)Application.Current!.FindResource("TextLeise")!,
    };
}
