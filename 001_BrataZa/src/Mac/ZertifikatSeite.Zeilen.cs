/*
 * Builds the row controls for the certificate page in code rather than markup: one grid for a
 * gemstone row and one for a precious-metal row. Every field is bound by property name, so each
 * row reads and writes whatever object becomes its DataContext, such as the ZertifikatSteinZeile
 * an items control assigns to the row. The two helpers stack a small caption above a field and
 * place it in a grid cell, or create an editable combo box with its list and value bound.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;

namespace BrataZa.Mac;
public partial class ZertifikatSeite : UserControl
{
    /// <summary>
    /// Each read creates a new template. The lambda ignores the item and scope: the built row never
    /// touches the item directly and relies only on the bindings resolving against the DataContext
    /// that Avalonia gives the generated row.
    /// </summary>
    public FuncDataTemplate<ZertifikatSteinZeile> SteinVorlage =>
        new FuncDataTemplate<ZertifikatSteinZeile>((stein, scope) => SteinZeileAufbauen());

    private Control SteinZeileAufbauen()
    {
        // There are six columns: fixed widths for count, stone, cut and carat, Auto for the remove
        // button, and a star column that takes the leftover width. The second row reuses columns 1
        // to 5.
        var raster = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("58,150,150,80,Auto,*"),
            RowDefinitions = new RowDefinitions("Auto,Auto")
        };

        var anzahl = new TextBox { Classes = { "Zahl" } };
        anzahl.Bind(TextBox.TextProperty, new Binding("AnzahlText"));
        raster.Children.Add(Spalte(0, 0, "Anzahl", anzahl));

        raster.Children.Add(Spalte(0, 1, "Edelstein", Auswahl("Steinarten", "Steinart")));
        raster.Children.Add(Spalte(0, 2, "Schliff", Auswahl("Schliffe", "Schliff")));

        var karat = new TextBox { Classes = { "Zahl" } };
        karat.Bind(TextBox.TextProperty, new Binding("KaratText"));
        ToolTip.SetTip(karat, "Bei mehreren Steinen das Gesamtgewicht");
        raster.Children.Add(Spalte(0, 3, "Karat (ct)", karat));

        var entfernen = new Button
        {
            Classes = { "Link" },
            Content = "✕",
            VerticalAlignment = VerticalAlignment.Bottom,
            Margin = new Thickness(0, 0, 0, 4)
        };
        // All rows share this one handler and it captures nothing, so the handler has to find out
        // which row to remove from the sender.
        entfernen.Click += SteinEntfernen_Click;
        ToolTip.SetTip(entfernen, "Zeile entfernen");
        Grid.SetColumn(entfernen, 4);
        raster.Children.Add(entfernen);

        raster.Children.Add(Spalte(1, 1, "Farbe", Auswahl("Farben", "Farbe")));
        raster.Children.Add(Spalte(1, 2, "Reinheit", Auswahl("Reinheiten", "Reinheit")));

        var bemerkung = new TextBox();
        bemerkung.Bind(TextBox.TextProperty, new Binding("Bemerkung"));
        var bemerkungSpalte = Spalte(1, 3, "Bemerkung (z. B. Labor-Zertifikat Nr.)", bemerkung);
        // Spanning three columns runs the remark field from column 3 across the button column and
        // into the star column.
        Grid.SetColumnSpan(bemerkungSpalte, 3);
        raster.Children.Add(bemerkungSpalte);

        // If the "Linie" resource is missing or is not a brush, the cast gives null and the bottom
        // separator line is not drawn.
        return new Border
        {
            BorderBrush = this.FindResource("Linie") as IBrush,
            BorderThickness = new Thickness(0, 0, 0, 1),
            Padding = new Thickness(0, 0, 0, 6),
            Margin = new Thickness(0, 0, 0, 6),
            Child = raster
        };
    }

    /// <summary>Eine Edelmetallzeile: Metall, Legierung, Gewicht und Entfernen.</summary>
    private Control MetallZeileAufbauen()
    {
        var raster = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("120,170,120,Auto,*"),
            Margin = new Thickness(0, 0, 0, 6)
        };

        // Unlike the editable Auswahl boxes, these bind SelectedItem, so the value can only be one
        // of the listed metals or alloys.
        var metall = new ComboBox { HorizontalAlignment = HorizontalAlignment.Stretch };
        metall.Bind(ItemsControl.ItemsSourceProperty, new Binding("Metalle"));
        metall.Bind(SelectingItemsControl.SelectedItemProperty, new Binding("Metall"));
        raster.Children.Add(Spalte(0, 0, "Metall", metall));

        var legierung = new ComboBox { HorizontalAlignment = HorizontalAlignment.Stretch };
        legierung.Bind(ItemsControl.ItemsSourceProperty, new Binding("Legierungen"));
        legierung.Bind(SelectingItemsControl.SelectedItemProperty, new Binding("Legierung"));
        raster.Children.Add(Spalte(0, 1, "Legierung", legierung));

        var gewicht = new TextBox { Classes = { "Zahl" } };
        gewicht.Bind(TextBox.TextProperty, new Binding("GewichtText"));
        raster.Children.Add(Spalte(0, 2, "Gewicht (g, optional)", gewicht));

        var entfernen = new Button
        {
            Classes = { "Link" },
            Content = "✕",
            VerticalAlignment = VerticalAlignment.Bottom,
            Margin = new Thickness(0, 0, 0, 6)
        };
        entfernen.Click += MetallEntfernen_Click;
        ToolTip.SetTip(entfernen, "Zeile entfernen");
        Grid.SetColumn(entfernen, 3);
        raster.Children.Add(entfernen);
        // The grid is returned without a Border, so metal rows get spacing from the grid's margin
        // but no separator line.
        return raster;
    }

    /// <summary>
    /// In row 0 the panel has only an 8-pixel right gap. Row 1 also gets 4 pixels on top, which
    /// keeps the second line of a stone row apart from the first.
    /// </summary>
    private static StackPanel Spalte(int zeile, int spalte, string titel, Control feld)
    {
        var panel = new StackPanel
        {
            Margin = zeile == 0 ? new Thickness(0, 0, 8, 0) : new Thickness(0, 4, 8, 0)
        };
        panel.Children.Add(new TextBlock { Classes = { "Klein" }, Text = titel });
        panel.Children.Add(feld);
        Grid.SetRow(panel, zeile);
        Grid.SetColumn(panel, spalte);
        return panel;
    }

    /// <summary>
    /// IsEditable with a Text binding lets the user type a value that is not in the list, and that
    /// text is written back to the bound property.
    /// </summary>
    private static ComboBox Auswahl(string quelle, string wert)
    {
        var auswahl = new ComboBox
        {
            IsEditable = true,
            HorizontalAlignment = HorizontalAlignment.Stretch
        };
        auswahl.Bind(ItemsControl.ItemsSourceProperty, new Binding(quelle));
        auswahl.Bind(ComboBox.TextProperty, new Binding(wert));
        return auswahl;
    }
}
