namespace BrataZa.Core.Lizenz;

/// <summary>Die Edition einer Lizenz.</summary>
public enum Edition
{
    /// <summary>
    /// Being first, Kostenlos is the value of an uninitialised Edition.
    /// </summary>
    Kostenlos,
    Handwerk,
    Goldschmiede,
    Beta,
    Test,
    Gesperrt
}
