using BrataZa.Core.Modelle;
using Microsoft.EntityFrameworkCore;

namespace BrataZa.Mac;

/// <summary>Ein Eintrag der Auswahlliste am Mac.</summary>
/// <param name="Auswahl">Der Auswahlschein.</param>
/// <param name="Text">Der sichtbare Text.</param>
public sealed record AuswahlListenEintragMac(Auswahlschein Auswahl, string Text)
{
    /// <summary>
    /// Controls that show the item as text display Text.
    /// </summary>
    public override string ToString() => Text;
}
