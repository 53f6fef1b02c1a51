/*
 * A row model for one article in an Auswahl list, bound to a grid through INotifyPropertyChanged.
 * It holds whether the row is chosen or sold, its quantity and its price. The rule that sold
 * implies chosen is enforced by both setters and by Setzen, and a non-positive quantity always
 * becomes 1. User edits call the callback passed to the constructor. Setzen loads a whole state
 * without calling it.
 */
using System;
using System.ComponentModel;
using System.Globalization;

namespace BrataZa.Mac;

public sealed class AuswahlStueckZeile : INotifyPropertyChanged
{
    /// <summary>
    /// Called after changes to Gewaehlt or Verkauft, and after Menge changes on a chosen row.
    /// Setzen and Preis never call it.
    /// </summary>
    private readonly Action _geaendert;
    private decimal _preis;
    private bool _gewaehlt;
    private bool _verkauft;
    private decimal _menge = 1m;

    public AuswahlStueckZeile(int artikelId, string nummer, string bezeichnung, string warengruppe,
        bool foto, decimal preis, bool bearbeitbar, Action geaendert)
    {
        ArtikelId = artikelId;
        Artikelnummer = nummer;
        Bezeichnung = bezeichnung;
        Warengruppe = warengruppe;
        // The column shows a check mark for articles with a photo and stays blank otherwise.
        Foto = foto ? "✓" : "";
        _preis = preis;
        Bearbeitbar = bearbeitbar;
        _geaendert = geaendert;
    }

    public int ArtikelId { get; }
    public string Artikelnummer { get; }
    public string Bezeichnung { get; }
    public string Warengruppe { get; }
    public string Foto { get; }
    public bool Bearbeitbar { get; }

    /// <summary>
    /// True only when the row is editable and chosen. Gewaehlt and Setzen announce changes to it.
    /// </summary>
    public bool VerkauftMoeglich => Bearbeitbar && _gewaehlt;

    public decimal Preis
    {
        get => _preis;
        // There is no equality check and no callback, so setting the price only refreshes the
        // bindings for Preis and PreisText.
        set
        {
            _preis = value;
            Melden(nameof(Preis));
            Melden(nameof(PreisText));
        }
    }

    /// <summary>
    /// Formatted with the German culture, for example 1234.5 becomes "1.234,50 €".
    /// </summary>
    public string PreisText => _preis.ToString("N2", De) + " €";

    public bool Gewaehlt
    {
        get => _gewaehlt;
        set
        {
            if (_gewaehlt == value) return;
            _gewaehlt = value;
            // Wer abwählt, verkauft das Stück auch nicht.
            if (!value)
            {
                _verkauft = false;
                Melden(nameof(Verkauft));
            }
            Melden(nameof(Gewaehlt));
            Melden(nameof(VerkauftMoeglich));
            _geaendert();
        }
    }

    public bool Verkauft
    {
        get => _verkauft;
        set
        {
            if (_verkauft == value) return;
            // Verkauft geht nur bei gewählten Stücken - die Ansicht springt zurück.
            if (value && !_gewaehlt)
            {
                // Announcing the unchanged false value makes the binding read it again, and no
                // callback runs.
                Melden(nameof(Verkauft));
                return;
            }
            _verkauft = value;
            Melden(nameof(Verkauft));
            _geaendert();
        }
    }

    public decimal Menge
    {
        get => _menge;
        set
        {
            // Zero or negative input becomes 1, for example -2 becomes 1.
            var neu = value <= 0 ? 1m : value;
            if (_menge == neu) return;
            _menge = neu;
            Melden(nameof(Menge));
            Melden(nameof(MengeText));
            // The quantity of an unchosen row does not count towards the totals, so only chosen
            // rows report the change.
            if (_gewaehlt) _geaendert();
        }
    }

    public string MengeText
    {
        // Shows at most three decimals without trailing zeros: 2.5 becomes "2,5", 3 becomes "3",
        // 1.23456 becomes "1,235".
        get => _menge.ToString("0.###", De);
        set
        {
            // When parsing gives no number, Menge keeps its value. MengeText is announced either
            // way, so the cell shows the stored quantity again.
            if (PositionZeile.Zahl(value) is { } zahl)
                Menge = zahl;
            Melden(nameof(MengeText));
        }
    }

    /// <summary>
    /// Skips the equality checks and the callback, forces Verkauft to false when the row is not
    /// chosen, and announces every dependent property.
    /// </summary>
    internal void Setzen(bool gewaehlt, bool verkauft, decimal menge)
    {
        _gewaehlt = gewaehlt;
        _verkauft = gewaehlt & verkauft;
        _menge = menge <= 0 ? 1m : menge;
        Melden(nameof(Gewaehlt));
        Melden(nameof(Verkauft));
        Melden(nameof(VerkauftMoeglich));
        Melden(nameof(Menge));
        Melden(nameof(MengeText));
    }

    private void Melden(string name) =>
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));

    public event PropertyChangedEventHandler? PropertyChanged;

    private static readonly CultureInfo De = new("de-DE");
}
