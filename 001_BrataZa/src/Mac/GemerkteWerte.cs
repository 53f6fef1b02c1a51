using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;

namespace BrataZa.Mac;

/// Einstellungen der Oberfläche, die das Programm sich merkt. Zum Beispiel wie breit die
/// Navigationsspalte ist: Wer die Spalte zieht, findet beim nächsten Start dieselbe Breite
/// vor.
///
/// Absichtlich keine feste Einstellung in der Datenbank: die Breite gehört zu diesem
/// Rechner, nicht zum Betrieb.
public static class GemerkteWerte
{
    private static Dictionary<string, double>? _alle;

    private static string Datei => Path.Combine(App.Datenordner, "ansicht.json");

    private static Dictionary<string, double> Alle()
    {
        // The file is read at most once per run. A missing, broken, or "null" file becomes an
        // empty dictionary.
        if (_alle != null) return _alle;
        try
        {
            _alle = File.Exists(Datei)
                ? JsonSerializer.Deserialize<Dictionary<string, double>>(File.ReadAllText(Datei))
                : null;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException) { }
        return _alle ?? (_alle = new Dictionary<string, double>());
    }

    /// Der gemerkte Wert, oder null, wenn es ihn noch nicht gibt.
    public static double? Wert(string name) =>
        Alle().TryGetValue(name, out double wert) ? wert : null;

    public static void Merken(string name, double wert)
    {
        // An unchanged value causes no write.
        if (Alle().TryGetValue(name, out double alt) && alt == wert) return;
        _alle![name] = wert;
        // Im Selbsttest nicht auf die Platte schreiben.
        if (App.Selbsttest) return;
        // The whole dictionary is rewritten each time. If writing fails, the value is kept in
        // memory for this session only.
        try { File.WriteAllText(Datei, JsonSerializer.Serialize(_alle)); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }
}
