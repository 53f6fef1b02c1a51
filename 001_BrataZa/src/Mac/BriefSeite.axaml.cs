/*
 * Runs the letter page, which switches between a filterable list of letters and an editor for one
 * letter. Edits are written straight into the `Brief` object held in `_brief`. `Anzeigen` fills
 * the controls while `_anzeigeLaeuft` is set, so the change handlers it triggers are ignored.
 * Unsaved edits are detected through `_geaendert` and the shared database context's change
 * tracker. `DarfVerlassen` asks to save, discard or cancel before the open letter is left.
 * Printing and e-mailing save first, then build a PDF and record the outcome through
 * `BriefDienst`.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Threading;
using Avalonia.VisualTree;
using BrataZa.Core.Dienste;
using BrataZa.Core.Modelle;

namespace BrataZa.Mac;

public partial class BriefSeite : UserControl
{
    /// <summary>
    /// Uses the same `App.Db` context that the page also uses directly for `Find`, `Entry`,
    /// `Reload` and change detection.
    /// </summary>
    private readonly BriefDienst _dienst = new(App.Db);
    private Brief? _brief;
    /// <summary>
    /// Is true only while `Anzeigen` copies a letter into the controls, so the change handlers
    /// fired by that copying do not count as user edits.
    /// </summary>
    private bool _anzeigeLaeuft;
    /// <summary>
    /// Is set by the field handlers and cleared by `Anzeigen` and `Verwerfen`. For stored letters,
    /// `HatAenderungen` also asks the change tracker.
    /// </summary>
    private bool _geaendert;

    public BriefSeite()
    {
        InitializeComponent();
        // `_brief` is assigned here and is never set back to null, which the `_brief!` uses
        // further down rely on.
        Anzeigen(_dienst.Neu());
    }

    /// <summary>
    /// Falls back to `Meldung.Hauptfenster` when the page is not hosted directly in a `Window`.
    /// </summary>
    private Window? Fenster => TopLevel.GetTopLevel(this) as Window ?? Meldung.Hauptfenster;

    public bool BriefOffen => BriefBereich.IsVisible;

    /// <summary>
    /// If both dates are set, the e-mail date wins over the print date.
    /// </summary>
    public static string Zustand(Brief b) => b.GesendetAm is { } g ? $"per E-Mail {g:dd.MM.yyyy}"
        : b.GedrucktAm is { } d ? $"gedruckt {d:dd.MM.yyyy}" : "nicht gedruckt";

    public void Zeigen()
    {
        Laden();
        BriefZeigen(false);
    }

    private void Laden(int? auswahlId = null)
    {
        // An `auswahlId` of null matches no row, so the selection is cleared.
        var zeilen = _dienst.Liste(Filter.Text).Select(b => new BriefListenZeile(b)).ToList();
        Liste.ItemsSource = zeilen;
        Liste.SelectedItem = zeilen.FirstOrDefault(z => z.Brief.Id == auswahlId);
        if (Liste.SelectedItem is not null)
            Liste.ScrollIntoView(Liste.SelectedItem, null);
        // Exactly 500 rows is reported as a cut-off list with a request to narrow the search.
        // Other counts use the `N0` format, so 1234 shows with a culture-specific group separator.
        Anzahl.Text = zeilen.Count switch
        {
            0 => "Noch keine Briefe.",
            1 => "1 Brief",
            500 => "Die neuesten 500 Briefe – bitte Suche verfeinern.",
            var n => $"{n:N0} Briefe",
        };
    }

    private void BriefZeigen(bool offen)
    {
        BriefBereich.IsVisible = offen;
        ListenBereich.IsVisible = !offen;
        // The focus call is posted at input priority so it runs after the visibility change has
        // been processed.
        if (!offen)
            Dispatcher.UIThread.Post(() => Filter.Focus(), DispatcherPriority.Input);
    }

    /// <summary>Öffnet einen Brief aus der Liste, etwa eines Kunden.</summary>
    public void Auswaehlen(int id)
    {
        // An unknown id leaves the page unchanged.
        var b = App.Db.Briefe.Find(id);
        if (b is null) return;
        Laden(id);
        Anzeigen(b);
        BriefZeigen(true);
    }

    /// <summary>Beginnt einen Brief an einen bestimmten Kunden.</summary>
    public void NeuFuer(Kunde k)
    {
        Laden();
        Anzeigen(_dienst.Neu(k));
        BriefZeigen(true);
        Dispatcher.UIThread.Post(() => BetreffFeld.Focus(), DispatcherPriority.Input);
    }

    private void Oeffnen()
    {
        if (Liste.SelectedItem is not BriefListenZeile z) return;
        Anzeigen(z.Brief);
        BriefZeigen(true);
    }

    private void Liste_Tapped(object? sender, Avalonia.Input.TappedEventArgs e)
    {
        // Only taps inside a row open a letter. Taps on headers or on empty space are ignored.
        if (e.Source is Avalonia.Visual v && v.FindAncestorOfType<DataGridRow>() is not null)
            Oeffnen();
    }

    private void Liste_KeyDown(object? sender, KeyEventArgs e)
    {
        if (e.Key != Key.Enter) return;
        e.Handled = true;
        Oeffnen();
    }

    private void Seite_KeyDown(object? sender, KeyEventArgs e)
    {
        // Escape only acts while a letter is open, and it goes through the same save prompt as the
        // close button.
        if (e.Key != Key.Escape || !BriefOffen) return;
        e.Handled = true;
        Schliessen_Click(sender, e);
    }

    private async void Schliessen_Click(object? sender, RoutedEventArgs e)
    {
        if (!await DarfVerlassen()) return;
        // A stored letter is selected again in the list. A new letter, with id 0, leaves no
        // selection.
        Laden(_brief?.Id > 0 ? _brief.Id : null);
        Anzeigen(_dienst.Neu());
        BriefZeigen(false);
    }

    private void Filter_Changed(object? sender, TextChangedEventArgs e)
    {
        // The guard covers the event arriving before the named controls exist, for example while
        // `InitializeComponent` sets the initial text.
        if (ListenBereich is not null)
            Laden();
    }

    private async void Neu_Click(object? sender, RoutedEventArgs e)
    {
        // While the payment lock is active, no new letter is opened and only the notice is shown.
        if (!App.Db.Zahlungssperre())
        {
            Anzeigen(_dienst.Neu());
            BriefZeigen(true);
            Dispatcher.UIThread.Post(() => NameFeld.Focus(), DispatcherPriority.Input);
            return;
        }
        await Meldung.Info("BrataZa ist zurzeit gesperrt, weil eine Zahlung für Ihr Abo offen ist. " +
            "Neue Rechnungen, Angebote, Aufträge, Lieferscheine, Bestellungen, Briefe und Kalkulationen lassen sich deshalb nicht anlegen oder ändern.\n\n" +
            "Alle bisherigen Daten können Sie weiter ansehen, drucken, als PDF speichern und sichern. Sobald die Zahlung eingegangen ist, schaltet " +
            "sich BrataZa automatisch wieder frei. Die Kontaktdaten finden Sie auf softwarehaus.example.");
    }

    private void Anzeigen(Brief b)
    {
        _anzeigeLaeuft = true;
        _brief = b;
        NameFeld.Text = b.Kundenname;
        AnschriftFeld.Text = b.Anschrift;
        // The `DateOnly` becomes midnight of that day for the date picker.
        DatumFeld.SelectedDate = new DateTime(b.Datum, new TimeOnly(0), DateTimeKind.Unspecified);
        BetreffFeld.Text = b.Betreff;
        AnredeFeld.Text = b.Briefanrede;
        TextFeld.Text = b.Text;
        BogenGeschaeft.IsChecked = b.Kundentyp == Kundentyp.Geschaeft;
        // Every customer type other than `Geschaeft` selects the end-customer letterhead.
        BogenEndkunde.IsChecked = b.Kundentyp != Kundentyp.Geschaeft;
        BriefTitel.Text = b.Id == 0 ? "Neuer Brief" : "Brief";
        StatusText.Text = b.Id == 0 ? "neu" : Zustand(b);
        KundeHinweis.Text = b.Kundennummer != "" ? $"Kundennummer {b.Kundennummer}" : "";
        // Copy and delete need a stored letter, meaning an id greater than zero.
        KopierenKnopf.IsEnabled = LoeschenKnopf.IsEnabled = b.Id > 0;
        FehlerZeigen([]);
        // Is cleared after filling, because the rest of the page treats loading a letter as not
        // being an edit.
        _geaendert = false;
        _anzeigeLaeuft = false;
    }

    private void FehlerZeigen(IEnumerable<string> fehler)
    {
        // Blank messages are dropped, and the band is hidden when none remain.
        var liste = fehler.Where(f => !string.IsNullOrWhiteSpace(f)).ToList();
        FehlerText.Text = string.Join("\n", liste);
        FehlerBand.IsVisible = liste.Count > 0;
    }

    private void Feld_Changed(object? sender, TextChangedEventArgs e)
    {
        if (_anzeigeLaeuft || _brief is null) return;
        // Every text change rewrites all five fields. Comparing the tuples before and after means
        // only a real difference marks the letter as changed.
        var alt = (_brief.Kundenname, _brief.Anschrift, _brief.Betreff, _brief.Briefanrede, _brief.Text);
        _brief.Kundenname = NameFeld.Text ?? "";
        _brief.Anschrift = AnschriftFeld.Text ?? "";
        _brief.Betreff = BetreffFeld.Text ?? "";
        _brief.Briefanrede = AnredeFeld.Text ?? "";
        _brief.Text = TextFeld.Text ?? "";
        var neu = (_brief.Kundenname, _brief.Anschrift, _brief.Betreff, _brief.Briefanrede, _brief.Text);
        if (alt != neu) _geaendert = true;
    }

    private void Datum_Changed(object? sender, SelectionChangedEventArgs e)
    {
        // A cleared date picker is ignored, and the letter keeps its previous date.
        if (_anzeigeLaeuft || _brief is null || DatumFeld.SelectedDate is not { } d) return;
        var neu = DateOnly.FromDateTime(d);
        if (neu == _brief.Datum) return;
        _brief.Datum = neu;
        _geaendert = true;
    }

    private void Briefbogen_Changed(object? sender, RoutedEventArgs e)
    {
        // Both radio buttons raise this event. Only the one that became checked is handled.
        if (_anzeigeLaeuft || _brief is null || sender is not RadioButton { IsChecked: true } r) return;
        var neu = r == BogenGeschaeft ? Kundentyp.Geschaeft : Kundentyp.Endkunde;
        if (_brief.Kundentyp == neu) return;
        _brief.Kundentyp = neu;
        _geaendert = true;
    }

    // ---------------------------------------------------------------- Adresse

    private async void KundeWaehlen_Click(object? sender, RoutedEventArgs e)
    {
        var k = await SuchDialog.Kunde(Fenster!, Adressrolle.Kunde);
        if (k is null || _brief is null) return;
        // `Anzeigen` clears `_geaendert`, so the flag is set again afterwards to keep the customer
        // change pending.
        BriefDienst.KundeSetzen(_brief, k);
        Anzeigen(_brief);
        _geaendert = true;
        BetreffFeld.Focus();
    }

    private bool HatAenderungen()
    {
        if (_brief is null) return false;
        // A new letter counts as changed only if subject, text or name is non-empty. Address, date
        // and letterhead alone do not trigger the prompt.
        if (_brief.Id == 0)
            return _brief.Betreff != "" || _brief.Text != "" || _brief.Kundenname != "";
        if (_geaendert) return true;
        // Direct property writes are picked up only after `DetectChanges`, so `State` would
        // otherwise miss them.
        App.Db.ChangeTracker.DetectChanges();
        return App.Db.Entry(_brief).State == Microsoft.EntityFrameworkCore.EntityState.Modified;
    }

    /// <summary>Prüft, ob die aktuelle Seite verlassen werden kann.</summary>
    public async Task<bool> DarfVerlassen()
    {
        if (!BriefOffen || !HatAenderungen()) return true;
        // Cancel (null) keeps the page open. Save allows leaving only if the save succeeds.
        return await Meldung.SpeichernFrage() switch
        {
            true => Speichern(),
            false => Verwerfen(),
            null => false,
        };
    }

    private bool Speichern()
    {
        if (_brief is null) return false;
        // Validation errors are shown in the band and nothing is written.
        var fehler = BriefDienst.Pruefen(_brief);
        if (fehler.Count > 0)
        {
            FehlerZeigen(fehler);
            return false;
        }
        try
        {
            _dienst.Speichern(_brief);
        }
        catch (Exception ex) when (ex is InvalidOperationException or Microsoft.EntityFrameworkCore.DbUpdateException)
        {
            // The inner exception's message is preferred because it usually carries the database
            // error.
            FehlerZeigen([ex.InnerException?.Message ?? ex.Message]);
            return false;
        }
        // The list is reloaded so that a newly assigned id appears and is selected.
        Laden(_brief.Id);
        Anzeigen(_brief);
        return true;
    }

    private bool Verwerfen()
    {
        if (_brief is not null && _brief.Id > 0)
            App.Db.Entry(_brief).Reload();
        _geaendert = false;
        return true;
    }

    private void Speichern_Click(object? sender, RoutedEventArgs e) => Speichern();

    private void Verwerfen_Click(object? sender, RoutedEventArgs e)
    {
        Verwerfen();
        // A stored letter is shown again with its reloaded values. An unsaved one is replaced by a
        // blank new letter.
        Anzeigen(_brief?.Id > 0 ? _brief : _dienst.Neu());
    }

    private string? Pdf(bool fuerEmail = false)
    {
        try
        {
            return App.Ausgabe.BriefPdf(_brief!, fuerEmail);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidOperationException)
        {
            FehlerZeigen(["Das PDF konnte nicht erstellt werden: " + ex.Message]);
            return null;
        }
    }

    private void Vorschau_Click(object? sender, RoutedEventArgs e)
    {
        if (Pdf() is { } pfad)
            BelegSeite.PdfOeffnen(pfad);
    }

    private void Drucken_Click(object? sender, RoutedEventArgs e)
    {
        // The letter is marked as printed only after saving and PDF creation have both succeeded.
        // Any failure stops before the status changes.
        if (!Speichern()) return;
        if (Pdf() is not string pfad) return;
        _dienst.Gedruckt(_brief!);
        Laden(_brief!.Id);
        Anzeigen(_brief);
        BelegSeite.PdfOeffnen(pfad);
    }

    private async void Email_Click(object? sender, RoutedEventArgs e)
    {
        if (!Speichern()) return;
        if (Pdf(fuerEmail: true) is not string pfad) return;
        var kunde = _brief!.KundeId is { } kid ? App.Db.Kunden.Find(kid) : null;
        var (betreff, text) = BriefDienst.Anschreiben(_brief, App.Db.HoleFirma());
        // A null result means the mail was cancelled and nothing is recorded. An empty address is
        // recorded with a placeholder recipient.
        var gesendet = await MailFenster.MitDateiSenden(Fenster!, kunde?.Email ?? "", betreff, text,
            new List<string> { pfad });
        if (gesendet is null) return;
        _dienst.Gesendet(_brief, gesendet != "" ? gesendet : "(Empfänger im Mailprogramm)");
        Laden(_brief.Id);
        Anzeigen(_brief);
    }

    private async void Kopieren_Click(object? sender, RoutedEventArgs e)
    {
        if (!await DarfVerlassen()) return;
        // The copy is made from the letter as it stands after the save prompt.
        Anzeigen(BriefDienst.Kopie(_brief!));
        NameFeld.Focus();
    }

    private async void Loeschen_Click(object? sender, RoutedEventArgs e)
    {
        // If deleting fails, the error is shown and the letter stays open.
        if (!await Meldung.Frage($"Den Brief „{_brief!.Betreff}“ wirklich löschen?", "Löschen")) return;
        try
        {
            _dienst.Loeschen(_brief);
        }
        catch (Exception ex) when (ex is InvalidOperationException or Microsoft.EntityFrameworkCore.DbUpdateException)
        {
            FehlerZeigen([ex.InnerException?.Message ?? ex.Message]);
            return;
        }
        Laden();
        Anzeigen(_dienst.Neu());
        BriefZeigen(false);
    }
}
