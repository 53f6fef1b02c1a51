/*
 * Wraps one catalog article as a bindable row with German-formatted prices and a selection flag.
 * Setting Gewaehlt notifies bindings and then runs the callback passed to the constructor, while
 * Setzen only notifies, so after a bulk change the caller must trigger the recalculation once
 * itself.
 */
using System.ComponentModel;
using Avalonia.Controls;
using BrataZa.Core.Modelle;
using BrataZa.Core.Dienste;

namespace BrataZa.Mac;

// Zeile für den Artikel-Katalog; gewählte Zeilen melden sich für die Summenzeile.
public sealed class KatalogArtikelZeile : INotifyPropertyChanged
{
    public KatalogArtikelZeile(Artikel artikel, decimal endkunde, bool foto, Action geaendert)
    {
        _geaendert = geaendert;
        Artikel = artikel;
        Endkunde = endkunde;
        // The photo column shows a check mark or an empty string instead of a bool.
        Foto = foto ? "✓" : "";
    }
    private Action _geaendert;

    public Artikel Artikel { get; }
    public int ArtikelId => Artikel.Id;
    public string Artikelnummer => Artikel.Artikelnummer;
    public string Bezeichnung => Artikel.Bezeichnung;
    /// <summary>
    /// Empty text when the article has no Warengruppe.
    /// </summary>
    public string Warengruppe => Artikel.Warengruppe?.Name ?? "";
    public decimal Endkunde { get; }
    public decimal Haendler => Artikel.PreisGeschaeftskunde;
    /// <summary>
    /// N2 with de-DE turns 1234.5 into "1.234,50 €".
    /// </summary>
    public string EndkundeText => Endkunde.ToString("N2", De) + " €";
    public string HaendlerText => Haendler.ToString("N2", De) + " €";
    public string Foto { get; }

    private bool _gewaehlt;
    // Checkbox in der Zeile – meldet die Änderung für die Summenzeile.
    public bool Gewaehlt
    {
        get => _gewaehlt;
        set
        {
            // When the value is unchanged, both the notification and the callback are skipped.
            if (_gewaehlt == value) return;
            _gewaehlt = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Gewaehlt)));
            _geaendert();
        }
    }

    // Setzt die Auswahl, ohne die Summenzeile neu zu berechnen (für Massenaktionen).
    internal void Setzen(bool wert)
    {
        if (_gewaehlt == wert) return;
        _gewaehlt = wert;
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Gewaehlt)));
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    private static readonly System.Globalization.CultureInfo De =
        new("de-DE");
}
