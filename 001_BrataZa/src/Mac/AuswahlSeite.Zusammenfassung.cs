using Avalonia.Controls;

namespace BrataZa.Mac
{
    /// <summary>
    /// Auswahlsendungen: Artikel zur Ansicht mitgeben. Man sucht den Kunden,
    /// sucht die Artikel, setzt Haken, und druckt oder schickt einen
    /// Auswahllieferschein mit Unterschriftsfeld.
    /// </summary>
    public partial class AuswahlSeite : UserControl
    {
    }
}
