using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data.Converters;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using Microsoft.EntityFrameworkCore;
using BrataZa.Core.Dienste;
using BrataZa.Core.Modelle;
using SkiaSharp;

namespace BrataZa.Mac;

/// <summary>
/// Die Artikelpflege. Links wird gesucht und ausgewählt, rechts steht das Formular.
///
/// Beim Anzeigen bekommt das Formular einen Hinweis, ob der Bruttopreis auf volle Euro
/// aufgerundet wird. Die Liste zeigt zu jedem Artikel den Bruttopreis für Endkunden.
/// </summary>
public partial class ArtikelSeite : UserControl
{
    /// <summary>Liste und Auswahlfelder neu holen. Den gezeigten Artikel wieder zeigen, wenn es ihn
    /// noch gibt, sonst einen neuen.</summary>
    public void Zeigen()
    {
        _einstellungen = App.Db.HoleEinstellungen();
        RundungHinweis.Text = _einstellungen.EndkundenpreisAufrunden
            ? "Der Bruttopreis wird auf volle Euro aufgerundet (änderbar in den Einstellungen)."
            : "Der Bruttopreis wird nicht gerundet.";
        AuswahllistenLaden();
        // Only a saved article that still exists is kept. An unsaved one (Id 0) is replaced by a
        // fresh article.
        Artikel? derselbe = _artikel.Id != 0 && App.Db.Artikel.Any(a => a.Id == _artikel.Id) ? _artikel : null;
        Laden(derselbe?.Id);
        Anzeigen(derselbe ?? _dienst.NeuerArtikel());
    }

    /// <summary>Einen bestimmten Artikel zeigen. Liste und Formular werden auf ihn gestellt. Ist er
    /// inaktiv, zeigt die Liste auch die inaktiven Artikel. Gibt es ihn nicht mehr, wie <see cref="Zeigen"/>.</summary>
    public void Auswaehlen(int id)
    {
        _einstellungen = App.Db.HoleEinstellungen();
        var artikel = App.Db.Artikel.Include(x => x.Warengruppe).FirstOrDefault(x => x.Id == id);
        if (artikel is null) { Zeigen(); return; }
        RundungHinweis.Text = _einstellungen.EndkundenpreisAufrunden
            ? "Der Bruttopreis wird auf volle Euro aufgerundet (änderbar in den Einstellungen)."
            : "Der Bruttopreis wird nicht gerundet.";
        AuswahllistenLaden();
        // The flag is raised around the programmatic check change so it counts as set by code.
        _auswahlWirdGesetzt = true;
        if (!artikel.Aktiv) InaktiveAnzeigen.IsChecked = true;
        _auswahlWirdGesetzt = false;
        Laden(id);
        Anzeigen(artikel);
    }

    /// <summary>
    /// Die Artikelseite in einem eigenen, modalen Fenster öffnen. <c>vorbereiten</c> stellt Seite
    /// und Fenster vor dem Öffnen ein. Vor dem Schließen fragt das Fenster <c>DarfVerlassen()</c>.
    /// </summary>
    public static async Task ImFenster(Window owner, string titel, Action<ArtikelSeite, Window> vorbereiten)
    {
        var seite = new ArtikelSeite { Margin = new Thickness(24, 20) };
        var fenster = new Window
        {
            Title = titel,
            Content = seite,
            Width = 1280,
            Height = 820,
            ShowInTaskbar = false,
            WindowStartupLocation = WindowStartupLocation.CenterOwner
        };
        fenster.Background = (IBrush)Application.Current!.FindResource("Flaeche")!;
        var darf = false;
        fenster.Closing += async (_, e) =>
        {
            // Close() below raises Closing again. The flag lets that second pass through, so the
            // user is not asked twice and the handler does not cancel itself in a loop.
            if (darf) return;
            // Cancel has to be set before the first await. Once the handler awaits, the event has
            // already returned and the window would close without waiting for the answer.
            e.Cancel = true;                // Prüfung ist async
            if (!await seite.DarfVerlassen()) return;
            darf = true;
            fenster.Close();
        };
        // Page and window are set up before the dialog opens.
        vorbereiten(seite, fenster);
        await fenster.ShowDialog(owner);
    }

    /// <summary>Die Liste auf die neu auszuzeichnenden Artikel stellen und den ersten davon zeigen.</summary>
    public void NeuAuszuzeichnendeZeigen()
    {
        _auswahlWirdGesetzt = true;
        NurNeuAuszeichnen.IsChecked = true;                  // vor Laden, denn Laden richtet sich nach dem Haken
        _auswahlWirdGesetzt = false;

        Laden(null);
        // Laden always assigns a List<ArtikelListenZeile>. An empty list leaves the form as it is.
        if (Liste.ItemsSource is not List<ArtikelListenZeile> zeilen || zeilen.Count == 0) return;
        Auswaehlen(zeilen[0].Artikel.Id);
    }

    /// <summary>
    /// Lieferanten- und Warengruppen-Auswahl neu holen. Freier Text und gewählte Filter bleiben stehen.
    /// </summary>
    private void AuswahllistenLaden()
    {
        _auswahlWirdGesetzt = true;
        var lieferanten = _dienst.Lieferanten();
        // The typed supplier text is saved before the item list is replaced and written back
        // afterwards, so free input is not lost.
        var freierText = LieferantAuswahl.Text;
        LieferantAuswahl.ItemsSource = lieferanten.Select(l => l.Anzeigename).ToList();
        LieferantAuswahl.Text = freierText;

        var vorherL = (LieferantFilter.SelectedItem as ArtikelWahl<int?>)?.Wert;
        var listeL = new List<ArtikelWahl<int?>> { new(null, "Alle Lieferanten") };
        listeL.AddRange(lieferanten.Select(l => new ArtikelWahl<int?>(l.Id, l.Anzeigename)));
        LieferantFilter.ItemsSource = listeL;
        // The previous filter value is matched by Id. If that supplier is gone, the filter falls
        // back to "Alle Lieferanten".
        LieferantFilter.SelectedItem = listeL.FirstOrDefault(l => l.Wert == vorherL) ?? listeL[0];
        WarengruppenLaden();

        _auswahlWirdGesetzt = false;
    }

    /// <summary>Die Warengruppen aus der Datenbank neu holen, für die Auswahl im Formular und für den
    /// Filter. Der Filter bekommt zusätzlich einen Eintrag „ohne Warengruppe“.</summary>
    private void WarengruppenLaden()
    {
        var liste = App.Db.Warengruppen.AsNoTracking().OrderBy(w => w.Name).ToList();

        var freierText = WarengruppeAuswahl.Text;
        WarengruppeAuswahl.ItemsSource = liste.Select(w => w.Name).ToList();
        WarengruppeAuswahl.Text = freierText;

        var vorher = (WarengruppeFilter.SelectedItem as ArtikelWahl<int?>)?.Wert;
        var filter = new List<ArtikelWahl<int?>> { new(null, "Alle Warengruppen") };
        filter.AddRange(liste.Select(w => new ArtikelWahl<int?>(w.Id, w.Name)));
        // The value 0 stands for "no product group" and is matched against a null WarengruppeId
        // below. A null value means no filter at all.
        filter.Add(new ArtikelWahl<int?>(0, "(ohne Warengruppe)"));
        // This can run inside AuswahllistenLaden while the flag is already set. Restoring the
        // previous value instead of clearing it keeps the caller's guard in force.
        var war = _auswahlWirdGesetzt;
        _auswahlWirdGesetzt = true;
        WarengruppeFilter.ItemsSource = filter;
        WarengruppeFilter.SelectedItem = filter.FirstOrDefault(w => w.Wert == vorher) ?? filter[0];
        _auswahlWirdGesetzt = war;
    }

    // -- Liste -------------------------------------------------------------------------------

    /// <summary>
    /// Die Liste neu holen. <paramref name="auswahlId"/> wählt den Artikel mit dieser Id aus, wenn
    /// er in der Liste ist.
    /// </summary>
    private void Laden(int? auswahlId = null)
    {
        MenueEtikettenDrucken.IsVisible = App.Db.HoleEinstellungen().GoldschmiedeAktiv;

        var zuGuenstig = new AuszeichnungDienst(App.Db).ZuGuenstig();
        var warnung = zuGuenstig.Select(v => v.Artikel.Id).ToHashSet();

        // The same save-and-restore pattern, because Laden can be called while a caller holds the
        // flag.
        var wg = _auswahlWirdGesetzt;
        _auswahlWirdGesetzt = true;
        // With nothing to relabel the box is hidden. Unchecking it keeps the list from staying
        // stuck on an empty relabel set.
        if (warnung.Count == 0) NurNeuAuszeichnen.IsChecked = false;
        NurNeuAuszeichnen.IsVisible = warnung.Count > 0;
        NurNeuAuszeichnen.Content = $"Neu auszuzeichnen ({warnung.Count:N0})";
        _auswahlWirdGesetzt = wg;

        // In relabel mode the search text, inactive switch, supplier filter and product group
        // filter are all ignored.
        List<Artikel> liste = NurNeuAuszeichnen.IsChecked == true
            ? zuGuenstig.Select(v => v.Artikel).ToList()
            : _dienst.SucheArtikel(Filter.Text, InaktiveAnzeigen.IsChecked == true,
                (LieferantFilter.SelectedItem as ArtikelWahl<int?>)?.Wert);

        if (NurNeuAuszeichnen.IsChecked != true)
        {
            var wgFilter = (WarengruppeFilter.SelectedItem as ArtikelWahl<int?>)?.Wert;
            if (wgFilter is { } id) liste = liste.Where(a => id == 0 ? a.WarengruppeId is null : a.WarengruppeId == id).ToList();
        }

        // The gross price uses the cached _einstellungen, which Zeigen and Auswaehlen reload
        // before calling here.
        var zeilen = liste
            .Select(a => new ArtikelListenZeile(a, PreisRechner.EndkundenpreisBrutto(a, _einstellungen),
                warnung.Contains(a.Id)))
            .ToList();

        // Die Lagerspalte nur bei eingeschalteter Lagerführung. Karat und Karatpreis nur, wenn ein
        // Artikel in der Liste Karat hat.
        BestandSpalte.IsVisible = _einstellungen.LagerAktiv;
        KaratSpalte.IsVisible = KaratPreisSpalte.IsVisible = zeilen.Any(z => z.Artikel.Karat is not null);

        _auswahlWirdGesetzt = true;
        Liste.ItemsSource = zeilen;
        // Selection is set under the flag. If auswahlId is not in the list, nothing is selected.
        Liste.SelectedItem = auswahlId is null ? null : zeilen.FirstOrDefault(z => z.Artikel.Id == auswahlId);
        _auswahlWirdGesetzt = false;
        Anzahl.Text = zeilen.Count switch
        {
            0 => "Keine Artikel gefunden.",
            1 => "1 Artikel",
            500 => "Die ersten 500 Artikel – bitte Suche verfeinern.",
            _ => $"{zeilen.Count:N0} Artikel"
        };
    }

    // -- Formular ----------------------------------------------------------------------------

    private void Anzeigen(Artikel a)
    {
        _anzeigeLaeuft = true;
        _artikel = a;
        _endkundeWunsch = null;

        // Only saved articles are loaded from the context. A new article (Id 0) keeps whatever
        // reference it already has.
        if (a is { WarengruppeId: not null, Warengruppe: null } && a.Id != 0)
            App.Db.Entry(a).Reference(x => x.Warengruppe).Load();

        // Legierungsangaben aus dem Feinmetall des Artikels übernehmen.
        Legierungen.AusFeinmetallUebernehmen(a);

        NummerFeld.Text = a.Artikelnummer;
        WarengruppeAuswahl.SelectedItem = null;             // erst die Auswahl lösen, dann den Text setzen
        WarengruppeAuswahl.Text = a.Warengruppe?.Name ?? "";
        BezeichnungFeld.Text = a.Bezeichnung;
        BeschreibungFeld.Text = a.Beschreibung;             // mehrzeiliges Textfeld
        EinheitAuswahl.SelectedItem = null;
        EinheitAuswahl.Text = a.Einheit;
        // A rate outside the standard list is appended so the article's own rate stays selectable.
        // Without it, First() below would throw. For example, a rate of 5 shows as "5 %".
        MwStAuswahl.ItemsSource = (MwStSaetze.Contains(a.MwStSatz) ? MwStSaetze : MwStSaetze.Append(a.MwStSatz).ToArray())
            .Select(m => new ArtikelWahl<decimal>(m, m.ToString("0.##", De) + " %")).ToList();
        MwStAuswahl.SelectedItem = ((List<ArtikelWahl<decimal>>)MwStAuswahl.ItemsSource!)
            .First(m => m.Wert == a.MwStSatz);
        EanFeld.Text = a.Ean;
        LieferantAuswahl.SelectedItem = null;
        LieferantAuswahl.Text = a.Lieferant;
        LieferantNrFeld.Text = a.LieferantenArtikelnummer;
        AktivHaken.IsChecked = a.Aktiv;

        EkFeld.Text = a.Einkaufspreis?.ToString("N2", De) ?? "";
        GkAufschlagFeld.Text = a.GkAufschlag?.ToString("0.##", De) ?? "";
        FaktorFeld.Text = a.Kalkulationsfaktor?.ToString("0.####", De) ?? "";
        PreisFeld.Text = GkFeldText(a);

        // Edelmetalle: je Metall eine eigene Legierungs-Auswahl und ein eigenes Gewichtsfeld.
        {
            // Den Bereich gibt es für Goldschmiede und für Artikel mit Edelmetall.
            MetallBereich.IsVisible = _einstellungen.GoldschmiedeAktiv || PreisRechner.HatEdelmetall(a);
            Metall(GoldLegierung, GoldFeld, Legierungen.Gold, a.LegierungGold, a.GewichtGold);
            Metall(SilberLegierung, SilberFeld, Legierungen.Silber, a.LegierungSilber, a.GewichtSilber);
            Metall(PlatinLegierung, PlatinFeld, Legierungen.Platin, a.LegierungPlatin, a.GewichtPlatin);
            Metall(PalladiumLegierung, PalladiumFeld, Legierungen.Palladium, a.LegierungPalladium, a.GewichtPalladium);
            // For goldsmiths the section is visible even without metal, but it is only expanded
            // when the article has precious metal.
            MetallBereich.IsExpanded = PreisRechner.HatEdelmetall(a);
        }

        // Steinangaben sind für Goldschmiede gedacht. Schon hinterlegte Werte sind auch sonst zu sehen.
        // Aufgeklappt ist der Bereich nur, wenn Werte da sind.
        SteinBereich.IsVisible = _einstellungen.GoldschmiedeAktiv || a.Karat is not null || a.PreisJeKarat is not null;
        KaratFeld.Text = a.Karat?.ToString("0.00##", De) ?? "";
        KaratPreisFeld.Text = a.PreisJeKarat?.ToString("N2", De) ?? "";
        SteinBereich.IsExpanded = a.Karat is not null || a.PreisJeKarat is not null;

        LagerZeigen(a);
        EtikettZeigen();
        FotoZeigen();
        VerkaufZeigen();
        EinfrierenHaken.IsChecked = a.PreisEingefroren;

        KatalogHinweisZeigen(a);

        MaskeTitel.Text = a.Id == 0 ? "Neuer Artikel" : a.Bezeichnung;
        KopierenKnopf.IsEnabled = a.Id != 0;
        FehlerZeigen([]);
        // The flag is cleared before EinfrierenZeigen and Vorschau, so they run as after a normal
        // edit.
        _anzeigeLaeuft = false;
        EinfrierenZeigen();
        Vorschau();
        // The baseline is taken last, after every field is filled, so the freshly shown article
        // counts as unchanged.
        _stand = Signatur();
    }

    /// <summary>Bei Artikeln aus einer Katalog-Preisliste das Band zeigen, das sagt, woher sie stammen.</summary>
    private void KatalogHinweisZeigen(Artikel a)
    {
        var lauf = a.ImportLaufId is { } laufId
            ? App.Db.ImportLaeufe.AsNoTracking().FirstOrDefault(l => l.Id == laufId)
            : null;
        // Only import runs whose source starts with "Katalog" (ordinal comparison) count as
        // catalogue imports.
        var ausKatalog = lauf is not null && lauf.Quelle.StartsWith("Katalog", StringComparison.Ordinal);
        KatalogBand.IsVisible = ausKatalog;
        if (ausKatalog)
        {
            // The supplier part is left out when the supplier is empty. The run cannot be null
            // here because ausKatalog checked it.
            KatalogText.Text = $"Übernommen aus der Preisliste{(a.Lieferant != "" ? " von " + a.Lieferant : "")} "
                + $"am {lauf!.Zeitpunkt:dd.MM.yyyy}. {TagespreisHinweis}";
        }
    }

    /// <summary>Legierungs-Auswahl und Gewichtsfeld eines Metalls füllen. Ist die Promillezahl nicht in
    /// der Liste, wird der letzte Eintrag gewählt.</summary>
    private static void Metall(ComboBox auswahl, TextBox feld, IReadOnlyList<Legierung> liste, int promille, decimal gewicht)
    {
        // If the per mille value is not in the list, the last entry is chosen. An empty list would
        // throw here.
        auswahl.SelectedItem = liste.FirstOrDefault(l => l.Promille == promille) ?? liste[^1];
        // A weight of 0 shows as empty. Otherwise up to three decimals are shown, e.g. 3.25
        // becomes "3,25".
        feld.Text = gewicht == 0 ? "" : gewicht.ToString("0.###", De);
    }

    /// <summary>Der Text fürs Preisfeld. Er zeigt den manuell gesetzten Geschäftskundenpreis, bei
    /// Edelmetall ohne Metallanteil. Sonst bleibt er leer.</summary>
    private static string GkFeldText(Artikel a) =>
        a.GkPreisManuell && !(a.Id == 0 && a.PreisGeschaeftskunde == 0)
            ? (PreisRechner.HatEdelmetall(a) ? a.GkOhneMetall : a.PreisGeschaeftskunde).ToString("N2", De)
            : "";

    // -- Einlesen/Schreiben ------------------------------------------------------------------

    private static decimal? Zahl(TextBox feld) => PositionZeile.Zahl(feld.Text);

    private static string T(TextBox feld) => (feld.Text ?? "").Trim();

    /// <summary>
    /// The unit separator keeps neighbouring fields apart, so "ab"+"c" and "a"+"bc" give different
    /// signatures. The description is not trimmed, so whitespace edits there also count as a
    /// change. Null values join as empty text.
    /// </summary>
    private string Signatur() => string.Join("\u001F",
        T(NummerFeld), (WarengruppeAuswahl.Text ?? "").Trim(), T(BezeichnungFeld), BeschreibungFeld.Text ?? "", (EinheitAuswahl.Text ?? "").Trim(),
        (MwStAuswahl.SelectedItem as ArtikelWahl<decimal>)?.Wert, T(EanFeld),
        (LieferantAuswahl.Text ?? "").Trim(), T(LieferantNrFeld), AktivHaken.IsChecked,
        T(EkFeld), T(GkAufschlagFeld), T(PreisFeld), T(FaktorFeld),
        EinfrierenHaken.IsChecked,
        (GoldLegierung.SelectedItem as Legierung)?.Promille, T(GoldFeld),
        (SilberLegierung.SelectedItem as Legierung)?.Promille, T(SilberFeld),
        (PlatinLegierung.SelectedItem as Legierung)?.Promille, T(PlatinFeld),
        (PalladiumLegierung.SelectedItem as Legierung)?.Promille, T(PalladiumFeld),
        T(KaratFeld), T(KaratPreisFeld), T(BestandFeld), T(EinstandFeld));
}
