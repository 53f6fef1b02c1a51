/*
 * Writes the edit form back into the current article, saves it, and runs the bulk actions that act
 * on rows marked in the list. Uebernehmen copies the form into _artikel and collects parse errors.
 * Speichern adds master-data checks, product-group resolution and persistence, then reloads the
 * list and the form. Actions that would lose edits first call DarfVerlassen, or save when
 * HatAenderungen is true. The _auswahlWirdGesetzt flag marks selection changes made by code, which
 * the selection and filter handlers then ignore. FuerInventur turns the page into a lookup that
 * passes a saved article's id and a counted quantity to a callback.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Threading;
using Microsoft.EntityFrameworkCore;
using BrataZa.Core.Dienste;
using BrataZa.Core.Druck;
using BrataZa.Core.Modelle;

namespace BrataZa.Mac;
public partial class ArtikelSeite : UserControl
{
    /// <summary>
    /// Every numeric field is parsed before any property of _artikel is assigned, so one bad entry
    /// leaves the article untouched; all messages are shown together and false is returned.
    /// </summary>
    private bool Uebernehmen()
    {
        var fehler = new List<string>();
        // Lesen is a local function that appends to fehler, so every invalid field is reported
        // rather than only the first.
        var ek = Lesen(EkFeld, "Der Einkaufspreis"); var gk = Lesen(GkAufschlagFeld, "Der Aufschlag auf den Einkauf");
        var faktor = Lesen(FaktorFeld, "Der Kalkulationsfaktor"); var preis = Lesen(PreisFeld, "Der Geschäftskundenpreis");
        var gold = Lesen(GoldFeld, "Das Goldgewicht"); var silber = Lesen(SilberFeld, "Das Silbergewicht");
        var platin = Lesen(PlatinFeld, "Das Platingewicht"); var palla = Lesen(PalladiumFeld, "Das Palladiumgewicht");
        var karat = Lesen(KaratFeld, "Das Steingewicht"); var karatPreis = Lesen(KaratPreisFeld, "Der Preis je Karat");
        var bestand = Lesen(BestandFeld, "Der Lagerbestand"); var einstand = Lesen(EinstandFeld, "Der ursprüngliche Einkaufspreis");
        if (fehler.Count > 0) { FehlerZeigen(fehler); return false; }
        var a = _artikel;
        a.Artikelnummer = T(NummerFeld);
        a.Bezeichnung = T(BezeichnungFeld);
        a.Beschreibung = BeschreibungFeld.Text ?? "";
        a.Einheit = (EinheitAuswahl.Text ?? "").Trim();
        // The VAT rate changes only when an ArtikelWahl<decimal> is selected; with no selection
        // the previous MwStSatz stays.
        if (MwStAuswahl.SelectedItem is ArtikelWahl<decimal> mwst)
            a.MwStSatz = mwst.Wert;
        a.Ean = T(EanFeld);
        a.Lieferant = (LieferantAuswahl.Text ?? "").Trim();
        a.LieferantenArtikelnummer = T(LieferantNrFeld);
        a.Aktiv = AktivHaken.IsChecked == true;
        a.Einkaufspreis = ek;
        a.GkAufschlag = gk;
        a.Kalkulationsfaktor = faktor;
        // Empty metal weights are stored as 0, whereas empty purchase price, surcharge and factor
        // stay null.
        a.GewichtGold = gold ?? 0; a.GewichtSilber = silber ?? 0; a.GewichtPlatin = platin ?? 0; a.GewichtPalladium = palla ?? 0;
        if (GoldLegierung.SelectedItem is Legierung legierungGold)
            a.LegierungGold = legierungGold.Promille;
        if (SilberLegierung.SelectedItem is Legierung legierungSilber)
            a.LegierungSilber = legierungSilber.Promille;
        if (PlatinLegierung.SelectedItem is Legierung legierungPlatin)
            a.LegierungPlatin = legierungPlatin.Promille;
        if (PalladiumLegierung.SelectedItem is Legierung legierungPalladium)
            a.LegierungPalladium = legierungPalladium.Promille;
        // Runs only after the weights and all four alloys are assigned, so it sees the final
        // values.
        Legierungen.FeinSetzen(a);
        a.Karat = karat; a.PreisJeKarat = karatPreis;
        // Stock and original purchase price are written only while the stock section is visible;
        // otherwise stored values stay, though the hidden fields are still parsed and can still
        // report errors.
        if (LagerBereich.IsVisible) { a.Bestand = bestand; a.Einstandspreis = einstand; }
        // A filled business price marks the price as manual. If HatEdelmetall(a) is true, the
        // typed value goes to GkOhneMetall, otherwise to PreisGeschaeftskunde. An empty field only
        // clears the flag and leaves both stored prices.
        if (preis != null)
        {
            a.GkPreisManuell = true;
            if (PreisRechner.HatEdelmetall(a)) a.GkOhneMetall = preis.Value; else a.PreisGeschaeftskunde = preis.Value;
        }
        else a.GkPreisManuell = false;
        return true;

        // Blank or whitespace text gives null without an error, while unparsable text gives null
        // plus a message, so callers must check fehler before using any result.
        decimal? Lesen(TextBox feld, string name)
        {
            if (string.IsNullOrWhiteSpace(feld.Text)) return null;
            if (Zahl(feld) is { } wert) return wert;
            fehler.Add(name + " ist keine gültige Zahl.");
            return null;
        }
    }

    /// <summary>
    /// The order matters: copy the form, run StammdatenDienst.Pruefen, resolve the product group,
    /// normalise the factor, handle freezing, persist, then refresh. Any failure shows the errors,
    /// returns false and keeps the user's input in the form.
    /// </summary>
    private bool Speichern()
    {
        if (!Uebernehmen()) return false;
        var prueferFehler = StammdatenDienst.Pruefen(_artikel);
        if (prueferFehler.Count > 0) { FehlerZeigen(prueferFehler); return false; }
        var warengruppe = (WarengruppeAuswahl.Text ?? "").Trim();
        // A typed group name is resolved by WarengruppeHolenOderAnlegen. An empty name clears both
        // the navigation and WarengruppeId, because clearing only the navigation would leave the
        // old id behind.
        _artikel.Warengruppe = warengruppe == "" ? null : _dienst.WarengruppeHolenOderAnlegen(warengruppe);
        if (warengruppe == "") _artikel.WarengruppeId = null;
        // Ist der Faktor gleich dem Vorgabewert, wird er weggelassen.
        if (_artikel.Kalkulationsfaktor is { } f
            && f == PreisRechner.VorgabeFaktor(_artikel, _einstellungen))
            _artikel.Kalkulationsfaktor = null;
        // Unticking freeze on a frozen article calls Freigeben before _dienst.Speichern, so the
        // release is stored in the same save.
        var einfrieren = EinfrierenHaken.IsChecked == true;
        if (!einfrieren && _artikel.PreisEingefroren) PreisRechner.Freigeben(_artikel, _einstellungen);
        try
        {
            _dienst.Speichern(_artikel);
            // Frisch eingefroren: den Preis in dem Zustand merken, in dem er jetzt gilt.
            if (einfrieren && !_artikel.PreisEingefroren)
                _dienst.PreiseEinfrieren(new[] { _artikel }, true);
        }
        catch (Exception ex) when (ex is InvalidOperationException or DbUpdateException)
        {
            // Shows the inner exception's message when there is one, otherwise the exception's
            // own.
            FehlerZeigen(new[] { ex.InnerException?.Message ?? ex.Message });
            return false;
        }
        // After a successful save, the group choices, the list (given this article's id) and the
        // form are reloaded.
        WarengruppenLaden();
        Laden(_artikel.Id);
        Anzeigen(_artikel);
        return true;
    }

    /// <summary>
    /// Acts on the shared App.Db context as a whole, not just the current article: added entries
    /// are detached, and modified or deleted ones are reloaded from the database. ToList takes a
    /// snapshot because detaching changes the tracker during the loop. Unchanged entries are left
    /// alone.
    /// </summary>
    private static bool Verwerfen()
    {
        foreach (var eintrag in App.Db.ChangeTracker.Entries().ToList())
        {
            if (eintrag.State == EntityState.Added) { eintrag.State = EntityState.Detached; continue; }
            if (eintrag.State is EntityState.Modified or EntityState.Deleted) eintrag.Reload();
        }
        return true;
    }

    /// <summary>
    /// The result is discarded because Speichern has already shown any errors.
    /// </summary>
    private void Speichern_Click(object sender, RoutedEventArgs e) => Speichern();

    /// <summary>Diese Seite als „Artikel finden“ für die Inventur. Übernommen wird über einen Rückruf.</summary>
    public void FuerInventur(System.Action<int, decimal> uebernehmen, string? bezeichnung, string? warengruppe)
    {
        // With Save and Copy hidden, the only way to store the draft in this mode is
        // InventurUebernehmen, which saves and then calls the stored callback.
        Zeigen();
        _inventur = uebernehmen;
        InventurLeiste.IsVisible = true;
        SpeichernKnopf.IsVisible = false;
        KopierenKnopf.IsVisible = false;
        // Keine Zeile der Liste bleibt markiert, solange der Entwurf angezeigt wird.
        _auswahlWirdGesetzt = true;
        // The surrounding flag stops Liste_SelectionChanged from treating this cleared selection
        // as user navigation.
        Liste.SelectedItem = null;
        _auswahlWirdGesetzt = false;
        var entwurf = _dienst.NeuerArtikel();
        if (bezeichnung is not null) entwurf.Bezeichnung = bezeichnung;
        Anzeigen(entwurf);
        // Bezeichnung und Warengruppe vorbelegen.
        if (warengruppe is not null) WarengruppeAuswahl.Text = warengruppe;
        // Focus and text selection are posted once the page is attached to the visual tree, so the
        // user can type straight over the prefilled name.
        AttachedToVisualTree += (_, _) => Dispatcher.UIThread.Post(() => { BezeichnungFeld.Focus(); BezeichnungFeld.SelectAll(); });
    }

    private void InventurUebernehmen_Click(object sender, RoutedEventArgs e)
    {
        // The quantity must parse and must not be negative; 0 is accepted. The callback runs only
        // after a successful save, so a new article already has its database id.
        if (Zahl(InventurMengeFeld) is not { } menge || menge < 0)
        {
            FehlerZeigen(new[] { "Die gezählte Menge muss eine Zahl sein, zum Beispiel 3." });
            InventurMengeFeld.Focus();
            return;
        }
        if (!Speichern()) return;
        _inventur?.Invoke(_artikel.Id, menge);
    }

    private void Verwerfen_Click(object sender, RoutedEventArgs e)
    {
        Verwerfen();
        Anzeigen(_artikel.Id == 0 ? _dienst.NeuerArtikel() : _artikel);
    }

    private void FehlerZeigen(IReadOnlyCollection<string> fehler)
    {
        // An empty collection hides the band and clears the text, so FehlerZeigen with no messages
        // also serves as a reset.
        FehlerBand.IsVisible = fehler.Count > 0;
        FehlerText.Text = string.Join("\n", fehler);
    }

    private async void Liste_SelectionChanged(object? sender, SelectionChangedEventArgs e)
    {
        if (_auswahlWirdGesetzt) return;
        // Clicking the row of the article already shown does nothing.
        if (Liste.SelectedItem is not ArtikelListenZeile zeile || zeile.Artikel == _artikel) return;
        if (!await DarfVerlassen())
        {
            _auswahlWirdGesetzt = true;
            // Restores the previous row under the guard. FirstOrDefault returns null when the
            // current article is not in the list, for example an unsaved draft, and then the
            // selection is cleared.
            Liste.SelectedItem = (Liste.ItemsSource as List<ArtikelListenZeile>)?.FirstOrDefault(x => x.Artikel == _artikel);
            _auswahlWirdGesetzt = false;
            return;
        }
        Anzeigen(zeile.Artikel);
    }

    private void Liste_KeyDown(object? sender, Avalonia.Input.KeyEventArgs e)
    {
        switch (e.Key)
        {
            // Entf und Rückschritt löschen die markierten Artikel.
            case Avalonia.Input.Key.Delete or Avalonia.Input.Key.Back:
                // Marking the key as handled keeps the list from processing Delete or Back any
                // further.
                e.Handled = true;
                Loeschen_Click(sender!, e);
                break;
        }
    }

    private void Filter_Changed(object? sender, RoutedEventArgs e)
    {
        // Ignored during selection changes made by code and before the control is initialised. An
        // unsaved draft (Id 0) passes null because there is no id to reselect.
        if (_auswahlWirdGesetzt || !IsInitialized) return;
        Laden(_artikel.Id == 0 ? null : _artikel.Id);
    }

    private async void Etiketten_Click(object sender, RoutedEventArgs e)
    {
        var artikel = Markierte();
        // Without marked rows, the shown article is used if it is already saved; `_artikel?.Id >
        // 0` is false for null.
        if (artikel.Count == 0 && _artikel?.Id > 0) artikel = [_artikel];
        if (artikel.Count == 0)
        {
            await Meldung.Info("Bitte markieren Sie zuerst die Artikel, für die Etiketten gedruckt werden sollen.", "BrataZa");
            return;
        }
        if (TopLevel.GetTopLevel(this) is Window fenster) await EtikettenFenster.Zeigen(fenster, artikel);
    }

    private List<Artikel> Markierte()
        => Liste.SelectedItems.OfType<ArtikelListenZeile>().Select(z => z.Artikel).Where(a => a.Id != 0).ToList();

    private async void Neu_Click(object sender, RoutedEventArgs e)
    {
        if (!await DarfVerlassen()) return;
        Anzeigen(_dienst.NeuerArtikel());
        BezeichnungFeld.Focus();
    }

    private async void Kopieren_Click(object sender, RoutedEventArgs e)
    {
        if (!await DarfVerlassen()) return;
        Anzeigen(StammdatenDienst.Kopie(_artikel));
        BezeichnungFeld.Focus();
    }

    private async void Loeschen_Click(object sender, RoutedEventArgs e)
    {
        var markiert = Markierte();
        if (markiert.Count == 0)
        {
            await Meldung.Info("Bitte zuerst einen oder mehrere Artikel in der Liste markieren.", "BrataZa");
            return;
        }
        var ids = markiert.Select(a => a.Id).ToList();
        // The database counts how many of the marked articles are referenced by document
        // positions, and the count only shapes the warning. Example: 3 marked with 2 referenced
        // adds "2 Artikel stehen …".
        var belegt = App.Db.Belegpositionen.Where(p => p.ArtikelId != null && ids.Contains(p.ArtikelId.Value))
                          .Select(p => p.ArtikelId).Distinct().Count();
        var wen = markiert.Count == 1 ? $"den Artikel „{markiert[0].Bezeichnung}“" : $"{markiert.Count:N0} markierte Artikel";
        var hinweis = belegt == 0 ? ""
            : "\n\n" + (belegt == 1 ? "Ein Artikel steht" : $"{belegt:N0} Artikel stehen")
              + " schon in Angeboten, Lieferscheinen oder Rechnungen. Diese werden nicht gelöscht, "
              + "sondern nur ausgeblendet (inaktiv), damit die Belege vollständig bleiben.";
        if (!await Meldung.Frage($"Wirklich {wen} löschen?{hinweis}\n\nGelöschte Artikel lassen sich nicht wiederherstellen.",
                "Löschen", "Abbrechen", "BrataZa"))
            return;
        // DarfVerlassen is asked only after the delete is confirmed; cancelling it also cancels
        // the delete.
        if (!await DarfVerlassen()) return;
        var (geloescht, ausgeblendet) = _dienst.ArtikelEntfernen(ids);
        Laden();
        Anzeigen(_dienst.NeuerArtikel());
        // The counts returned by ArtikelEntfernen are put in front of the status text that Laden
        // has just set.
        Anzahl.Text = $"{geloescht:N0} gelöscht" + (ausgeblendet > 0 ? $", {ausgeblendet:N0} ausgeblendet" : "") + ". " + Anzahl.Text;
    }

    private void Ausblenden_Click(object sender, RoutedEventArgs e) => AktivSetzen(false);

    private void Aktivieren_Click(object sender, RoutedEventArgs e) => AktivSetzen(true);

    /// <summary>
    /// Writes Aktiv and GeaendertAm directly on the tracked entities and saves through
    /// App.Db.SaveChanges, which stores every pending change in that context.
    /// </summary>
    private async void AktivSetzen(bool aktiv)
    {
        var markiert = Markierte();
        if (markiert.Count == 0)
        {
            await Meldung.Info("Bitte zuerst einen oder mehrere Artikel in der Liste markieren.", "BrataZa");
            return;
        }
        // Offene Änderungen zuerst sichern.
        if (HatAenderungen() && !Speichern()) return;
        foreach (var a in markiert)
        {
            a.Aktiv = aktiv;
            a.GeaendertAm = DateTime.Now; // Änderungszeit
        }
        App.Db.SaveChanges();
        Laden();
        Anzeigen(_dienst.NeuerArtikel());
    }

    /// <summary>Ordnet die markierten Artikel einem Lieferanten zu.</summary>
    private async void LieferantZuordnen_Click(object sender, RoutedEventArgs e)
    {
        var markiert = Markierte();
        if (markiert.Count == 0)
        {
            await Meldung.Info("Bitte zuerst einen oder mehrere Artikel in der Liste markieren.", "BrataZa");
            return;
        }
        // Offene Änderungen zuerst sichern.
        if (HatAenderungen() && !Speichern()) return;
        // Ohne Lieferanten gibt es nichts zuzuordnen.
        if (!App.Db.Kunden.Any(k => k.IstLieferant && !k.Gesperrt))
        {
            await Meldung.Info("Es gibt noch keine Lieferanten. Legen Sie sie unter „Adressen“ an "
                + "und setzen Sie dort den Haken bei „Lieferant“.", "BrataZa");
            return;
        }
        var lieferant = await SuchDialog.Kunde(Fenster, Adressrolle.Lieferant);
        // A null result means the search dialog was cancelled.
        if (lieferant is null) return;
        _dienst.LieferantSetzen(markiert, lieferant);
        Laden(_artikel.Id == 0 ? null : _artikel.Id);
        if (_artikel.Id != 0) Anzeigen(_artikel);
        Anzahl.Text = $"{markiert.Count:N0} Artikel {lieferant.Anzeigename} zugeordnet. " + Anzahl.Text;
    }

    private void Einfrieren_Click(object sender, RoutedEventArgs e) => EinfrierenSetzen(true);

    private void Freigeben_Click(object sender, RoutedEventArgs e) => EinfrierenSetzen(false);

    private async void EinfrierenSetzen(bool einfrieren)
    {
        var markiert = Markierte();
        if (markiert.Count == 0)
        {
            await Meldung.Info("Bitte zuerst einen oder mehrere Artikel in der Liste markieren.", "BrataZa");
            return;
        }
        // Offene Änderungen zuerst sichern.
        if (HatAenderungen() && !Speichern()) return;
        // Counted before the change, because only articles whose state differs are affected.
        // Example: 5 marked with 2 already frozen, freezing reports "3 Preise eingefroren".
        var geaendert = markiert.Count(a => a.PreisEingefroren != einfrieren);
        _dienst.PreiseEinfrieren(markiert, einfrieren);
        Laden(_artikel.Id == 0 ? null : _artikel.Id);
        if (_artikel.Id != 0) Anzeigen(_artikel);
        Anzahl.Text = $"{geaendert:N0} {(geaendert == 1 ? "Preis" : "Preise")} "
                    + (einfrieren ? "eingefroren" : "freigegeben") + ". " + Anzahl.Text;
    }

    private async void PreiseAnpassen_Click(object sender, RoutedEventArgs e)
    {
        if (!await DarfVerlassen()) return;
        // The dialog can change prices of many articles, so the list and the form are reloaded
        // afterwards.
        await new PreisAnpassungDialog().ShowDialog(Fenster);
        Laden(_artikel.Id == 0 ? null : _artikel.Id);
        Anzeigen(_artikel.Id == 0 ? _dienst.NeuerArtikel() : _artikel);
    }

    /// <summary>Legt direkt aus dem Artikel heraus eine neue Warengruppe an und wählt sie aus.</summary>
    private async void NeueWarengruppe_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new ArtikelWarengruppeDialog();
        await dialog.ShowDialog(Fenster);
        // A null Ergebnis means the dialog was cancelled. The choices are reloaded before the new
        // name is set, so the name is among them.
        if (dialog.Ergebnis is null) return;
        WarengruppenLaden();
        WarengruppeAuswahl.Text = dialog.Ergebnis.Name;
        Vorschau();
    }

    private void SteinEinkaufSetzen(TextBox feld)
    {
        // Acts only while the user types in this field, not while Anzeigen fills the form. It also
        // does nothing once any metal weight is above 0, so a metal article's purchase price is
        // never overwritten.
        if (_anzeigeLaeuft || !feld.IsKeyboardFocusWithin) return;
        if (new[] { GoldFeld, SilberFeld, PlatinFeld, PalladiumFeld }
                .Any(f => Zahl(f) is > 0)) return;
        if (Edelstein.Einkaufspreis(Zahl(KaratFeld), Zahl(KaratPreisFeld)) is { } ek)
            EkFeld.Text = ek.ToString("N2", De);
    }

    private void LagerZeigen(Artikel a)
    {
        // The section is shown when stock tracking is on in the settings, or when this article
        // already has a stock value.
        LagerBereich.IsVisible = _einstellungen.LagerAktiv || a.Bestand is not null;
        BestandFeld.Text = a.Bestand?.ToString("#,##0.###", De) ?? "";
        EinstandFeld.Text = a.Einstandspreis?.ToString("N2", De) ?? "";
        Kopf(LagerBereich, "Lager", a.Bestand is { } b ? "Bestand " + b.ToString("#,##0.###", De) + " " + a.Einheit : "");
        // A new article has no bookings; otherwise the three latest come from LagerDienst. The
        // sign format gives 3 as "+3", -1 as "-1" and 0 as "0".
        var bewegungen = a.Id == 0 ? new List<Lagerbuchung>() : new LagerDienst(App.Db).Bewegungen(a.Id, 3);
        BewegungenText.Text = bewegungen.Count > 0
            ? "Zuletzt: " + string.Join(" · ", bewegungen.Select(l => $"{l.Datum:dd.MM.yy} {l.Menge.ToString("+#,##0.###;-#,##0.###;0", De)} {l.Text}"))
            : a.Bestand is null ? "Leer = wird nicht gezählt." : "";
    }

    private void EtikettZeigen()
    {
        EtikettBereich.IsVisible = _einstellungen.EtikettenNutzbar;
        // With labels unusable, the section stays hidden and no layout is looked up.
        if (!EtikettBereich.IsVisible) return;
        var layout = Etiketten.LayoutFuer(_artikel, _einstellungen);
        var preis = Etiketten.Endkunde(_artikel, _einstellungen) ? "Endkundenpreis brutto" : "Geschäftskundenpreis netto";
        Kopf(EtikettBereich, "Etikett", layout.Name);
        EtikettText.Text = _artikel.Id == 0
            ? "Bitte den Artikel zuerst speichern, dann lässt sich das Etikett drucken."
            : layout.Name + " mit " + preis + ". Im Etikettenfenster sehen Sie die Vorschau, können Etikett, Preis und Texte ändern und drucken.";
    }

    private async void EtikettArtikel_Click(object sender, RoutedEventArgs e)
    {
        // A new or changed article is saved first so the label uses stored data; a failed save
        // stops here. Afterwards EtikettZeigen refreshes the summary.
        if (_artikel.Id == 0 || HatAenderungen()) if (!Speichern()) return;
        await EtikettenFenster.Zeigen(Fenster, new List<Artikel> { _artikel });
        EtikettZeigen();
    }
}
