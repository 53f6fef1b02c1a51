/*
 * Lets the user put together a selection of articles that a customer takes home on approval, set
 * its loan period, and mark what was kept. It also handles the signature, the PDF delivery note,
 * email, extension, settling into an invoice and reopening. The displayed Auswahlschein in
 * _auswahl holds the data. Its Posten are mirrored into _zeilen by ZeilenLaden and ZeilenSetzen,
 * and Speichern writes the rows back through AuswahlDienst on the shared App.Db context. The
 * _laedt flag mutes change handlers while code fills controls, and _geaendert marks unsaved edits,
 * which DarfWechseln checks before another selection replaces the current one.
 */
using System.IO;
using System.Windows;
using System.Windows.Media.Imaging;
using BrataZa.App;
using BrataZa.Core.Daten;
using Microsoft.EntityFrameworkCore;
using BrataZa.Core.Dienste;
using BrataZa.Core.Modelle;

namespace BrataZa.App.Seiten;

public partial class AuswahlSeite : System.Windows.Controls.UserControl, IVerlassbar
{
    /// <summary>
    /// View over _zeilen that applies Passt as its filter; it stays null until ZeilenLaden first
    /// runs, hence the null-conditional refreshes.
    /// </summary>
    private System.ComponentModel.ICollectionView? _ansicht;
    /// <summary>
    /// The service works on the same App.Db context as the page, so any SaveChanges call here also
    /// writes edits still pending on the displayed selection.
    /// </summary>
    private BrataZa.Core.Dienste.AuswahlDienst _dienst = new(App.Db);
    /// <summary>
    /// Filled in the constructor by _dienst.Neu before any method reads it.
    /// </summary>
    private Auswahlschein _auswahl = null!;
    /// <summary>
    /// Several methods call ToDictionary keyed on ArtikelId over these rows, so each article may
    /// appear in only one row.
    /// </summary>
    private List<AuswahlZeile> _zeilen = new();
    /// <summary>
    /// True while the code itself sets controls or rows. Handlers and AuswahlGeaendert return early
    /// then, so programmatic changes never count as user edits.
    /// </summary>
    private bool _laedt;
    /// <summary>
    /// Set by every user edit and cleared by Anzeigen, Speichern and Verwerfen; DarfWechseln reads
    /// it to decide whether to ask about saving.
    /// </summary>
    private bool _geaendert;

    /// <summary>
    /// Recomputed on each access, so status texts and extensions use the current date even if the
    /// page stays open past midnight.
    /// </summary>
    private static DateOnly Heute => DateOnly.FromDateTime(DateTime.Today);

    public AuswahlSeite()
    {
        InitializeComponent();
        // A stored side-panel width is applied only when it lies between 320 and 1400; any other
        // value, or none, keeps the width from the XAML.
        BrataZa.App.Spaltenbreiten.SchluesselSetzen(SpaltePreis, "Preis");
        if (BrataZa.App.Spaltenbreiten.Wert("Auswahl.Seitenteil") is double bAusw
            && bAusw is >= 320.0 and < 1400.0)
            SeitenSpalte.Width = new GridLength(bAusw);
        BedingungenFeld.Text = App.Db.HoleEinstellungen().AuswahlBedingungen;
        // An empty new selection must exist before ZeilenLaden, which reads its Posten and
        // Bruttopreise; Anzeigen then builds the rows again and fills the form.
        _auswahl = _dienst.Neu(null);
        ZeilenLaden();
        ListeLaden(null);
        Anzeigen(_auswahl);
    }

    private void Trenner_DragCompleted(object sender, System.Windows.Controls.Primitives.DragCompletedEventArgs e)
    {
        // Rounded so the stored width is a whole number of device-independent units.
        BrataZa.App.Spaltenbreiten.WertMerken("Auswahl.Seitenteil", Math.Round(SeitenSpalte.ActualWidth));
    }

    /// <summary>
    /// First entry of the group box, meaning no group filter; Passt treats it as matching every
    /// row.
    /// </summary>
    private const string AlleGruppen = "Alle Warengruppen";

    private bool Offen => _auswahl.Status == AuswahlStatus.Offen;

    // --- Artikel ---------------------------------------------------------

    private void ZeilenLaden()
    {
        // Builds one row per visible article. The photo flags come from a single query of photo
        // article ids rather than one lookup per article.
        var einst = App.Db.HoleEinstellungen();
        var mitFoto = App.Db.ArtikelFotos.Select(f => f.ArtikelId).ToHashSet();
        // Articles already in the selection stay listed even when inactive or in the excluded
        // group, so stored items never drop out of the grid.
        var inAuswahl = _auswahl.Posten.Where(p => p.ArtikelId.HasValue)
            .Select(p => p.ArtikelId!.Value).ToHashSet();

        var artikel = App.Db.Artikel.Include(a => a.Warengruppe)
            .Where(a => (a.Aktiv && (a.Warengruppe == null || a.Warengruppe.Name != "Kalkulationsposten"))
                || inAuswahl.Contains(a.Id))
            .OrderBy(a => a.Bezeichnung).ToList();
        // Rows get the gross end-customer price when the selection uses gross prices and the
        // business price otherwise; each row gets AuswahlGeaendert to report tick changes.
        _zeilen = artikel.Select(a => new AuswahlZeile(
            a.Id, a.Artikelnummer, a.Bezeichnung, a.Warengruppe?.Name ?? "", mitFoto.Contains(a.Id),
            _auswahl.Bruttopreise ? PreisRechner.EndkundenpreisBrutto(a, einst) : a.PreisGeschaeftskunde,
            AuswahlGeaendert)).ToList();

        // Posten, deren Artikel nicht mehr da ist, werden mitgeführt, damit sie nicht verschwinden.
        foreach (var p in _auswahl.Posten.Where(p => p.ArtikelId is { } id && artikel.All(a => a.Id != id)))
            _zeilen.Add(new AuswahlZeile(p.ArtikelId!.Value, p.Artikelnummer, p.Bezeichnung, "", false,
                p.Preis, AuswahlGeaendert));

        _ansicht = System.Windows.Data.CollectionViewSource.GetDefaultView(_zeilen);
        _ansicht.Filter = Passt;
        AuswahlArtikelListe.ItemsSource = _ansicht;

        // The previous group choice survives a reload if that group still exists. For example, a
        // chosen "Ringe" whose last article disappeared falls back to the all-groups entry.
        var alteGruppe = GruppeAuswahl.SelectedItem as string;
        GruppeAuswahl.ItemsSource = new[] { AlleGruppen }
            .Concat(_zeilen.Select(z => z.Warengruppe).Where(g => g != "").Distinct().Order()).ToList();
        GruppeAuswahl.SelectedItem = alteGruppe != null && GruppeAuswahl.Items.Contains(alteGruppe)
            ? alteGruppe : AlleGruppen;
    }

    /// <summary>
    /// All three conditions must hold. The search text is trimmed, matches the name or the article
    /// number ignoring case under the current culture, and an empty or blank search lets every row
    /// pass.
    /// </summary>
    private bool Passt(object o)
    {
        if (o is not AuswahlZeile z) return false;
        if (NurGewaehlt.IsChecked == true && !z.Gewaehlt) return false;
        if (GruppeAuswahl.SelectedItem is string g && g != AlleGruppen && z.Warengruppe != g) return false;
        var s = SuchFeld.Text.Trim();
        return s == "" || z.Bezeichnung.Contains(s, StringComparison.CurrentCultureIgnoreCase)
            || z.Artikelnummer.Contains(s, StringComparison.CurrentCultureIgnoreCase);
    }

    /// <summary>
    /// Shared by the checkbox, group box and search field; re-running the filter is enough because
    /// rows are not rebuilt.
    /// </summary>
    private void Filter_Changed(object sender, RoutedEventArgs e) => _ansicht?.Refresh();

    // Die Auswahl-Posten sind die Wahrheit, die Zeilen ein Spiegel.
    private void ZeilenSetzen()
    {
        // Copies state from the Posten onto the rows. A row with a matching posten takes its tick,
        // sold flag, quantity and the price frozen at saving. A row without one is unticked with
        // quantity 1 and gets the article's current price for the present price mode.
        var einst = App.Db.HoleEinstellungen();
        var zeilenIds = _zeilen.Select(z => z.ArtikelId).ToList();
        var artikelJeId = App.Db.Artikel.Include(a => a.Warengruppe)
            .Where(a => zeilenIds.Contains(a.Id))
            .ToDictionary(a => a.Id);
        foreach (var z in _zeilen)
        {
            // Rows for articles that no longer exist and have no posten keep whatever price they
            // already carry, because they are not in artikelJeId.
            var posten = _auswahl.Posten.FirstOrDefault(x => x.ArtikelId == z.ArtikelId);
            z.Setzen(posten != null, posten?.Verkauft ?? false, posten?.Menge ?? 1);
            if (posten != null) z.Preis = posten.Preis;
            else if (artikelJeId.TryGetValue(z.ArtikelId, out var artikel))
                z.Preis = _auswahl.Bruttopreise ? PreisRechner.EndkundenpreisBrutto(artikel, einst)
                    : artikel.PreisGeschaeftskunde;
        }
    }

    private void AuswahlGeaendert()
    {
        // Ignored during bulk updates so loading or restoring rows does not mark the selection as
        // changed.
        if (_laedt) return;
        _geaendert = true;
        AnzahlZeigen();
    }

    private void AnzahlZeigen()
    {
        // Counts rows, not quantities. For example, one row at 1 × 100 and one at 2 × 50 gives "2
        // Stücke in der Auswahl, Warenwert 200.00 €" in N2 format, plus the sold part if any rows
        // are marked sold.
        var andere = _zeilen.Where(z => z.Gewaehlt).ToList();
        var summe = andere.Sum(z => z.Menge * z.Preis);
        var text = andere.Count == 1 ? "1 Stück in der Auswahl" : $"{andere.Count} Stücke in der Auswahl";
        if (andere.Count > 0) text += $", Warenwert {summe:N2} €";
        var verkauft = andere.Where(z => z.Verkauft).ToList();
        if (verkauft.Count > 0) text += $"  ·  verkauft: {verkauft.Count} für {verkauft.Sum(z => z.Menge * z.Preis):N2} €";
        AnzahlText.Text = text;
    }

    /// <summary>
    /// Passed to the service when saving: article id to chosen quantity for every ticked row.
    /// </summary>
    private Dictionary<int, decimal> Gewaehlte()
        => _zeilen.Where(z => z.Gewaehlt).ToDictionary(z => z.ArtikelId, z => z.Menge);

    private void Artikel_DoppelKlick(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        // Walks up the visual tree from the clicked element to its grid cell, because the click
        // source is usually a text block inside the cell.
        DependencyObject? d = e.OriginalSource as DependencyObject;
        while (d != null && d is not System.Windows.Controls.DataGridCell) d = System.Windows.Media.VisualTreeHelper.GetParent(d);
        if (d is not System.Windows.Controls.DataGridCell cell || cell.DataContext is not AuswahlZeile z) return;
        // Double-clicks on the tick-box columns and the quantity column are left to the grid so
        // editing those cells does not open the article editor.
        if (cell.Column is System.Windows.Controls.DataGridCheckBoxColumn || cell.Column == SpalteMenge) return;
        // Rows kept only for posten of deleted articles cannot be opened.
        if (!App.Db.Artikel.Any(a => a.Id == z.ArtikelId)) return;
        e.Handled = true;
        var seite = new ArtikelSeite(); var fenster = new Window
        {
            Title = "Artikel bearbeiten – " + z.Bezeichnung, Content = seite, Owner = Window.GetWindow(this),
            Background = (System.Windows.Media.Brush)FindResource("Flaeche"),
            Width = 1200, Height = 800, WindowStartupLocation = WindowStartupLocation.CenterOwner,
        };
        BrataZa.App.Fensterplatz.Begleiten(fenster, "KatalogArtikel");
        // The editor window refuses to close while its page reports it may not be left.
        fenster.Closing += (_, ev) => { if (!seite.DarfVerlassen()) ev.Cancel = true; };
        seite.Auswaehlen(z.ArtikelId);
        fenster.ShowDialog();
        // Ticks, sold flags and quantities are captured first, because ZeilenLaden and
        // ZeilenSetzen rebuild the rows from the stored Posten and would drop unsaved ticks.
        var stand = _zeilen.ToDictionary(x => x.ArtikelId, x => (x.Gewaehlt, x.Verkauft, x.Menge));
        _laedt = true;
        // Tracked articles are reloaded from the database so the rows show the values as stored
        // after the editor closed; ToList copies the entries before reloading.
        foreach (var f in App.Db.ChangeTracker.Entries<Artikel>().ToList()) f.Reload();
        ZeilenLaden();
        ZeilenSetzen();
        foreach (var x in _zeilen)
            if (stand.TryGetValue(x.ArtikelId, out var s)) x.Setzen(s.Gewaehlt, s.Verkauft, s.Menge);
        _ansicht!.Refresh();
        _laedt = false;
        AnzahlZeigen();
    }

    // --- Liste und Kopf --------------------------------------------------

    private void ListeLaden(int? auswahl)
    {
        // Holds _laedt while replacing the list so AuswahlListe_Changed does not treat the new
        // selection as a user switch. A null or unknown id leaves nothing highlighted.
        _laedt = true;
        var eintraege = _dienst.Liste(AbgeschlosseneZeigen.IsChecked == true)
            .Select(a => new AuswahlListenEintrag(a,
                $"{a.Nummer} · {a.Kundenname} · {AuswahlDienst.StatusText(a, Heute)}")).ToList();
        AuswahlListe.ItemsSource = eintraege;
        AuswahlListe.SelectedItem = eintraege.FirstOrDefault(x => x.Auswahl.Id == auswahl);
        _laedt = false;
    }

    /// <summary>
    /// A new unsaved selection has Id 0, so nothing is highlighted for it.
    /// </summary>
    private void AbgeschlosseneZeigen_Click(object sender, RoutedEventArgs e)
        => ListeLaden(_auswahl.Id != 0 ? _auswahl.Id : null);

    private void AuswahlListe_Changed(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
    {
        // Reselecting the object already shown does nothing. If the user cancels the save
        // question, the list is rebuilt to put the highlight back on the current selection.
        if (_laedt || AuswahlListe.SelectedItem is not AuswahlListenEintrag eintrag || eintrag.Auswahl == _auswahl) return;
        if (!DarfWechseln()) { ListeLaden(_auswahl.Id != 0 ? _auswahl.Id : null); return; }
        Anzeigen(eintrag.Auswahl);
    }

    /// <summary>Öffnet eine bestehende Auswahl.</summary>
    public void Auswaehlen(int id)
    {
        // Unknown ids are ignored. Closed selections switch on the closed filter first, otherwise
        // they would be missing from the list being highlighted.
        var gefunden = _dienst.Laden(id);
        if (gefunden == null) return;
        if (gefunden.Status != AuswahlStatus.Offen) AbgeschlosseneZeigen.IsChecked = true;
        ListeLaden(gefunden.Id);
        Anzeigen(gefunden);
    }

    private void Anzeigen(Auswahlschein a)
    {
        // Everything runs under _laedt and ends with _geaendert cleared, so callers must settle
        // unsaved changes before calling this. Stored selections start filtered to their own rows,
        // and the sold column appears only once the selection has been saved.
        _laedt = true;
        _auswahl = a;
        ZeilenLaden();
        ZeilenSetzen();
        KundeText.Text = a.KundeId == null ? "noch kein Kunde gewählt" : a.Kundenname;
        KundeText.Foreground = (System.Windows.Media.Brush)FindResource(a.KundeId == null ? "TextLeise" : "Text");
        DatumFeld.SelectedDate = a.Datum.ToDateTime(TimeOnly.MinValue);
        RueckgabeFeld.SelectedDate = a.RueckgabeBis.ToDateTime(TimeOnly.MinValue);
        DauerZeigen();
        BemerkungFeld.Text = a.Bemerkung;
        FotoGroesseAuswahl.SelectedIndex = BelegSeite.FotoGroesseIndex(a.FotoGroesseMm);
        NurGewaehlt.IsChecked = a.Id != 0;
        SpalteVerkauft.Visibility = a.Id == 0 ? Visibility.Collapsed : Visibility.Visible;
        SpaltePreis.Header = a.Bruttopreise ? "Preis inkl. MwSt." : "Preis netto";
        UnterschriftZeigen();
        ZustandZeigen();
        FehlerBand.Visibility = Visibility.Collapsed;
        _ansicht?.Refresh();
        _laedt = false;
        _geaendert = false;
        AnzahlZeigen();
    }

    private void ZustandZeigen()
    {
        var a = _auswahl;
        var ok = Offen;
        // Closed selections become read-only, while filtering stays possible so their rows can
        // still be browsed.
        AuswahlArtikelListe.IsReadOnly = !ok;
        FilterLeiste.IsEnabled = true;
        foreach (var s in new UIElement[] { KundeKnopf, DatumFeld, DauerAuswahl, RueckgabeFeld, BemerkungFeld,
                 FotoGroesseAuswahl, UnterschreibenKnopf, VerlaengernKnopf, AbrechnenKnopf, UnterschriftLoeschenKnopf })
            s.IsEnabled = ok;
        // Overrides the loop for these two buttons, because extending and settling also need a
        // stored selection.
        VerlaengernKnopf.IsEnabled = AbrechnenKnopf.IsEnabled = ok && a.Id != 0;
        // Deletion needs a stored selection that is open, has no invoice id, or whose invoice no
        // longer exists; a closed selection with an existing invoice cannot be deleted.
        LoeschenKnopf.IsEnabled = a.Id != 0 && (ok
            || a.RechnungId == null || !App.Db.Belege.Any(b => b.Id == a.RechnungId));
        ListenHinweis.Text = a.Id == 0
            ? "Wählen Sie rechts den Kunden und haken Sie hier die Stücke an, die er zur Auswahl mitnimmt. Warengruppe und Suchfeld helfen beim Finden. Die Preise werden beim Speichern festgehalten."
            : ok ? "Kommt der Kunde zurück, haken Sie unter „Verkauft“ an, was er behält, und klicken Sie rechts auf „Abrechnen“. Stücke hinzufügen: Haken bei „Nur Stücke dieser Auswahl“ entfernen."
                 : "Diese Auswahl ist abgeschlossen. Den Lieferschein können Sie weiterhin ansehen und drucken.";
        StatusKnoepfe.Visibility = ok ? Visibility.Collapsed : Visibility.Visible;
        RechnungOeffnenKnopf.Visibility = a.RechnungId != null ? Visibility.Visible : Visibility.Collapsed;
        // A new selection has no status yet, so the band is hidden and the rest is skipped.
        if (a.Id == 0) { StatusBand.Visibility = Visibility.Collapsed; return; }
        StatusBand.Visibility = Visibility.Visible;
        var abgelaufen = a.Abgelaufen(Heute);
        StatusBand.Background = (System.Windows.Media.Brush)FindResource(abgelaufen ? "FehlerTon" : "MessingTon");
        StatusTitel.Foreground = (System.Windows.Media.Brush)FindResource(abgelaufen ? "Fehler" : "Text");
        if (!ok)
        {
            // For a closed selection the texts depend on whether it was invoiced and whether that
            // invoice still exists or is still a draft.
            var beleg = a.RechnungId is { } id ? App.Db.Belege.Find(id) : null;
            StatusTitel.Text = a.RechnungId != null
                ? $"Abgerechnet am {a.AbgeschlossenAm:dd.MM.yyyy}"
                : $"Zurückgegeben am {a.AbgeschlossenAm:dd.MM.yyyy}";
            StatusText.Text = beleg == null
                ? (a.RechnungId != null ? "Die Rechnung wurde inzwischen gelöscht." : "Alle Stücke sind zurück.")
                : beleg.Aenderbar ? "Die Rechnung ist noch ein Entwurf. Prüfen und drucken Sie sie unter „Rechnungen“."
                : $"Rechnung {beleg.Nummer} über {beleg.SummeBrutto:N2} €.";
            // Reopening is offered when there is no invoice or the invoice is still editable.
            WiederOeffnenKnopf.Visibility = beleg == null || beleg.Aenderbar ? Visibility.Visible : Visibility.Collapsed;
            return;
        }
        // Days left until the return date; with the return date on the 12th and today the 10th
        // this gives 2 and the title "noch 2 Tage".
        var Tage = a.RueckgabeBis.DayNumber - Heute.DayNumber;
        StatusTitel.Text = abgelaufen ? $"Abgelaufen seit {a.RueckgabeBis:dd.MM.yyyy}"
            : Tage == 0 ? "Läuft heute ab" : $"Läuft bis {a.RueckgabeBis:dd.MM.yyyy} (noch {Tage} {(Tage == 1 ? "Tag" : "Tage")})";
        StatusText.Text = abgelaufen
            ? $"Bitte fragen Sie bei {a.Kundenname} nach, ob abgerechnet oder verlängert werden soll."
            : a.Verlaengert > 0 ? $"Schon {a.Verlaengert}× verlängert." : "Am Rückgabetag erinnert BrataZa Sie.";
    }

    private void DauerZeigen()
    {
        // The loan length in days is matched against the string Tag of each dropdown item; when no
        // item carries that number, the last item is selected.
        int Tage = _auswahl.RueckgabeBis.DayNumber - _auswahl.Datum.DayNumber;
        var vorhanden = DauerAuswahl.Items.OfType<System.Windows.Controls.ComboBoxItem>()
            .FirstOrDefault(i => (string)i.Tag == Tage.ToString());
        DauerAuswahl.SelectedItem = vorhanden ?? DauerAuswahl.Items.OfType<System.Windows.Controls.ComboBoxItem>().Last();
    }

    private void UnterschriftZeigen()
    {
        var a = _auswahl;
        // Only a non-empty byte array counts as a signature. OnLoad caching makes the bitmap read
        // the whole stream during EndInit, so the image does not depend on the stream afterwards.
        if (a.Unterschrift is { Length: > 0 } png)
        {
            UnterschriftText.Text = $"✓ unterschrieben am {a.UnterschriebenAm:dd.MM.yyyy} um {a.UnterschriebenAm:HH:mm} Uhr";
            var bild = new BitmapImage();
            bild.BeginInit();
            bild.StreamSource = new MemoryStream(png);
            bild.CacheOption = BitmapCacheOption.OnLoad;
            bild.EndInit();
            UnterschriftBild.Source = bild;
            UnterschriftBild.Visibility = Visibility.Visible;
            UnterschriftLoeschenKnopf.Visibility = Offen ? Visibility.Visible : Visibility.Collapsed;
            return;
        }
        UnterschriftText.Text = "Noch nicht unterschrieben. Der Kunde kann am Bildschirm unterschreiben oder auf dem gedruckten Lieferschein.";
        UnterschriftBild.Source = null;
        UnterschriftBild.Visibility = Visibility.Collapsed;
        UnterschriftLoeschenKnopf.Visibility = Visibility.Collapsed;
    }

    private void Kunde_Click(object sender, RoutedEventArgs e)
    {
        // A cancelled customer dialog changes nothing.
        var k = Dialoge.Kunde(this);
        if (k == null) return;
        _dienst.KundeSetzen(_auswahl, k);
        KundeText.Text = _auswahl.Kundenname;
        KundeText.Foreground = (System.Windows.Media.Brush)FindResource("Text");
        // The header is recomputed because setting the customer can change whether the selection
        // uses gross prices.
        SpaltePreis.Header = _auswahl.Bruttopreise ? "Preis inkl. MwSt." : "Preis netto";
        // Ticks, sold flags and quantities are restored after ZeilenSetzen, while prices are left
        // as ZeilenSetzen set them, so unsaved rows switch to the price type of the new customer.
        var stand = _zeilen.ToDictionary(x => x.ArtikelId, x => (x.Gewaehlt, x.Verkauft, x.Menge));
        _laedt = true;
        ZeilenSetzen();
        foreach (var z in _zeilen)
            if (stand.TryGetValue(z.ArtikelId, out var s)) z.Setzen(s.Gewaehlt, s.Verkauft, s.Menge);
        _laedt = false;
        _geaendert = true;
        AnzahlZeigen();
        FehlerBand.Visibility = Visibility.Collapsed;
    }

    private void Datum_Changed(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
    {
        if (_laedt || DatumFeld.SelectedDate is not { } d) return;
        // The loan length is kept when the start date moves. For example, the 1st to the 15th is
        // 14 days, and a new start on the 5th gives a return date of the 19th. A length below one
        // day becomes one day.
        int Tage = _auswahl.RueckgabeBis.DayNumber - _auswahl.Datum.DayNumber;
        _auswahl.Datum = DateOnly.FromDateTime(d);
        _auswahl.RueckgabeBis = _auswahl.Datum.AddDays(Math.Max(1, Tage));
        _laedt = true;
        // Set under _laedt so Rueckgabe_Changed does not run again for this programmatic change.
        RueckgabeFeld.SelectedDate = _auswahl.RueckgabeBis.ToDateTime(TimeOnly.MinValue);
        _laedt = false;
        _geaendert = true;
    }

    private void Dauer_Changed(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
    {
        if (_laedt || DauerAuswahl.SelectedItem is not System.Windows.Controls.ComboBoxItem { Tag: string s }
            || !int.TryParse(s, out int tage)) return;
        // A tag of 0 sets no period and opens the return date picker so a date can be chosen by
        // hand.
        if (tage == 0) { RueckgabeFeld.IsDropDownOpen = true; return; }
        AuswahlDienst.FristSetzen(_auswahl, tage);
        _laedt = true;
        RueckgabeFeld.SelectedDate = _auswahl.RueckgabeBis.ToDateTime(TimeOnly.MinValue);
        _laedt = false;
        // The chosen length is also stored in the settings. It is saved at once only while the
        // shown selection is new, so no pending edits of a stored selection are written with it.
        App.Db.HoleEinstellungen().AuswahlFristTage = tage;
        if (_auswahl.Id == 0) App.Db.SaveChanges();
        _geaendert = true;
    }

    private void Rueckgabe_Changed(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
    {
        if (_laedt || RueckgabeFeld.SelectedDate is not { } d) return;
        // A hand-picked return date updates the length dropdown, which falls back to its last item
        // when the span matches no preset.
        _auswahl.RueckgabeBis = DateOnly.FromDateTime(d);
        _laedt = true;
        DauerZeigen();
        _laedt = false;
        _geaendert = true;
    }

    private void Bemerkung_Changed(object sender, System.Windows.Controls.TextChangedEventArgs e)
    {
        if (_laedt) return;
        // Copied on every keystroke; the selection is not saved here.
        _auswahl.Bemerkung = BemerkungFeld.Text;
        _geaendert = true;
    }

    private void FotoGroesse_Changed(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
    {
        // Choosing the size already set does not count as a change; the Tag must parse as an
        // integer or int.Parse throws.
        if (_laedt || FotoGroesseAuswahl.SelectedItem is not System.Windows.Controls.ComboBoxItem
           { Tag: string digits } || _auswahl.FotoGroesseMm == int.Parse(digits)) return;
        _auswahl.FotoGroesseMm = int.Parse(digits);
        _geaendert = true;
    }

    /// <summary>
    /// The conditions text is a global setting shared by all selections, so it is written to the
    /// settings rather than to _auswahl; unchanged text is ignored.
    /// </summary>
    private void Bedingungen_LostFocus(object sender, RoutedEventArgs e)
    {
        var einst = App.Db.HoleEinstellungen();
        if (einst.AuswahlBedingungen == BedingungenFeld.Text) return;
        einst.AuswahlBedingungen = BedingungenFeld.Text;
        // Saved at once only when no stored selection has pending edits, because SaveChanges would
        // also write them.
        if (_auswahl.Id == 0 || !_geaendert) App.Db.SaveChanges();
    }

    private void BedingungenStandard_Click(object sender, RoutedEventArgs e)
    {
        BedingungenFeld.Text = "Die Stücke bleiben bis zur vollständigen Bezahlung unser Eigentum. Bitte geben Sie alles, " +
            "was Sie nicht behalten möchten, bis zum genannten Datum unbeschädigt zurück; was Sie behalten, stellen wir Ihnen " +
            "in Rechnung. Für Verlust oder Beschädigung während der Auswahl haften Sie bis zur Höhe des angegebenen Preises.";
        // The default text is saved just like a manual edit when the field loses focus.
        Bedingungen_LostFocus(sender, e);
    }

    // --- Datensätze wechseln, neu, speichern, löschen ---------------------

    private bool DarfWechseln()
    {
        // No question is asked when nothing changed, the selection is closed, or a new selection
        // has nothing ticked. Otherwise a three-way question follows: yes saves, no discards, and
        // cancel keeps the user here. The result says whether leaving may go ahead.
        if (!_geaendert || !Offen || (_auswahl.Id == 0 && _zeilen.All(z => !z.Gewaehlt))) return true;
        var f = Meldung.SpeichernFrage();
        return f == true ? Speichern() : f == false ? Verwerfen() : false;
    }

    /// <summary>
    /// Used when the page itself is to be left, with the same save question as switching
    /// selections.
    /// </summary>
    public bool DarfVerlassen() => DarfWechseln();

    private bool Verwerfen()
    {
        // Only a stored selection is reloaded from the database. Posten added since loading are
        // removed and detached, and the rest are reloaded; the list is copied first because
        // removing changes Posten. A new selection is simply dropped by the caller.
        if (_auswahl.Id != 0)
        {
            App.Db.Entry(_auswahl).Reload();
            foreach (var p in _auswahl.Posten.ToList())
            {
                var e = App.Db.Entry(p);
                if (e.State == EntityState.Added) { _auswahl.Posten.Remove(p); e.State = EntityState.Detached; }
                else e.Reload();
            }
        }
        _geaendert = false;
        return true;
    }

    private void Neu_Click(object sender, RoutedEventArgs e)
    {
        if (!DarfWechseln()) return;
        ListeLaden(null);
        Anzeigen(_dienst.Neu(null));
    }

    private bool Speichern()
    {
        // Returns false when the application is locked or the service rejects the data, and true
        // otherwise, including for closed selections, which are not written.
        if (!Offen) return true; // abgeschlossene Auswahlen ändern sich nicht
        if (App.Gesperrt()) return false;
        try
        {
            bool neueFotos = _dienst.Speichern(_auswahl, Gewaehlte());
            var verkauft = _zeilen.Where(z => z.Verkauft).Select(z => z.ArtikelId).ToHashSet();
            // Sold flags live only on the rows until here; each posten gets its flag by matching
            // its article id against the rows ticked as sold.
            foreach (var p in _auswahl.Posten) p.Verkauft = p.ArtikelId is { } artikelId && verkauft.Contains(artikelId);
            App.Db.SaveChanges();
            // A true result from the service triggers the notice that the earlier signature was
            // removed because the items changed after signing.
            if (neueFotos) Meldung.Info("Die Stücke haben sich nach der Unterschrift geändert. Die alte Unterschrift " +
                "wurde deshalb entfernt. Bitte lassen Sie den Kunden den neuen Lieferschein unterschreiben.");
        }
        catch (InvalidOperationException ausnahme) { FehlerZeigen(ausnahme.Message); return false; }
        _geaendert = false;
        var id = _auswahl.Id;
        ListeLaden(id);
        // Rebuilds the list and form so the new Id, number and status band appear and the rows
        // reflect the stored Posten and prices.
        Anzeigen(_auswahl);
        return true;
    }

    private void Speichern_Click(object sender, RoutedEventArgs e) => Speichern();

    private void FehlerZeigen(string text)
    {
        FehlerText.Text = text;
        FehlerBand.Visibility = Visibility.Visible;
    }

    private void Loeschen_Click(object sender, RoutedEventArgs e)
    {
        // A new selection has nothing stored to delete.
        if (_auswahl.Id == 0) return;
        if (!Meldung.Frage($"Die Auswahl {_auswahl.Nummer} für {_auswahl.Kundenname} wirklich löschen? Die Artikel selbst bleiben erhalten.")) return;
        _dienst.Loeschen(_auswahl);
        ListeLaden(null);
        Anzeigen(_dienst.Neu(null));
    }

    // --- Unterschrift, Vorschau, E-Mail -----------------------------------

    private void Unterschreiben_Click(object sender, RoutedEventArgs e)
    {
        // Saving first ensures the signature belongs to the stored items; a failed save, a
        // cancelled dialog or missing image data leaves everything as it was.
        if (!Speichern()) return;
        var fenster = new UnterschriftFenster(_auswahl.Kundenname) { Owner = Window.GetWindow(this) };
        if (fenster.ShowDialog() != true || fenster.Png == null) return;
        _dienst.Unterschreiben(_auswahl, fenster.Png);
        UnterschriftZeigen();
        // The follow-up question about printing is asked only when Meldung.Automatisch is null.
        if (Meldung.Automatisch == null && Meldung.Frage("Danke, die Unterschrift ist gespeichert. Möchten Sie den Auswahllieferschein jetzt ansehen und drucken?"))
            Vorschau_Click(sender, e);
    }

    private void UnterschriftLoeschen_Click(object sender, RoutedEventArgs e)
    {
        if (!Meldung.Frage("Die Unterschrift wirklich entfernen?")) return;
        _dienst.UnterschriftEntfernen(_auswahl);
        UnterschriftZeigen();
    }

    private string? Pdf(bool fuerEmail = false)
    {
        // Open selections are saved before rendering; a failed save returns null. Closed ones are
        // rendered as stored.
        if (Offen && !Speichern()) return null;
        // File, access and invalid-operation errors are shown in the error band and yield null;
        // other exceptions propagate.
        try { return App.Ausgabe.AuswahlPdf(_auswahl, fuerEmail); }
        catch (Exception ausnahme) when (ausnahme is IOException or UnauthorizedAccessException or InvalidOperationException)
        { FehlerZeigen("Das PDF konnte nicht erstellt werden: " + ausnahme.Message); return null; }
    }

    private void Vorschau_Click(object sender, RoutedEventArgs e)
    {
        // Shown only when a PDF file was actually produced.
        if (Pdf() is { } datei) PdfFenster.Zeigen(datei, this);
    }

    private void Email_Click(object sender, RoutedEventArgs e)
    {
        if (Pdf(fuerEmail: true) is not { } datei) return;
        var firma = App.Db.HoleFirma();
        // Without a customer the mail uses a neutral greeting and an empty recipient address.
        var kunde = _auswahl.KundeId is { } kundenId ? App.Db.Kunden.Find(kundenId) : null;
        var bis = _auswahl.RueckgabeBis;
        var anrede = kunde != null ? BelegDienst.Briefanrede(kunde) : "Guten Tag,";
        var betreff = "Ihre Auswahl " + _auswahl.Nummer + (firma.Name != "" ? " – " + firma.Name : "");
        // Gruss.Du rewrites subject and body for customers marked as being addressed informally.
        var du = kunde?.Duzt == true;
        betreff = Gruss.Du(betreff, du);
        var text = anrede + "\n\n"
            + Gruss.Du($"im Anhang finden Sie den Auswahllieferschein {_auswahl.Nummer} als PDF-Datei. " +
                $"Die Stücke sind für Sie bis zum {bis:dd.MM.yyyy} reserviert.", du)
            + Gruss.Schlusssatz(firma, du) + Gruss.Email(firma, du);
        try
        {
            // Depending on the settings the mail is sent through the built-in dialog or handed to
            // EmailUebergabe; both get the same subject, text and PDF.
            if (App.Db.HoleEinstellungen().DirektVersand)
                new MailDialog(kunde?.Email ?? "", betreff, text, [datei], null) { Owner = Window.GetWindow(this) }.ShowDialog();
            else EmailUebergabe.Senden(kunde?.Email ?? "", betreff, text, datei);
        }
        catch (Exception ausnahme) when (ausnahme is IOException or UnauthorizedAccessException
            or InvalidOperationException or System.ComponentModel.Win32Exception)
        { FehlerZeigen("Die E-Mail konnte nicht vorbereitet werden: " + ausnahme.Message); }
    }

    // --- Von anderen Seiten aus einer Tour ---------------------------------

    /// <summary>Legt eine neue Auswahl für den Kunden an und hakt die übergebenen Artikel an.
    /// Gespeichert wird dabei nichts.</summary>
    internal void TourVorbereiten(Kunde k, IEnumerable<int> artikelIds)
    {
        // Anzeigen runs twice: first to switch to a fresh selection, then after the customer is
        // set, so prices and header follow that customer.
        Anzeigen(_dienst.Neu(null));
        _dienst.KundeSetzen(_auswahl, k);
        Anzeigen(_auswahl);
        _laedt = true;
        var ids = artikelIds.ToHashSet();
        // Rows are ticked under _laedt so AuswahlGeaendert does not fire per row; the flag and
        // counter are then updated once.
        foreach (var z in _zeilen.Where(z => ids.Contains(z.ArtikelId)))
            z.Setzen(true, false, 1);
        _laedt = false;
        _geaendert = true;
        // Set after _laedt is cleared so Bemerkung_Changed copies the text into the selection.
        BemerkungFeld.Text = "Zur Auswahl für die Verlobung.";
        AnzahlZeigen();
    }

    // Angehakte Stücke als verkauft markieren, damit sie beim Abrechnen in die Rechnung kommen.
    internal void TourVerkauft(IEnumerable<int> artikelIds)
    {
        // Only rows already ticked for the selection can be marked sold; other ids are ignored.
        var ids = artikelIds.ToHashSet();
        foreach (var z in _zeilen.Where(z => z.Gewaehlt && ids.Contains(z.ArtikelId)))
            z.Verkauft = true;
    }

    // --- Verlängern, Abrechnen, Rechnung ------------------------------------

    private void Verlaengern_Click(object sender, RoutedEventArgs e)
    {
        // Saves only when there are unsaved edits. The dialog returns either a number of days,
        // counted from today, or a fixed end date.
        if (_geaendert && !Speichern()) return;
        var d = new VerlaengernDialog(_auswahl.RueckgabeBis) { Owner = Window.GetWindow(this) };
        if (!d.ShowDialog().GetValueOrDefault()) return;
        try
        {
            if (d.Tage is { } tage) _dienst.Verlaengern(_auswahl, tage, Heute);
            else if (d.Bis is { } bis) _dienst.VerlaengernBis(_auswahl, bis);
        }
        catch (InvalidOperationException ausnahme) { FehlerZeigen(ausnahme.Message); return; }
        // Reloaded so the list entry and status band show the new return date.
        ListeLaden(_auswahl.Id);
        Anzeigen(_auswahl);
        if (Meldung.Automatisch == null && Meldung.Frage($"Die Auswahl läuft jetzt bis zum {_auswahl.RueckgabeBis:dd.MM.yyyy}. Möchten Sie einen neuen Lieferschein mit dem neuen Datum drucken?"))
            Vorschau_Click(sender, e);
    }

    private void Abrechnen_Click(object sender, RoutedEventArgs e)
    {
        // Saving first makes the Posten carry the current sold flags and prices used for the
        // summary and the invoice.
        if (!Speichern()) return;
        var ver = _auswahl.Posten.Where(p => p.Verkauft).ToList();
        // Every posten not sold counts as returned. For example, three posten with one sold at 1 ×
        // 250 ask about one item for 250.00 € in a new invoice and two items returned.
        int zurueck = _auswahl.Posten.Count - ver.Count;
        string frage;
        if (ver.Count == 0)
        {
            frage = "Sie haben kein Stück als verkauft angehakt.\n\n" +
                "Hat der Kunde alles zurückgegeben? Dann wird die Auswahl ohne Rechnung abgeschlossen.\n\n" +
                "(Hat er etwas behalten, klicken Sie auf „Nein“ und haken Sie die Stücke links unter „Verkauft“ an.)";
        }
        else
        {
            frage = $"{ver.Count} {(ver.Count == 1 ? "Stück kommt" : "Stücke kommen")} für " +
                $"{ver.Sum(p => p.Menge * p.Preis):N2} € in eine neue Rechnung" +
                (zurueck > 0 ? $", {zurueck} {(zurueck == 1 ? "Stück gilt" : "Stücke gelten")} als zurückgegeben." : ".") +
                "\n\nDie Rechnung öffnet sich danach als Entwurf. Dort prüfen Sie sie und drucken oder schicken sie wie gewohnt.\n\nJetzt abrechnen?";
        }
        if (!Meldung.Frage(frage)) return;
        Beleg? beleg;
        try { beleg = _dienst.Abrechnen(_auswahl); }
        catch (InvalidOperationException ausnahme) { FehlerZeigen(ausnahme.Message); return; }
        // When settling creates an invoice and the page sits in the main window, the invoice is
        // opened there; otherwise the page shows the closed selection.
        if (beleg != null && Window.GetWindow(this) is HauptFenster f) f.ZeigeBeleg(beleg);
        else { ListeLaden(_auswahl.Id); Anzeigen(_auswahl); }
    }

    private void RechnungOeffnen_Click(object sender, RoutedEventArgs e)
    {
        // Does nothing when the invoice no longer exists or the page is not hosted in the main
        // window.
        if (_auswahl.RechnungId is { } id && App.Db.Belege.Find(id) is { } beleg
            && Window.GetWindow(this) is HauptFenster f) f.ZeigeBeleg(beleg);
    }

    private void WiederOeffnen_Click(object sender, RoutedEventArgs e)
    {
        // The warning mentions the deleted draft only when an invoice exists and is still
        // editable.
        bool rechnung = _auswahl.RechnungId is { } id && App.Db.Belege.Find(id) is { Aenderbar: true };
        if (!Meldung.Frage(rechnung ? "Die Auswahl wieder öffnen? Der Rechnungsentwurf dazu wird gelöscht; beim nächsten Abrechnen entsteht ein neuer."
            : "Die Auswahl wieder öffnen?")) return;
        // Errors from reopening appear in a message box rather than the error band; on success the
        // page shows the reopened selection.
        try { _dienst.Wiedereroeffnen(_auswahl); }
        catch (InvalidOperationException ausnahme) { Meldung.Fehler(ausnahme.Message); return; }
        ListeLaden(_auswahl.Id);
        Anzeigen(_auswahl);
    }
}
