namespace BrataZa.Core.Modelle;

/// <summary>Wie weit ein Kontoumsatz mit einem Beleg abgeglichen ist.</summary>
public enum Umsatzstatus
{
    /// <summary>
    /// Offen is the zero value, so a new bank entry starts unmatched.
    /// </summary>
    Offen,
    Beleg,
    KeinBelegNoetig,
    Besorgen,
    Bankgebuehr,
}
