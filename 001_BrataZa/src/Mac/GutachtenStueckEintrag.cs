using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Avalonia.Media.Imaging;
using BrataZa.Core.Dienste;
using BrataZa.Core.Modelle;

namespace BrataZa.Mac;

/// <summary>
/// Ein Listenstück des Gutachtens: fortlaufende Nummer, eine Zusammenfassung aus Metallen und Steinen,
/// der Wert und ein Vorspannbild für den Auswahlstreifen.
/// </summary>
public sealed class GutachtenStueckEintrag : System.ComponentModel.INotifyPropertyChanged
{
    public GutachtenStueckEintrag(GutachtenStueck s)
    {
        Stueck = s;
        Zusatz = "";
        WertText = "";
    }

    public GutachtenStueck Stueck { get; }

    public int Nr { get; set; }

    /// <summary>
    /// A blank or whitespace-only description gives e.g. "3. (ohne Bezeichnung)".
    /// </summary>
    public string Titel => $"{Nr}. " + (Stueck.Bezeichnung.Trim() is { Length: > 0 } b ? b : "(ohne Bezeichnung)");

    public string Zusatz { get; private set; }

    public string WertText { get; private set; }

    public Bitmap? Bild { get; private set; }

    /// <summary>Füllt Zusatz und Wert aus dem aktuellen Stand; <paramref name="g"/> ist das Gutachten, nach
    /// dem der Wert gerechnet wird.</summary>
    public void Aktualisieren(Gutachten g)
    {
        var teile = new List<string>();
        if (Stueck.Metalle.Any(m => m.Gewicht > 0))
            teile.Add(string.Join(", ", Stueck.Metalle.Where(m => m.Gewicht > 0).Select(GutachtenDienst.LegierungText)));
        // Stones without a type are ignored, and a count of 0 or less counts as one, e.g. counts 0
        // and 3 give "4 Steine".
        var steine = Stueck.Steine.Where(x => x.Steinart.Trim() != "").Sum(x => Math.Max(1, x.Anzahl));
        if (steine > 0)
            teile.Add(steine == 1 ? "1 Stein" : $"{steine} Steine");
        // Empty when there are neither weighed metals nor typed stones.
        Zusatz = string.Join(" · ", teile);
        WertText = GutachtenDienst.Wert(g, Stueck).ToString("N2", De) + " €";
        // Nr has a plain setter that raises nothing, so Titel is announced here.
        PropertyChanged?.Invoke(this, new(nameof(Titel)));
        PropertyChanged?.Invoke(this, new(nameof(Zusatz)));
        PropertyChanged?.Invoke(this, new(nameof(WertText)));
    }

    /// <summary>Lädt das Vorspannbild neu: das erste Foto in der sortierten Reihenfolge.</summary>
    public void BildAktualisieren()
    {
        Bild = BelegeingangBilder.Anzeigen(GutachtenDienst.FotosSortiert(Stueck).FirstOrDefault()?.Daten);
        PropertyChanged?.Invoke(this, new(nameof(Bild)));
    }

    private static readonly CultureInfo De = CultureInfo.GetCultureInfo("de-DE");

    public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;
}
