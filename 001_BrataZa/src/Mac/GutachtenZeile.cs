/*
 * Base class for view-model rows whose edits raise PropertyChanged and then call one shared
 * callback supplied by the owner.
 */
using System;
using System.ComponentModel;
using System.Globalization;

namespace BrataZa.Mac;

/// Gemeinsamer Rahmen für die Zeilen im Gutachten: Änderungsmeldungen und die
/// normalisierenden Hilfen.
public abstract class GutachtenZeile : INotifyPropertyChanged
{
    private Action geaendert;

    protected GutachtenZeile(Action geaendert)
    {
        this.geaendert = geaendert;
    }

    /// <summary>
    /// Raises PropertyChanged for each name, then calls the owner's callback exactly once.
    /// </summary>
    protected void Geaendert(params string[] namen)
    {
        foreach (var name in namen) PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        geaendert();
    }

    /// <summary>
    /// Only notifies; it does not call the owner's callback.
    /// </summary>
    protected void Melden(string name) =>
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));

    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>
    /// Removes "€", "ct" and every "g" before parsing, so "12,50 €" becomes "12,50".
    /// </summary>
    protected static decimal? Zahl(string? text) =>
        PositionZeile.Zahl((text ?? "").Replace("€", "").Replace("ct", "").Replace("g", "").Trim());

    protected static readonly CultureInfo De = CultureInfo.GetCultureInfo("de-DE");
}
