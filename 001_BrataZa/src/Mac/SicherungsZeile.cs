using Avalonia.Controls;
using BrataZa.Core.Dienste;

namespace BrataZa.Mac;

/// <summary>
/// Anzeigezeile einer Sicherung: Zeitpunkt, Name und Größe.
/// </summary>
public record SicherungsZeile(Sicherung S)
{
    public string ZeitpunktText => S.Zeitpunkt.ToString("dd.MM.yyyy  HH:mm");
    public string Name => S.Name;
    /// <summary>
    /// Below 1 MiB the size is shown in whole KB, at least 1. For example, 300 bytes shows "1 KB"
    /// and 1,572,864 bytes shows "1.5 MB".
    /// </summary>
    public string GroesseText => S.Groesse < 1L << 20
        ? $"{Math.Max(1, S.Groesse / 1024):N0} KB"
        : $"{S.Groesse / 1024.0 / 1024.0:N1} MB";
}
