using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;

namespace BrataZa.App;

/// <summary>
/// Suche in Kunden, Artikeln und verkauften Schmuckstücken: ein Suchfeld, eine Trefferliste,
/// per Doppelklick, Eingabetaste oder „Übernehmen“ übernehmen.
/// </summary>
public class SuchDialog : Window
{
    private readonly Func<string, List<Treffer>> _suchen;
    private readonly ListView _liste = new();
    private readonly GridView _spalten = new();
    private readonly TextBlock _anzahl = new() { Margin = new Thickness(0, 8, 0, 0) };
    private readonly Button _neuKnopf = new() { Visibility = Visibility.Collapsed, Padding = new Thickness(12, 4, 12, 4) };
    private (string Text, Func<string, object> Anlegen)? _neu;

    public TextBox Suche { get; } = new();
    public Button UebernehmenKnopf { get; } = new() { Content = "Übernehmen", IsDefault = true, Padding = new Thickness(12, 4, 12, 4), Margin = new Thickness(8, 0, 0, 0) };

    /// <summary>Der gewählte Wert: Kunde, Artikel oder ZertifikatQuelle.</summary>
    public object? Ergebnis { get; private set; }

    /// <summary>Die Überschrift der dritten Spalte.</summary>
    public string InfoTitel { get; init; } = "";

    /// <summary>Die Überschriften der beiden Preisspalten; leer bleiben sie weg.</summary>
    public (string Erste, string Zweite) PreisTitel { get; init; } = ("", "");

    /// <summary>Gesetzt, bleibt der Dialog offen und reicht jeden übernommenen Wert hierhin.</summary>
    public Action<object>? Hinzufuegen { get; init; }

    /// <summary>Knopftext und Anlegen eines neuen Eintrags aus dem Suchtext.</summary>
    public (string Text, Func<string, object> Anlegen)? Neu
    {
        get => _neu;
        set
        {
            _neu = value;
            _neuKnopf.Content = value?.Text;
            _neuKnopf.Visibility = value is null ? Visibility.Collapsed : Visibility.Visible;
        }
    }

    public SuchDialog(string titel, Func<string, List<Treffer>> suchen, string vorgabe = "", string platz = "Suche")
    {
        _suchen = suchen;
        Title = titel;
        Width = 900; Height = 600;
        ShowInTaskbar = false;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        Fensterplatz.Begleiten(this, platz);

        _liste.View = _spalten;
        _liste.MouseDoubleClick += (_, _) => Uebernehmen();
        Suche.TextChanged += (_, _) => Fuellen();
        UebernehmenKnopf.Click += (_, _) => Uebernehmen();
        _neuKnopf.Click += (_, _) =>
        {
            if (_neu is not { } neu || neu.Anlegen(Suche.Text.Trim()) is not { } angelegt) return;
            Ergebnis = angelegt;
            DialogResult = true;
        };
        var abbrechen = new Button { Content = "Abbrechen", IsCancel = true, Padding = new Thickness(12, 4, 12, 4) };

        var unten = new DockPanel { Margin = new Thickness(0, 12, 0, 0) };
        var rechts = new StackPanel { Orientation = Orientation.Horizontal };
        rechts.Children.Add(abbrechen);
        rechts.Children.Add(UebernehmenKnopf);
        DockPanel.SetDock(rechts, Dock.Right);
        unten.Children.Add(rechts);
        unten.Children.Add(new ContentControl { Content = _neuKnopf, HorizontalAlignment = HorizontalAlignment.Left });

        var inhalt = new DockPanel { Margin = new Thickness(16) };
        DockPanel.SetDock(Suche, Dock.Top);
        DockPanel.SetDock(unten, Dock.Bottom);
        DockPanel.SetDock(_anzahl, Dock.Bottom);
        inhalt.Children.Add(Suche);
        inhalt.Children.Add(unten);
        inhalt.Children.Add(_anzahl);
        inhalt.Children.Add(_liste);
        Content = inhalt;

        Loaded += (_, _) =>
        {
            Spalte("Nr.", nameof(Treffer.Nummer), 120);
            Spalte("Bezeichnung", nameof(Treffer.Bezeichnung), 300);
            Spalte(InfoTitel, nameof(Treffer.Info), 180);
            if (PreisTitel.Erste != "") Spalte(PreisTitel.Erste, nameof(Treffer.Preis), 110);
            if (PreisTitel.Zweite != "") Spalte(PreisTitel.Zweite, nameof(Treffer.Preis2), 110);
            if (Hinzufuegen is not null) { UebernehmenKnopf.Content = "Hinzufügen"; abbrechen.Content = "Fertig"; }
            Suche.Focus();
        };
        Suche.Text = vorgabe;
        Fuellen();
    }

    private void Spalte(string titel, string pfad, double breite)
        => _spalten.Columns.Add(new GridViewColumn { Header = titel, Width = breite, DisplayMemberBinding = new Binding(pfad) });

    private void Fuellen()
    {
        var treffer = _suchen(Suche.Text.Trim());
        _liste.ItemsSource = treffer;
        if (treffer.Count > 0) _liste.SelectedIndex = 0;
        _anzahl.Text = treffer.Count == 0 ? "Nichts gefunden." : $"{treffer.Count:N0} Treffer";
    }

    private void Uebernehmen()
    {
        if (_liste.SelectedItem is not Treffer treffer) return;
        if (Hinzufuegen is not null)
        {
            Hinzufuegen(treffer.Wert);
            _anzahl.Text = $"„{treffer.Bezeichnung}“ hinzugefügt.";
            Suche.Focus();
            Suche.SelectAll();
            return;
        }
        Ergebnis = treffer.Wert;
        DialogResult = true;
    }
}
