/*
 * Builds the certificate page's control tree in code, with a header bar, an overview area holding
 * a read-only table, and an edit area with two scrollable columns separated by a splitter. The
 * overview and edit areas are stacked in one Panel, and the edit area and its header buttons start
 * hidden, so switching modes means toggling their visibility. Every named control is registered in
 * a NameScope that is attached to the page and completed only after the whole tree exists. Input
 * events are wired to the class's handlers during construction, and brushes and fonts are read
 * from the application resources at that moment.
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
using Avalonia.Styling;

namespace BrataZa.Mac;

/// <summary>
/// Die Oberfläche des Schmuckzertifikats — Übersicht aller Zertifikate und das
/// Bearbeiten eines einzelnen Zertifikats auf einer Seite.
/// </summary>
public partial class ZertifikatSeite : UserControl
{
    /// <summary>
    /// These fields are null-forgiven because InitializeComponent assigns each one, so no member
    /// may read them before that method has run.
    /// </summary>
    private StackPanel UebersichtKnoepfe = null!;
    private StackPanel BearbeitenKnoepfe = null!;
    private Button ZurUebersichtKnopf = null!;
    private DockPanel UebersichtBereich = null!;
    private TextBlock UebersichtHinweis = null!;
    /// <summary>
    /// Its columns bind by property path, so row objects must expose Nummer, Datum, Bezeichnung,
    /// Material, Name and Rechnung.
    /// </summary>
    private DataGrid ZertifikatTabelle = null!;
    private DockPanel BearbeitenBereich = null!;
    private Button KopieKnopf = null!;
    private Button LoeschenKnopf = null!;
    private Grid Raster = null!;
    private Border TippBand = null!;
    private TextBlock KopfTitel = null!;
    private TextBox NameFeld = null!;
    private CalendarDatePicker DatumFeld = null!;
    private CalendarDatePicker VerkaufsdatumFeld = null!;
    private TextBox RechnungFeld = null!;
    private TextBox PreisFeld = null!;
    private CheckBox PreisDruckenFeld = null!;
    private Expander TextKlappe = null!;
    private TextBox TextFeld = null!;
    /// <summary>
    /// Starts hidden, and its text goes into FehlerText.
    /// </summary>
    private Border FehlerBand = null!;
    private TextBlock FehlerText = null!;
    private TextBox BezeichnungFeld = null!;
    private TextBox BeschreibungFeld = null!;
    private TextBox PunzeFeld = null!;
    private TextBox MasseFeld = null!;
    private TextBox GesamtgewichtFeld = null!;
    private TextBox ArtikelnummerFeld = null!;
    private ComboBox AnfertigungFeld = null!;
    /// <summary>
    /// AllowDrop is set on this panel, and its transparent background makes the whole area
    /// hit-testable, so drops are not limited to the child controls.
    /// </summary>
    private StackPanel FotoBereich = null!;
    private TextBlock FotoUeberschrift = null!;
    /// <summary>
    /// FotoBild and FotoLeer overlap in the same Panel inside the fixed-height frame, so only one
    /// of them should be visible at a time.
    /// </summary>
    private Image FotoBild = null!;
    private TextBlock FotoLeer = null!;
    private WrapPanel FotoLeiste = null!;
    private Button HauptbildKnopf = null!;
    private Button FotoEntfernenKnopf = null!;
    /// <summary>
    /// The item template ignores its data argument and builds a fresh row from MetallZeileAufbauen,
    /// so each row reaches its ZertifikatMetallZeile only through DataContext.
    /// </summary>
    private ItemsControl MetallListe = null!;
    private ItemsControl SteinListe = null!;

    /// <summary>
    /// Baut die Seite auf: Kopfleiste, Übersicht (Tabelle) und Bearbeiten
    /// (links Kopf und Text, rechts Schmuckstück, Fotos, Edelmetall, Edelsteine).
    /// </summary>
    private void InitializeComponent()
    {
        var namen = new NameScope();
        T Benannt<T>(T element, string name) where T : StyledElement
        {
            element.Name = name;
            namen.Register(name, element);
            return element;
        }

        KeyDown += Seite_KeyDown;
        StileAnlegen();

        // MARK: - Kopfleiste

        var titel = new TextBlock
        {
            Classes = { "Titel" },
            Text = "Schmuckzertifikate",
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 18, 0),
        };
        DockPanel.SetDock(titel, Dock.Left);

        UebersichtKnoepfe = Benannt(new StackPanel { Orientation = Orientation.Horizontal }, "UebersichtKnoepfe");
        DockPanel.SetDock(UebersichtKnoepfe, Dock.Left);
        var neuKnopf = Knopf("Messing", "+ Neues Zertifikat", Neu_Click,
            "Zertifikat für ein verkauftes Schmuckstück: am schnellsten aus der Rechnung übernehmen, Fotos dazu, als PDF drucken oder mailen.");
        neuKnopf.VerticalAlignment = VerticalAlignment.Center;
        UebersichtKnoepfe.Children.Add(neuKnopf);

        BearbeitenKnoepfe = Benannt(new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 8,
            IsVisible = false,
        }, "BearbeitenKnoepfe");
        DockPanel.SetDock(BearbeitenKnoepfe, Dock.Left);
        var ausRechnungKnopf = Knopf("Messing", "Aus Rechnung übernehmen …", AusRechnung_Click,
            "Verkauftes Stück aus einer Rechnung wählen: Kunde, Rechnung, Datum, Preis und (mit Artikel) Fotos und Edelmetall werden übernommen.");
        var ausArtikelKnopf = Knopf("Messing", "Aus Artikel übernehmen …", AusArtikel_Click,
            "Bezeichnung, Beschreibung, Edelmetall und Fotos aus einem Artikel übernehmen.");
        var kundeKnopf = Knopf("Messing", "Kunde wählen …", Kunde_Click,
            "Für wen das Zertifikat ausgestellt wird (aus Ihren Adressen).");
        foreach (var knopf in new[] { ausRechnungKnopf, ausArtikelKnopf, kundeKnopf })
        {
            knopf.VerticalAlignment = VerticalAlignment.Center;
            BearbeitenKnoepfe.Children.Add(knopf);
        }

        ZurUebersichtKnopf = Benannt(Knopf("Link", "← Zur Übersicht aller Zertifikate", Uebersicht_Click), "ZurUebersichtKnopf");
        DockPanel.SetDock(ZurUebersichtKnopf, Dock.Right);
        ZurUebersichtKnopf.VerticalAlignment = VerticalAlignment.Center;
        ZurUebersichtKnopf.IsVisible = false;

        var kopfleiste = new DockPanel
        {
            Margin = new Thickness(0, 0, 0, 14),
            LastChildFill = false,
            Children = { titel, UebersichtKnoepfe, BearbeitenKnoepfe, ZurUebersichtKnopf },
        };
        DockPanel.SetDock(kopfleiste, Dock.Top);

        // MARK: - Übersicht

        UebersichtHinweis = Benannt(new TextBlock
        {
            Classes = { "Leise" },
            Margin = new Thickness(0, 0, 0, 10),
            TextWrapping = TextWrapping.Wrap,
        }, "UebersichtHinweis");
        DockPanel.SetDock(UebersichtHinweis, Dock.Top);

        ZertifikatTabelle = Benannt(new DataGrid
        {
            IsReadOnly = true,
            GridLinesVisibility = DataGridGridLinesVisibility.Horizontal,
            Background = Ressource("Karte") as IBrush,
            SelectionMode = DataGridSelectionMode.Single,
        }, "ZertifikatTabelle");
        ZertifikatTabelle.DoubleTapped += ZertifikatTabelle_DoubleTapped;
        ZertifikatTabelle.KeyDown += ZertifikatTabelle_KeyDown;
        ToolTip.SetTip(ZertifikatTabelle, "Doppelklick öffnet das Zertifikat");
        ZertifikatTabelle.Columns.Add(Spalte("Zertifikat Nr.", "Nummer", new DataGridLength(140)));
        ZertifikatTabelle.Columns.Add(Spalte("Datum", "Datum", new DataGridLength(110)));
        ZertifikatTabelle.Columns.Add(Spalte("Schmuckstück", "Bezeichnung", new DataGridLength(1, DataGridLengthUnitType.Star)));
        ZertifikatTabelle.Columns.Add(Spalte("Material", "Material", new DataGridLength(200)));
        ZertifikatTabelle.Columns.Add(Spalte("Ausgestellt für", "Name", new DataGridLength(200)));
        ZertifikatTabelle.Columns.Add(Spalte("Rechnung", "Rechnung", new DataGridLength(130)));

        UebersichtBereich = Benannt(new DockPanel
        {
            Children = { UebersichtHinweis, ZertifikatTabelle },
        }, "UebersichtBereich");

        // MARK: - Bearbeiten: Knöpfe

        var vorschauKnopf = Knopf("Messing", "Vorschau / Drucken / PDF", Vorschau_Click,
            "Speichert und öffnet das Zertifikat in „Vorschau“; dort drucken oder als PDF sichern.");
        var emailKnopf = Knopf("Messing", "Per E-Mail …", Email_Click,
            "Speichert und schickt das Zertifikat als PDF per E-Mail.");
        var speichernKnopf = Knopf("Messing", "Speichern", Speichern_Click);
        KopieKnopf = Benannt(Knopf("Messing", "Als neues Zertifikat kopieren", Kopie_Click,
            "Für ein gleiches Stück (z. B. aus Ihrer Kollektion): Schmuckstück, Fotos und Material übernehmen, Kunde und Rechnung neu wählen."), "KopieKnopf");
        LoeschenKnopf = Benannt(Knopf("Messing", "Löschen", Loeschen_Click), "LoeschenKnopf");

        var bearbeitenLeiste = new WrapPanel { Margin = new Thickness(0, 0, 0, 10) };
        DockPanel.SetDock(bearbeitenLeiste, Dock.Top);
        foreach (var knopf in new[] { vorschauKnopf, emailKnopf, speichernKnopf, KopieKnopf, LoeschenKnopf })
        {
            knopf.Margin = new Thickness(0, 0, 8, 6);
            bearbeitenLeiste.Children.Add(knopf);
        }

        // MARK: - Bearbeiten: linke Seite (Kopf, Text)

        TippBand = Benannt(new Border
        {
            Background = Ressource("MessingTon") as IBrush,
            CornerRadius = new CornerRadius(8),
            Padding = new Thickness(14, 10),
            Margin = new Thickness(0, 0, 0, 12),
            Child = new TextBlock
            {
                TextWrapping = TextWrapping.Wrap,
                FontSize = 13,
                Text = "Am schnellsten: oben „Aus Rechnung übernehmen …“ klicken und das verkaufte Stück wählen. Dann stehen Kunde, Rechnung, Preis und – wenn es ein Artikel ist – Fotos und Edelmetall schon drin.",
            },
        }, "TippBand");

        KopfTitel = Benannt(new TextBlock
        {
            Classes = { "Abschnitt" },
            Text = "Neues Zertifikat",
            Margin = new Thickness(0),
        }, "KopfTitel");

        NameFeld = Benannt(new TextBox(), "NameFeld");
        NameFeld.TextChanged += Kopf_Changed;
        ToolTip.SetTip(NameFeld, "Name des Käufers oder der Käuferin");

        DatumFeld = Benannt(Datumswahl(), "DatumFeld");
        VerkaufsdatumFeld = Benannt(Datumswahl(), "VerkaufsdatumFeld");

        RechnungFeld = Benannt(new TextBox(), "RechnungFeld");
        RechnungFeld.TextChanged += Kopf_Changed;

        PreisFeld = Benannt(new TextBox { Classes = { "Zahl" } }, "PreisFeld");
        PreisFeld.TextChanged += Kopf_Changed;

        var kopfRaster = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,12,*"),
            RowDefinitions = new RowDefinitions("Auto,Auto"),
            Children =
            {
                Zelle(0, 0, Feldname("Ausgestellt am"), DatumFeld),
                Zelle(0, 2, Feldname("Gekauft am"), VerkaufsdatumFeld),
                Zelle(1, 0, Feldname("Rechnung Nr."), RechnungFeld),
                Zelle(1, 2, Feldname("Kaufpreis (€, inkl. MwSt.)"), PreisFeld),
            },
        };

        PreisDruckenFeld = Benannt(new CheckBox
        {
            Content = "Kaufpreis auf dem Zertifikat zeigen",
            Margin = new Thickness(0, 8, 0, 0),
        }, "PreisDruckenFeld");
        PreisDruckenFeld.IsCheckedChanged += Kopf_Changed;
        ToolTip.SetTip(PreisDruckenFeld, "Praktisch für die Versicherung. Ohne Häkchen steht kein Preis auf dem Zertifikat.");

        var kopfKarte = new Border
        {
            Classes = { "Karte" },
            Child = new StackPanel
            {
                Children =
                {
                    KopfTitel,
                    Feldname("Ausgestellt für (optional)"),
                    NameFeld,
                    kopfRaster,
                    PreisDruckenFeld,
                },
            },
        };

        TextFeld = Benannt(new TextBox
        {
            AcceptsReturn = true,
            TextWrapping = TextWrapping.Wrap,
            MinHeight = 110,
        }, "TextFeld");
        TextFeld.TextChanged += Kopf_Changed;
        ToolTip.SetTip(TextFeld, "Steht über der Unterschrift. Wird fürs nächste Zertifikat übernommen.");

        var standardtextKnopf = Knopf("Link", "Standardtext einsetzen", Standardtext_Click);
        standardtextKnopf.Margin = new Thickness(0, 4, 0, 0);

        TextKlappe = Benannt(new Expander
        {
            Header = "Text auf dem Zertifikat",
            HorizontalAlignment = HorizontalAlignment.Stretch,
            Content = new StackPanel { Children = { TextFeld, standardtextKnopf } },
        }, "TextKlappe");

        var textKarte = new Border
        {
            Classes = { "Karte" },
            Margin = new Thickness(0, 12, 0, 0),
            Child = TextKlappe,
        };

        var linkeSeite = new ScrollViewer
        {
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            MinWidth = 300,
            Content = new StackPanel
            {
                Margin = new Thickness(0, 0, 4, 0),
                Children = { TippBand, kopfKarte, textKarte },
            },
        };
        Grid.SetColumn(linkeSeite, 0);

        // MARK: - Bearbeiten: rechte Seite (Schmuckstück, Fotos, Edelmetall, Edelsteine)

        FehlerText = Benannt(new TextBlock
        {
            Foreground = Ressource("Fehler") as IBrush,
            TextWrapping = TextWrapping.Wrap,
        }, "FehlerText");

        FehlerBand = Benannt(new Border
        {
            Background = Ressource("FehlerTon") as IBrush,
            CornerRadius = new CornerRadius(6),
            Padding = new Thickness(12, 8),
            Margin = new Thickness(0, 0, 0, 10),
            IsVisible = false,
            Child = FehlerText,
        }, "FehlerBand");

        BezeichnungFeld = Benannt(new TextBox(), "BezeichnungFeld");
        BezeichnungFeld.TextChanged += Stueck_Changed;
        ToolTip.SetTip(BezeichnungFeld, "Kurz, z. B. „Solitärring mit Brillant“");

        BeschreibungFeld = Benannt(new TextBox
        {
            AcceptsReturn = true,
            TextWrapping = TextWrapping.Wrap,
            MinHeight = 74,
        }, "BeschreibungFeld");
        BeschreibungFeld.TextChanged += Stueck_Changed;
        ToolTip.SetTip(BeschreibungFeld, "Ausführung, Fassung, Oberfläche, Besonderheiten");

        PunzeFeld = Benannt(new TextBox(), "PunzeFeld");
        PunzeFeld.TextChanged += Stueck_Changed;
        ToolTip.SetTip(PunzeFeld, "Feingehaltsstempel, Meisterzeichen");

        MasseFeld = Benannt(new TextBox(), "MasseFeld");
        MasseFeld.TextChanged += Stueck_Changed;
        ToolTip.SetTip(MasseFeld, "Z. B. Ringweite 54, Kette 45 cm");

        GesamtgewichtFeld = Benannt(new TextBox { Classes = { "Zahl" } }, "GesamtgewichtFeld");
        GesamtgewichtFeld.TextChanged += Stueck_Changed;
        ToolTip.SetTip(GesamtgewichtFeld, "Gewicht des ganzen Stücks mit Steinen");

        ArtikelnummerFeld = Benannt(new TextBox(), "ArtikelnummerFeld");
        ArtikelnummerFeld.TextChanged += Stueck_Changed;

        var stueckRaster = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,12,*"),
            RowDefinitions = new RowDefinitions("Auto,Auto"),
            Children =
            {
                Zelle(0, 0, Feldname("Punze / Stempel"), PunzeFeld),
                Zelle(0, 2, Feldname("Maße"), MasseFeld),
                Zelle(1, 0, Feldname("Gesamtgewicht (g)"), GesamtgewichtFeld),
                Zelle(1, 2, Feldname("Artikelnummer"), ArtikelnummerFeld),
            },
        };

        AnfertigungFeld = Benannt(new ComboBox
        {
            IsEditable = true,
            HorizontalAlignment = HorizontalAlignment.Stretch,
        }, "AnfertigungFeld");
        ToolTip.SetTip(AnfertigungFeld, "Z. B. „Handgefertigtes Unikat“. Wird fürs nächste Zertifikat vorgeschlagen.");

        var angaben = Zelle(0, 0,
            Feldname("Bezeichnung"),
            BezeichnungFeld,
            Feldname("Beschreibung"),
            BeschreibungFeld,
            stueckRaster,
            Feldname("Anfertigung (optional)"),
            AnfertigungFeld);

        FotoUeberschrift = Benannt(Feldname("Fotos"), "FotoUeberschrift");

        FotoBild = Benannt(new Image
        {
            Stretch = Stretch.Uniform,
            Margin = new Thickness(4),
        }, "FotoBild");

        FotoLeer = Benannt(new TextBlock
        {
            Classes = { "Leise" },
            FontSize = 12,
            TextWrapping = TextWrapping.Wrap,
            TextAlignment = TextAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(12),
            Text = "Noch kein Foto. Mit dem Handy fotografieren, ein Bild hierher ziehen, mit ⌘ + V einfügen oder „Foto hinzufügen …“.",
        }, "FotoLeer");

        var fotoRahmen = new Border
        {
            Height = 210,
            Margin = new Thickness(0, 0, 0, 6),
            Background = Ressource("Flaeche") as IBrush,
            BorderBrush = Ressource("Linie") as IBrush,
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(4),
            Child = new Panel { Children = { FotoBild, FotoLeer } },
        };

        FotoLeiste = Benannt(new WrapPanel { Margin = new Thickness(0, 0, 0, 4) }, "FotoLeiste");

        var vomHandyKnopf = Knopf("Messing", "Foto vom Handy …", FotoVomHandy_Click,
            "Zeigt einen QR-Code: mit dem Handy scannen, fotografieren, fertig. Mehrere Fotos nacheinander gehen auch.");
        vomHandyKnopf.Margin = new Thickness(0, 0, 6, 6);

        var fotoWaehlenKnopf = Knopf("Klein", "Foto hinzufügen …", FotoWaehlen_Click);
        fotoWaehlenKnopf.Margin = new Thickness(0, 0, 6, 6);

        HauptbildKnopf = Benannt(Knopf("Link", "Als Hauptbild", Hauptbild_Click,
            "Das Hauptbild wird groß gedruckt, die anderen klein darunter."), "HauptbildKnopf");
        HauptbildKnopf.Margin = new Thickness(0, 0, 10, 6);
        HauptbildKnopf.VerticalAlignment = VerticalAlignment.Center;

        FotoEntfernenKnopf = Benannt(Knopf("Link", "Entfernen", FotoEntfernen_Click), "FotoEntfernenKnopf");
        FotoEntfernenKnopf.VerticalAlignment = VerticalAlignment.Center;
        FotoEntfernenKnopf.Margin = new Thickness(0, 0, 0, 6);

        FotoBereich = Benannt(new StackPanel
        {
            Background = Brushes.Transparent,
            Children =
            {
                FotoUeberschrift,
                fotoRahmen,
                FotoLeiste,
                new WrapPanel
                {
                    Children = { vomHandyKnopf, fotoWaehlenKnopf, HauptbildKnopf, FotoEntfernenKnopf },
                },
            },
        }, "FotoBereich");
        Grid.SetColumn(FotoBereich, 2);
        DragDrop.SetAllowDrop(FotoBereich, true);

        var stueckRasterAussen = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,20,280"),
            Children = { angaben, FotoBereich },
        };

        MetallListe = Benannt(new ItemsControl
        {
            ItemTemplate = new FuncDataTemplate<ZertifikatMetallZeile>((_, _) => MetallZeileAufbauen()),
        }, "MetallListe");

        var metallNeuKnopf = Knopf("Link", "+ Edelmetall hinzufügen", MetallNeu_Click,
            "Weitere Zeile, z. B. wenn das Stück aus Gold und Platin besteht.");

        SteinListe = Benannt(new ItemsControl
        {
            ItemTemplate = new FuncDataTemplate<ZertifikatSteinZeile>((_, _) => SteinZeileAufbauen()),
        }, "SteinListe");

        var steinNeuKnopf = Knopf("Link", "+ Edelstein hinzufügen", SteinNeu_Click);

        var stueckUeberschrift = Abschnitt("Schmuckstück");
        stueckUeberschrift.Margin = new Thickness(0, 0, 0, 6);

        var stueckKarte = new Border
        {
            Classes = { "Karte" },
            Child = new StackPanel
            {
                Children =
                {
                    stueckUeberschrift,
                    stueckRasterAussen,
                    Abschnitt("Edelmetall"),
                    MetallListe,
                    metallNeuKnopf,
                    Abschnitt("Edelsteine"),
                    SteinListe,
                    steinNeuKnopf,
                },
            },
        };

        var rechteSeite = new ScrollViewer
        {
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            MinWidth = 520,
            Content = new StackPanel
            {
                Margin = new Thickness(0, 0, 4, 0),
                Children = { FehlerBand, stueckKarte },
            },
        };
        Grid.SetColumn(rechteSeite, 2);

        var teiler = new GridSplitter
        {
            Width = 16,
            Background = Brushes.Transparent,
            ResizeDirection = GridResizeDirection.Columns,
        };
        Grid.SetColumn(teiler, 1);
        ToolTip.SetTip(teiler, "Ziehen, um die linke Seite breiter oder schmaler zu machen");

        Raster = Benannt(new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("360,16,*"),
            Children = { teiler, linkeSeite, rechteSeite },
        }, "Raster");

        BearbeitenBereich = Benannt(new DockPanel
        {
            IsVisible = false,
            Children = { bearbeitenLeiste, Raster },
        }, "BearbeitenBereich");

        Content = new DockPanel
        {
            Children =
            {
                kopfleiste,
                new Panel { Children = { UebersichtBereich, BearbeitenBereich } },
            },
        };

        NameScope.SetNameScope(this, namen);
        namen.Complete();
    }

    /// <summary>Die Stile der Seite: Feldnamen, Abschnitte, Zahlenfelder, Link-Knöpfe.</summary>
    private void StileAnlegen()
    {
        // The 10-pixel top margin on field labels provides the vertical spacing between stacked
        // inputs.
        Styles.Add(new Style(x => x.OfType<TextBlock>().Class("Feld"))
        {
            Setters =
            {
                new Setter(TextBlock.FontSizeProperty, 12d),
                new Setter(TextBlock.ForegroundProperty, Ressource("TextLeise")),
                new Setter(Layoutable.MarginProperty, new Thickness(0, 10, 0, 3)),
            },
        });
        // This "Klein" selector matches only TextBlocks, while buttons with the same class name
        // get the padding style further down.
        Styles.Add(new Style(x => x.OfType<TextBlock>().Class("Klein"))
        {
            Setters =
            {
                new Setter(TextBlock.FontSizeProperty, 11d),
                new Setter(TextBlock.ForegroundProperty, Ressource("TextLeise")),
                new Setter(Layoutable.MarginProperty, new Thickness(0, 0, 0, 2)),
            },
        });
        Styles.Add(new Style(x => x.OfType<TextBlock>().Class("Abschnitt"))
        {
            Setters =
            {
                new Setter(TextBlock.FontFamilyProperty, Ressource("Ueberschrift")),
                new Setter(TextBlock.FontSizeProperty, 15d),
                new Setter(TextBlock.FontWeightProperty, FontWeight.SemiBold),
                new Setter(Layoutable.MarginProperty, new Thickness(0, 18, 0, 4)),
            },
        });
        Styles.Add(new Style(x => x.OfType<TextBox>().Class("Zahl"))
        {
            Setters =
            {
                new Setter(TextBox.TextAlignmentProperty, TextAlignment.Right),
            },
        });
        Styles.Add(new Style(x => x.OfType<Button>().Class("Klein"))
        {
            Setters =
            {
                new Setter(TemplatedControl.PaddingProperty, new Thickness(10, 5)),
            },
        });
        Styles.Add(new Style(x => x.OfType<Button>().Class("Link"))
        {
            Setters =
            {
                new Setter(TemplatedControl.BackgroundProperty, Brushes.Transparent),
                new Setter(TemplatedControl.BorderThicknessProperty, new Thickness(0)),
                new Setter(TemplatedControl.PaddingProperty, new Thickness(0, 4)),
                new Setter(TemplatedControl.ForegroundProperty, Ressource("MessingAufHell")),
                new Setter(InputElement.CursorProperty, new Cursor(StandardCursorType.Hand)),
            },
        });
        // Hover colours are set on the template's ContentPresenter because the theme styles that
        // part directly, so setters on the Button itself would not take effect.
        Styles.Add(new Style(x => x.OfType<Button>().Class("Link").Class(":pointerover").Template().OfType<ContentPresenter>())
        {
            Setters =
            {
                new Setter(ContentPresenter.BackgroundProperty, Brushes.Transparent),
                new Setter(ContentPresenter.ForegroundProperty, Ressource("Text")),
            },
        });
        Styles.Add(new Style(x => x.OfType<Button>().Class("Link").Class(":disabled").Template().OfType<ContentPresenter>())
        {
            Setters =
            {
                new Setter(ContentPresenter.BackgroundProperty, Brushes.Transparent),
            },
        });
        Styles.Add(new Style(x => x.OfType<DataGridCell>().Class("Zahl"))
        {
            Setters =
            {
                new Setter(ContentControl.HorizontalContentAlignmentProperty, HorizontalAlignment.Right),
            },
        });
    }

    /// <summary>
    /// Returns null when there is no running Application or the key is missing. Callers cast with
    /// "as IBrush", which leaves the property null instead of throwing.
    /// </summary>
    private static object? Ressource(string schluessel) =>
        Application.Current?.FindResource(schluessel);

    /// <summary>
    /// The class name selects the look, such as Messing, Link or Klein, and a tooltip is attached
    /// only when text is given.
    /// </summary>
    private static Button Knopf(string klasse, string text, EventHandler<RoutedEventArgs> klick, string? tipp = null)
    {
        var knopf = new Button { Content = text };
        knopf.Classes.Add(klasse);
        knopf.Click += klick;
        if (tipp is not null)
        {
            ToolTip.SetTip(knopf, tipp);
        }
        return knopf;
    }

    private static TextBlock Feldname(string text) =>
        new() { Classes = { "Feld" }, Text = text };

    private static TextBlock Abschnitt(string text) =>
        new() { Classes = { "Abschnitt" }, Text = text };

    /// <summary>
    /// Stacks the given controls vertically inside one grid cell. For example, Zelle(1, 2, label,
    /// field) places both in row 1, column 2, while column 1 of "*,12,*" stays as the 12-pixel gap.
    /// </summary>
    private static StackPanel Zelle(int zeile, int spalte, params Control[] inhalt)
    {
        var zelle = new StackPanel();
        Grid.SetRow(zelle, zeile);
        Grid.SetColumn(zelle, spalte);
        zelle.Children.AddRange(inhalt);
        return zelle;
    }

    /// <summary>
    /// Both date pickers use this builder, so they share the dd.MM.yyyy display format and the same
    /// Datum_Changed handler.
    /// </summary>
    private CalendarDatePicker Datumswahl()
    {
        var wahl = new CalendarDatePicker
        {
            HorizontalAlignment = HorizontalAlignment.Stretch,
            SelectedDateFormat = CalendarDatePickerFormat.Custom,
            CustomDateFormatString = "dd.MM.yyyy",
        };
        wahl.SelectedDateChanged += Datum_Changed;
        return wahl;
    }

    /// <summary>
    /// The binding path is resolved against each row item, and a DataGridLength with Star type lets
    /// a column take the remaining width.
    /// </summary>
    private static DataGridTextColumn Spalte(string kopf, string pfad, DataGridLength breite) =>
        new() { Header = kopf, Binding = new Binding(pfad), Width = breite };
}
