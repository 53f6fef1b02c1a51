namespace BrataZa.Core.Dienste;

/// <summary>Netto, Steuer und Brutto eines Steuersatzes.</summary>
public record SteuerZeile(decimal Satz, decimal Netto, decimal Steuer, decimal Brutto);

/// <summary>Die Summen eines Belegs, aufgeteilt nach Steuersätzen.</summary>
public record Belegsummen(decimal Netto, decimal MwSt, decimal Brutto, decimal RabattBetrag, List<SteuerZeile> Steuer);
