/*
 * Wraps a Belegposition as a bindable table row: string properties format the model's numbers with
 * German culture, parse typed input back into the model, and show blank numeric cells for text
 * positions. Each committed setter writes to the model and then calls Fertig, which reports the
 * column, then Gesamt, then raises Geaendert. Vorschau writes values while the user types and
 * reports only Gesamt. Stand snapshots the three preview values so Zuruecksetzen can restore them
 * later. Nr lives only in the row, not in the model.
 */
using System;
using System.ComponentModel;
using System.Globalization;
using BrataZa.Core.Modelle;

namespace BrataZa.Mac;

// Eine Belegposition als Tabellenzeile — mit Nr‑Spalte.
public class PositionZeile : INotifyPropertyChanged
{
    /// <summary>
    /// Row number, stored only in the wrapper; setting it reports Nr alone, without Gesamt or
    /// Geaendert.
    /// </summary>
    private int _nr;

    public PositionZeile(Belegposition p)
    {
        Position = p;
    }

    public Belegposition Position { get; }

    public event PropertyChangedEventHandler? PropertyChanged;
    public event Action? Geaendert;

    public int Nr
    {
        get => _nr;
        set
        {
            _nr = value;
            Melden(nameof(Nr));
        }
    }

    public bool IstText => Position.Typ == Positionstyp.Text;

    public string Artikelnummer
    {
        get => Position.Artikelnummer;
        set
        {
            Position.Artikelnummer = value ?? "";
            Fertig(nameof(Artikelnummer));
        }
    }

    public string Bezeichnung
    {
        get => Position.Bezeichnung;
        set
        {
            Position.Bezeichnung = value ?? "";
            Fertig(nameof(Bezeichnung));
        }
    }

    public string Beschreibung
    {
        get => Position.Beschreibung;
        set
        {
            Position.Beschreibung = value ?? "";
            Fertig(nameof(Beschreibung));
        }
    }

    public string Einheit
    {
        get => IstText ? "" : Position.Einheit;
        set
        {
            // For text positions the model keeps its unit, but Fertig still runs so the cell
            // re-reads the blank value.
            if (!IstText)
                Position.Einheit = value ?? "";
            Fertig(nameof(Einheit));
        }
    }

    public string Menge
    {
        get => IstText ? "" : Position.Menge.ToString("0.###", De);
        set
        {
            // Empty or unparseable input leaves Menge unchanged, and Fertig still makes the cell
            // show the model value again.
            if (Zahl(value) is { } n)
                Position.Menge = n;
            Fertig(nameof(Menge));
        }
    }

    public string Einzelpreis
    {
        // Shows two decimals although the setter keeps four, e.g. input "1,23456" is stored as
        // 1.2346 and displayed as "1,23".
        get => IstText ? "" : Position.Einzelpreis.ToString("N2", De);
        set
        {
            // bis 4 Nachkommastellen
            if (Zahl(value) is { } n)
                Position.Einzelpreis = Math.Round(n, 4);
            Fertig(nameof(Einzelpreis));
        }
    }

    public string Rabatt
    {
        get => IstText || Position.Rabatt == 0 ? "" : Position.Rabatt.ToString("0.##", De);
        set
        {
            // Unlike the other setters, invalid, empty or out-of-range input resets the discount
            // to 0 rather than keeping the old value, e.g. "150" gives 0, which the getter then
            // shows as blank.
            Position.Rabatt = Zahl(value) is { } n && n is >= 0 and <= 100 ? n : 0;
            Fertig(nameof(Rabatt));
        }
    }

    public string MwSt
    {
        get => IstText ? "" : Position.MwStSatz.ToString("0.#", De);
        set
        {
            // A negative or unparseable rate keeps the previous rate.
            if (Zahl(value) is { } n && n >= 0)
                Position.MwStSatz = n;
            Fertig(nameof(MwSt));
        }
    }

    /// <summary>
    /// The appended euro sign is stripped again by Zahl if this text is fed back as input.
    /// </summary>
    public string Gesamt => IstText ? "" : Position.Gesamt.ToString("N2", De) + " €";

    // --- Änderungsmeldungen ------------------------------------------------

    // Meldet die geänderte Spalte und die Gesamtsumme, danach Geaendert.
    private void Fertig([System.Runtime.CompilerServices.CallerMemberName] string? name = null)
    {
        // The order is column, then Gesamt, then Geaendert, so Geaendert handlers see the model
        // already updated.
        Melden(name);
        Melden(nameof(Gesamt));
        Geaendert?.Invoke();
    }

    private static readonly CultureInfo De = new("de-DE");

    // --- Eingabe-Helfer -----------------------------------------------------

    // Zahl aus der Eingabe: € und % weg, Leer = null.
    public static decimal? Zahl(string? text)
    {
        string s = (text ?? "").Replace("€", "").Replace("%", "").Trim();
        // With de-DE and NumberStyles.Number, "1.234,50 €" becomes "1.234,50" and parses to
        // 1234.50; whitespace-only input gives null.
        return s == "" ? null : decimal.TryParse(s, NumberStyles.Number, De, out decimal n) ? n : null;
    }

    // Live-Vorschau beim Tippen: übernimmt den Wert ins Modell und meldet die
    // Gesamtsumme. Ungültige Eingaben werden ignoriert.
    public void Vorschau(string spalte, string? text)
    {
        if (IstText) return;
        string s = (text ?? "").Replace("€", "").Replace("%", "").Trim();
        decimal? n = null;
        if (s != "")
        {
            // Half-typed input that does not parse returns without touching the model, so the last
            // valid preview stays.
            if (!decimal.TryParse(s, NumberStyles.Number, De, out decimal wert))
                return;
            n = wert;
        }
        // Empty Menge counts as no change, but empty Einzelpreis or Rabatt means 0; a Rabatt
        // outside 0–100 and any other column, such as MwSt, are ignored.
        bool geaendert = spalte switch
        {
            nameof(Menge) => n != null && n != Position.Menge,
            nameof(Einzelpreis) => (n ?? 0) != Position.Einzelpreis,
            nameof(Rabatt) => (n ?? 0) != Position.Rabatt && (n ?? 0) is >= 0 and <= 100,
            _ => false
        };
        if (!geaendert)
            return;
        switch (spalte)
        {
            case nameof(Menge):
                // n is non-null here because the Menge case above requires it.
                Position.Menge = n!.Value;
                break;
            case nameof(Einzelpreis):
                Position.Einzelpreis = n ?? 0;
                break;
            case nameof(Rabatt):
                Position.Rabatt = n ?? 0;
                break;
        }
        // Only Gesamt is reported, so the cell being edited is not re-read while typing.
        Melden(nameof(Gesamt));
        Geaendert?.Invoke();
    }

    // Stand der drei Vorschau-Werte.
    public (decimal Menge, decimal Einzelpreis, decimal Rabatt) Stand =>
        (Position.Menge, Position.Einzelpreis, Position.Rabatt);

    public void Zuruecksetzen((decimal Menge, decimal Einzelpreis, decimal Rabatt) s)
    {
        // An unchanged snapshot raises no notifications and no Geaendert.
        if (Stand == s)
            return;
        (Position.Menge, Position.Einzelpreis, Position.Rabatt) = s;
        Melden(nameof(Menge));
        Melden(nameof(Einzelpreis));
        Melden(nameof(Rabatt));
        // Fertig here reports Gesamt twice and raises Geaendert once.
        Fertig(nameof(Gesamt));
    }

    public void Aktualisieren()
    {
        // A null property name tells bindings that every property may have changed.
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(null));
    }

    private void Melden([System.Runtime.CompilerServices.CallerMemberName] string? name = null)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }
}
