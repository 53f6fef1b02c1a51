/*
 * Turns a customer's selection into an outcome. Settlement saves first and asks for confirmation
 * with a count-and-sum summary. Only then does _dienst bill the ticked items; the view reloads and
 * BelegErstellt is raised. Reopening warns when an editable invoice draft exists, calls the
 * service, then reloads in the same way. Test members drive the same _auswahl, _zeilen and flags
 * without clicks.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Microsoft.EntityFrameworkCore;
using BrataZa.Core.Dienste;
using BrataZa.Core.Modelle;

namespace BrataZa.Mac;

/// <summary>
/// Die Auswahl – verbleibende Stücke einem Kunden mit nach Hause geben und später
/// nur abrechnen, was mitgegangen ist.
/// </summary>
public partial class AuswahlSeite : UserControl
{
    // -- Was daraus wird -------------------------------------------------------------

    /// <summary>Speichert und rechnet ab, was als verkauft angehakt ist; der Rest gilt als zurückgegeben.</summary>
    private async void Abrechnen_Click(object? s, RoutedEventArgs e)
    {
        // Settlement continues only if Speichern reports success, so the counts below come from
        // the saved Posten.
        if (!await Speichern()) return;

        var verkauft = _auswahl!.Posten.Where(p => p.Verkauft).ToList();
        // Every item not ticked as sold counts as returned; for example, 5 items with 2 sold gives
        // zurueck = 3.
        var zurueck = _auswahl.Posten.Count - verkauft.Count;
        string frage;
        // The sum multiplies quantity by price per item; for example, Menge 1 at 100 plus Menge 2
        // at 50 shows 200,00 €.
        if (verkauft.Count == 0)
            frage = "Sie haben kein Stück als verkauft angehakt.\n\nHat der Kunde alles zurückgegeben? Dann wird die Auswahl ohne Rechnung abgeschlossen.\n\n(Hat er etwas behalten, klicken Sie auf „Abbrechen“ und haken Sie die Stücke links unter „Verkauft“ an.)";
        else
            frage = $"{verkauft.Count} {(verkauft.Count == 1 ? "Stück kommt" : "Stücke kommen")} für {verkauft.Sum(p => p.Menge * p.Preis):N2} € in eine neue Rechnung" +
                    (zurueck > 0 ? $", {zurueck} {(zurueck == 1 ? "Stück gilt" : "Stücke gelten")} als zurückgegeben." : ".") +
                    "\n\nDie Rechnung öffnet sich danach als Entwurf. Dort prüfen Sie sie und drucken oder schicken sie wie gewohnt.\n\nJetzt abrechnen?";

        // The confirm label switches to "Ja, alles zurück" when nothing is sold, matching the text
        // above.
        if (!await Meldung.Frage(frage, verkauft.Count == 0 ? "Ja, alles zurück" : "Abrechnen", "Abbrechen", "BrataZa"))
            return;

        Beleg? beleg;
        try
        {
            beleg = _dienst.Abrechnen(_auswahl);
        }
        catch (Exception ex) when (ex is InvalidOperationException or DbUpdateException)
        {
            // With a DbUpdateException the inner exception usually carries the database's own
            // message, so that is preferred.
            FehlerZeigen(ex.InnerException?.Message ?? ex.Message);
            return;
        }
        // The list is reloaded with the current Id and then shown again so it reflects the settled
        // state.
        ListeLaden(_auswahl.Id);
        Anzeigen(_auswahl);
        // A receipt is announced only when the service returned one.
        if (beleg is not null) BelegErstellt?.Invoke(beleg);
    }

    /// <summary>Öffnet die zur Auswahl gehörende Rechnung, sofern es sie noch gibt.</summary>
    private void RechnungOeffnen_Click(object? s, RoutedEventArgs e)
    {
        // The Id is checked against the database so a deleted invoice is not opened; without an Id
        // nothing happens.
        if (_auswahl?.RechnungId is { } id && App.Db.Belege.Any(b => b.Id == id)) BelegOeffnen?.Invoke(id);
    }

    /// <summary>Öffnet eine abgeschlossene Auswahl wieder; ein noch änderbarer Rechnungsentwurf wird dabei gelöscht.</summary>
    private async void WiederOeffnen_Click(object? s, RoutedEventArgs e)
    {
        // The deletion warning appears only when the linked receipt exists and is still Aenderbar.
        var hatBeleg = _auswahl?.RechnungId is { } id && App.Db.Belege.Find(id) is { Aenderbar: true };
        if (!await Meldung.Frage(hatBeleg ? "Die Auswahl wieder öffnen? Der Rechnungsentwurf dazu wird gelöscht; beim nächsten Abrechnen entsteht ein neuer." : "Die Auswahl wieder öffnen?", "Wieder öffnen", "Abbrechen", "BrataZa"))
            return;
        try
        {
            _dienst.Wiedereroeffnen(_auswahl!);
        }
        catch (InvalidOperationException ex)
        {
            // A refusal from the service is shown as information, and the view is not reloaded.
            await Meldung.Info(ex.Message, "BrataZa");
            return;
        }
        ListeLaden(_auswahl!.Id);
        Anzeigen(_auswahl);
    }

    // -- Test ------------------------------------------------------------------------

    /// <summary>Stellt eine neue Auswahl für einen Kunden zusammen und hakt die genannten Stücke an.</summary>
    internal void TestVorbereiten(Kunde k, IEnumerable<int> artikelIds)
    {
        Anzeigen(_dienst.Neu(k));

        // _laedt stays true while the rows are set, and _geaendert is then set explicitly.
        _laedt = true;
        var ids = artikelIds.ToHashSet();
        foreach (var zeile in _zeilen.Where(z => ids.Contains(z.ArtikelId))) zeile.Setzen(true, false, 1m);
        _laedt = false;
        _geaendert = true;
        BemerkungFeld.Text = "Zur Auswahl für die Verlobung.";
        AnzahlZeigen();
    }

    internal bool TestGeaendert => _geaendert;

    internal Task<bool> TestSpeichern() => Speichern();

    /// <summary>Die Auswahl als PDF erzeugen.</summary>
    internal Task<string> TestPdf() => Pdf(false);

    /// <summary>Markiert die gewählten Stücke mit diesen Ids als verkauft.</summary>
    internal void TestVerkauft(IEnumerable<int> artikelIds)
    {
        var ids = artikelIds.ToHashSet();
        // Only rows already chosen are marked; Ids without a chosen row are ignored.
        foreach (var zeile in _zeilen.Where(z => z.Gewaehlt && ids.Contains(z.ArtikelId))) zeile.Verkauft = true;
    }

    internal Auswahlschein? TestAuswahl => _auswahl;

    internal void TestUnterschreiben()
    {
        // Two fixed strokes of points are rendered to PNG and stored as the signature.
        _dienst.Unterschreiben(_auswahl!, AuswahlUnterschriftFenster.AlsPng(
            new[] { new[] { new Avalonia.Point(10, 10), new Avalonia.Point(80, 40), new Avalonia.Point(150, 15) },
                    new[] { new Avalonia.Point(20, 50), new Avalonia.Point(160, 48) } }));
        UnterschriftZeigen();
    }
}
