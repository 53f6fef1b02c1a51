/*
 * Drives the document page, where a list of stored documents and the editing form for one document
 * share the same view, switched with BelegZeigen. Opening a document, by click, Enter or the
 * public NeuFuer and Oeffnen calls, ends in Anzeigen, which sets _beleg and then fills the header
 * fields, title band, category choice, buttons and sums from it. The flags _anzeigeLaeuft and
 * _kategorienLaden are held true while controls are filled from code, so the change handlers
 * ignore those changes. _geaendert records unsaved edits, and the list is reloaded with Laden,
 * passing the id of the document to keep marked.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.VisualTree;
using BrataZa.Core.Dienste;
using BrataZa.Core.Modelle;

namespace BrataZa.Mac;

// Die Belegerfassung – Angebot, Auftrag, Lieferschein und Rechnung in
// einer Maske. Plus das Nachfassen mit einem Klick: aus dem Angebot den
// Auftrag, aus dem Auftrag den Lieferschein, aus dem Lieferschein die Rechnung.

public partial class BelegSeite : UserControl
{
    private void Filter_Changed(object? sender, RoutedEventArgs e)
    {
        // Refilling the category lists changes their selection from code; reloading the list in
        // the middle of that is skipped.
        if (_kategorienLaden) return;
        // Id 0 is an unsaved document and is passed as null, like no document at all.
        int? markiert = _beleg?.Id;
        Laden(markiert is not null and not 0 ? markiert : null);
    }

    // Die Liste öffnet den Beleg per Klick oder Enter.
    private void Liste_Tapped(object? sender, TappedEventArgs e)
    {
        // The tap may land on a text block inside a cell, so the search walks up to the row; taps
        // on the header or empty space find no row and open nothing.
        var zeile = (e.Source as Visual)?.FindAncestorOfType<DataGridRow>(true)
            ?.DataContext as BelegListenZeile;
        if (zeile != null) Oeffnen(zeile);
    }

    private void Liste_KeyDown(object? sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter && Liste.SelectedItem is BelegListenZeile z)
        {
            // Marking the key handled keeps the grid from also acting on Enter.
            e.Handled = true;
            Oeffnen(z);
        }
    }

    private void Oeffnen(BelegListenZeile z)
    {
        // If the service returns nothing for the id, the row's own copy of the document is shown
        // instead.
        var gilt = _dienst.Laden(z.Id) ?? z.Beleg; // der frische Stand
        Anzeigen(gilt);
        BelegZeigen(true);
    }

    // Der Beleg öffnet auf derselben Seite. Zurück geht es mit dem
    // Zurück-Knopf oder mit Esc.
    private void Seite_KeyDown(object? sender, KeyEventArgs e)
    {
        // Esc only leaves an open document, and only if no other control has already handled the
        // key.
        if (e.Handled || e.Key != Key.Escape || !BelegBereich.IsVisible) return;
        // Eine offene Auswahl schließt sich erst mit Esc.
        if ((e.Source as Visual)?.FindAncestorOfType<ComboBox>(true) is { IsDropDownOpen: true })
            return;
        e.Handled = true;
        Schliessen_Click(sender, e);
    }

    // Öffentlich: legt für einen Kunden einen neuen Beleg der Art an.
    public void NeuFuer(Kunde k, Belegart art)
    {
        // Switches the page to the requested type before showing the fresh document the service
        // creates for the customer.
        Zeigen(art);
        Anzeigen(_dienst.Neu(art, k));
        BelegZeigen(true);
    }

    // Öffentlich: öffnet einen gespeicherten Beleg (aus der Nachverfolgung
    // auf der Startseite).
    public void Oeffnen(Beleg b)
    {
        // Cancelled documents and cancellation invoices only appear in the list when this box is
        // checked.
        if (b.Status == Belegstatus.Storniert || b.Art == Belegart.Stornorechnung)
            StorniertAnzeigen.IsChecked = true; // der Beleg darf sichtbar werden
        // A cancellation invoice has no page of its own and is shown under invoices.
        Zeigen(b.Art == Belegart.Stornorechnung ? Belegart.Rechnung : b.Art);
        // The list is reloaded with this document marked before the form is filled.
        Laden(b.Id);
        Anzeigen(b);
        BelegZeigen(true);
    }

    private async void Schliessen_Click(object? sender, RoutedEventArgs e)
    {
        // If DarfVerlassen answers false, the form stays open unchanged.
        if (!await DarfVerlassen()) return;
        // The id is read before Verwerfen, so the reloaded list can still mark the document; an
        // unsaved one (0) is passed as null.
        int id = _beleg.Id;
        Verwerfen();
        Laden(id != 0 ? id : null);
        BelegZeigen(false);
    }

    // Der Kategorie-Filter über der Liste: null für alle Kategorien,
    // "" für Belege ohne Kategorie.
    private string? GewaehlterKategorieFilter()
    {
        // A hidden filter means there are no categories at all, so nothing is filtered.
        if (!KategorieFilter.IsVisible) return null;
        return KategorieFilter.SelectedItem is string k
            ? k switch
            {
                AlleKategorien => null,
                OhneKategorie => "",
                _ => k,
            }
            : null;
    }

    // Die Kategorien des Filters: die aus den Einstellungen, plus die,
    // die in gespeicherten Belegen vorkommen – nur bei Rechnungen.
    private void KategorienEinrichten()
    {
        // Outside invoices both sources stay empty, which hides the filter and the category column
        // further down.
        var fach = _art == Belegart.Rechnung
            ? BelegDienst.Kategorien(App.Db.HoleEinstellungen())
            : new List<string>();
        var vorher = _art == Belegart.Rechnung
            ? App.Db.Belege.Where(b => b.Kategorie != "")
                .Select(b => b.Kategorie).Distinct().ToList()
            : new List<string>();
        // Settings categories come first in their own order, then used ones missing from the
        // settings: settings [A, B] and used [B, C] give [A, B, C].
        var alle = fach.Concat(vorher.Where(k => !fach.Contains(k))).ToList();
        string? gewaehlt = KategorieFilter.SelectedItem as string;
        // Replacing ItemsSource and SelectedItem raises selection changes; the flag keeps
        // Filter_Changed from reloading in between.
        _kategorienLaden = true;
        KategorieFilter.ItemsSource = new[] { AlleKategorien }.Concat(alle).Append(OhneKategorie).ToList();
        // Die bisherige Wahl bleibt, wenn es sie noch gibt.
        KategorieFilter.SelectedItem =
            gewaehlt is not null && (alle.Contains(gewaehlt) || gewaehlt == OhneKategorie)
            ? gewaehlt : AlleKategorien;
        _kategorienLaden = false;
        // With no categories the filter is hidden, so GewaehlterKategorieFilter returns null.
        KategorieFilter.IsVisible = alle.Count > 0;
        KategorieSpalte.IsVisible = alle.Count > 0;
    }

    private void KategorieZeigen(Beleg b)
    {
        // Only documents with IstRechnungsart get the category list from the settings.
        var kategorien = b.IstRechnungsart
            ? BrataZa.Core.Dienste.BelegDienst.Kategorien(App.Db.HoleEinstellungen())
            : new List<string>();
        if (b.Kategorie != "" && !kategorien.Contains(b.Kategorie))
            kategorien.Add(b.Kategorie); // eine Marke, die es in den Einstellungen nicht mehr gibt
        // No categories means the section is hidden and the choice is not filled.
        KategorieBereich.IsVisible = kategorien.Count > 0;
        if (kategorien.Count == 0) return;
        // The flag keeps Kategorie_Changed from treating the filling as a user choice.
        _kategorienLaden = true;
        KategorieAuswahl.ItemsSource = new[] { KeineKategorie }.Concat(kategorien).ToList();
        KategorieAuswahl.SelectedItem = b.Kategorie == "" ? KeineKategorie : b.Kategorie;
        _kategorienLaden = false;
        // Wählbar ist die Kategorie nur auf einer Rechnung.
        KategorieAuswahl.IsEnabled = b.Art == Belegart.Rechnung;
        // The hint depends on the type first, then on whether the document can still be edited.
        KategorieHinweis.Text = b.Art == Belegart.Stornorechnung
            ? "wie die stornierte Rechnung"
            : b.Aenderbar
                ? "nur intern, nicht auf der Rechnung"
                : "nur intern, auch nach dem Festschreiben änderbar";
    }

    private void Kategorie_Changed(object? sender, SelectionChangedEventArgs e)
    {
        // Ignores changes made while the form or the list is being filled, and changes with no
        // document open.
        if (_kategorienLaden || _anzeigeLaeuft || _beleg is null) return;
        if (KategorieAuswahl.SelectedItem is not string k) return;
        string neu = k == KeineKategorie ? "" : k;
        // Choosing the category the document already has does nothing.
        if (_beleg.Kategorie == neu) return;
        try
        {
            // Read before the service call: a new or editable document only counts as modified and
            // is saved later; otherwise the list is reloaded to show the new category.
            bool geschrieben = _beleg.Id == 0 || _beleg.Aenderbar;
            _dienst.KategorieSetzen(_beleg, neu);
            if (geschrieben) _geaendert = true;
            else Laden(_beleg.Id); // die Liste zeigt jetzt die neue Marke
        }
        catch (Exception ex)
        {
            // A refusal or error from the service is shown in the error band instead of escaping
            // the handler.
            FehlerZeigen(new[] { ex.Message });
        }
    }
    // Einen Beleg in die Maske laden.
    private void Anzeigen(Beleg b)
    {
        // Stays true until the very end, so control changes made while filling do not count as
        // user edits.
        _anzeigeLaeuft = true;
        _beleg = b;
        // Sorts the document's own position list in place by Nr, so the rows appear in number
        // order.
        b.Positionen.Sort((x, y) => x.Nr.CompareTo(y.Nr));
        _zeilen.Clear();
        foreach (var p in b.Positionen) _zeilen.Add(NeueZeile(p));
        Nummerieren(true);
        FelderFuellen();
        // A discount of 0 leaves the field empty; other values show at most two decimals, so 12.50
        // shows as 12.5.
        RabattFeld.Text = b.Rabatt == 0 ? "" : b.Rabatt.ToString("0.##", De);
        KopfAktualisieren();
        FotosCheck.IsChecked = b.FotosDrucken;
        FotoGroesseAuswahl.SelectedIndex = FotoGroesseIndex(b.FotoGroesseMm);
        FotoGroesseAuswahl.IsEnabled = b.FotosDrucken;
        RatenFelderFuellen();
        // Ein Lieferschein und eine Stornorechnung bieten keine Fotos an.
        FotosBereich.IsVisible = b.Art != Belegart.Lieferschein && b.Art != Belegart.Stornorechnung;
        // Kopf und Positionen sperren, sobald der Beleg nicht mehr änderbar
        // ist – zu jeder Zeit, gleich welcher Weg den Beleg in diese Maske
        // gebracht hat.
        Maske.IsEnabled = b.Aenderbar;
        Positionen.IsReadOnly = !b.Aenderbar;
        KundeKnoepfe.IsVisible = b.Aenderbar;
        PositionsKnoepfe.IsVisible = b.Aenderbar;
        KategorieZeigen(b);
        BeschreibungZeigen();
        // An empty list clears and hides any error left from the previous document.
        FehlerZeigen(Array.Empty<string>());
        // Reset after all filling, so the form starts out as unchanged.
        _geaendert = false;
        _anzeigeLaeuft = false;
    }

    // Die Kopffelder aus dem Beleg.
    private void FelderFuellen()
    {
        // Saves and restores the flag, so calling this inside Anzeigen does not switch it off
        // early.
        bool alt = _anzeigeLaeuft;
        _anzeigeLaeuft = true;
        var b = _beleg;
        KundennameFeld.Text = b.Kundenname;
        AnschriftFeld.Text = b.Anschrift;
        // Dates are stored as DateOnly; the pickers get midnight of that day.
        DatumFeld.SelectedDate = b.Datum.ToDateTime(TimeOnly.MinValue);
        GueltigFeld.SelectedDate = b.GueltigBis?.ToDateTime(TimeOnly.MinValue);
        LeistungFeld.SelectedDate = b.LeistungVon?.ToDateTime(TimeOnly.MinValue);
        LeistungBisFeld.SelectedDate = b.LeistungBis?.ToDateTime(TimeOnly.MinValue);
        BetreffFeld.Text = b.Betreff;
        // The enum value is used as the index, so the dropdown items must be in the enum's order.
        ZahlungsartAuswahl.SelectedIndex = (int)b.Zahlungsart;
        ZielFeld.Text = b.ZahlungszielTage.ToString();
        // No cash discount leaves the field empty.
        SkontoFeld.Text = b.Skonto?.ToString("0.##", De) ?? "";
        SkontoTageFeld.Text = b.SkontoTage.ToString();
        KopftextFeld.Text = b.Kopftext;
        FusstextFeld.Text = b.Fusstext;
        _anzeigeLaeuft = alt;
    }
    // Eine Positionszeile zur Ansicht.
    private PositionZeile NeueZeile(Belegposition p)
    {
        var z = new PositionZeile(p);
        // Every row edit marks the form as modified and recomputes the sums at once.
        z.Geaendert += () => { _geaendert = true; SummenZeigen(); };
        return z;
    }

    // Der Titel, das Bezug-Band und die Druck-Schaltflächen.
    private void KopfAktualisieren()
    {
        var b = _beleg;
        bool alt = _anzeigeLaeuft;
        _anzeigeLaeuft = true;
        string art = BelegDienst.Bezeichnung(b.Art);
        string neu = b.Art switch
        {
            Belegart.Angebot => "Neues Angebot",
            Belegart.Lieferschein => "Neuer Lieferschein",
            _ => "Neue " + art,
        };
        // No number and not yet saved gives e.g. "Neues Angebot"; saved without a number gives the
        // name plus "(Entwurf)"; otherwise name and number.
        BelegTitel.Text = b.Nummer == ""
            ? (b.Id == 0 ? neu : art + " (Entwurf)")
            : art + " " + b.Nummer;
        StatusText.Text = b.Status switch
        {
            Belegstatus.Entwurf => b.IstRechnungsart ? "Entwurf – noch änderbar" : "änderbar",
            Belegstatus.Festgeschrieben => $"festgeschrieben am {b.FestgeschriebenAm:dd.MM.yyyy}",
            _ => b.Art == Belegart.Stornorechnung ? "Stornorechnung" : "storniert",
        };
        // Drafts get the MessingTon background, all other states the Karte one.
        StatusBand.Background = (IBrush?)this.FindResource(
            b.Status == Belegstatus.Entwurf ? "MessingTon" : "Karte");
        BezugText.Text = BezugBeschreiben(b);
        bool mitKunde = b.KundeId.HasValue;
        bool istBestellung = b.Art == Belegart.Bestellung;
        KundeFeldname.Text = istBestellung ? "Lieferant" : "Kunde";
        KundeWaehlenKnopf.Content = istBestellung ? "Lieferant wählen …" : "Kunde wählen …";
        OhneKundeKnopf.Content = istBestellung ? "ohne Lieferant" : "ohne Kunde";
        KundeName.Text = mitKunde
            ? b.Kundenname + (b.Kundennummer != "" ? "   ·   " + b.Kundennummer : "")
            : istBestellung ? "Noch kein Lieferant gewählt" : "Ohne Kunde";
        KundeAnschrift.Text = mitKunde ? b.Anschrift : "";
        KundeAnschrift.IsVisible = mitKunde;
        OhneKundeFelder.IsVisible = !mitKunde;
        OhneKundeKnopf.IsVisible = mitKunde;
        // Das Datumsfeld heißt je nach Belegart.
        DatumName.Text = b.Art switch
        {
            Belegart.Angebot => "Angebotsdatum",
            Belegart.Lieferschein => "Lieferdatum",
            Belegart.Rechnung or Belegart.Stornorechnung => "Rechnungsdatum",
            Belegart.Bestellung => "Bestelldatum",
            _ => "Datum",
        };
        // Das Gültig-bis-Feld passt nur auf ein Angebot.
        GueltigBereich.Opacity = b.Art == Belegart.Angebot ? 1 : 0;
        // Opacity 0 plus no hit testing keeps the field's space in the layout, where IsVisible
        // false would remove it.
        GueltigBereich.IsHitTestVisible = b.Art == Belegart.Angebot;
        LeistungVonBereich.IsVisible = LeistungBisBereich.IsVisible = !istBestellung;
        ZahlungBereich.IsVisible = !istBestellung;
        SteuerBereich.IsVisible = !istBestellung;
        RatenBereich.IsVisible = b.Art == Belegart.Rechnung;
        LieferantenArtikelKnopf.IsVisible = istBestellung;
        ToolTip.SetTip(FreiKnopf, istBestellung
            ? "Bestellnummer, Bezeichnung und Einkaufspreis eintippen – auf Wunsch entsteht daraus gleich ein neuer Artikel"
            : "Fügt eine Position ohne Artikel ein. Text und Preis tragen Sie selbst ein.");
        // If no entry matches the tax case, the selection is cleared.
        SteuerAuswahl.SelectedItem = SteuerAuswahl.Items.OfType<AuswahlEintrag>()
            .FirstOrDefault(a => (Steuerfall)a.Wert == b.Steuerfall);
        BruttoCheck.IsChecked = b.Bruttopreise;
        // Gross prices can only be chosen for the Inland and Kleinunternehmer tax cases.
        BruttoCheck.IsEnabled = b.Steuerfall is Steuerfall.Inland or Steuerfall.Kleinunternehmer;
        // Column 5 is taken to be the price column; reordering the columns changes which header is
        // renamed.
        Positionen.Columns[5].Header = istBestellung
            ? "EK netto"
            : b.Bruttopreise ? "Preis brutto" : "Preis netto";
        Knoepfe();
        SummenZeigen();
        _anzeigeLaeuft = alt;
    }

    // Die Beziehungen des Beleges zu den anderen (aus, weiter als, storniert).
    private string BezugBeschreiben(Beleg b)
    {
        var teile = new List<string>();
        // Returns null or "" for ids that give no number, and the Length checks below then skip
        // that part.
        string? Nr(int? id) => BelegNachNr(id);
        if (b.VorgaengerId is int v && Nr(v) is { Length: > 0 } vn) teile.Add("aus " + vn);
        // On a cancellation invoice BezugId is the invoice it cancels; on any other document it is
        // the document being corrected.
        if (b.Art == Belegart.Stornorechnung && Nr(b.BezugId) is { Length: > 0 } sn) teile.Add("storniert Rechnung " + sn);
        else if (b.BezugId is not null && Nr(b.BezugId) is { Length: > 0 } bn) teile.Add("Korrektur zu " + bn);
        if (b.StornoId is int st && Nr(st) is { Length: > 0 } stn) teile.Add("storniert durch " + stn);
        // Successors that are cancellation invoices or that point back to this document through
        // BezugId are left out here.
        foreach (var n in _dienst.Nachfolger(b).Where(n => n.Art != Belegart.Stornorechnung && n.BezugId != b.Id))
            teile.Add("weiter als " + BelegDienst.Bezeichnung(n.Art) + " " + (n.Nummer == "" ? "(Entwurf)" : n.Nummer));
        // With no relations the result is an empty string.
        return string.Join("  ·  ", teile);
    }

    // Die Schaltflächen je nach Ansicht.
    private void Knoepfe()
    {
        var b = _beleg;
        // Saving, discarding, fixing and deleting are only offered while the document can still be
        // changed.
        bool offen = b.Aenderbar;
        SpeichernKnopf.IsVisible = offen;
        VerwerfenKnopf.IsVisible = offen;
        FestschreibenKnopf.IsVisible = offen && b.Art == Belegart.Rechnung;
        WeiterAbKnopf.IsVisible = b.Art == Belegart.Angebot;
        WeiterLsKnopf.IsVisible = b.Art is Belegart.Angebot or Belegart.Auftragsbestaetigung;
        WeiterReKnopf.IsVisible = b.Art is Belegart.Angebot or Belegart.Auftragsbestaetigung or Belegart.Lieferschein;
        KorrigierenKnopf.IsVisible = b.Art == Belegart.Rechnung && b.Status == Belegstatus.Festgeschrieben;
        StornierenKnopf.IsVisible = b.Art == Belegart.Rechnung && b.Status == Belegstatus.Festgeschrieben;
        KopierenKnopf.IsVisible = b.Id != 0 && b.Art != Belegart.Stornorechnung;
        KopierenKnopf.Content = b.Art == Belegart.Bestellung ? "Als neue Bestellung kopieren" : "Kopieren";
        // Der Wareneingang gehört zur Bestellung an den Lieferanten.
        WareneingangKnopf.IsVisible = b.Art == Belegart.Bestellung
            && (App.Db.HoleEinstellungen().LagerAktiv || b.WareneingangAm is not null);
        WareneingangKnopf.IsEnabled = b.WareneingangAm is null;
        WareneingangKnopf.Content = b.WareneingangAm is DateTime we
            ? $"Wareneingang gebucht am {we:dd.MM.yyyy}"
            : "Wareneingang buchen";
        AboKnopf.IsVisible = b.Art == Belegart.Rechnung && b.Status == Belegstatus.Festgeschrieben
            && b.KundeId.HasValue;
        KalkulationKnopf.IsVisible = b.KalkulationId.HasValue;
        ProtokollKnopf.IsVisible = b.Id != 0;
        // Ein offener Rechnungsbeleg zeigt die Entwurfs-Vorschau.
        PdfKnopf.Content = b.IstRechnungsart && offen ? "Vorschau" : "PDF / Drucken";
        ToolTip.SetTip(PdfKnopf, b.IstRechnungsart && offen
            ? "Entwurf mit dem Schriftzug „ENTWURF“ ansehen, ohne festzuschreiben"
            : "Beleg als PDF in „Vorschau“ öffnen – zum Ansehen, Drucken oder als E-Mail-Anhang");
        // Only an editable cancellation invoice hides the e-mail button.
        EmailKnopf.IsVisible = b.Art != Belegart.Stornorechnung || !offen;
        // Needs a document that WirdArchiviert accepts, a customer, and a non-empty LeitwegId on
        // that customer.
        XRechnungKnopf.IsVisible = BrataZa.Core.Druck.BelegAusgabe.WirdArchiviert(b)
            && b.KundeId is int kundeId
            && App.Db.Kunden.Find(kundeId)?.LeitwegId is { Length: > 0 };
        LoeschenKnopf.IsVisible = offen && b.Id != 0;
    }

    // Die Summenzeilen.
    private void SummenZeigen()
    {
        // Called after every row edit through NeueZeile, so the sums always follow the current
        // positions.
        RatenInfoZeigen();
        var s = BrataZa.Core.Dienste.BelegDienst.Berechnen(_beleg);
        // The sum grid is rebuilt from scratch each time.
        Summen.Children.Clear();
        Summen.RowDefinitions.Clear();
        // The discount is shown as a negative amount and only when it is not zero.
        if (s.RabattBetrag != 0) Summe($"Rabatt {_beleg.Rabatt:0.##} %", -s.RabattBetrag, false);
        Summe("Summe netto", s.Netto, false);
        // Tax rates of 0 get no line.
        foreach (var z in s.Steuer.Where(z => z.Satz != 0))
            Summe(_beleg.Bruttopreise ? $"enthaltene MwSt. {z.Satz:0.#} %"
                                      : $"zzgl. MwSt. {z.Satz:0.#} %", z.Steuer, false);
        Summe(_beleg.Art == Belegart.Angebot ? "Angebotssumme" : "Gesamtbetrag", s.Brutto, true);
        SteuerHinweis.Text = BrataZa.Core.Dienste.BelegDienst.SteuerHinweis(_beleg.Steuerfall);
        // The hint is hidden when the tax case has no text.
        SteuerHinweis.IsVisible = SteuerHinweis.Text != "";
    }

    private void FehlerZeigen(params IEnumerable<string> fehler)
    {
        // Blank messages are dropped; if none remain the band is hidden.
        var liste = fehler.Where(f => !string.IsNullOrWhiteSpace(f)).ToList();
        FehlerText.Text = string.Join("\n", liste);
        FehlerBand.IsVisible = liste.Count > 0;
    }
}
