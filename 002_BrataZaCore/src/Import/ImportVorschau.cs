using BrataZa.Core.Dienste;
using BrataZa.Core.Daten;
using BrataZa.Core.Import;
using BrataZa.Core.Modelle;

namespace BrataZa.Core.Import;

/// <summary>
/// Settings chosen before an import.
/// </summary>
public class ImportOptionen
{
    public DublettenAktion Dubletten { get; set; }
    public VerkaufspreisBedeutung Verkaufspreis { get; set; }
    public bool Katalog { get; set; }
    /// <summary>
    /// Defaults to true, so numbers from the file are taken over unless switched off.
    /// </summary>
    public bool NummernUebernehmen { get; set; } = true;
    public bool BrancheErkennen { get; set; } = true;
    public string Lieferant { get; set; } = "";
}

public class ImportZeile
{
    public int Zeilennummer { get; init; }
    public Kunde? Kunde { get; init; }
    public Artikel? Artikel { get; init; }
    public string? WarengruppeName { get; set; }
    public string? Bild { get; set; }

    /// <summary>Der bereits vorhandene Kunde oder Artikel, in den übernommen wird.</summary>
    public object? Vorhanden { get; set; }

    public ZeilenAktion Aktion { get; set; }
    /// <summary>
    /// Any entry here excludes the row from the import.
    /// </summary>
    public List<string> Fehler { get; } = new();
    public List<string> Hinweise { get; } = new();

    /// <summary>Die von der Datei wirklich befüllten Felder.</summary>
    public HashSet<string> GesetzteFelder { get; } = new();

    /// <summary>
    /// Empty when the row holds neither a customer nor an article.
    /// </summary>
    public string Nummer => Kunde?.Kundennummer ?? Artikel?.Artikelnummer ?? "";
    /// <summary>
    /// Trims leading and trailing spaces and commas so a missing display name, postcode or town
    /// leaves no stray separators, e.g. ", 12345 " becomes "12345".
    /// </summary>
    public string Anzeige => Kunde is not null
        ? $"{Kunde.Anzeigename}, {Kunde.Plz} {Kunde.Ort}".Trim(' ', ',')
        : Artikel?.Bezeichnung ?? "";

    /// <summary>
    /// A row with any error is reported as not imported regardless of its Aktion, so errors take
    /// precedence over the planned action.
    /// </summary>
    public string Status => Fehler.Count > 0
        ? "wird nicht übernommen"
        : Aktion == ZeilenAktion.Neu ? "neu"
        : Aktion == ZeilenAktion.Aktualisieren ? "wird ergänzt"
        : "schon vorhanden";

    /// <summary>
    /// Errors come first, then notes, all separated by single spaces.
    /// </summary>
    public string Meldungen => string.Join(" ", Fehler.Concat(Hinweise));
}

/// <summary>
/// The counters are recomputed from Zeilen on every access.
/// </summary>
public class ImportVorschau
{
    public required ImportZiel Ziel { get; init; }
    public required ImportOptionen Optionen { get; init; }
    public List<ImportZeile> Zeilen { get; } = new();

    /// <summary>
    /// Each counter excludes faulty rows, so Neu, Aktualisiert, Vorhanden and Fehlerhaft together
    /// add up to Zeilen.Count.
    /// </summary>
    public int Neu => Zeilen.Count(z => z.Fehler.Count == 0 && z.Aktion == ZeilenAktion.Neu);
    public int Aktualisiert => Zeilen.Count(z => z.Fehler.Count == 0 && z.Aktion == ZeilenAktion.Aktualisieren);
    public int Vorhanden => Zeilen.Count(z => z.Fehler.Count == 0 && z.Aktion == ZeilenAktion.Ueberspringen);
    public int Fehlerhaft => Zeilen.Count(z => z.Fehler.Count > 0);
    /// <summary>
    /// Overlaps the other counters: a row with a note is also counted as new, completed or
    /// unchanged.
    /// </summary>
    public int MitHinweis => Zeilen.Count(z => z.Fehler.Count == 0 && z.Hinweise.Count > 0);

    public string Zusammenfassung
    {
        get
        {
            // Picks singular or plural wording by count, e.g. 1 gives "wird", 3 gives "werden".
            string E(int n, string eins, string mehr) => n == 1 ? eins : mehr;
            // Only customers get a singular form; "Artikel" is the same in singular and plural.
            var was = Ziel == ImportZiel.Kunden ? E(Zeilen.Count, "Kunde", "Kunden") : "Artikel";
            // The total includes faulty rows.
            var t = new System.Text.StringBuilder($"{Zeilen.Count} {was} gefunden.");
            if (Neu > 0)
                t.Append($" {Neu} {E(Neu, "wird", "werden")} neu angelegt.");
            if (Aktualisiert > 0)
                t.Append($" {Aktualisiert} {E(Aktualisiert, "ist", "sind")} schon vorhanden und {E(Aktualisiert, "wird", "werden")} ergänzt.");
            if (Vorhanden > 0)
                t.Append($" {Vorhanden} {E(Vorhanden, "ist", "sind")} schon vorhanden oder doppelt und {E(Vorhanden, "bleibt", "bleiben")} unverändert.");
            if (Fehlerhaft > 0)
                t.Append($" {Fehlerhaft} {E(Fehlerhaft, "kann", "können")} nicht übernommen werden (Gründe stehen in der Liste).");
            if (MitHinweis > 0)
                t.Append($" Bei {MitHinweis} gibt es einen Hinweis.");
            return t.ToString();
        }
    }
}

/// <summary>Das, was ein Lauf neu angelegt hat — genug, um ihn wieder rückgängig zu machen.</summary>
public class Rueckgaengigdaten
{
    public List<Kunde> Kunden { get; set; } = new();
    public List<Artikel> Artikel { get; set; } = new();
    /// <summary>
    /// Holds only ids, unlike Kunden and Artikel, which hold the full objects.
    /// </summary>
    public List<int> NeueWarengruppen { get; set; } = new();
    /// <summary>
    /// Like NeueWarengruppen, this holds ids only.
    /// </summary>
    public List<int> NeueFotos { get; set; } = new();
}
