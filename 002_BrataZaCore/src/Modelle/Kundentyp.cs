namespace BrataZa.Core.Modelle;

/// <summary>Ob ein Kunde privat oder geschäftlich kauft.</summary>
public enum Kundentyp
{
    Endkunde,
    Geschaeftskunde,

    Privat = Endkunde,
    PrivatkundeDE = Endkunde,
    Geschaeft = Geschaeftskunde,
    Gewerbe = Geschaeftskunde,
    /// <summary>
    /// Lieferant is an alias of Geschaeftskunde, so suppliers are equal to business customers.
    /// </summary>
    Lieferant = Geschaeftskunde,
}

/// <summary>Die Art des SEPA-Lastschriftmandats.</summary>
public enum Mandatsart
{
    Basis,
    Firmen,

    Basislastschrift = Basis,
    Firmenlastschrift = Firmen,
}
