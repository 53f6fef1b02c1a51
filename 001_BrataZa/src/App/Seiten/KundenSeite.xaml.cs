using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Microsoft.EntityFrameworkCore;
using BrataZa.Core.Dienste;
using BrataZa.Core.Modelle;

namespace BrataZa.App.Seiten;

/// <summary>
/// Stammdaten in ganz einfach: Liste links, Eingabemaske rechts.
/// Dieselbe Maske für Kunden, Lieferanten und Lieferadressen –
/// «Rolle» entscheidet, was zu sehen ist.
/// </summary>
public partial class KundenSeite : UserControl, IVerlassbar
{
    private readonly StammdatenDienst _dienst = new(App.Db);

    // null = alle, sonst nur Kunden oder nur Lieferanten
    private Adressrolle? _rolle = Adressrolle.Kunde;
    private Kunde _kunde = new();
    /// <summary>
    /// Set while the code itself changes the list or filter selection, so the SelectionChanged and
    /// filter handlers skip it and do not ask to save or reload.
    /// </summary>
    private bool _auswahlWirdGesetzt;

    // Wird die Seite für eine neue Adresse aus einem Vorgang heraus geöffnet,
    // erfährt der Aufrufer nach dem Speichern davon.
    private Action<Kunde>? _neuAngelegt;

    // Die IBAN, wie sie zuletzt geladen oder geprüft wurde. Nur eine geänderte
    // IBAN überschreibt Bank und BIC.
    private string _ibanGeladen = "";

    public KundenSeite()
    {
        InitializeComponent();

        // die zuletzt gezogene Breite der Liste an diesem Arbeitsplatz
        var merker = Spaltenbreiten.Wert("Adressen.Liste");
        // Only a stored ratio strictly between 0.15 and 0.85 is used. Anything else, including
        // null, keeps the XAML layout.
        if (merker is > 0.15 and < 0.85) // null = noch nie gezogen
        {
            // Star widths that add up to 1 split the space by the stored ratio. For example, 0.35
            // gives the list 0.35* and the form 0.65*.
            ListenSpalte.Width = new GridLength(merker.Value, GridUnitType.Star);
            MaskenSpalte.Width = new GridLength(1 - merker.Value, GridUnitType.Star);
        }

        // Der Filter auf BrataZa-Installationen erscheint nur beim Anbieter
        ZeigeBrataZa.Visibility = Core.Lizenz.LizenzDienst.IstAnbieter
            ? Visibility.Visible : Visibility.Collapsed;
        RolleAnwenden();
        BranchenLaden();

        TypAuswahl.ItemsSource = Auswahllisten.Kundentypen;
        ZahlungsartAuswahl.ItemsSource = Auswahllisten.Zahlungsarten;
        MandatsartAuswahl.ItemsSource = Auswahllisten.Mandatsarten;

        // Beim Verlassen des IBAN-Feldes prüfen und Bank und BIC nachtragen.
        IbanFeld.LostFocus += (_, _) => PruefeIban();

        // The list is loaded before the empty form is shown, so the counter text is filled right
        // away.
        Laden();
        Anzeigen(_dienst.NeuerKunde(NeueRolle));
        Loaded += (_, _) => Filter.Focus();
    }

    private Adressrolle NeueRolle => _rolle ?? Adressrolle.Kunde;

    private bool NurBrataZa => ZeigeBrataZa.IsChecked == true;

    /// <summary>
    /// Passt Texte und Spalten an die gewählte Rolle an.
    /// </summary>
    private void RolleAnwenden()
    {
        var lieferant = _rolle == Adressrolle.Lieferant;
        NeuKnopf.Content = _rolle switch
        {
            Adressrolle.Kunde => "+ Neuer Kunde",
            Adressrolle.Lieferant => "+ Neuer Lieferant",
            _ => "+ Neue Adresse",
        };
        NummerSpalte.Binding = new System.Windows.Data.Binding(lieferant ? nameof(Kunde.Lieferantennummer) : nameof(Kunde.Kundennummer));
        RolleSpalte.Visibility = _rolle == null ? Visibility.Visible : Visibility.Collapsed;
        WkSpalte.Visibility = NurBrataZa ? Visibility.Visible : Visibility.Collapsed;
    }

    private void Rolle_Changed(object sender, RoutedEventArgs e)
    {
        // Checking a role option in XAML fires this handler before the other controls exist.
        if (!IsInitialized) return; // beim Aufbau der Seite greift hier noch nichts
        _rolle = ZeigeLieferanten.IsChecked == true ? Adressrolle.Lieferant
             : ZeigeAlle.IsChecked == true ? null
             : Adressrolle.Kunde;
        RolleAnwenden();
        // A saved address stays selected if it still matches the new role. A new, unsaved one has
        // no list entry to select.
        Laden(_kunde.Id == 0 ? null : _kunde.Id);
        // A new address is recreated so that its default role follows the newly chosen filter.
        if (_kunde.Id == 0) Anzeigen(_dienst.NeuerKunde(NeueRolle));
    }

    /// <summary>
    /// Schaltet die Liste auf die Rolle der gewählten Adresse.
    /// </summary>
    private void RolleFuer(Kunde k)
    {
        // Ein gesetzter BrataZa-Filter darf die gewählte Adresse nicht ausblenden.
        if (NurBrataZa && k.WkInstallationsId == "" && k.WkStatus == "")
        {
            ZeigeKunden.IsChecked = true;
        }
        // Switching the role option fires Rolle_Changed, which reloads the list with the new role.
        if (_rolle == Adressrolle.Kunde && !k.IstKunde) ZeigeLieferanten.IsChecked = true;
        else if (_rolle == Adressrolle.Lieferant && !k.IstLieferant) ZeigeKunden.IsChecked = true;
    }

    private const string AlleBranchen = "Alle Branchen";

    /// <summary>
    /// Lädt die Branchenliste für Maske und Filter neu. Der Filter bekommt
    /// den Eintrag "Alle Branchen" voran.
    /// </summary>
    private void BranchenLaden()
    {
        var alle = _dienst.Branchen();
        BrancheAuswahl.ItemsSource = alle;           // Maske: editierbar + merkt eigene
        // The previous filter choice is kept if that sector still exists. Otherwise the filter
        // falls back to "Alle Branchen".
        var waehlt = BrancheFilter.SelectedItem as string;
        // Replacing ItemsSource and SelectedItem raises SelectionChanged, and the flag stops that
        // from reloading the list.
        _auswahlWirdGesetzt = true;
        BrancheFilter.ItemsSource = new[] { AlleBranchen }.Concat(alle).ToList();
        BrancheFilter.SelectedItem = waehlt != null && alle.Contains(waehlt) ? waehlt : AlleBranchen;
        _auswahlWirdGesetzt = false;
    }

    /// <summary>
    /// Die gewählte Branche – oder null, wenn «Alle Branchen» gilt.
    /// </summary>
    private string? GewaehlteBranche
    {
        get
        {
            var b = BrancheFilter.SelectedItem as string;
            return b == null || b == AlleBranchen ? null : b;
        }
    }

    private void Laden(int? auswahlId = null)
    {
        var treffer = _dienst.SucheKunden(Filter.Text, GesperrteAnzeigen.IsChecked == true, _rolle, GewaehlteBranche, NurBrataZa);
        _auswahlWirdGesetzt = true;
        Liste.ItemsSource = treffer;
        // If the id is not among the hits, no row is selected. The form still shows whatever was
        // displayed before.
        Liste.SelectedItem = auswahlId == null ? null : treffer.FirstOrDefault(k => k.Id == auswahlId);
        _auswahlWirdGesetzt = false;

        // A count of exactly 500 is shown as the truncated first page, not as a number of hits.
        Anzahl.Text = treffer.Count switch
        {
            0 => _rolle switch { Adressrolle.Kunde => "Keine Kunden gefunden.", Adressrolle.Lieferant => "Keine Lieferanten gefunden.", _ => "Keine Adressen gefunden." },
            1 => _rolle switch { Adressrolle.Kunde => "1 Kunde", Adressrolle.Lieferant => "1 Lieferant", _ => "1 Adresse" },
            500 => "Die ersten 500 Adressen – bitte Suche verfeinern.",
            _ => _rolle switch { Adressrolle.Kunde => $"{treffer.Count:N0} Kunden", Adressrolle.Lieferant => $"{treffer.Count:N0} Lieferanten", _ => $"{treffer.Count:N0} Adressen" },
        };
    }

    /// <summary>
    /// Von außen wählbar – z. B. aus einem Vorgang heraus hierher gesprungen
    /// oder aus dem Dashboard ausgewählt.
    /// </summary>
    public void Auswaehlen(int id)
    {
        var k = App.Db.Kunden.Find(id);
        if (k == null) return;
        // Locked addresses only appear in the list when the locked filter is on.
        if (k.Gesperrt) GesperrteAnzeigen.IsChecked = true; // sonst wäre der Eintrag unsichtbar
        RolleFuer(k);
        Laden(id);
        Anzeigen(k);
    }

    private void Anzeigen(Kunde k)
    {
        // Die abhängigen Ansprechpartner als Liste anbinden (einmal genügt).
        if (k.Id != 0) App.Db.Entry(k).Collection(x => x.Ansprechpartner).Load();
        _kunde = k;

        // Die IBAN merken, wie sie gespeichert ist – nur eine später geänderte
        // IBAN überschreibt Bank und BIC.
        _ibanGeladen = IbanPruefer.Normalisieren(k.Iban);
        // Maske neu anbinden, damit alle Felder frisch gezogen werden
        Maske.DataContext = null;
        Maske.DataContext = k;
        Ansprechpartner.ItemsSource = null;
        Ansprechpartner.ItemsSource = k.Ansprechpartner;

        // The title says "Neuer Lieferant" only when the address is a supplier and not also a
        // customer.
        MaskeTitel.Text = k.Id == 0 ? (k.IstLieferant && !k.IstKunde ? "Neuer Lieferant" : "Neuer Kunde") : k.Anzeigename;
        Sichtbarkeit();
        GesperrtMarke.Visibility = k.Gesperrt ? Visibility.Visible : Visibility.Collapsed;
        SperrenKnopf.Content = k.Gesperrt ? "Entsperren" : "Sperren";
        SperrenKnopf.IsEnabled = k.Id != 0;
        VorgaengeZeigen();
        Zeitstempel.Text = k.Id == 0 ? "" : $"Angelegt {k.AngelegtAm:dd.MM.yyyy}, zuletzt geändert {k.GeaendertAm:dd.MM.yyyy HH:mm}";
        // An empty list hides the error band left over from the previous address.
        FehlerZeigen([]);
    }

    /// <summary>
    /// Zeigt die letzten Vorgänge zu dieser Adresse und die Jahresersumme.
    /// Neu angelegte Adressen hängen noch in keinem Vorgang – da ist der
    /// Bereich ausgeblendet.
    /// </summary>
    private void VorgaengeZeigen()
    {
        VorgaengeBereich.Visibility = _kunde.Id == 0 ? Visibility.Collapsed : Visibility.Visible;
        // A new address cannot be linked to any transaction yet, so nothing is queried for it.
        var vorgaenge = _kunde.Id == 0 ? [] : new VorgangDienst(App.Db).Fuer(_kunde.Id);
        VorgangListe.ItemsSource = vorgaenge;

        // Jahresersumme – bei reinen Lieferanten nur, wenn es Rechnungen gibt
        JahresBand.Visibility = Visibility.Collapsed;
        if (_kunde.Id != 0)
        {
            var jahr = DateTime.Today.Year;
            var (anzahl, netto, brutto) = new AuswertungDienst(App.Db).KundeImJahr(_kunde.Id, jahr);
            // With no invoices and no net sales, only a short note for the year is shown.
            JahresText.Text = anzahl == 0 && netto == 0
                ? $"{jahr}: noch keine Rechnungen"
                : $"{jahr}: {anzahl} {(anzahl == 1 ? "Rechnung" : "Rechnungen")}, Umsatz {netto:N2} € netto ({brutto:N2} € brutto)";
            // For a pure supplier the band appears only when invoices exist this year.
            JahresBand.Visibility = _kunde.IstKunde || anzahl > 0 ? Visibility.Visible : Visibility.Collapsed;
        }

        VorgangListe.Visibility = vorgaenge.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
        KeineVorgaenge.Visibility = vorgaenge.Count > 0 ? Visibility.Collapsed : Visibility.Visible;
        DokumenteZeigen();
    }

    /// <summary>
    /// Die Ablage der Dokumente im Datenordner.
    /// </summary>
    private BrataZa.Core.Dienste.DokumentDienst Dokumente => new(App.Db, App.Datenordner);

    private void DokumenteZeigen()
    {
        var liste = _kunde.Id == 0 ? [] : Dokumente.Fuer(_kunde.Id);
        DokumentListe.ItemsSource = liste;
        DokumentListe.Visibility = liste.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
        // This text is chosen in three steps: new and empty, saved without documents, or already
        // has documents.
        AblageText.Text = _kunde.Id == 0 && liste.Count == 0
            ? "Dokumente (PDF, Word, Bilder …) können Sie hier ablegen, sobald die Adresse gespeichert ist – einfach Datei hierher ziehen."
            : liste.Count == 0
                ? "Datei hierher ziehen (z. B. vom Desktop oder aus dem Explorer) oder auf „+ Dokument“ klicken."
                : "Weitere Datei hierher ziehen oder auf „+ Dokument“ klicken.";
    }

    /// <summary>
    /// Für ein Dokument muss die Adresse gespeichert sein. Offene Änderungen
    /// werden dazu gespeichert; eine leere neue Adresse bekommt einen Hinweis.
    /// </summary>
    private bool BereitFuerDokument()
    {
        // A saved address with no pending changes is ready as it is. A new address with no input
        // cannot be saved, so only the hint is shown.
        if (_kunde.Id != 0 && !HatAenderungen()) return true;
        if (_kunde.Id == 0 && !HatAenderungen())
        {
            Meldung.Info("Bitte geben Sie zuerst die Adresse ein und speichern Sie sie. Danach können Sie Dokumente ablegen.");
            return false;
        }
        // Any other case saves first. If validation or saving fails, no file is stored.
        return Speichern();
    }

    private void DokumenteAblegen(IEnumerable<string> dateien)
    {
        // Paths that no longer exist are dropped silently. If none remain, nothing is saved.
        var gueltige = dateien.Where(g => File.Exists(g)).ToList();
        if (gueltige.Count == 0 || !BereitFuerDokument()) return;

        var ohne = new List<string>();
        foreach (var pfad in gueltige)
        {
            // Each file is handled on its own, so one failing file does not stop the rest. All
            // failures are reported together at the end.
            try { Dokumente.Hinzufuegen(_kunde.Id, pfad); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidOperationException)
            {
                ohne.Add(Path.GetFileName(pfad) + ": " + ex.Message);
            }
        }
        // The list is refreshed even when some files failed, so the ones that worked show up.
        DokumenteZeigen();
        if (ohne.Count > 0) Meldung.Fehler("Diese Dateien konnten nicht abgelegt werden:\n\n" + string.Join("\n", ohne));
    }

    private void DokumentHinzufuegen_Click(object sender, RoutedEventArgs e)
    {
        // Neue Adresse ohne Eingaben: nur den Hinweis zeigen. Sonst zuerst die
        // Dateien wählen und erst danach bei Bedarf speichern.
        if (_kunde.Id == 0 && !HatAenderungen())
        {
            // Only the hint is shown, because there is no input to save.
            BereitFuerDokument(); // zeigt den Hinweis
            return;
        }
        var dialog = new Microsoft.Win32.OpenFileDialog
        {
            Title = "Dokument für " + (_kunde.Anzeigename != "" ? _kunde.Anzeigename : "diese Adresse") + " ablegen",
            Filter = "Alle Dateien|*.*|PDF|*.pdf|Word|*.doc;*.docx|Excel|*.xls;*.xlsx|Bilder|*.jpg;*.jpeg;*.png;*.tif;*.tiff",
            Multiselect = true,
        };
        if (dialog.ShowDialog(Window.GetWindow(this)) == true) DokumenteAblegen(dialog.FileNames);
    }

    private static string[] GezogeneDateien(DragEventArgs e) =>
        e.Data.GetDataPresent(DataFormats.FileDrop) && e.Data.GetData(DataFormats.FileDrop) is string[] d
            ? d.Where(File.Exists).ToArray() : [];

    private void Dokument_DragOver(object sender, DragEventArgs e)
    {
        var da = GezogeneDateien(e).Length > 0;
        e.Effects = da ? DragDropEffects.Copy : DragDropEffects.None;
        // The frame is highlighted only when at least one existing file is being dragged over it.
        AblageFeld.BorderBrush = (System.Windows.Media.Brush)FindResource(da ? "MessingAufDunkel" : "Linie");
        AblageFeld.BorderThickness = new Thickness(da ? 2 : 1);
        // Marking the event handled keeps inner controls from overriding the drop effect.
        e.Handled = true;
    }

    private void Dokument_DragLeave(object sender, DragEventArgs e)
    {
        AblageFeld.BorderBrush = (System.Windows.Media.Brush)FindResource("Linie");
        AblageFeld.BorderThickness = new Thickness(1);
    }

    private void Dokument_Drop(object sender, DragEventArgs e)
    {
        // The highlight is reset first, because no DragLeave event follows a drop.
        Dokument_DragLeave(sender, e);
        var dateien = GezogeneDateien(e);
        e.Handled = true;
        // Speichern zeigt bei Bedarf einen Dialog – der muss außerhalb des Ziehens kommen.
        if (dateien.Length > 0) Dispatcher.BeginInvoke(() => DokumenteAblegen(dateien));
    }

    private KundenDokument? GewaehltesDokument =>
        DokumentListe.SelectedItem as KundenDokument;

    /// <summary>Das nächste Element vom Typ T über <paramref name="d"/> im Fensterbaum, oder null.</summary>
    private static T? FindeVorfahr<T>(DependencyObject? d) where T : DependencyObject
    {
        while (d is not null and not T) d = System.Windows.Media.VisualTreeHelper.GetParent(d);
        return d as T;
    }

    private void Dokument_DoubleClick(object sender, MouseButtonEventArgs e)
    {
        // A double-click that lands inside the date picker of a row is ignored.
        if (e.OriginalSource is DependencyObject quelle && FindeVorfahr<DatePicker>(quelle) != null) return; // Doppelklick ins Gültigkeitsdatum öffnet nichts
        if (sender is DataGridRow { Item: KundenDokument d }) DokumentOeffnen(d);
    }

    private void DokumentOeffnen_Click(object sender, RoutedEventArgs e)
    {
        if (GewaehltesDokument is { } d) DokumentOeffnen(d);
    }

    /// <summary>
    /// PDF im eigenen Fenster. Alles andere öffnet das in Windows eingerichtete Programm.
    /// </summary>
    private void DokumentOeffnen(KundenDokument d)
    {
        var pfad = Dokumente.Pfad(d);
        if (!File.Exists(pfad)) { Meldung.Fehler("Die Datei ist nicht mehr vorhanden:\n" + pfad); return; }
        // The extension check ignores case, so ".PDF" also opens in the built-in viewer.
        if (string.Equals(Path.GetExtension(pfad), ".pdf", StringComparison.OrdinalIgnoreCase))
        {
            PdfFenster.Zeigen(pfad, this);
            return;
        }
        // UseShellExecute lets Windows choose the program that is registered for the file type.
        try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(pfad) { UseShellExecute = true }); }
        catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or InvalidOperationException)
        {
            Meldung.Fehler("Auf diesem Rechner ist kein Programm für " + d.Endung + "-Dateien eingerichtet.\n\nMit „Speichern unter …“ können Sie die Datei woanders hin kopieren.");
        }
    }

    /// <summary>
    /// Speichert Titel und Gültigkeitsdatum nur dieses Dokuments direkt in der
    /// Datenbank – und nur, wenn sich daran etwas geändert hat.
    /// </summary>
    private static void DokumentSpeichern(KundenDokument d)
    {
        var eintrag = App.Db.Entry(d);
        // Changes are detected only for this entry, so the state below reflects just this
        // document.
        eintrag.DetectChanges();
        if (eintrag.State != EntityState.Modified) return;
        // ExecuteUpdate writes straight to the database and does not go through the change
        // tracker.
        App.Db.KundenDokumente.Where(x => x.Id == d.Id).ExecuteUpdate(s => s
            .SetProperty(x => x.Titel, d.Titel)
            .SetProperty(x => x.GueltigBis, d.GueltigBis));
        // Marking the entry unchanged keeps a later SaveChanges from writing these values again.
        // It also keeps HatAenderungen from counting this document as an open change.
        eintrag.State = EntityState.Unchanged;
    }

    private void GueltigBis_Changed(object sender, SelectionChangedEventArgs e)
    {
        // Das gewählte Datum übernehmen; gespeichert wird nur bei einer echten Änderung.
        if (sender is not DatePicker p || p.DataContext is not KundenDokument d) return;
        // Setting the same date as before leaves the entry unmodified, so nothing is written.
        d.GueltigBisDatum = p.SelectedDate;
        DokumentSpeichern(d);
    }

    private void DokumentUmbenennen_Click(object sender, RoutedEventArgs e)
    {
        if (GewaehltesDokument is not { } d) return;
        var neu = EingabeDialog.Fragen(this, "Dokument umbenennen", "Wie soll das Dokument in der Liste heißen?", d.Titel);
        // null means the dialog was cancelled, so the title stays as it is.
        if (neu == null) return;
        // Nur der Titel in der Liste ändert sich.
        d.Titel = neu;
        DokumentSpeichern(d);
        // The title is shown without change notification, so the grid has to be refreshed by hand.
        DokumentListe.Items.Refresh();
    }

    /// <summary>
    /// Speichert eine Kopie der abgelegten Datei an einem anderen Ort.
    /// </summary>
    private void DokumentSpeichernUnter_Click(object sender, RoutedEventArgs e)
    {
        if (GewaehltesDokument is not { } d) return;
        var quelle = Dokumente.Pfad(d);
        var endung = Path.GetExtension(quelle);
        var dialog = new Microsoft.Win32.SaveFileDialog
        {
            Title = "Kopie speichern unter",
            FileName = d.Titel + endung,
            Filter = d.Endung + "|*" + endung + "|Alle Dateien|*.*",
        };
        if (dialog.ShowDialog(Window.GetWindow(this)) != true) return;
        // An existing file at the target is overwritten, after the save dialog has asked the user.
        try { File.Copy(quelle, dialog.FileName, overwrite: true); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { Meldung.Fehler(ex.Message); }
    }

    private void DokumentEntfernen_Click(object sender, RoutedEventArgs e)
    {
        if (GewaehltesDokument is not { } d) return;
        if (!Meldung.Frage($"„{d.Titel}“ bei dieser Adresse entfernen?\n\nDie abgelegte Kopie wird gelöscht. In älteren Datensicherungen bleibt sie erhalten."))
            return;
        // Open changes to the address are saved before the document is removed. If that save
        // fails, the document stays.
        if (!BereitFuerDokument()) return;
        try { Dokumente.Entfernen(d); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { Meldung.Fehler(ex.Message); }
        // The list is refreshed after a failed removal too, so it shows what is actually there.
        DokumenteZeigen();
    }

    private HauptFenster? Fenster => Window.GetWindow(this) as HauptFenster;

    private void Vorgang_Click(object sender, MouseButtonEventArgs e)
    {
        // Leaving the page requires open changes to be saved or discarded first. Cancelling stays
        // on this page.
        if (sender is not DataGridRow { Item: Vorgang v } || !DarfVerlassen()) return;
        if (v.BriefId is { } briefId) Fenster?.ZeigeBrief(briefId);
        else if (v.BelegId is { } belegId && App.Db.Belege.Find(belegId) is { } b) Fenster?.ZeigeBeleg(b);
    }

    private void Brief_Click(object sender, RoutedEventArgs e)
    {
        // Letters and documents need a saved address, so nothing happens for a new one.
        if (_kunde.Id == 0 || !DarfVerlassen()) return;
        Fenster?.NeuerBrief(_kunde);
    }

    private void NeuerBeleg_Click(object sender, RoutedEventArgs e)
    {
        if (_kunde.Id == 0 || !DarfVerlassen()) return;
        // A button without a recognized tag creates an invoice.
        Fenster?.NeuerBeleg((string?)((Button)sender).Tag switch
        {
            "Angebot" => Belegart.Angebot,
            "Bestellung" => Belegart.Bestellung, // an den Lieferanten
            _ => Belegart.Rechnung,
        }, _kunde);
    }

    /// <summary>
    /// Lieferantenfelder kommen nur, wenn die Adresse auch Lieferant ist.
    /// </summary>
    private void Sichtbarkeit()
    {
        Visibility V(bool b) => b ? Visibility.Visible : Visibility.Collapsed;
        // A number field stays visible when a number is already stored, even after the role has
        // been unticked.
        KundennummerFeld.Visibility = V(_kunde.IstKunde || _kunde.Kundennummer != "");
        LieferantennummerFeld.Visibility = V(_kunde.IstLieferant || _kunde.Lieferantennummer != "");
        LieferantFelder.Visibility = V(_kunde.IstLieferant);
        BestellungKnopf.Visibility = V(_kunde.IstLieferant);
        // Branche bei Geschäftskunden, Lieferanten oder wenn schon eine eingetragen ist
        BrancheFeld.Visibility = V(_kunde.Typ == Kundentyp.Geschaeft || _kunde.IstLieferant || _kunde.Branche != "");
    }

    private void Rolle_Click(object sender, RoutedEventArgs e) => Sichtbarkeit();

    private void Typ_Changed(object sender, SelectionChangedEventArgs e)
    {
        // While the form is first being bound, this fires before the page is loaded.
        if (IsLoaded) Sichtbarkeit();
    }

    /// <summary>
    /// Falls die Eingabe noch im Textfeld steht, auf die Adresse schreiben –
    /// sonst fehlt sie beim Speichern und bei der Prüfung auf Änderungen.
    /// </summary>
    private void FokusFeldUebernehmen()
    {
        // Only the focused text box can still hold a value that has not been written back. All
        // other boxes have already written theirs on losing focus.
        if (Keyboard.FocusedElement is TextBox t) t.GetBindingExpression(TextBox.TextProperty)?.UpdateSource();
        // Den frei eingegebenen Text der Branchen-Auswahl ebenfalls übernehmen.
        BrancheAuswahl.GetBindingExpression(ComboBox.TextProperty)?.UpdateSource();
    }

    private bool HatAenderungen()
    {
        FokusFeldUebernehmen();
        Ansprechpartner.CommitEdit();
        // A new address is not tracked yet, so only these four fields count as input. Anything
        // else typed alone does not count as a change.
        if (_kunde.Id == 0) // neue Adresse: gibt es schon Eingaben?
        {
            return _kunde.Anzeigename != "" || _kunde.Strasse != "" || _kunde.Email != "" || _kunde.Telefon != "";
        }
        // Every tracked entity counts, not just this address, including contacts and documents.
        App.Db.ChangeTracker.DetectChanges();
        return App.Db.ChangeTracker.Entries().Any(e =>
            e.State is EntityState.Modified or EntityState.Added or EntityState.Deleted);
    }

    /// <summary>
    /// Von außen aufrufbar: Bei offenen Änderungen wird gefragt, ob gespeichert
    /// oder verworfen werden soll. false heißt, die Seite bleibt stehen.
    /// </summary>
    public bool DarfVerlassen()
    {
        if (!HatAenderungen()) return true;
        return Meldung.SpeichernFrage() switch
        {
            true => Speichern(),
            false => Verwerfen(),
            null => false,
        };
    }

    private bool Speichern()
    {
        FokusFeldUebernehmen();
        Ansprechpartner.CommitEdit();
        // Contact rows without a name are dropped before validation, for example an empty row
        // added by the grid.
        _kunde.Ansprechpartner.RemoveAll(a => string.IsNullOrWhiteSpace(a.Name));

        var fehler = StammdatenDienst.Pruefen(_kunde);
        if (fehler.Count > 0) { FehlerZeigen(fehler); return false; }

        // The service reports problems it finds while saving as InvalidOperationException. These
        // are shown like validation errors.
        try { _dienst.Speichern(_kunde); }
        catch (InvalidOperationException ex) { FehlerZeigen([ex.Message]); return false; }

        // This runs before Laden, so a newly typed sector is already in the filter list when the
        // list reloads.
        BranchenLaden(); // neu gespeicherte Branche in den Filterlisten
        Laden(_kunde.Id);
        // Anzeigen also resets the stored IBAN, so the saved IBAN becomes the baseline for later
        // changes.
        Anzeigen(_kunde);
        // The caller is told only after everything has been saved and shown again. This runs on
        // every later save as well.
        _neuAngelegt?.Invoke(_kunde);
        return true;
    }

    /// <summary>
    /// Öffnet eine neue Adresse, auf Wunsch mit vorgegebenem Namen. Nach dem
    /// Speichern wird <paramref name="gespeichert"/> mit der Adresse aufgerufen.
    /// </summary>
    public void FuerNeueAdresse(Action<Kunde> gespeichert, string? name = null)
    {
        _neuAngelegt = gespeichert;

        // Das letzte Wort wird der Nachname, der Rest der Vorname
        var kunde = _dienst.NeuerKunde(Adressrolle.Kunde);
        var t = (name ?? "").Trim();
        // Example: "Anna Maria Berg" gives first name "Anna Maria" and last name "Berg". A single
        // word or an empty name becomes the last name only.
        var vor = t.LastIndexOf(' ');
        if (vor > 0)
        {
            kunde.Vorname = t[..vor].Trim();
            kunde.Nachname = t[(vor + 1)..];
        }
        else kunde.Nachname = t;

        Anzeigen(kunde);
    }

    private bool Verwerfen()
    {
        // In this mode only the new address is taken out of tracking. Other pending changes in the
        // shared context are left alone.
        if (_neuAngelegt != null && _kunde.Id == 0)
        {
            // aus einem Vorgang heraus angelegt: nur die neue Adresse aus der
            // Verfolgung nehmen.
            if (App.Db.Entry(_kunde).State == EntityState.Added)
                App.Db.Entry(_kunde).State = EntityState.Detached;
            return true;
        }
        // ToList is needed because changing an entry's state changes the tracker while it is being
        // enumerated.
        foreach (var e in App.Db.ChangeTracker.Entries().ToList())
        {
            // Added entries are detached. Modified or deleted ones are reloaded from the database,
            // which also undoes the deletion.
            if (e.State == EntityState.Added) e.State = EntityState.Detached;
            else if (e.State is EntityState.Modified or EntityState.Deleted) e.Reload();
        }
        if (_kunde.Id != 0)
        {
            // Clearing the contacts and marking them unloaded makes the next Anzeigen load them
            // fresh. Otherwise the discarded or removed rows would stay.
            App.Db.Entry(_kunde).Collection(x => x.Ansprechpartner).IsLoaded = false;
            _kunde.Ansprechpartner.Clear();
        }
        return true;
    }

    private void FehlerZeigen(List<string> fehler)
    {
        FehlerBand.Visibility = fehler.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
        FehlerText.Text = string.Join("\n", fehler);
    }

    /// <summary>
    /// Prüft die IBAN beim Verlassen des Feldes – ein Zahlendreher tut sonst erst
    /// beim Rückläufer weh.
    /// </summary>
    private void PruefeIban()
    {
        // An invalid IBAN only shows a hint. The value stays as entered, and bank and BIC are left
        // unchanged.
        if (!IbanPruefer.IstGueltig(_kunde.Iban))
        {
            FehlerZeigen(["Die IBAN scheint nicht zu stimmen. Bitte noch einmal prüfen."]);
            return;
        }
        FehlerZeigen([]);
        BankAusIbanEintragen();
    }

    /// <summary>
    /// Trägt Bank und BIC aus dem Verzeichnis ein, sobald die IBAN gültig ist.
    ///
    /// Bei einer geänderten IBAN werden Bank und BIC überschrieben, sonst nur
    /// leere Felder ergänzt. Ein eingetragener Kontoinhaber bleibt stehen.
    /// </summary>
    private void BankAusIbanEintragen()
    {
        var iban = IbanPruefer.Normalisieren(_kunde.Iban);
        // An empty IBAN does not overwrite anything.
        if (iban.Length == 0) return;
        // Only a different normalized IBAN counts as changed, so differences in spacing or case do
        // not overwrite bank and BIC.
        var geaendert = iban != _ibanGeladen;

        // If the directory has no entry, bank and BIC stay as they are. The account holder is
        // still suggested when that field is empty.
        if (BankVerzeichnis.AusIban(iban) is (var bank, var bic))
        {
            if (geaendert || string.IsNullOrWhiteSpace(_kunde.Bank)) _kunde.Bank = bank;
            if (geaendert || string.IsNullOrWhiteSpace(_kunde.Bic)) _kunde.Bic = bic;
        }
        if (string.IsNullOrWhiteSpace(_kunde.Kontoinhaber))
            _kunde.Kontoinhaber = BankVerzeichnis.KontoinhaberVorschlag(_kunde.Vorname, _kunde.Nachname, _kunde.Firma);

        // The checked IBAN becomes the new baseline. Leaving the field again without a change does
        // not overwrite values the user has edited.
        _ibanGeladen = iban;
        // Die Felder zeigen die neuen Werte sofort an.
        foreach (var f in new[] { BankFeld, BicFeld, KontoinhaberFeld })
            f.GetBindingExpression(TextBox.TextProperty)?.UpdateTarget();
    }

    // ---------------- Ereignisse ----------------

    private void Liste_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Selection changes made by the code, or a multiple selection, leave the form unchanged.
        if (_auswahlWirdGesetzt || Liste.SelectedItems.Count > 1) return; // bei Mehrfachauswahl bleibt die Maske stehen
        // Clicking the address already shown does not ask to save.
        if (Liste.SelectedItem is not Kunde k || k == _kunde) return;
        if (!DarfVerlassen())
        {
            _auswahlWirdGesetzt = true;
            // If the user cancels, the list goes back to the address still being edited. The flag
            // keeps this from running the handler again.
            Liste.SelectedItem = _kunde.Id == 0 ? null : _kunde;
            _auswahlWirdGesetzt = false;
            return;
        }
        Anzeigen(k);
    }

    private void Filter_Changed(object sender, RoutedEventArgs e)
    {
        if (_auswahlWirdGesetzt || !IsInitialized) return;
        Laden(_kunde.Id == 0 ? null : _kunde.Id);
    }

    private void BrancheFilter_Changed(object sender, SelectionChangedEventArgs e) =>
        Filter_Changed(sender, e);

    private void Neu_Click(object sender, RoutedEventArgs e)
    {
        if (!DarfVerlassen()) return;
        Liste.SelectedItem = null;
        Anzeigen(_dienst.NeuerKunde(NeueRolle));
    }

    private void Speichern_Click(object sender, RoutedEventArgs e) => Speichern();

    private void Verwerfen_Click(object sender, RoutedEventArgs e)
    {
        Verwerfen();
        // A saved address is fetched again from the context after the discard. A new one is
        // replaced with a fresh, empty address.
        Anzeigen(_kunde.Id == 0 ? _dienst.NeuerKunde(NeueRolle) : App.Db.Kunden.Find(_kunde.Id)!);
    }

    private void Sperren_Click(object sender, RoutedEventArgs e)
    {
        if (_kunde.Id == 0) return;
        // Only locking asks for confirmation. Unlocking happens right away.
        if (!_kunde.Gesperrt && !Meldung.Frage($"„{_kunde.Anzeigename}“ sperren?\n\nDie Adresse verschwindet aus den Listen, bleibt aber gespeichert (gesetzliche Aufbewahrungsfristen). Sie können sie jederzeit wieder entsperren."))
            return;
        // Open edits are saved first. If saving fails, the lock state stays as it is.
        if (HatAenderungen() && !Speichern()) return;
        _dienst.Sperren(_kunde, !_kunde.Gesperrt);
        // An address that is now locked and hidden from the list is not selected. The form
        // switches to a new, empty address.
        Laden(_kunde.Gesperrt && GesperrteAnzeigen.IsChecked != true ? null : _kunde.Id);
        Anzeigen(_kunde.Gesperrt && GesperrteAnzeigen.IsChecked != true ? _dienst.NeuerKunde(NeueRolle) : _kunde);
    }

    /// <summary>
    /// Die in der Liste mit Strg- oder Umschalt-Klick markierten Adressen.
    /// </summary>
    private List<Kunde> Markierte() =>
        Liste.SelectedItems.OfType<Kunde>().Where(k => k.Id != 0).ToList();

    private void Liste_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Delete) return;
        // Handling the key keeps the DataGrid from removing the rows itself.
        e.Handled = true;
        MarkierteLoeschen_Click(sender, e);
    }

    private void AlleMarkieren_Click(object sender, RoutedEventArgs e) => Liste.SelectAll();

    private void MarkierteLoeschen_Click(object sender, RoutedEventArgs e)
    {
        var liste = Markierte();
        if (liste.Count == 0)
        {
            Meldung.Info("Bitte zuerst eine oder mehrere Adressen in der Liste markieren (mit Strg oder Umschalt mehrere).");
            return;
        }

        var was = liste.Count == 1 ? $"die Adresse „{liste[0].Anzeigename}“" : $"{liste.Count:N0} markierte Adressen";
        if (!Meldung.Frage($"Wirklich {was} löschen?\n\nAdressen mit Rechnungen, Angeboten, Briefen, Lastschriften oder anderen Vorgängen werden nicht gelöscht, sondern nur gesperrt, weil diese Unterlagen aufbewahrt werden müssen.\n\nGelöschte Adressen lassen sich nicht wiederherstellen (außer aus einer Datensicherung)."))
            return;
        // This is asked only after the delete is confirmed, so cancelling either dialog deletes
        // nothing.
        if (!DarfVerlassen()) return;

        // The service decides which addresses are deleted and which are only locked. It returns
        // the stored file paths, relative to the data folder, of the deleted addresses.
        var (geloescht, gesperrt, dokumente) = _dienst.KundenEntfernen(liste.Select(k => k.Id).ToList());
        foreach (var d in dokumente)
        {
            try
            {
                var pfad = Path.Combine(App.Datenordner, d);
                // Read-only files are made normal first, otherwise File.Delete fails on them. A
                // file that cannot be deleted is left in place without a message.
                if (File.Exists(pfad)) { File.SetAttributes(pfad, FileAttributes.Normal); File.Delete(pfad); }
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
        }
        Laden();
        Anzeigen(_dienst.NeuerKunde(NeueRolle));

        // The result is put in front of the counter text that Laden just set.
        Anzahl.Text = $"{geloescht:N0} gelöscht{(gesperrt > 0 ? $", {gesperrt:N0} gesperrt (haben Belege)" : "")}. " + Anzahl.Text;
    }

    private void MarkierteSperren_Click(object sender, RoutedEventArgs e) => MarkierteSperren(true);

    private void MarkierteEntsperren_Click(object sender, RoutedEventArgs e) => MarkierteSperren(false);

    private void MarkierteSperren(bool sperren)
    {
        var liste = Markierte();
        if (liste.Count == 0)
        {
            Meldung.Info("Bitte zuerst eine oder mehrere Adressen in der Liste markieren (mit Strg oder Umschalt mehrere).");
            return;
        }
        // Open edits to the shown address are saved first, because the SaveChanges below writes
        // every tracked change.
        if (HatAenderungen() && !Speichern()) return;
        // Addresses already in the target state keep their change date.
        foreach (var k in liste.Where(k => k.Gesperrt != sperren))
        {
            k.Gesperrt = sperren;
            k.GeaendertAm = DateTime.Now;
        }
        App.Db.SaveChanges();
        Laden(_kunde.Id == 0 ? null : _kunde.Id);
        if (_kunde.Id != 0) Anzeigen(_kunde);
        // The count includes addresses that were already in the target state.
        Anzahl.Text = $"{liste.Count:N0} {(sperren ? "gesperrt" : "entsperrt")}. " + Anzahl.Text;
    }

    /// <summary>
    /// Merkt sich, wie weit der Trenner gezogen wurde – auf Arbeitsplatzebene.
    /// </summary>
    private void Trenner_DragCompleted(object sender, System.Windows.Controls.Primitives.DragCompletedEventArgs e)
    {
        // Example: a list width of 420 out of a total of 1200 is stored as 0.35.
        var gesamt = ListenSpalte.ActualWidth + MaskenSpalte.ActualWidth;
        // Zehntelprozent-Genauigkeit genuegt.
        if (gesamt > 0)
            Spaltenbreiten.WertMerken("Adressen.Liste", Math.Round(ListenSpalte.ActualWidth / gesamt, 3));
    }
}
