using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Threading;
using BrataZa.Core.Dienste;
using BrataZa.Core.Modelle;

namespace BrataZa.Mac;

/// <summary>
/// Bearbeitet ein Belegfoto: Beleg ausschneiden, gerade ausrichten, Farben und Helligkeit verbessern.
/// Wie beim Scanner soll ein schräg fotografierter, dunkler Kassenzettel hinterher sauber und
/// gut lesbar aussehen. Das Original bleibt unverändert, änderungen sind umkehrbar.
/// </summary>
public partial class BelegfotoFenster : Window
{
    private const int KleinsteBreite = 900;
    private const int VorschauBreite = 700;
    private const int AusgabeBreite = 2200;

    private readonly BelegeingangDienst _dienst;
    private readonly EingangsbelegDatei _datei;
    /// <summary>
    /// Starts as an empty array so the designer-only constructor leaves it non-null. The real
    /// constructor fills it with the stored original photo bytes, which are passed back unchanged
    /// when saving.
    /// </summary>
    private readonly byte[] _originalDaten = [];
    private readonly Rasterbild _original;
    private readonly Rasterbild _originalKlein;
    /// <summary>
    /// The small raster turned by _drehung. The photo view shows it, corner detection runs on it,
    /// and Bildbereich takes its aspect ratio from it. Drehen rebuilds it whenever the rotation
    /// changes.
    /// </summary>
    private Rasterbild _gedrehtKlein;
    /// <summary>
    /// Degrees, built from steps of 90 and 270 and kept below 360 by the modulo in Drehen.
    /// </summary>
    private int _drehung;
    /// <summary>
    /// Four corners in the range 0..1, relative to the rotated photo; index i belongs to the handle
    /// whose Tag is i. The array is always replaced, never written in place, so any array it was
    /// assigned from (GanzesBild, a stored edit's Ecken) stays untouched.
    /// </summary>
    private Bildpunkt[] _ecken = Bildbearbeitung.GanzesBild;
    /// <summary>
    /// Stays false until the constructor has finished, so preview requests raised during setup,
    /// such as checking the mode button, are ignored.
    /// </summary>
    private bool _bereit;

    private readonly Ellipse[] _griffe = new Ellipse[4];
    /// <summary>
    /// Index of the handle being dragged, or -1 when no drag is active.
    /// </summary>
    private int _gezogen = -1;
    /// <summary>
    /// Debounce timer: each handle move restarts it, and the preview is computed only once the
    /// pointer has rested for 120 ms.
    /// </summary>
    private readonly DispatcherTimer _vorschauTimer = new() { Interval = TimeSpan.FromMilliseconds(120) };

    /// Nur für den Designer.
    public BelegfotoFenster() => InitializeComponent();

    public BelegfotoFenster(BelegeingangDienst dienst, EingangsbelegDatei datei)
    {
        InitializeComponent();

        _dienst = dienst;
        _datei = datei;
        _originalDaten = dienst.Originalfoto(datei);
        _original = BelegeingangBilder.Raster(_originalDaten, 0);
        _originalKlein = BelegeingangBilder.Raster(_originalDaten, KleinsteBreite);
        // A stored edit restores the earlier rotation and corners; otherwise the corners are
        // detected afresh. _gedrehtKlein must be built before Erkennen, since detection reads it.
        Bildbearbeitung? vorhanden = Bildbearbeitung.Lesen(datei.Bearbeitung);
        _drehung = vorhanden?.Drehung ?? 0;
        _gedrehtKlein = Belegbild.Drehen(_originalKlein, _drehung);

        if (vorhanden is not null)
        {
            _ecken = vorhanden.Ecken;
            ErkennungText.Text = "Zuletzt gewählter Ausschnitt.";
        }
        else
        {
            _ecken = Erkennen();
        }

        // The mode comes from the stored edit, else from the last mode saved in the settings; any
        // value outside the three named modes selects Verbessert.
        Bildmodus modus = vorhanden?.Modus ?? (Bildmodus)App.Db.HoleEinstellungen().BelegfotoModus;
        (modus switch
        {
            Bildmodus.Grau => ModusGrau,
            Bildmodus.SchwarzWeiss => ModusSw,
            Bildmodus.Original => ModusOriginal,
            _ => ModusVerbessert
        }).IsChecked = true;

        // Resetting is offered only for a file that already carries an edit.
        ZuruecksetzenKnopf.IsEnabled = datei.IstBearbeitet;

        IBrush messing = this.FindResource("MessingAufDunkel") as IBrush ?? Brushes.Goldenrod;
        for (int i = 0; i < 4; i++)
        {
            var griff = new Ellipse
            {
                Width = 26,
                Height = 26,
                Fill = new SolidColorBrush(Color.FromArgb(85, 201, 164, 92)),
                Stroke = messing,
                StrokeThickness = 3,
                Cursor = new Cursor(StandardCursorType.SizeAll),
                Tag = i
            };
            ToolTip.SetTip(griff, "Auf die Ecke des Belegs ziehen");
            griff.PointerPressed += Griff_Pressed;
            griff.PointerMoved += Griff_Moved;
            griff.PointerReleased += Griff_Released;
            _griffe[i] = griff;
            Zeichenflaeche.Children.Add(griff);
        }

        // Die Vorschau rechnet pixelweise. Bei 120 ms nach der letzten Bewegung ruckelt nichts.
        _vorschauTimer.Tick += (_, _) => { _vorschauTimer.Stop(); VorschauRechnen(); };
        // Handle positions depend on the area's bounds, so they are laid out again on every
        // resize.
        Flaeche.SizeChanged += (_, _) => GriffeSetzen();
        Closed += (_, _) => _vorschauTimer.Stop();

        // Order matters: the photo is shown first, then _bereit opens the gate, then one preview
        // is computed.
        FotoZeigen();
        _bereit = true;
        VorschauRechnen();
    }

    /// <summary>
    /// Built fresh on each read from the current rotation, corners and checked mode.
    /// </summary>
    private Bildbearbeitung Bearbeitung => new(_drehung, _ecken, Modus);

    private Bildmodus Modus => ModusGrau.IsChecked == true ? Bildmodus.Grau
                              : ModusSw.IsChecked == true ? Bildmodus.SchwarzWeiss
                              : ModusOriginal.IsChecked == true ? Bildmodus.Original
                              : Bildmodus.Verbessert;

    /// <summary>
    /// Sets the status text as a side effect and falls back to the whole image when no corners are
    /// found.
    /// </summary>
    private Bildpunkt[] Erkennen()
    {
        Bildpunkt[]? gefunden = Belegbild.EckenFinden(_gedrehtKlein);
        if (gefunden is not null)
        {
            ErkennungText.Text = "✓ Beleg erkannt. Prüfen Sie kurz die Ecken und ziehen Sie sie bei Bedarf nach.";
            return gefunden;
        }

        ErkennungText.Text = "Die Ecken ließen sich nicht sicher erkennen (z. B. heller Untergrund). "
                           + "Bitte die Griffe von Hand auf die Ecken ziehen.";
        return Bildbearbeitung.GanzesBild;
    }

    // ── Anzeige ──────────────────────────────────────────────────────────

    private void FotoZeigen()
    {
        Foto.Source = BelegeingangBilder.Quelle(_gedrehtKlein);
        // Posted at Loaded priority so layout has given Flaeche its size; before that Bildbereich
        // returns null and the handles would not be placed.
        Dispatcher.UIThread.Post(GriffeSetzen, DispatcherPriority.Loaded);
    }

    /// <summary>Wo das Foto im Fenster sitzt (Seitenverhältnis bleibt, Rest ist Rand).</summary>
    private Rect? Bildbereich()
    {
        double breite = Flaeche.Bounds.Width, hoehe = Flaeche.Bounds.Height;
        if (breite <= 0 || hoehe <= 0) return null;

        // Example: area 800×600, image 900×1200 gives min(0.889, 0.5) = 0.5, so the photo is
        // 450×600, offset x = (800−450)/2 = 175, y = 0.
        double massstab = Math.Min(breite / _gedrehtKlein.Breite, hoehe / _gedrehtKlein.Hoehe);
        double foto_breite = _gedrehtKlein.Breite * massstab;
        double foto_hoehe = _gedrehtKlein.Hoehe * massstab;

        return new Rect((breite - foto_breite) / 2, (hoehe - foto_hoehe) / 2, foto_breite, foto_hoehe);
    }

    private void GriffeSetzen()
    {
        if (Bildbereich() is not { } bereich) return;

        var punkte = new List<Point>();
        for (int i = 0; i < 4; i++)
        {
            // Maps a normalized corner to canvas coordinates; with the example above, corner (0.5,
            // 1) lands at (400, 600).
            double x = bereich.X + _ecken[i].X * bereich.Width;
            double y = bereich.Y + _ecken[i].Y * bereich.Height;

            // Subtracting half the 26-pixel size centres the handle on the corner.
            Canvas.SetLeft(_griffe[i], x - _griffe[i].Width / 2);
            Canvas.SetTop(_griffe[i], y - _griffe[i].Height / 2);
            punkte.Add(new Point(x, y));
        }

        // The frame polygon joins the corners in array order.
        Rahmen.Points = punkte;
    }

    // ── Vorschau ─────────────────────────────────────────────────────────

    private void VorschauRechnen()
    {
        if (!_bereit) return;

        try
        {
            // Always works from the small unrotated raster; the rotation travels inside
            // Bearbeitung. If Anwenden throws InvalidOperationException, the preview is cleared
            // instead.
            Rasterbild bild = Belegbild.Anwenden(_originalKlein, Bearbeitung, VorschauBreite);
            Ergebnis.Source = BelegeingangBilder.Quelle(bild);
        }
        catch (InvalidOperationException)
        {
            Ergebnis.Source = null;
        }
    }

    /// Eine Änderung wird erst übernommen, wenn für kurze Zeit Ruhe ist.
    private void VorschauBald()
    {
        // Stop then Start restarts the full interval.
        _vorschauTimer.Stop();
        _vorschauTimer.Start();
    }

    // ── Griffe ziehen ────────────────────────────────────────────────────

    private void Griff_Pressed(object? sender, PointerPressedEventArgs e)
    {
        // Only the left button starts a drag. Capturing the pointer keeps move events arriving
        // even when it leaves the small ellipse.
        if (sender is not Ellipse { Tag: int i } || !e.GetCurrentPoint(_griffe[i]).Properties.IsLeftButtonPressed)
            return;

        _gezogen = i;
        e.Pointer.Capture(_griffe[i]);
        e.Handled = true;
    }

    private void Griff_Moved(object? sender, PointerEventArgs e)
    {
        if (_gezogen < 0) return;
        if (Bildbereich() is not { } bereich) return;

        // Inverse of the mapping in GriffeSetzen. Clamping keeps the corner on the photo: a
        // pointer at x = 100 with the photo starting at 175 gives 0.
        Point p = e.GetPosition(Zeichenflaeche);
        var ecken = (Bildpunkt[])_ecken.Clone();
        ecken[_gezogen] = new Bildpunkt(
            Math.Clamp((p.X - bereich.X) / bereich.Width, 0, 1),
            Math.Clamp((p.Y - bereich.Y) / bereich.Height, 0, 1));
        _ecken = ecken;

        GriffeSetzen();
        VorschauBald();
    }

    private void Griff_Released(object? sender, PointerReleasedEventArgs e)
    {
        if (_gezogen < 0) return;

        _gezogen = -1;
        e.Pointer.Capture(null);

        // On release, Ordnen puts the corners back in order, and the preview is computed at once
        // instead of waiting for the timer.
        _ecken = Belegbild.Ordnen(_ecken);
        GriffeSetzen();
        VorschauRechnen();
    }

    // ── Knöpfe ───────────────────────────────────────────────────────────

    private void Erkennen_Click(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        _ecken = Erkennen();
        GriffeSetzen();
        VorschauRechnen();
    }

    private void Ganz_Click(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        _ecken = Bildbearbeitung.GanzesBild;
        ErkennungText.Text = "";
        GriffeSetzen();
        VorschauRechnen();
    }

    /// <summary>
    /// Adding 270 is the same as subtracting 90 modulo 360.
    /// </summary>
    private void Links_Click(object? sender, Avalonia.Interactivity.RoutedEventArgs e) => Drehen(270);
    private void Rechts_Click(object? sender, Avalonia.Interactivity.RoutedEventArgs e) => Drehen(90);

    private void Drehen(int grad)
    {
        // Example: 270 + 270 = 540, and 540 % 360 = 180.
        _drehung = (_drehung + grad) % 360;
        // The corners turn by the same step so they stay on the same spots of the receipt.
        _ecken = Belegbild.EckenDrehen(_ecken, grad);
        _gedrehtKlein = Belegbild.Drehen(_originalKlein, _drehung);

        FotoZeigen();
        VorschauRechnen();
    }

    private void Modus_Changed(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        // Switching radio buttons raises the event for the unchecked one too; acting only on the
        // checked one avoids a second computation.
        if (sender is RadioButton { IsChecked: true }) VorschauRechnen();
    }

    private async void Uebernehmen_Click(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        try
        {
            Bildbearbeitung bearbeitung = Bearbeitung;
            // Das Original immer in voller Breite, nicht nur die Vorschau.
            Rasterbild ergebnis = Belegbild.Anwenden(_original, bearbeitung, AusgabeBreite);
            _dienst.FotoBearbeitet(_datei, _originalDaten,
                BelegeingangBilder.Jpeg(ergebnis), bearbeitung.Text());

            Einstellungen einstellungen = App.Db.HoleEinstellungen();
            // Remembers the chosen mode as the default for the next photo, saving only when it
            // differs.
            if (einstellungen.BelegfotoModus != (int)bearbeitung.Modus)
            {
                einstellungen.BelegfotoModus = (int)bearbeitung.Modus;
                App.Db.SaveChanges();
            }
        }
        catch (Exception ex) when (ex is InvalidOperationException or IOException or UnauthorizedAccessException)
        {
            await Meldung.Info(
                "Das Foto konnte nicht gespeichert werden: " + ex.Message,
                "BrataZa");
            return;
        }

        // Reached only after saving succeeded; true tells the caller the file changed.
        Close(true);
    }

    private async void Zuruecksetzen_Click(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        try
        {
            // On failure the window stays open and the message is shown.
            _dienst.FotoZuruecksetzen(_datei);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            await Meldung.Info(
                "Das Original konnte nicht wiederhergestellt werden: " + ex.Message,
                "BrataZa");
            return;
        }

        Close(true);
    }

    /// <summary>
    /// False tells the caller nothing was changed.
    /// </summary>
    private void Abbrechen_Click(object? sender, Avalonia.Interactivity.RoutedEventArgs e) => Close(false);
}
