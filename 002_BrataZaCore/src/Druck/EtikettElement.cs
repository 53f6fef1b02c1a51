namespace BrataZa.Core.Druck;

/// <summary>
/// Ein Element auf der Zeichnung eines Etiketten-Layouts, mit Position von der linken oberen Ecke.
/// </summary>
public abstract record EtikettElement(int X, int Y);
