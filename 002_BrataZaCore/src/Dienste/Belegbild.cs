using System.Text;

namespace BrataZa.Core.Dienste;

/// <summary>
/// Bildbearbeitung für Belege: drehen, Ecken finden, entzerren und aufbereiten, ohne Abhängigkeit von einer
/// Fensterbibliothek.
/// </summary>
public static class Belegbild
{
    /// <summary>Wendet eine gespeicherte Bildbearbeitung an: erst ausrichten, dann zeigen.</summary>
    public static Rasterbild Anwenden(Rasterbild original, Bildbearbeitung b, int maxKante = 2200)
        => Aufbereiten(Entzerren(Drehen(original, b.Drehung), b.Ecken, maxKante), b.Modus);

    /// <summary>
    /// Findet den Beleg im Bild von selbst (Graustufen → Weichzeichnen → Otsu → größte helle
    /// Zusammenhangskomponente → umschließendes Viereck) und wendet die Bearbeitung an. Wird nichts Glaubhaftes
    /// gefunden, bleibt das ganze Bild — dann ist das Drehen von Hand der Weg.
    /// </summary>
    public static (Rasterbild, Bildbearbeitung) Automatisch(Rasterbild original, Bildmodus modus, int maxKante = 2200)
    {
        // If no plausible receipt is found, the full image corners are used. Entzerren then
        // returns the image unchanged when its size stays the same.
        var b = new Bildbearbeitung(0, EckenFinden(original) ?? Bildbearbeitung.GanzesBild, modus);
        return (Anwenden(original, b, maxKante), b);
    }

    public static Rasterbild Drehen(Rasterbild q, int grad)
    {
        // Brings any angle into 0..359, so -90 becomes 270 and 450 becomes 90, before the cases
        // below are picked.
        grad = ((grad % 360) + 360) % 360;
        if (grad == 0) return q;
        int alt_b = q.Breite, alt_h = q.Hoehe;
        // A quarter turn swaps width and height. 180 degrees keeps both.
        var neu = grad == 180 ? new Rasterbild(alt_b, alt_h) : new Rasterbild(alt_h, alt_b);
        for (var y = 0; y < alt_h; y++)
        for (var x = 0; x < alt_b; x++)
        {
            int nx, ny;
            switch (grad)
            {
                case 90: nx = alt_h - 1 - y; ny = x; break;            // rechts
                case 180: nx = alt_b - 1 - x; ny = alt_h - 1 - y; break; // kopf
                default: nx = y; ny = alt_b - 1 - x; break;            // 270 = links
            }
            var si = (y * alt_b + x) * 3;
            var di = (ny * neu.Breite + nx) * 3;
            neu.Bgr[di] = q.Bgr[si]; neu.Bgr[di + 1] = q.Bgr[si + 1]; neu.Bgr[di + 2] = q.Bgr[si + 2];
        }
        return neu;
    }

    /// <summary>
    /// Die Ecken eines in dieser Weise gedrehten Bildes — die Drehung muss in beiden Koordinatensystemen stimmen,
    /// sonst ist das entzerrte Bild weiterhin schief.
    /// </summary>
    public static Bildpunkt[] EckenDrehen(Bildpunkt[] ecken, int grad)
    {
        grad = ((grad % 360) + 360) % 360;
        var e = ecken;
        for (var i = 0; i < grad / 90; i++)
            e = e.Select(p => new Bildpunkt(1 - p.Y, p.X)).ToArray();
        return Ordnen(e);
    }

    /// <summary>Reihenfolge: oben links, oben rechts, unten rechts, unten links — auch bei gedrehtem Bild.</summary>
    public static Bildpunkt[] Ordnen(IReadOnlyList<Bildpunkt> p)
    {
        var cx = p.Average(q => q.X); var cy = p.Average(q => q.Y);
        // Sorts the corners by angle around their centre. Because image Y points down, rising
        // angle runs clockwise on screen: top left, top right, bottom right, bottom left.
        var im = p.OrderBy(q => Math.Atan2(q.Y - cy, q.X - cx)).ToList();
        // The corner with the smallest X + Y is the one nearest the top left. Starting the
        // clockwise list there gives the documented order even after a rotation. This expects
        // exactly four points.
        var start = im.IndexOf(im.OrderBy(q => q.X + q.Y).First());
        return Enumerable.Range(0, 4).Select(i => im[(start + i) % 4]).ToArray();
    }

    /// <summary>
    /// <c>null</c>, wenn im Bild nichts gefunden wird, das wie ein Beleg aussieht: zu klein, zu groß, nicht konvex,
    /// zu kurze Seiten, zu viel Fläche am Bildrand, oder helle und dunkle Töne nicht so unterschiedlich, dass die Lage
    /// des Belegs überhaupt erkennbar wäre. Die Ecken sind Anteile 0..1 des Bildes.
    /// </summary>
    public static Bildpunkt[]? EckenFinden(Rasterbild bild)
    {
        // Kleiner: bei dreißig Megapixeln sonst Sekunden, die Flächenmittelung sorgt für ruhige Kanten.
        var skal = 360.0 / Math.Max(bild.Breite, bild.Hoehe);
        // The image is only ever shrunk, never enlarged. 4000x3000 becomes about 360x270, and an
        // image already under 360 keeps its size.
        var graub = Klein(bild, Math.Min(1, skal), out var w, out var h);
        if (w < 40 || h < 40) return null;
        graub = Weichzeichnen(Weichzeichnen(graub, w, h), w, h);            // Schraffur, Fliesenfugen, Licht
        // Schwelle nach Otsu.
        var hist = new int[256];
        foreach (var v in graub) hist[v]++;
        var schwelle = Otsu(hist, graub.Length);
        var summe = 0.0; var anz = 0; var summe0 = 0.0; var anz0 = 0;
        for (var i = 0; i < 256; i++)
            if (i > schwelle) { summe += i * hist[i]; anz += hist[i]; } else { summe0 += i * hist[i]; anz0 += hist[i]; }
        // The mean of the bright class must lie at least 45 grey levels above the mean of the dark
        // class. Otherwise paper and background cannot be told apart.
        if (anz == 0 || anz0 == 0 || summe / anz - summe0 / anz0 < 45) return null;
        // Größtes helles Zusammenhangsgebiet.
        var hell = new bool[w * h];
        for (var i = 0; i < hell.Length; i++) hell[i] = graub[i] > schwelle;
        var marke = new int[w * h];
        int beste = 0, beste_n = 0, n = 0;
        var stapel = new Stack<int>();
        for (var start = 0; start < hell.Length; start++)
        {
            if (!hell[start] || marke[start] != 0) continue;
            // Labels start at 1, so 0 in marke always means "not yet visited".
            var zaehler = 0; var nr = ++n;
            stapel.Push(start); marke[start] = nr;
            while (stapel.Count > 0)
            {
                var j = stapel.Pop();  zaehler++;
                var x = j % w; var y = j / w;
                // Only 4-neighbours count, so regions that touch diagonally stay separate.
                void bx(int i) { if (hell[i] && marke[i] == 0) { marke[i] = nr; stapel.Push(i); } }
                if (x > 0) bx(j - 1); if (x < w - 1) bx(j + 1);
                if (y > 0) bx(j - w); if (y < h - 1) bx(j + w);
            }
            // Strict >: when two regions are the same size, the one found first wins.
            if (zaehler > beste_n) { beste_n = zaehler; beste = nr; }
        }
        if (beste_n == 0) return null;
        // Der Hintergrund ist das, was am Bildrand anfängt und nicht zum hellsten Gebiet gehört; alles andere,
        // auch Schrift im Beleg, zählt zur Fläche.
        var aussen = new bool[w * h];
        // Flood fill from the image border through every pixel that is not in the largest bright
        // region. Dark text enclosed by the receipt is never reached, so it counts towards the
        // receipt area and not the background.
        void bxs(int i) { if (!aussen[i] && marke[i] != beste) { aussen[i] = true; stapel.Push(i); } }
        for (var x = 0; x < w; x++) { bxs(x); bxs((h - 1) * w + x); }
        for (var y = 0; y < h; y++) { bxs(y * w); bxs(y * w + w - 1); }
        while (stapel.Count > 0)
        {
            var j = stapel.Pop();
            var x = j % w; var y = j / w;
            if (x > 0) bxs(j - 1); if (x < w - 1) bxs(j + 1);
            if (y > 0) bxs(j - w); if (y < h - 1) bxs(j + w);
        }
        // Viereck der im Bild liegenden Fläche: kleinste und größte Summe/Differenz der Pixelkoordinaten, je an der
        // Ecke des Pixels, in der sie erreicht werden.
        int flaeche = 0, am_rand = 0, rand_n = 0;
        double suM = double.MaxValue, sdM = double.MinValue, diM = double.MaxValue, ddM = double.MinValue;
        Bildpunkt oben = default, rechts = default, unten = default, links = default;
        for (var y = 0; y < h; y++)
        for (var x = 0; x < w; x++)
        {
            var i = y * w + x;
            var im = !aussen[i];
            if (x == 0 || y == 0 || x == w - 1 || y == h - 1) { rand_n++; if (im) am_rand++; }
            if (!im) continue;
            flaeche++;
            double su = x + y, su2 = x - y;
            if (su < suM) { suM = su; oben = new Bildpunkt(x, y); }
            // The extremes are taken at the outer pixel corner, for example (x + 1, y + 1) for the
            // lowest one, so the quadrilateral encloses whole pixels and not pixel centres.
            if (su > sdM) { sdM = su; unten = new Bildpunkt(x + 1, y + 1); }
            if (su2 > ddM) { ddM = su2; rechts = new Bildpunkt(x + 1, y); }
            if (su2 < diM) { diM = su2; links = new Bildpunkt(x, y + 1); }
        }
        var deckung = (double)flaeche / (w * h);
        // < 8 %: ein einzelner Filzstiftstrich schon wird ein „Beleg“.
        if (deckung < 0.08 || deckung > 0.97) return null;
        // rand_n counts every border pixel once, corners included. If more than 45 % of them are
        // receipt, the region runs out of the picture.
        if ((double)am_rand / rand_n > 0.45) return null;      // zu viel Fläche am Bildrand: der Schrank
        var e = new[] { oben, rechts, unten, links };
        if (!Konvex(e)) return null;          // nur konvexe Vierecke
        // Füllgrad: Pixelfläche im Verhältnis zur Fläche des Vierecks.
        var flaeche_viereck = Flaeche(e);
        if (flaeche_viereck <= 0) return null;
        // Pixel area divided by the polygon area. Values up to 1.08 are allowed because the
        // pixel-counted area can exceed the corner polygon.
        var gefuellt = flaeche / flaeche_viereck;
        if (gefuellt < 0.88 || gefuellt > 1.08) return null;
        // Kanten kürzer als 12 % der kürzeren Bildseite: kein Beleg.
        var mindestKante = Math.Min(w, h) * 0.12;
        for (var i = 0; i < 4; i++) if (Abstand(e[i], e[(i + 1) % 4]) < mindestKante) return null;
        // Ecken um höchstens anderthalb Pixel zur Mitte ziehen und als Anteile des Bildes liefern — besser einen
        // Pixel zu wenig herausschneiden.
        var mx = e.Average(p => p.X); var my = e.Average(p => p.Y);
        return e.Select(Einziehen).ToArray();

        Bildpunkt Einziehen(Bildpunkt p)
        {
            var abst = Math.Max(1, Abstand(p, new Bildpunkt(mx, my)));
            // Pull-in factor: a corner 100 px from the centre moves 1.5 px and one 10 px away
            // moves 1 px. The Math.Max(1, ...) above keeps the division away from zero.
            var f = Math.Min(1.5, abst * 0.1) / abst;       // diese Pixel: Hintergrund, kein Beleg
            return new Bildpunkt(Math.Clamp((p.X + (mx - p.X) * f) / w, 0, 1), Math.Clamp((p.Y + (my - p.Y) * f) / h, 0, 1));
        }
    }

    private static byte[] Klein(Rasterbild q, double faktor, out int w, out int h)
    {
        w = Math.Max(1, (int)Math.Round(q.Breite * faktor));
        h = Math.Max(1, (int)Math.Round(q.Hoehe * faktor));
        var g = new byte[w * h];
        for (var y = 0; y < h; y++)
        {
            // Every output pixel covers at least one source row and column, so n is never 0 in the
            // division below.
            var y0 = y * q.Hoehe / h; var y1 = Math.Max(y0 + 1, (y + 1) * q.Hoehe / h);
            for (var x = 0; x < w; x++)
            {
                var x0 = x * q.Breite / w; var x1 = Math.Max(x0 + 1, (x + 1) * q.Breite / w);
                long sum = 0; int n = 0;
                for (var yy = y0; yy < y1; yy++) for (var xx = x0; xx < x1; xx++)
                { sum += Hell(q.Bgr, (yy * q.Breite + xx) * 3); n++; }
                g[y * w + x] = (byte)(sum / n);
            }
        }
        return g;
    }

    /// <summary>
    /// The weights add up to 256, so the shift gives 0..255. Because the order is BGR, blue gets
    /// 29, green 150 and red 77.
    /// </summary>
    private static int Hell(byte[] bgr, int i) => (bgr[i] * 29 + bgr[i + 1] * 150 + bgr[i + 2] * 77) >> 8;

    private static byte[] Weichzeichnen(byte[] g, int w, int h)
    {
        var a = new byte[g.Length];
        for (var y = 0; y < h; y++)
            for (var x = 0; x < w; x++)
            {
                int sum = 0, n = 0;
                for (var dy = -1; dy <= 1; dy++)
                    for (var dx = -1; dx <= 1; dx++)
                    {
                        var xx = x + dx; var yy = y + dy;
                        if (xx < 0 || yy < 0 || xx >= w || yy >= h) continue;
                        sum += g[yy * w + xx]; n++;
                    }
                // At the edges fewer neighbours are averaged, so a corner pixel is the mean of
                // four values.
                a[y * w + x] = (byte)(sum / n);
            }
        return a;
    }

    /// <summary>Schwelle nach Otsu: maximale Varianz zwischen dunkler und heller Klasse.</summary>
    private static int Otsu(int[] hist, int gesamt)
    {
        double summe = 0;
        for (var i = 0; i < 256; i++) summe += i * hist[i];
        // If all pixels share one grey value, the loop stops before any comparison and 127 is
        // returned.
        double s0 = 0, max = -1; int dunkel = 0; int best = 127;
        for (var t = 0; t < 256; t++)
        {
            dunkel += hist[t];
            if (dunkel == 0) continue;
            var hell = gesamt - dunkel;
            // Once no pixel is left in the bright class, no threshold beyond this one can split
            // the histogram.
            if (hell == 0) break;
            s0 += t * hist[t];
            var mu0 = s0 / dunkel;
            var mu1 = (summe - s0) / hell;
            // Between-class variance scaled by the squared total. The scale is the same for every
            // t, so the maximum stays at the same t.
            var zwischen = (double)dunkel * hell * (mu0 - mu1) * (mu0 - mu1);
            if (zwischen > max) { max = zwischen; best = t; }
        }
        return best;
    }

    private static double Flaeche(Bildpunkt[] p)
    {
        double s = 0;
        for (var i = 0; i < p.Length; i++) { var a = p[i]; var c = p[(i + 1) % p.Length]; s += a.X * c.Y - c.X * a.Y; }
        return Math.Abs(s) / 2;
    }

    /// <summary>Alle vier Innenwinkel in gleicher Richtung — nur konvexe Belege.</summary>
    private static bool Konvex(Bildpunkt[] p)
    {
        int vorzeichen = 0;
        for (var i = 0; i < 4; i++)
        {
            var a = p[i]; var b = p[(i + 1) % 4]; var c = p[(i + 2) % 4];
            var kreuz = (b.X - a.X) * (c.Y - b.Y) - (b.Y - a.Y) * (c.X - b.X);
            if (Math.Abs(kreuz) < 1e-9) return false;     // entartetes Viereck
            var v = Math.Sign(kreuz);
            if (vorzeichen == 0) vorzeichen = v;
            else if (v != vorzeichen) return false;        // verformter Rand
        }
        return true;
    }

    private static double Abstand(Bildpunkt a, Bildpunkt b) { var dx = a.X - b.X; var dy = a.Y - b.Y; return Math.Sqrt(dx * dx + dy * dy); }

    /// <summary>
    /// Entzerrt das Viereck <paramref name="eckenRelativ"/> (in Anteilen 0..1) auf ein Rechteck und verkleinert auf
    /// höchstens <paramref name="maxKante"/> Pixel je Seite. Perspektivisch korrekt (Homographie per Gauß-Lösung),
    /// Abtastung bilinear.
    /// </summary>
    public static Rasterbild Entzerren(Rasterbild q, Bildpunkt[] eckenRelativ, int maxKante = 2200)
    {
        var e = Ordnen(eckenRelativ).Select(p => new Bildpunkt(p.X * q.Breite, p.Y * q.Hoehe)).ToArray();
        // Zielbreite: längere der gegenüberliegenden Seiten.
        var zw = Math.Max(Abstand(e[0], e[1]), Abstand(e[3], e[2]));
        var zh = Math.Max(Abstand(e[0], e[3]), Abstand(e[1], e[2]));
        if (zw < 8 || zh < 8) throw new InvalidOperationException("Der ausgewählte Bereich ist zu klein.");
        // Skalieren auf höchstens maxKante, kein Hochziehen — dabei kommt keine Information dazu, das Bild wird nur weich.
        var m = Math.Min(1.0, maxKante / Math.Max(zw, zh));
        var w = Math.Max(1, (int)Math.Round(zw * m));
        var h = Math.Max(1, (int)Math.Round(zh * m));
        // Ganzes Bild in unveränderter Größe: ohne Umrechnung zurückgeben, jede Abtastung machte es nur unschärfer.
        if (w == q.Breite && h == q.Hoehe && IstGanz(eckenRelativ)) return q;
        var H = Homographie(w, h, e);
        var ziel = new Rasterbild(w, h);
        Parallel.For(0, h, y =>
        {
            for (var x = 0; x < w; x++)
            {
                // Rückrechnung: Zielpixel → Quellpixel, bilinear aus zwei benachbarten Zeilen.
                var nen = H[6] * (x + 0.5) + H[7] * (y + 0.5) + 1;
                var sx = ((H[0] * (x + 0.5) + H[1] * (y + 0.5) + H[2]) / nen) - 0.5;
                var sy = ((H[3] * (x + 0.5) + H[4] * (y + 0.5) + H[5]) / nen) - 0.5;
                Abtasten(q, sx, sy, ziel.Bgr, (y * w + x) * 3);
            }
        });
        return ziel;
    }

    private static bool IstGanz(Bildpunkt[] e)
    {
        var p = Ordnen(e); var g = Bildbearbeitung.GanzesBild;
        for (var i = 0; i < 4; i++) if (Math.Abs(p[i].X - g[i].X) > 1e-6 || Math.Abs(p[i].Y - g[i].Y) > 1e-6) return false;
        return true;
    }

    private static void Abtasten(Rasterbild q, double sx, double sy, byte[] ziel, int zi)
    {
        // Positions that fall outside the source image become white, the colour of paper, and not
        // black.
        if (sx < -0.5 || sy < -0.5 || sx > q.Breite - 0.5 || sy > q.Hoehe - 0.5) { ziel[zi] = ziel[zi + 1] = ziel[zi + 2] = 255; return; }
        sx = Math.Clamp(sx, 0, q.Breite - 1); sy = Math.Clamp(sy, 0, q.Hoehe - 1);
        var x0 = (int)sx; var y0 = (int)sy;
        var x1 = Math.Min(x0 + 1, q.Breite - 1); var y1 = Math.Min(y0 + 1, q.Hoehe - 1);
        var fx = sx - x0; var fy = sy - y0;
        var i00 = (y0 * q.Breite + x0) * 3; var i10 = (y0 * q.Breite + x1) * 3;
        var i01 = (y1 * q.Breite + x0) * 3; var i11 = (y1 * q.Breite + x1) * 3;
        for (var k = 0; k < 3; k++)
        {
            var oben = q.Bgr[i00 + k] + (q.Bgr[i10 + k] - q.Bgr[i00 + k]) * fx;
            var unten = q.Bgr[i01 + k] + (q.Bgr[i11 + k] - q.Bgr[i01 + k]) * fx;
            ziel[zi + k] = (byte)Math.Clamp((int)Math.Round(oben + (unten - oben) * fy), 0, 255);
        }
    }

    /// <summary>Homographie H (8 Werte, 9. = 1), Ziel → Quelle, aus den vier Ecken.</summary>
    private static double[] Homographie(int w, int h, Bildpunkt[] e)
    {
        // The target corners must be in the order Ordnen produces, or the homography maps the
        // corners crosswise.
        var ziel = new[] { (0.0, 0.0), (w, 0.0), (w, (double)h), (0.0, h) };
        // 8 Unbekannte, 8 Gleichungen (Gauß-Jordan mit Spaltenpivot).
        var a = new double[8, 9];
        for (var i = 0; i < 4; i++)
        {
            var (x, y) = ziel[i]; var u = e[i].X; var v = e[i].Y;
            var r = i * 2;
            // Each corner gives two linear equations, taken from u = (h0 x + h1 y + h2) / (h6 x +
            // h7 y + 1) multiplied out. The same holds for v with h3 to h5. Column 8 is the
            // right-hand side.
            a[r, 0] = x; a[r, 1] = y; a[r, 2] = 1; a[r, 6] = -x * u; a[r, 7] = -y * u; a[r, 8] = u;
            a[r + 1, 3] = x; a[r + 1, 4] = y; a[r + 1, 5] = 1; a[r + 1, 6] = -x * v; a[r + 1, 7] = -y * v; a[r + 1, 8] = v;
        }
        for (var c = 0; c < 8; c++)
        {
            var p = c;
            for (var i = c + 1; i < 8; i++) if (Math.Abs(a[i, c]) > Math.Abs(a[p, c])) p = i;
            if (Math.Abs(a[p, c]) < 1e-12) throw new InvalidOperationException("Die vier Ecken bilden kein gültiges Viereck.");
            if (p != c) for (var j = 0; j < 9; j++) { (a[c, j], a[p, j]) = (a[p, j], a[c, j]); }
            for (var i = 0; i < 8; i++) if (i != c)
            {
                var f = a[i, c] / a[c, c];
                if (f == 0) continue;
                for (var j = c; j < 9; j++) a[i, j] -= f * a[c, j];
            }
        }
        var h8 = new double[8];
        // After Gauss-Jordan only the diagonal is left, so each unknown is its right-hand side
        // divided by the pivot.
        for (var i = 0; i < 8; i++) h8[i] = a[i, 8] / a[i, i];
        return h8;
    }

    /// <summary>
    /// Macht aus einem ausgerichteten Beleg ein lesbares Bild: Hintergrundhelligkeit je Koordinate geschätzt und das
    /// Bild pixelweise relativ dazu betrachtet, damit ungleichmäßiges Licht auf dem Papier verschwindet.
    /// </summary>
    public static Rasterbild Aufbereiten(Rasterbild q, Bildmodus modus)
    {
        // Keine returns the input object itself.
        if (modus == Bildmodus.Keine) return q;
        var w = q.Breite; var h = q.Hoehe;
        var hg = Hintergrund(q);
        var ziel = new Rasterbild(w, h);
        Parallel.For(0, h, y =>
        {
            for (var x = 0; x < w; x++)
            {
                var i = (y * w + x) * 3;
                // A floor of 60 limits the gain to 255 / 60, about 4.25, so dark background areas
                // are not stretched into noise.
                var fond = Math.Max(60, (int)hg[y * w + x]);
                if (modus == Bildmodus.Verbessert)
                    for (var k = 0; k < 3; k++) ziel.Bgr[i + k] = Kurve(q.Bgr[i + k] * 255.0 / fond);
                else
                {
                    var g = Hell(q.Bgr, i) * 255.0 / fond;
                    // Any brightness below 200, relative to the paper, becomes black. So light
                    // grey print also turns black.
                    var sw = modus == Bildmodus.SchwarzWeiss ? (g < 200 ? (byte)0 : (byte)255) : Kurve(g);
                    ziel.Bgr[i] = ziel.Bgr[i + 1] = ziel.Bgr[i + 2] = sw;
                }
            }
        });
        return ziel;
    }

    /// <summary>Tonkurve: unter 45 Tiefschwarz, über 232 Papier.</summary>
    private static byte Kurve(double v, double schwarz = 45, double weiss = 232)
    {
        var t = (v - schwarz) / (weiss - schwarz);
        if (t <= 0) return 0; if (t >= 1) return 255;
        // Half smoothstep and half linear. The ends stay at 0 and 1, and t = 0.5 stays at 0.5, but
        // the middle is steeper than linear.
        t = t * t * (3 - 2 * t) * 0.5 + t * 0.5;        // sanfter, gedämpfter Übergang
        return (byte)Math.Round(t * 255);
    }

    /// <summary>Hintergrundhelligkeit auf einem groben Gitter, hochskaliert — nicht pixelgenau nötig.</summary>
    private static byte[] Hintergrund(Rasterbild q)
    {
        var w = q.Breite; var h = q.Hoehe;
        // Tile size is at least 12 px, otherwise 1/20 of the shorter side. 2000x1000 gives 50 px
        // tiles and a 40x20 grid.
        var kachel = Math.Max(12, Math.Min(w, h) / 20);
        // Rounds up so the partial tiles on the right and bottom edges are covered.
        var kw = (w + kachel - 1) / kachel; var kh = (h + kachel - 1) / kachel;
        var werte = new double[kw * kh];
        Parallel.For(0, kh, ky =>
        {
            var hist = new int[256];
            for (var kx = 0; kx < kw; kx++)
            {
                Array.Clear(hist);
                var n = 0;
                for (var y = ky * kachel; y < Math.Min(h, (ky + 1) * kachel); y++)
                    for (var x = kx * kachel; x < Math.Min(w, (kx + 1) * kachel); x++)
                    { hist[Hell(q.Bgr, (y * w + x) * 3)]++; n++; }
                // 90. Perzentil des Grautons statt Mittelwert: Papier überwiegt in jedem Ausschnittfenster.
                var ziel = n * 0.9; var summe = 0; var schwelle = 255;
                // First grey value at which the cumulative count reaches 90 % of the tile's
                // pixels.
                for (var i = 0; i < 256; i++) { summe += hist[i]; if (summe >= ziel) { schwelle = i; break; } }
                werte[ky * kw + kx] = schwelle;
            }
        });
        // Das Hellste im 3x3-Fenster: einzelne Farbflecken im Beleg ziehen das Papier dort nicht herunter —
        // dieselbe Einsicht wie beim 90. Perzentil oben: Papier ist in der Mehrheit, Tinte nicht.
        var hellst = new double[werte.Length];
        for (var y = 0; y < kh; y++)
            for (var x = 0; x < kw; x++)
            {
                double s = 0;
                for (var dy = -1; dy <= 1; dy++)
                    for (var dx = -1; dx <= 1; dx++)
                    {
                        var xx = x + dx; var yy = y + dy;
                        if (xx < 0 || yy < 0 || xx >= kw || yy >= kh) continue;
                        s = Math.Max(s, werte[yy * kw + xx]);
                    }
                hellst[y * kw + x] = s;
            }
        // Glätten: Weichzeichner 3x3 und hochskalieren je bilinear — kein sichtbares Raster, kein Sprung an der Kante.
        var aufg = new double[werte.Length];
        for (var y = 0; y < kh; y++)
            for (var x = 0; x < kw; x++)
            {
                double s = 0; int n = 0;
                for (var dy = -1; dy <= 1; dy++)
                    for (var dx = -1; dx <= 1; dx++)
                    {
                        var xx = x + dx; var yy = y + dy;
                        if (xx < 0 || yy < 0 || xx >= kw || yy >= kh) continue;
                        s += hellst[yy * kw + xx]; n++;
                    }
                aufg[y * kw + x] = s / n;
            }
        var hg = new byte[w * h];
        Parallel.For(0, h, y =>
        {
            // Interpolates between tile centres. Pixels before the first centre or after the last
            // take the edge tile's value through the clamps.
            var fy = (y + 0.5) / kachel - 0.5;
            var gy0 = Math.Clamp((int)Math.Floor(fy), 0, kh - 1); var gy1 = Math.Min(gy0 + 1, kh - 1);
            var ty = Math.Clamp(fy - gy0, 0, 1);
            for (var x = 0; x < w; x++)
            {
                var fx = (x + 0.5) / kachel - 0.5;
                var gx0 = Math.Clamp((int)Math.Floor(fx), 0, kw - 1); var gx1 = Math.Min(gx0 + 1, kw - 1);
                var tx = Math.Clamp(fx - gx0, 0, 1);
                var oben = aufg[gy0 * kw + gx0] + (aufg[gy0 * kw + gx1] - aufg[gy0 * kw + gx0]) * tx;
                var unten = aufg[gy1 * kw + gx0] + (aufg[gy1 * kw + gx1] - aufg[gy1 * kw + gx0]) * tx;
                // At least 1, so a later division by this value can never divide by zero.
                hg[y * w + x] = (byte)Math.Clamp(Math.Round(oben + (unten - oben) * ty), 1, 255);
            }
        });
        return hg;
    }

    /// <summary>Liest einen PPM-P6-Block (8 Bit je Kanal); Kommentarzeilen (<c>#</c>) erlaubt.</summary>
    public static Rasterbild PpmLesen(byte[] d)
    {
        var pos = 0;
        string Wort()
        {
            // Skips whitespace and whole comment lines that start with '#', in any number, before
            // each header word.
            while (pos < d.Length && char.IsWhiteSpace((char)d[pos]) || (pos < d.Length && d[pos] == '#'))
            {
                if (d[pos] == '#') { while (pos < d.Length && d[pos] != '\n') pos++; }
                else pos++;
            }
            var anfang = pos;
            while (pos < d.Length && !char.IsWhiteSpace((char)d[pos])) pos++;
            return Encoding.ASCII.GetString(d, anfang, pos - anfang);
        }
        if (Wort() != "P6") throw new InvalidOperationException("Kein PPM-Bild (P6).");
        var w = int.Parse(Wort(), System.Globalization.CultureInfo.InvariantCulture);
        var h = int.Parse(Wort(), System.Globalization.CultureInfo.InvariantCulture);
        if (Wort() != "255") throw new InvalidOperationException("Nur 8 Bit je Farbe.");
        // The header ends with exactly one whitespace byte. The pixel data begins right after it,
        // even if that data starts with a byte that looks like whitespace.
        pos++;            // ein Whitespace nach dem Maximum
        // The product is computed as long so that large dimensions cannot overflow int and slip
        // past the length check.
        if (w < 0 || h < 0 || (long)w * h * 3 > d.Length - pos)
            throw new InvalidOperationException("PPM-Bild mit ungültiger Größe oder unvollständigen Bilddaten.");
        var q = new Rasterbild(w, h);
        for (var i = 0; i < w * h; i++)
        {
            // PPM stores RGB, but Rasterbild holds BGR, so red and blue are swapped.
            q.Bgr[i * 3 + 2] = d[pos + i * 3];
            q.Bgr[i * 3 + 1] = d[pos + i * 3 + 1];
            q.Bgr[i * 3] = d[pos + i * 3 + 2];
        }
        return q;
    }

    /// <summary>Schreibt einen PPM-P6-Block (8 Bit je Kanal).</summary>
    public static byte[] PpmSchreiben(Rasterbild b)
    {
        // Header with single newlines. PpmLesen reads exactly this form back.
        var kopf = Encoding.ASCII.GetBytes($"P6\n{b.Breite} {b.Hoehe}\n255\n");
        var dat = new byte[kopf.Length + b.Bgr.Length];
        kopf.CopyTo(dat, 0);
        for (var i = 0; i < b.Breite * b.Hoehe; i++)
        {
            // Converts back from BGR to the RGB order that PPM expects.
            dat[kopf.Length + i * 3] = b.Bgr[i * 3 + 2];
            dat[kopf.Length + i * 3 + 1] = b.Bgr[i * 3 + 1];
            dat[kopf.Length + i * 3 + 2] = b.Bgr[i * 3];
        }
        return dat;
    }
}
