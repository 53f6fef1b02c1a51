namespace BrataZa.Core.Dienste;

/// <summary>
/// Identifiziert die QUELL-Rechnungsposition (verkaufte Ware), aus der ein
/// Zertifikat-Eintrag automatisch abgeleitet wird.
/// </summary>
public sealed record ZertifikatQuelle(
    int BelegId,
    int PositionId,
    string Rechnungsnummer,
    DateOnly Datum,
    string Kunde,
    string Bezeichnung,
    string Artikelnummer,
    decimal PreisBrutto);
