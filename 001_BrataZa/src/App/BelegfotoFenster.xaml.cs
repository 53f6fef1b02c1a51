/*
 * Lets the user rotate a receipt photo, place its four corners and pick a colour mode before the
 * photo is stored. All interaction works on a reduced copy rotated by _drehung. The corners in
 * _ecken are fractions from 0 to 1 of that rotated image, so they stay valid at any display size.
 * Dragging a handle updates _ecken and schedules a delayed preview, and a stored earlier edit is
 * restored instead of detected again. Uebernehmen_Click saves by rendering the full-size original
 * with the same Bearbeitung. Zuruecksetzen_Click restores the original, and both close with
 * DialogResult true.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Threading;
using BrataZa.Core.Dienste;
using BrataZa.Core.Modelle;

namespace BrataZa.App;

/// <summary>
/// Richt ein Belegfoto vor dem Lesen zurecht: brauchbaren Ausschnitt wählen,
/// ungünstige Farben vereinheitlichen. Gespeichert wird erst bei „Übernehmen".
/// </summary>
public partial class BelegfotoFenster : Window
{
    private readonly BelegeingangDienst _dienst;
    private readonly EingangsbelegDatei _datei;
    /// <summary>
    /// Raw bytes of the unedited photo, kept so saving always starts from them.
    /// </summary>
    private readonly byte[] _originalDaten;
    private readonly Rasterbild _original;
    private readonly Rasterbild _originalKlein;
    /// <summary>
    /// _originalKlein rotated by _drehung; rebuilt on every rotation and used for the image
    /// rectangle and for detection.
    /// </summary>
    private Rasterbild _gedrehtKlein;
    private int _drehung;
    /// <summary>
    /// Four corners as fractions of the rotated reduced image; index i belongs to handle i.
    /// </summary>
    private Bildpunkt[] _ecken;
    /// <summary>
    /// False until the constructor ends, so previews triggered earlier, such as Modus_Checked when
    /// the mode button is set, are skipped.
    /// </summary>
    private bool _bereit;
    private readonly DispatcherTimer _vorschauTimer;
    private readonly Ellipse[] _griffe = new Ellipse[4];
    /// <summary>
    /// Index of the handle being dragged, or -1 when none.
    /// </summary>
    private int _gezogen = -1;

    public BelegfotoFenster(BelegeingangDienst dienst, EingangsbelegDatei datei)
    {
        InitializeComponent();
        Fensterplatz.Begleiten(this, "BelegfotoFenster");
        _dienst = dienst;
        _datei = datei;
        _originalDaten = dienst.Originalfoto(datei);
        _original = Fotos.Raster(_originalDaten);
        _originalKlein = Fotos.Raster(_originalDaten, 900);

        // Eine früher gespeicherte Bearbeitung wird nicht neu erkannt, sondern
        // übernommen. Fehlt die Vorgabe, bietet die Erkennung einen Vorschlag an.
        var vorgabe = Bildbearbeitung.Lesen(datei.Bearbeitung);
        _drehung = vorgabe?.Drehung ?? 0;
        _gedrehtKlein = Belegbild.Drehen(_originalKlein, _drehung);
        if (vorgabe != null)
        {
            _ecken = vorgabe.Ecken;
            ErkennungText.Text = "Zuletzt gewählter Ausschnitt.";
        }
        else
        {
            _ecken = Erkennen();
        }
        // Stored edit first, otherwise the last-used mode from settings; an unknown stored number
        // falls to Verbessert.
        var modus = vorgabe?.Modus ?? (Bildmodus)App.Db.HoleEinstellungen().BelegfotoModus;
        (modus switch
        {
            Bildmodus.Grau => ModusGrau,
            Bildmodus.SchwarzWeiss => ModusSw,
            Bildmodus.Original => ModusOriginal,
            _ => ModusVerbessert,
        }).IsChecked = true;
        // Reset is only offered when the file already carries an edit.
        ZuruecksetzenKnopf.IsEnabled = datei.IstBearbeitet;

        // Vier gezogene Griffe über der Vorschau; die verbindende Linie wird an
        // jeder Bildgröße nachgezogen, weil sie proportional zur Fläche liegt.
        for (var i = 0; i < 4; i++)
        {
            // Tag holds the corner index that Griff_Down reads back.
            var m = _griffe[i] = new Ellipse
            {
                Width = 26, Height = 26,
                Fill = new SolidColorBrush(Color.FromArgb(0x55, 0xC9, 0xA4, 0x5C)),
                Stroke = (Brush)FindResource("MessingAufDunkel"),
                StrokeThickness = 3,
                Cursor = Cursors.SizeAll,
                Tag = i,
                ToolTip = "Auf die Ecke des Belegs ziehen",
            };
            m.MouseLeftButtonDown += Griff_Down;
            m.MouseMove += Griff_Move;
            m.MouseLeftButtonUp += Griff_Up;
            Zeichenflaeche.Children.Add(m);
        }

        // Acts as a one-shot: the tick stops the timer, so a preview runs once, 120 ms after the
        // last restart.
        _vorschauTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(120) };
        _vorschauTimer.Tick += (_, _) => { _vorschauTimer.Stop(); VorschauRechnen(); };
        FotoZeigen();
        _bereit = true;
        // The first preview is computed directly once _bereit allows it.
        VorschauRechnen();
    }

    /// <summary>Das Ergebnis dieses Fensters, beim Schließen „true".</summary>
    internal Bildbearbeitung Bearbeitung => new(_drehung, _ecken, Modus);

    /// <summary>
    /// Verbessert applies when none of the other three buttons is checked.
    /// </summary>
    private Bildmodus Modus => ModusGrau.IsChecked == true ? Bildmodus.Grau
        : ModusSw.IsChecked == true ? Bildmodus.SchwarzWeiss
        : ModusOriginal.IsChecked == true ? Bildmodus.Original
        : Bildmodus.Verbessert;

    /// <summary>Erkennt die Ecken des Belegs; ohne sicheren Treffer gilt das
    /// ganze Bild.</summary>
    private Bildpunkt[] Erkennen()
    {
        // Detection runs on the rotated reduced image, so its corners share the coordinate space
        // of _ecken.
        var ecken = Belegbild.EckenFinden(_gedrehtKlein);
        if (ecken != null)
        {
            ErkennungText.Text = "✓ Beleg erkannt. Prüfen Sie kurz die Ecken und ziehen Sie sie bei Bedarf nach.";
            return ecken;
        }
        ErkennungText.Text = "Die Ecken ließen sich nicht sicher erkennen (z. B. heller Untergrund). " +
                             "Bitte die Griffe von Hand auf die Ecken ziehen.";
        return Bildbearbeitung.GanzesBild;
    }

    private void FotoZeigen()
    {
        // Handles must be placed again because rotation can swap width and height, changing where
        // the image sits.
        Foto.Source = Fotos.Quelle(_gedrehtKlein);
        // Nach dem Layout stehen die Maße der Fläche fest.
        Dispatcher.BeginInvoke(GriffeSetzen, DispatcherPriority.Loaded);
    }

    /// <summary>Der Bereich, in dem das Bild tatsächlich liegt (ohne die
    /// Ränder, die das Seitenverhältnis der Fläche freilässt).</summary>
    private Rect Bildbereich()
    {
        var breite = Flaeche.ActualWidth;
        var hoehe = Flaeche.ActualHeight;
        if (breite <= 0 || hoehe <= 0)
        {
            return Rect.Empty;
        }
        // Uniform fit, centred: an area of 800×600 and an image of 900×600 give factor min(0.889,
        // 1) = 0.889, so the image is 800×533.3 and sits at (0, 33.3).
        var faktor = Math.Min(breite / _gedrehtKlein.Breite, hoehe / _gedrehtKlein.Hoehe);
        var b = _gedrehtKlein.Breite * faktor;
        var h = _gedrehtKlein.Hoehe * faktor;
        return new Rect((breite - b) / 2, (hoehe - h) / 2, b, h);
    }

    /// <summary>Stellt die Griffe und den Rahmen auf die aktuellen Ecken ein.</summary>
    private void GriffeSetzen()
    {
        var rand = Bildbereich();
        if (rand.IsEmpty)
        {
            return;
        }
        var punkte = new PointCollection();
        for (var i = 0; i < 4; i++)
        {
            // A corner fraction maps into the rectangle: X 0.5 with the rectangle at 0 and 800
            // wide gives 400; the handle is shifted by half its 26 px to centre it.
            var x = rand.X + _ecken[i].X * rand.Width;
            var y = rand.Y + _ecken[i].Y * rand.Height;
            Canvas.SetLeft(_griffe[i], x - _griffe[i].Width / 2);
            Canvas.SetTop(_griffe[i], y - _griffe[i].Height / 2);
            punkte.Add(new Point(x, y));
        }
        Rahmen.Points = punkte;
    }

    private void Flaeche_SizeChanged(object sender, SizeChangedEventArgs e) => GriffeSetzen();

    /// <summary>Baut die Vorschau aus dem verkleinerten Foto neu auf.</summary>
    private void VorschauRechnen()
    {
        if (!_bereit)
        {
            return;
        }
        try
        {
            // Built from the unrotated reduced original; the rotation is applied inside Anwenden
            // through Bearbeitung.
            Ergebnis.Source = Fotos.Quelle(
                Belegbild.Anwenden(_originalKlein, Bearbeitung, 700));
        }
        catch (InvalidOperationException)
        {
            // If applying fails, the preview is blanked instead of the window failing.
            Ergebnis.Source = null;
        }
    }

    /// <summary>Die Vorschau wird nicht bei jeder Bewegung neu berechnet, sondern
    /// kurz nach dem letzten Zug; ziehen bleibt so flüssig.</summary>
    private void VorschauBald()
    {
        // Stopping before starting restarts the interval, so continuous dragging keeps postponing
        // the preview.
        _vorschauTimer.Stop();
        _vorschauTimer.Start();
    }

    private void Griff_Down(object sender, MouseButtonEventArgs e)
    {
        // Capturing the mouse keeps move and up events coming when the pointer leaves the small
        // ellipse.
        _gezogen = (int)((FrameworkElement)sender).Tag;
        ((IInputElement)sender).CaptureMouse();
        e.Handled = true;
    }

    private void Griff_Move(object sender, MouseEventArgs e)
    {
        if (_gezogen < 0)
        {
            return;
        }
        var rand = Bildbereich();
        if (rand.IsEmpty)
        {
            return;
        }
        var punkt = e.GetPosition(Zeichenflaeche);
        // The array is replaced with a modified copy. Clamping pins a corner to the image edge: a
        // pointer 50 px left of the rectangle yields a negative fraction, which becomes 0.
        var ecken = (Bildpunkt[])_ecken.Clone();
        ecken[_gezogen] = new Bildpunkt(
            Math.Clamp((punkt.X - rand.X) / rand.Width, 0, 1),
            Math.Clamp((punkt.Y - rand.Y) / rand.Height, 0, 1));
        _ecken = ecken;
        GriffeSetzen();
        VorschauBald();
    }

    private void Griff_Up(object sender, MouseButtonEventArgs e)
    {
        if (_gezogen < 0)
        {
            return;
        }
        // Cleared first so moves after release no longer drag.
        _gezogen = -1;
        ((IInputElement)sender).ReleaseMouseCapture();
        // Gegeneinander gezogene Ecken ordnen, damit das Bild nicht gespiegelt wird.
        _ecken = Belegbild.Ordnen(_ecken);
        GriffeSetzen();
        // On release the preview is computed immediately instead of waiting for the timer.
        VorschauRechnen();
    }

    private void Erkennen_Click(object sender, RoutedEventArgs e)
    {
        _ecken = Erkennen();
        GriffeSetzen();
        VorschauRechnen();
    }

    private void Ganz_Click(object sender, RoutedEventArgs e)
    {
        // Resets to the whole image and clears any detection message.
        _ecken = Bildbearbeitung.GanzesBild;
        ErkennungText.Text = "";
        GriffeSetzen();
        VorschauRechnen();
    }

    /// <summary>
    /// A left turn is added as 270 so the modulo stays non-negative: 0 + 270 = 270, and 270 + 270 =
    /// 540, which gives 180.
    /// </summary>
    private void Links_Click(object sender, RoutedEventArgs e) => Drehen(270);
    private void Rechts_Click(object sender, RoutedEventArgs e) => Drehen(90);

    /// <summary>Dreht um 90°. Gezeichnet wird das jeweils gespeicherte Original,
    /// damit beim Drehen nichts an Schärfe verloren geht; die Ecken werden mitgeführt.</summary>
    private void Drehen(int grad)
    {
        _drehung = (_drehung + grad) % 360;
        // Corners turn by the single step, while the image is rebuilt from the reduced original
        // with the accumulated angle.
        _ecken = Belegbild.EckenDrehen(_ecken, grad);
        _gedrehtKlein = Belegbild.Drehen(_originalKlein, _drehung);
        FotoZeigen();
        VorschauRechnen();
    }

    private void Modus_Checked(object sender, RoutedEventArgs e) => VorschauRechnen();

    private void Uebernehmen_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            Mouse.OverrideCursor = Cursors.Wait;
            // Read once, so the saved photo, its stored text and the settings all use the same
            // edit; the full-size original is rendered with 2200 and encoded as JPEG.
            var bearbeitung = Bearbeitung;
            // Immer neu aus dem Original.
            _dienst.FotoBearbeitet(_datei, _originalDaten,
                Fotos.Jpeg(Belegbild.Anwenden(_original, bearbeitung, 2200)), bearbeitung.Text());

            // Zuletzt gewählter Modus ist der neue Vorschlag.
            var einst = App.Db.HoleEinstellungen();
            // Settings are written only when the mode actually changed.
            if (einst.BelegfotoModus != (int)bearbeitung.Modus)
            {
                einst.BelegfotoModus = (int)bearbeitung.Modus;
                App.Db.SaveChanges();
            }
        }
        catch (Exception ex) when (ex is InvalidOperationException or IOException or UnauthorizedAccessException)
        {
            // The cursor is reset before the message box appears; finally resets it again either
            // way.
            Mouse.OverrideCursor = null;
            Meldung.Fehler("Das Foto konnte nicht gespeichert werden: " + ex.Message);
            return;
        }
        finally
        {
            Mouse.OverrideCursor = null;
        }
        // Reached only after a successful save; on error the window stays open.
        DialogResult = true;
    }

    private void Zuruecksetzen_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            _dienst.FotoZuruecksetzen(_datei);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            Meldung.Fehler("Das Original konnte nicht wiederhergestellt werden: " + ex.Message);
            return;
        }
        // The window closes with true after a reset as well.
        DialogResult = true;
    }
}
