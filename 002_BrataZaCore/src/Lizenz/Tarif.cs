namespace BrataZa.Core.Lizenz;

/// <summary>
/// Ein Lizenz-Tarif: Edition, jährlich oder nicht, Preis und Anzeigetext.
/// Die Textdarstellung ist der Anzeigetext.
/// </summary>
public record Tarif(
    Edition Edition,
    bool Jaehrlich,
    decimal Preis,
    string Text)
{
    /// <summary>
    /// Replaces the record's generated member listing, so lists and bindings show only Text.
    /// </summary>
    public override string ToString() => Text;
}
