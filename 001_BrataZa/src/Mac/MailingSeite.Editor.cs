/*
 * This is the editor half of the mailing page. It copies the input fields into the open mailing
 * and keeps a text fingerprint of the editor so it can tell when there are unsaved changes. For
 * mailings with images, it draws one card per block and redraws the cards after every change.
 * Typing and block actions both call Veraendert, which only restarts a timer for the open preview.
 * Every card button captures its block's list index, so each change to the order or the count must
 * be followed by BausteineAufbauen, or the captured indices point at the wrong block.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Threading;
using BrataZa.Core;
using BrataZa.Core.Dienste;
using BrataZa.Core.Modelle;

namespace BrataZa.Mac;

public partial class MailingSeite : UserControl
{
    // ════════════════════════════════════════════════════════════════ ÜBERSICHT
    // Eine Übersicht mit drei Ansichten (Umschalter oben): Entwürfe,
    // Vorlagen, Versendet. Beim Bearbeiten löst der Editor die Übersicht ab.

    // ═══════════════════════════════════════════════════════════════════ EDITOR

    // Ein Mailing mit Bildern besteht aus BAUSTEINEN in fester Reihenfolge,
    // eine Textmail nur aus Betreff und Text. Dazu kommen Absender, Impressum
    // und Antwortadresse. Jede Änderung löst verzögert die Vorschau aus.

    private static string T(TextBox t) => (t.Text ?? "").Replace("\r", "");

    // Überschrift und Knopfbeschriftungen richten sich nach Art und Stand.
    private void EditorKopf()
    {
        var vorlage = _mailing.Art == MailingArt.Vorlage;
        // A template's heading uses its title. Otherwise the heading names the kind, and adds the
        // draft suffix only once the mailing has an Id other than 0, which happens after it is
        // first saved.
        EditorTitel.Text = vorlage ? $"Vorlage „{_mailing.Titel}“ bearbeiten"
            : (_mailing.MitBildern ? "Mailing mit Bildern" : "Textmail") + (_mailing.Id != 0 ? " (Entwurf)" : "");
        SpeichernKnopf.Content = vorlage ? "Vorlage speichern" : "Entwurf speichern";
        ToolTip.SetTip(SpeichernKnopf, vorlage
            ? "Speichert die Änderungen an der Vorlage."
            : "Legt das Mailing unter „Entwürfe“ ab, damit Sie später weiterschreiben können.");
        // Als-Vorlage-Knopf nur bei Entwürfen
        AlsVorlageKnopf.IsVisible = !vorlage;
    }

    /// <summary>
    /// Writes the fields back into _mailing itself and returns that same object. A text mail keeps
    /// Text and clears Bausteine, and an image mailing does the reverse, so only one of them is
    /// ever filled. Without an attachment, the name becomes "" and the data becomes null.
    /// </summary>
    private Mailing Aktuell()
    {
        _mailing.Betreff = T(BetreffFeld).Trim();
        _mailing.Text = _mailing.MitBildern ? "" : T(TextFeld);
        _mailing.Bausteine = _mailing.MitBildern ? MailGestaltung.Speichern(_bausteine) : "";
        _mailing.AbsenderName = T(AbsenderFeld).Trim();
        _mailing.Impressum = T(ImpressumFeld).Trim();
        _mailing.AntwortAn = T(AntwortFeld).Trim();
        _mailing.AnhangName = _anhang?.Dateiname ?? "";
        _mailing.AnhangDaten = _anhang?.Daten;
        return _mailing;
    }

    /// <summary>
    /// The \x1 separator keeps field boundaries apart, so subject "ab" with text "c" gives a
    /// different fingerprint from "a" with "bc". Image mailings use the serialised blocks in place
    /// of the text.
    /// </summary>
    private string Stand() => T(BetreffFeld).Trim() + "\x1" + (_mailing.MitBildern ? MailGestaltung.Speichern(_bausteine) : T(TextFeld).Trim())
                              + "\x1" + _anhang?.Dateiname + "\x1" + T(AbsenderFeld).Trim() + "\x1" + T(ImpressumFeld).Trim() + "\x1" + T(AntwortFeld).Trim();
    /// <summary>
    /// Only counts as changed while the editor is visible, so a hidden editor never leads to the
    /// save question.
    /// </summary>
    private bool Geaendert => Editor.IsVisible && Stand() != _gespeichert;

    /// <summary>
    /// An empty sender field falls back to the trimmed company name. The imprint and reply address
    /// are used as entered, after trimming.
    /// </summary>
    private MailAbsender Absender => new(T(AbsenderFeld).Trim() != "" ? T(AbsenderFeld).Trim() : _firma.Name.Trim(), T(ImpressumFeld).Trim(), T(AntwortFeld).Trim());

    private void Inhalt_Changed(object? sender, TextChangedEventArgs e) => Veraendert();

    private void Absender_Changed(object? sender, TextChangedEventArgs e)
    {
        // While _fuellt is set, changes to the sender fields neither redraw the sender header nor
        // reach the preview.
        if (_fuellt) return;
        AbsenderZeigen();
        Veraendert();
    }

    // Bei jeder Änderung wird die offene Vorschau neu gezeichnet – verzögert über den
    // Takt, damit nicht jeder Tastendruck ein Neuzeichnen auslöst.
    private void Veraendert()
    {
        // Does nothing while the preview is closed. Stop followed by Start restarts the countdown,
        // so a burst of keystrokes leads to a single redraw after the last one.
        if (_fuellt || !MailingVorschau.Offen) return;
        _vorschauTakt.Stop();
        _vorschauTakt.Start();
    }

    // Der Absenderkopf zeigt, wer schreibt und wohin Antworten gehen.
    private void AbsenderZeigen()
    {
        var absender = Absender;
        // The reply part appears only when a reply address is set. The unsubscribe note shows a
        // placeholder text instead of a real link.
        AbsenderKopf.Text = "Absender: " + absender.Name
            + (absender.AntwortAn != "" ? "  (Antworten an " + absender.AntwortAn + ")" : "") + "  – ändern";
        AbmeldeText.Text = RundmailDienst.Abmeldehinweis(absender.AlsFirma, NurMac,
            "[persönlicher Abmelde-Link]");
    }

    private void AbsenderStandard_Click(object? sender, RoutedEventArgs e)
    {
        // Takes the standard name and imprint from the company data, clears the reply address and
        // redraws the header.
        var standard = MailAbsender.Standard(_firma);
        AbsenderFeld.Text = standard.Name;
        ImpressumFeld.Text = standard.Impressum;
        AntwortFeld.Text = "";
        AbsenderZeigen();
    }

    // ════════════════════════════════════════════════════════════════ SPEICHERN

    private async void Speichern_Click(object? sender, RoutedEventArgs e) => await Speichern();

    private async void AlsVorlage_Click(object? sender, RoutedEventArgs e)
    {
        // Suggests the trimmed subject as the template name, or "Meine Vorlage" if the subject is
        // empty. A cancelled or blank answer saves nothing.
        var name = await KalkEingabeDialog.Fragen(Fenster!, "Als Vorlage speichern",
            "Name der Vorlage (so steht sie unter „Vorlagen“):",
            T(BetreffFeld).Trim() is var b && b != "" ? b : "Meine Vorlage");
        if (string.IsNullOrWhiteSpace(name)) return;
        // The template is built from the current editor state through Aktuell. The mailing being
        // edited stays open as it was and is not saved by this step.
        var vorlage = MailingDienst.Kopie(Aktuell(), MailingArt.Vorlage);
        vorlage.Name = name.Trim();
        _mailings.Speichern(vorlage);
        StandText.Text = $"Als Vorlage „{vorlage.Name}“ gespeichert. Sie finden sie in der Übersicht unter „Vorlagen“.";
    }

    // „Mailings“ holt die Übersicht zurück, mit dem bearbeiteten Mailing ausgewählt.
    private async void ZurUebersicht_Click(object? sender, RoutedEventArgs e)
    {
        if (_abbruch != null || !await EditorVerlassen()) return;  // läuft noch ein Versand, bleibt der Editor offen – sonst nachfragen
        ZurUebersicht();
    }

    private void ZurUebersicht()
    {
        MailingVorschau.Schliessen();
        Editor.IsVisible = false;
        Uebersicht.IsVisible = true;
        // Decides which entry to select afterwards: the sent mailing's id if one was sent,
        // otherwise the mailing's own id, or null for a mailing that was never saved (Id 0).
        var merkerNeu = _versandId ?? (_mailing.Id != 0 ? _mailing.Id : (int?)null);
        // Der Umschalter springt auf die Ansicht des gerade bearbeiteten Mailings,
        // ohne dabei selbst neu zu laden.
        var stelle = _versandId != null ? ZeigeVersendet
            : _mailing.Id == 0 ? null
            : _mailing.Art == MailingArt.Vorlage ? ZeigeVorlagen : ZeigeEntwuerfe;
        // _bereit is switched back on straight after setting the toggle, so later clicks by the
        // user reload as usual. ListeLaden then loads the list once with the selection.
        if (stelle != null && stelle.IsChecked != true) { _bereit = false; stelle.IsChecked = true; _bereit = true; }
        ListeLaden(merkerNeu);
    }

    // true, wenn der Editor verlassen werden darf (ungespeicherte Änderungen: fragen).
    private async Task<bool> EditorVerlassen()
    {
        // Answer null means cancel and keep the editor open. Answer true saves first, and a failed
        // save also keeps the editor open. Answer false discards the changes.
        if (!Geaendert) return true;
        var antwort = await Meldung.SpeichernFrage();
        if (antwort == null) return false;
        if (antwort == true && !await Speichern()) return false;
        return true;
    }

    // ══════════════════════════════════════════════════════════════ BAUSTEINE
    // Ein Baustein ist ein Kasten mit seiner Bezeichnung, rechts Pfeil
    // hoch/runter und Löschkreuz, darunter seine Einstellungen.

    private void BausteinHinzu(BausteinArt art)
    {
        // New blocks always go to the end of the list.
        _bausteine.Add(MailBaustein.Neu(art));
        BausteineAufbauen();
        Veraendert();
        // BausteineAufbauen has already posted its scroll restore at the same priority. This post
        // comes later, so scrolling to the end is the step that takes effect.
        Dispatcher.UIThread.Post(() => BausteinScroller.ScrollToEnd(), DispatcherPriority.Loaded);
    }

    // Neu aufbauen, ohne dabei hochzuspringen: die Scrollstelle bleibt erhalten.
    private void BausteineAufbauen()
    {
        // The offset is saved before the children are cleared, because clearing shrinks the
        // content. It is restored only once layout has run again at Loaded priority.
        var stelle = BausteinScroller.Offset;
        BausteinListe.Children.Clear();
        for (int index = 0; index < _bausteine.Count; index++)
            BausteinListe.Children.Add(BausteinKarte(_bausteine[index], index));
        // An empty list shows a hint instead of an empty area.
        if (_bausteine.Count == 0)
            BausteinListe.Children.Add(Leise("Noch leer. Unten mit „Hinzufügen“ Bausteine einsetzen.", new Thickness(0, 12, 0, 0)));
        Dispatcher.UIThread.Post(() => BausteinScroller.Offset = stelle, DispatcherPriority.Loaded);
    }

    /// <summary>
    /// Looks up a brush by resource name in the application resources, for example "Linie" or
    /// "Karte".
    /// </summary>
    private static IBrush Pinsel(string name) => (IBrush)Avalonia.Application.Current!.FindResource(name)!;

    private Border BausteinKarte(MailBaustein b, int index)
    {
        var kopf = new DockPanel { Margin = new Thickness(0, 0, 0, 6) };
        var werkzeuge = new StackPanel { Orientation = Avalonia.Layout.Orientation.Horizontal };
        DockPanel.SetDock(werkzeuge, Avalonia.Controls.Dock.Right);
        // With three blocks, index 0 gets a disabled up arrow, and index 2 gets a disabled down
        // arrow because 2 < 2 is false.
        werkzeuge.Children.Add(KleinKnopf("↑", "Nach oben schieben", index > 0, () => Verschieben(index, -1)));
        werkzeuge.Children.Add(KleinKnopf("↓", "Nach unten schieben", index < _bausteine.Count - 1, () => Verschieben(index, 1)));
        // Removes by the index captured when the card was built, then rebuilds so every card gets
        // fresh indices.
        werkzeuge.Children.Add(KleinKnopf("✕", "Diesen Baustein entfernen", true, () => { _bausteine.RemoveAt(index); BausteineAufbauen(); Veraendert(); }));
        kopf.Children.Add(werkzeuge);
        kopf.Children.Add(new TextBlock { Text = MailBaustein.Bezeichnung(b.Art), FontWeight = FontWeight.SemiBold, VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center });

        var inhalt = new StackPanel();
        inhalt.Children.Add(kopf);

        switch (b.Art)
        {
            case BausteinArt.Logo:
                // Logo, image and image-with-text blocks make sure there is at least one MailBild,
                // so Bilder[0] always exists below.
                if (b.Bilder.Count <= 0) b.Bilder = [new MailBild()];
                // The hint depends on the state: an own logo if the block has image data,
                // otherwise the company logo if there is one, otherwise a hint that no logo exists
                // yet.
                inhalt.Children.Add(Leise(
                    (b.Bilder[0].Daten is { Length: > 0 }
                        ? "Eigenes Logo für dieses Mailing. „entfernen“ nimmt wieder das Firmenlogo."
                        : _firma.Logo is { Length: > 0 } ? "Ohne eigenes Bild steht hier Ihr Firmenlogo aus den Firmendaten. Für einen anderen Geschäftsnamen einfach ein anderes Logo wählen."
                            : "Noch kein Logo: hier eins wählen oder unter Einstellungen → Firmendaten hinterlegen.")));
                inhalt.Children.Add(BildFeld(b, b.Bilder[0], 200, 80));
                break;
            case BausteinArt.Bild:
                if (b.Bilder.Count <= 0) b.Bilder = [new MailBild()];
                inhalt.Children.Add(BildFeld(b, b.Bilder[0], 320, 160));
                break;
            case BausteinArt.Text:
                inhalt.Children.Add(Textfeld(b.Text, v => b.Text = v, mehrzeilig: true));
                break;
            case BausteinArt.Ueberschrift:
                inhalt.Children.Add(Textfeld(b.Text, v => b.Text = v, mehrzeilig: false));
                break;
            case BausteinArt.Knopf:
                inhalt.Children.Add(Feld("Beschriftung", Textfeld(b.Text, v => b.Text = v, mehrzeilig: false)));
                inhalt.Children.Add(Feld("Link, z. B. www.ihre-seite.de oder info@ihre-firma.de", Textfeld(b.Link, v => b.Link = v, mehrzeilig: false)));
                break;
            case BausteinArt.Aufzaehlung:
                inhalt.Children.Add(Feld("Eine Zeile je Punkt", Textfeld(b.Text, v => b.Text = v, mehrzeilig: true)));
                break;
            case BausteinArt.ZweiSpalten:
                var reihe = new WrapPanel();
                // Two-column blocks get no minimum image count here, so with zero images no image
                // fields are shown until the link is used.
                foreach (var bild in b.Bilder) reihe.Children.Add(BildFeld(b, bild, 150, 150));
                inhalt.Children.Add(reihe);
                // The link offers the other layout. With 4 images it keeps the first 2 and drops
                // the last two; with any other count it adds empty images until there are 4.
                inhalt.Children.Add(KleinLink(b.Bilder.Count == 4 ? "nur 2 Bilder" : "4 Bilder", "Zwei Bilder in einer Reihe oder vier Bilder in zwei Reihen", () =>
                {
                    if (b.Bilder.Count == 4) b.Bilder = b.Bilder.Take(2).ToList();
                    else while (b.Bilder.Count < 4) b.Bilder.Add(new MailBild());
                    BausteineAufbauen();
                    Veraendert();
                }));
                break;
            case BausteinArt.BildMitText:
                if (b.Bilder.Count <= 0) b.Bilder = [new MailBild()];
                inhalt.Children.Add(BildFeld(b, b.Bilder[0], 150, 100, "Bild (freiwillig)"));
                inhalt.Children.Add(Feld("Text", Textfeld(b.Text, v => b.Text = v, mehrzeilig: true)));
                inhalt.Children.Add(Feld("Knopf-Beschriftung (leer = kein Knopf)", Textfeld(b.KnopfText, v => b.KnopfText = v, mehrzeilig: false)));
                inhalt.Children.Add(Feld("Link des Knopfs", Textfeld(b.Link, v => b.Link = v, mehrzeilig: false)));
                break;
        }

        return new Border
        {
            Child = inhalt,
            Padding = new Thickness(12, 10, 12, 12),
            Margin = new Thickness(0, 6, 0, 4),
            BorderBrush = Pinsel("Linie"),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(6),
            Background = Pinsel("Karte")
        };
    }

    private void Verschieben(int index, int richtung)
    {
        int ziel = index + richtung;
        // A move past either end is ignored. For example, index 0 with direction -1 gives ziel -1
        // and returns.
        if (ziel < 0 || ziel >= _bausteine.Count) return;
        (_bausteine[ziel], _bausteine[index]) = (_bausteine[index], _bausteine[ziel]);
        BausteineAufbauen();
        Veraendert();
    }

    // ───────────────────────────────────────────────────────── Bausteine-Helfer

    private static TextBlock Leise(string text, Thickness? rand = null) =>
        new() { Text = text, Classes = { "Leise" }, TextWrapping = TextWrapping.Wrap, Margin = rand ?? new Thickness(0, 0, 0, 4), FontSize = 12 };

    /// <summary>
    /// Places the label above the control in a vertical stack.
    /// </summary>
    private static StackPanel Feld(string name, Control feld)
    {
        var s = new StackPanel();
        s.Children.Add(new TextBlock { Text = name, Classes = { "Feld" } });
        s.Children.Add(feld);
        return s;
    }

    /// <summary>
    /// Multi-line fields accept Return, wrap text and start at a height of 90.
    /// </summary>
    private TextBox Textfeld(string wert, Action<string> setzen, bool mehrzeilig = false)
    {
        var t = new TextBox { Text = wert };
        if (mehrzeilig) { t.AcceptsReturn = true; t.TextWrapping = TextWrapping.Wrap; t.MinHeight = 90; t.VerticalContentAlignment = Avalonia.Layout.VerticalAlignment.Top; }
        // wert is updated inside the handler, so the setter and Veraendert run only when the text,
        // without \r, really differs from the last value seen. A change event carrying the same
        // text does nothing.
        t.TextChanged += (_, _) => { var v = (t.Text ?? "").Replace("\r", ""); if (v != wert) { wert = v; setzen(v); Veraendert(); } };
        return t;
    }

    private static Button KleinKnopf(string text, string tipp, bool aktiv, Action klick)
    {
        // A button built with aktiv false is shown disabled, which is how the first and last cards
        // block moving further.
        var b = new Button { Content = text, IsEnabled = aktiv, Padding = new Thickness(8, 1), Margin = new Thickness(4, 0, 0, 0), MinWidth = 0 };
        ToolTip.SetTip(b, tipp);
        b.Click += (_, _) => klick();
        return b;
    }

    private static Button KleinLink(string text, string tipp, Action klick)
    {
        // Uses the "Link" style class and left alignment so it reads as a text link under the
        // block's fields.
        var b = new Button { Content = text, Classes = { "Link" }, Margin = new Thickness(0, 4, 12, 0), HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Left };
        ToolTip.SetTip(b, tipp);
        b.Click += (_, _) => klick();
        return b;
    }
}
