/*
 * Edit-mode handlers for the receipt inbox page: saving, preview, deletion, the package dialog and
 * the check before the mask may be left. Save, preview and DarfWechseln all go through Speichern,
 * which first copies the mask fields into _beleg via Uebernehmen and then hands the receipt to
 * _dienst. Parse and service errors appear in the error band and return false, so callers stop.
 * After a successful save or delete, the list is reloaded and the page returns to the overview.
 */
using System.Text.Json;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform.Storage;
using BrataZa.Core.Dienste;
using BrataZa.Core.Modelle;

namespace BrataZa.Mac;

/// <summary>
/// Der Eingang — die Belege der Anschaffungsseite: gesammelt im Monat,
/// gesichtet über die Liste, geprüft über die Maske.
/// </summary>
public partial class BelegeingangSeite : UserControl
{
    private static readonly string[] DateiEndungen =
        [".pdf", ".xml", ".jpg", ".jpeg", ".png", ".bmp", ".gif", ".tif", ".tiff", ".heic", ".heif", ".webp", ".eml", ".msg", ".txt", ".htm", ".html"];

    private void Speichern_Click(object? sender, RoutedEventArgs e)
    {
        if (!Speichern()) return;

        // The list month becomes the first day of the receipt's month, so a receipt dated the 17th
        // of a month shows up in that month's list.
        _monat = new DateOnly(_beleg!.Datum.Year, _beleg.Datum.Month, 1);
        ListeLaden();     // der Beleg springt in seinen Monat; die Liste zeigt ihn wieder
        Modus(false);     // saubere Uebersicht, der frische Stand bleibt auf der Seite
    }

    private async void Vorschau_Click(object? sender, RoutedEventArgs e) => await Vorschau();

    private async Task Vorschau()
    {
        // Die Prüfliste bildet das gespeicherte Blatt ab. Aenderungen der Maske holt die Vorschau
        // still nach.
        if (!Speichern()) return;

        // The PDF is built from the freshly saved receipt. Only the four listed exception types
        // are reported to the user; any other exception propagates.
        try { BelegSeite.PdfOeffnen(App.Ausgabe.EingangsbelegPdf(_beleg!)); }
        catch (Exception ex) when (ex is System.IO.IOException or InvalidOperationException
            or UnauthorizedAccessException or ArgumentException)
        { await Meldung.Info("Das PDF konnte nicht erstellt werden: " + ex.Message, "BrataZa"); }
    }

    private async void Loeschen_Click(object? sender, RoutedEventArgs e)
    {
        var frage = _beleg!.Quelle == Belegquelle.ERechnung
            ? "Diese E-Rechnung wirklich löschen? Das geht nur, wenn sie versehentlich eingelesen wurde. "
              + "Rechnungen, die Sie wirklich erhalten haben, müssen aufbewahrt werden."
            : $"Den Beleg {_beleg.Nummer} mit allen Fotos und Dateien löschen?";
        // An unsaved receipt (Id 0) is deleted without asking, because the short-circuit skips the
        // question.
        var nichtGespeichert = _beleg.Id == 0;
        if (nichtGespeichert || await Meldung.Frage(frage, "Löschen", "Abbrechen", "BrataZa"))
        {
            _dienst.Loeschen(_beleg);
            ListeLaden();
            Modus(false);
        }
    }

    private async void Paket_Click(object? sender, RoutedEventArgs e)
    {
        // The list reloads after the dialog closes, whatever happened in it.
        await new BelegPaketDialog(_monat).ShowDialog(Fenster);
        ListeLaden();
    }

    /// <summary>
    /// Eine Aufnahme, an der nichts steht, ist kein Beleg.
    /// </summary>
    private bool IstLeer =>
        _beleg!.Dateien.Count == 0 && T(BetragFeld.Text) == "" && T(LieferantFeld.Text) == ""
        && _beleg.Quelle != Belegquelle.ERechnung;

    /// <summary>
    /// Die Maske darf nicht einfach fallen: Geschriebenes wird gespeichert oder bewusst verworfen.
    /// </summary>
    private async Task<bool> DarfWechseln()
    {
        if (!_bearbeiten) return true;
        // A saved entry that is still empty is removed rather than kept as a blank receipt.
        if (IstLeer)
        {
            if (_beleg!.Id != 0) _dienst.Loeschen(_beleg);
            return true;
        }
        // An unchanged, saved receipt with no findings from Pruefen may be left silently.
        if (!HatAenderungen() && _beleg!.Id != 0 && BelegeingangDienst.Pruefen(_beleg).Count == 0) return true;

        var frage = await Meldung.SpeichernFrage();
        // Yes leaves only if saving succeeds. No discards the edits, and cancel (null) keeps the
        // mask open.
        if (frage == true) return Speichern();
        if (frage == false)
        {
            // Reload restores the tracked entity to its stored values, dropping anything already
            // written into it.
            if (_beleg!.Id != 0) App.Db.Entry(_beleg).Reload();
            return true;
        }
        return false;
    }

    /// <summary>
    /// Das Konto liefert keinen Betrag und keine Umsatzsteuer; deren Felder bleiben beim
    /// Kontoauszug unberührt.
    /// </summary>
    private bool Uebernehmen()
    {
        // Empty text gives null. A number is rounded to two places with midpoint-to-even, so
        // 12.345 becomes 12.34. Anything else throws, and the catch below turns that into the
        // error band.
        decimal? Betrag(TextBox t, string name)
        {
            if (T(t.Text) == "") return null;
            return PositionZeile.Zahl(t.Text) is { } z
                ? Math.Round(z, 2)
                : throw new FormatException("Bitte beim " + name + " eine Zahl eintragen, z. B. 12,50.");
        }

        var b = _beleg!;
        try
        {
            if (b.Quelle != Belegquelle.Kontoauszug)
            {
                // An empty amount is stored as 0, while an empty VAT field stays null.
                b.Betrag = Betrag(BetragFeld, "Betrag") ?? 0;
                b.Umsatzsteuer = Betrag(UstFeld, "Umsatzsteuer-Betrag");
            }
        }
        catch (FormatException ex)
        {
            Fehler(ex.Message);
            return false;
        }

        b.Art = b.Quelle == Belegquelle.Kontoauszug ? "Kontoauszug" : T(ArtFeld.Text);
        // An empty or unreadable date keeps the previous date.
        b.Datum = Datum(DatumFeld) ?? b.Datum;

        // Ein geänderter Name behält den verknüpften Lieferanten; nur ein leeres Feld löst ihn.
        if (T(LieferantFeld.Text) != b.Lieferant) b.LieferantId = T(LieferantFeld.Text) == "" ? null : b.LieferantId;
        b.Lieferant = T(LieferantFeld.Text);
        b.Rechnungsnummer = T(RechnungsnummerFeld.Text);
        b.Zahlart = T(ZahlartFeld.Text);
        b.BezahltAm = Datum(BezahltFeld);
        b.FaelligAm = Datum(FaelligFeld);

        b.Anlass = T(AnlassFeld.Text);
        b.Teilnehmer = T(TeilnehmerFeld.Text);
        b.Gegenstand = T(GegenstandFeld.Text);
        // The reason is kept only for a self-issued receipt and is cleared for every other source.
        b.Grund = b.Quelle == Belegquelle.Eigenbeleg ? T(GrundFeld.Text) : "";

        b.Bemerkung = T(BemerkungFeld.Text);
        return true;
    }

    // ── gemeinsame Zeichnung ─────────────────────────────────────

    private void Fehler(string text)
    {
        FehlerText.Text = text;
        FehlerBand.IsVisible = true;
    }

    private static readonly string[] Gruende =
        ["Keine Rechnung erhalten", "Kauf im Internet ohne Rechnung (Bestellbestätigung anbei)",
         "Beleg verloren", "Automat ohne Beleg", "Trinkgeld / Kleinbetrag"];

    private bool Speichern()
    {
        if (!Uebernehmen()) return false;
        try { _dienst.Speichern(_beleg!); }
        catch (InvalidOperationException ex) { Fehler(ex.Message); return false; }
        // The saved reason becomes the new starting value for the reason field.
        _grundAnfang = _beleg!.Grund;
        NummerZeigen();
        return true;
    }

    private static readonly System.Globalization.CultureInfo De =
        new System.Globalization.CultureInfo("de-DE");

    private void ArtFeld_PropertyChanged(object? sender, AvaloniaPropertyChangedEventArgs e)
    {
        // Only text changes count, and none while _laedt is set, so filling the mask does not
        // trigger the display update.
        if (e.Property == ComboBox.TextProperty && !_laedt) BewirtungZeigen(null);
    }

    internal static bool BetragGeaendert(TextBox t, decimal? modell)
    {
        var text = T(t.Text);
        // Empty text counts as changed only if the model holds a nonzero value. Unreadable text
        // always counts as changed. Otherwise the rounded number is compared, so "0" against null
        // gives false.
        return text == "" ? (modell ?? 0) != 0 : PositionZeile.Zahl(text) is not { } z || Math.Round(z, 2) != (modell ?? 0);
    }
}
