/*
 * Manages mass mailings to customers on one page with two views: an overview of drafts, templates
 * and sent mailings, and an editor for a plain-text mail or a mail built from blocks. The overview
 * opens a record through Bearbeiten, which fills the editor from a Mailing. Aktuell writes the
 * form back into that same object before saving, previewing, testing or sending. The fields hold
 * the shared state: the mailing being edited, its blocks, its attachment, the loaded recipients, a
 * snapshot for spotting unsaved changes, and the cancellation source of a running send. The
 * constructor sets _bereit only after the page is built, so recipient and list loading wait until
 * then.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using BrataZa.App;
using BrataZa.Core.Dienste;
using BrataZa.Core.Lizenz;
using BrataZa.Core.Modelle;

namespace BrataZa.App.Seiten;

public partial class MailingSeite : UserControl, IVerlassbar
{
    /// <summary>
    /// Services and company data are created once with the page; _firma is read only here, so later
    /// changes to the company record are not seen by this instance.
    /// </summary>
    private readonly RundmailDienst _dienst = new(App.Db);
    private readonly MailingDienst _mailings = new(App.Db);
    private readonly Firma _firma = App.Db.HoleFirma();
    /// <summary>
    /// Recipients of the current circle and branch selection; rebuilt by Laden and ticked or
    /// unticked by the user before sending.
    /// </summary>
    private List<RundmailEmpfaenger> _empfaenger = new();
    /// <summary>
    /// The record the editor works on; Aktuell overwrites its fields in place and returns this same
    /// instance.
    /// </summary>
    private Mailing _mailing = new();
    private MailAnhang? _anhang;
    private List<MailBaustein> _bausteine = new();
    private CancellationTokenSource? _abbruch;
    /// <summary>
    /// Stays false until the constructor has finished, so the loading methods ignore events raised
    /// while the controls are still being set up.
    /// </summary>
    private bool _bereit;
    /// <summary>
    /// Snapshot from Stand() taken after filling, saving or sending; Geaendert compares the live
    /// form against it.
    /// </summary>
    private string _gespeichert = "";
    /// <summary>
    /// Id returned by VersandMerken after a send; it is handed back on the next send of the same
    /// editor session and makes ZurUebersicht open the "Versendet" tab.
    /// </summary>
    private int? _versandId;
    private bool _fuellt;                               // beim Füllen keine Änderung melden

    public MailingSeite()
    {
        InitializeComponent();
        Spaltenbreiten.SchluesselSetzen(DatumSpalte, "Datum");
        foreach (var branche in new StammdatenDienst(App.Db).Branchen())
        {
            var box = new CheckBox { Content = branche, Margin = new Thickness(0, 2, 14, 2) };
            // Each branch box narrows the recipient set, so every click reloads the recipients.
            box.Click += (_, _) => Laden();
            BrancheAuswahl.Children.Add(box);
        }
        // Hersteller- und BrataZa-Kreis erscheinen nur auf dem Anbieterrechner.
        KreisWk.Visibility = KreisWkMac.Visibility = KreisMac.Visibility = Anbieter ? Visibility.Visible : Visibility.Collapsed;
        if (Anbieter) AnbieterDienst.PlattformNachtragen(App.Db);
        // Starts with the company as sender; AbsenderZeigen and Kreis_Click later rebuild this
        // text from the sender fields and the circle choice.
        AbmeldeText.Text = RundmailDienst.Abmeldehinweis(_firma, false, "[persönlicher Abmelde-Link]");
        // Bausteine lassen sich einzeln anlegen
        BausteinArt[] neu = { BausteinArt.Ueberschrift, BausteinArt.Absatz, BausteinArt.Bild, BausteinArt.Bilder2,
                              BausteinArt.Link, BausteinArt.BildText, BausteinArt.Aufzaehlpunkte, BausteinArt.Logokopf };
        foreach (var art in neu)
        {
            var knopf = new Button
            {
                Content = "+ " + MailBaustein.Bezeichnung(art), Margin = new Thickness(0, 0, 6, 6), Padding = new Thickness(10, 4, 10, 4),
                ToolTip = "Fügt unten einen neuen Baustein an; mit ↑ schieben Sie ihn an die richtige Stelle."
            };
            // Each button adds a block of its own type at the end of the list.
            knopf.Click += (_, _) => BausteinHinzu(art);
            BausteinNeuLeiste.Children.Add(knopf);
        }
        // Vorschau erst nach einer kurzen Pause auffrischen; das Mitschreiben soll nicht ruckeln.
        _vorschauTakt.Interval = TimeSpan.FromMilliseconds(700);
        // The timer stops itself on the first tick, so each burst of edits refreshes the preview
        // only once, and only while the preview window is open and the editor is shown.
        _vorschauTakt.Tick += (_, _) => { _vorschauTakt.Stop(); if (MailVorschau.Offen && Editor.IsVisible) MailVorschau.Zeigen(Aktuell(), Probe, NurMac); };
        _mailings.MusterAnlegen();
        // Set before Laden, which returns early while the flag is false.
        _bereit = true;
        Laden();
        // Ein vorhandener Entwurf zuerst, sonst die Vorlagen.
        (_mailings.Anzahl(MailingArt.Draft) > 0 ? ZeigeEntwuerfe : ZeigeVorlagen).IsChecked = true;
        // The preview window would otherwise stay open after the page is gone.
        Unloaded += (_, _) => MailVorschau.Schliessen();
    }

    /// <summary>
    /// When neither templates nor sent is checked, drafts are listed.
    /// </summary>
    private MailingArt ListenArt => ZeigeVorlagen.IsChecked == true ? MailingArt.Vorlage
                                  : ZeigeVersendet.IsChecked == true ? MailingArt.Versendet : MailingArt.Draft;

    private void Art_Changed(object sender, RoutedEventArgs e) => ListeLaden();

    private void ListeLaden(int? markieren = null)
    {
        // The counts and the list need the services and controls that exist only after
        // construction.
        if (!_bereit) return;
        var art = ListenArt;
        var liste = _mailings.Liste(art);
        ZeigeEntwuerfe.Content = $"Entwürfe ({_mailings.Anzahl(MailingArt.Draft)})";
        ZeigeVorlagen.Content = $"Vorlagen ({_mailings.Anzahl(MailingArt.Vorlage)})";
        ZeigeVersendet.Content = $"Versendet ({_mailings.Anzahl(MailingArt.Versendet)})";
        DatumSpalte.Header = art == MailingArt.Versendet ? "Versendet am" : "Geändert";
        EmpfaengerSpalte.Visibility = art == MailingArt.Versendet ? Visibility.Visible : Visibility.Collapsed;
        MailingListe.ItemsSource = liste;
        LeerText.Visibility = liste.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        LeerText.Text = art switch
        {
            MailingArt.Draft => "Noch keine Entwürfe.\nBeginnen Sie oben mit „+ Mailing mit Bildern“ oder „+ Textmail“, oder nehmen Sie eine Vorlage.\nMit „Entwurf speichern“ landet ein angefangenes Mailing hier.",
            MailingArt.Vorlage => "Noch keine Vorlagen.\nBeim Schreiben speichert „Als Vorlage speichern …“ ein Mailing als Muster zum Wiederverwenden.",
            _ => "Noch nichts verschickt.\nJedes verschickte Mailing erscheint hier mit Datum und Empfängern.",
        };
        // Reselects the row with the given id, otherwise the first row; a null id matches no row,
        // and an empty list leaves nothing selected.
        MailingListe.SelectedItem = liste.FirstOrDefault(z => z.Id == markieren) ?? liste.FirstOrDefault();
        // Called directly so the detail panel follows the new list even when no selection change
        // is raised.
        Details();
    }

    private void MailingListe_SelectionChanged(object sender, SelectionChangedEventArgs e) => Details();

    /// <summary>
    /// Null when nothing is selected.
    /// </summary>
    private MailingZeile? Gewaehlt => MailingListe.SelectedItem as MailingZeile;

    private void Details()
    {
        var z = Gewaehlt;
        DetailBereich.Visibility = z is null ? Visibility.Collapsed : Visibility.Visible;
        if (z is null) return;
        // The full record is loaded for attachment name, circles and recipient log; m can be null,
        // which the later checks allow for.
        var m = _mailings.Holen(z.Id);
        DetailTitel.Text = z.Titel;
        VorlageBearbeitenKnopf.Visibility = z.Art == MailingArt.Vorlage ? Visibility.Visible : Visibility.Collapsed;
        // The null-forgiving access is reached only when the name is non-empty, so m is known to
        // be non-null there.
        var anhang = string.IsNullOrEmpty(m?.AnhangName) ? "" : " Anhang: " + m!.AnhangName + ".";
        switch (z.Art)
        {
            case MailingArt.Draft:
                OeffnenKnopf.Content = "Weiterschreiben";                 OeffnenKnopf.ToolTip = "Öffnet den Entwurf zum Weiterschreiben und Senden.";
                DetailInfo.Text = $"{(z.MitBildern ? "Mailing mit Bildern" : "Textmail")}, zuletzt geändert am {z.Datum}.{anhang}";
                break;
            case MailingArt.Vorlage:
                OeffnenKnopf.Content = "Neues Mailing aus dieser Vorlage";       OeffnenKnopf.ToolTip = "Legt ein neues Mailing mit diesem Inhalt an. Die Vorlage selbst bleibt unverändert.";
                DetailInfo.Text = (z.MitBildern ? "Vorlage mit Bildern" : "Vorlage als Textmail") + ". Texte und Bilder tauschen Sie im neuen Mailing einfach aus." + anhang;
                break;
            default:                                              // Versendet
                OeffnenKnopf.Content = "Erneut verwenden";                OeffnenKnopf.ToolTip = "Legt ein neues Mailing mit demselben Inhalt an, z. B. für weitere Empfänger oder eine Erinnerung.";
                DetailInfo.Text = $"Versendet am {z.Datum} an {z.Empfaengerzahl:N0} {(z.Empfaengerzahl == 1 ? "Empfänger" : "Empfänger")}" +
                                  (!string.IsNullOrEmpty(m?.Kreise) ? " (" + m!.Kreise + ")" : "") + "." + anhang;
                break;
        }
        // The recipient log is shown only for sent mailings.
        var zeige = z.Art == MailingArt.Versendet;
        EmpfaengerTitel.Visibility = EmpfaengerProtokoll.Visibility = zeige ? Visibility.Visible : Visibility.Collapsed;
        // Die Empfängerliste steht nach dem Versand im Mailing selbst.
        EmpfaengerProtokoll.ItemsSource = zeige && m is not null
            ? m.Empfaenger.Split('\n', StringSplitOptions.RemoveEmptyEntries)
            : null;
    }

    /// <summary>
    /// Opens only when the click landed inside a data row and a row is selected.
    /// </summary>
    private void MailingListe_DoubleClick(object sender, MouseButtonEventArgs e)
    {
        // Nur ein Doppelklick auf eine Zeile öffnet; Kopf und leere Fläche lösen nichts aus.
        if (e.OriginalSource is DependencyObject q && FindeZeile(q) && Gewaehlt is not null)
            Oeffnen_Click(sender, e);
    }

    /// <summary>
    /// Walks up from the clicked element, preferring the visual parent and falling back to the
    /// logical parent; it returns true at the first DataGridRow and false once the top is reached.
    /// </summary>
    private static bool FindeZeile(DependencyObject d)
    {
        while (d is not null)
        {
            if (d is DataGridRow) return true;
            d = System.Windows.Media.VisualTreeHelper.GetParent(d) ?? LogicalTreeHelper.GetParent(d);
        }
        return false;
    }

    private void Oeffnen_Click(object sender, RoutedEventArgs e)
    {
        var z = Gewaehlt;
        if (z is null) return;
        var m = _mailings.Holen(z.Id);
        // A record deleted in the meantime opens nothing.
        if (m is null) return;
        // Vorlage und Versandstück werden kopiert, erst der Entwurf wird unter dem eigenen Datensatz weitergeführt.
        Bearbeiten(z.Art == MailingArt.Draft ? m : MailingDienst.Kopie(m, MailingArt.Draft));
    }

    private void VorlageBearbeiten_Click(object sender, RoutedEventArgs e)
    {
        var z = Gewaehlt;
        // Only templates are edited directly; Speichern then writes back to the template, which
        // needs no subject.
        if (z?.Art != MailingArt.Vorlage) return;
        if (_mailings.Holen(z.Id) is { } m) Bearbeiten(m);
    }

    private void UebersichtVorschau_Click(object sender, RoutedEventArgs e)
    {
        // Shows the stored mailing without a sample customer and without the mac variant.
        if (Gewaehlt is { } z && _mailings.Holen(z.Id) is { } m) MailVorschau.Zeigen(m, null, false, oeffnen: true);
    }

    private void Loeschen_Click(object sender, RoutedEventArgs e)
    {
        var z = Gewaehlt;
        if (z is null) return;
        var was = z.Art switch { MailingArt.Draft => "den Entwurf", MailingArt.Vorlage => "die Vorlage", _ => "den Eintrag des versendeten Mailings" };
        // Nothing is deleted unless the user confirms; for sent mailings the question adds that
        // the customers' history keeps the entry.
        if (!Meldung.Frage($"„{z.Titel}“: {was} löschen?" + (z.Art == MailingArt.Versendet
            ? "\n\nBei den Kunden bleibt unter „Letzte Vorgänge“ vermerkt, dass sie die Mail bekommen haben." : ""))) return;
        _mailings.Loeschen(z.Id);
        // The preview may still show the deleted mailing.
        MailVorschau.Schliessen();
        ListeLaden();
    }

    // Getrennte Knöpfe je Art
    private void NeuBilder_Click(object sender, RoutedEventArgs e) => NeueBildermail();
    /// <summary>
    /// Public so the page can be told from outside to start a new block mail, seeded with the
    /// sample blocks for the company.
    /// </summary>
    public void NeueBildermail() => Bearbeiten(new Mailing
        { Art = MailingArt.Draft, MitBildern = true, Bausteine = MailGestaltung.Speichern(MailGestaltung.Muster(_firma)) });
    private void NeuText_Click(object sender, RoutedEventArgs e) => NeueTextmail();
    /// <summary>
    /// A new text mail starts from the company's text template.
    /// </summary>
    public void NeueTextmail() => Bearbeiten(new Mailing { Art = MailingArt.Draft, Text = RundmailDienst.Vorlage(_firma) });

    private void Bearbeiten(Mailing m)
    {
        // A new editor session forgets any earlier send record, so a first send here creates a
        // fresh "Versendet" entry.
        _mailing = m;
        _versandId = null;
        // Filling the fields raises change events; the flag keeps them from starting the preview
        // timer.
        _fuellt = true;
        BetreffFeld.Text = m.Betreff;
        TextFeld.Text = m.Text;
        var absender = MailAbsender.Von(m, _firma);                 // jeder Entwurf merkt sich einen abweichenden Absender
        AbsenderFeld.Text = absender.Name;
        ImpressumFeld.Text = absender.Impressum;
        AntwortFeld.Text = absender.AntwortAn;
        AbsenderZeigen();
        // Text mails carry no blocks, so the block list starts empty.
        _bausteine = m.MitBildern ? MailGestaltung.Laden(m.Bausteine) : new();
        // An attachment is rebuilt only when the stored data is non-empty.
        _anhang = m.AnhangDaten is { Length: > 0 } daten ? new MailAnhang(m.AnhangName, daten) : null;
        AnhangAnzeigen();
        TextBereich.Visibility = m.MitBildern ? Visibility.Collapsed : Visibility.Visible;
        BausteinBereich.Visibility = m.MitBildern ? Visibility.Visible : Visibility.Collapsed;
        if (m.MitBildern) BausteineAufbauen();
        // Cleared before the snapshot, so the next real edit restarts the preview timer.
        _fuellt = false;
        // Taken after all fields are filled, so a freshly opened mailing counts as unchanged.
        _gespeichert = Stand();
        EditorKopf();
        StandText.Text = "";
        // Opening any mailing ticks every loaded recipient again; the refresh redraws the
        // checkboxes and Zaehlen updates the count and button text.
        foreach (var x in _empfaenger) x.Ausgewaehlt = true;
        EmpfaengerListe.Items.Refresh();
        Zaehlen();

        // Without direct sending configured, test and send stay disabled while writing and saving
        // remain possible.
        if (!App.Db.HoleEinstellungen().DirektVersand)
        {
            Hinweis("Für Rundmails muss der E-Mail-Versand eingerichtet sein: Einstellungen → E-Mail-Versand. Entwürfe und Vorlagen können Sie trotzdem schon schreiben und speichern.");
            (SendenKnopf.IsEnabled, TestKnopf.IsEnabled) = (false, false);
        }
        else
        {
            Hinweis("Rundmails mit Werbung dürfen nur an Kunden gehen, die bei Ihnen schon gekauft haben, und nur für ähnliche Waren oder Leistungen. " +
                    "Den Abmelde-Link setzt BrataZa automatisch unter jede Mail.");
            SendenKnopf.IsEnabled = TestKnopf.IsEnabled = true;
        }
        // Liste und Karte sind dieselbe Aufgabe in zwei Schritten.
        Uebersicht.Visibility = Visibility.Collapsed;
        Editor.Visibility = Visibility.Visible;
        // Focus is set at input priority, after the editor has become visible.
        Dispatcher.BeginInvoke(() => BetreffFeld.Focus(), System.Windows.Threading.DispatcherPriority.Input);
    }

    // ---------- Editor ----------

    private void EditorKopf()
    {
        // Title, save label and the template button depend on the mailing type; "(Entwurf)"
        // appears only once the record has an id.
        var art = _mailing.Art;
        EditorTitel.Text = art == MailingArt.Vorlage ? "Vorlage „" + _mailing.Titel + "“ bearbeiten"
                           : (_mailing.MitBildern ? "Mailing mit Bildern" : "Textmail") + (_mailing.Id != 0 ? " (Entwurf)" : "");
        SpeichernKnopf.Content = art == MailingArt.Vorlage ? "Vorlage speichern" : "Entwurf speichern";
        SpeichernKnopf.ToolTip = art == MailingArt.Vorlage ? "Speichert die Änderungen an der Vorlage." : "Legt das Mailing unter „Entwürfe“ ab, damit Sie später weiterschreiben können.";
        // „Als Vorlage speichern" nur für Mailings, die selbst noch keine Vorlagen sind.
        AlsVorlageKnopf.Visibility = art == MailingArt.Vorlage ? Visibility.Collapsed : Visibility.Visible;
    }

    private Mailing Aktuell()
    {
        // Only one content form is kept: block mails store no plain text and text mails store no
        // blocks.
        _mailing.Betreff = BetreffFeld.Text.Trim();
        _mailing.Text = _mailing.MitBildern ? "" : TextFeld.Text;
        _mailing.Bausteine = _mailing.MitBildern ? MailGestaltung.Speichern(_bausteine) : "";
        _mailing.AbsenderName = AbsenderFeld.Text.Trim();
        // Carriage returns are removed so the imprint keeps plain newlines.
        _mailing.Impressum = ImpressumFeld.Text.Replace("\r", "").Trim();
        _mailing.AntwortAn = AntwortFeld.Text.Trim();
        _mailing.AnhangName = _anhang?.Dateiname ?? "";
        // Without an attachment the name becomes empty and the data null.
        _mailing.AnhangDaten = _anhang?.Daten;
        return _mailing;
    }

    /// <summary>
    /// Joins all editable fields with a control character so each field stays separate; for example
    /// subject "Sale", text "Hi", no attachment and empty sender fields give
    /// "Sale\x1Hi\x1\x1\x1\x1". A missing attachment name adds nothing between its separators.
    /// </summary>
    private string Stand() => BetreffFeld.Text.Trim() + "\x1" + (_mailing.MitBildern ? MailGestaltung.Speichern(_bausteine) : TextFeld.Text.Trim())
                              + "\x1" + _anhang?.Dateiname + "\x1" + AbsenderFeld.Text.Trim() + "\x1" + ImpressumFeld.Text.Trim() + "\x1" + AntwortFeld.Text.Trim();
    /// <summary>
    /// False while the overview is shown, so leaving from there never asks about saving.
    /// </summary>
    private bool Geaendert => Editor.IsVisible && Stand() != _gespeichert;
    private void Inhalt_Changed(object sender, TextChangedEventArgs e) => Veraendert();

    /// <summary>
    /// An empty name field falls back to the company name; imprint and reply address are taken as
    /// typed.
    /// </summary>
    private MailAbsender Absender => new(AbsenderFeld.Text.Trim() != "" ? AbsenderFeld.Text.Trim() : _firma.Name.Trim(),
                                         ImpressumFeld.Text.Replace("\r", "").Trim(), AntwortFeld.Text.Trim());
    /// <summary>
    /// The sender line and the unsubscribe text follow each keystroke in the sender fields.
    /// </summary>
    private void Absender_Changed(object sender, TextChangedEventArgs e) { AbsenderZeigen(); Veraendert(); }

    private void AbsenderZeigen()
    {
        if (AbsenderKopf is null || AbmeldeText is null) return;                  // Felder fehlen noch, solange InitializeComponent läuft
        AbsenderKopf.Text = $"Absender: {Absender.Name}" + (Absender.AntwortAn == "" ? "" : $"  (Antworten an {Absender.AntwortAn})") + "  – ändern";
        AbmeldeText.Text = RundmailDienst.Abmeldehinweis(Absender.AlsFirma, NurMac, "[persönlicher Abmelde-Link]");
    }

    /// <summary>
    /// Restores the company defaults; the reply address is cleared, and each assignment raises
    /// Absender_Changed.
    /// </summary>
    private void AbsenderStandard_Click(object sender, RoutedEventArgs e)
    {
        var s = MailAbsender.Standard(_firma);
        AbsenderFeld.Text = s.Name;
        ImpressumFeld.Text = s.Impressum;
        AntwortFeld.Text = "";
    }

    /// <summary>
    /// Restarting the timer on every change debounces the preview: five keystrokes 200 ms apart
    /// refresh it once, 700 ms after the last one.
    /// </summary>
    private void Veraendert()
    {
        if (_fuellt) return;
        _vorschauTakt.Stop();
        _vorschauTakt.Start();
    }
    /// <summary>
    /// Field initializers run before the constructor body, so this timer already exists when the
    /// constructor sets it up.
    /// </summary>
    private readonly DispatcherTimer _vorschauTakt = new();

    private void Speichern_Click(object sender, RoutedEventArgs e) => Speichern();

    /// <summary>Speichert den Entwurf; liefert false, wenn etwas Wichtiges fehlt (Betreff).</summary>
    private bool Speichern()
    {
        // Only drafts need a subject, because it names them in the list; templates can be saved
        // without one.
        if (BetreffFeld.Text.Trim() == "" && _mailing.Art == MailingArt.Draft)
        {
            Meldung.Fehler("Bitte zuerst einen Betreff eingeben; unter diesem Namen steht der Entwurf in der Liste.");
            BetreffFeld.Focus();
            // Returning false keeps EditorVerlassen from leaving the editor.
            return false;
        }
        _mailings.Speichern(Aktuell());
        // A fresh snapshot marks the saved state as unchanged.
        _gespeichert = Stand();
        // Rerun so title and buttons match the saved record.
        EditorKopf();
        StandText.Text = (_mailing.Art == MailingArt.Vorlage ? "Vorlage gespeichert" : "Entwurf gespeichert") + $" um {DateTime.Now:HH:mm} Uhr.";
        return true;
    }

    private void AlsVorlage_Click(object sender, RoutedEventArgs e)
    {
        var name = EingabeDialog.Fragen(this, "Als Vorlage speichern", "Name der Vorlage (so steht sie unter „Vorlagen“):",
                                        BetreffFeld.Text.Trim() != "" ? BetreffFeld.Text.Trim() : "Meine Vorlage");
        // Cancelling the dialog or entering only blanks saves nothing.
        if (string.IsNullOrWhiteSpace(name)) return;
        // The template is a copy; the editor keeps working on the original mailing, and its
        // snapshot is not updated, so unsaved edits still count as changed.
        var v = MailingDienst.Kopie(Aktuell(), MailingArt.Vorlage);
        v.Name = name.Trim();
        _mailings.Speichern(v);
        StandText.Text = $"Als Vorlage „{v.Name}“ gespeichert. Sie finden sie in der Übersicht unter „Vorlagen“.";
    }

    /// <summary>
    /// The editor is left only when no changes are pending, they are discarded, or they are saved.
    /// </summary>
    private void ZurUebersicht_Click(object sender, RoutedEventArgs e) { if (DarfVerlassen()) ZurUebersicht(); }

    private void ZurUebersicht()
    {
        MailVorschau.Schliessen();
        Editor.Visibility = Visibility.Collapsed;
        Uebersicht.Visibility = Visibility.Visible;
        // Picks the row to select afterwards: the sent record first, then the edited record if it
        // has been saved; an unsaved new mailing selects nothing in particular.
        var merken = _versandId ?? (_mailing.Id == 0 ? null : (int?)_mailing.Id);
        // The tab follows the same order, so the remembered row is in the list that gets loaded.
        if (_versandId is not null) ZeigeVersendet.IsChecked = true;
        else if (_mailing.Id != 0) (_mailing.Art == MailingArt.Vorlage ? ZeigeVorlagen : ZeigeEntwuerfe).IsChecked = true;
        ListeLaden(merken);
    }

    /// <summary>Fragt bei Änderungen nach dem Speichern. Gibt false, wenn der Nutzer abbricht.</summary>
    private bool EditorVerlassen()
    {
        if (!Geaendert) return true;
        // SpeichernFrage gives three answers: null cancels and stays, false discards and leaves,
        // true saves and leaves only if saving succeeded.
        return Meldung.SpeichernFrage() switch
        {
            null => false,
            false => true,
            true => Speichern()                                                         // ohne Betreff geht kein Speichern
        };
    }

    // ---------- Baustein-Editor ----------

    private void BausteinHinzu(BausteinArt art)
    {
        _bausteine.Add(MailBaustein.Neu(art));
        BausteineAufbauen();
        Veraendert();
        // Scrolls at Loaded priority, after the new card has been laid out.
        Dispatcher.BeginInvoke(() => BausteinScroller.ScrollToEnd(), System.Windows.Threading.DispatcherPriority.Loaded);
    }

    private void BausteineAufbauen()
    {
        // Every change rebuilds all cards; the offset is read before clearing and restored after
        // layout, so the view does not jump to the top.
        var offset = BausteinScroller.VerticalOffset;       // Scrollposition beim Neuaufbau halten
        BausteinListe.Children.Clear();
        for (var i = 0; i < _bausteine.Count; i++) BausteinListe.Children.Add(BausteinKarte(_bausteine[i], i));
        if (_bausteine.Count == 0)
            BausteinListe.Children.Add(new TextBlock { Text = "Noch leer. Unten mit „Hinzufügen“ Bausteine einsetzen.", Style = (Style)FindResource("Leise"), Margin = new Thickness(0, 12, 0, 0) });
        Dispatcher.BeginInvoke(() => BausteinScroller.ScrollToVerticalOffset(offset), System.Windows.Threading.DispatcherPriority.Loaded);
    }

    private Border BausteinKarte(MailBaustein b, int index)
    {
        var karte = new DockPanel { Margin = new Thickness(0, 0, 0, 6) };
        var knoepfe = new StackPanel { Orientation = Orientation.Horizontal };
        DockPanel.SetDock(knoepfe, Dock.Right);
        // The index is captured per card; every move or removal rebuilds all cards, so the
        // captured indexes always match the list. The first card cannot move up and the last
        // cannot move down.
        knoepfe.Children.Add(KleinKnopf("↑", "Nach oben schieben", index > 0, () => Verschieben(index, -1)));
        knoepfe.Children.Add(KleinKnopf("↓", "Nach unten schieben", index < _bausteine.Count - 1, () => Verschieben(index, 1)));
        knoepfe.Children.Add(KleinKnopf("✕", "Diesen Baustein entfernen", true, () => { _bausteine.RemoveAt(index); BausteineAufbauen(); Veraendert(); }));
        karte.Children.Add(knoepfe);
        karte.Children.Add(new TextBlock { Text = MailBaustein.Bezeichnung(b.Art), FontWeight = FontWeights.SemiBold, VerticalAlignment = VerticalAlignment.Center });

        var innen = new StackPanel();
        innen.Children.Add(karte);
        switch (b.Art)
        {
            case BausteinArt.Logokopf:
                // Image blocks always get one image slot, so the editor has something to bind to;
                // this changes the stored block.
                if (b.Bilder.Count == 0) b.Bilder = new List<MailBild> { new() };
                // The hint depends on whether the block has its own logo and, if not, whether the
                // company has one.
                innen.Children.Add(Leise(b.Bilder[0].Daten is { Length: > 0 }
                    ? "Eigenes Logo für dieses Mailing. „entfernen“ nimmt wieder das Firmenlogo."
                    : _firma.Logo is { Length: > 0 }
                        ? "Ohne eigenes Bild steht hier Ihr Firmenlogo aus den Firmendaten. Für einen anderen Geschäftsnamen einfach ein anderes Logo wählen."
                        : "Noch kein Logo: hier eins wählen oder unter Einstellungen → Firmendaten hinterlegen."));
                innen.Children.Add(BildFeld(b, b.Bilder[0], 200, 80));
                break;
            case BausteinArt.Bild:
                if (b.Bilder.Count == 0) b.Bilder = new List<MailBild> { new() };
                innen.Children.Add(BildFeld(b, b.Bilder[0], 320, 160));
                break;
            case BausteinArt.Ueberschrift:
                innen.Children.Add(Textfeld(b.Text, t => b.Text = t, mehrzeilig: false)); break;
            case BausteinArt.Absatz:
                innen.Children.Add(Textfeld(b.Text, t => b.Text = t, mehrzeilig: true)); break;
            case BausteinArt.Link:
                innen.Children.Add(Feld("Beschriftung", Textfeld(b.Text, t => b.Text = t, false)));
                innen.Children.Add(Feld("Link, z. B. www.ihre-seite.de oder info@ihre-firma.de", Textfeld(b.Link, t => b.Link = t, false)));
                break;
            case BausteinArt.Bilder2:
                var reihe = new WrapPanel();
                foreach (var bild in b.Bilder) reihe.Children.Add(BildFeld(b, bild, 150, 150));
                innen.Children.Add(reihe);
                // The link label offers the other layout: with four images it offers two,
                // otherwise four.
                var umbau = KleinLink(b.Bilder.Count == 4 ? "nur 2 Bilder" : "4 Bilder", "Zwei Bilder in einer Reihe oder vier Bilder in zwei Reihen", () =>
                {
                    // Switching to two keeps the first two images and drops the others; otherwise
                    // empty slots are added up to four, so two images become four and none becomes
                    // four as well.
                    if (b.Bilder.Count == 4) b.Bilder = b.Bilder.Take(2).ToList();
                    else while (b.Bilder.Count < 4) b.Bilder.Add(new MailBild());
                    BausteineAufbauen(); Veraendert();
                });
                innen.Children.Add(umbau);
                break;
            case BausteinArt.BildText:
                if (b.Bilder.Count == 0) b.Bilder = new List<MailBild> { new() };
                innen.Children.Add(BildFeld(b, b.Bilder[0], 150, 100, "Bild (freiwillig)"));
                innen.Children.Add(Feld("Text", Textfeld(b.Text, t => b.Text = t, mehrzeilig: true)));
                innen.Children.Add(Feld("Knopf-Beschriftung (leer = kein Knopf)", Textfeld(b.KnopfText, t => b.KnopfText = t, false)));
                innen.Children.Add(Feld("Link des Knopfs", Textfeld(b.Link, t => b.Link = t, false)));
                break;
            case BausteinArt.Aufzaehlpunkte:
                innen.Children.Add(Feld("Eine Zeile je Punkt", Textfeld(b.Text, t => b.Text = t, mehrzeilig: true))); break;
        }

        return new Border
        {
            Child = innen, Padding = new Thickness(12, 10, 12, 12), Margin = new Thickness(0, 6, 0, 4),
            BorderBrush = (Brush)FindResource("Linie"), BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(6),
            Background = System.Windows.Media.Brushes.White
        };
    }

    private void Verschieben(int index, int richtung)
    {
        // A move past either end is ignored: index 0 with direction -1 gives -1 and returns.
        var ziel = index + richtung;
        if (ziel < 0 || ziel >= _bausteine.Count) return;
        (_bausteine[index], _bausteine[ziel]) = (_bausteine[ziel], _bausteine[index]);
        BausteineAufbauen();
        Veraendert();
    }

    private TextBlock Leise(string text) => new() { Text = text, Style = (Style)FindResource("Leise"), TextWrapping = TextWrapping.Wrap, FontSize = 12 };

    private StackPanel Feld(string name, UIElement feld)
    {
        var feldA = new StackPanel();
        feldA.Children.Add(new TextBlock { Text = name, Style = (Style)FindResource("Feldname") });
        feldA.Children.Add(feld);
        return feldA;
    }

    /// <summary>
    /// Each keystroke writes the text back into the block through the setter, so the block list is
    /// always current for saving and preview.
    /// </summary>
    private TextBox Textfeld(string wert, Action<string> setzen, bool mehrzeilig)
    {
        var t = new TextBox { Text = wert };
        if (mehrzeilig)
        {
            t.AcceptsReturn = true;
            t.TextWrapping = TextWrapping.Wrap;
            t.MinHeight = 90;
            t.VerticalContentAlignment = VerticalAlignment.Top;
            // Multi-line fields get German spell checking and start at the top with room for
            // several lines.
            System.Windows.Controls.SpellCheck.SetIsEnabled(t, true);
            t.Language = System.Windows.Markup.XmlLanguage.GetLanguage("de-DE");
        }
        t.TextChanged += (_, _) => { setzen(t.Text); Veraendert(); };
        return t;
    }

    private static Button KleinKnopf(string text, string tipp, bool aktiv, Action klick)
    {
        var k = new Button
        {
            Content = text, ToolTip = tipp, IsEnabled = aktiv,
            Padding = new Thickness(8, 1, 8, 1), Margin = new Thickness(4, 0, 0, 0), MinWidth = 0
        };
        k.Click += (_, _) => klick();
        return k;
    }

    private Button KleinLink(string text, string tipp, Action klick)
    {
        var k = new Button { Content = text, ToolTip = tipp, Style = (Style)FindResource("KnopfLink"), Margin = new Thickness(0, 4, 12, 0), HorizontalAlignment = HorizontalAlignment.Left };
        k.Click += (_, _) => klick();
        return k;
    }

    /// <summary>Vorschaubild zum Anklicken, darunter kleine Steuerknöpfe für Bild und Link.</summary>
    private StackPanel BildFeld(MailBaustein b, MailBild bild, double breite, double hoehe, string? titel = null)
    {
        // The column is at least 150 wide, so the small buttons below fit even under narrow
        // images.
        var spalte = new StackPanel { Width = Math.Max(breite, 150), Margin = new Thickness(0, 0, 12, 8), HorizontalAlignment = HorizontalAlignment.Left };
        if (titel != null) spalte.Children.Add(new TextBlock { Text = titel, Style = (Style)FindResource("Feldname") });

        // Shows the image when the data can be displayed, otherwise a "choose image" placeholder.
        var vorschau = Fotos.Anzeigen(bild.Daten) is { } gross ? (UIElement)new System.Windows.Controls.Image { Source = gross, Stretch = System.Windows.Media.Stretch.Uniform }
                                                               : new TextBlock { Text = "Bild wählen …", Foreground = (Brush)FindResource("TextLeise"), HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
        var rundmail = new Button { Content = vorschau, Width = breite, Height = hoehe, Padding = new Thickness(2), Margin = new Thickness(0),
            Background = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(0xEE, 0xEB, 0xE6)), HorizontalAlignment = HorizontalAlignment.Left,
            Cursor = System.Windows.Input.Cursors.Hand,
            ToolTip = "Klicken, um ein Bild von der Festplatte zu wählen (Foto, Werbebild …). Es wird für die Mail passend verkleinert." };
        rundmail.Click += (_, _) =>
        {
            var dialog = new Microsoft.Win32.OpenFileDialog { Filter = Fotos.Filter, Title = "Bild für das Mailing wählen" };
            if (dialog.ShowDialog(Window.GetWindow(this)) != true) return;
            // The chosen file is loaded together with the block type; the listed read and format
            // errors show a message and leave the image unchanged, while other exceptions are not
            // caught here.
            try { bild.Daten = MailBilder.Laden(dialog.FileName, b.Art); }
            catch (Exception ex) when (ex is System.IO.IOException or NotSupportedException or InvalidOperationException or ArgumentException or UnauthorizedAccessException)
            { Meldung.Fehler("Dieses Bild lässt sich nicht lesen. Bitte ein JPG oder PNG wählen."); return; }
            // Rebuilt so the new picture and the "remove" link appear.
            BausteineAufbauen();
            Veraendert();
        };
        spalte.Children.Add(rundmail);

        var leiste = new WrapPanel();
        leiste.Children.Add(KleinLink("aus Artikel …", "Das Foto eines Artikels übernehmen", () =>
        {
            if (Dialoge.Artikel(this) is not { } a) return;
            // Uses the article's main photo; an article without one only shows a message.
            var f = ArtikelFotoHilfe.Hauptbild(App.Db, a.Id);
            if (f is null) { Meldung.Info($"Zu „{a.Bezeichnung}“ ist kein Foto hinterlegt."); return; }
            bild.Daten = f.Daten;
            BausteineAufbauen();
            Veraendert();
        }));
        // "remove" is offered only when the slot holds an image.
        if (bild.Daten is { Length: > 0 })
            leiste.Children.Add(KleinLink("entfernen", "Bild herausnehmen; leere Bildplätze fallen in der Mail weg", () => { bild.Daten = null; BausteineAufbauen(); Veraendert(); }));
        spalte.Children.Add(leiste);

        // Each image has its own click target link, stored on the image rather than on the block.
        var link = Textfeld(bild.Link, t => bild.Link = t, false);
        link.ToolTip = "Freiwillig: Wohin ein Klick auf das Bild führt, z. B. www.ihre-seite.de/ringe";
        spalte.Children.Add(Feld("Link (freiwillig)", link));
        return spalte;
    }

    private void Hinweis(string text)
    {
        HinweisText.Text = text;
        // An empty text hides the whole hint band.
        HinweisBand.Visibility = text == "" ? Visibility.Collapsed : Visibility.Visible;
    }

    // ---------- Empfänger ----------

    private List<string> Branchen => BrancheAuswahl.Children.OfType<CheckBox>().Where(c => c.IsChecked == true).Select(c => (string)c.Content).ToList();

    private void Laden()
    {
        if (!_bereit) return;
        // Selects recipients for the chosen circles and branches and reports how many were left
        // out.
        var auswahl = _dienst.Auswaehlen(Kreise, Branchen);
        _empfaenger = auswahl.Empfaenger.Select(k => new RundmailEmpfaenger(k)).ToList();
        EmpfaengerListe.ItemsSource = _empfaenger;
        var zusatz = new List<string>();
        if (auswahl.OhneEmail > 0) zusatz.Add($"{auswahl.OhneEmail:N0} ohne E-Mail-Adresse");
        if (auswahl.Widersprochen > 0) zusatz.Add($"{auswahl.Widersprochen:N0} wollen keine Werbung");
        // The exclusion note is parked in Tag so Zaehlen can append it; for example 3 without
        // address and 2 objecting give "Nicht dabei: 3 ohne E-Mail-Adresse, 2 wollen keine
        // Werbung."
        AuswahlText.Tag = zusatz.Count > 0 ? "Nicht dabei: " + string.Join(", ", zusatz) + "." : "";
        Zaehlen();
    }

    /// <summary>
    /// Counts only ticked recipients.
    /// </summary>
    private int Anzahl => _empfaenger.Count(e => e.Ausgewaehlt);

    private void Zaehlen()
    {
        // Trim removes the trailing space when there is no exclusion note.
        AuswahlText.Text = $"{Anzahl:N0} von {_empfaenger.Count:N0} markiert. {AuswahlText.Tag}".Trim();
        // Singular wording for exactly one recipient.
        SendenKnopf.Content = Anzahl == 1 ? "An 1 Kunden senden" : $"An {Anzahl:N0} Kunden senden";
    }

    private static bool Anbieter => LizenzDienst.IstAnbieter;                       // Plattform-Ansicht nur beim Hersteller

    /// <summary>
    /// The BrataZa flag is on when either of the two WK boxes is ticked, but only on the
    /// provider's machine; the last two arguments pass the raw box states.
    /// </summary>
    private Kundenkreise Kreise => new(KreisGk.IsChecked == true, KreisEk.IsChecked == true, KreisLieferanten.IsChecked == true,
                                       Anbieter && (KreisWk.IsChecked == true || KreisWkMac.IsChecked == true),
                                       Anbieter && KreisMac.IsChecked == true, KreisWk.IsChecked == true, KreisWkMac.IsChecked == true);

    /// <summary>Eine Zeile zur Auswahl, die ins Protokoll des versendeten Mailings kommt.</summary>
    private string KreiseText()
    {
        // Only ticked and visible circle boxes are logged, so hidden provider circles never
        // appear; for example two ticked circles and one branch give "A, B; Branche C".
        var kreise = KreisAuswahl.Children.OfType<CheckBox>().Where(c => c.IsChecked == true && c.IsVisible)
                                          .Select(c => (string)c.Content!).ToList();
        var branchen = Branchen;
        return string.Join(", ", kreise) + (branchen.Count > 0 ? "; Branche " + string.Join(", ", branchen) : "");
    }

    /// <summary>
    /// True only when the mac circle alone is chosen and every other circle is off; it switches the
    /// unsubscribe text and preview to the mac variant.
    /// </summary>
    private bool NurMac => Kreise?.Geschaeftskunden == false && Kreise.Endkunden == false && Kreise.Lieferanten == false
                           && Kreise.BrataZa == false && Kreise.MacInteressenten;

    /// <summary>
    /// The first ticked recipient serves as the sample for salutation in preview and test mail;
    /// null when none is ticked.
    /// </summary>
    private Kunde? Probe => _empfaenger.FirstOrDefault(x => x.Ausgewaehlt)?.Kunde;

    /// <summary>
    /// The unsubscribe text depends on NurMac, so it is rebuilt before the recipients are reloaded.
    /// </summary>
    private void Kreis_Click(object sender, RoutedEventArgs e) { if (!_bereit) return; AbmeldeText.Text = RundmailDienst.Abmeldehinweis(Absender.AlsFirma, NurMac, "[persönlicher Abmelde-Link]"); Laden(); }
    private void Auswahl_Click(object sender, RoutedEventArgs e) => Zaehlen();

    /// <summary>
    /// Sets every loaded recipient, then redraws the list and updates the count.
    /// </summary>
    private void Markieren(bool an) { foreach (var r in _empfaenger) r.Ausgewaehlt = an; EmpfaengerListe.Items.Refresh(); Zaehlen(); }
    private void Alle_Click(object sender, RoutedEventArgs e) => Markieren(true);
    private void Keine_Click(object sender, RoutedEventArgs e) => Markieren(false);

    // ---------- Anhang (Prospekt) ----------

    private void Anhang_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new Microsoft.Win32.OpenFileDialog { Filter = "Alle Dateien|*.*|PDF und Bilder|*.pdf;*.jpg;*.jpeg;*.png" };
        if (dialog.ShowDialog(Window.GetWindow(this)) != true) return;
        var info = new System.IO.FileInfo(dialog.FileName);
        // Files over 5 MB (5,242,880 bytes) are refused; exactly 5 MB is accepted.
        if (info.Length > 5 * 1024 * 1024)
        { Meldung.Fehler("Die Datei ist größer als 5 MB. Bei vielen Empfängern ist das zu groß; bitte eine kleinere Datei wählen."); return; }
        // The whole file is read into memory; the attachment name is part of Stand, so the editor
        // sees the change as unsaved.
        _anhang = new MailAnhang(info.Name, System.IO.File.ReadAllBytes(info.FullName));
        AnhangAnzeigen();
    }

    private void AnhangWeg_Click(object sender, RoutedEventArgs e) { _anhang = null; AnhangAnzeigen(); }

    private void AnhangAnzeigen()
    {
        // Sizes are rounded up by adding one: 1,500 bytes show as 2 KB, an empty file as 1 KB.
        AnhangText.Text = _anhang is not null ? $"Anhang: {_anhang.Dateiname} ({_anhang.Daten.Length / 1024 + 1} KB)" : "Kein Anhang (z. B. ein Prospekt als PDF)";
        AnhangWegKnopf.Visibility = _anhang is not null ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>
    /// Zero or one attachment, in the form the mail methods take.
    /// </summary>
    private List<MailAnhang> Anhaenge => _anhang is not null ? new List<MailAnhang> { _anhang } : new();

    // ---------- Vorschau, Test, Versand ----------

    private void Vorschau_Click(object sender, RoutedEventArgs e) => MailVorschau.Zeigen(Aktuell(), Probe, NurMac, oeffnen: true);

    /// <summary>
    /// Checks the mailing before a test (senden false) or a real send (senden true); the two
    /// questions about empty images and size are asked only for a real send.
    /// </summary>
    private bool Pruefen(bool senden)
    {
        if (BetreffFeld.Text.Trim() == "")
        { Meldung.Fehler("Bitte einen Betreff eingeben."); BetreffFeld.Focus(); return false; }
        if (!_mailing.MitBildern)
        {
            // The salutation placeholder is removed before counting, so a text needs at least 20
            // characters of its own.
            if (TextFeld.Text.Replace("{Anrede}", "").Trim().Length < 20)
            { Meldung.Fehler("Bitte noch einen Text schreiben."); TextFeld.Focus(); return false; }
            return true;
        }
        if (!_bausteine.Any(b => b.Art is BausteinArt.Ueberschrift or BausteinArt.Absatz or BausteinArt.BildText
                                 && b.Text.Trim() != ""))
        { Meldung.Fehler("Bitte noch eine Überschrift oder einen Text einsetzen."); return false; }
        // Empty image slots only ask; answering no stops the send.
        var leere = MailGestaltung.LeereBilder(_bausteine);
        if (senden && leere > 0 && !Meldung.Frage(leere == 1
            ? "Ein Bildplatz ist noch leer; er fällt in der Mail einfach weg. Trotzdem senden?"
            : $"{leere} Bildplätze sind noch leer; sie fallen in der Mail einfach weg. Trotzdem senden?"))
            return false;
        // Estimated size in MB; for example 4,718,592 bytes give 4.5 and lead to the question.
        var mb = MailGestaltung.Groesse(_bausteine, _firma) / 1024.0 / 1024.0;
        // The question is phrased so that Yes stops and No sends anyway.
        if (senden && mb > 3 && Meldung.Frage(
            $"Die Mail ist mit allen Bildern etwa {mb:N1} MB groß. Manche Postfächer nehmen so große Mails nicht an, " +
            "und der Versand dauert länger.\n\nLieber erst weniger Bilder nehmen? (Nein = trotzdem senden)"))
            return false;
        return true;
    }

    /// <summary>Textkörper (und bei Bildermails HTML) für einen Empfänger.</summary>
    private (string Text, string? Html) Inhalt(Mailing m, Kunde? k, bool mac, string link)
    {
        // The sender can differ per mailing and falls back to the company.
        var absender = MailAbsender.Von(m, _firma);
        // Text mails get only a plain body, and a null HTML part.
        if (!m.MitBildern) return (RundmailDienst.TextFuer(m.Text, k, absender.AlsFirma, mac, link), null);
        // Without a customer the generic salutation is used.
        var anrede = k != null ? BelegDienst.Briefanrede(k) : "Sehr geehrte Damen und Herren,";
        var bausteine = MailGestaltung.Laden(m.Bausteine);
        var duzt = k?.Duzt ?? false;
        // Block mails get a plain-text body and an HTML body whose images point to cid: content
        // ids; the image parts sent with the mail must use the same ids.
        return (MailGestaltung.Text(bausteine, _firma, anrede, link, mac, absender, duzt),
                MailGestaltung.Html(bausteine, _firma, m.Betreff, anrede, i => "cid:" + MailGestaltung.ContentId(i), link, mac, vorschau: false, absender, duzt));
    }

    private void Sperren(bool laeuft)
    {
        // While sending, every control that could change content, recipients or start another send
        // is disabled and the cancel button appears.
        SpeichernKnopf.IsEnabled = AlsVorlageKnopf.IsEnabled = TestKnopf.IsEnabled = SendenKnopf.IsEnabled = !laeuft;
        BetreffFeld.IsEnabled = TextFeld.IsEnabled = BausteinBereich.IsEnabled = EmpfaengerListe.IsEnabled = KreisAuswahl.IsEnabled = BrancheAuswahl.IsEnabled = !laeuft;
        AbbrechenKnopf.Visibility = laeuft ? Visibility.Visible : Visibility.Collapsed;
    }

    private async void Test_Click(object sender, RoutedEventArgs e)
    {
        if (!Pruefen(senden: false)) return;
        Sperren(laeuft: true);
        StandText.Text = "Testmail wird gesendet …";
        try
        {
            // The test goes to the own account, using the first ticked recipient only for the
            // salutation.
            var ich = MailKonto.Absender();
            var probe = Probe;
            var m = Aktuell();
            // The test uses customer id 0 for its unsubscribe link.
            var inhalt = Inhalt(m, probe, NurMac, AbmeldeDienst.Link(new AbmeldeDienst(App.Db).Geheimnis(), 0));
            await MailKonto.SendenOhneKopieAsync(ich, "[Test] " + BetreffFeld.Text.Trim(), inhalt.Text,
                Anhaenge, inhalt.Html, m.MitBildern ? MailGestaltung.Bilder(_bausteine, _firma) : null,
                Absender.Name, Absender.AntwortAn);                    // auch die Testmail zieht Namen und Antwortadresse des Entwurfs
            StandText.Text = $"Testmail an {ich} gesendet" + (probe != null ? $" (Anrede wie bei {probe.Anzeigename})." : ".");
        }
        catch (Exception ex) { StandText.Text = ""; Meldung.Fehler("Die Testmail wurde nicht gesendet: " + MailFehler.Text(ex)); }
        // Reached after success and after any error, because every exception is caught above.
        Sperren(laeuft: false);
    }

    private async void Senden_Click(object sender, RoutedEventArgs e)
    {
        // The lock check comes before the content checks, so a locked app asks nothing.
        if (App.Gesperrt() || !Pruefen(senden: true)) return;
        var liste = _empfaenger.Where(x => x.Ausgewaehlt).Select(x => x.Kunde).ToList();
        if (liste.Count == 0) { Meldung.Fehler("Bitte mindestens einen Kunden markieren."); return; }
        // The throttling note appears only above 100 recipients: 101 get it, 100 do not.
        var hinweis = liste.Count > 100
            ? $"\n\nAus technischen Gründen werden die ersten {100} E-Mails zügig verschickt, danach wird der Versand gedrosselt " +
              "(höchstens 100 E-Mails pro Stunde, da manche Anbieter mehr nicht zulassen). So werden große Mailings nicht als Spam eingestuft " +
              "und laufen sauber durch. BrataZa muss dafür geöffnet bleiben; mit „Abbrechen“ können Sie jederzeit anhalten und später den Rest senden."
            : "";
        if (!Meldung.Frage($"Jetzt {liste.Count:N0} E-Mails einzeln verschicken?\n\n" +
            $"Das dauert {MailDrossel.DauerText(liste.Count)}.{hinweis}\n\n" +
            "Manche Anbieter (z. B. Gmail, GMX, WEB.DE) erlauben nur eine begrenzte Zahl Mails pro Tag; bei sehr vielen Empfängern lieber in Etappen senden, z. B. nach Branche."))
            return;

        // Inhalt wird vor dem Senden eingefroren, für jeden Empfänger mit seiner Anrede
        var m = Aktuell();
        // Subject, links and bodies are built before sending starts, so edits during the send
        // cannot reach later recipients; each customer gets a link with their own id and their own
        // salutation and mac variant.
        var betreff = m.Betreff;
        var geheimnis = new AbmeldeDienst(App.Db).Geheimnis();
        var links = liste.Select(k => AbmeldeDienst.Link(geheimnis, k.Id)).ToList();
        var inhalte = liste.Select((k, i) => Inhalt(m, k, RundmailDienst.NurMacVormerkung(k), links[i])).ToList();
        var mails = liste.Select((k, i) => (k.Email.Trim(), betreff, inhalte[i].Text)).ToList();
        var html = m.MitBildern ? inhalte.Select(x => x.Html).ToList() : null;
        // The image parts are built once and shared, since every HTML body uses the same content
        // ids.
        var bilder = m.MitBildern ? MailGestaltung.Bilder(_bausteine, _firma) : null;        // gemeinsam für alle Empfänger
        var kreise = KreiseText();
        var fehler = new List<string>();
        var gesendet = new List<RundmailEmpfaenger>();

        // A non-null source also tells DarfVerlassen that a send is running.
        _abbruch = new CancellationTokenSource();
        Sperren(laeuft: true);
        Fortschritt.Visibility = Visibility.Visible;
        Fortschritt.Maximum = mails.Count;
        Fortschritt.Value = 0;
        StandText.Text = "Verbindung zum Mailserver …";
        try
        {
            // The callback runs once per mail index: on success the send is logged for the
            // customer and the recipient is remembered; on failure the error is collected. A
            // cancel or a general error ends the loop through the catches below.
            await MailKonto.SerieAsync(mails, Anhaenge,
                (i, ex) =>
                {
                    var kunde = liste[i];
                    if (ex is null) { _dienst.Protokollieren(kunde, betreff); gesendet.Add(_empfaenger.First(x => x.Kunde == kunde)); }
                    else fehler.Add($"{kunde.Anzeigename} ({kunde.Email}): {MailFehler.Text(ex)}");
                    Fortschritt.Value = i + 1;
                    // Remaining mails after this one; with 250 mails and index 99, 150 remain.
                    var noch = mails.Count - i - 1;
                    StandText.Text = $"{i + 1:N0} von {mails.Count:N0} verschickt" + (fehler.Count > 0 ? $", {fehler.Count} nicht zustellbar" : "")
                        + (MailDrossel.IstGedrosselt(i + 1) && noch > 0
                            ? ". Versand aus technischen Gründen gedrosselt, damit die E-Mails sauber durchlaufen (noch "
                              + MailDrossel.DauerText(noch) + ") …"
                            : " …");
                },
                _abbruch.Token, links, html, bilder, MailAbsender.Von(m, _firma).Name, MailAbsender.Von(m, _firma).AntwortAn);
            // Reached only when the whole series finished.
            StandText.Text = $"Fertig: {gesendet.Count:N0} E-Mails verschickt. Sie stehen in der Übersicht unter „Versendet“.";
        }
        catch (OperationCanceledException)
        { StandText.Text = $"Abgebrochen nach {gesendet.Count:N0} E-Mails. Mit „Senden“ geht der Rest an die noch angehakten Empfänger."; }
        catch (Exception ex)
        { StandText.Text = $"{gesendet.Count:N0} E-Mails verschickt, dann Fehler."; fehler.Insert(0, MailFehler.Text(ex)); }

        // A sent record is written or updated only if at least one mail went out; the previous
        // send id is passed along and the result stored, and the snapshot is renewed so leaving
        // does not ask about saving.
        if (gesendet.Count > 0)
        {
            // „Versendet" erst mit dem ersten versandten Empfänger.
            _versandId = _mailings.VersandMerken(m, _versandId, gesendet.Select(x => x.Kunde), kreise);
            _gespeichert = Stand();
            EditorKopf();
        }
        foreach (var x in gesendet) x.Ausgewaehlt = false;           // erneuter Klick sendet sonst doppelt
        // Redraws the unticked rows and updates the count.
        EmpfaengerListe.Items.Refresh();
        Zaehlen();
        // Cleared so DarfVerlassen no longer sees a running send.
        _abbruch = null;
        Sperren(laeuft: false);
        Fortschritt.Visibility = Visibility.Collapsed;
        // At most 15 errors are listed; with 20 errors the message shows 15 and "… und 5 weitere".
        if (fehler.Count > 0)
            Meldung.Fehler("Nicht alle E-Mails wurden verschickt:\n\n" + string.Join("\n", fehler.Take(15)) + (fehler.Count > 15 ? $"\n… und {fehler.Count - 15} weitere" : ""));
    }

    /// <summary>
    /// Does nothing when no send is running.
    /// </summary>
    private void Abbrechen_Click(object sender, RoutedEventArgs e) => _abbruch?.Cancel();

    /// <summary>Beim Verlassen der Seite: laufenden Versand abbrechen lassen oder ungespeicherte Änderungen klären.</summary>
    public bool DarfVerlassen()
    {
        // Even after confirming, leaving is refused for now: the send stops at its next step and
        // cleans up itself, and the user leaves afterwards.
        if (_abbruch is not null)            // Versand läuft
        {
            if (!Meldung.Frage("Der Versand läuft noch. Abbrechen?")) return false;
            _abbruch.Cancel();
            return false;                    // der laufende Sendevorgang räumt danach auf
        }
        return EditorVerlassen();
    }
}
