/*
 * Runs the precious-metal purchase page, which has an overview list and an edit view; Modus
 * switches between them. The edit view shows one shared grid row per metal and fineness, plus form
 * fields for the seller, rates, analysis and payout. Anzeigen loads a purchase into the rows and
 * fields, and Rechnen rebuilds the totals after every edit. While a purchase is an open offer,
 * Rechnen reads it fresh from the form through Stand; once it is a credit note, Rechnen uses the
 * stored entity. Saving, finalizing, cancelling, PDF, e-mail and the CSV ledger all go through
 * AnkaufDienst and the shared App.Db context. The flags _laedt, _geaendert and _bearbeiten decide
 * whether change events count and whether leaving the page asks to save.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using Microsoft.EntityFrameworkCore;
using Microsoft.Win32;
using BrataZa.Core.Dienste;
using BrataZa.Core.Modelle;

namespace BrataZa.App.Seiten;

/// <summary>
/// Der Ankauf: Eingabe nach Metall und Feingehalt in Gramm. Aus dem offenen Ankaufangebot wird die
/// endgültige Gutschrift. Die Berechnung steht in AnkaufDienst.
/// </summary>
public partial class AnkaufSeite : UserControl, IVerlassbar
{
    /// <summary>
    /// German culture so decimals and dates show with a comma and dd.MM.yyyy; for example, 2.1
    /// shows as "2,10" through Zahl.
    /// </summary>
    private static readonly CultureInfo De = CultureInfo.GetCultureInfo("de-DE");

    /// <summary>
    /// The service works on App.Db, the same context that Verwerfen and the error paths reload
    /// _ankauf from.
    /// </summary>
    private readonly AnkaufDienst _dienst = new(App.Db);
    /// <summary>
    /// Built once in the constructor, one row per entry in AnkaufDienst.Sorten, and reused for
    /// every purchase shown; Anzeigen only refills the rows.
    /// </summary>
    private readonly List<AnkaufZeile> _zeilen;
    /// <summary>
    /// The purchase on screen; Offen and ZustandZeigen read its status, and an unsaved one has Id
    /// 0.
    /// </summary>
    private Ankauf _ankauf = new();
    /// <summary>
    /// True while Anzeigen fills the fields, so the change handlers neither mark the page as
    /// changed nor recalculate halfway through.
    /// </summary>
    private bool _laedt;
    /// <summary>
    /// Set by user edits and cleared after a load, save or discard; DarfWechseln asks about saving
    /// only while this is set.
    /// </summary>
    private bool _geaendert;
    private bool _bearbeiten;
    /// <summary>
    /// Timestamp of the rates, taken from the loaded purchase or from KurseHolen and written back
    /// by FormularUebernehmen; null shows the "Stand unbekannt" note.
    /// </summary>
    private DateTime? _kurseStand;

    public AnkaufSeite()
    {
        InitializeComponent();
        // The stored panel width is used only between 340 and 1400; any other value leaves the
        // width from the layout.
        var breite = Spaltenbreiten.Wert("Ankauf.Seitenteil");
        if (breite is >= 340 and < 1400) SeitenSpalte.Width = new GridLength((double)breite);
        // Each row gets Geaendert as its callback, so typing a weight marks the page as changed
        // and recalculates.
        _zeilen = AnkaufDienst.Sorten.Select(s => new AnkaufZeile(s, Geaendert)).ToList();
        Tabelle.ItemsSource = _zeilen;
        // First the list, then a fresh purchase so the edit fields are filled, then overview mode.
        UebersichtLaden();
        Anzeigen(_dienst.Neu());
        Modus(false);
    }

    /// <summary>
    /// Stores the rounded width after the splitter drag; the constructor reads it back.
    /// </summary>
    private void Trenner_DragCompleted(object sender, DragCompletedEventArgs e)
        => Spaltenbreiten.WertMerken("Ankauf.Seitenteil", Math.Round(SeitenSpalte.ActualWidth));

    /// <summary>Nur ein offenes Angebot lässt sich noch ändern; eine Gutschrift ist endgültig.</summary>
    private bool Offen => _ankauf.Status == AnkaufStatus.OffenesAngebot;

    /// <summary>
    /// At least two and at most four decimals: 1234.5 becomes "1234,50".
    /// </summary>
    private static string Zahl(decimal x) => x.ToString("0.00##", De);
    /// <summary>
    /// An empty analysis value shows as an empty field, so a blank field later reads back as null
    /// through AnalyseWert.
    /// </summary>
    private static string Zahl(decimal? x) => x?.ToString("0.###", De) ?? "";
    /// <summary>
    /// Any text that Dialoge.Zahl does not read as above zero gives 0, so "-5" or letters count as
    /// a missing rate.
    /// </summary>
    internal static decimal PositivWert(TextBox t)  => Dialoge.Zahl(t.Text) is > 0 and var z ? z : 0;
    /// <summary>
    /// A blank field gives null, meaning no analysis. A "g" is stripped, so "12,5 g" reads as 12.5.
    /// Zero is kept, while negative or unreadable text gives null.
    /// </summary>
    internal static decimal? AnalyseWert(TextBox t) => t.Text.Trim() == "" ? null : Dialoge.Zahl(t.Text.Replace("g", "")) is >= 0 and var z ? z : null;

    // --- Modus: Übersicht oder Bearbeiten --------------------------------------------------------

    private void Modus(bool bearbeiten)
    {
        // Stored so that DarfVerlassen only asks about saving in edit mode.
        _bearbeiten = bearbeiten;
        var ansicht = bearbeiten ? Visibility.Collapsed : Visibility.Visible;
        var bearbeit = bearbeiten ? Visibility.Visible : Visibility.Collapsed;
        // The overview buttons and the ledger button show only in the overview, and the edit
        // buttons only while editing.
        UebersichtKnoepfe.Visibility = AnkaufbuchKnopf.Visibility = ansicht;
        UebersichtPanel.Visibility = ansicht;
        BearbeitenKnoepfe.Visibility = ZurUebersichtKnopf.Visibility = bearbeit;
        BearbeitenPanel.Visibility = bearbeit;
    }

    private void UebersichtLaden()
    {
        // The amount column shows the fixed Betrag for credit notes, the computed payout for open
        // offers and 0,00 € for cancelled ones.
        var liste = _dienst.Liste().Select(a => new AnkaufListenEintrag(a,
            a.Nummer,
            a.Datum.ToString("dd.MM.yyyy", De),
            a.Name != "" ? a.Name : "(ohne Namen)",
            a.Status switch
            {
                AnkaufStatus.Gutschrift   => $"Gutschrift {a.GutschriftNummer} vom {a.GutschriftDatum:dd.MM.yyyy}",
                AnkaufStatus.Storniert    => "Gutschrift " + a.GutschriftNummer + " – storniert",
                _                         => "Angebot (vorläufig)",
            },
            // Ein stornierter Ankauf hat keinen Betrag mehr.
            a.Status == AnkaufStatus.Storniert ? "0,00 €" : $"{(a.IstGutschrift ? a.Betrag : AnkaufDienst.Auszahlungsbetrag(a)):N2} €")).ToList();
        AnkaufTabelle.ItemsSource = liste;
        UebersichtHinweis.Text = liste.Count == 0
            ? "Noch keine Ankäufe. Klicken Sie oben auf „+ Neuer Ankauf“, tragen Sie die Gewichte ein und drucken Sie das Ankaufangebot."
            : "Doppelklick öffnet einen Ankauf. Offene Angebote stehen oben; dort tragen Sie später die Analyse der Scheideanstalt ein und erstellen die endgültige Gutschrift.";
    }

    private void AnkaufTabelle_DoppelKlick(object sender, MouseButtonEventArgs e)
    {
        // A double-click that does not land on a row does nothing.
        if (AnkaufTabelle.SelectedItem is not AnkaufListenEintrag eintrag) return;
        Anzeigen(eintrag.Ankauf);
        Modus(true);
    }

    /// <summary>Diesen Ankauf gleich im Bearbeiten-Modus öffnen.</summary>
    internal void Auswaehlen(int id)
    {
        // An unknown id leaves the page unchanged.
        var a = _dienst.Laden(id);
        if (a is null) return;
        Anzeigen(a);
        Modus(true);
        // Replaces the expander state that Anzeigen set, so the analysis section opens only when
        // an analysis is present, even for a saved open offer.
        AnalyseKlappe.IsExpanded = AnkaufDienst.MitAnalyse(a);
    }

    private void Uebersicht_Click(object sender, RoutedEventArgs e)
    {
        // Leaving the edit view may ask about saving; Cancel keeps the user in the edit view.
        if (!DarfWechseln()) return;
        UebersichtLaden();
        Modus(false);
    }

    // --- Anzeigen --------------------------------------------------------------------------------

    private void Anzeigen(Ankauf a)
    {
        // Every field assignment below raises change events, which the handlers ignore while this
        // flag is set.
        _laedt = true;
        _ankauf = a;
        // Each row finds its item by metal and fineness; FirstOrDefault gives null for sorts the
        // purchase does not contain.
        foreach (var z in _zeilen)
            z.Setzen(a.Posten.FirstOrDefault(p => p.Metall == z.Sorte.Metall && p.Promille == z.Sorte.Promille));
        NameFeld.Text = a.Name;
        AnschriftFeld.Text = a.Anschrift;
        UnternehmerFeld.IsChecked = a.Unternehmer;
        SteuerNrFeld.Text = a.SteuerNrVerkaeufer;
        AusweisFeld.Text = a.Ausweis;
        // DateOnly becomes midnight of that day for the date picker.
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
        // Aufgeklappt, wenn eine Analyse da ist oder ein gespeichertes Angebot noch offen ist.
        AnalyseKlappe.IsExpanded = AnkaufDienst.MitAnalyse(a) || (a.Id != 0 && Offen);
        BarFeld.IsChecked = a.Auszahlung == AnkaufAuszahlung.Bar;
        UeberweisungFeld.IsChecked = a.Auszahlung == AnkaufAuszahlung.Ueberweisung;
        IbanFeld.Text = IbanPruefer.Formatieren(a.Iban);
        KontoinhaberFeld.Text = a.Kontoinhaber;
        BemerkungFeld.Text = a.Bemerkung;
        // Set before Rechnen, which prints the rate timestamp.
        _kurseStand = a.KurseStand;
        FehlerBand.Visibility = Visibility.Collapsed;
        ZustandZeigen();
        // The flag is reset and the change mark cleared only after all fields are set, so loading
        // never counts as an edit; Rechnen then fills in the totals.
        _laedt = false;
        _geaendert = false;
        Rechnen();
    }

    /// <summary>Das Angebot lässt sich bearbeiten, die Gutschrift nur ansehen, drucken und mailen.</summary>
    private void ZustandZeigen()
    {
        var a = _ankauf;
        var offen = Offen;
        // Disabling the whole mask keeps credit notes read-only.
        Maske.IsEnabled = offen;
        KundeKnopf.IsEnabled = NeuerKundeKnopf.IsEnabled = offen;
        Tabelle.IsReadOnly = !offen;
        SpeichernKnopf.Visibility = FestschreibenKnopf.Visibility = offen ? Visibility.Visible : Visibility.Collapsed;
        // Only saved open offers can be deleted; a new one has nothing in the database.
        LoeschenKnopf.Visibility = offen && a.Id != 0 ? Visibility.Visible : Visibility.Collapsed;
        // Only a finalized credit note can be cancelled, not one that is already cancelled.
        StornierenKnopf.Visibility = a.Status == AnkaufStatus.Gutschrift ? Visibility.Visible : Visibility.Collapsed;
        VorschauKnopf.Content = offen
            ? "Ankaufangebot: Vorschau / Drucken / PDF"
            : "Gutschrift: Vorschau / Drucken / PDF";

        ListenHinweis.Text = offen
            ? "Wiegen Sie das Edelmetall nach Feingehalt getrennt und tragen Sie das Gewicht in Gramm ein. Münzen und Barren aus Feingold oder Feinsilber stehen unter „Feingold 999“ und „Feinsilber 999“."
            : a.Status == AnkaufStatus.Storniert
                ? "Diese Gutschrift ist storniert. Sie bleibt mit ihrer Nummer erhalten, zählt aber nicht mehr im Ankaufbuch."
                : "Diese Gutschrift ist endgültig und kann nicht mehr geändert werden. Sie können sie weiterhin ansehen, drucken und per E-Mail senden. Bei einer Fehleingabe: „Gutschrift stornieren …“.";

        // An unsaved purchase has no number yet, so the status band stays hidden.
        if (a.Id == 0)
        {
            StatusBand.Visibility = Visibility.Collapsed;
            return;
        }
        StatusBand.Visibility = Visibility.Visible;
        if (offen)
        {
            StatusTitel.Text = $"Ankaufangebot {a.Nummer} vom {a.Datum:dd.MM.yyyy}";
            StatusText.Text = "Noch vorläufig. Wenn die Analyse der Scheideanstalt da ist, tragen Sie sie ein und erstellen die endgültige Gutschrift.";
        }
        else
        {
            StatusTitel.Text = $"Gutschrift {a.GutschriftNummer} vom {a.GutschriftDatum:dd.MM.yyyy}"
                + (a.Status == AnkaufStatus.Storniert ? " – STORNIERT" : "");
            StatusText.Text = a.Status == AnkaufStatus.Storniert
                ? $"Storniert am {a.StorniertAm:dd.MM.yyyy}. Grund: {a.StornoGrund}"
                : $"{a.Betrag:N2} € {(a.Auszahlung == AnkaufAuszahlung.Bar ? "bar ausgezahlt." : "per Überweisung.")}";
        }
    }

    private void Geaendert()
    {
        // The grid rows' callback; it is ignored while loading.
        if (_laedt) return;
        _geaendert = true;
        Rechnen();
    }

    private void Feld_Changed(object sender, RoutedEventArgs e)
    {
        // Same guard as Geaendert, and it also hides an old error message because the user is
        // correcting the input.
        if (_laedt) return;
        _geaendert = true;
        FehlerBand.Visibility = Visibility.Collapsed;
        Rechnen();
    }

    // --- Lesen und Rechnen -----------------------------------------------------------------------

    private Ankauf Stand()
    {
        // Builds a separate Ankauf so that calculating never writes into the tracked _ankauf; only
        // rows with a weight above zero become items.
        var a = new Ankauf();
        FormularUebernehmen(a);
        a.Posten = _zeilen.Select(z => z.Posten()).Where(p => p.Gewicht > 0).ToList();
        return a;
    }

    /// <summary>
    /// Die Felder oben in den Ankauf.
    /// </summary>
    private void FormularUebernehmen(Ankauf a)
    {
        a.Name = NameFeld.Text.Trim();
        a.Anschrift = AnschriftFeld.Text.Replace("\r", "").Trim();
        a.Unternehmer = UnternehmerFeld.IsChecked == true;
        a.SteuerNrVerkaeufer = SteuerNrFeld.Text.Trim();
        a.Ausweis = AusweisFeld.Text.Trim();
        // With no date picked, the default date of the new Ankauf stays.
        if (DatumFeld.SelectedDate is { } d) a.Datum = DateOnly.FromDateTime(d);
        a.KursGold = PositivWert(KursGoldFeld);   a.KursSilber = PositivWert(KursSilberFeld);
        a.KursPlatin = PositivWert(KursPlatinFeld); a.KursPalladium = PositivWert(KursPalladiumFeld);
        a.KurseStand = _kurseStand;
        // The deduction is capped at 100 percent, so "150" becomes 100.
        a.Abzug = Math.Min(100, PositivWert(AbzugFeld));
        a.AnalyseGold = AnalyseWert(AnalyseGoldFeld);   a.AnalyseSilber = AnalyseWert(AnalyseSilberFeld);
        a.AnalysePlatin = AnalyseWert(AnalysePlatinFeld);
        a.AnalysePalladium = AnalyseWert(AnalysePalladiumFeld);
        a.AnalyseHinweis = AnalyseHinweisFeld.Text.Trim();
        // Anything other than a checked bank transfer counts as cash.
        a.Auszahlung = UeberweisungFeld.IsChecked == true ? AnkaufAuszahlung.Ueberweisung : AnkaufAuszahlung.Bar;
        a.Iban = IbanPruefer.Normalisieren(IbanFeld.Text);
        a.Kontoinhaber = KontoinhaberFeld.Text.Trim();
        a.Bemerkung = BemerkungFeld.Text.Replace("\r", "").Trim();
    }

    private void Rechnen()
    {
        // Open offers are calculated from the current form; credit notes use the stored entity, so
        // the display matches the finalized values.
        var a = Offen ? Stand() : _ankauf;
        foreach (var z in _zeilen) z.Rechnen(a);
        SteuerMaske.Visibility = a.Unternehmer ? Visibility.Visible : Visibility.Collapsed;
        BankMaske.Visibility = a.Auszahlung == AnkaufAuszahlung.Ueberweisung ? Visibility.Visible : Visibility.Collapsed;

        var summe = AnkaufDienst.Summe(a);
        var mitAnalyse = AnkaufDienst.MitAnalyse(a);
        // Three titles: a fixed credit note, an offer with analysis values, or an estimate by
        // weight.
        SummeTitel.Text = !Offen ? "Gutschrift gesamt"
                        : mitAnalyse ? "Gutschrift nach Analyse"
                        : "Gutschrift gesamt (Schätzung)";
        var mwst = AnkaufDienst.Umsatzsteuer(a);
        // When there is VAT, this title replaces the one chosen above.
        if (mwst > 0) SummeTitel.Text = Offen ? "Auszahlung inkl. MwSt. auf Weißmetall" : "Auszahlung gesamt";
        // Formats with the current culture rather than De.
        SummeText.Text = (summe + mwst).ToString("N2") + " €";
        // One part per metal from Abrechnung, marked "(Analyse)" when the fine weight comes from
        // the analysis.
        var metalle = AnkaufDienst.Abrechnung(a).Select(m
            => $"{m.Metall} {m.Fein.ToString("N2", De)} g fein{(m.AusAnalyse ? " (Analyse)" : "")}");
        // Built from up to three optional parts: the VAT breakdown, the weight-based estimate when
        // an analysis exists, and the metal list, with a note for private purchases.
        SummeZusatz.Text = (mwst > 0 ? $"Netto {summe:N2} € + 19 % MwSt. auf Silber, Platin, Palladium {mwst:N2} €. " : "")
            + (mitAnalyse ? $"Schätzung nach Gewicht: {AnkaufDienst.SummeGeschaetzt(a):N2} € netto. " : "")
            + string.Join(", ", metalle) + (a.Unternehmer ? "" : ". Privatankauf ohne MwSt.");

        // Anzeige: der Wert je Gramm, der gerade im Formular steht.
        var anteil = AnkaufDienst.Auszahlungsanteil(a);
        // Each price is the metal's rate times the share from Auszahlungsanteil; a rate of 60 with
        // a share of 0.9 shows as 54,00 €.
        KursZeile.Text = "Ankaufpreis je Gramm fein nach " + a.Abzug.ToString("0.##") + " % Scheidegutabzug: "
            + string.Join(", ", AnkaufDienst.Metalle.Select(m => $"{m} {AnkaufDienst.Kurs(a, m) * anteil:N2} €"));
        KurseStandText.Text = _kurseStand is { } stand
            ? $"Tageskurs: Stand {stand:dd.MM.yyyy HH:mm} Uhr."
            : "Tageskurs: Stand unbekannt. Bitte Kurse prüfen.";

        var hinweise = new List<string>();
        // The notes appear only for open offers; finalized credit notes show none.
        if (Offen && AnkaufDienst.AusweisFehlt(a))
            hinweise.Add($"Barankauf ab {2000m:N0} €: Bitte den Ausweis des Verkäufers prüfen und eintragen (Geldwäschegesetz).");
        // A warning appears for any metal that has items but a rate of zero or less.
        if (Offen && AnkaufDienst.Metalle.Any(m => AnkaufDienst.Kurs(a, m) <= 0 && a.Posten.Any(p => p.Metall == m)))
            hinweise.Add("Für ein eingetragenes Metall fehlt der Kurs.");
        HinweisText.Text = string.Join("\n", hinweise);
        HinweisBand.Visibility = hinweise.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>Enter in der Eingabe springt eine Zeile tiefer, in derselben Spalte.</summary>
    private void Tabelle_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        // Only Enter is handled; every other key keeps its normal behaviour.
        if (e.Key != Key.Enter) return;
        // Commits the cell first, so the typed weight is in the row before moving.
        Tabelle.CommitEdit(DataGridEditingUnit.Cell, true);
        if (Tabelle.CurrentCell.Item is not AnkaufZeile zeile || Tabelle.CurrentCell.Column is not { } spalte) return;
        var zeilennummer = _zeilen.IndexOf(zeile);
        // On the last row, or when the row is not found, Enter is left unhandled and keeps its
        // default behaviour.
        if (zeilennummer < 0 || zeilennummer + 1 >= _zeilen.Count) return;
        e.Handled = true;
        // Commits the whole row, then moves the current cell to the same column one row down,
        // selects it, scrolls to it and opens it for editing.
        Tabelle.CommitEdit(DataGridEditingUnit.Row, true);
        Tabelle.CurrentCell = new DataGridCellInfo(_zeilen[zeilennummer + 1], spalte);
        Tabelle.SelectedCells.Clear();
        Tabelle.SelectedCells.Add(Tabelle.CurrentCell);
        Tabelle.ScrollIntoView(_zeilen[zeilennummer + 1]);
        Tabelle.BeginEdit();
    }

    // --- Kundenkarte -----------------------------------------------------------------------------

    private void Kunde_Click(object sender, RoutedEventArgs e)
    {
        if (Dialoge.Kunde(this) is { } k) KundeUebernehmen(k);
    }

    private void NeuerKunde_Click(object sender, RoutedEventArgs e)
    {
        var name = NameFeld.Text.Trim();
        // The typed name is passed to the new-customer dialog as a preset; an empty name passes
        // null.
        if (Dialoge.NeuerKunde(this, name != "" ? name : null) is { } k) KundeUebernehmen(k);
    }

    private void KundeUebernehmen(Kunde k)
    {
        // KundeSetzen fills a throwaway Ankauf, so only the chosen values are taken. Customer id
        // and number go straight into _ankauf, and the rest goes into the fields, which
        // FormularUebernehmen reads back on saving.
        var a = new Ankauf();
        AnkaufDienst.KundeSetzen(a, k);
        _ankauf.KundeId = a.KundeId;
        _ankauf.Kundennummer = a.Kundennummer;
        NameFeld.Text = a.Name;
        AnschriftFeld.Text = a.Anschrift;
        UnternehmerFeld.IsChecked = a.Unternehmer;
        // The tax number and bank details overwrite the fields only when the customer has them, so
        // values typed by hand stay.
        if (a.SteuerNrVerkaeufer != "") SteuerNrFeld.Text = a.SteuerNrVerkaeufer;
        if (a.Iban != "")
        {
            IbanFeld.Text = IbanPruefer.Formatieren(a.Iban);
            KontoinhaberFeld.Text = a.Kontoinhaber;
        }
        // Marks the change explicitly and recalculates with the customer's data.
        _geaendert = true;
        Rechnen();
    }

    /// <summary>Die Tageskurse in alle Felder. Wer einen abweichenden Kurs braucht, tippt einfach darüber.</summary>
    private void KurseHolen_Click(object sender, RoutedEventArgs e)
    {
        // Neu supplies a purchase with the current rates; only the rates, the deduction and the
        // timestamp are taken, and every other field stays.
        var neu = _dienst.Neu();
        KursGoldFeld.Text = Zahl(neu.KursGold);
        KursSilberFeld.Text = Zahl(neu.KursSilber);
        KursPlatinFeld.Text = Zahl(neu.KursPlatin);
        KursPalladiumFeld.Text = Zahl(neu.KursPalladium);
        AbzugFeld.Text = Zahl(neu.Abzug);
        _kurseStand = neu.KurseStand;
        _geaendert = true;
        Rechnen();
    }

    // --- Speichern -------------------------------------------------------------------------------

    private bool DarfWechseln()
    {
        // Commits a pending grid edit so a just-typed weight counts as a change.
        Tabelle.CommitEdit(DataGridEditingUnit.Row, true);
        // No question when nothing changed, when it is a credit note, or when it is a new purchase
        // with no weight and no name.
        if (!_geaendert || !Offen || (_ankauf.Id == 0 && _zeilen.All(z => z.Gewicht == 0) && NameFeld.Text.Trim() == ""))
            return true;
        // Yes saves and stays if saving fails, No discards, and Cancel (null) stays.
        return Meldung.SpeichernFrage() switch
        {
            true  => Speichern(),
            false => Verwerfen(),
            null  => false,
        };
    }

    public bool DarfVerlassen() => !_bearbeiten || DarfWechseln();

    private bool Verwerfen()
    {
        // Reloading undoes values that were already written into the tracked entity, such as
        // KundeId from KundeUebernehmen; a new purchase is not in the database and is simply
        // dropped.
        if (_ankauf.Id != 0) App.Db.Entry(_ankauf).Reload();
        _geaendert = false;
        return true;
    }

    private void Neu_Click(object sender, RoutedEventArgs e)
    {
        // A question is asked only in the edit view; from the overview a new purchase opens
        // directly.
        if (_bearbeiten && !DarfWechseln()) return;
        Anzeigen(_dienst.Neu());
        Modus(true);
    }

    private bool Speichern()
    {
        if (!Offen) return true;                               // Gutschriften ändern sich nie wieder
        Tabelle.CommitEdit(DataGridEditingUnit.Row, true);
        // A new purchase is not created while App.Gesperrt() returns true.
        if (_ankauf.Id == 0 && App.Gesperrt()) return false;
        try
        {
            // The form goes into the tracked entity, then the service gets every row's item,
            // including weight zero.
            FormularUebernehmen(_ankauf);
            _dienst.Speichern(_ankauf, _zeilen.Select(z => z.Posten()));
        }
        catch (InvalidOperationException ex)
        {
            // The form values already written into a saved entity are undone by the reload, and
            // the message appears in the error band.
            if (_ankauf.Id != 0) App.Db.Entry(_ankauf).Reload();
            FehlerZeigen(ex.Message);
            return false;
        }
        _geaendert = false;
        // The list and the display are refreshed so that a new number and status appear.
        UebersichtLaden();
        Anzeigen(_ankauf);
        return true;
    }

    private void Speichern_Click(object sender, RoutedEventArgs e) => Speichern();

    private void FehlerZeigen(string text)
    {
        FehlerText.Text = text;
        FehlerBand.Visibility = Visibility.Visible;
    }

    private void Loeschen_Click(object sender, RoutedEventArgs e)
    {
        // Guard for the button state: only saved open offers are deleted.
        if (_ankauf.Id == 0 || !Offen) return;
        if (!Meldung.Frage($"Das Ankaufangebot {_ankauf.Nummer}{(_ankauf.Name != "" ? " für " + _ankauf.Name : "")} wirklich löschen?")) return;
        _dienst.Loeschen(_ankauf);
        // After deleting, a fresh purchase is loaded and the page returns to the overview.
        Anzeigen(_dienst.Neu());
        UebersichtLaden();
        Modus(false);
    }

    /// <summary>
    /// Fehleingabe: die fertige Gutschrift als storniert kennzeichnen. Nummer bleibt (GoBD),
    /// sie zählt nicht mehr im Ankaufbuch.
    /// </summary>
    private void Stornieren_Click(object sender, RoutedEventArgs e)
    {
        // Only a finalized, uncancelled credit note can be cancelled.
        if (_ankauf.Status != AnkaufStatus.Gutschrift) return;
        var grund = EingabeDialog.Fragen(this, "Gutschrift stornieren",
            $"Gutschrift {_ankauf.GutschriftNummer} über {_ankauf.Betrag:N2} € für {_ankauf.Name} stornieren?\n\n"
            + "Die Gutschrift bleibt mit ihrer Nummer erhalten (Pflicht nach GoBD), wird als storniert gekennzeichnet "
            + "und zählt nicht mehr im Ankaufbuch. Das lässt sich nicht rückgängig machen.\n\nGrund für das Storno:",
            "Fehleingabe");
        // A null reason means the dialog was cancelled.
        if (grund is null) return;
        // Any exception from cancelling is shown in the error band instead of being thrown.
        try { _dienst.Stornieren(_ankauf, grund); }
        catch (Exception ex) { FehlerZeigen(ex.Message); return; }
        Anzeigen(_ankauf);
        UebersichtLaden();
    }

    private void Festschreiben_Click(object sender, RoutedEventArgs e)
    {
        // Saves first so the checks and the amount work on the stored state; if saving fails,
        // nothing happens.
        if (!Speichern()) return;
        var fehlt = AnkaufDienst.Fehlt(_ankauf);
        // Missing items are listed, comma-separated, and finalizing stops.
        if (fehlt.Count > 0) { FehlerZeigen("Für die Gutschrift fehlt noch: " + string.Join(", ", fehlt) + "."); return; }
        // The amount in the confirmation is calculated before finalizing.
        var betrag = AnkaufDienst.Auszahlungsbetrag(_ankauf);
        var quelle = AnkaufDienst.MitAnalyse(_ankauf)
            ? "nach der Analyse der Scheideanstalt"
            : "nach Gewicht und Feingehalt (ohne Analyse)";
        if (!Meldung.Frage($"Endgültige Gutschrift über {betrag:N2} € für {_ankauf.Name} erstellen, {quelle}?\n\n"
                           + "Sie bekommt eine fortlaufende Nummer und kann danach nicht mehr geändert werden."))
            return;
        // The credit note gets today's date.
        try { _dienst.Festschreiben(_ankauf, DateOnly.FromDateTime(DateTime.Today)); }
        catch (InvalidOperationException ex)
        {
            // Reloads so the tracked entity matches the database again after the failed attempt.
            App.Db.Entry(_ankauf).Reload();
            FehlerZeigen(ex.Message);
            return;
        }
        UebersichtLaden();
        Anzeigen(_ankauf);
        // The new credit note opens in the preview right away.
        Vorschau_Click(sender, e);
    }

    // --- Drucken und E-Mail ----------------------------------------------------------------------

    /// <summary>Die Gutschrift als PDF. Bei einem offenen Angebot wird erst gespeichert.</summary>
    private string? Pdf(bool fuerEmail = false)
    {
        // An open offer is saved first; if saving fails, there is no PDF.
        if (Offen && !Speichern()) return null;
        // Only these three exception types are caught and shown; others propagate.
        try { return App.Ausgabe.AnkaufPdf(_ankauf, fuerEmail); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidOperationException)
        {
            FehlerZeigen("Das PDF konnte nicht erstellt werden: " + ex.Message);
            return null;
        }
    }

    private void Vorschau_Click(object sender, RoutedEventArgs e)
    {
        if (Pdf() is { } pdf) PdfFenster.Zeigen(pdf, this);
    }

    private void Email_Click(object sender, RoutedEventArgs e)
    {
        // Without a PDF, no e-mail is prepared.
        if (Pdf(fuerEmail: true) is not { } pdf) return;
        var firma = App.Db.HoleFirma();
        // The customer is looked up only when one is linked; otherwise a neutral greeting and an
        // empty address are used.
        var kunde = _ankauf.KundeId is { } k ? App.Db.Kunden.Find(k) : null;
        var anrede = kunde is not null ? BelegDienst.Briefanrede(kunde) : "Guten Tag,";
        // The wording depends on whether a credit note or an offer is sent.
        var nr = _ankauf.IstGutschrift ? "die Gutschrift " + _ankauf.GutschriftNummer : "unser Ankaufangebot " + _ankauf.Nummer;
        var betreff = (_ankauf.IstGutschrift ? "Ihre Gutschrift " + _ankauf.GutschriftNummer : "Ankaufangebot " + _ankauf.Nummer)
                      + (firma.Name != "" ? " – " + firma.Name : "");
        // Wird der Kunde geduzt, steht im Anschreiben „Du“ statt „Sie“.
        var duzt = kunde?.Duzt == true;
        // Gruss.Du also rewrites the subject when the customer is addressed informally.
        betreff = Gruss.Du(betreff, duzt);
        var text = anrede + "\n\n" + Gruss.Du($"im Anhang finden Sie {nr} für Ihr Edelmetall als PDF-Datei.", duzt)
                   + Gruss.Schlusssatz(firma, duzt) + Gruss.Email(firma, duzt);
        try
        {
            // Je nach Einstellung direkt versenden oder an das E-Mail-Programm übergeben.
            if (App.Db.HoleEinstellungen().DirektVersand)
                new MailDialog(kunde?.Email ?? "", betreff, text, [pdf])
                    { Owner = Window.GetWindow(this) }.ShowDialog();
            else
                EmailUebergabe.Senden(kunde?.Email ?? "", betreff, text, pdf);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidOperationException or Win32Exception)
        {
            FehlerZeigen("Die E-Mail konnte nicht vorbereitet werden: " + ex.Message);
        }
    }

    private void Ankaufbuch_Click(object sender, RoutedEventArgs e)
    {
        // The default file name carries today's date.
        var wo = new SaveFileDialog
        {
            FileName = $"Ankaufbuch {DateTime.Today:yyyy-MM-dd}.csv",
            Filter = "Excel-Datei (CSV) (*.csv)|*.csv",
        };
        if (wo.ShowDialog(Window.GetWindow(this)) != true) return;
        try
        {
            // The full date range exports every entry, and UTF-8 with a byte-order mark lets Excel
            // detect the encoding.
            File.WriteAllText(wo.FileName, _dienst.AnkaufbuchCsv(DateOnly.MinValue, DateOnly.MaxValue), new System.Text.UTF8Encoding(true));
            Meldung.Info("Das Ankaufbuch mit allen endgültigen Gutschriften ist gespeichert:\n" + wo.FileName);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Write errors show a message instead of crashing the page.
            Meldung.Fehler("Die Datei ließ sich nicht speichern (ist sie noch in Excel geöffnet?).\n\n" + ex.Message);
        }
    }
}
