using System.Collections.ObjectModel;
using System.Linq.Expressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Microsoft.EntityFrameworkCore;
using BrataZa.Core.Dienste;
using BrataZa.Core.Modelle;

namespace BrataZa.App.Seiten;

/// Kalkulation: eine linke Liste, rechts die Kalkulation mit ihren Posten. Aufgebaut
/// wird sie aus einer Vorlage — aus einer eingebauten Vorlage oder aus
/// einer, die der Benutzer als „eigene Vorlage“ gespeichert hat.
public partial class KalkulationSeite : UserControl, IVerlassbar
{
    private readonly KalkulationDienst _dienst = new(App.Db);
    private readonly ObservableCollection<PostenZeile> _zeilen = [];
    private Kalkulation _kalk = null!;
    private bool _auswahlWirdGesetzt;
    private bool _anzeigeLaeuft;
    private bool _geaendert;

    /// Wie die Ausweisarten zur Wahl stehen.
    private static readonly Auswahl[] Ausweisarten =
    [
        new(Ausweisart.Gesamtpreis, "Gesamtpreis (eine Position)"),
        new(Ausweisart.NachKategorien, "Nach Kategorien (Spalte „Ausweis als“)"),
        new(Ausweisart.AllePosten, "Alle Posten einzeln"),
    ];

    public KalkulationSeite()
    {
        InitializeComponent();
        PostenListe.ItemsSource = _zeilen;

        _zeilen.CollectionChanged += (_, ev) =>
        {
            // Only removals matter here: inserts and moves are handled by the callers, which set
            // Nr and the Kalkulation's list themselves. Anzeigen's Clear raises Reset, not Remove,
            // so loading a Kalkulation never deletes its posts.
            if (ev.Action != System.Collections.Specialized.NotifyCollectionChangedAction.Remove
                || ev.OldItems is null)
                return;
            // Eine aus der Liste genommene Zeile gehört nicht mehr zur Kalkulation;
            // ein schon gespeicherter Posten wird auch aus der Datenbank genommen.
            foreach (PostenZeile z in ev.OldItems)
            {
                _kalk.Posten.Remove(z.Posten);
                // Id 0 means the post was never saved; such a post only leaves the in-memory list,
                // since marking it for deletion in the context would have nothing to delete.
                if (z.Posten.Id != 0) App.Db.KalkPosten.Remove(z.Posten);
            }
            // Nr follows the visible order without gaps, e.g. removing the second of three posts
            // renumbers the last from 3 to 2.
            for (int i = 0; i < _zeilen.Count; i++) _zeilen[i].Posten.Nr = i + 1;
            _geaendert = true;
            ErgebnisZeigen();
        };
        AusweisAuswahl.ItemsSource = Ausweisarten;
        AusweisWerteLaden();

        VorlagenLaden();
        Laden();
        Anzeigen(_dienst.Neu());
        Loaded += (_, _) => TitelFeld.Focus();
        RestmetallKnopf.Visibility = App.Db.HoleEinstellungen().GoldschmiedeAktiv
            ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>
    /// Die Vorlagenauswahl neu füllen. Die bisher gewählte Vorlage bleibt gewählt,
    /// sonst die erste.
    /// </summary>
    private void VorlagenLaden()
    {
        var vorher = (VorlageAuswahl.SelectedItem as KalkVorlage)?.Id;
        var alle = _dienst.Vorlagen();
        VorlageAuswahl.ItemsSource = alle;
        // If the previous checklist no longer exists, the first one is chosen; with no checklists
        // at all the selection stays empty.
        VorlageAuswahl.SelectedItem = alle.FirstOrDefault(v => v.Id == vorher) ?? alle.FirstOrDefault();
    }

    private void Laden(int? auswahlId = null)
    {
        var zeilen = _dienst.Liste(Filter.Text).Select(k => new KalkZeile(k)).ToList();
        // Setting ItemsSource and SelectedItem raises SelectionChanged; the flag keeps
        // Liste_SelectionChanged from treating this as a user choice and asking to leave.
        _auswahlWirdGesetzt = true;
        Liste.ItemsSource = zeilen;
        Liste.SelectedItem = auswahlId is { } id
            ? zeilen.FirstOrDefault(z => z.Kalk.Id == id)
            : null;
        _auswahlWirdGesetzt = false;
        Anzahl.Text = zeilen.Count switch
        {
            0 => "Noch keine gespeicherten Kalkulationen.",
            1 => "1 Kalkulation",
            var anz => $"{anz:N0} Kalkulationen",
        };
    }

    /// <summary>Eine gespeicherte Kalkulation von außen öffnen, etwa von der Machbarkeit.</summary>
    public void Auswaehlen(int id)
    {
        var k = Holen(id);
        if (k is null) return;
        Laden(id);
        Anzeigen(k);
    }

    /// <summary>Eine Kalkulation mit allem laden, was zur Anzeige gebraucht wird.</summary>
    private static Kalkulation? Holen(int id) => App.Db.Kalkulationen
        .Include(k => k.Posten)
        .Include(k => k.Kunde)
        .FirstOrDefault(k => k.Id == id);

    // ----------------------------------------------------------------- Anzeige

    /// <summary>Eine Kalkulation in die Maske legen. Alles Ungespeicherte ist dabei verloren.</summary>
    private void Anzeigen(Kalkulation k)
    {
        // While this flag is set, the TextChanged and SelectionChanged handlers that fire from
        // filling the fields neither copy values back nor mark the Kalkulation as changed.
        _anzeigeLaeuft = true;
        _kalk = k;
        // Posts arrive from the database in no fixed order; sorting by Nr restores the saved order
        // before the rows are built from it.
        k.Posten.Sort((a, b) => a.Nr.CompareTo(b.Nr));
        _dienst.PreiseAusArtikeln(k);
        // Setting null first forces the bindings to refresh even when the same Kalkulation object
        // is shown again, as after saving.
        Maske.DataContext = null;
        Maske.DataContext = k;

        _zeilen.Clear();
        foreach (var p in k.Posten) _zeilen.Add(NeueZeile(p));

        MaskeTitel.Text = k.Id == 0 ? "Neue Kalkulation" : k.Titel;
        VorlageText.Text = k.Vorlage == "" ? "" : "Checkliste: " + k.Vorlage;
        FaktorFeld.Text = k.Faktor.ToString("0.0#");
        AusweisAuswahl.SelectedValue = k.Ausweisart;
        ErgebnisBruttoText.Text = k.Aufrunden
            ? $"brutto inkl. {k.MwStSatz:0.#} % MwSt., auf volle Euro aufgerundet"
            : $"brutto inkl. {k.MwStSatz:0.#} % MwSt.";
        KundeZeigen();
        LoeschenKnopf.Visibility = k.Id == 0 ? Visibility.Collapsed : Visibility.Visible;
        FehlerZeigen([]);
        ErgebnisZeigen();
        // Filling the rows and fields raises change events; the flag is cleared last so a freshly
        // shown Kalkulation does not count as edited.
        _geaendert = false;
        _anzeigeLaeuft = false;
    }

    private PostenZeile NeueZeile(KalkPosten p)
    {
        var z = new PostenZeile(p) { Kalk = _kalk };
        z.Geaendert += () =>
        {
            _geaendert = true;
            ErgebnisZeigen();
        };
        z.NeueKategorieGewuenscht += NeueKategorie;
        return z;
    }

    /// <summary>Der Kunde der Kalkulation, in der Anzeige besorgt, falls er noch nicht geladen ist.</summary>
    private void KundeZeigen()
    {
        // A Kalkulation may carry only KundeId without the loaded Kunde, for example when it was
        // not fetched through Holen; Find then reads it from the context or database.
        var kunde = _kalk.Kunde
            ?? (_kalk.KundeId is { } id ? App.Db.Kunden.Find(id) : null);
        KundeText.Text = kunde is null ? "kein Kunde"
            : $"{kunde.Anzeigename} ({kunde.Kundennummer})";
        KundeText.Foreground = (System.Windows.Media.Brush)FindResource(
            kunde is null ? "TextLeise" : "Text");
        KundeEntfernenKnopf.Visibility = kunde is null ? Visibility.Collapsed : Visibility.Visible;
    }

    /// <summary>Der Rechenschieber: Selbstkosten, Geschäftskundenpreis, Endkundenpreis und Marge.</summary>
    private void ErgebnisZeigen()
    {
        var erg = KalkulationDienst.Rechnen(_kalk);
        ErgebnisBrutto.Text = $"{erg.EndkundeBrutto:N2} €";
        ErgebnisSelbst.Text = $"{erg.Selbstkosten:N2} €";
        ErgebnisGk.Text = $"{erg.Geschaeftskundenpreis:N2} €";
        ErgebnisNetto.Text = $"{erg.EndkundeNetto:N2} €";
        // With no costs a margin percentage would divide by zero, so only a dash is shown.
        ErgebnisMarge.Text = erg.Selbstkosten > 0
            ? $"{erg.Marge:N2} € ({erg.MargeProzent:N0} %)" : "–";

        bool offen = erg.Offen.Count > 0;
        OffenBand.Visibility = offen ? Visibility.Visible : Visibility.Collapsed;
        // The done band stays hidden for an empty Kalkulation, so no posts never reads as all
        // posts done.
        FertigBand.Visibility = offen || _kalk.Posten.Count == 0
            ? Visibility.Collapsed : Visibility.Visible;
        OffenText.Text = "⚠ " + KalkulationDienst.OffeneText(erg.Offen);

        // Wo die Kalkulation schon überall vorkommt.
        var vw = new List<string>();
        // An unsaved Kalkulation has Id 0 and cannot be referenced by any Beleg yet.
        if (_kalk.Id != 0)
        {
            // Belege without a number are left out of the list.
            var nummern = App.Db.Belege
                .Where(b => b.KalkulationId == _kalk.Id && b.Nummer != "")
                .Select(b => b.Nummer).ToList();
            vw.AddRange(nummern.Select(n => "Beleg " + n));
        }
        if (_kalk.ArtikelId is { } aid && App.Db.Artikel.Find(aid) is { } ar)
            vw.Add("Artikel " + ar.Artikelnummer);
        VerknuepfungText.Text = vw.Count == 0 ? "" : "Verwendet in: " + string.Join(", ", vw);
    }

    private void FehlerZeigen(IEnumerable<string> fehler)
    {
        string text = string.Join("\n", fehler);
        FehlerBand.Visibility = text == "" ? Visibility.Collapsed : Visibility.Visible;
        FehlerText.Text = text;
    }

    // ------------------------------------------------------------ Werte der Maske

    /// <summary>
    /// Der Faktor wurde geändert: übernehmen, sofern er eine Zahl größer als 0 ist,
    /// und neu rechnen.
    /// </summary>
    private void Werte_TextChanged(object sender, TextChangedEventArgs e)
    {
        if (_anzeigeLaeuft) return;
        // An unparseable or non-positive factor is ignored and the last valid one stays in the
        // Kalkulation; WertePruefen blocks saving in that case.
        if (Dialoge.Zahl(FaktorFeld.Text) is { } f && f > 0) _kalk.Faktor = f;
        // Each row is told to refresh, since end customer values per row depend on the factor.
        foreach (var z in _zeilen) z.EndkundeMelden();
        _geaendert = true;
        ErgebnisZeigen();
    }

    /// <summary>
    /// Einen einfachen Posten als erledigt markieren (Posten für Posten). Noch
    /// einmal drauf klicken nimmt die Markierung zurück.
    /// </summary>
    private void Ja_Click(object sender, RoutedEventArgs e)
    {
        if ((sender as FrameworkElement)?.DataContext is not PostenZeile z) return;
        // Without committing, a cell still in edit would write its value after the status change,
        // or be lost.
        PostenListe.CommitEdit(); // eine offene Zelle (Ausweisart, Bezeichnung) zuerst festmachen
        z.Status = z.Status == PostenStatus.Ja ? PostenStatus.Offen : PostenStatus.Ja;
    }

    private void Entfaellt_Click(object sender, RoutedEventArgs e)
    {
        if ((sender as FrameworkElement)?.DataContext is not PostenZeile z) return;
        PostenListe.CommitEdit(); // eine offene Zelle (Ausweisart, Bezeichnung) zuerst festmachen
        z.Status = z.Status == PostenStatus.Entfaellt ? PostenStatus.Offen : PostenStatus.Entfaellt;
    }

    // --------------------------------------------------------------- Posten

    /// <summary>Einen frischen Posten unter dem markierten (sonst ans Ende) einfügen und tippen lassen.</summary>
    private void PostenHinzu_Click(object sender, RoutedEventArgs e)
    {
        PostenListe.CommitEdit();
        var p = new KalkPosten { Gruppe = "Sonstiges", Bezeichnung = "", Menge = 1, Einheit = "pauschal" };
        // The new post goes right below the selected row, e.g. selection at index 2 inserts at 3;
        // with no selection it goes at the end.
        int pos = PostenListe.SelectedItem is PostenZeile markiert
            ? _zeilen.IndexOf(markiert) + 1 : _zeilen.Count;
        // The Kalkulation's list is changed first and with the same index, so both lists stay in
        // the same order.
        _kalk.Posten.Insert(pos, p);
        var z = NeueZeile(p);
        _zeilen.Insert(pos, z);
        _geaendert = true;
        PostenListe.SelectedItem = z;
        PostenListe.ScrollIntoView(z);
        // Gezielt in die Bezeichnung (Spalte 1) springen, nicht in die erste Zelle.
        Dispatcher.BeginInvoke(new System.Action(() =>
        {
            PostenListe.CurrentCell = new DataGridCellInfo(z, PostenListe.Columns[1]);
            PostenListe.Focus();
            PostenListe.BeginEdit();
        }), System.Windows.Threading.DispatcherPriority.Background);
        ErgebnisZeigen();
    }

    /// <summary>Einen Restmetall-Posten über den Dialog anlegen und unter dem markierten einfügen.</summary>
    private void Restmetall_Click(object sender, RoutedEventArgs e)
    {
        PostenListe.CommitEdit();
        var dialog = new RestmetallDialog(App.Db.HoleEinstellungen()) { Owner = Window.GetWindow(this) };
        if (dialog.ShowDialog() != true || dialog.Ergebnis is not { } p) return;

        int pos = PostenListe.SelectedItem is PostenZeile markiert
            ? _zeilen.IndexOf(markiert) + 1 : _zeilen.Count;
        _kalk.Posten.Insert(pos, p);
        // Here Nr is renumbered at once; PostenHinzu_Click leaves it to the next removal, move or
        // save.
        for (int i = 0; i < _kalk.Posten.Count; i++) _kalk.Posten[i].Nr = i + 1;
        var z = NeueZeile(p);
        _zeilen.Insert(pos, z);
        _geaendert = true;
        PostenListe.SelectedItem = z;
        PostenListe.ScrollIntoView(z);
        ErgebnisZeigen();
    }

    private void ArtikelHinzu_Click(object sender, RoutedEventArgs e)
    {
        PostenListe.CommitEdit();
        Dialoge.Artikel(this, PostenAusArtikelEinfuegen, false);
    }

    private void PostenAusArtikelEinfuegen(Artikel a)
    {
        var p = KalkulationDienst.PostenAusArtikel(a, App.Db.HoleEinstellungen());
        // The article post takes the group of the selected row so it lands in the same section;
        // without a selection it goes under "Material".
        p.Gruppe = (PostenListe.SelectedItem as PostenZeile)?.Posten.Gruppe ?? "Material";
        int pos = PostenListe.SelectedItem is PostenZeile m ? _zeilen.IndexOf(m) + 1 : _zeilen.Count;
        _kalk.Posten.Insert(pos, p);
        for (int i = 0; i < _kalk.Posten.Count; i++) _kalk.Posten[i].Nr = i + 1;
        var z = NeueZeile(p);
        _zeilen.Insert(pos, z);
        _geaendert = true;
        PostenListe.SelectedItem = z;
        PostenListe.ScrollIntoView(z);
        ErgebnisZeigen();
    }

    /// <summary>Das nächste Element vom Typ T über <paramref name="d"/> im Fensterbaum, oder null.</summary>
    private static T? FindeEltern<T>(DependencyObject? d) where T : DependencyObject
    {
        while (d is not null and not T) d = System.Windows.Media.VisualTreeHelper.GetParent(d);
        return d as T;
    }

    /// <summary>Doppelklick auf eine Artikelnummer oder einen Kostenposten öffnet den Artikel.</summary>
    private void Posten_DoppelKlick(object sender, MouseButtonEventArgs e)
    {
        if (e.OriginalSource is not DependencyObject src) return;
        var zelle = FindeEltern<DataGridCell>(src);
        // Only posts linked to an article react; other double-clicks go on to normal cell editing.
        if ((zelle?.DataContext as PostenZeile)?.Posten.ArtikelId is not { } id) return;
        // Nur Zellen, die auf den Artikel verweisen.
        if (zelle.Column?.Header as string is not ("Art.-Nr." or "Kostenposten")) return;
        e.Handled = true;
        (Window.GetWindow(this) as HauptFenster)?.ZeigeArtikel(id);
    }

    /// <summary>Die Auswahlliste aus den Betragsfeldern der Einstellungen, plus eine neue Kategorie.</summary>
    private void AusweisWerteLaden()
    {
        AusweisSpalte.ItemsSource = KalkulationDienst.AusweisListe(App.Db.HoleEinstellungen())
            .Select(a => new Auswahl(a.Item1, a.Item2))
            .Append(new Auswahl(PostenZeile.NeueKategorie.Eintrag, "+ Neue Kategorie …"))
            .ToList();
    }

    /// <summary>
    /// „+ Neue Kategorie …“ in der Spalte „Ausweis als“: nach dem Namen fragen, ihn
    /// anlegen, die Liste neu laden und die Zeile gleich auf die neue Kategorie setzen.
    /// </summary>
    private void NeueKategorie(PostenZeile z)
    {
        // Deferred because this is raised while the combo box cell is still choosing a value; a
        // modal dialog in the middle of that would leave the edit half done.
        Dispatcher.BeginInvoke(new System.Action(() =>
        {
            PostenListe.CommitEdit(); // den offenen Auswahlfeld-Vorgang sauber auflösen
            var name = EingabeDialog.Fragen(
                this, "Neue Kategorie",
                "Wie soll die neue Kategorie heißen? Sie steht dann bei „Ausweis als“ für alle "
                + "Kalkulationen zur Auswahl, z. B. „Gravur“ oder „Verpackung“.");
            if (string.IsNullOrWhiteSpace(name)) return;
            try
            {
                var a = _dienst.EigenenAusweisAnlegen(name);
                AusweisWerteLaden();
                // The Ausweis list is reloaded before setting the row, so the new value is among
                // the combo box entries.
                z.Ausweis = a;
            }
            catch (InvalidOperationException ex)
            {
                Meldung.Fehler(ex.Message);
            }
        }));
    }

    /// <summary>
    /// Ausweisart gewählt. Die Auswahl ist an keine Eigenschaft der Maske gebunden,
    /// darum wird sie von Hand in die Kalkulation übernommen.
    /// </summary>
    private void Ausweisart_Changed(object sender, SelectionChangedEventArgs e)
    {
        if (_anzeigeLaeuft || _kalk is null) return;
        if (AusweisAuswahl.SelectedValue is not Ausweisart a) return;
        _kalk.Ausweisart = a;
        _geaendert = true;
    }

    /// <summary>Den markierten Posten in der Reihenfolge verschieben; die Nummern werden mitgezogen.</summary>
    private void PostenSchieben_Click(object sender, RoutedEventArgs e)
    {
        if (PostenListe.SelectedItem is not PostenZeile z) return;
        PostenListe.CommitEdit();
        int von = _zeilen.IndexOf(z);
        // The button's Tag holds "-1" or "1", the step up or down.
        int zu = von + int.Parse((string)((Button)sender).Tag);
        // Moving past the first or last row is simply ignored.
        if (zu < 0 || zu >= _zeilen.Count) return;
        // Move raises a Move event, not Remove, so the CollectionChanged handler leaves the post
        // in the Kalkulation and database alone.
        _zeilen.Move(von, zu);
        _kalk.Posten.Remove(z.Posten);
        _kalk.Posten.Insert(zu, z.Posten);
        for (int i = 0; i < _zeilen.Count; i++) _zeilen[i].Posten.Nr = i + 1;
        _geaendert = true;
        PostenListe.SelectedItem = z;
    }

    /// <summary>Die Kalkulation unter einem Namen speichern, den spätere Kalkulationen anzeigen.</summary>
    private void AlsVorlage_Click(object sender, RoutedEventArgs e)
    {
        PostenListe.CommitEdit();
        // The checklist takes its order from Nr, so it is brought in line with the visible rows
        // before saving.
        for (int i = 0; i < _zeilen.Count; i++) _zeilen[i].Posten.Nr = i + 1;
        // Vorgeschlagen wird der eigene Titel, sofern die Kalkulation einen hat,
        // sonst der Name der Vorlage.
        string vorgabe = _kalk.Titel.Trim() != "" ? _kalk.Titel.Trim() : _kalk.Vorlage;
        var name = EingabeDialog.Fragen(
            this, "Eigene Checkliste",
            "Unter welchem Namen soll die Checkliste gespeichert werden? Gibt es den Namen "
                + "schon, wird diese Checkliste ersetzt.",
            vorgabe);
        if (name is null) return;
        // Names are compared exactly; a name that differs only in case or spacing counts as new.
        if (_dienst.Vorlagen().Any(v => v.Name == name)
            && !Meldung.Frage($"Die Checkliste „{name}“ gibt es schon. Ersetzen?")) return;
        try
        {
            _dienst.AlsVorlageSpeichern(_kalk, name);
        }
        catch (InvalidOperationException ex)
        {
            Meldung.Fehler(ex.Message);
            return;
        }
        VorlagenLaden();
        Meldung.Info($"Die Checkliste „{name}“ ist gespeichert. Sie steht ab jetzt bei „+ Neue Kalkulation“ zur Auswahl.");
    }

    /// <summary>Die markierten Posten entfernen; den Rest erledigt die Änderungsmeldung der Liste.</summary>
    private void PostenEntfernen_Click(object sender, RoutedEventArgs e)
    {
        var markiert = PostenListe.SelectedItems.OfType<PostenZeile>().ToList();
        if (markiert.Count == 0) return;
        // An open edit on a row being removed is dropped rather than committed onto a row that
        // leaves the list.
        PostenListe.CancelEdit();
        // Each removal raises Remove, and the CollectionChanged handler takes the post out of the
        // Kalkulation, the database and the numbering.
        foreach (var z in markiert) _zeilen.Remove(z);
    }

    // ------------------------------------------------------------ Kunde

    private void KundeWaehlen_Click(object sender, RoutedEventArgs e)
    {
        if (Dialoge.Kunde(this) is not { } k) return;
        _kalk.Kunde = k;
        _kalk.KundeId = k.Id;
        _geaendert = true;
        KundeZeigen();
    }

    private void KundeEntfernen_Click(object sender, RoutedEventArgs e)
    {
        _kalk.Kunde = null;
        _kalk.KundeId = null;
        _geaendert = true;
        KundeZeigen();
    }

    // ----------------------------------------------------------- Speichern

    /// <summary>Tippfelder, die noch den Fokus haben, schreiben ihren Text sonst erst beim Verlassen.</summary>
    private void AlleFelderUebernehmen()
    {
        PostenListe.CommitEdit(); // eine offene Zelle (Ausweisart, Bezeichnung) zuerst festmachen
        // A focused TextBox such as the title only writes to its binding on losing focus; this
        // pushes the typed text now.
        if (Keyboard.FocusedElement is TextBox tb)
            tb.GetBindingExpression(TextBox.TextProperty)?.UpdateSource();
    }

    private bool HatAenderungen()
    {
        AlleFelderUebernehmen();
        if (_geaendert) return true;
        // A new Kalkulation is not tracked by the context yet, so it counts as changed only by a
        // title or by a post that was ticked or dropped.
        if (_kalk.Id == 0)
            return _kalk.Titel != "" || _kalk.Posten.Any(p => p.Status != PostenStatus.Offen);
        // DetectChanges catches property edits made by bindings that the context has not noticed
        // yet.
        App.Db.ChangeTracker.DetectChanges();
        // Eine nachträglich gelöschte Zeile ist eine Änderung, auch wenn Felder und
        // Posten der Kalkulation gleich geblieben sind.
        return App.Db.ChangeTracker.Entries().Any(e =>
            e.State is EntityState.Modified or EntityState.Added or EntityState.Deleted);
    }

    /// <summary>Beim Verlassen fragen. true, wenn die Seite verlassen werden darf.</summary>
    public bool DarfVerlassen()
    {
        if (!HatAenderungen()) return true;
        // A null answer means cancel: nothing is saved or discarded, and the page stays.
        return Meldung.SpeichernFrage() switch
        {
            true => Speichern(),
            false => Verwerfen(),
            _ => false,
        };
    }

    /// <summary>Der Faktor muss eine Zahl größer als 0 sein.</summary>
    private bool WertePruefen()
    {
        if (Dialoge.Zahl(FaktorFeld.Text) is not { } f || !(f > 0))
        {
            FehlerZeigen(["Der Faktor muss eine Zahl größer als 0 sein, z. B. 2,3."]);
            return false;
        }
        return true;
    }

    /// <summary>Speichern ohne Nachfragen; die Texteingabe geht dabei nicht verloren.</summary>
    private bool Speichern()
    {
        AlleFelderUebernehmen();
        if (!WertePruefen()) return false;
        try
        {
            _dienst.Speichern(_kalk);
        }
        catch (Exception e) when (e is InvalidOperationException or DbUpdateException)
        {
            // A DbUpdateException usually carries the database's reason in its inner exception,
            // which is more useful to show.
            FehlerZeigen([e.InnerException?.Message ?? e.Message]);
            return false;
        }
        // After saving, the list is reloaded with this Kalkulation selected and the mask redrawn,
        // so it shows its new Id and the delete button.
        Laden(_kalk.Id);
        Anzeigen(_kalk);
        return true;
    }

    /// <summary>
    /// Die Änderungen im DbContext verwerfen: Kalkulationen, Posten und neu
    /// Hinzugefügtes werden getrennt, geänderte oder gelöschte Einträge neu gelesen.
    /// </summary>
    private bool Verwerfen()
    {
        foreach (var eintrag in App.Db.ChangeTracker.Entries().ToList())
        {
            // Kalkulationen and posts are detached rather than reloaded because the caller shows
            // them afresh from the database; anything added is dropped since it has no stored
            // state.
            if (eintrag.Entity is Kalkulation or KalkPosten || eintrag.State == EntityState.Added)
                eintrag.State = EntityState.Detached;
            else if (eintrag.State is EntityState.Deleted or EntityState.Modified)
                eintrag.Reload();
        }
        return true;
    }

    private void Speichern_Click(object sender, RoutedEventArgs e) => Speichern();

    /// <summary>Noch einmal von vorn: gespeicherte Kalkulation neu aus der Datenbank lesen.</summary>
    private void Verwerfen_Click(object sender, RoutedEventArgs e)
    {
        // Id and checklist name are read before Verwerfen detaches the Kalkulation.
        int id = _kalk.Id;
        string vorlage = _kalk.Vorlage;
        Verwerfen();
        Laden(id == 0 ? null : id);
        var k = id == 0 ? null : Holen(id);
        // An unsaved Kalkulation starts over from the same checklist, found by name; if that
        // checklist is gone, it starts without one.
        Anzeigen(k ?? _dienst.Neu(_dienst.Vorlagen().FirstOrDefault(v => v.Name == vorlage)));
    }

    private void Neu_Click(object sender, RoutedEventArgs e) => NeuBeginnen(null);

    /// <summary>Neu beginnen auf Grundlage der oben gewählten Checkliste.</summary>
    private void NeuMitCheckliste_Click(object sender, RoutedEventArgs e)
    {
        if (VorlageAuswahl.SelectedItem is not KalkVorlage v)
        {
            Meldung.Info("Bitte zuerst oben eine Checkliste auswählen.");
            return;
        }
        NeuBeginnen(v);
    }

    /// <summary>Neu beginnen, nachdem die laufende Kalkulation gespeichert oder verworfen werden durfte.</summary>
    private void NeuBeginnen(KalkVorlage? vorlage)
    {
        // App.Gesperrt is checked only after leaving was allowed, so pending changes are still
        // saved or discarded first.
        if (!DarfVerlassen() || App.Gesperrt()) return;
        Laden();
        Anzeigen(_dienst.Neu(vorlage));
        TitelFeld.Focus();
    }

    /// <summary>Eine gespeicherte Kalkulation löschen. Belege und Artikel, die daraus entstanden sind, bleiben stehen.</summary>
    private void Loeschen_Click(object sender, RoutedEventArgs e)
    {
        if (_kalk.Id == 0 || !Meldung.Frage($"Kalkulation „{_kalk.Titel}“ löschen?" +
            "\n\nAngebote und Artikel, die daraus entstanden sind, bleiben erhalten."))
            return;
        _dienst.Loeschen(_kalk);
        Laden();
        Anzeigen(_dienst.Neu());
    }

    // ------------------------------------------------------ Liste links

    private void Filter_Changed(object sender, TextChangedEventArgs e)
    {
        Laden(_kalk.Id == 0 ? null : _kalk.Id);
    }

    /// <summary>Links eine andere Kalkulation gewählt: zuerst fragen, ob die laufende bleiben soll.</summary>
    private void Liste_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Choosing the Kalkulation already shown, or a selection set in code, must not ask about
        // leaving.
        if (_auswahlWirdGesetzt || Liste.SelectedItem is not KalkZeile z || z.Kalk.Id == _kalk.Id)
            return;
        if (!DarfVerlassen())
        {
            // On cancel the list selection is put back to the shown Kalkulation, under the flag so
            // this does not come back here.
            _auswahlWirdGesetzt = true;
            Liste.SelectedItem = (Liste.ItemsSource as List<KalkZeile>)?.FirstOrDefault(x => x.Kalk.Id == _kalk.Id);
            _auswahlWirdGesetzt = false;
            return;
        }
        // Saving may have reloaded the list with the previous Kalkulation selected, so the chosen
        // row is selected again.
        _auswahlWirdGesetzt = true;
        Liste.SelectedItem = (Liste.ItemsSource as List<KalkZeile>)?.FirstOrDefault(x => x.Kalk.Id == z.Kalk.Id);
        _auswahlWirdGesetzt = false;
        // It is read again through Holen to get its posts and customer; the row's own object is
        // only a fallback if it no longer exists.
        Anzeigen(Holen(z.Kalk.Id) ?? z.Kalk);
    }

    // ------------------------------------------------------- Aktionen

    /// <summary>
    /// Speichert die Kalkulation und fragt bei offenen Posten nach, ob es trotzdem weitergehen soll.
    /// </summary>
    private bool VorbereitenMitWarnung(string was)
    {
        // Every follow-up action saves first, so a Beleg or Artikel always refers to a stored
        // Kalkulation with an Id.
        if (!Speichern()) return false;
        var offen = KalkulationDienst.Rechnen(_kalk).Offen;
        return offen.Count == 0
            || Meldung.Frage(KalkulationDienst.OffeneText(offen) + $"\n\nTrotzdem {was}?");
    }

    private void Angebot_Click(object sender, RoutedEventArgs e)
    {
        if (!VorbereitenMitWarnung("ein Angebot erstellen")) return;
        try
        {
            var b = _dienst.AngebotErstellen(_kalk);
            (Window.GetWindow(this) as HauptFenster)?.ZeigeBeleg(b);
        }
        catch (InvalidOperationException ex)
        {
            FehlerZeigen([ex.Message]);
        }
    }

    /// <summary>Eine Rechnung direkt aus der Kalkulation.</summary>
    private void Rechnung_Click(object sender, RoutedEventArgs e)
    {
        if (!VorbereitenMitWarnung("eine Rechnung erstellen")) return;
        try
        {
            var b = _dienst.BelegErstellen(_kalk, Belegart.Rechnung);
            (Window.GetWindow(this) as HauptFenster)?.ZeigeBeleg(b);
        }
        catch (InvalidOperationException ex)
        {
            FehlerZeigen([ex.Message]);
        }
    }

    private void Artikel_Click(object sender, RoutedEventArgs e)
    {
        if (!VorbereitenMitWarnung("als Artikel speichern")) return;
        // Read before the call, since saving as an Artikel sets ArtikelId and the message must say
        // whether it was created or updated.
        bool neu = _kalk.ArtikelId is null;
        try
        {
            var a = _dienst.AlsArtikelSpeichern(_kalk);
            ErgebnisZeigen(); // die Verknüpfung zum Artikel gleich anzeigen
            if (Meldung.Frage(
                $"Artikel {a.Artikelnummer} „{a.Bezeichnung}“ wurde {(neu ? "angelegt" : "aktualisiert")}.\n\n" +
                "Ändern sich später Preise der Bestandteile, z. B. der Goldkurs oder ein Einzelteil, " +
                "rechnet BrataZa den Artikel automatisch nach.\n\nJetzt den Artikel öffnen?"))
                (Window.GetWindow(this) as HauptFenster)?.ZeigeArtikel(a.Id);
        }
        catch (InvalidOperationException ex)
        {
            FehlerZeigen([ex.Message]);
        }
    }

    /// <summary>Die eigenen Vorlagen verwalten; danach die Auswahl neu laden.</summary>
    private void Vorlagen_Click(object sender, RoutedEventArgs e)
    {
        new VorlagenDialog { Owner = Window.GetWindow(this) }.ShowDialog();
        foreach (var v in App.Db.ChangeTracker.Entries().Where(x => x.Entity is KalkVorlage or KalkVorlagePosten).ToList()) v.State = EntityState.Detached;
        VorlagenLaden();
    }
}
