/*
 * Wraps a Nummernkreis model so it can be edited as a bound row. Each setter normalizes its input,
 * writes it straight into the wrapped Kreis, and raises change events for itself and for the
 * Beispiel preview. BelegDienst rebuilds that preview from the current settings and today's date.
 * ImportLaufZeile turns an ImportLauf into display columns.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using Avalonia.Controls;
using Avalonia.Interactivity;
using BrataZa.Core.Dienste;
using BrataZa.Core.Modelle;

namespace BrataZa.Mac;

/// <summary>
/// Eine bearbeitbare Zeile der Nummernkreise mit Vorschau der nächsten Nummer.
/// </summary>
public class NummernkreisMacZeile : INotifyPropertyChanged
{
    public NummernkreisMacZeile(Nummernkreis n)
    {
        Kreis = n;
    }

    public Nummernkreis Kreis { get; }

    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>
    /// For Rechnung the label gets " und Storno" appended, so that one row names both kinds.
    /// </summary>
    public string Belegart => BelegDienst.Bezeichnung(Kreis.Art)
        + (Kreis.Art == BrataZa.Core.Modelle.Belegart.Rechnung ? " und Storno" : "");

    public string Praefix
    {
        get => Kreis.Praefix;
        set
        {
            // A null from the bound control is stored as an empty string.
            Kreis.Praefix = value ?? "";
            Melden();
        }
    }

    public string Nachsilbe
    {
        get => Kreis.Nachsilbe;
        set
        {
            Kreis.Nachsilbe = value ?? "";
            Melden();
        }
    }

    public bool MitJahr
    {
        get => Kreis.MitJahr;
        set
        {
            Kreis.MitJahr = value;
            Melden();
        }
    }

    public int Stellen
    {
        get => Kreis.Stellen;
        set
        {
            // Keeps the digit count between 1 and 12, so 0 becomes 1 and 20 becomes 12.
            Kreis.Stellen = System.Math.Clamp(value, 1, 12);
            Melden();
        }
    }

    public long NaechsteNummer
    {
        get => Kreis.NaechsteNummer;
        set
        {
            // Values below 1 become 1, so 0 or -5 stores 1.
            Kreis.NaechsteNummer = System.Math.Max(1L, value);
            Melden();
        }
    }

    /// <summary>Was die nächste Nummer mit heutigem Datum ergäbe.</summary>
    public string Beispiel => BelegDienst.Vorschau(Kreis, DateOnly.FromDateTime(DateTime.Today));

    /// <summary>
    /// CallerMemberName supplies the calling property's name. The second event is needed because
    /// Beispiel has no setter and bound views would otherwise keep showing a stale preview.
    /// </summary>
    private void Melden([CallerMemberName] string? name = null)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Beispiel)));
    }
}

/// <summary>
/// Eine Zeile der Importliste.
/// </summary>
public sealed record ImportLaufZeile(ImportLauf Lauf)
{
    public string Datum => Lauf.Zeitpunkt.ToString("dd.MM.yyyy HH:mm");
    public string Was => Lauf.Ziel.ToString();
    public string Datei => Lauf.Dateiname;
    public int Neu => Lauf.Neu;
    /// <summary>
    /// Shows the model's Aktualisiert count under the name Ergaenzt.
    /// </summary>
    public int Ergaenzt => Lauf.Aktualisiert;
    public bool Rueckgaengig => Lauf.RueckgaengigGemacht;
}
