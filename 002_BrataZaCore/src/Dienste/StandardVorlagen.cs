/*
 * Builds the built-in calculation templates for five trades and brings a stored "Anfertigung"
 * template up to date. Erstellen returns freshly built objects on every call, each made by the
 * Vorlage helper, which numbers the items from 1 in the order they are listed. Aktualisieren takes
 * one of these fresh templates and either copies its items into the stored template or hands it,
 * renamed, to the caller's callback. The method itself never adds to the passed list.
 */
using BrataZa.Core.Modelle;

namespace BrataZa.Core.Dienste;

/// <summary>
/// Die fünf mitgelieferten Standard-Vorlagen für die Kalkulation.
/// </summary>
public static class StandardVorlagen
{
    /// <summary>
    /// Both Erstellen and Aktualisieren find the template by this exact text. If it changes, stored
    /// templates saved under the old name are no longer matched.
    /// </summary>
    public const string AnfertigungName = "Goldschmiede – Anfertigung";

    /// <summary>
    /// Hour and gram lines start with quantity 0 so the user enters them. Flat-rate, piece and trip
    /// lines start at 1. Only the postage lines carry a preset price.
    /// </summary>
    public static List<KalkVorlage> Erstellen() =>
    [
        // Ablauf einer Anfertigung: Entwurf → drucken → gießen lassen →
        // versäubern → fassen → finish.
        Vorlage(AnfertigungName, 1,
            // Entwurf, Werkstatt und 3D sind Wahlzeilen.
            ("Entwurf", "Entwurfszeit (Idee, Skizze, Beratung)", 0m, "Std", 0m, "Stunden × Stundensatz"),
            ("Werkstatt", "Handarbeit: Ringschiene, Fassungen herrichten …", 0m, "Std", 0m, "Wenn von Hand gefertigt wird"),
            ("Werkstatt", "Edelmetall / Halbzeug für die Handarbeit", 0m, "g", 0m, "Gewicht × Preis je Gramm"),
            ("3D und Guss", "3D-Konstruktion (extern)", 1m, "pauschal", 0m, "Wenn konstruiert statt von Hand gefertigt wird"),
            ("3D und Guss", "Wachsmodell drucken", 1m, "Stk", 0m, "Bei 3D-Konstruktion immer nötig"),
            ("3D und Guss", "Gusskosten Gießerei", 1m, "pauschal", 0m, ""),
            ("3D und Guss", "Edelmetall für den Guss", 0m, "g", 0m, "Gewicht × Preis je Gramm, Tageskurs"),
            ("3D und Guss", "Porto Gießerei → Werkstatt", 1m, "Weg", Porto, ""),
            ("Versäubern", "Versäubern des Gusses", 0m, "Std", 0m, "Stunden × Stundensatz"),
            ("Fassen", "Porto zum Fasser", 1m, "Weg", Porto, ""),
            ("Fassen", "Edelsteine", 1m, "pauschal", 0m, ""),
            ("Fassen", "Fassen der Steine", 1m, "pauschal", 0m, "Fasser oder eigene Zeit"),
            ("Fassen", "Rückporto vom Fasser", 1m, "Weg", Porto, ""),
            ("Finish", "Finish (Polieren, Oberfläche)", 0m, "Std", 0m, "Stunden × Stundensatz")),

        Vorlage("Goldschmiede – Reparatur", 2,
            ("Material", "Metall / Lot / Ersatzteile", 1m, "pauschal", 0m, ""),
            ("Arbeit", "Eigene Arbeitszeit", 0m, "Std", 0m, ""),
            ("Fremdleistung", "Fasser / Fremdwerkstatt", 1m, "pauschal", 0m, ""),
            ("Versand", "Porto / Versicherung hin", 1m, "Weg", Porto, ""),
            ("Versand", "Porto / Versicherung zurück", 1m, "Weg", Porto, ""),
            ("Fremdleistung", "Rhodinieren / Galvanik", 1m, "pauschal", 0m, ""),
            ("Arbeit", "Polieren / Reinigen", 0m, "Std", 0m, "")),

        Vorlage("Handwerk allgemein", 3,
            ("Material", "Material", 1m, "pauschal", 0m, ""),
            ("Material", "Klein- und Verbrauchsmaterial", 1m, "pauschal", 0m, ""),
            ("Fremdleistung", "Fremdleistung / Subunternehmer", 1m, "pauschal", 0m, ""),
            ("Sonstiges", "Gerätemiete", 1m, "pauschal", 0m, ""),
            ("Arbeit", "Arbeitszeit", 0m, "Std", 0m, ""),
            ("Sonstiges", "Anfahrt / Fahrtkosten", 1m, "pauschal", 0m, ""),
            ("Sonstiges", "Entsorgung", 1m, "pauschal", 0m, "")),

        Vorlage("Maler und Lackierer", 4,
            ("Material", "Farben / Lacke", 1m, "pauschal", 0m, ""),
            ("Material", "Grundierung / Spachtel", 1m, "pauschal", 0m, ""),
            ("Material", "Abdeckmaterial / Klebeband", 1m, "pauschal", 0m, ""),
            ("Material", "Pinsel / Rollen (Verschleiß)", 1m, "pauschal", 0m, ""),
            ("Sonstiges", "Gerüst / Gerätemiete", 1m, "pauschal", 0m, ""),
            ("Arbeit", "Arbeitszeit", 0m, "Std", 0m, ""),
            ("Sonstiges", "Anfahrt / Fahrtkosten", 1m, "pauschal", 0m, ""),
            ("Sonstiges", "Entsorgung (Farbreste, Altanstrich)", 1m, "pauschal", 0m, "")),

        Vorlage("Schreiner / Tischler", 5,
            ("Material", "Plattenmaterial", 1m, "pauschal", 0m, ""),
            ("Material", "Massivholz", 1m, "pauschal", 0m, ""),
            ("Material", "Kanten / Furnier", 1m, "pauschal", 0m, ""),
            ("Material", "Beschläge", 1m, "pauschal", 0m, ""),
            ("Material", "Oberfläche (Lack, Öl, Wachs)", 1m, "pauschal", 0m, ""),
            ("Sonstiges", "Maschinenstunden", 0m, "Std", 0m, ""),
            ("Arbeit", "Arbeitszeit Werkstatt", 0m, "Std", 0m, ""),
            ("Arbeit", "Montage vor Ort", 0m, "Std", 0m, ""),
            ("Sonstiges", "Anfahrt / Transport", 1m, "pauschal", 0m, ""),
            ("Sonstiges", "Verschnitt / Entsorgung", 1m, "pauschal", 0m, ""))
    ];

    /// <summary>
    /// Hebt die "Anfertigung"-Vorlage auf den heutigen Ablauf, solange sie
    /// noch im alten, unveränderten Stand ist. Weicht sie vom heutigen Ablauf
    /// ab, wird dieser einmalig über <c>hinzufuegen</c> als eigene Vorlage angelegt.
    /// </summary>
    public static void Aktualisieren(List<KalkVorlage> vorhandene, Action<KalkVorlage> hinzufuegen)
    {
        // Noch der alte ausgelieferte Stand (alle Posten unverändert): dann
        // wird er umgestellt.
        var neu = Erstellen().First(v => v.Name == AnfertigungName);
        // If several stored templates share this name, only the first one in list order is
        // examined.
        var alt = vorhandene.FirstOrDefault(v => v.Name == AnfertigungName);
        // The stored items are sorted by Nr, and their descriptions must equal all 17 legacy
        // entries, in order and with none extra. Renaming, adding or removing a single item makes
        // this check fail.
        if (alt is not null && alt.Posten.OrderBy(p => p.Nr).Select(p => p.Bezeichnung)
               .SequenceEqual(AnfertigungBis0436))
        {
            // Clearing and refilling keeps the stored object, so its name and Reihenfolge stay as
            // they were. Its items become the 14 freshly numbered ones from neu.
            alt.Posten.Clear();
            alt.Posten.AddRange(neu.Posten);
            // Returning here means the separate "(Ablauf)" template is not created for a template
            // that has just been converted.
            return;
        }
        // Nothing happens if no stored template exists or if it already has the current
        // descriptions. Unlike the check above, this comparison uses list order, not Nr.
        if (alt is null || alt.Posten.Select(p => p.Bezeichnung)
                .SequenceEqual(neu.Posten.Select(p => p.Bezeichnung)))
            return;
        // This name check limits repeated calls to one added template, provided the caller's
        // callback makes it appear in vorhandene. The text must match the name assigned on the
        // next line.
        if (vorhandene.Any(v => v.Name == "Goldschmiede – Anfertigung (Ablauf)"))
            return; // die Ablauf-Vorlage gibt es schon
        // Neu anlegen (statt ändern): die geänderte Vorlage bleibt, wie sie ist.
        neu.Name = "Goldschmiede – Anfertigung (Ablauf)";
        // 0 is lower than the values 1 to 5 given to the built-in templates in Erstellen.
        neu.Reihenfolge = 0;
        // neu comes from a fresh Erstellen call, so renaming it here changes no other template
        // list.
        hinzufuegen(neu);
    }

    /// <summary>
    /// Preset price per trip for the "Weg" lines. For example, 1 Weg × 8.50 gives 8.50 per shipping
    /// leg.
    /// </summary>
    private const decimal Porto = 8.50m;

    // Die Posten der alten Anfertigung-Vorlage: Metall → Edelsteine → Lot →
    // Guss + Porto hin/zurück → Fasserkosten hin/zurück → Gravur hin/zurück →
    // Galvanik → Polieren → Arbeit → Verpackung → Zertifikat.
    private static readonly string[] AnfertigungBis0436 =
    [
        "Metall (Gewicht × Preis je Gramm)",
        "Edelsteine / Perlen",
        "Lot, Halbzeug, Furnituren",
        "Guss (Gießerei)",
        "Porto / Versicherung zur Gießerei",
        "Porto / Versicherung von der Gießerei",
        "Fasserkosten",
        "Porto / Versicherung zum Fasser",
        "Porto / Versicherung vom Fasser",
        "Gravur",
        "Porto / Versicherung zum Graveur",
        "Porto / Versicherung vom Graveur",
        "Galvanik / Rhodinieren",
        "Polieren / Finish",
        "Eigene Arbeitszeit",
        "Verpackung / Etui",
        "Zertifikat / Expertise"
    ];

    /// <summary>
    /// The tuple fields map in order, with Preis becoming Einzelpreis. Nr is the zero-based index
    /// plus one, so the third tuple gets Nr 3. Aktualisieren relies on these numbers when it sorts
    /// items by Nr.
    /// </summary>
    private static KalkVorlage Vorlage(string name, int reihenfolge,
        params (string Gruppe, string Bezeichnung, decimal Menge, string Einheit, decimal Preis, string Hinweis)[] posten) =>
        new()
        {
            Name = name,
            Reihenfolge = reihenfolge,
            Posten = posten.Select((p, i) => new KalkVorlagePosten
            {
                Nr = i + 1,
                Gruppe = p.Gruppe,
                Bezeichnung = p.Bezeichnung,
                Menge = p.Menge,
                Einheit = p.Einheit,
                Einzelpreis = p.Preis,
                Hinweis = p.Hinweis
            }).ToList()
        };
}
