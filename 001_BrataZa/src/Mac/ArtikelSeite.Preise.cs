/*
 * Runs the price part of the article page. It freezes a shown retail price, re-prices frozen items
 * at today's rates with optional label printing, and shows a live price preview built from the
 * typed fields without saving anything. Vorschau builds a throwaway Artikel from the inputs, runs
 * it through PreisRechner and fills the preview texts. It keeps that scenario in _vorschauProbe,
 * and EndkundeUebernehmen reuses it to work back from a wished gross price to a factor. Each
 * re-pricing path first saves pending edits and then reloads and redisplays the page. While
 * _anzeigeLaeuft is set, change handlers do nothing, and _vorschauGeplant merges preview requests
 * into one dispatcher post.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using BrataZa.Core;
using BrataZa.Core.Dienste;
using BrataZa.Core.Druck;
using BrataZa.Core.Modelle;

namespace BrataZa.Mac;

public partial class ArtikelSeite : UserControl
{
    /// <summary>
    /// When the box is checked, the price fields and the metal and stone sections are disabled, and
    /// the frozen price is compared with today's price. The comparison line appears only when that
    /// difference is non-zero.
    /// </summary>
    private void EinfrierenZeigen()
    {
        var friert = EinfrierenHaken.IsChecked == true;
        PreisFelder.IsEnabled = !friert;
        if (MetallBereich.Content is Control m) m.IsEnabled = !friert;
        if (SteinBereich.Content is Control s) s.IsEnabled = !friert;
        EinfrierenText.Text = friert
            ? (_artikel.PreisEingefroren && _artikel.EingefrorenerEndkundenpreis is { } e
                ? $"Eingefroren am {_artikel.EingefrorenAm:dd.MM.yyyy} zu {e.ToString("N2", De)} € brutto. Zum Ändern des Preises den Haken entfernen."
                : "Wird beim Speichern zum angezeigten Endkundenpreis eingefroren.")
            : "Für ausgezeichnete Stücke: Der Preis bleibt dann, auch wenn sich Kurse oder Einkaufspreise ändern.";
        // The comparison runs only while the box is checked. When unchecked it stays null, both
        // comparison rows are hidden and the method returns at the null check below.
        var vergleich = friert ? new AuszeichnungDienst(App.Db).Vergleichen(_artikel) : null;
        AuszeichnenText.IsVisible = AuszeichnenZeile.IsVisible =
            vergleich is not null && vergleich.Differenz != 0;
        if (vergleich is null) return;
        // The two-part format always writes a sign, so a rise of 2.5 reads "+2,50" style in De and
        // a drop of 0.02 reads "-0,02". Zero would take the positive part, but zero never gets
        // this far on screen.
        var differenz = vergleich.Differenz.ToString("+#,##0.00;-#,##0.00", De);
        var kannDrucken = App.Db.HoleEinstellungen().EtikettenNutzbar;
        AuszeichnenDruckKnopf.IsVisible = kannDrucken;
        // A price that is now too cheap gets a warning whose wording names the button that
        // actually exists, since the print button is only visible when labels are usable. Any
        // other difference is only stated.
        AuszeichnenText.Text = vergleich.ZuGuenstig
            ? kannDrucken
                ? $"⚠ Heute kostet das Stück {vergleich.Aktuell.ToString("N2", De)} € ({differenz} €). Klicken Sie „Neuen Preis übernehmen und Etikett drucken“ und tauschen Sie das Etikett am Stück aus."
                : $"⚠ Heute kostet das Stück {vergleich.Aktuell.ToString("N2", De)} € ({differenz} €). Klicken Sie „Neu auszeichnen“ und ändern Sie danach das Preisschild am Stück."
            : $"Nach heutigem Preis {vergleich.Aktuell.ToString("N2", De)} € ({differenz} €)."; if (vergleich.ZuGuenstig) KlappePreise.IsExpanded = true; // daneben steht die Summe, im Zu (Klicken) würde man sie verpassen.
        // Red marks the too-cheap case. Otherwise the theme's "Text" brush is used, and the
        // null-forgiving operator assumes that resource exists.
        AuszeichnenText.Foreground = vergleich.ZuGuenstig
            ? new SolidColorBrush(Color.Parse("#B3261E"))
            : (IBrush)this.FindResource("Text")!;
    }

    /// <summary>
    /// Skipped while the page is being filled, so setting the checkbox from code does not trigger a
    /// recount or preview.
    /// </summary>
    private void EinfrierenHaken_Changed(object? sender, RoutedEventArgs e)
    {
        if (_anzeigeLaeuft) return;
        EinfrierenZeigen();
        Vorschau();
    }

    private void NeuAuszeichnen_Click(object? sender, RoutedEventArgs e) => NeuAuszeichnen(drucken: false);

    private void NeuAuszeichnenDrucken_Click(object? sender, RoutedEventArgs e) => NeuAuszeichnen(drucken: true);

    // Wie die Windows-Fassung im selben Schritt: die Änderungen mit sichern, damit nichts stehen
    // bleibt, was 0,51 € sagt, während das Etikett 0,49 € zeigt.
    private async void NeuAuszeichnen(bool drucken)
    {
        // Pending edits are saved before re-pricing. If saving fails, nothing is re-priced.
        if (HatAenderungen() && !Speichern()) return;
        var neu = new AuszeichnungDienst(App.Db).NeuAuszeichnen(new[] { _artikel });
        // The service returns how many items it re-priced. With 0 the page is left as it is.
        if (neu == 0) return;
        // The article reference is kept across Laden and Anzeigen, and the status text then reads
        // the new frozen price from it.
        var a = _artikel;
        Laden(a.Id);
        Anzeigen(a);
        Anzahl.Text = "Neu ausgezeichnet zu " + a.EingefrorenerEndkundenpreis?.ToString("N2", De) + " €. " + Anzahl.Text;
        // Printing happens only when it was requested and label printing is usable in the current
        // settings.
        if (!drucken || !App.Db.HoleEinstellungen().EtikettenNutzbar) return;
        var meldung = EtikettDrucken(a, App.Db.HoleEinstellungen());
        // A null result means the label was sent. Any other result is a message shown in a dialog.
        if (meldung is null) Anzahl.Text = "Etikett ist an den Drucker gegangen. " + Anzahl.Text;
        else await Meldung.Info(meldung, "BrataZa");
    }

    /// <summary>
    /// Prints exactly one copy: layout and texts come from the settings, and the barcode comes from
    /// the configured barcode type. It returns null on success, otherwise a message for the user.
    /// </summary>
    private static string? EtikettDrucken(Artikel a, Einstellungen e)
    {
        var l = Etiketten.LayoutFuer(a, e);
        var texte = Etiketten.Texte(a, l, EtikettDruckMac.Kontext(a, e));
        return EtikettDruckMac.Drucken(e, l, texte, Strichcode.Fuer(a, e.EtikettBarcode).Code, 1);
    }

    private async void MarkierteNeuAuszeichnen_Click(object? sender, RoutedEventArgs e)
    {
        // Only marked items that are frozen take part. Unfrozen marked items are silently ignored.
        var eingefroren = Markierte().Where(a => a.PreisEingefroren).ToList();
        if (eingefroren.Count == 0)
        {
            await Meldung.Info("Bitte zuerst einen oder mehrere eingefrorene Artikel (🔒 oder ⚠) in der Liste markieren.", "BrataZa");
            return;
        }
        if (HatAenderungen() && !Speichern()) return;
        int neu = new AuszeichnungDienst(App.Db).NeuAuszeichnen(eingefroren);
        // Reloads the list and keeps the current article selected, unless it is new (Id 0), in
        // which case nothing is selected. Only a stored article is shown again.
        Laden(_artikel.Id == 0 ? null : _artikel.Id);
        if (_artikel.Id != 0) Anzeigen(_artikel);
        // Count in N0 format with singular or plural, put in front of the existing status text.
        Anzahl.Text = $"{neu:N0} {(neu == 1 ? "Stück" : "Stücke")} neu ausgezeichnet. " + Anzahl.Text;
    }

    private async void MarkierteNeuAuszeichnenDrucken_Click(object? sender, RoutedEventArgs e)
    {
        // Settings are read once and used both for the check and for every label.
        var einstellungen = App.Db.HoleEinstellungen();
        if (!einstellungen.EtikettenNutzbar)
        {
            // The hint depends on why printing is off: goldsmith features on but printing off, or
            // goldsmith features off altogether.
            await Meldung.Info(einstellungen.GoldschmiedeAktiv
                ? "Bitte zuerst unter „Einstellungen“ → „Etikettendrucker“ den Etikettendruck einschalten."
                : "Der Etikettendruck gehört zu den Goldschmiede-Funktionen. Bitte zuerst unter „Einstellungen“ die Goldschmiede-Funktionen einschalten.", "BrataZa");
            return;
        }
        var eingefroren = Markierte().Where(a => a.PreisEingefroren).ToList();
        if (eingefroren.Count == 0)
        {
            await Meldung.Info("Bitte zuerst einen oder mehrere eingefrorene Artikel (🔒 oder ⚠) in der Liste markieren.", "BrataZa");
            return;
        }
        // Saves before re-pricing, as in the single-item path.
        if (HatAenderungen() && !Speichern()) return;
        var neu = new AuszeichnungDienst(App.Db).NeuAuszeichnen(eingefroren);
        var gedruckt = 0;
        string? meldung = null;
        // All items are re-priced first, then one label is printed per item in list order.
        // Printing stops at the first error. Example: with three items and a failure on the
        // second, gedruckt is 1 and the message follows the status text.
        foreach (var a in eingefroren)
        {
            meldung = EtikettDrucken(a, einstellungen);
            if (meldung is not null) break;
            gedruckt++;
        }
        Laden(_artikel.Id == 0 ? null : _artikel.Id);
        if (_artikel.Id != 0) Anzeigen(_artikel);
        Anzahl.Text = $"{neu:N0} {(neu == 1 ? "Stück" : "Stücke")} neu ausgezeichnet, {gedruckt:N0} {(gedruckt == 1 ? "Etikett" : "Etiketten")} gedruckt. " + Anzahl.Text;
        if (meldung is not null) await Meldung.Info(meldung, "BrataZa");
    }

    /// <summary>Das Feingewicht zur Legierung in die Box schreiben; gibt es zurück.</summary>
    private static decimal Fein(TextBox gewicht, ComboBox legierung, TextBlock anzeige, string name)
    {
        // An empty or unreadable weight counts as 0, and with no alloy selected the fine weight is
        // 0. The display stays empty unless the gross weight is positive and shows up to three
        // decimals.
        var brutto = Zahl(gewicht) ?? 0m;
        var fein = legierung.SelectedItem is Legierung l ? Legierungen.Feinmetall(brutto, l.Promille) : 0m;
        anzeige.Text = brutto > 0 ? fein.ToString("0.###", De) + " g " + name : "";
        return fein;
    }

    /// <summary>
    /// With an empty summary the header shows only the title, otherwise title and summary separated
    /// by a middle dot.
    /// </summary>
    private static void Kopf(Expander klappe, string titel, string kurz)
        => klappe.Header = kurz == "" ? titel : titel + "   ·   " + kurz;

    // Preisrechnung und Anzeige gehen gesammelt auf den UI-Thread. Die Vorschau nimmt die
    // gerade eingetippten Werte, speichert aber nichts.
    private void VorschauSpaeter()
    {
        // Nothing is queued while the page is being filled or a preview is already pending. The
        // flag is cleared inside the callback before Vorschau runs, so edits made later queue a
        // new pass, and Background priority lets pending input go first.
        if (_anzeigeLaeuft || _vorschauGeplant) return;
        _vorschauGeplant = true;
        Dispatcher.UIThread.Post(() =>
        {
            _vorschauGeplant = false;
            Vorschau();
        }, DispatcherPriority.Background);
    }

    private void Vorschau()
    {
        // The product group is found by its trimmed name, ignoring case, with the comparison done
        // in memory. An empty or unknown name gives null.
        string wgName = (WarengruppeAuswahl.Text ?? "").Trim();
        Warengruppe? wg = wgName == "" ? null
            : App.Db.Warengruppen.AsEnumerable().FirstOrDefault(w => string.Equals(w.Name, wgName, StringComparison.OrdinalIgnoreCase));
        decimal? ek = Zahl(EkFeld);
        decimal? faktor = Zahl(FaktorFeld);
        decimal? gkAuf = Zahl(GkAufschlagFeld);
        // A factor of 0 or less and a negative markup become null, so the defaults apply. VAT
        // falls back to the article's rate, and each Fein call also updates its fine-weight
        // display as a side effect.
        var szenario = new Artikel
        {
            Kalkulationsfaktor = faktor is > 0 ? faktor : null,
            GkAufschlag = gkAuf is >= 0 ? gkAuf : null,
            MwStSatz = (MwStAuswahl.SelectedItem as ArtikelWahl<decimal>)?.Wert ?? _artikel.MwStSatz,
            Warengruppe = wg,
            Einkaufspreis = ek,
            GkPreisManuell = T(PreisFeld) != "",
            FeinGold = Fein(GoldFeld, GoldLegierung, GoldFein, "Feingold"),
            FeinSilber = Fein(SilberFeld, SilberLegierung, SilberFein, "Feinsilber"),
            FeinPlatin = Fein(PlatinFeld, PlatinLegierung, PlatinFein, "Feinplatin"),
            FeinPalladium = Fein(PalladiumFeld, PalladiumLegierung, PalladiumFein, "Feinpalladium")
        };

        // Nur mit Metall gibt es das Wort aus Silber und Gold, sonst die Rohstoffkosten.
        bool mitMetall = PreisRechner.HatEdelmetall(szenario);
        // Metal value is only computed when the scenario has precious metal, otherwise it is 0.
        decimal metallwert = mitMetall ? PreisRechner.Metallwert(szenario, _einstellungen) : 0m;
        GkName.Text = mitMetall ? "Geschäftskundenpreis netto ohne Edelmetall (€)" : "Geschäftskundenpreis netto (€)";
        decimal gkAufschlag = PreisRechner.WirksamerGkAufschlag(szenario, _einstellungen);

        decimal? gkEingabe = Zahl(PreisFeld);
        // With a typed business price, the net price without metal is that value and the full
        // price is that value plus the metal. Without one, the price from purchase plus markup
        // already includes the metal. Example: typed 200 and metal 80 gives 280; computed 150 and
        // metal 40 shows 110 without metal but 150 in total.
        decimal? gkAusEinkauf = gkEingabe is null && ek is { } e ? PreisRechner.GeschaeftskundenpreisAusEinkauf(e, gkAufschlag) : null;
        decimal gk = gkEingabe ?? (gkAusEinkauf is { } ausEinkauf ? ausEinkauf - metallwert : 0m);
        szenario.PreisGeschaeftskunde = gkAusEinkauf ?? gk + metallwert;
        // The hint follows the same three cases: price typed by hand, price derived from purchase,
        // or neither.
        GkHinweis.Text = T(PreisFeld) != "" ? "von Hand eingegeben – leeren, um aus dem Einkaufspreis zu rechnen"
                            + (mitMetall ? $"\n+ Edelmetall {Geld(metallwert)} € = {Geld(szenario.PreisGeschaeftskunde)} € Geschäftskundenpreis" : "")
            : ek is { } eek ? $"berechnet: Einkauf {Geld(eek)} € + {gkAufschlag.ToString("0.#", De)} % = {Geld(szenario.PreisGeschaeftskunde)} € Geschäftskundenpreis"
                            + (mitMetall ? $"\nDer Einkaufspreis enthält das Edelmetall ({Geld(metallwert)} €), es wird nicht zusätzlich gerechnet." : "")
            : mitMetall ? $"leer lassen, wenn der Artikel nur aus Edelmetall besteht\n+ Edelmetall {Geld(metallwert)} € = {Geld(szenario.PreisGeschaeftskunde)} € Geschäftskundenpreis"
                        : "eigenes Produkt: Preis hier eintragen; Zukaufteil: leer lassen und Einkaufspreis eintragen";
        // Missing precious metal rates are listed only when the item contains metal. The rate date
        // is appended only if one is set.
        var fehlend = PreisRechner.FehlendeKurse(szenario, _einstellungen);
        MetallHinweis.Text = !mitMetall ? "" : fehlend.Count > 0
            ? "Für " + string.Join(", ", fehlend) + " ist noch kein Kurs eingetragen (Einstellungen → Edelmetallkurse)."
            : "Metallwert " + Geld(metallwert) + " € netto"
              + (_einstellungen.KurseStand is { } stand ? $", Kurse vom {stand:dd.MM.yyyy}." : ".");
        // The section header lists only the metals whose typed weight is above 0.
        Kopf(MetallBereich, "Edelmetall", string.Join(", ",
            new[] { (GoldFeld, GoldLegierung, "Gold"), (SilberFeld, SilberLegierung, "Silber"),
                    (PlatinFeld, PlatinLegierung, "Platin"), (PalladiumFeld, PalladiumLegierung, "Palladium") }
                .Where(m => Zahl(m.Item1) is > 0).Select(m => m.Item3)));

        // Edelstein: Gewicht × Preis Euro/ct wird der Einkaufspreis des Steins. Handeingaben bleiben.
        decimal? karat = Zahl(KaratFeld);
        // Stone value is null unless both inputs give a result. The hint then explains whether the
        // value counts as purchase price, or why it does not.
        decimal? steinwert = Edelstein.Einkaufspreis(karat, Zahl(KaratPreisFeld));
        SteinErgebnisName.Text = mitMetall ? "ergibt Steinwert" : "ergibt Einkaufspreis";
        SteinErgebnis.Text = steinwert is { } sw ? "= " + Geld(sw) + " €" : "";
        SteinHinweis.Text = steinwert is null ? ""
            : mitMetall
                ? "Das Stück enthält auch Edelmetall. Der Steinwert wird deshalb nicht als Einkaufspreis eingetragen; rechnen Sie ihn in den Einkaufs- oder Geschäftskundenpreis ein."
                : ek != steinwert ? "Der Einkaufspreis oben weicht davon ab, er wurde von Hand geändert."
                : "Ist als Einkaufspreis eingetragen. Den Geschäftskundenpreis leer lassen, dann gilt Einkauf + Aufschlag.";
        Kopf(SteinBereich, "Edelstein", Edelstein.Gewicht(karat) + (steinwert is { } x ? $", Einkauf {Geld(x)} €" : ""));
        VorschauMetall.Text = Geld(metallwert) + " €";
        VorschauMetallName.IsVisible = VorschauMetall.IsVisible = mitMetall;

        // The label shows the default markup that would apply if the field were left empty.
        GkAufschlagName.Text = "Aufschlag auf Einkauf in % (leer = Standard "
            + PreisRechner.VorgabeGkAufschlag(szenario, _einstellungen).ToString("0.#", De) + " %)";
        VorschauEk.Text = ek is { } evek ? Geld(evek) + " €" : "–";
        decimal faktorAnzeige = PreisRechner.WirksamerFaktor(szenario, _einstellungen);
        decimal standard = PreisRechner.VorgabeFaktor(szenario, _einstellungen);

        // Der eingefrorene Preis gilt in der Vorschau nur, wenn er schon im Artikel gespeichert ist.
        if (EinfrierenHaken.IsChecked == true && _artikel.PreisEingefroren)
        {
            // The frozen price enters the preview only when the box is checked and the article is
            // already stored as frozen. Just ticking the box does not freeze the preview.
            szenario.PreisEingefroren = true;
            szenario.EingefrorenerEndkundenpreis = _artikel.EingefrorenerEndkundenpreis;
        }
        // Gross and net come from the scenario, so a frozen price overrides the calculated one
        // here.
        decimal brutto = PreisRechner.EndkundenpreisBrutto(szenario, _einstellungen);
        decimal netto = PreisRechner.EndkundenpreisNetto(szenario, _einstellungen);
        VorschauBrutto.Text = Geld(brutto) + " €";
        // Solange im Feld getippt wird, bleibt die Eingabe stehen.
        if (!EndkundeFeld.IsKeyboardFocusWithin) EndkundeFeld.Text = Geld(brutto);
        // Solange der Preis eingefroren ist, gibt es keinen Zieleinstieg.
        EndkundeFeld.IsEnabled = !szenario.PreisEingefroren;
        // Hint order: frozen first, then a wished price that rounding could not hit, then a wished
        // price that was hit, then the default prompt.
        if (szenario.PreisEingefroren)
        {
            EndkundeHinweis.Text = "Der Preis ist eingefroren (ausgezeichnet). Zum Ändern den Haken oben entfernen.";
        }
        else if (_endkundeWunsch is { } wunsch && wunsch != brutto)
            EndkundeHinweis.Text = Geld(wunsch) + " € lässt sich nicht genau treffen, weil Endkundenpreise auf volle Euro aufgerundet werden (Einstellungen).";
        else if (_endkundeWunsch is not null)
            EndkundeHinweis.Text = $"Faktor {faktorAnzeige.ToString("0.####", De)} für diesen Artikel gerechnet. Wird mit „Speichern“ übernommen.";
        else
            EndkundeHinweis.Text = "eintippen oder korrigieren – der Faktor wird passend gerechnet";

        // Kept for EndkundeUebernehmen, which computes a factor from this exact scenario.
        _vorschauProbe = szenario;
        VorschauGk.Text = Geld(szenario.PreisGeschaeftskunde) + " €";
        VorschauFaktor.Text = faktorAnzeige.ToString("0.0###", De);
        // Names where the factor comes from: the article's own value, then the product group, then
        // the general default.
        VorschauFaktorName.Text = szenario.Kalkulationsfaktor is not null ? "Faktor Endkunde (eigener)"
            : wg?.Kalkulationsfaktor is not null ? "Faktor Endkunde (Warengruppe)" : "Faktor Endkunde (Standard)";
        VorschauNetto.Text = Geld(netto) + " €";
        // Margin is net over purchase minus 1, in percent; for example, net 250 and purchase 100
        // give 150 %. It is shown only when purchase is above 0, which avoids dividing by zero.
        VorschauMarge.Text = ek is > 0
            ? ((netto / ek.Value - 1m) * 100m).ToString("N0", De) + " %" : "–";
        FaktorName.Text = "Kalkulationsfaktor für Endkundenpreise (leer = Standard " + standard.ToString("0.0#", De) + ")";
        // Die Abweichung vom Vorgabewert wird nicht mit aufgezählt, sondern als eigenes Band gezeigt
        AbweichungBand.IsVisible = PreisRechner.WeichtVomStandardAb(szenario, _einstellungen);
        // The group name is added only when the default comes from the product group.
        AbweichungText.Text = "Eigener Faktor " + faktorAnzeige.ToString("0.0#", De)
            + ", Standard ist " + standard.ToString("0.0#", De)
            + (wg?.Kalkulationsfaktor != null ? $" (Warengruppe {wg.Name})." : ".");
    }

    private void EndkundeFeld_KeyDown(object? sender, KeyEventArgs e)
    {
        // Only Enter applies the price; it is marked handled so it goes no further.
        if (e.Key != Key.Enter) return;
        EndkundeUebernehmen();
        e.Handled = true;
    }

    private void EndkundeFeld_LostFocus(object? sender, RoutedEventArgs e) => EndkundeUebernehmen();

    /// <summary>
    /// With beimTippen set, a failed calculation leaves the field text alone so the user's typing
    /// is not overwritten. The timer is stopped so a queued apply does not fire again.
    /// </summary>
    private void EndkundeUebernehmen(bool beimTippen = false)
    {
        _endkundeTimer.Stop();
        decimal? wunsch = Zahl(EndkundeFeld);
        // Refreshes _vorschauProbe from the current fields before it is read.
        Vorschau();
        // Eingefrorene Artikel nicht anrühren: der Zahlenwert darf nicht in den Kalkulationsfaktor
        // kippen und beim Speichern den Festpreis ersetzen.
        if (_vorschauProbe is not { PreisEingefroren: false }
            || wunsch is not { } gewollt || gewollt <= 0) return;
        // An unchanged price with no earlier wish needs no new factor. With an earlier wish the
        // factor is computed again.
        decimal aktuell = PreisRechner.EndkundenpreisBrutto(_vorschauProbe, _einstellungen);
        if (gewollt == aktuell && _endkundeWunsch is null) return;
        // Without a factor, the item has no purchase or business price to scale. The field is
        // reset to the current price unless the user is still typing.
        if (PreisRechner.FaktorFuerEndkundenpreis(_vorschauProbe, _einstellungen, gewollt) is not { } faktor)
        {
            EndkundeHinweis.Text = "Dafür braucht der Artikel zuerst einen Einkaufs- oder Geschäftskundenpreis.";
            if (!beimTippen) EndkundeFeld.Text = aktuell.ToString("N2", De);
            return;
        }
        // The wish is stored and the factor written with up to eight decimals. The second Vorschau
        // then shows the price that results from it.
        _endkundeWunsch = gewollt;
        FaktorFeld.Text = faktor.ToString("0.########", De);
        Vorschau();
    }

    /// <summary>
    /// Clears the wish and the own factor so the default factor applies again.
    /// </summary>
    private void FaktorZuruecksetzen_Click(object? sender, RoutedEventArgs e)
    {
        _endkundeWunsch = null;
        FaktorFeld.Text = "";
        Vorschau();
    }

    private bool HatAenderungen()
    {
        // A changed photo counts as a change in every case.
        if (FotoGeaendert()) return true;
        // Ein neuer Artikel gilt als geändert, sobald eines der Grundfelder ausgefüllt ist.
        if (_artikel.Id == 0) return T(BezeichnungFeld) != "" || T(EkFeld) != ""
            || (WarengruppeAuswahl.Text ?? "").Trim() != "" || T(PreisFeld) != "";
        // Stored articles compare a signature of the fields with the snapshot _stand.
        return Signatur() != _stand;
    }

    /// <summary>Darf die Seite verlassen werden? Fragt nach Speichern, Verwerfen oder Bleiben.</summary>
    public async Task<bool> DarfVerlassen()
    {
        // Cancel (null) keeps the user on the page. Save or discard allows leaving only if that
        // step succeeds.
        if (!HatAenderungen()) return true;
        var antwort = await Meldung.SpeichernFrage();
        return antwort == true ? Speichern() : antwort == false ? Verwerfen() : false;
    }
}
