/*
 * Bundles one calculation's outcome as decimal amounts, plus a list of still-open KalkPosten
 * items.
 */
using BrataZa.Core.Modelle;
using System.Collections.Generic;

namespace BrataZa.Core.Dienste;

public record KalkErgebnis(decimal Selbstkosten, decimal Geschaeftskundenpreis, decimal EndkundeNetto, decimal EndkundeBrutto, decimal Marge, decimal MargeProzent, List<KalkPosten> Offen);
