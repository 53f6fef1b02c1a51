/*
 * Shows the precious-metal purchases either as an overview list or as an edit mask, and Modus
 * switches between the two views. Anzeigen copies one Ankauf into the fields and into the fixed
 * weight rows. All change events then run through Eingabe, which builds a text signature of the
 * current mask via Stand and Signatur and recalculates only when that signature has changed.
 * HatAenderungen compares the same signature against the one taken at load time. The purchase
 * status decides what can be edited: drafts are writable, and only finalized credit notes offer
 * cancellation.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using BrataZa.Core.Dienste;
using BrataZa.Core.Modelle;

namespace BrataZa.Mac;

/// <summary>
/// Die Goldankaufseite: anbieten, eintragen, drucken und per E-Mail senden.
/// </summary>
public partial class AnkaufSeite : UserControl
{
    private readonly AnkaufDienst _dienst = new(App.Db);
    /// <summary>
    /// One row per entry of AnkaufDienst.Sorten, built once in the constructor; Anzeigen refills
    /// these rows instead of replacing the list.
    /// </summary>
    private readonly List<AnkaufZeile> _zeilen;

    /// <summary>Der gerade angezeigte Ankauf.</summary>
    private Ankauf? _ankauf;
    /// <summary>
    /// True while Anzeigen writes into the fields, so Eingabe ignores the change events those
    /// writes raise.
    /// </summary>
    private bool _laedt;
    /// <summary>
    /// Reset to false in Anzeigen; while true, HatAenderungen reports unsaved input even when the
    /// signature matches _basis.
    /// </summary>
    private bool _geaendert;
    /// <summary>
    /// True while the edit mask is shown; Seite_KeyDown reacts to Escape only then.
    /// </summary>
    private bool _bearbeiten;

    /// <summary>Stand des Kurses, der beim letzten Abruf galt.</summary>
    private DateTime? _kurseStand;

    /// <summary>
    /// _basis holds the signature taken at load time; _zuletzt holds the signature at the last
    /// recalculation.
    /// </summary>
    private string _basis = "";
    private string _zuletzt = "";

    /// <summary>
    /// Ob die Seite in den Einstellungen eingeschaltet ist.
    /// </summary>
    public static bool Sichtbar => App.Db.HoleEinstellungen().GoldschmiedeAktiv;

    public AnkaufSeite()
    {
        InitializeComponent();
        // Each row calls ZeileGeaendert on edits, which feeds the same Eingabe path as the form
        // fields.
        _zeilen = AnkaufDienst.Sorten.Select(s => new AnkaufZeile(s, ZeileGeaendert)).ToList();
        Tabelle.ItemsSource = _zeilen;
        // Tunnel routing lets the table see keys before the focused control inside it does.
        Tabelle.AddHandler(KeyDownEvent, Tabelle_KeyDown, RoutingStrategies.Tunnel);
        // Loads a fresh purchase right away, so _ankauf is set before Offen or ZustandZeigen
        // dereference it.
        Anzeigen(_dienst.Neu());
        Modus(bearbeiten: false);
    }

    /// <summary>
    /// Das Fenster, in dem die Seite liegt; sonst das Hauptfenster.
    /// </summary>
    private Window Fenster => TopLevel.GetTopLevel(this) as Window ?? Meldung.Hauptfenster;

    /// <summary>Ob die Gutschrift noch geaendert werden kann.</summary>
    private bool Offen => _ankauf!.Status == AnkaufStatus.Entwurf;

    /// <summary>
    /// Menue oeffnen: die offenen Angebote stehen oben.
    /// </summary>
    public void Zeigen()
    {
        // Reloads the list and resets the mask without calling DarfWechseln, so pending input is
        // dropped without a prompt.
        UebersichtLaden();
        Anzeigen(_dienst.Neu());
        Modus(false);
    }

    /// <summary>
    /// Wechsel zwischen Liste und Eingabemaske sowie die Schaltflaechen
    /// dazu.
    /// </summary>
    private void Modus(bool bearbeiten)
    {
        _bearbeiten = bearbeiten;
        // The list controls and the edit controls are always set to opposite visibility.
        UebersichtBereich.IsVisible = UebersichtKnoepfe.IsVisible = AnkaufbuchKnopf.IsVisible = !bearbeiten;
        BearbeitenBereich.IsVisible = BearbeitenKnoepfe.IsVisible = ZurUebersichtKnopf.IsVisible = bearbeiten;
    }

    /// <summary>
    /// Übersicht mit den Ankaufangeboten neu aufbauen.
    /// </summary>
    private void UebersichtLaden()
    {
        // The amount column uses the stored Betrag once a credit note exists, and the computed
        // Auszahlungsbetrag for an offer.
        var liste = _dienst.Liste().Select(a => new AnkaufListenZeile(a,
            a.Nummer,
            a.Datum.ToString("dd.MM.yyyy", De),
            a.Name != "" ? a.Name : "(ohne Namen)",
            a.Status switch
            {
                AnkaufStatus.Festgeschrieben => $"Gutschrift {a.GutschriftNummer} vom {a.GutschriftDatum:dd.MM.yyyy}",
                AnkaufStatus.Storniert => $"Gutschrift {a.GutschriftNummer} – storniert",
                _ => "Angebot (vorläufig)",
            },
            // eine stornierte Gutschrift schreibt nichts aus und taucht im
            // Ankaufbuch nicht auf; mit dem rueckgerechneten Auszahlungsbetrag stuende
            // sie fuer Geld, das nie geflossen ist
            a.Status == AnkaufStatus.Storniert ? "0,00 €"
                : (a.IstGutschrift ? a.Betrag : AnkaufDienst.Auszahlungsbetrag(a)).ToString("N2", De) + " €")).ToList();
        AnkaufTabelle.ItemsSource = liste;
        UebersichtHinweis.Text = liste.Count == 0
            ? "Noch keine Ankäufe. Klicken Sie oben auf „+ Neuer Ankauf“, tragen Sie die Gewichte ein und drucken Sie das Ankaufangebot."
            : "Doppelklick öffnet einen Ankauf. Offene Angebote stehen oben; dort tragen Sie später die Analyse der Scheideanstalt ein und erstellen die endgültige Gutschrift.";
    }

    /// <summary>Den gewaehlten Ankauf in der Eingabemaske oeffnen.</summary>
    private void Oeffnen()
    {
        // Does nothing when no row is selected.
        if (AnkaufTabelle.SelectedItem is not AnkaufListenZeile zeile) return;
        Anzeigen(zeile.Ankauf);
        Modus(bearbeiten: true);
    }

    private void AnkaufTabelle_DoubleTapped(object? sender, TappedEventArgs e) => Oeffnen();

    private void AnkaufTabelle_KeyDown(object? sender, KeyEventArgs e)
    {
        if (e.Key != Key.Enter) return;
        // Marks Enter as handled before opening, so no later handler processes the same key.
        e.Handled = true;
        Oeffnen();
    }

    /// <summary>
    /// Einen Ankauf nach seiner ID oeffnen.
    /// </summary>
    public void Auswaehlen(int id)
    {
        // An unknown ID returns silently and leaves the page as it was.
        var a = _dienst.Laden(id);
        if (a is null) return;
        // Refreshes the list first, so it is up to date when the user goes back to the overview.
        UebersichtLaden();
        Anzeigen(a);
        Modus(bearbeiten: true);
        // Overrides the value Anzeigen set: a saved draft without analysis values opens here with
        // the analysis section collapsed.
        AnalyseKlappe.IsExpanded = AnkaufDienst.MitAnalyse(a);
    }

    // ------------------------------------------------------------- Bedienung

    /// <summary>Zurueck zur Uebersicht.</summary>
    private async void Uebersicht_Click(object? sender, RoutedEventArgs e)
    {
        // If DarfWechseln answers false, the user stays in the mask with the input untouched.
        if (!await DarfWechseln()) return;
        UebersichtLaden();
        Anzeigen(_dienst.Neu());
        Modus(bearbeiten: false);
    }

    /// <summary>Escape fuehrt aus der Eingabemaske zurueck zur Uebersicht.</summary>
    private void Seite_KeyDown(object? sender, KeyEventArgs e)
    {
        // Skips Escape when another control has already handled it, or when the list is showing.
        if (e.Key != Key.Escape || !_bearbeiten || e.Handled) return;
        e.Handled = true;
        Uebersicht_Click(sender, e);
    }

    /// <summary>
    /// Shows at least two and up to four decimals: 52.5 becomes 52,50-style with two digits, while
    /// 52.1234 keeps all four.
    /// </summary>
    private static string Zahl(decimal x) => x.ToString("0.00##", De);
    /// <summary>
    /// Shows up to three decimals with no trailing zeros, and null becomes an empty field; for
    /// example 750.0 shows as 750.
    /// </summary>
    private static string Zahl(decimal? x) => x?.ToString("0.###", De) ?? "";

    /// <summary>Den Ankauf in der Eingabemaske zeigen.</summary>
    private void Anzeigen(Ankauf a)
    {
        // Set before any field is written and cleared only after all fields are filled, so the
        // handlers fired along the way do nothing.
        _laedt = true;
        _ankauf = a;
        foreach (var z in _zeilen)
            z.Setzen(a.Posten.FirstOrDefault(p => p.Metall == z.Sorte.Metall && p.Promille == z.Sorte.Promille));
        NameFeld.Text = a.Name;
        AnschriftFeld.Text = a.Anschrift;
        UnternehmerFeld.IsChecked = a.Unternehmer;
        SteuerNrFeld.Text = a.SteuerNrVerkaeufer;
        AusweisFeld.Text = a.Ausweis;
        DatumFeld.SelectedDate = a.Datum.ToDateTime(TimeOnly.MinValue);
        KursGoldFeld.Text = Zahl(a.KursGold);
        KursSilberFeld.Text = Zahl(a.KursSilber);
        KursPlatinFeld.Text = Zahl(a.KursPlatin);
        KursPalladiumFeld.Text = Zahl(a.KursPalladium);
        AbzugFeld.Text = Zahl(a.Abzug);
        AnalyseGoldFeld.Text = Zahl(a.AnalyseGold);
        AnalyseSilberFeld.Text = Zahl(a.AnalyseSilber);
        AnalysePlatinFeld.Text = Zahl(a.AnalysePlatin);
        AnalysePalladiumFeld.Text = Zahl(a.AnalysePalladium);
        AnalyseHinweisFeld.Text = a.AnalyseHinweis;
        // Opens the analysis section if analysis values exist, or if the purchase is saved and
        // still a draft.
        AnalyseKlappe.IsExpanded = AnkaufDienst.MitAnalyse(a) || (a.Id != 0 && Offen);
        BarFeld.IsChecked = a.Auszahlung == AnkaufAuszahlung.Bar;
        UeberweisungFeld.IsChecked = a.Auszahlung == AnkaufAuszahlung.Ueberweisung;
        IbanFeld.Text = IbanPruefer.Formatieren(a.Iban);
        KontoinhaberFeld.Text = a.Kontoinhaber;
        BemerkungFeld.Text = a.Bemerkung;
        _kurseStand = a.KurseStand;
        FehlerBand.IsVisible = false;
        ZustandZeigen();
        _laedt = false;
        _geaendert = false;
        // Both signatures come from the freshly filled mask, so HatAenderungen reports false right
        // after loading. Because Stand reads the displayed text back, the formatting done by Zahl
        // is part of what gets compared.
        _basis = _zuletzt = Signatur(Stand());
        // Called directly because every change event during loading was ignored.
        Rechnen();
    }

    /// <summary>
    /// Schreibrechte, Beschriftung und Schaltflaechen je nach Stand.
    /// </summary>
    private void ZustandZeigen()
    {
        var a = _ankauf!;
        var offen = Offen;
        // Only a draft is writable; deleting needs a saved draft, and cancelling needs a finalized
        // credit note.
        Maske.IsEnabled = offen;
        KundeKnopf.IsEnabled = NeuerKundeKnopf.IsEnabled = offen;
        Tabelle.IsReadOnly = !offen;
        SpeichernKnopf.IsVisible = FestschreibenKnopf.IsVisible = offen;
        LoeschenKnopf.IsVisible = offen && a.Id != 0;
        StornierenKnopf.IsVisible = a.Status == AnkaufStatus.Festgeschrieben;
        VorschauKnopf.Content = offen ? "Ankaufangebot: Vorschau / Drucken / PDF"
                                      : "Gutschrift: Vorschau / Drucken / PDF";
        ListenHinweis.Text = offen
            ? "Wiegen Sie das Edelmetall nach Feingehalt getrennt und tragen Sie das Gewicht in Gramm ein. Münzen und Barren aus Feingold oder Feinsilber stehen unter „Feingold 999“ und „Feinsilber 999“."
            : a.Status == AnkaufStatus.Storniert
                ? "Diese Gutschrift ist storniert. Sie bleibt mit ihrer Nummer erhalten, zählt aber nicht mehr im Ankaufbuch."
                : "Diese Gutschrift ist endgültig und kann nicht mehr geändert werden. Sie können sie weiterhin ansehen, drucken und per E-Mail senden. Bei einer Fehleingabe: „Gutschrift stornieren …“.";
        // A new, unsaved purchase has no number yet, so no status band is shown.
        if (a.Id == 0)
        {
            StatusBand.IsVisible = false;
            return;
        }
        StatusBand.IsVisible = true;
        if (offen)
        {
            StatusTitel.Text = $"Ankaufangebot {a.Nummer} vom {a.Datum:dd.MM.yyyy}";
            StatusText.Text = "Noch vorläufig. Wenn die Analyse der Scheideanstalt da ist, tragen Sie sie ein und erstellen die endgültige Gutschrift.";
        }
        else
        {
            StatusTitel.Text = $"Gutschrift {a.GutschriftNummer} vom {a.GutschriftDatum:dd.MM.yyyy}"
                + (a.Status == AnkaufStatus.Storniert ? " – STORNIERT" : "");
            // A cancelled note shows its date and reason; otherwise it shows the amount and the
            // payout method.
            StatusText.Text = a.Status == AnkaufStatus.Storniert
                ? $"Storniert am {a.StorniertAm:dd.MM.yyyy}. Grund: {a.StornoGrund}"
                : a.Betrag.ToString("N2", De) + " € " + (a.Auszahlung == AnkaufAuszahlung.Bar ? "bar ausgezahlt." : "per Überweisung.");
        }
    }

    // --------------------------------------------------------------- Eingabe

    private void Eingabe()
    {
        // Also guards against events raised before the constructor has loaded the first purchase.
        if (_laedt || _ankauf is null) return;
        var jetzt = Signatur(Stand());
        // Events that leave the content unchanged trigger no recalculation and keep the error band
        // as it is.
        if (jetzt == _zuletzt) return;
        _zuletzt = jetzt;
        FehlerBand.IsVisible = false;
        Rechnen();
    }

    private void ZeileGeaendert() => Eingabe();
    private void Feld_Changed(object? sender, TextChangedEventArgs e) => Eingabe();
    private void Auswahl_Changed(object? sender, RoutedEventArgs e) => Eingabe();
    private void Datum_Changed(object? sender, SelectionChangedEventArgs e) => Eingabe();

    /// <summary>Hat ein offener Ankauf ungespeicherte Eingaben?</summary>
    private bool HatAenderungen() => _ankauf is not null && Offen
        && (_geaendert || Signatur(Stand()) != _basis);

    /// <summary>Ein Abbild der Eingabe zum Vergleichen (keine Datenbank-ID).</summary>
    private static string Signatur(Ankauf a) => string.Join("|", new object?[]
    {
        a.Name, a.Anschrift, a.Unternehmer, a.SteuerNrVerkaeufer, a.Ausweis, a.Datum,
        a.KursGold, a.KursSilber, a.KursPlatin, a.KursPalladium, a.KurseStand,
        a.Abzug, a.AnalyseGold, a.AnalyseSilber, a.AnalysePlatin, a.AnalysePalladium,
        a.AnalyseHinweis, a.Auszahlung, a.Iban, a.Kontoinhaber, a.Bemerkung,
        string.Join(";", a.Posten.Select(p => $"{p.Metall}/{p.Promille}/{p.Gewicht}/{p.Beschreibung}")),
    });

    /// <summary>Was die Maske zur Zeit enthaelt.</summary>
    private Ankauf Stand()
    {
        // Builds a new Ankauf instead of writing into _ankauf, so reading the mask never alters
        // the loaded purchase; the Id stays unset, matching Signatur.
        var a = new Ankauf();
        FormularUebernehmen(a);
        // Rows with zero or negative weight are dropped, so all-empty rows compare equal to a
        // purchase with no items.
        a.Posten = _zeilen.Select(z => z.Posten()).Where(p => p.Gewicht > 0).ToList();
        return a;
    }
}
