/*
 * Shows one address (a Kunde) in an edit mask, writes the user's choices back to it, lists its
 * recent transactions and the current year's invoice totals, and manages documents filed under it.
 * Anzeigen is the entry point: it fills every control while _anzeigeLaeuft is set, so the change
 * handlers ignore these programmatic updates. It then calls VorgaengeZeigen, which ends with
 * DokumenteZeigen. The handlers write to _kunde only outside Anzeigen and once _bereit is set.
 * Documents need a stored address (Id != 0), so filing one may first save pending edits through
 * Speichern.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using Microsoft.EntityFrameworkCore;
using BrataZa.Core.Dienste;
using BrataZa.Core.Modelle;

namespace BrataZa.Mac;

public partial class AdressenSeite : UserControl
{
    /// <summary>
    /// Every step from setting the flag to clearing it counts as display, so the selection and text
    /// changes it causes are not treated as user edits.
    /// </summary>
    private void Anzeigen(Kunde k)
    {
        _anzeigeLaeuft = true;
        // Only a stored address can load its contact persons; a new one (Id 0) has none in the
        // database.
        if (k.Id != 0)
            App.Db.Entry(k).Collection(x => x.Ansprechpartner).Load();
        _kunde = k;

        // The IBAN as loaded is kept in normalized form. BankAusIbanEintragen compares against it
        // to decide whether bank and BIC may be overwritten.
        _ibanGeladen = IbanPruefer.Normalisieren(k.Iban);
        // The DataContext is cleared before k is assigned, so the bindings are set again even when
        // the same object is shown a second time.
        Maske.DataContext = null;
        Maske.DataContext = k;
        var branche = k.Branche;                  // die AutoCompleteBox leert ihren Text nachträglich (Dispatcher) – danach zurücksetzen
        // The posted action checks _kunde == k, so a stale Branche is not written into an address
        // shown in the meantime.
        Avalonia.Threading.Dispatcher.UIThread.Post(() => { if (_kunde == k) BrancheAuswahl.Text = branche; });
        _partner.Clear();
        foreach (var p in k.Ansprechpartner) _partner.Add(p);
        // FindIndex gives -1 when no entry matches, which leaves the box empty. The handlers
        // ignore index < 0.
        TypAuswahl.SelectedIndex = Array.FindIndex(Kundentypen, t => t.Wert == k.Typ);
        ZahlungsartAuswahl.SelectedIndex = Array.FindIndex(Zahlungsarten, t => t.Wert == k.Zahlungsart);
        MandatsartAuswahl.SelectedIndex = Array.FindIndex(Mandatsarten, t => t.Wert == k.Mandatsart);
        // The "0.##" format drops trailing zeros, so 3.00 shows as "3". A null Skonto leaves the
        // box empty.
        SkontoFeld.Text = k.Skonto?.ToString("0.##", De) ?? "";
        MandatsdatumFeld.SelectedDate = k.Mandatsdatum?.ToDateTime(TimeOnly.MinValue);
        LieferFelder.IsVisible = k.AbweichendeLieferadresse;
        // A stored address shows its Anzeigename. A new one shows "Neuer Lieferant" only when it
        // is a supplier and not a customer; otherwise, including both roles or neither, it shows
        // "Neuer Kunde".
        MaskeTitel.Text = k.Id != 0 ? k.Anzeigename : k.IstLieferant && !k.IstKunde ? "Neuer Lieferant" : "Neuer Kunde";
        Sichtbarkeit();
        GesperrtMarke.IsVisible = k.Gesperrt;
        SperrenKnopf.Content = k.Gesperrt ? "Entsperren" : "Sperren";
        SperrenKnopf.IsEnabled = k.Id != 0;
        VorgaengeZeigen();
        Zeitstempel.Text = k.Id == 0 ? ""
            : $"Angelegt {k.AngelegtAm:dd.MM.yyyy}, zuletzt geändert {k.GeaendertAm:dd.MM.yyyy HH:mm}";
        // Clears messages left from the previous address and scrolls the mask back to the top.
        FehlerZeigen([]);
        MaskenRoller.Offset = new Vector(0, 0);
        _anzeigeLaeuft = false;
    }

    /// <summary>Die letzten Vorgänge unter der Adresse, Dokumente und das Jahresband.</summary>
    private void VorgaengeZeigen()
    {
        VorgaengeBereich.IsVisible = _kunde.Id != 0;
        // A new address gets an empty list without asking the database; 100 is passed to Fuer
        // along with the address id.
        var letzte = _kunde.Id != 0 ? new VorgangDienst(App.Db).Fuer(_kunde.Id, 100) : [];
        VorgangListe.ItemsSource = letzte;
        JahresBand.IsVisible = false;
        if (_kunde.Id != 0)
        {
            var jahr = DateTime.Today.Year;
            // The totals cover the current calendar year. The singular "Rechnung" is used only
            // when anzahl is exactly 1, and the "noch keine Rechnungen" text only when both the
            // count and the net amount are zero.
            var (anzahl, netto, brutto) = new AuswertungDienst(App.Db).KundeImJahr(_kunde.Id, jahr);
            JahresText.Text = anzahl == 0 && netto == 0m
                ? $"{jahr}: noch keine Rechnungen"
                : $"{jahr}: {anzahl} {(anzahl == 1 ? "Rechnung" : "Rechnungen")}, Umsatz {netto.ToString("N2", De)} € netto ({brutto.ToString("N2", De)} € brutto)";
            // The band is shown for customers, and for any other address that has invoices this
            // year, for example a pure supplier with anzahl 2.
            JahresBand.IsVisible = _kunde.IstKunde || anzahl > 0;
        }
        // Exactly one of the list and the "none" hint is visible. The selection is cleared because
        // Vorgang_Tapped acts on SelectedItem.
        VorgangListe.IsVisible = letzte.Count > 0;
        VorgangListe.SelectedItem = null;
        KeineVorgaenge.IsVisible = letzte.Count == 0;
        DokumenteZeigen();
    }

    /// <summary>Die Felder, die zur Rolle gehören, sind zu sehen.</summary>
    private void Sichtbarkeit()
    {
        // A number field stays visible when its role is switched off but a number exists, so an
        // assigned number is never hidden.
        KundennummerFeld.IsVisible = _kunde.IstKunde || _kunde.Kundennummer != "";
        LieferantennummerFeld.IsVisible = _kunde.IstLieferant || _kunde.Lieferantennummer != "";
        LieferantFelder.IsVisible = _kunde.IstLieferant;
        BestellungKnopf.IsVisible = _kunde.IstLieferant;
        // Branche is shown for the type Lieferant, for the supplier role, or whenever a Branche is
        // already filled in.
        BrancheFeld.IsVisible = _kunde.Typ == Kundentyp.Lieferant || _kunde.IstLieferant || _kunde.Branche != "";
    }

    /// <summary>
    /// Checkbox toggles re-evaluate the role fields only for user input after the page is ready.
    /// </summary>
    private void RolleMaske_Changed(object? sender, RoutedEventArgs e)
    { if (!_anzeigeLaeuft && _bereit) Sichtbarkeit(); }

    private void Typ_Changed(object? sender, SelectionChangedEventArgs e)
    {
        // The type also decides whether Branche is visible, so visibility is recomputed after it
        // is written back.
        if (_anzeigeLaeuft || !_bereit || TypAuswahl.SelectedIndex < 0) return;
        _kunde.Typ = Kundentypen[TypAuswahl.SelectedIndex].Wert;
        Sichtbarkeit();
    }

    private void Zahlungsart_Changed(object? sender, SelectionChangedEventArgs e)
    {
        if (_anzeigeLaeuft || !_bereit || ZahlungsartAuswahl.SelectedIndex < 0) return;
        _kunde.Zahlungsart = Zahlungsarten[ZahlungsartAuswahl.SelectedIndex].Wert;
    }

    private void Mandatsart_Changed(object? sender, SelectionChangedEventArgs e)
    {
        if (_anzeigeLaeuft || !_bereit || MandatsartAuswahl.SelectedIndex < 0) return;
        _kunde.Mandatsart = Mandatsarten[MandatsartAuswahl.SelectedIndex].Wert;
    }

    private void Mandatsdatum_Changed(object? sender, SelectionChangedEventArgs e)
    {
        if (_anzeigeLaeuft || !_bereit) return;
        // The picker's DateTime is cut to a DateOnly; clearing the picker sets the mandate date to
        // null.
        _kunde.Mandatsdatum = MandatsdatumFeld.SelectedDate is { } m ? DateOnly.FromDateTime(m) : null;
    }

    /// <summary>Der Skonto-Satz: leer oder gültig, sonst keine Änderung.</summary>
    private void Skonto_Changed(object? sender, TextChangedEventArgs e)
    {
        // Empty or whitespace text clears the Skonto. Text that PositionZeile.Zahl cannot parse
        // leaves the previous value, so partial input while typing erases nothing.
        if (_anzeigeLaeuft || !_bereit) return;
        var t = SkontoFeld.Text ?? "";
        if (string.IsNullOrWhiteSpace(t)) _kunde.Skonto = null;
        else if (PositionZeile.Zahl(t) is { } z) _kunde.Skonto = z;
    }

    /// <summary>
    /// This only toggles visibility, so it needs no _anzeigeLaeuft guard.
    /// </summary>
    private void Lieferadresse_Changed(object? sender, RoutedEventArgs e)
    { LieferFelder.IsVisible = Lieferadresse.IsChecked == true; }

    private void Gross_LostFocus(object? sender, RoutedEventArgs e)
    {
        // The text is assigned only when upper-casing changes it, which avoids a needless text
        // change.
        if (sender is TextBox t && t.Text is { } x && x != x.ToUpperInvariant())
            t.Text = x.ToUpperInvariant();
    }

    /// <summary>IBAN prüfen, Bank und BIC eintragen.</summary>
    private void Iban_LostFocus(object? sender, RoutedEventArgs e)
    {
        Gross_LostFocus(sender, e);
        // An invalid IBAN only shows the message; bank, BIC and account holder stay as they are.
        if (!IbanPruefer.IstGueltig(_kunde.Iban))
        {
            FehlerZeigen(["Die IBAN scheint nicht zu stimmen. Bitte noch einmal prüfen."]);
            return;
        }
        FehlerZeigen([]);
        BankAusIbanEintragen();
    }

    /// <summary>Bank und BIC aus der IBAN; bei einer neuen Nummer die Voreinstellungen ziehen.</summary>
    private void BankAusIbanEintragen()
    {
        // An empty normalized IBAN changes nothing. geaendert is true when the number differs from
        // the one last loaded or filled in.
        var konto = IbanPruefer.Normalisieren(_kunde.Iban);
        if (konto.Length == 0) return;
        bool geaendert = konto != _ibanGeladen;
        if (BankVerzeichnis.AusIban(konto) is { } b)
        {
            // For a new number the directory values replace bank and BIC. For an unchanged number
            // they only fill empty fields, so manual entries survive.
            if (geaendert || string.IsNullOrWhiteSpace(_kunde.Bank)) _kunde.Bank = b.Bank;
            if (geaendert || string.IsNullOrWhiteSpace(_kunde.Bic)) _kunde.Bic = b.Bic;
        }
        // The account holder is suggested from the names only while it is still empty.
        if (string.IsNullOrWhiteSpace(_kunde.Kontoinhaber))
            _kunde.Kontoinhaber = BankVerzeichnis.KontoinhaberVorschlag(_kunde.Vorname, _kunde.Nachname, _kunde.Firma);
        // Remembering the number means a second focus loss on the same IBAN no longer overwrites
        // bank or BIC the user has edited.
        _ibanGeladen = konto;
        BankFeld.Text = _kunde.Bank;
        BicFeld.Text = _kunde.Bic;
        KontoinhaberFeld.Text = _kunde.Kontoinhaber;
    }

    private void PartnerHinzu_Click(object? sender, RoutedEventArgs e)
    {
        // The new contact goes into the entity's collection and into the displayed _partner list.
        // It is then selected, scrolled into view and opened for editing in the first column.
        var p = new Ansprechpartner();
        _kunde.Ansprechpartner.Add(p);
        _partner.Add(p);
        PartnerListe.SelectedItem = p;
        PartnerListe.ScrollIntoView(p, PartnerListe.Columns[0]);
        PartnerListe.CurrentColumn = PartnerListe.Columns[0];
        PartnerListe.BeginEdit();
    }

    private void PartnerEntfernen_Click(object? sender, RoutedEventArgs e)
    {
        if (PartnerListe.SelectedItem is not Ansprechpartner p) return;
        // A pending cell edit is committed before its row's item is removed from both lists.
        PartnerListe.CommitEdit();
        _kunde.Ansprechpartner.Remove(p);
        _partner.Remove(p);
    }

    /// <summary>Ein gewählter Vorgang öffnet seinen Beleg oder Brief.</summary>
    private Action<Vorgang> VorgangGewaehlt => v =>
    {
        // A Beleg takes precedence when both ids are set; with neither set, nothing opens.
        if (v.BelegId is int beleg) BelegOeffnen?.Invoke(beleg);
        else if (v.BriefId is int brief) BriefOeffnen?.Invoke(brief);
    };

    private async void Vorgang_Tapped(object? sender, TappedEventArgs e)
    {
        if (VorgangListe.SelectedItem is not Vorgang v) return;
        // Navigation waits for DarfVerlassen; false keeps the user on this address.
        if (!await DarfVerlassen()) return;
        VorgangGewaehlt?.Invoke(v);
    }

    private async void Brief_Click(object? sender, RoutedEventArgs e)
    {
        // A new address (Id 0) skips the check, and the callback receives the unsaved Kunde.
        if (_kunde.Id != 0 && !await DarfVerlassen()) return;
        NeuerBrief?.Invoke(_kunde);
    }

    private async void NeuerBeleg_Click(object? sender, RoutedEventArgs e)
    {
        if (_kunde.Id != 0 && !await DarfVerlassen()) return;
        // Tag "Angebot" or "Bestellung" selects that kind; any other tag, or a sender that is not
        // a Button, gives Rechnung.
        var art = (sender as Button)?.Tag as string switch
        {
            "Angebot" => Belegart.Angebot,
            "Bestellung" => Belegart.Bestellung,
            _ => Belegart.Rechnung,
        };
        NeuerBeleg?.Invoke(_kunde, art);
    }

    // ---------- Dokumente zur Adresse ----------

    private DokumentDienst Dokumente => new(App.Db, App.Datenordner);
    /// <summary>
    /// Falls back to Meldung.Hauptfenster when this control's top level is not a Window.
    /// </summary>
    private Window? Fenster => TopLevel.GetTopLevel(this) as Window ?? Meldung.Hauptfenster;

    /// <summary>Die Dokumente der angezeigten Adresse.</summary>
    private void DokumenteZeigen()
    {
        var liste = _kunde.Id != 0 ? Dokumente.Fuer(_kunde.Id) : [];
        DokumentListe.ItemsSource = liste;
        DokumentListe.IsVisible = liste.Count > 0;
        // Three hints: new address without documents, stored address without documents, and one
        // with documents.
        AblageText.Text = _kunde.Id == 0 && liste.Count == 0
            ? "Dokumente (PDF, Word, Bilder …) können Sie hier ablegen, sobald die Adresse gespeichert ist – einfach Datei hierher ziehen."
            : liste.Count == 0
                ? "Datei hierher ziehen (z. B. vom Schreibtisch oder aus dem Finder) oder auf „+ Dokument“ klicken."
                : "Weitere Datei hierher ziehen oder auf „+ Dokument“ klicken.";
    }

    /// <summary>Dokumente brauchen eine gespeicherte Adresse. Ohne Änderungen ist sie schon gespeichert.</summary>
    private async Task<bool> BereitFuerDokument()
    {
        // A stored, unchanged address is ready. A new, empty one gets a hint and is not ready. Any
        // pending changes, even on a new address, are saved, and Speichern's result decides.
        if (_kunde.Id != 0 && !HatAenderungen()) return true;
        if (_kunde.Id == 0 && !HatAenderungen())
        {
            await Meldung.Info("Bitte geben Sie zuerst die Adresse ein und speichern Sie sie. Danach können Sie Dokumente ablegen.", "BrataZa");
            return false;
        }
        return Speichern();
    }

    /// <summary>Die übergebenen Dateien unter der Adresse ablegen.</summary>
    private async Task DokumenteAblegen(IEnumerable<string> dateien)
    {
        // Only files that exist are kept. Nothing happens when none remain or the address is not
        // ready.
        var liste = dateien.Where(System.IO.File.Exists).ToList();
        if (liste.Count == 0 || !await BereitFuerDokument()) return;
        var nichtAbgelegt = new List<string>();
        // A file failing with an I/O, access or invalid-operation error is collected with its name
        // and reason, and the loop continues. The list is refreshed before the failures are
        // reported.
        foreach (var datei in liste)
            try { Dokumente.Hinzufuegen(_kunde.Id, datei); }
            catch (Exception ex) when (ex is System.IO.IOException or UnauthorizedAccessException or InvalidOperationException)
            { nichtAbgelegt.Add($"{System.IO.Path.GetFileName(datei)}: {ex.Message}"); }
        DokumenteZeigen();
        if (nichtAbgelegt.Count > 0)
            await Meldung.Info("Diese Dateien konnten nicht abgelegt werden:\n\n" + string.Join("\n", nichtAbgelegt), "BrataZa");
    }

    private async void DokumentHinzufuegen_Click(object? sender, RoutedEventArgs e)
    {
        // A new, empty address gets the hint from BereitFuerDokument instead of the file picker.
        if (_kunde.Id == 0 && !HatAenderungen()) { await BereitFuerDokument(); return; }
        // Picked entries without a local path are dropped.
        var dateien = (await Fenster!.StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = "Dokument für " + (_kunde.Anzeigename != "" ? _kunde.Anzeigename : "diese Adresse") + " ablegen",
            AllowMultiple = true,
            FileTypeFilter =
            [
                new FilePickerFileType("Alle Dateien") { Patterns = ["*"] },
                FilePickerFileTypes.Pdf,
                new FilePickerFileType("Word") { Patterns = ["*.doc", "*.docx"] },
                new FilePickerFileType("Excel") { Patterns = ["*.xls", "*.xlsx"] },
                new FilePickerFileType("Bilder") { Patterns = ["*.jpg", "*.jpeg", "*.png", "*.tif", "*.tiff", "*.heic"] },
            ],
        })).Select(f => f.TryGetLocalPath()).OfType<string>().ToList();
        if (dateien.Count > 0) await DokumenteAblegen(dateien);
    }

    /// <summary>Die gezogenen Dateien – nur solche, die es auf der Festplatte gibt.</summary>
    private static List<string> GezogeneDateien(DragEventArgs e)
        => (e.DataTransfer.TryGetFiles() ?? [])
            .Select(f => f.TryGetLocalPath()).OfType<string>().Where(File.Exists).ToList();

    private void Dokument_DragOver(object? sender, DragEventArgs e)
    {
        // Only file data is accepted; the drop area's border is highlighted through a resource
        // while it is.
        var geht = e.DataTransfer.Contains(DataFormat.File);
        e.DragEffects = geht ? DragDropEffects.Copy : DragDropEffects.None;
        AblageFeld.BorderBrush = (IBrush?)this.FindResource(geht ? "MessingAufDunkel" : "Linie");
        AblageFeld.BorderThickness = new Thickness(geht ? 2 : 1);
        e.Handled = true;
    }

    private void Dokument_DragLeave(object? sender, DragEventArgs e)
    {
        AblageFeld.BorderBrush = (IBrush?)this.FindResource("Linie");
        AblageFeld.BorderThickness = new Thickness(1);
    }

    private void Dokument_Drop(object? sender, DragEventArgs e)
    {
        // The border is reset and the files are read here, while the drag data is at hand. Filing
        // is posted to the UI thread so the drop handler returns before any dialog or save runs.
        Dokument_DragLeave(sender, e);
        var dateien = GezogeneDateien(e);
        e.Handled = true;
        if (dateien.Count > 0) Dispatcher.UIThread.Post(async () => await DokumenteAblegen(dateien));
    }

    private KundenDokument? GewaehltesDokument => DokumentListe.SelectedItem as KundenDokument;

    private async void Dokument_DoubleTapped(object? sender, TappedEventArgs e)
    {
        // Ein Doppelklick auf das Gültigkeits-Datum gehört dem Feld, nicht dem Öffnen.
        for (StyledElement? v = e.Source as StyledElement; v is not null && v != DokumentListe; v = v.Parent)
            if (v is CalendarDatePicker) return;
        if (GewaehltesDokument is { } d) await DokumentOeffnen(d);
    }

    private async void DokumentOeffnen_Click(object? sender, RoutedEventArgs e)
    { if (GewaehltesDokument is { } d) await DokumentOeffnen(d); }

    /// <summary>PDFs in der App anzeigen, alles andere mit dem Mac-Programm der Datei.</summary>
    private async Task DokumentOeffnen(KundenDokument d)
    {
        var pfad = Dokumente.Pfad(d);
        // A missing file reports its path. A .pdf, matched case-insensitively, opens in the app's
        // own viewer.
        if (!System.IO.File.Exists(pfad)) { await Meldung.Info("Die Datei ist nicht mehr vorhanden:\n" + pfad, "BrataZa"); return; }
        if (string.Equals(Path.GetExtension(pfad), ".pdf", StringComparison.OrdinalIgnoreCase))
        { BelegSeite.PdfOeffnen(pfad); return; }
        if (App.Selbsttest) return;                       // im Selbsttest nichts starten
        try
        {
            if (OperatingSystem.IsMacOS())
            {
                // On macOS "open" is awaited, and a non-zero exit code is turned into an
                // InvalidOperationException. It then leads to the same message as a Win32Exception
                // from shell execute on other systems.
                using var open = System.Diagnostics.Process.Start("open", new[] { pfad })!;
                await open.WaitForExitAsync();
                if (open.ExitCode != 0) throw new InvalidOperationException();
            }
            else System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(pfad) { UseShellExecute = true });
        }
        catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or InvalidOperationException)
        { await Meldung.Info($"Auf diesem Mac ist kein Programm für {d.Endung}-Dateien eingerichtet.\n\nMit „Speichern unter …“ können Sie die Datei woanders hin kopieren.", "BrataZa"); }
    }

    private static void DokumentSpeichern(KundenDokument d)
    {
        // DetectChanges tells whether the title or validity date actually changed; if not, nothing
        // is written.
        var eintrag = App.Db.Entry(d);
        eintrag.DetectChanges();
        if (eintrag.State != EntityState.Modified) return;
        // Only these two columns are written, directly in the database rather than through
        // SaveChanges, so unsaved edits to the address in the same context are not saved with
        // them.
        App.Db.KundenDokumente.Where(x => x.Id == d.Id)
            .ExecuteUpdate(s => s.SetProperty(x => x.Titel, d.Titel).SetProperty(x => x.GueltigBis, d.GueltigBis));
        // ExecuteUpdate bypasses the change tracker, so the entry is marked Unchanged to match the
        // row.
        eintrag.State = EntityState.Unchanged;
    }

    private void GueltigBis_Changed(object? sender, SelectionChangedEventArgs e)
    {
        // The picker's DataContext is the document of its row; the chosen date is set and saved at
        // once.
        if (sender is not CalendarDatePicker w || w.DataContext is not KundenDokument d) return;
        d.GueltigBisDatum = w.SelectedDate;
        DokumentSpeichern(d);
    }

    private async void DokumentUmbenennen_Click(object? sender, RoutedEventArgs e)
    {
        if (GewaehltesDokument is not { } d) return;
        var neu = await KalkEingabeDialog.Fragen(Fenster, "Dokument umbenennen",
            "Wie soll das Dokument in der Liste heißen?", d.Titel);
        // A cancelled dialog returns null and leaves the title unchanged; otherwise the new title
        // is saved and the list redrawn.
        if (neu is null) return;
        d.Titel = neu;
        DokumentSpeichern(d);
        DokumenteZeigen();
    }
}
