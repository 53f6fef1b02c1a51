using System;

namespace BrataZa.Core.Dienste;

/// <summary>Ergebnis eines Einlesens.</summary>
public sealed record EinleseErgebnis(int Neu, int Doppelt, int Gutschriften, DateOnly? Von, DateOnly? Bis);
