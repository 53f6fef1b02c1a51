/*
 * Editable row for a ZertifikatMetall: metal, purity and weight setters write straight into the
 * model and report through Geaendert. A metal change resets Promille to that metal's standard and
 * also reports Legierungen and Legierung, so the alloy list and the selection refresh. Weight is
 * edited as text and kept separately from the parsed model value.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using BrataZa.Core.Dienste;
using BrataZa.Core.Modelle;

namespace BrataZa.Mac;

/// <summary>Metallart, Reinheit und Gewicht einer Position.</summary>
public sealed class ZertifikatMetallZeile : GutachtenZeile
{
    string _gewichtText;

    /// <param name="m">zu bearbeitendes Angabenblatt</param>
    /// <param name="geaendert">meldet Änderungen</param>
    public ZertifikatMetallZeile(ZertifikatMetall m, Action geaendert) : base(geaendert)
    {
        Modell = m;
        // German formatting, for example 12.5 shows as "12,5"; a weight of zero or less starts as
        // an empty field.
        _gewichtText = m.Gewicht > 0 ? m.Gewicht.ToString("0.###", CultureInfo.GetCultureInfo("de-DE")) : "";
    }

    public ZertifikatMetall Modell { get; }
    public IReadOnlyList<string> Metalle => GutachtenDienst.Metalle;

    public string Metall
    {
        get => Modell.Metall;
        set
        {
            if (value == null || value == Modell.Metall) return;
            Modell.Metall = value;
            // Beim Metallwechsel gilt dessen Standardreinheit.
            Modell.Promille = GutachtenDienst.StandardPromille(value);
            Geaendert("Metall", "Legierungen", "Legierung");
        }
    }

    public IReadOnlyList<Legierung> Legierungen => GutachtenDienst.Legierungen(Modell.Metall);
    public Legierung? Legierung
    {
        // Derived by matching Promille against the current metal's alloys, and null when none
        // matches.
        get => Legierungen.FirstOrDefault(l => l.Promille == Modell.Promille);
        set
        {
            if (value == null || value.Promille == Modell.Promille) return;
            Modell.Promille = value.Promille;
            Geaendert(nameof(Legierung));
        }
    }

    /// <summary>
    /// The typed text is kept even if it does not parse, for example "abc", while the model weight
    /// becomes 0 unless Zahl yields a value above zero.
    /// </summary>
    public string GewichtText { get => _gewichtText; set { _gewichtText = value ?? ""; Modell.Gewicht = Zahl(value) is decimal g && g > 0 ? g : 0; Geaendert(nameof(GewichtText)); } }
}
