/*
 * Shows a modal window that asks for one line of text and prefills a default, which is selected
 * once the window has loaded so that typing replaces it. Fragen creates the dialog and returns the
 * trimmed text only after OK; otherwise it returns null.
 */
using System.Windows;

namespace BrataZa.App;

/// <summary>
/// Einfacher Dialog zur Eingabe eines Textes mit Vorgabewert.
/// </summary>
public partial class EingabeDialog : Window
{
    public string Eingabe => EingabeFeld.Text.Trim();

    public EingabeDialog(string titel, string frage, string vorgabe = "")
    {
        InitializeComponent();
        Fensterplatz.Begleiten(this, "Eingabe");
        Title = titel;
        TitelText.Text = titel;
        FrageText.Text = frage;
        EingabeFeld.Text = vorgabe;
        Loaded += (_, _) =>
        {
            EingabeFeld.Focus();
            EingabeFeld.SelectAll();
        };
    }

    private void Ok_Click(object sender, RoutedEventArgs e)
    {
        // If the input is empty or only whitespace, DialogResult stays unset, so OK does nothing
        // and the window stays open.
        if (Eingabe != "") DialogResult = true;
    }

    /// <returns>Eingabetext oder null bei Abbruch.</returns>
    public static string? Fragen(DependencyObject quelle, string titel, string frage, string vorgabe = "")
    {
        var dialog = new EingabeDialog(titel, frage, vorgabe) { Owner = Window.GetWindow(quelle) };
        return dialog.ShowDialog() == true ? dialog.Eingabe : null;
    }
}
