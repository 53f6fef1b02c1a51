/*
 * Neu_Click starts a fresh record. While editing, it first awaits DarfWechseln and stops if that
 * returns false. It then shows the object from _dienst.Neu(), switches to edit mode and focuses
 * the name field. EintragVorlage builds list entries as a panel of two text blocks bound to the
 * given paths of each item.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using BrataZa.Core.Daten;
using BrataZa.Core.Dienste;
using BrataZa.Core.Druck;
using BrataZa.Core.Lizenz;
using BrataZa.Core.Modelle;

namespace BrataZa.Mac;

public partial class AnkaufSeite : UserControl
{
    private async void Neu_Click(object? sender, RoutedEventArgs e)
    {
        // Outside edit mode there is nothing to leave, so nothing is asked.
        if (_bearbeiten && !await DarfWechseln()) return;
        Anzeigen(_dienst.Neu());
        Modus(bearbeiten: true);
        // Focus is queued on the UI thread at input priority instead of set directly, so it runs
        // after this handler returns.
        Dispatcher.UIThread.Post(() => NameFeld.Focus(), Avalonia.Threading.DispatcherPriority.Input);
    }

    /// <summary>Eintrag einer Liste: oben fett die erste Angabe, darunter klein und leise die zweite.</summary>
    private Control EintragVorlage(string titelPfad, string infoPfad)
    {
        var tafel = new StackPanel
        {
            Margin = new Thickness(10, 3, 10, 3),
            VerticalAlignment = VerticalAlignment.Center
        };

        var titel = new TextBlock { FontWeight = FontWeight.SemiBold };
        titel.Bind(TextBlock.TextProperty, new Binding(titelPfad));
        tafel.Children.Add(titel);

        var info = new TextBlock { FontSize = 11.5 };
        info.Bind(TextBlock.TextProperty, new Binding(infoPfad));
        // If the resource is missing or is not a brush, the cast yields null.
        info.Foreground = this.FindResource("TextLeise") as IBrush;
        tafel.Children.Add(info);

        return tafel;
    }
}
