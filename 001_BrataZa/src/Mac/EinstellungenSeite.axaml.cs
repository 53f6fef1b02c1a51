using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using Microsoft.EntityFrameworkCore;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform.Storage;
using BrataZa.Core;
using BrataZa.Core.Daten;
using BrataZa.Core.Dienste;
using BrataZa.Core.Modelle;

namespace BrataZa.Mac;

/// Die Reiter von Einstellungen und Stammdaten -- eine einzige, beständige Seite
/// mit aufklappbaren Bereichen.
public partial class EinstellungenSeite : UserControl
{
    private readonly BrataZaDb _db = App.Db;
    private readonly ObservableCollection<Warengruppe> _warengruppen = [];
    private readonly List<string> _zahlFehler = [];
    private bool _rechnungsMailSetzen, _anbieterWirdGesetzt;
    public event Action? EinstellungenGespeichert;
    private static readonly decimal[] MwStSaetze = [19, 7, 0];
    private static readonly CultureInfo De = CultureInfo.GetCultureInfo("de-DE");
    /// Die Titel der aufgeklappten Bereiche -- bleiben über das erneute Öffnen der Seite erhalten.
    private static readonly HashSet<string> Offen = [];

    public EinstellungenSeite()
    {
        InitializeComponent();
        // Items keep the order of MwStSaetze, so a list index maps back to its rate. "0.#" shows
        // 19 as "19 %" and 7.5 as "7,5 %".
        MwStAuswahl.ItemsSource = MwStSaetze.Select(s => s.ToString("0.#", De) + " %").ToList();
        AnbieterAuswahl.ItemsSource = MailAnbieter.Alle;
        Warengruppen.ItemsSource = _warengruppen;
        DatenbankPfad.Text = "Ihre Daten liegen in: " + BrataZaDb.StandardPfad();
        // Open state lives in the static Offen set, keyed by header title, so it survives new
        // instances of this page. Expanders that share a title also share that state.
        foreach (Expander k in Klappen)
        {
            // The header must be a string, or this cast throws.
            string titel = (string)k.Header!;
            // Restored before the handler is attached, so restoring does not write back into
            // Offen.
            k.IsExpanded = Offen.Contains(titel);
            k.PropertyChanged += (_, e) =>
            {
                if (e.Property == Expander.IsExpandedProperty)
                    if (k.IsExpanded) Offen.Add(titel);
                    else Offen.Remove(titel);
            };
        }
    }

    /// Alles Aufklappbare dieser Seite.
    public IEnumerable<Expander> Klappen => Inhalt.Children.OfType<Expander>();

    /// Die Spitzenebene dieser Seite -- fehlt sie, dient `Meldung.Hauptfenster` als Rückfall.
    private TopLevel? Oben => TopLevel.GetTopLevel(this) ?? Meldung.Hauptfenster;

    /// Bei jedem Öffnen frisch anzeigen; die Fehler- und Hinweisfelder
    /// gehen leer auf -- eine alte Fehlermeldung oder ein alter Erfolgstext bleibt sonst stehen.
    public void Zeigen()
    {
        Gespeichert.Text = "";
        FehlerText.Text = "";
        TestmailText.Text = "";
        Anzeigen();
    }

}
