/*
 * Takes screenshots of the WPF main window for help pages at a fixed 1920×1080 size, with any
 * visible dialog windows drawn on top under a redrawn title bar, and saves them as numbered PNG
 * files in one folder per topic. Einschalten reads the command line, pins the window size and
 * position, registers a global F12 handler, and can schedule either the full tour or only the
 * appraisal images once the dispatcher is idle. The tours drive the program through its own
 * navigation methods, simulated clicks and filled-in text boxes. Before each capture they wait
 * with Warten so layout and rendering can finish. MitDialog finds windows that a click opens by
 * polling for new ones. Shared state is the target folder, the last topic typed for F12, and
 * Meldung.Automatisch, which the step methods set so that confirmation messages are answered
 * without a person.
 */
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using BrataZa.Core.Daten;
using BrataZa.Core.Dienste;
using BrataZa.Core.Modelle;

namespace BrataZa.App;

/// <summary>
/// Bildschirmfotos für die Hilfe, bei fester Fenstergröße. F12 speichert ein Foto des Programms samt offener Dialoge,
/// <c>--screenshots=Ordner</c> legt den Zielordner fest. <c>--tour</c> geht alle Seiten und Abläufe selbst durch,
/// <c>--tour-gutachten</c> nur die Wertgutachten.
/// </summary>
public static class Screenshots
{
    /// <summary>Zielordner; ohne Angabe unter Bilder.</summary>
    public static string Ordner { get; private set; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.MyPictures), "BrataZa Screenshots");

    /// <summary>
    /// Pixel size used both for the main window content and for the RenderTargetBitmap. At 96 DPI
    /// one layout unit is one pixel, so the capture has exactly the size of the laid-out content.
    /// </summary>
    public const int Breite = 1920, Hoehe = 1080;

    /// <summary>
    /// Topic that the F12 prompt fills in ahead of time, so a series of manual shots ends up in the
    /// same folder. It changes only after a name has been confirmed, and its start value matches
    /// the fallback topic used when no slash is typed.
    /// </summary>
    private static string _letztesThema = "Allgemein";

    public static void Einschalten(HauptFenster haupt, string[] args)
    {
        // The prefix "--screenshots=" has 14 characters, so [14..] keeps only the folder part, and
        // surrounding quotes are trimmed: --screenshots="Fotos" gives Fotos. Matching ignores
        // case, and the first such argument wins.
        var ordner = args.FirstOrDefault(a => a.StartsWith("--screenshots=", StringComparison.OrdinalIgnoreCase));
        if (ordner is not null) Ordner = ordner[14..].Trim('"');

        // Feste Größe und oben links, damit jedes Foto gleich aussieht
        haupt.WindowState = WindowState.Normal;
        // The size is set on the content and not on the window. With SizeToContent the window then
        // wraps exactly 1920×1080 of content, and the frame is added outside it. Minimum sizes are
        // cleared so they cannot enlarge the window.
        if (haupt.Content is FrameworkElement inhalt) { inhalt.Width = Breite; inhalt.Height = Hoehe; }
        haupt.MinWidth = haupt.MinHeight = 0;
        haupt.SizeToContent = SizeToContent.WidthAndHeight;
        // Places the window at the top-left corner of the work area, so every shot starts from the
        // same screen position.
        haupt.Left = SystemParameters.WorkArea.Left;
        haupt.Top = SystemParameters.WorkArea.Top;
        haupt.Title = "BrataZa (Demo mit Musterdaten · F12 = Bildschirmfoto)";

        // F12 funktioniert überall, auch im geöffneten Formular
        EventManager.RegisterClassHandler(typeof(Window), Keyboard.PreviewKeyDownEvent,
            new KeyEventHandler((s, e) =>
            {
                // The class handler on Window sees PreviewKeyDown in every window of the
                // application, including open modal dialogs, so F12 also works while a form is
                // shown. It acts only when the main window is a HauptFenster.
                if (e.Key != Key.F12 || Application.Current.MainWindow is not HauptFenster h) return;
                e.Handled = true;
                // The capture is taken before the name prompt opens, so the prompt itself never
                // appears in the picture.
                var bild = Aufnehmen(h, s as Window);
                var nachfrage = new EingabeDialog("Bildschirmfoto speichern",
                    "Thema / Name des Bildes, z. B. „Rechnungen / Rechnung festschreiben“. Die laufende Nummer kommt automatisch davor.",
                    _letztesThema + " / ") { Owner = h };
                // Cancelling, or an input made only of slashes and spaces, saves nothing. The
                // picture taken above is then discarded.
                if (nachfrage.ShowDialog() != true || nachfrage.Eingabe.Trim('/', ' ') == "") return;
                // Split with a count of 2 uses only the first slash. "Rechnungen / Rechnung
                // festschreiben" gives the topic "Rechnungen" and the name "Rechnung
                // festschreiben". "A / B / C" gives "A" and "B / C", and Sauber later turns the
                // second slash into '-'. Without any slash the topic becomes "Allgemein".
                var teile = nachfrage.Eingabe.Split('/', 2);
                var (thema, name) = teile.Length == 2 ? (teile[0].Trim(), teile[1].Trim()) : ("Allgemein", teile[0].Trim());
                _letztesThema = thema;
                Speichern(bild, thema, name);
            }));

        // --tour is checked first and wins over --tour-gutachten. Both start at ApplicationIdle,
        // so the main window has loaded and rendered before the first step runs.
        if (args.Any(a => a.Equals("--tour", StringComparison.OrdinalIgnoreCase)))
            haupt.Dispatcher.BeginInvoke(() => Tour(haupt), DispatcherPriority.ApplicationIdle);
        else if (args.Any(a => a.Equals("--tour-gutachten", StringComparison.OrdinalIgnoreCase)))
            haupt.Dispatcher.BeginInvoke(() => NurGutachten(haupt), DispatcherPriority.ApplicationIdle);
    }

    private static void Log(string text)
    {
        // Appends a timestamped line to Rundgang.txt in the target folder. Only IOException is
        // swallowed, so a failing log write does not stop a tour. Other exception types are not
        // caught here.
        try
        {
            Directory.CreateDirectory(Ordner);
            File.AppendAllText(Path.Combine(Ordner, "Rundgang.txt"),
                $"{DateTime.Now:HH:mm:ss.fff} {text}{Environment.NewLine}");
        }
        catch (IOException) { /* nur Protokoll */ }
    }

    /// <summary>
    /// Das Programmfenster als Bitmap. Offene Dialoge werden mit nachgezeichneter Titelleiste darübergelegt,
    /// sonst weiß man auf dem Foto nicht, welcher Dialog das ist.
    /// </summary>
    public static BitmapSource Aufnehmen(HauptFenster haupt, Window? aktiv = null)
    {
        // The main window content must be a FrameworkElement; otherwise the cast throws.
        var inhalt = (FrameworkElement)haupt.Content;
        var zeichnung = new DrawingVisual();
        using (var ctx = zeichnung.RenderOpen())
        {
            // The window background is painted first, because the VisualBrush of the content
            // leaves transparent areas. White is used when no background is set.
            ctx.DrawRectangle(haupt.Background ?? Brushes.White, null, new Rect(0, 0, Breite, Hoehe));
            // Stretch None with top-left alignment draws the content at its natural size without
            // scaling, so the 1920×1080 content maps one to one onto the bitmap.
            ctx.DrawRectangle(new VisualBrush(inhalt) { Stretch = Stretch.None, AlignmentX = AlignmentX.Left, AlignmentY = AlignmentY.Top }, null, new Rect(0, 0, Breite, Hoehe));
            // Every visible window other than the main one whose content is a FrameworkElement is
            // drawn in turn. The order of Application.Current.Windows decides which dialog lies on
            // top when they overlap.
            foreach (var dialog in Application.Current.Windows.OfType<Window>()
                .Where(w => w != haupt && w.IsVisible && w.Content is FrameworkElement))
            {
                if (dialog is StartFenster) continue;

                // The first visual child of the window, which is the root of its template, is
                // preferred over Content, so the dialog's own background and padding are included.
                // Content is used only when the window has no visual child.
                var wurzel = VisualTreeHelper.GetChildrenCount(dialog) > 0
                    ? VisualTreeHelper.GetChild(dialog, 0) as FrameworkElement : null;
                wurzel ??= (FrameworkElement)dialog.Content;
                Point lage;
                // The dialog's top-left corner goes to screen coordinates and then into the
                // coordinates of the main content, so the overlay lines up with the captured
                // content and not with the window frame. A visual that is not connected to a
                // presentation source throws InvalidOperationException; such a dialog is logged
                // and left out.
                try { lage = inhalt.PointFromScreen(wurzel.PointToScreen(new Point(0, 0))); }
                catch (InvalidOperationException ex) { Log($"  {dialog.GetType().Name}: Lage unbekannt ({ex.Message})"); continue; }
                Log($"  {dialog.GetType().Name} bei {lage.X:0},{lage.Y:0} Größe {wurzel.ActualWidth:0}×{wurzel.ActualHeight:0}");

                // rand is the dialog's client area, and oben extends it 34 units upward for the
                // title bar. A dialog at (400, 300) with size 600×400 gives oben = (400, 266) with
                // size 600×434.
                var rand = new Rect(lage, new Size(wurzel.ActualWidth, wurzel.ActualHeight));
                // Titelleiste mit Schatten, dann der Inhalt: Dialoge sind eigene Fenster und fehlen sonst auf dem Bild.
                var oben = new Rect(rand.X, rand.Y - 34, rand.Width, rand.Height + 34);
                // Eight outlines, each 2 units wide, are inflated by 2, 4 … 16 units around the
                // frame. Their alpha falls from 36 to 8 (40 − 4·s), so the shadow fades outward.
                for (int s = 1; s <= 8; s++)
                    ctx.DrawRectangle(null, new Pen(new SolidColorBrush(Color.FromArgb((byte)(40 - s * 4), 0, 0, 0)), 2),
                        Rect.Inflate(oben, s * 2, s * 2));
                // The title bar fill covers the top 34 units of oben, which is the strip added
                // above the client area.
                ctx.DrawRectangle(new SolidColorBrush(Color.FromRgb(0x23, 0x29, 0x30)), null, new Rect(oben.X, oben.Y, oben.Width, 34));
                // The title uses the dialog's font family in semibold at size 14, with
                // pixelsPerDip 1 to match the 96 DPI bitmap. The text is centred vertically in the
                // bar: with a text height of 18 it starts 8 units below the top.
                var titel = new FormattedText(dialog.Title, CultureInfo.GetCultureInfo("de-DE"), FlowDirection.LeftToRight,
                    new Typeface(dialog.FontFamily, FontStyles.Normal, FontWeights.SemiBold, FontStretches.Normal), 14, Brushes.White, 1);
                ctx.DrawText(titel, new Point(oben.X + 14, oben.Y + (34 - titel.Height) / 2));
                // Background, then content, then a 1-unit border around the whole frame including
                // the title bar. The border comes last so it lies over the edges of both.
                ctx.DrawRectangle(dialog.Background ?? Brushes.White, null, rand);
                ctx.DrawRectangle(new VisualBrush(wurzel) { Stretch = Stretch.None, AlignmentX = AlignmentX.Left, AlignmentY = AlignmentY.Top }, null, rand);
                ctx.DrawRectangle(null, new Pen(new SolidColorBrush(Color.FromRgb(0x8A, 0x93, 0x9B)), 1), oben);
            }
        }
        // Anything drawn outside 1920×1080, such as a dialog hanging over the edge, is cropped.
        // Freeze makes the bitmap immutable before it is returned.
        var bild = new RenderTargetBitmap(Breite, Hoehe, 96, 96, PixelFormats.Pbgra32);
        bild.Render(zeichnung);
        bild.Freeze();
        return bild;
    }

    /// <summary>
    /// The running number is the count of PNG files already in the topic folder plus one, formatted
    /// with two digits. With three files present the next one is named "04 Name.png", and from 100
    /// on the number has three digits. File.Create replaces a file of the same name.
    /// </summary>
    public static string Speichern(BitmapSource bild, string thema, string titel)
    {
        var dir = Path.Combine(Ordner, Sauber(thema));
        Directory.CreateDirectory(dir);
        var nr = Directory.GetFiles(dir, "*.png").Length + 1;
        var datei = Path.Combine(dir, $"{nr:00} {Sauber(titel)}.png");
        // The log line lists every application window, with hidden ones marked, so the log shows
        // which windows existed when each picture was saved.
        Log($"{thema} / {nr:00} {titel}; Fenster: " + string.Join(", ", Application.Current.Windows.OfType<Window>().Select(w => w.GetType().Name + (w.IsVisible ? "" : " (unsichtbar)"))));
        var encoder = new PngBitmapEncoder();
        encoder.Frames.Add(BitmapFrame.Create(bild));
        // The using declaration closes the file stream when the method ends, after the encoder has
        // written to it. The full path is returned to the caller.
        using var f = File.Create(datei); encoder.Save(f);
        return datei;
    }

    /// <summary>
    /// Every character that Path.GetInvalidFileNameChars reports is replaced by '-'. Surrounding
    /// whitespace and trailing dots are then removed, since Windows does not accept file names
    /// ending in a dot. "A/B." becomes "A-B".
    /// </summary>
    private static string Sauber(string name)
    {
        foreach (var z in Path.GetInvalidFileNameChars()) name = name.Replace(z, '-');
        return name.Trim().TrimEnd('.');
    }

    /// <summary>
    /// First waits until the dispatcher is idle, so pending layout, binding and render work runs.
    /// It then pauses (900 ms by default) for work that finishes later, such as images loading, and
    /// waits for idle once more so anything started during the pause is also done before the
    /// capture.
    /// </summary>
    private static async Task Warten(int ms = 900)
    {
        await Dispatcher.Yield(DispatcherPriority.ApplicationIdle);
        await Task.Delay(ms);
        await Dispatcher.Yield(DispatcherPriority.ApplicationIdle);
    }

    // --------------------------------------------------------------- der Rundgang

    private static async void Tour(HauptFenster h)
    {
        // async void, because the method is started through Dispatcher.BeginInvoke and nobody
        // awaits it. Every exception is therefore caught at the end of the method so none reaches
        // the dispatcher unhandled.
        var db = App.Db;

        // Runs the step synchronously, waits for the UI to settle, then captures the main window
        // with its visible dialogs and saves the result. The number in the topic becomes part of
        // the folder name, so the folders sort in help order.
        async Task foto(string thema, string titel, System.Action schritt)
        {
            schritt();
            await Warten();
            Speichern(Aufnehmen(h), thema, titel);
        }

        // The kind of document is filtered in the database query. The optional delegate runs in
        // memory after AsEnumerable. The newest document by Datum is returned, or null when none
        // matches.
        Beleg? letzterBeleg(Belegart art, Func<Beleg, bool>? bedingung = null)
            => db.Belege.Where(b => b.Art == art).AsEnumerable()
                .Where(bedingung ?? (_ => true))
                .OrderByDescending(b => b.Datum)
                .FirstOrDefault();

        // Matches either the surname or the company name. When nothing matches, FirstOrDefault on
        // int yields 0.
        int kundeId(string nachname) => db.Kunden.Where(k => k.Nachname == nachname || k.Firma == nachname).Select(k => k.Id).FirstOrDefault();

        // The cast throws InvalidCastException if any page other than the article page is
        // currently shown.
        Seiten.ArtikelSeite artikelSeite() => (Seiten.ArtikelSeite)h.Inhalt.Content;

        // Opens the first article whose name starts with the given text; First throws when there
        // is none. The expanders are selected through the page only after the navigation, so they
        // belong to the page that is now shown.
        void artikel(string name, Func<Seiten.ArtikelSeite, Expander[]> offen)
        {
            h.ZeigeArtikel(db.Artikel.First(a => a.Bezeichnung.StartsWith(name)).Id);
            artikelSeite().BereicheZeigen(offen(artikelSeite()));
        }

        try
        {
            // Each topic string starts with a number, and all shots of one topic go into the same
            // folder with ascending running numbers.
            await foto("01 Start", "Startseite", () => h.Oeffne("Start"));

            await foto("02 Adressen", "Adressen", () => h.Oeffne("Kunden"));
            await foto("02 Adressen", "Endkunde", () => h.ZeigeKunde(kundeId("Mustermann")));
            await foto("02 Adressen", "Geschäftskunde mit Lastschrift", () => h.ZeigeKunde(kundeId("Juwelier Herzog")));
            await foto("02 Adressen", "Lieferant", () => h.ZeigeKunde(kundeId("Musterscheideanstalt GmbH")));

            await foto("03 Artikel", "Artikel", () =>
            {
                h.Oeffne("Artikel");
                // Opens only the article and price sections, so the picture has a fixed, compact
                // layout.
                artikelSeite().BereicheZeigen([artikelSeite().KlappeArtikel, artikelSeite().KlappePreise]);
            });
            await foto("03 Artikel", "Artikel mit Edelmetall", () =>
            {
                artikel("Trauring", a => [a.KlappePreise, a.MetallBereich]);
                // Scrolls the palladium field into view so the precious-metal section is visible
                // in the shot.
                artikelSeite().PalladiumFeld.BringIntoView();
            });
            await foto("03 Artikel", "Zukaufteil mit Einkaufspreis", () => artikel("Saphir", a => [a.KlappeArtikel, a.KlappePreise]));
            await foto("03 Artikel", "Edelstein nach Karat", () => artikel("Saphir", a => [a.KlappePreise, a.SteinBereich]));
            await foto("03 Artikel", "Ausgezeichneter Preis eingefroren", () => artikel("Vorsteckring", a => [a.KlappeArtikel, a.KlappePreise]));
            await foto("03 Artikel", "Stück neu auszeichnen", () =>
            {
                h.ZeigeNeuAuszuzeichnende();
                artikelSeite().BereicheZeigen([artikelSeite().KlappeArtikel, artikelSeite().KlappePreise]);
            });

            // Runs at this point so its pictures continue the numbering in the address and article
            // folders after the shots above.
            await AdressenUndArtikel(h, foto);

            await foto("04 Kalkulation", "Kalkulation", () => h.ZeigeKalkulation(db.Kalkulationen.First().Id));

            // liste serves both as the picture title and as the page key for Oeffne. Only
            // "Aufträge" has a different key, which the conditional maps. A single-document shot
            // is taken only when a document of that kind exists.
            foreach (var (art, thema, liste, einzeln) in new[]
            {
                (Belegart.Angebot, "05 Angebote", "Angebote", "Angebot"),
                (Belegart.Auftragsbestaetigung, "06 Aufträge", "Aufträge", "Auftragsbestätigung"),
                (Belegart.Lieferschein, "07 Lieferscheine", "Lieferscheine", "Lieferschein"),
                (Belegart.Bestellung, "09 Bestellungen", "Bestellungen", "Bestellung"),
            })
            {
                await foto(thema, liste, () => h.Oeffne(liste == "Aufträge" ? "Auftraege" : liste));
                var b = letzterBeleg(art);
                if (b is not null) await foto(thema, einzeln, () => h.ZeigeBeleg(b));
            }

            await foto("08 Rechnungen", "Rechnungen", () => h.Oeffne("Rechnungen"));
            // A draft invoice and a finalised invoice for a private customer are looked up
            // separately. Each shot is skipped when no matching invoice exists.
            var entwurf = letzterBeleg(Belegart.Rechnung, b => b.Status == Belegstatus.Entwurf);
            if (entwurf is not null) await foto("08 Rechnungen", "Rechnung im Entwurf", () => h.ZeigeBeleg(entwurf));
            var re = letzterBeleg(Belegart.Rechnung, b => b.Status == Belegstatus.Festgeschrieben && b.Kundentyp == Kundentyp.Privat);
            if (re is not null) await foto("08 Rechnungen", "Festgeschriebene Rechnung", () => h.ZeigeBeleg(re));

            await foto("10 Briefe", "Briefe", () => h.ZeigeBrief(db.Briefe.First().Id));
            await foto("11 Mailing", "Mailing", () => h.Oeffne("Mailing"));
            await foto("12 Auswertungen", "Auswertungen", () => h.Oeffne("Auswertungen"));
            await foto("13 Datenimport", "Datenimport", () => h.Oeffne("Import"));
            await foto("14 Datensicherung", "Datensicherung", () => h.Oeffne("Sicherung"));
            await foto("15 Einstellungen", "Einstellungen", () => h.Oeffne("Einstellungen"));

            await Ablaeufe(h, foto);

            // Returns to the start page before the completion message.
            h.Oeffne("Start");
            Meldung.Info("Rundgang fertig. Die Bilder liegen in:\n" + Ordner);
        }
        catch (Exception ex)
        {
            Log("Abbruch: " + ex);
            // The step methods set an automatic answer that logs each message as answered. It is
            // cleared before the error message so that this message goes to the user.
            Meldung.Automatisch = null;
            Meldung.Fehler("Der Rundgang wurde unterbrochen: " + ex.Message);
        }
    }

    /// <summary>Nur die Wertgutachten, auf Befehl <c>--tour-gutachten</c>.</summary>
    private static async void NurGutachten(HauptFenster h)
    {
        // Same capture helper as in Tour, bound to this main window.
        async Task foto(string thema, string titel, System.Action schritt)
        {
            schritt();
            await Warten();
            Speichern(Aufnehmen(h), thema, titel);
        }
        try
        {
            await Gutachten(h, foto);
            Meldung.Info("Bilder fertig. Sie liegen in:\n" + Ordner);
        }
        catch (Exception ex) { Log("Abbruch: " + ex); Meldung.Fehler("Der Rundgang wurde unterbrochen: " + ex.Message); }
    }

    /// <summary>Bildblock des Gutachtens, vom Rundgang ebenso wie von <c>--tour-gutachten</c> aufgerufen.</summary>
    private static async Task Gutachten(HauptFenster h, Func<string, string, System.Action, Task> foto)
    {
        // Opens the page and waits first, because the first shot has an empty step. The page is
        // read only after the wait, and the first appraisal id comes from the database; First
        // throws when there is none.
        h.Oeffne("Gutachten");
        await Warten();
        await foto("25 Wertgutachten", "Übersicht der Gutachten", () => { });
        var seite = (Seiten.GutachtenSeite)h.Inhalt.Content;
        var id = App.Db.Gutachten.Select(g => g.Id).First();
        await foto("25 Wertgutachten", "Stück mit Fotos, Edelmetall und Edelsteinen", () => seite.Oeffnen(id));
        // StueckZeigen takes a zero-based index, so 1 shows the second piece. The next line
        // switches back to the first piece before the preview is opened.
        await foto("25 Wertgutachten", "Zweites Stück", () => seite.StueckZeigen(1));

        seite.StueckZeigen(0);

        // The preview window that the button opens is captured and then closed.
        await MitDialog(() => Klick(seite.VorschauKnopf), async w =>
        {
            await foto("25 Wertgutachten", "Wertgutachten als PDF", () => { });
            w.Close();
        });
    }

    /// <summary>
    /// Raises the Click routed event directly on the button, so its Click handlers run. A Command
    /// bound to the button is not executed by raising the event alone.
    /// </summary>
    private static void Klick(System.Windows.Controls.Primitives.ButtonBase knopf)
        => knopf.RaiseEvent(new RoutedEventArgs(System.Windows.Controls.Primitives.ButtonBase.ClickEvent, knopf));

    /// <summary>
    /// Searches the visual tree depth-first for the first button whose content is exactly this
    /// string. Buttons with non-string content never match. A missing button throws, and the
    /// surrounding tour stops through its catch block.
    /// </summary>
    private static void Klick(DependencyObject bereich, string beschriftung)
        => Klick(Alle<System.Windows.Controls.Primitives.ButtonBase>(bereich)
            .FirstOrDefault(b => b.Content as string == beschriftung)
            ?? throw new InvalidOperationException($"Knopf „{beschriftung}“ nicht gefunden."));

    /// <summary>Füllt das sichtbare Eingabefeld zu einem Bindungspfad.</summary>
    private static void Feld(DependencyObject bereich, string pfad, string text)
    {
        // Takes the first visible TextBox whose Text binding path equals the given path exactly. A
        // field that is not found is only logged, and the step continues.
        var feld = Alle<TextBox>(bereich).FirstOrDefault(t => t.IsVisible
            && System.Windows.Data.BindingOperations.GetBinding(t, TextBox.TextProperty)?.Path.Path == pfad);
        if (feld is null) { Log("Feld " + pfad + " nicht gefunden."); return; }
        feld.Text = text;
    }

    /// <summary>
    /// Walks the visual tree lazily and depth-first, yielding each parent before its descendants.
    /// Elements that are not in the visual tree yet, for example templates that have not been
    /// applied, are not found.
    /// </summary>
    private static IEnumerable<T> Alle<T>(DependencyObject wurzel) where T : DependencyObject
    {
        for (int i = 0; i < VisualTreeHelper.GetChildrenCount(wurzel); i++)
        {
            var kind = VisualTreeHelper.GetChild(wurzel, i);
            if (kind is T t) yield return t;
            foreach (var enkel in Alle<T>(kind)) yield return enkel;
        }
    }

    private static async Task MitDialog(System.Action oeffnen, Func<Window, Task> imDialog)
    {
        // Records the windows that exist before the click, so the dialog can be recognised as the
        // first window not in this set.
        var vorher = Application.Current.Windows.OfType<Window>().ToHashSet();
        var fertig = new TaskCompletionSource();

        // Polls every 100 ms, up to 100 times (about 10 seconds), for a new window that is loaded
        // and visible. If none appears, the wait is logged and ends normally. Otherwise it waits
        // 700 ms, runs the caller's steps and closes the window if it is still visible. An
        // exception is passed to the task so the caller's await rethrows it.
        async void beobachten()
        {
            try
            {
                Window? neu = null;
                for (int i = 0; i < 100 && neu is null; i++)
                {
                    await Task.Delay(100);
                    neu = Application.Current.Windows.OfType<Window>()
                        .FirstOrDefault(w => !vorher.Contains(w) && w.IsLoaded && w.IsVisible);
                }
                if (neu is null) { Log("Kein Dialog erschienen."); fertig.TrySetResult(); return; }
                Log("Dialog " + neu.GetType().Name + " offen.");
                await Warten(700);
                await imDialog(neu);
                if (neu.IsVisible) neu.Close();
                fertig.TrySetResult();
            }
            catch (Exception ex) { Log("Fehler im Dialog: " + ex); fertig.TrySetException(ex); }
        }

        // The watcher must start before oeffnen. A click that opens a modal window with ShowDialog
        // does not return until that window closes, and the watcher keeps running inside the
        // dialog's message loop. Closing the dialog lets oeffnen return, and by then the task is
        // already completed.
        beobachten();
        oeffnen();
        await fertig.Task;
        // Gives the main window time to settle after the dialog has closed.
        await Warten(500);
    }

    /// <summary>Neue Adresse und neuer Artikel, Schritt für Schritt.</summary>
    private static async Task AdressenUndArtikel(HauptFenster h, Func<string, string, System.Action, Task> foto)
    {
        // Every message is logged and answered with true, so confirmation questions do not stop
        // the run. It is not reset here; Ablaeufe sets it again and clears it in its finally
        // block.
        Meldung.Automatisch = text => { Log("Meldung beantwortet: " + text.Replace("\n", " ")); return true; };

        // Returns the page that is currently shown, cast to T, or throws with the type name when
        // another page is open.
        T Aktive<T>() where T : class
            => h.Inhalt.Content as T ?? throw new InvalidOperationException(typeof(T).Name + " ist nicht offen.");

        h.Oeffne("Kunden");
        await Warten();
        var ad = Aktive<Seiten.KundenSeite>();
        await foto("02 Adressen", "Neuer Kunde", () =>
        {
            // The click and the typing happen in one step, so the picture shows the new record
            // already filled in. The field names are binding paths of the customer form.
            Klick(ad.NeuKnopf);
            foreach (var (spalte, wert) in new[] { ("Vorname", "Hannah"), ("Nachname", "Sommer"), ("Strasse", "Lindenweg 7"),
                ("Plz", "12345"), ("Ort", "Musterstadt"), ("Telefon", "01234 101400"), ("Email", "hannah.sommer@example.de") })
                Feld(ad, spalte, wert);
        });
        await foto("02 Adressen", "Lieferanten anzeigen", () => ad.ZeigeLieferanten.IsChecked = true);
        // First throws when the company is missing, unlike kundeId above, which returns 0.
        var herzog = App.Db.Kunden.First(k => k.Firma == "Juwelier Herzog").Id;
        await foto("02 Adressen", "E-Mail für Rechnungen", () =>
        {
            // Switches the filter back to customers before selecting. UpdateLayout before
            // BringIntoView gives the field a position after the switch.
            ad.ZeigeKunden.IsChecked = true; ad.Auswaehlen(herzog);
            ad.UpdateLayout(); ad.EmailRechnungFeld.BringIntoView();
        });
        await foto("02 Adressen", "Dokumente bei der Adresse", () =>
        {
            ad.UpdateLayout(); ad.DokumenteBereich.BringIntoView();
        });

        h.Oeffne("Artikel");
        await Warten();
        var ar = Aktive<Seiten.ArtikelSeite>();
        await foto("03 Artikel", "Neuer Artikel", () =>
        {
            // Creates a new article, opens its sections and fills the name, description and price.
            // The price is typed with a decimal comma.
            Klick(ar, "+ Neuer Artikel");
            ar.BereicheZeigen([ar.KlappeArtikel, ar.KlappePreise]);
            Feld(ar, "Bezeichnung", "Kreuzanhänger Silber 925");
            Feld(ar, "Beschreibung", "Handgefertigt, poliert, mit Öse");
            ar.PreisFeld.Text = "45,00";
        });
        // The demo picture is read from an embedded resource of the assembly that contains
        // DemoDaten. It is copied into a byte array and passed to the phone window as if it had
        // arrived from the phone.
        await MitDialog(() => Klick(ar, "Foto vom Handy …"), async w =>
        {
            await foto("03 Artikel", "Foto vom Handy", () => { });
            using var strom = typeof(DemoDaten).Assembly
                .GetManifestResourceStream("DemoFoto.anhaenger.jpg")!;
            using var ms = new MemoryStream();
            strom.CopyTo(ms);
            ((HandyFotoFenster)w).Angekommen(ms.ToArray());
            await Warten();
            await foto("03 Artikel", "Foto ist angekommen", () => { });
            w.Close();
        });
        await MitDialog(() => Klick(ar, "Preise anpassen …"), async w =>
        {
            // Sets 5 percent and ticks the two product groups by their labels. The pictures are
            // taken, and then the window is closed.
            var dlg = (PreisAnpassungDialog)w;
            dlg.ProzentFeld.Text = "5";
            foreach (var c in Alle<CheckBox>(dlg.Gruppen).Where(c => (c.Content as string) is "Ringe" or "Ketten und Anhänger")) c.IsChecked = true;
            await Warten();
            await foto("03 Artikel", "Preise einer Warengruppe anpassen", () => { });
            w.Close();
        });
    }

    // --------------------------------------------------------- die Abläufe im Programm

    /// <summary>
    /// Die Abläufe Schritt für Schritt: Rechnung schreiben, vom Angebot zur Rechnung, Kalkulation, Auswahl, Lager,
    /// Ankauf, Gutachten, Belegeingang, Sammelrechnung und die Einstellungen.
    /// </summary>
    private static async Task Ablaeufe(HauptFenster h, Func<string, string, System.Action, Task> foto)
    {
        // The automatic answer is set here and cleared in the finally block even when a step
        // throws, so messages after the tour, such as the completion note, reach the user.
        var db = App.Db;
        Meldung.Automatisch = text => { Log("Meldung beantwortet: " + text.Replace("\n", " ")); return true; };

        T Aktive<T>() where T : class
            => h.Inhalt.Content as T ?? throw new InvalidOperationException(typeof(T).Name + " ist nicht offen.");

        int artikelId(string name) => db.Artikel.First(a => a.Bezeichnung.StartsWith(name)).Id;

        try
        {
            // --------------------------------------------------------- eine Rechnung, Schritt für Schritt

            h.Oeffne("Rechnungen");
            await Warten();
            // The invoice page is captured once. The following steps reuse it as long as that page
            // stays open.
            var rs = Aktive<Seiten.BelegSeite>();
            await foto("16 Rechnung schreiben", "Neue Rechnung", () => Klick(rs.NeuKnopf));
            // Types a search text, takes the picture, then accepts the hit. MitDialog closes the
            // dialog if accepting did not.
            await MitDialog(() => Klick(rs.KundeWaehlenKnopf), async w =>
            {
                ((SuchDialog)w).Suche.Text = "Krüger";
                await foto("16 Rechnung schreiben", "Kunde suchen", () => { });
                Klick(((SuchDialog)w).UebernehmenKnopf);
            });
            await foto("16 Rechnung schreiben", "Kunde übernommen", () => { });
            // Two articles are added in one dialog session. After the first is accepted, the
            // search text changes and the second is accepted. The dialog is then closed
            // explicitly.
            await MitDialog(() => Klick(rs, "+ Artikel"), async w =>
            {
                ((SuchDialog)w).Suche.Text = "Vorsteck";
                await foto("16 Rechnung schreiben", "Artikel suchen", () => { });
                Klick(((SuchDialog)w).UebernehmenKnopf);
                ((SuchDialog)w).Suche.Text = "Gravur";
                await Warten();
                Klick(((SuchDialog)w).UebernehmenKnopf);
                await foto("16 Rechnung schreiben", "Weiteren Artikel hinzufügen", () => { });
                w.Close();
            });
            await foto("16 Rechnung schreiben", "Rechnung mit Positionen", () => { });
            // Saving creates the draft. Finalising opens a print preview, which is captured and
            // then closed.
            await foto("16 Rechnung schreiben", "Als Entwurf gespeichert", () => Klick(rs.SpeichernKnopf));
            await MitDialog(() => Klick(rs.FestschreibenKnopf), async w =>
            {
                await foto("16 Rechnung schreiben", "Festgeschrieben, Vorschau zum Drucken", () => { });
                w.Close();
            });
            await foto("16 Rechnung schreiben", "Rechnung ist festgeschrieben", () => { });
            await MitDialog(() => Klick(rs.EmailKnopf), async w =>
            {
                await foto("16 Rechnung schreiben", "Rechnung per E-Mail", () => { });
                w.Close();
            });

            var angebot = db.Belege.First(b => b.Art == Belegart.Angebot && b.Betreff == "Trauringe");
            h.ZeigeBeleg(angebot);
            await Warten();
            await foto("05 Angebote", "Angebot mit Artikelfotos", () => { });
            await MitDialog(() => Klick(Aktive<Seiten.BelegSeite>().PdfKnopf), async w =>
            {
                await foto("05 Angebote", "Angebot mit Fotos in der Vorschau", () => { });
                w.Close();
            });
            angebot = db.Belege.First(b => b.Art == Belegart.Angebot && b.Betreff == "Trauringe");
            await foto("17 Vom Angebot zur Rechnung", "Angebot", () => h.ZeigeBeleg(angebot));
            // Aktive is read again for each click, so every button belongs to the page shown after
            // the previous step. Each click creates the next document in the chain from the one on
            // screen.
            await foto("17 Vom Angebot zur Rechnung", "Auftragsbestätigung aus dem Angebot", () => Klick(Aktive<Seiten.BelegSeite>().WeiterAbKnopf));
            await foto("17 Vom Angebot zur Rechnung", "Lieferschein aus dem Auftrag", () => Klick(Aktive<Seiten.BelegSeite>().WeiterLsKnopf));
            await foto("17 Vom Angebot zur Rechnung", "Rechnung aus dem Lieferschein", () => Klick(Aktive<Seiten.BelegSeite>().WeiterReKnopf));

            // ------------------------------------------------------------------ die Kalkulation

            h.Oeffne("Kalkulation");
            await Warten();
            var ks = Aktive<Seiten.KalkulationSeite>();
            // Prefers the first template whose name starts with "Goldschmiede", and otherwise
            // keeps the current selection.
            var goldschmiedeVorlage = ks.VorlageAuswahl.Items.OfType<KalkVorlage>().FirstOrDefault(v => v.Name.StartsWith("Goldschmiede"))
                ?? ks.VorlageAuswahl.SelectedItem;
            ks.VorlageAuswahl.SelectedItem = goldschmiedeVorlage;
            await foto("04 Kalkulation", "Neue Kalkulation mit Checkliste", () =>
            {
                Klick(ks, "+ Neue Kalkulation mit Checkliste");
                ks.TitelFeld.Text = "Anhänger nach Kundenentwurf";
            });
            await MitDialog(() => Klick(ks, "Vorlagen bearbeiten …"), async w =>
            {
                await foto("04 Kalkulation", "Checklisten bearbeiten", () => { });
                w.Close();
            });
            // Opens the calculation with the lowest id. The same calculation is reopened later for
            // each offer variant.
            h.ZeigeKalkulation(db.Kalkulationen.OrderBy(k => k.Id).First().Id);
            await Warten();
            // The leftover-metal step runs only when the goldsmith setting is active. The alloy is
            // the first entry containing "585", otherwise the current one, and the weight is typed
            // with a decimal comma.
            if (db.HoleEinstellungen().GoldschmiedeAktiv)
                await MitDialog(() => Klick(Aktive<Seiten.KalkulationSeite>(), "+ Restmetall zurück …"), async w =>
                {
                    var rm = (RestmetallDialog)w;
                    rm.SorteAuswahl.SelectedItem = rm.SorteAuswahl.Items.OfType<RestmetallDialog.Sorte>()
                        .FirstOrDefault(x => x.Text.Contains("585")) ?? rm.SorteAuswahl.SelectedItem;
                    rm.GrammFeld.Text = "1,8";
                    await Warten();
                    await foto("04 Kalkulation", "Restmetall zurück", () => { });
                    w.Close();
                });
            await foto("04 Kalkulation", "Angebot aus der Kalkulation", () => Klick(Aktive<Seiten.KalkulationSeite>(), "Angebot erstellen"));

            // Reopens the calculation each time, because creating an offer leaves the calculation
            // page; the preview button is then taken from a document page. The display mode is set
            // with a 400 ms wait before the click. Three offers are created, and only the first
            // gets a preview shot.
            async Task angebotAus(Ausweisart art, string titel, bool vorschau)
            {
                h.ZeigeKalkulation(db.Kalkulationen.OrderBy(k => k.Id).First().Id);
                await Warten();
                Aktive<Seiten.KalkulationSeite>().AusweisAuswahl.SelectedValue = art;
                await Warten(400);
                await foto("04 Kalkulation", titel, () => Klick(Aktive<Seiten.KalkulationSeite>(), "Angebot erstellen"));
                if (vorschau)
                    await MitDialog(() => Klick(Aktive<Seiten.BelegSeite>().PdfKnopf), async w =>
                    {
                        await foto("04 Kalkulation", "So sieht der Kunde das Angebot", () => { });
                        w.Close();
                    });
            }
            await angebotAus(Ausweisart.Gesamt, "Angebot nur mit Gesamtpreis", true);
            await angebotAus(Ausweisart.EineKategorie, "Angebot nach Kategorien", false);
            await angebotAus(Ausweisart.AlleEinzelposten, "Angebot mit allen Einzelposten", false);

            // ------------------------------------------------------------------- Bestellung und Katalog

            var bestellung = db.Belege.First(b => b.Art == Belegart.Bestellung);
            h.ZeigeBeleg(bestellung);
            await Warten();
            await MitDialog(() => Klick(Aktive<Seiten.BelegSeite>().FreiKnopf), async w =>
            {
                await foto("09 Bestellungen", "Freie Position wird neuer Artikel", () => { });
                w.Close();
            });
            h.Oeffne("Katalog");
            await Warten();
            var kt = Aktive<Seiten.KatalogSeite>();
            // Selects the catalog by its exact title. When no catalog has that title, the
            // selection becomes null.
            await foto("18 Katalog", "Katalog zusammenstellen", () => kt.KatalogAuswahl.SelectedItem = kt.KatalogAuswahl.Items.OfType<Katalog>().FirstOrDefault(k => k.Titel == "Schmuck-Kollektion"));
            await MitDialog(() => Klick(kt, "Vorschau / Drucken / PDF"), async w =>
            {
                await foto("18 Katalog", "Katalog-Vorschau", () => { });
                w.Close();
            });

            // --------------------------------------------------------------- Stück auf Auswahl

            h.Oeffne("Auswahl");
            await Warten();
            // Prepares a selection for the customer with four articles, each found by the start of
            // its name.
            await foto("22 Auswahl", "Auswahl zusammenstellen", () =>
                Aktive<Seiten.AuswahlSeite>().TourVorbereiten(db.Kunden.First(k => k.Nachname == "Mustermann"),
                    [artikelId("Trauring"), artikelId("Vorsteckring"), artikelId("Ankerkette"), artikelId("Anhänger")]));
            await MitDialog(() => Klick(Aktive<Seiten.AuswahlSeite>().UnterschreibenKnopf), async w =>
            {
                // Draws a sample signature, takes the picture, then accepts it. MitDialog closes
                // the window only if accepting left it open.
                var uw = (UnterschriftFenster)w;
                uw.Musterunterschrift();
                await foto("22 Auswahl", "Kunde unterschreibt am Bildschirm", () => { });
                uw.Uebernehmen();
            });
            await foto("22 Auswahl", "Auswahl ist unterschrieben", () => { });
            await MitDialog(() => Klick(Aktive<Seiten.AuswahlSeite>(), "Vorschau / Drucken / PDF"), async w =>
            {
                await foto("22 Auswahl", "Auswahllieferschein mit Fotos und Unterschrift", () => { });
                w.Close();
            });
            await foto("22 Auswahl", "Erinnerung auf der Startseite", () => { h.Oeffne("Start"); });
            // The selection is found through the customer's surname on the navigation property;
            // First throws when there is none.
            var abgelaufen = db.Auswahlscheine.First(a => a.Kunde.Nachname == "Krüger");
            h.ZeigeAuswahl(abgelaufen.Id);
            await Warten();
            await foto("22 Auswahl", "Abgelaufene Auswahl", () => { });
            await foto("22 Auswahl", "Verkaufte Stücke anhaken", () =>
                Aktive<Seiten.AuswahlSeite>().TourVerkauft([artikelId("Anhänger"), artikelId("Ohrstecker")]));
            await MitDialog(() => Klick(Aktive<Seiten.AuswahlSeite>().VerlaengernKnopf), async w =>
            {
                await foto("22 Auswahl", "Auswahl verlängern", () => { });
                w.Close();
            });
            await foto("22 Auswahl", "Rechnung aus der Auswahl", () => Klick(Aktive<Seiten.AuswahlSeite>().AbrechnenKnopf));

            // --------------------------------------------------------------- Brief und Mailing

            h.ZeigeBrief(db.Briefe.First().Id);
            await Warten();
            await MitDialog(() => Klick(Aktive<Seiten.BriefSeite>(), "Vorschau"), async w =>
            {
                await foto("10 Briefe", "Brief-Vorschau", () => { });
                w.Close();
            });

            h.Oeffne("Mailing");
            await Warten();
            var ma = Aktive<Seiten.MailingSeite>();
            // Creates a text mailing and fills its subject and body inside the step, so the
            // picture shows the finished text.
            await foto("11 Mailing", "Mailing schreiben", () => { ma.NeueTextmail();
                ma.BetreffFeld.Text = "Einladung zur Schmuckausstellung";
                ma.TextFeld.Text = "{Anrede}\n\nam Samstag zeigen wir in unserer Werkstatt neue Ringe und Anhänger. Wir freuen uns auf Ihren Besuch!\n\nHerzliche Grüße\nMartina Muster"; });
            // Creates a picture mailing and opens the sender section for the shot.
            await foto("11 Mailing", "Mailing mit Bildern", () => { ma.NeueBildermail();
                ma.BetreffFeld.Text = "Neue Herbstkollektion";
                ma.AbsenderKlappe.IsExpanded = true; });

            h.Oeffne("Rechnungen");
            await Warten();
            await MitDialog(() => Klick(Aktive<Seiten.BelegSeite>().AusgangKnopf), async w =>
            {
                await foto("08 Rechnungen", "Rechnungsausgangsliste für den Steuerberater", () => { });
                w.Close();
            });
            await MitDialog(() => Klick(Aktive<Seiten.BelegSeite>().LastschriftKnopf), async w =>
            {
                await foto("08 Rechnungen", "SEPA-Lastschriften einziehen", () => { });
                w.Close();
            });

            h.Oeffne("Sicherung");
            await Warten();
            // Scrolls the first ScrollViewer of the page to its end. The shot is skipped when the
            // page has none.
            if (Alle<ScrollViewer>(h.Inhalt).FirstOrDefault() is { } sicherung)
                await foto("19 An mehreren Rechnern arbeiten", "Daten mitnehmen und holen", () => sicherung.ScrollToVerticalOffset(sicherung.ScrollableHeight));

            // Daten als unterwegs eintragen, damit der Sperrhinweis zu sehen ist, danach wieder freigeben
            var daten = db.HoleEinstellungen();
            // Writes a marker for data in transit (today at 17:30, with a target drive) and saves
            // it, so SperreAktualisieren shows the lock notice. It is then cleared, saved again
            // and refreshed, so the rest of the tour runs unlocked.
            daten.DatenUnterwegsSeit = DateTime.Today.AddHours(17).AddMinutes(30);
            daten.DatenUnterwegsNach = @"E:\";
            db.SaveChanges();
            await foto("19 An mehreren Rechnern arbeiten", "Dieser Rechner ist gesperrt", () => h.SperreAktualisieren());
            daten.DatenUnterwegsSeit = null;
            daten.DatenUnterwegsNach = "";
            db.SaveChanges();
            h.SperreAktualisieren();
            await Warten();

            // --------------------------------------------------------------------- Etiketten und Lager

            h.Oeffne("Einstellungen");
            await Warten();
            await foto("20 Etiketten", "Etikettendrucker einrichten", () =>
            {
                // Expands the label-printer card and calls UpdateLayout, so BringIntoView can
                // scroll to its new size.
                var karte = Aktive<Seiten.EinstellungenSeite>().EtikettKarte;
                karte.IsExpanded = true;
                karte.UpdateLayout();
                karte.BringIntoView();
            });
            // For each article, the article and label sections are opened, then the code walks up
            // the parents to the nearest ScrollViewer and scrolls it to the end, so the label
            // section at the bottom is on the picture.
            foreach (var (name, untertitel) in new[] { ("Trauring", "Faltetikett für Schmuck"), ("Saphir", "Steinetikett für Edelsteindöschen"),
                ("Vorsteckring", "Faltetikett mit Barcode"), ("Ankerkette", "Schlaufenetikett mit Barcode"), ("Panzerarmband", "Langes Schlaufenetikett") })
            {
                h.ZeigeArtikel(db.Artikel.First(a => a.Bezeichnung.StartsWith(name)).Id);
                await Warten();
                await foto("20 Etiketten", untertitel, () =>
                {
                    var seite = Aktive<Seiten.ArtikelSeite>();
                    seite.BereicheZeigen([seite.KlappeArtikel, seite.EtikettBereich]);
                    DependencyObject? teil = seite.EtikettBereich;
                    while (teil is not null and not ScrollViewer) teil = VisualTreeHelper.GetParent(teil);
                    if (teil is ScrollViewer rollen)
                    {
                        rollen.UpdateLayout();
                        rollen.ScrollToVerticalOffset(rollen.ScrollableHeight);
                    }
                });
            }
            h.ZeigeArtikel(db.Artikel.First(a => a.Bezeichnung.StartsWith("Golddraht")).Id);
            await Warten();
            await foto("21 Lager und Inventur", "Lagerbestand im Artikel", () =>
            {
                var seite = Aktive<Seiten.ArtikelSeite>();
                seite.BereicheZeigen([seite.KlappeArtikel, seite.LagerBereich]);
                seite.LagerBereich.BringIntoView();
            });
            h.Oeffne("Inventur");
            await Warten();
            await foto("21 Lager und Inventur", "Inventur", () => { });
            var inv = Aktive<Seiten.InventurSeite>();
            // Takes the inventory row of the first article starting with "Anhänger". Its counted
            // quantity is set one below stock, with a missing stock taken as 0: stock 3 gives 2,
            // no stock gives −1. It is reset to null after the list preview.
            var gezaehlt = inv.Liste.Items.OfType<InventurZeile>().First(z => z.Artikel.Bezeichnung.StartsWith("Anhänger"));
            await foto("21 Lager und Inventur", "Gezählte Menge eintragen", () =>
            {
                gezaehlt.Gezaehlt = (gezaehlt.Bestand ?? 0) - 1; inv.Liste.SelectedItem = gezaehlt;
            });
            await MitDialog(() => Klick(inv, "Vorschau / Drucken"), async w =>
            {
                await foto("21 Lager und Inventur", "Inventurliste", () => { });
                w.Close();
            });
            gezaehlt.Gezaehlt = null;

            // ------------------------------------------------------------- Ankauf von Edelmetall

            h.Oeffne("Ankauf");
            await Warten();
            await foto("23 Edelmetallankauf", "Übersicht der Ankäufe", () => { });
            // The purchases are found by status: first an open offer, then a final credit note.
            // Each is selected and its preview captured.
            var ankaufAngebot = db.Ankaeufe.First(a => a.Status == AnkaufStatus.OffenesAngebot);
            await foto("23 Edelmetallankauf", "Ankauf eintragen", () => Aktive<Seiten.AnkaufSeite>().Auswaehlen(ankaufAngebot.Id));
            await MitDialog(() => Klick(Aktive<Seiten.AnkaufSeite>().VorschauKnopf), async w =>
            {
                await foto("23 Edelmetallankauf", "Ankaufangebot", () => { });
                w.Close();
            });
            var gutschrift = db.Ankaeufe.First(a => a.Status == AnkaufStatus.Gutschrift);
            await foto("23 Edelmetallankauf", "Endgültige Gutschrift mit Analyse", () => Aktive<Seiten.AnkaufSeite>().Auswaehlen(gutschrift.Id));
            await MitDialog(() => Klick(Aktive<Seiten.AnkaufSeite>().VorschauKnopf), async w =>
            {
                await foto("23 Edelmetallankauf", "Gutschrift", () => { });
                w.Close();
            });

            // ------------------------------------------------------------------ Wertgutachten

            await Gutachten(h, foto);

            // --------------------------------------------------------------------- Belegeingang

            h.Oeffne("Belegeingang");
            await Warten();
            await foto("24 Belegeingang", "Übersicht Belegeingang", () => { });
            // The incoming documents are loaded once into a list. The local helper searches that
            // list for each picture.
            var eingang = db.Eingangsbelege.ToList();

            // Picks the first document of the given source that meets the condition, logs and
            // skips when there is none, and captures the preview only when a preview title is
            // given.
            async Task eingangsbeleg(Belegquelle quelle, Func<Eingangsbeleg, bool> welcher, string titel, string? vorschau)
            {
                var beleg = eingang.FirstOrDefault(x => x.Quelle == quelle && welcher(x));
                if (beleg is null) { Log("Kein Beleg für " + titel + "."); return; }
                await foto("24 Belegeingang", titel, () => Aktive<Seiten.BelegeingangSeite>().Auswaehlen(beleg.Id));
                if (vorschau is null) return;
                await MitDialog(() => Klick(Aktive<Seiten.BelegeingangSeite>(), "Vorschau / Drucken / PDF"), async w =>
                {
                    await foto("24 Belegeingang", vorschau, () => { });
                    w.Close();
                });
            }

            await eingangsbeleg(Belegquelle.ERechnung, _ => true, "E-Rechnung gelesen", "E-Rechnung lesbar");
            await eingangsbeleg(Belegquelle.Papierbeleg, b => b.Art == "Tanken", "Kassenzettel erfasst", null);
            // The crop dialog opens for the document selected by the previous step.
            await MitDialog(() => Klick(Aktive<Seiten.BelegeingangSeite>(), "Zuschneiden …"), async w =>
            {
                await foto("24 Belegeingang", "Foto zuschneiden und aufhellen", () => { });
                w.Close();
            });
            await eingangsbeleg(Belegquelle.Papierbeleg, b => b.IstBewirtung, "Bewirtung", "Bewirtungsbeleg");
            await eingangsbeleg(Belegquelle.Eigenbeleg, _ => true, "Eigenbeleg", "Eigenbeleg drucken");

            h.Oeffne("Belegeingang");
            await Warten();
            await MitDialog(() => Klick(Aktive<Seiten.BelegeingangSeite>().PaketKnopf), async w =>
            {
                var pd = (PaketDialog)w;
                // A temporary folder is created and entered as the target. After the package is
                // built, that temporary path is replaced in the result text by a fixed sample
                // path, so the picture shows no local temp folder.
                var ziel = Path.Combine(Path.GetTempPath(), "BrataZa Demo Steuerberater");
                Directory.CreateDirectory(ziel);
                pd.ZielFeld.Text = ziel;
                await Warten();
                await foto("24 Belegeingang", "Paket für den Steuerberater", () => { });
                Klick(pd.ErstellenKnopf);
                await Warten();
                pd.ErgebnisText.Text = pd.ErgebnisText.Text.Replace(ziel, @"C:\Users\Muster\Documents\BrataZa Steuerberater");
                await foto("24 Belegeingang", "Paket erstellt", () => { });
                pd.Close();
            });

            // --------------------------------------------------------------- Sammelrechnung aus Lieferscheinen

            h.Oeffne("Lieferscheine");
            await Warten();
            var lsSeite = Aktive<Seiten.BelegSeite>();
            await MitDialog(() => Klick(lsSeite.SammelKnopf), async w =>
            {
                var sd = (SammelrechnungDialog)w;
                // Selects the customer by the start of the entry; First throws when none matches.
                // Creating the invoice closes the dialog, and the next shot shows the new invoice.
                sd.KundeAuswahl.SelectedItem = sd.KundeAuswahl.Items.OfType<string>().First(k => k.StartsWith("Uhren & Schmuck Lang"));
                await Warten();
                await foto("07 Lieferscheine", "Sammelrechnung aus Lieferscheinen", () => { });
                Klick(sd.ErstellenKnopf);
            });
            await foto("07 Lieferscheine", "Sammelrechnung", () => { });
            // Reopens the delivery notes so the picture shows them after billing.
            await foto("07 Lieferscheine", "Lieferscheine abgerechnet", () => h.Oeffne("Lieferscheine"));

            // -------------------------------------------------------------------- Einstellungen

            h.Oeffne("Einstellungen");
            await Warten();
            var einstellungen = Aktive<Seiten.EinstellungenSeite>();
            // All visible settings sections except the label card, which was already shown under
            // labels. Each shot expands only the current section and collapses the label card, and
            // all sections are collapsed again at the end.
            var klappen = einstellungen.Klappen.Where(k => k != einstellungen.EtikettKarte && k.Visibility == Visibility.Visible).ToList();
            foreach (var klappe in klappen)
            {
                await foto("15 Einstellungen", $"Einstellungen: {klappe.Header}", () =>
                {
                    foreach (var k in klappen) k.IsExpanded = k == klappe;
                    einstellungen.EtikettKarte.IsExpanded = false;
                    klappe.UpdateLayout();
                    klappe.BringIntoView();
                });
            }
            foreach (var k in klappen) k.IsExpanded = false;
        }
        finally
        {
            // Runs even when a step throws, so the automatic answer never stays active after the
            // steps.
            Meldung.Automatisch = null;
        }
    }
}
