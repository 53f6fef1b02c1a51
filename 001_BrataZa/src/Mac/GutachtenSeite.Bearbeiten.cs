/*
 * Edits one jewellery appraisal. It copies the header fields into the open appraisal `_g` and
 * recomputes the shown values for each piece and in total. It also handles the commands for
 * pieces, their metal and stone rows, their photos, the customer, rates, saving, copying, deleting
 * and PDF output. Nearly every edit follows one path: change `_g` or the selected piece `_stueck`,
 * rebuild the affected view, then call `Markieren`, which flags the change and runs `Rechnen`.
 * `_g.Stuecke` and `_eintraege` stay index-aligned, so each add, remove and swap touches both at
 * the same position. Saving reloads from the database and restores the selection by index.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Animation;
using Avalonia.Input;
using Avalonia.Input.Platform;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.Styling;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Avalonia.Media.Imaging;
using Avalonia.Media.Transformation;
using BrataZa.Core.Dienste;
using BrataZa.Core.Modelle;

namespace BrataZa.Mac;

/// <summary>
/// Gutachten (Schmuck‑Wertgutachten): ein oder mehrere Schmuck‑Stücke je Gutachten,
/// jedes Stück mit eigenen Angaben, Edelmetallen, Edelsteinen und Fotos. Links wählt man das
/// jeweilige Stück, rechts bearbeitet man seine Werte; Edelmetallkurse, Stichtag und
/// Schlusstext gelten für das ganze Gutachten.
/// </summary>
public partial class GutachtenSeite : UserControl
{
    // ── 1. einlesen ──────────────────────────────────────────
    /// <summary>Kopfangaben aus den Feldern nach _g.</summary>
    private void KopfUebernehmen()
    {
        _g.Name = (NameFeld.Text ?? "").Trim();
        // Carriage returns are removed so multi-line addresses keep plain `\n` breaks.
        _g.Anschrift = (AnschriftFeld.Text ?? "").Replace("\r", "").Trim();
        _g.Wertart = VerkehrswertFeld.IsChecked == true ? Wertart.Verkehrswert : Wertart.Versicherungswert;
        _g.Anlass = (AnlassFeld.Text ?? "").Trim();
        // An empty date picker leaves the stored date as it was instead of clearing it.
        if (DatumFeld.SelectedDate is { } d) _g.Datum = DateOnly.FromDateTime(d);
        if (StichtagFeld.SelectedDate is { } s) _g.Stichtag = DateOnly.FromDateTime(s);
        _g.KursGold = Wert(KursGoldFeld);
        _g.KursSilber = Wert(KursSilberFeld);
        _g.KursPlatin = Wert(KursPlatinFeld);
        _g.KursPalladium = Wert(KursPalladiumFeld);
        // Only `\r` is removed here, not trimmed, so leading or trailing blank lines in these
        // texts survive.
        _g.Vorbemerkung = (VorbemerkungFeld.Text ?? "").Replace("\r", "");
        _g.Schlusstext = (SchlusstextFeld.Text ?? "").Replace("\r", "");
    }

    /// <summary>Alle Werte neu rechnen und anzeigen: je Stück, Gesamtwert und Berichtswert.</summary>
    private void Rechnen()
    {
        // Metal rows are recomputed first with the current rates, then every list entry refreshes
        // from `_g`.
        foreach (var z in _metalle) z.Rechnen(_g);
        foreach (var e in _eintraege) e.Aktualisieren(_g);
        var art = GutachtenDienst.WertartName(_g.Wertart);

        // German culture gives grouping and a decimal comma, e.g. 1234.5 becomes "1.234,50 €".
        GesamtText.Text = GutachtenDienst.Gesamtwert(_g).ToString("N2", De) + " €";
        var fehlt = GutachtenDienst.KursFehlt(_g);
        // The pattern treats both a null and an empty `KursFehlt` result as nothing missing;
        // otherwise the metal names are joined with commas into one extra sentence.
        GesamtZusatz.Text = $"{art}, {_g.Stuecke.Count} {(_g.Stuecke.Count == 1 ? "Stück" : "Stücke")}, Stichtag {_g.Stichtag:dd.MM.yyyy}" +
            (fehlt is { Count: > 0 } ? ". Es fehlt der Kurs für " + string.Join(", ", fehlt) + "." : ".");

        // With no `KurseStand` the user is asked to check the rates instead of seeing a timestamp.
        KurseStandText.Text = _g.KurseStand is { } grundlage
            ? $"Aus den Einstellungen übernommen: Stand {grundlage:dd.MM.yyyy HH:mm} Uhr."
            : "Stand unbekannt. Bitte Kurse prüfen.";

        if (_stueck != null)
        {
            // The title uses the 1-based position plus the trimmed designation when it is not
            // blank, e.g. a third piece named "Ring" gives "Stück 3: Ring".
            StueckTitel.Text = $"Stück {_g.Stuecke.IndexOf(_stueck) + 1}" + (_stueck.Bezeichnung.Trim() != "" ? ": " + _stueck.Bezeichnung.Trim() : "");
            WertTitel.Text = $"{art} des Stücks";
            WertText.Text = GutachtenDienst.Wert(_g, _stueck).ToString("N2", De) + " €";
            // The line splits the piece value into its metal, stone and making parts, each
            // formatted like the totals.
            WertZusatz.Text = $"Edelmetall {GutachtenDienst.Metallwert(_g, _stueck).ToString("N2", De)} € + Edelsteine {GutachtenDienst.Steinwert(_stueck).ToString("N2", De)} € + Herstellung {_stueck.Arbeitswert.ToString("N2", De)} €";
        }
    }

    // ── Stücke eines Gutachtens ──────────────────────────────

    private void StueckNeu_Click(object? sender, RoutedEventArgs e)
    {
        // A new piece starts with one default metal row; appending to both lists keeps their
        // indices aligned.
        var s = NeuesStueck();
        _g.Stuecke.Add(s);
        _eintraege.Add(new GutachtenStueckEintrag(s));
        ListeAuffrischen();
        StueckWaehlen(s);
        Markieren();
        // Focus is posted to the dispatcher so it runs after this handler has finished selecting
        // and showing the new piece.
        Dispatcher.UIThread.Post(() => BezeichnungFeld.Focus(), DispatcherPriority.Input);
    }

    private async void StueckEntfernen_Click(object? sender, RoutedEventArgs e)
    {
        if (_stueck == null) return;
        int nr = _g.Stuecke.IndexOf(_stueck);
        // The question names the piece by its quoted trimmed designation, or by "Stück n" when it
        // has none.
        if (!await Meldung.Frage((_stueck.Bezeichnung.Trim() != "" ? "„" + _stueck.Bezeichnung.Trim() + "“" : $"Stück {nr + 1}") + " aus dem Gutachten entfernen? Fotos und Angaben des Stücks gehen dabei verloren.", "Entfernen", "Abbrechen", "BrataZa")) return;
        // The same index is removed from both lists so they stay aligned.
        _g.Stuecke.RemoveAt(nr);
        _eintraege.RemoveAt(nr);
        ListeAuffrischen();
        // The piece that moved into the removed slot is selected, or the new last one, e.g.
        // removing index 2 of 3 selects index 1. Removing the only piece selects null, which shows
        // the empty state.
        StueckWaehlen(_g.Stuecke.Count == 0 ? null : _g.Stuecke[Math.Min(nr, _g.Stuecke.Count - 1)]);
        Markieren();
    }

    /// <summary>
    /// `richtung` is -1 for up and +1 for down.
    /// </summary>
    private void Verschieben(int richtung)
    {
        if (_stueck == null) return;
        int nr = _g.Stuecke.IndexOf(_stueck), ziel = nr + richtung;
        // Moving the first piece up or the last piece down does nothing.
        if (ziel < 0 || ziel >= _g.Stuecke.Count) return;
        (_g.Stuecke[nr], _g.Stuecke[ziel]) = (_g.Stuecke[ziel], _g.Stuecke[nr]);
        (_eintraege[nr], _eintraege[ziel]) = (_eintraege[ziel], _eintraege[nr]);
        ListeAuffrischen();
        // Reselecting the same piece refreshes its title and the enabled state of the move
        // buttons.
        StueckWaehlen(_stueck);
        Markieren();
    }

    private void StueckHoch_Click(object? sender, RoutedEventArgs e) => Verschieben(-1);
    private void StueckRunter_Click(object? sender, RoutedEventArgs e) => Verschieben(1);

    // ── Edelmetalle und Edelsteine des Stücks ────────────────

    private void MetallNeu_Click(object? sender, RoutedEventArgs e)
    {
        if (_stueck == null) return;
        // Nach einer Goldzeile wird Platin vorgeschlagen, sonst Gold.
        string metall = _stueck.Metalle.Count > 0 && _stueck.Metalle[^1].Metall == "Gold" ? "Platin" : "Gold";
        // The fineness is prefilled from the standard value for the chosen metal; `ZeilenAufbauen`
        // then creates the row model for the new entry.
        _stueck.Metalle.Add(new GutachtenMetall { Metall = metall, Promille = GutachtenDienst.StandardPromille(metall) });
        ZeilenAufbauen();
        Markieren();
    }

    private void MetallEntfernen_Click(object? sender, RoutedEventArgs e)
    {
        // The clicked button's `DataContext` is its row, whose model is removed from the piece by
        // reference.
        if (_stueck == null || (sender as Control)?.DataContext is not GutachtenMetallZeile z) return;
        _stueck.Metalle.Remove(z.Modell);
        ZeilenAufbauen();
        Markieren();
    }

    private void SteinNeu_Click(object? sender, RoutedEventArgs e)
    {
        if (_stueck == null) return;
        _stueck.Steine.Add(new GutachtenStein());
        ZeilenAufbauen();
        Markieren();
    }

    private void SteinEntfernen_Click(object? sender, RoutedEventArgs e)
    {
        if (_stueck == null || (sender as Control)?.DataContext is not GutachtenSteinZeile z) return;
        _stueck.Steine.Remove(z.Modell);
        ZeilenAufbauen();
        Markieren();
    }

    // ── Fotos des Stücks ─────────────────────────────────────

    /// <summary>Das gerade gewählte Foto, Leiste und man kann es entfernen.</summary>
    private void FotoZeigen()
    {
        if (_stueck == null) return;
        // `_fotoIndex` always indexes this ordering, not the raw `Fotos` list.
        var fotos = GutachtenDienst.FotosSortiert(_stueck);
        // After a removal the index is clamped to the last photo, e.g. index 3 with three photos
        // becomes 2; with no photos it becomes 0.
        if (_fotoIndex >= fotos.Count) _fotoIndex = Math.Max(0, fotos.Count - 1);
        var aktuell = fotos.Count > 0 ? fotos[_fotoIndex] : null;

        FotoBild.Source = BelegeingangBilder.Anzeigen(aktuell?.Daten);
        FotoLeer.IsVisible = aktuell == null;
        FotoEntfernenKnopf.IsEnabled = aktuell != null;
        // Das Hauptbild ist das erste; nur die weiteren Fotos lassen sich dorthin holen.
        HauptbildKnopf.IsVisible = _fotoIndex > 0;
        FotoUeberschrift.Text = fotos.Count == 0 ? "Fotos" : _fotoIndex == 0 ? $"Fotos ({fotos.Count}) · Hauptbild" : $"Fotos ({fotos.Count}) · Foto {_fotoIndex + 1}";

        FotoLeiste.Children.Clear();
        // The thumbnail strip appears only with two or more photos; the loop condition repeats
        // this guard.
        FotoLeiste.IsVisible = fotos.Count > 1;
        for (int i = 0; i < fotos.Count && fotos.Count > 1; i++)
        {
            // `i` is copied so each thumbnail's click handler keeps its own position.
            int nr = i;
            var rahmen = new Border
            {
                Width = 48, Height = 48, Margin = new Thickness(0, 0, 6, 0), Cursor = new Cursor(StandardCursorType.Hand),
                CornerRadius = new CornerRadius(3), BorderThickness = new Thickness(i == _fotoIndex ? 2 : 1),
                ClipToBounds = true,
                BorderBrush = (IBrush)Application.Current!.FindResource(i == _fotoIndex ? "MessingAufHell" : "Linie")!,
                Child = new Image { Source = BelegeingangBilder.Anzeigen(fotos[i].Daten), Stretch = Stretch.UniformToFill, Margin = new Thickness(1) },
            };
            ToolTip.SetTip(rahmen, i == 0 ? "Hauptbild" : $"Foto {i + 1}");
            // Clicking a thumbnail selects it and rebuilds the whole strip so the highlight moves.
            rahmen.PointerReleased += (_, _) => { _fotoIndex = nr; FotoZeigen(); };
            FotoLeiste.Children.Add(rahmen);
        }
    }

    /// <summary>Nach einer Fotoänderung Listeneintrag und Vorschau auffrischen und die Seite als geändert markieren.</summary>
    private void FotosGeaendert()
    {
        // Only the list entry of the selected piece gets its thumbnail refreshed.
        _eintraege.FirstOrDefault(e => e.Stueck == _stueck)?.BildAktualisieren();
        FotoZeigen();
        Markieren();
    }

    /// <summary>Ein Stück hält höchstens sechs Fotos.</summary>
    private bool Voll()
    {
        if (_stueck == null || _stueck.Fotos.Count < 6) return false;
        // The message is not awaited, so the caller can return false immediately.
        _ = Meldung.Info("Ein Stück kann höchstens 6 Fotos haben. Entfernen Sie zuerst ein Foto.", "BrataZa");
        return true;
    }

    /// <summary>Liest ein Foto im Hintergrund ein und hängt es an; ein unlesbares Bild wird gemeldet.</summary>
    private async Task<bool> FotoAus(Func<byte[]> lesen)
    {
        // The bytes are read on the thread pool; `FotoSetzen` runs after the await. A false
        // result, from a read error or a full piece, stops the callers' file loops.
        try { return FotoSetzen(await Task.Run(lesen)); }
        catch (Exception ex) when (ex is NotSupportedException or InvalidOperationException or IOException)
        {
            await Meldung.Info("Das Bild ließ sich nicht lesen: " + ex.Message, "BrataZa");
            return false;
        }
    }

    /// <summary>Ein Foto dem Stück als letztes anhängen und anzeigen.</summary>
    private bool FotoSetzen(byte[] daten)
    {
        if (_stueck == null || Voll()) return false;
        // Renumbering first makes the existing order 0..n-1, so the new photo gets n and sorts
        // last, e.g. with two photos it gets `Sortierung` 2 and `_fotoIndex` 2.
        GutachtenDienst.FotosNummerieren(_stueck);
        _stueck.Fotos.Add(new GutachtenFoto { Daten = daten, Sortierung = _stueck.Fotos.Count });
        _fotoIndex = _stueck.Fotos.Count - 1;
        FotosGeaendert();
        return true;
    }

    private async void FotoVomHandy_Click(object? sender, RoutedEventArgs e)
    {
        if (_stueck == null) return;
        // `FotoSetzen` is handed to the phone window as its callback, so photos arriving there go
        // through the same six-photo limit.
        var fenster = new BelegHandyFotoFenster(_stueck.Bezeichnung.Trim() != "" ? _stueck.Bezeichnung.Trim() : $"Stück {_g.Stuecke.IndexOf(_stueck) + 1}", FotoSetzen, "beim Stück eingesetzt (mit „Speichern“ übernehmen)",
            BelegeingangBilder.Gutachten);
        await fenster.ShowDialog(Fenster!);
    }

    private async void FotoWaehlen_Click(object? sender, RoutedEventArgs e)
    {
        if (_stueck == null) return;
        var dateien = await Fenster!.StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = "Fotos für das Stück wählen",
            AllowMultiple = true,
            FileTypeFilter = [new FilePickerFileType("Bilder") { Patterns = BelegeingangBilder.Endungen.Select(x => "*" + x).ToList() }],
        });
        // Files without a local path are skipped; the first unreadable or rejected file stops the
        // rest.
        foreach (var d in dateien)
            if (d.TryGetLocalPath() is { } pfad && !await FotoAus(() => BelegeingangBilder.Gutachten(pfad))) break;
    }

    /// <summary>Das gewählte Foto wird das Hauptbild.</summary>
    private void Hauptbild_Click(object? sender, RoutedEventArgs e)
    {
        if (_stueck == null) return;
        var fotos = GutachtenDienst.FotosSortiert(_stueck);
        // Index 0 is already the main photo, so there is nothing to do.
        if (_fotoIndex <= 0 || _fotoIndex >= fotos.Count) return;
        var werden = fotos[_fotoIndex];
        fotos.RemoveAt(_fotoIndex);
        fotos.Insert(0, werden);
        // Renumbering stores the new order, e.g. photos A, B, C with C chosen become C, A, B with
        // positions 0, 1, 2.
        for (int i = 0; i < fotos.Count; i++) fotos[i].Sortierung = i;
        _fotoIndex = 0;
        FotosGeaendert();
    }

    private void FotoEntfernen_Click(object? sender, RoutedEventArgs e)
    {
        if (_stueck == null) return;
        var fotos = GutachtenDienst.FotosSortiert(_stueck);
        if (_fotoIndex >= fotos.Count) return;
        // Removal is by reference to the sorted entry; renumbering then closes the gap, and
        // `FotoZeigen` clamps the index.
        _stueck.Fotos.Remove(fotos[_fotoIndex]);
        GutachtenDienst.FotosNummerieren(_stueck);
        FotosGeaendert();
    }

    private void Foto_DragOver(object? sender, DragEventArgs e)
    {
        // Only drags that carry files offer Copy.
        e.DragEffects = e.DataTransfer.Contains(DataFormat.File) ? DragDropEffects.Copy : DragDropEffects.None;
        e.Handled = true;
    }

    /// <summary>Fallengelassene Bilder werden dem gewählten Stück angehängt.</summary>
    private async void Foto_Drop(object? sender, DragEventArgs e)
    {
        e.Handled = true;
        // Only existing local paths recognised as images are kept; anything else yields an empty
        // list and the hint below.
        var datei = e.DataTransfer.TryGetFiles()?.Select(f => f.TryGetLocalPath()).OfType<string>().Where(p => File.Exists(p) && BelegeingangBilder.IstBild(p)).ToList() ?? [];
        if (datei.Count == 0) { await Meldung.Info("Bitte ein Bild hierher ziehen (JPG, PNG, HEIC …).", "BrataZa"); return; }
        foreach (var pfad in datei)
            if (!await FotoAus(() => BelegeingangBilder.Gutachten(pfad))) break;
    }

    /// <summary>cmd+v fügt ein kopiertes Bild in die Fotoleiste des gewählten Stücks ein.</summary>
    private async void Einfuegen_KeyDown(object? sender, KeyEventArgs e)
    {
        // Paste only acts in edit mode with a piece selected; any other key or modifier
        // combination passes through.
        if (!_bearbeiten || _stueck == null || e.Key != Key.V ||
            (e.KeyModifiers != KeyModifiers.Meta && e.KeyModifiers != KeyModifiers.Control)) return;   // cmd+v, ctrl+v
        if (e.Source is TextBox || (e.Source as Visual)?.FindAncestorOfType<TextBox>() != null) return;  // Text bleibt Text

        if (TopLevel.GetTopLevel(this)?.Clipboard is not { } ablage) return;
        // `Handled` is set before the first await, so the key press stops here and does not travel
        // on while the clipboard is read.
        e.Handled = true;
        try
        {
            // Im Finder kopierte Dateien: die erste, die ein Bild ist.
            if (await ablage.TryGetFilesAsync() is { } dateien)
                if (dateien.Select(f => f.TryGetLocalPath()).OfType<string>().FirstOrDefault(p => BelegeingangBilder.IstBild(p)) is { } pfad)
                { await FotoAus(() => BelegeingangBilder.Gutachten(pfad)); return; }
            // Sonst ein kopiertes Bild.
            if (await ablage.TryGetBitmapAsync() is { } bild)
            {
                // The clipboard bitmap is encoded into a byte array and then processed like a file
                // photo.
                byte[] daten;
                using (var ms = new MemoryStream())
                { bild.Save(ms); daten = ms.ToArray(); }
                await FotoAus(() => BelegeingangBilder.Gutachten(daten));
                return;
            }
        }
        catch (Exception ex) when (ex is NotSupportedException or InvalidOperationException or ArgumentException or IOException) { }  // Ablage fremd → nichts zu tun
    }

    // ── Kunde ────────────────────────────────────────────────

    /// <summary>Kunden aus den Adressen auswählen.</summary>
    private async void Kunde_Click(object? sender, RoutedEventArgs e)
    {
        // Nothing changes when the dialog is cancelled.
        if (await SuchDialog.Kunde(Fenster!, Adressrolle.Kunde) is { } k) KundeUebernehmen(k);
    }

    private async void NeuerKunde_Click(object? sender, RoutedEventArgs e)
    {
        // The typed name is passed as a prefill; a blank name passes null.
        string suche = (NameFeld.Text ?? "").Trim();
        if (await SuchDialog.NeuerKunde(Fenster!, suche == "" ? null : suche) is { } k) KundeUebernehmen(k);
    }

    /// <summary>Name und Anschrift übernehmen und das Gutachten als geändert markieren.</summary>
    private void KundeUebernehmen(Kunde k)
    {
        GutachtenDienst.KundeSetzen(_g, k);
        // The fields are written under `_laedt` so `Kopf_Changed` does not copy them back while
        // they are set.
        _laedt = true;
        NameFeld.Text = _g.Name;
        AnschriftFeld.Text = _g.Anschrift;
        _laedt = false;
        Markieren();
    }

    // ── Kurse und Schlusstext ────────────────────────────────

    private void KurseHolen_Click(object? sender, RoutedEventArgs e)
    {
        // A fresh appraisal from the service is used only as the source of the current default
        // rates and their timestamp.
        var standard = _dienst.Neu();
        _laedt = true;
        KursGoldFeld.Text = Zahl(standard.KursGold);
        KursSilberFeld.Text = Zahl(standard.KursSilber);
        KursPlatinFeld.Text = Zahl(standard.KursPlatin);
        KursPalladiumFeld.Text = Zahl(standard.KursPalladium);
        _laedt = false;
        // `KopfUebernehmen` then reads the refilled rate fields into `_g`, together with the other
        // header fields.
        _g.KurseStand = standard.KurseStand;
        KopfUebernehmen();
        Markieren();
    }

    private void Standardtext_Click(object? sender, RoutedEventArgs e)
    {
        SchlusstextFeld.Text = "Die Bewertung erfolgte nach bestem Wissen anhand einer Sichtprüfung der vorgelegten Stücke, ohne die Fassungen zu öffnen. Gewichte gefasster Edelsteine sind aus den Maßen geschätzt. Der Edelmetallwert beruht auf den Edelmetallkursen am Stichtag.\n" +
            "Das Gutachten gilt nur für die beschriebenen und abgebildeten Stücke und nur zum Stichtag. Es ist für den Auftraggeber und den genannten Zweck bestimmt; eine Weitergabe an Dritte bedarf der Zustimmung des Gutachters. Für Eigenschaften, die ohne Demontage oder Laboruntersuchung nicht erkennbar sind (z. B. Behandlungen von Edelsteinen), wird keine Haftung übernommen.";
    }

    // ── Werkzeugleiste ───────────────────────────────────────

    /// <summary>Zahlungssperre: neue Schreibarbeit ist gesperrt, der offene Bestand nicht.</summary>
    private static async Task<bool> Gesperrt()
    {
        // Callers check this only for appraisals not yet stored, so existing ones can still be
        // saved while locked.
        if (!App.Db.Zahlungssperre()) return false;
        await Meldung.Info("BrataZa ist zurzeit gesperrt, weil eine Zahlung für Ihr Abo offen ist. Neue Rechnungen, Angebote, Aufträge, Lieferscheine, Bestellungen, Briefe und Kalkulationen lassen sich deshalb nicht anlegen oder ändern.\n\nAlle bisherigen Daten können Sie weiter ansehen, drucken, als PDF speichern und sichern. Sobald die Zahlung eingegangen ist, schaltet sich BrataZa automatisch wieder frei. Die Kontaktdaten finden Sie auf hersteller.example.", "BrataZa");
        return true;
    }

    private async Task<bool> Speichern()
    {
        // Header fields are read first so the saved data includes values typed since the last
        // change event.
        KopfUebernehmen();
        if (_g.Id == 0 && await Gesperrt()) return false;
        int id;
        // A rejection from the service shows its message in the error band and reports failure.
        try { id = _dienst.Speichern(_g); }
        catch (InvalidOperationException ex) { FehlerZeigen(ex.Message); return false; }

        // Nach dem Speichern frisch aus der Datenbank laden; gewähltes Stück und Foto bleiben gewählt.
        int stueck = _stueck == null ? 0 : Math.Max(0, _g.Stuecke.IndexOf(_stueck));
        int foto = _fotoIndex;
        // `Anzeigen` selects the first piece and resets the photo index, so both are restored
        // afterwards.
        Anzeigen(_dienst.Laden(id));
        if (stueck < _g.Stuecke.Count) StueckWaehlen(_g.Stuecke[stueck]);
        _fotoIndex = foto;
        FotoZeigen();
        _geaendert = false;
        UebersichtLaden();
        return true;
    }

    /// <summary>
    /// The wrapper discards the save result.
    /// </summary>
    private async void Speichern_Click(object? sender, RoutedEventArgs e) => await Speichern();

    /// <summary>Beim Wechsel ungespeicherter Änderungen fragen: speichern, verwerfen oder bleiben.</summary>
    private async Task<bool> DarfWechseln()
    {
        if (!_geaendert) return true;
        // The dialog answer is three-way: true saves and passes on the save result, false
        // discards, and null (cancel) keeps the user on the page.
        return await Meldung.SpeichernFrage() switch
        {
            true => await Speichern(),
            false => Verwerfen(),
            _ => false,
        };
    }

    /// <summary>Beim Zurücknehmen die ungespeicherten Änderungen verwerfen.</summary>
    private bool Verwerfen()
    {
        // Only the flag is cleared; the caller then shows another appraisal or the overview.
        _geaendert = false;
        return true;
    }

    /// <summary>Wird die Seite verlassen, kommt das Gutachten an der Reihe.</summary>
    public async Task<bool> DarfVerlassen() => !_bearbeiten || await DarfWechseln();

    private void FehlerZeigen(string text)
    {
        FehlerText.Text = text;
        FehlerBand.IsVisible = true;
    }

    private async void Kopie_Click(object? sender, RoutedEventArgs e)
    {
        // Only stored appraisals can be copied, and only after pending changes are saved or
        // discarded.
        if (_g.Id == 0 || !await DarfWechseln()) return;
        // The copy is taken from the stored version, so unsaved edits are not carried over; `_g`
        // is used only when loading returns null.
        var neu = _dienst.Kopie(_dienst.Laden(_g.Id) ?? _g);
        Anzeigen(neu);
        // `Anzeigen` clears the flag, so it is set again to make the unsaved copy count as a
        // change.
        _geaendert = true;
        await Meldung.Info("Die Stücke sind mit Fotos übernommen, Datum und Edelmetallkurse sind von heute. Prüfen Sie die Werte der Edelsteine und den Herstellungsaufwand und speichern Sie das neue Gutachten.", "BrataZa");
    }

    private async void Loeschen_Click(object? sender, RoutedEventArgs e)
    {
        if (_g.Id == 0) return;
        if (!await Meldung.Frage($"Das Gutachten {_g.Nummer} für {_g.Name} wirklich löschen? Fotos und Angaben gehen dabei verloren.", "Löschen", "Abbrechen", "BrataZa")) return;
        // After deletion a blank new appraisal is loaded and the page returns to the overview.
        _dienst.Loeschen(_g.Id);
        _geaendert = false;
        UebersichtLaden();
        Anzeigen(_dienst.Neu());
        Modus(false);
    }

    /// <summary>Speichern, PDF erstellen und den Pfad zurückgeben; bei einem Fehler wird er gemeldet.</summary>
    private async Task<string?> Pdf(bool fuerEmail = false)
    {
        // The PDF is built only after a successful save, so it reflects the stored state.
        if (!await Speichern()) return null;
        try { return App.Ausgabe.GutachtenPdf(_g, fuerEmail); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidOperationException) { FehlerZeigen("Das PDF konnte nicht erstellt werden: " + ex.Message); return null; }
    }

    /// <summary>
    /// No save and no error handling here; an unsaved appraisal gives null.
    /// </summary>
    public string? SelbsttestPdf() => _g.Id == 0 ? null : App.Ausgabe.GutachtenPdf(_g);

    private async void Vorschau_Click(object? sender, RoutedEventArgs e)
    {
        // Nothing is opened when saving or PDF creation failed.
        if (await Pdf(false) is { } pfad) BelegSeite.PdfOeffnen(pfad);
    }
}
