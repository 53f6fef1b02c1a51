/*
 * Handles the editing actions of the costing page: reordering, removing and numbering items,
 * picking a customer, saving, discarding, starting a new costing, deleting it, and turning it into
 * a quote, an invoice, an article or a checklist template. The edited costing `_kalk` and its row
 * list `_zeilen` must keep their items in the same order, and every structural change sets
 * `_geaendert`. `DarfVerlassen` is the gate before any switch: it checks pending changes and then
 * either saves or discards. After a save or a discard, `Laden` and `Anzeigen` rebuild the list and
 * the editor from the database context.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using Avalonia.Controls;
using Avalonia.Interactivity;
using BrataZa.Core.Dienste;
using BrataZa.Core.Modelle;

namespace BrataZa.Mac;

/// <summary>
/// Die Kalkulationsseite.
/// </summary>
public partial class KalkulationSeite : UserControl
{
    private static readonly CultureInfo De = new("de-DE");

    /// <summary>
    /// The three ways a result can be shown, each paired with the label offered to the user.
    /// </summary>
    private static readonly KalkAusweisartEintrag[] Ausweisarten =
    {
        new(Ausweisart.Gesamt, "Gesamtpreis (eine Position)"),
        new(Ausweisart.Kategorie, "Nach Kategorien (Spalte „Ausweis als“)"),
        new(Ausweisart.Einzeln, "Alle Posten einzeln"),
    };

    /// <summary>Reihenfolge der Posten ändern, mit Schaltflächen statt Ziehen.</summary>
    private void Schieben(int richtung)
    {
        // A pending cell edit is committed first, so the moved row carries its latest values.
        if (PostenListe.SelectedItem is not KalkPostenZeile z) return;
        PostenListe.CommitEdit();
        var alt = _zeilen.IndexOf(z);
        var neu = alt + richtung;
        // Moving the first row up or the last row down returns without changing anything.
        if (neu < 0 || neu >= _zeilen.Count) return;

        _zeilen.Move(alt, neu);
        _kalk!.Posten.Remove(z.Posten);
        // The item is moved in the costing's own collection at the same index as in `_zeilen`,
        // which keeps both lists in step.
        _kalk.Posten.Insert(neu, z.Posten);
        // Item numbers are rebuilt from 1. For example, moving the third of three rows up gives
        // `alt=2` and `neu=1`, and the rows are then numbered 1, 2, 3 in their new order.
        for (var i = 0; i < _zeilen.Count; i++) _zeilen[i].Posten.Nr = i + 1;

        _geaendert = true;
        PostenListe.SelectedItem = z;
    }

    private void PostenHoch_Click(object? sender, RoutedEventArgs e) => Schieben(-1);
    private void PostenRunter_Click(object? sender, RoutedEventArgs e) => Schieben(+1);

    private void PostenEntfernen_Click(object? sender, RoutedEventArgs e)
    {
        if (PostenListe.SelectedItem is not KalkPostenZeile z) return;
        // The edit is cancelled rather than committed, because the row is about to be removed.
        PostenListe.CancelEdit();

        _zeilen.Remove(z);
        _kalk!.Posten.Remove(z.Posten);
        // Only an item with an Id other than 0 is already known to the database and needs a
        // tracked delete. A new item simply drops out of the collection.
        if (z.Posten.Id != 0) App.Db.KalkPosten.Remove(z.Posten);

        for (var i = 0; i < _zeilen.Count; i++) _zeilen[i].Posten.Nr = i + 1;
        _geaendert = true;
        ErgebnisZeigen();
    }

    /// <summary>
    /// Diese Checkliste speichern, damit sie bei der nächsten Kalkulation zur Wahl steht.
    /// </summary>
    private async void AlsVorlage_Click(object? sender, RoutedEventArgs e)
    {
        PostenListe.CommitEdit();
        // Items are renumbered before saving, so the template takes the order shown on screen.
        for (var i = 0; i < _zeilen.Count; i++) _zeilen[i].Posten.Nr = i + 1;

        // The suggested name is the trimmed title, or the template name when the title is blank.
        var vorschlag = _kalk!.Titel.Trim() != "" ? _kalk.Titel.Trim() : _kalk.Vorlage;
        var name = await KalkEingabeDialog.Fragen(Fenster, "Eigene Checkliste",
            "Unter welchem Namen soll die Checkliste gespeichert werden? Gibt es den Namen schon, wird diese Checkliste ersetzt.", vorschlag);
        // A null answer means the dialog was cancelled.
        if (name is null) return;

        // An existing template with exactly this name is replaced only after the user confirms.
        if (_dienst.Vorlagen().Any(v => v.Name == name)
            && !await Meldung.Frage($"Die Checkliste „{name}“ gibt es schon. Ersetzen?", "Ersetzen", "Abbrechen", "BrataZa"))
            return;

        try
        {
            _dienst.AlsVorlageSpeichern(_kalk, name);
        }
        catch (InvalidOperationException ex)
        {
            await Meldung.Info(ex.Message, "BrataZa");
            return;
        }

        // The template list is reloaded, so the new or replaced checklist is offered right away.
        VorlagenLaden();
        await Meldung.Info($"Die Checkliste „{name}“ ist gespeichert. Sie steht ab jetzt bei „+ Neue Kalkulation“ zur Auswahl.", "BrataZa");
    }

    /// <summary>Kunde für den Kopf der Berechnung.</summary>
    private async void KundeWaehlen_Click(object? sender, RoutedEventArgs e)
    {
        var k = await SuchDialog.Kunde(Fenster, Adressrolle.Kunden);
        if (k is null) return;
        // Both the navigation property and the foreign key are set, so the two stay consistent
        // until saved.
        _kalk!.Kunde = k;
        _kalk.KundeId = k.Id;
        _geaendert = true;
        KundeZeigen();
    }

    private void KundeEntfernen_Click(object? sender, RoutedEventArgs e)
    {
        // Both the reference and the key are cleared, so no customer is stored.
        _kalk!.Kunde = null;
        _kalk.KundeId = null;
        _geaendert = true;
        KundeZeigen();
    }

    private bool HatAenderungen()
    {
        // Pending grid edits are committed first, so they count as changes.
        PostenListe.CommitEdit();
        if (_kalk is null) return false;
        if (_geaendert) return true;
        // A costing that was never saved counts as changed only if it has a title or an item whose
        // status is no longer `Frei`. An untouched new costing can therefore be left without a
        // prompt.
        if (_kalk.Id == 0) return _kalk.Titel != "" || _kalk.Posten.Any(p => p.Status != PostenStatus.Frei);

        // Change detection covers every tracked entity in the context, not only this costing.
        App.Db.ChangeTracker.DetectChanges();
        return App.Db.ChangeTracker.Entries().Any(e => e.State is EntityState.Added or EntityState.Modified or EntityState.Deleted);
    }

    /// <summary>Vor Wechseln, Neu und Schließen: bei Änderungen fragen.</summary>
    public async Task<bool> DarfVerlassen()
    {
        if (!HatAenderungen()) return true;
        var frage = await Meldung.SpeichernFrage();
        // A null answer means the user cancelled, so the page must stay.
        if (frage is null) return false;
        // `Verwerfen` always returns true, so only a failed save keeps the user on the page.
        return frage.Value ? Speichern() : Verwerfen();
    }

    private bool WertePruefen()
    {
        var faktor = PositionZeile.Zahl(FaktorFeld.Text);
        // Input that cannot be parsed, or any value of 0 or less, is rejected.
        if (faktor is null || faktor.Value <= 0)
        {
            FehlerZeigen(["Der Faktor muss eine Zahl größer als 0 sein, z. B. 2,3."]);
            return false;
        }
        return true;
    }

    private bool Speichern()
    {
        PostenListe.CommitEdit();
        if (!WertePruefen()) return false;

        try
        {
            _dienst.Speichern(_kalk!);
        }
        catch (Exception ex) when (ex is InvalidOperationException or DbUpdateException)
        {
            // The inner exception's message is preferred, because a database error often carries
            // its detail there.
            FehlerZeigen([ex.InnerException?.Message ?? ex.Message]);
            return false;
        }

        // The list is reloaded with the costing's Id, which is known now even for a costing that
        // was just inserted.
        Laden(_kalk!.Id);
        Anzeigen(_kalk);
        return true;
    }

    private static bool Verwerfen()
    {
        // The entries are copied with `ToList` because changing their state alters the tracker
        // while it is being enumerated.
        foreach (var e in App.Db.ChangeTracker.Entries().ToList())
        {
            // Costings, their items and anything newly added are detached. Other modified or
            // deleted entities are reloaded from the database, which restores their stored values.
            if (e.Entity is Kalkulation or KalkPosten || e.State == EntityState.Added)
            {
                e.State = EntityState.Detached;
            }
            else if (e.State is EntityState.Modified or EntityState.Deleted)
            {
                e.Reload();
            }
        }

        return true;
    }

    private void Speichern_Click(object? sender, RoutedEventArgs e) => Speichern();

    private void Verwerfen_Click(object? sender, RoutedEventArgs e)
    {
        // The Id and the template name are read before discarding, because detaching leaves
        // `_kalk` out of the context.
        var id = _kalk!.Id;
        var vorlage = _kalk.Vorlage;
        Verwerfen();
        Laden(id != 0 ? id : null);
        var neu = id != 0 ? Holen(id) : null;
        // An unsaved costing, or one that can no longer be fetched, is replaced by a new costing
        // from the same template. If that template no longer exists, the new costing starts
        // without one.
        Anzeigen(neu
                 ?? _dienst.Neu(_dienst.Vorlagen().FirstOrDefault(v => v.Name == vorlage)));
    }

    private async void Neu_Click(object? sender, RoutedEventArgs e) => await NeuBeginnen(null);

    private async void NeuMitCheckliste_Click(object? sender, RoutedEventArgs e)
    {
        if (VorlageAuswahl.SelectedItem is not VorlagenEintrag eintrag)
        {
            await Meldung.Info("Bitte zuerst oben eine Checkliste auswählen.", "BrataZa");
            return;
        }

        await NeuBeginnen(eintrag.Vorlage);
    }

    /// <summary>Neue Kalkulation anlegen, nach Rückfrage wegen noch ungespeicherter Änderungen.</summary>
    private async Task NeuBeginnen(KalkVorlage? vorlage)
    {
        if (!await DarfVerlassen()) return;

        Laden(null);
        Anzeigen(_dienst.Neu(vorlage));
    }

    private static async Task<bool> Gesperrt()
    {
        // Returns false when there is no payment lock. Otherwise it informs the user and returns
        // true.
        if (!App.Db.Zahlungssperre()) return false;
        await Meldung.Info(
            "BrataZa ist zurzeit gesperrt, weil eine Zahlung für Ihr Abo offen ist. "
            + "Neue Rechnungen, Angebote, Aufträge, Lieferscheine, Bestellungen, Briefe und Kalkulationen "
            + "lassen sich deshalb nicht anlegen oder ändern.\n\n"
            + "Alle bisherigen Daten können Sie weiter ansehen, drucken, als PDF speichern und sichern. "
            + "Sobald die Zahlung eingegangen ist, schaltet sich BrataZa automatisch wieder frei. "
            + "Die Kontaktdaten finden Sie auf anbieter-portal.example.", "BrataZa");
        return true;
    }

    private async void Loeschen_Click(object? sender, RoutedEventArgs e)
    {
        // Only a costing already stored is deleted. For an unsaved one the button does nothing.
        if (_kalk!.Id != 0 && await Meldung.Frage("Kalkulation „" + _kalk.Titel + "“ löschen?\n\nAngebote und Artikel, die daraus entstanden sind, bleiben erhalten.", "Löschen", "Abbrechen", "BrataZa"))
        {
            _dienst.Loeschen(_kalk);
            Laden(null);
            Anzeigen(_dienst.Neu(null));
        }
    }

    private void Filter_Changed(object? sender, Avalonia.Controls.TextChangedEventArgs e)
    {
        if (_kalk != null)
        {
            // The list is refreshed with the current costing preselected. A costing with Id 0 has
            // nothing to select.
            Laden(_kalk.Id != 0 ? _kalk.Id : null);
        }
    }

    private async void Liste_SelectionChanged(object? sender, SelectionChangedEventArgs e)
    {
        // This flag blocks re-entry while the selection is being set in code below.
        if (_auswahlWirdGesetzt)
        {
            return;
        }

        // Re-selecting the costing that is already open does nothing.
        if (Liste.SelectedItem is KalkListenZeile zeile && zeile.Kalk.Id != _kalk?.Id)
        {
            if (!await DarfVerlassen())
            {
                // When the user cancels, the selection is put back on the costing that is still
                // open.
                _auswahlWirdGesetzt = true;
                Liste.SelectedItem = (Liste.ItemsSource as List<KalkListenZeile>)?.FirstOrDefault(x => x.Kalk.Id == _kalk?.Id);
                _auswahlWirdGesetzt = false;
                return;
            }

            // Saving may have reloaded the list with the previous calculation selected, so the
            // chosen row is selected again.
            _auswahlWirdGesetzt = true;
            Liste.SelectedItem = (Liste.ItemsSource as List<KalkListenZeile>)?.FirstOrDefault(x => x.Kalk.Id == zeile.Kalk.Id);
            _auswahlWirdGesetzt = false;
            // The costing is fetched again by Id. If that fails, the list row's object is shown
            // instead.
            Anzeigen(Holen(zeile.Kalk.Id) ?? zeile.Kalk);
        }
    }

    /// <summary>
    /// Speichert die Kalkulation und bietet vor dem Erzeugen des Belegs ein „Noch nicht vollständig“ an,
    /// das man aufheben kann. So gerät ein Angebot nicht unbemerkt mit offenen Posten unter die Leute.
    /// </summary>
    private async Task<bool> VorbereitenMitWarnung(string was, string knopf)
    {
        // Saving comes first, so the costing is checked and the document is built from stored
        // data.
        if (!Speichern()) return false;

        var r = KalkulationDienst.Rechnen(_kalk!);
        // With no open items the action goes ahead without asking. Otherwise the user must confirm
        // in spite of the listed open items.
        return r.Offen.Count == 0
               || await Meldung.Frage(KalkulationDienst.OffeneText(r.Offen) + $"\n\nTrotzdem {was}?", knopf, "Abbrechen", "BrataZa");
    }

    private async void Angebot_Click(object? sender, RoutedEventArgs e) => await BelegAnlegen(Belegart.Angebot);
    private async void Rechnung_Click(object? sender, RoutedEventArgs e) => await BelegAnlegen(Belegart.Rechnung);

    private async Task BelegAnlegen(Belegart art)
    {
        var angebot = art == Belegart.Angebot;
        if (!await VorbereitenMitWarnung(angebot ? "ein Angebot erstellen" : "eine Rechnung erstellen", angebot ? "Angebot erstellen" : "Rechnung erstellen")) return;

        Beleg beleg;
        try
        {
            // A quote has its own service method, while an invoice uses the general document
            // method.
            beleg = angebot ? _dienst.AngebotErstellen(_kalk!) : _dienst.BelegErstellen(_kalk!, Belegart.Rechnung);
        }
        catch (InvalidOperationException ex)
        {
            FehlerZeigen([ex.Message]);
            return;
        }

        ErgebnisZeigen();
        // Listeners receive the new document. If none are attached, the call does nothing.
        BelegErstellt?.Invoke(beleg);
    }

    private async void Artikel_Click(object? sender, RoutedEventArgs e)
    {
        if (!await VorbereitenMitWarnung("als Artikel speichern", "Als Artikel speichern")) return;

        // This is read before saving, so the message says whether the article was created or
        // updated.
        var neu = _kalk!.ArtikelId is null;
        try
        {
            var a = _dienst.AlsArtikelSpeichern(_kalk);
            ErgebnisZeigen();

            await Meldung.Info(
                $"Artikel {a.Artikelnummer} „{a.Bezeichnung}“ wurde {(neu ? "angelegt" : "aktualisiert")}.\n\n"
                + "Ändern sich später Preise der Bestandteile, z. B. der Goldkurs oder ein Einzelteil, rechnet BrataZa den Artikel automatisch nach.", "BrataZa");
        }
        catch (InvalidOperationException ex)
        {
            FehlerZeigen([ex.Message]);
        }
    }

    private async void Vorlagen_Click(object? sender, RoutedEventArgs e)
    {
        await KalkVorlagenDialog.Bearbeiten(Fenster);
        // Template entities are detached after the dialog, so the next query reads them fresh from
        // the database instead of returning tracked instances.
        foreach (var v in App.Db.ChangeTracker.Entries().Where(x => x.Entity is KalkVorlage or KalkVorlagePosten).ToList()) v.State = EntityState.Detached;
        VorlagenLaden();
    }

    /// <summary>Den gewählten Posten in der dritten Spalte zum Bearbeiten öffnen.</summary>
    private void PostenBearbeiten()
    {
        if (PostenListe.SelectedItem is null) return;
        // Index 2 selects the third column. Focus is set before `BeginEdit`, so the cell opens for
        // typing.
        PostenListe.CurrentColumn = PostenListe.Columns[2];
        PostenListe.Focus();
        PostenListe.BeginEdit();
    }
}
