/*
 * Handles the editing actions of the address page: saving, discarding, locking and deleting the
 * address in the form, plus copying and removing its attached documents. The form writes straight
 * into the `Kunde` and `Ansprechpartner` entities tracked by the shared `App.Db` context, so
 * unsaved changes are read from the change tracker. `DarfVerlassen` is the gate before leaving or
 * bulk deleting: it asks the user, then calls `Speichern` or `Verwerfen`. Bulk actions use the
 * list selection from `Markierte`. `_kunde`, `_partner` and the `_neuAngelegt` callback are shared
 * across these handlers.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.Styling;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.ChangeTracking;
using BrataZa.Core.Dienste;
using BrataZa.Core.Modelle;

namespace BrataZa.Mac;

/// <summary>Adressen – Kunden und Lieferanten mit Ansprechpartnern, Dokumenten und Sperren.</summary>
public partial class AdressenSeite : UserControl
{
    /// <summary>Deutsches Zahlenformat für die Anzahl-Anzeigen.</summary>
    private static readonly System.Globalization.CultureInfo De =
        new("de-DE");

    /// <summary>
    /// Pairs each enum value with its German display label.
    /// </summary>
    private static readonly (Kundentyp Wert, string Text)[] Kundentypen =
    [
        (Kundentyp.Endkunde, "Endkunde (privat)"),
        (Kundentyp.Geschaeftskunde, "Geschäftskunde / Wiederverkäufer"),
    ];

    private static readonly (Zahlungsart Wert, string Text)[] Zahlungsarten =
    [
        (Zahlungsart.Ueberweisung, "Überweisung"),
        (Zahlungsart.Lastschrift, "Lastschrift"),
        (Zahlungsart.Vorauskasse, "Vorauskasse"),
        (Zahlungsart.PayPal, "PayPal"),
        (Zahlungsart.EcKarte, "EC-Karte"),
        (Zahlungsart.Bar, "Bar"),
    ];

    private static readonly (Mandatsart Wert, string Text)[] Mandatsarten =
    [
        (Mandatsart.Basis, "Basis-Lastschrift (privat)"),
        (Mandatsart.Firmen, "Firmen-Lastschrift"),
    ];

    /// <summary>DokumentSpeichernUnter – speichert eine Kopie des gewählten Dokuments.</summary>
    private async void DokumentSpeichernUnter_Click(object? sender, RoutedEventArgs e)
    {
        // Does nothing when no document is selected.
        if (GewaehltesDokument is not { } dok) return;
        var pfad = Dokumente.Pfad(dok);
        var endung = Path.GetExtension(pfad);
        var top = (TopLevel)Fenster;
        // The suggestion is built from the stored file's extension, e.g. ".pdf" gives the default
        // extension "pdf" and the filter "*.pdf" next to "Alle Dateien".
        var file = await top.StorageProvider.SaveFilePickerAsync(new FilePickerSaveOptions
        {
            Title = "Kopie speichern unter",
            SuggestedFileName = dok.Titel + endung,
            DefaultExtension = endung.TrimStart('.'),
            FileTypeChoices =
            [
                new FilePickerFileType(dok.Endung) { Patterns = ["*" + endung] },
                new FilePickerFileType("Alle Dateien") { Patterns = ["*"] },
            ],
        });
        // A cancelled dialog, or a target without a local path, yields no path and nothing is
        // copied.
        if (file?.TryGetLocalPath() is not { } ziel) return;
        try
        {
            // Nur eine Kopie – die Zuordnung zur Adresse bleibt bestehen.
            File.Copy(pfad, ziel, overwrite: true);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Only I/O and access errors are shown to the user; any other exception is not caught
            // here.
            await Meldung.Info(ex.Message);
        }
    }

    /// <summary>DokumentEntfernen_Click – entfernt das gewählte Dokument von der Adresse.</summary>
    private async void DokumentEntfernen_Click(object? sender, RoutedEventArgs e)
    {
        if (GewaehltesDokument is not { } dok) return;
        if (!await Meldung.Frage(
                "„" + dok.Titel + "“ bei dieser Adresse entfernen?\n\n"
                + "Die abgelegte Kopie wird gelöscht. In älteren Datensicherungen bleibt sie erhalten.",
                "Entfernen", "Abbrechen")) return;
        // If `BereitFuerDokument` returns false, the removal is abandoned after the confirmation.
        if (!await BereitFuerDokument()) return;
        try
        {
            Dokumente.Entfernen(dok);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            await Meldung.Info(ex.Message);
        }
        // The list is refreshed even after a failed removal, so it shows whatever state actually
        // remains.
        DokumenteZeigen();
    }

    /// <summary>
    /// Only address entities count as address changes; other tracked entities are ignored.
    /// </summary>
    private static bool IstAdresse(object? o) =>
        o is Kunde or Ansprechpartner;

    /// <summary>HatAenderungen.</summary>
    private bool HatAenderungen()
    {
        PartnerListe.CommitEdit();                // ein noch offenes Ansprechpartner-Feld zählt mit.
        // For a new address, only a non-empty display name, street, email or phone counts as a
        // change; other filled fields alone do not trigger the save prompt.
        if (_kunde.Id == 0)                       // neue, noch nicht gespeicherte Adresse
            return _kunde.Anzeigename != "" || _kunde.Strasse != "" || _kunde.Email != "" || _kunde.Telefon != "";
        // Explicit detection picks up property values the form has written into tracked entities
        // before the states are read.
        App.Db.ChangeTracker.DetectChanges();     // die Maske schreibt unmittelbar – auch Ansprechpartner
        return App.Db.ChangeTracker.Entries().Any(e => IstAdresse(e.Entity) && (
            e.State == EntityState.Added || e.State == EntityState.Modified
            || e.State == EntityState.Deleted));
    }

    /// <summary>DarfVerlassen.</summary>
    public async Task<bool> DarfVerlassen()
    {
        if (!HatAenderungen()) return true;
        // `SpeichernFrage` yields true (save), false (discard) or null (cancel, stay). Leaving is
        // allowed only if the chosen action returns true, so a save that fails validation keeps
        // the user on the page.
        return await Meldung.SpeichernFrage() is { } jn ? jn ? Speichern() : Verwerfen() : false;
    }

    /// <summary>Speichern – sichert die Änderungen.</summary>
    private bool Speichern()
    {
        PartnerListe.CommitEdit();                // ein noch offenes Feld zuerst übernehmen.
        // The matches are copied with `ToList` first so the collection can be modified inside the
        // loop. Empty partners are removed from both the entity collection and the list shown in
        // the grid.
        foreach (var p in _kunde.Ansprechpartner.Where(a => string.IsNullOrWhiteSpace(a.Name)).ToList())
        { _kunde.Ansprechpartner.Remove(p); _partner.Remove(p); }   // hängengebliebene Leerzeile verwerfen

        // Normalizes before validation, so e.g. " de " is checked and stored as "DE".
        _kunde.Land = _kunde.Land.Trim().ToUpperInvariant();
        _kunde.LieferLand = _kunde.LieferLand.Trim().ToUpperInvariant();
        _kunde.UstIdNr = _kunde.UstIdNr.Trim().ToUpperInvariant();
        _kunde.Bic = _kunde.Bic.Trim().ToUpperInvariant();

        // Every message returned by the check aborts the save before anything is written.
        var fehler = StammdatenDienst.Pruefen(_kunde);
        if (fehler.Count > 0) { FehlerZeigen(fehler); return false; }

        try
        {
            _dienst.Speichern(_kunde);
        }
        catch (Exception ex) when (ex is InvalidOperationException or DbUpdateException)
        {
            // Database and service errors are shown in the same error band as validation messages.
            FehlerZeigen([ex.Message]); return false;
        }

        // After a successful save, branches, role, list and form are reloaded in this order, so
        // the form shows the stored entity with its new Id.
        BranchenLaden();                          // falls eine neue Branche angelegt wurde
        RolleFuer(_kunde);                        // die Schaltfläche passt sich dem gespeicherten Inhalt an
        Laden(_kunde.Id);
        Anzeigen(_kunde);
        // The callback receives the saved address, including its assigned Id.
        _neuAngelegt?.Invoke(_kunde);             // einmalig: vom Anlege-Dialog aus geöffnet
        return true;
    }

    /// <summary>FuerNeueAdresse.</summary>
    public void FuerNeueAdresse(Action<Kunde> gespeichert, string? name = null)
    {
        _neuAngelegt = gespeichert;
        RolleAnwenden();
        BranchenLaden();
        Laden();
        // Splits at the last space: "Anna Maria Schulz" gives first name "Anna Maria" and last
        // name "Schulz". A single word, or no name, goes entirely into the last name.
        var neu = _dienst.NeuerKunde(Adressrolle.Kunde);
        var namen = (name ?? "").Trim();              // „Vorname Nachname" → in die Felder verteilen
        var letztes = namen.LastIndexOf(' ');
        if (letztes > 0) { neu.Vorname = namen[..letztes].Trim(); neu.Nachname = namen[(letztes + 1)..]; }
        else neu.Nachname = namen;
        Anzeigen(neu);
    }

    /// <summary>Verwerfen – verwirft die Änderungen.</summary>
    private bool Verwerfen()
    {
        // For a new address opened from the create dialog, detaching removes the unsaved entity
        // from the context so a later `SaveChanges` cannot store it.
        if (_neuAngelegt != null && _kunde.Id == 0)  // neu: der leere Satz ist noch nicht gespeichert
        {
            if (App.Db.Entry(_kunde).State == EntityState.Added)
                App.Db.Entry(_kunde).State = EntityState.Detached;
            return true;
        }
        // Added entries (new contacts) are detached; modified or deleted ones are reloaded, which
        // restores their stored values. `ToList` is needed because changing a state alters the
        // tracker's entries during the loop.
        foreach (var e in App.Db.ChangeTracker.Entries().Where(e => IstAdresse(e.Entity)).ToList())
        {
            if (e.State == EntityState.Added) e.State = EntityState.Detached;   // neue Ansprechpartner
            else if (e.State is EntityState.Modified or EntityState.Deleted) e.Reload();
        }
        if (_kunde.Id != 0)
        {
            // Clearing also drops detached new contacts from the collection. Marking it as not
            // loaded lets a later load fill it from the database again.
            App.Db.Entry(_kunde).Collection(x => x.Ansprechpartner).IsLoaded = false;
            _kunde.Ansprechpartner.Clear();          // der nachzuladende Bestand kommt aus der Datenbank
        }
        return true;
    }

    /// <summary>Speichern Click – führt die Aktion aus.</summary>
    private void Speichern_Click(object? sender, RoutedEventArgs e) => Speichern();
    /// <summary>Verwerfen Click – führt die Aktion aus.</summary>
    private void Verwerfen_Click(object? sender, RoutedEventArgs e)
    {
        Verwerfen();
        // Shows either a fresh blank record of the current role or the tracked instance that
        // `Find` returns for the saved Id.
        Anzeigen(_kunde.Id == 0 ? _dienst.NeuerKunde(NeueRolle) : App.Db.Kunden.Find(_kunde.Id)!);
    }

    /// <summary>Sperren Click – sperrt/entsperrt.</summary>
    private async void Sperren_Click(object? sender, RoutedEventArgs e)
    {
        // An address that has never been saved cannot be locked.
        if (_kunde.Id == 0) return;
        // Only locking asks for confirmation; unlocking proceeds at once.
        if (!_kunde.Gesperrt && !await Meldung.Frage(
                "„" + _kunde.Anzeigename + "“ sperren?\n\n"
                + "Die Adresse verschwindet aus den Listen, bleibt aber gespeichert "
                + "(gesetzliche Aufbewahrungsfristen). Sie können sie jederzeit wieder "
                + "entsperren.", "Ja", "Abbrechen")) return;

        // Pending edits are saved first; if that save fails, the lock is not changed.
        if (HatAenderungen() && !Speichern()) return;    // ungespeicherte Änderungen mitnehmen
        _dienst.Sperren(_kunde, !_kunde.Gesperrt);
        // A locked address drops out of the list unless locked entries are shown, so the form
        // switches to a blank record.
        var verschwindet = _kunde.Gesperrt && !GesperrteAnzeigen.IsChecked.GetValueOrDefault();
        Laden(verschwindet ? null : _kunde.Id);
        Anzeigen(verschwindet ? _dienst.NeuerKunde(NeueRolle) : _kunde);
    }

    private void FehlerZeigen(List<string> fehler)
    {
        // Passing an empty list hides the band and clears its text.
        FehlerBand.IsVisible = fehler.Count > 0;
        FehlerText.Text = string.Join("\n", fehler);
    }

    /// <summary>
    /// Unsaved entries (Id 0) in the selection are ignored.
    /// </summary>
    private List<Kunde> Markierte() =>
        Liste.SelectedItems.OfType<Kunde>().Where(k => k.Id != 0).ToList();

    /// <summary>Liste KeyDown – Entf löscht die markierten Adressen; ⌘A markiert alle.</summary>
    private void Liste_KeyDown(object? sender, KeyEventArgs e)
    {
        // Both Delete and Backspace trigger the bulk delete; marking the key as handled stops the
        // list from processing it further.
        if (e.Key is Key.Delete or Key.Back)
        {
            e.Handled = true;
            MarkierteLoeschen_Click(sender, e);
        }
        else if (e.Key == Key.A && e.KeyModifiers.HasFlag(KeyModifiers.Meta))
        {
            e.Handled = true;
            Liste.SelectAll();
        }
    }

    /// <summary>AlleMarkieren.</summary>
    private void AlleMarkieren_Click(object? sender, RoutedEventArgs e) => Liste.SelectAll();

    /// <summary>MarkierteLoeschen Click – löscht die Adressen, die noch nichts mit dem Betrieb zu tun haben, und sperrt die anderen.</summary>
    private async void MarkierteLoeschen_Click(object? sender, RoutedEventArgs e)
    {
        var markiert = Markierte();
        if (markiert.Count == 0)
        {
            await Meldung.Info("Bitte zuerst eine oder mehrere Adressen in der Liste markieren "
                + "(mit ⌘ oder Umschalt mehrere).");
            return;
        }

        // "N0" with de-DE groups thousands with a dot, e.g. 1234 becomes "1.234".
        var was = markiert.Count == 1
            ? "die Adresse „" + markiert[0].Anzeigename + "“"
            : markiert.Count.ToString("N0", De) + " markierte Adressen";
        if (!await Meldung.Frage(
                "Wirklich " + was + " löschen?\n\n"
                + "Adressen mit Rechnungen, Angeboten, Briefen, Lastschriften oder anderen Vorgängen "
                + "werden nicht gelöscht, sondern nur gesperrt, weil diese Unterlagen aufbewahrt werden müssen.\n\n"
                + "Gelöschte Adressen lassen sich nicht wiederherstellen (außer aus einer Datensicherung).",
                "Ja", "Abbrechen")) return;

        // Runs only after the confirmation; if the user cancels the save prompt, nothing is
        // deleted.
        if (!await DarfVerlassen()) return;              // wie beim Bearbeiten & Löschen: erst sichern oder verwerfen

        // The service returns the number of deleted and locked addresses and the relative paths of
        // document files to remove.
        var (geloescht, gesperrt, dateien) = _dienst.KundenEntfernen(markiert.Select(k => k.Id).ToList());
        foreach (var rel in dateien)                  // die abgelegten Dokumente erst NACH der Datenbank
        {
            try
            {
                var pfad = Path.Combine(App.Datenordner, rel);
                // Resetting the attributes clears a read-only flag that would otherwise make the
                // delete fail; a file that still cannot be deleted is left in place.
                if (File.Exists(pfad)) { File.SetAttributes(pfad, FileAttributes.Normal); File.Delete(pfad); }
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { /* bleibt als Datei übrig */ }
        }

        Laden();
        Anzeigen(_dienst.NeuerKunde(NeueRolle));
        // The summary is put in front of the count text that `Laden` has just set.
        Anzahl.Text = geloescht.ToString("N0", De) + " gelöscht"
            + (gesperrt > 0 ? ", " + gesperrt.ToString("N0", De) + " gesperrt (haben Belege)" : "") + ". " + Anzahl.Text;
    }

    /// <summary>MarkierteSperren Click – sperrt alle markierten Adressen.</summary>
    private void MarkierteSperren_Click(object? sender, RoutedEventArgs e) => MarkierteSperren(true);
    /// <summary>MarkierteEntsperren Click – entsperrt sie wieder.</summary>
    private void MarkierteEntsperren_Click(object? sender, RoutedEventArgs e) => MarkierteSperren(false);

    private async void MarkierteSperren(bool sperren)
    {
        var markiert = Markierte();
        if (markiert.Count == 0)
        {
            await Meldung.Info("Bitte zuerst eine oder mehrere Adressen in der Liste markieren "
                + "(mit ⌘ oder Umschalt mehrere).");
            return;
        }
        if (HatAenderungen() && !Speichern()) return;

        // Only addresses whose lock state actually changes get a new timestamp.
        foreach (var k in markiert.Where(k => k.Gesperrt != sperren))
        {
            k.Gesperrt = sperren;
            k.GeaendertAm = DateTime.Now;
        }
        // One `SaveChanges` writes all changed addresses together with anything else pending in
        // the context.
        App.Db.SaveChanges();
        // A saved address in the form stays selected after reloading; an unsaved form reloads the
        // list without a selection.
        Laden(_kunde.Id != 0 ? _kunde.Id : null);
        if (_kunde.Id != 0) Anzeigen(_kunde);
        Anzahl.Text = markiert.Count.ToString("N0", De) + " "
            + (sperren ? "gesperrt" : "entsperrt") + ". " + Anzahl.Text;
    }
}
