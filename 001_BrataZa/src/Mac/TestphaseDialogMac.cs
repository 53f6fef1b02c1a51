/*
 * Modal dialog that ends the trial phase. On construction it reads the deletion scope once from
 * TestphaseDienst.Umfang() and builds its notices from those counts. The user then sets the next
 * invoice and delivery-note counters and must type the confirmation word. OK validates both
 * numbers, calls Beenden, shows the returned text in an info message and closes with true. Cancel
 * closes with false, and a failing Beenden keeps the dialog open with the error shown inline.
 */
using System;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using BrataZa.Core.Dienste;

namespace BrataZa.Mac;

/// <summary>Die Testphase beenden: Probebelege löschen, Nummern neu beginnen lassen.</summary>
public class TestphaseDialogMac : Window
{
    /// <summary>
    /// Created once in the constructor: Umfang feeds the displayed texts and Beenden runs only from
    /// the OK handler.
    /// </summary>
    readonly TestphaseDienst dienst;
    readonly Grid raster;
    readonly Button ok;
    readonly TextBox bestaetigt;
    readonly TextBlock fehler;
    readonly TextBox rechnung, lieferschein;

    public TestphaseDialogMac()
    {
        Title = "Testphase beenden";
        Width = 540; SizeToContent = SizeToContent.Height; CanResize = false;
        WindowStartupLocation = WindowStartupLocation.CenterOwner; ShowInTaskbar = false;
        dienst = new TestphaseDienst(App.Db, App.Datenordner);
        // A snapshot of the scope; the texts below are not refreshed if data changes while the
        // dialog is open.
        var umfang = dienst.Umfang();

        var stapel = new StackPanel { Margin = new Thickness(24, 20) };
        stapel.Children.Add(LizenzMac.Ueberschrift("Testphase beenden", 17));
        var hinweis = new Thickness(0, 8, 0, 0);
        // A total of zero switches to the "nothing to delete" text; otherwise Aufzaehlung lists
        // what will be deleted.
        stapel.Children.Add(LizenzMac.Text(umfang.Gesamt == 0
            ? "Es gibt keine Rechnungen, Stornorechnungen oder Lieferscheine zu löschen. Die Nummern beginnen wie unten eingestellt."
            : $"Gelöscht werden {umfang.Aufzaehlung()}, komplett und mit allen Entwürfen.", margin: new Thickness(0, 10, 0, 0)));
        stapel.Children.Add(LizenzMac.Text("Kunden, Artikel, Angebote, Aufträge, Bestellungen, Kalkulationen und Ihre Einstellungen bleiben erhalten. Aus Ihrem bisherigen Programm übernommene Altbelege bleiben ebenfalls. Vorher wird automatisch eine Datensicherung angelegt.", "Leise", margin: hinweis));

        // Collected first so the highlighted box is added only when at least one of the three
        // counts is positive.
        var hinweise = new System.Collections.Generic.List<string>();
        if (umfang.PerEmail > 0)
            hinweise.Add($"{Anzahl(umfang.PerEmail, "Beleg wurde", "Belege wurden")} schon per E-Mail verschickt.");
        if (umfang.InLastschrift > 0)
            hinweise.Add($"{Anzahl(umfang.InLastschrift, "Rechnung steckt", "Rechnungen stecken")} in einer Lastschrift-Datei.");
        if (umfang.Abos > 0)
            hinweise.Add($"{Anzahl(umfang.Abos, "Abo-Rechnung hängt", "Abo-Rechnungen hängen")} an diesen Rechnungen und {(umfang.Abos == 1 ? "wird" : "werden")} mit gelöscht.");
        if (hinweise.Count > 0)
            stapel.Children.Add(new Border
            {
                Background = (IBrush)Application.Current!.FindResource("MessingTon")!, CornerRadius = new CornerRadius(6),
                Padding = new Thickness(12, 10), Margin = new Thickness(0, 12, 0, 0),
                Child = LizenzMac.Text("Bitte beachten: " + string.Join(" ", hinweise) + " Waren das echte Kunden, sollten Sie die Testphase besser nicht beenden.", null, 13)
            });

        stapel.Children.Add(LizenzMac.Text("Mit welcher Nummer soll es weitergehen? Haben Sie die Nummern aus Ihrem bisherigen Programm fortgesetzt, tragen Sie hier die nächste freie Nummer ein.", "Leise", margin: new Thickness(0, 14, 0, 0)));
        // Label column 240 wide, input column 140; it must exist before the Zeile calls, which add
        // their controls to it.
        raster = new Grid { ColumnDefinitions = new ColumnDefinitions("240,140"), RowDefinitions = new RowDefinitions("Auto,Auto"), Margin = new Thickness(0, 8, 0, 0) };
        rechnung = new TextBox { Text = "1", Margin = new Thickness(0, 0, 0, 6) };
        lieferschein = new TextBox { Text = "1" };
        Zeile(0, "Nächste Rechnungsnummer (Zähler)", rechnung);
        Zeile(1, "Nächste Lieferscheinnummer (Zähler)", lieferschein);
        stapel.Children.Add(raster);
        // Shows the counters' current next values so the user can compare them with what they
        // enter above.
        stapel.Children.Add(LizenzMac.Text($"Bisher wäre die nächste Rechnung die {umfang.RechnungNaechste}, der nächste Lieferschein der {umfang.LieferscheinNaechste}. " +
                                           "Vorsilbe und Jahr der Nummern bleiben wie eingestellt.", "Leise", 12, hinweis));

        stapel.Children.Add(new TextBlock { Text = "Zur Sicherheit: Bitte tippen Sie LÖSCHEN ein. Ab dann lassen sich Rechnungen nicht mehr löschen, nur noch stornieren.", TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 14, 0, 4) });
        bestaetigt = new TextBox { Width = 200, HorizontalAlignment = HorizontalAlignment.Left };
        stapel.Children.Add(bestaetigt);
        fehler = LizenzMac.Fehlerzeile();
        stapel.Children.Add(fehler);

        var knoepfe = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right, Spacing = 10, Margin = new Thickness(0, 18, 0, 0) };
        var abbrechen = LizenzMac.Knopf("Abbrechen", false);
        abbrechen.IsCancel = true;
        abbrechen.Click += (_, _) => Close(false);
        ok = LizenzMac.Knopf("Testphase beenden", true);
        ok.IsEnabled = false;
        // Re-evaluated on every keystroke: " löschen " trims and uppercases to "LÖSCHEN" and
        // enables the button, and anything else disables it.
        bestaetigt.TextChanged += (_, _) => ok.IsEnabled = bestaetigt.Text?.Trim().ToUpperInvariant() == "LÖSCHEN";
        ok.Click += async (_, _) =>
        {
            fehler.IsVisible = false;
            // Each field must parse as a whole number of at least 1, so "0", "1,5" or an empty
            // field shows the error and returns before anything is deleted.
            if (!long.TryParse(rechnung.Text?.Trim(), out var rn) || rn < 1 ||
                !long.TryParse(lieferschein.Text?.Trim(), out var ln) || ln < 1)
            { fehler.Text = "Bitte geben Sie als nächste Nummer eine ganze Zahl ab 1 ein."; fehler.IsVisible = true; return; }
            string ergebnis;
            // Its returned text is appended to the success message; on an exception the dialog
            // stays open, and the message shows a fixed text followed by the exception's message.
            try { ergebnis = dienst.Beenden(rn, ln); }
            catch (Exception ex) { fehler.Text = "Die Testphase konnte nicht beendet werden. Es wurde nichts gelöscht.\n" + ex.Message; fehler.IsVisible = true; return; }
            await Meldung.Info("Die Testphase ist beendet. Viel Erfolg mit BrataZa!\n\n" +
                $"Die nächste Rechnung bekommt die Nummer {rn}, der nächste Lieferschein die {ln}.\n\n" +
                "Der Stand vorher ist gesichert, mit einer Liste der gelöschten Belege:\n" + ergebnis, "BrataZa");
            Close(true);
        };
        knoepfe.Children.Add(abbrechen); knoepfe.Children.Add(ok);
        stapel.Children.Add(knoepfe);
        Content = stapel;
    }

    /// <summary>
    /// Picks singular or plural wording: Anzahl(1, …) gives "1 Beleg wurde", Anzahl(3, …) gives "3
    /// Belege wurden".
    /// </summary>
    static string Anzahl(int n, string eins, string mehr) => n == 1 ? "1 " + eins : $"{n} {mehr}";

    /// <summary>
    /// Places the label in column 0 and the field in column 1 of the given row of raster.
    /// </summary>
    void Zeile(int zeile, string text, Control feld)
    {
        var ueberschrift = new TextBlock { Text = text, VerticalAlignment = VerticalAlignment.Center };
        Grid.SetRow(ueberschrift, zeile); Grid.SetRow(feld, zeile); Grid.SetColumn(feld, 1);
        raster.Children.Add(ueberschrift); raster.Children.Add(feld);
    }
}
