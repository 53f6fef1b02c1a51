/*
 * A dialog lets the customer draw a signature with the pointer on a canvas and turns the strokes
 * into PNG bytes. Pressing starts a stroke, which is added both to _striche and as a Polyline on
 * the canvas. Moving extends that stroke, and releasing ends it. The accept button calls
 * Uebernehmen: an empty drawing only shows the error text, otherwise AlsPng renders every stroke
 * into Png and the window closes with true. Cancel closes with false and leaves Png null. The
 * reset button and Musterunterschrift change _striche and the canvas children together.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;

namespace BrataZa.Mac;

/// <summary>
/// Die Unterschrift des Kunden: mit gedrückter Maustaste, auf dem Trackpad
/// oder mit einem Stift (Grafiktablett), auf einem Blatt, das den ganzen
/// Platz nutzt. Das Ergebnis steht als <see cref="Png"/> bereit.
/// </summary>
public class AuswahlUnterschriftFenster : Window
{
    /// <summary>
    /// Used for the on-screen polylines and for the export pen alike, so the PNG looks like what
    /// was drawn.
    /// </summary>
    private static readonly Color Tinte = Color.FromRgb(0x10, 0x20, 0x50);
    private const double Strichbreite = 3.0;

    private readonly Canvas _feld;
    /// <summary>
    /// One inner list per stroke, in canvas coordinates; only this list is exported, never the
    /// canvas visuals.
    /// </summary>
    private readonly List<List<Point>> _striche = new();
    /// <summary>
    /// _aktuell and _linie are non-null only between press and release, so moving without a pressed
    /// button draws nothing.
    /// </summary>
    private List<Point>? _aktuell;
    private Polyline? _linie;
    private readonly TextBlock _fehler;

    /// <summary>Die Unterschrift als PNG — <c>null</c>, wenn der Kunde nicht unterschrieben hat.</summary>
    public byte[]? Png { get; private set; }

    public AuswahlUnterschriftFenster(string kunde)
    {
        Title = "Unterschrift des Kunden";
        Width = 820;
        Height = 470;
        MinWidth = 600;
        MinHeight = 380;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        ShowInTaskbar = false;

        // A transparent brush, unlike no background, makes the whole canvas area receive pointer
        // events.
        _feld = new Canvas
        {
            Background = Brushes.Transparent,
            Cursor = new Cursor(StandardCursorType.Cross),
        };
        
        var innen = new DockPanel { Margin = new Thickness(22, 18, 22, 18) };

        var kopf = new StackPanel();
        DockPanel.SetDock(kopf, Dock.Top);
        kopf.Children.Add(new TextBlock
        {
            Text = "Bitte hier unterschreiben",
            FontSize = 18,
            FontWeight = FontWeight.SemiBold,
            FontFamily = (FontFamily)Application.Current!.FindResource("Ueberschrift")!,
        });
        var hinweis = new TextBlock
        {
            Text = "Mit gedrückter Maustaste, auf dem Trackpad oder mit einem Stift (Grafiktablett). Mit der Unterschrift bestätigt der Kunde, die Stücke vollständig und unbeschädigt erhalten zu haben.",
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 4, 0, 10),
        };
        hinweis.Classes.Add("Leise");
        kopf.Children.Add(hinweis);
        innen.Children.Add(kopf);

        var unten = new DockPanel { Margin = new Thickness(0, 12, 0, 0), LastChildFill = false };
        DockPanel.SetDock(unten, Dock.Bottom);

        var neu = new Button { Content = "Neu beginnen" };
        // Clears strokes and visuals together; the error text and Png are left as they are.
        neu.Click += (_, _) => { _striche.Clear(); _feld.Children.Clear(); };
        DockPanel.SetDock(neu, Dock.Left);
        unten.Children.Add(neu);

        var uebernehmen = new Button { Content = "Unterschrift übernehmen", Margin = new Thickness(10, 0, 0, 0) };
        uebernehmen.Classes.Add("Messing");
        uebernehmen.Click += (_, _) => Uebernehmen();
        DockPanel.SetDock(uebernehmen, Dock.Right);
        unten.Children.Add(uebernehmen);

        var abbrechen = new Button { Content = "Abbrechen", IsCancel = true };
        abbrechen.Click += (_, _) => Close(false);
        DockPanel.SetDock(abbrechen, Dock.Right);
        unten.Children.Add(abbrechen);

        _fehler = new TextBlock
        {
            Foreground = new SolidColorBrush(Color.Parse("#B3261E")),
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(14, 0, 0, 0),
            IsVisible = false,
            Text = "Es ist noch keine Unterschrift zu sehen.",
        };
        DockPanel.SetDock(_fehler, Dock.Left);
        unten.Children.Add(_fehler);
        innen.Children.Add(unten);

        // Das Blatt: auf der Unterlinie steht die Unterschrift.
        var blatt = new Border
        {
            BorderBrush = (IBrush)Application.Current!.FindResource("Graphit")!,
            BorderThickness = new Thickness(0, 0, 0, 1.2),
            Margin = new Thickness(30, 0, 30, 28),
            VerticalAlignment = VerticalAlignment.Bottom,
            IsHitTestVisible = false,
        };
        var unterschriftsname = new TextBlock
        {
            Text = string.IsNullOrWhiteSpace(kunde) ? "Unterschrift" : "Unterschrift " + kunde,
            Foreground = (IBrush)Application.Current.FindResource("TextLeise")!,
            FontSize = 12,
            Margin = new Thickness(30, 0, 30, 8),
            VerticalAlignment = VerticalAlignment.Bottom,
            IsHitTestVisible = false,
        };
        // Clipping keeps strokes drawn past the sheet edge from painting over the buttons. The
        // canvas is added last so it lies on top, and the underline and name ignore hit tests so
        // presses reach it.
        var blattInnen = new Panel { ClipToBounds = true };
        blattInnen.Children.Add(blatt);
        blattInnen.Children.Add(unterschriftsname);
        blattInnen.Children.Add(_feld);
        innen.Children.Add(new Border
        {
            Background = Brushes.White,
            BorderBrush = (IBrush)Application.Current.FindResource("Linie")!,
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(8),
            Child = blattInnen,
        });

        Content = innen;

        _feld.PointerPressed += (_, e) =>
        {
            // Other buttons, such as a right click, start no stroke.
            if (!e.GetCurrentPoint(_feld).Properties.IsLeftButtonPressed) return;
            // Capture keeps move and release events coming when the pointer leaves the canvas
            // mid-stroke. Points can then lie outside or be negative, which AlsPng handles by
            // cropping to the actual extent.
            e.Pointer.Capture(_feld);
            // A press alone already yields a one-point stroke, which AlsPng draws as a dot.
            _aktuell = new List<Point> { e.GetPosition(_feld) };
            _striche.Add(_aktuell);
            _linie = NeueLinie(_aktuell);
            _feld.Children.Add(_linie);
            _fehler.IsVisible = false;
        };

        _feld.PointerMoved += (_, e) =>
        {
            if (_aktuell == null || _linie == null) return;
            _aktuell.Add(e.GetPosition(_feld));
            // Assigning a new list changes the Points property so the line is redrawn; each move
            // copies the whole stroke.
            _linie.Points = _aktuell.ToList();
        };

        _feld.PointerReleased += (_, e) =>
        {
            // Also runs after a press that started no stroke; clearing the fields is then
            // harmless.
            e.Pointer.Capture(null);
            _aktuell = null;
            _linie = null;
        };
    }

    private static Polyline NeueLinie(IEnumerable<Point> punkte) => new()
    {
        Points = punkte.ToList(),
        Stroke = new SolidColorBrush(Tinte),
        StrokeThickness = Strichbreite,
        StrokeLineCap = PenLineCap.Round,
        StrokeJoin = PenLineJoin.Round,
    };

    /// <summary>
    /// Eine kleine, ruhige Musterunterschrift.
    /// </summary>
    internal void Musterunterschrift(double w = 700, double h = 260)
    {
        // 161 points for t from 0 to 1. With w=700, x runs from 84 to 469. Around y=0.62h the
        // curve swings through 3.5 sine periods, with an amplitude shrinking from 0.13h to 0.065h,
        // plus an upward bump of 0.08h at the middle.
        var welle = new List<Point>();
        for (var i = 0; i <= 160; i++)
        {
            var t = i / 160.0;
            welle.Add(new Point(
                w * (0.12 + 0.55 * t),
                h * 0.62 - Math.Sin(t * Math.PI * 7) * h * 0.13 * (1 - 0.5 * t) - Math.Sin(t * Math.PI) * h * 0.08));
        }
        _striche.Add(welle);
        _feld.Children.Add(NeueLinie(welle));

        // A nearly flat underline from x=0.1w to 0.75w at about 0.7h.
        var strich2 = new List<Point>
        {
            new(w * 0.1, h * 0.7), new(w * 0.45, h * 0.66), new(w * 0.75, h * 0.69),
        };
        _striche.Add(strich2);
        _feld.Children.Add(NeueLinie(strich2));
    }

    internal void Uebernehmen()
    {
        // The second test catches lists of empty strokes; together they ensure AlsPng gets at
        // least one point, since Min and Max throw on an empty sequence.
        if (_striche.Count == 0 || _striche.All(s => s.Count == 0))
        {
            _fehler.IsVisible = true;
            return;
        }
        Png = AlsPng(_striche);
        Close(true);
    }

    /// <summary>
    /// Die Striche als PNG, auf die Unterschrift zugeschnitten, mit schmalem Rand.
    /// </summary>
    internal static byte[] AlsPng(IReadOnlyList<IReadOnlyList<Point>> striche)
    {
        const double rand = 6;
        var alle = striche.SelectMany(s => s).ToList();
        // Bounding box of all points, widened by rand on each side. Points with x 10..110 and y
        // 20..50 give x0=4, y0=14, width 112 and height 42, hence 336×126 pixels.
        var x0 = alle.Min(p => p.X) - rand;
        var y0 = alle.Min(p => p.Y) - rand;
        var breite = alle.Max(p => p.X) - x0 + rand;
        var hoehe = alle.Max(p => p.Y) - y0 + rand;

        const double dichte = 3; // Pixel je Bildschirmpunkt
        // 96×3 DPI makes one drawing unit three pixels, so coordinates stay in canvas units while
        // the image is sharper.
        using var bitmap = new RenderTargetBitmap(
            new PixelSize((int)Math.Ceiling(breite * dichte), (int)Math.Ceiling(hoehe * dichte)),
            new Vector(96 * dichte, 96 * dichte));
        // The translation moves the padded corner (x0, y0) to the image origin.
        using (var ctx = bitmap.CreateDrawingContext())
        using (ctx.PushTransform(Matrix.CreateTranslation(-x0, -y0)))
        {
            var stift = new Pen(new SolidColorBrush(Tinte), Strichbreite, null, PenLineCap.Round, PenLineJoin.Round, 10);
            foreach (var strich in striche.Where(s => s.Count > 0))
            {
                var geo = new StreamGeometry();
                using (var geoCtx = geo.Open())
                {
                    geoCtx.BeginFigure(strich[0], false);
                    // A 0.1-unit segment with round caps renders as a dot of stroke width.
                    if (strich.Count == 1) // Ein reiner Punkt — als winziger Strich zeichnen.
                        geoCtx.LineTo(strich[0] + new Vector(0.1, 0));
                    foreach (var p in strich.Skip(1)) geoCtx.LineTo(p);
                    // Left open, so no closing segment runs back to the first point.
                    geoCtx.EndFigure(false);
                }
                ctx.DrawGeometry(null, stift, geo);
            }
        }

        using var sp = new MemoryStream();
        bitmap.Save(sp);
        return sp.ToArray();
    }
}
