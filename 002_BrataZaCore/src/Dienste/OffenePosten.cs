using BrataZa.Core.Modelle;

namespace BrataZa.Core.Dienste;

/// <summary>Eine offene Rechnung mit ihrem Mahnstand: wie lange überfällig und ab wann die nächste Stufe geht.</summary>
public record OffenePosten(Beleg Beleg, int TageUeberfaellig, bool NaechsteStufeMoeglich, DateOnly? NaechsteAb)
{
    /// <summary>
    /// On the due date itself TageUeberfaellig is 0, so an invoice counts as overdue from the next
    /// day.
    /// </summary>
    public bool Ueberfaellig => TageUeberfaellig > 0;
}
