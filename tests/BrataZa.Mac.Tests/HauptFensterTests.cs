using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Threading;
using BrataZa.Core.Modelle;

namespace BrataZa.Mac.Tests;

public class HauptFensterTests
{
    [AvaloniaFact]
    public void Musterdaten_jeder_Menuepunkt_zeigt_seine_Seite_ohne_Fehlermeldung()
    {
        var f = TestApp.Hauptfenster();
        var seiten = ((Panel)f.FindControl<Control>("Start")!.Parent!).Children;
        var punkte = f.FindControl<ListBox>("Menue")!.Items.OfType<ListBoxItem>().Where(p => p.IsVisible).ToList();
        Assert.Equal(23, punkte.Count);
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
}
