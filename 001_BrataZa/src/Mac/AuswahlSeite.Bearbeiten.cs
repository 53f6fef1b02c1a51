/*
 * Loads an Auswahlschein into the editor controls, keeps it in step with user edits, and saves,
 * discards, deletes, signs, extends, previews or mails it. Anzeigen is the central refresh. It
 * sets _laedt so the change handlers ignore the control updates it makes, and it clears _geaendert
 * at the end. Each edit handler writes straight into _auswahl and sets _geaendert, which
 * DarfVerlassen checks before the view is left. Speichern passes the ticked rows to the service,
 * copies the sold ticks onto the items, writes the database and redisplays. Signing, PDF output
 * and extending save first when needed.
 */
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using SkiaSharp;
using BrataZa.Core.Dienste;
using BrataZa.Core.Modelle;

namespace BrataZa.Mac;

/// <summary>
/// Auswahlen: Artikel für einen Kunden auf dem Lieferschein mitgeben. Der Kunde wählt, was er
/// behält; der Rest kommt zurück.
/// </summary>
public partial class AuswahlSeite : UserControl
{
    /// <summary>
    /// Replaces the shown selection and rebuilds every control from it. _laedt stays true
    /// throughout, so setting the date, duration, photo-size and remark controls does not fire
    /// their handlers back into _auswahl. _geaendert is reset last, because the freshly shown state
    /// counts as unchanged.
    /// </summary>
    private void Anzeigen(Auswahlschein a)
    {
        _laedt = true;
        _auswahl = a;
        ZeilenLaden();
        ZeilenSetzen();

        KundeText.Text = a.KundeId is null ? "noch kein Kunde gewählt" : a.Kundenname;
        KundeText.Foreground = Pinsel(a.KundeId is null ? "TextLeise" : "Text");
        DatumFeld.SelectedDate = a.Datum.ToDateTime(TimeOnly.MinValue);
        RueckgabeFeld.SelectedDate = a.RueckgabeBis.ToDateTime(TimeOnly.MinValue);
        DauerZeigen();
        BemerkungFeld.Text = a.Bemerkung;
        // Maps the stored photo size to the three combo entries: 50 or more picks index 2, 40 to
        // 49 picks index 1, and anything smaller picks index 0. For example, 45 gives 1.
        FotoGroesseAuswahl.SelectedIndex = a.FotoGroesseMm >= 50 ? 2 : a.FotoGroesseMm >= 40 ? 1 : 0;
        // A new selection (Id 0) starts with all articles listed. A stored one starts filtered to
        // its own pieces, and only a stored one shows the Verkauft column.
        NurGewaehlt.IsChecked = a.Id != 0;
        SpalteVerkauft.IsVisible = a.Id != 0;
        SpaltePreis.Header = a.Bruttopreise ? "Preis inkl. MwSt." : "Preis netto";
        UnterschriftZeigen();
        ZustandZeigen();

        FehlerBand.IsVisible = false;
        Filtern();
        _laedt = false;
        _geaendert = false;
        AnzahlZeigen();
    }

    /// <summary>
    /// Looks up a brush by resource key in the running application's resources, for theme colours
    /// such as Text, TextLeise and MessingTon.
    /// </summary>
    private static Avalonia.Media.IBrush Pinsel(string name) =>
        (Avalonia.Media.IBrush)(Avalonia.Application.Current?.FindResource(name)!);

    /// <summary>Oberfläche je nachdem, ob die Auswahl noch offen ist oder schon erledigt.</summary>
    private void ZustandZeigen()
    {
        var a = _auswahl;
        var offen = Offen;
        AuswahlArtikelListe.IsReadOnly = !offen;
        // Every editing control is enabled only while the selection is open. The next line narrows
        // Verlaengern and Abrechnen further to stored selections.
        foreach (Control e in new Control[] { KundeKnopf, DatumFeld, DauerAuswahl, RueckgabeFeld,
            BemerkungFeld, FotoGroesseAuswahl, UnterschreibenKnopf, SpeichernKnopf,
            VerlaengernKnopf, AbrechnenKnopf, UnterschriftLoeschenKnopf })
            e.IsEnabled = offen;
        VerlaengernKnopf.IsEnabled = AbrechnenKnopf.IsEnabled = offen && a.Id != 0;
        // Deleting needs a stored selection. It is allowed while the selection is open, or once it
        // is closed if it has no invoice id or its invoice no longer exists in Belege. A closed
        // selection whose invoice still exists cannot be deleted here.
        LoeschenKnopf.IsEnabled = a.Id != 0 && (offen || a.RechnungId is null
            || !App.Db.Belege.Any(b => b.Id == a.RechnungId));

        // The hint text covers three states: new, stored and open, and closed.
        ListenHinweis.Text = a.Id == 0
            ? "Wählen Sie rechts den Kunden und haken Sie hier die Stücke an, die er zur Auswahl "
              + "mitnimmt. Warengruppe und Suchfeld helfen beim Finden. Die Preise werden beim "
              + "Speichern festgehalten."
            : offen
                ? "Kommt der Kunde zurück, haken Sie unter „Verkauft“ an, was er behält, und "
                  + "klicken Sie rechts auf „Abrechnen“. Stücke hinzufügen: Haken bei „Nur Stücke "
                  + "dieser Auswahl“ entfernen."
                : "Diese Auswahl ist abgeschlossen. Den Lieferschein können Sie weiterhin ansehen "
                  + "und drucken.";

        StatusKnoepfe.IsVisible = !offen;
        RechnungOeffnenKnopf.IsVisible = a.RechnungId is not null;

        // A new selection has no status to report, so the band is hidden and the rest is skipped.
        if (a.Id == 0) { StatusBand.IsVisible = false; return; }
        StatusBand.IsVisible = true;
        // Expired selections get fixed highlight colours; all others use theme brushes.
        var abgelaufen = a.Abgelaufen(Heute);
        StatusBand.Background = abgelaufen
            ? new Avalonia.Media.SolidColorBrush(Avalonia.Media.Color.Parse("#FBE9E7"))
            : Pinsel("MessingTon");
        StatusTitel.Foreground = abgelaufen
            ? new Avalonia.Media.SolidColorBrush(Avalonia.Media.Color.Parse("#B3261E"))
            : Pinsel("Text");

        if (!offen)
        {
            // The title says settled when an invoice id exists and returned otherwise. The text
            // then separates four cases: a draft invoice (Aenderbar), a final invoice with number
            // and gross total, an invoice id whose record is gone, and no invoice at all.
            var rechnung = a.RechnungId is { } rid ? App.Db.Belege.Find(rid) : null;
            StatusTitel.Text = a.RechnungId is not null
                ? $"Abgerechnet am {a.AbgeschlossenAm:dd.MM.yyyy}"
                : $"Zurückgegeben am {a.AbgeschlossenAm:dd.MM.yyyy}";
            StatusText.Text = rechnung is not null
                ? (rechnung.Aenderbar
                    ? "Die Rechnung ist noch ein Entwurf. Prüfen und drucken Sie sie unter "
                      + "„Rechnungen“."
                    : $"Rechnung {rechnung.Nummer} über {rechnung.SummeBrutto:N2} €.")
                : a.RechnungId is not null
                    ? "Die Rechnung wurde inzwischen gelöscht."
                    : "Alle Stücke sind zurück.";
            // Overrides the visibility set above, so the open-invoice button now also needs the
            // invoice record to exist.
            RechnungOeffnenKnopf.IsVisible = rechnung is not null;
            // Reopening is offered only when no invoice record exists or the invoice is still a
            // draft.
            WiederOeffnenKnopf.IsVisible = rechnung is null || rechnung.Aenderbar;
            return;
        }

        // Days left, as a difference of day numbers. A return day two days after today gives 2,
        // shown as "noch 2 Tage". A value of 1 uses the singular, and 0 gives the "Läuft heute ab"
        // title.
        var tage = a.RueckgabeBis.DayNumber - Heute.DayNumber;
        StatusTitel.Text = abgelaufen
            ? $"Abgelaufen seit {a.RueckgabeBis:dd.MM.yyyy}"
            : tage == 0 ? "Läuft heute ab"
            : $"Läuft bis {a.RueckgabeBis:dd.MM.yyyy} (noch {tage} {(tage == 1 ? "Tag" : "Tage")})";
        // An expired selection asks for the customer to be contacted. Otherwise the text shows the
        // number of earlier extensions, or the reminder note if there were none.
        StatusText.Text = abgelaufen
            ? "Bitte fragen Sie bei " + a.Kundenname
                + " nach, ob abgerechnet oder verlängert werden soll."
            : a.Verlaengert > 0 ? $"Schon {a.Verlaengert}× verlängert." :
            "Am Rückgabetag erinnert BrataZa Sie.";
    }

    /// <summary>Das Dauerfeld passt sich an, wenn der Rückgabetag von Hand geändert wird.</summary>
    private void DauerZeigen()
    {
        // Saves and restores _laedt rather than clearing it. A call from inside Anzeigen therefore
        // keeps suppression on, and setting SelectedItem here never runs Dauer_Changed.
        var laedt = _laedt;
        _laedt = true;
        // Selects the entry whose Tag equals the span between Datum and RueckgabeBis; 14 days
        // matches Tag "14". If no entry matches, the last entry is chosen.
        var tage = _auswahl.RueckgabeBis.DayNumber - _auswahl.Datum.DayNumber;
        var eintraege = DauerAuswahl.Items.OfType<ComboBoxItem>().ToList();
        DauerAuswahl.SelectedItem = eintraege.FirstOrDefault(i => (string?)i.Tag == tage.ToString())
            ?? eintraege.Last();
        _laedt = laedt;
    }

    private void UnterschriftZeigen()
    {
        var a = _auswahl;
        // The null-conditional Length comparison is false for null, so a missing signature and an
        // empty one both take the unsigned branch.
        if (a.Unterschrift?.Length > 0)
        {
            UnterschriftText.Text =
                $"✓ unterschrieben am {a.UnterschriebenAm:dd.MM.yyyy} um {a.UnterschriebenAm:HH:mm} Uhr";
            // Bytes that Bitmap cannot decode only hide the image; the signed-at text stays.
            try
            {
                using var ms = new System.IO.MemoryStream(a.Unterschrift);
                UnterschriftBild.Source = new Avalonia.Media.Imaging.Bitmap(ms);
                UnterschriftBild.IsVisible = true;
            }
            catch (Exception) { UnterschriftBild.Source = null; UnterschriftBild.IsVisible = false; }
            UnterschriftLoeschenKnopf.IsVisible = Offen;
            return;
        }
        UnterschriftText.Text =
            "Noch nicht unterschrieben. Der Kunde kann am Bildschirm unterschreiben oder auf dem "
            + "gedruckten Lieferschein.";
        UnterschriftBild.Source = null;
        UnterschriftBild.IsVisible = false;
        UnterschriftLoeschenKnopf.IsVisible = false;
    }

    // ---- Kunde und Angaben -------------------------------------------------

    private async void Kunde_Click(object? sender, RoutedEventArgs e)
    {
        // A null result means the search was cancelled, and nothing changes.
        var k = await SuchDialog.Kunde(Fenster);
        if (k is null) return;
        _dienst.KundeSetzen(_auswahl, k);
        KundeText.Text = _auswahl.Kundenname;
        KundeText.Foreground = Pinsel("Text");
        // KundeSetzen may switch between gross and net prices, so the column header is refreshed.
        SpaltePreis.Header = _auswahl.Bruttopreise ? "Preis inkl. MwSt." : "Preis netto";

        // Neu berechnen, ohne eingegebene Mengen und Angaben zu verlieren.
        var alte = _zeilen.ToDictionary(x => x.ArtikelId,
            x => (x.Gewaehlt, x.Verkauft, x.Menge));
        _laedt = true;
        ZeilenSetzen();
        foreach (var z in _zeilen)
            if (alte.TryGetValue(z.ArtikelId, out var v)) z.Setzen(v.Gewaehlt, v.Verkauft, v.Menge);
        _laedt = false;
        _geaendert = true;
        AnzahlZeigen();
        FehlerBand.IsVisible = false;
    }

    private void Datum_Changed(object? sender, SelectionChangedEventArgs e)
    {
        // Shifting the start date keeps the loan length. With Datum on day 1 and RueckgabeBis on
        // day 15, tage is 14, so moving Datum to day 3 sets RueckgabeBis to day 17. A span of zero
        // or less becomes one day.
        if (_laedt || _auswahl is null || DatumFeld.SelectedDate is not { } neu) return;
        var datum = DateOnly.FromDateTime(neu);
        if (datum == _auswahl.Datum) return;
        var tage = _auswahl.RueckgabeBis.DayNumber - _auswahl.Datum.DayNumber;
        _auswahl.Datum = datum;
        _auswahl.RueckgabeBis = _auswahl.Datum.AddDays(Math.Max(1, tage));
        // Suppression keeps Rueckgabe_Changed from reacting to the programmatic date change.
        _laedt = true;
        RueckgabeFeld.SelectedDate = _auswahl.RueckgabeBis.ToDateTime(TimeOnly.MinValue);
        _laedt = false;
        _geaendert = true;
    }

    private void Dauer_Changed(object? sender, SelectionChangedEventArgs e)
    {
        // Entries carry their day count in Tag as a string; a missing or unparseable Tag is
        // ignored.
        if (_laedt || _auswahl is null
            || DauerAuswahl.SelectedItem is not ComboBoxItem k || k.Tag is not string s
            || !int.TryParse(s, out var tage)) return;
        // Tag 0 is not a length. It opens the return-date picker so a day can be picked by hand,
        // and Rueckgabe_Changed then takes over.
        if (tage == 0) { RueckgabeFeld.IsDropDownOpen = true; return; }
        // Nothing to do when the return day already equals Datum plus the chosen days, counting at
        // least one day.
        if (_auswahl.RueckgabeBis == _auswahl.Datum.AddDays(Math.Max(1, tage))) return;
        AuswahlDienst.FristSetzen(_auswahl, tage);
        _laedt = true;
        RueckgabeFeld.SelectedDate = _auswahl.RueckgabeBis.ToDateTime(TimeOnly.MinValue);
        _laedt = false;
        // The chosen length also becomes the shop-wide AuswahlFristTage. Only a new selection
        // triggers an immediate save here.
        App.Db.HoleEinstellungen().AuswahlFristTage = tage;
        if (_auswahl.Id == 0) App.Db.SaveChanges();
        _geaendert = true;
    }

    private void Rueckgabe_Changed(object? sender, SelectionChangedEventArgs e)
    {
        // A hand-picked return day is stored as is, and DauerZeigen then selects the matching
        // duration entry or the last one.
        if (_laedt || _auswahl is null || RueckgabeFeld.SelectedDate is not { } neu) return;
        var bis = DateOnly.FromDateTime(neu);
        if (bis == _auswahl.RueckgabeBis) return;
        _auswahl.RueckgabeBis = bis;
        DauerZeigen();
        _geaendert = true;
    }

    private void Bemerkung_Changed(object? sender, TextChangedEventArgs e)
    {
        if (_laedt || _auswahl is null) return;
        // Null text counts as empty. Unchanged text, such as the value set by Anzeigen, does not
        // mark an edit.
        var neu = BemerkungFeld.Text ?? "";
        if (neu == _auswahl.Bemerkung) return;
        _auswahl.Bemerkung = neu;
        _geaendert = true;
    }

    private void FotoGroesse_Changed(object? sender, SelectionChangedEventArgs e)
    {
        // int.Parse throws on a non-numeric Tag, so every size entry must carry a number.
        if (_laedt || _auswahl is null
            || FotoGroesseAuswahl.SelectedItem is not ComboBoxItem k || k.Tag is not string s
            || _auswahl.FotoGroesseMm == int.Parse(s)) return;
        _auswahl.FotoGroesseMm = int.Parse(s);
        _geaendert = true;
    }

    private void Bedingungen_LostFocus(object? sender, RoutedEventArgs e)
    {
        // The terms are a shop-wide setting, not part of the selection's unsaved changes. Unchanged
        // text causes no write.
        var einstellungen = App.Db.HoleEinstellungen();
        var neu = BedingungenFeld.Text ?? "";
        if (einstellungen.AuswahlBedingungen == neu) return;
        einstellungen.AuswahlBedingungen = neu;
        // Saved at once only when no stored selection has pending edits, because SaveChanges would
        // also write them.
        if (_auswahl.Id == 0 || !_geaendert) App.Db.SaveChanges();
    }

    private void BedingungenStandard_Click(object? sender, RoutedEventArgs e)
    {
        BedingungenFeld.Text =
            "Die Stücke bleiben bis zur vollständigen Bezahlung unser Eigentum. Bitte geben Sie "
            + "alles, was Sie nicht behalten möchten, bis zum genannten Datum unbeschädigt zurück; "
            + "was Sie behalten, stellen wir Ihnen in Rechnung. Für Verlust oder Beschädigung "
            + "während der Auswahl haften Sie bis zur Höhe des angegebenen Preises.";
        // Setting Text does not fire LostFocus, so the same store-and-save step runs explicitly.
        Bedingungen_LostFocus(sender, e);
    }

    // ---- Speichern ---------------------------------------------------------

    /// <summary>Darf die Ansicht verlassen werden? Wer nicht speichert, verwirft die Eingaben.</summary>
    public async Task<bool> DarfVerlassen()
    {
        // Commits a grid cell still being edited, so its value reaches the rows before the ticks
        // and _geaendert are checked.
        AuswahlArtikelListe.CommitEdit();
        // No question is needed when nothing is at stake: no selection, no edits, a closed
        // selection, or a new one with nothing ticked.
        if (_auswahl is null || !_geaendert || !Offen
            || (_auswahl.Id == 0 && _zeilen.All(z => !z.Gewaehlt))) return true;
        // The question has three outcomes. Yes leaves only if saving worked, no discards and
        // leaves, and cancel (null) stays.
        return await Meldung.SpeichernFrage() switch
        {
            true => await Speichern(),
            false => Verwerfen(),
            _ => false
        };
    }

    /// <summary>Letzten gespeicherten Stand der Auswahl laden; neu hinzugefügte Positionen
    /// werden verworfen.</summary>
    private bool Verwerfen()
    {
        // A new selection has nothing stored to reload, so only the flag is cleared.
        if (_auswahl!.Id != 0)
        {
            App.Db.Entry(_auswahl).Reload();
            // ToList copies the items because the collection is changed inside the loop. Items
            // added since the last save are removed and detached so they are not inserted later;
            // stored items are reloaded.
            foreach (var p in _auswahl.Posten.ToList())
            {
                var e = App.Db.Entry(p);
                if (e.State == Microsoft.EntityFrameworkCore.EntityState.Added)
                {
                    _auswahl.Posten.Remove(p);
                    e.State = Microsoft.EntityFrameworkCore.EntityState.Detached;
                }
                else e.Reload();
            }
        }
        _geaendert = false;
        return true;
    }

    private async void Neu_Click(object? sender, RoutedEventArgs e)
    {
        // Leaving is confirmed first; a cancelled or failed save keeps the current selection.
        if (!await DarfVerlassen()) return;
        ListeLaden();
        Anzeigen(_dienst.Neu());
    }

    /// <summary>Hinweis, wenn BrataZa wegen einer offenen Abo-Zahlung gesperrt ist.</summary>
    private static async Task<bool> Gesperrt()
    {
        // Shows a notice and returns true while the payment lock is active; callers then stop
        // before changing anything.
        if (!App.Db.Zahlungssperre()) return false;
        await Meldung.Info(
            "BrataZa ist zurzeit gesperrt, weil eine Zahlung für Ihr Abo offen ist. "
            + "Neue Rechnungen, Angebote, Aufträge, Lieferscheine, Bestellungen, Briefe und "
            + "Kalkulationen lassen sich deshalb nicht anlegen oder ändern.\n\n"
            + "Alle bisherigen Daten können Sie weiter ansehen, drucken, als PDF speichern und "
            + "sichern. Sobald die Zahlung eingegangen ist, schaltet sich BrataZa automatisch "
            + "wieder frei. Die Kontaktdaten finden Sie auf anbieter-seite.example.",
            "BrataZa");
        return true;
    }

    private async Task<bool> Speichern()
    {
        AuswahlArtikelListe.CommitEdit();
        // A closed selection counts as saved without writing. The lock returns false, so
        // DarfVerlassen, Unterschreiben and Pdf stop.
        if (!Offen) return true;
        if (await Gesperrt()) return false;
        bool unterschriftEntfernt;
        try
        {
            // The service reports whether the stored signature was removed because the items
            // changed. Items without an article id count as unsold.
            unterschriftEntfernt = _dienst.Speichern(_auswahl, Gewaehlte());
            // Die Häkchen unter "Verkauft" auf die einzelnen Positionen übertragen.
            var verkauft = _zeilen.Where(z => z.Verkauft).Select(z => z.ArtikelId).ToHashSet();
            foreach (var p in _auswahl.Posten)
                p.Verkauft = p.ArtikelId is { } id && verkauft.Contains(id);
            App.Db.SaveChanges();
        }
        catch (Exception ex) when (ex is InvalidOperationException or Microsoft.EntityFrameworkCore.DbUpdateException)
        {
            // Only validation and database errors reach the error band, preferring the inner
            // message that database errors wrap. Other exceptions propagate.
            FehlerZeigen(ex.InnerException?.Message ?? ex.Message);
            return false;
        }
        _geaendert = false;
        // Reloads the list with this selection marked and redisplays it, so the new number and
        // locked prices appear.
        ListeLaden(_auswahl.Id);
        Anzeigen(_auswahl);
        if (unterschriftEntfernt)
            await Meldung.Info(
                "Die Stücke haben sich nach der Unterschrift geändert. Die alte Unterschrift wurde "
                + "deshalb entfernt. Bitte lassen Sie den Kunden den neuen Lieferschein unterschreiben.",
                "BrataZa");
        return true;
    }

    private async void Speichern_Click(object? sender, RoutedEventArgs e) => await Speichern();

    private void FehlerZeigen(string text)
    {
        FehlerText.Text = text;
        FehlerBand.IsVisible = true;
    }

    private async void Loeschen_Click(object? sender, RoutedEventArgs e)
    {
        // Only stored selections need confirmation; a new one is dropped at once.
        if (_auswahl!.Id != 0 && !await Meldung.Frage(
                $"Die Auswahl {_auswahl.Nummer} für {_auswahl.Kundenname} wirklich löschen? Die "
                + "Artikel selbst bleiben erhalten.", "Löschen", "Abbrechen", "BrataZa"))
            return;
        _dienst.Loeschen(_auswahl);
        ListeLaden();
        Anzeigen(_dienst.Neu());
    }

    // ---- Unterschrift, Vorschau, Mail --------------------------------------

    private async void Unterschreiben_Click(object? sender, RoutedEventArgs e)
    {
        // Saves first so the signature belongs to the stored items. If saving fails or BrataZa is
        // locked, no signature is taken.
        if (!await Speichern()) return;
        // Nothing is stored when the dialog is cancelled or returns no image.
        var dialog = new AuswahlUnterschriftFenster(_auswahl!.Kundenname);
        if (!await dialog.ShowDialog<bool>(Fenster) || dialog.Png is null) return;
        _dienst.Unterschreiben(_auswahl!, dialog.Png);
        UnterschriftZeigen();
        if (await Meldung.Frage(
                "Danke, die Unterschrift ist gespeichert. Möchten Sie den Auswahllieferschein "
                + "jetzt ansehen und drucken?", "Ansehen", "Abbrechen", "BrataZa"))
            await Vorschau();
    }

    private async void UnterschriftLoeschen_Click(object? sender, RoutedEventArgs e)
    {
        if (!await Meldung.Frage("Die Unterschrift wirklich entfernen?", "Entfernen", "Abbrechen",
                "BrataZa")) return;
        _dienst.UnterschriftEntfernen(_auswahl!);
        UnterschriftZeigen();
    }

    private async Task<string?> Pdf(bool fuerEmail = false)
    {
        // An open selection is saved first so the PDF matches the stored state. File and output
        // errors become a message and a null result.
        if (Offen && !await Speichern()) return null;
        try { return App.Ausgabe.AuswahlPdf(_auswahl!, fuerEmail); }
        catch (Exception ex) when (
            ex is System.IO.IOException or UnauthorizedAccessException or InvalidOperationException)
        { FehlerZeigen("Das PDF konnte nicht erstellt werden: " + ex.Message); return null; }
    }

    private async Task Vorschau()
    {
        // Opens the PDF only when one was created.
        if (await Pdf() is { } datei) BelegSeite.PdfOeffnen(datei);
    }

    private async void Vorschau_Click(object? sender, RoutedEventArgs e) => await Vorschau();

    private async void Email_Click(object? sender, RoutedEventArgs e)
    {
        if (await Pdf(true) is not { } datei) return;
        // The salutation comes from the linked customer, or is a generic greeting without one. The
        // company name joins the subject only when set, and Gruss.Du adjusts the wording by the
        // customer's Duzt flag.
        var einst = App.Db.HoleFirma();
        var k = _auswahl!.KundeId is { } kid ? App.Db.Kunden.Find(kid) : null;
        var anrede = k is not null ? BelegDienst.Briefanrede(k) : "Guten Tag,";
        var betreff = "Ihre Auswahl " + _auswahl.Nummer
            + (einst.Name != "" ? " – " + einst.Name : "");
        var duzt = k?.Duzt == true;
        betreff = Gruss.Du(betreff, duzt);
        var text = anrede + "\n\n"
            + Gruss.Du($"im Anhang finden Sie den Auswahllieferschein {_auswahl.Nummer} als PDF-Datei. "
                + $"Die Stücke sind für Sie bis zum {_auswahl.RueckgabeBis:dd.MM.yyyy} reserviert.", duzt)
            + Gruss.Schlusssatz(einst, duzt) + Gruss.Email(einst, duzt);
        // Without a customer or stored address, the recipient field starts empty.
        await MailFenster.MitDateiSenden(Fenster, k?.Email ?? "", betreff, text, [datei]);
    }

    private async void Verlaengern_Click(object? sender, RoutedEventArgs e)
    {
        // Unsaved edits are saved first; if that fails, no extension is offered.
        if (_geaendert && !await Speichern()) return;
        var dialog = new AuswahlVerlaengernDialog(_auswahl!.RueckgabeBis);
        if (!await dialog.ShowDialog<bool>(Fenster)) return;
        try
        {
            // The dialog supplies either a day count, applied relative to Heute, or a fixed end
            // date. The service signals refusal with InvalidOperationException, which is shown in
            // the error band.
            if (dialog.Tage is { } tage) _dienst.Verlaengern(_auswahl, tage, Heute);
            else if (dialog.Bis is { } bis) _dienst.VerlaengernBis(_auswahl, bis);
        }
        catch (InvalidOperationException ex) { FehlerZeigen(ex.Message); return; }
        // Redisplays so the status band and the duration entry reflect the new return day.
        ListeLaden(_auswahl.Id);
        Anzeigen(_auswahl);
        if (await Meldung.Frage(
                $"Die Auswahl läuft jetzt bis zum {_auswahl.RueckgabeBis:dd.MM.yyyy}. Möchten Sie "
                + "einen neuen Lieferschein mit dem neuen Datum drucken?", "Drucken", "Nein",
                "BrataZa"))
            await Vorschau();
    }

}
