namespace BrataZa.Core.Dienste;

public record Rate(int Nr, DateOnly Faellig, decimal Betrag, decimal Zinsen);
