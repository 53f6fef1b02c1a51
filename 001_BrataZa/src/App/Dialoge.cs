using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using BrataZa.App.Seiten;
using BrataZa.Core.Dienste;
using BrataZa.Core.Modelle;

namespace BrataZa.App;

/// <summary>
/// Auswahldialoge. Die Auswahl ist ein gemeinsamer Dialog (<see cref="SuchDialog"/>),
/// der in <see cref="Kunde"/>, <see cref="Lieferant"/> und <see cref="Artikel"/> auf die gemeinsame
/// Suche zeigt.
/// </summary>
public static class Dialoge
{
    /// <summary>
    /// Wählt einen Kunden; ist er nicht dabei, kann er über den Neu-Eintrag gleich angelegt werden.
    /// Der Text im Suchfeld wird als Name übernommen, sofern er keine Ziffern enthält.
    /// </summary>
    public static Kunde? Kunde(DependencyObject quelle)
    {
        var dienst = new StammdatenDienst(App.Db);
        var dialog = new SuchDialog("Kunde auswählen",
            text => dienst.SucheKunden(text, rolle: Adressrolle.Kunde)
                .Select(k => new Treffer(k, k.Kundennummer, k.Anzeigename, (k.Plz + " " + k.Ort).Trim(), "", "")).ToList())
        { Owner = Window.GetWindow(quelle), InfoTitel = "Ort" };

        // A search text containing any digit is treated as a number lookup and not passed on as
        // the new customer's name; the null-forgiving operator hides that NeuerKunde may return
        // null.
        dialog.Neu = ("+ Neuer Kunde …", text => NeuerKunde(dialog, text.Any(char.IsDigit) ? null : text)!);
        return dialog.ShowDialog() == true ? dialog.Ergebnis as Kunde : null;
    }

    /// <summary>
    /// Legt einen neuen Kunden in einem eigenen Fenster mit der Kundenseite an; null, wenn nichts angelegt wurde.
    /// </summary>
    public static Kunde? NeuerKunde(DependencyObject quelle, string? name = null)
    {
        Kunde? neu = null;
        var seite = new KundenSeite();
        var fenster = new Window
        {
            Title = "Neuer Kunde",
            Content = seite,
            Owner = quelle as Window ?? Window.GetWindow(quelle),
            Background = (Brush)Application.Current.FindResource("Flaeche"),
            Width = 1200,
            Height = 820,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            ShowInTaskbar = false,
        };
        // Remembers and restores the window position under the key "NeueAdresse".
        Fensterplatz.Begleiten(fenster, "NeueAdresse");
        seite.FuerNeueAdresse(k =>
        {
            neu = k;
            // Closing is queued on the dispatcher so the page finishes its save callback before
            // its window goes away.
            fenster.Dispatcher.BeginInvoke(() => { if (fenster.IsVisible) fenster.Close(); });
        }, name);
        // Only a window without a saved customer asks the page whether leaving is allowed; after
        // saving, closing is never blocked.
        fenster.Closing += (_, ev) => { if (neu is null && !seite.DarfVerlassen()) ev.Cancel = true; };
        fenster.ShowDialog();
        return neu;
    }

    public static Kunde? Lieferant(DependencyObject quelle)
    {
        var dienst = new StammdatenDienst(App.Db);
        var dialog = new SuchDialog("Lieferant auswählen",
            text => dienst.SucheKunden(text, rolle: Adressrolle.Lieferant)
                .Select(k => new Treffer(k, k.Lieferantennummer, k.Anzeigename, (k.Plz + " " + k.Ort).Trim(), "", "")).ToList())
        { Owner = Window.GetWindow(quelle), InfoTitel = "Ort" };
        return dialog.ShowDialog() == true ? dialog.Ergebnis as Kunde : null;
    }

    /// <summary>
    /// <paramref name="lieferantId"/> mitgegeben filtert die Suche auf die Artikel dieses Lieferanten
    /// und zeigt deren Einkaufspreis vorn statt des Geschäftskundenpreises.
    /// </summary>
    public static Artikel? Artikel(DependencyObject quelle, int? lieferantId = null)
    {
        var dienst = new StammdatenDienst(App.Db);
        // A given supplier switches the first price column to purchase price.
        var ek = lieferantId is not null;
        var dialog = new SuchDialog("Artikel auswählen",
            text => ArtikelTreffer(dienst.SucheArtikel(text, lieferantId: lieferantId), ek), "", "Artikelsuche")
        { Owner = Window.GetWindow(quelle), InfoTitel = "Warengruppe", PreisTitel = PreisTitel(ek) };
        return dialog.ShowDialog() == true ? dialog.Ergebnis as Artikel : null;
    }

    /// <summary>
    /// Adding variant: the dialog stays a picking list and hands every chosen article to the
    /// callback, with no return value.
    /// </summary>
    public static void Artikel(DependencyObject quelle, Action<Artikel> hinzu, bool einkauf = false)
    {
        var dienst = new StammdatenDienst(App.Db);
        new SuchDialog("Artikel hinzufügen",
            text => ArtikelTreffer(dienst.SucheArtikel(text), einkauf), "", "Artikelsuche")
        { Owner = Window.GetWindow(quelle), Hinzufuegen = o => hinzu((Artikel)o), InfoTitel = "Warengruppe",
          PreisTitel = PreisTitel(einkauf) }.ShowDialog();
    }

    /// <summary>
    /// Column titles must match the order of the two price values built in ArtikelTreffer.
    /// </summary>
    public static (string erste, string zweite) PreisTitel(bool einkauf)
        => einkauf ? ("EK netto", "GK netto") : ("GK netto", "Endk. brutto");

    public static List<Treffer> ArtikelTreffer(IEnumerable<Artikel> artikel, bool einkauf)
    {
        // Settings are read once per search and shared by all hits, not once per article.
        var e = App.Db.HoleEinstellungen();
        return artikel.Select(a => ArtikelTreffer(a, einkauf, e)).ToList();
    }

    public static Treffer ArtikelTreffer(Artikel a, bool einkauf, Einstellungen e)
    {
        static string Euro(decimal? p, CultureInfo de) => p is { } v ? v.ToString("N2", de) + " €" : "";
        var de = CultureInfo.GetCultureInfo("de-DE");
        // Despite the name, this is the trade customer's price as stored, shown under the "GK
        // netto" title.
        var bruttoGk = Euro(a.PreisGeschaeftskunde, de);
        // In purchase mode, the trade price moves to the second column; otherwise the second shows
        // the retail gross price from PreisRechner.
        return new Treffer(a, a.Artikelnummer, a.Bezeichnung, a.Warengruppe?.Name ?? "",
            einkauf ? Euro(a.Einkaufspreis, de) : bruttoGk,
            einkauf ? bruttoGk : Euro(PreisRechner.EndkundenpreisBrutto(a, e), de));
    }

    /// <summary>Zahl aus einem deutschen Eingabefeld; kaputte Eingaben werden null, nie eine Ausnahme.</summary>
    public static decimal? Zahl(string text)
        => decimal.TryParse(text.Replace("€", "").Replace("%", "").Trim(), NumberStyles.Number, CultureInfo.GetCultureInfo("de-DE"), out var x) ? x : null;
}
