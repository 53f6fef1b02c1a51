/*
 * Input form for the registration contact details, prefilled in the constructor from the stored
 * company record and settings. Fuellen later copies the trimmed field texts into a given
 * Anmeldung.
 */
using System.Windows.Controls;
using BrataZa.Core.Lizenz;
using BrataZa.Core.Modelle;

namespace BrataZa.App;

/// <summary>
/// Kontaktangaben für die Anmeldung; vorbelegt aus den Daten der eigenen Firma.
/// </summary>
public partial class KontaktMaske : UserControl
{
    /// <summary>
    /// Fixed list of 14 trades shown in the Branche choice.
    /// </summary>
    private static readonly string[] Branchen =
    {
        "Goldschmied", "Juwelier", "Uhrmacher", "Elektro", "Sanitär und Heizung", "Maler und Lackierer",
        "Tischler / Schreiner", "Dachdecker", "Metallbau", "Kfz", "Friseur", "Garten- und Landschaftsbau",
        "Bau", "Sonstiges Handwerk",
    };

    public KontaktMaske()
    {
        InitializeComponent();
        Branche.ItemsSource = Branchen;

        var f = App.Db.HoleFirma();
        // Splits the owner name at the first space into at most two parts, e.g. "A B C" becomes
        // "A" and "B C".
        var name = f.Inhaber.Trim().Split(' ', 2, StringSplitOptions.RemoveEmptyEntries);
        Firma.Text = f.Name;
        Vorname.Text = name.Length > 1 ? name[0] : "";
        // A single word goes entirely into the last name; an empty owner leaves both fields empty.
        Nachname.Text = name.Length > 1 ? name[1] : name.FirstOrDefault() ?? "";
        Strasse.Text = f.Strasse; Plz.Text = f.Plz; Ort.Text = f.Ort;
        Telefon.Text = f.Telefon; Email.Text = f.Email;
        // Presets the trade only when the Goldschmiede setting is on.
        Branche.Text = App.Db.HoleEinstellungen().Goldschmiede ? "Goldschmied" : "";
    }

    /// <summary>
    /// Returns a copy of the given value with only these fields replaced; everything else in it
    /// stays as passed in.
    /// </summary>
    public Anmeldung Fuellen(Anmeldung a) => a with
    {
        Firma = Firma.Text.Trim(), Vorname = Vorname.Text.Trim(), Nachname = Nachname.Text.Trim(),
        Strasse = Strasse.Text.Trim(), Plz = Plz.Text.Trim(), Ort = Ort.Text.Trim(),
        Telefon = Telefon.Text.Trim(), Email = Email.Text.Trim(),
        Branche = Branche.Text.Trim(),
    };
}
