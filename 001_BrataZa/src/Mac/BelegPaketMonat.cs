/*
 * Holds a month as a record value and renders it as its German month name and four-digit year.
 */
using System;
using System.Globalization;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data.Converters;
using Avalonia.Interactivity;
using Avalonia.Media;

namespace BrataZa.Mac;

public sealed record BelegPaketMonat(DateOnly Monat)
{
    /// <summary>
    /// The culture is fixed to German, so the text ignores the user's locale.
    /// </summary>
    public override string ToString() =>
        Monat.ToString("MMMM yyyy", new CultureInfo("de-DE"));
}
