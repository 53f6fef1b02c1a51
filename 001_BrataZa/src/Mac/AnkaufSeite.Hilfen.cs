/*
 * Helpers for the purchase page: new rows are wired to a change callback, text boxes are read as
 * non-negative decimals through PositionZeile.Zahl, and focus is moved to the name field.
 */
using System;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using Avalonia.Interactivity;
using BrataZa.Core.Daten;
using BrataZa.Core.Modelle;
using BrataZa.Core.Dienste;

namespace BrataZa.Mac;

public partial class AnkaufSeite : UserControl
{
    private static readonly System.Globalization.CultureInfo De =
        System.Globalization.CultureInfo.GetCultureInfo("de-DE");

    /// <summary>
    /// Passes ZeileGeaendert as the row's callback.
    /// </summary>
    private AnkaufZeile NeueZeile(BrataZa.Core.Dienste.AnkaufSorte sorte)
        => new AnkaufZeile(sorte, new Action(ZeileGeaendert));

    internal static decimal Wert(TextBox t)
    {
        var w = PositionZeile.Zahl(t.Text);
        // Unparseable or negative input counts as zero, so "-3" gives 0.
        return w is null || w < 0 ? 0 : w.Value;
    }

    internal static decimal? Gramm(TextBox t)
    {
        // Blank or whitespace-only text means no weight, so the result is null rather than zero.
        if ((t.Text ?? "").Trim() == "") return null;
        // Removing every "g" lets input such as "12g" parse as 12.
        var w = PositionZeile.Zahl((t.Text ?? "").Replace("g", ""));
        // A null parse result or a negative value gives null here, whereas Wert returns zero.
        return w is null || w < 0 ? (decimal?)null : w;
    }

    private void EingabeOeffnen()
    {
        NameFeld.Focus();
    }
}
