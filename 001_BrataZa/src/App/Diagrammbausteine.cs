using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Documents;
using FlowDirection = System.Windows.FlowDirection;

namespace BrataZa.App;

/// <summary>Ein Eintrag eines Diagramms: Bezeichnung (Achse), Wert – positiv wie negativ – und ein besonderer Hinweistext beim Überfahren mit der Maus.</summary>
public sealed record DiagrammWert(string Bezeichnung, double Wert, string Tooltip = "");

/// <summary>Gemeinsame Basis der Diagramme: mit den Daten versorgen, neu zeichnen, beim Überfahren mit der Maus den Wert als Hinweis zeigen.</summary>
public abstract class Diagramm : FrameworkElement
{
    /// <summary>Trennlinien im Hintergrund.</summary>
    protected static readonly Pen Gitter = new(Pinsel("#E4E6E1"), 1);
    /// <summary>Die Diagrammfarben, der Reihe nach.</summary>
    public static readonly Brush[] Farben = [Pinsel("#B8862B"), Pinsel("#1F262D"), Pinsel("#5E8C82"), Pinsel("#A4532C"), Pinsel("#7C8798"),
        Pinsel("#D9B26A"), Pinsel("#4A5560"), Pinsel("#8A9A5B"), Pinsel("#C47A55"), Pinsel("#C9C3B4")];
    /// <summary>Beiwerk: Achsenbeschriftung, Leerhinweis.</summary>
    protected static readonly Brush Leise = Pinsel("#5E6670");
    /// <summary>Beschriftung am Diagramm.</summary>
    protected static readonly Brush Text = Pinsel("#1B1F24");
    /// <summary>Deutsches Format: Trennzeichen, Währung.</summary>
    protected static readonly System.Globalization.CultureInfo De = System.Globalization.CultureInfo.GetCultureInfo("de-DE");
    /// <summary>Fläche, in die gezeichnet wird – damit ein Treffer den Tooltip erhält, nicht nur dort, wo der Strich liegt.</summary>
    protected static readonly Brush Durchsichtig = Brushes.Transparent;

    private static Brush Pinsel(string hex)
    {
        var pinsel = (Brush)new BrushConverter().ConvertFromString(hex)!;
        // Frozen brushes are read-only and can be held in static fields and shared by all
        // instances.
        pinsel.Freeze();
        return pinsel;
    }

    /// <summary>Die Daten des Diagramms, von links nach rechts.</summary>
    public IReadOnlyList<DiagrammWert> Werte
    {
        get => _werte;
        set { _werte = value; InvalidateMeasure(); InvalidateVisual(); }
    }
    private IReadOnlyList<DiagrammWert> _werte = [];

    protected Diagramm()
    {
        ToolTipService.SetInitialShowDelay(this, 150);
        SizeChanged += (_, _) => InvalidateVisual();
    }

    /// <summary>Text in der Schrift des Elements, für die Beschriftungen im Diagramm.</summary>
    protected FormattedText Schrift(string text, double groesse, Brush farbe, bool fett = false)
        => new(text, De, FlowDirection.LeftToRight,
            new Typeface(TextElement.GetFontFamily(this), FontStyles.Normal, fett ? FontWeights.SemiBold : FontWeights.Normal, FontStretches.Normal),
            groesse, farbe, VisualTreeHelper.GetDpi(this).PixelsPerDip);

    /// <summary>Kurzform eines Betrags für die Achsenbeschriftung.</summary>
    public static string Kurz(double wert)
    {
        // Example: 12345 gives "12,3 Tsd. €". Values below 10,000 are written out in full.
        var b = Math.Abs(wert);
        return b switch
        {
            >= 1_000_000 => (wert / 1_000_000).ToString("0.#", De) + " Mio. €",
            >= 10_000 => (wert / 1000).ToString("0.#", De) + " Tsd. €",
            _ => wert.ToString("N0", De) + " €"
        };
    }

    /// <summary>Zeichnet mittig den Hinweis, dass es nichts anzuzeigen gibt.</summary>
    protected void LeerHinweis(DrawingContext dc)
    {
        var hinweis = Schrift("Keine Umsätze in diesem Zeitraum", 13, Leise);
        dc.DrawText(hinweis, new Point(Math.Max(0, (ActualWidth - hinweis.Width) / 2), Math.Max(0, (ActualHeight - hinweis.Height) / 2)));
    }

    /// <summary>Index des Werts an der angegebenen Stelle, -1 wenn dort keiner liegt.</summary>
    protected abstract int Treffer(Point p);

    protected override void OnMouseMove(System.Windows.Input.MouseEventArgs e)
    {
        base.OnMouseMove(e);
        var i = Treffer(e.GetPosition(this));
        var text = i >= 0 && i < Werte.Count
            ? (Werte[i].Tooltip != "" ? Werte[i].Tooltip : Werte[i].Bezeichnung + ": " + Werte[i].Wert.ToString("N2", De) + " €")
            : null;
        // The tooltip is set only when the text changes, so moving within one bar does not reset
        // the tooltip already shown.
        if (!Equals(ToolTip, text)) ToolTip = text;
    }
}

/// <summary>Säulendiagramm. Negative Werte hängen unterhalb der Nulllinie.</summary>
public sealed class BalkenDiagramm : Diagramm
{
    /// <summary>Rechtecke der gerenderten Balken – für den Treffer mit der Maus.</summary>
    private readonly List<Rect> _balken = [];

    /// <summary>
    /// The hover tolerance is 2 px on each side over the full height. The index matches Werte
    /// because _balken is filled in the same order on every render.
    /// </summary>
    protected override int Treffer(Point p) => _balken.FindIndex(r => p.X >= r.Left - 2 && p.X <= r.Right + 2 && p.Y >= 0 && p.Y <= ActualHeight);

    protected override void OnRender(DrawingContext dc)
    {
        // transparenter Hintergrund, damit die Mausfläche auch jenseits der Balken reicht
        dc.DrawRectangle(Durchsichtig, null, new Rect(0, 0, ActualWidth, ActualHeight));
        _balken.Clear();
        // Below 80 × 60 px nothing is drawn and _balken stays empty, so no tooltip appears.
        if (ActualWidth < 80 || ActualHeight < 60) return;
        if (Werte.Count == 0 || Werte.All(w => w.Wert == 0)) { LeerHinweis(dc); return; }

        // Clamping with 0 keeps the zero line inside the axis even when every value is positive or
        // every value is negative.
        var max = Math.Max(Werte.Max(w => w.Wert), 0); // die Nulllinie liegt immer im Bereich
        var min = Math.Min(Werte.Min(w => w.Wert), 0);
        // About four grid steps over the range. Example: max 830, min -120 gives 950 / 4 = 237.5,
        // rounded up to 250; the axis then runs from -250 to 1000.
        var schritt = Schritt((max - min) / 4);
        max = Math.Ceiling(max / schritt) * schritt;
        min = Math.Floor(min / schritt) * schritt;
        // Guarantees a nonzero range, so the division in X never divides by zero.
        if (max == min) max = min + schritt;

        var breitesteBeschriftung = Enumerable.Range(0, (int)Math.Round((max - min) / schritt) + 1)
            .Max(i => Schrift(Kurz(min + i * schritt), 11, Leise).Width) + 8;
        var hoehe = ActualHeight - 22 - 8;
        // Maps a value to a y pixel: max lands at the top margin of 8 and min at 8 + hoehe,
        // leaving 22 px below for the labels.
        double X(double wert) => 8 + hoehe * (max - wert) / (max - min);

        // Gitter und Achse
        for (var wert = min; wert <= max + schritt / 2; wert += schritt)
        {
            var y = X(wert);
            dc.DrawLine(Gitter, new Point(breitesteBeschriftung, y), new Point(ActualWidth, y));
            var bez = Schrift(Kurz(wert), 11, Leise);
            dc.DrawText(bez, new Point(breitesteBeschriftung - 8 - bez.Width, y - bez.Height / 2));
        }

        var breite = (ActualWidth - breitesteBeschriftung) / Werte.Count;
        // A bar takes 68 % of its slot, clamped between 2 and 46 px.
        var balkenBreite = Math.Max(2, Math.Min(46, breite * 0.68));
        // Shows only every n-th label so labels do not overlap. Example: 60 px wide labels in 25
        // px slots give every third label.
        var jedeWievielte = Math.Max(1, (int)Math.Ceiling(Werte.Max(w => Schrift(w.Bezeichnung, 11, Leise).Width + 8) / breite));
        for (var i = 0; i < Werte.Count; i++)
        {
            var x = breitesteBeschriftung + i * breite + (breite - balkenBreite) / 2;
            var zu = X(0);
            var von = X(Werte[i].Wert);
            // Nonzero values get at least 1 px height so tiny amounts stay visible and can be
            // hovered.
            var balken = new Rect(x, Math.Min(zu, von), balkenBreite, Math.Max(Math.Abs(von - zu), Werte[i].Wert != 0 ? 1 : 0));
            _balken.Add(balken);
            dc.DrawRoundedRectangle(Werte[i].Wert < 0 ? Farben[3] : Farben[0], null, balken, 2, 2);

            if (i % jedeWievielte == 0)
            {
                var bez = Schrift(Werte[i].Bezeichnung, 11, Leise);
                dc.DrawText(bez, new Point(breitesteBeschriftung + i * breite + (breite - bez.Width) / 2, ActualHeight - 22 + 5));
            }
        }
    }

    /// <summary>Rundes Raster für die Achse: 1, 2, 2,5 oder 5 mal Zehnerpotenz.</summary>
    private static double Schritt(double roh)
    {
        // Guards Log10, which is undefined for zero and negative input.
        if (roh <= 0) return 1;
        var zehner = Math.Pow(10, Math.Floor(Math.Log10(roh)));
        foreach (var f in new[] { 1.0, 2, 2.5, 5, 10 })
            if (roh <= f * zehner) return f * zehner;
        return 10 * zehner;
    }
}
