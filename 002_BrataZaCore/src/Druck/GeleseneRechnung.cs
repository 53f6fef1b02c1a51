namespace BrataZa.Core.Druck;

/// <summary>
/// Eine <b>Anforderung auf Zahlung</b>, so wie sie aus einer Rechnungs-Datei gelesen wurde — unabhängig vom
/// Container, aus dem sie kommt: ein ZUGFeRD-/Factur-X-PDF, eine UBL- oder CII-XML. Ungelesenes bleibt
/// null bzw. leer.
/// </summary>
public sealed class GeleseneRechnung
{
    // === Kopf ===

    /// <summary>Wie aus der Datei gelesen — wir mischen nichts um.</summary>
    public string Format { get; set; } = "";
    /// <summary>
    /// When no document type is read, the value stays Rechnung.
    /// </summary>
    public string Art { get; set; } = "Rechnung";
    public string Nummer { get; set; } = "";
    public DateOnly? Datum { get; set; }
    public DateOnly? Faellig { get; set; }
    public DateOnly? LeistungVon { get; set; }
    public DateOnly? LeistungBis { get; set; }
    /// <summary>
    /// When no currency is read, the value stays EUR rather than empty.
    /// </summary>
    public string Waehrung { get; set; } = "EUR";

    // === Parteien ===

    public string Verkaeufer { get; set; } = "";
    public List<string> VerkaeuferAnschrift { get; set; } = [];
    public string VerkaeuferUstId { get; set; } = "";
    public string VerkaeuferSteuernummer { get; set; } = "";
    public string VerkaeuferKontakt { get; set; } = "";
    public string Kaeufer { get; set; } = "";
    public List<string> KaeuferAnschrift { get; set; } = [];
    public string Bestellnummer { get; set; } = "";
    public string Leitweg { get; set; } = "";

    // === Positionen und Steuern ===

    public List<GeleseneZeile> Zeilen { get; set; } = [];
    /// <summary>
    /// Null means no net total was read, which is different from a real zero.
    /// </summary>
    public decimal? Netto { get; set; }
    /// <summary>
    /// This breakdown is stored apart from the Steuer total, and neither one is worked out from the
    /// other.
    /// </summary>
    public List<GeleseneSteuer> Steuern { get; set; } = [];
    public decimal? Steuer { get; set; }
    /// <summary>
    /// Brutto is checked first in Gesamt, ahead of Zahlbetrag. A missing Brutto falls back to the
    /// amount due, and only then to Netto plus Steuer with each missing part counted as zero. For
    /// example, Netto 100 with no Steuer gives 100.
    /// </summary>
    public decimal? Brutto { get; set; }

    /// <summary>Der Zahlbetrag — was (nach Abzug) noch zu zahlen ist.</summary>
    public decimal? Zahlbetrag { get; set; }

    /// <summary>Bereits vorausbezahlter Betrag.</summary>
    public decimal? Vorausbezahlt { get; set; }

    /// <summary>Ob das Dokument eine Gutschrift ist.</summary>
    public bool IstGutschrift { get; set; }

    // === Zahlung, Hinweise ===

    public string Iban { get; set; } = "";
    public string Bic { get; set; } = "";
    public string Kontoinhaber { get; set; } = "";
    public string Zahlungsbedingungen { get; set; } = "";
    public string Verwendungszweck { get; set; } = "";
    public List<string> Hinweise { get; set; } = [];

    /// <summary>
    /// Der Gesamtbetrag: der Brutto-Betrag, sonst der <c>Zahlbetrag</c>, sonst Netto zuzüglich Steuer.
    /// </summary>
    public decimal Gesamt => Brutto ?? Zahlbetrag ?? (Netto ?? 0) + (Steuer ?? 0);
}
