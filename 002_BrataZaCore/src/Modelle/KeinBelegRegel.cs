namespace BrataZa.Core.Modelle;

/// <summary>
/// Ein Auftraggeber, dessen Umsätze bewusst ohne Beleg gebucht werden.
/// </summary>
public class KeinBelegRegel
{
    public int Id { get; set; }

    /// <summary>Der Auftraggeber.</summary>
    public string Name { get; set; } = "";

    public DateTime AngelegtAm { get; set; } = DateTime.Now;
}
