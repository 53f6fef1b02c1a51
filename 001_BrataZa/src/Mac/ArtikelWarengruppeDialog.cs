/*
 * A window built entirely in code that creates one Warengruppe. It has a name box, an error line
 * and two buttons. Anlegen trims the name and rejects it when it is empty or matches an existing
 * group regardless of case. Otherwise it saves the new group through a separate database context
 * and closes. The caller reads Ergebnis after the window closes.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using BrataZa.Core.Daten;
using BrataZa.Core.Modelle;
using System;
using System.Linq;

namespace BrataZa.Mac;

public class ArtikelWarengruppeDialog : Window
{
    private readonly TextBox _name = new();
    /// <summary>
    /// Stays empty until Anlegen writes a message into it. Wrapping keeps a long message inside the
    /// fixed 400 width.
    /// </summary>
    private readonly TextBlock _fehler = new()
    {
        Foreground = new SolidColorBrush(Color.Parse("#B3261E")),
        TextWrapping = TextWrapping.Wrap,
        Margin = new Thickness(0, 10, 0, 0),
    };

    /// <summary>
    /// Stays null unless Anlegen saves a group, so cancelling or closing the window leaves it null.
    /// </summary>
    public Warengruppe? Ergebnis { get; private set; }

    public ArtikelWarengruppeDialog()
    {
        Title = "Neue Warengruppe";
        Width = 400;
        SizeToContent = SizeToContent.Height;
        CanResize = false;
        ShowInTaskbar = false;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        // The brush comes from the application resource "Karte", so Application.Current must exist
        // when the window is created.
        Background = (IBrush?)Application.Current!.FindResource("Karte");

        var titel = new TextBlock
        {
            Text = "Neue Warengruppe",
            FontSize = 17,
            FontWeight = FontWeight.SemiBold,
            FontFamily = (FontFamily)Application.Current!.FindResource("Ueberschrift")!,
        };

        // IsDefault lets Enter trigger creation, and IsCancel on the other button lets Escape
        // close the window.
        var anlegen = new Button { Content = "Anlegen", IsDefault = true };
        anlegen.Classes.Add("Messing");
        ToolTip.SetTip(anlegen, "Legt die Warengruppe an.");
        anlegen.Click += (_, _) => Anlegen();

        var abbrechen = new Button { Content = "Abbrechen", IsCancel = true };
        ToolTip.SetTip(abbrechen, "Schließt das Fenster ohne Änderung.");
        abbrechen.Click += (_, _) => Close();

        var knoepfe = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 10,
            HorizontalAlignment = HorizontalAlignment.Right,
            Margin = new Thickness(0, 14, 0, 0),
        };
        // The cancel button is added first, so the create button ends up on the right.
        knoepfe.Children.Add(abbrechen);
        knoepfe.Children.Add(anlegen);

        var beschriftung = new TextBlock
        {
            Text = "Name",
            FontSize = 12,
            Margin = new Thickness(0, 10, 0, 3),
        };
        beschriftung.Classes.Add("Leise");

        var inhalt = new StackPanel { Margin = new Thickness(22, 18) };
        inhalt.Children.Add(titel);
        inhalt.Children.Add(beschriftung);
        inhalt.Children.Add(_name);
        inhalt.Children.Add(_fehler);
        inhalt.Children.Add(knoepfe);
        Content = inhalt;

        // The name box gets focus as soon as the window opens, so typing can start immediately.
        Opened += (_, _) => _name.Focus();
    }

    private void Anlegen()
    {
        // A null text counts as empty, and trimming stores "  Ringe " as "Ringe".
        var name = (_name.Text ?? "").Trim();
        if (name == "")
        {
            _fehler.Text = "Bitte einen Namen eintragen.";
            return;
        }
        // AsEnumerable loads all groups into memory, so the comparison uses .NET's
        // OrdinalIgnoreCase, and "ringe" matches an existing "Ringe".
        if (App.Db.Warengruppen.AsEnumerable()
            .Any(w => string.Equals(w.Name, name, StringComparison.OrdinalIgnoreCase)))
        {
            _fehler.Text = "Diese Warengruppe gibt es schon.";
            return;
        }

        Ergebnis = new Warengruppe { Name = name };
        // The group is written through a short-lived context opened on the standard path, not
        // through App.Db. The context is disposed right after SaveChanges.
        using (var db = BrataZaDb.Oeffnen(BrataZaDb.StandardPfad()))
        {
            db.Warengruppen.Add(Ergebnis);
            db.SaveChanges();
        }
        Close();
    }
}
