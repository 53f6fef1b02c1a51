/*
 * Wraps one Nummernkreis as an editable row. Each setter writes straight into the wrapped object
 * and then calls AlleMelden, so the derived Belegart and Beispiel texts are read again after every
 * edit.
 */
using BrataZa.Core.Modelle;

namespace BrataZa.App;

/// <summary>Eine Zeile der einstellbaren Belegnummern: Vorschau läuft live mit.</summary>
public class NummernkreisZeile : Zeile
{
    public NummernkreisZeile(Nummernkreis n) => Kreis = n;

    public Nummernkreis Kreis { get; }

    /// <summary>
    /// For Belegart.Rechnung, " und Storno" is appended, so this one row also labels the
    /// cancellation documents.
    /// </summary>
    public string Belegart => BrataZa.Core.Dienste.BelegDienst.Bezeichnung(Kreis.Art)
        + (Kreis.Art == BrataZa.Core.Modelle.Belegart.Rechnung ? " und Storno" : "");
    public string Praefix { get => Kreis.Praefix; set { Kreis.Praefix = value ?? ""; AlleMelden(); } }
    public string Nachsilbe { get => Kreis.Nachsilbe; set { Kreis.Nachsilbe = value ?? ""; AlleMelden(); } }
    public bool MitJahr { get => Kreis.MitJahr; set { Kreis.MitJahr = value; AlleMelden(); } }
    /// <summary>
    /// Digits are kept between 1 and 12. For example, 0 is stored as 1 and 20 as 12.
    /// </summary>
    public int Stellen { get => Kreis.Stellen; set { Kreis.Stellen = System.Math.Clamp(value, 1, 12); AlleMelden(); } }
    /// <summary>
    /// The next number never goes below 1, so 0 or a negative input is stored as 1.
    /// </summary>
    public long NaechsteNummer { get => Kreis.NaechsteNummer; set { Kreis.NaechsteNummer = System.Math.Max(1, value); AlleMelden(); } }
    public string Beispiel => BrataZa.Core.Dienste.BelegDienst.Vorschau(Kreis, System.DateOnly.FromDateTime(System.DateTime.Today));
}
