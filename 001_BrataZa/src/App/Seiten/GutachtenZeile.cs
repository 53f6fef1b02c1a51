using System.ComponentModel;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using Microsoft.EntityFrameworkCore;
using BrataZa.Core.Dienste;
using BrataZa.Core.Modelle;

namespace BrataZa.App.Seiten;

/// <summary>Gemeinsamer Grund der Positionen im Bearbeiten-Bereich: meldet geänderte Felder an die
/// Bindung und jede Eingabe an das Gutachten weiter.</summary>
public abstract class GutachtenZeile : INotifyPropertyChanged
{
    protected static readonly CultureInfo De = CultureInfo.GetCultureInfo("de-DE");
    private readonly Action _geaendert;

    protected GutachtenZeile(Action geaendert)
    {
        _geaendert = geaendert;
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>Meldet die Felder und sagt dem Gutachten, dass neu gerechnet werden muss.</summary>
    protected void Geaendert(params string[] namen)
    {
        foreach (var n in namen)
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(n));
        // The appraisal callback runs after the field notifications, so recalculation sees the
        // bindings already updated.
        _geaendert();
    }

    /// <summary>Meldet nur das Feld, ohne das Gutachten anzustoßen.</summary>
    protected void Melden(string name) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));

    /// <summary>Liest eine Zahl, auch wenn Einheiten (€, ct, g) mit eingetippt wurden.</summary>
    protected static decimal? Zahl(string text) =>
        Dialoge.Zahl(text.Replace("€", "").Replace("ct", "").Replace("g", "").Trim());
}

/// <summary>Eine Metall-Position im Bearbeiten-Bereich: dünn über <see cref="GutachtenMetall"/>.</summary>
public sealed class GutachtenMetallZeile : GutachtenZeile
{
    private string _gewichtText;

    public GutachtenMetallZeile(GutachtenMetall m, Action geaendert) : base(geaendert)
    {
        Modell = m;
        // Zero weight shows an empty box instead of "0"; three decimals at most, e.g. 2.5 shows as
        // "2,5".
        _gewichtText = m.Gewicht > 0 ? m.Gewicht.ToString("0.###", De) : "";
        WertText = "";
        FeinText = "";
    }

    public GutachtenMetall Modell { get; }
    public IReadOnlyList<string> Metalle => GutachtenDienst.Metalle;

    /// <summary>Metallart. Wechsel nimmt die Standard-Reinheit dazu – sonst hinge die Legierung
    /// der alten Art fest.</summary>
    public string Metall
    {
        get => Modell.Metall;
        set
        {
            if (value == null || value == Modell.Metall) return;
            Modell.Metall = value;
            // Purity is reset before notifying, so Legierung is looked up in the new metal's list
            // and the old purity never survives a metal change.
            Modell.Promille = GutachtenDienst.StandardPromille(value);
            Geaendert(nameof(Metall), nameof(Legierungen), nameof(Legierung));
        }
    }

    /// <summary>Die Liste wandert mit der Metallart.</summary>
    public IReadOnlyList<Legierung> Legierungen => GutachtenDienst.Legierungen(Modell.Metall);

    /// <summary>Die ganze Legierung statt nur «Reinheit» – der Kurs hängt an beidem.</summary>
    public Legierung? Legierung
    {
        // Null when the stored purity matches no alloy of the current metal; the combo then shows
        // no selection.
        get => Legierungen.FirstOrDefault(l => l.Promille == Modell.Promille);
        set
        {
            // Null from the combo (e.g. while its list is swapped) is ignored so the model keeps
            // its purity.
            if (value == null || value.Promille == Modell.Promille) return;
            Modell.Promille = value.Promille;
            Geaendert(nameof(Legierung));
        }
    }

    /// <summary>Roher Text des Gewichts – der Rechner lebt von Live-Ausdrücken, die mitten im Tipp
    /// erst unvollständig sind (<c>3,5+</c>).</summary>
    public string GewichtText
    {
        get => _gewichtText;
        set
        {
            _gewichtText = value;
            // Any text that does not parse to a positive number, including a half-typed expression
            // like "3,5+", leaves the weight at 0, so the row counts as empty until the input is
            // complete.
            Modell.Gewicht = Zahl(value) is decimal d && d > 0 ? d : 0;
            Geaendert(nameof(GewichtText));
        }
    }

    public string WertText { get; private set; }
    public string FeinText { get; private set; }

    /// <summary>Der Rest rechnet das Gutachten – einer ist selten allein: gleiches Gold an anderer
    /// Position zieht denselben Kurs, und wer den Preis je Gramm hoch- oder runterzieht, verändert
    /// jede Zeile, die nach diesem Kurs rechnet.</summary>
    public void Rechnen(Gutachten g)
    {
        // Value and fine text stay empty for zero weight; only Melden is used here, since
        // Geaendert would trigger another recalculation.
        WertText = Modell.Gewicht > 0 ? $"{GutachtenDienst.Metallwert(g, Modell):N2} €" : "";
        FeinText = Modell.Gewicht <= 0 ? ""
            : $"{GutachtenDienst.Fein(Modell).ToString("N2", De)} g fein × {GutachtenDienst.Kurs(g, Modell.Metall):N2} €";
        Melden(nameof(WertText));
        Melden(nameof(FeinText));
    }
}
