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
        private static readonly CultureInfo De = new CultureInfo("de-DE");
        /// <summary>
        /// Static, so every page instance shares one set of expanded sections, which survives the
        /// page being recreated.
        /// </summary>
        private static readonly HashSet<string> Offen = new HashSet<string>();

        private static readonly decimal[] MwStSaetze = { 19m, 7m, 0m };
        /// <summary>
        /// Each customer type is paired with its follow-up page variant.
        /// </summary>
        private static readonly string[] BriefkopfArten =
            { "Endkunde", "EndkundeFolgeseite", "Geschaeftskunde", "GeschaeftskundeFolgeseite" };
    }
}
