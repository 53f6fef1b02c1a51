namespace BrataZa.Core.Modelle;

/// <summary>Die Arten der Ausgangsbelege; die Stornorechnung zieht ihre Nummer aus dem Rechnungskreis.</summary>
public enum Belegart
{
    Angebot,
    Auftragsbestaetigung,
    Lieferschein,
    Rechnung,
    Stornorechnung,
    Bestellung
}

/// <summary>Nur ein Entwurf ist änderbar.</summary>
public enum Belegstatus
{
    /// <summary>
    /// Entwurf is the zero value, so an unset status reads as an editable draft.
    /// </summary>
    Entwurf,
    Festgeschrieben,
    Storniert
}

/// <summary>In dieser Reihenfolge stehen die Zahlungsarten in den Auswahllisten.</summary>
public enum Zahlungsart
{
    /// <summary>
    /// The declared order is the list order, so a new member goes where it should appear.
    /// </summary>
    Ueberweisung,
    Lastschrift,
    Vorauskasse,
    PayPal,
    EcKarte,
    Bar
}

/// <summary>Die umsatzsteuerliche Behandlung eines Belegs.</summary>
public enum Steuerfall
{
    Inland,
    Kleinunternehmer,
    EuLieferung,
    EuLeistung,
    Drittland
}
