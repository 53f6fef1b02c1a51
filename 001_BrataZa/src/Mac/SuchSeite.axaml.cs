/*
 * Searches customers, articles, invoices, offers and calculations through the core services and
 * shows each group in its own grid, with the hit count in the group's heading. Typing restarts a
 * 450 ms timer whenever the trimmed text has at least two characters, and the timer's tick runs
 * the search. Enter runs it at once. The last term is kept so Zeigen can repeat it. Double-tapping
 * a row or pressing Enter in a grid raises Oeffnen with a kind string and the row's id.
 */
using System;
using System.Linq;
using System.Globalization;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Threading;
using BrataZa.Core.Dienste;
using BrataZa.Core.Modelle;

namespace BrataZa.Mac;

/// <summary>Suche über Kunden, Artikel, Rechnungen, Angebote und Kalkulationen.</summary>
public partial class SuchSeite : UserControl
{
    private static readonly CultureInfo De = CultureInfo.GetCultureInfo("de-DE");
    /// <summary>
    /// Debounce timer, stopped and restarted on every text change, so a search runs only after 450
    /// ms without typing.
    /// </summary>
    private readonly DispatcherTimer _timer = new() { Interval = TimeSpan.FromMilliseconds(450) };
    /// <summary>
    /// Last trimmed term that was searched. Leeren empties it, and Zeigen repeats the search only
    /// when it has two or more characters.
    /// </summary>
    private string _gesucht = "";

    public event Action<string, int>? Oeffnen;

    public SuchSeite()
    {
        InitializeComponent();
        // Stopping first makes the timer fire once per pause instead of every 450 ms.
        _timer.Tick += (_, _) => { _timer.Stop(); Suchen(Suchfeld.Text ?? ""); };
        Leeren();
    }

    /// <summary>Fokus ins Suchfeld, beim erneuten Aufrufen kommt das letzte Ergebnis zurück.</summary>
    public void Zeigen()
    {
        if (_gesucht.Length >= 2) Suchen(_gesucht);
        Suchfeld.Focus();
        Suchfeld.CaretIndex = Suchfeld.Text?.Length ?? 0;
    }

    public void Suchen(string text)
    {
        text = text.Trim();
        // Comparing trimmed text means a term passed in from outside is written into the box,
        // while surrounding spaces alone cause no rewrite.
        if (Suchfeld.Text?.Trim() != text)
        {
            // von außen angestoßen
            Suchfeld.Text = text;
        }
        _timer.Stop();
        // Only an empty term resets the page. A one-character term from Enter or from a caller is
        // still searched.
        if (text.Length == 0) { Leeren(); return; }

        _gesucht = text;
        var stamm = new StammdatenDienst(App.Db);
        var kunden = stamm.SucheKunden(text, true);
        var artikel = stamm.SucheArtikel(text, true)
            .Select(a => new SuchArtikelZeile(a.Id, a.Artikelnummer, a.Bezeichnung, a.Warengruppe?.Name ?? ""))
            .ToList();
        var belege = new BelegDienst(App.Db);
        // Invoices and offers are merged and sorted newest first, with ties going to the higher
        // id, so ids 7 and 9 on the same date list 9 first. An empty number marks a draft. Amounts
        // use German format, so 1234.5 becomes "1.234,50 €".
        var belegTreffer = belege.Liste(Belegart.Rechnung, text)
            .Concat(belege.Liste(Belegart.Angebot, text))
            .OrderByDescending(b => b.Datum).ThenByDescending(b => b.Id)
            .Select(b => new SuchBelegZeile(b.Id, ArtText(b.Art),
                b.Nummer == "" ? "(Entwurf)" : b.Nummer, b.Datum.ToString("dd.MM.yyyy"),
                b.Kundenname, b.SummeBrutto.ToString("N2", De) + " €"))
            .ToList();
        var kalk = new KalkulationDienst(App.Db).Liste(text)
            .Select(k => new SuchKalkulationZeile(k.Id, k.Titel == "" ? "(ohne Titel)" : k.Titel,
                k.Datum.ToString("dd.MM.yyyy"), k.Kunde?.Anzeigename ?? ""))
            .ToList();

        Ueberschrift.Text = $"Suche nach „{text}“";
        var gesamt = kunden.Count + artikel.Count + belegTreffer.Count + kalk.Count;
        Hinweis.Text = gesamt == 0 ? "Nichts gefunden. Versuchen Sie einen kürzeren Suchbegriff."
                                  : "Doppelklick öffnet den Eintrag.";
        KundenTitel.Text = $"Kunden ({kunden.Count})";
        ArtikelTitel.Text = $"Artikel ({artikel.Count})";
        BelegeTitel.Text = $"Rechnungen und Angebote ({belegTreffer.Count})";
        KalkulationenTitel.Text = $"Kalkulationen ({kalk.Count})";
        Kunden.ItemsSource = kunden;
        Artikel.ItemsSource = artikel;
        Belege.ItemsSource = belegTreffer;
        Kalkulationen.ItemsSource = kalk;
    }

    /// <summary>
    /// Stornorechnung gets a short label, and any other kind falls back to its enum name.
    /// </summary>
    private static string ArtText(Belegart art) => art switch
    {
        Belegart.Rechnung => "Rechnung",
        Belegart.Stornorechnung => "Storno",
        Belegart.Angebot => "Angebot",
        _ => art.ToString()
    };

    /// <summary>
    /// Resets the headings without counts and unbinds all four grids.
    /// </summary>
    private void Leeren()
    {
        _gesucht = "";
        Ueberschrift.Text = "Suche";
        Hinweis.Text = "Geben Sie mindestens zwei Buchstaben ein. Doppelklick öffnet den Eintrag.";
        KundenTitel.Text = "Kunden";
        ArtikelTitel.Text = "Artikel";
        BelegeTitel.Text = "Rechnungen und Angebote";
        KalkulationenTitel.Text = "Kalkulationen";
        Kunden.ItemsSource = null;
        Artikel.ItemsSource = null;
        Belege.ItemsSource = null;
        Kalkulationen.ItemsSource = null;
    }

    private void Suchfeld_TextChanged(object? sender, TextChangedEventArgs e)
    {
        _timer.Stop();
        if ((Suchfeld.Text ?? "").Trim().Length >= 2) _timer.Start();
    }

    private void Suchfeld_KeyDown(object? sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter && !string.IsNullOrWhiteSpace(Suchfeld.Text))
        {
            Suchen(Suchfeld.Text!);
            e.Handled = true;
        }
    }

    private void Kunde_Oeffnen(object? sender, TappedEventArgs e) => TrefferOeffnen(Kunden);
    private void Artikel_Oeffnen(object? sender, TappedEventArgs e) => TrefferOeffnen(Artikel);
    private void Beleg_Oeffnen(object? sender, TappedEventArgs e) => TrefferOeffnen(Belege);
    private void Kalkulation_Oeffnen(object? sender, TappedEventArgs e) => TrefferOeffnen(Kalkulationen);

    /// <summary>
    /// Shared Enter handler for the grids, where the sender is the grid itself.
    /// </summary>
    private void Liste_KeyDown(object? sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter && sender is DataGrid liste)
        {
            TrefferOeffnen(liste);
            e.Handled = true;
        }
    }

    private void TrefferOeffnen(DataGrid liste)
    {
        // The customer grid binds Kunde objects directly, while the other grids bind row records.
        // The row's type decides the kind string. With no selection, no case matches and nothing
        // is raised.
        switch (liste.SelectedItem)
        {
            case Kunde k: Oeffnen?.Invoke("Kunde", k.Id); break;
            case SuchArtikelZeile a: Oeffnen?.Invoke("Artikel", a.Id); break;
            case SuchBelegZeile b: Oeffnen?.Invoke("Beleg", b.Id); break;
            case SuchKalkulationZeile k: Oeffnen?.Invoke("Kalkulation", k.Id); break;
        }
    }
}
