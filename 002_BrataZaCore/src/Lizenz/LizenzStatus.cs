/*
 * Bundles an installation's license situation and derives the banner text and flags from it. Paid
 * state and blocks come only from the attached license, while test period and revenue limit come
 * from the constructor.
 */
namespace BrataZa.Core.Lizenz;

public record LizenzStatus(
    Edition Edition,
    LizenzDaten? Lizenz,
    decimal Umsatzschnitt,
    bool UeberGrenze,
    bool ImTest,
    DateOnly? TestBis,
    DateOnly? SperreAb = null,
    bool Gesperrt = false)
{
    public bool Bezahlt => Lizenz?.Bezahlt == true;
    public bool Zahlungssperre => Lizenz?.Edition == Edition.Gesperrt;
    public bool Komplettsperre => Lizenz?.Komplettsperre == true;
    /// <summary>
    /// A subscription is required only when over the limit and no payment, test period or payment
    /// block applies.
    /// </summary>
    public bool AboNoetig => UeberGrenze && !Bezahlt && !ImTest && !Zahlungssperre;

    /// <summary>Bannerzeile unter dem Menüband.</summary>
    public string Text => Komplettsperre ? "Diese Installation ist gesperrt"
        : Zahlungssperre ? "Gesperrt, weil eine Zahlung offen ist"
        : Lizenz is not null && Bezahlt
            ? $"{Lizenz.EditionText}, freigeschaltet bis {Lizenz.GueltigBis:dd.MM.yyyy}"
        : ImTest ? $"Test bis {TestBis:dd.MM.yyyy}"
        : "Kostenlose Nutzung";
}
