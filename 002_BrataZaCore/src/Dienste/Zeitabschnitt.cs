namespace BrataZa.Core.Dienste;

/// <summary>
/// Eine Zeile einer Umsatzauswertung über die Rechnungen eines Abschnitts.
/// </summary>
/// <param name="Bezeichnung">Die Zeile: die Warengruppe, der Kunde, ein Abschnitt.</param>
/// <param name="Von">Der erste Tag des Abschnitts.</param>
/// <param name="Bis">Der letzte Tag des Abschnitts.</param>
/// <param name="Netto">Der Umsatz ohne USt.</param>
/// <param name="Rechnungen">Die Anzahl der Rechnungen.</param>
public sealed record Zeitabschnitt(string Bezeichnung, DateOnly Von, DateOnly Bis, decimal Netto, int Rechnungen);
