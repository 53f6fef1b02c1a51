/*
 * Event handlers of the document-editing page copy what the user types or picks (header texts,
 * dates, payment terms, tax case, price mode, photos, discount, installments) into the open
 * `_beleg`, and they add, remove and move its positions. Three pieces of state are shared.
 * `_anzeigeLaeuft` silences handlers while the page fills controls itself, and `_geaendert`
 * records unsaved changes. `_zeilen` must stay index-aligned with `_beleg.Positionen`, so every
 * insert, remove or move touches both lists. After a change, the affected display is redrawn
 * through `FelderFuellen`, `Aktualisieren`, `KopfAktualisieren`, `SummenZeigen` or
 * `RatenInfoZeigen`. Cell editing is a pair: preparing attaches a live preview and records the row
 * state, and edit-ending detaches the preview and restores the state on cancel.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Interactivity;
using Avalonia.Threading;
using BrataZa.Core.Dienste;
using BrataZa.Core.Modelle;

namespace BrataZa.Mac;

public partial class BelegSeite : UserControl
{
    // ---- Kopffelder ----

    private void Kopf_Changed(object? sender, TextChangedEventArgs e)
    {
        // Events raised while the page fills fields itself are ignored, so loading a document does
        // not mark it as changed; a document that is not `Aenderbar` is not written to either.
        if (_anzeigeLaeuft || _beleg is null || !_beleg.Aenderbar) return;
        var b = _beleg;

        // Änderung feststellen: vorher alles mit nachher vergleichen
        var vorher = (b.Betreff, b.Kopftext, b.Fusstext, b.Kundenname, b.Anschrift, b.ZahlungszielTage,
                      b.Skonto, b.SkontoTage);
        b.Betreff    = BetreffFeld.Text   ?? "";
        b.Kopftext   = KopftextFeld.Text  ?? "";
        b.Fusstext   = FusstextFeld.Text  ?? "";
        // Name and address are taken from the fields only when no customer record is linked; with
        // a `KundeId`, edits in these two fields are not written back.
        if (b.KundeId is null)
        {
            // Ohne Kundenstamm können Name und Adresse nur von Hand eingegeben werden
            b.Kundenname = KundennameFeld.Text ?? "";
            b.Anschrift  = AnschriftFeld.Text  ?? "";
        }
        // Only a parsable non-negative integer is accepted; input such as "abc" or "-3" leaves the
        // previous payment term unchanged rather than resetting it.
        if (int.TryParse(ZielFeld.Text, out int ziel) && ziel >= 0) b.ZahlungszielTage = ziel;

        // Ein leerer Skontoprozentsatz gehört in die Datenbank als leer, nicht als 0.
        string skontoProzent = SkontoFeld.Text?.Trim() ?? "";
        // An empty field becomes null; text that `PositionZeile.Zahl` cannot read leaves the
        // previous `Skonto` untouched.
        if (skontoProzent == "")
            b.Skonto = null;
        else if (PositionZeile.Zahl(skontoProzent) is decimal sp)
            b.Skonto = sp;
        // Same rule as the payment term: unreadable or negative day counts keep the old value.
        if (int.TryParse(SkontoTageFeld.Text, out int skonto) && skonto >= 0) b.SkontoTage = skonto;

        (string, string, string, string, string, int, decimal?, int) nachher
            = (b.Betreff, b.Kopftext, b.Fusstext, b.Kundenname, b.Anschrift,
               b.ZahlungszielTage, b.Skonto, b.SkontoTage);
        // Tuples compare element by element, so `_geaendert` is set only when at least one field
        // really differs; re-entering the same text marks nothing.
        if (!vorher.Equals(nachher))
            _geaendert = true;
    }

    private void Datum_Changed(object? sender, SelectionChangedEventArgs e)
    {
        if (_anzeigeLaeuft || _beleg is null) return;
        var vorher = (_beleg.Datum, _beleg.GueltigBis, _beleg.LeistungVon, _beleg.LeistungBis);
        // A cleared main date leaves `Datum` as it was, while the three optional dates become null
        // when cleared.
        if (DatumFeld.SelectedDate is { } d) _beleg.Datum = DateOnly.FromDateTime(d);
        _beleg.GueltigBis    = GueltigFeld.SelectedDate   is { } g ? DateOnly.FromDateTime(g) : null;
        _beleg.LeistungVon   = LeistungFeld.SelectedDate  is { } l ? DateOnly.FromDateTime(l) : null;
        _beleg.LeistungBis   = LeistungBisFeld.SelectedDate is { } b ? DateOnly.FromDateTime(b) : null;

        var nachher = (_beleg.Datum, _beleg.GueltigBis, _beleg.LeistungVon, _beleg.LeistungBis);
        // Only a real change marks the document and redraws the installment summary, which is
        // shown with these dates.
        if (!vorher.Equals(nachher))
        {
            _geaendert = true;
            RatenInfoZeigen();
        }
    }

    private void Zahlungsart_Changed(object? sender, SelectionChangedEventArgs e)
    {
        if (_anzeigeLaeuft || _beleg is null) return;
        // The enum is cast straight from the combo box index, so the entry order must match
        // `Zahlungsart`'s numeric values; index -1 (nothing selected) and an unchanged value are
        // ignored.
        if (ZahlungsartAuswahl.SelectedIndex < 0) return;
        if ((int)_beleg.Zahlungsart == ZahlungsartAuswahl.SelectedIndex) return;
        _beleg.Zahlungsart = (Zahlungsart)ZahlungsartAuswahl.SelectedIndex;
        _geaendert = true;
    }

    // ---- Partnerwahl ----

    private async void KundeWaehlen_Click(object? sender, RoutedEventArgs e)
    {
        // `PartnerWaehlen` yields null when the user cancels, and then nothing changes.
        var kunde = await PartnerWaehlen(_beleg!.Art);
        if (kunde is null) return;
        // For an order the partner is set without asking about prices.
        if (_beleg.Art == Belegart.Bestellung)
        {
            _dienst.KundeSetzen(_beleg, kunde);
            NachKopfAenderung();
            return;
        }
        var alterTyp = _beleg.Kundentyp;
        _dienst.KundeSetzen(_beleg, kunde);

        // The price question is asked only when the customer type changed and at least one
        // position has an `ArtikelId`; positions without an `ArtikelId` are not repriced here.
        bool neuBerechnen = alterTyp != _beleg.Kundentyp
            && _beleg.Positionen.Any(p => p.ArtikelId != null);
        if (neuBerechnen)
            neuBerechnen = await Meldung.Frage(
                _beleg.Kundentyp == Kundentyp.Geschaeft
                    ? "Der Kunde ist Geschäftskunde. Sollen die Artikel mit den Geschäftskundenpreisen berechnet werden?"
                    : "Der Kunde ist Endkunde. Sollen die Artikel mit den Endkundenpreisen berechnet werden?",
                "Ja", "Nein", "BrataZa");
        // Answering "Nein" keeps the current prices; the header refresh runs in both cases.
        if (neuBerechnen) _dienst.ArtikelpreiseNeuSetzen(_beleg);
        NachKopfAenderung();
    }

    private void OhneKunde_Click(object? sender, RoutedEventArgs e)
    {
        // Unlinking the customer is followed by clearing name, address and delivery address, so
        // the now hand-editable fields start empty.
        _dienst.KundeSetzen(_beleg!, null);
        _beleg!.Kundenname = "";
        _beleg.Anschrift = "";
        _beleg.Lieferanschrift = "";     // stammte vom abgewählten Kunden
        NachKopfAenderung();
    }

    private void NachKopfAenderung()
    {
        // Common ending for header changes: mark as changed, refill the fields, update every row,
        // then the header display.
        _geaendert = true;
        FelderFuellen();
        foreach (var z in _zeilen) z.Aktualisieren();
        KopfAktualisieren();
    }

    private void Steuer_SelectionChanged(object? sender, SelectionChangedEventArgs e)
    {
        if (_anzeigeLaeuft || _beleg is null) return;
        // Selections that are not an `AuswahlEintrag` carrying a `Steuerfall`, or that repeat the
        // current case, are ignored.
        if (SteuerAuswahl.SelectedItem is not AuswahlEintrag eintrag
            || eintrag.Wert is not Steuerfall fall || fall == _beleg.Steuerfall) return;
        _beleg.Steuerfall = fall;
        // Every case other than Inland and Kleinunternehmer forces net price mode (false); rows
        // are updated afterwards because their displayed amounts depend on mode and tax case.
        if (fall != Steuerfall.Inland && fall != Steuerfall.Kleinunternehmer)
            BelegDienst.PreismodusSetzen(_beleg, false);      // Brutto-Netto nur bei Inland sinnvoll
        foreach (var z in _zeilen) z.Aktualisieren();
        _geaendert = true;
        KopfAktualisieren();
    }

    private void Brutto_Click(object? sender, RoutedEventArgs e)
    {
        // A null (indeterminate) checkbox state counts as unchecked, i.e. net mode.
        BelegDienst.PreismodusSetzen(_beleg!, BruttoCheck.IsChecked == true);
        foreach (var z in _zeilen) z.Aktualisieren();
        _geaendert = true;
        KopfAktualisieren();
    }

    // ---- Produktfotos ----

    private void Fotos_Click(object? sender, RoutedEventArgs e)
    {
        _beleg!.FotosDrucken = FotosCheck.IsChecked == true;
        // The size picker is only enabled while photos are printed.
        FotoGroesseAuswahl.IsEnabled = _beleg.FotosDrucken;
        _geaendert = true;
    }

    /// Welcher Eintrag der Größenauswahl zur gespeicherten Fotogröße gehört.
    internal static int FotoGroesseIndex(int mm) => mm >= 50 ? 2 : mm >= 40 ? 1 : 0;

    private void FotoGroesse_Changed(object? sender, SelectionChangedEventArgs e)
    {
        if (_anzeigeLaeuft || _beleg is null) return;
        // The item's `Tag` holds the millimetre value as a string; `int.Parse` throws if the `Tag`
        // is not a number.
        if (FotoGroesseAuswahl.SelectedItem is not ComboBoxItem { Tag: string mmText }
            || _beleg.FotoGroesseMm == int.Parse(mmText)) return;
        _beleg.FotoGroesseMm = int.Parse(mmText);
        _geaendert = true;
    }

    private void Rabatt_Changed(object? sender, TextChangedEventArgs e)
    {
        if (_anzeigeLaeuft || _beleg is null) return;
        string t = RabattFeld.Text?.Trim() ?? "";
        // An empty field means 0 % discount, while unreadable text gives null and is ignored.
        // Values outside 0–100 are also ignored, e.g. "120" keeps the old discount; only the
        // totals are redrawn afterwards.
        decimal? rabatt = t == "" ? 0 : PositionZeile.Zahl(t);
        if (rabatt is not decimal r || r < 0 || r > 100 || r == _beleg.Rabatt) return;
        _beleg.Rabatt = r;
        _geaendert = true;
        SummenZeigen();
    }

    // ---- Raten ----

    private void RatenFelderFuellen()
    {
        var b = _beleg!;
        // The previous flag value is restored instead of being set to false. That way a call made
        // during another fill does not end its suppression early, and setting the controls here
        // does not trigger the installment change handlers.
        bool alt = _anzeigeLaeuft;
        _anzeigeLaeuft = true;
        RatenCheck.IsChecked = b.RatenAnzahl > 0;
        RatenFelder.IsVisible = b.RatenAnzahl > 0;
        RatenAnzahlFeld.Text  = b.RatenAnzahl > 0 ? b.RatenAnzahl.ToString() : "";
        // With installments on, the picker shows `RatenDienst.ErsteRate`, which can be a
        // suggestion while `RatenBeginn` is null; `RatenBeginn_Changed` relies on this.
        RatenBeginnFeld.SelectedDate = b.RatenAnzahl > 0
            ? RatenDienst.ErsteRate(b).ToDateTime(TimeOnly.MinValue) : null;
        // Zero interest is shown as an empty field, otherwise with at most two decimals in the
        // `De` format.
        RatenZinsFeld.Text    = b.RatenZins == 0 ? "" : b.RatenZins.ToString("0.##", De);
        _anzeigeLaeuft = alt;
        RatenInfoZeigen();
    }

    private void RatenInfoZeigen()
    {
        if (_beleg is null) return;
        // Fewer than two installments show a prompt instead of the summary.
        RatenInfo.Text = _beleg.RatenAnzahl > 1 ? RatenDienst.Kurztext(_beleg)
                                                : "Bitte mindestens 2 Raten eintragen.";
        RatenZinsHinweis.IsVisible = _beleg.RatenZins > 0;
    }

    /// Ratenkauf ein- und ausschalten: beim Einschalten sind 12 Raten vorbelegt
    private void Raten_Click(object? sender, RoutedEventArgs e)
    {
        if (RatenCheck.IsChecked == true)
        {
            // Switching on keeps an existing count and only turns 0 into 12; the cash discount is
            // cleared in the same step.
            if (_beleg!.RatenAnzahl == 0) _beleg.RatenAnzahl = 12;
            _beleg.Skonto = null;     // Skonto und Raten schließen einander aus
        }
        else
        {
            // Switching off resets count, interest and start together, so no leftover installment
            // data remains on the document.
            _beleg!.RatenAnzahl = 0;
            _beleg.RatenZins    = 0;
            _beleg.RatenBeginn  = null;
        }
        _geaendert = true;
        RatenFelderFuellen();
        // `FelderFuellen` redraws the cash-discount field, which may have just been cleared.
        FelderFuellen();       // das Skontofeld neu anzeigen
    }

    private void Raten_TextChanged(object? sender, TextChangedEventArgs e)
    {
        // A count of 0 means installments are off, and then these fields are not read.
        if (_anzeigeLaeuft || _beleg is null || _beleg.RatenAnzahl == 0) return;
        var vorher = (_beleg.RatenAnzahl, _beleg.RatenZins);
        if (sender == RatenAnzahlFeld)
            _beleg.RatenAnzahl = int.TryParse((RatenAnzahlFeld.Text ?? "").Trim(), out int n) && n > 0 ? n : 1;
        else
            _beleg.RatenZins = (RatenZinsFeld.Text ?? "").Trim() == "" ? 0
                               : PositionZeile.Zahl(RatenZinsFeld.Text) is decimal z && z >= 0 ? z : _beleg.RatenZins;
        if (vorher != (_beleg.RatenAnzahl, _beleg.RatenZins)) _geaendert = true;
        RatenInfoZeigen();
    }

    private void RatenBeginn_Changed(object? sender, SelectionChangedEventArgs e)
    {
        if (_anzeigeLaeuft || _beleg is null || _beleg.RatenAnzahl == 0) return;
        DateOnly? neu = RatenBeginnFeld.SelectedDate is { } d ? DateOnly.FromDateTime(d) : null;
        // Der angezeigte Wert ist bei einem Beleg ohne gesetzten Beginn der Vorschlag;
        // als echte Änderung zählt er erst, wenn jemand ihn wirklich setzt oder verändert.
        if (neu == RatenDienst.ErsteRate(_beleg) && _beleg.RatenBeginn == null) return;
        if (neu == _beleg.RatenBeginn) return;
        _beleg.RatenBeginn = neu;
        _geaendert = true;
        RatenInfoZeigen();
    }

    // ---- Abbuchungsaufträge ----

    private async void Abo_Click(object? sender, RoutedEventArgs e)
    {
        Beleg? neu = null;
        try
        {
            // `AusRechnung` builds a debit order from the current invoice; an
            // `InvalidOperationException` from it or the dialog is shown as a message.
            var abo = new AboDienst(App.Db).AusRechnung(_beleg!, 1);
            neu = await AboDialog.Zeigen(Fenster!, abo.Id);
        }
        catch (InvalidOperationException ex) { FehlerZeigen(ex.Message); }
        // The reload also runs after an error, so the page always reflects the stored state.
        Laden(_beleg!.Id);                  // der Dialog kann den Beleg verändert haben
        if (neu != null) BelegAusDialogOeffnen(neu);
    }

    private async void AboListe_Click(object? sender, RoutedEventArgs e)
    {
        var neu = await AboDialog.Zeigen(Fenster!, null);
        // Id 0 means the document has not been saved, and it is then passed to `Laden` as null.
        int? rechnungId = _beleg?.Id is { } id && id != 0 ? id : null;
        Laden(rechnungId);
        if (neu != null) BelegAusDialogOeffnen(neu);
    }

    // ---- Sammelrechnung/-gutschrift ----

    private async void Sammel_Click(object? sender, RoutedEventArgs e)
    {
        var erstellt = await SammelrechnungDialog.Zeigen(Fenster!, null);
        // An empty result means nothing was created, so only the current document is reloaded;
        // otherwise the first created document is opened.
        if (erstellt.Count == 0)
        {
            int? belegId = _beleg?.Id is { } id && id != 0 ? id : null;
            Laden(belegId);
            return;
        }
        BelegAusDialogOeffnen(erstellt[0]);
    }

    /// Den im Dialog angelegten Beleg öffnen und im Menü seine Belegart markieren
    private void BelegAusDialogOeffnen(Beleg b)
    {
        // The document is reloaded by its `Id`, falling back to the dialog's object when
        // `_dienst.Laden` returns null.
        Oeffnen(_dienst.Laden(b.Id) ?? b);
        // The menu is marked only when this page sits in a `HauptFenster`.
        if (TopLevel.GetTopLevel(this) is HauptFenster f) f.MenueMarkieren(b.Art);
    }

    // ---- Ausgangsrechnungen und Lastschriften ----

    private async void Ausgang_Click(object? sender, RoutedEventArgs e) => await RechnungsausgangDialog.Zeigen(Fenster!);

    private async void Lastschrift_Click(object? sender, RoutedEventArgs e) => await LastschriftDialog.Zeigen(Fenster!);

    // ---- Zeilen hinzufügen ----

    /// Position hinter der zuletzt gewählten Zeile einfügen
    private void Hinzufuegen(Belegposition p)
    {
        // A pending cell edit is committed first, so it lands in its row before the lists shift.
        Positionen.CommitEdit();
        // The new position goes right after the selected row, or at the end when none is selected;
        // e.g. with three rows and the second selected, pos is 2 and the new row becomes the
        // third.
        int pos = Positionen.SelectedItem is PositionZeile aktuelle
            ? _zeilen.IndexOf(aktuelle) + 1
            : _zeilen.Count;
        // The same index in both lists keeps `_beleg.Positionen` and `_zeilen` aligned, which
        // `Verschieben` and `Entfernen` rely on.
        _beleg!.Positionen.Insert(pos, p);
        var zeile = NeueZeile(p);
        _zeilen.Insert(pos, zeile);
        Nummerieren();
        _geaendert = true;
        Positionen.SelectedItem = zeile;
        Positionen.ScrollIntoView(zeile, null);
        // Die Summen folgen sofort.
        SummenZeigen();
    }

    /// Zeilen durchnummerieren; mit nurAnzeige bleiben die Positionsnummern unberührt
    private void Nummerieren(bool nurAnzeige = false)
    {
        for (int i = 0; i < _zeilen.Count; i++)
        {
            // Numbering is 1-based; with `nurAnzeige` only the displayed number changes, not the
            // stored position number.
            _zeilen[i].Nr = i + 1;
            if (!nurAnzeige) _zeilen[i].Position.Nr = i + 1;
        }
    }

    /// <summary>
    /// Each chosen article is added with quantity 1; the third argument is true for orders.
    /// </summary>
    private async void ArtikelHinzu_Click(object? sender, RoutedEventArgs e)
        => await SuchDialog.ArtikelHinzufuegen(Fenster!,
               a => Hinzufuegen(_dienst.PositionAusArtikel(_beleg!, a, 1)),
               _beleg!.Art == Belegart.Bestellung);

    /// Von einem Lieferanten aus: dessen Artikel auswählen, Menge je Artikel setzen.
    private async void LieferantenArtikel_Click(object? sender, RoutedEventArgs e)
    {
        // For an order the supplier is the linked `KundeId`; a missing or unknown id stops here
        // with a message.
        if (_beleg!.KundeId is not int lid || App.Db.Kunden.Find(lid) is not { } lieferant)
        {
            FehlerZeigen("Bitte zuerst oben den Lieferanten wählen.");
            return;
        }
        // Only active articles with this `LieferantId` count.
        if (!App.Db.Artikel.Any(a => a.LieferantId == lid && a.Aktiv))
        {
            await Meldung.Info("Bei „" + lieferant.Anzeigename + "“ sind noch keine Artikel hinterlegt.\n\n"
                + "So ordnen Sie Artikel zu: Unter „Artikel“ die gewünschten Artikel markieren "
                + "(⌘ oder Umschalt gedrückt halten), rechte Maustaste, „Markierte Artikel einem "
                + "Lieferanten zuordnen …“. Oder beim einzelnen Artikel im Feld „Lieferant“.", "BrataZa");
            return;
        }
        var wahl = await BestellAuswahlDialog.Zeigen(Fenster!, lieferant);
        if (wahl is null) return;
        // Each added row becomes the selection, so the next one is inserted after it and the
        // dialog's order is kept.
        foreach (var (artikel, menge) in wahl)
            Hinzufuegen(_dienst.PositionAusArtikel(_beleg!, artikel, menge));
        FehlerZeigen();
    }

    private void FreiHinzu_Click(object? sender, RoutedEventArgs e)
    {
        if (_beleg!.Art == Belegart.Bestellung) { BestellPositionHinzu(); return; }
        // Free positions start with the default VAT rate from the settings.
        var p = new Belegposition
        {
            Typ = Positionstyp.Frei,
            MwStSatz = App.Db.HoleEinstellungen().StandardMwStSatz,
        };
        Hinzufuegen(p);
        BearbeitenBeginnen();
    }

    /// Bestellung: Position frei erfassen, stammt sie aus dem Artikelstamm, sind die
    /// Eckdaten schon ausgefüllt.
    private async void BestellPositionHinzu()
    {
        var kunde = _beleg!.KundeId is int kid ? App.Db.Kunden.Find(kid) : null;
        var dialog = new FreiePositionDialog(kunde);
        await dialog.ShowDialog(Fenster!);
        if (!dialog.Uebernommen) return;

        Belegposition p;
        // Without a master article, the position is built from the dialog entries; with one, it
        // comes from the article master with the dialog's quantity.
        if (dialog.Artikel is not { } a)
            p = new Belegposition
            {
                Typ           = Positionstyp.Frei,
                Artikelnummer = dialog.Bestellnummer,
                Bezeichnung   = dialog.Bezeichnung,
                Menge         = dialog.Menge,
                Einheit       = dialog.Einheit,
                MwStSatz      = App.Db.HoleEinstellungen().StandardMwStSatz,
            };
        else
            p = _dienst.PositionAusArtikel(_beleg, a, dialog.Menge);
        // The dialog's price overrides the price in both cases.
        p.Einzelpreis = dialog.Preis;
        Hinzufuegen(p);
        FehlerZeigen();
    }

    private void TextHinzu_Click(object? sender, RoutedEventArgs e)
    {
        // Text positions carry no quantity, unit or VAT.
        var p = new Belegposition { Typ = Positionstyp.Text, Menge = 0, Einheit = "", MwStSatz = 0 };
        Hinzufuegen(p);
        BearbeitenBeginnen();       // Texteditor sofort öffnen
    }

    /// Bearbeiten beginnen, sobald zu der hinzugefügten Zeile Fokus und Auswahl da sind.
    /// Ein fester Sprung hier feuert, bevor Raster und Zeile umgebaut sind — die Mengenspalte
    /// gibt es für eine Textzeile noch nicht, der Sprung landet im Leeren, und das Raster
    /// fokussiert die erste Spalte. Der erste Tastendruck (s, m, a, k, n …) öffnet dann nichts,
    /// sondern legt bloß sein Zeichen ab; der zweite geht durch.
    ///
    /// Erkennen hilft die Auswahl der neuen Zeile: die liegt erst nach dem Umbau an. Die Schleife
    /// probiert wenige Runden lang, begnügt sich notfalls mit jetzt, und löst nichts mehr aus,
    /// wenn das hier eine Zeile ohne Bearbeitung ist.
    private void BearbeitenBeginnen()
    {
        // Posting at background priority lets pending layout work run before the probing starts.
        Dispatcher.UIThread.Post(async () =>
        {
            // The loop makes up to six rounds, waiting 15, 30, 45, 60 and 75 ms (at most 225 ms in
            // total) between checks of the selection; if no row is selected in the last round,
            // editing is not started.
            for (int probe = 0; probe < 6; probe++)
            {
                if (Positionen.SelectedItem is PositionZeile)
                {
                    if (probe < 5)
                    {
                        await Task.Delay(15 * (probe + 1));
                        if (Positionen.SelectedItem is not PositionZeile) break;
                    }
                    else
                        break;
                }
                else if (probe == 5)
                    return;
                else
                    await Task.Delay(15 * (probe + 1));
            }

            // The third column (index 2) is the start cell; this needs at least three columns.
            Positionen.CurrentColumn = Positionen.Columns[2];
            Positionen.Focus();
            Positionen.BeginEdit();
        }, DispatcherPriority.Background);
    }

    /// Markierte Zeile aus dem Beleg nehmen
    private void Entfernen_Click(object? sender, RoutedEventArgs e)
    {
        if (Positionen.SelectedItem is not PositionZeile zeile) return;
        // Any pending edit of the row being removed is discarded first.
        Positionen.CancelEdit();
        _beleg!.Positionen.Remove(zeile.Position);
        // A position with `Id` 0 exists only in memory; stored positions are also removed from
        // `App.Db.Belegpositionen`.
        if (zeile.Position.Id != 0)
            App.Db.Belegpositionen.Remove(zeile.Position);
        _zeilen.Remove(zeile);
        Nummerieren();
        _geaendert = true;
        SummenZeigen();     // die Summen folgen der Zeile sofort
    }

    /// „Hoch“/„Runter“: Zeile im Beleg in der Liste verschieben
    private void Verschieben(int richtung)
    {
        if (Positionen.SelectedItem is not PositionZeile zeile) return;
        Positionen.CommitEdit();
        int i = _zeilen.IndexOf(zeile);
        int neu = i + richtung;
        // Moving the first row up or the last row down leaves everything unchanged, e.g. i = 0
        // with richtung -1 gives neu = -1.
        if (neu < 0 || neu >= _zeilen.Count) return;
        _zeilen.Move(i, neu);
        // Remove-then-insert in `_beleg.Positionen` mirrors `_zeilen.Move`, keeping both lists in
        // the same order.
        _beleg!.Positionen.RemoveAt(i);
        _beleg.Positionen.Insert(neu, zeile.Position);
        Nummerieren();
        _geaendert = true;
        // The moved row is selected again so repeated clicks keep moving the same row.
        Positionen.SelectedItem = zeile;
    }

    private void Hoch_Click(object? sender, RoutedEventArgs e) => Verschieben(-1);
    private void Runter_Click(object? sender, RoutedEventArgs e) => Verschieben(1);

    private void Positionen_SelectionChanged(object? sender, SelectionChangedEventArgs e)
        => BeschreibungZeigen();

    private void Positionen_LoadingRow(object? sender, DataGridRowEventArgs e)
    {
        // Fließtextzeilen bekommen die Klasse „Text“
        e.Row.Classes.Set("Text", (e.Row.DataContext as PositionZeile)?.IstText == true);
    }

    // ---- Anzeigen unter der Eingabe ----
    //
    // Die Anzeigen zeigen die Wirkung des Textfelds, solange es noch offen steht.

    /// Welches Feld offen steht, was sein Text vor dem Tippen war, und die neue Anzeige
    private void Positionen_PreparingCellForEdit(object? sender, DataGridPreparingCellForEditEventArgs e)
    {
        // Any preview handler left from an earlier edit is detached first, so only one is attached
        // at a time.
        VorschauLoesen();
        if (e.Row.DataContext is not PositionZeile zeile) return;
        if (e.EditingElement is not TextBox tb) return;
        // Only the quantity (3), unit price (5) and discount (6) columns get a live preview; these
        // column indices must match the grid's layout.
        string? spalte = Positionen.Columns.IndexOf(e.Column) switch
        {
            3 => "Menge",
            5 => "Einzelpreis",
            6 => "Rabatt",
            _ => null,           // Nummer, Artikelnummer, Bezeichnung, Einheit, Steuer: nichts zu rechnen
        };
        if (spalte is null) return;
        // The row state from before typing is kept so a cancelled edit can restore it.
        _standVorEdit = zeile.Stand;
        // The handler captures the row, column name and text box; it is stored in `_vorschauFeld`
        // so `VorschauLoesen` can remove it again.
        EventHandler<TextChangedEventArgs> ereignis = (_, _) => zeile.Vorschau(spalte, tb.Text);
        tb.TextChanged += ereignis;
        _vorschauFeld = (tb, ereignis);
    }

    /// Änderung rückgängig machen, wenn die Eingabe verworfen wird.
    private void Positionen_CellEditEnding(object? sender, DataGridCellEditEndingEventArgs e)
    {
        // The preview is detached first; on Cancel the saved state is restored because the preview
        // may already have changed the row.
        VorschauLoesen();
        if (e.Row.DataContext is PositionZeile zeile && _standVorEdit is { } vorher
            && e.EditAction == DataGridEditAction.Cancel)
            zeile.Zuruecksetzen(vorher);
        // The saved state is cleared after every edit, so a stale state is never applied to a
        // later one.
        _standVorEdit = null;
    }
}
