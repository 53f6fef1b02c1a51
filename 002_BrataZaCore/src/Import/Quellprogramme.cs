/*
 * Holds the import source choices as two fixed arrays of Quellprogramm entries: Alle for customer
 * and article data from other programs, and Kataloge for wholesale catalogs and price lists. Each
 * entry bundles a display name, instruction text shown to the user and a dictionary keyed by a
 * column header as it appears in that source's export, yielding the field name the column is
 * assigned to. Only Hyreka II and the Excel or CSV price list carry real mappings. Several aliases
 * share one target, such as KUNAME2 and ADRZUSATZ both giving Zusatz, or Preis, Nettopreis and
 * Netto all giving Einkaufspreis. The remaining entries reuse the shared general text and empty
 * dictionary declared here.
 */
using System.Collections.Generic;

namespace BrataZa.Core.Import;

/// <summary>Kurzanleitungen je Quellprogramm und bekannte Spaltennamen für die Zuordnung beim Import.</summary>
public static class Quellprogramme
{
    /// <summary>
    /// Fallback instruction reused by the five Alle entries that have no program-specific guide
    /// (lexoffice, sevDesk, WISO, orgaMAX and Lexware Desktop). Because it is built only from
    /// concatenated literals, it stays a compile-time constant. Editing it changes the text for all
    /// five at once, so wording must stay generic and must not refer to any single program's menus.
    /// </summary>
    const string AllgemeineAnleitung =
        "So finden Sie den Export: Öffnen Sie Ihr bisheriges Programm und suchen Sie im Menü nach „Export“, "
        + "„Datenexport“ oder „Daten sichern als“ (oft unter „Datei“, „Extras“ oder direkt in der Kunden- bzw. Artikelliste). "
        + "Wählen Sie als Format „Excel“ oder „CSV“ und speichern Sie die Datei zum Beispiel auf dem Desktop. "
        + "Danach klicken Sie hier auf „Datei auswählen“. Den Rest erledigt BrataZa.";

    /// <summary>
    /// One empty dictionary instance handed to seven Alle entries, the five generic ones plus
    /// Outlook and the Excel list. The instance is shared rather than copied and Dictionary is
    /// mutable, so it must stay empty: adding an alias through any one entry would make that alias
    /// appear for all seven. A source that needs its own mappings should get its own dictionary, as
    /// Hyreka II does.
    /// </summary>
    static readonly Dictionary<string, string> Keine = new();

    /// <summary>Quellprogramme mit bekannten Spaltennamen steuern über die Zuordnung die automatische Erkennung beim Datei-Wählen bei (Alias → erwarteter Kanonigname).</summary>
    public static readonly Quellprogramm[] Alle =
    {
        new("Hyreka II",
            "So finden Sie den Export in Hyreka II: Öffnen Sie die Artikelliste (bzw. Kundenliste) und wählen Sie "
            + "„Export“ als CSV-Datei. Speichern Sie die Datei zum Beispiel auf dem Desktop und klicken Sie hier auf "
            + "„Datei auswählen“. Warengruppen, Preise, Kundengruppen und Branchen werden automatisch erkannt.",
            new Dictionary<string, string>
            {
                ["ARTIKELNR"] = "Artikelnummer", ["ARTIKELBEZ"] = "Bezeichnung", ["ARTIKELBE2"] = "Beschreibung",
                ["WARENGRUPP"] = "Warengruppe", ["VERKPREIS"] = "VerkaufspreisNetto", ["LISTPREIS"] = "VerkaufspreisBrutto",
                ["EKNETTO"] = "Einkaufspreis", ["MWST"] = "MwStSatz", ["MENGENEINH"] = "Einheit", ["EAN"] = "Ean",
                ["AKTIV"] = "Aktiv", ["KUNDNUM"] = "Kundennummer", ["TITEL"] = "Anrede", ["KUNNAME"] = "Name",
                ["KUNAME2"] = "Zusatz", ["ADRZUSATZ"] = "Zusatz", ["KUNSTRA"] = "Strasse", ["NEUEPLZ"] = "Plz",
                ["KUNORT"] = "Ort", ["KUNSTAAT"] = "Land", ["KUNTEL"] = "Telefon", ["HANDY"] = "Mobil", ["EMAIL"] = "Email",
                ["KUNANPA1"] = "Ansprechpartner", ["KUNBRAN1"] = "Branche", ["ADRGRUPP"] = "Typ",
                ["UMSATZSTNR"] = "UstIdNr", ["KUNBEMER"] = "Notiz",
            }),
        new("lexoffice / Lexware Office", AllgemeineAnleitung, Keine),
        new("sevDesk", AllgemeineAnleitung, Keine),
        new("WISO / Buhl", AllgemeineAnleitung, Keine),
        new("orgaMAX", AllgemeineAnleitung, Keine),
        new("Lexware (Desktop)", AllgemeineAnleitung, Keine),
        new("Outlook-Kontakte",
            "In Outlook: Datei → Öffnen und exportieren → Importieren/Exportieren → In Datei exportieren → "
            + "„Kommagetrennte Werte“ → Ordner „Kontakte“ wählen und speichern. Danach hier auf „Datei auswählen“ klicken.",
            Keine),
        new("Excel-Liste / anderes Programm / weiß nicht",
            "Sie haben Ihre Kunden oder Artikel in einer Excel-Liste? Dann wählen Sie diese Datei einfach aus. "
            + "Wichtig ist nur, dass oben in der ersten Zeile Überschriften wie „Name“, „Straße“ oder „PLZ“ stehen – "
            + "aber auch ohne Überschriften versucht BrataZa, die Spalten zu erkennen.",
            Keine),
    };

    /// <summary>Großhandels-Kataloge und Preislisten als Importquellen.</summary>
    public static readonly Quellprogramm[] Kataloge =
    {
        new("DATANORM (Großhandel)",
            "DATANORM ist das übliche Katalogformat im Großhandel. Sie bekommen die Dateien vom Lieferanten per "
            + "Download oder E-Mail, meist mit Namen wie „DATANORM.001“. Liegen Preis- oder Warengruppendateien "
            + "(„DATPREIS.001“, „DATANORM.WRG“) daneben, liest BrataZa sie automatisch mit. Wählen Sie die Datei "
            + "„DATANORM.001“ aus.",
            new Dictionary<string, string>()),
        new("BMEcat (XML-Katalog)",
            "BMEcat ist ein Katalogformat, das viele Hersteller und Online-Händler anbieten (Dateiendung .xml). "
            + "BrataZa liest Artikel, Preise, Einheiten und Katalog-Gruppen daraus.",
            new Dictionary<string, string>()),
        new("Excel- oder CSV-Preisliste",
            "Sie haben die Preisliste als Excel- oder CSV-Datei? Wichtig ist eine Überschriftenzeile mit Spalten wie "
            + "„Artikelnummer“, „Bezeichnung“ und „Preis“. Den Preis in der Liste übernimmt BrataZa als Einkaufspreis. "
            + "PDF-Preislisten folgen in einer späteren Version.",
            new Dictionary<string, string>
            {
                ["Preis"] = "Einkaufspreis", ["Nettopreis"] = "Einkaufspreis", ["Netto"] = "Einkaufspreis",
            }),
    };
}
