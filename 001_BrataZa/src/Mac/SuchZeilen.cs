using Avalonia.Controls;

namespace BrataZa.Mac;

/// <summary>Zeilen-Record für Artikel‑Trefferliste in SuchView.</summary>
public sealed record SuchArtikelZeile(int Id, string Nummer, string Bezeichnung, string Warengruppe);

/// <summary>Zeilen-Record für Belege im SuchView.</summary>
public sealed record SuchBelegZeile(
    int Id, string Art, string Nummer, string Datum, string Kunde, string Brutto);

/// <summary>Zeilen-Record für Kalkulationen im SuchView.</summary>
public sealed record SuchKalkulationZeile(int Id, string Titel, string Datum, string Kunde);
