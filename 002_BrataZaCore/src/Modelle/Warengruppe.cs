using System.ComponentModel.DataAnnotations.Schema;

namespace BrataZa.Core.Modelle;

public class Warengruppe
{
    public int Id { get; set; }
    public string Name { get; set; } = "";
    /// <summary>
    /// Eigener Kalkulationsfaktor für diese Warengruppe.
    /// </summary>
    public decimal? Kalkulationsfaktor { get; set; }
    /// <summary>
    /// Eigener GK-Aufschlag für diese Warengruppe.
    /// </summary>
    public decimal? GkAufschlag { get; set; }

    /// <summary>
    /// Navigation list for the articles of this group. Artikel.WarengruppeId is nullable, so an
    /// article can be in no group at all.
    /// </summary>
    public List<Artikel> Artikel { get; set; } = new();
}
