using System.Net.Http;
using System.Text.Json;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using BrataZa.Core.Dienste;
using BrataZa.Core.Lizenz;

namespace BrataZa.Mac;

/// <summary>Die Komplettsperre: Daten sichern oder erneut prüfen. true, wenn die Sperre aufgehoben ist.</summary>
public class SperrFensterMac : Window
{
    private readonly TextBlock _ergebnis = LizenzMac.Text("", margin: new Thickness(0, 12, 0, 0));
    /// <summary>
    /// Set only by a successful recheck. Closing the window any other way leaves it false.
    /// </summary>
    private bool _frei;

    public SperrFensterMac()
    {
        Title = "BrataZa";
        Width = 560;
        SizeToContent = SizeToContent.Height;
        CanResize = false;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;

        var rumpf = new StackPanel { Margin = new Thickness(28, 22) };
        rumpf.Children.Add(LizenzMac.Logo());
        rumpf.Children.Add(LizenzMac.Text(LizenzDienst.KomplettsperreText, margin: new Thickness(0, 16, 0, 0)));
        _ergebnis.IsVisible = false;
        rumpf.Children.Add(_ergebnis);

        var sichern = LizenzMac.Knopf("Meine Daten sichern");
        sichern.Click += async (_, _) => await Sichern();
        var pruefen = LizenzMac.Knopf("Erneut prüfen", true);
        pruefen.Click += async (_, _) => await Pruefen();
        rumpf.Children.Add(new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Right,
            Spacing = 10,
            Margin = new Thickness(0, 20, 0, 0),
            Children = { sichern, pruefen },
        });
        Content = rumpf;
    }

    /// <summary>Zeigt das Fenster; ohne sichtbaren Besitzer als eigenes Fenster.</summary>
    public static async Task<bool> Zeigen(Window? owner)
    {
        var fenster = new SperrFensterMac();
        if (owner is { IsVisible: true }) await fenster.ShowDialog(owner);
        else
        {
            var zu = new TaskCompletionSource();
            fenster.Closed += (_, _) => zu.TrySetResult();
            fenster.Show();
            await zu.Task;
        }
        return fenster._frei;
    }

    private void Ergebnis(string text, bool ok)
    {
        _ergebnis.Text = text;
        // When ok is true the brush resource "Text" is used, otherwise "Fehler".
        _ergebnis.Foreground = (IBrush?)this.FindResource(ok ? "Text" : "Fehler");
        _ergebnis.IsVisible = true;
    }

    private async Task Sichern()
    {
        var auswahl = await StorageProvider.OpenFolderPickerAsync(new FolderPickerOpenOptions
        {
            Title = "Ordner für die Sicherung Ihrer Daten wählen (z. B. USB-Stick)",
            AllowMultiple = false,
        });
        // A cancelled picker, or a folder with no local path, ends without a message.
        if (auswahl.Count == 0 || auswahl[0].TryGetLocalPath() is not { } ordner) return;
        // Backups into the data folder are refused. Both paths are made absolute and compared
        // ignoring case.
        if (Path.GetFullPath(ordner).StartsWith(Path.GetFullPath(App.Datenordner), StringComparison.OrdinalIgnoreCase))
        { Ergebnis("Dieser Ordner gehört zu den BrataZa-Daten selbst. Bitte wählen Sie einen anderen Ort.", false); return; }
        // The return value of Erstellen is shown after "Gesichert: ".
        try { Ergebnis("Gesichert: " + new SicherungDienst(App.Db, App.Datenordner).Erstellen(ordner), true); }
        catch (Exception ex) when (ex is InvalidOperationException or IOException or UnauthorizedAccessException)
        { Ergebnis("Die Sicherung hat nicht geklappt: " + ex.Message, false); }
    }

    private async Task Pruefen()
    {
        var dienst = new LizenzDienst(App.Db);
        try { await dienst.ServerAbgleichAsync(new BrataZaServer(), LizenzMac.Version, true); }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or JsonException or InvalidOperationException)
        { Ergebnis("Die Verbindung zum Server hat nicht geklappt. Bitte prüfen Sie die Internetverbindung.", false); return; }
        // Reached only after a successful sync. If the lock persists, the window stays open.
        if (dienst.Komplettsperre()) { Ergebnis("Die Installation ist weiterhin gesperrt.", false); return; }
        // Set before Close, so Zeigen, which is waiting on the close, returns true.
        _frei = true;
        Close();
    }
}
