/*
 * Provides self-drawn chart controls that paint a list of `DiagrammWert` entries directly in
 * `Render`. The abstract base holds the values, the shared brushes, pen and German culture, the
 * text and euro-amount helpers, and the tooltip logic. Each subclass records hit rectangles while
 * rendering, and `Treffer` searches them on pointer moves, so hit testing always reflects the last
 * drawn layout. `BalkenDiagramm` draws vertical bars on a rounded value axis. `RanglisteDiagramm`
 * draws one horizontal bar per row and reports a height that grows with the number of entries.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Media.Immutable;

namespace BrataZa.Mac;

/// <summary>Ein einzelner Datenpunkt.</summary>
public sealed record DiagrammWert(string Bezeichnung, double Wert, string Tooltip = "");

/// <summary>Grundlage aller Auswertungsdiagramme: ein selbst gezeichnetes Control.</summary>
public abstract class AuswertungDiagramm : Control
{
    protected AuswertungDiagramm() {
        ToolTip.SetShowDelay(this, 150);
        // The drawing depends entirely on `Bounds`, so any resize forces a repaint.
        SizeChanged += (_, _) => InvalidateVisual();
    }
    public IReadOnlyList<DiagrammWert> Werte {
        get => _werte;
        // Re-measuring matters because `RanglisteDiagramm` derives its height from the value
        // count; the repaint shows the new data.
        set { _werte = value; InvalidateMeasure(); InvalidateVisual(); }
    }
    private IReadOnlyList<DiagrammWert> _werte = Array.Empty<DiagrammWert>();

    /// <summary>Datenreihenindex des Punkts unter dem gegebenen Punkt; -1 ohne Treffer.</summary>
    protected abstract int Treffer(Point p);

    private static IBrush Pinsel(string hex) =>
        new ImmutableSolidColorBrush(Color.Parse(hex));

    /// <summary>
    /// Subclasses use index 0 for positive bars and the top rank, index 3 for negative bars, and
    /// index 5 for the remaining ranks.
    /// </summary>
    public static readonly IBrush[] Farben =
    {
        Pinsel("#B8862B"), Pinsel("#1F262D"), Pinsel("#5E8C82"), Pinsel("#A4532C"),
        Pinsel("#7C8798"), Pinsel("#D9B26A"), Pinsel("#4A5560"), Pinsel("#8A9A5B"),
        Pinsel("#C47A55"), Pinsel("#C9C3B4"),
    };
    protected static readonly IBrush Leise = Pinsel("#5E6670");
    protected static readonly IBrush Text = Pinsel("#1B1F24");
    protected static readonly IPen Gitter = new ImmutablePen(
        new ImmutableSolidColorBrush(Color.Parse("#E4E6E1")));
    protected static readonly CultureInfo De = CultureInfo.GetCultureInfo("de-DE");

    /// <summary>
    /// Uses the font family inherited through `TextElement` on this control, so charts follow the
    /// surrounding typography.
    /// </summary>
    protected FormattedText Schrift(string text, double groesse, IBrush farbe, bool fett = false)
        => new(text, De, FlowDirection.LeftToRight,
            new Typeface(TextElement.GetFontFamily(this), FontStyle.Normal,
                fett ? FontWeight.SemiBold : FontWeight.Normal), groesse, farbe);

    /// <summary>„12,4 Tsd. €" statt „12.400,00" — Beschriftungen bitte kurz halten.</summary>
    public static string Kurz(double wert)
    {
        // The thresholds use the absolute value, so negatives abbreviate the same way. Examples: 2
        // 500 000 gives "2,5 Mio. €", 12 400 gives "12,4 Tsd. €", and 9 500 gives "9.500 €".
        double a = Math.Abs(wert);
        return a >= 1_000_000 ? (wert / 1_000_000).ToString("0.#", De) + " Mio. €"
             : a >= 10_000    ? (wert / 1_000).ToString("0.#", De) + " Tsd. €"
             : wert.ToString("N0", De) + " €";
    }

    protected double Breite => Bounds.Width;
    protected double Hoehe => Bounds.Height;

    protected void LeerHinweis(DrawingContext dc)
    {
        var text = Schrift("Keine Umsätze in diesem Zeitraum", 13, Leise);
        // The text is centred, but clamped to 0, so a control smaller than the text starts it at
        // the top-left corner instead of at negative coordinates.
        dc.DrawText(text, new Point(Math.Max(0, (Breite - text.Width) / 2),
                                     Math.Max(0, (Hoehe - text.Height) / 2)));
    }

    protected override void OnPointerMoved(PointerEventArgs e)
    {
        base.OnPointerMoved(e);
        int idx = Treffer(e.GetPosition(this));
        // The range check covers hit rectangles from an earlier render after `Werte` was replaced
        // with a shorter list. The tip is the entry's own `Tooltip` if set, otherwise e.g. "März:
        // 1.234,56 €".
        string? tip = idx < 0 || idx >= Werte.Count ? null
            : Werte[idx].Tooltip != "" ? Werte[idx].Tooltip
            : Werte[idx].Bezeichnung + ": " + Werte[idx].Wert.ToString("N2", De) + " €";
        // Spitze nur austauschen, wenn sie sich tatsächlich ändert — sonst blinzt sie.
        if (Equals(ToolTip.GetTip(this), tip)) return;
        ToolTip.SetTip(this, tip);
        // A miss produces a null tip, which closes the tooltip when the pointer moves into empty
        // space.
        ToolTip.SetIsOpen(this, tip is not null);
    }

    protected override void OnPointerExited(PointerEventArgs e)
    {
        base.OnPointerExited(e);
        // The tip is cleared as well as closed, so re-entering over the same bar fails the
        // equality check and opens it again.
        ToolTip.SetIsOpen(this, false);
        ToolTip.SetTip(this, null);
    }

    protected void Hintergrund(DrawingContext dc)
        => dc.DrawRectangle(Brushes.Transparent, null,
            new Rect(Bounds.Size));  // damit Zeiger über die Lücken zwischen den Balken laufen
}

/// <summary>Senkrechte Balken — etwa Umsätze je Monat.</summary>
public sealed class BalkenDiagramm : AuswertungDiagramm
{
    /// <summary>
    /// Each bar's hit zone is widened by 2 px on both sides and spans the full control height, so
    /// thin bars are still easy to hover.
    /// </summary>
    protected override int Treffer(Point p) => _balken.FindIndex(r =>
         p.X >= r.Left - 2 && p.X <= r.Right + 2 && p.Y >= 0 && p.Y <= Hoehe);

    public override void Render(DrawingContext dc)
    {
        Hintergrund(dc);
        // The list is rebuilt on every render, and an early return leaves it empty, so nothing is
        // hit while the chart is too small or empty.
        _balken.Clear();
        if (Breite < 80 || Hoehe < 60) return;
        if (Werte.Count == 0 || Werte.All(w => w.Wert == 0))
        { LeerHinweis(dc); return;}

        // Zero is forced into the range so every bar can grow from a visible zero line.
        double max = Math.Max(Werte.Max(w => w.Wert), 0);
        double min = Math.Min(Werte.Min(w => w.Wert), 0);
        // Aims for about four steps. Example: values from 0 to 37 000 give a raw step of 9 250,
        // which rounds to 10 000, so `max` becomes 40 000 with five axis labels.
        double schritt = Schritt((max - min) / 4);
        max = Math.Ceiling(max / schritt) * schritt;
        min = Math.Floor(min / schritt) * schritt;
        // Keeps the range non-zero, because `Y` divides by `max - min`.
        if (max == min) max = min + schritt;

        // Linker Rand: Platz für die breiteste Achsenbeschriftung.
        double links = Enumerable.Range(0, (int)Math.Round((max - min) / schritt) + 1)
            .Max(i => Schrift(Kurz(min + i * schritt), 11, Leise).Width) + 8;
        double unten = 22, oben = 8;
        double hoehe = Hoehe - unten - oben;
        double breite = Breite - links;

        // Maps a value to a pixel row: `max` lands at `oben` and `min` at the bottom of the plot
        // area.
        double Y(double wert) => oben + hoehe * (max - wert) / (max - min);

        // The extra half step absorbs floating-point drift from repeated addition, so the top grid
        // line is not skipped.
        for (double w = min; w <= max + schritt / 2; w += schritt)
        {
            double y = Y(w);
            dc.DrawLine(Gitter, new Point(links, y), new Point(Breite, y));
            var text = Schrift(Kurz(w), 11, Leise);
            dc.DrawText(text, new Point(links - 8 - text.Width, y - text.Height / 2));
        }

        double feld = breite / Werte.Count;
        // A bar takes 68 % of its slot, but never less than 2 px or more than 46 px.
        double balken = Math.Max(2, Math.Min(46, feld * 0.68));
        // Labels only every n-th bar so that the widest label plus 8 px fits. Example: a 70 px
        // label with 30 px slots gives ceil(78 / 30) = 3, so every third bar is labelled.
        int jede = Math.Max(1, (int)Math.Ceiling(Werte.Max(w => 8
            + Schrift(w.Bezeichnung, 11, Leise).Width) / feld));

        for (int i = 0; i < Werte.Count; i++)
        {
            double x = links + i * feld + (feld - balken) / 2;
            double nullY = Y(0), punktY = Y(Werte[i].Wert);
            // The rectangle spans from the zero line to the value in either direction. Any
            // non-zero value gets at least 1 px height so it stays visible and hoverable.
            var rect = new Rect(x, Math.Min(nullY, punktY),
                balken, Math.Max(Math.Abs(punktY - nullY), Werte[i].Wert != 0 ? 1 : 0));
            _balken.Add(rect);
            dc.DrawRectangle(Werte[i].Wert < 0 ? Farben[3] : Farben[0], null, rect, 2, 2);

            if (i % jede == 0)
            {
                var text = Schrift(Werte[i].Bezeichnung, 11, Leise);
                dc.DrawText(text, new Point(links + i * feld + (feld - text.Width) / 2,
                    Hoehe - unten + 5));
            }
        }
    }

    private readonly List<Rect> _balken = new();

    /// <summary>1–2–5-Stufe für glatte Maßstabsstriche.</summary>
    private static double Schritt(double roh)
    {
        // A zero or negative raw step falls back to 1, which keeps `Log10` defined.
        if (roh <= 0) return 1;
        double z = Math.Pow(10, Math.Floor(Math.Log10(roh)));
        // Returns the first of 1, 2, 2.5, 5 or 10 times the decade that covers `roh`. Example: 180
        // has decade 100 and returns 200.
        foreach (double n in new double[] { 1, 2, 2.5, 5, 10 })
            if (roh <= n * z) return n * z;
        return 10 * z;
    }
}

/// <summary>Waagerechte Balken als absteigende Rangliste — etwa die besten Kunden.</summary>
public sealed class RanglisteDiagramm : AuswertungDiagramm
{
    /// <summary>
    /// The row height in pixels; each bar is inset 7 px top and bottom, leaving 14 px.
    /// </summary>
    private const double Zeile = 28;
    private readonly List<Rect> _zeilen = new();

    protected override int Treffer(Point p) => _zeilen.FindIndex(r => r.Contains(p));

    /// <summary>
    /// Reserves one 28 px row per value, with at least one row for the empty hint. An unbounded
    /// width falls back to 300.
    /// </summary>
    protected override Size MeasureOverride(Size verfuegbar) =>
        new(double.IsInfinity(verfuegbar.Width) ? 300 : verfuegbar.Width,
            Math.Max(Werte.Count, 1) * Zeile + 4);

    public override void Render(DrawingContext dc)
    {
        Hintergrund(dc);
        _zeilen.Clear();
        if (Breite < 80) return;
        if (Werte.Count == 0)
        { LeerHinweis(dc); return; }

        // The 0.01 floor prevents division by zero when no value is positive.
        double max = Math.Max(Werte.Max(w => w.Wert), 0.01);
        double wertBreite = Werte.Max(w => Schrift(w.Wert.ToString("N0", De) + " €", 12,
            Text, true).Width) + 10;
        // The name column is the widest name plus 12 px, capped at 42 % of the width and never
        // below 40 px.
        double namenBreite = Math.Max(40,
            Math.Min(Breite * 0.42, Werte.Max(w => Schrift(w.Bezeichnung, 12, Text).Width) + 12));
        double balkenBreite = Math.Max(10, Breite - namenBreite - wertBreite);

        for (int i = 0; i < Werte.Count; i++)
        {
            double y = i * Zeile;
            // The hit rectangle covers the whole row, including name and amount, not only the bar.
            _zeilen.Add(new Rect(0, y, Breite, Zeile));

            var name = Schrift(Werte[i].Bezeichnung, 12, Text);
            // Long names are cut to a single line with an ellipsis so they cannot overlap the
            // bars.
            name.MaxTextWidth = namenBreite - 12;
            name.MaxLineCount = 1;
            name.Trimming = TextTrimming.CharacterEllipsis;
            dc.DrawText(name, new Point(0, y + (Zeile - name.Height) / 2));

            // Negative values get zero length, and every bar is drawn at least 1 px wide. The
            // first row always uses the accent colour.
            double breit = Math.Max(0, Werte[i].Wert) / max * balkenBreite;
            dc.DrawRectangle(i == 0 ? Farben[0] : Farben[5], null,
                new Rect(namenBreite, y + 7, Math.Max(breit, 1), Zeile - 14), 2, 2);

            var wert = Schrift(Werte[i].Wert.ToString("N0", De) + " €", 12, Text, true);
            // Amounts are right-aligned at the control edge, inside the column reserved by
            // `wertBreite`.
            dc.DrawText(wert, new Point(Breite - wert.Width, y + (Zeile - wert.Height) / 2));
        }
    }
}
