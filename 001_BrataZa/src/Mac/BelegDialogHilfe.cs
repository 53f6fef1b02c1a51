/*
 * Builds the shared parts of the Mac dialog windows in code. Einrichten sizes and titles a window,
 * the text and button helpers create styled controls, Tabelle and the column helpers assemble a
 * DataGrid, and Fuss and Rahmen dock the pieces into the window layout. Brushes and the heading
 * font come from the running application's resources, so every helper needs Application.Current to
 * be set. FehlerBand hands out both the border and its inner TextBlock, and FehlerSetzen needs
 * that same pair later to show or hide a message.
 */
using Avalonia;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.Styling;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace BrataZa.Mac;

/// <summary>Gemeinsamer Rahmen für Mac-Dialoge:
/// einheitliche Fenstermaße, Kopfzeilen, Gitter, Fehlerband, Fußleiste und Speicherpfade.</summary>
internal static class BelegDialogHilfe
{
    /// <summary>
    /// Searches the application's resource tree for the key; a value that is not a brush makes the
    /// cast throw.
    /// </summary>
    private static IBrush Pinsel(string name) =>
        (IBrush)Application.Current!.FindResource(name)!;

    /// <summary>Einheitliche Fenstermaße.</summary>
    public static void Einrichten(Window w, string titel, double breite, double hoehe, double minBreite, double minHoehe)
    {
        w.Title = titel;
        w.Width = breite;
        w.Height = hoehe;
        w.MinWidth = minBreite;
        w.MinHeight = minHoehe;
        // Keeps the dialog out of the taskbar, and CenterOwner centres it over the window that
        // opens it.
        w.ShowInTaskbar = false;
        w.WindowStartupLocation = WindowStartupLocation.CenterOwner;
        w.Background = Pinsel("Karte");
    }

    public static TextBlock Titel(string text) => new()
    {
        Text = text,
        FontSize = 17,
        FontWeight = FontWeight.SemiBold,
        FontFamily = (FontFamily)Application.Current!.FindResource("Ueberschrift")!,
    };

    /// <summary>
    /// With no margin given, the text gets 2 pixels of space above and 10 below, which separates an
    /// explanation from what follows.
    /// </summary>
    public static TextBlock Leise(string text, Thickness? rand = null) => new()
    {
        Text = text,
        TextWrapping = TextWrapping.Wrap,
        Foreground = Pinsel("TextLeise"),
        Margin = rand ?? new Thickness(0, 2, 0, 10),
    };

    /// <summary>
    /// The 10 pixels above and 3 below place this label close to the input under it and away from
    /// the field before it.
    /// </summary>
    public static TextBlock Feld(string text) => new()
    {
        Text = text,
        FontSize = 12,
        Foreground = Pinsel("TextLeise"),
        Margin = new Thickness(0, 10, 0, 3),
    };

    public static Button Knopf(string text, string tipp, bool messing = false)
    {
        var b = new Button { Content = text };
        // This only adds the Messing style class; how the button looks depends on styles that
        // match that class.
        if (messing) b.Classes.Add("Messing");
        ToolTip.SetTip(b, tipp);
        return b;
    }

    public static Border FehlerBand(out TextBlock text)
    {
        // The caller keeps this TextBlock through the out parameter and passes it to FehlerSetzen
        // together with the returned border.
        text = new TextBlock
        {
            TextWrapping = TextWrapping.Wrap,
            Foreground = new SolidColorBrush(Color.Parse("#8A2B1E")),
        };
        // The band starts hidden, so it takes no space until FehlerSetzen gives it text.
        return new Border
        {
            IsVisible = false,
            Background = new SolidColorBrush(Color.Parse("#FBEDEA")),
            BorderBrush = new SolidColorBrush(Color.Parse("#E3B8AF")),
            BorderThickness = new Thickness(1),
            Padding = new Thickness(10, 6),
            Margin = new Thickness(0, 0, 0, 8),
            Child = text,
        };
    }

    public static void FehlerSetzen(Border band, TextBlock text, string inhalt)
    {
        text.Text = inhalt;
        // Only the exact empty string hides the band; null or whitespace-only text leaves it
        // visible.
        band.IsVisible = inhalt != "";
    }

    /// <summary>Gemeinsame Grundform der Tabellen: Kartenhintergrund, rechtsbündige Zahlen.</summary>
    public static DataGrid Tabelle(bool nurLesen = true)
    {
        // Grids are read-only by default, and only one row can be selected at a time.
        var g = new DataGrid
        {
            IsReadOnly = nurLesen,
            CanUserResizeColumns = true,
            CanUserSortColumns = true,
            SelectionMode = DataGridSelectionMode.Single,
            GridLinesVisibility = DataGridGridLinesVisibility.Horizontal,
            Background = Pinsel("Karte"),
        };
        // The right-alignment style lives on this grid only. Columns marked by Spalte(rechts: true)
        // are right-aligned only inside a grid built here.
        g.Styles.Add(new Style(x => x.OfType<DataGridCell>().Class("Zahl"))
        { Setters = { new Setter(ContentControl.HorizontalContentAlignmentProperty, HorizontalAlignment.Right) } });
        return g;
    }

    /// <summary>
    /// Binds a text column to a property path, and the binding is OneWay for read-only columns and
    /// TwoWay for editable ones. A positive breite gives a fixed pixel width; otherwise the column
    /// takes a star share breit of the remaining space, so columns with breit 1 and 2 split that
    /// space 1:2.
    /// </summary>
    public static DataGridTextColumn Spalte(DataGrid g, string kopf, string pfad, double breite = 0,
        bool rechts = false, string? format = null, bool nurLesen = true, double breit = 1)
    {
        var c = new DataGridTextColumn
        {
            Header = kopf,
            Binding = new Avalonia.Data.Binding(pfad) { StringFormat = format, Mode = nurLesen ? Avalonia.Data.BindingMode.OneWay : Avalonia.Data.BindingMode.TwoWay },
            IsReadOnly = nurLesen,
            Width = breite > 0 ? new DataGridLength(breite) : new DataGridLength(breit, DataGridLengthUnitType.Star),
        };
        // The Zahl class matches the right-alignment style that Tabelle adds to its grid.
        if (rechts) c.CellStyleClasses.Add("Zahl");
        g.Columns.Add(c);
        return c;
    }

    /// <summary>Haken-Spalte für Auswahl mit Sortierung über den Pfad.</summary>
    public static void HakenSpalte(DataGrid g, string kopf, string pfad, double breite = 40)
    {
        // The column itself is read-only, so the grid never enters edit mode, but the checkbox's
        // TwoWay binding writes a click straight to the bound property. SortMemberPath lets the
        // column sort by the same path, because a template column has nothing else to sort by.
        g.Columns.Add(new DataGridTemplateColumn
        {
            Header = kopf,
            Width = new DataGridLength(breite),
            CellTemplate = new FuncDataTemplate<object>((_, _) => new CheckBox
            {
                HorizontalAlignment = HorizontalAlignment.Center,
                [!ToggleButton.IsCheckedProperty] = new Avalonia.Data.Binding(pfad) { Mode = Avalonia.Data.BindingMode.TwoWay },
            }),
            IsReadOnly = true,
            SortMemberPath = pfad,
        });
    }

    public static async Task<string?> SpeicherPfad(Window owner, string titel, string vorschlag, string endung, string typ)
    {
        // Returns null when the user cancels the picker or the chosen file has no local path. The
        // extension is passed without a dot, for example "pdf" becomes the filter "*.pdf".
        var datei = await owner.StorageProvider.SaveFilePickerAsync(new FilePickerSaveOptions
        {
            Title = titel,
            SuggestedFileName = vorschlag,
            DefaultExtension = endung,
            FileTypeChoices = new[] { new FilePickerFileType(typ) { Patterns = new[] { "*." + endung } } },
        });
        return datei?.TryGetLocalPath();
    }

    /// <summary>Fußleiste: Knöpfe links und rechts des Fensters.</summary>
    public static DockPanel Fuss(IEnumerable<Control> links, IEnumerable<Control> rechts)
    {
        // The left group is docked left and the right group is added last. That way it fills the
        // rest of the bar and aligns its buttons to the right edge.
        var l = new StackPanel { Orientation = Avalonia.Layout.Orientation.Horizontal, Spacing = 8 };
        foreach (var k in links) l.Children.Add(k);
        var r = new StackPanel { Orientation = Avalonia.Layout.Orientation.Horizontal, Spacing = 8, HorizontalAlignment = HorizontalAlignment.Right };
        foreach (var k in rechts) r.Children.Add(k);
        var fuss = new DockPanel { Margin = new Thickness(0, 14, 0, 0) };
        DockPanel.SetDock(l, Dock.Left);
        fuss.Children.Add(l);
        fuss.Children.Add(r);
        return fuss;
    }

    /// <summary>Fenster-Rahmen: innen wird mit Docks aufgebaut.</summary>
    public static DockPanel Rahmen(params (Control control, Dock? dock)[] teile)
    {
        // Parts are docked in the order given, and the last part fills the remaining space. A part
        // with a null dock keeps the DockPanel default, which is Left unless it is the filling
        // last child.
        var panel = new DockPanel { Margin = new Thickness(22, 18) };
        foreach (var (control, dock) in teile)
        {
            if (dock is { } d) DockPanel.SetDock(control, d);
            panel.Children.Add(control);
        }
        return panel;
    }
}
