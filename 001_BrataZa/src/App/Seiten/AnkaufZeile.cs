using System;
using System.ComponentModel;
using System.Globalization;
using BrataZa.Core.Dienste;
using BrataZa.Core.Modelle;

namespace BrataZa.App.Seiten;

/// <summary>Eine Zeile der Ankauf-Liste: die Sorte ist fest, Gewicht und Beschreibung werden eingetragen.</summary>
public sealed class AnkaufZeile : INotifyPropertyChanged
{
    /// <summary>
    /// Fixed German culture, so decimal commas and the "N2" format do not depend on system
    /// settings.
    /// </summary>
    private static readonly CultureInfo De = CultureInfo.GetCultureInfo("de-DE");
    private readonly Action _geaendert;

    public AnkaufZeile(AnkaufSorte sorte, Action geaendert)
    {
        _geaendert = geaendert;
        Sorte = sorte;
        _gewichtText = "";
        _beschreibung = "";
        FeinText = "";
        BetragText = "";
    }

    public AnkaufSorte Sorte { get; }

    /// <summary>Das Metall der Sorte.</summary>
    public string Material => Sorte.Material;

    /// <summary>Der Zusatz zum Metall der Sorte.</summary>
    public string Zusatz => Sorte.Zusatz;

    private string _gewichtText;

    /// <summary>Der gewogene Wert — wie von der Waage abgelesen, in Gramm (z.B. „4,87").</summary>
    public string GewichtText
    {
        get => _gewichtText;
        set
        {
            // Rebinding the same text triggers no recalculation.
            if (_gewichtText == value) return;
            _gewichtText = value;
            Melden(nameof(GewichtText));
            // Lets the owner recalculate, for example the totals of all rows.
            _geaendert();
        }
    }

    private string _beschreibung;
    public string Beschreibung
    {
        get => _beschreibung;
        set
        {
            if (_beschreibung == value) return;
            _beschreibung = value;
            Melden(nameof(Beschreibung));
            _geaendert();
        }
    }

    /// <summary>Das eingetragene Gramm als Zahl — 0, wenn nichts Gültiges eingetragen ist.</summary>
    public decimal Gewicht
    {
        // Strips "g" so that "4,87 g" parses. Unparseable, zero or negative input counts as 0.
        get => Dialoge.Zahl(_gewichtText.Replace("g", "")) is { } z && z > 0 ? z : 0;
    }

    /// <summary>Der Posten für den Beleg.</summary>
    public AnkaufPosten Posten() => new()
    {
        Metall = Sorte.Metall, Promille = Sorte.Promille, Gewicht = Gewicht, Beschreibung = _beschreibung
    };

    /// <summary>Feingewicht und Betrag mit dem Stand des gerade offenen Ankaufs rechnen.</summary>
    public void Rechnen(Ankauf stand)
    {
        var p = Posten();
        // Without a weight the services are not called and 0,00 is shown. Example: 1234.5 formats
        // as "1.234,50 g".
        FeinText = p.Gewicht > 0 ? AnkaufDienst.Fein(p).ToString("N2", De) + " g" : "0,00 g";
        BetragText = p.Gewicht > 0 ? AnkaufDienst.Betrag(stand, p).ToString("N2", De) + " €" : "0,00 €";
        Melden(nameof(FeinText));
        Melden(nameof(BetragText));
    }

    public string FeinText { get; private set; }
    public string BetragText { get; private set; }

    internal void Setzen(AnkaufPosten? p)
    {
        // Writes the fields directly instead of using the setters, so loading does not fire
        // _geaendert. "0.##" turns 4.870 into "4,87" and 5 into "5". No weight leaves the field
        // empty.
        _gewichtText = p is not null && p.Gewicht > 0 ? p.Gewicht.ToString("0.##", De) : "";
        _beschreibung = p?.Beschreibung ?? "";
        Melden(nameof(GewichtText));
        Melden(nameof(Beschreibung));
    }

    private void Melden(string name) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    public event PropertyChangedEventHandler? PropertyChanged;
}
