using BrataZa.Core.Dienste;

namespace BrataZa.Core.Lizenz;

/// <summary>Eine Anmeldung — und damit die Grundlage für eine Lizenz.</summary>
public record Anmeldung
{
    public const string ArtRegistrierung = "Registrierung";
    public const string ArtAbo = "Abo";
    public const string ArtMacVormerkung = "Mac-Vormerkung";

    public string Art { get; init; } = ArtRegistrierung;
    public string InstallationsId { get; init; } = "";
    public DateTime Zeitpunkt { get; init; } = DateTime.Now;
    public string Version { get; init; } = "";

    public string Firma { get; init; } = "";
    public string Vorname { get; init; } = "";
    public string Nachname { get; init; } = "";
    public string Strasse { get; init; } = "";
    public string Plz { get; init; } = "";
    public string Ort { get; init; } = "";
    public string Telefon { get; init; } = "";
    public string Email { get; init; } = "";
    public string Branche { get; init; } = "";
    /// <summary>Wird sie für Goldschmiede-Funktionen verwendet?</summary>
  public bool Goldschmiede { get; init; }

    /// <summary>Die gewünschte Edition — nur für bezahlte Wünsche
  /// (Handwerk / Goldschmiede) nötig.</summary>
  public Edition Wunsch { get; init; } = Edition.Kostenlos;

    /// <summary>Soll das Abo für ein Jahr gelten
  /// statt monatlich?</summary>
  public bool Jaehrlich { get; init; }

    /// <summary>Für Lastschrift: der Kontoinhaber und seine IBAN.</summary>
  public string Kontoinhaber { get; init; } = "";
    public string Iban { get; init; } = "";

    /// <summary>Die Bestätigungen von Lastschriftmandat und AGB —
  /// für ein Abo nötig.</summary>
  public DateTime? MandatAm { get; init; }
    public DateTime? AgbAm { get; init; }

    /// <summary>Der Zeitpunkt der Einwilligung.</summary>
  public DateTime EinwilligungAm { get; init; } = DateTime.Now;

  public string EmailNachweis { get; init; } = "";

    /// <summary>Prüft die Angaben auf Vollständigkeit und Plausibilität.
  /// Liefert die Fehlermeldungen — leer, wenn alles stimmt.</summary>
  public List<string> Pruefen()
    {
        var fehler = new List<string>();
        // Either a company or a surname is enough; whitespace-only input counts as empty.
        if (Firma.Trim() == "" && Nachname.Trim() == "")
            fehler.Add("Bitte Firma oder Namen eintragen.");
        // A Mac pre-registration needs no postal address, so the address check is skipped for it.
        if (Art != ArtMacVormerkung)
        {
            if (Strasse.Trim() == "" || Plz.Trim() == "" || Ort.Trim() == "")
                fehler.Add("Bitte die vollständige Anschrift eintragen.");
        }
        // Only a rough shape check; the deeper plausibility hints run only once this passes, and
        // duplicates among them are dropped.
        if (!Email.Contains('@') || !Email.Contains('.'))
            fehler.Add("Bitte eine gültige E-Mail-Adresse eintragen.");
        else if (Art != ArtMacVormerkung)
            foreach (var hinweis in Plausibilitaet.Pruefen(this))
                if (!fehler.Contains(hinweis)) fehler.Add(hinweis);
        // Bank details, edition and confirmations are required only for a subscription, not for a
        // registration.
        if (Art == ArtAbo)
        {
            // A subscription must name a paid edition; the default Kostenlos fails here.
            if (Wunsch is not (Edition.Handwerk or Edition.Goldschmiede))
                fehler.Add("Bitte ein Abo wählen.");
            if (Kontoinhaber.Trim() == "")
                fehler.Add("Bitte den Kontoinhaber eintragen.");
            // The IBAN is normalised before validation, and blank input is rejected separately as
            // well.
            if (!IbanPruefer.IstGueltig(IbanPruefer.Normalisieren(Iban)) || Iban.Trim() == "")
                fehler.Add("Die IBAN scheint nicht zu stimmen.");
            // Mandate and terms count as confirmed whenever a timestamp is set, whatever its
            // value.
            if (MandatAm == null)
                fehler.Add("Bitte das SEPA-Lastschriftmandat bestätigen.");
            if (AgbAm == null)
                fehler.Add("Bitte die AGB bestätigen.");
        }
        // An empty list means the data passed every check; callers test the count, not null.
        return fehler;
    }
}
