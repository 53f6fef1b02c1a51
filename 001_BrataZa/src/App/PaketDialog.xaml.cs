/*
 * Builds the tax-adviser package for a chosen range of months and then offers to open the result
 * folder or mail the ZIP. The constructor fills both month lists and restores the last-used
 * options from the stored settings. Zeaehlen is not the name; Zaehlen previews what the range
 * holds, and it runs again whenever a month changes. Erstellen_Click saves the options, then hands
 * the range to BelegeingangDienst.PaketErstellen and keeps the returned PaketErgebnis in
 * _ergebnis. Both follow-up buttons read that field, and they do nothing while it is still null.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Microsoft.Win32;
using BrataZa.Core.Dienste;
using BrataZa.Core.Modelle;

namespace BrataZa.App;

/// <summary>
/// „Belege für den Steuerberater“: ein Zeitraum, ein Mausklick, fertig.
/// Auf Wunsch mit den Ausgangsrechnungen, einem Sammel-PDF und einer Übersicht;
/// danach Ordner öffnen oder die ZIP-Datei per E-Mail senden.
/// </summary>
public partial class PaketDialog : Window
{
    /// <summary>
    /// Fixed German culture, so month names read like "März 2024" whatever the system language is.
    /// </summary>
    private static readonly System.Globalization.CultureInfo De = System.Globalization.CultureInfo.GetCultureInfo("de-DE");

    private readonly BelegeingangDienst _dienst = new(App.Db, App.Datenordner);
    private PaketErgebnis? _ergebnis;

    /// <summary>
    /// Combo-box item that shows a month by name. Record equality lets SelectedItem comparisons
    /// work on the date alone.
    /// </summary>
    private sealed record MonatWahl(DateOnly Monat)
    {
        public override string ToString() => Monat.ToString("MMMM yyyy", De);
    }

    public PaketDialog(DateOnly monat)
    {
        InitializeComponent();
        Fensterplatz.Begleiten(this, "Paket");

        var heute = DateOnly.FromDateTime(DateTime.Today);
        // Lists the 36 months back from the first day of the current month. If today is in March,
        // i = 0 gives 1 March, i = 2 gives 1 January and i = 3 gives 1 December of the year
        // before.
        var monate = Enumerable.Range(0, 36).Select(i => new MonatWahl(new DateOnly(heute.Year, heute.Month, 1).AddMonths(-i))).ToList();
        // Adds the requested month when it falls outside that window. Without it, the First call
        // below would throw.
        if (!monate.Any(m => m.Monat == monat))
            monate.Add(new MonatWahl(monat));
        // Both boxes share one list instance, so "von" and "bis" always offer the same months.
        VonFeld.ItemsSource = BisFeld.ItemsSource = monate;
        VonFeld.SelectedItem = BisFeld.SelectedItem = monate.First(m => m.Monat == monat);

        var einstellungen = App.Db.HoleEinstellungen();
        // An empty stored target falls back to a "BrataZa Steuerberater" folder under the user's
        // documents.
        ZielFeld.Text = einstellungen.PaketZiel != ""
            ? einstellungen.PaketZiel
            : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "BrataZa Steuerberater");
        AusgangFeld.IsChecked = einstellungen.PaketMitAusgang;
        SammelFeld.IsChecked = einstellungen.PaketSammelPdf;
        UebersichtFeld.IsChecked = einstellungen.PaketMitUebersicht;
        Zaehlen();
    }

    /// <summary>„von“ bis „bis“: zwei Monate. Die Poststelle schickt oft nur einmal im Monat los,
    /// und im Januar fehlen sonst die Weihnachtsrechnungen aus dem Dezember.</summary>
    private (DateOnly Von, DateOnly Bis) Zeitraum()
    {
        // With nothing selected, "von" falls back to the current month and "bis" falls back to
        // "von".
        var von = (VonFeld.SelectedItem as MonatWahl)?.Monat ?? new DateOnly(DateTime.Today.Year, DateTime.Today.Month, 1);
        var bis = (BisFeld.SelectedItem as MonatWahl)?.Monat ?? von;
        if (bis < von)
            (von, bis) = (bis, von);
        // Returns the first day of "von" through the last day of "bis". For December to January
        // this gives 1 December to 31 January, and a reversed choice is swapped first.
        return (von, bis.AddMonths(1).AddDays(-1));
    }

    private void Zeitraum_Changed(object sender, SelectionChangedEventArgs e)
    {
        // The constructor already counts once. The IsLoaded guard skips the selection events fired
        // while the boxes are being filled.
        if (IsLoaded)
            Zaehlen();
    }

    private void Zaehlen()
    {
        var (von, bis) = Zeitraum();
        var alle = _dienst.Liste(von, bis);
        // Only documents meant for the adviser are counted. The rest are reported separately as
        // "ausgenommen".
        var belege = alle.Where(b => b.NichtAnSteuerberater == false).ToList();
        var ausgenommen = alle.Count - belege.Count;
        // A document counts as incomplete when Pruefen returns at least one finding for it.
        var luecken = belege.Count(b => BelegeingangDienst.Pruefen(b).Count > 0);
        ZaehlText.Text = $"Im Zeitraum: {belege.Count} Beleg{(belege.Count == 1 ? "" : "e")} im Belegeingang"
            + (luecken > 0 ? $", davon {luecken} mit fehlenden Angaben (bitte vorher ergänzen)" : "")
            + "."
            + (ausgenommen > 0 ? $" {ausgenommen} weitere bleiben nur in BrataZa (ohne Haken „An den Steuerberater geben“, z. B. Kontoauszüge ohne Bankgebühren)." : "");

        // Sind laut Kontoauszug Buchungen erfasst, die im Paket fehlen?
        var luecke = new KontoabgleichDienst(App.Db).Warnung(von, bis);
        // An empty string from the bank reconciliation means no warning. Any warning is shown but
        // does not block building the package.
        if (luecke != "")
            ZaehlText.Text += "\n\n⚠ Laut Kontoumsätzen: " + luecke
                + " Bitte vorher im Belegeingang unter „Kontoumsätze prüfen …“ den Beleg erfassen, einen Eigenbeleg schreiben oder „braucht keinen Beleg“ wählen. Das Paket lässt sich trotzdem erstellen.";
    }

    private void Ordner_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFolderDialog
        {
            Title = "Ordner für das Paket wählen",
            InitialDirectory = Directory.Exists(ZielFeld.Text) ? ZielFeld.Text : null,
        };
        if (dialog.ShowDialog(this) == true)
            ZielFeld.Text = dialog.FolderName;
    }

    private void Erstellen_Click(object sender, RoutedEventArgs e)
    {
        var ziel = ZielFeld.Text.Trim();
        try
        {
            if (ziel == "")
                throw new InvalidOperationException("Bitte einen Ordner wählen.");
            // Creates the target folder and any missing parent folders. Failures land in the catch
            // below as an error message.
            Directory.CreateDirectory(ziel);

            // Auswahl für das nächste Mal merken
            var einstellungen = App.Db.HoleEinstellungen();
            einstellungen.PaketZiel = ziel;
            einstellungen.PaketMitAusgang = AusgangFeld.IsChecked == true;
            einstellungen.PaketSammelPdf = SammelFeld.IsChecked == true;
            einstellungen.PaketMitUebersicht = UebersichtFeld.IsChecked == true;
            // The options are saved before the package is built, so they are kept even if
            // PaketErstellen then fails.
            App.Db.SaveChanges();

            var (von, bis) = Zeitraum();
            // The wait cursor is reset in finally, on both success and error.
            Mouse.OverrideCursor = Cursors.Wait;
            _ergebnis = _dienst.PaketErstellen(von, bis, ziel,
                sammelPdf: SammelFeld.IsChecked == true,
                mitAusgang: AusgangFeld.IsChecked == true,
                mitUebersicht: UebersichtFeld.IsChecked == true);
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            Meldung.Fehler("Das Paket konnte nicht erstellt werden: " + ex.Message);
            return;
        }
        finally
        {
            Mouse.OverrideCursor = null;
        }

        // Only reached after PaketErstellen returned, so r is set here. Expenses are incoming
        // invoices plus other documents.
        var r = _ergebnis;
        ErgebnisText.Text =
            $"✓ Paket erstellt: Einnahmen {r.Ausgang} Rechnung(en), Ausgaben {r.Eingang + r.Belege} Beleg(e), {r.Kontoauszuege} Kontoauszug/-auszüge.\n\n"
            + $"Ordner: {r.Ordner}\nZIP-Datei: {r.Zip}"
            + (r.Hinweise.Count > 0 ? "\n\nBitte beachten:\n" + string.Join("\n", r.Hinweise) : "")
            + "\n\nDie Papieroriginale legen Sie wie gewohnt im Monatsordner ab. Originale und Dateien müssen 10 Jahre aufbewahrt werden, bitte nichts vernichten.";
        // Switches to the result view: the inputs and the build button disappear, which prevents
        // building a second package.
        ErgebnisBand.Visibility = OrdnerOeffnenKnopf.Visibility = MailKnopf.Visibility = Visibility.Visible;
        EingabePanel.Visibility = ErstellenKnopf.Visibility = Visibility.Collapsed;
        // Enter now closes the dialog.
        SchliessenKnopf.IsDefault = true;
    }

    private void OrdnerOeffnen_Click(object sender, RoutedEventArgs e)
    {
        if (_ergebnis is null)
            return;
        try
        {
            // Quoting the folder keeps paths with spaces intact as one argument.
            Process.Start(new ProcessStartInfo("explorer.exe", "\"" + _ergebnis.Ordner + "\"") { UseShellExecute = true });
        }
        catch (Exception ex) when (ex is Win32Exception or InvalidOperationException)
        {
            Meldung.Fehler(ex.Message);
        }
    }

    private void Mail_Click(object sender, RoutedEventArgs e)
    {
        if (_ergebnis is null)
            return;
        // Postfachgrenze: bei sehr großen Paketen fragen, ob trotzdem
        var groesse = new FileInfo(_ergebnis.Zip).Length;
        // Above 15,000,000 bytes the user must confirm. For example, 18,400,000 bytes is shown as
        // 18.4 MB.
        if (groesse > 15_000_000 && !Meldung.Frage($"Die ZIP-Datei ist {groesse / 1_000_000.0:N1} MB groß. Viele E-Mail-Postfächer nehmen nur bis etwa 20 MB an. Trotzdem per E-Mail senden?"))
            return;

        // Strips "Belege " from the folder name for subject and text, so "Belege X" becomes "X".
        var name = Path.GetFileName(_ergebnis.Ordner).Replace("Belege ", "");
        var firma = App.Db.HoleFirma();
        // Empty recipient, with the ZIP as the only attachment.
        new MailDialog(
            "",
            "Belege " + name + " – " + firma.Name,
            "Guten Tag,\n\nanbei die Belege für " + name + ": Ausgangsrechnungen, Eingangsrechnungen, Belege und Kontoauszüge mit Übersichtsliste.\n\n" + Gruss.Email(firma),
            [_ergebnis.Zip],
            null) { Owner = this }.ShowDialog();
    }

    private void Schliessen_Click(object sender, RoutedEventArgs e) => Close();
}
