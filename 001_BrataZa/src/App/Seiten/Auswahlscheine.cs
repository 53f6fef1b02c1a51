/*
 * Row model for a selection list: each row carries fixed article data plus an editable price, a
 * selected flag, a sold flag and a quantity, and raises PropertyChanged so bound controls refresh.
 * User edits of the selected flag, the sold flag or, on selected rows, the quantity also invoke a
 * callback shared through the constructor; Setzen loads state without it. A row can only be marked
 * sold while it is selected. The record pairs a selection slip with its display text.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using Microsoft.EntityFrameworkCore;
using BrataZa.Core.Dienste;
using BrataZa.App;
using BrataZa.Core.Daten;
using BrataZa.Core.Modelle;

namespace BrataZa.App.Seiten;

public sealed class AuswahlZeile : INotifyPropertyChanged
{
    /// <summary>
    /// Callback for the owner; price changes and Setzen never call it.
    /// </summary>
    private readonly Action _geaendert;
    private decimal _preis;
    private bool _gewaehlt;
    private bool _verkauft;
    private decimal _menge = 1m;

    public AuswahlZeile(int artikelId, string nummer, string bezeichnung, string warengruppe, bool foto,
        decimal preis, Action geaendert)
    {
        ArtikelId = artikelId; Artikelnummer = nummer; Bezeichnung = bezeichnung;
        Warengruppe = warengruppe; Foto = foto ? "✓" : ""; _preis = preis; _geaendert = geaendert;
    }

    public int ArtikelId { get; }
    public string Artikelnummer { get; }
    public string Bezeichnung { get; }
    public string Warengruppe { get; }
    public string Foto { get; }

    public decimal Preis
    {
        get => _preis;
        set { _preis = value; Melden(nameof(Preis)); }
    }

    public bool Gewaehlt
    {
        get => _gewaehlt;
        set
        {
            if (_gewaehlt == value)
                return;
            _gewaehlt = value;
            // Unselecting also clears the sold mark, keeping the rule that only selected rows can
            // be sold.
            if (!value)
                _verkauft = false;
            if (!value)
                Melden(nameof(Verkauft));
            Melden(nameof(Gewaehlt)); _geaendert();
        }
    }

    public bool Verkauft
    {
        get => _verkauft;
        set
        {
            if (_verkauft == value)
                return;
            // A sold mark on an unselected row is refused, but the notification is still raised so
            // a bound checkbox that already toggled shows false again.
            if (value && !_gewaehlt)
            {
                Melden(nameof(Verkauft));
                return;
            }

            _verkauft = value;
            Melden(nameof(Verkauft)); _geaendert();
        }
    }

    public decimal Menge
    {
        get => _menge;
        set
        {
            // Zero or negative input becomes 1, e.g. -2 stores 1.
            var menge = value > 0 ? value : 1m;
            if (_menge == menge)
                return;
            _menge = menge;
            Melden(nameof(Menge));
            // Quantity changes on unselected rows only notify bindings.
            if (_gewaehlt)
                _geaendert();
        }
    }

    internal void Setzen(bool gewaehlt, bool verkauft, decimal menge)
    {
        // The sold mark survives only on a selected row, e.g. (false, true, 0) gives unselected,
        // unsold, quantity 1.
        _gewaehlt = gewaehlt; _verkauft = gewaehlt && verkauft; _menge = menge > 0 ? menge : 1m;
        Melden(nameof(Gewaehlt)); Melden(nameof(Verkauft)); Melden(nameof(Menge));
    }

    private void Melden(string name) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    public event PropertyChangedEventHandler? PropertyChanged;
}

/// <summary>Eine Zeile der Auswahlschein-Liste, inkl. berechneter Anzeigezeile.</summary>
public sealed record AuswahlListenEintrag(Auswahlschein Auswahl, string Text);
