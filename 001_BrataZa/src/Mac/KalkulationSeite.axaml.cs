using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using Microsoft.EntityFrameworkCore;
using BrataZa.Core.Dienste;
using BrataZa.Core.Modelle;

namespace BrataZa.Mac;

/// <summary>
/// Kalkulation: was ein Auftrag kostet. Die Kostenposten stehen in einer Liste, gerechnet wird über
/// <see cref="KalkulationDienst"/>: Selbstkosten → Geschäftskundenpreis → Endkundenpreis.
/// </summary>
public partial class KalkulationSeite : UserControl
{
    public event System.Action<Beleg>? BelegErstellt;

    /// <summary>Doppelklick auf einen Posten mit Artikel: der Artikel soll geöffnet werden.</summary>
    public event System.Action<int>? ArtikelOeffnen;

    private BrataZa.Core.Modelle.Kalkulation? _kalk;
    private readonly KalkulationDienst _dienst = new(App.Db);
    private readonly System.Collections.ObjectModel.ObservableCollection<KalkPostenZeile> _zeilen = new();

    /// <summary>Auswahl der Kalkulationsliste wird von Hand gesetzt, nicht durch einen Klick.</summary>
    private bool _auswahlWirdGesetzt;
    /// <summary>Die Maske wird gerade gefüllt; Änderungsereignisse zählen dann nicht.</summary>
    private bool _anzeigeLaeuft;
    /// <summary>Die angezeigte Kalkulation hat ungespeicherte Änderungen.</summary>
    private bool _geaendert;

    /// <summary>Auswahlliste „Ausweis als“ für die Posten.</summary>
    private IReadOnlyList<KalkAusweisEintrag> _ausweisWerte = System.Array.Empty<KalkAusweisEintrag>();

    public KalkulationSeite()
    {
        InitializeComponent();
        PostenListe.ItemsSource = _zeilen;
        AusweisAuswahl.ItemsSource = Ausweisarten;
    }


    /// <summary>Das Fenster, das diese Seite trägt.</summary>
    private Avalonia.Controls.Window? Fenster =>
        Avalonia.Controls.TopLevel.GetTopLevel(this) as Avalonia.Controls.Window ?? Meldung.Hauptfenster;

    /// <summary>Erste Ansicht: die letzte Kalkulation aufmachen, sonst eine neue.</summary>
    public void Zeigen()
    {
        AusweisWerteLaden();
        VorlagenLaden();
        // Restmetall gibt es nur bei aktiver Goldschmiede.
        RestmetallKnopf.IsVisible = App.Db.HoleEinstellungen().GoldschmiedeAktiv;

        // Ungespeicherte Änderungen bleiben stehen; nur die Liste wird neu geladen.
        if (_kalk is not null && HatAenderungen())
        {
            // The unsaved calculation stays in the form. A new one with Id 0 simply gets no list
            // selection.
            Laden(_kalk.Id != 0 ? _kalk.Id : null);
            return;
        }

        int auswahl = _kalk?.Id ?? 0;
        Laden(auswahl != 0 ? auswahl : null);

        // Die angezeigte Kalkulation wird neu aus der Datenbank geholt.
        var kalk = auswahl != 0 ? Holen(auswahl) : null;
        // If the calculation was deleted meanwhile, Holen returns null and a new calculation is
        // shown instead.
        Anzeigen(kalk ?? _dienst.Neu());
    }

    /// <summary>Öffnet eine bestimmte Kalkulation.</summary>
    public void Auswaehlen(int id)
    {
        var kalk = Holen(id);
        if (kalk is null) return;
        AusweisWerteLaden();
        VorlagenLaden();
        Laden(id);
        Anzeigen(kalk);
    }

    /// <summary>Füllt die Vorlagenauswahl.</summary>
    private void VorlagenLaden()
    {
        var alle = _dienst.Vorlagen();
        // Die Auswahl überlebt das Neuladen, muss aber im neuen Bestand nachgeschlagen werden. Eine,
        // die es nicht mehr gibt, fällt auf die erste zurück.
        var vorher = (VorlageAuswahl.SelectedItem as VorlagenEintrag)?.Vorlage.Id;
        var zeilen = alle.Select(v => new VorlagenEintrag(v)).ToList();
        VorlageAuswahl.ItemsSource = zeilen;
        // A template that no longer exists falls back to the first one, or to nothing if the list
        // is empty.
        VorlageAuswahl.SelectedItem = zeilen.FirstOrDefault(v => v.Vorlage.Id == vorher) ?? zeilen.FirstOrDefault();
    }

    /// <summary>Lädt die Kalkulationsliste nach dem Filter und wählt die Kalkulation <paramref name="auswahlId"/> aus.</summary>
    private void Laden(int? auswahlId = null)
    {
        var kalkulationen = _dienst.Liste(Filter.Text);
        var zeilen = kalkulationen.Select(k => new KalkListenZeile(k)).ToList();
        // The flag brackets the assignment so the selection change it raises can be told apart
        // from a user's click.
        _auswahlWirdGesetzt = true;
        Liste.ItemsSource = zeilen;
        // No id, or an id that the current filter excludes, leaves the list without a selection.
        Liste.SelectedItem = auswahlId is { } id ? zeilen.FirstOrDefault(z => z.Kalk.Id == id) : null;
        _auswahlWirdGesetzt = false;

        Anzahl.Text = zeilen.Count switch
        {
            0 => "Noch keine gespeicherten Kalkulationen.",
            1 => "1 Kalkulation",
            _ => zeilen.Count.ToString("N0", De) + " Kalkulationen",
        };
    }

    /// <summary>Holt eine Kalkulation samt Posten und Kunde.</summary>
    private static BrataZa.Core.Modelle.Kalkulation? Holen(int id) => App.Db.Kalkulationen
        .Include(k => k.Posten)
        .Include(k => k.Kunde)
        .FirstOrDefault(k => k.Id == id);


    private void Anzeigen(BrataZa.Core.Modelle.Kalkulation k)
    {
        // While this flag is set, the change handlers return early, so filling the fields does not
        // write back or mark the calculation as changed.
        _anzeigeLaeuft = true;
        _kalk = k;
        // Posten in der Reihenfolge ihrer Nummern.
        k.Posten.Sort((a, b) => a.Nr.CompareTo(b.Nr));
        // Preise aus den Artikelstämmen übernehmen, bevor die Zeilen entstehen.
        _dienst.PreiseAusArtikeln(k);

        TitelFeld.Text = k.Titel;
        AngebotstextFeld.Text = k.Angebotstext;
        NotizFeld.Text = k.Notiz;
        _zeilen.Clear();
        foreach (var p in k.Posten) _zeilen.Add(NeueZeile(p));

        MaskeTitel.Text = k.Id == 0 ? "Neue Kalkulation" : k.Titel;
        VorlageText.Text = k.Vorlage == "" ? "" : "Checkliste: " + k.Vorlage;
        // "0.0#" shows one or two decimals: 2 becomes 2.0 and 1.375 becomes 1.38.
        FaktorFeld.Text = k.Faktor.ToString("0.0#", De);
        AusweisAuswahl.SelectedItem = Ausweisarten.FirstOrDefault(a => a.Wert == k.Ausweisart);
        ErgebnisBruttoText.Text = k.Aufrunden
            ? "brutto inkl. " + k.MwStSatz.ToString("0.#", De) + " % MwSt., auf volle Euro aufgerundet"
            : "brutto inkl. " + k.MwStSatz.ToString("0.#", De) + " % MwSt.";

        KundeZeigen();
        LoeschenKnopf.IsVisible = k.Id != 0;
        FehlerZeigen(System.Array.Empty<string>());
        ErgebnisZeigen();
        // Resetting here makes a freshly shown calculation count as unchanged, whatever happened
        // while it was filled.
        _geaendert = false;
        _anzeigeLaeuft = false;
    }

    private KalkPostenZeile NeueZeile(BrataZa.Core.Modelle.KalkPosten p)
    {
        // _kalk is always set by Anzeigen before any row is created.
        var zeile = new KalkPostenZeile(p, _kalk!) { AusweisListe = _ausweisWerte };
        zeile.Geaendert += () =>
        {
            _geaendert = true;
            ErgebnisZeigen();
        };
        zeile.NeueKategorieGewuenscht += NeueKategorie;
        return zeile;
    }

    /// <summary>Doppelklick auf Art.-Nr. oder Kostenposten eines Postens mit Artikel öffnet den Artikel.</summary>
    private async void PostenListe_CellPointerPressed(object? sender, DataGridCellPointerPressedEventArgs e)
    {
        if (e.PointerPressedEventArgs.ClickCount != 2) return;
        if (e.Row.DataContext is not KalkPostenZeile z || z.Posten?.ArtikelId is not { } id) return;
        // The match is on the header text, so renaming either column header turns off the
        // double-click.
        if (e.Column.Header as string is not ("Art.-Nr." or "Kostenposten")) return;

        e.PointerPressedEventArgs.Handled = true;
        // A half-typed cell is discarded, not committed, before the page may be left.
        PostenListe.CancelEdit();
        if (!await DarfVerlassen()) return;
        ArtikelOeffnen?.Invoke(id);
    }

    /// <summary>Hinter- und Vordergrund einer Zeile kommen aus der Postenzeile.</summary>
    private void PostenListe_LoadingRow(object? sender, DataGridRowEventArgs e)
    {
        // These are bound by property name, so renaming Hintergrund or Vordergrund on the row
        // class fails silently and leaves the row in its default colours.
        e.Row.Bind(BackgroundProperty, new Avalonia.Data.Binding("Hintergrund"));
        e.Row.Bind(ForegroundProperty, new Avalonia.Data.Binding("Vordergrund"));
    }

    /// <summary>Zeigt den Kunden der Kalkulation.</summary>
    private void KundeZeigen()
    {
        // The navigation property can be empty when only KundeId is set, so the customer is then
        // looked up by key.
        var kunde = _kalk!.Kunde ?? (_kalk.KundeId is { } id ? App.Db.Kunden.Find(id) : null);
        KundeText.Text = kunde is null ? "kein Kunde" : kunde.Anzeigename + " (" + kunde.Kundennummer + ")";
        KundeText.Foreground = (IBrush)this.FindResource(kunde is null ? "TextLeise" : "Text")!;
        KundeEntfernenKnopf.IsVisible = kunde is not null;
    }

    /// <summary>Rechnet die Kalkulation und zeigt die Beträge.</summary>
    private void ErgebnisZeigen()
    {
        var e = BrataZa.Core.Dienste.KalkulationDienst.Rechnen(_kalk!);
        ErgebnisBrutto.Text = e.EndkundeBrutto.ToString("N2", De) + " €";
        ErgebnisSelbst.Text = e.Selbstkosten.ToString("N2", De) + " €";
        ErgebnisGk.Text = e.Geschaeftskundenpreis.ToString("N2", De) + " €";
        ErgebnisNetto.Text = e.EndkundeNetto.ToString("N2", De) + " €";
        // With no positive cost price, no margin or percentage is shown. This also avoids a
        // percentage of zero.
        ErgebnisMarge.Text = e.Selbstkosten <= 0
            ? "–"
            : e.Marge.ToString("N2", De) + " € (" + e.MargeProzent.ToString("N0", De) + " %)";

        var ofen = e.Offen.Count > 0;
        OffenBand.IsVisible = ofen;
        // An empty calculation shows neither the open band nor the done band.
        FertigBand.IsVisible = !ofen && _kalk!.Posten.Count > 0;   // ohne Posten kein Fertig-Band
        OffenText.Text = "⚠ " + KalkulationDienst.OffeneText(e.Offen);

        // Wo die Kalkulation verwendet wird.
        var woran = new List<string>();
        // An unsaved calculation cannot be referenced by documents yet. Documents without a number
        // are left out.
        if (_kalk.Id != 0)
            woran.AddRange(App.Db.Belege.Where(b => b.KalkulationId == _kalk.Id && b.Nummer != "")
                .Select(b => b.Nummer).ToList().Select(n => "Beleg " + n));
        if (_kalk.ArtikelId is { } artikel && App.Db.Artikel.Find(artikel) is { } a)
            woran.Add("Artikel " + a.Artikelnummer);
        VerknuepfungText.Text = woran.Count == 0 ? "" : "Verwendet in: " + string.Join(", ", woran);
        VerknuepfungText.IsVisible = woran.Count > 0;
    }

    /// <summary>Zeigt die nicht leeren Fehlermeldungen im Fehlerband.</summary>
    private void FehlerZeigen(IEnumerable<string> fehler)
    {
        // Blank messages are dropped, so an empty or all-blank list hides the band.
        var zeilen = fehler.Where(f => !string.IsNullOrWhiteSpace(f)).ToList();
        FehlerText.Text = string.Join("\n", zeilen);
        FehlerBand.IsVisible = zeilen.Count > 0;
    }

    // ── Eingaben ────────────────────────────────────────────────────────────────

    private void Text_Changed(object? sender, TextChangedEventArgs e)
    {
        if (_anzeigeLaeuft || _kalk is null) return;
        var titel = TitelFeld.Text ?? "";
        var angebot = AngebotstextFeld.Text ?? "";
        var notiz = NotizFeld.Text ?? "";
        // Retyping the same text does not mark the calculation as changed.
        if (titel == _kalk.Titel && angebot == _kalk.Angebotstext && notiz == _kalk.Notiz) return;

        _kalk.Titel = titel;
        _kalk.Angebotstext = angebot;
        _kalk.Notiz = notiz;
        _geaendert = true;
    }

    private void Faktor_Changed(object? sender, TextChangedEventArgs e)
    {
        if (_anzeigeLaeuft || _kalk is null) return;
        // Unparsable, zero, negative or unchanged input is ignored, so the last valid factor stays
        // in effect while the user is still typing.
        if (PositionZeile.Zahl(FaktorFeld.Text) is not { } f || f <= 0 || f == _kalk.Faktor) return;
        _kalk.Faktor = f;
        // Die Endkundenpreise der Zeilen folgen dem Faktor.
        foreach (var zeile in _zeilen) zeile.EndkundeMelden();
        _geaendert = true;
        ErgebnisZeigen();
    }

    private void Ja_Click(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        if ((sender as Control)?.DataContext is not KalkPostenZeile z) return;
        // Pressing again returns to Offen. From Wegfall, this button goes straight to Klaeren.
        PostenListe.CommitEdit();   // laufende Eingabe zuerst übernehmen
        z.Status = z.Status == BrataZa.Core.Modelle.PostenStatus.Klaeren
            ? BrataZa.Core.Modelle.PostenStatus.Offen     // noch einmal kippt den Knopf zurück
            : BrataZa.Core.Modelle.PostenStatus.Klaeren;
    }

    private void Entfaellt_Click(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        if ((sender as Control)?.DataContext is not KalkPostenZeile z) return;
        PostenListe.CommitEdit();   // laufende Eingabe zuerst übernehmen
        z.Status = z.Status == BrataZa.Core.Modelle.PostenStatus.Wegfall
            ? BrataZa.Core.Modelle.PostenStatus.Offen     // noch einmal kippt den Knopf zurück
            : BrataZa.Core.Modelle.PostenStatus.Wegfall;
    }

    /// <summary>
    /// Fügt den Posten hinter der markierten Zeile ein, sonst am Ende, nummeriert neu und markiert die
    /// neue Zeile.
    /// </summary>
    private KalkPostenZeile Einfuegen(KalkPosten p)
    {
        // The index into _zeilen is also used to insert into _kalk.Posten. This only works because
        // Anzeigen builds the rows in the same order as the sorted Posten list, so the two lists
        // must never be reordered separately.
        int i = PostenListe.SelectedItem is KalkPostenZeile ausgewaehlt ? _zeilen.IndexOf(ausgewaehlt) + 1 : _zeilen.Count;
        _kalk!.Posten.Insert(i, p);
        // Numbers are reassigned as 1..n after every insert. Inserting after the second of four
        // items gives the new item Nr 3, and the old third and fourth become 4 and 5.
        for (int k = 0; k < _kalk.Posten.Count; k++) _kalk.Posten[k].Nr = k + 1;
        var zeile = NeueZeile(p);
        _zeilen.Insert(i, zeile);
        _geaendert = true;
        PostenListe.SelectedItem = zeile;
        PostenListe.ScrollIntoView(zeile, null);
        ErgebnisZeigen();
        return zeile;
    }

    private void PostenHinzu_Click(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        PostenListe.CommitEdit();   // laufende Eingabe zuerst übernehmen
        Einfuegen(new BrataZa.Core.Modelle.KalkPosten { Gruppe = "Sonstiges", Bezeichnung = "", Menge = 1, Einheit = "pauschal" });

        // Gleich die Bezeichnung bearbeiten. Die Zelle gibt es erst nach dem Zeichnen,
        // darum nachgelagert.
        Dispatcher.UIThread.Post(() =>
        {
            // The row may have been deselected before this runs.
            if (PostenListe.SelectedItem is null) return;
            PostenListe.CurrentColumn = PostenListe.Columns[2];
            PostenListe.Focus();
            PostenListe.BeginEdit();
        }, DispatcherPriority.Background);
    }

    private async void Restmetall_Click(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        PostenListe.CommitEdit();
        if (await RestmetallDialog.Fragen(Fenster!, App.Db.HoleEinstellungen()) is not { } p) return;
        Einfuegen(p);
    }

    private async void ArtikelHinzu_Click(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        PostenListe.CommitEdit();   // laufende Eingabe zuerst übernehmen
        await SuchDialog.ArtikelHinzufuegen(Fenster!, PostenAusArtikelEinfuegen);
    }

    /// <summary>Macht aus einem Artikel einen Posten und fügt ihn ein.</summary>
    private void PostenAusArtikelEinfuegen(Artikel a)
    {
        var p = KalkulationDienst.PostenAusArtikel(a, App.Db.HoleEinstellungen());
        // Without a selected row, the item falls into "Material".
        p.Gruppe = (PostenListe.SelectedItem as KalkPostenZeile)?.Posten.Gruppe ?? "Material";   // Gruppe der markierten Zeile
        Einfuegen(p);
    }

    // ── Ausweis als ──────────────────────────────────────────────────────────

    /// <summary>Lädt die Ausweiskategorien, am Ende „Neue Kategorie“, und gibt sie an alle Zeilen.</summary>
    private void AusweisWerteLaden()
    {
        // The entry with a null type is the trigger for creating a category and always stays last.
        _ausweisWerte = BrataZa.Core.Dienste.KalkulationDienst.AusweisListe(App.Db.HoleEinstellungen())
            .Select(a => new KalkAusweisEintrag(a.Art, a.Name))
            .Append(new KalkAusweisEintrag(null, "+ Neue Kategorie …"))
            .ToList();
        // Existing rows get the new list as well, so every row offers the same choices.
        foreach (var z in _zeilen) z.AusweisListe = _ausweisWerte;
    }

    /// <summary>Legt eine neue Kategorie an und hängt die Zeile daran.</summary>
    private void NeueKategorie(KalkPostenZeile z)
    {
        // The dialog is posted so that it opens after the current event has finished, not inside
        // it.
        Dispatcher.UIThread.Post(async () =>
        {
            PostenListe.CommitEdit();
            if (await KalkEingabeDialog.Fragen(Fenster!, "Neue Kategorie",
                    "Wie soll die neue Kategorie heißen? Sie steht dann bei „Ausweis als“ für alle Kalkulationen zur Auswahl, z. B. „Gravur“ oder „Verpackung“.", "") is { } a
                && !string.IsNullOrWhiteSpace(a))
            {
                try
                {
                    var eigen = _dienst.EigenenAusweisAnlegen(a);
                    // The list is reloaded before the row is set, so the new category is already
                    // among the choices.
                    AusweisWerteLaden();
                    z.AusweisSetzen(eigen);
                }
                catch (System.InvalidOperationException ex)
                {
                    await Meldung.Info(ex.Message);
                }
            }
        });
    }

    /// <summary>Übernimmt die gewählte Ausweisart in die Kalkulation.</summary>
    private void Ausweisart_Changed(object? sender, SelectionChangedEventArgs e)
    {
        if (_anzeigeLaeuft || _kalk is null) return;
        if (AusweisAuswahl.SelectedItem is not KalkAusweisartEintrag auswahl) return;
        if (auswahl.Wert == _kalk.Ausweisart) return;
        _kalk.Ausweisart = auswahl.Wert;
        _geaendert = true;
    }

}
