/*
 * Builds a fixed-width modal notice telling the customer that their average monthly net revenue
 * has passed the free limit, and asking them to take out a subscription. All text, the logo and
 * the buttons come from the LizenzMac helpers, and the numbers come from the LizenzStatus passed
 * in. The window closes with a result of true when the subscribe button is chosen and false for
 * the dismiss button. The caller reads that result to decide what to do next.
 */
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using BrataZa.Core.Lizenz;

namespace BrataZa.Mac;

public class AboBitteFensterMac : Window
{
    public AboBitteFensterMac(LizenzStatus status)
    {
        Title = "BrataZa";
        Width = 560;
        // The width is fixed and only the height follows the content, so the wrapped paragraphs
        // decide how tall the window is.
        SizeToContent = SizeToContent.Height;
        CanResize = false;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        ShowInTaskbar = false;

        var rumpf = new StackPanel { Margin = new Avalonia.Thickness(28, 22) };
        rumpf.Children.Add(LizenzMac.Logo());
        rumpf.Children.Add(LizenzMac.Ueberschrift("Liebe Kundin, lieber Kunde,", 15, new Avalonia.Thickness(0, 16, 0, 8)));
        rumpf.Children.Add(LizenzMac.Text(
            $"herzlichen Glückwunsch, Ihr Betrieb wächst! Ihr Umsatz lag in den letzten 3 Monaten im Schnitt bei {status.Umsatzschnitt:N2} € netto " +
            $"im Monat und damit über der Grenze von {2500m:N0} €, bis zu der BrataZa kostenlos ist."));
        rumpf.Children.Add(LizenzMac.Text(
            "In BrataZa stecken sehr viel Schweiß und Gehirnschmalz, damit Sie Ihr Büro schnell und einfach erledigen können. " +
            "Bitte seien Sie so fair und geben Sie uns etwas zurück: Entscheiden Sie sich für eines unserer Abos, schon ab 16,90 € im Monat zzgl. MwSt. (20,11 € inkl. MwSt.), monatlich kündbar. Damit sichern Sie auch die Updates und die Weiterentwicklung.",
            margin: new Avalonia.Thickness(0, 10, 0, 0)));
        var kasten = new Border
        {
            Background = (IBrush)Avalonia.Application.Current!.FindResource("MessingTon")!,
            CornerRadius = new Avalonia.CornerRadius(6),
            Padding = new Avalonia.Thickness(12, 10),
            Margin = new Avalonia.Thickness(0, 14, 0, 0),
            Child = LizenzMac.Text(LizenzMac.VorwarnText(status), null, 13)
        };
        rumpf.Children.Add(kasten);
        rumpf.Children.Add(LizenzMac.Text("Vielen Dank für Ihr Vertrauen und Ihre Unterstützung!", "Leise",
                                          margin: new Avalonia.Thickness(0, 10, 0, 0)));

        var knoepfe = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right,
                                       Spacing = 10, Margin = new Avalonia.Thickness(0, 18, 0, 0) };
        // A locked status labels this button "Schließen" instead of "Später", but both labels
        // close with false.
        var spaeter = LizenzMac.Knopf(status.Gesperrt ? "Schließen" : "Später");
        // IsCancel lets Escape trigger this button, so Escape also returns false.
        spaeter.IsCancel = true;
        ToolTip.SetTip(spaeter, "Erinnert Sie später noch einmal. Nach Ablauf der Frist sind keine neuen Rechnungen mehr möglich.");
        spaeter.Click += (_, _) => Close(false);
        var abo = LizenzMac.Knopf("Abo abschließen …", true);
        // IsDefault lets Enter choose the subscription.
        abo.IsDefault = true;
        ToolTip.SetTip(abo, "Öffnet die Abo-Bestellung. Monatlich kündbar.");
        abo.Click += (_, _) => Close(true);
        knoepfe.Children.Add(spaeter);
        knoepfe.Children.Add(abo);
        rumpf.Children.Add(knoepfe);

        Content = rumpf;
    }
}
