/*
 * A borderless, always-on-top notice window whose title and body text are set through Zeigen,
 * which can be called again to replace the text of a window that is already on screen.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace BrataZa.App;

/// <summary>
/// Ein rahmenloser Hinweis über dem Programm, etwa wenn eine Sicherung länger zurückliegt. Dunkler Grund,
/// Titel in gedecktem Goldton, ohne Klangbegleitung. Steht mittig über dem Hauptfenster, sonst mittig auf
/// dem Bildschirm.
/// </summary>
public sealed class SicherungHinweis : Window
{
    private readonly TextBlock _titel, _text;

    public SicherungHinweis(Window owner)
    {
        Owner = owner;
        WindowStyle = WindowStyle.None;
        ResizeMode = ResizeMode.NoResize;
        SizeToContent = SizeToContent.WidthAndHeight;
        WindowStartupLocation = owner != null ? WindowStartupLocation.CenterOwner : WindowStartupLocation.CenterScreen;
        ShowInTaskbar = false;
        Topmost = true;
        Background = (Brush)Application.Current.FindResource("Graphit");
        FontFamily = (FontFamily)Application.Current.FindResource("SchriftText");

        _titel = new TextBlock { FontSize = 17, FontWeight = FontWeights.SemiBold,
            Foreground = (Brush)Application.Current.FindResource("MessingAufDunkel") };
        // The body wraps at 420 pixels, so with SizeToContent a long text makes the window taller
        // rather than wider.
        _text = new TextBlock { FontSize = 13, Margin = new Thickness(0, 8, 0, 0), Foreground = Brushes.White,
            TextWrapping = TextWrapping.Wrap, MaxWidth = 420 };

        var inhalt = new StackPanel { Margin = new Thickness(28, 22, 28, 22), MinWidth = 340 };
        inhalt.Children.Add(_titel);
        inhalt.Children.Add(_text);
        Content = inhalt;
    }

    public void Zeigen(string titel, string text)
    {
        _titel.Text = titel;
        _text.Text = text;
        if (!IsVisible) Show();
        // Waiting on an empty call at Render priority first runs the work already queued at that
        // priority or higher, so the new text is laid out and drawn before control returns to a
        // caller that may then block the UI thread.
        Dispatcher.Invoke(() => { }, System.Windows.Threading.DispatcherPriority.Render);
    }
}
