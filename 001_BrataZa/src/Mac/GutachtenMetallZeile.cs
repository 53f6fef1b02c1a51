using System.Globalization;
using System.Linq;
using BrataZa.Core.Dienste;
using BrataZa.Core.Modelle;

namespace BrataZa.Mac;

/// <summary>
/// Ein Metall eines Gutachten-Stücks als veränderbare Zeile. Jede Zeile hält ihr Modell und reicht jede
/// Änderung nach oben weiter.
/// </summary>
public sealed class GutachtenMetallZeile : GutachtenZeile
{
    private string _gewichtText;

    public GutachtenMetallZeile(GutachtenMetall m, Action geaendert) : base(geaendert)
    {
        Modell = m;
        // Zero weight shows an empty field instead of "0"; otherwise up to three decimals in
        // German format, e.g. 12.5 becomes "12,5".
        _gewichtText = m.Gewicht > 0 ? m.Gewicht.ToString("0.###", CultureInfo.GetCultureInfo("de-DE")) : "";
        WertText = ""; FeinText = "";
    }

    public GutachtenMetall Modell { get; }

    public IReadOnlyList<string> Metalle => GutachtenDienst.Metalle;

    /// <summary>
    /// Wechselt die Metallart und setzt deren Standard-Feingehalt.
    /// </summary>
    public string Metall
    {
        get => Modell.Metall;
        set
        {
            if (value == null || value == Modell.Metall) return;
            Modell.Metall = value;
            // A new metal always resets the fineness to that metal's default, so a previously
            // chosen alloy is not kept; Legierungen and Legierung are raised because both depend
            // on the metal.
            Modell.Promille = GutachtenDienst.StandardPromille(value);
            Geaendert(nameof(Metall), nameof(Legierungen), nameof(Legierung));
        }
    }

    public IReadOnlyList<Legierung> Legierungen => GutachtenDienst.Legierungen(Modell.Metall);

    public Legierung? Legierung
    {
        // Null when the stored fineness matches no alloy offered for the current metal.
        get => Legierungen.FirstOrDefault(l => l.Promille == Modell.Promille);
        set
        {
            if (value == null || value.Promille == Modell.Promille) return;
            Modell.Promille = value.Promille;
            Geaendert(nameof(Legierung));
        }
    }

    public string GewichtText
    {
        get => _gewichtText;
        set
        {
            _gewichtText = value ?? "";
            // The typed text is kept as entered, but unparsable or non-positive input stores
            // weight 0.
            Modell.Gewicht = Zahl(value) is { } g && g > 0 ? g : 0;
            Geaendert(nameof(GewichtText));
        }
    }

    /// <summary>Der Metallwert nach dem Kurs des Gutachtens.</summary>
    public string WertText { get; private set; }

    public string FeinText { get; private set; }

    /// <summary>Rechnet Wert und Feingold aus; <paramref name="g"/> ist das Gutachten, dessen Tageskurs gilt.</summary>
    public void Rechnen(Gutachten g)
    {
        // Zero weight leaves both texts empty.
        WertText = Modell.Gewicht > 0 ? GutachtenDienst.Metallwert(g, Modell).ToString("N2", De) + " €" : "";
        FeinText = Modell.Gewicht > 0
            ? GutachtenDienst.Fein(Modell).ToString("N2", De) + " g fein × " + GutachtenDienst.Kurs(g, Modell.Metall).ToString("N2", De) + " €"
            : "";
        Melden(nameof(WertText));
        Melden(nameof(FeinText));
    }
}
