/*
 * Adds to the partial EinstellungenSeite class one static array of four fixed strings, shared by
 * every instance.
 */
using System.Collections.Generic;
using System.Globalization;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using BrataZa.Core;

namespace BrataZa.Mac
{
    public partial class EinstellungenSeite : UserControl
    {
        /// <summary>
        /// Entries come in pairs, each base name directly followed by the same name with Folgeseite
        /// appended.
        /// </summary>
        private static readonly string[] BriefkopfArten =
            { "Endkunde", "EndkundeFolgeseite", "Geschaeftskunde", "GeschaeftskundeFolgeseite" };
    }
}
