/*
 * Positional record bundling a GeleseneRechnung with two nullable Eingangsbeleg values, Beleg and
 * Doppelt, either of which may be null.
 */
using BrataZa.Core.Druck;
using BrataZa.Core.Modelle;

namespace BrataZa.Core.Dienste;

public sealed record ERechnungEingelesen(Eingangsbeleg? Beleg, GeleseneRechnung Rechnung, Eingangsbeleg? Doppelt);
