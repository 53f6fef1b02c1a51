using System.Text.RegularExpressions;

namespace BrataZa.Core.Lizenz;

/// <summary>
/// Plattformangaben: Windows, Mac oder beides.
/// </summary>
public static partial class Plattform
{
    public const string Windows = "Windows";
    public const string Mac = "Mac";
    public const string Beide = "Mac und Windows";

    /// <summary>Plattform aus einer Versionsangabe: Mac, sonst Windows.</summary>
    public static string AusVersion(string version) =>
        version.Contains(Mac, StringComparison.OrdinalIgnoreCase) ? Mac : Windows;

    /// <summary>Aus zwei Eigenschaften wird beides, doch was schon einmal beides ist, bleibt beides.</summary>
    public static string Dazu(string bisher, string neu)
    {
        var brauchtMac = IstMac(bisher) || IstMac(neu);
        // The empty-string checks matter because IstWindows treats "" as Windows. Without them,
        // combining "" with "Mac" would give Beide.
        var brauchtWindows = bisher != "" && IstWindows(bisher) || neu != "" && IstWindows(neu);
        // Examples: "Windows" with "Mac" gives Beide. Beide with "Windows" stays Beide. "" with ""
        // gives "".
        return (brauchtMac, brauchtWindows) switch
        {
            (true, true) => Beide,
            (true, false) => Mac,
            (false, true) => Windows,
            _ => ""
        };
    }

    public static bool IstMac(string plattform) =>
        plattform.Contains(Mac, StringComparison.OrdinalIgnoreCase);

    /// <summary>Das Standard-Installationspaket: die ältesten Freischaltcodes kennen noch keine Plattform.</summary>
    public static bool IstWindows(string plattform) =>
        plattform == "" || plattform.Contains(Windows, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Sammelt die Plattformen aus allen Registrierzeilen einer Notiz; ohne Treffer gilt Windows.
    /// </summary>
    public static string AusNotiz(string notiz)
    {
        var gefunden = "";
        // Each match contributes its version text. For example, "BrataZa 2.4 Mac:" adds Mac.
        foreach (Match m in RegistrierZeile().Matches(notiz))
            gefunden = Dazu(gefunden, AusVersion(m.Groups[1].Value));
        // A note without any registration line is treated as Windows.
        return gefunden == "" ? Windows : gefunden;
    }

    /// <summary>
    /// Group 1 needs a version with a dot, followed by text up to the colon on the same line.
    /// </summary>
    [GeneratedRegex(@"BrataZa (\d+\.\d+[^:\n]*):")]
    private static partial Regex RegistrierZeile();
}
