/*
 * Draws every value, in the given order, as one row of fixed height: a label, a bar scaled against
 * the largest value and the amount aligned to the right. The first row's bar gets its own colour.
 * MeasureOverride asks for a height that grows with the number of rows. OnRender records each
 * row's rectangle, which Treffer then searches to map a point to its index in Werte.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace BrataZa.App;

/// <summary>
/// Waagerechte Rangliste: pro Zeile Bezeichnung, anteiliger Balken und Wert.
/// Im Gegensatz zum Balkendiagramm darf die Liste länger sein als der sichtbare
/// Bereich; die Höhe wächst mit der Zahl der Zeilen. Gezeigt werden alle
/// Werte in der gereichten Reihenfolge.
/// </summary>
public sealed class RanglisteDiagramm : Diagramm
{
    private const double Zeile = 28;
    private readonly List<Rect> _zeilen = new();

    protected override int Treffer(Point p) =>
        _zeilen.FindIndex(r => r.Contains(p));

    /// <summary>
    /// The height is rows × 28 + 4, and one row is kept even when the list is empty. For example, 5
    /// values give 5 × 28 + 4 = 144.
    /// </summary>
    protected override Size MeasureOverride(Size verfuegbar) =>
        new(double.IsInfinity(verfuegbar.Width) ? 300 : verfuegbar.Width,
            Math.Max(Werte.Count, 1) * Zeile + 4);

    public RanglisteDiagramm() => SizeChanged += (_, _) => InvalidateMeasure();

    protected override void OnRender(DrawingContext dc)
    {
        dc.DrawRectangle(Durchsichtig, null, new Rect(0, 0, ActualWidth, ActualHeight));
        _zeilen.Clear();
        if (ActualWidth < 80) return;
        if (Werte.Count == 0)
        {
            LeerHinweis(dc);
            return;
        }

        // The 0.01 floor keeps the bar division below finite when every value is zero or negative.
        double max = Math.Max(Werte.Max(w => w.Wert), 0.01);
        double zahlBreite = Werte.Max(w => Schrift(w.Wert.ToString("N0", De) + " €", 12, Text, true)
            .Width) + 10;
        // The label column is the widest label plus 12, capped at 42% of the width and never
        // narrower than 40.
        double namensBreite = Math.Max(40.0, Math.Min(ActualWidth * 0.42,
            Werte.Max(w => Schrift(w.Bezeichnung, 12, Text, false).Width) + 12));
        double balkenBreite = Math.Max(10.0, ActualWidth - namensBreite - zahlBreite);

        for (int i = 0; i < Werte.Count; i++)
        {
            double oben = i * Zeile;
            _zeilen.Add(new Rect(0, oben, ActualWidth, Zeile));
            var fp = Schrift(Werte[i].Bezeichnung, 12, Text, false);
            fp.MaxTextWidth = namensBreite - 12;
            fp.MaxLineCount = 1;
            fp.Trimming = TextTrimming.CharacterEllipsis;
            dc.DrawText(fp, new Point(0, oben + (Zeile - fp.Height) / 2));

            // Negative values count as zero. For example, value 50, max 200 and bar area 400 give
            // 100; the rectangle below still draws at least 1 pixel.
            double anteil = Math.Max(0, Werte[i].Wert) / max * balkenBreite;
            dc.DrawRoundedRectangle(i == 0 ? Farben[0] : Farben[5], null,
                new Rect(namensBreite, oben + 7, Math.Max(anteil, 1), Zeile - 14), 2, 2);
            var wert = Schrift(Werte[i].Wert.ToString("N0", De) + " €", 12, Text, true);
            dc.DrawText(wert, new Point(ActualWidth - wert.Width, oben + (Zeile - wert.Height) / 2));
        }
    }
}
