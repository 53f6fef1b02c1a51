/*
 * Shows messages and questions as WPF message boxes, unless Automatisch is set, in which case that
 * delegate receives the text and no window opens.
 */
using System.Windows;

namespace BrataZa.App;

/// <summary>
/// Meldungen und Rückfragen an den Benutzer.
/// </summary>
public static class Meldung
{
    /// <summary>
    /// Antwortet statt der Meldungsfenster, wenn gesetzt.
    /// </summary>
    public static Func<string, bool>? Automatisch { get; set; }

    public static void Info(string text)
    {
        // The delegate's bool result is ignored for plain messages.
        if (Automatisch is not null) { Automatisch(text); return; }
        MessageBox.Show(text, "BrataZa", MessageBoxButton.OK, MessageBoxImage.Information);
    }

    public static void Fehler(string text)
    {
        if (Automatisch is not null) { Automatisch(text); return; }
        // Errors use the warning icon, not the error icon.
        MessageBox.Show(text, "BrataZa", MessageBoxButton.OK, MessageBoxImage.Warning);
    }

    /// <summary>
    /// When Automatisch is set, its return value is the answer; otherwise only Yes gives true.
    /// </summary>
    public static bool Frage(string text) => Automatisch?.Invoke(text)
        ?? MessageBox.Show(text, "BrataZa", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes;

    /// <summary>null = Abbrechen, true = Speichern, false = Verwerfen.</summary>
    public static bool? SpeichernFrage()
    {
        // With Automatisch set, the delegate is not called and the answer is always false, meaning
        // discard.
        if (Automatisch is not null) return false;
        return MessageBox.Show("Sie haben Änderungen noch nicht gespeichert. Jetzt speichern?",
            "BrataZa", MessageBoxButton.YesNoCancel, MessageBoxImage.Question) switch
        {
            MessageBoxResult.Yes => true,
            MessageBoxResult.No => false,
            _ => null,
        };
    }
}
