namespace BrataZa.Core.Import;

/// <summary>Ein Programm, dessen Adressdaten-Export eingelesen werden kann:
/// der Name, die Anleitung zum Export im Programm und die Zuordnung der Spalten.</summary>
public record Quellprogramm(string Name, string Anleitung, IReadOnlyDictionary<string, string> Spalten)
{
    /// <summary>
    /// The display in selection lists shows only the name.
    /// </summary>
    public override string ToString() => Name;
}
