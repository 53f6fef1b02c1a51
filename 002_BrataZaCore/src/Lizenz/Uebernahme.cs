using BrataZa.Core.Modelle;

namespace BrataZa.Core.Lizenz;

/// <summary>
/// Ergebnis einer Übernahme: der <see cref="Kunde"/> und dessen
/// <see cref="Anmeldung"/>. <see cref="Neu"/> gibt an, ob der Kunde neu
/// angelegt wurde; <see cref="Zusammengefuehrt"/>, ob Anmeldungen
/// zusammengeführt wurden.
/// </summary>
public record Uebernahme(Kunde Kunde, Anmeldung Anmeldung, bool Neu,
    bool Zusammengefuehrt = false);
