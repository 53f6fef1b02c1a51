/*
 * Draws the positive values as a ring, largest first, with the total in the centre and a legend
 * with percentages beside it. OnRender stores the shown slices, their angle ranges, the centre and
 * the radius in fields. Treffer reads these fields, so a hit test reflects the last render. Stueck
 * builds each ring segment from the same centre and radius.
 */
using System.Windows;
using System.Windows.Media;

namespace BrataZa.App;

/// <summary>
/// Ringdiagramm: je Stück eine Dimension, absteigend nach Wert. Mehr als
/// sieben Stücke werden auf sechs plus „Sonstige" verdichtet; daneben steht
/// eine Legende mit Anteil in Prozent, in der Mitte die Summe.
/// </summary>
public sealed class TortenDiagramm : Diagramm
{
    private readonly List<(double Von, double Bis)> _winkel = new();
    private IReadOnlyList<DiagrammWert> _gezeigt = Array.Empty<DiagrammWert>();
    private Point _mitte;
    private double _radius;

    protected override int Treffer(Point p)
    {
        double dx = p.X - _mitte.X, dy = p.Y - _mitte.Y;
        double abstand = Math.Sqrt(dx * dx + dy * dy);
        // Only points between 55% of the radius and the full radius count, which matches the hole
        // in Stueck.
        if (abstand > _radius || abstand < _radius * 0.55) return -1;       // außerhalb des Rings
        // Atan2 measures from the positive x-axis, and the +90 shifts zero to the top. Because
        // WPF's y-axis points down, the angle runs clockwise. For example, a point directly above
        // the centre gives -90 + 90 = 0.
        double winkel = ((Math.Atan2(dy, dx) * 180 / Math.PI + 90) + 360) % 360; // 0 = oben
        int i = _winkel.FindIndex(s => winkel >= s.Item1 && winkel < s.Item2);
        if (i < 0) return -1;
        // Zurück auf das ursprüngliche Feld: die gezeigten Stücke sind sortiert
        // und verdichtet, also über die Bezeichnung zuordnen.
        int index = Werte.ToList().FindIndex(w => w.Bezeichnung == _gezeigt[i].Bezeichnung);
        return index < 0 ? -1 : index;
    }

    protected override void OnRender(DrawingContext dc)
    {
        dc.DrawRectangle(Durchsichtig, null, new Rect(0, 0, ActualWidth, ActualHeight));
        _winkel.Clear();
        if (ActualWidth < 80 || ActualHeight < 40) return;

        // Zero and negative values are dropped; if nothing remains, the empty hint is drawn
        // instead.
        var sortiert = Werte.Where(w => w.Wert > 0).OrderByDescending(w => w.Wert).ToList();
        if (sortiert.Count == 0)
        {
            LeerHinweis(dc);
            return;
        }
        // Ein Kreis erträgt nur wenige Stücke: der Rest wird zu „Sonstige"
        // zusammengefasst.
        if (sortiert.Count > 7)
        {
            // With 9 values, the top 6 are kept and values 7 to 9 are summed into "Sonstige",
            // which gives 7 slices. Exactly 7 values stay unmerged.
            var gekuerzt = new List<DiagrammWert>(sortiert.Take(6))
            {
                new("Sonstige", sortiert.Skip(6).Sum(w => w.Wert), string.Empty)
            };
            sortiert = gekuerzt;
        }
        _gezeigt = sortiert;
        double summe = sortiert.Sum(w => w.Wert);
        // For a 400 × 200 area: min(200, 180) / 2 − 6 = 84, and the centre lands at x = 90.
        _radius = Math.Max(20, Math.Min(ActualHeight, ActualWidth * 0.45) / 2 - 6);
        _mitte = new Point(_radius + 6, ActualHeight / 2);

        double von = 0;
        for (int i = 0; i < sortiert.Count; i++)
        {
            double stueck = sortiert[i].Wert / summe * 360;
            double bis = von + stueck;
            dc.DrawGeometry(Farben[i % Farben.Length],
                new Pen(Brushes.White, 1.5), Stueck(von, Math.Min(bis, von + 359.99)));
            _winkel.Add((von, bis));
            von = bis;
        }
        // Mitte des Rings: Summe.
        var zentrum = Schrift(Kurz(summe), 13, Text, true);
        dc.DrawText(zentrum, new Point(_mitte.X - zentrum.Width / 2,
            _mitte.Y - zentrum.Height / 2));

        double x = _mitte.X + _radius + 20, zeile = 22;
        // The legend is centred vertically at 22 per line, and it starts at the top once it no
        // longer fits.
        double oben = Math.Max(0, ActualHeight / 2 - sortiert.Count * zeile / 2);
        for (int i = 0; i < sortiert.Count; i++)
        {
            dc.DrawRoundedRectangle(Farben[i % Farben.Length], null,
                new Rect(x, oben + 6, 11, 11), 2, 2);
            var fp = Schrift(sortiert[i].Bezeichnung + "  "
                + (sortiert[i].Wert / summe).ToString("P0", De), 12, Text, false);
            fp.MaxTextWidth = Math.Max(20, ActualWidth - x - 18);
            fp.MaxLineCount = 1;
            fp.Trimming = TextTrimming.CharacterEllipsis;
            dc.DrawText(fp, new Point(x + 18, oben + 3));
            oben += zeile;
        }
    }

    private Geometry Stueck(double von, double bis)
    {
        Point P(double grad, double r)
        {
            double a = (grad - 90) * Math.PI / 180;
            return new Point(_mitte.X + r * Math.Cos(a), _mitte.Y + r * Math.Sin(a));
        }
        const double loch = 0.55;                       // innerer Ring: Donut
        double innen = _radius * loch;
        // Spans over 180° need the large-arc flag, or ArcTo takes the shorter way round.
        bool kreisbogen = bis - von > 180;              // großer Bogen?
        var g = new StreamGeometry();
        using (var B = g.Open())
        {
            B.BeginFigure(P(von, _radius), true, true);
            B.ArcTo(P(bis, _radius), new Size(_radius, _radius), 0, kreisbogen, SweepDirection.Clockwise, true, true);
            B.LineTo(P(bis, innen), true, true);
            // The inner arc runs back counterclockwise, so the figure closes into a ring segment.
            B.ArcTo(P(von, innen), new Size(innen, innen), 0, kreisbogen, SweepDirection.Counterclockwise, true, true);
        }
        g.Freeze();
        return g;
    }
}
