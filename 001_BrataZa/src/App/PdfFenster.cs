/*
 * Shows a PDF as rendered page images in its own window, with print and "save as". Zeigen is the
 * only way in, because the constructor is private. Rendering starts once the window has loaded.
 * Preview, print and save failures all go to the same hint text and do not close the window.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Effects;
using BrataZa.Core.Modelle;

namespace BrataZa.App;

/// <summary>
/// Zeigt ein PDF als Bildschirmvorschau und bietet Drucken und Speichern unter an.
/// </summary>
public partial class PdfFenster : Window
{
    private readonly string _pfad;

    /// <summary>
    /// Title and heading are set from titel. Zeigen passes the file name without extension.
    /// </summary>
    private PdfFenster(string pfad, string titel)
    {
        InitializeComponent();
        _pfad = pfad;
        Title = titel;
        TitelText.Text = titel;
        Fensterplatz.Begleiten(this, "PdfFenster");
        Loaded += async (_, _) => await Laden();
    }

    /// <summary>Zeigt das PDF in einem eigenen Fenster.</summary>
    public static void Zeigen(string pfad, DependencyObject? von = null)
    {
        var fenster = new PdfFenster(pfad, Path.GetFileNameWithoutExtension(pfad));
        // An owner is set only when the calling element sits in an already loaded window.
        // Otherwise the preview opens as a free window.
        if (von is not null && Window.GetWindow(von) is { IsLoaded: true } eltern)
            fenster.Owner = eltern;
        fenster.Show();
        fenster.Activate();
    }

    private async Task Laden()
    {
        try
        {
            // Renders every page at 150, and each page then becomes a white card with a soft
            // shadow and 16 units of space below.
            var seiten = await PdfSeiten.Rendern(_pfad, 150);
            foreach (var seite in seiten)
                Seiten.Children.Add(new Border
                {
                    Background = Brushes.White,
                    Margin = new Thickness(0, 0, 0, 16),
                    Effect = new DropShadowEffect { BlurRadius = 8, ShadowDepth = 1, Opacity = 0.25 },
                    Child = new Image { Source = seite.Bild, Width = seite.Breite, Height = seite.Hoehe },
                });
        }
        catch (Exception ex)
        {
            // Any rendering error leaves the window open and tells the user where the file lies.
            Hinweis("Die Vorschau konnte nicht angezeigt werden (" + ex.Message + "). Die Datei liegt hier: " + _pfad);
        }
    }

    private void Hinweis(string text)
    {
        HinweisText.Text = text;
        HinweisText.Visibility = Visibility.Visible;
    }

    private async void Drucken_Click(object sender, RoutedEventArgs e)
    {
        // The button stays disabled while printing runs, which prevents starting a second print
        // job. The finally block re-enables it even after an error.
        DruckenKnopf.IsEnabled = false;
        try
        {
            await PdfSeiten.Drucken(_pfad, Title, true);
        }
        catch (Exception ex)
        {
            Hinweis("Drucken hat nicht geklappt: " + ex.Message);
        }
        finally
        {
            DruckenKnopf.IsEnabled = true;
        }
    }

    private void Speichern_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new Microsoft.Win32.SaveFileDialog { FileName = Path.GetFileName(_pfad), Filter = "PDF-Datei|*.pdf", DefaultExt = ".pdf" };
        if (dialog.ShowDialog(this) != true)
            return;
        try
        {
            // Copies the shown file to the chosen place and overwrites an existing file there.
            // Only IO and access errors are caught and shown.
            File.Copy(_pfad, dialog.FileName, overwrite: true);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            Hinweis("Die Datei konnte nicht gespeichert werden: " + ex.Message);
        }
    }

    private void Schliessen_Click(object sender, RoutedEventArgs e) => Close();
}
