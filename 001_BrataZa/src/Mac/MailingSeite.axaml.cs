/*
 * Runs the page for writing and sending mass mailings, with an overview of drafts, templates and
 * sent mailings and an editor that fills the same page. Zeigen resets the page, rebuilds the
 * branch check boxes, makes sure sample templates exist and picks which list to show. ListeLaden
 * fills the grid for the chosen kind and selects a row, and Details fills the side pane for that
 * row. Opening an entry passes a draft, or a fresh draft copy of a template or sent mailing, to
 * Bearbeiten. Bearbeiten copies it into the editor fields and records the loaded state in
 * _gespeichert.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using Avalonia.VisualTree;
using BrataZa.Core.Dienste;
using BrataZa.Core.Modelle;

namespace BrataZa.Mac;

public partial class MailingSeite : UserControl
{
    private readonly RundmailDienst _dienst = new(App.Db);
    private readonly MailingDienst _mailings = new(App.Db);
    private Firma _firma = App.Db.HoleFirma();
    private List<MailingEmpfaengerZeile> _empfaenger = new();
    private Mailing _mailing = new();
    private List<MailBaustein> _bausteine = new();
    private MailAnhang _anhang;
    private CancellationTokenSource _abbruch;
    private string _gespeichert = "";
    /// <summary>
    /// The tick handler stops this timer, so each start gives one refresh 700 ms later.
    /// </summary>
    private readonly DispatcherTimer _vorschauTakt = new() { Interval = TimeSpan.FromMilliseconds(700) };
    private string _nichtDabei = "";
    /// <summary>
    /// Stays false while Zeigen sets things up, so ListeLaden does nothing until setup is complete.
    /// </summary>
    private bool _bereit;
    private int? _versandId;
    /// <summary>
    /// True only while Bearbeiten writes the loaded mailing into the editor controls.
    /// </summary>
    private bool _fuellt;

    public MailingSeite()
    {
        InitializeComponent();
        // The preview is refreshed only while it is open and the editor, not the overview, is
        // visible.
        _vorschauTakt.Tick += (_, _) =>
        {
            _vorschauTakt.Stop();
            if (MailingVorschau.Offen && Editor.IsVisible)
            {
                MailingVorschau.Auffrischen(Aktuell(), Probe, NurMac);
            }
        };
        // Hiding the page closes the preview, so no preview work runs for a page that is not
        // shown.
        PropertyChanged += (_, e) =>
        {
            // nie in einem verschwundenen Bereich Vorschau-Rechnungen laufen
            if (e.Property == IsVisibleProperty && !IsVisible)
            {
                MailingVorschau.Schliessen();
            }
        };

        // One "+" button per block kind, in this order; the foreach variable is fresh on each
        // pass, so each lambda adds its own kind.
        BausteinArt[] erster = [BausteinArt.Ueberschrift, BausteinArt.Text, BausteinArt.Bild, BausteinArt.Bilder, BausteinArt.Knopf, BausteinArt.Kasten, BausteinArt.Liste, BausteinArt.Logo];
        foreach (BausteinArt art in erster)
        {
            Button knopf = new() { Content = "+ " + MailBaustein.Bezeichnung(art), Margin = new Thickness(0, 0, 6, 6), Padding = new Thickness(10, 4) };
            ToolTip.SetTip(knopf, "Fügt unten einen neuen Baustein an; mit ↑ schieben Sie ihn an die richtige Stelle.");
            knopf.Click += (_, _) => BausteinHinzu(art);
            BausteinNeuLeiste.Children.Add(knopf);
        }
    }

    /// <summary>
    /// Falls back to the main window when the page is not hosted directly in a Window.
    /// </summary>
    private Window Fenster => TopLevel.GetTopLevel(this) as Window ?? Meldung.Hauptfenster;

    // ---------------- Empfänger ----------------

    public void Zeigen()
    {
        // Blocks list loading while the radio buttons and check boxes are rebuilt below.
        _bereit = false;
        _firma = App.Db.HoleFirma();
        // Rebuilt on every Zeigen call, so the branches always match the current master data; each
        // click reloads the recipients through Laden.
        BrancheAuswahl.Children.Clear();
        foreach (string b in new StammdatenDienst(App.Db).Branchen())
        {
            CheckBox kasten = new() { Content = b, Margin = new Thickness(0, 0, 14, 0) };
            kasten.Click += (_, _) => Laden();
            BrancheAuswahl.Children.Add(kasten);
        }
        AbmeldeText.Text = RundmailDienst.Abmeldehinweis(_firma, false, "[persönlicher Abmelde-Link]");

        // Sample templates are created before counting and listing, so they already show up in the
        // template count.
        _mailings.MusterAnlegen();

        Editor.IsVisible = false;
        Uebersicht.IsVisible = true;
        _bereit = true;
        Laden();
        // was schon fertig ist, kommt zuerst — die Vorlagen nur, solange es keine Entwürfe gibt
        RadioButton zeige = _mailings.Anzahl(MailingArt.Entwurf) > 0 ? ZeigeEntwuerfe : ZeigeVorlagen;
        if (zeige.IsChecked == true)
        {
            ListeLaden();
        }
        else
        {
            zeige.IsChecked = true;
        }
    }

    /// <summary>
    /// Drafts are the fallback whenever neither templates nor sent is checked.
    /// </summary>
    private MailingArt ListenArt =>
        ZeigeVorlagen.IsChecked == true ? MailingArt.Vorlage
        : ZeigeVersendet.IsChecked == true ? MailingArt.Versendet
        : MailingArt.Entwurf;

    private void Art_Changed(object sender, RoutedEventArgs e)
    {
        // Switching raises a change for the button that is unchecked and for the one that is
        // checked; only the checked one reloads, so each switch loads the list once.
        if (sender is RadioButton r && r.IsChecked == true)
        {
            ListeLaden();
        }
    }

    /// <summary>
    /// If markieren is an id in the new list, that row is selected again. For example, markieren =
    /// 5 with no row 5 selects the first row, and an empty list selects nothing, so Details hides
    /// the pane.
    /// </summary>
    private void ListeLaden(int? markieren = null)
    {
        if (!_bereit)
        {
            return;
        }
        MailingArt art = ListenArt;
        List<MailingZeile> zeilen = _mailings.Liste(art);
        ZeigeEntwuerfe.Content = $"Entwürfe ({_mailings.Anzahl(MailingArt.Entwurf)})";
        ZeigeVorlagen.Content = $"Vorlagen ({_mailings.Anzahl(MailingArt.Vorlage)})";
        ZeigeVersendet.Content = $"Versendet ({_mailings.Anzahl(MailingArt.Versendet)})";
        // Column 2 shows the send date for sent mailings and the change date otherwise; column 3
        // appears only for sent mailings.
        MailingListe.Columns[2].Header = art == MailingArt.Versendet ? "Versendet am" : "Geändert";
        MailingListe.Columns[3].IsVisible = art == MailingArt.Versendet;
        MailingListe.ItemsSource = zeilen;
        LeerText.IsVisible = zeilen.Count == 0;
        LeerText.Text = art switch
        {
            MailingArt.Entwurf => "Noch keine Entwürfe.\nBeginnen Sie oben mit „+ Mailing mit Bildern“ oder „+ Textmail“, oder nehmen Sie eine Vorlage.\nMit „Entwurf speichern“ landet ein angefangenes Mailing hier.",
            MailingArt.Vorlage => "Noch keine Vorlagen.\nBeim Schreiben speichert „Als Vorlage speichern …“ ein Mailing als Muster zum Wiederverwenden.",
            _ => "Noch nichts verschickt.\nJedes verschickte Mailing erscheint hier mit Datum und Empfängern.",
        };
        MailingListe.SelectedItem = zeilen.FirstOrDefault(z => z.Id == markieren) ?? zeilen.FirstOrDefault();
        Details();
    }

    private MailingZeile Gewaehlt => MailingListe.SelectedItem as MailingZeile;

    private void MailingListe_SelectionChanged(object sender, SelectionChangedEventArgs e) => Details();

    /// <summary>
    /// Loads the full mailing for the selected row. The result may be null, so every use of m below
    /// is null-guarded.
    /// </summary>
    private void Details()
    {
        MailingZeile zeile = Gewaehlt;
        DetailBereich.IsVisible = zeile != null;
        if (zeile == null)
        {
            return;
        }
        Mailing m = _mailings.Holen(zeile.Id);
        DetailTitel.Text = zeile.Titel;
        VorlageBearbeitenKnopf.IsVisible = zeile.Art == MailingArt.Vorlage;
        // The attachment note is added to every kind of entry, but only when the name is not
        // empty.
        string anhang = m?.AnhangName is { Length: > 0 } n ? " Anhang: " + n + "." : "";
        switch (zeile.Art)
        {
            case MailingArt.Entwurf:
                OeffnenKnopf.Content = "Weiterschreiben";
                ToolTip.SetTip(OeffnenKnopf, "Öffnet den Entwurf zum Weiterschreiben und Senden.");
                DetailInfo.Text = $"{(zeile.MitBildern ? "Mailing mit Bildern" : "Textmail")}, zuletzt geändert am {zeile.Datum}.{anhang}";
                break;
            case MailingArt.Vorlage:
                OeffnenKnopf.Content = "Neues Mailing aus dieser Vorlage";
                ToolTip.SetTip(OeffnenKnopf, "Legt ein neues Mailing mit diesem Inhalt an. Die Vorlage selbst bleibt unverändert.");
                DetailInfo.Text = (zeile.MitBildern ? "Vorlage mit Bildern" : "Vorlage als Textmail") + ". Texte und Bilder tauschen Sie im neuen Mailing einfach aus." + anhang;
                break;
            default:
                OeffnenKnopf.Content = "Erneut verwenden";
                ToolTip.SetTip(OeffnenKnopf, "Legt ein neues Mailing mit demselben Inhalt an, z. B. für weitere Empfänger oder eine Erinnerung.");
                // N0 groups thousands, so 1234 recipients show as "1,234" or "1.234", depending on
                // culture; the recipient groups are added in brackets only when present.
                DetailInfo.Text = $"Versendet am {zeile.Datum} an {zeile.Empfaengerzahl:N0} Empfänger{(m?.Kreise is { Length: > 0 } k ? " (" + k + ")" : "")}." + anhang;
                break;
        }
        bool mitProtokoll = zeile.Art == MailingArt.Versendet;
        EmpfaengerTitel.IsVisible = EmpfaengerProtokoll.IsVisible = mitProtokoll;
        // The recipient log is shown only for sent mailings and is built from the
        // newline-separated recipient text, with empty lines dropped.
        EmpfaengerProtokoll.ItemsSource = mitProtokoll && m != null
            ? m.Empfaenger.Split('\n', StringSplitOptions.RemoveEmptyEntries) : null;
    }

    private void MailingListe_DoubleTapped(object sender, TappedEventArgs e)
    {
        // Opens only when the tap lands inside a grid row (or on the row itself), so taps on the
        // header or on empty space do nothing.
        if (e.Source is Avalonia.Visual v && v.FindAncestorOfType<DataGridRow>(true) != null && Gewaehlt != null)
        {
            Oeffnen_Click(sender, e);
        }
    }

    private void Oeffnen_Click(object sender, RoutedEventArgs e)
    {
        MailingZeile zeile = Gewaehlt;
        if (zeile == null)
        {
            return;
        }
        Mailing m = _mailings.Holen(zeile.Id);
        if (m == null)
        {
            return;
        }
        // Vorlage und Versendetes werden zur neuen Kopie im Entwurf
        Bearbeiten(zeile.Art == MailingArt.Entwurf ? m : MailingDienst.Kopie(m, MailingArt.Entwurf));
    }

    /// <summary>
    /// Unlike Oeffnen_Click, this edits the template itself rather than a copy.
    /// </summary>
    private void VorlageBearbeiten_Click(object sender, RoutedEventArgs e)
    {
        MailingZeile zeile = Gewaehlt;
        if (zeile == null || zeile.Art != MailingArt.Vorlage)
        {
            return;
        }
        Mailing m = _mailings.Holen(zeile.Id);
        if (m != null)
        {
            Bearbeiten(m);
        }
    }

    /// <summary>Die Vorschau zu einem Listeneintrag öffnen, ohne ihn aufzumachen.</summary>
    private async void UebersichtVorschau_Click(object sender, RoutedEventArgs e)
    {
        MailingZeile zeile = Gewaehlt;
        if (zeile == null)
        {
            return;
        }
        Mailing m = _mailings.Holen(zeile.Id);
        if (m != null)
        {
            await VorschauOeffnen(m, null);
        }
    }

    private async void Loeschen_Click(object sender, RoutedEventArgs e)
    {
        MailingZeile zeile = Gewaehlt;
        if (zeile == null)
        {
            return;
        }
        string art = zeile.Art switch
        {
            MailingArt.Entwurf => "den Entwurf",
            MailingArt.Vorlage => "die Vorlage",
            _ => "den Eintrag des versendeten Mailings",
        };
        // For sent mailings the question adds a note that the customers' "recent activity" entries
        // remain.
        if (!await Meldung.Frage($"„{zeile.Titel}“: {art} löschen?" +
            (zeile.Art == MailingArt.Versendet ? "\n\nBei den Kunden bleibt unter „Letzte Vorgänge“ vermerkt, dass sie die Mail bekommen haben." : ""),
            "Löschen", "Abbrechen", "BrataZa"))
        {
            return;
        }
        // The preview is closed because it may still show the deleted mailing; reloading then
        // selects the first remaining row.
        _mailings.Loeschen(zeile.Id);
        MailingVorschau.Schliessen();
        ListeLaden();
    }

    private void NeuBilder_Click(object sender, RoutedEventArgs e) => NeueBildermail();

    /// <summary>Ein frisches Mailing mit Bildern beginnen.</summary>
    public void NeueBildermail()
    {
        // A picture mailing starts from the sample layout for the company, stored in its
        // serialized block form.
        Bearbeiten(new Mailing { Art = MailingArt.Entwurf, MitBildern = true, Bausteine = MailGestaltung.Speichern(MailGestaltung.Muster(_firma)) });
    }

    private void NeuText_Click(object sender, RoutedEventArgs e) => NeueTextmail();

    public void NeueTextmail()
    {
        Bearbeiten(new Mailing { Art = MailingArt.Entwurf, Text = RundmailDienst.Vorlage(_firma) });
    }

    // ---------------- Bearbeiten ----------------

    private void Bearbeiten(Mailing m)
    {
        // Resets the send id, so nothing from the previous mailing carries over into this one.
        _mailing = m;
        _versandId = null;
        _fuellt = true;
        BetreffFeld.Text = m.Betreff;
        TextFeld.Text = m.Text;
        MailAbsender abs = MailAbsender.Von(m, _firma);
        AbsenderFeld.Text = abs.Name;
        ImpressumFeld.Text = abs.Impressum;
        AntwortFeld.Text = abs.AntwortAn;
        AbsenderKlappe.IsExpanded = false;
        AbsenderZeigen();
        // Text mails get an empty block list; only picture mailings parse their stored blocks.
        _bausteine = m.MitBildern ? MailGestaltung.Laden(m.Bausteine) : new();
        // An attachment exists only when stored data is present and non-empty; otherwise the field
        // is cleared to null.
        _anhang = m.AnhangDaten is { Length: > 0 } ad ? new MailAnhang(m.AnhangName, ad) : null;
        AnhangAnzeigen();
        TextBereich.IsVisible = !m.MitBildern;
        BausteinBereich.IsVisible = m.MitBildern;
        if (m.MitBildern)
        {
            BausteineAufbauen();
        }
        // _fuellt is cleared before Stand() runs, so the snapshot reflects the fully loaded
        // editor.
        _fuellt = false;
        _gespeichert = Stand();
        EditorKopf();
        StandText.Text = "";
        // Every opened mailing starts with all loaded recipients selected again, and Zaehlen
        // updates the count.
        foreach (MailingEmpfaengerZeile z in _empfaenger)
        {
            z.Ausgewaehlt = true;
        }
        Zaehlen();
        // Without direct sending set up, sending and test sending are disabled, but writing and
        // saving still work.
        if (!App.Db.HoleEinstellungen().DirektVersand)
        {
            Hinweis("Für Rundmails muss der E-Mail-Versand eingerichtet sein: Einstellungen → E-Mail-Versand. Entwürfe und Vorlagen können Sie trotzdem schon schreiben und speichern.");
            SendenKnopf.IsEnabled = TestKnopf.IsEnabled = false;
        }
        else
        {
            Hinweis("Rundmails mit Werbung dürfen nur an Kunden gehen, die bei Ihnen schon gekauft haben, und nur für ähnliche Waren oder Leistungen. Den Abmelde-Link setzt BrataZa automatisch unter jede Mail.");
            SendenKnopf.IsEnabled = TestKnopf.IsEnabled = true;
        }
        Uebersicht.IsVisible = false;
        Editor.IsVisible = true;
        // Posted at input priority so the focus call runs after the editor has become visible.
        Dispatcher.UIThread.Post(() => BetreffFeld.Focus(), DispatcherPriority.Input);
    }
}
