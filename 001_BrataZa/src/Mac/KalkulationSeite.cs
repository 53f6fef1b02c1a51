/*
 * Builds the three-column calculation page in code: calculation list, template picker and filter
 * on the left, the editing form with the cost-item grid in the middle, and the price results with
 * the create buttons on the right. InitializeComponent first adds class styles whose values come
 * from application resources, then creates the controls, wires their events to the page's handlers
 * and registers the named controls in a NameScope. The cost-item grid builds its status and
 * category cells per row from templates over KalkPostenZeile.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Styling;
using BrataZa.Core;

namespace BrataZa.Mac
{
    /// <summary>
    /// Die KALKULATION zwischen Artikel und Angebot. Interne Rechnung: Kosten aus
    /// der Checkliste, Preis mit Aufschlag fürs Geschäft. Der Endkunde sieht davon
    /// nichts. Aus der Kalkulation wird per Klick ein Angebot, eine Rechnung oder
    /// ein Artikel.
    /// </summary>
    public partial class KalkulationSeite : UserControl
    {
        /// <summary>
        /// Every field is created in InitializeComponent and registered under its Name in the
        /// page's NameScope.
        /// </summary>
        internal ComboBox VorlageAuswahl;
        internal TextBox Filter;
        internal TextBlock Anzahl;
        internal DataGrid Liste;
        internal Border FehlerBand;
        internal TextBlock FehlerText;
        internal Button LoeschenKnopf;
        internal StackPanel Maske;
        internal TextBlock VorlageText;
        internal TextBlock MaskeTitel;
        internal TextBox TitelFeld;
        internal Button KundeEntfernenKnopf;
        internal TextBlock KundeText;
        internal TextBox AngebotstextFeld;
        internal Button RestmetallKnopf;
        internal DataGrid PostenListe;
        internal TextBox NotizFeld;
        internal TextBlock ErgebnisBrutto;
        internal TextBlock ErgebnisBruttoText;
        internal TextBlock ErgebnisSelbst;
        internal TextBlock ErgebnisGk;
        internal TextBox FaktorFeld;
        internal TextBlock ErgebnisNetto;
        internal TextBlock ErgebnisMarge;
        internal Border OffenBand;
        internal TextBlock OffenText;
        internal Border FertigBand;
        internal ComboBox AusweisAuswahl;
        internal TextBlock VerknuepfungText;

        /// <summary>
        /// Yields null when no application is running or the key is not found, so "as IBrush" casts
        /// on the result also give null.
        /// </summary>
        private static object? Ressource(string schluessel) =>
            Application.Current is { } app && app.TryFindResource(schluessel, out var wert) ? wert : null;

        /// <summary>
        /// The Status style combined with ja or entfaellt is added after plain Status and replaces
        /// its background, foreground and border colours.
        /// </summary>
        private void InitializeComponent()
        {
            Styles.Add(new Style(x => x.OfType<TextBlock>().Class("Feld"))
            {
                Setters =
                {
                    new Setter(TextBlock.FontSizeProperty, 12.0),
                    new Setter(TextBlock.ForegroundProperty, Ressource("TextLeise")),
                    new Setter(Layoutable.MarginProperty, new Thickness(0, 10, 0, 3)),
                },
            });
            Styles.Add(new Style(x => x.OfType<TextBlock>().Class("Abschnitt"))
            {
                Setters =
                {
                    new Setter(TextBlock.FontFamilyProperty, Ressource("Ueberschrift")),
                    new Setter(TextBlock.FontSizeProperty, 15.0),
                    new Setter(TextBlock.FontWeightProperty, FontWeight.SemiBold),
                    new Setter(TextBlock.ForegroundProperty, Ressource("Text")),
                },
            });
            Styles.Add(new Style(x => x.OfType<TextBlock>().Class("Betrag"))
            {
                Setters =
                {
                    new Setter(Layoutable.HorizontalAlignmentProperty, HorizontalAlignment.Right),
                    new Setter(TextBlock.ForegroundProperty, Ressource("Text")),
                },
            });
            Styles.Add(new Style(x => x.OfType<Border>().Class("Hinweisband"))
            {
                Setters =
                {
                    new Setter(Border.BackgroundProperty, Ressource("MessingTon")),
                    new Setter(Border.CornerRadiusProperty, new CornerRadius(6)),
                    new Setter(Decorator.PaddingProperty, new Thickness(14, 10, 14, 10)),
                },
            });
            Styles.Add(new Style(x => x.OfType<Button>().Class("Klein"))
            {
                Setters =
                {
                    new Setter(TemplatedControl.PaddingProperty, new Thickness(10, 5, 10, 5)),
                    new Setter(Layoutable.MarginProperty, new Thickness(0, 0, 6, 6)),
                },
            });
            Styles.Add(new Style(x => x.OfType<Button>().Class("MessingKlein"))
            {
                Setters =
                {
                    new Setter(TemplatedControl.BackgroundProperty, Ressource("MessingTon")),
                    new Setter(TemplatedControl.ForegroundProperty, Ressource("Text")),
                    new Setter(TemplatedControl.PaddingProperty, new Thickness(10, 5, 10, 5)),
                    new Setter(Layoutable.MarginProperty, new Thickness(0, 0, 6, 6)),
                },
            });
            Styles.Add(new Style(x => x.OfType<Button>().Class("Status"))
            {
                Setters =
                {
                    new Setter(TemplatedControl.PaddingProperty, new Thickness(7, 1, 7, 1)),
                    new Setter(Layoutable.MarginProperty, new Thickness(0, 0, 4, 0)),
                    new Setter(TemplatedControl.FontSizeProperty, 12.0),
                    new Setter(TemplatedControl.BorderBrushProperty, Ressource("Linie")),
                    new Setter(TemplatedControl.BorderThicknessProperty, new Thickness(1)),
                    new Setter(TemplatedControl.BackgroundProperty, Ressource("Karte")),
                },
            });
            Styles.Add(new Style(x => x.OfType<Button>().Class("Status").Class("ja"))
            {
                Setters =
                {
                    new Setter(TemplatedControl.BackgroundProperty, Ressource("Graphit")),
                    new Setter(TemplatedControl.ForegroundProperty, new ImmutableSolidColorBrush(0xFFFFFFFF)),
                    new Setter(TemplatedControl.BorderBrushProperty, Ressource("Graphit")),
                },
            });
            Styles.Add(new Style(x => x.OfType<Button>().Class("Status").Class("entfaellt"))
            {
                Setters =
                {
                    new Setter(TemplatedControl.BackgroundProperty, Ressource("TextLeise")),
                    new Setter(TemplatedControl.ForegroundProperty, new ImmutableSolidColorBrush(0xFFFFFFFF)),
                    new Setter(TemplatedControl.BorderBrushProperty, Ressource("TextLeise")),
                },
            });

            // Linke Spalte: Liste der Kalkulationen
            var neuKnopf = new Button
            {
                Classes = { "Messing" },
                Content = "+ Neue Kalkulation",
                Margin = new Thickness(0, 0, 0, 4),
                VerticalAlignment = VerticalAlignment.Center,
                [ToolTip.TipProperty] = "Beginnt eine leere Kalkulation ohne vorgeschlagene Posten.",
            };
            neuKnopf.Click += Neu_Click;

            VorlageAuswahl = new ComboBox
            {
                Name = "VorlageAuswahl",
                HorizontalAlignment = HorizontalAlignment.Stretch,
                Background = Ressource("Karte") as IBrush,
            };

            var neuMitChecklisteKnopf = new Button
            {
                Classes = { "Messing" },
                Padding = new Thickness(10, 5, 10, 5),
                Content = "+ Neue Kalkulation mit Checkliste",
                HorizontalAlignment = HorizontalAlignment.Left,
                Margin = new Thickness(0, 8, 0, 0),
                [ToolTip.TipProperty] = "Beginnt eine neue Kalkulation mit den vorgeschlagenen Posten der gewählten Checkliste.",
            };
            neuMitChecklisteKnopf.Click += NeuMitCheckliste_Click;

            Filter = new TextBox
            {
                Name = "Filter",
                [DockPanel.DockProperty] = Dock.Top,
                Margin = new Thickness(0, 0, 0, 8),
                Watermark = "Suchen (Titel, Kunde, Vorlage) …",
                [ToolTip.TipProperty] = "Titel, Kunde, Vorlage …",
            };
            Filter.TextChanged += Filter_Changed;

            Anzahl = new TextBlock { Name = "Anzahl", Classes = { "Leise" } };

            var vorlagenKnopf = new Button
            {
                Content = "Vorlagen bearbeiten …",
                HorizontalAlignment = HorizontalAlignment.Left,
                Margin = new Thickness(0, 8, 0, 0),
                [ToolTip.TipProperty] = "Bearbeitet Ihre Checklisten: Posten hinzufügen, umsortieren oder eigene Vorlagen anlegen.",
            };
            vorlagenKnopf.Click += Vorlagen_Click;

            Liste = new DataGrid
            {
                Name = "Liste",
                IsReadOnly = true,
                CanUserResizeColumns = true,
                CanUserSortColumns = true,
                GridLinesVisibility = DataGridGridLinesVisibility.Horizontal,
                SelectionMode = DataGridSelectionMode.Single,
                Background = Ressource("Karte") as IBrush,
                Columns =
                {
                    new DataGridTextColumn { Header = "Titel", Binding = new Binding("Titel"), Width = new DataGridLength(1, DataGridLengthUnitType.Star) },
                    new DataGridTextColumn { Header = "Kunde", Binding = new Binding("Kunde"), Width = new DataGridLength(80) },
                    new DataGridTextColumn { Header = "Endpreis", Binding = new Binding("Brutto"), Width = new DataGridLength(82) },
                },
            };
            Liste.SelectionChanged += Liste_SelectionChanged;

            // Mittlere Spalte: Bearbeitungsmaske
            FehlerText = new TextBlock
            {
                Name = "FehlerText",
                Foreground = new ImmutableSolidColorBrush(0xFFB3261E),
                TextWrapping = TextWrapping.Wrap,
            };
            FehlerBand = new Border
            {
                Name = "FehlerBand",
                IsVisible = false,
                Background = new ImmutableSolidColorBrush(0xFFFBE9E7),
                BorderBrush = new ImmutableSolidColorBrush(0xFFB3261E),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(4),
                Padding = new Thickness(12, 8, 12, 8),
                Margin = new Thickness(0, 0, 0, 10),
                Child = FehlerText,
            };

            var speichernKnopf = new Button
            {
                Classes = { "Messing" },
                Content = "Speichern",
                [ToolTip.TipProperty] = "Speichert die Kalkulation.",
            };
            speichernKnopf.Click += Speichern_Click;

            var verwerfenKnopf = new Button
            {
                Content = "Verwerfen",
                [ToolTip.TipProperty] = "Verwirft Ihre Änderungen an dieser Kalkulation.",
            };
            verwerfenKnopf.Click += Verwerfen_Click;

            LoeschenKnopf = new Button
            {
                Name = "LoeschenKnopf",
                Content = "Löschen",
                [ToolTip.TipProperty] = "Löscht diese Kalkulation. Schon erstellte Angebote bleiben erhalten.",
            };
            LoeschenKnopf.Click += Loeschen_Click;

            VorlageText = new TextBlock
            {
                Name = "VorlageText",
                [DockPanel.DockProperty] = Dock.Right,
                Classes = { "Leise" },
                FontSize = 12,
                VerticalAlignment = VerticalAlignment.Center,
            };
            MaskeTitel = new TextBlock
            {
                Name = "MaskeTitel",
                Classes = { "Abschnitt" },
                FontSize = 18,
                Text = "Neue Kalkulation",
                TextTrimming = TextTrimming.CharacterEllipsis,
            };

            TitelFeld = new TextBox
            {
                Name = "TitelFeld",
                [ToolTip.TipProperty] = "Steht fett im Angebot, z. B. „Verlobungsring“ oder „Trauringe Müller“",
            };
            TitelFeld.TextChanged += Text_Changed;

            KundeEntfernenKnopf = new Button
            {
                Name = "KundeEntfernenKnopf",
                [DockPanel.DockProperty] = Dock.Right,
                Padding = new Thickness(10, 5, 10, 5),
                Margin = new Thickness(6, 0, 0, 0),
                Content = "×",
                [ToolTip.TipProperty] = "Kunde entfernen",
            };
            KundeEntfernenKnopf.Click += KundeEntfernen_Click;

            var kundeWaehlenKnopf = new Button
            {
                [DockPanel.DockProperty] = Dock.Right,
                Padding = new Thickness(10, 5, 10, 5),
                Margin = new Thickness(6, 0, 0, 0),
                Content = "wählen …",
                [ToolTip.TipProperty] = "Wählt den Kunden, für den Sie kalkulieren.",
            };
            kundeWaehlenKnopf.Click += KundeWaehlen_Click;

            KundeText = new TextBlock
            {
                Name = "KundeText",
                VerticalAlignment = VerticalAlignment.Center,
                TextTrimming = TextTrimming.CharacterEllipsis,
            };

            AngebotstextFeld = new TextBox
            {
                Name = "AngebotstextFeld",
                AcceptsReturn = true,
                TextWrapping = TextWrapping.Wrap,
                MinHeight = 64,
                [ToolTip.TipProperty] = "z. B. „Anfertigung eines Verlobungsrings aus 750er Weißgold mit einem Brillanten 0,05 ct, Top Wesselton vsi, Ringweite 55, Schiene poliert.“ Steht unter dem Titel, der Preis dahinter.",
            };
            AngebotstextFeld.TextChanged += Text_Changed;

            var artikelHinzuKnopf = new Button
            {
                Classes = { "MessingKlein" },
                Content = "+ Artikel …",
                [ToolTip.TipProperty] = "Einen Artikel aus Ihrem Artikelstamm als Kostenposten einfügen (Preis = Einkaufspreis)",
            };
            artikelHinzuKnopf.Click += ArtikelHinzu_Click;

            var postenHinzuKnopf = new Button
            {
                Classes = { "MessingKlein" },
                Content = "+ freier Posten",
                [ToolTip.TipProperty] = "Fügt einen Posten ohne Artikel ein. Bezeichnung und Preis tragen Sie selbst ein.",
            };
            postenHinzuKnopf.Click += PostenHinzu_Click;

            RestmetallKnopf = new Button
            {
                Name = "RestmetallKnopf",
                Classes = { "MessingKlein" },
                Content = "+ Restmetall zurück …",
                [ToolTip.TipProperty] = "Metall, das übrig bleibt und zur Scheideanstalt zurückgeht: wird wie Altgold bewertet und von Ihren Kosten abgezogen. Der Kunde sieht davon nichts.",
            };
            RestmetallKnopf.Click += Restmetall_Click;

            var postenEntfernenKnopf = new Button
            {
                Classes = { "MessingKlein" },
                Content = "Entfernen",
                [ToolTip.TipProperty] = "Entfernt den markierten Posten.",
            };
            postenEntfernenKnopf.Click += PostenEntfernen_Click;

            var postenHochKnopf = new Button
            {
                Classes = { "MessingKlein" },
                Content = "↑",
                [ToolTip.TipProperty] = "Markierten Posten nach oben",
            };
            postenHochKnopf.Click += PostenHoch_Click;

            var postenRunterKnopf = new Button
            {
                Classes = { "MessingKlein" },
                Content = "↓",
                [ToolTip.TipProperty] = "Markierten Posten nach unten",
            };
            postenRunterKnopf.Click += PostenRunter_Click;

            var alsVorlageKnopf = new Button
            {
                Classes = { "MessingKlein" },
                Content = "Als eigene Checkliste speichern …",
                [ToolTip.TipProperty] = "Diese Posten in dieser Reihenfolge als Checkliste für künftige Kalkulationen speichern",
            };
            alsVorlageKnopf.Click += AlsVorlage_Click;

            PostenListe = new DataGrid
            {
                Name = "PostenListe",
                CanUserSortColumns = false,
                CanUserResizeColumns = true,
                GridLinesVisibility = DataGridGridLinesVisibility.Horizontal,
                MinHeight = 160,
                MaxHeight = 520,
                SelectionMode = DataGridSelectionMode.Single,
                [ToolTip.TipProperty] = "Doppelklick auf Art.-Nr. oder Kostenposten öffnet den Artikel",
                Columns =
                {
                    new DataGridTemplateColumn
                    {
                        Header = "Status",
                        Width = new DataGridLength(124),
                        MinWidth = 124,
                        CellTemplate = new FuncDataTemplate<KalkPostenZeile>((zeile, _) => BaueStatusZelle(zeile)),
                    },
                    new DataGridTextColumn
                    {
                        Header = "Art.-Nr.",
                        Binding = new Binding("Artikelnummer"),
                        IsReadOnly = true,
                        Width = new DataGridLength(96),
                        MinWidth = 96,
                    },
                    new DataGridTextColumn
                    {
                        Header = "Kostenposten",
                        Binding = new Binding("Bezeichnung"),
                        Width = new DataGridLength(220),
                        MinWidth = 170,
                    },
                    new DataGridTextColumn
                    {
                        Header = "Menge",
                        Binding = new Binding("Menge"),
                        Width = new DataGridLength(74),
                        MinWidth = 74,
                    },
                    new DataGridTextColumn
                    {
                        Header = "Einheit",
                        Binding = new Binding("Einheit"),
                        Width = new DataGridLength(78),
                        MinWidth = 78,
                    },
                    new DataGridTextColumn
                    {
                        Binding = new Binding("Einzelpreis"),
                        Width = new DataGridLength(96),
                        MinWidth = 96,
                        Header = new TextBlock
                        {
                            Text = "EK netto €",
                            [ToolTip.TipProperty] = "Ihr Einkaufspreis netto je Einheit (ohne MwSt.). Hat der Artikel keinen Einkaufspreis, steht hier sein Geschäftskundenpreis; bei Stunden Ihr Stundensatz.",
                        },
                    },
                    new DataGridTextColumn
                    {
                        Binding = new Binding("Vorschlag"),
                        IsReadOnly = true,
                        Width = new DataGridLength(104),
                        MinWidth = 104,
                        Header = new TextBlock
                        {
                            Text = "Summe EK €",
                            [ToolTip.TipProperty] = "Menge × EK netto: Ihre Kosten für diesen Posten.",
                        },
                    },
                    new DataGridTextColumn
                    {
                        Binding = new Binding("EndkundeBrutto"),
                        IsReadOnly = true,
                        Width = new DataGridLength(124),
                        MinWidth = 124,
                        Header = new TextBlock
                        {
                            Text = "Endkunde € brutto",
                            [ToolTip.TipProperty] = "Was dieser Posten den Endkunden kostet: Summe EK × Aufschlag des Artikels × Faktor Endkunde, inkl. MwSt. Der Endkundenpreis rechts wird zusätzlich auf volle Euro aufgerundet.",
                        },
                    },
                    new DataGridTemplateColumn
                    {
                        Header = "Ausweis als",
                        Width = new DataGridLength(140),
                        MinWidth = 140,
                        CellTemplate = new FuncDataTemplate<KalkPostenZeile>((zeile, _) => BaueAusweisZelle(zeile)),
                    },
                    new DataGridTextColumn
                    {
                        Header = "Lieferant / Dienstleister",
                        Binding = new Binding("Lieferant"),
                        Width = new DataGridLength(170),
                        MinWidth = 120,
                    },
                },
            };
            PostenListe.LoadingRow += PostenListe_LoadingRow;
            PostenListe.CellPointerPressed += PostenListe_CellPointerPressed;

            NotizFeld = new TextBox
            {
                Name = "NotizFeld",
                AcceptsReturn = true,
                TextWrapping = TextWrapping.Wrap,
                MinHeight = 44,
            };
            NotizFeld.TextChanged += Text_Changed;

            Maske = new StackPanel
            {
                Name = "Maske",
                Margin = new Thickness(20, 16, 20, 20),
                Children =
                {
                    new DockPanel { Children = { VorlageText, MaskeTitel } },
                    new Grid
                    {
                        ColumnDefinitions = new ColumnDefinitions("*,16,*"),
                        Children =
                        {
                            new StackPanel
                            {
                                [Grid.ColumnProperty] = 0,
                                Children =
                                {
                                    new TextBlock { Classes = { "Feld" }, Text = "Was wird kalkuliert?" },
                                    TitelFeld,
                                },
                            },
                            new StackPanel
                            {
                                [Grid.ColumnProperty] = 2,
                                Children =
                                {
                                    new TextBlock { Classes = { "Feld" }, Text = "Kunde (optional)" },
                                    new DockPanel { Children = { KundeEntfernenKnopf, kundeWaehlenKnopf, KundeText } },
                                },
                            },
                        },
                    },
                    new TextBlock
                    {
                        Classes = { "Feld" },
                        Text = "Objektbeschreibung für Angebot und Rechnung (sieht der Kunde)",
                        TextWrapping = TextWrapping.Wrap,
                    },
                    AngebotstextFeld,
                    new TextBlock
                    {
                        Classes = { "Abschnitt" },
                        Margin = new Thickness(0, 18, 0, 6),
                        Text = "Kosten-Checkliste",
                    },
                    new WrapPanel
                    {
                        Margin = new Thickness(0, 0, 0, 2),
                        Children =
                        {
                            artikelHinzuKnopf,
                            postenHinzuKnopf,
                            RestmetallKnopf,
                            postenEntfernenKnopf,
                            postenHochKnopf,
                            postenRunterKnopf,
                            alsVorlageKnopf,
                        },
                    },
                    PostenListe,
                    new TextBlock
                    {
                        Classes = { "Leise" },
                        FontSize = 11,
                        Margin = new Thickness(0, 6, 0, 0),
                        TextWrapping = TextWrapping.Wrap,
                        Text = "Jeden Posten eintragen oder als „entfällt“ abhaken. Tipp: Wer Menge oder Preis ändert, hat den Posten berücksichtigt. Vorgeschlagene Werte (z. B. Porto 8,50 €) mit „✓ ja“ bestätigen. Jeder Posten der Checklisten ist ein Artikel (Warengruppe „Kalkulationsposten“): Doppelklick öffnet ihn, dort ändern Sie Name und Standardpreis.",
                    },
                    new TextBlock { Classes = { "Feld" }, Text = "Interne Notiz" },
                    NotizFeld,
                },
            };

            // Rechte Spalte: Ergebnis
            ErgebnisBrutto = new TextBlock
            {
                Name = "ErgebnisBrutto",
                FontFamily = Ressource("Ueberschrift") as FontFamily ?? FontFamily.Default,
                FontSize = 32,
                FontWeight = FontWeight.Medium,
                Margin = new Thickness(0, 6, 0, 0),
                Text = "0,00 €",
            };
            ErgebnisBruttoText = new TextBlock
            {
                Name = "ErgebnisBruttoText",
                Classes = { "Leise" },
                FontSize = 12,
                Text = "brutto",
                TextWrapping = TextWrapping.Wrap,
            };
            ErgebnisSelbst = new TextBlock
            {
                Name = "ErgebnisSelbst",
                [Grid.RowProperty] = 0,
                [Grid.ColumnProperty] = 1,
                Classes = { "Betrag" },
                Margin = new Thickness(0, 4, 0, 4),
            };
            ErgebnisGk = new TextBlock
            {
                Name = "ErgebnisGk",
                [Grid.RowProperty] = 1,
                [Grid.ColumnProperty] = 1,
                Classes = { "Betrag" },
                Margin = new Thickness(0, 4, 0, 4),
                FontWeight = FontWeight.SemiBold,
            };
            FaktorFeld = new TextBox
            {
                Name = "FaktorFeld",
                [Grid.RowProperty] = 2,
                [Grid.ColumnProperty] = 1,
                Width = 76,
                Margin = new Thickness(0, 2, 0, 2),
                HorizontalContentAlignment = HorizontalAlignment.Right,
            };
            FaktorFeld.TextChanged += Faktor_Changed;
            ErgebnisNetto = new TextBlock
            {
                Name = "ErgebnisNetto",
                [Grid.RowProperty] = 3,
                [Grid.ColumnProperty] = 1,
                Classes = { "Betrag" },
                Margin = new Thickness(0, 4, 0, 4),
            };
            ErgebnisMarge = new TextBlock
            {
                Name = "ErgebnisMarge",
                [Grid.RowProperty] = 4,
                [Grid.ColumnProperty] = 1,
                Classes = { "Betrag" },
                Margin = new Thickness(0, 4, 0, 4),
            };

            OffenText = new TextBlock
            {
                Name = "OffenText",
                TextWrapping = TextWrapping.Wrap,
                FontSize = 12,
            };
            OffenBand = new Border
            {
                Name = "OffenBand",
                Classes = { "Hinweisband" },
                Margin = new Thickness(0, 14, 0, 0),
                Child = OffenText,
            };
            FertigBand = new Border
            {
                Name = "FertigBand",
                Background = new ImmutableSolidColorBrush(0xFFE6F2EA),
                CornerRadius = new CornerRadius(6),
                Padding = new Thickness(14, 10, 14, 10),
                Margin = new Thickness(0, 14, 0, 0),
                Child = new TextBlock
                {
                    Text = "✓ Alle Posten geprüft.",
                    Foreground = new ImmutableSolidColorBrush(0xFF2E7D4F),
                    FontSize = 12,
                },
            };

            AusweisAuswahl = new ComboBox
            {
                Name = "AusweisAuswahl",
                HorizontalAlignment = HorizontalAlignment.Stretch,
                [ToolTip.TipProperty] = "Gesamtpreis: eine Position. Nach Kategorien: je eine Position für Arbeitslohn, Material, Edelmetall, Edelsteine, Portokosten und Ihre eigenen Kategorien (Spalte „Ausweis als“). Alle Posten einzeln: jeder Posten eine Position. Die Summe ist immer der kalkulierte Preis.",
            };
            AusweisAuswahl.SelectionChanged += Ausweisart_Changed;

            var angebotKnopf = new Button
            {
                Classes = { "Messing" },
                Content = "Angebot erstellen",
                Margin = new Thickness(0, 10, 0, 0),
                HorizontalAlignment = HorizontalAlignment.Stretch,
                HorizontalContentAlignment = HorizontalAlignment.Center,
                [ToolTip.TipProperty] = "Erstellt aus der Kalkulation ein Angebot. Ihre Kalkulation selbst sieht der Kunde nicht.",
            };
            angebotKnopf.Click += Angebot_Click;

            var rechnungKnopf = new Button
            {
                Content = "Rechnung erstellen",
                Margin = new Thickness(0, 8, 0, 0),
                HorizontalAlignment = HorizontalAlignment.Stretch,
                HorizontalContentAlignment = HorizontalAlignment.Center,
                [ToolTip.TipProperty] = "Rechnungsentwurf aus dieser Kalkulation, z. B. für einen Verkauf ohne vorheriges Angebot",
            };
            rechnungKnopf.Click += Rechnung_Click;

            var artikelKnopf = new Button
            {
                Content = "Als Artikel speichern",
                Margin = new Thickness(0, 8, 0, 0),
                HorizontalAlignment = HorizontalAlignment.Stretch,
                HorizontalContentAlignment = HorizontalAlignment.Center,
                [ToolTip.TipProperty] = "Legt einen Artikel mit Selbstkosten als Einkaufspreis und dem Geschäftskundenpreis an. Ändern sich die Preise der Bestandteile, ziehen Kalkulation und Artikel automatisch nach.",
            };
            artikelKnopf.Click += Artikel_Click;

            VerknuepfungText = new TextBlock
            {
                Name = "VerknuepfungText",
                Classes = { "Leise" },
                FontSize = 11,
                Margin = new Thickness(0, 10, 0, 0),
                TextWrapping = TextWrapping.Wrap,
            };

            Content = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("240,16,*,16,270"),
                Children =
                {
                    new DockPanel
                    {
                        [Grid.ColumnProperty] = 0,
                        Children =
                        {
                            new WrapPanel
                            {
                                [DockPanel.DockProperty] = Dock.Top,
                                Margin = new Thickness(0, 0, 0, 4),
                                Children =
                                {
                                    new TextBlock
                                    {
                                        Classes = { "Titel" },
                                        Text = "Kalkulation",
                                        VerticalAlignment = VerticalAlignment.Center,
                                        Margin = new Thickness(0, 0, 14, 4),
                                    },
                                    neuKnopf,
                                },
                            },
                            new TextBlock
                            {
                                [DockPanel.DockProperty] = Dock.Top,
                                Classes = { "Leise" },
                                FontSize = 12,
                                Margin = new Thickness(0, 0, 0, 10),
                                TextWrapping = TextWrapping.Wrap,
                                Text = "Interne Rechnung – der Kunde sieht sie nie. Daraus wird per Klick ein Angebot.",
                            },
                            new Border
                            {
                                [DockPanel.DockProperty] = Dock.Top,
                                Classes = { "Hinweisband" },
                                Margin = new Thickness(0, 0, 0, 12),
                                Child = new StackPanel
                                {
                                    Children =
                                    {
                                        new TextBlock
                                        {
                                            FontSize = 12,
                                            Foreground = Ressource("TextLeise") as IBrush,
                                            Margin = new Thickness(0, 0, 0, 3),
                                            Text = "Checkliste (Vorlage)",
                                        },
                                        VorlageAuswahl,
                                        neuMitChecklisteKnopf,
                                    },
                                },
                            },
                            Filter,
                            new StackPanel
                            {
                                [DockPanel.DockProperty] = Dock.Bottom,
                                Margin = new Thickness(0, 8, 0, 0),
                                Children = { Anzahl, vorlagenKnopf },
                            },
                            Liste,
                        },
                    },
                    new Border
                    {
                        [Grid.ColumnProperty] = 2,
                        Classes = { "Karte" },
                        Padding = new Thickness(0),
                        Child = new DockPanel
                        {
                            Children =
                            {
                                new Border
                                {
                                    [DockPanel.DockProperty] = Dock.Bottom,
                                    BorderBrush = Ressource("Linie") as IBrush,
                                    BorderThickness = new Thickness(0, 1, 0, 0),
                                    Padding = new Thickness(20, 12, 20, 12),
                                    Child = new StackPanel
                                    {
                                        Children =
                                        {
                                            FehlerBand,
                                            new StackPanel
                                            {
                                                Orientation = Orientation.Horizontal,
                                                Spacing = 8,
                                                Children = { speichernKnopf, verwerfenKnopf, LoeschenKnopf },
                                            },
                                        },
                                    },
                                },
                                new ScrollViewer
                                {
                                    HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
                                    Content = Maske,
                                },
                            },
                        },
                    },
                    new ScrollViewer
                    {
                        [Grid.ColumnProperty] = 4,
                        HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
                        Content = new Border
                        {
                            Classes = { "Karte" },
                            VerticalAlignment = VerticalAlignment.Top,
                            Padding = new Thickness(16),
                            Child = new StackPanel
                            {
                                Children =
                                {
                                    new TextBlock { Classes = { "Leise" }, Text = "Endkundenpreis" },
                                    ErgebnisBrutto,
                                    ErgebnisBruttoText,
                                    new Border
                                    {
                                        Height = 1,
                                        Background = Ressource("Linie") as IBrush,
                                        Margin = new Thickness(0, 14, 0, 14),
                                    },
                                    new Grid
                                    {
                                        ColumnDefinitions = new ColumnDefinitions("*,Auto"),
                                        RowDefinitions = new RowDefinitions("Auto,Auto,Auto,Auto,Auto"),
                                        Children =
                                        {
                                            new TextBlock
                                            {
                                                [Grid.RowProperty] = 0,
                                                Classes = { "Leise" },
                                                Text = "Selbstkosten",
                                                Margin = new Thickness(0, 4, 0, 4),
                                            },
                                            ErgebnisSelbst,
                                            new TextBlock
                                            {
                                                [Grid.RowProperty] = 1,
                                                Classes = { "Leise" },
                                                Text = "Geschäftskunde netto",
                                                Margin = new Thickness(0, 4, 8, 4),
                                                TextWrapping = TextWrapping.Wrap,
                                                [ToolTip.TipProperty] = "Summe der Posten zum Geschäftskundenpreis ihrer Artikel. Den Aufschlag auf Zukaufteile legen Sie im Artikel bzw. in der Warengruppe fest.",
                                            },
                                            ErgebnisGk,
                                            new TextBlock
                                            {
                                                [Grid.RowProperty] = 2,
                                                Classes = { "Leise" },
                                                Text = "Faktor Endkunde",
                                                VerticalAlignment = VerticalAlignment.Center,
                                            },
                                            FaktorFeld,
                                            new TextBlock
                                            {
                                                [Grid.RowProperty] = 3,
                                                Classes = { "Leise" },
                                                Text = "Endkunde netto",
                                                Margin = new Thickness(0, 4, 0, 4),
                                            },
                                            ErgebnisNetto,
                                            new TextBlock
                                            {
                                                [Grid.RowProperty] = 4,
                                                Classes = { "Leise" },
                                                Text = "Marge (Endkunde)",
                                                Margin = new Thickness(0, 4, 0, 4),
                                            },
                                            ErgebnisMarge,
                                        },
                                    },
                                    OffenBand,
                                    FertigBand,
                                    new TextBlock
                                    {
                                        Classes = { "Leise" },
                                        Text = "Im Angebot / in der Rechnung zeigen",
                                        Margin = new Thickness(0, 16, 0, 3),
                                        TextWrapping = TextWrapping.Wrap,
                                    },
                                    AusweisAuswahl,
                                    angebotKnopf,
                                    rechnungKnopf,
                                    artikelKnopf,
                                    VerknuepfungText,
                                },
                            },
                        },
                    },
                },
            };

            var namen = new NameScope();
            foreach (var control in new Control[]
            {
                VorlageAuswahl, Filter, Anzahl, Liste, FehlerBand, FehlerText, LoeschenKnopf,
                Maske, VorlageText, MaskeTitel, TitelFeld, KundeEntfernenKnopf, KundeText,
                AngebotstextFeld, RestmetallKnopf, PostenListe, NotizFeld, ErgebnisBrutto,
                ErgebnisBruttoText, ErgebnisSelbst, ErgebnisGk, FaktorFeld, ErgebnisNetto,
                ErgebnisMarge, OffenBand, OffenText, FertigBand, AusweisAuswahl, VerknuepfungText,
            })
            {
                namen.Register(control.Name!, control);
            }
            NameScope.SetNameScope(this, namen);
            namen.Complete();
        }

        /// <summary>Statuszelle eines Postens: „Ja“ und „Entfällt“ als Knöpfe.</summary>
        private Control BaueStatusZelle(KalkPostenZeile? zeile)
        {
            // Each row the template builds gets its own pair of buttons, all wired to the same two
            // handlers.
            var ja = new Button { Content = "Ja", Classes = { "Klein" } };
            ja.Click += Ja_Click;
            var entfaellt = new Button { Content = "Entfällt", Classes = { "Klein" } };
            entfaellt.Click += Entfaellt_Click;
            return new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 4,
                VerticalAlignment = VerticalAlignment.Center,
                Children = { ja, entfaellt },
            };
        }

        /// <summary>Ausweiszelle eines Postens: die Auswahl aus der Liste der Ausweiskategorien.</summary>
        private Control BaueAusweisZelle(KalkPostenZeile? zeile)
        {
            var auswahl = new ComboBox { HorizontalAlignment = HorizontalAlignment.Stretch };
            // Both bindings resolve against the row's data context; the two-way SelectedItem
            // binding writes a choice made in the cell back into AusweisGewaehlt.
            auswahl.Bind(ItemsControl.ItemsSourceProperty, new Binding(nameof(KalkPostenZeile.AusweisListe)));
            auswahl.Bind(SelectingItemsControl.SelectedItemProperty,
                new Binding(nameof(KalkPostenZeile.AusweisGewaehlt)) { Mode = BindingMode.TwoWay });
            return auswahl;
        }
    }
}
