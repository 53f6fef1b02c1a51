using System.Diagnostics;
using System.IO;
using Microsoft.Win32;

namespace BrataZa.App;

/// <summary>
/// Öffnet das bevorzugte E-Mail-Programm mit vorausgefülltem Empfänger,
/// Betreff, Text und Anhang: Outlook, sonst Thunderbird, sonst mailto.
/// </summary>
public static class EmailUebergabe
{
    /// <returns>Name des geöffneten Programms.</returns>
    public static string Senden(string an, string betreff, string text, string anhang) =>
        Senden(an, betreff, text, new[] { anhang });

    /// <summary>Mehrere Anhänge; Outlook und der mailto-Weg erhalten nur den ersten.</summary>
    public static string Senden(string an, string betreff, string text,
                                IReadOnlyList<string> anhaenge)
    {
        // Thunderbird wraps values in single quotes, so quotes inside are replaced by a
        // typographic apostrophe and CR is dropped.
        string A(string s) => s.Replace("'", "’").Replace("\r", string.Empty);
        string datei = anhaenge[0];
        // Zeilenumbrüche einheitlich als CRLF.
        text = text.Replace("\r\n", "\n").Replace("\n", "\r\n");
        if (ProgrammPfad("OUTLOOK.EXE") is { } outlook)
        {
            // Outlook gets recipient, subject and body as a mailto-style string after /m; only the
            // first attachment goes with /a.
            string adresse = $"{an}?subject={Uri.EscapeDataString(betreff)}&body={Uri.EscapeDataString(text)}";
            Starten(outlook, "/c", "ipm.note", "/m", adresse, "/a", datei);
            return "Outlook";
        }
        if (ProgrammPfad("thunderbird.exe") is { } thunderbird)
        {
            string argument = $"to='{A(an)}',subject='{A(betreff)}',body='{A(text)}',"
                              + $"attachment='{string.Join(",", anhaenge.Select(a => new Uri(a).AbsoluteUri))}'";
            Starten(thunderbird, "-compose", argument);
            return "Thunderbird";
        }

        Process.Start(new ProcessStartInfo($"mailto:{an}?subject={Uri.EscapeDataString(betreff)}" +
                                           $"&body={Uri.EscapeDataString(text)}") { UseShellExecute = true });
        // mailto kennt keine Anhänge: den Ordner mit der Datei zeigen.
        Process.Start(new ProcessStartInfo("explorer.exe", $"/select,\"{datei}\"") { UseShellExecute = true });
        Meldung.Info("Ihr E-Mail-Programm wurde geöffnet. Es kann Anhänge nicht automatisch übernehmen: " +
                     "Bitte ziehen Sie die PDF-Datei aus dem geöffneten Ordner in die E-Mail.");
        return "Standard-E-Mail-Programm";
    }

    private static void Starten(string programm, params string[] argumente)
    {
        var info = new ProcessStartInfo(programm) { UseShellExecute = false };
        // Einzeln übergeben: `ArgumentList` maskiert jeden Wert – Betreff und
        // Text enthalten hier regelmäßig Leerzeichen und Kommas.
        foreach (string argument in argumente) info.ArgumentList.Add(argument);
        Process.Start(info);
    }

    private static string? ProgrammPfad(string exe)
    {
        // A per-user registration is checked before the machine-wide one.
        foreach (var basis in new[] { Registry.CurrentUser, Registry.LocalMachine })
        {
            using var app = basis.OpenSubKey(
                @"SOFTWARE\Microsoft\Windows\CurrentVersion\App Paths\" + exe);
            if (app?.GetValue(null) is not string pfad) continue;
            // Registry values may be quoted; without trimming, File.Exists would fail.
            pfad = pfad.Trim('"');
            if (File.Exists(pfad)) return pfad;
        }
        return null;
    }
}
