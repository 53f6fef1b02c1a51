/*
 * Handles the editing side of the certificate page: adding, ordering and removing photos, filling
 * the certificate from a sale, an article or a customer, and saving, copying, deleting and sending
 * it as a PDF. Photos arrive by file picker, drag and drop or paste, and each goes through FotoAus
 * with BelegeingangBilder.Gutachten. The certificate being edited is held in _z, and Uebernehmen
 * writes the form into it before any service call. _geaendert marks unsaved changes, which
 * DarfWechseln and DarfVerlassen ask about. Preview and e-mail both save through Speichern first,
 * so a PDF is only made from a stored certificate.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Input.Platform;
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using Avalonia.Interactivity;
using Avalonia.Media.Imaging;
using Avalonia.Platform.Storage;
using Avalonia.VisualTree;
using BrataZa.Core.Dienste;
using BrataZa.Core.Modelle;

namespace BrataZa.Mac;

public partial class ZertifikatSeite : UserControl
{
    /// <summary>
    /// Fixed closing text that Standardtext_Click writes into TextFeld, replacing whatever was
    /// there.
    /// </summary>
    private const string StandardText = "Dieses Zertifikat bestätigt die Echtheit des oben beschriebenen und abgebildeten Schmuckstücks sowie die Angaben zu Edelmetall und Edelsteinen. Es dient als Nachweis, zum Beispiel gegenüber Versicherungen, und sollte zusammen mit der Rechnung aufbewahrt werden.";

    private static readonly CultureInfo De = CultureInfo.GetCultureInfo("de-DE");

    // Fotos des Zertifikats wählen: es kann mehrere auf einmal geben
    // (Mehrfachauswahl), die Reihenfolge ist die der Dateiwahl.
    private async void FotoWaehlen_Click(object sender, RoutedEventArgs e)
    {
        var anbieter = Fenster.StorageProvider;
        var wahl = await anbieter.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = "Fotos für das Zertifikat wählen",
            AllowMultiple = true,
            FileTypeFilter = new[]
            {
                new FilePickerFileType("Bilder")
                {
                    // The filter is built from BelegeingangBilder.Endungen, so an extension such
                    // as ".jpg" becomes the pattern "*.jpg".
                    Patterns = BelegeingangBilder.Endungen.Select(x => "*" + x).ToList()
                }
            }
        });
        foreach (var ziel in wahl)
        {
            // Picked items without a local path are skipped silently.
            var pfad = ziel.TryGetLocalPath();
            // Adding stops at the first photo for which FotoAus reports false, and the remaining
            // picked files are not tried.
            if (pfad != null && !await FotoAus(() => BelegeingangBilder.Gutachten(pfad))) break;
        }
    }

    private void Hauptbild_Click(object sender, RoutedEventArgs e)
    {
        var liste = ZertifikatDienst.FotosSortiert(_z);
        // Nothing to do when the shown photo is already first (index 0) or the index lies outside
        // the list.
        if (_fotoIndex <= 0 || _fotoIndex >= liste.Count) return;
        // Das gewählte Foto an den Anfang der Liste, die Reihenfolge neu nummeriert.
        var foto = liste[_fotoIndex];
        liste.RemoveAt(_fotoIndex);
        liste.Insert(0, foto);
        // Sortierung is rewritten as 0..n-1 on every photo. For example, with photos A, B, C and
        // index 2, the order becomes C, A, B with Sortierung 0, 1, 2.
        for (var i = 0; i < liste.Count; i++) liste[i].Sortierung = i;
        // The moved photo now sits at position 0, so the index follows it and the same photo stays
        // shown.
        _fotoIndex = 0;
        FotosGeaendert();
    }

    private void FotoEntfernen_Click(object sender, RoutedEventArgs e)
    {
        var liste = ZertifikatDienst.FotosSortiert(_z);
        if (_fotoIndex >= liste.Count) return;
        // The photo is looked up by its sorted position and then removed from _z.Fotos itself.
        // FotosNummerieren then closes the gap in the numbering.
        _z.Fotos.Remove(liste[_fotoIndex]);
        ZertifikatDienst.FotosNummerieren(_z);
        FotosGeaendert();
    }

    // Fotos ziehen und einfügen.
    private void Foto_DragOver(object? sender, DragEventArgs e)
    {
        // Only dragged files are accepted, shown as a copy; anything else is refused.
        e.DragEffects = e.DataTransfer.Contains(DataFormat.File) ? DragDropEffects.Copy : DragDropEffects.None;
        e.Handled = true;
    }

    private async void Foto_Drop(object? sender, DragEventArgs e)
    {
        e.Handled = true;
        // Keeps only local paths of existing files that BelegeingangBilder.IstBild accepts. A
        // missing file list counts as empty.
        var dateien = (e.DataTransfer.TryGetFiles() ?? Array.Empty<IStorageItem>())
            .Select(f => f.TryGetLocalPath())
            .Where(p => p != null && File.Exists(p) && BelegeingangBilder.IstBild(p!))
            .Cast<string>().ToList();
        // If nothing usable was dropped, a hint is shown and no photo is added.
        if (dateien.Count == 0)
        {
            await Meldung.Info("Bitte ein Bild hierher ziehen (JPG, PNG, HEIC …).");
            return;
        }
        foreach (var pfad in dateien)
            if (!await FotoAus(() => BelegeingangBilder.Gutachten(pfad))) break;
    }

    private async void Einfuegen_KeyDown(object? sender, KeyEventArgs e)
    {
        // Reacts only in edit mode, and only to V with exactly Command or exactly Control.
        // Shift+Command+V, for example, is ignored.
        if (!_bearbeiten || e.Key != Key.V || (e.KeyModifiers != KeyModifiers.Meta && e.KeyModifiers != KeyModifiers.Control)) return;
        // When the key comes from a text box or from inside one, it is left alone so normal text
        // pasting still works.
        if (e.Source is TextBox || (e.Source as Visual)?.FindAncestorOfType<TextBox>() != null) return;
        var ablage = TopLevel.GetTopLevel(this)?.Clipboard;
        if (ablage == null) return;
        // Handled is set before the first await. In an async void handler, event routing goes on
        // once the method yields, so setting it later would come too late.
        e.Handled = true;
        try
        {
            // Datei(en) im Zwischenspeicher (Finder, Dateien)
            var eintraege = await ablage.TryGetFilesAsync();
            if (eintraege != null)
            {
                // Only the first image file on the clipboard is taken, even if several files were
                // copied.
                var pfad = eintraege.Select(f => f.TryGetLocalPath()).FirstOrDefault(p => p != null && BelegeingangBilder.IstBild(p!));
                if (pfad != null) { await FotoAus(() => BelegeingangBilder.Gutachten(pfad)); return; }
            }
            // Sonst ein Bild im Zwischenspeicher, als PNG übernehmen.
            var bild = await ablage.TryGetBitmapAsync();
            if (bild != null)
            {
                byte[] daten;
                // The clipboard bitmap is encoded into memory and added as bytes, since it has no
                // file path.
                using (var ms = new System.IO.MemoryStream()) { bild.Save(ms); daten = ms.ToArray(); }
                await FotoAus(() => BelegeingangBilder.Gutachten(daten));
            }
        }
        catch (Exception ex) when (ex is ArgumentException or System.IO.IOException or NotSupportedException or InvalidOperationException) { }
    }

    // Das Zertifikat aus einer Rechnung oder einem Artikel füllen.
    private async void AusRechnung_Click(object? sender, RoutedEventArgs e)
    {
        var quelle = await SuchDialog.Verkauf(Fenster);
        if (quelle == null) return;
        // Form edits are written into _z before the service changes it, so typed values and
        // taken-over data are combined. A false result leaves the screen as it was.
        Uebernehmen();
        if (!_dienst.AusRechnung(_z, quelle.PositionId)) return;
        NeuZeigen();
    }

    private async void AusArtikel_Click(object? sender, RoutedEventArgs e)
    {
        var artikel = await SuchDialog.Artikel(Fenster);
        if (artikel == null) return;
        Uebernehmen();
        if (!_dienst.ArtikelUebernehmen(_z, artikel.Id)) return;
        NeuZeigen();
    }

    private async void Kunde_Click(object? sender, RoutedEventArgs e)
    {
        var kunde = await SuchDialog.Kunde(Fenster, Adressrolle.Kunde);
        if (kunde == null) return;
        Uebernehmen();
        ZertifikatDienst.KundeSetzen(_z, kunde);
        NeuZeigen();
    }

    // Nach einer Übernahme den Bildschirm neu aufbauen.
    private void NeuZeigen()
    {
        // Rebuilds the page from _z, hides the tip band and calls Markieren.
        Anzeigen(_z);
        TippBand.IsVisible = false;
        Markieren();
    }

    private void Standardtext_Click(object? sender, RoutedEventArgs e)
        => TextFeld.Text = StandardText;

    private static async System.Threading.Tasks.Task<bool> Gesperrt()
    {
        // Returns false at once without the payment lock. With it, the notice is shown and true
        // tells the caller to stop.
        if (!App.Db.Zahlungssperre()) return false;
        await Meldung.Info("BrataZa ist zurzeit gesperrt, weil eine Zahlung für Ihr Abo offen ist. " +
            "Neue Rechnungen, Angebote, Aufträge, Lieferscheine, Bestellungen, Briefe und Kalkulationen " +
            "lassen sich deshalb nicht anlegen oder ändern.\n\n" +
            "Alle bisherigen Daten können Sie weiter ansehen, drucken, als PDF speichern und sichern. " +
            "Sobald die Zahlung eingegangen ist, schaltet sich BrataZa automatisch wieder frei. " +
            "Die Kontaktdaten finden Sie auf anbieter.example.");
        return true;
    }

    private async System.Threading.Tasks.Task<bool> Speichern()
    {
        Uebernehmen();
        // The lock only blocks saving a new certificate (Id 0). Existing certificates can still be
        // saved while locked.
        if (_z.Id == 0 && await Gesperrt()) return false;
        int id;
        try { id = _dienst.Speichern(_z); }
        catch (InvalidOperationException ex) { FehlerZeigen(ex.Message); return false; }
        // The photo position is kept across reloading the stored certificate, so the same photo is
        // shown again afterwards.
        var foto = _fotoIndex;
        Anzeigen(_dienst.Laden(id));
        _fotoIndex = foto;
        FotoZeigen();
        _geaendert = false;
        UebersichtLaden();
        return true;
    }

    private async void Speichern_Click(object? sender, RoutedEventArgs e)
        => await Speichern();

    private async System.Threading.Tasks.Task<bool> DarfWechseln()
    {
        if (!_geaendert) return true;
        var antwort = await Meldung.SpeichernFrage();
        // Yes saves and returns the save result. No discards and allows the change. A cancelled
        // dialog (null) keeps the user on the page.
        return antwort switch
        {
            true => await Speichern(),
            false => Verwerfen(),
            _ => false,
        };
    }

    private bool Verwerfen()
    {
        _geaendert = false;
        return true;
    }

    public async System.Threading.Tasks.Task<bool> DarfVerlassen()
        => !_bearbeiten || await DarfWechseln();

    private void FehlerZeigen(string text)
    {
        FehlerText.Text = text;
        FehlerBand.IsVisible = true;
    }

    private async void Kopie_Click(object? sender, RoutedEventArgs e)
    {
        // Only asks about unsaved changes when the current certificate is already stored. The copy
        // is then marked as changed, so leaving it later asks to save.
        if (_z.Id != 0 && !await DarfWechseln()) return;
        Anzeigen(_dienst.Kopie(_z));
        _geaendert = true;
        await Meldung.Info("Schmuckstück, Fotos und Material sind übernommen. Wählen Sie jetzt den Kunden oder die Rechnung und speichern Sie das neue Zertifikat.");
    }

    private async void Loeschen_Click(object? sender, RoutedEventArgs e)
    {
        // An unsaved certificate has nothing to delete.
        if (_z.Id == 0) return;
        if (!await Meldung.Frage($"Das Zertifikat {_z.Nummer} „{_z.Bezeichnung}“ wirklich löschen?", "Löschen"))
            return;
        _dienst.Loeschen(_z.Id);
        _geaendert = false;
        UebersichtLaden();
        // After deleting, an empty new certificate is shown outside edit mode.
        Anzeigen(_dienst.Neu());
        Modus(false);
    }

    /// <summary>Das Zertifikat speichern und daraus das PDF erstellen.</summary>
    private async System.Threading.Tasks.Task<string?> Pdf(bool fuerEmail = false)
    {
        // The PDF is always built from the saved state, and a failed save returns null without a
        // PDF.
        if (!await Speichern()) return null;
        try
        {
            return App.Ausgabe.ZertifikatPdf(_z, fuerEmail);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidOperationException)
        {
            FehlerZeigen("Das PDF konnte nicht erstellt werden: " + ex.Message);
            return null;
        }
    }

    // Selbsttest: das PDF eines gespeicherten Zertifikats erstellen.
    public string? SelbsttestPdf()
        => _z.Id == 0 ? null : App.Ausgabe.ZertifikatPdf(_z, false);

    private async void Vorschau_Click(object? sender, RoutedEventArgs e)
    {
        var pfad = await Pdf();
        if (pfad != null) BelegSeite.PdfOeffnen(pfad);
    }

    private async void Email_Click(object? sender, RoutedEventArgs e)
    {
        var pfad = await Pdf(true);
        if (pfad == null) return;
        var firma = App.Db.HoleFirma();
        // Without a linked customer, the greeting falls back to "Guten Tag,", the texts use the
        // non-familiar form and the recipient address stays empty.
        var kunde = _z.KundeId is int k ? App.Db.Kunden.Find(k) : null;
        var anrede = kunde != null ? BelegDienst.Briefanrede(kunde) : "Guten Tag,";
        var duzt = kunde?.Duzt ?? false;
        // Trim removes the trailing space when Bezeichnung is empty, giving "Schmuckzertifikat".
        // The company name is appended after a dash only when it is not empty.
        var betreff = Gruss.Du($"Schmuckzertifikat {_z.Bezeichnung}".Trim() + (firma.Name != "" ? " – " + firma.Name : ""), duzt);
        var text = anrede + "\n\n" + Gruss.Du($"im Anhang finden Sie das Zertifikat für Ihr Schmuckstück „{_z.Bezeichnung.Trim()}“ als PDF-Datei. Bitte bewahren Sie es zusammen mit der Rechnung gut auf.", duzt) + Gruss.Schlusssatz(firma, duzt) + Gruss.Email(firma, duzt);
        await MailFenster.MitDateiSenden(Fenster, kunde?.Email ?? "", betreff, text, [pfad]);
    }

    private void AnfertigungFeld_PropertyChanged(object? sender, AvaloniaPropertyChangedEventArgs e)
    {
        // Only text changes of the combo box are passed on to Stueck_Changed, without sender or
        // arguments.
        if (e.Property == ComboBox.TextProperty)
            Stueck_Changed(null, null);
    }
}
