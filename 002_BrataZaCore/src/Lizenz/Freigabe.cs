namespace BrataZa.Core.Lizenz;

/// <summary>Kleine statische Hilfen für die gemeinsame Anwendung.</summary>
public static class Freigabe
{
    /// <summary>Vergibt diese Anwendung Goldschmiede-Funktionen?</summary>
    public static bool Goldschmiede { get; set; } = true;

}
