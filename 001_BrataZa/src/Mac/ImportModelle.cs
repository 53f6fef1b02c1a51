/*
 * Models how one import column, with a sample value, maps to one of several field choices. Setting
 * Wahl stores the choice's Wert through Feld, which notifies both properties, then raises
 * Geaendert; setting Feld directly raises no Geaendert.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;

namespace BrataZa.Mac;

public sealed record ImportFeldWahl(string Wert, string Text)
{
    public override string ToString() => Text;
}

public sealed class ImportSpaltenZuordnung : INotifyPropertyChanged
{
    private string _feld = "";

    public required string Spalte { get; init; }
    public required string Beispiel { get; init; }
    public required IReadOnlyList<ImportFeldWahl> Felder { get; init; }
    public event System.Action<ImportSpaltenZuordnung>? Geaendert;

    public string Feld
    {
        get => _feld;
        set
        {
            _feld = value ?? "";
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Feld)));
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Wahl)));
        }
    }

    public ImportFeldWahl? Wahl
    {
        // When no choice matches the stored value, the first choice is shown, but Feld itself
        // stays unchanged.
        get => Felder.FirstOrDefault(f => f.Wert == _feld) ?? Felder.FirstOrDefault();
        set
        {
            var neu = value?.Wert ?? "";
            // Null or unchanged choices return early, so Geaendert fires only on a real change.
            if (value == null || neu == _feld) return;
            Feld = neu;
            Geaendert?.Invoke(this);
        }
    }

    public event PropertyChangedEventHandler? PropertyChanged;
}
