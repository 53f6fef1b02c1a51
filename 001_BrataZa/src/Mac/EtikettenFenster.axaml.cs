/*
 * Lets the user check and edit the label fields of one or more articles, preview the label and
 * send it to a label printer. Zeigen checks the settings first, records each article's label
 * layout, texts and price choice, and shows the window as a modal dialog. After the window closes,
 * it saves only if those values changed and no other changes were already pending. Inside the
 * window, Anzeigen runs Aufbauen, which builds one row per layout field, and then Aktualisieren,
 * which fills the rows and redraws the preview. Edits go through FeldGeaendert into
 * Etiketten.Ueberschreiben, and the _wirdGesetzt flag keeps the change handlers from reacting to
 * values the code sets itself.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using BrataZa.Core.Druck;
using BrataZa.Core.Modelle;
using Microsoft.EntityFrameworkCore;


namespace BrataZa.Mac;

/// <summary>Etikettendruck für den Mac: Eingabefelder und Vorschau, gedruckt wird auf dem Etikettendrucker. Eigene Eingaben, das gewählte Etikett und die Preisart
/// werden am Artikel gemerkt.</summary>
public partial class EtikettenFenster : Window
{
    /// <summary>
    /// A copy of the articles taken at construction; it feeds the list on the left and the loop in
    /// AlleDrucken_Click.
    /// </summary>
    private readonly List<Artikel> _artikel;
    /// <summary>
    /// The article currently shown; it stays null until Anzeigen runs, and most handlers return
    /// early while it is null.
    /// </summary>
    private Artikel? _a;
    /// <summary>
    /// Replaced by Aufbauen with the layout chosen for the current article.
    /// </summary>
    private EtikettLayout _layout = Etiketten.Faltetikett;
    /// <summary>
    /// Set to true while the code fills controls itself, so that Drucker_Changed, FeldGeaendert,
    /// Layout_Changed and Preis_Changed ignore the events this raises.
    /// </summary>
    private bool _wirdGesetzt;
    /// <summary>
    /// Holds the converted logo together with the layout key, logo bytes and company name it was
    /// built from. The byte array is compared by reference.
    /// </summary>
    private (string layout, byte[] logo, string firma, Monobild bild) _logoCache;
    // Feld, Eingabefeld und Rücksetzknopf je Zeile; beim Umbau neu angelegt
    private readonly List<(EtikettFeld feld, TextBox box, Button knopf)> _zeilen = new();

    /// <summary>Der in dieser Sitzung gewählte Drucker; die Einstellungen bleiben dabei unberührt.</summary>
    static string? _sitzungsDrucker;

    /// <summary>Das Standardfenster, der Designer verlangt es; benutzt wird das andere über <see cref="Zeigen"/>.</summary>
    public EtikettenFenster() : this(System.Array.Empty<Artikel>())
    {
    }

    /// <summary>Öffnet das Fenster für die gewählten Artikel; ist der Etikettendruck noch nicht eingeschaltet, wird zuerst die Einrichtung angeboten. Geänderte
    /// Etikettenangaben werden danach gespeichert.</summary>
    public static async Task Zeigen(Window? owner, IReadOnlyList<Artikel> artikel)
    {
        var e = App.Db.HoleEinstellungen();
        if (!e.GoldschmiedeAktiv)
        {
            // The goldsmith switch is checked before the label switch, so the setup offer only
            // appears once the goldsmith functions are on.
            await Meldung.Info(
                "Der Etikettendruck gehört zu den Goldschmiede-Funktionen. Bitte zuerst unter „Einstellungen“ die Goldschmiede-Funktionen einschalten.", "BrataZa");
            return;
        }

        if (!e.EtikettenAktiv)
        {
            var einrichten = await Meldung.Frage("Der Etikettendruck ist noch nicht eingeschaltet. Jetzt den Etikettendrucker einrichten?",
                                                 "Einrichten …", "Abbrechen", "BrataZa");
            if (!einrichten)
                return;
            // Settings are read again because the setup window may have changed them; a cancelled
            // setup or labels that are still unusable end here.
            if (!await EtikettEinstellungenFenster.Zeigen(owner) || !App.Db.HoleEinstellungen().EtikettenNutzbar)
                return;
        }

        if (artikel.Count == 0)
        {
            await Meldung.Info("Bitte zuerst einen oder mehrere Artikel wählen.", "BrataZa");
            return;
        }
        // DetectChanges runs before HasChanges so that property changes on tracked entities made
        // without notification are counted as pending.
        App.Db.ChangeTracker.DetectChanges();
        var fremd = App.Db.ChangeTracker.HasChanges();
        // Distinct is needed because ToDictionary throws on a duplicate key if the same article is
        // passed twice.
        var vorher = artikel.Distinct()
                            .ToDictionary(a => a, a => (a.EtikettLayout, a.EtikettTexte, a.EtikettPreis));

        // The window edits the Artikel objects directly, so the snapshot above is the only record
        // of the earlier values.
        await new EtikettenFenster(artikel).ShowDialog(owner);

        var geaendert = vorher.Any(p => p.Key.EtikettLayout != p.Value.EtikettLayout
                                         || p.Key.EtikettTexte != p.Value.EtikettTexte
                                         || p.Key.EtikettPreis != p.Value.EtikettPreis);
        // Nur sichern, wenn das Fenster etwas geändert hat und vorher keine fremden Änderungen offen waren
        if (!geaendert || fremd)
            return;
        try
        {
            App.Db.SaveChanges();
        }
        catch (System.Exception ex) when (ex is System.InvalidOperationException or DbUpdateException)
        {
            // The inner exception's message is preferred because DbUpdateException usually wraps
            // the actual database error.
            await Meldung.Info("Die eigenen Etikettentexte ließen sich nicht speichern.\n\n" + (ex.InnerException?.Message ?? ex.Message), "BrataZa");
        }
    }

    private EtikettenFenster(IReadOnlyList<Artikel> artikel)
    {
        InitializeComponent();
        _artikel = artikel.ToList();
        LayoutAuswahl.ItemsSource = Etiketten.Layouts;
        LayoutAuswahl.DisplayMemberBinding = new Avalonia.Data.Binding("Name");
        ArtikelListe.ItemsSource = _artikel.Select(a => new EtikettArtikelEintrag(a)).ToList();

        // Die Liste links nur bei mehreren Artikeln; sonst ihre Spalten auf null Breite setzen
        var mehrere = _artikel.Count > 1;
        ListenTeil.IsVisible = mehrere;
        AlleKnopf.IsVisible = mehrere;
        if (!mehrere)
        {
            // Columns 0 and 1 hold the list and its spacer; with zero width, the fields and
            // preview take the whole window.
            Raster.ColumnDefinitions[0].Width = new Avalonia.Controls.GridLength(0);
            Raster.ColumnDefinitions[1].Width = new Avalonia.Controls.GridLength(0);
        }
        AlleKnopf.Content = $"Alle {_artikel.Count} drucken";
        UntenTitel.Text = mehrere
            ? $"{_artikel.Count} Artikel. Links einen wählen, um sein Etikett anzusehen oder anzupassen."
            : "Felder sind aus den Artikeldaten vorbelegt; eigene Eingaben werden im Artikel gemerkt.";

        DruckerFuellen();
        // Selecting the first entry raises ArtikelListe_Changed, which shows that article.
        if (_artikel.Count > 0)
            ArtikelListe.SelectedIndex = 0;
        // With a single article the list is hidden, so the article is shown directly.
        if (_artikel.Count == 1)
            Anzeigen(_artikel[0]);
    }

    // Drucker ───────────────────────────────────────────────────────────────
    void DruckerFuellen()
    {
        var e = App.Db.HoleEinstellungen();
        // Der eingestellte Drucker bleibt wählbar, auch wenn er gerade nicht angeschlossen ist.
        var drucker = EtikettDruckMac.Drucker();
        // The printer chosen in this session takes priority over the one in the settings.
        var gewaehlt = (_sitzungsDrucker ?? e.EtikettenDrucker).Trim();
        if (gewaehlt != "" && !drucker.Contains(gewaehlt))
            drucker.Insert(0, gewaehlt);
        _wirdGesetzt = true;
        DruckerAuswahl.ItemsSource = drucker;
        // With nothing chosen, the first printer whose model EtikettDruckMac recognizes is
        // preselected, or none if no model is recognized.
        DruckerAuswahl.SelectedItem = gewaehlt != "" ? gewaehlt : drucker.FirstOrDefault(d => EtikettDruckMac.Modell(d) != null);
        _wirdGesetzt = false;
        // keine is true only when the system reports no printers at all, which selects the setup
        // hint.
        DruckerModellZeigen(drucker.Count == 0);
    }

    /// <summary>
    /// An empty string stands for no selection and is passed to printing as is.
    /// </summary>
    string Drucker => DruckerAuswahl.SelectedItem as string ?? "";

    void DruckerModellZeigen(bool keine = false)
    {
        var d = Drucker;
        var modell = EtikettDruckMac.Modell(d);
        DruckerModell.Text = keine && d == ""
            ? "Der Mac kennt noch keinen Drucker. Bitte den Etikettendrucker in den Systemeinstellungen unter „Drucker & Scanner“ hinzufügen."
            : d == ""                 ? ""
            : modell != null          ? "✓ erkannt: " + modell
                                      : "Drucker mit ZPL und 300 dpi wählen.";
    }

    void Drucker_Changed(object? sender, SelectionChangedEventArgs e)
    {
        if (_wirdGesetzt)
            return;
        // Kept in a static field, so a window opened later in the same session starts with this
        // printer.
        _sitzungsDrucker = Drucker;
        DruckerModellZeigen();
    }

    /// <summary>Die Druckerliste neu einlesen, etwa nachdem ein Drucker angeschlossen wurde.</summary>
    void DruckerNeu_Click(object? sender, Avalonia.Interactivity.RoutedEventArgs e) =>
        DruckerFuellen();

    // Artikel und Layout
    void ArtikelListe_Changed(object? sender, SelectionChangedEventArgs e)
    {
        // The reference check avoids rebuilding the rows when the selection already shows the
        // current article.
        if (ArtikelListe.SelectedItem is EtikettArtikelEintrag eintrag && !ReferenceEquals(eintrag.Artikel, _a))
            Anzeigen(eintrag.Artikel);
    }

    void Anzeigen(Artikel a)
    {
        _a = a;
        ArtikelTitel.Text = new EtikettArtikelEintrag(a).ToString();
        MeldungText.Text = "";
        // Aufbauen must run first, because Aktualisieren works only on the rows it creates.
        Aufbauen();
        Aktualisieren(true);
    }

    void Aufbauen()
    {
        if (_a == null)
            return;
        var e = App.Db.HoleEinstellungen();
        _wirdGesetzt = true;
        _layout = Etiketten.LayoutFuer(_a, e);
        LayoutAuswahl.SelectedItem = _layout;
        // Index 0 means the end-customer price and index 1 the other price; PreisAuswahl uses the
        // same mapping.
        PreisAuswahl.SelectedIndex = Etiketten.Endkunde(_a, e) ? 0 : 1;

        FelderPanel.Children.Clear();
        _zeilen.Clear();
        foreach (var feld in _layout.Felder)
        {
            var zeile = new DockPanel();
            var bezeichnung = new TextBlock { Text = feld.Name, Width = 110, VerticalAlignment = VerticalAlignment.Center };
            var knopf = new Button { Content = "↺ automatisch", Margin = new Thickness(6, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center };
            knopf.Classes.Add("Link");
            ToolTip.SetTip(knopf, "Eigene Eingabe verwerfen, Text wieder aus den Artikeldaten nehmen.");
            var box = new TextBox();
            DockPanel.SetDock(bezeichnung, Dock.Left);
            DockPanel.SetDock(knopf, Dock.Right);
            zeile.Children.Add(bezeichnung);
            zeile.Children.Add(knopf);
            zeile.Children.Add(box);
            // Each handler captures its own row's field and box, so a change affects only that
            // field's override.
            box.TextChanged += (_, _) => FeldGeaendert(feld, box);
            knopf.Click += (_, _) =>
            {
                if (_a == null)
                    return;
                // Passing null removes the override, and Aktualisieren(true) then refills even the
                // focused field with the automatic text.
                Etiketten.Ueberschreiben(_a, _layout, feld.Schluessel, null);
                Aktualisieren(true);
            };

            FelderPanel.Children.Add(zeile);
            _zeilen.Add((feld, box, knopf));
        }
        _wirdGesetzt = false;
    }

    Dictionary<string, string> Automatisch()
    {
        var a = _a;
        // An empty dictionary means every field falls back to "" in Modellwert.
        return a == null
                   ? new Dictionary<string, string>()
                   : _layout.Automatisch(a, EtikettDruckMac.Kontext(a, App.Db.HoleEinstellungen()));
    }

    // Der Wert, wie er im Modell steht: die von Hand gemerkte Eingabe, sonst der automatische Text
    string Modellwert(EtikettFeld feld, Dictionary<string, string> automatisch,
                      Dictionary<string, string> hand) =>
        hand.TryGetValue($"{_layout.Schluessel}.{feld.Schluessel}", out var wert) ? wert : automatisch.GetValueOrDefault(feld.Schluessel, "");

    // Alle: auch ein gerade bearbeitetes Feld neu vorbelegen; sonst bleibt das Feld mit dem Tastaturfokus unberührt
    void Aktualisieren(bool alle = false)
    {
        if (_a == null || _zeilen.Count == 0)
            return;
        var automatisch = Automatisch();
        var mitHand = Etiketten.Ueberschrieben(_a);
        var texte = new Dictionary<string, string>();
        _wirdGesetzt = true;
        foreach (var (feld, box, knopf) in _zeilen)
        {
            var wert = Modellwert(feld, automatisch, mitHand);
            // Ein Feld, in dem gerade getippt wird, nicht überschreiben
            var getippt = box.IsKeyboardFocusWithin && !alle;
            if (!getippt && box.Text != wert)
                box.Text = wert;
            knopf.IsVisible = mitHand.ContainsKey($"{_layout.Schluessel}.{feld.Schluessel}");
            // The preview uses the text just typed for the focused box, so it follows each
            // keystroke before the model value catches up.
            texte[feld.Schluessel] = getippt ? box.Text ?? "" : wert;
        }
        _wirdGesetzt = false;
        VorschauZeichnen(texte);
    }

    void FeldGeaendert(EtikettFeld feld, TextBox box)
    {
        if (_wirdGesetzt || _a == null)
            return;
        var automatisch = Automatisch();
        var wert = box.Text ?? "";
        var bisher = Modellwert(feld, automatisch, Etiketten.Ueberschrieben(_a));
        // Text that already matches the model value, such as text set by Aktualisieren itself,
        // creates no override.
        if (wert == bisher)
            return;
        // Gleich dem automatischen Text ist keine eigene Eingabe, sonst bliebe sie am Artikel gemerkt
        Etiketten.Ueberschreiben(_a, _layout, feld.Schluessel,
                                 wert == automatisch.GetValueOrDefault(feld.Schluessel, "") ? null : wert);
        // A partial refresh, so the box being typed in keeps its cursor and text.
        Aktualisieren();
    }

    // Vorschau
    Dictionary<string, string> Texte() => _zeilen.ToDictionary(z => z.feld.Schluessel, z => z.box.Text ?? "");

    Monobild? Logo()
    {
        var e = App.Db.HoleEinstellungen();
        var bytes = EtikettDruckMac.LogoDaten(e, _layout);
        var firma = Etiketten.NameFuer(_layout, e);
        // The logo is rebuilt only when the layout key, the logo data or the company name differ
        // from the cached ones.
        if (_logoCache.layout != _layout.Schluessel || _logoCache.logo != bytes || _logoCache.firma != firma)
            _logoCache = (_layout.Schluessel, bytes, firma, EtikettDruckMac.Logo(e, _layout));
        return _logoCache.bild;
    }

    /// <summary>Der Barcode wie beim Druck berechnet, und der Hinweis, ob er und die EAN-Zeile da sind, mit dem Grund, wenn er fehlt.</summary>
    (EtikettCode? code, string? hinweis) Barcode(Artikel a, EtikettLayout l)
    {
        // The barcode type comes from the settings; grund explains a missing code and is turned
        // into the hint text.
        var (code, grund) = Strichcode.Fuer(a, App.Db.HoleEinstellungen().EtikettBarcode);
        return (code, Etiketten.BarcodeHinweis(l, code, grund));
    }

    void VorschauZeichnen(IReadOnlyDictionary<string, string> texte)
    {
        if (_a == null)
            return;
        var e = App.Db.HoleEinstellungen();
        var (code, hinweis) = Barcode(_a, _layout);
        var elemente = EtikettDruckMac.Elemente(e, _layout, texte, code);
        // Only the width and height of the label area are used here.
        var (_, _, breite, hoehe) = _layout.Flaeche;
        // Die Breite der Vorschau richtet sich nach dem Seitenverhältnis des Etiketts, in festen Grenzen.
        var breitenFaktor = System.Math.Clamp(170.0 * breite / hoehe, 232, 380);
        EtikettDruckMac.Vorschau(VorschauFlaeche, _layout, elemente, Logo(), breitenFaktor);

        // Texte, die nicht mehr in ihre Zelle passen, werden gemeldet.
        var felder = _layout.Felder.ToDictionary(f => (f.X, f.Y));
        var zuLang = elemente.OfType<EtikettText>().Where(t => felder.TryGetValue((t.X, t.Y), out var feld) && EtikettDruckMac.ZuLang(t, feld.MaxBreite))
                             .Select(t => felder[(t.X, t.Y)].Name).ToList();
        HinweisText.Foreground = zuLang.Count > 0 || hinweis != null ? Brushes.Firebrick : (IBrush)this.FindResource("TextLeise")!;
        // An overlong field takes precedence over the barcode hint, and only when neither applies
        // is a general preview note shown.
        HinweisText.Text = zuLang.Count > 0 ? string.Join(", ", zuLang) + " ist vermutlich zu lang für das Etikett, bitte kürzen."
                                            : hinweis ?? (_layout.Barcode != null && code != null ? "Vorschau ungefähr; der Barcode wird genau so gedruckt."
                                                                                                   : "Vorschau ungefähr; der Drucker hat seine eigene Schrift.");
    }

    void Layout_Changed(object? sender, SelectionChangedEventArgs e)
    {
        if (_wirdGesetzt || _a == null || LayoutAuswahl.SelectedItem is not EtikettLayout l || ReferenceEquals(l, _layout))
            return;
        // Standard am Artikel auf „Standard“ lassen, damit eine spätere Umstellung der Vorgabe wirkt
        var vorgabe = App.Db.HoleEinstellungen();
        // Storing "" instead of the default key means that a later change of the default layout
        // also applies to this article.
        _a.EtikettLayout = l.Schluessel == vorgabe.EtikettStandardLayout ? "" : l.Schluessel;
        Aufbauen();
        Aktualisieren(true);
    }

    void Preis_Changed(object? sender, SelectionChangedEventArgs e)
    {
        if (_wirdGesetzt || _a == null || PreisAuswahl.SelectedIndex < 0)
            return;
        var endkunde = PreisAuswahl.SelectedIndex == 0;
        // For example, with end-customer pricing as the default, choosing index 1 stores "GK" and
        // choosing index 0 stores "".
        var wert = endkunde == App.Db.HoleEinstellungen().EtikettPreisEndkunde ? "" : endkunde ? "VK" : "GK";
        if (wert == _a.EtikettPreis)
            return;
        _a.EtikettPreis = wert;
        Aktualisieren(true);
    }

    int? Anzahl()
    {
        // Empty input, "0" and "1000" all fail the check and show the message below.
        if (int.TryParse((AnzahlFeld.Text ?? "").Trim(), out var n) && n is >= 1 and <= 999)
            return n;
        MeldungText.Text = "Bitte eine Anzahl von 1 bis 999 eintragen.";
        return null;
    }

    void Drucken_Click(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        if (_a == null || Anzahl() is not {} n)
            return;
        // Fehler oder Erfolg unten im Fenster melden
        var fehler = EtikettDruckMac.Drucken(App.Db.HoleEinstellungen(), _layout, Texte(),
                                             Barcode(_a, _layout).code, n, Drucker);
        MeldungText.Text = fehler ?? (n == 1 ? "Etikett ist an den Drucker gegangen." : $"{n} Etiketten sind an den Drucker gegangen.");
    }

    /// <summary>Alle Artikel der Liste mit ihrer Anzahl, jeder mit seinem eigenen Etikett: Faltetikett für den Schmuck, Steinetikett fürs Döschen.</summary>
    async void AlleDrucken_Click(object? sender, Avalonia.Interactivity.RoutedEventArgs args)
    {
        if (Anzahl() is not {} anzahl)
            return;
        // For example, 3 labels each for 4 articles gives 12, the number shown in the question.
        var gesamt = anzahl * _artikel.Count;
        if (!await Meldung.Frage($"{gesamt} Etiketten für {_artikel.Count} Artikel drucken?", "Drucken", "Abbrechen", "BrataZa"))
            return;
        var e = App.Db.HoleEinstellungen();
        var gedruckt = 0;
        string? fehler = null;
        foreach (var a in _artikel)
        {
            var l = Etiketten.LayoutFuer(a, e);
            // Unlike Drucken_Click, each article uses its own layout and its computed texts, not
            // the boxes on screen.
            var texte = Etiketten.Texte(a, l, EtikettDruckMac.Kontext(a, e));
            fehler = EtikettDruckMac.Drucken(e, l, texte, Barcode(a, l).code, anzahl, Drucker);
            if (fehler != null)
                break;          // Drucker weg oder Fehler, der Rest würde dasselbe nochmal melden
            gedruckt++;
        }
        // gedruckt counts only the articles sent before the first error.
        MeldungText.Text = fehler != null ? $"{gedruckt} von {_artikel.Count} Artikeln gedruckt. {fehler}"
                                          : $"{gesamt} Etiketten für {_artikel.Count} Artikel sind an den Drucker gegangen.";
    }

    async void Einstellungen_Click(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        if (!await EtikettEinstellungenFenster.Zeigen(this))
            return;
        // Clearing the cache and the session printer makes the window use the logo and printer
        // from the changed settings.
        _logoCache = default;
        _sitzungsDrucker = null;
        DruckerFuellen();
        // Druckstärke, Feinjustierung, Logo und Firma kommen aus den Einstellungen
        if (_a != null)
        {
            // The layout, fields and preview are rebuilt because the changed settings can affect
            // all of them.
            Aufbauen();
            Aktualisieren(true);
        }
    }

    /// <summary>
    /// Closing ends the ShowDialog that Zeigen awaits, which then compares the values and saves.
    /// </summary>
    void Schliessen_Click(object? sender, Avalonia.Interactivity.RoutedEventArgs e) =>
        Close();
}
