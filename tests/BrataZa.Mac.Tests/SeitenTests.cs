using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using Avalonia.Threading;
using Avalonia.VisualTree;
using BrataZa.Core.Dienste;
using BrataZa.Core.Modelle;

namespace BrataZa.Mac.Tests;

/// <summary>Artikel, Bestellung, Wertgutachten und Belegeingang: was die Seite aus einem Klick oder einer Eingabe macht.</summary>
public class SeitenTests
{
    /// <summary>
    /// RunJobs after raising the event lets queued handlers and newly opened windows settle before
    /// the asserts.
    /// </summary>
    private static void Klick(Control knopf, RoutedEvent ereignis)
    {
        knopf.RaiseEvent(new RoutedEventArgs(ereignis));
        Dispatcher.UIThread.RunJobs();
    }

    /// <summary>
    /// Finds a button by caption. First throws if no button has exactly this text.
    /// </summary>
    private static Button Knopf(Control seite, string text)
        => seite.GetLogicalDescendants().OfType<Button>().First(b => (b.Content as string) == text);

    [AvaloniaFact]
    public void Etiketten_der_markierten_oeffnet_das_Etikettenfenster_mit_allen_markierten()
    {
        var f = TestApp.Hauptfenster();
        TestApp.Waehlen(f, "Artikel");
        var seite = f.FindControl<ArtikelSeite>("Artikel")!;
        var liste = seite.FindControl<DataGrid>("Liste")!;
        // Three rows are marked, and the label window must list all three.
        var zeilen = liste.ItemsSource!.Cast<object>().Take(3).ToList();
        foreach (var z in zeilen) liste.SelectedItems.Add(z);
        Klick(seite.FindControl<MenuItem>("MenueEtikettenDrucken")!, MenuItem.ClickEvent);

        // The label window must be owned by the main window and be the only window it owns.
        var fenster = Assert.IsType<EtikettenFenster>(Assert.Single(f.OwnedWindows));
        Assert.Equal(3, fenster.FindControl<ListBox>("ArtikelListe")!.ItemCount);
        fenster.Close();
    }

    [AvaloniaFact]
    public void Bestellung_getippte_Menge_bei_Artikel_des_Lieferanten_kommt_in_die_Bestellung()
    {
        var f = TestApp.Hauptfenster();
        TestApp.Waehlen(f, "Bestellungen");
        var seite = f.FindControl<BelegSeite>("Belege")!;
        seite.Oeffnen(App.Db.Belege.Single(b => b.Art == Belegart.Bestellung));
        Klick(seite.FindControl<Button>("LieferantenArtikelKnopf")!, Button.ClickEvent);

        var dialog = Assert.IsType<BestellAuswahlDialog>(Assert.Single(f.OwnedWindows));
        var liste = dialog.GetLogicalDescendants().OfType<DataGrid>().Single();
        liste.SelectedItem = liste.ItemsSource!.Cast<BestellAuswahlDialog.BestellZeile>().Single(z => z.Bestellnummer == "GD-585-15");
        // BeginEdit needs a current column. The test edits column 0, whose editor is the single
        // TextBox found below.
        liste.CurrentColumn = liste.Columns[0];
        Assert.True(liste.BeginEdit());
        // RunJobs lets the edit cell build its TextBox before it is looked up.
        Dispatcher.UIThread.RunJobs();
        liste.GetVisualDescendants().OfType<TextBox>().Single().Text = "3";
        Klick(Knopf(dialog, "In die Bestellung übernehmen"), Button.ClickEvent);

        var zeile = Assert.IsType<PositionZeile>(seite.FindControl<DataGrid>("Positionen")!.SelectedItem);
        // Example: 218.40 / 3 = 72.80 per piece.
        Assert.Equal(("GD-585-15", 3m, 218.40m), (zeile.Position.Artikelnummer, zeile.Position.Menge, zeile.Position.Gesamt));
    }

    [AvaloniaFact]
    public void Gutachten_Legierung_der_Metallzeile_waehlen_setzt_den_Feingehalt()
    {
        var f = TestApp.Hauptfenster();
        TestApp.Waehlen(f, "Gutachten");
        var seite = f.FindControl<GutachtenSeite>("Gutachten")!;
        Klick(Knopf(seite, "+ Neues Gutachten"), Button.ClickEvent);
        Klick(Knopf(seite, "+ Stück hinzufügen"), Button.ClickEvent);

        var boxen = seite.FindControl<ItemsControl>("MetallListe")!.GetLogicalDescendants().OfType<ComboBox>().ToList();
        var zeile = Assert.IsType<GutachtenMetallZeile>(boxen[0].DataContext);
        // A new metal line starts at 750.
        Assert.Equal(750, zeile.Modell.Promille);
        // boxen[1] is the alloy box, and choosing 585 must reach the model.
        boxen[1].SelectedItem = Legierungen.Gold.Single(l => l.Promille == 585);
        Assert.Equal(585, zeile.Modell.Promille);
    }

    [AvaloniaFact]
    public void Belegeingang_getippte_Art_Bewirtung_zeigt_die_Bewirtungsangaben()
    {
        var f = TestApp.Hauptfenster();
        TestApp.Waehlen(f, "Belegeingang");
        var seite = f.FindControl<BelegeingangSeite>("Belegeingang")!;
        Klick(Knopf(seite, "+ Beleg erfassen"), Button.ClickEvent);
        var bereich = seite.FindControl<StackPanel>("BewirtungBereich")!;
        Assert.False(bereich.IsVisible);
        // Typed text, without a list selection, must be enough to show the section.
        seite.FindControl<ComboBox>("ArtFeld")!.Text = "Bewirtung Kunde";
        Assert.True(bereich.IsVisible);
    }
}
