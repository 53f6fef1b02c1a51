/*
 * Binds one KalkPosten of a calculation to an editable row. Its string properties parse and format
 * German numbers and write straight into Posten. Every change raises PropertyChanged with no name,
 * so all bound values refresh, and then raises Geaendert so the owner can recompute. Editing
 * Bezeichnung or Einheit replaces the Ausweis with KalkulationDienst's suggestion. A new Menge or
 * Einzelpreis marks the Posten as Ja. Choosing an entry without a Wert raises
 * NeueKategorieGewuenscht and leaves Posten unchanged.
 */
using System.ComponentModel;
using System.Globalization;
using Avalonia.Media;
using BrataZa.Core.Dienste;
using BrataZa.Core.Modelle;

namespace BrataZa.Mac;

/// <summary>Eine Zeile, die zum Auswählen steht. Wert null = fordert eine neue Kategorie an.</summary>
public record KalkAusweisEintrag(Ausweis? Wert, string Text)
{
    public override string ToString() => Text;
}

/// <summary>Ansichtszeile einer Ausweisart.</summary>
public record KalkAusweisartEintrag(Ausweisart Wert, string Text)
{
    public override string ToString() => Text;
}

public class KalkPostenZeile : INotifyPropertyChanged
{
    private static readonly CultureInfo De = new("de-DE");

    /// <summary>
    /// Empty after construction, so AusweisGewaehlt finds nothing until the owner assigns
    /// AusweisListe.
    /// </summary>
    private IReadOnlyList<KalkAusweisEintrag> _ausweisListe;

    public KalkPostenZeile(KalkPosten p, Kalkulation kalk)
    {
        Posten = p;
        Kalk = kalk;
        _ausweisListe = [];
    }

    public KalkPosten Posten { get; }
    public Kalkulation Kalk { get; }

    public event PropertyChangedEventHandler? PropertyChanged;
    /// <summary>Wird bei jeder Änderung gefeuert.</summary>
    public event Action? Geaendert;

    /// <summary>Fordert für die Position eine neue Kategorie an.</summary>
    public event Action<KalkPostenZeile>? NeueKategorieGewuenscht;

    public string? Artikelnummer => Posten.Artikelnummer;
    public string Bezeichnung
    {
        get => Posten.Bezeichnung;
        set
        {
            Posten.Bezeichnung = value ?? "";
            // Der Ausweis folgt dem Vorschlag aus Bezeichnung und Einheit.
            Posten.Ausweis = KalkulationDienst.AusweisVorschlag(Posten.Bezeichnung, Posten.Einheit);
            AlleMelden();
        }
    }

    public string Menge
    {
        // "0.###" keeps up to three decimals and drops trailing zeros, so 2.5 shows as "2,5".
        get => Posten.Menge.ToString("0.###", De);
        set
        {
            var wert = PositionZeile.Zahl(value);
            // Unparseable or unchanged input still refreshes the bindings, so the cell falls back
            // to the stored value. The status is left as it was.
            if (wert is null || wert == Posten.Menge) { AlleMelden(); return; }
            Posten.Menge = wert.Value;
            Posten.Status = PostenStatus.Ja;
            AlleMelden();
        }
    }

    public string Einheit
    {
        get => Posten.Einheit;
        set
        {
            Posten.Einheit = value ?? "";
            Posten.Ausweis = KalkulationDienst.AusweisVorschlag(Posten.Bezeichnung, Posten.Einheit);
            AlleMelden();
        }
    }

    public string Einzelpreis
    {
        // "N2" adds group separators and two decimals, so 1234.5 shows as "1.234,50".
        get => Posten.Einzelpreis.ToString("N2", De);
        set
        {
            var wert = PositionZeile.Zahl(value);
            if (wert is null || wert == Posten.Einzelpreis) { AlleMelden(); return; }
            Posten.Einzelpreis = wert.Value;
            Posten.Status = PostenStatus.Ja;
            AlleMelden();
        }
    }

    public string Lieferant
    {
        get => Posten.Lieferant;
        set { Posten.Lieferant = value ?? ""; AlleMelden(); }
    }

    public PostenStatus Status
    {
        get => Posten.Status;
        set { Posten.Status = value; AlleMelden(); }
    }

    public bool IstOffen => Posten.Status == PostenStatus.Offen;
    public bool Entfaellt => Posten.Status == PostenStatus.Fehlt;
    public bool IstJa => Posten.Status == PostenStatus.Ja;

    /// <summary>Netto-Vorschlag: Menge mal Einzelpreis, kaufmännisch auf Cent gerundet.</summary>
    private decimal VorschlagWert => decimal.Round(Posten.Menge * Posten.Einzelpreis, 2, MidpointRounding.AwayFromZero);

    /// <summary>
    /// The product is rounded away from zero at the midpoint: 3 × 0,335 = 1,005 becomes "1,01".
    /// EndkundeBrutto multiplies this rounded value by GkFaktor, the calculation's Faktor and 1 +
    /// MwStSatz/100, then rounds again.
    /// </summary>
    public string Vorschlag => VorschlagWert.ToString("N2", De);

    /// <summary>Dieselbe Position, wie sie im Endkunden-Brutto der Kalkulation eingeht.</summary>
    public string EndkundeBrutto => decimal.Round(
            VorschlagWert * Posten.GkFaktor * Kalk.Faktor * (1 + Kalk.MwStSatz / 100m), 2, MidpointRounding.AwayFromZero)
        .ToString("N2", De);

    public IReadOnlyList<KalkAusweisEintrag> AusweisListe
    {
        get => _ausweisListe;
        set
        {
            _ausweisListe = value;
            Melden(nameof(AusweisListe));
            // AusweisGewaehlt is looked up in the list, so it is announced too and the selection
            // can appear once a list arrives.
            Melden(nameof(AusweisGewaehlt));
        }
    }

    public KalkAusweisEintrag AusweisGewaehlt
    {
        // Returns the entry whose Wert equals Posten.Ausweis. If none matches, the result is null
        // despite the declared type.
        get => _ausweisListe.FirstOrDefault(a => a.Wert == Posten.Ausweis)!;
        set
        {
            if (value == null) return;
            if (value.Wert is not { } ausweis)
            {
                // Ohne Wert: Auswahl zurücksetzen und eine neue Kategorie anfordern.
                Melden(nameof(AusweisGewaehlt));
                NeueKategorieGewuenscht?.Invoke(this);
                return;
            }
            // Choosing the current Ausweis again changes nothing and raises no events.
            if (ausweis == Posten.Ausweis) return;
            Posten.Ausweis = ausweis;
            AlleMelden();
        }
    }

    /// <summary>
    /// Sets the Ausweis without checking AusweisListe, then refreshes and raises Geaendert like any
    /// edit.
    /// </summary>
    public void AusweisSetzen(Ausweis a)
    {
        Posten.Ausweis = a;
        AlleMelden();
    }

    /// <summary>
    /// Offen rows get a tinted background and Fehlt rows get muted text. Both follow Status and
    /// refresh through AlleMelden.
    /// </summary>
    public IBrush Hintergrund => IstOffen ? OffenTon : Brushes.Transparent;
    public IBrush Vordergrund => Entfaellt ? Leise : Normal;

    /// <summary>Meldet nur den Endkunden-Wert neu.</summary>
    public void EndkundeMelden() => Melden(nameof(EndkundeBrutto));

    private void Melden(string name)
        => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));

    // Meldet alle Eigenschaften neu und gibt die Änderung weiter.
    private void AlleMelden()
    {
        // A null property name tells bindings that every property may have changed, which covers
        // derived values such as Vorschlag, EndkundeBrutto and Hintergrund.
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(null));
        Geaendert?.Invoke();
    }

    private static readonly IBrush OffenTon = new SolidColorBrush(Color.Parse("#F6EBD3"), 1);
    private static readonly IBrush Leise = new SolidColorBrush(Color.Parse("#5E6670"), 1);
    private static readonly IBrush Normal = new SolidColorBrush(Color.Parse("#1B1F24"), 1);
}
