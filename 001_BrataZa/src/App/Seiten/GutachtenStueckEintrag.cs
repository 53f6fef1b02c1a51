/*
 * Holds one piece for the list column: its position number, its title, a short line of alloys and
 * stone count, its value and its main photo. The page sets Nr when renumbering, calls
 * Aktualisieren from its recalculation and calls BildAktualisieren only when photos change. The
 * change events tell the binding to redraw.
 */
using System.ComponentModel;
using System.Windows.Media.Imaging;
using BrataZa.Core.Dienste;
using BrataZa.Core.Modelle;

namespace BrataZa.App.Seiten;

/// <summary>Ein Stück der Stückliste in der schmalen Spalte: Nummer und Bezeichnung, was an Metall
/// und Stein drin steckt, der Wert – und das erste Foto des Stücks.</summary>
public sealed class GutachtenStueckEintrag : INotifyPropertyChanged
{
    /// <summary>
    /// Zusatz and WertText stay empty until the first Aktualisieren.
    /// </summary>
    public GutachtenStueckEintrag(GutachtenStueck s) { Stueck = s; Zusatz = ""; WertText = ""; }

    public GutachtenStueck Stueck { get; }
    public int Nr { get; set; }

    /// <summary>
    /// Titel depends on Nr, which the page sets when it renumbers the list.
    /// </summary>
    public string Titel => $"{Nr}. " + (Stueck.Bezeichnung.Trim() != "" ? Stueck.Bezeichnung.Trim() : "(ohne Bezeichnung)");
    public string Zusatz { get; private set; }
    public string WertText { get; private set; }

    public BitmapImage? Bild { get; private set; }

    public void Aktualisieren(Gutachten g)
    {
        var teile = new List<string>();
        // Only metal rows with a positive weight appear in the summary.
        if (Stueck.Metalle.Any(m => m.Gewicht > 0))
            teile.Add(string.Join(", ", Stueck.Metalle.Where(m => m.Gewicht > 0).Select(GutachtenDienst.LegierungText)));
        // Only stones with a species count, and each such row counts at least once. For example,
        // rows with counts 0 and 3 give 1 + 3 = 4 "Steine".
        var anzahl = Stueck.Steine.Where(x => x.Steinart.Trim() != "").Sum(x => Math.Max(1, x.Anzahl));
        if (anzahl > 0) teile.Add(anzahl == 1 ? "1 Stein" : $"{anzahl} Steine");
        Zusatz = string.Join(" · ", teile);
        WertText = $"{GutachtenDienst.Wert(g, Stueck):N2} €";
        // Titel is announced as well, because the designation may have changed since the last
        // call.
        foreach (var n in new[] { nameof(Titel), nameof(Zusatz), nameof(WertText) })
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(n));
    }

    public void BildAktualisieren()
    {
        // Takes the first photo in sort order, which is the main image.
        Bild = Fotos.Anzeigen(GutachtenDienst.FotosSortiert(Stueck).FirstOrDefault()?.Daten);
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Bild)));
    }

    public event PropertyChangedEventHandler? PropertyChanged;
}
