/*
 * Draws a donut chart of the positive values, largest first, with the total in the middle and a
 * one-line legend to the right. Render stores each slice's angle range along with the center and
 * radius, and Treffer reuses them to map a pointer position back to an index in Werte. Hits
 * therefore reflect only the most recent Render.
 */
using Avalonia;
using Avalonia.Media;
using Avalonia.Media.Immutable;

namespace BrataZa.Mac;

public sealed class TortenDiagramm : AuswertungDiagramm
{
    private static readonly IPen Trenner = new ImmutablePen(Brushes.White, 1.5, null, PenLineCap.Flat, PenLineJoin.Miter, 10);

    /// <summary>
    /// Slice start and end angles in degrees, clockwise from the top, in the same order as
    /// _gezeigt.
    /// </summary>
    private readonly List<(double von, double bis)> _winkel = new List<(double von, double bis)>();
    private IReadOnlyList<DiagrammWert> _gezeigt = Array.Empty<DiagrammWert>();
    private Point _mitte;
    private double _radius;

    protected override int Treffer(Point p)
    {
        // Ringsektor (nicht die Mitte) und Winkelbereich prüfen.
        double ex = p.X - _mitte.X, ey = p.Y - _mitte.Y;
        double d = Math.Sqrt(ex * ex + ey * ey);
        // Only points inside the ring count: between 55% of the radius and the full radius,
        // matching the inner radius in Stueck.
        if (d > _radius || d < _radius * 0.55) return -1;
        // Atan2 puts 0° to the right, so adding 90 moves it to the top, and +360 then % 360 keeps
        // the result in [0, 360). For example, a point straight above gives -90 + 90 = 0.
        double grad = (Math.Atan2(ey, ex) * 180 / Math.PI + 90 + 360) % 360;   // 0° = oben
        int sektor = _winkel.FindIndex(s => grad >= s.von && grad < s.bis);
        if (sektor < 0) return -1;
        // Zurück auf den Index in Werte (über die Bezeichnung).
        var alle = Werte.ToList();
        // The merged "Sonstige" slice has no entry in Werte, so clicking it returns -1.
        return alle.FindIndex(x => x.Bezeichnung == _gezeigt[sektor].Bezeichnung);
    }

    public override void Render(DrawingContext dc)
    {
        Hintergrund(dc);
        _winkel.Clear();
        if (Breite < 80 || Hoehe < 40) return;
        var gesamt = Werte.Where(w => w.Wert > 0).OrderByDescending(w => w.Wert).ToList();
        if (gesamt.Count == 0) { LeerHinweis(dc); return; }
        var zeige = gesamt;
        // Seven values are all shown; eight or more become six plus one merged slice.
        if (zeige.Count > 7)
        {
            zeige = new List<DiagrammWert>(zeige.Take(6))
            {
                new DiagrammWert("Sonstige", zeige.Skip(6).Sum(w => w.Wert), "")
            };
        }
        _gezeigt = zeige;
        double summe = zeige.Sum(w => w.Wert);
        // For example, Breite 400 and Hoehe 200 give min(200, 180)/2 - 6 = 84.
        _radius = Math.Max(20, Math.Min(Hoehe, Breite * 0.45) / 2 - 6);
        _mitte = new Point(_radius + 6, Hoehe / 2);
        double a = 0;
        for (int i = 0; i < zeige.Count; i++)
        {
            double b = a + zeige[i].Wert / summe * 360;
            // Capping the sweep below 360 keeps a lone full slice from becoming an arc whose ends
            // coincide.
            dc.DrawGeometry(Farben[i % Farben.Length], Trenner, Stueck(a, Math.Min(b, a + 359.99)));
            _winkel.Add((a, b));
            a = b;
        }
        // Summe in der Mitte.
        var mw = Schrift(Kurz(summe), 13, Text, fett: true);
        dc.DrawText(mw, new Point(_mitte.X - mw.Width / 2, _mitte.Y - mw.Height / 2));
        // Legende rechts.
        double x = _mitte.X + _radius + 20;
        // Centers the legend at 22 pixels per row, but never above the top edge.
        double y = Math.Max(0, Hoehe / 2 - zeige.Count * 22 / 2);
        for (int i = 0; i < zeige.Count; i++)
        {
            dc.DrawRectangle(Farben[i % Farben.Length], null, new Rect(x, y + 6, 11, 11), 2, 2);
            var teil = Schrift(zeige[i].Bezeichnung + "  " + (zeige[i].Wert / summe).ToString("P0", De), 12, Text);
            teil.MaxTextWidth = Math.Max(20, Breite - x - 18);
            teil.MaxLineCount = 1;
            teil.Trimming = TextTrimming.CharacterEllipsis;
            dc.DrawText(teil, new Point(x + 18, y + 3));
            y += 22;
        }
    }

    private StreamGeometry Stueck(double von, double bis)
    {
        // 0° = oben, im Uhrzeigersinn.
        Point P(double grad, double r)
        {
            double bogen = (grad - 90) * Math.PI / 180;   // 0° oben → in Mathematik: -90°
            return new Point(_mitte.X + r * Math.Cos(bogen), _mitte.Y + r * Math.Sin(bogen));
        }
        double innen = _radius * 0.55;   // Ring statt voller Kuchen
        // Both arcs share the large-arc flag, which slices over half the circle need.
        bool gross = bis - von > 180;
        var g = new StreamGeometry();
        using (var ctx = g.Open())
        {
            ctx.BeginFigure(P(von, _radius), true);
            ctx.ArcTo(P(bis, _radius), new Size(_radius, _radius), 0, gross, SweepDirection.Clockwise);
            ctx.LineTo(P(bis, innen));
            ctx.ArcTo(P(von, innen), new Size(innen, innen), 0, gross, SweepDirection.CounterClockwise);
            ctx.EndFigure(true);
        }
        return g;
    }
}
