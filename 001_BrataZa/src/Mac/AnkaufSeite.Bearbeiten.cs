/*
 * Handles editing a metal purchase: form fields are copied into the Ankauf entity, totals and
 * notices are recalculated, and the record can be saved, discarded, deleted, finalised into a
 * credit note, cancelled, printed or mailed. Most actions save first and only go on if Speichern
 * returns true, so a finalisation or PDF always works on the stored state. The _laedt flag
 * brackets field writes made by code, and _geaendert, _zuletzt and _basis track unsaved changes
 * against signatures from Signatur(Stand()). Failures from the service layer show up in the error
 * band, and an existing tracked entity is reloaded so form values it was given are undone.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using BrataZa.Core.Daten;
using BrataZa.Core.Dienste;
using BrataZa.Core.Modelle;

namespace BrataZa.Mac;

/// <summary>
/// Ankauf von Gold, Platin, Palladium und Silber. Kauft man von einem Unternehmer, kommt zum
/// Auszahlungsbetrag die MwSt. auf Silber, Platin und Palladium hinzu.
/// </summary>
public partial class AnkaufSeite : UserControl
{
    private void FormularUebernehmen(Ankauf a)
    {
        // Copies every form field onto the given entity; text is trimmed and null text becomes an
        // empty string.
        a.Name = (NameFeld.Text ?? "").Trim();
        // Carriage returns are removed from the multi-line fields so stored line breaks are plain
        // newlines.
        a.Anschrift = (AnschriftFeld.Text ?? "").Replace("\r", "").Trim();
        a.Unternehmer = UnternehmerFeld.IsChecked == true;
        a.SteuerNrVerkaeufer = (SteuerNrFeld.Text ?? "").Trim();
        a.Ausweis = (AusweisFeld.Text ?? "").Trim();
        // The date is only overwritten when one is picked, so an empty date picker keeps the
        // entity's existing date.
        if (DatumFeld.SelectedDate is { } d) a.Datum = DateOnly.FromDateTime(d);
        a.KursGold = Wert(KursGoldFeld);
        a.KursSilber = Wert(KursSilberFeld);
        a.KursPlatin = Wert(KursPlatinFeld);
        a.KursPalladium = Wert(KursPalladiumFeld);
        a.KurseStand = _kurseStand;
        // The deduction is capped at 100 percent; a typed 120 is stored as 100.
        a.Abzug = Math.Min(100, Wert(AbzugFeld));
        a.AnalyseGold = Gramm(AnalyseGoldFeld);
        a.AnalyseSilber = Gramm(AnalyseSilberFeld);
        a.AnalysePlatin = Gramm(AnalysePlatinFeld);
        a.AnalysePalladium = Gramm(AnalysePalladiumFeld);
        a.AnalyseHinweis = (AnalyseHinweisFeld.Text ?? "").Trim();
        a.Auszahlung = UeberweisungFeld.IsChecked == true ? AnkaufAuszahlung.Ueberweisung : AnkaufAuszahlung.Barauszahlung;
        // The IBAN goes through IbanPruefer.Normalisieren, while KundeUebernehmen shows it again
        // with IbanPruefer.Formatieren.
        a.Iban = IbanPruefer.Normalisieren(IbanFeld.Text);
        a.Kontoinhaber = (KontoinhaberFeld.Text ?? "").Trim();
        a.Bemerkung = (BemerkungFeld.Text ?? "").Replace("\r", "").Trim();
    }

    private void Rechnen()
    {
        // While the record is open the figures come from Stand(); a closed record is shown from
        // the stored entity.
        var stand = Offen ? Stand() : _ankauf;
        foreach (var zeile in _zeilen) zeile.Rechnen(stand);

        SteuerMaske.IsVisible = stand.Unternehmer;
        BankMaske.IsVisible = stand.Auszahlung == AnkaufAuszahlung.Ueberweisung;

        var netto = AnkaufDienst.Summe(stand);
        var analyse = AnkaufDienst.MitAnalyse(stand);
        SummeTitel.Text = !Offen ? "Gutschrift gesamt" : analyse ? "Gutschrift nach Analyse" : "Gutschrift gesamt (Schätzung)";
        var mwst = AnkaufDienst.Umsatzsteuer(stand);
        if (mwst > 0) SummeTitel.Text = Offen ? "Auszahlung inkl. MwSt. auf Weißmetall" : "Auszahlung gesamt";
        // The total is net plus VAT, e.g. 1000 net and 190 VAT give 1190 formatted with N2.
        SummeText.Text = (netto + mwst).ToString("N2", De) + " €";
        var stueck = AnkaufDienst.Abrechnung(stand).Select(m => $"{m.Metall} {m.Fein.ToString("N2", De)} g fein{(m.AusAnalyse ? " (Analyse)" : "")}");
        SummeZusatz.Text = (mwst > 0 ? $"Netto {netto.ToString("N2", De)} € + 19 % MwSt. auf Silber, Platin, Palladium {mwst.ToString("N2", De)} €. " : "")
            + (analyse ? $"Schätzung nach Gewicht: {AnkaufDienst.SummeGeschaetzt(stand).ToString("N2", De)} € netto. " : "")
            + string.Join(", ", stueck) + (stand.Unternehmer ? "" : ". Privatankauf ohne MwSt.");
        // The shown price per gram multiplies each rate by the payout share, e.g. a rate of 60 and
        // a share of 0.95 show 57.00.
        var anteil = AnkaufDienst.Auszahlungsanteil(stand);
        KursZeile.Text = $"Ankaufpreis je Gramm fein nach {stand.Abzug.ToString("0.##", De)} % Scheidegutabzug: "
            + string.Join(", ", AnkaufDienst.Metalle.Select(m => $"{m} {(AnkaufDienst.Kurs(stand, m) * anteil).ToString("N2", De)} €"));
        KurseStandText.Text = _kurseStand is { } d
            ? $"Tageskurs: Stand {d:dd.MM.yyyy HH:mm} Uhr." : "Tageskurs: Stand unbekannt. Bitte Kurse prüfen.";

        var hinweise = new List<string>();
        // Notices are only built for open records; a finalised credit note never shows them.
        if (Offen && AnkaufDienst.AusweisFehlt(stand))
            hinweise.Add("Barankauf ab " + 2000m.ToString("N0", De) + " €: Bitte den Ausweis des Verkäufers prüfen und eintragen (Geldwäschegesetz).");
        // Warns when a metal has a rate of zero or less but at least one line item uses that
        // metal.
        if (Offen && AnkaufDienst.Metalle.Any(m => AnkaufDienst.Kurs(stand, m) <= 0 && stand.Posten.Any(p => p.Metall == m)))
            hinweise.Add("Für ein eingetragenes Metall fehlt der Kurs.");
        HinweisText.Text = string.Join("\n", hinweise);
        // The band is hidden when there are no notices.
        HinweisBand.IsVisible = hinweise.Count > 0;
    }

    /// <summary>
    /// Enter in einer bearbeitbaren Zelle geht in die nächste Zeile derselben Spalte,
    /// damit sich die Posten nacheinander eintragen lassen.
    /// </summary>
    private void Tabelle_KeyDown(object? sender, KeyEventArgs e)
    {
        // Only Enter in an editable column of an editable grid is handled; anything else keeps the
        // default behaviour.
        if (e.Key != Key.Enter || Tabelle.IsReadOnly || Tabelle.CurrentColumn is not { IsReadOnly: false } spalte) return;
        if (Tabelle.SelectedItem is not AnkaufZeile zeile) return;
        var index = _zeilen.IndexOf(zeile);
        // The edit is committed before moving so the typed value is not lost.
        Tabelle.CommitEdit();
        // On the last row, or when the row is not found, the event stays unhandled and Enter
        // behaves as usual.
        if (index < 0 || index + 1 >= _zeilen.Count) return;
        e.Handled = true;
        Tabelle.SelectedItem = _zeilen[index + 1];
        Tabelle.ScrollIntoView(_zeilen[index + 1], spalte);
        // Column and edit mode are set after the selection change has been processed, at
        // background priority.
        Dispatcher.UIThread.Post(() => { Tabelle.CurrentColumn = spalte; Tabelle.BeginEdit(); }, DispatcherPriority.Background);
    }

    /// <summary>Einen vorhandenen Kunden aus dem Stamm holen, die Adressdaten werden vorausgefüllt.</summary>
    private async void Kunde_Click(object? sender, RoutedEventArgs e)
    { if (await SuchDialog.Kunde(Fenster!) is { } k) KundeUebernehmen(k); }

    /// <summary>Im gleichen Zug einen neuen Kunden anlegen.</summary>
    private async void NeuerKunde_Click(object? sender, RoutedEventArgs e)
    {
        var suche = (NameFeld.Text ?? "").Trim();
        // The name typed so far is handed to the new-customer dialog as a starting value; an empty
        // name passes null.
        if (await SuchDialog.NeuerKunde(Fenster!, suche != "" ? suche : null) is { } k) KundeUebernehmen(k);
    }

    private void KundeUebernehmen(Kunde k)
    {
        // A scratch Ankauf lets AnkaufDienst.KundeSetzen do the customer mapping; only the
        // customer id and number go straight onto _ankauf, the rest goes into the form fields.
        var zuVon = new Ankauf(); AnkaufDienst.KundeSetzen(zuVon, k);
        _ankauf.KundeId = zuVon.KundeId; _ankauf.Kundennummer = zuVon.Kundennummer;
        _laedt = true;
        NameFeld.Text = zuVon.Name;
        AnschriftFeld.Text = zuVon.Anschrift;
        UnternehmerFeld.IsChecked = zuVon.Unternehmer;
        // Tax number and IBAN are only replaced when the customer has them, so values already
        // typed remain.
        if (zuVon.SteuerNrVerkaeufer != "") SteuerNrFeld.Text = zuVon.SteuerNrVerkaeufer;
        if (zuVon.Iban != "") { IbanFeld.Text = IbanPruefer.Formatieren(zuVon.Iban); KontoinhaberFeld.Text = zuVon.Kontoinhaber; }
        _laedt = false; _geaendert = true;
        // The signature is taken after the fields are filled, and an old error band is hidden.
        _zuletzt = Signatur(Stand()); FehlerBand.IsVisible = false;
        Rechnen();
    }

    /// <summary>Die aktuellen Tageskurse und den Abzug eines neuen Ankaufs übernehmen.</summary>
    private void KurseHolen_Click(object? sender, RoutedEventArgs e)
    {
        // A fresh entity from _dienst.Neu() only serves as the source of current rates, deduction
        // and rate timestamp; its other values are not used.
        var neu = _dienst.Neu();
        _laedt = true;
        KursGoldFeld.Text = Zahl(neu.KursGold);
        KursSilberFeld.Text = Zahl(neu.KursSilber);
        KursPlatinFeld.Text = Zahl(neu.KursPlatin);
        KursPalladiumFeld.Text = Zahl(neu.KursPalladium);
        AbzugFeld.Text = Zahl(neu.Abzug);
        // The rate timestamp is kept in _kurseStand and goes onto the entity in
        // FormularUebernehmen.
        _kurseStand = neu.KurseStand;
        _laedt = false; _geaendert = true;
        _zuletzt = Signatur(Stand());
        Rechnen();
    }

    /// <summary>Beim Wechsel mit ungesicherten Eingaben wird gefragt.</summary>
    private async Task<bool> DarfWechseln()
    {
        Tabelle.CommitEdit();
        // A new record with no weights and no name counts as empty and may be left without asking.
        var leer = _ankauf.Id == 0 && _zeilen.All(z => z.Gewicht == 0) && (NameFeld.Text ?? "").Trim() == "";
        if (!HatAenderungen() || leer) return true;
        // Yes saves and passes on the save result, no discards, and a cancelled question keeps the
        // user on the page.
        return await Meldung.SpeichernFrage() switch { true => await Speichern(), false => Verwerfen(), _ => false };
    }

    public async Task<bool> DarfVerlassen()
        => _bearbeiten ? await DarfWechseln() : true;

    private bool Verwerfen()
    {
        // Only a stored entity can be reloaded from the database; this drops the values
        // FormularUebernehmen wrote into it.
        if (_ankauf.Id != 0) App.Db.Entry(_ankauf).Reload();
        _geaendert = false; _basis = Signatur(Stand());
        return true;
    }

    /// <summary>Bei offener Zahlung für das Abo lassen sich keine neuen Ankäufe anlegen.</summary>
    private static async Task<bool> Gesperrt()
    {
        // Returns false when there is no payment block; otherwise the user is told and true is
        // returned.
        if (!App.Db.Zahlungssperre()) return false;
        await Meldung.Info("BrataZa ist zurzeit gesperrt, weil eine Zahlung für Ihr Abo offen ist. Neue Rechnungen, Angebote, Aufträge, Lieferscheine, Bestellungen, Briefe und Kalkulationen lassen sich deshalb nicht anlegen oder ändern.\n\nAlle bisherigen Daten können Sie weiter ansehen, drucken, als PDF speichern und sichern. Sobald die Zahlung eingegangen ist, schaltet sich BrataZa automatisch wieder frei. Die Kontaktdaten finden Sie auf anbieter-portal.example.");
        return true;
    }

    private async Task<bool> Speichern()
    {
        // A closed record is not saved again and counts as success.
        if (!Offen) return true;
        Tabelle.CommitEdit();
        // The payment block only stops the creation of new records, not the saving of existing
        // ones.
        if (_ankauf.Id == 0 && await Gesperrt()) return false;
        try { FormularUebernehmen(_ankauf); _dienst.Speichern(_ankauf, _zeilen.Select(z => z.Posten())); }
        catch (InvalidOperationException ex)
        {
            // On a failed save a stored entity is reloaded so it does not keep unsaved form
            // values.
            if (_ankauf.Id != 0) App.Db.Entry(_ankauf).Reload();
            FehlerZeigen(ex.Message);
            return false;
        }
        // After saving, the list and the form are refreshed from the saved entity.
        _geaendert = false; UebersichtLaden(); Anzeigen(_ankauf);
        return true;
    }

    private async void Speichern_Click(object? sender, RoutedEventArgs e) => await Speichern();

    private void FehlerZeigen(string text)
    {
        FehlerText.Text = text; FehlerBand.IsVisible = true; FehlerBand.BringIntoView();
    }

    private async void Loeschen_Click(object? sender, RoutedEventArgs e)
    {
        // Only stored records that are still open can be deleted.
        if (_ankauf.Id == 0 || !Offen) return;
        if (!await Meldung.Frage($"Das Ankaufangebot {_ankauf.Nummer}{(_ankauf.Name != "" ? " für " + _ankauf.Name : "")} wirklich löschen?", "Löschen"))
            return;
        try { _dienst.Loeschen(_ankauf); }
        catch (InvalidOperationException ex) { FehlerZeigen(ex.Message); return; }
        // After deleting, a fresh record is shown and edit mode is left.
        Anzeigen(_dienst.Neu()); UebersichtLaden(); Modus(false);
    }

    /// <summary>Storno nach GoBD: die Nummer bleibt, der Beleg wird als storniert gekennzeichnet.</summary>
    private async void Stornieren_Click(object? sender, RoutedEventArgs e)
    {
        // Only a finalised credit note can be cancelled.
        if (_ankauf.Status != AnkaufStatus.Endgueltig) return;
        var grund = await KalkEingabeDialog.Fragen(Fenster!, "Gutschrift stornieren",
            $"Gutschrift {_ankauf.GutschriftNummer} über {_ankauf.Betrag.ToString("N2", De)} € für {_ankauf.Name} stornieren?\n\n"
            + "Die Gutschrift bleibt mit ihrer Nummer erhalten (Pflicht nach GoBD), wird als storniert gekennzeichnet und zählt nicht mehr im Ankaufbuch. Das lässt sich nicht rückgängig machen.\n\nGrund für das Storno:",
            "Fehleingabe");
        // A null reason ends without cancelling.
        if (grund is null) return;
        // Unlike the other actions, every exception type is caught here and shown in the error
        // band.
        try { _dienst.Stornieren(_ankauf, grund); }
        catch (Exception ex) { FehlerZeigen(ex.Message); return; }
        Anzeigen(_ankauf); UebersichtLaden();
    }

    private async void Festschreiben_Click(object? sender, RoutedEventArgs e)
    {
        // Saving comes first, so the completeness check and the amount use the stored values.
        if (!await Speichern()) return;
        var fehlt = AnkaufDienst.Fehlt(_ankauf);
        // Missing details are listed together and the credit note is not created.
        if (fehlt.Count > 0) { FehlerZeigen("Für die Gutschrift fehlt noch: " + string.Join(", ", fehlt) + "."); return; }

        var betrag = AnkaufDienst.Auszahlungsbetrag(_ankauf);
        var quelle = AnkaufDienst.MitAnalyse(_ankauf) ? "nach der Analyse der Scheideanstalt" : "nach Gewicht und Feingehalt (ohne Analyse)";
        if (!await Meldung.Frage($"Endgültige Gutschrift über {betrag.ToString("N2", De)} € für {_ankauf.Name} erstellen, {quelle}?\n\n"
            + "Sie bekommt eine fortlaufende Nummer und kann danach nicht mehr geändert werden.", "Gutschrift erstellen"))
            return;
        // The credit note is dated today; on failure the entity is reloaded before the error is
        // shown.
        try { _dienst.Festschreiben(_ankauf, DateOnly.FromDateTime(DateTime.Today)); }
        catch (InvalidOperationException ex) { App.Db.Entry(_ankauf).Reload(); FehlerZeigen(ex.Message); return; }

        UebersichtLaden(); Anzeigen(_ankauf);
        // The PDF of the new credit note is opened right away when it could be created.
        if (await Pdf() is { } datei) BelegSeite.PdfOeffnen(datei);
    }

    private async Task<string?> Pdf(bool fuerEmail = false)
    {
        // An open record is saved first; if that fails no PDF is made and null is returned.
        if (Offen && !await Speichern()) return null;
        // Only IO, access and invalid-operation errors are turned into an error message; other
        // exceptions are passed on.
        try { return App.Ausgabe.AnkaufPdf(_ankauf, fuerEmail); }
        catch (Exception ex) when (ex is System.IO.IOException or UnauthorizedAccessException or InvalidOperationException)
        { FehlerZeigen("Das PDF konnte nicht erstellt werden: " + ex.Message); return null; }
    }

    private async void Vorschau_Click(object? sender, RoutedEventArgs e)
    { if (await Pdf() is { } datei) BelegSeite.PdfOeffnen(datei); }

    private async void Email_Click(object? sender, RoutedEventArgs e)
    {
        if (await Pdf(true) is not { } datei) return;
        var firma = App.Db.HoleFirma();
        // Without a linked customer the mail gets a neutral greeting and an empty recipient.
        var kunde = _ankauf.KundeId is { } kid ? App.Db.Kunden.Find(kid) : null;
        var anrede = kunde is not null ? BelegDienst.Briefanrede(kunde) : "Guten Tag,";
        // The wording depends on whether the record is already a credit note or still a purchase
        // offer.
        var beleg = _ankauf.IstGutschrift ? "die Gutschrift " + _ankauf.GutschriftNummer : "unser Ankaufangebot " + _ankauf.Nummer;
        var betreff = (_ankauf.IstGutschrift ? "Ihre Gutschrift " + _ankauf.GutschriftNummer : "Ankaufangebot " + _ankauf.Nummer)
            + (firma.Name != "" ? " – " + firma.Name : "");
        // The informal form is only used when the linked customer is marked for it.
        var duzt = kunde?.Duzt == true;
        betreff = Gruss.Du(betreff, duzt);
        var text = anrede + "\n\n" + Gruss.Du($"im Anhang finden Sie {beleg} für Ihr Edelmetall als PDF-Datei.", duzt)
            + Gruss.Schlusssatz(firma, duzt) + Gruss.Email(firma, duzt);
        await MailFenster.MitDateiSenden(Fenster!, kunde?.Email ?? "", betreff, text, [datei]);
    }

    /// <summary>Das Ankaufbuch mit allen endgültigen Gutschriften als CSV.</summary>
    private async void Ankaufbuch_Click(object? sender, RoutedEventArgs e)
    {
        var datei = await Fenster!.StorageProvider.SaveFilePickerAsync(new Avalonia.Platform.Storage.FilePickerSaveOptions
        {
            Title = "Ankaufbuch speichern",
            SuggestedFileName = $"Ankaufbuch {DateTime.Today:yyyy-MM-dd}.csv",
            DefaultExtension = "csv",
            FileTypeChoices = new[] { new Avalonia.Platform.Storage.FilePickerFileType("Excel-Datei (CSV)") { Patterns = new[] { "*.csv" } } },
        });
        if (datei is null) return;
        try
        {
            // MinValue to MaxValue takes in every date, so the whole purchase book is exported.
            var csv = _dienst.AnkaufbuchCsv(DateOnly.MinValue, DateOnly.MaxValue);
            await using var strom = await datei.OpenWriteAsync();
            // Truncates an existing file so no bytes from an older, longer export remain.
            strom.SetLength(0);
            var bytes = new System.Text.UTF8Encoding(true);
            // The UTF-8 byte order mark is written first so spreadsheet programs read umlauts
            // correctly.
            await strom.WriteAsync(bytes.GetPreamble());
            await strom.WriteAsync(bytes.GetBytes(csv));
            // Shows the local path where one exists, otherwise the file name.
            await Meldung.Info($"Das Ankaufbuch mit allen endgültigen Gutschriften ist gespeichert:\n{datei.TryGetLocalPath() ?? datei.Name}");
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        { await Meldung.Info("Die Datei ließ sich nicht speichern (ist sie noch in Numbers oder Excel geöffnet?).\n\n" + ex.Message); }
    }

}
