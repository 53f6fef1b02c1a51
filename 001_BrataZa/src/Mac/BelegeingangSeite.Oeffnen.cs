/*
 * Loads one receipt into the edit form. It first asks for confirmation when leaving a different
 * receipt that is being edited. It then fills each field from the model and sets which sections
 * are visible and what the labels say, based on whether the source is a bank statement, a
 * self-issued receipt or an e-invoice. Finally it shows the first attached file, switches the mode
 * and places the focus. While the fields are filled, `_laedt` is held true.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using BrataZa.Core.Dienste;
using BrataZa.Core.Modelle;

namespace BrataZa.Mac;

public partial class BelegeingangSeite : UserControl
{

    /// <summary>Zeigt einen Beleg; ein Wechsel zu einem anderen Beleg während der Bearbeitung muss erst
    /// bestätigt werden.</summary>
    public async Task Oeffnen(Eingangsbeleg b)
    {
        // The check compares by reference, so reopening the same instance never asks again; if
        // DarfWechseln refuses, nothing in the form changes.
        if (_bearbeiten && !ReferenceEquals(b, _beleg) && !await DarfWechseln()) return;
        // This is set before `_beleg` and every field change, and is only reset once all fields
        // are filled.
        _laedt = true;
        _beleg = b;

        var haeufig = BelegeingangDienst.Arten(App.Db.HoleEinstellungen());
        // eine Art, die im Verzeichnis nicht mehr steht, bleibt als Eintrag vor der Liste auswählbar
        if (b.Art != "" && !haeufig.Contains(b.Art) && b.Quelle != Belegquelle.Kontoauszug) haeufig.Insert(0, b.Art);
        ArtFeld.ItemsSource = haeufig;
        // An art missing from the list, such as an empty one or a statement's art, leaves nothing
        // selected while Text still shows it.
        ArtFeld.SelectedItem = haeufig.Contains(b.Art) ? b.Art : null;
        ArtFeld.Text = b.Art;
        DatumFeld.SelectedDate = b.Datum.ToDateTime(TimeOnly.MinValue);
        // A zero amount shows as an empty field instead of a formatted zero.
        BetragFeld.Text = b.Betrag == 0m ? "" : b.Betrag.ToString("N2", De);
        // A null VAT gives an empty field, while a VAT of zero is still formatted.
        UstFeld.Text = b.Umsatzsteuer?.ToString("N2", De) ?? "";
        LieferantFeld.Text = b.Lieferant;
        RechnungsnummerFeld.Text = b.Rechnungsnummer;
        ComboSetzen(ZahlartFeld, b.Zahlart);
        BezahltFeld.SelectedDate = b.BezahltAm?.ToDateTime(TimeOnly.MinValue);
        FaelligFeld.SelectedDate = b.FaelligAm?.ToDateTime(TimeOnly.MinValue);
        AnlassFeld.Text = b.Anlass;
        TeilnehmerFeld.Text = b.Teilnehmer;
        GegenstandFeld.Text = b.Gegenstand;
        // ein Eigenbeleg ohne Grund beginnt mit dem ersten vorgeschlagenen Grund
        _grundAnfang = b.Grund == "" && b.Quelle == Belegquelle.Eigenbeleg ? Gruende[0] : b.Grund;
        ComboSetzen(GrundFeld, _grundAnfang);
        BemerkungFeld.Text = b.Bemerkung;
        FehlerBand.IsVisible = false;

        var auszug = b.Quelle == Belegquelle.Kontoauszug;
        var eigen = b.Quelle == Belegquelle.Eigenbeleg;
        var erechnung = b.Quelle == Belegquelle.ERechnung;

        ArtBereich.IsVisible = !auszug;
        BetragBereich.IsVisible = !auszug;
        RechnungBereich.IsVisible = !auszug;
        // Shown for e-invoices, and for any other receipt that already has a due date.
        FaelligBereich.IsVisible = erechnung || b.FaelligAm != null;
        EigenbelegBereich.IsVisible = eigen;
        LieferantName.Text = eigen ? "Zahlung an (Empfänger)"
            : auszug ? "Bank / Konto (optional)" : "Lieferant / Geschäft";
        DatumName.Text = auszug ? "Auszug bis (Datum)"
            : eigen ? "Datum der Ausgabe" : "Datum auf dem Beleg";
        RechnungsnummerName.Text = eigen ? "Bestell-Nr. (optional)" : "Rechnungs-Nr. (optional)";

        BewirtungZeigen(b.Art);
        NummerZeigen();

        if (erechnung)
        {
            InfoText.Text = $"E-Rechnung von {b.Lieferant}: Lieferant, Betrag und Fälligkeit wurden " +
                "automatisch gelesen. Das Original bleibt unverändert erhalten. Bitte nur die Art prüfen.";
            InfoBand.IsVisible = true;
        }
        else if (eigen)
        {
            InfoText.Text = "Aus einem Eigenbeleg ist kein Vorsteuerabzug möglich. Einen Eigenbeleg nur " +
                "nutzen, wenn es wirklich keine Rechnung gibt; oft lässt sie sich beim Händler noch anfordern.";
            InfoBand.IsVisible = true;
        }
        else InfoBand.IsVisible = false;

        // Takes the file with the lowest Reihenfolge; without files this passes null.
        DateienZeigen(b.Dateien.OrderBy(d => d.Reihenfolge).FirstOrDefault());

        _laedt = false;
        // Runs only after `_laedt` is cleared, so the mode switch sees a fully loaded form.
        Modus(true);
        // Auszug und E-Rechnung bekommen keinen Fokus; sonst beginnt die Eingabe bei fehlender Art dort,
        // ansonsten beim Betrag
        if (!auszug && !erechnung) (b.Art == "" ? (Control)ArtFeld : BetragFeld).Focus();
    }
}
