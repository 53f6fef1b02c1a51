/*
 * Wraps a KalkVorlagePosten as an editable row, exposing its fields as strings for data binding.
 * Each setter writes straight through to the wrapped item and then raises a change notification.
 * Numbers are shown in German format and parsed back with PositionZeile.Zahl, and input that is
 * negative or unparseable leaves the stored value as it was.
 */
using System.Globalization;
using BrataZa.Core.Modelle;

namespace BrataZa.Mac;

/// <summary>Eine Posten-Zeile in der Vorlagen-Verwaltung.</summary>
public class KalkVorlagenZeile : System.ComponentModel.INotifyPropertyChanged
{
    /// <summary>
    /// The German culture gives comma decimals, so an Einzelpreis of 1234.5 shows as "1.234,50"
    /// with N2.
    /// </summary>
    private static readonly CultureInfo De = new CultureInfo("de-DE");

    public KalkVorlagenZeile(KalkVorlagePosten p) => Posten = p;
    public KalkVorlagePosten Posten { get; }

    public string Gruppe
    {
        get => Posten.Gruppe;
        set { Posten.Gruppe = value ?? ""; Melden(); }
    }

    public string Artikelnummer => Posten.Artikelnummer;

    public string Bezeichnung
    {
        get => Posten.Bezeichnung;
        set { Posten.Bezeichnung = value ?? ""; Melden(); }
    }

    public string Menge
    {
        get => Posten.Menge.ToString("0.###", De);
        // Melden fires even when the input is rejected, so a bound view reads the old value back
        // in place of the bad text.
        set { var v = PositionZeile.Zahl(value); if (v is >= 0) Posten.Menge = v.Value; Melden(); }
    }

    public string Einheit
    {
        get => Posten.Einheit;
        set { Posten.Einheit = value ?? ""; Melden(); }
    }

    public string Einzelpreis
    {
        get => Posten.Einzelpreis.ToString("N2", De);
        set { var v = PositionZeile.Zahl(value); if (v is >= 0) Posten.Einzelpreis = v.Value; Melden(); }
    }

    public string Hinweis
    {
        get => Posten.Hinweis;
        set { Posten.Hinweis = value ?? ""; Melden(); }
    }

    public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;
    /// <summary>
    /// A null property name tells listeners that every property may have changed.
    /// </summary>
    private void Melden() => PropertyChanged?.Invoke(this, new(null));
}
