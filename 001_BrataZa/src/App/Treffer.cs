namespace BrataZa.App;

/// <summary>Eine Zeile im Suchdialog: der gefundene Wert und seine Spalten.</summary>
public record Treffer(object Wert, string Nummer, string Bezeichnung, string Info, string Preis, string Preis2);
