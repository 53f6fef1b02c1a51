/*
 * Shows the current article's sales figures for a selectable period and manages the article's
 * photos on the article page. Photos come from the database plus photos that are added in the
 * Entity Framework change tracker but not yet saved, so every photo action first rebuilds the list
 * through FotoListe and then redraws the page with FotoZeigen. New photos arrive from a file
 * picker, drag and drop, the clipboard or the phone dialog. Each of these paths ends in
 * FotoSetzen, which enforces the limit of six photos. Nothing is written to the database here:
 * additions, removals and flag changes stay pending in App.Db until the page is saved.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Input.Platform;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.VisualTree;
using Microsoft.EntityFrameworkCore;
using BrataZa.Core.Dienste;
using BrataZa.Core.Modelle;

namespace BrataZa.Mac;

public partial class ArtikelSeite : UserControl
{
    /// <summary>In der Seite wird gezeigt, welche Menge in welchem
    /// Zeitraum verkauft wurde, mit einem Vergleich zu früher.</summary>
    private void VerkaufZeigen()
    {
        // An article that is still being created has Id 0, so there are no invoices yet to
        // evaluate.
        if (_artikel.Id == 0)
        {
            VerkaufKarte.IsVisible = false; // beim Neuanlegen gibt es noch nichts
            return;
        }
        VerkaufKarte.IsVisible = true;

        // Merkt sich die Seite die Wahl des Zeitraums, springt sie beim
        // Hin- und Herblättern nicht immer wieder auf den ersten
        if (VerkaufZeitraum.SelectedIndex != _verkaufZeitraum)
        {
            // Setting SelectedIndex raises VerkaufZeitraum_Changed, which stores the index and
            // calls this method again, so returning here avoids evaluating twice.
            VerkaufZeitraum.SelectedIndex = _verkaufZeitraum;
            return; // die Auswahl meldet sich und wertet neu aus
        }

        var heute = DateOnly.FromDateTime(DateTime.Today);
        var monatsanfang = new DateOnly(heute.Year, heute.Month, 1);
        // The combo item's Tag chooses the period and its comparison period. For "vorjahr" in year
        // Y, Y-1 is compared with Y-2. The default case compares January 1 to today with the same
        // span a year earlier. "alle" has an empty comparison text, so no comparison query is run.
        var (von, bis, vonVergleich, bisVergleich, vergleich) = ((VerkaufZeitraum.SelectedItem as ComboBoxItem)?.Tag as string) switch
        {
            "monat" => (monatsanfang, heute, monatsanfang.AddYears(-1), heute.AddYears(-1), "im selben Zeitraum letztes Jahr"),
            "vorjahr" => (new DateOnly(heute.Year - 1, 1, 1), new DateOnly(heute.Year - 1, 12, 31), new DateOnly(heute.Year - 2, 1, 1), new DateOnly(heute.Year - 2, 12, 31), $"im Jahr {heute.Year - 2}"),
            "alle" => (DateOnly.MinValue, DateOnly.MaxValue, DateOnly.MinValue, DateOnly.MinValue, ""),
            _ => (new DateOnly(heute.Year, 1, 1), heute, new DateOnly(heute.Year - 1, 1, 1), heute.AddYears(-1), "im selben Zeitraum letztes Jahr"),
        };

        var auswertung = new AuswertungDienst(App.Db);
        var verkauft = auswertung.ArtikelVerkauf(_artikel.Id, von, bis);
        var einheit = _artikel.Einheit;
        VerkaufMenge.Text = verkauft.Menge.ToString("#,##0.##", De) + " " + einheit;
        VerkaufUmsatz.Text = verkauft.Netto.ToString("N2", De) + " €";
        VerkaufRechnungen.Text = verkauft.Anzahl.ToString(De);

        VerkaufVergleich.Text = "";
        // An empty comparison text, which only the "alle" case produces, leaves the comparison
        // line blank.
        if (vergleich != "")
        {
            var frueher = auswertung.ArtikelVerkauf(_artikel.Id, vonVergleich, bisVergleich);
            VerkaufVergleich.Text = $"Zum Vergleich {vergleich}: {frueher.Menge.ToString("#,##0.##", De)} {einheit}, {frueher.Netto.ToString("N2", De)} €";
        }
    }

    /// <summary>Die Wahl des Zeitraums bekommt sich gemerkt.</summary>
    private void VerkaufZeitraum_Changed(object? sender, SelectionChangedEventArgs e)
    {
        // A negative index occurs while the list has no selection, and the IsInitialized check
        // ignores events raised while the page is still being built.
        if (VerkaufZeitraum.SelectedIndex < 0 || !IsInitialized) return;
        _verkaufZeitraum = VerkaufZeitraum.SelectedIndex;
        VerkaufZeigen();
    }

    // Bis zu sechs Fotos, das erste ist das Hauptbild. Neue Fotos werden
    // erst mit „Speichern“ übernommen, bis dahin sind sie nur vorgemerkt.
    private List<ArtikelFoto> FotoListe()
    {
        // Querying the database returns only saved rows, so photos added but not yet saved have to
        // be taken from the change tracker.
        var gespeichert = _artikel.Id != 0
            ? App.Db.ArtikelFotos.Where(f => f.ArtikelId == _artikel.Id).ToList()
            : new List<ArtikelFoto>();
        // A new photo belongs to this article if its navigation points to this exact instance,
        // which covers an unsaved article, or if its ArtikelId matches a saved article.
        var neu = App.Db.ChangeTracker.Entries<ArtikelFoto>()
            .Where(e => e.State == EntityState.Added
                && (e.Entity.Artikel == _artikel || (_artikel.Id != 0 && e.Entity.ArtikelId == _artikel.Id)))
            .Select(e => e.Entity);
        // Distinct drops an instance that shows up in both sources. The Deleted filter hides rows
        // that the database still returns but that were removed pending save.
        return ArtikelFotoHilfe.Sortieren(gespeichert.Concat(neu).Distinct()
            .Where(f => App.Db.Entry(f).State != EntityState.Deleted));
    }

    /// <summary>Ob an den Fotos etwas geändert und noch nicht gespeichert ist.</summary>
    private bool FotoGeaendert() =>
        App.Db.ChangeTracker.Entries<ArtikelFoto>().Any(e => (e.Entity.Artikel == _artikel
                || (_artikel.Id != 0 && e.Entity.ArtikelId == _artikel.Id))
            && e.State is EntityState.Added or EntityState.Modified or EntityState.Deleted);
    /// <summary>
    /// Redraws the photo area from FotoListe and keeps _fotoIndex inside the list.
    /// </summary>
    private void FotoZeigen()
    {
        // When a different article is shown, selection starts again at its first photo.
        if (_fotoArtikel != _artikel)
        {
            _fotoArtikel = _artikel;
            _fotoIndex = 0;
        }
        var fotos = FotoListe();
        // With three photos, an index of 5 becomes 2. With no photos, Max(0, -1) gives 0 and the
        // page shows its empty state.
        _fotoIndex = Math.Clamp(_fotoIndex, 0, Math.Max(0, fotos.Count - 1));
        var fuesse = fotos.Count > 0 ? fotos[_fotoIndex] : null;

        FotoBild.Source = BelegeingangBilder.Anzeigen(fuesse?.Daten);
        FotoLeer.IsVisible = fuesse == null;
        FotoEntfernenKnopf.IsEnabled = fuesse != null;
        FotoUeberschrift.Text = fotos.Count <= 1 ? "Fotos" : $"Fotos ({fotos.Count})";

        // Leiste: alle Fotos, das angezeigte mit farbigem Rahmen
        FotoLeiste.Children.Clear();
        FotoLeiste.IsVisible = fotos.Count > 1;
        for (int i = 0; i < fotos.Count && fotos.Count > 1; i++)
        {
            // The copy nr is captured so that each thumbnail's click handler selects its own
            // position rather than the final loop value.
            var nr = i;
            var b = new Border
            {
                Width = 52, Height = 52, Margin = new Thickness(0, 0, 6, 6),
                CornerRadius = new CornerRadius(3),
                BorderThickness = new Thickness(2),
                Cursor = new Cursor(StandardCursorType.Hand),
                Background = (IBrush)Application.Current!.FindResource("Flaeche")!,
                BorderBrush = (IBrush)Application.Current!.FindResource(i == _fotoIndex
                    ? "MessingAufHell" : "Linie")!,
                Child = new Image { Source = BelegeingangBilder.Anzeigen(fotos[i].Daten), Margin = new Thickness(2), Stretch = Avalonia.Media.Stretch.Uniform },
            };
            ToolTip.SetTip(b, i == 0 ? "Hauptbild" : fotos[i].ImKatalog ? $"Foto {i + 1}, wird auch im Katalog gedruckt" : $"Foto {i + 1}");
            b.PointerReleased += (_, _) => { _fotoIndex = nr; FotoZeigen(); };
            FotoLeiste.Children.Add(b);
        }

        // Hauptbild/KatBild/Entfernen nur, wenn es überhaupt mehrere gibt
        FotoOptionen.IsVisible = fotos.Count > 1;
        var erstes = _fotoIndex == 0;
        FotoInfo.Text = erstes ? "Hauptbild: wird in Angeboten, Rechnungen, Auswahl und Katalog gedruckt." : $"Foto {_fotoIndex + 1} von {fotos.Count}";
        HauptbildKnopf.IsVisible = !erstes;
        KatalogHaken.IsVisible = !erstes;   // das Hauptbild wird ohnehin immer gedruckt
        // _fotoWirdGezeigt marks the following IsChecked change as programmatic, so
        // KatalogHaken_Changed ignores it instead of writing the flag back and redrawing.
        _fotoWirdGezeigt = true;
        KatalogHaken.IsChecked = fuesse?.ImKatalog ?? false;
        _fotoWirdGezeigt = false;
    }
    private void Hauptbild_Click(object? sender, RoutedEventArgs e)
    {
        var liste = FotoListe();
        // The first photo is already the main image, and an out-of-range index leaves nothing to
        // promote.
        if (_fotoIndex <= 0 || _fotoIndex >= liste.Count) return;
        ArtikelFotoHilfe.AlsHauptbild(liste, liste[_fotoIndex]);
        // Index 0 is selected afterwards, assuming AlsHauptbild moves the chosen photo to the
        // front.
        _fotoIndex = 0;
        FotoZeigen();
    }
    private void KatalogHaken_Changed(object? sender, RoutedEventArgs e)
    {
        // Ignores the check change that FotoZeigen itself triggers and any change made before
        // initialization.
        if (_fotoWirdGezeigt || !IsInitialized) return;
        var liste = FotoListe();
        if (_fotoIndex >= liste.Count) return;
        liste[_fotoIndex].ImKatalog = KatalogHaken.IsChecked == true;
        FotoZeigen();
    }
    private const int MaxFotos = 6;

    /// <summary>Liest ein Foto im Hintergrund ein und hängt es an; ein unlesbares Bild wird gemeldet.</summary>
    private async Task<bool> FotoAus(Func<byte[]> lesen)
    {
        // Task.Run keeps decoding off the UI thread. Exceptions thrown by lesen resurface at the
        // await, and only the three listed types are reported to the user; any others propagate.
        try { return FotoSetzen(await Task.Run(lesen)); }
        catch (Exception ex) when (ex is NotSupportedException or InvalidOperationException or IOException)
        {
            await Meldung.Info("Das Bild ließ sich nicht lesen: " + ex.Message, "BrataZa");
            return false;
        }
    }

    /// <summary>Hängt ein neues Foto hinten an die Liste an und zeigt es.</summary>
    private bool FotoSetzen(byte[] daten)
    {
        // FotoListe counts pending additions too, so the limit of six covers both saved and
        // unsaved photos.
        var liste = FotoListe();
        if (liste.Count >= MaxFotos)
        {
            _ = Meldung.Info($"Ein Artikel kann höchstens {MaxFotos} Fotos haben. Entfernen Sie zuerst ein Foto.", "BrataZa");
            return false;
        }
        ArtikelFotoHilfe.Nummerieren(liste);
        // Sortierung is set to the old count, which places the new photo last. Linking it through
        // the Artikel navigation also works for an unsaved article.
        App.Db.ArtikelFotos.Add(new ArtikelFoto { Artikel = _artikel, Daten = daten, Sortierung = liste.Count });
        _fotoArtikel = _artikel;
        // After the add, FotoListe contains one more entry, so the old count is exactly the index
        // of the new photo.
        _fotoIndex = liste.Count;
        FotoZeigen();
        return true;
    }

    private async void FotoVomHandy_Click(object? sender, RoutedEventArgs e)
    {
        // The callback returns false on conversion failure without a message, and the dialog
        // receives that result.
        var wahl = new BelegHandyFotoFenster(T(BezeichnungFeld) != "" ? T(BezeichnungFeld) : "Artikel",
            klein => { try { return FotoSetzen(ArtikelFotoMac.Quadrat(klein)); } catch (Exception ex) when (ex is NotSupportedException or InvalidOperationException) { return false; } },
            "beim Artikel eingesetzt (mit „Speichern“ übernehmen)", null);
        await wahl.ShowDialog(Fenster);
    }

    private async void FotoWaehlen_Click(object? sender, RoutedEventArgs e)
    {
        var bilder = await Fenster.StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = "Fotos für den Artikel wählen",
            AllowMultiple = true,
            FileTypeFilter = new[] { new FilePickerFileType("Bilder") { Patterns = BelegeingangBilder.Endungen.Select(x => "*" + x).ToList() } },
        });
        foreach (var bild in bilder)
        {
            // Calling FotoSetzen at the limit adds nothing and only shows the limit message. After
            // that, the remaining chosen files are skipped.
            if (FotoListe().Count >= MaxFotos) { FotoSetzen(Array.Empty<byte>()); break; } // zeigt die Meldung
            // Files without a local path are skipped silently.
            if (bild.TryGetLocalPath() is { } pfad)
                await FotoAus(() => ArtikelFotoMac.AusDatei(pfad));
        }
    }
    private void FotoEntfernen_Click(object? sender, RoutedEventArgs e)
    {
        var liste = FotoListe();
        if (_fotoIndex >= liste.Count) return;
        var fuss = liste[_fotoIndex];
        var eintrag = App.Db.Entry(fuss);
        // A photo that was never saved is detached, so it will never be inserted. A saved photo is
        // marked Deleted and removed on the next save.
        if (eintrag.State == EntityState.Added) eintrag.State = EntityState.Detached;
        else App.Db.ArtikelFotos.Remove(fuss);
        liste.RemoveAt(_fotoIndex);
        ArtikelFotoHilfe.Nummerieren(liste); // die Sortierung wieder lückenlos nummerieren
        // Removing the last of three photos at index 2 moves the selection to index 1. An empty
        // list gives -1, which FotoZeigen clamps back to 0.
        if (_fotoIndex >= liste.Count) _fotoIndex = liste.Count - 1;
        FotoZeigen();
    }

    // Fotos per Drag & Drop oder Einfügen
    private void Foto_DragOver(object? sender, DragEventArgs e)
    {
        // Only file drags are accepted. The actual image check happens in Foto_Drop.
        e.DragEffects = e.DataTransfer.Contains(DataFormat.File) ? DragDropEffects.Copy : DragDropEffects.None;
        e.Handled = true;
    }
    private async void Foto_Drop(object? sender, DragEventArgs e)
    {
        e.Handled = true;
        // Takes the first dropped item that has a local path, exists and passes IstBild. All other
        // dropped items are ignored.
        var pfad = (e.DataTransfer.TryGetFiles() ?? Array.Empty<IStorageItem>())
            .Select(f => f.TryGetLocalPath()).FirstOrDefault(p => p != null && System.IO.File.Exists(p) && BelegeingangBilder.IstBild(p));
        if (pfad != null) await FotoAus(() => ArtikelFotoMac.AusDatei(pfad));
        else await Meldung.Info("Bitte ein Bild hierher ziehen (JPG, PNG, HEIC …).", "BrataZa");
    }
    /// <summary>
    /// Pasting by button always reports an empty clipboard. The keyboard shortcut passes false and
    /// stays silent.
    /// </summary>
    private async void FotoEinfuegen_Click(object? sender, RoutedEventArgs e) => await FotoAusZwischenablage(meldenWennLeer: true);

    /// <summary>Liest ein kopiertes Bild aus der Zwischenablage: zuerst eine
    /// kopierte Bilddatei, sonst ein kopiertes Bild.</summary>
    private async Task<bool> FotoAusZwischenablage(bool meldenWennLeer)
    {
        if (TopLevel.GetTopLevel(this)?.Clipboard is { } ablage)
        {
            try
            {
                var dateien = await ablage.TryGetFilesAsync();
                // A copied image file takes precedence over bitmap data, because Finder-style
                // copies can offer both.
                if (dateien?.Select(f => f.TryGetLocalPath()).FirstOrDefault(p => p != null && BelegeingangBilder.IstBild(p)) is { } pfad)
                {
                    await FotoAus(() => ArtikelFotoMac.AusDatei(pfad));
                    return true;
                }
                // Bitmap data is encoded into a byte array first, so AusDaten can process it off
                // the UI thread.
                if (await ablage.TryGetBitmapAsync() is { } bild)
                {
                    using var ms = new MemoryStream();
                    bild.Save(ms);
                    var daten = ms.ToArray();
                    await FotoAus(() => ArtikelFotoMac.AusDaten(daten));
                    return true;
                }
            }
            catch (Exception ex) when (ex is NotSupportedException or InvalidOperationException or ArgumentException or System.IO.IOException) { }
        }
        if (meldenWennLeer) await Meldung.Info("In der Zwischenablage ist kein Bild. Kopieren Sie zuerst ein Bild, z. B. im Browser mit Rechtsklick → „Bild kopieren“.", "BrataZa");
        return false;
    }

    // ⌘V: Bild aus der Zwischenablage einfügen.
    // Nicht, wenn gerade in einem Textfeld getippt wird.
    private async void Seite_KeyDown(object? sender, KeyEventArgs e)
    {
        // Only V with exactly Command or exactly Control counts, so combinations that add Shift or
        // other modifiers are ignored.
        if (e.Key != Key.V || (e.KeyModifiers != KeyModifiers.Meta && e.KeyModifiers != KeyModifiers.Control)) return;
        // Inside a text field the shortcut is left alone, so ordinary text pasting keeps working.
        if (e.Source is TextBox || (e.Source as Visual)?.FindAncestorOfType<TextBox>() is not null) return;
        e.Handled = true;
        await FotoAusZwischenablage(meldenWennLeer: false);
    }
}
