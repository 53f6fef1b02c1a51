using BrataZa.Core.Modelle;

namespace BrataZa.Core.Dienste;

/// <summary>
/// Gruß auf E-Mails.
///
/// Schlusssatz und Gruß haben je eine eigene Einstellung – wer den Schlusssatz leert,
/// muss deswegen nicht auch den Gruß schlucken, und umgekehrt nicht.
/// </summary>
public static class Gruss
{
    public const string StandardSchlusssatz = "Bei Fragen sind wir gern für Sie da.";

    /// <summary>Zeilen des Grußes; Leerzeilen am Anfang fallen weg, mehrere Leerzeilen werden zu einer.</summary>
    public static List<string> Zeilen(Firma f, bool du = false)
    {
        var text = f.Grussformel.Replace("\r", "").Trim();
        // With no greeting set, the fallback is a standard greeting plus the owner, or the company
        // name when there is no owner.
        if (text == "") text = $"Mit freundlichen Grüßen\n\n{(f.Inhaber.Trim() != "" ? f.Inhaber.Trim() : f.Name.Trim())}";

        // Dieselbe Umstellung wie für den Text – sonst stünde im Du-Gruß noch "Mit freundlichen Grüßen".
        text = Du(text, du);

        var zeilen = new List<string>();
        foreach (var z in text.Split('\n').Select(z => z.TrimEnd()))
            if (z != "" || (zeilen.Count > 0 && zeilen[^1] != "")) zeilen.Add(z);
        return zeilen;
    }

    public static string Du(string text, bool du) => du ? DuForm.Umstellen(text) : text;

    public static string Schlusssatz(Firma f, bool du = false)
    {
        var s = f.EmailSchlusssatz.Replace("\r", "").Trim();
        // An empty closing sentence falls back to the standard one. The blank lines on both sides
        // separate it from the text and the greeting.
        return "\n\n" + Du(s != "" ? s : StandardSchlusssatz, du) + "\n\n";
    }

    /// <summary>Gruß + Signatur zusammen – für die Anzeige. Ohne Signatur stehen Firmenname
    /// und Telefon unter dem Gruß.</summary>
    public static string Email(Firma f, bool du = false)
    {
        // All empty lines are removed here, so the greeting appears compact in the display.
        var gruss = string.Join("\n", Zeilen(f, du).Where(z => z != ""));
        var sig = f.Signatur.Replace("\r", "").Trim();
        if (sig == "")
        {
            var zeilen = new List<string>();
            // The company name is only added when it does not already appear in the greeting, for
            // example through the fallback greeting.
            if (f.Name.Trim() != "" && !gruss.Contains(f.Name.Trim())) zeilen.Add(f.Name.Trim());
            if (f.Telefon.Trim() != "") zeilen.Add("Tel. " + f.Telefon.Trim());
            // With neither name nor phone, only the greeting remains, with no trailing line break.
            return zeilen.Count == 0 ? gruss : gruss + "\n" + string.Join("\n", zeilen);
        }
        return gruss + "\n\n" + sig;
    }
}
