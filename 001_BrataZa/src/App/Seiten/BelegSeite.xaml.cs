using System.IO;
using System.Windows;
using System.Windows.Controls;
using Microsoft.EntityFrameworkCore;
using BrataZa.Core.Dienste;
using BrataZa.Core.Druck;
using BrataZa.Core.Modelle;

namespace BrataZa.App.Seiten;

/// <summary>
/// Die Belege einer Art (Angebote, Auftragsbestätigungen, Lieferscheine, Rechnungen, Bestellungen):
/// links die Liste, rechts der gewählte Beleg mit seinen Positionen.
/// </summary>
public partial class BelegSeite : UserControl, IVerlassbar
{
    private readonly BelegDienst _dienst = new(App.Db);
    private readonly Belegart _art;
    private Beleg? _beleg;
    /// <summary>
    /// While true, the page is filling its own controls, so selection and change events must not
    /// count as user actions.
    /// </summary>
    private bool _laedt;
    /// <summary>
    /// Marks unsaved edits of the shown document. DarfVerlassen asks only when this is set.
    /// </summary>
    private bool _geaendert;

    public BelegSeite(Belegart art)
    {
        InitializeComponent();
        _art = art;
        ListenTitel.Text = art switch
        {
            Belegart.Angebot => "Angebote",
            Belegart.Auftragsbestaetigung => "Auftragsbestätigungen",
            Belegart.Lieferschein => "Lieferscheine",
            Belegart.Bestellung => "Bestellungen",
            _ => "Rechnungen",
        };
        // The outgoing-invoice list and direct debits exist only for invoices.
        AusgangKnopf.Visibility = LastschriftKnopf.Visibility = art == Belegart.Rechnung ? Visibility.Visible : Visibility.Collapsed;
        SammelKnopf.Visibility = art is Belegart.Rechnung or Belegart.Lieferschein ? Visibility.Visible : Visibility.Collapsed;
        ZahlungsartAuswahl.ItemsSource = Auswahllisten.Zahlungsarten;
        Laden(null);
        Anzeigen(null);
    }

    /// <summary>Der Eintrag der Fotogrößen-Auswahl (klein, mittel, groß: 30/40/50 mm oder im Katalog 25/35/50 mm) zu einer Größe in Millimetern.</summary>
    internal static int FotoGroesseIndex(int mm) => mm >= 50 ? 2 : mm >= 35 ? 1 : 0;

    // --- Liste ----------------------------------------------------------------------------------

    private void Laden(int? auswahl)
    {
        // Setting SelectedItem below fires SelectionChanged, which _laedt turns into a no-op.
        _laedt = true;
        var zeilen = _dienst.Liste(_art, Filter.Text).Select(b => new BelegZeile(b)).ToList();
        Liste.ItemsSource = zeilen;
        // With no id, or with an id the filter hides, nothing is selected.
        Liste.SelectedItem = zeilen.FirstOrDefault(z => z.Beleg.Id == auswahl);
        _laedt = false;
    }

    private void Filter_Changed(object sender, TextChangedEventArgs e) => Laden(_beleg?.Id);

    private void Liste_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Picking the document already shown does nothing, so there is no save question.
        if (_laedt || Liste.SelectedItem is not BelegZeile z || z.Beleg.Id == _beleg?.Id) return;
        // A refused switch puts the selection back on the document being shown.
        if (!DarfVerlassen()) { Laden(_beleg?.Id); return; }
        // If the document can no longer be loaded, the list entry is shown as it is.
        Anzeigen(_dienst.Laden(z.Beleg.Id) ?? z.Beleg);
    }

    /// <summary>Öffnet einen vorhandenen Beleg.</summary>
    public void Auswaehlen(int id)
    {
        // The list is loaded first so the entry is selected. The document is shown only if it
        // still exists.
        Laden(id);
        if (_dienst.Laden(id) is { } b) Anzeigen(b);
    }

    /// <summary>Legt einen neuen Beleg dieser Art für den Kunden an; gespeichert wird er erst mit „Speichern“.</summary>
    public void NeuFuer(Kunde? k)
    {
        if (App.Gesperrt()) return;
        Anzeigen(_dienst.Neu(_art, k));
        // Anzeigen clears _geaendert, so the flag is set afterwards. A new document with a preset
        // customer then counts as unsaved.
        _geaendert = true;
    }

    private void Neu_Click(object sender, RoutedEventArgs e)
    {
        // Pending changes are settled first. A plain new draft is not marked changed, so leaving
        // it untouched asks nothing.
        if (!DarfVerlassen() || App.Gesperrt()) return;
        Laden(null);
        Anzeigen(_dienst.Neu(_art));
    }

    // --- Anzeigen -------------------------------------------------------------------------------

    private void Anzeigen(Beleg? b)
    {
        // Filling the fields fires their change events. _laedt keeps Kopf_Changed from treating
        // that as an edit.
        _laedt = true;
        _beleg = b;
        BelegBereich.Visibility = b is null ? Visibility.Collapsed : Visibility.Visible;
        FehlerText.Text = "";
        if (b is not null)
        {
            // An empty number marks a draft. Finalised documents also show their status.
            TitelText.Text = BelegDienst.Bezeichnung(b.Art) + " " + (b.Nummer == "" ? "(Entwurf)" : b.Nummer)
                             + (b.Aenderbar ? "" : " – " + BelegDienst.StatusText(b));
            KundeText.Text = b.Kundenname == "" ? "noch kein Kunde gewählt" : b.Kundenname;
            DatumFeld.SelectedDate = b.Datum.ToDateTime(TimeOnly.MinValue);
            BetreffFeld.Text = b.Betreff;
            ZahlungsartAuswahl.SelectedValue = b.Zahlungsart;
            ZielFeld.Text = b.ZahlungszielTage.ToString();
            RabattFeld.Text = b.Rabatt == 0 ? "" : b.Rabatt.ToString("0.##");
            LeistungVonFeld.SelectedDate = b.LeistungVon?.ToDateTime(TimeOnly.MinValue);
            LeistungBisFeld.SelectedDate = b.LeistungBis?.ToDateTime(TimeOnly.MinValue);
            RatenAnzahlFeld.Text = b.RatenAnzahl > 0 ? b.RatenAnzahl.ToString() : "";
            RatenZinsFeld.Text = b.RatenZins == 0 ? "" : b.RatenZins.ToString("0.##");
            RatenBeginnFeld.SelectedDate = b.RatenBeginn?.ToDateTime(TimeOnly.MinValue);
            KopftextFeld.Text = b.Kopftext;
            FusstextFeld.Text = b.Fusstext;
            Positionen.ItemsSource = b.Positionen;
            Positionen.IsReadOnly = !b.Aenderbar;
            KundeWaehlenKnopf.IsEnabled = DatumFeld.IsEnabled = BetreffFeld.IsEnabled = PositionKnoepfe.IsEnabled = b.Aenderbar;
            ZahlungFelder.IsEnabled = LeistungFelder.IsEnabled = RatenFelder.IsEnabled = KopftextFeld.IsEnabled = FusstextFeld.IsEnabled = b.Aenderbar;
            RatenName.Visibility = RatenFelder.Visibility = b.Art == Belegart.Rechnung ? Visibility.Visible : Visibility.Collapsed;
            SpeichernKnopf.Visibility = b.Aenderbar ? Visibility.Visible : Visibility.Collapsed;
            FestschreibenKnopf.Visibility = b.Aenderbar && b.Art == Belegart.Rechnung ? Visibility.Visible : Visibility.Collapsed;
            WeiterAbKnopf.Visibility = b.Art == Belegart.Angebot ? Visibility.Visible : Visibility.Collapsed;
            WeiterLsKnopf.Visibility = b.Art is Belegart.Angebot or Belegart.Auftragsbestaetigung ? Visibility.Visible : Visibility.Collapsed;
            WeiterReKnopf.Visibility = b.Art is Belegart.Angebot or Belegart.Auftragsbestaetigung or Belegart.Lieferschein
                ? Visibility.Visible : Visibility.Collapsed;
            KorrigierenKnopf.Visibility = StornierenKnopf.Visibility = b.Art == Belegart.Rechnung && b.Status == Belegstatus.Festgeschrieben
                ? Visibility.Visible : Visibility.Collapsed;
            AboKnopf.Visibility = b.Art == Belegart.Rechnung && b.Status == Belegstatus.Festgeschrieben && b.KundeId.HasValue
                ? Visibility.Visible : Visibility.Collapsed;
            // The goods receipt belongs to a purchase order and is booked only once.
            WareneingangKnopf.Visibility = b.Art == Belegart.Bestellung && (App.Db.HoleEinstellungen().LagerAktiv || b.WareneingangAm is not null)
                ? Visibility.Visible : Visibility.Collapsed;
            // Once the goods receipt is booked, the button stays visible but disabled and shows
            // the date.
            WareneingangKnopf.IsEnabled = b.WareneingangAm is null;
            WareneingangKnopf.Content = b.WareneingangAm is DateTime we ? $"Wareneingang gebucht am {we:dd.MM.yyyy}" : "Wareneingang buchen";
            // A document that was never stored (Id 0) has nothing to delete.
            LoeschenKnopf.Visibility = b.Aenderbar && b.Id != 0 ? Visibility.Visible : Visibility.Collapsed;
            LieferantenArtikelKnopf.Visibility = b.Art == Belegart.Bestellung ? Visibility.Visible : Visibility.Collapsed;
            SummenZeigen();
        }
        _laedt = false;
        _geaendert = false;
    }

    private void SummenZeigen()
    {
        // Requires a shown document. Every caller runs only while _beleg is set.
        var s = BelegDienst.Berechnen(_beleg!);
        SummeText.Text = $"Netto {s.Netto:N2} €   MwSt. {s.MwSt:N2} €   Gesamt {s.Brutto:N2} €";
    }

    private void Kopf_Changed(object sender, RoutedEventArgs e)
    {
        if (!_laedt) _geaendert = true;
    }

    private void Positionen_CellEditEnding(object sender, DataGridCellEditEndingEventArgs e)
    {
        _geaendert = true;
        // The edited value reaches the position only after this event, so the sums follow later.
        Dispatcher.BeginInvoke(SummenZeigen, System.Windows.Threading.DispatcherPriority.Background);
    }

    // --- Kunde und Positionen -------------------------------------------------------------------

    private void KundeWaehlen_Click(object sender, RoutedEventArgs e)
    {
        // An order goes to a supplier; every other document to a customer.
        var k = _art == Belegart.Bestellung ? Dialoge.Lieferant(this) : Dialoge.Kunde(this);
        if (k is null) return;
        _dienst.KundeSetzen(_beleg!, k);
        KundeText.Text = _beleg!.Kundenname;
        Positionen.Items.Refresh();
        _geaendert = true;
        SummenZeigen();
    }

    private void Hinzufuegen(Belegposition p)
    {
        // An open row edit is committed first. Items.Refresh is not allowed while an item is being
        // edited.
        Positionen.CommitEdit(DataGridEditingUnit.Row, true);
        _beleg!.Positionen.Add(p);
        // Nr is 1-based and equals the line's place in the list, so a third line gets 3.
        p.Nr = _beleg.Positionen.Count;
        Positionen.Items.Refresh();
        Positionen.SelectedItem = p;
        _geaendert = true;
        SummenZeigen();
    }

    private void ArtikelHinzu_Click(object sender, RoutedEventArgs e)
        => Dialoge.Artikel(this, a => Hinzufuegen(_dienst.PositionAusArtikel(_beleg!, a)), _art == Belegart.Bestellung);

    private void FreiHinzu_Click(object sender, RoutedEventArgs e)
    {
        if (_art != Belegart.Bestellung)
        {
            Hinzufuegen(new Belegposition { Typ = Positionstyp.Frei, MwStSatz = App.Db.HoleEinstellungen().StandardMwStSatz });
            return;
        }
        // An order line is entered with the supplier's number; it may become a new article.
        var lieferant = _beleg!.KundeId is int kid ? App.Db.Kunden.Find(kid) : null;
        var dialog = new FreiePositionDialog(lieferant) { Owner = Window.GetWindow(this) };
        if (dialog.ShowDialog() != true) return;
        var p = dialog.Artikel is { } a
            ? _dienst.PositionAusArtikel(_beleg, a, dialog.Menge)
            : new Belegposition
            {
                Typ = Positionstyp.Frei, Artikelnummer = dialog.Bestellnummer, Bezeichnung = dialog.Bezeichnung,
                Menge = dialog.Menge, Einheit = dialog.Einheit, MwStSatz = App.Db.HoleEinstellungen().StandardMwStSatz,
            };
        // The price typed in the dialog overrides any price taken from the article.
        p.Einzelpreis = dialog.Preis;
        Hinzufuegen(p);
    }

    private void LieferantenArtikel_Click(object sender, RoutedEventArgs e)
    {
        // On a purchase order KundeId holds the supplier.
        if (_beleg!.KundeId is not int lid || App.Db.Kunden.Find(lid) is not { } lieferant)
        {
            FehlerText.Text = "Bitte zuerst oben den Lieferanten wählen.";
            return;
        }
        var dialog = new BestellAuswahlDialog(lieferant) { Owner = Window.GetWindow(this) };
        if (dialog.ShowDialog() != true) return;
        foreach (var (artikel, menge) in dialog.Ergebnis)
            Hinzufuegen(_dienst.PositionAusArtikel(_beleg, artikel, menge));
    }

    private void Entfernen_Click(object sender, RoutedEventArgs e)
    {
        if (Positionen.SelectedItem is not Belegposition p) return;
        _beleg!.Positionen.Remove(p);
        for (var i = 0; i < _beleg.Positionen.Count; i++) _beleg.Positionen[i].Nr = i + 1;
        Positionen.Items.Refresh();
        _geaendert = true;
        SummenZeigen();
    }

    // --- Speichern ------------------------------------------------------------------------------

    private bool Speichern()
    {
        // An open cell edit would otherwise be lost on save.
        Positionen.CommitEdit(DataGridEditingUnit.Row, true);
        var b = _beleg!;
        // The lock stops only new documents. Stored ones can still be saved.
        if (b.Id == 0 && App.Gesperrt()) return false;
        // An empty date field keeps the previous date.
        if (DatumFeld.SelectedDate is { } d) b.Datum = DateOnly.FromDateTime(d);
        b.Betreff = BetreffFeld.Text.Trim();
        // Values out of range reach the document, so the service's check names them.
        if (ZahlungsartAuswahl.SelectedValue is Zahlungsart za) b.Zahlungsart = za;
        // Text that is not a whole number keeps the previous payment term.
        if (int.TryParse(ZielFeld.Text.Trim(), out var ziel)) b.ZahlungszielTage = ziel;
        // An empty or unreadable discount counts as 0.
        b.Rabatt = Dialoge.Zahl(RabattFeld.Text) ?? 0;
        b.LeistungVon = LeistungVonFeld.SelectedDate is { } von ? DateOnly.FromDateTime(von) : null;
        b.LeistungBis = LeistungBisFeld.SelectedDate is { } bis ? DateOnly.FromDateTime(bis) : null;
        // Zero, negative or unreadable input means no instalments (0).
        b.RatenAnzahl = int.TryParse(RatenAnzahlFeld.Text.Trim(), out var raten) && raten > 0 ? raten : 0;
        b.RatenZins = Dialoge.Zahl(RatenZinsFeld.Text) ?? 0;
        b.RatenBeginn = RatenBeginnFeld.SelectedDate is { } beginn ? DateOnly.FromDateTime(beginn) : null;
        b.Kopftext = KopftextFeld.Text;
        b.Fusstext = FusstextFeld.Text;
        if (!Ausfuehren(() => _dienst.Speichern(b))) return false;
        // A new document has its Id only after saving. Reloading selects it, and Anzeigen shows
        // its new state and clears _geaendert.
        Laden(b.Id);
        Anzeigen(b);
        return true;
    }

    private void Speichern_Click(object sender, RoutedEventArgs e) => Speichern();

    /// <summary>Führt einen Schritt des Dienstes aus; scheitert er, steht der Grund in der Fehlerzeile.</summary>
    private bool Ausfuehren(Action schritt)
    {
        try { schritt(); return true; }
        catch (Exception ex) when (ex is InvalidOperationException or DbUpdateException)
        {
            // DbUpdateException carries the database's own message in its inner exception.
            FehlerText.Text = ex.InnerException?.Message ?? ex.Message;
            return false;
        }
    }

    /// <summary>Ungespeicherte Änderungen: erst fragen, dann speichern oder verwerfen.</summary>
    public bool DarfVerlassen()
    {
        // Nothing to ask when there are no edits or the document can no longer be changed.
        if (!_geaendert || _beleg is not { Aenderbar: true }) return true;
        // Yes saves, no discards, and cancel (null) stays on the document.
        return Meldung.SpeichernFrage() switch
        {
            true => Speichern(),
            false => Verwerfen(),
            null => false,
        };
    }

    private bool Verwerfen()
    {
        // A stored document gets its database state back; a new one was never stored.
        if (_beleg is { Id: not 0 } b)
        {
            App.Db.Entry(b).Reload();
            // A copy is iterated because added positions are removed from the collection inside
            // the loop.
            foreach (var p in b.Positionen.ToList())
            {
                var eintrag = App.Db.Entry(p);
                // Positions added since loading are detached rather than reloaded, since they have
                // no database row.
                if (eintrag.State == EntityState.Added) { b.Positionen.Remove(p); eintrag.State = EntityState.Detached; }
                else eintrag.Reload();
            }
        }
        // A discarded new document simply loses its changes. It was never stored.
        _geaendert = false;
        return true;
    }

    /// <summary>Speichert, prüft und schreibt die Rechnung fest; danach ist sie unveränderlich.</summary>
    private bool Festschreiben(string wozu)
    {
        // An unsaved or changed invoice is stored first. A failed save stops finalisation.
        if ((_geaendert || _beleg!.Id == 0) && !Speichern()) return false;
        var b = _beleg!;
        // The customer's current address is copied in before the check, so the check sees it.
        if (b.KundeId is int kid && App.Db.Kunden.Find(kid) is { } kunde) BelegDienst.AnschriftUebernehmen(b, kunde);
        var fehler = BelegDienst.Pruefen(b);
        fehler.AddRange(BelegDienst.PflichtangabenPruefen(b, App.Db.HoleFirma()));
        // All problems are listed at once, one per line.
        if (fehler.Count > 0) { FehlerText.Text = string.Join("\n", fehler); return false; }
        if (!Meldung.Frage($"Rechnung über {BelegDienst.Berechnen(b).Brutto:N2} € jetzt {wozu}?\n\n"
                           + "Dabei bekommt sie ihre endgültige Rechnungsnummer und kann danach nicht mehr geändert werden."))
            return false;
        if (!Ausfuehren(() => _dienst.Festschreiben(b))) return false;
        Laden(b.Id);
        Anzeigen(b);
        return true;
    }

    private void Festschreiben_Click(object sender, RoutedEventArgs e)
    {
        if (!Festschreiben("festschreiben und drucken")) return;
        // By this point the invoice is already finalised. An archiving failure is only reported
        // and does not undo it.
        try { PdfFenster.Zeigen(App.Ausgabe.Archivieren(_beleg!), this); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidOperationException)
        {
            FehlerText.Text = "Die Rechnung ist festgeschrieben, das PDF konnte aber nicht archiviert werden: " + ex.Message;
        }
    }

    // --- Korrigieren, Stornieren, Löschen -------------------------------------------------------

    /// <summary>
    /// Fragt, storniert oder korrigiert, zeigt den Beleg, den <paramref name="tun"/> nennt, und archiviert die Stornorechnung.
    /// </summary>
    private void Stornieren(string frage, Func<Beleg, (Beleg Storno, Beleg Zeigen)> tun)
    {
        // A warning when the invoice already went to the bank in a direct-debit file.
        if (App.Db.SepaLaufPosten.Any(p => p.BelegId == _beleg!.Id))
            frage += "\n\nAchtung: Diese Rechnung war schon in einer Lastschriftdatei für die Bank. Wurde der Betrag bereits eingezogen, "
                     + "erstatten Sie ihn bitte per Überweisung (oder ziehen nach der Korrektur nur den Unterschied ein).";
        if (!Meldung.Frage(frage)) return;
        (Beleg Storno, Beleg Zeigen) neu = (null!, null!);
        if (!Ausfuehren(() => neu = tun(_beleg!))) return;
        Laden(neu.Zeigen.Id);
        Anzeigen(neu.Zeigen);
        // The new document is shown before archiving, so an archiving failure leaves the view
        // current.
        try { App.Ausgabe.Archivieren(neu.Storno); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidOperationException)
        {
            FehlerText.Text = "Die Stornorechnung ist erstellt, das PDF konnte aber nicht archiviert werden: " + ex.Message;
        }
    }

    private void Korrigieren_Click(object sender, RoutedEventArgs e)
        => Stornieren($"Rechnung {_beleg!.Nummer} korrigieren?\n\nDafür wird automatisch eine Stornorechnung erstellt (sie hebt die Rechnung auf). "
                      + "Danach öffnet sich eine Kopie als neuer Entwurf, den Sie ändern und wieder festschreiben können.", _dienst.Korrigieren);

    private void Stornieren_Click(object sender, RoutedEventArgs e)
        => Stornieren($"Rechnung {_beleg!.Nummer} stornieren?\n\nEs wird eine Stornorechnung mit eigener Nummer erstellt. "
                      + "Beide bleiben im Archiv und in der Rechnungsausgangsliste, werden aber in der Liste ausgeblendet.",
                      r => { var storno = _dienst.Stornieren(r); return (storno, storno); });

    private void Loeschen_Click(object sender, RoutedEventArgs e)
    {
        // A draft has no number yet, so it is named generically.
        var bezeichnung = _beleg!.Nummer == "" ? "diesen Entwurf" : $"{BelegDienst.Bezeichnung(_beleg.Art)} {_beleg.Nummer}";
        if (!Meldung.Frage($"Wirklich {bezeichnung} löschen?")) return;
        if (!Ausfuehren(() => _dienst.Loeschen(_beleg))) return;
        Laden(null);
        Anzeigen(null);
    }

    // --- Ausgabe --------------------------------------------------------------------------------

    private void Pdf_Click(object sender, RoutedEventArgs e)
    {
        // Only changeable documents with edits or without an Id are saved first. Others go
        // straight to the PDF.
        if (_beleg!.Aenderbar && (_geaendert || _beleg.Id == 0) && !Speichern()) return;
        try { PdfFenster.Zeigen(App.Ausgabe.Pdf(_beleg), this); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidOperationException)
        {
            FehlerText.Text = "Das PDF konnte nicht erstellt werden: " + ex.Message;
        }
    }

    private void Email_Click(object sender, RoutedEventArgs e)
    {
        // An invoice is finalised before it goes out.
        if (_beleg!.Art == Belegart.Rechnung && _beleg.Aenderbar && !Festschreiben("per E-Mail versenden")) return;
        if (_beleg.Aenderbar && (_geaendert || _beleg.Id == 0) && !Speichern()) return;
        var b = _beleg;
        try
        {
            var pdf = App.Ausgabe.PdfFuerEmail(b);
            var xml = App.Ausgabe.ERechnungFuerEmail(b);
            var (betreff, text) = BelegAusgabe.Anschreiben(b, App.Db.HoleFirma(), xml is not null);
            var kunde = b.KundeId is int kid ? App.Db.Kunden.Find(kid) : null;
            // The invoice address wins when it is not empty. Otherwise the general address is
            // used, or an empty recipient.
            var an = kunde?.RechnungsEmail is { Length: > 0 } r ? r : kunde?.Email ?? "";
            // The XML is attached only when an e-invoice was produced.
            var anhaenge = xml is null ? new List<string> { pdf } : [pdf, xml];
            if (App.Db.HoleEinstellungen().DirektVersand)
            {
                var dialog = new MailDialog(an, betreff, text, anhaenge, pdf) { Owner = Window.GetWindow(this) };
                dialog.ShowDialog();
                // Only a mail that was actually sent is logged, with the recipient entered in the
                // dialog.
                if (dialog.Gesendet) App.Ausgabe.EmailProtokollieren(b, dialog.Empfaenger, "direkt gesendet");
            }
            else
                App.Ausgabe.EmailProtokollieren(b, an, EmailUebergabe.Senden(an, betreff, text, anhaenge));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidOperationException or System.ComponentModel.Win32Exception)
        {
            FehlerText.Text = "Die E-Mail konnte nicht vorbereitet werden: " + ex.Message;
        }
    }

    // --- Weiterführen und Listen ----------------------------------------------------------------

    private void Weiter(Belegart ziel)
    {
        // The follow-up document is built from the stored state, so pending edits are saved first.
        if (_beleg!.Aenderbar && (_geaendert || _beleg.Id == 0) && !Speichern()) return;
        Beleg neuer;
        try { neuer = _dienst.Weiterfuehren(_beleg, ziel); }
        catch (InvalidOperationException ex) { FehlerText.Text = ex.Message; return; }
        (Window.GetWindow(this) as HauptFenster)?.ZeigeBeleg(neuer);
    }

    private void WeiterAb_Click(object sender, RoutedEventArgs e) => Weiter(Belegart.Auftragsbestaetigung);
    private void WeiterLs_Click(object sender, RoutedEventArgs e) => Weiter(Belegart.Lieferschein);
    private void WeiterRe_Click(object sender, RoutedEventArgs e) => Weiter(Belegart.Rechnung);

    /// <summary>Macht aus der festgeschriebenen Rechnung ein Abo und öffnet es in der Abo-Liste.</summary>
    private void Abo_Click(object sender, RoutedEventArgs e)
    {
        int aboId;
        try { aboId = new AboDienst(App.Db).AusRechnung(_beleg!).Id; }
        catch (InvalidOperationException ex) { FehlerText.Text = ex.Message; return; }
        new AboDialog(aboId) { Owner = Window.GetWindow(this) }.ShowDialog();
        // The dialog may have written invoices from the subscription.
        Laden(_beleg!.Id);
    }

    private void Wareneingang_Click(object sender, RoutedEventArgs e)
    {
        if (_beleg!.Aenderbar && (_geaendert || _beleg.Id == 0) && !Speichern()) return;
        // Only lines with an article from the article list have a stock.
        var anzahl = _beleg.Positionen.Count(p => p.ArtikelId != null && p.Typ != Positionstyp.Text && p.Menge != 0m);
        if (anzahl == 0)
        {
            Meldung.Info("Diese Bestellung enthält keine Artikel aus Ihrem Artikelstamm. Es gibt nichts ins Lager zu buchen.");
            return;
        }
        if (!Meldung.Frage($"Ist die Ware da? BrataZa bucht {anzahl} Artikel mit den bestellten Mengen ins Lager.\n\n"
                           + "Kam weniger oder mehr, ändern Sie vorher die Mengen in der Bestellung.")) return;
        // The receipt is booked with today's date.
        if (!Ausfuehren(() => new LagerDienst(App.Db).WareneingangBuchen(_beleg, DateOnly.FromDateTime(DateTime.Today)))) return;
        // Showing the document again disables the button and shows the booking date.
        Anzeigen(_beleg);
    }

    private void Sammel_Click(object sender, RoutedEventArgs e)
    {
        // The dialog may create documents, so pending edits are settled first.
        if (!DarfVerlassen()) return;
        var dialog = new SammelrechnungDialog { Owner = Window.GetWindow(this) };
        // The first new document is opened. Otherwise the list is refreshed and keeps the current
        // selection.
        if (dialog.ShowDialog() == true && dialog.Erstellt.Count > 0)
            (Window.GetWindow(this) as HauptFenster)?.ZeigeBeleg(dialog.Erstellt[0]);
        else
            Laden(_beleg?.Id);
    }

    private void Ausgang_Click(object sender, RoutedEventArgs e)
        => new RechnungsausgangDialog { Owner = Window.GetWindow(this) }.ShowDialog();

    private void Lastschrift_Click(object sender, RoutedEventArgs e)
        => new LastschriftDialog { Owner = Window.GetWindow(this) }.ShowDialog();
}
