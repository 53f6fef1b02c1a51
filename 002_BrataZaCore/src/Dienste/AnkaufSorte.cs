namespace BrataZa.Core.Dienste;

/// <summary>
/// Sorte eines Ankaufs: Gattung, Feingehalt, Material, Zusatz.
/// </summary>
public record AnkaufSorte(string Metall, int Promille, string Material, string Zusatz);
