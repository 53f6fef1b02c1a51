namespace BrataZa.Core.Dienste;

/// <summary>Deutsche Bankleitzahlen mit BIC und Bankname, als eingebettete Ressource
/// mitgeführt.</summary>
public static class BankVerzeichnis
{
    private static readonly Lazy<Dictionary<string, (string Bic, string Name)>> _blz = new(Einlesen);

    private static Dictionary<string, (string Bic, string Name)> Einlesen()
    {
        var d = new Dictionary<string, (string, string)>();
        // If the resource is missing, the directory is empty and every lookup returns null instead
        // of failing.
        using var s = typeof(BankVerzeichnis).Assembly.GetManifestResourceStream("Bankleitzahlen.txt");
        if (s == null) return d;
        using var r = new StreamReader(s);
        for (string zeile; (zeile = r.ReadLine()) != null; )
        {
            if (zeile.Length == 0 || zeile[0] == '#') continue;
            var teile = zeile.Split(';');
            // Lines with fewer than three fields are skipped; if a bank code appears twice, the
            // later line wins.
            if (teile.Length >= 3) d[teile[0]] = (teile[1], teile[2]);
        }
        return d;
    }

    /// <summary>Bank und BIC aus der IBAN – die Blz steht in den Stellen 5 bis 12.
    /// null: keine deutsche IBAN, eine mit falscher Prüfziffer oder eine unbekannte Kennzahl.</summary>
    public static (string Bank, string Bic)? AusIban(string iban)
    {
        var norm = IbanPruefer.Normalisieren(iban);
        // A German IBAN always has 22 characters; characters 5 to 12, i.e. Substring(4, 8), hold
        // the bank code.
        if (norm.Length != 22 || !norm.StartsWith("DE") || !IbanPruefer.IstGueltig(norm)) return null;
        return _blz.Value.TryGetValue(norm.Substring(4, 8), out var v) ? (v.Name, v.Bic) : null;
    }

    /// <summary>Vorschlag für den Kontoinhaber: Vor- und Nachname, sonst die Firma.</summary>
    public static string KontoinhaberVorschlag(string vorname, string nachname, string firma)
    {
        // With both name parts missing, the inner string is a single space, which Trim reduces to
        // empty, so the company is used.
        var person = ($"{vorname?.Trim()} {nachname?.Trim()}").Trim();
        // A null company yields an empty string, never null.
        return person.Length > 0 ? person : firma?.Trim() ?? "";
    }
}
