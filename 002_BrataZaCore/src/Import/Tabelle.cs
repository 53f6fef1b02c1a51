namespace BrataZa.Core.Import;

/// <summary>
/// Eine gelesene Datei: Kopfzeilen und Datenzeilen. Alles in den Zeilen
/// ist Datentext; was es bedeutet, steht in der Zuordnung.
/// </summary>
public class Tabelle
{
    public List<string> Kopf { get; init; } = new();

    public List<string[]> Zeilen { get; init; } = new();

    /// <summary>
    /// Defaults to true, so the `Kopf` list is treated as a real header unless a reader sets
    /// otherwise.
    /// </summary>
    public bool HatKopfzeile { get; init; } = true;

    /// <summary>Bei CSV das erkannte Trennzeichen, sonst leer.</summary>
    public char? Trennzeichen { get; init; }

    /// <summary>Beschreibung der Datei, z. B. für die Protokolldatei.</summary>
    public string Format { get; init; } = "";

    /// <summary>
    /// Name of the detected character set. It stays empty if the reader does not set it.
    /// </summary>
    public string Zeichensatz { get; init; } = "";

    /// <summary>Wert einer Zelle, getrimmt; außerhalb der Spalte leer.</summary>
    public string Wert(string[] zeile, int spalte)
    {
        // Column indices outside the row, including negative ones, return an empty string instead
        // of throwing. This means short rows do not need to be padded.
        if (spalte < 0 || spalte >= zeile.Length)
        {
            return "";
        }
        return zeile[spalte].Trim();
    }
}
