/*
 * Builds the appraisal PDF and mails it to the linked customer, forwards combo-box text edits to
 * the existing change handlers, and offers focus helpers plus a reader that turns a text box into
 * a non-negative decimal. The mail uses the same salutation and Du/Sie choice as the printed
 * letter.
 */
using Avalonia; using Avalonia.Controls; using Avalonia.Controls.Primitives; using Avalonia.Controls.Shapes;
using Avalonia.Data.Converters; using Avalonia.Interactivity; using Avalonia.Layout; using Avalonia.Markup.Xaml; using Avalonia.Media; using Avalonia.Media.Imaging;
using BrataZa.Core.Dienste; using BrataZa.Core.Modelle; using BrataZa.Core.Druck;
using System; using System.Collections.Generic; using System.Globalization; using System.IO; using System.Linq;
using System.Diagnostics; using System.Threading.Tasks;
using BrataZa.Mac;
namespace BrataZa.Mac;

/// <summary>Wertgutachten: Übersicht → Bearbeiten.
/// Pro Schmuckstück eine eigene Karte.</summary>
public partial class GutachtenSeite : UserControl
{
    private async void Email_Click(object sender, RoutedEventArgs e)
    {
        // If Pdf yields null, no mail window opens.
        var v = await Pdf(true);
        if (v == null) return;
        var firma = App.Db.HoleFirma();
        // Anrede wie im Brief (Du/Sie).
        var kunde = _g.KundeId is int k ? App.Db.Kunden.Find(k) : null;
        var an = kunde != null ? BelegDienst.Briefanrede(kunde) : "Guten Tag,";
        // Without a linked customer the formal form is used.
        var du = kunde?.Duzt ?? false;
        var betreff = Gruss.Du("Wertgutachten " + _g.Nummer
            + (firma.Name != "" ? " – " + firma.Name : ""), du);
        var text = an + "\n\n" + Gruss.Du("im Anhang finden Sie das Wertgutachten "
            + _g.Nummer + " als PDF-Datei.", du) + Gruss.Schlusssatz(firma, du) + Gruss.Email(firma, du);
        // The recipient stays empty when there is no customer or the customer has no address.
        await MailFenster.MitDateiSenden(Fenster, kunde?.Email ?? "", betreff, text, [v]);
    }

    private void KopfAuswahl_PropertyChanged(object sender, AvaloniaPropertyChangedEventArgs e)
    {
        // Only text changes reach Kopf_Changed, which is called with null sender and arguments.
        if (e.Property == ComboBox.TextProperty)
            Kopf_Changed(null, null);
    }

    private void StueckAuswahl_PropertyChanged(object sender, AvaloniaPropertyChangedEventArgs e)
    {
        if (e.Property == ComboBox.TextProperty)
            Stueck_Changed(null, null);
    }

    private void NameFokussieren()
    {
        NameFeld.Focus();
    }

    internal static decimal Wert(TextBox t)
    {
        // Negative or unreadable input becomes 0, e.g. "-5" gives 0 while "12" gives 12.
        return PositionZeile.Zahl(t.Text) is decimal wert && wert >= 0m ? wert : 0m;
    }

    private void BezeichnungFokussieren()
    {
        BezeichnungFeld.Focus();
    }
}
