/*
 * Exports the current document as XRechnung XML: the bytes are built before the save dialog opens,
 * so missing data is reported first; then the chosen file is written and the user sees a
 * confirmation or an error.
 */
using System;
using System.IO;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;
using Avalonia.Styling;
using BrataZa.Core.Dienste;
using BrataZa.Core.Modelle;

namespace BrataZa.Mac;

public partial class BelegSeite : UserControl
{
    private async void XRechnung_Click(object? sender, RoutedEventArgs e)
    {
        byte[] daten;
        try
        {
            daten = App.Ausgabe.XRechnung(_beleg);
        }
        catch (InvalidOperationException fehler)
        {
            // The message lists missing items one per line, so splitting on newlines shows each on
            // its own line under the heading.
            FehlerZeigen(["Für die XRechnung fehlt noch etwas:", .. fehler.Message.Split('\n')]);
            return;
        }

        var datei = await Fenster.StorageProvider.SaveFilePickerAsync(new FilePickerSaveOptions
        {
            Title = "XRechnung speichern",
            SuggestedFileName = $"XRechnung {_beleg.Nummer}.xml",
            DefaultExtension = "xml",
            FileTypeChoices = [new FilePickerFileType("XRechnung") { Patterns = ["*.xml"] }]
        });
        // A cancelled dialog returns null, and nothing is written.
        if (datei is null) return;

        try
        {
            await using (var strom = await datei.OpenWriteAsync())
            {
                // Truncates an existing file so that a shorter export leaves none of its old bytes
                // behind.
                strom.SetLength(0);
                await strom.WriteAsync(daten);
            }

            await Meldung.Info("Die XRechnung wurde gespeichert. Laden Sie sie im Rechnungsportal der Behörde hoch oder senden Sie sie an die angegebene E-Mail-Adresse.");
        }
        catch (Exception fehler) when (fehler is IOException or UnauthorizedAccessException)
        {
            FehlerZeigen([$"Die Datei konnte nicht gespeichert werden: {fehler.Message}"]);
        }
    }
}
