/*
 * Pairs one file column and a sample value with the selectable fields, and raises PropertyChanged
 * whenever the chosen field is set so bound views can refresh.
 */
using System.ComponentModel;
using Microsoft.Win32;
using System.Windows;
using System.Windows.Controls;
using BrataZa.App;
using BrataZa.Core.Daten;
using BrataZa.Core.Import;
using BrataZa.Core.Modelle;

namespace BrataZa.App.Seiten;

/// <summary>Eine Spalte der Datei und das Feld, dem sie (mutmaßlich) entspricht.</summary>
public class SpaltenZuordnung : INotifyPropertyChanged
{
    public required string Spalte { get; init; }
    public required string Beispiel { get; init; }
    public required IReadOnlyList<Auswahl> Felder { get; init; }

    public string Feld
    {
        get => _feld;
        // A null value is stored as an empty string, so Feld never returns null; the event is
        // raised on every set, even when the value is unchanged.
        set { _feld = value ?? ""; PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Feld))); }
    }
    private string _feld = "";

    public event PropertyChangedEventHandler? PropertyChanged;
}
