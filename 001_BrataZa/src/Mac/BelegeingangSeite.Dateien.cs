/*
 * Takes files and images that are dropped, picked, pasted or photographed, and attaches them to
 * receipts in the inbox. It also drives the file list, the preview and the opening of files in the
 * edit form, and tracks whether the form has unsaved input. Every path here reads and changes the
 * shared `_beleg` and `_bearbeiten` state. E-invoice files become their own receipts through
 * `_dienst.ERechnungEinlesen`. All other files end up on one new paper receipt, or on the receipt
 * already open. Image files are re-encoded and may then be processed automatically.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Input.Platform;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform.Storage;
using Avalonia.VisualTree;
using BrataZa.Core.Dienste;
using BrataZa.Core.Modelle;

namespace BrataZa.Mac;

public partial class BelegeingangSeite : UserControl
{
    /// <summary>
    /// Per Drag and drop aufgenommene Dateien. E-Rechnungen werden gelesen und abgelegt,
    /// alles andere kommt in einen neuen Papierbeleg.
    /// </summary>
    private async Task DateienAufnehmen(IReadOnlyList<string> dateien)
    {
        // Three outcomes per file: newly filed e-invoices, e-invoices already on file (collected
        // as text for one message), and everything else for a paper receipt.
        var neu = new List<Eingangsbeleg>();
        var doppelt = new List<string>();
        var sonstige = new List<string>();
        foreach (var d in dateien)
        {
            // Only .pdf and .xml, in any letter case, are offered to the e-invoice reader; all
            // other endings go straight to `sonstige`.
            var endung = Path.GetExtension(d).ToLowerInvariant();
            if (endung is ".pdf" or ".xml")
            {
                try
                {
                    var erkannt = _dienst.ERechnungEinlesen(d);

                    // A null result means the reader did not take the file, so it falls through to
                    // `sonstige` like any other file.
                    if (erkannt != null)
                    {
                        if (erkannt.Doppelt != null)
                            doppelt.Add($"{erkannt.Rechnung.Art} {erkannt.Rechnung.Nummer} von {erkannt.Rechnung.Verkaeufer} (schon als {erkannt.Doppelt.Nummer} abgelegt)");
                        else
                            neu.Add(erkannt.Beleg);
                        continue;
                    }
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                {
                    // A read error is reported for this file only, and the file is skipped
                    // entirely rather than attached to the paper receipt.
                    await Meldung.Info($"Die Datei {Path.GetFileName(d)} ließ sich nicht lesen: {ex.Message}", "BrataZa");
                    continue;
                }
            }
            sonstige.Add(d);
        }

        Eingangsbeleg? papier = null;
        if (sonstige.Count > 0)
        {
            // One shared paper receipt is created for all remaining files, dated by `NeuesDatum`,
            // and each file is attached with role Foto for images or Scan otherwise.
            papier = _dienst.Neu(Belegquelle.Papierbeleg, NeuesDatum());
            foreach (var d in sonstige)
                await DateiAnhaengen(papier, d, BelegeingangBilder.IstBild(d) ? Dateirolle.Foto : Dateirolle.Scan);
        }

        if (doppelt.Count > 0)
            await Meldung.Info(
                $"Diese E-Rechnung{(doppelt.Count == 1 ? " ist" : "en sind")} schon im Belegeingang und wurde{(doppelt.Count == 1 ? "" : "n")} nicht noch einmal abgelegt:\n\n" +
                string.Join("\n", doppelt), "BrataZa");

        // When a paper receipt exists with a non-zero Id, it wins: newly filed e-invoices are only
        // announced, and the paper receipt is opened for editing.
        if (papier is { Id: not 0 })
        {
            if (neu.Count > 0)
                await Meldung.Info(
                    $"{neu.Count} E-Rechnung{(neu.Count == 1 ? " wurde" : "en wurden")} " +
                    "gelesen und abgelegt. Die übrigen Dateien sind keine E-Rechnung und " +
                    "werden jetzt als Beleg erfasst.", "BrataZa");
            await Oeffnen(papier);
            return;
        }

        // A single new e-invoice is opened directly; with several, they are listed and the
        // overview jumps to the month of the first one.
        if (neu.Count == 1)
        {
            await Oeffnen(neu[0]);
            return;
        }
        if (neu.Count > 1)
        {
            await Meldung.Info(
                $"{neu.Count} E-Rechnungen wurden gelesen und bei den Lieferanten abgelegt:\n\n" +
                string.Join("\n", neu.Select(b => $"{b.Datum:dd.MM.yyyy}  {b.Lieferant}  {b.Betrag.ToString("N2", De)} €")), "BrataZa");
            // The month is reset to its first day, matching how `_monat` is kept everywhere else.
            _monat = new DateOnly(neu[0].Datum.Year, neu[0].Datum.Month, 1);
            ListeLaden();
        }
    }

    /// <summary>
    /// Failures are shown as a message and do not throw, so callers looping over several files
    /// carry on with the next file.
    /// </summary>
    private async Task DateiAnhaengen(Eingangsbeleg b, string pfad, Dateirolle rolle)
    {
        try
        {
            // Images are re-encoded by `BelegeingangBilder.Beleg` and stored as ".jpg" under the
            // original file name without its ending. A Scan role becomes Foto so that
            // `AutomatischAufbereiten`, which acts only on Foto images, can process it.
            if (BelegeingangBilder.IstBild(pfad))
            {
                AutomatischAufbereiten(_dienst.DateiHinzufuegen(
                    b, BelegeingangBilder.Beleg(pfad), ".jpg",
                    rolle == Dateirolle.Scan ? Dateirolle.Foto : rolle,
                    Path.GetFileNameWithoutExtension(pfad)));
            }
            else
            {
                _dienst.DateiHinzufuegen(b, pfad, rolle);
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException
                                  or NotSupportedException or ArgumentException
                                  or InvalidOperationException)
        {
            await Meldung.Info($"Die Datei {Path.GetFileName(pfad)} konnte nicht übernommen werden: {ex.Message}", "BrataZa");
        }
        // The file list is refreshed only when the target is the receipt currently shown in edit
        // mode, and this happens even after an error message.
        if (_bearbeiten && b == _beleg)
            DateienZeigen(_beleg.Dateien.LastOrDefault());
    }

    private async Task BildAufnehmen(byte[] jpeg)
    {
        // With no receipt open, a new paper receipt is created and opened first.
        if (!_bearbeiten)
            await Oeffnen(_dienst.Neu(Belegquelle.Papierbeleg, NeuesDatum()));
        // The check is repeated because `_bearbeiten` may still be false after `Oeffnen`; in that
        // case the image is dropped.
        if (!_bearbeiten)
            return;
        // Paper receipts get a Foto, other sources an Ausdruck. Photos are titled by the count of
        // images plus one (two images already give "Foto 3"), prints by the count of all files
        // plus one.
        var rolle = _beleg.Quelle == Belegquelle.Papierbeleg ? Dateirolle.Foto : Dateirolle.Ausdruck;
        var d = _dienst.DateiHinzufuegen(_beleg, jpeg, ".jpg", rolle,
            rolle == Dateirolle.Foto ? $"Foto {_beleg.Dateien.Count(x => x.IstBild) + 1}" : $"Bild {_beleg.Dateien.Count + 1}");
        NummerZeigen();
        DateienZeigen(d);
    }

    /// <summary>Ein Bild aus der Zwischenablage, als kopierte Datei oder als Bildschirmfoto.</summary>
    private async Task<byte[]?> BildAusZwischenablage()
    {
        // Without a top-level clipboard there is nothing to paste, and null is returned.
        if (TopLevel.GetTopLevel(this)?.Clipboard is not { } ablage)
            return null;
        try
        {
            // Aus dem Finder kopiert (⌘C) — dann kommt die Datei selbst.
            if (await ablage.TryGetFilesAsync() is { } dateien)
            {
                // The first copied item with a local path that is an image is used; copied files
                // that are not images are ignored here.
                var bild = dateien.Select(f => f.TryGetLocalPath()).FirstOrDefault(p => p != null && BelegeingangBilder.IstBild(p));
                if (bild != null)
                    return BelegeingangBilder.Beleg(bild);
            }
            // Ein Bildschirmfoto (⌘+Ctrl+Umschalt+4) — dann liegt ein Bild darin.
            if (await ablage.TryGetBitmapAsync() is { } foto)
            {
                // The clipboard bitmap is saved into memory and then passed through the same
                // `Beleg` conversion as image files.
                using var strom = new MemoryStream();
                foto.Save(strom);
                return BelegeingangBilder.Beleg(strom.ToArray());
            }
        }
        catch (Exception ex) when (ex is NotSupportedException or InvalidOperationException
                                  or ArgumentException or IOException) { }
        // Any of the caught exceptions ends here as null, so callers treat an unreadable clipboard
        // like an empty one.
        return null;
    }

    /// <summary>
    /// `meldenWennLeer` separates the button, which explains an empty clipboard, from the keyboard
    /// shortcut, which stays silent.
    /// </summary>
    private async Task Einfuegen(bool meldenWennLeer)
    {
        if (await BildAusZwischenablage() is { } bild)
            await BildAufnehmen(bild);
        else if (meldenWennLeer)
            await Meldung.Info(
                "In der Zwischenablage ist kein Bild. Machen Sie z. B. mit ⌘ + Ctrl + Umschalt + 4 " +
                "ein Bildschirmfoto der Bestellung in die Zwischenablage und klicken Sie dann noch einmal hier.", "BrataZa");
    }

    private async void Einfuegen_Click(object? sender, RoutedEventArgs e) => await Einfuegen(meldenWennLeer: true);

    /// <summary>
    /// ⌘V im Belegeingang fügt ein Bild aus der Zwischenablage ein, auch wenn die
    /// Liste oder ein Button den Fokus hat — nur nicht in Textfeldern.
    /// </summary>
    private async void Seite_KeyDown(object? sender, KeyEventArgs e)
    {
        if (e.Key != Key.V)
            return;
        // Only Cmd or Ctrl alone counts; with Shift or another extra modifier the pattern does not
        // match and the key is left alone.
        if (e.KeyModifiers is not (KeyModifiers.Meta or KeyModifiers.Control))
            return;
        // In Nummer, Art, Datum oder Bemerkung lässt die Tastatur den Text zufrieden.
        if (e.Source is TextBox)
            return;
        // The source can be an inner part of a TextBox, so its ancestors are checked too.
        if (e.Source is Visual v && v.FindAncestorOfType<TextBox>() != null)
            return;
        // Marked handled before the await, because the handler is registered on the tunnel route
        // and the key must not go on to the focused list or button.
        e.Handled = true;
        await Einfuegen(meldenWennLeer: false);
    }

    private static void ComboSetzen(ComboBox feld, string text)
    {
        // The selection is set only for an exact string match and is otherwise cleared; `Text` is
        // always written so free text not in the list is kept.
        feld.SelectedItem = feld.ItemsSource?.OfType<string>().FirstOrDefault(x => x == text);
        feld.Text = text;
    }

    /// <summary>Art und Nummer des Belegs im Titel der Maske.</summary>
    private void NummerZeigen()
    {
        // An empty `Nummer` shows " (neu)" after the kind, for example "Eigenbeleg (neu)".
        MaskeTitel.Text = (_beleg.Quelle switch
        {
            Belegquelle.ERechnung => "E-Rechnung",
            Belegquelle.Eigenbeleg => "Eigenbeleg",
            Belegquelle.Kontoauszug => "Kontoauszug",
            _ => "Beleg",
        }) + (_beleg.Nummer != "" ? " " + _beleg.Nummer : " (neu)");
    }

    /// <summary>Die Dateien in die Liste legen und die Auswahl setzen.</summary>
    private void DateienZeigen(EingangsbelegDatei? auswahl)
    {
        // Clearing the source first makes the list re-read the items even when the collection
        // would compare equal.
        DateiListe.ItemsSource = null;
        // Order is `Reihenfolge` first, then `Id` for files with the same position.
        DateiListe.ItemsSource = _beleg.Dateien.OrderBy(d => d.Reihenfolge).ThenBy(d => d.Id).ToList();
        DateiListe.SelectedItem = auswahl;
        // With no file to select, the preview is set explicitly so the per-source hint text
        // appears.
        if (auswahl == null)
            VorschauZeigen(null);
    }

    private void DateiListe_SelectionChanged(object? sender, SelectionChangedEventArgs e)
        => VorschauZeigen(DateiListe.SelectedItem as EingangsbelegDatei);

    private string Pfad(EingangsbelegDatei d)
    {
        var pfad = _dienst.Pfad(d);
        // On systems whose separator is '/', backslashes in the stored path are turned into
        // slashes.
        return Path.DirectorySeparatorChar == '/' ? pfad.Replace('\\', '/') : pfad;
    }

    /// <summary>Das angewählte Foto als Vorschau; für andere Dateien ein Hinweistext.</summary>
    private void VorschauZeigen(EingangsbelegDatei? d)
    {
        Vorschaubild.Source = null;
        VorschauText.Text = "";
        if (d == null)
        {
            VorschauText.Text = _beleg.Quelle switch
            {
                Belegquelle.Eigenbeleg =>
                    "Noch keine Anlage. Hängen Sie z. B. einen Screenshot der Bestellung oder den PayPal-Beleg an: " +
                    "oben „Datei hinzufügen“, „Einfügen (⌘V)“ oder einfach aus dem Finder hierher ziehen.",
                Belegquelle.Kontoauszug =>
                    "Noch kein Kontoauszug. Ziehen Sie das PDF aus dem Onlinebanking hierher.",
                _ => "Noch kein Foto. Fotografieren Sie den Beleg mit „Foto vom Handy“ oder ziehen Sie einen Scan aus dem Finder hierher.",
            };
            return;
        }
        var pfad = Pfad(d);
        // A picture is shown only if the entry is an image, the file exists and `Anzeigen` can
        // decode it; otherwise the text branch below runs.
        if (d.IstBild && File.Exists(pfad) && BelegeingangBilder.Anzeigen(File.ReadAllBytes(pfad)) is { } vorschau)
        {
            Vorschaubild.Source = vorschau;
            return;
        }
        // `Endung` is matched in upper case ("PDF", "XML"); the fallback prints it lower-cased
        // after the title.
        VorschauText.Text = d.Endung switch
        {
            "PDF" => $"{d.Titel}.pdf\n\nDoppelklick links oder „Vorschau / Drucken / PDF“ zeigt das Dokument in „Vorschau“.",
            "XML" => $"{d.Titel}.xml\n\nE-Rechnung als Datei. „Vorschau / Drucken / PDF“ zeigt sie lesbar an.",
            _ => $"{d.Titel}.{d.Endung.ToLowerInvariant()}\n\nDoppelklick öffnet die Datei.",
        };
    }

    private async void DateiListe_DoubleTapped(object? sender, TappedEventArgs e) => await DateiOeffnen();

    private async void DateiOeffnen_Click(object? sender, RoutedEventArgs e) => await DateiOeffnen();
    /// <summary>Doppelklick aufs Vorschaubild — genau die Datei des ausgewählten Eintrags, nicht die
    /// erste des Belegs (bei mehreren Dateien im Beleg).</summary>
    private async void Vorschaubild_DoubleTapped(object? sender, TappedEventArgs e)
        => await DateiOeffnen();

    /// <summary>Eine Datei mit „Öffnen“ oder einem Doppelklick zeigen: Fotos in einem eigenen Fenster,
    /// PDFs und alles andere im Programm des Systems.</summary>
    private async Task DateiOeffnen()
    {
        // Order of checks: the file must exist, XML goes to `Vorschau`, decodable images open in a
        // window, PDFs go to `PdfOeffnen`, and anything else is handed to the system.
        if (DateiListe.SelectedItem is not EingangsbelegDatei d)
            return;
        var pfad = Pfad(d);
        if (!File.Exists(pfad))
        {
            await Meldung.Info("Die Datei ist nicht mehr vorhanden.", "BrataZa");
            return;
        }
        if (d.Endung == "XML")
        {
            await Vorschau();
            return;
        }
        if (d.IstBild && BelegeingangBilder.Anzeigen(File.ReadAllBytes(pfad)) is { } bild)
        {
            BildFensterZeigen(d.Titel, bild);
            return;
        }
        if (d.IstPdf)
        {
            BelegSeite.PdfOeffnen(pfad);
            return;
        }
        try
        {
            // In self-test mode no external process is started.
            if (App.Selbsttest)
                return;
            // On macOS the `open` command is used; elsewhere the shell opens the path with its
            // associated program.
            if (OperatingSystem.IsMacOS())
                Process.Start("open", new[] { pfad });
            else
                Process.Start(new ProcessStartInfo(pfad) { UseShellExecute = true });
        }
        catch (Exception ex) when (ex is Win32Exception or InvalidOperationException)
        {
            await Meldung.Info("Die Datei ließ sich nicht öffnen: " + ex.Message, "BrataZa");
        }
    }

    private void BildFensterZeigen(string titel, Bitmap bild)
    {
        var groesse = bild.Size;
        // The scale fits the image into 1000×800 and never enlarges it. A 2000×1000 image gives
        // min(1, 0.5, 0.8) = 0.5 and a window of 1024×524. A 100×100 image keeps scale 1 and gets
        // the minimum size of 320×240.
        var faktor = Math.Min(1d, Math.Min(1000d / groesse.Width, 800d / groesse.Height));
        var fenster = new Window
        {
            Title = titel,
            Width = Math.Max(320d, groesse.Width * faktor + 24d),
            Height = Math.Max(240d, groesse.Height * faktor + 24d),
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            Background = Brushes.White,
            Content = new Image
            {
                Source = bild,
                Stretch = Stretch.Uniform,
                Margin = new Thickness(12d),
            },
        };
        fenster.Show(Fenster);
    }

    private async void DateiEntfernen_Click(object? sender, RoutedEventArgs e)
    {
        if (DateiListe.SelectedItem is not EingangsbelegDatei d)
            return;
        // Nothing is removed unless the user confirms.
        if (!await Meldung.Frage($"„{d.Titel}“ vom Beleg entfernen?", "Entfernen", "Abbrechen", "BrataZa"))
            return;
        try
        {
            _dienst.DateiEntfernen(_beleg, d);
            // After removal the first remaining file is selected, or the hint text is shown when
            // none is left.
            DateienZeigen(_beleg.Dateien.FirstOrDefault());
        }
        catch (InvalidOperationException ex)
        {
            // An `InvalidOperationException` from `DateiEntfernen` is shown as a message, and the
            // list is not refreshed.
            await Meldung.Info(ex.Message, "BrataZa");
        }
    }

    private void AutomatischAufbereiten(EingangsbelegDatei d)
    {
        var einstellungen = App.Db.HoleEinstellungen();
        // Runs only when automatic processing is switched on in the settings and the file is an
        // image with role Foto.
        if (!einstellungen.BelegfotoAutomatisch || d.Rolle != Dateirolle.Foto || !d.IstBild)
            return;
        try
        {
            // The original bytes are rasterised, processed with the mode stored in the settings,
            // and re-encoded as JPEG. `FotoBearbeitet` receives both the original and the result,
            // together with a text describing the processing.
            var original = File.ReadAllBytes(Pfad(d));
            var (bild, bearbeitung) = Belegbild.Automatisch(
                BelegeingangBilder.Raster(original, 0), (Bildmodus)einstellungen.BelegfotoModus, BelegeingangBilder.BelegKante);
            _dienst.FotoBearbeitet(d, original, BelegeingangBilder.Jpeg(bild), bearbeitung.Text());
        }
        catch (Exception ex) when (ex is IOException or NotSupportedException
                                  or ArgumentException or InvalidOperationException) { }
    }

    /// <summary>
    /// Cropping and brightening need a selected image; anything else, including no selection, only
    /// shows a hint.
    /// </summary>
    private async void Bearbeiten_Click(object? sender, RoutedEventArgs e)
    {
        if (DateiListe.SelectedItem is not EingangsbelegDatei d || !d.IstBild)
        {
            await Meldung.Info("Bitte links zuerst ein Foto auswählen. Zuschneiden und Aufhellen geht bei Fotos und Bildern, nicht bei PDF-Dateien.", "BrataZa");
            return;
        }
        // The list is refreshed only when the dialog reports `true`.
        if (await FotoBearbeiten(d))
            DateienZeigen(d);
    }

    private async Task<bool> FotoBearbeiten(EingangsbelegDatei d)
    {
        BelegfotoFenster fenster;
        try
        {
            // Creating the window can fail while the photo is read, so it is built inside the try
            // and the error is shown instead.
            fenster = new BelegfotoFenster(_dienst, d);
        }
        catch (Exception ex) when (ex is IOException or NotSupportedException
                                  or ArgumentException or InvalidOperationException)
        {
            await Meldung.Info("Das Foto ließ sich nicht öffnen: " + ex.Message, "BrataZa");
            return false;
        }
        return await fenster.ShowDialog<bool>(Fenster);
    }

    private async void Handy_Click(object? sender, RoutedEventArgs e)
    {
        // The title is "Eigenbeleg" or "Beleg" followed by the supplier, or by the kind when no
        // supplier is set; `Trim` removes the trailing space when both are empty.
        var titel = ((_beleg.Quelle == Belegquelle.Eigenbeleg ? "Eigenbeleg" : "Beleg") + " "
                     + (_beleg.Lieferant != "" ? _beleg.Lieferant : _beleg.Art)).Trim();
        // The callback runs for each received photo: it attaches the photo, may process it
        // automatically and refreshes the form. It returns true after each photo.
        var fenster = new BelegHandyFotoFenster(titel, foto =>
        {
            var rolle = _beleg.Quelle == Belegquelle.Papierbeleg ? Dateirolle.Foto : Dateirolle.Ausdruck;
            var d = _dienst.DateiHinzufuegen(_beleg, foto, ".jpg", rolle,
                $"Foto {_beleg.Dateien.Count(x => x.IstBild) + 1}");
            AutomatischAufbereiten(d);
            NummerZeigen();
            DateienZeigen(d);
            return true;
        }, null, null);
        await fenster.ShowDialog(Fenster);
    }

    /// <summary>Dateien aus dem Finder zum offenen Beleg hinzufügen.</summary>
    private async void Datei_Click(object? sender, RoutedEventArgs e)
    {
        foreach (var pfad in await DateienWaehlen("Datei zum Beleg hinzufügen", Typ("Belege", DateiEndungen)))
        {
            // For paper receipts, images become Foto, and non-images become Scan only while the
            // receipt has no files yet. The count is read again for each file, so after one file
            // is attached the next PDF becomes Ausdruck. Bank statements always get Scan, and all
            // other sources get Ausdruck.
            var rolle = _beleg.Quelle switch
            {
                Belegquelle.Papierbeleg => BelegeingangBilder.IstBild(pfad) ? Dateirolle.Foto
                   : _beleg.Dateien.Count == 0 ? Dateirolle.Scan : Dateirolle.Ausdruck,
                Belegquelle.Kontoauszug => Dateirolle.Scan,
                _ => Dateirolle.Ausdruck,
            };
            await DateiAnhaengen(_beleg, pfad, rolle);
        }
        NummerZeigen();
    }

    private void Feld_Changed(object? sender, TextChangedEventArgs e) => Geaendert();
    private void Datum_Changed(object? sender, SelectionChangedEventArgs e) => Geaendert();
    private void Geaendert()
    {
        // Changes are ignored while the form is being filled or before the constructor has
        // finished.
        if (_laedt || !_bereit)
            return;
        // The error band is hidden once any field differs from the saved receipt.
        if (HatAenderungen())
            FehlerBand.IsVisible = false;
    }

    private void ArtFeld_SelectionChanged(object? sender, SelectionChangedEventArgs e)
    {
        if (_laedt || !_bereit)
            return;
        BewirtungZeigen((ArtFeld.SelectedItem as string) ?? ArtFeld.Text);
    }

    private void BewirtungZeigen(string? art = null)
    {
        art ??= ArtFeld.Text ?? "";
        // The hospitality section appears when the kind starts with "Bewirtung" in any letter
        // case, but never for bank statements.
        BewirtungBereich.IsVisible = _beleg.Quelle != Belegquelle.Kontoauszug
            && art.StartsWith("Bewirtung", StringComparison.OrdinalIgnoreCase);
    }

    private async void Lieferant_Click(object? sender, RoutedEventArgs e)
    {
        var kunde = await SuchDialog.Kunde(Fenster, Adressrolle.Lieferant);
        if (kunde == null)
            return;
        LieferantFeld.Text = kunde.Anzeigename;
        _beleg.LieferantId = kunde.Id;
        // The kind is prefilled from the supplier's last receipt only when the field is empty and
        // `LetzteArt` returns a value.
        if (T(ArtFeld.Text) == "" && _dienst.LetzteArt(kunde.Id, kunde.Anzeigename) is { } art)
            ComboSetzen(ArtFeld, art);
    }

    private static string T(string? s) => (s ?? "").Trim();

    private static DateOnly? Datum(CalendarDatePicker feld)
        => feld.SelectedDate is DateTime d ? DateOnly.FromDateTime(d) : null;

    /// <summary>
    /// Compares the trimmed form fields with the loaded receipt. Bank statements skip kind and
    /// amounts. A cleared date picker does not count as a change, while paid and due dates are
    /// compared including null. The reason field counts only for own receipts, where it is compared
    /// with `_grundAnfang`.
    /// </summary>
    private bool HatAenderungen()
    {
        if (!_bearbeiten)
            return false;
        var b = _beleg;
        if (b.Quelle != Belegquelle.Kontoauszug
            && (T(ArtFeld.Text) != b.Art.Trim()
                || BetragGeaendert(BetragFeld, b.Betrag)
                || BetragGeaendert(UstFeld, b.Umsatzsteuer)))
            return true;
        if (Datum(DatumFeld) is { } datum && datum != b.Datum)
            return true;
        if (T(LieferantFeld.Text) != b.Lieferant.Trim()
            || T(RechnungsnummerFeld.Text) != b.Rechnungsnummer.Trim()
            || T(ZahlartFeld.Text) != b.Zahlart.Trim()
            || Datum(BezahltFeld) != b.BezahltAm
            || Datum(FaelligFeld) != b.FaelligAm
            || T(AnlassFeld.Text) != b.Anlass.Trim()
            || T(TeilnehmerFeld.Text) != b.Teilnehmer.Trim()
            || T(GegenstandFeld.Text) != b.Gegenstand.Trim())
            return true;
        if (b.Quelle == Belegquelle.Eigenbeleg && T(GrundFeld.Text) != _grundAnfang.Trim())
            return true;
        return T(BemerkungFeld.Text) != b.Bemerkung.Trim();
    }
}
