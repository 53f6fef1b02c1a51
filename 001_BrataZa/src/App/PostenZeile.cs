/*
 * Wraps a KalkPosten for the calculation grid. Setters write into the posten and call AlleMelden,
 * so the derived Vorschlag, status flags and texts are read again. Editing Bezeichnung or Einheit
 * replaces Ausweis with a suggestion from KalkulationDienst. Changing Menge or Einzelpreis to a
 * new value marks the posten as Ja. The Ausweis cell also accepts the NeueKategorie entry, which
 * raises an event instead of storing anything.
 */
using BrataZa.Core.Modelle;

namespace BrataZa.App;

/// <summary>Eine Zeile der Kalkulationstabelle — der Preisvorschlag wird live gerechnet.</summary>
public class PostenZeile(KalkPosten p) : Zeile
{
    public KalkPosten Posten { get; } = p;

    public string Gruppe { get => Posten.Gruppe; set { Posten.Gruppe = value ?? ""; AlleMelden(); } }
    public string Bezeichnung
    {
        get => Posten.Bezeichnung;
        set
        {
            Posten.Bezeichnung = value ?? "";
            // Kategorie aus Bezeichnung und Einheit vorschlagen
            AusweisSetzen(BrataZa.Core.Dienste.KalkulationDienst.AusweisVorschlag(
                Posten.Bezeichnung, Posten.Einheit));
            AlleMelden();
        }
    }
    /// <summary>
    /// Writing the same value returns early, so re-committing an unchanged cell does not force the
    /// status to Ja. Any real change marks the posten as considered.
    /// </summary>
    public decimal Menge { get => Posten.Menge; set { if (value == Posten.Menge) return; Posten.Menge = value; Posten.Status = PostenStatus.Ja; AlleMelden(); } }
    public string Einheit
    {
        get => Posten.Einheit;
        set
        {
            Posten.Einheit = value ?? "";
            // The suggestion is recomputed from the current Bezeichnung and Einheit, so an Ausweis
            // chosen by hand earlier is overwritten.
            AusweisSetzen(BrataZa.Core.Dienste.KalkulationDienst.AusweisVorschlag(
                Posten.Bezeichnung, Posten.Einheit));
            AlleMelden();
        }
    }
    public decimal Einzelpreis { get => Posten.Einzelpreis; set { if (value == Posten.Einzelpreis) return; Posten.Einzelpreis = value; Posten.Status = PostenStatus.Ja; AlleMelden(); } }
    public string Lieferant { get => Posten.Lieferant; set { Posten.Lieferant = value ?? ""; AlleMelden(); } }

    public PostenStatus Status { get => Posten.Status; set { Posten.Status = value; AlleMelden(); } }
    public bool IstOffen => Posten.Status == PostenStatus.Offen;
    public bool Entfaellt => Posten.Status == PostenStatus.Entfaellt;
    public bool IstJa => Posten.Status == PostenStatus.Ja;

    /// <summary>Menge × Einzelpreis, kaufmännisch auf Cent gerundet.</summary>
    public decimal Vorschlag => System.Math.Round(Posten.Menge * Posten.Einzelpreis, 2, System.MidpointRounding.AwayFromZero);

    /// <summary>
    /// Offen and any other status value both map to "offen".
    /// </summary>
    public string StatusText => Posten.Status switch
    {
        PostenStatus.Ja => "berücksichtigt",
        PostenStatus.Entfaellt => "entfällt",
        _ => "offen"
    };

    /// <summary>Hinweis zum Posten.</summary>
    public string Hinweis => Posten.Hinweis;

    /// <summary>Die Nummer beim Lieferanten.</summary>
    public string Artikelnummer => Posten.Artikelnummer;

    /// <summary>Lagerkategorie + Einheit.</summary>
    public object Ausweis
    {
        get => Posten.Ausweis;
        set
        {
            // Values that are neither an Ausweis nor NeueKategorie are ignored without
            // notification.
            if (value is Ausweis a) { AusweisSetzen(a); AlleMelden(); }
            else if (value is NeueKategorie)
            {
                // Sonderpunkt „neue Kategorie“: Zelle zurücksetzen, Anlegen anfordern
                Melden(nameof(Ausweis));
                // The notification just above makes the grid read back the unchanged Ausweis,
                // which resets the cell before subscribers are asked to create the category.
                NeueKategorieGewuenscht?.Invoke(this);
            }
        }
    }
    public event System.Action<PostenZeile>? NeueKategorieGewuenscht;

    /// <summary>Gesetzt für Posten, die der Endkunde sieht — sonst null.</summary>
    public BrataZa.Core.Modelle.Kalkulation? Kalk { get; init; }

    /// <summary>Was der Endkunde je Posten zahlt: Vorschlag × Gemeinkostenfaktor × Faktor + MwSt.</summary>
    public decimal EndkundeBrutto => Kalk == null
        ? 0
        : System.Math.Round(Vorschlag * Posten.GkFaktor * Kalk.Faktor * (1 + Kalk.MwStSatz / 100m),
                            2, System.MidpointRounding.AwayFromZero);

    /// <summary>
    /// Lets callers refresh the end-customer price, for example after Kalk changes. Worked example:
    /// Vorschlag 10.00, GkFaktor 1.2, Faktor 1.5 and MwStSatz 19 give 10 × 1.2 × 1.5 × 1.19 =
    /// 21.42.
    /// </summary>
    public void EndkundeMelden() => Melden(nameof(EndkundeBrutto));

    private void AusweisSetzen(Ausweis a)
    {
        Posten.Ausweis = a;
    }

    /// <summary>Sonderpunkt der Auswahlliste zum Anlegen einer neuen Kategorie.</summary>
    public sealed class NeueKategorie
    {
        /// <summary>
        /// A single shared instance, so the selection list holds exactly one such entry and it can
        /// be recognised by type.
        /// </summary>
        public static readonly NeueKategorie Eintrag = new();
    }
}
