/*
 * Row types for a price-adjustment list. PreisAnpassungGruppe is a selectable entry with Id and
 * Text. PreisAnpassungListenZeile wraps a PreisAnpassungZeile and exposes its article data and old
 * and new prices as de-DE strings for binding.
 */
using System.ComponentModel;
using System.Globalization;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using BrataZa.Core.Daten;
using BrataZa.Core.Dienste;
using BrataZa.Core.Modelle;

namespace BrataZa.Mac;

public sealed class PreisAnpassungGruppe
{
    public int Id { get; init; }
    public string Text { get; init; } = "";
    /// <summary>
    /// Plain property: changing it raises no change notification.
    /// </summary>
    public bool Gewaehlt { get; set; }
}

public sealed class PreisAnpassungListenZeile : INotifyPropertyChanged
{
    public PreisAnpassungListenZeile(PreisAnpassungZeile z) { Z = z; }

    public PreisAnpassungZeile Z { get; }

    public bool Uebernehmen
    {
        get => Z.Uebernehmen;
        set
        {
            // A row that is not Moeglich stores false even when true is set, and still notifies,
            // so a bound checkbox snaps back.
            Z.Uebernehmen = value && Z.Moeglich;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Uebernehmen)));
        }
    }

    public bool Moeglich => Z.Moeglich;
    public string Nummer => Z.Artikel.Artikelnummer;
    public string Bezeichnung => Z.Artikel.Bezeichnung;
    public string Warengruppe => Z.Artikel.Warengruppe?.Name ?? "";
    /// <summary>
    /// N2 in de-DE gives two decimals and a dot as thousands separator, e.g. 1234.5 is shown as
    /// "1.234,50".
    /// </summary>
    public string GkAlt => Z.GkAlt.ToString("N2", De);
    public string GkNeu => Z.GkNeu.ToString("N2", De);
    public string EndkundeAlt => Z.EndkundeAlt.ToString("N2", De);
    public string EndkundeNeu => Z.EndkundeNeu.ToString("N2", De);
    public string Hinweis => Z.Hinweis;

    public event PropertyChangedEventHandler? PropertyChanged;

    private static readonly CultureInfo De = new("de-DE");
}
