namespace BrataZa.Core.Modelle;

public enum PostenStatus
{
    /// <summary>
    /// Offen is the zero value, so a new Posten adds nothing to Betrag until it is set to Ja. The
    /// aliases share these three values.
    /// </summary>
    Offen,
    Ja,
    Entfaellt,
    Frei = Offen,
    Klaeren = Ja,
    Wegfall = Entfaellt,
    Fehlt = Entfaellt
}

/// <summary>Wie die Kalkulation im Angebot erscheint.</summary>
public enum Ausweisart
{
    /// <summary>
    /// NachKategorien, EineKategorie and LohnUndMaterial all equal Kategorie. Only three distinct
    /// values exist.
    /// </summary>
    Gesamt,
    Kategorie,
    Einzeln,
    Gesamtpreis = Gesamt,
    NachKategorien = Kategorie,
    EineKategorie = Kategorie,
    LohnUndMaterial = Kategorie,
    AllePosten = Einzeln,
    AlleEinzelposten = Einzeln
}

public class Kalkulation
{
    public int Id { get; set; }
    public string Titel { get; set; } = "";
    public string Vorlage { get; set; } = "";
    public DateOnly Datum { get; set; } = DateOnly.FromDateTime(DateTime.Today);

    public int? KundeId { get; set; }
    public Kunde? Kunde { get; set; }
    public int? ArtikelId { get; set; }

    public decimal Aufschlag { get; set; }
    public decimal Faktor { get; set; }
    public decimal MwStSatz { get; set; }
    public bool Aufrunden { get; set; }
    public Ausweisart Ausweisart { get; set; }

    public string Angebotstext { get; set; } = "";
    public string Notiz { get; set; } = "";
    public DateTime GeaendertAm { get; set; } = DateTime.Now;

    /// <summary>
    /// Starts as an empty list, never null, on a new Kalkulation.
    /// </summary>
    public List<KalkPosten> Posten { get; set; } = new();
}

public class KalkPosten
{
    public int Id { get; set; }
    public int KalkulationId { get; set; }
    public int Nr { get; set; }
    public string Gruppe { get; set; } = "";
    public int? ArtikelId { get; set; }
    public string Artikelnummer { get; set; } = "";
    public string Bezeichnung { get; set; } = "";
    public decimal Menge { get; set; }
    public string Einheit { get; set; } = "";
    public decimal Einzelpreis { get; set; }
    /// <summary>
    /// GkFaktor does not enter Betrag.
    /// </summary>
    public decimal GkFaktor { get; set; } = 1;
    public string Lieferant { get; set; } = "";
    public string Hinweis { get; set; } = "";
    /// <summary>
    /// Betrag example: Menge 2.5 × Einzelpreis 12.346 = 30.865, which rounds to 30.87. With Offen
    /// or Entfaellt the result is 0 whatever the amounts.
    /// </summary>
    public PostenStatus Status { get; set; }
    public Ausweis Ausweis { get; set; }

    /// <summary>Metall und Feingehalt eines zurückgenommenen Restmetalls; leer bei allen anderen Posten.</summary>
    public string RestMetall { get; set; } = "";
    /// <summary>
    /// IstRestmetall tests only RestMetall, so a Promille without a metal does not make a
    /// residual-metal line.
    /// </summary>
    public int RestPromille { get; set; }

    /// <summary>
    /// This is an exact comparison with the empty string, so whitespace alone counts as residual
    /// metal.
    /// </summary>
    public bool IstRestmetall => RestMetall != "";

    /// <summary>Menge × Einzelpreis auf Cent gerundet; nur berücksichtigte Posten zählen.</summary>
    public decimal Betrag => Status == PostenStatus.Ja
        ? decimal.Round(Menge * Einzelpreis, 2, MidpointRounding.AwayFromZero) : 0;
}

/// <summary>Checkliste für neue Kalkulationen.</summary>
public class KalkVorlage
{
    public int Id { get; set; }
    public string Name { get; set; } = "";
    public int Reihenfolge { get; set; }

    public List<KalkVorlagePosten> Posten { get; set; } = new();
}

public class KalkVorlagePosten
{
    public int Id { get; set; }
    public int KalkVorlageId { get; set; }
    public int Nr { get; set; }
    public string Gruppe { get; set; } = "";
    public int? ArtikelId { get; set; }
    public string Artikelnummer { get; set; } = "";
    public string Bezeichnung { get; set; } = "";
    public decimal Menge { get; set; }
    public string Einheit { get; set; } = "";
    public decimal Einzelpreis { get; set; }
    public string Hinweis { get; set; } = "";
    /// <summary>null: der Vorschlag aus dem Artikel gilt.</summary>
    public Ausweis? Ausweis { get; set; }
}
