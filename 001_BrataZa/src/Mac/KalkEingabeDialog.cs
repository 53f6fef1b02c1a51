/*
 * Shows a modal single-line text prompt and returns the trimmed entry, or null when it is closed
 * without one. Fragen builds the window, awaits ShowDialog on the owner, then reads _ergebnis.
 * Only the OK handler sets _ergebnis, just before it closes the window. OK ignores blank input and
 * keeps the dialog open. Abbrechen, Escape through IsCancel, or closing the window leave _ergebnis
 * null.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;

namespace BrataZa.Mac;

public class KalkEingabeDialog : Window
{
    private readonly TextBox _feld;
    /// <summary>
    /// Stays null unless OK accepted non-blank text, and Fragen returns it only after the window
    /// has closed.
    /// </summary>
    private string? _ergebnis;

    private KalkEingabeDialog(string titel, string frage, string vorgabe)
    {
        Title = titel;
        Width = 460;
        SizeToContent = SizeToContent.Height;
        CanResize = false;
        ShowInTaskbar = false;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        Background = (IBrush?)Application.Current!.FindResource("Karte");

        _feld = new TextBox { Text = vorgabe };

        var ok = new Button
        {
            Content = "OK", IsDefault = true, MinWidth = 90,
            HorizontalContentAlignment = HorizontalAlignment.Center
        };
        ok.Classes.Add("Messing");
        ToolTip.SetTip(ok, "Übernimmt Ihre Eingabe.");
        ok.Click += (_, _) =>
        {
            // Trims both ends, so "  Dach " becomes "Dach". Null or whitespace-only text ends up
            // as "", and the click then does nothing.
            var wert = (_feld.Text ?? "").Trim();
            if (wert == "") return;
            _ergebnis = wert;
            Close();
        };
        var abbruch = new Button
        {
            Content = "Abbrechen", IsCancel = true, MinWidth = 90,
            HorizontalContentAlignment = HorizontalAlignment.Center
        };
        ToolTip.SetTip(abbruch, "Schließt das Fenster ohne Änderung.");
        abbruch.Click += (_, _) => Close();

        Content = new StackPanel
        {
            Margin = new Thickness(22, 18),
            Spacing = 8,
            Children =
            {
                new TextBlock
                {
                    Text = titel, FontSize = 17, FontWeight = FontWeight.SemiBold,
                    FontFamily = (FontFamily?)Application.Current.FindResource("Ueberschrift")
                },
                new TextBlock
                {
                    Text = frage, TextWrapping = TextWrapping.Wrap, FontSize = 12,
                    Foreground = (IBrush?)Application.Current.FindResource("TextLeise")
                },
                _feld,
                new StackPanel
                {
                    Orientation = Orientation.Horizontal, Spacing = 10,
                    HorizontalAlignment = HorizontalAlignment.Right,
                    Margin = new Thickness(0, 6, 0, 0),
                    Children = { abbruch, ok }
                }
            }
        };
        // Focusing and selecting the preset text on opening lets the first keystroke replace it.
        Opened += (_, _) => { _feld.Focus(); _feld.SelectAll(); };
    }

    /// <summary>Fragt einen einzelnen Text ab; null bei Abbruch.</summary>
    public static async Task<string?> Fragen(Window? owner, string titel, string frage, string vorgabe = "")
    {
        var d = new KalkEingabeDialog(titel, frage, vorgabe);
        // Awaits until the window closes, so _ergebnis is read only after OK or cancel has
        // finished.
        await d.ShowDialog(owner!);
        return d._ergebnis;
    }
}
