/*
 * Builds the whole page of list and document editor in code. InitializeComponent adds local styles
 * for the classes Feld, Klein, Zahl and Text and for rows of the grid named Liste. It then puts
 * the list area from ListeAufbauen and the editor area from BelegAufbauen into one Panel, so both
 * share the same space and the editor, added second, is drawn above the list. Each builder creates
 * controls, wires their events to handler methods of this class, stores them in the fields and
 * passes them through Benannt, which also registers each name in _namen. The name scope is
 * attached and completed only after both builders have run.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Styling;

namespace BrataZa.Mac;

public partial class BelegSeite : UserControl
{
    /// <summary>
    /// Name scope that every Benannt call registers into. InitializeComponent attaches it to this
    /// control and completes it after the whole tree is built, so all Benannt calls must happen
    /// inside the builder methods it runs. Avalonia rejects registering a second control under an
    /// already used name, so every name passed to Benannt must be unique.
    /// </summary>
    private readonly NameScope _namen = new();

    /// <summary>
    /// All control fields start as null! and are assigned only inside the builder methods, so they
    /// are null until InitializeComponent has run.
    /// </summary>
    private DockPanel ListenBereich = null!, BelegBereich = null!;
    private TextBlock ListenTitel = null!, Anzahl = null!, FehlerText = null!, BelegTitel = null!, StatusText = null!, BezugText = null!,
        KategorieHinweis = null!, KundeFeldname = null!, KundeName = null!, KundeAnschrift = null!, DatumName = null!,
        RatenInfo = null!, RatenZinsHinweis = null!, SteuerHinweis = null!;
    /// <summary>
    /// Buttons that are kept in fields, typically so other code of the class can show, hide or
    /// enable them. Purely static buttons such as the close button or the arrow buttons are created
    /// inline and not kept.
    /// </summary>
    private Button NeuKnopf = null!, NeuMitKundeKnopf = null!, NeuOhneKundeKnopf = null!, AusgangKnopf = null!, LastschriftKnopf = null!,
        SammelKnopf = null!, AboListeKnopf = null!, PdfKnopf = null!, FestschreibenKnopf = null!, EmailKnopf = null!, SpeichernKnopf = null!,
        VerwerfenKnopf = null!, XRechnungKnopf = null!, WeiterAbKnopf = null!, WeiterLsKnopf = null!, WeiterReKnopf = null!,
        KorrigierenKnopf = null!, StornierenKnopf = null!, WareneingangKnopf = null!, KopierenKnopf = null!, AboKnopf = null!,
        KalkulationKnopf = null!, ProtokollKnopf = null!, LoeschenKnopf = null!, KundeWaehlenKnopf = null!, OhneKundeKnopf = null!,
        LieferantenArtikelKnopf = null!, FreiKnopf = null!;
    /// <summary>
    /// Of these check boxes, StorniertAnzeigen reacts through IsCheckedChanged and the other three
    /// through Click.
    /// </summary>
    private CheckBox StorniertAnzeigen = null!, RatenCheck = null!, FotosCheck = null!, BruttoCheck = null!;
    private ComboBox KategorieFilter = null!, KategorieAuswahl = null!, ZahlungsartAuswahl = null!, SteuerAuswahl = null!, FotoGroesseAuswahl = null!;
    private TextBox Filter = null!, KundennameFeld = null!, AnschriftFeld = null!, BetreffFeld = null!, ZielFeld = null!, SkontoFeld = null!,
        SkontoTageFeld = null!, RatenAnzahlFeld = null!, RatenZinsFeld = null!, KopftextFeld = null!, BeschreibungFeld = null!,
        RabattFeld = null!, FusstextFeld = null!;
    /// <summary>
    /// Liste is the read-only overview of documents; Positionen is the editable grid of the open
    /// document's lines.
    /// </summary>
    private DataGrid Liste = null!, Positionen = null!;
    private Border FehlerBand = null!, StatusBand = null!, RatenFelder = null!;
    private StackPanel KategorieBereich = null!, KundeKnoepfe = null!, OhneKundeFelder = null!, GueltigBereich = null!, LeistungVonBereich = null!,
        LeistungBisBereich = null!, RatenBereich = null!, FotosBereich = null!, Maske = null!, BeschreibungBereich = null!;
    private Grid ZahlungBereich = null!, SteuerBereich = null!, Summen = null!;
    private WrapPanel PositionsKnoepfe = null!;
    private CalendarDatePicker DatumFeld = null!, GueltigFeld = null!, LeistungFeld = null!, LeistungBisFeld = null!, RatenBeginnFeld = null!;

    // Aufbau der Oberfläche: links die Belegliste, darüber (zunächst verborgen) die Maske eines Belegs
    // --------------------------------------------------------------------
    private void InitializeComponent()
    {
        AddHandler(KeyDownEvent, Seite_KeyDown, RoutingStrategies.Direct | RoutingStrategies.Bubble);

        var feldStil = new Style(x => x.OfType<TextBlock>().Class("Feld"));
        feldStil.Setters.Add(new Setter(TextBlock.FontSizeProperty, 12d));
        feldStil.Setters.Add(new Setter(TextBlock.ForegroundProperty, new DynamicResourceExtension("TextLeise")));
        feldStil.Setters.Add(new Setter(Layoutable.MarginProperty, new Thickness(0, 0, 0, 3)));
        Styles.Add(feldStil);

        var kleinStil = new Style(x => x.OfType<Button>().Class("Klein"));
        kleinStil.Setters.Add(new Setter(TemplatedControl.PaddingProperty, new Thickness(10, 5, 10, 5)));
        Styles.Add(kleinStil);

        var zahlStil = new Style(x => x.OfType<DataGridCell>().Class("Zahl"));
        zahlStil.Setters.Add(new Setter(ContentControl.HorizontalContentAlignmentProperty, HorizontalAlignment.Right));
        Styles.Add(zahlStil);

        var textZeileStil = new Style(x => x.OfType<DataGridRow>().Class("Text"));
        textZeileStil.Setters.Add(new Setter(TemplatedControl.FontWeightProperty, FontWeight.SemiBold));
        textZeileStil.Setters.Add(new Setter(TemplatedControl.ForegroundProperty, new DynamicResourceExtension("MessingAufHell")));
        Styles.Add(textZeileStil);

        var listenZeileStil = new Style(x => x.OfType<DataGrid>().Name("Liste").Descendant().OfType<DataGridRow>());
        listenZeileStil.Setters.Add(new Setter(InputElement.CursorProperty, new Cursor(StandardCursorType.Hand)));
        Styles.Add(listenZeileStil);

        Content = new Panel { Children = { ListeAufbauen(), BelegAufbauen() } };

        NameScope.SetNameScope(this, _namen);
        _namen.Complete();
    }

    /// <summary>
    /// Builds the left list area as a DockPanel: the header bar and filter bar docked top, the
    /// footer docked bottom and the grid Liste added last. Liste therefore fills whatever space
    /// remains, because a DockPanel stretches its last child by default.
    /// </summary>
    private DockPanel ListeAufbauen()
    {
        // The Titel class has no local style in this control, so its look comes from styles
        // further up the tree.
        ListenTitel = Benannt(new TextBlock { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 8, 0) }, "ListenTitel");
        ListenTitel.Classes.Add("Titel");
        // The three new-document buttons carry the Messing style class and differ only in the
        // handler they start.
        NeuKnopf = Benannt(Knopf("+ Neu", Neu_Click, "Beginnt einen neuen Beleg.", "Messing"), "NeuKnopf");
        NeuMitKundeKnopf = Benannt(Knopf("Kunde wählen …", NeuMitKunde_Click, "Beginnt einen neuen Beleg und sucht gleich den Kunden dazu.", "Messing"), "NeuMitKundeKnopf");
        NeuOhneKundeKnopf = Benannt(Knopf("Ohne Kunde", NeuOhneKunde_Click, "Beginnt einen neuen Beleg ohne gespeicherten Kunden, z. B. für einen Barverkauf im Laden.", "Messing"), "NeuOhneKundeKnopf");
        // Docked top first, so it sits above the filter bar that is docked top after it.
        var kopfLeiste = Andocken(new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 8,
            Margin = new Thickness(0, 0, 0, 14),
            Children = { ListenTitel, NeuKnopf, NeuMitKundeKnopf, NeuOhneKundeKnopf }
        }, Dock.Top);

        // Docked right and added before the text box, so the check box and the category filter
        // line up from the right edge and Filter, the last child, takes the remaining width.
        StorniertAnzeigen = Benannt(Andocken(new CheckBox { Content = "Stornierte", Margin = new Thickness(12, 0, 0, 0) }, Dock.Right), "StorniertAnzeigen");
        // The check box, the category filter and the search text all call the same Filter_Changed.
        // Any of the three changes therefore goes through one place that rebuilds the list.
        StorniertAnzeigen.IsCheckedChanged += Filter_Changed;
        ToolTip.SetTip(StorniertAnzeigen, "Stornierte Rechnungen und Stornorechnungen anzeigen");
        // Hidden at first; with IsVisible false it takes no space in the filter bar until
        // something shows it.
        KategorieFilter = Benannt(Andocken(new ComboBox { Width = 200, Margin = new Thickness(12, 0, 0, 0), IsVisible = false }, Dock.Right), "KategorieFilter");
        KategorieFilter.SelectionChanged += Filter_Changed;
        ToolTip.SetTip(KategorieFilter, "Nur Rechnungen einer Kategorie zeigen");
        Filter = Benannt(new TextBox { Watermark = "Suchen (Nummer, Kunde, Betreff) …" }, "Filter");
        Filter.TextChanged += Filter_Changed;
        ToolTip.SetTip(Filter, "Nummer, Kunde, Betreff …");
        // Second top-docked child, so it lands directly below the header bar.
        var filterLeiste = Andocken(new DockPanel
        {
            Margin = new Thickness(0, 0, 0, 10),
            Children = { StorniertAnzeigen, KategorieFilter, Filter }
        }, Dock.Top);

        // Anzahl has no text here; Leise is another class without a local style.
        Anzahl = Benannt(new TextBlock(), "Anzahl");
        Anzahl.Classes.Add("Leise");
        // The margin is passed by name because the class argument is skipped, so this button gets
        // no style class, only a 2-pixel top margin.
        AusgangKnopf = Benannt(Knopf("Rechnungsausgangsliste für den Steuerberater …", Ausgang_Click,
            "Liste aller Rechnungen eines Zeitraums für den Steuerberater, auch als Excel-Datei.", rand: new Thickness(0, 2, 0, 0)), "AusgangKnopf");
        LastschriftKnopf = Benannt(Knopf("SEPA-Lastschriften einziehen …", Lastschrift_Click,
            "Erstellt die SEPA-Datei für alle offenen Lastschrift-Rechnungen. Die Datei laden Sie in Ihr Onlinebanking hoch."), "LastschriftKnopf");
        SammelKnopf = Benannt(Knopf("Sammelrechnung aus Lieferscheinen …", Sammel_Click,
            "Fasst die noch nicht abgerechneten Lieferscheine eines Kunden zu einer Rechnung zusammen, z. B. einmal im Monat.", rand: new Thickness(0, 2, 0, 0)), "SammelKnopf");
        AboListeKnopf = Benannt(Knopf("Abo-Rechnungen …", AboListe_Click, "Zeigt alle Abo-Rechnungen und erstellt die fälligen."), "AboListeKnopf");
        // Docked bottom, so the footer with the count and the report buttons stays under the grid
        // however tall the list is.
        var fussLeiste = Andocken(new StackPanel
        {
            Margin = new Thickness(0, 8, 0, 0),
            Spacing = 6,
            Children = { Anzahl, AusgangKnopf, LastschriftKnopf, SammelKnopf, AboListeKnopf }
        }, Dock.Bottom);

        // The grid is read-only and allows a single selected row; users may still resize, reorder
        // and sort its columns.
        Liste = Benannt(new DataGrid
        {
            IsReadOnly = true,
            CanUserResizeColumns = true,
            SelectionMode = DataGridSelectionMode.Single,
            CanUserReorderColumns = true,
            CanUserSortColumns = true,
            GridLinesVisibility = DataGridGridLinesVisibility.Horizontal
        }, "Liste");
        // Bound through DynamicResourceExtension rather than set once, so the background follows a
        // change of the Karte resource, such as a theme switch, while the page is open.
        Liste.Bind(TemplatedControl.BackgroundProperty, new DynamicResourceExtension("Karte"));
        // Registered with Direct and Bubble so the grid receives taps and key presses that bubble
        // up from its rows and cells as well as those aimed at the grid itself.
        Liste.AddHandler(TappedEvent, Liste_Tapped, RoutingStrategies.Direct | RoutingStrategies.Bubble);
        Liste.AddHandler(KeyDownEvent, Liste_KeyDown, RoutingStrategies.Direct | RoutingStrategies.Bubble);
        ToolTip.SetTip(Liste, "Anklicken öffnet den Beleg");
        // Each column binds the named property of the row item; Px columns keep a fixed pixel
        // width.
        Liste.Columns.Add(Spalte("Nummer", "Nummer", Px(130)));
        // The column shows DatumText but sorts by Beleg.Datum, so clicking the header orders by
        // the real date and not by the characters of the formatted text.
        Liste.Columns.Add(Spalte("Datum", "DatumText", Px(112), sortierung: "Beleg.Datum"));
        Liste.Columns.Add(Spalte("Kd.-Nr.", "Kundennummer", Px(85)));
        // Kunde, Ort and Betreff share the leftover width in the ratio 3 : 1.3 : 2. With 630
        // pixels left the total weight is 6.3, so they get 300, 130 and 200 pixels; the minimum
        // widths keep them usable on narrow windows.
        Liste.Columns.Add(Spalte("Kunde", "Kunde", Stern(3), minBreite: 180));
        Liste.Columns.Add(Spalte("Ort", "Ort", Stern(1.3), minBreite: 100));
        Liste.Columns.Add(Spalte("Betreff", "Betreff", Stern(2), minBreite: 120));
        // Netto and Brutto show formatted amounts but sort by the numeric sums, and the Zahl class
        // right-aligns their cells.
        Liste.Columns.Add(Spalte("Netto", "Netto", Px(115), zahl: true, sortierung: "Beleg.SummeNetto"));
        Liste.Columns.Add(Spalte("Brutto", "Brutto", Px(115), zahl: true, sortierung: "Beleg.SummeBrutto"));
        // The category column is created but hidden; switching IsVisible later shows it without
        // rebuilding the columns.
        var kategorieSpalte = Spalte("Kategorie", "Kategorie", Px(140));
        kategorieSpalte.IsVisible = false;
        Liste.Columns.Add(kategorieSpalte);
        Liste.Columns.Add(Spalte("Status", "Status", Px(120)));

        // The child order matters: kopfLeiste and filterLeiste dock top in that order, fussLeiste
        // docks bottom and Liste, being last, fills the rest.
        ListenBereich = Benannt(new DockPanel { Children = { kopfLeiste, filterLeiste, fussLeiste, Liste } }, "ListenBereich");
        return ListenBereich;
    }

    /// <summary>
    /// Builds the editor area: a top-docked button bar, an error band and a status band, then the
    /// form Maske inside a ScrollViewer. As the last DockPanel child the ScrollViewer fills the
    /// rest, so only the form scrolls while the bars stay in place.
    /// </summary>
    private DockPanel BelegAufbauen()
    {
        // Right and bottom spacing of 6 keeps gaps between buttons both within a row and between
        // rows when the WrapPanel wraps them.
        var standard = new Thickness(0, 0, 6, 6);
        // Passing null as the tooltip means Knopf sets none for this button.
        PdfKnopf = Benannt(Knopf("Vorschau", Pdf_Click, null, "Klein", standard), "PdfKnopf");
        FestschreibenKnopf = Benannt(Knopf("Drucken / PDF", Festschreiben_Click,
            "Rechnung drucken. Dabei bekommt sie ihre Rechnungsnummer und wird festgeschrieben (unveränderbar).", "Messing", standard), "FestschreibenKnopf");
        EmailKnopf = Benannt(Knopf("Per E-Mail …", Email_Click,
            "E-Mail mit dem Beleg als PDF-Anhang senden oder in der App „Mail“ öffnen", "Klein", standard), "EmailKnopf");
        SpeichernKnopf = Benannt(Knopf("Speichern", Speichern_Click,
            "Speichert den Beleg als Entwurf. Festgeschrieben wird er erst beim Drucken oder Senden.", "Klein", standard), "SpeichernKnopf");
        // A wider right margin of 18 leaves extra space after Verwerfen and splits the bar into
        // groups.
        VerwerfenKnopf = Benannt(Knopf("Verwerfen", Verwerfen_Click,
            "Verwirft Ihre Änderungen an diesem Beleg.", "Klein", new Thickness(0, 0, 18, 6)), "VerwerfenKnopf");
        XRechnungKnopf = Benannt(Knopf("XRechnung speichern …", XRechnung_Click,
            "E-Rechnung als XML-Datei für Behörden (Upload z. B. im Portal ZRE/OZG-RE)", "Klein", standard), "XRechnungKnopf");
        WeiterAbKnopf = Benannt(Knopf("→ Auftrag bestätigen", WeiterAb_Click,
            "Macht aus diesem Angebot eine Auftragsbestätigung. Alle Positionen werden übernommen.", "Klein", standard), "WeiterAbKnopf");
        WeiterLsKnopf = Benannt(Knopf("→ Lieferschein", WeiterLs_Click,
            "Macht aus diesem Auftrag einen Lieferschein.", "Klein", standard), "WeiterLsKnopf");
        WeiterReKnopf = Benannt(Knopf("→ Rechnung", WeiterRe_Click,
            "Macht aus diesem Beleg eine Rechnung. Bitte vor dem Drucken prüfen.", "Klein", standard), "WeiterReKnopf");
        KorrigierenKnopf = Benannt(Knopf("Korrigieren", Korrigieren_Click,
            "Storniert die Rechnung und öffnet eine Kopie als neuen Entwurf", "Klein", standard), "KorrigierenKnopf");
        StornierenKnopf = Benannt(Knopf("Stornieren", Stornieren_Click,
            "Storniert die festgeschriebene Rechnung mit einer Stornorechnung unter eigener Nummer. Löschen ist bei festgeschriebenen Rechnungen gesetzlich nicht erlaubt.", "Klein", standard), "StornierenKnopf");
        WareneingangKnopf = Benannt(Knopf("Wareneingang buchen", Wareneingang_Click,
            "Die Ware ist da: bucht alle Artikel dieser Bestellung mit ihren Mengen ins Lager.", "Klein", standard), "WareneingangKnopf");
        KopierenKnopf = Benannt(Knopf("Kopieren", Kopieren_Click,
            "Legt einen neuen Beleg mit denselben Positionen an, z. B. für eine Folgebestellung.", "Klein", standard), "KopierenKnopf");
        AboKnopf = Benannt(Knopf("Als Abo wiederholen …", Abo_Click,
            "Diese Rechnung regelmäßig neu erstellen (monatlich, vierteljährlich, halbjährlich oder jährlich)", "Klein", standard), "AboKnopf");
        KalkulationKnopf = Benannt(Knopf("Kalkulation öffnen", Kalkulation_Click,
            "Öffnet die Kalkulation, aus der dieser Beleg entstanden ist.", "Klein", standard), "KalkulationKnopf");
        ProtokollKnopf = Benannt(Knopf("Protokoll", Protokoll_Click,
            "Zeigt, wann der Beleg erstellt, gedruckt, gesendet oder geändert wurde.", "Klein", standard), "ProtokollKnopf");
        LoeschenKnopf = Benannt(Knopf("Löschen", Loeschen_Click,
            "Löscht den Entwurf. Festgeschriebene Belege lassen sich nicht löschen, nur stornieren.", "Klein", standard), "LoeschenKnopf");
        // The close button is neither stored in a field nor registered by name; only its click
        // handler refers to it.
        var schliessenKnopf = Knopf("✕ Schließen", Schliessen_Click, "Zurück zur Liste (Esc)", "Klein", standard);
        // A WrapPanel lets the many buttons flow onto further rows on narrow windows instead of
        // being cut off.
        var knopfLeiste = Andocken(new WrapPanel
        {
            Margin = new Thickness(0, 0, 0, 10),
            Children =
            {
                PdfKnopf, FestschreibenKnopf, EmailKnopf, SpeichernKnopf, VerwerfenKnopf, XRechnungKnopf, WeiterAbKnopf,
                WeiterLsKnopf, WeiterReKnopf, KorrigierenKnopf, StornierenKnopf, WareneingangKnopf, KopierenKnopf, AboKnopf,
                KalkulationKnopf, ProtokollKnopf, LoeschenKnopf, schliessenKnopf
            }
        }, Dock.Top);

        // The text colour is a fixed brush and not a theme resource, so it stays the same in light
        // and dark themes.
        FehlerText = Benannt(new TextBlock
        {
            Foreground = new ImmutableSolidColorBrush(0xFFB3261Eu),
            TextWrapping = TextWrapping.Wrap
        }, "FehlerText");
        // The error band starts hidden and, being docked top after the button bar, appears
        // directly below it when shown.
        FehlerBand = Benannt(Andocken(new Border
        {
            IsVisible = false,
            Background = new ImmutableSolidColorBrush(0xFFFBE9E7u),
            BorderBrush = new ImmutableSolidColorBrush(0xFFB3261Eu),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(4),
            Padding = new Thickness(12, 8, 12, 8),
            Margin = new Thickness(0, 0, 0, 10),
            Child = FehlerText
        }, Dock.Top), "FehlerBand");

        // The title font family comes from the Ueberschrift resource and can change at runtime;
        // size and weight are fixed here.
        BelegTitel = Benannt(new TextBlock { FontSize = 22, FontWeight = FontWeight.SemiBold }, "BelegTitel");
        BelegTitel.Bind(TextBlock.FontFamilyProperty, new DynamicResourceExtension("Ueberschrift"));
        // StatusText and BezugText sit in one horizontal row beside the title, centred on its
        // height; BezugText wraps when long.
        StatusText = Benannt(new TextBlock { VerticalAlignment = VerticalAlignment.Center }, "StatusText");
        StatusText.Classes.Add("Leise");
        BezugText = Benannt(new TextBlock { VerticalAlignment = VerticalAlignment.Center, TextWrapping = TextWrapping.Wrap }, "BezugText");
        BezugText.Classes.Add("Leise");

        // Feldname sets the Feld class, whose style adds a bottom margin of 3. The local margin of
        // 0 here overrides that style setter, so the label lines up with the combo box in a
        // horizontal row.
        var kategorieName = Feldname("Kategorie");
        kategorieName.VerticalAlignment = VerticalAlignment.Center;
        kategorieName.Margin = new Thickness(0);
        // Selection changes go to Kategorie_Changed, which is a different handler from the list's
        // category filter.
        KategorieAuswahl = Benannt(new ComboBox { Width = 240 }, "KategorieAuswahl");
        KategorieAuswahl.SelectionChanged += Kategorie_Changed;
        ToolTip.SetTip(KategorieAuswahl, "Interne Einordnung der Rechnung, z. B. für den Fremdenverkehrsbeitrag. Steht nicht auf der Rechnung und lässt sich auch später noch ändern.");
        KategorieHinweis = Benannt(new TextBlock
        {
            FontSize = 12,
            VerticalAlignment = VerticalAlignment.Center,
            Text = "nur intern, nicht auf der Rechnung"
        }, "KategorieHinweis");
        KategorieHinweis.Classes.Add("Leise");
        // The whole category row starts hidden and so takes no height in the status band until
        // shown.
        KategorieBereich = Benannt(new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 8,
            IsVisible = false,
            Children = { kategorieName, KategorieAuswahl, KategorieHinweis }
        }, "KategorieBereich");

        // The status band only gets corner radius, padding and margin here; its background is not
        // set in this method.
        StatusBand = Benannt(Andocken(new Border
        {
            CornerRadius = new CornerRadius(4),
            Padding = new Thickness(14, 10, 14, 10),
            Margin = new Thickness(0, 0, 0, 12),
            Child = new StackPanel
            {
                Spacing = 4,
                Children =
                {
                    new StackPanel { Orientation = Orientation.Horizontal, Spacing = 14, Children = { BelegTitel, StatusText, BezugText } },
                    KategorieBereich
                }
            }
        }, Dock.Top), "StatusBand");

        // Sections of the form in vertical order. Assignments such as BetreffFeld = Benannt(...)
        // inside the initializer store the field and insert the same control in one step.
        Maske = Benannt(new StackPanel
        {
            Spacing = 14,
            Margin = new Thickness(0, 0, 16, 24),
            Children =
            {
                KopfKartenAufbauen(),
                new StackPanel { Children = { Feldname("Betreff"), (BetreffFeld = Benannt(Textfeld(Kopf_Changed), "BetreffFeld")) } },
                ZahlungAufbauen(),
                RatenAufbauen(),
                SteuerAufbauen(),
                new StackPanel { Children = { Feldname("Einleitungstext"), (KopftextFeld = Benannt(MehrzeiligesFeld(Kopf_Changed), "KopftextFeld")) } },
                PositionenAufbauen(),
                BeschreibungAufbauen(),
                SchlussAufbauen()
            }
        }, "Maske");

        // The editor starts hidden; until it is shown, only the list area is visible in the shared
        // Panel.
        BelegBereich = Benannt(new DockPanel
        {
            IsVisible = false,
            Children = { knopfLeiste, FehlerBand, StatusBand, new ScrollViewer { Content = Maske } }
        }, "BelegBereich");
        return BelegBereich;
    }

    /// <summary>
    /// Builds the customer card in column 0 and the date card in column 2 of a three-column grid;
    /// the middle column is a fixed 24-pixel gap.
    /// </summary>
    private Grid KopfKartenAufbauen()
    {
        KundeWaehlenKnopf = Benannt(Knopf("Kunde wählen …", KundeWaehlen_Click,
            "Sucht den Kunden für diesen Beleg. Anschrift und Preise (Geschäfts- oder Endkunde) werden übernommen.", "Messing"), "KundeWaehlenKnopf");
        OhneKundeKnopf = Benannt(Knopf("ohne Kunde", OhneKunde_Click,
            "Beleg ohne gespeicherten Kunden, z. B. für einen Barverkauf im Laden.", "Klein"), "OhneKundeKnopf");
        // Docked right and added before KundeFeldname, so the buttons sit at the right edge and
        // the label, as the last child, fills the rest of the row.
        KundeKnoepfe = Benannt(Andocken(new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 6,
            Children = { KundeWaehlenKnopf, OhneKundeKnopf }
        }, Dock.Right), "KundeKnoepfe");
        KundeFeldname = Benannt(Feldname("Kunde"), "KundeFeldname");
        KundeFeldname.VerticalAlignment = VerticalAlignment.Center;
        KundeName = Benannt(new TextBlock { FontWeight = FontWeight.SemiBold, FontSize = 15, TextWrapping = TextWrapping.Wrap }, "KundeName");
        KundeAnschrift = Benannt(new TextBlock { TextWrapping = TextWrapping.Wrap }, "KundeAnschrift");
        KundeAnschrift.Classes.Add("Leise");
        // The free name and address fields both report through Kopf_Changed, like the other header
        // fields.
        KundennameFeld = Benannt(Textfeld(Kopf_Changed), "KundennameFeld");
        AnschriftFeld = Benannt(MehrzeiligesFeld(Kopf_Changed), "AnschriftFeld");
        // Holds the typed-in name and address for a document without a stored customer, beneath
        // the name and address texts of the card.
        OhneKundeFelder = Benannt(new StackPanel
        {
            Spacing = 4,
            Children =
            {
                Feldname("Name (z. B. bei Barverkauf, bis 250 € nicht nötig)"), KundennameFeld,
                Feldname("Anschrift"), AnschriftFeld
            }
        }, "OhneKundeFelder");
        // Platz with only a column index leaves the row at 0.
        var kundenKarte = Platz(new Border
        {
            Child = new StackPanel
            {
                Spacing = 6,
                Children = { new DockPanel { Children = { KundeKnoepfe, KundeFeldname } }, KundeName, KundeAnschrift, OhneKundeFelder }
            }
        }, 0);
        kundenKarte.Classes.Add("Karte");

        // All four date pickers share Datum_Changed, so one handler must tell from the sender
        // which date changed.
        DatumName = Benannt(Feldname("Belegdatum"), "DatumName");
        DatumFeld = Benannt(Datumsfeld(Datum_Changed), "DatumFeld");
        GueltigFeld = Benannt(Datumsfeld(Datum_Changed), "GueltigFeld");
        LeistungFeld = Benannt(Datumsfeld(Datum_Changed), "LeistungFeld");
        LeistungBisFeld = Benannt(Datumsfeld(Datum_Changed), "LeistungBisFeld");
        // The date grid has two equal columns with a 14-pixel gap at index 1: document date at
        // column 0 row 0, valid-until at column 2 row 0, service from at column 0 row 1 and
        // service to at column 2 row 1.
        GueltigBereich = Benannt(Platz(new StackPanel
        {
            Margin = new Thickness(0, 0, 0, 10),
            Children = { Feldname("Angebot gültig bis"), GueltigFeld }
        }, 2, 0), "GueltigBereich");
        LeistungVonBereich = Benannt(Platz(new StackPanel
        {
            Children = { Feldname("Leistungsdatum (leer = Belegdatum)"), LeistungFeld }
        }, 0, 1), "LeistungVonBereich");
        LeistungBisBereich = Benannt(Platz(new StackPanel
        {
            Children = { Feldname("Leistung bis (bei Zeitraum)"), LeistungBisFeld }
        }, 2, 1), "LeistungBisBereich");
        // Aligned to the top so the date card keeps its own height instead of stretching to a
        // taller customer card.
        var datumsKarte = Platz(new Border
        {
            VerticalAlignment = VerticalAlignment.Top,
            Child = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("*,14,*"),
                RowDefinitions = new RowDefinitions("Auto,Auto"),
                Children =
                {
                    Platz(new StackPanel { Margin = new Thickness(0, 0, 0, 10), Children = { DatumName, DatumFeld } }, 0, 0),
                    GueltigBereich, LeistungVonBereich, LeistungBisBereich
                }
            }
        }, 2);
        datumsKarte.Classes.Add("Karte");

        // Both cards take equal star shares of the width; the fixed 24-pixel column between them
        // is the gap.
        return new Grid { ColumnDefinitions = new ColumnDefinitions("*,24,*"), Children = { kundenKarte, datumsKarte } };
    }

    /// <summary>
    /// Builds the payment row: four equal star columns at indices 0, 2, 4 and 6 with 12-pixel gaps
    /// at the odd indices.
    /// </summary>
    private Grid ZahlungAufbauen()
    {
        ZahlungsartAuswahl = Benannt(new ComboBox { HorizontalAlignment = HorizontalAlignment.Stretch }, "ZahlungsartAuswahl");
        ZahlungsartAuswahl.SelectionChanged += Zahlungsart_Changed;
        // Zahlenfeld only right-aligns the text; nothing here restricts input to digits, so
        // reading a number from these fields has to cope with any text.
        ZielFeld = Benannt(Zahlenfeld(Kopf_Changed), "ZielFeld");
        SkontoFeld = Benannt(Zahlenfeld(Kopf_Changed), "SkontoFeld");
        SkontoTageFeld = Benannt(Zahlenfeld(Kopf_Changed), "SkontoTageFeld");
        ZahlungBereich = Benannt(new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,12,*,12,*,12,*"),
            Children =
            {
                Platz(new StackPanel { Children = { Feldname("Zahlungsart"), ZahlungsartAuswahl } }, 0),
                Platz(new StackPanel { Children = { Feldname("Zahlungsziel (Tage)"), ZielFeld } }, 2),
                Platz(new StackPanel { Children = { Feldname("Skonto %"), SkontoFeld } }, 4),
                Platz(new StackPanel { Children = { Feldname("Skonto innerhalb (Tage)"), SkontoTageFeld } }, 6)
            }
        }, "ZahlungBereich");
        return ZahlungBereich;
    }

    /// <summary>
    /// Builds the instalment block: a check box and, below it, the card with count, start date,
    /// interest rate and the two info texts.
    /// </summary>
    private StackPanel RatenAufbauen()
    {
        RatenCheck = Benannt(new CheckBox { Content = "Ratenzahlung" }, "RatenCheck");
        // Click is raised by a user click, not when IsChecked is set from code, so filling the
        // form programmatically does not run Raten_Click.
        RatenCheck.Click += Raten_Click;
        ToolTip.SetTip(RatenCheck, "Der Kunde zahlt die Rechnung in monatlichen Raten. Es bleibt eine Rechnung; der Ratenplan wird mitgedruckt.");
        // Count and interest share Raten_TextChanged; the start date has its own handler because a
        // date picker reports changes through a different event.
        RatenAnzahlFeld = Benannt(Zahlenfeld(Raten_TextChanged), "RatenAnzahlFeld");
        RatenBeginnFeld = Benannt(Datumsfeld(RatenBeginn_Changed), "RatenBeginnFeld");
        RatenZinsFeld = Benannt(Zahlenfeld(Raten_TextChanged), "RatenZinsFeld");
        // RatenInfo starts empty.
        RatenInfo = Benannt(new TextBlock
        {
            Margin = new Thickness(0, 6, 0, 0),
            TextWrapping = TextWrapping.Wrap,
            FontWeight = FontWeight.SemiBold
        }, "RatenInfo");
        // This notice is fixed text with the Leise class and is not bound to any value.
        RatenZinsHinweis = Benannt(new TextBlock
        {
            Margin = new Thickness(0, 4, 0, 0),
            TextWrapping = TextWrapping.Wrap,
            Text = "Hinweis: Mit Zinsen ist eine Ratenzahlung an Privatkunden ein Verbraucherkredit. Dann gelten zusätzliche Pflichten (z. B. schriftlicher Vertrag, Widerrufsbelehrung). Bitte vor dem ersten Einsatz mit Steuerberater oder Anwalt klären."
        }, "RatenZinsHinweis");
        RatenZinsHinweis.Classes.Add("Leise");
        // RatenFelder is a separate named Border inside RatenBereich, so the input card can be
        // hidden while the check box stays visible.
        RatenFelder = Benannt(new Border
        {
            Padding = new Thickness(12, 8, 12, 8),
            Child = new StackPanel
            {
                Children =
                {
                    new Grid
                    {
                        // Three equal columns at indices 0, 2 and 4 with 12-pixel gaps.
                        ColumnDefinitions = new ColumnDefinitions("*,12,*,12,*"),
                        Children =
                        {
                            Platz(new StackPanel { Children = { Feldname("Anzahl Raten (monatlich)"), RatenAnzahlFeld } }, 0),
                            Platz(new StackPanel { Children = { Feldname("Erste Rate am"), RatenBeginnFeld } }, 2),
                            Platz(new StackPanel { Children = { Feldname("Zinsen % pro Jahr (leer = zinsfrei)"), RatenZinsFeld } }, 4)
                        }
                    },
                    RatenInfo, RatenZinsHinweis
                }
            }
        }, "RatenFelder");
        RatenFelder.Classes.Add("Karte");
        RatenBereich = Benannt(new StackPanel { Spacing = 6, Children = { RatenCheck, RatenFelder } }, "RatenBereich");
        return RatenBereich;
    }

    /// <summary>
    /// Builds the tax row: the tax combo box stretches in the star column, and the Auto column
    /// holds the photo options and the gross-price check box, sized to their content.
    /// </summary>
    private Grid SteuerAufbauen()
    {
        SteuerAuswahl = Benannt(new ComboBox { HorizontalAlignment = HorizontalAlignment.Stretch }, "SteuerAuswahl");
        SteuerAuswahl.SelectionChanged += Steuer_SelectionChanged;

        // Like the other check boxes in the form, it reacts through Click and so only to user
        // clicks.
        FotosCheck = Benannt(new CheckBox { Content = "Artikelfotos drucken", VerticalAlignment = VerticalAlignment.Center }, "FotosCheck");
        FotosCheck.Click += Fotos_Click;
        ToolTip.SetTip(FotosCheck, "Fotos der Artikel links neben dem Text, wie im Katalog; zu sehen auch in der PDF-Vorschau.");
        // Each size item carries a string in Tag that the change handler can read. No item is
        // selected here, so the combo box starts empty.
        FotoGroesseAuswahl = Benannt(new ComboBox
        {
            Width = 140,
            Items =
            {
                new ComboBoxItem { Content = "Klein (3 cm)", Tag = "30" },
                new ComboBoxItem { Content = "Mittel (4 cm)", Tag = "40" },
                new ComboBoxItem { Content = "Groß (5 cm)", Tag = "50" }
            }
        }, "FotoGroesseAuswahl");
        FotoGroesseAuswahl.SelectionChanged += FotoGroesse_Changed;
        ToolTip.SetTip(FotoGroesseAuswahl, "Größe der Fotos im Ausdruck");
        FotosBereich = Benannt(new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 10,
            Children = { FotosCheck, FotoGroesseAuswahl }
        }, "FotosBereich");
        // Wired through Click, so setting IsChecked from code does not run Brutto_Click.
        BruttoCheck = Benannt(new CheckBox { Content = "Preise inkl. MwSt. (Endkundenpreise)" }, "BruttoCheck");
        BruttoCheck.Click += Brutto_Click;
        ToolTip.SetTip(BruttoCheck, "Mit Haken stehen die Preise inklusive MwSt. im Beleg, wie bei Endkunden üblich.");

        // Bottom alignment lines up the check boxes with the combo box and not with its label.
        SteuerBereich = Benannt(new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto"),
            Children =
            {
                Platz(new StackPanel { Margin = new Thickness(0, 0, 12, 0), Children = { Feldname("Umsatzsteuer"), SteuerAuswahl } }, 0),
                Platz(new StackPanel
                {
                    VerticalAlignment = VerticalAlignment.Bottom,
                    Spacing = 6,
                    Children = { FotosBereich, BruttoCheck }
                }, 1)
            }
        }, "SteuerBereich");
        return SteuerBereich;
    }

    /// <summary>
    /// Builds the lines card: a top-docked WrapPanel with the heading and line buttons, and the
    /// Positionen grid filling the rest of the card.
    /// </summary>
    private Border PositionenAufbauen()
    {
        // The same right-and-bottom spacing as in the editor button bar, so wrapped button rows
        // keep their gaps.
        var standard = new Thickness(0, 0, 6, 6);
        LieferantenArtikelKnopf = Benannt(Knopf("+ Artikel des Lieferanten …", LieferantenArtikel_Click,
            "Alle Artikel dieses Lieferanten zeigen und Mengen eintragen", "Messing", standard), "LieferantenArtikelKnopf");
        FreiKnopf = Benannt(Knopf("+ Freie Position", FreiHinzu_Click,
            "Fügt eine Position ohne Artikel ein. Text und Preis tragen Sie selbst ein.", "Klein", standard), "FreiKnopf");
        // The heading and the Artikel, Textzeile, up, down and remove buttons are created inline
        // and not stored, because nothing else needs to reach them.
        PositionsKnoepfe = Benannt(Andocken(new WrapPanel
        {
            Margin = new Thickness(14, 12, 14, 6),
            Children =
            {
                new TextBlock
                {
                    Text = "Positionen",
                    FontWeight = FontWeight.SemiBold,
                    VerticalAlignment = VerticalAlignment.Center,
                    Margin = new Thickness(0, 0, 16, 6)
                },
                LieferantenArtikelKnopf,
                Knopf("+ Artikel", ArtikelHinzu_Click, "Artikel aus dem Artikelstamm suchen", "Messing", standard),
                FreiKnopf,
                Knopf("+ Textzeile", TextHinzu_Click, "Überschrift oder Hinweis ohne Betrag", "Klein", standard),
                Knopf("↑", Hoch_Click, "Nach oben", "Klein", standard),
                Knopf("↓", Runter_Click, "Nach unten", "Klein", standard),
                Knopf("Entfernen", Entfernen_Click, "Entfernt die markierte Position aus dem Beleg.", "Klein", standard)
            }
        }, Dock.Top), "PositionsKnoepfe");

        // Not read-only, so cells can be edited. Sorting is off, so the displayed order stays the
        // order of the bound items and the up and down buttons show their effect.
        Positionen = Benannt(new DataGrid
        {
            MinHeight = 180,
            CanUserSortColumns = false,
            CanUserResizeColumns = true,
            GridLinesVisibility = DataGridGridLinesVisibility.Horizontal
        }, "Positionen");
        // LoadingRow lets code set up each row as it is created. PreparingCellForEdit and
        // CellEditEnding bracket every cell edit.
        Positionen.SelectionChanged += Positionen_SelectionChanged;
        Positionen.LoadingRow += Positionen_LoadingRow;
        Positionen.PreparingCellForEdit += Positionen_PreparingCellForEdit;
        Positionen.CellEditEnding += Positionen_CellEditEnding;
        // Line number, article number and total are read-only, so they change only through code
        // and never by typing in the cell.
        Positionen.Columns.Add(Spalte("Pos.", "Nr", Px(66), nurLesen: true));
        Positionen.Columns.Add(Spalte("Art.-Nr.", "Artikelnummer", Px(110), nurLesen: true));
        // Bezeichnung is the only star column and so takes all width left over by the fixed
        // columns, but never less than 200 pixels.
        Positionen.Columns.Add(Spalte("Bezeichnung", "Bezeichnung", Stern(1), minBreite: 200));
        Positionen.Columns.Add(Spalte("Menge", "Menge", Px(80), zahl: true));
        Positionen.Columns.Add(Spalte("Einheit", "Einheit", Px(90)));
        Positionen.Columns.Add(Spalte("Einzelpreis", "Einzelpreis", Px(116), zahl: true));
        Positionen.Columns.Add(Spalte("Rabatt %", "Rabatt", Px(96), zahl: true));
        Positionen.Columns.Add(Spalte("MwSt %", "MwSt", Px(90), zahl: true));
        Positionen.Columns.Add(Spalte("Gesamt", "Gesamt", Px(120), zahl: true, nurLesen: true));

        // Zero padding lets the grid reach the edges of the card.
        var karte = new Border
        {
            Padding = new Thickness(0),
            Child = new DockPanel { Children = { PositionsKnoepfe, Positionen } }
        };
        karte.Classes.Add("Karte");
        return karte;
    }

    /// <summary>
    /// Builds the long-text field for the selected line, hidden at first so it takes no space until
    /// shown.
    /// </summary>
    private StackPanel BeschreibungAufbauen()
    {
        BeschreibungFeld = Benannt(MehrzeiligesFeld(Beschreibung_Changed), "BeschreibungFeld");
        BeschreibungBereich = Benannt(new StackPanel
        {
            IsVisible = false,
            Children = { Feldname("Langtext zur markierten Position"), BeschreibungFeld }
        }, "BeschreibungBereich");
        return BeschreibungBereich;
    }

    /// <summary>
    /// Builds the closing row: discount and closing text on the left, and the totals box in a fixed
    /// 340-pixel column on the right after a 24-pixel gap.
    /// </summary>
    private Grid SchlussAufbauen()
    {
        // Built directly instead of through Zahlenfeld so it can have a fixed width of 90 and left
        // alignment; it still right-aligns its text like a number field.
        RabattFeld = Benannt(new TextBox
        {
            Width = 90,
            HorizontalAlignment = HorizontalAlignment.Left,
            HorizontalContentAlignment = HorizontalAlignment.Right
        }, "RabattFeld");
        // Rabatt_Changed is separate from Kopf_Changed, so a change of the document discount is
        // handled on its own path.
        RabattFeld.TextChanged += Rabatt_Changed;
        var schlusstextName = Feldname("Schlusstext");
        // The top margin of 8 separates this label from the discount field above, and this local
        // value overrides the Feld style margin.
        schlusstextName.Margin = new Thickness(0, 8, 0, 3);
        FusstextFeld = Benannt(MehrzeiligesFeld(Kopf_Changed), "FusstextFeld");

        // Summen gets only its two columns here; rows and cells are not added in this method.
        Summen = Benannt(new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") }, "Summen");
        SteuerHinweis = Benannt(new TextBlock
        {
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 8, 0, 0),
            FontSize = 11
        }, "SteuerHinweis");
        SteuerHinweis.Classes.Add("Leise");
        // Top alignment keeps the totals box at its own height beside a taller left column.
        var summenRahmen = Platz(new Border
        {
            CornerRadius = new CornerRadius(6),
            Padding = new Thickness(14, 10, 14, 10),
            VerticalAlignment = VerticalAlignment.Top,
            Margin = new Thickness(0, 8, 0, 0),
            Child = new StackPanel { Children = { Summen, SteuerHinweis } }
        }, 2);
        // Background from the Flaeche resource, bound dynamically so it follows theme changes.
        summenRahmen.Bind(Border.BackgroundProperty, new DynamicResourceExtension("Flaeche"));

        return new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,24,340"),
            Children =
            {
                Platz(new StackPanel
                {
                    Spacing = 4,
                    Children = { Feldname("Rabatt auf den ganzen Beleg (%)"), RabattFeld, schlusstextName, FusstextFeld }
                }, 0),
                summenRahmen
            }
        };
    }

    // Bausteine
    // --------------------------------------------------------------------
    private T Benannt<T>(T element, string name) where T : Control
    {
        // Sets the control's Name and registers it in _namen, then returns it so calls can be
        // nested inline. A name already in use makes Register fail.
        element.Name = name;
        _namen.Register(name, element);
        return element;
    }

    private static T Andocken<T>(T element, Dock seite) where T : Control
    {
        // Sets the attached Dock value, which only a parent DockPanel reads, and returns the same
        // control for nesting.
        DockPanel.SetDock(element, seite);
        return element;
    }

    private static T Platz<T>(T element, int spalte, int zeile = 0) where T : Control
    {
        // Sets the attached grid column and row, which only a parent Grid reads; with the row
        // argument left out the control goes to row 0.
        Grid.SetColumn(element, spalte);
        Grid.SetRow(element, zeile);
        return element;
    }

    private static TextBlock Feldname(string text)
    {
        // The Feld class picks up the style from InitializeComponent: font size 12, the TextLeise
        // foreground resource and a 3-pixel bottom margin.
        var feld = new TextBlock { Text = text };
        feld.Classes.Add("Feld");
        return feld;
    }

    private static Button Knopf(string text, EventHandler<RoutedEventArgs> klick, string? tipp = null, string? klasse = null, Thickness? rand = null)
    {
        // Optional parts are applied only when given: style class, margin, click handler and
        // tooltip. With none of them the button keeps its default look and has no tooltip.
        var knopf = new Button { Content = text };
        if (klasse is not null) knopf.Classes.Add(klasse);
        // The pattern match unpacks the nullable Thickness, so the margin is set only when one was
        // passed.
        if (rand is { } r) knopf.Margin = r;
        knopf.Click += klick;
        if (tipp is not null) ToolTip.SetTip(knopf, tipp);
        return knopf;
    }

    private static TextBox Textfeld(EventHandler<TextChangedEventArgs> geaendert)
    {
        // Every text field helper hooks the handler onto TextChanged, which also fires when code
        // sets Text. Filling a form from code therefore runs these handlers too.
        var feld = new TextBox();
        feld.TextChanged += geaendert;
        return feld;
    }

    private static TextBox MehrzeiligesFeld(EventHandler<TextChangedEventArgs> geaendert)
    {
        // AcceptsReturn lets Enter insert a line break instead of reaching other key handlers. The
        // minimum height keeps about two lines visible when the field is empty.
        var feld = new TextBox { AcceptsReturn = true, TextWrapping = TextWrapping.Wrap, MinHeight = 54 };
        feld.TextChanged += geaendert;
        return feld;
    }

    private static TextBox Zahlenfeld(EventHandler<TextChangedEventArgs> geaendert)
    {
        // Only the alignment sets this apart from Textfeld; input is not checked.
        var feld = new TextBox { HorizontalContentAlignment = HorizontalAlignment.Right };
        feld.TextChanged += geaendert;
        return feld;
    }

    private static CalendarDatePicker Datumsfeld(EventHandler<SelectionChangedEventArgs> geaendert)
    {
        // SelectedDateChanged also fires when code sets the date, just like TextChanged on the
        // text fields.
        var feld = new CalendarDatePicker { HorizontalAlignment = HorizontalAlignment.Stretch };
        feld.SelectedDateChanged += geaendert;
        return feld;
    }

    /// <summary>
    /// A plain pixel width.
    /// </summary>
    private static DataGridLength Px(double breite) => new(breite);

    /// <summary>
    /// A star width: the value is a share of the width left after pixel and auto columns, weighed
    /// against the other star columns.
    /// </summary>
    private static DataGridLength Stern(double anteil) => new(anteil, DataGridLengthUnitType.Star);

    private static DataGridTextColumn Spalte(string kopf, string pfad, DataGridLength breite, double? minBreite = null,
        bool zahl = false, bool nurLesen = false, string? sortierung = null)
    {
        // The binding path is resolved against each row item, so it names a property of the row
        // object and not of this page.
        var spalte = new DataGridTextColumn { Header = kopf, Binding = new Binding(pfad), Width = breite };
        if (nurLesen) spalte.IsReadOnly = true;
        if (minBreite is { } min) spalte.MinWidth = min;
        // With SortMemberPath set, a header click sorts by that property path instead of by the
        // displayed binding.
        if (sortierung is not null) spalte.SortMemberPath = sortierung;
        // The Zahl class selects the DataGridCell style from InitializeComponent that right-aligns
        // cell content.
        if (zahl) spalte.CellStyleClasses.Add("Zahl");
        return spalte;
    }
}
