using System.Numerics;

namespace BrataZa.Core.Dienste;

/// <summary>
/// IBAN-Prüfung nach ISO 7064 (Mod 97): die ersten vier Zeichen ans Ende, Buchstaben zu Zahlen
/// (A=10 … Z=35), als ganze Zahl mod 97; gültig ist Rest 1. Leerzeichen und Kleinbuchstaben
/// werden vorher bereinigt; die Länge wird nur für DE exakt geprüft (sonst nur Plausibilität).
/// </summary>
public static class IbanPruefer
{
    public static string Normalisieren(string iban) => new string((iban ?? "").Where(char.IsLetterOrDigit).ToArray()).ToUpperInvariant();

    public static bool IstGueltig(string iban)
    {
        var s = Normalisieren(iban);
        if (s.Length == 0) return true;                               // leeres Feld ist kein Fehler
        // 15 to 34 characters, and both leading characters must be letters; otherwise the value is
        // rejected before the mod 97 check.
        if (s.Length < 15 || s.Length > 34 || !char.IsLetter(s[0]) || !char.IsLetter(s[1])) return false;
        if (s.StartsWith("DE", StringComparison.Ordinal) && s.Length != 22) return false; // DE hat exakt 22 Stellen
        // Moves country code and check digits to the end, e.g. "DE89..." becomes "...DE89", and
        // D=13, E=14.
        var umst = s[4..] + s[..4];
        var dig = new System.Text.StringBuilder();
        foreach (var c in umst)
            dig.Append(char.IsLetter(c) ? (c - 'A' + 10).ToString() : c.ToString());
        // BigInteger is needed because up to 34 characters, with letters expanded to two digits
        // each, exceed any fixed-size integer.
        return BigInteger.Parse(dig.ToString()) % 97 == 1;
    }

    public static string Formatieren(string iban)
    {
        var s = Normalisieren(iban);
        // Groups of four, with a shorter final group: 22 characters give five groups of four plus
        // one group of two.
        return string.Join(" ", Enumerable.Range(0, (s.Length + 3) / 4).Select(i => s.Substring(i * 4, Math.Min(4, s.Length - i * 4))));
    }
}
