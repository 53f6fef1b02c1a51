using System.ComponentModel;
using System.Globalization;
using BrataZa.Core.Dienste;
using BrataZa.Core.Modelle;

namespace BrataZa.Mac;

/// <summary>Eine Zeile der Ankauf-Tabelle: die Sorte ist fest, Gewicht und Beschreibung werden eingetragen.</summary>
public sealed class AnkaufZeile : INotifyPropertyChanged
{
    private static readonly CultureInfo De = CultureInfo.GetCultureInfo("de-DE");
    private readonly Action _geaendert;
    private decimal _gewicht;
    private string _beschreibung = "";

    /// <summary>
    /// geaendert is called after each change of weight or description through the setters, but
    /// Setzen does not call it.
    /// </summary>
    public AnkaufZeile(AnkaufSorte sorte, Action geaendert)
    {
        Sorte = sorte;
        _geaendert = geaendert;
    }

    public AnkaufSorte Sorte { get; }
    public string Material => Sorte.Material;
    public string Zusatz => Sorte.Zusatz;

    /// <summary>Das gewogene Gewicht in Gramm; Negatives gilt als 0.</summary>
    public decimal Gewicht
    {
        get => _gewicht;
        set
        {
            // Zero and negative values both end up as 0, so setting -5 on a row already at 0
            // raises nothing.
            var neu = value > 0 ? value : 0;
            if (_gewicht == neu) return;
            _gewicht = neu;
            Melden(nameof(Gewicht));
            _geaendert();
        }
    }

    public string Beschreibung
    {
        get => _beschreibung;
        set
        {
            // Null counts as empty, so assigning null to an empty description does nothing.
            if (_beschreibung == (value ?? "")) return;
            _beschreibung = value ?? "";
            Melden(nameof(Beschreibung));
            _geaendert();
        }
    }

    public string Feingehalt { get; private set; } = "";
    public string Gutschrift { get; private set; } = "";

    /// <summary>Der Posten für den Ankauf.</summary>
    public AnkaufPosten Posten() => new()
    {
        Metall = Sorte.Metall, Promille = Sorte.Promille, Gewicht = _gewicht, Beschreibung = _beschreibung
    };

    /// <summary>Feingewicht und Gutschrift mit dem Stand des offenen Ankaufs rechnen.</summary>
    public void Rechnen(Ankauf stand)
    {
        var p = Posten();
        // A row without weight shows blank fields rather than "0,00 g" and "0,00 €".
        Feingehalt = p.Gewicht > 0 ? AnkaufDienst.Fein(p).ToString("N2", De) + " g" : "";
        Gutschrift = p.Gewicht > 0 ? AnkaufDienst.Betrag(stand, p).ToString("N2", De) + " €" : "";
        Melden(nameof(Feingehalt));
        Melden(nameof(Gutschrift));
    }

    /// <summary>Übernimmt einen gespeicherten Posten, ohne eine Änderung zu melden.</summary>
    internal void Setzen(AnkaufPosten? p)
    {
        // The fields are written directly, so neither the setter's clamping nor the callback
        // applies.
        _gewicht = p?.Gewicht ?? 0;
        _beschreibung = p?.Beschreibung ?? "";
        Melden(nameof(Gewicht));
        Melden(nameof(Beschreibung));
    }

    private void Melden(string name) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    public event PropertyChangedEventHandler? PropertyChanged;
}

/// <summary>Eine Zeile der Ankauf-Übersicht.</summary>
public sealed record AnkaufListenZeile(Ankauf Ankauf, string Nummer, string Datum, string Verkaeufer, string Stand, string Gutschrift);
