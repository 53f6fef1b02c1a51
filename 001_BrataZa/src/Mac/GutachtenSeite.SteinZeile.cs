/*
 * Builds the control for one entry of the stone list: a two-row Grid of captioned inputs, framed
 * by a Border with only a bottom edge. None of the bindings set a Source, so they resolve against
 * the DataContext the row inherits. The local helpers wrap each input with a small caption and
 * place it in a grid cell. The remove button routes its clicks to SteinEntfernen_Click.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;

namespace BrataZa.Mac;

public partial class GutachtenSeite : UserControl
{
    /// <summary>Eine Zeile der Steinliste: Anzahl, Edelstein, Schliff, Karat und Wert, darunter Farbe, Reinheit und Bemerkung.</summary>
    private Control BaueSteinZeile()
    {
        // The five fixed widths hold the first-row fields, Auto sizes the remove button, and the
        // star column takes any remaining width.
        var raster = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("58,150,150,80,120,Auto,*"),
            RowDefinitions = new RowDefinitions("Auto,Auto")
        };

        raster.Children.Add(Feld(0, 0, "Anzahl", ZahlFeld("Anzahl")));
        raster.Children.Add(Feld(0, 1, "Edelstein", Auswahl("EdelsteinVorschlaege", "Edelstein")));
        raster.Children.Add(Feld(0, 2, "Schliff", Auswahl("SchliffVorschlaege", "Schliff")));

        var karat = ZahlFeld("GewichtKarat");
        ToolTip.SetTip(karat, "Bei mehreren Steinen das Gesamtgewicht");
        raster.Children.Add(Feld(0, 3, "Karat (ct)", karat));

        var wert = ZahlFeld("Wert");
        ToolTip.SetTip(wert, "Wert dieser Zeile, bei mehreren Steinen zusammen");
        raster.Children.Add(Feld(0, 4, "Wert (€)", wert));

        // The button goes straight into the grid without Feld, so it has no caption; bottom
        // alignment keeps it level with the input boxes rather than their captions.
        var entfernen = new Button
        {
            Content = "✕",
            VerticalAlignment = VerticalAlignment.Bottom,
            Margin = new Thickness(0, 0, 0, 4)
        };
        entfernen.Classes.Add("Link");
        entfernen.Click += SteinEntfernen_Click;
        ToolTip.SetTip(entfernen, "Zeile entfernen");
        Grid.SetColumn(entfernen, 5);
        raster.Children.Add(entfernen);

        // The second row starts at column 1, so the cell under Anzahl stays empty.
        raster.Children.Add(Feld(1, 1, "Farbe", Auswahl("FarbVorschlaege", "Farbe")));
        raster.Children.Add(Feld(1, 2, "Reinheit", Auswahl("ReinheitVorschlaege", "Reinheit")));

        var bemerkung = new TextBox();
        bemerkung.Bind(TextBox.TextProperty, new Binding("Bemerkung"));
        var bemerkungsFeld = Feld(1, 3, "Bemerkung (z. B. Zertifikat, Behandlung)", bemerkung);
        // A span of 4 from column 3 covers the Karat, Wert, button and star columns.
        Grid.SetColumnSpan(bemerkungsFeld, 4);
        raster.Children.Add(bemerkungsFeld);

        var rahmen = new Border
        {
            BorderThickness = new Thickness(0, 0, 0, 1),
            Padding = new Thickness(0, 0, 0, 6),
            Margin = new Thickness(0, 0, 0, 6),
            Child = raster
        };
        // The type check skips the brush when the resource is missing or is not a brush, and then
        // no bottom line is drawn.
        if (this.FindResource("Linie") is IBrush linie)
            rahmen.BorderBrush = linie;
        return rahmen;

        static StackPanel Feld(int zeile, int spalte, string beschriftung, Control eingabe)
        {
            var beschriftungsText = new TextBlock { Text = beschriftung };
            beschriftungsText.Classes.Add("Klein");
            var feld = new StackPanel
            {
                Margin = zeile == 0 ? new Thickness(0, 0, 8, 0) : new Thickness(0, 4, 8, 0)
            };
            feld.Children.Add(beschriftungsText);
            feld.Children.Add(eingabe);
            Grid.SetRow(feld, zeile);
            Grid.SetColumn(feld, spalte);
            return feld;
        }

        static TextBox ZahlFeld(string pfad)
        {
            var zahl = new TextBox();
            zahl.Classes.Add("Zahl");
            zahl.Bind(TextBox.TextProperty, new Binding(pfad));
            return zahl;
        }

        static ComboBox Auswahl(string vorschlaege, string pfad)
        {
            // IsEditable allows text outside the suggestions; Text carries the value, while
            // ItemsSource only offers choices.
            var auswahl = new ComboBox { IsEditable = true, HorizontalAlignment = HorizontalAlignment.Stretch };
            auswahl.Bind(ItemsControl.ItemsSourceProperty, new Binding(vorschlaege));
            auswahl.Bind(ComboBox.TextProperty, new Binding(pfad));
            return auswahl;
        }
    }
}
