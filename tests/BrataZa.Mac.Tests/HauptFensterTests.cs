using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Threading;
using Avalonia.VisualTree;
using BrataZa.Core.Modelle;

namespace BrataZa.Mac.Tests;

public class HauptFensterTests
{
    [AvaloniaFact]
    public void Musterdaten_jeder_Menuepunkt_zeigt_seine_Seite_ohne_Fehlermeldung()
    {
        var f = TestApp.Hauptfenster();
        var seiten = ((Panel)f.FindControl<Control>("Start")!.Parent!).Children;
        var punkte = f.FindControl<ListBox>("Menue")!.Items.OfType<ListBoxItem>().ToList();
        // Die Musterdaten sind eine Goldschmiede: alle Seiten stehen im Menü, die Mahnungen nur mit Mahnwesen.
        var mahnwesen = App.Db.HoleEinstellungen().MahnwesenAktiv;
        Assert.All(punkte, p => Assert.Equal((string)p.Tag! != "Mahnungen" || mahnwesen, p.IsVisible));
        foreach (var punkt in punkte)
        {
            var tag = (string)punkt.Tag!;
            TestApp.Waehlen(f, tag);
            var name = tag switch
            {
                "Angebote" or "Auftraege" or "Lieferscheine" or "Rechnungen" or "Bestellungen" => "Belege",
                "Datensicherung" => "Sicherung",
                _ => tag,
            };
            Assert.Equal([name], seiten.Where(s => s.IsVisible).Select(s => s.Name));
            Assert.Empty(TestApp.AndereFenster());
        }
    }

    [AvaloniaFact]
    public void Startseite_zeigt_Kennzahlen_und_Kurse_der_Musterdaten()
    {
        var f = TestApp.Hauptfenster();
        var start = f.FindControl<StartSeiteMac>("Start")!;
        string Text(string name) => start.FindControl<TextBlock>(name)!.Text!;
        Assert.Equal("Guten Tag, Goldschmiede Muster", Text("Begruessung"));
        Assert.Equal(App.Db.Kunden.Count(k => !k.Gesperrt).ToString(), Text("AnzahlKunden"));
        Assert.Equal(App.Db.Artikel.Count(a => a.Aktiv).ToString(), Text("AnzahlArtikel"));
        Assert.True(start.FindControl<Border>("KursKarte")!.IsVisible);
        Assert.Equal("118,40 €", Text("KursGold"));
        Assert.StartsWith(TestApp.Ordner, start.FindControl<SelectableTextBlock>("DatenordnerText")!.Text);
    }

    [AvaloniaFact]
    public void Suche_findet_beim_Tippen_Kunden_und_Artikel()
    {
        var f = TestApp.Hauptfenster();
        TestApp.Waehlen(f, "Suche");
        var suche = f.FindControl<SuchSeite>("Suche")!;
        var feld = suche.FindControl<TextBox>("Suchfeld")!;
        // Ins Suchfeld klicken (beim ersten Öffnen hat es noch keinen Fokus), tippen, Enter.
        var stelle = feld.TranslatePoint(new Point(20, feld.Bounds.Height / 2), f)!.Value;
        f.MouseDown(stelle, MouseButton.Left);
        f.MouseUp(stelle, MouseButton.Left);
        f.KeyTextInput("Herzog");
        f.KeyPress(Key.Enter, RawInputModifiers.None, PhysicalKey.Enter, null);
        Dispatcher.UIThread.RunJobs();
        var kunde = Assert.Single(Assert.IsType<List<Kunde>>(suche.FindControl<DataGrid>("Kunden")!.ItemsSource));
        Assert.Equal("Juwelier Herzog", kunde.Firma);

        feld.SelectAll();
        f.KeyTextInput("Trauring");
        f.KeyPress(Key.Enter, RawInputModifiers.None, PhysicalKey.Enter, null);
        Dispatcher.UIThread.RunJobs();
        var artikel = Assert.Single(Assert.IsType<List<SuchArtikelZeile>>(suche.FindControl<DataGrid>("Artikel")!.ItemsSource));
        Assert.Equal("Trauring Gelbgold 585, 4 mm", artikel.Bezeichnung);
        Assert.Equal("Kunden (0)", suche.FindControl<TextBlock>("KundenTitel")!.Text);
        Assert.Empty(TestApp.AndereFenster());
    }

    [AvaloniaFact]
    public void Rechnung_neu_mit_freier_Position_zeigt_Summen_und_speichert()
    {
        var f = TestApp.Hauptfenster();
        TestApp.Waehlen(f, "Rechnungen");
        var seite = f.FindControl<BelegSeite>("Belege")!;
        void Klick(string name) => seite.FindControl<Button>(name)!.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        Klick("NeuKnopf");
        Dispatcher.UIThread.RunJobs();
        Klick("FreiKnopf");
        var zeile = Assert.IsType<PositionZeile>(seite.FindControl<DataGrid>("Positionen")!.SelectedItem);
        zeile.Bezeichnung = "Ring weiten";
        zeile.Menge = "2";
        zeile.Einzelpreis = "50";
        var summen = seite.FindControl<Grid>("Summen")!.Children.OfType<TextBlock>().Select(t => t.Text).ToList();
        Assert.Equal(["Summe netto", "84,03 €", "enthaltene MwSt. 19 %", "15,97 €", "Gesamtbetrag", "100,00 €"], summen);

        Klick("SpeichernKnopf");
        Dispatcher.UIThread.RunJobs();
        var beleg = App.Db.Belege.Single(b => b.Positionen.Any(p => p.Bezeichnung == "Ring weiten"));
        Assert.Equal((Belegart.Rechnung, Belegstatus.Entwurf, 100m), (beleg.Art, beleg.Status, beleg.SummeBrutto));

        // Discarding brings back what is stored: the edited line's text, no added line, and a
        // removed line.
        var positionen = seite.FindControl<DataGrid>("Positionen")!;
        string[] Zeilen() => positionen.ItemsSource.Cast<PositionZeile>().Select(z => z.Bezeichnung).ToArray();
        positionen.ItemsSource.Cast<PositionZeile>().Single().Bezeichnung = "Ring kürzen";
        Klick("FreiKnopf");
        Klick("VerwerfenKnopf");
        Assert.Equal(["Ring weiten"], Zeilen());
        positionen.SelectedItem = positionen.ItemsSource.Cast<PositionZeile>().Single();
        seite.GetVisualDescendants().OfType<Button>().Single(b => b.Content as string == "Entfernen")
            .RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        Assert.Empty(Zeilen());
        Klick("VerwerfenKnopf");
        Assert.Equal(["Ring weiten"], Zeilen());
        Assert.Empty(TestApp.AndereFenster());
    }
}
