/*
 * Shows a modal dialog for extending a deadline that ended or ends on `bisher`. The user either
 * picks one of three quick buttons, which sets `Tage` to 7, 14 or 28, or picks a calendar date and
 * confirms, which sets `Bis`. Either path closes the window with `true`, and Cancel closes it with
 * `false`. The caller reads whichever property is non-null. Every preview date counts from the
 * later of `bisher` and today.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;

namespace BrataZa.Mac;

/// <summary>Auswahl verlängern: Schnellwahl (1/2/4 Wochen) oder ein konkretes
/// Bis-Datum in der Zukunft.</summary>
public class AuswahlVerlaengernDialog : Window
{
    /// <summary>
    /// Filled only by a quick button, and only if the dialog closed that way; otherwise it stays
    /// null.
    /// </summary>
    public int? Tage { get; private set; }
    /// <summary>
    /// Filled only by the confirm button, and only after the chosen date passed the check that it
    /// lies after today.
    /// </summary>
    public DateOnly? Bis { get; private set; }

    public AuswahlVerlaengernDialog(DateOnly bisher)
    {
        Title = "Auswahl verlängern";
        Width = 440; SizeToContent = SizeToContent.Height; CanResize = false;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        ShowInTaskbar = false;

        var heute = DateOnly.FromDateTime(DateTime.Today);
        // Example: with `bisher` on 03.05. and today 10.05., `basis` is 10.05., so an expired
        // deadline is extended from today rather than from the old date.
        var basis = bisher < heute ? heute : bisher;

        var feld = new StackPanel { Margin = new Thickness(22, 18, 22, 18) };
        feld.Children.Add(new TextBlock
        {
            Text = "Auswahl verlängern",
            FontSize = 17, FontWeight = FontWeight.SemiBold,
            FontFamily = (FontFamily)Application.Current!.FindResource("Ueberschrift")!,
        });
        var hinweis = new TextBlock
        {
            Text = bisher < heute
                ? $"Die Frist ist am {bisher:dd.MM.yyyy} abgelaufen. Die Verlängerung zählt ab heute."
                : $"Bisher bis {bisher:dd.MM.yyyy}. Die Verlängerung zählt ab diesem Tag.",
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 6, 0, 12),
        };
        hinweis.Classes.Add("Leise");
        feld.Children.Add(hinweis);

        // Schnellwahl
        var zeilen = new WrapPanel();
        foreach (var (bezeichnung, t) in new[] { ("1 Woche", 7), ("2 Wochen", 14), ("4 Wochen", 28) })
        {
            var schalter = new Button
            {
                Content = new TextBlock
                {
                    Text = $"{bezeichnung}\nbis {basis.AddDays(t):dd.MM.}",
                    TextAlignment = TextAlignment.Center,
                },
                Margin = new Thickness(0, 0, 8, 8),
                MinWidth = 110,
                HorizontalContentAlignment = HorizontalAlignment.Center,
            };
            schalter.Classes.Add("Messing");
            // Each button's lambda captures its own `t`, because the foreach variable is fresh on
            // every iteration. Clicking stores that day count and ends the dialog with `true`.
            schalter.Click += (_, _) => { Tage = t; Close(true); };
            zeilen.Children.Add(schalter);
        }
        feld.Children.Add(zeilen);

        // Konkrete Auswahl
        var oder = new TextBlock
        {
            Text = "oder bis zu einem bestimmten Tag:",
            FontSize = 12, Margin = new Thickness(0, 10, 0, 3),
        };
        oder.Classes.Add("Leise");
        feld.Children.Add(oder);
        var datum = new CalendarDatePicker
        {
            SelectedDate = basis.AddDays(14).ToDateTime(TimeOnly.MinValue),
            Width = 180, HorizontalAlignment = HorizontalAlignment.Left,
        };
        feld.Children.Add(datum);
        var fehler = new TextBlock
        {
            Foreground = new SolidColorBrush(Color.Parse("#B3261E")),
            TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 8, 0, 0), IsVisible = false,
        };
        feld.Children.Add(fehler);

        // Knöpfe
        var knoepfe = new StackPanel
        {
            Orientation = Orientation.Horizontal, Spacing = 10,
            HorizontalAlignment = HorizontalAlignment.Right,
            Margin = new Thickness(0, 16, 0, 0),
        };
        // `IsCancel` lets Escape trigger this button as well; closing with `false` leaves both
        // `Tage` and `Bis` null.
        var abbrechen = new Button { Content = "Abbrechen", IsCancel = true };
        abbrechen.Click += (_, _) => Close(false);
        var ok = new Button { Content = "Bis zu diesem Tag", FontWeight = FontWeight.SemiBold };
        ok.Click += (_, _) =>
        {
            // An empty picker or a date of today or earlier shows the red error and keeps the
            // dialog open. The check compares against today, not against `basis`, so with `bisher`
            // 30.05. and today 10.05. a pick of 20.05. is accepted.
            if (datum.SelectedDate is not { } gewählt
                || DateOnly.FromDateTime(gewählt) <= heute)
            {
                fehler.Text = "Bitte wählen Sie einen Tag in der Zukunft.";
                fehler.IsVisible = true;
                return;
            }
            Bis = DateOnly.FromDateTime(gewählt);
            Close(true);
        };
        knoepfe.Children.Add(abbrechen);
        knoepfe.Children.Add(ok);
        feld.Children.Add(knoepfe);

        Content = feld;
    }
}
