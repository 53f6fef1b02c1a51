using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Layout;
using Avalonia.Media;

namespace BrataZa.Mac;

/// <summary>Meldungen und Rückfragen an den Benutzer – ein kleines Fenster über dem aktiven Fenster.</summary>
public static class Meldung
{
    /// <summary>Das Hauptfenster; Rückfall, wenn eine Seite an keinem Fenster hängt.</summary>
    public static Window? Hauptfenster { get; set; }

    /// <summary>
    /// The result of the single OK button is discarded.
    /// </summary>
    public static Task Info(string text, string titel = "BrataZa") => Zeigen(text, titel, ("OK", true));

    /// <summary>Nur der Ja-Knopf gibt true; Nein und Schließen des Fensters geben false.</summary>
    public static async Task<bool> Frage(string text, string ja, string nein = "Abbrechen", string ueberschrift = "BrataZa")
        => await Zeigen(text, ueberschrift, (nein, false), (ja, true)) == true;

    /// <summary>null = Abbrechen, true = Speichern, false = Verwerfen.</summary>
    public static Task<bool?> SpeichernFrage() => Zeigen("Sie haben Änderungen noch nicht gespeichert. Jetzt speichern?",
        "BrataZa", ("Abbrechen", null), ("Nicht speichern", false), ("Speichern", true));

    /// <summary>Der erste Knopf gilt für Escape, der letzte für Enter.</summary>
    private static async Task<bool?> Zeigen(string text, string titel, params (string Text, bool? Wert)[] knoepfe)
    {
        // Stays null if the window is closed without a button. Frage turns that into false, and
        // SpeichernFrage into Abbrechen.
        bool? antwort = null;
        var fenster = new Window
        {
            Title = titel,
            Width = 460,
            SizeToContent = SizeToContent.Height,
            CanResize = false,
            ShowInTaskbar = false,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
        };
        var leiste = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Right,
            Spacing = 10,
            Margin = new Thickness(0, 18, 0, 0),
        };
        for (int i = 0; i < knoepfe.Length; i++)
        {
            var (beschriftung, wert) = knoepfe[i];
            // With a single button, as in Info, that button answers both Escape and Enter.
            var knopf = new Button { Content = beschriftung, IsCancel = i == 0, IsDefault = i == knoepfe.Length - 1 };
            knopf.Click += (_, _) => { antwort = wert; fenster.Close(); };
            leiste.Children.Add(knopf);
        }
        fenster.Content = new StackPanel
        {
            Margin = new Thickness(24, 20),
            Children = { new TextBlock { Text = text, TextWrapping = TextWrapping.Wrap }, leiste },
        };

        // The owner is the first window that is both active and visible, otherwise the main window
        // if it is visible, otherwise none.
        var besitzer = (Application.Current?.ApplicationLifetime as IClassicDesktopStyleApplicationLifetime)?.Windows
            .FirstOrDefault(w => w.IsActive && w.IsVisible) ?? (Hauptfenster is { IsVisible: true } h ? h : null);
        if (besitzer != null) await fenster.ShowDialog(besitzer);
        else
        {
            // Ohne sichtbares Fenster (z. B. vor dem Hauptfenster) steht die Meldung für sich.
            var zu = new TaskCompletionSource();
            // TrySetResult lets a repeated Closed event pass without throwing.
            fenster.Closed += (_, _) => zu.TrySetResult();
            fenster.Show();
            await zu.Task;
        }
        return antwort;
    }
}
