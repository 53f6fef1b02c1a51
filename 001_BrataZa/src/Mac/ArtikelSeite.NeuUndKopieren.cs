/*
 * Handlers for creating a blank article and copying a saved one. Both ask DarfVerlassen first and
 * stop if it returns false. They then clear the list selection with _auswahlWirdGesetzt raised and
 * show the new article through Anzeigen. A copy's photos are added to App.Db as new entities, but
 * nothing is saved here.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform.Storage;
using BrataZa.Core;
using BrataZa.Core.Daten;
using BrataZa.Core.Dienste;
using BrataZa.Core.Modelle;
using Microsoft.EntityFrameworkCore;
using System.Linq;
using System.Text.Json;

namespace BrataZa.Mac;

/// <summary>
/// Artikel-Stammdaten am Mac - mit den Fotos dazu.
/// </summary>
public partial class ArtikelSeite : UserControl
{
    private async void OnNeu(object? s, RoutedEventArgs e)
    {
        if (!await DarfVerlassen()) return;
        // The flag is raised only while the selection is cleared, so code watching it can tell
        // this change apart from a pick by the user.
        _auswahlWirdGesetzt = true;
        Liste.SelectedItem = null;
        _auswahlWirdGesetzt = false;
        Anzeigen(_dienst.NeuerArtikel());
        BezeichnungFeld.Focus();
    }

    private async void OnKopieren(object? s, RoutedEventArgs e)
    {
        var original = _artikel;
        // Nur ein gespeicherter Artikel lässt sich kopieren.
        if (original.Id == 0 || !await DarfVerlassen()) return;

        var kopie = StammdatenDienst.Kopie(original);
        // Die Fotos kommen mit - in der Reihenfolge des Originals.
        foreach (var foto in ArtikelFotoHilfe.Sortieren(
                     App.Db.ArtikelFotos.AsNoTracking().Where(f => f.ArtikelId == original.Id)))
        {
            // Each new photo is linked to the copy through the navigation property and takes over
            // the image data, sort value and catalog flag.
            App.Db.ArtikelFotos.Add(new ArtikelFoto
            {
                Artikel = kopie,
                Daten = foto.Daten,
                Sortierung = foto.Sortierung,
                ImKatalog = foto.ImKatalog,
            });
        }

        _auswahlWirdGesetzt = true;
        Liste.SelectedItem = null;
        _auswahlWirdGesetzt = false;
        Anzeigen(kopie);
        // The title names the source, for example "Kopie von " followed by the original's
        // Artikelnummer.
        MaskeTitel.Text = "Kopie von " + original.Artikelnummer;
        BezeichnungFeld.Focus();
        // Selecting all the text lets the user overwrite the copied description at once.
        BezeichnungFeld.SelectAll();
    }
}
