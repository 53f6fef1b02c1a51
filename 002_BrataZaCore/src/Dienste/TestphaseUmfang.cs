namespace BrataZa.Core.Dienste;

/// <summary>
/// Umfang der Testphase-Verarbeitung: wie viele Belege betroffen sind und
/// welche Nummern als nächste folgen.
/// </summary>
public record TestphaseUmfang(int Rechnungen, int Stornorechnungen,
    int Lieferscheine, int PerEmail, int InLastschrift, int Abos,
    long RechnungNaechste, long LieferscheinNaechste)
{
    /// <summary>
    /// PerEmail, InLastschrift and Abos are not added here because they describe the same documents
    /// again rather than further ones.
    /// </summary>
    public int Gesamt => Rechnungen + Stornorechnungen + Lieferscheine;

    /// <summary>Deutsche Aufzählung der vorhandenen Belege, etwa
    /// "2 Rechnungen und 1 Lieferschein".</summary>
    public string Aufzaehlung()
    {
        // Only n == 1 takes the singular, so 0 would read as plural, but zero counts are filtered
        // out before this is called.
        string A(int n, string eins, string mehr) => n == 1 ? $"1 {eins}" : $"{n} {mehr}";
        var teile = new List<string>();
        if (Rechnungen > 0) teile.Add(A(Rechnungen, "Rechnung", "Rechnungen"));
        if (Stornorechnungen > 0) teile.Add(A(Stornorechnungen, "Stornorechnung", "Stornorechnungen"));
        if (Lieferscheine > 0) teile.Add(A(Lieferscheine, "Lieferschein", "Lieferscheine"));
        // Example: counts 2, 0, 1 give "2 Rechnungen und 1 Lieferschein", and three parts give "a,
        // b und c". With no documents the result is an empty string.
        return teile.Count > 1
            ? string.Join(", ", teile.Take(teile.Count - 1)) + " und " + teile[^1]
            : string.Join("", teile);
    }
}
