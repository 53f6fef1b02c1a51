/*
 * Builds the entire user interface of the purchase page in code, with no markup file.
 * InitializeComponent registers local styles, then stacks a header bar above a single Panel that
 * holds both the overview area and the edit area. Because the two areas overlap, only their
 * IsVisible flags decide which one shows, and the overview starts as the visible one. Each control
 * a handler needs is stored in a field and registered under the same name in one NameScope through
 * Benennen. That scope is attached to the page and completed only after every builder has run.
 * Click, text, checked, date and key handlers are attached here while the controls are built.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Styling;
using BrataZa.Core;

namespace BrataZa.Mac;

/// <summary>
/// Bildschirmseite "Edelmetallankauf" — Ankauf von Altgold, -silber, -platin und
/// -palladium. Ablauf:
///
/// 1. Neuer Ankauf → Gewichte je Metall eintragen, Verkäufer angeben
///    (Geschäftskunde: Gold bleibt netto nach § 13b UStG, auf Silber, Platin und
///    Palladium kommen 19 % Umsatzsteuer dazu)
/// 2. Ankaufangebot (vorläufige Gutschrift) drucken oder per E-Mail senden
/// 3. Nach der Analyse der Scheideanstalt: Feinmetall in Gramm je Metall nachtragen
/// 4. „Endgültige Gutschrift erstellen" — fortlaufende Nummer, danach nicht mehr
///    änderbar; Stornieren kennzeichnet sie nur (GoBD)
/// </summary>
public partial class AnkaufSeite : UserControl
{
    /// <summary>
    /// Every field below is assigned only by the builder methods called from InitializeComponent,
    /// so each is null until InitializeComponent has run.
    /// </summary>
    private StackPanel UebersichtKnoepfe;
    private StackPanel BearbeitenKnoepfe;
    private Button KundeKnopf;
    private Button NeuerKundeKnopf;
    private Button ZurUebersichtKnopf;
    private Button AnkaufbuchKnopf;
    private DockPanel UebersichtBereich;
    private TextBlock UebersichtHinweis;
    /// <summary>
    /// Read-only list of all purchases shown in the overview area; not to be confused with Tabelle,
    /// the editable grid of material lines in the edit area.
    /// </summary>
    private DataGrid AnkaufTabelle;
    private DockPanel BearbeitenBereich;
    private Button VorschauKnopf;
    private Button EmailKnopf;
    private Button SpeichernKnopf;
    private Button FestschreibenKnopf;
    private Button LoeschenKnopf;
    private Button StornierenKnopf;
    private TextBlock ListenHinweis;
    private TextBlock SummeText;
    private TextBlock SummeTitel;
    private TextBlock SummeZusatz;
    private TextBlock KursZeile;
    private DataGrid Tabelle;
    private Border StatusBand;
    private TextBlock StatusTitel;
    private TextBlock StatusText;
    private StackPanel Maske;
    private TextBox NameFeld;
    private TextBox AnschriftFeld;
    private CheckBox UnternehmerFeld;
    private StackPanel SteuerMaske;
    private TextBox SteuerNrFeld;
    private TextBox AusweisFeld;
    private CalendarDatePicker DatumFeld;
    private TextBox KursGoldFeld;
    private TextBox KursPlatinFeld;
    private TextBox AbzugFeld;
    private TextBox KursSilberFeld;
    private TextBox KursPalladiumFeld;
    private TextBlock KurseStandText;
    private Button KurseHolenKnopf;
    /// <summary>
    /// Holds the four fine-metal fields and the assay note; it is built collapsed, since an
    /// Expander's IsExpanded defaults to false.
    /// </summary>
    private Expander AnalyseKlappe;
    private TextBox AnalyseGoldFeld;
    private TextBox AnalysePlatinFeld;
    private TextBox AnalyseSilberFeld;
    private TextBox AnalysePalladiumFeld;
    private TextBox AnalyseHinweisFeld;
    private RadioButton BarFeld;
    private RadioButton UeberweisungFeld;
    private StackPanel BankMaske;
    private TextBox IbanFeld;
    private TextBox KontoinhaberFeld;
    private TextBox BemerkungFeld;
    private Border HinweisBand;
    private TextBlock HinweisText;
    private Border FehlerBand;
    private TextBlock FehlerText;

    /// <summary>
    /// Styles are registered before any control is created, and the scope is attached and completed
    /// only at the end, after every builder has registered its names. Registering after Complete
    /// would throw, so any new named control must be built inside one of these builders. The header
    /// is docked to the top. The Panel of areas is the DockPanel's last child, so it fills the
    /// remaining space.
    /// </summary>
    private void InitializeComponent()
    {
        var namen = new NameScope();

        KeyDown += Seite_KeyDown;
        StileAnlegen();

        var seite = new DockPanel();
        seite.Children.Add(KopfleisteAnlegen(namen));

        var bereiche = new Panel();
        bereiche.Children.Add(UebersichtAnlegen(namen));
        bereiche.Children.Add(BearbeitenAnlegen(namen));
        seite.Children.Add(bereiche);

        Content = seite;

        NameScope.SetNameScope(this, namen);
        namen.Complete();
    }

    /// <summary>
    /// Styles added to the page's own Styles apply to all descendants of this page. A control opts
    /// in by carrying the matching class name, e.g. "Feld", "Abschnitt", "Zahl", "Link". Classes
    /// such as "Titel", "Leise", "Messing" and "Karte" are also used below but get no style here.
    /// </summary>
    private void StileAnlegen()
    {
        // Small caption above an input. The foreground comes from the "TextLeise" resource, looked
        // up once while this style is built.
        Styles.Add(new Style(x => x.OfType<TextBlock>().Class("Feld"))
        {
            Setters =
            {
                new Setter(TextBlock.FontSizeProperty, 12d),
                new Setter(TextBlock.ForegroundProperty, Ressource("TextLeise")),
                new Setter(Layoutable.MarginProperty, new Thickness(0, 10, 0, 3)),
            }
        });
        // Section heading with 18 units of space above it. A control that sets Margin locally, as
        // the first "Verkäufer" heading does, overrides this setter.
        Styles.Add(new Style(x => x.OfType<TextBlock>().Class("Abschnitt"))
        {
            Setters =
            {
                new Setter(TextBlock.FontFamilyProperty, Ressource("Ueberschrift")),
                new Setter(TextBlock.FontSizeProperty, 15d),
                new Setter(TextBlock.FontWeightProperty, FontWeight.SemiBold),
                new Setter(Layoutable.MarginProperty, new Thickness(0, 18, 0, 0)),
            }
        });
        // Right-aligns the text of number inputs; Eingabe adds this class when called with zahl:
        // true.
        Styles.Add(new Style(x => x.OfType<TextBox>().Class("Zahl"))
        {
            Setters = { new Setter(TextBox.TextAlignmentProperty, TextAlignment.Right) }
        });
        Styles.Add(new Style(x => x.OfType<Button>().Class("Klein"))
        {
            Setters = { new Setter(TemplatedControl.PaddingProperty, new Thickness(10, 5, 10, 5)) }
        });
        // Makes a button look like a text link: transparent background, no border, a hand cursor
        // and the "MessingAufHell" foreground.
        Styles.Add(new Style(x => x.OfType<Button>().Class("Link"))
        {
            Setters =
            {
                new Setter(TemplatedControl.BackgroundProperty, Brushes.Transparent),
                new Setter(TemplatedControl.BorderThicknessProperty, new Thickness(0)),
                new Setter(TemplatedControl.PaddingProperty, new Thickness(0, 4, 0, 4)),
                new Setter(TemplatedControl.ForegroundProperty, Ressource("MessingAufHell")),
                new Setter(InputElement.CursorProperty, new Cursor(StandardCursorType.Hand)),
            }
        });
        // The selector reaches the ContentPresenter inside the button's template only while the
        // pointer is over a link button. It keeps the background transparent in that state and
        // switches the text to the "Text" resource.
        Styles.Add(new Style(x => x.OfType<Button>().Class("Link").Class(":pointerover").Template().OfType<ContentPresenter>())
        {
            Setters =
            {
                new Setter(ContentPresenter.BackgroundProperty, Brushes.Transparent),
                new Setter(ContentPresenter.ForegroundProperty, Ressource("Text")),
            }
        });
        // Same template-level match for disabled link buttons, so they keep a transparent
        // background too.
        Styles.Add(new Style(x => x.OfType<Button>().Class("Link").Class(":disabled").Template().OfType<ContentPresenter>())
        {
            Setters = { new Setter(ContentPresenter.BackgroundProperty, Brushes.Transparent) }
        });
        // Right-aligns grid cells whose column lists "Zahl" in CellStyleClasses, e.g. the
        // Gutschrift columns.
        Styles.Add(new Style(x => x.OfType<DataGridCell>().Class("Zahl"))
        {
            Setters = { new Setter(ContentControl.HorizontalContentAlignmentProperty, HorizontalAlignment.Right) }
        });
    }

    /// <summary>
    /// Header bar shared by both areas. Two button groups sit on the left and two links sit on the
    /// right; which ones show depends on their IsVisible flags.
    /// </summary>
    private DockPanel KopfleisteAnlegen(NameScope namen)
    {
        // LastChildFill is false, so the last child added (the Ankaufbuch link) is not stretched
        // over the free middle space.
        var kopf = new DockPanel { Margin = new Thickness(0, 0, 0, 14), LastChildFill = false };
        DockPanel.SetDock(kopf, Dock.Top);

        var titel = new TextBlock
        {
            Text = "Edelmetallankauf",
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 18, 0)
        };
        titel.Classes.Add("Titel");
        // Left-docked children are placed from the left edge in the order they are added: title,
        // then the overview buttons, then the edit buttons.
        DockPanel.SetDock(titel, Dock.Left);
        kopf.Children.Add(titel);

        // Holds only the "new purchase" button and starts visible, matching the overview area,
        // which also starts visible.
        UebersichtKnoepfe = Benennen(namen, new StackPanel { Orientation = Orientation.Horizontal }, "UebersichtKnoepfe");
        DockPanel.SetDock(UebersichtKnoepfe, Dock.Left);
        var neuKnopf = Knopf("+ Neuer Ankauf", "Messing", Neu_Click,
            "Beginnt einen neuen Ankauf: Gewichte eintragen, Verkäufer angeben, Ankaufangebot drucken.");
        neuKnopf.VerticalAlignment = VerticalAlignment.Center;
        UebersichtKnoepfe.Children.Add(neuKnopf);
        kopf.Children.Add(UebersichtKnoepfe);

        // Starts hidden, like the edit area it belongs to.
        BearbeitenKnoepfe = Benennen(namen, new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 8,
            IsVisible = false
        }, "BearbeitenKnoepfe");
        DockPanel.SetDock(BearbeitenKnoepfe, Dock.Left);
        KundeKnopf = Benennen(namen, Knopf("Aus Adressen wählen …", "Messing", Kunde_Click,
            "Verkäufer aus Ihren Adressen übernehmen: Name, Anschrift und Bankverbindung."), "KundeKnopf");
        KundeKnopf.VerticalAlignment = VerticalAlignment.Center;
        BearbeitenKnoepfe.Children.Add(KundeKnopf);
        NeuerKundeKnopf = Benennen(namen, Knopf("+ Neuer Kunde …", "Messing", NeuerKunde_Click,
            "Legt den Verkäufer als neuen Kunden in den Adressen an und übernimmt ihn gleich in den Ankauf."), "NeuerKundeKnopf");
        NeuerKundeKnopf.VerticalAlignment = VerticalAlignment.Center;
        BearbeitenKnoepfe.Children.Add(NeuerKundeKnopf);
        kopf.Children.Add(BearbeitenKnoepfe);

        ZurUebersichtKnopf = Benennen(namen, Knopf("← Zur Übersicht aller Ankäufe", "Link", Uebersicht_Click,
            "Zurück zur Liste aller Ankäufe und Gutschriften (Esc)."), "ZurUebersichtKnopf");
        // Right-docked children are placed from the right edge inward in the order they are added.
        // This link therefore sits outermost, with the Ankaufbuch link to its left.
        DockPanel.SetDock(ZurUebersichtKnopf, Dock.Right);
        ZurUebersichtKnopf.VerticalAlignment = VerticalAlignment.Center;
        // Hidden at start, because the page opens on the overview.
        ZurUebersichtKnopf.IsVisible = false;
        kopf.Children.Add(ZurUebersichtKnopf);

        // Unlike the back link, this one is not hidden when built.
        AnkaufbuchKnopf = Benennen(namen, Knopf("Ankaufbuch (Excel) …", "Link", Ankaufbuch_Click,
            "Alle endgültigen Gutschriften als Excel-Datei (CSV), z. B. für den Steuerberater."), "AnkaufbuchKnopf");
        DockPanel.SetDock(AnkaufbuchKnopf, Dock.Right);
        AnkaufbuchKnopf.VerticalAlignment = VerticalAlignment.Center;
        kopf.Children.Add(AnkaufbuchKnopf);

        return kopf;
    }

    /// <summary>
    /// Overview area: a hint text on top, and the purchase list filling the rest. It is visible at
    /// start.
    /// </summary>
    private DockPanel UebersichtAnlegen(NameScope namen)
    {
        UebersichtBereich = Benennen(namen, new DockPanel(), "UebersichtBereich");

        UebersichtHinweis = Benennen(namen, new TextBlock
        {
            Margin = new Thickness(0, 0, 0, 10),
            TextWrapping = TextWrapping.Wrap
        }, "UebersichtHinweis");
        UebersichtHinweis.Classes.Add("Leise");
        DockPanel.SetDock(UebersichtHinweis, Dock.Top);
        UebersichtBereich.Children.Add(UebersichtHinweis);

        // The grid is read-only and allows single selection only. With sorting switched off, rows
        // appear in whatever order the item source supplies.
        AnkaufTabelle = Benennen(namen, new DataGrid
        {
            IsReadOnly = true,
            SelectionMode = DataGridSelectionMode.Single,
            CanUserResizeColumns = true,
            CanUserSortColumns = false,
            GridLinesVisibility = DataGridGridLinesVisibility.Horizontal,
            Background = Ressource("Karte") as IBrush
        }, "AnkaufTabelle");
        // The grid is read-only, so opening a purchase runs only through these double-tap and key
        // handlers.
        AnkaufTabelle.DoubleTapped += AnkaufTabelle_DoubleTapped;
        AnkaufTabelle.KeyDown += AnkaufTabelle_KeyDown;
        ToolTip.SetTip(AnkaufTabelle, "Doppelklick öffnet den Ankauf");
        // Bindings are resolved by property name on the row objects at run time. A misspelled name
        // yields empty cells and no compile error.
        AnkaufTabelle.Columns.Add(new DataGridTextColumn
        {
            Header = "Ankauf Nr.",
            Binding = new Binding("Nummer"),
            Width = new DataGridLength(130)
        });
        AnkaufTabelle.Columns.Add(new DataGridTextColumn
        {
            Header = "Datum",
            Binding = new Binding("Datum"),
            Width = new DataGridLength(105)
        });
        // Verkäufer and Stand both have weight 2, so they split the width left after the fixed
        // 130, 105 and 130 columns equally.
        AnkaufTabelle.Columns.Add(new DataGridTextColumn
        {
            Header = "Verkäufer",
            Binding = new Binding("Verkaeufer"),
            Width = new DataGridLength(2, DataGridLengthUnitType.Star)
        });
        AnkaufTabelle.Columns.Add(new DataGridTextColumn
        {
            Header = "Stand",
            Binding = new Binding("Stand"),
            Width = new DataGridLength(2, DataGridLengthUnitType.Star)
        });
        AnkaufTabelle.Columns.Add(new DataGridTextColumn
        {
            Header = "Gutschrift",
            Binding = new Binding("Gutschrift"),
            Width = new DataGridLength(130),
            CellStyleClasses = { "Zahl" }
        });
        UebersichtBereich.Children.Add(AnkaufTabelle);

        return UebersichtBereich;
    }

    /// <summary>
    /// Edit area: an action bar on top, and a three-column grid below it with the line table, a
    /// splitter and the input form. It starts hidden.
    /// </summary>
    private DockPanel BearbeitenAnlegen(NameScope namen)
    {
        BearbeitenBereich = Benennen(namen, new DockPanel { IsVisible = false }, "BearbeitenBereich");

        // A WrapPanel lets the six buttons move to a second row when the area is narrow.
        var knoepfe = new WrapPanel { Margin = new Thickness(0, 0, 0, 10) };
        DockPanel.SetDock(knoepfe, Dock.Top);
        VorschauKnopf = Benennen(namen, Knopf("Vorschau / Drucken / PDF", "Messing", Vorschau_Click,
            "Speichert und öffnet das Ankaufangebot (vorläufige Gutschrift) oder die endgültige Gutschrift als PDF in „Vorschau“; dort drucken oder sichern."), "VorschauKnopf");
        EmailKnopf = Benennen(namen, Knopf("Per E-Mail …", "Messing", Email_Click,
            "Speichert und schickt das Ankaufangebot oder die Gutschrift als PDF per E-Mail."), "EmailKnopf");
        SpeichernKnopf = Benennen(namen, Knopf("Speichern", "Messing", Speichern_Click,
            "Speichert den Ankauf als Angebot. Sie können ihn später öffnen und die Analyse der Scheideanstalt nachtragen."), "SpeichernKnopf");
        FestschreibenKnopf = Benennen(namen, Knopf("Endgültige Gutschrift erstellen …", "Messing", Festschreiben_Click,
            "Wenn die Analyse da ist (oder beim direkten Ankauf an der Theke): Gutschrift mit fortlaufender Nummer festschreiben, im Archiv ablegen und drucken. Danach nicht mehr änderbar."), "FestschreibenKnopf");
        LoeschenKnopf = Benennen(namen, Knopf("Löschen", "Messing", Loeschen_Click,
            "Löscht das Ankaufangebot. Endgültige Gutschriften bleiben erhalten."), "LoeschenKnopf");
        StornierenKnopf = Benennen(namen, Knopf("Gutschrift stornieren …", "Messing", Stornieren_Click,
            "Für Fehleingaben oder Tests: Die Gutschrift wird als storniert gekennzeichnet und zählt nicht mehr im Ankaufbuch. Die Nummer bleibt belegt (GoBD)."), "StornierenKnopf");
        // Each button gets 8 units of space to its right and 6 below, which also spaces the rows
        // once the buttons wrap.
        foreach (var knopf in new[] { VorschauKnopf, EmailKnopf, SpeichernKnopf, FestschreibenKnopf, LoeschenKnopf, StornierenKnopf })
        {
            knopf.Margin = new Thickness(0, 0, 8, 6);
            knoepfe.Children.Add(knopf);
        }
        BearbeitenBereich.Children.Add(knoepfe);

        // "*,16,400": the table column takes all remaining width, the splitter gets 16 and the
        // form starts at 400. For example, at 1000 units of width the table column gets 584.
        var raster = new Grid { ColumnDefinitions = new ColumnDefinitions("*,16,400") };

        // A GridSplitter in column 1 resizes the columns on either side when dragged, so the 400
        // of the form column can change at run time.
        var trenner = new GridSplitter
        {
            Width = 16,
            Background = Brushes.Transparent,
            ResizeDirection = GridResizeDirection.Columns
        };
        Grid.SetColumn(trenner, 1);
        ToolTip.SetTip(trenner, "Ziehen, um die Tabelle breiter oder schmaler zu machen");
        raster.Children.Add(trenner);

        // Each child picks its column itself through Grid.SetColumn (0 for the list, 2 for the
        // form), so the order in which they are added does not decide where they appear.
        raster.Children.Add(ListeAnlegen(namen));
        raster.Children.Add(MaskeAnlegen(namen));

        BearbeitenBereich.Children.Add(raster);
        return BearbeitenBereich;
    }

    /// <summary>
    /// Left column of the edit area: a hint on top, the totals box at the bottom, and the editable
    /// line table between them.
    /// </summary>
    private DockPanel ListeAnlegen(NameScope namen)
    {
        var liste = new DockPanel();
        Grid.SetColumn(liste, 0);

        ListenHinweis = Benennen(namen, new TextBlock
        {
            Margin = new Thickness(0, 0, 0, 8),
            TextWrapping = TextWrapping.Wrap
        }, "ListenHinweis");
        ListenHinweis.Classes.Add("Leise");
        DockPanel.SetDock(ListenHinweis, Dock.Top);
        liste.Children.Add(ListenHinweis);

        // Docked to the bottom and added before Tabelle. This lets the table, as the last child,
        // fill the height between the hint and the totals.
        var summenKasten = new Border
        {
            Background = Ressource("MessingTon") as IBrush,
            CornerRadius = new CornerRadius(8),
            Padding = new Thickness(16, 12, 16, 12),
            Margin = new Thickness(0, 10, 0, 0)
        };
        DockPanel.SetDock(summenKasten, Dock.Bottom);
        var summen = new StackPanel();

        // SummeText is docked right and added first, so the title, as the last child, takes the
        // remaining width and the amount stays right-aligned.
        var summenZeile = new DockPanel();
        SummeText = Benennen(namen, new TextBlock
        {
            FontWeight = FontWeight.Bold,
            FontSize = 22,
            VerticalAlignment = VerticalAlignment.Center
        }, "SummeText");
        DockPanel.SetDock(SummeText, Dock.Right);
        summenZeile.Children.Add(SummeText);
        SummeTitel = Benennen(namen, new TextBlock
        {
            Text = "Gutschrift gesamt",
            FontWeight = FontWeight.SemiBold,
            FontSize = 16,
            VerticalAlignment = VerticalAlignment.Center
        }, "SummeTitel");
        summenZeile.Children.Add(SummeTitel);
        summen.Children.Add(summenZeile);

        // SummeZusatz and KursZeile are created empty and registered by name; their texts are not
        // set here.
        SummeZusatz = Benennen(namen, LeiserText(new Thickness(0, 2, 0, 0)), "SummeZusatz");
        summen.Children.Add(SummeZusatz);
        KursZeile = Benennen(namen, LeiserText(new Thickness(0, 6, 0, 0)), "KursZeile");
        summen.Children.Add(KursZeile);
        // This fixed disclaimer has no field or name, because nothing needs to change it.
        var schaetzung = LeiserText(new Thickness(0, 2, 0, 0));
        schaetzung.Text = "Unverbindliche Schätzung. Maßgeblich für die Gutschrift ist der in der Scheideanstalt analysierte Feingehalt und der Kurs am Tag der Abrechnung.";
        summen.Children.Add(schaetzung);

        summenKasten.Child = summen;
        liste.Children.Add(summenKasten);

        // Unlike AnkaufTabelle, this grid is not read-only as a whole. Only the columns marked
        // IsReadOnly are locked, which leaves Gewicht and Beschreibung editable.
        Tabelle = Benennen(namen, new DataGrid
        {
            CanUserSortColumns = false,
            CanUserResizeColumns = true,
            SelectionMode = DataGridSelectionMode.Single,
            GridLinesVisibility = DataGridGridLinesVisibility.Horizontal,
            Background = Ressource("Karte") as IBrush
        }, "Tabelle");
        // The cell content comes from EintragVorlage. Both template arguments are ignored, so every
        // row gets a freshly built cell.
        Tabelle.Columns.Add(new DataGridTemplateColumn
        {
            Header = "Material",
            Width = new DataGridLength(190),
            IsReadOnly = true,
            CellTemplate = new FuncDataTemplate<AnkaufZeile>((_, _) => EintragVorlage("Material", "Zusatz"))
        });
        // The TwoWay binding writes an edited weight back to the row's Gewicht property.
        Tabelle.Columns.Add(new DataGridTextColumn
        {
            Header = "Gewicht (g)",
            Binding = new Binding("Gewicht") { Mode = BindingMode.TwoWay },
            Width = new DataGridLength(110),
            CellStyleClasses = { "Zahl" }
        });
        // Feingehalt and Gutschrift are display-only columns. They show whatever the row object
        // exposes and cannot be edited in the grid.
        Tabelle.Columns.Add(new DataGridTextColumn
        {
            Header = "Feingehalt",
            Binding = new Binding("Feingehalt"),
            Width = new DataGridLength(105),
            IsReadOnly = true,
            CellStyleClasses = { "Zahl" }
        });
        Tabelle.Columns.Add(new DataGridTextColumn
        {
            Header = "Gutschrift",
            Binding = new Binding("Gutschrift"),
            Width = new DataGridLength(110),
            IsReadOnly = true,
            CellStyleClasses = { "Zahl" }
        });
        // The star width takes the rest of the table column. MinWidth 140 keeps the column usable
        // when the splitter narrows the table.
        Tabelle.Columns.Add(new DataGridTextColumn
        {
            Header = "Beschreibung (optional)",
            Binding = new Binding("Beschreibung") { Mode = BindingMode.TwoWay },
            Width = new DataGridLength(1, DataGridLengthUnitType.Star),
            MinWidth = 140
        });
        // Added last, so the table fills the space left between the docked hint and the totals
        // box.
        liste.Children.Add(Tabelle);

        return liste;
    }

    /// <summary>
    /// Right column of the edit area: a scrollable form with the seller, prices, assay, payment,
    /// remark and message bands, in that order.
    /// </summary>
    private ScrollViewer MaskeAnlegen(NameScope namen)
    {
        // Vertical scrolling appears only when the form is taller than the window.
        var rollbereich = new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        Grid.SetColumn(rollbereich, 2);

        var spalte = new StackPanel { Margin = new Thickness(0, 0, 12, 16) };

        // Status banner above the form card, hidden at start. StatusTitel and StatusText carry its
        // text.
        StatusBand = Benennen(namen, new Border
        {
            Background = Ressource("MessingTon") as IBrush,
            CornerRadius = new CornerRadius(8),
            Padding = new Thickness(16, 12, 16, 12),
            Margin = new Thickness(0, 0, 0, 12),
            IsVisible = false
        }, "StatusBand");
        var status = new StackPanel();
        StatusTitel = Benennen(namen, new TextBlock
        {
            FontWeight = FontWeight.SemiBold,
            TextWrapping = TextWrapping.Wrap
        }, "StatusTitel");
        status.Children.Add(StatusTitel);
        StatusText = Benennen(namen, new TextBlock
        {
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 4, 0, 0),
            FontSize = 13
        }, "StatusText");
        status.Children.Add(StatusText);
        StatusBand.Child = status;
        spalte.Children.Add(StatusBand);

        // The form sits inside a Border with class "Karte"; Maske is that Border's only child.
        var karte = new Border();
        karte.Classes.Add("Karte");
        Maske = Benennen(namen, new StackPanel(), "Maske");

        var verkaeufer = Beschriftung("Verkäufer", "Abschnitt");
        // Setting Margin locally overrides the Abschnitt style's top margin of 18, so the first
        // heading sits flush with the top of the card.
        verkaeufer.Margin = new Thickness(0);
        Maske.Children.Add(verkaeufer);

        Maske.Children.Add(Beschriftung("Name", "Feld"));
        NameFeld = Eingabe(namen, "NameFeld");
        Maske.Children.Add(NameFeld);

        Maske.Children.Add(Beschriftung("Anschrift (Straße, PLZ Ort)", "Feld"));
        AnschriftFeld = Eingabe(namen, "AnschriftFeld");
        // AcceptsReturn allows line breaks for a multi-line address. MinHeight 52 keeps room for
        // about two lines even when the field is empty.
        AnschriftFeld.AcceptsReturn = true;
        AnschriftFeld.TextWrapping = TextWrapping.Wrap;
        AnschriftFeld.MinHeight = 52;
        AnschriftFeld.VerticalContentAlignment = VerticalAlignment.Top;
        Maske.Children.Add(AnschriftFeld);

        UnternehmerFeld = Benennen(namen, new CheckBox
        {
            Content = "Verkäufer ist Geschäftskunde (Unternehmer)",
            Margin = new Thickness(0, 8, 0, 0)
        }, "UnternehmerFeld");
        // Shares the Auswahl_Changed handler with the two payment radio buttons, so one handler
        // reacts to every change of these three choices.
        UnternehmerFeld.IsCheckedChanged += Auswahl_Changed;
        ToolTip.SetTip(UnternehmerFeld, "Gold bleibt netto (Hinweis § 13b UStG auf der Gutschrift). Auf Silber, Platin und Palladium kommen 19 % Umsatzsteuer dazu und werden mit ausgezahlt.");
        Maske.Children.Add(UnternehmerFeld);

        // The tax-number block starts hidden while the business-customer box is unchecked.
        SteuerMaske = Benennen(namen, new StackPanel { IsVisible = false }, "SteuerMaske");
        SteuerMaske.Children.Add(Beschriftung("Steuernummer oder USt-IdNr. des Verkäufers", "Feld"));
        SteuerNrFeld = Eingabe(namen, "SteuerNrFeld");
        ToolTip.SetTip(SteuerNrFeld, "Muss auf einer Gutschrift mit Umsatzsteuer stehen. Wird aus der Adresse übernommen, wenn dort eine USt-IdNr. eingetragen ist.");
        SteuerMaske.Children.Add(SteuerNrFeld);
        Maske.Children.Add(SteuerMaske);

        Maske.Children.Add(Beschriftung("Ausweis (Art und Nummer)", "Feld"));
        AusweisFeld = Eingabe(namen, "AusweisFeld");
        ToolTip.SetTip(AusweisFeld, "Bei Barankäufen ab 2.000 € Pflicht (Geldwäschegesetz). Viele Goldschmiede notieren den Ausweis bei jedem Ankauf.");
        Maske.Children.Add(AusweisFeld);

        Maske.Children.Add(Beschriftung("Datum", "Feld"));
        // The custom format shows dates as day.month.year, e.g. 05.03.2024, independent of the
        // system culture.
        DatumFeld = Benennen(namen, new CalendarDatePicker
        {
            HorizontalAlignment = HorizontalAlignment.Stretch,
            SelectedDateFormat = CalendarDatePickerFormat.Custom,
            CustomDateFormatString = "dd.MM.yyyy"
        }, "DatumFeld");
        // Date changes go to Datum_Changed rather than Feld_Changed, which text inputs use.
        DatumFeld.SelectedDateChanged += Datum_Changed;
        ToolTip.SetTip(DatumFeld, "Tag, an dem das Edelmetall angenommen wird");
        Maske.Children.Add(DatumFeld);

        Maske.Children.Add(Beschriftung("Kurse und Scheidegutabzug", "Abschnitt"));
        // "*,12,*" gives two equal columns with a 12-unit gap. Gold, platinum and deduction go on
        // the left; silver and palladium go on the right.
        var kurse = new Grid { ColumnDefinitions = new ColumnDefinitions("*,12,*") };
        var kurseLinks = new StackPanel();
        Grid.SetColumn(kurseLinks, 0);
        kurseLinks.Children.Add(Beschriftung("Gold (€/g fein)", "Feld"));
        // zahl: true adds the "Zahl" class, so the entry is right-aligned like the other numeric
        // fields.
        KursGoldFeld = Eingabe(namen, "KursGoldFeld", zahl: true);
        kurseLinks.Children.Add(KursGoldFeld);
        kurseLinks.Children.Add(Beschriftung("Platin (€/g fein)", "Feld"));
        KursPlatinFeld = Eingabe(namen, "KursPlatinFeld", zahl: true);
        kurseLinks.Children.Add(KursPlatinFeld);
        kurseLinks.Children.Add(Beschriftung("Scheidegutabzug (%)", "Feld"));
        AbzugFeld = Eingabe(namen, "AbzugFeld", zahl: true);
        ToolTip.SetTip(AbzugFeld, "Abzug vom Metallwert (Scheidekosten und Gewinn zusammen). Steht nicht auf dem Ausdruck; der Kunde sieht nur den Ankaufpreis je Gramm. Vorgabe in den Einstellungen.");
        kurseLinks.Children.Add(AbzugFeld);
        kurse.Children.Add(kurseLinks);
        var kurseRechts = new StackPanel();
        Grid.SetColumn(kurseRechts, 2);
        kurseRechts.Children.Add(Beschriftung("Silber (€/g fein)", "Feld"));
        KursSilberFeld = Eingabe(namen, "KursSilberFeld", zahl: true);
        kurseRechts.Children.Add(KursSilberFeld);
        kurseRechts.Children.Add(Beschriftung("Palladium (€/g fein)", "Feld"));
        KursPalladiumFeld = Eingabe(namen, "KursPalladiumFeld", zahl: true);
        kurseRechts.Children.Add(KursPalladiumFeld);
        kurse.Children.Add(kurseRechts);
        Maske.Children.Add(kurse);

        // Created empty under a name; its text is not set here.
        KurseStandText = Benennen(namen, LeiserText(new Thickness(0, 6, 0, 0)), "KurseStandText");
        Maske.Children.Add(KurseStandText);

        // A link-styled button, aligned left so it does not stretch across the form's width.
        KurseHolenKnopf = Benennen(namen, Knopf("Aktuelle Kurse aus den Einstellungen übernehmen", "Link", KurseHolen_Click,
            "Setzt Kurse und Abzüge auf den heutigen Stand aus den Einstellungen."), "KurseHolenKnopf");
        KurseHolenKnopf.HorizontalAlignment = HorizontalAlignment.Left;
        Maske.Children.Add(KurseHolenKnopf);

        AnalyseKlappe = Benennen(namen, new Expander
        {
            Header = "Analyse der Scheideanstalt",
            Margin = new Thickness(0, 14, 0, 0),
            HorizontalAlignment = HorizontalAlignment.Stretch
        }, "AnalyseKlappe");
        var analyse = new StackPanel();
        var analyseHinweis = LeiserText(new Thickness(0));
        analyseHinweis.Text = "Tragen Sie hier das Feinmetall in Gramm aus der Analyse ein. Dann zählt für dieses Metall die Analyse statt der Schätzung nach Gewicht. Leer lassen = Schätzung.";
        analyse.Children.Add(analyseHinweis);
        // Uses the same two-column layout as the price grid, so each fine-metal field lines up
        // under the price field for the same metal.
        var analyseRaster = new Grid { ColumnDefinitions = new ColumnDefinitions("*,12,*") };
        var analyseLinks = new StackPanel();
        Grid.SetColumn(analyseLinks, 0);
        analyseLinks.Children.Add(Beschriftung("Feingold (g)", "Feld"));
        AnalyseGoldFeld = Eingabe(namen, "AnalyseGoldFeld", zahl: true);
        analyseLinks.Children.Add(AnalyseGoldFeld);
        analyseLinks.Children.Add(Beschriftung("Feinplatin (g)", "Feld"));
        AnalysePlatinFeld = Eingabe(namen, "AnalysePlatinFeld", zahl: true);
        analyseLinks.Children.Add(AnalysePlatinFeld);
        analyseRaster.Children.Add(analyseLinks);
        var analyseRechts = new StackPanel();
        Grid.SetColumn(analyseRechts, 2);
        analyseRechts.Children.Add(Beschriftung("Feinsilber (g)", "Feld"));
        AnalyseSilberFeld = Eingabe(namen, "AnalyseSilberFeld", zahl: true);
        analyseRechts.Children.Add(AnalyseSilberFeld);
        analyseRechts.Children.Add(Beschriftung("Feinpalladium (g)", "Feld"));
        AnalysePalladiumFeld = Eingabe(namen, "AnalysePalladiumFeld", zahl: true);
        analyseRechts.Children.Add(AnalysePalladiumFeld);
        analyseRaster.Children.Add(analyseRechts);
        analyse.Children.Add(analyseRaster);
        analyse.Children.Add(Beschriftung("Scheideanstalt, Analyse-Nr. (optional)", "Feld"));
        AnalyseHinweisFeld = Eingabe(namen, "AnalyseHinweisFeld");
        ToolTip.SetTip(AnalyseHinweisFeld, "Steht auf der Gutschrift, z. B. „C. Hafner, Analyse 12345“.");
        analyse.Children.Add(AnalyseHinweisFeld);
        AnalyseKlappe.Content = analyse;
        Maske.Children.Add(AnalyseKlappe);

        Maske.Children.Add(Beschriftung("Auszahlung", "Abschnitt"));
        var auszahlung = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 20,
            Margin = new Thickness(0, 6, 0, 0)
        };
        // The shared GroupName makes the two buttons mutually exclusive. Neither is checked when
        // built, so the payment method starts unset.
        BarFeld = Benennen(namen, new RadioButton { Content = "bar", GroupName = "AnkaufAuszahlung" }, "BarFeld");
        BarFeld.IsCheckedChanged += Auswahl_Changed;
        auszahlung.Children.Add(BarFeld);
        UeberweisungFeld = Benennen(namen, new RadioButton { Content = "per Überweisung", GroupName = "AnkaufAuszahlung" }, "UeberweisungFeld");
        UeberweisungFeld.IsCheckedChanged += Auswahl_Changed;
        auszahlung.Children.Add(UeberweisungFeld);
        Maske.Children.Add(auszahlung);

        // Unlike StatusBand, HinweisBand and FehlerBand, the bank details block is not hidden when
        // built.
        BankMaske = Benennen(namen, new StackPanel(), "BankMaske");
        BankMaske.Children.Add(Beschriftung("IBAN", "Feld"));
        IbanFeld = Eingabe(namen, "IbanFeld");
        BankMaske.Children.Add(IbanFeld);
        BankMaske.Children.Add(Beschriftung("Kontoinhaber", "Feld"));
        KontoinhaberFeld = Eingabe(namen, "KontoinhaberFeld");
        BankMaske.Children.Add(KontoinhaberFeld);
        Maske.Children.Add(BankMaske);

        Maske.Children.Add(Beschriftung("Bemerkung (optional)", "Feld"));
        BemerkungFeld = Eingabe(namen, "BemerkungFeld");
        BemerkungFeld.AcceptsReturn = true;
        BemerkungFeld.TextWrapping = TextWrapping.Wrap;
        BemerkungFeld.MinHeight = 52;
        BemerkungFeld.VerticalContentAlignment = VerticalAlignment.Top;
        ToolTip.SetTip(BemerkungFeld, "Steht auf dem Ausdruck über der Tabelle, z. B. „Altgold: 3 Ringe, 1 Kette, Zahngold“.");
        Maske.Children.Add(BemerkungFeld);

        // Message band for non-error hints, hidden at start. It uses the same "MessingTon"
        // resource as the totals box.
        HinweisBand = Benennen(namen, new Border
        {
            Background = Ressource("MessingTon") as IBrush,
            CornerRadius = new CornerRadius(6),
            Padding = new Thickness(12, 8, 12, 8),
            Margin = new Thickness(0, 14, 0, 0),
            IsVisible = false
        }, "HinweisBand");
        HinweisText = Benennen(namen, new TextBlock { TextWrapping = TextWrapping.Wrap }, "HinweisText");
        HinweisBand.Child = HinweisText;
        Maske.Children.Add(HinweisBand);

        // The error band uses fixed colour values instead of application resources, so its colours
        // do not change with the resource set.
        FehlerBand = Benennen(namen, new Border
        {
            Background = new ImmutableSolidColorBrush(Color.Parse("#FBE9E7")),
            BorderBrush = new ImmutableSolidColorBrush(Color.Parse("#B3261E")),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(6),
            Padding = new Thickness(12, 8, 12, 8),
            Margin = new Thickness(0, 14, 0, 0),
            IsVisible = false
        }, "FehlerBand");
        FehlerText = Benennen(namen, new TextBlock
        {
            Foreground = new ImmutableSolidColorBrush(Color.Parse("#B3261E")),
            TextWrapping = TextWrapping.Wrap
        }, "FehlerText");
        FehlerBand.Child = FehlerText;
        Maske.Children.Add(FehlerBand);

        karte.Child = Maske;
        spalte.Children.Add(karte);

        rollbereich.Content = spalte;
        return rollbereich;
    }

    /// <summary>
    /// Creates and registers a text input and attaches Feld_Changed to it. Every field built
    /// through this method therefore reports each text change to the same handler. zahl adds the
    /// right-aligning "Zahl" class.
    /// </summary>
    private TextBox Eingabe(NameScope namen, string name, bool zahl = false)
    {
        var feld = Benennen(namen, new TextBox(), name);
        if (zahl)
            feld.Classes.Add("Zahl");
        feld.TextChanged += Feld_Changed;
        return feld;
    }

    /// <summary>
    /// Sets the control's Name and registers it in the shared scope under that same string.
    /// Registering a different element under a name already in use, or registering after the scope
    /// is completed, makes NameScope.Register throw.
    /// </summary>
    private static T Benennen<T>(NameScope namen, T element, string name) where T : StyledElement
    {
        element.Name = name;
        namen.Register(name, element);
        return element;
    }

    /// <summary>
    /// Creates a button with one style class, one click handler and a tooltip. Callers set
    /// alignment, margin and visibility afterwards.
    /// </summary>
    private static Button Knopf(string text, string klasse, EventHandler<RoutedEventArgs> klick, string tipp)
    {
        var knopf = new Button { Content = text };
        knopf.Classes.Add(klasse);
        knopf.Click += klick;
        ToolTip.SetTip(knopf, tipp);
        return knopf;
    }

    /// <summary>
    /// Creates a label whose look comes entirely from the class passed in, e.g. "Feld" or
    /// "Abschnitt".
    /// </summary>
    private static TextBlock Beschriftung(string text, string klasse)
    {
        var beschriftung = new TextBlock { Text = text };
        beschriftung.Classes.Add(klasse);
        return beschriftung;
    }

    /// <summary>
    /// Small wrapping text with class "Leise". Only the margin differs between its uses here.
    /// </summary>
    private static TextBlock LeiserText(Thickness rand)
    {
        var text = new TextBlock
        {
            FontSize = 12,
            TextWrapping = TextWrapping.Wrap,
            Margin = rand
        };
        text.Classes.Add("Leise");
        return text;
    }

    /// <summary>
    /// Looks up an application-wide resource by key at the moment of the call. With no running
    /// Application, the result is null. Callers that cast the result with "as IBrush" get null when
    /// the value is not a brush.
    /// </summary>
    private static object? Ressource(string schluessel) =>
        Application.Current?.FindResource(schluessel);
}
