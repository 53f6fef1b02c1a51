using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using BrataZa.Core;
using BrataZa.Core.Dienste;
using BrataZa.Core.Modelle;

namespace BrataZa.Mac;

/// <summary>Eine Zeile der Briefliste — in der Liste will man Empfänger
/// und Datum sehen, nicht nur den Betreff.</summary>
public record BriefListenZeile(Brief Brief)
{
    public string Datum => Brief.Datum.ToString("dd.MM.yyyy");
    public string Kundennummer => Brief.Kundennummer;
    public string Betreff => Brief.Betreff;
    /// <summary>
    /// Bevorzugt den gespeicherten Kundennamen. Fehlt er, wird die erste
    /// Zeile der Anschrift als Empfänger genommen.
    /// </summary>
    public string Empfaenger
    {
        get
        {
            if (Brief.Kundenname != "")
                return Brief.Kundenname;
            // With an empty address this yields "".
            return Brief.Anschrift.Split('\n').FirstOrDefault() ?? "";
        }
    }

    /// <summary>
    /// Der Ort wird aus der Anschrift gelesen: aus der letzten Zeile, die mit
    /// einer Ziffer (der Postleitzahl) beginnt.
    /// </summary>
    public string Ort
    {
        get
        {
            var zeile = Brief.Anschrift
                .Split('\n', StringSplitOptions.RemoveEmptyEntries)
                .LastOrDefault(z => z.Length > 0 && char.IsDigit(z[0]));
            // Everything after the first space is the town, so "12345 Bad Neustadt" gives "Bad
            // Neustadt". A postcode line without a space gives "". If several lines start with a
            // digit, the last one wins.
            return zeile?.Split(' ', 2).ElementAtOrDefault(1) ?? "";
        }
    }

    public string Status => BriefSeite.Zustand(Brief);
}
