/*
 * Handles the editing actions of the document page. It keeps the description box in step with the
 * selected row, detects unsaved changes, and saves, discards, finalises, mails and prints
 * documents. It also creates follow-up documents and handles goods receipt, correction,
 * cancellation and deletion. Most handlers first save an editable document when HatAenderungen
 * reports changes or the document has no Id yet, and stop if saving fails. Service errors of type
 * InvalidOperationException or DbUpdateException are shown through FehlerZeigen, preferring the
 * inner exception's message. After a successful change the handlers call Laden with the affected
 * Id and then Anzeigen, all working on the shared _beleg and the change tracker of App.Db.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Microsoft.EntityFrameworkCore;
using BrataZa.Core.Dienste;
using BrataZa.Core.Modelle;

namespace BrataZa.Mac;

public partial class BelegSeite : UserControl
{
    /// <summary>
    /// Removes the stored handler from its text box before clearing the pair, so it stops firing
    /// for a box that is no longer tracked. With nothing stored, the call only sets the field to
    /// null.
    /// </summary>
    private void VorschauLoesen()
    {
        if (_vorschauFeld != null)
            _vorschauFeld.Value.Item1.TextChanged -= _vorschauFeld.Value.Item2;
        _vorschauFeld = null;
    }

    /// <summary>
    /// Sets _anzeigeLaeuft while the text is written so that Beschreibung_Changed ignores the
    /// TextChanged this causes. The previous flag is restored rather than reset to false, so a call
    /// made during another display pass leaves that pass's flag in place.
    /// </summary>
    private void BeschreibungZeigen()
    {
        var zeile = Positionen.SelectedItem as PositionZeile;
        var laeuft = _anzeigeLaeuft;
        _anzeigeLaeuft = true;
        // Der Wechsel der Zeile ist keine Eingabe.
        BeschreibungBereich.IsVisible = zeile != null;
        BeschreibungFeld.Text = zeile?.Beschreibung ?? "";
        _anzeigeLaeuft = laeuft;
    }

    private void Beschreibung_Changed(object? sender, TextChangedEventArgs e)
    {
        // A null text counts as empty, so clearing the box on a row whose description is already
        // empty writes nothing.
        if (_anzeigeLaeuft || Positionen.SelectedItem is not PositionZeile z
            || z.Beschreibung == (BeschreibungFeld.Text ?? ""))
            return;
        z.Beschreibung = BeschreibungFeld.Text ?? "";
    }

    // --- Speichern / Verwerfen ---

    /// <summary>Gibt es Änderungen, die noch nicht in der Datenbank stehen?</summary>
    private bool HatAenderungen()
    {
        // Commits first so a value still open in a grid cell reaches its row before the checks
        // below.
        Positionen.CommitEdit();
        if (_beleg == null || !_beleg.Aenderbar) return false;
        if (_geaendert) return true;
        // For an unsaved document (Id 0) the tracker is not asked. It counts as changed as soon as
        // it has a row, a subject or a customer name.
        if (_beleg.Id == 0)
            return _zeilen.Count > 0 || _beleg.Betreff != "" || _beleg.Kundenname != "";
        // DetectChanges is called explicitly so that property changes made on tracked entities
        // show up as Modified before the states are read.
        App.Db.ChangeTracker.DetectChanges();
        return App.Db.ChangeTracker.Entries().Any(e => e.State is EntityState.Added or EntityState.Modified or EntityState.Deleted);
    }

    /// <summary>
    /// Frage beim Verlassen (Wechsel des Belegs, Kunde öffnen, anderes Fenster).
    /// </summary>
    public async Task<bool> DarfVerlassen()
    {
        // The answer of SpeichernFrage decides the outcome: true saves, false discards, and any
        // other value keeps the user on the page. Leaving after "save" is allowed only if saving
        // succeeds.
        if (!BelegOffen || !HatAenderungen())
            return true;
        return await Meldung.SpeichernFrage() switch
        {
            true => Speichern(),
            false => Verwerfen(),
            _ => false,
        };
    }

    /// <summary>
    /// Den Rabatt prüfen und in den Beleg übernehmen. <c>false</c>, wenn er keine zulässige Zahl ist.
    /// </summary>
    private bool RabattPruefen()
    {
        // A blank field means no discount and sets 0. Otherwise the parsed value must lie from 0
        // to 100 inclusive: 100 is accepted, while -1 or 100.5 show an error and leave Rabatt
        // unchanged.
        var t = RabattFeld.Text?.Trim() ?? "";
        if (t == "")
        {
            _beleg!.Rabatt = 0m;
            return true;
        }
        if (PositionZeile.Zahl(t) is { } r && r is >= 0 and <= 100)
        {
            _beleg!.Rabatt = r;
            return true;
        }
        FehlerZeigen("Der Rabatt muss eine Zahl zwischen 0 und 100 sein.");
        return false;
    }

    private bool Speichern()
    {
        Positionen.CommitEdit();
        // The discount is checked before the service call, so an invalid entry stops the save
        // entirely.
        if (!RabattPruefen()) return false;
        try
        {
            _dienst.Speichern(_beleg!);
        }
        catch (Exception ex) when (ex is InvalidOperationException or DbUpdateException)
        {
            // The inner message is preferred because a DbUpdateException normally wraps the actual
            // database error.
            FehlerZeigen(ex.InnerException?.Message ?? ex.Message);
            return false;
        }
        // Nach dem Speichern von Daten die echten Ids und Nummern anzeigen
        Laden(_beleg.Id);
        Anzeigen(_beleg);
        return true;
    }

    /// <summary>
    /// Macht alle ungespeicherten Änderungen rückgängig.
    /// </summary>
    private static bool Verwerfen()
    {
        // The entries are copied into a list first because detaching them inside the loop changes
        // the tracker's set of entries.
        var eintraege = App.Db.ChangeTracker.Entries().ToList();
        // Collects the tracked documents before the loop so that rows can be taken out of, or put
        // back into, their Positionen lists.
        var belege = eintraege.Select(x => x.Entity).OfType<Beleg>().ToList();
        foreach (var e in eintraege)
        {
            // Added entries are dropped, a new line also from its document's list; changed or
            // deleted ones are reread from the database, and a removed line goes back into its list.
            if (e.State == EntityState.Added)
            {
                if (e.Entity is Belegposition p) belege.ForEach(b => b.Positionen.Remove(p));
                e.State = EntityState.Detached;
            }
            else if (e.State is EntityState.Modified or EntityState.Deleted)
            {
                e.Reload();
                // A row is put back only into the document whose Id equals its BelegId, and only
                // if it is not already in that list, so repeated discards add no duplicates.
                if (e.Entity is Belegposition p)
                    belege.Where(b => b.Id == p.BelegId && !b.Positionen.Contains(p)).ToList().ForEach(b => b.Positionen.Add(p));
            }
        }
        // Always true, so the result fits the save/discard switch in DarfVerlassen.
        return true;
    }

    private void Speichern_Click(object? sender, RoutedEventArgs e) => Speichern();
    private void Verwerfen_Click(object? sender, RoutedEventArgs e)
    {
        // The Id is read before discarding. For a new document (Id 0), Laden gets null and a fresh
        // document of the current type is shown. Otherwise the stored one is loaded, falling back
        // to a new one if _dienst.Laden returns null.
        var id = _beleg!.Id;
        Verwerfen();
        Laden(id == 0 ? null : id);
        Anzeigen(id == 0 ? _dienst.Neu(_art, null) : _dienst.Laden(id) ?? _dienst.Neu(_art, null));
    }

    private async void Festschreiben_Click(object? sender, RoutedEventArgs e)
    {
        // Opens the PDF only when finalising succeeded and archiving returned a path; on an
        // archive failure Archivieren has already shown the error.
        if (await Festschreiben("drucken")
            && Archivieren(_beleg!) is { } pfad)
            PdfOeffnen(pfad);
    }

    /// <summary>
    /// wozu is inserted into the question, for example "drucken" or "per E-Mail versenden". All
    /// check messages are collected into one list and shown together, and nothing is written if any
    /// check fails or the user cancels.
    /// </summary>
    private async Task<bool> Festschreiben(string wozu)
    {
        Positionen.CommitEdit();
        if (!RabattPruefen()) return false;

        // Die Anschrift verschwindet nicht, wenn der Kunde gelöscht wird
        var attribute = BelegDienst.Pruefen(_beleg!);
        // Copies the address only when a customer Id is set and that customer still exists.
        if (_beleg!.KundeId is int kId && App.Db.Kunden.Find(kId) is { } kunde)
            BelegDienst.AnschriftUebernehmen(_beleg, kunde);
        attribute.AddRange(BelegDienst.PflichtangabenPruefen(_beleg, App.Db.HoleFirma()));
        if (attribute.Count > 0)
        {
            FehlerZeigen(attribute);
            return false;
        }

        // The question shows the gross total formatted with two decimals in the De culture.
        if (!await Meldung.Frage(
                $"Rechnung über {BelegDienst.Berechnen(_beleg).Brutto.ToString("N2", De)} € jetzt {wozu}?\n\n"
                + "Dabei bekommt sie ihre endgültige Rechnungsnummer und kann danach nicht mehr geändert werden. "
                + "Fehler lassen sich dann nur noch über „Korrigieren“ (Storno und neue Rechnung) beheben.\n\n"
                + "Zum Kontrollieren vorher: „Vorschau“.", "Ja, festschreiben", "Abbrechen", "BrataZa"))
            return false;
        try
        {
            _dienst.Festschreiben(_beleg);
        }
        catch (Exception ex) when (ex is InvalidOperationException or DbUpdateException)
        {
            // The message is split at line breaks so each line reaches FehlerZeigen as a separate
            // entry.
            FehlerZeigen((ex.InnerException?.Message ?? ex.Message).Split('\n'));
            return false;
        }
        Laden(_beleg.Id);
        Anzeigen(_beleg);
        return true;
    }

    private async void Email_Click(object? sender, RoutedEventArgs e)
    {
        // An editable invoice must be finalised and archived before it can be mailed; if the user
        // cancels finalising, nothing is sent. Other document types and already finalised invoices
        // skip this step.
        if (_beleg!.Art == Belegart.Rechnung && _beleg.Aenderbar)
        {
            if (!await Festschreiben("per E-Mail versenden"))
                return;
            Archivieren(_beleg);
        }
        if (_beleg.Aenderbar && (HatAenderungen() || _beleg.Id == 0) && !Speichern())
            return;
        await MailFenster.MitBelegSenden(Fenster!, _beleg);
        BezugText.Text = BezugBeschreiben(_beleg);   // der Beleg kann verschickt worden sein
    }

    private void Pdf_Click(object? sender, RoutedEventArgs e)
    {
        // The PDF is built from the saved state, so a failed save stops here with its error
        // already shown.
        if (_beleg!.Aenderbar && (HatAenderungen() || _beleg.Id == 0) && !Speichern())
            return;
        try
        {
            PdfOeffnen(App.Ausgabe.Pdf(_beleg));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidOperationException)
        {
            FehlerZeigen("Das PDF konnte nicht erstellt werden: " + ex.Message);
        }
    }

    public static void PdfOeffnen(string pfad)
    {
        if (App.Selbsttest) return;                      // kein Reader im Hintergrund
        // On macOS the file is handed to the open command; elsewhere shell execution opens it with
        // the system's default application.
        if (OperatingSystem.IsMacOS())
            System.Diagnostics.Process.Start("open", new[] { pfad });
        else
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(pfad) { UseShellExecute = true });
    }

    /// <summary>
    /// Archiviert einen festgeschriebenen Beleg als PDF.
    /// </summary>
    /// <returns>der Pfad, oder null bei einer Fehlermeldung</returns>
    private string? Archivieren(Beleg b)
    {
        // Catches every exception because the document is already finalised at this point. The
        // failure is only reported, and the method returns null.
        try
        {
            return App.Ausgabe.Archivieren(b);
        }
        catch (Exception ex)
        {
            FehlerZeigen("Der Beleg ist festgeschrieben, das PDF konnte aber nicht archiviert werden: " + ex.Message,
                "Es wird beim nächsten Klick auf „PDF / Drucken“ erneut versucht.");
            return null;
        }
    }

    private void Weiter(Belegart ziel)
    {
        // Saves first so the follow-up document is built from the stored state.
        if (_beleg!.Aenderbar && (HatAenderungen() || _beleg.Id == 0) && !Speichern())
            return;
        Beleg neuer;
        try
        {
            neuer = _dienst.Weiterfuehren(_beleg!, ziel);
        }
        catch (InvalidOperationException ex)
        {
            FehlerZeigen(ex.Message);
            return;
        }
        // Kopieren_Click passes the current type, so this branch handles copies; any other type
        // opens the new document and highlights its menu entry when the top level is HauptFenster.
        if (ziel == _art)           // zum Kopieren: aktuelle Liste neu aufbauen
        {
            Laden(neuer.Id);
            Anzeigen(neuer);
        }
        else
        {
            Oeffnen(neuer);
            if (TopLevel.GetTopLevel(this) is HauptFenster hauptfenster)
                hauptfenster.MenueMarkieren(neuer.Art);
        }
    }

    private void WeiterAb_Click(object? sender, RoutedEventArgs e) => Weiter(Belegart.Auftragsbestaetigung);
    private void WeiterLs_Click(object? sender, RoutedEventArgs e) => Weiter(Belegart.Lieferschein);
    private void WeiterRe_Click(object? sender, RoutedEventArgs e) => Weiter(Belegart.Rechnung);
    private void Kopieren_Click(object? sender, RoutedEventArgs e) => Weiter(_beleg!.Art);

    private async void Wareneingang_Click(object? sender, RoutedEventArgs e)
    {
        if (_beleg!.Aenderbar && (HatAenderungen() || _beleg.Id == 0) && !Speichern())
            return;
        // Nur Artikel aus dem Stamm haben einen Bestand, alle Freitext-Zeilen werden übergangen
        var anzahl = _beleg.Positionen.Count(p => p.ArtikelId != null && p.Typ != Positionstyp.Text && p.Menge != 0m);
        if (anzahl == 0)
        {
            await Meldung.Info(
                "Diese Bestellung enthält keine Artikel aus Ihrem Artikelstamm. Es gibt nichts ins Lager zu buchen.", "BrataZa");
            return;
        }
        if (!await Meldung.Frage($"Ist die Ware da? BrataZa bucht {anzahl} Artikel mit den bestellten Mengen ins Lager.\n\n"
            + "Kam weniger oder mehr, ändern Sie vorher die Mengen in der Bestellung.", "Wareneingang buchen", "Abbrechen", "BrataZa"))
            return;
        try
        {
            // Books with today's date, and Anzeigen then shows the document again.
            new LagerDienst(App.Db).WareneingangBuchen(_beleg, DateOnly.FromDateTime(DateTime.Today));
            Anzeigen(_beleg);
        }
        catch (Exception ex) when (ex is InvalidOperationException or DbUpdateException)
        {
            FehlerZeigen(ex.InnerException?.Message ?? ex.Message);
        }
    }
    /// <summary>
    /// Adds the direct-debit note only when a SepaLaufPosten references this document's Id;
    /// otherwise the empty string leaves the question unchanged.
    /// </summary>
    private string LastschriftHinweis() =>
        App.Db.SepaLaufPosten.Any(p => p.BelegId == _beleg!.Id)
        ? "\n\nAchtung: Diese Rechnung war schon in einer Lastschriftdatei für die Bank. "
          + "Wurde der Betrag bereits eingezogen, erstatten Sie ihn bitte per Überweisung (oder ziehen nach der Korrektur nur den Unterschied ein)."
        : "";

    private async void Korrigieren_Click(object? sender, RoutedEventArgs e)
    {
        if (!await Meldung.Frage($"Rechnung {_beleg!.Nummer} korrigieren?\n\nDafür wird automatisch eine Stornorechnung erstellt (sie hebt die Rechnung auf). "
            + "Danach öffnet sich eine Kopie als neuer Entwurf, den Sie ändern und wieder festschreiben können." + LastschriftHinweis(),
            "Korrigieren", "Abbrechen", "BrataZa"))
            return;
        try
        {
            // The service returns both the cancellation invoice and the new draft. The page moves
            // to the draft, and the cancellation is archived afterwards; an archive failure is
            // reported but does not undo the correction.
            var (storno, neuer) = _dienst.Korrigieren(_beleg);
            Laden(neuer.Id);
            Anzeigen(neuer);
            // Die Stornorechnung archivieren
            Archivieren(storno);
        }
        catch (Exception ex) when (ex is InvalidOperationException or DbUpdateException)
        {
            FehlerZeigen(ex.InnerException?.Message ?? ex.Message);
        }
    }

    private async void Stornieren_Click(object? sender, RoutedEventArgs e)
    {
        if (!await Meldung.Frage($"Rechnung {_beleg!.Nummer} stornieren?\n\nEs wird eine Stornorechnung mit eigener Nummer erstellt. "
            + "Beide bleiben im Archiv und in der Rechnungsausgangsliste, werden aber in der Liste ausgeblendet." + LastschriftHinweis(),
            "Stornieren", "Abbrechen", "BrataZa"))
            return;
        try
        {
            var storno = _dienst.Stornieren(_beleg);
            StorniertAnzeigen.IsChecked = true;   // Stornierte einblenden, damit die Stornorechnung in der Liste steht
            Laden(storno.Id);
            Anzeigen(storno);
            // Die Stornorechnung archivieren
            Archivieren(storno);
        }
        catch (Exception ex) when (ex is InvalidOperationException or DbUpdateException)
        {
            FehlerZeigen(ex.InnerException?.Message ?? ex.Message);
        }
    }

    private async void Loeschen_Click(object? sender, RoutedEventArgs e)
    {
        // A document without a number is called a draft in the question; otherwise its type name
        // and number are shown.
        var bezeichnung = _beleg!.Nummer == "" ? "diesen Entwurf" : $"{BelegDienst.Bezeichnung(_beleg.Art)} {_beleg.Nummer}";
        if (!await Meldung.Frage($"Wirklich {bezeichnung} löschen?", "Löschen", "Abbrechen", "BrataZa")) return;
        try
        {
            _dienst.Loeschen(_beleg);
        }
        catch (Exception ex) when (ex is InvalidOperationException or DbUpdateException)
        {
            FehlerZeigen(ex.InnerException?.Message ?? ex.Message);
            return;
        }
        // Laden is called without an Id because the deleted document can no longer be selected.
        Laden();
        BelegZeigen(false);
    }

    private async void Kalkulation_Click(object? sender, RoutedEventArgs e)
    {
        // Only documents linked to a calculation react. DarfVerlassen may save or discard first,
        // and cancelling there keeps the page open.
        if (_beleg!.KalkulationId is not int id || !await DarfVerlassen()) return;
        KalkulationOeffnen?.Invoke(id);
    }

    private async void Protokoll_Click(object? sender, RoutedEventArgs e)
    {
        // Each log entry becomes one line: timestamp as dd.MM.yyyy HH:mm, three spaces, then the
        // text.
        var protokoll = _dienst.ProtokollLesen(_beleg!);
        await Meldung.Info(protokoll.Count == 0
            ? "Noch keine Einträge."
            : string.Join("\n", protokoll.Select(p => $"{p.Zeitpunkt:dd.MM.yyyy HH:mm}   {p.Text}")), "BrataZa");
    }

    /// <summary>
    /// Markiert den ersten Beleg mit Nummer, öffnet ihn genau wie per Mausklick und liefert den Pfad der erstellten PDF.
    /// </summary>
    public string? SelbsttestPdf()
    {
        // Returns null when the list's source is not a sequence of BelegListenZeile or when no row
        // has a number. Otherwise it builds the PDF without opening it.
        if (Liste.ItemsSource is not IEnumerable<BelegListenZeile> zeilen
            || zeilen.FirstOrDefault(z => z.Beleg.Nummer != "") is not { } eine)
        {
            return null;
        }
        Liste.SelectedItem = eine;
        Oeffnen(eine);
        return App.Ausgabe.Pdf(_beleg!);
    }
}
