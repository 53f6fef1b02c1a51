using BrataZa.Core.Modelle;

namespace BrataZa.Core.Dienste;

/// <summary>
/// Der Kalkulationsfaktor eines Artikels wird nicht reihum in jedem Artikel nachgezogen.
/// Für einen Artikel zählt, was im gepflegten Artikel steht; fehlt dort etwas, gilt die
/// Regel seiner Warengruppe; fehlt auch sie die Vorgabe in den Einstellungen.
///
/// Weicht ein einzelner Artikel von der Vorgabe ab, ist das eine bewusste Ausnahme.
/// </summary>
public static class PreisRechner
{
    public static decimal WirksamerFaktor(Artikel artikel, Einstellungen einstellungen)
        => artikel.Kalkulationsfaktor
           ?? artikel.Warengruppe?.Kalkulationsfaktor
           ?? einstellungen.StandardKalkulationsfaktor;

    public static decimal VorgabeFaktor(Artikel artikel, Einstellungen einstellungen)
        => artikel.Warengruppe?.Kalkulationsfaktor ?? einstellungen.StandardKalkulationsfaktor;

    public static bool WeichtVomStandardAb(Artikel artikel, Einstellungen einstellungen)
        => artikel.Kalkulationsfaktor != null
           && artikel.Kalkulationsfaktor != VorgabeFaktor(artikel, einstellungen);

    /// <summary>
    /// Der Endkundenpreis brutto; ein eingefrorener Preis gilt unverändert.
    /// </summary>
    public static decimal EndkundenpreisBrutto(Artikel artikel, Einstellungen einstellungen)
        => artikel.PreisEingefroren && artikel.EingefrorenerEndkundenpreis is decimal fest
            ? fest
            : EndkundenpreisBrutto(artikel, artikel.PreisGeschaeftskunde, einstellungen);

    /// <summary>
    /// Bei einem berechneten Artikel mit Einkaufspreis zählt der sichtbare Einkaufspreis,
    /// nicht der übergebene Geschäftskundenpreis.
    /// </summary>
    public static decimal EndkundenpreisBrutto(
        Artikel artikel,
        decimal geschaeftskundenpreis,
        Einstellungen einstellungen)
    {
        bool hatMetall = HatEdelmetall(artikel);
        decimal metallwert = hatMetall ? Metallwert(artikel, einstellungen) : 0m;

        decimal grundlage = !artikel.GkPreisManuell && artikel.Einkaufspreis is decimal ek && ek > 0
            ? ek
            : geschaeftskundenpreis;

        return EndkundenpreisBrutto(
            grundlage - metallwert,
            WirksamerFaktor(artikel, einstellungen),
            artikel.MwStSatz,
            einstellungen.EndkundenpreisAufrunden,
            metallwert,
            WirksamerMetallFaktor(artikel, einstellungen));
    }

    public static decimal EndkundenpreisBrutto(
        decimal netto, decimal faktor, decimal mwstSatz, bool aufrunden,
        decimal metallwert = 0m, decimal metallfaktor = 0m)
    {
        decimal roh = netto * faktor + metallwert * metallfaktor;
        decimal brutto = roh * (1 + mwstSatz / 100m);
        return aufrunden
            ? Math.Ceiling(Math.Round(brutto, 4))
            : Math.Round(brutto, 2, MidpointRounding.AwayFromZero);
    }

    // --- Geschäftskundenpreis aus dem Einkaufspreis ---
    //
    // Der Preis übernimmt den Einkaufspreis plus Aufschlag. Die Warengruppe trägt wie beim
    // Faktor nur die Vorgabe.

    /// <summary>
    /// Der für den Artikel wirksame Aufschlag: Artikel vor Warengruppe vor Vorgabe.
    /// </summary>
    public static decimal WirksamerGkAufschlag(Artikel artikel, Einstellungen einstellungen)
        => artikel.GkAufschlag
           ?? artikel.Warengruppe?.GkAufschlag
           ?? einstellungen.StandardGkAufschlag;

    /// <summary>
    /// Der vorgegebene Aufschlag: der der Warengruppe, sonst der Standard.
    /// </summary>
    public static decimal VorgabeGkAufschlag(Artikel artikel, Einstellungen einstellungen)
        => artikel.Warengruppe?.GkAufschlag ?? einstellungen.StandardGkAufschlag;

    /// <summary>
    /// Einkaufspreis plus Aufschlag, kaufmännisch auf den Cent gerundet.
    /// </summary>
    public static decimal GeschaeftskundenpreisAusEinkauf(decimal einkaufspreis, decimal gkAufschlag)
        => Math.Round(einkaufspreis * (1 + gkAufschlag / 100m), 2, MidpointRounding.AwayFromZero);

    /// <summary>
    /// Setzt den Geschäftskundenpreis nach den aktuellen Einstellungen, soweit er berechnet
    /// wird. Eingefrorene Preise bleiben unangetastet.
    /// </summary>
    public static void GeschaeftskundenpreisAktualisieren(Artikel artikel, Einstellungen einstellungen)
    {
        if (artikel.PreisEingefroren) return;

        bool hatMetall = HatEdelmetall(artikel);

        // Ein manueller Preis von 0,00 € neben einem Einkaufspreis wird wieder berechnet.
        if (GkNullNebenEinkauf(artikel.GkPreisManuell,
                hatMetall ? artikel.GkOhneMetall : artikel.PreisGeschaeftskunde,
                artikel.Einkaufspreis))
            artikel.GkPreisManuell = false;

        decimal metall = hatMetall ? Metallwert(artikel, einstellungen) : 0m;

        if (hatMetall && artikel.Einkaufspreis is decimal ekGesamt)
        {
            // Der Einkaufsanteil ohne Edelmetall bleibt, solange sich der Einkaufspreis nicht
            // geändert hat; sonst wird er aus dem Einkaufspreis abzüglich Metallwert bestimmt.
            if (artikel.EkBasis != ekGesamt || artikel.EkOhneMetall == null)
                artikel.EkOhneMetall = ekGesamt - metall;
            artikel.Einkaufspreis = artikel.EkOhneMetall!.Value + metall;
            artikel.EkBasis = artikel.Einkaufspreis;
        }
        else if (artikel.Einkaufspreis == null)
        {
            // Ohne Einkaufspreis gibt es keinen Einkaufsanteil ohne Edelmetall.
            artikel.EkOhneMetall = null;
            artikel.EkBasis = null;
        }

        if (!artikel.GkPreisManuell && artikel.Einkaufspreis is decimal ek)
        {
            decimal gk = GeschaeftskundenpreisAusEinkauf(ek, WirksamerGkAufschlag(artikel, einstellungen));
            artikel.PreisGeschaeftskunde = gk;
            if (hatMetall) artikel.GkOhneMetall = gk - metall;
        }
        else if (hatMetall)
            artikel.PreisGeschaeftskunde = artikel.GkOhneMetall + metall;
    }

    /// <summary>
    /// Ein 0,00 €-Preis neben einem Einkaufspreis ist im manuellen Modus kein gewollter Preis.
    /// Ohne Einkaufspreis gibt es nichts zu berechnen und der 0,00-€-Preis bleibt stehen.
    /// </summary>
    public static bool GkNullNebenEinkauf(bool gkManuell, decimal? gkEingabe, decimal? einkaufspreis)
        => gkManuell
           && (gkEingabe == null || gkEingabe == 0)
           && einkaufspreis is decimal ek && ek > 0;

    public static bool HatEdelmetall(Artikel a)
        => a.FeinGold > 0 || a.FeinSilber > 0 || a.FeinPlatin > 0 || a.FeinPalladium > 0;

    public static decimal Metallwert(Artikel a, Einstellungen e)
        => Math.Round(
            (a.FeinGold * e.KursGold
             + a.FeinSilber * e.KursSilber
             + a.FeinPlatin * e.KursPlatin
             + a.FeinPalladium * e.KursPalladium) * (1 + e.MetallAufschlag / 100m),
            2, MidpointRounding.AwayFromZero);

    /// <summary>Preis-Kalkulationsfaktor für den Metallanteil. Ist konfigurierbar; sonst gilt der allgemeine Artikelfaktor.</summary>
    public static decimal WirksamerMetallFaktor(Artikel a, Einstellungen e)
        => e.MetallFaktorEndkunde is { } f ? f : WirksamerFaktor(a, e);

    /// <summary>Welche Metalle eines Artikels keinen Kurs haben — ohne den Kurs lautet das
    /// Ergebnis zu Unrecht 0,00 €, statt dass gewarnt wird.</summary>
    public static System.Collections.Generic.List<string> FehlendeKurse(Artikel a, Einstellungen e)
    {
        var fehlend = new System.Collections.Generic.List<string>();
        if (a.FeinGold > 0     && e.KursGold <= 0)     fehlend.Add("Gold");
        if (a.FeinSilber > 0   && e.KursSilber <= 0)   fehlend.Add("Silber");
        if (a.FeinPlatin > 0   && e.KursPlatin <= 0)   fehlend.Add("Platin");
        if (a.FeinPalladium > 0 && e.KursPalladium <= 0) fehlend.Add("Palladium");
        return fehlend;
    }
    /// <summary>Friert den aktuellen Endkundenpreis mit Zeitpunkt ein.</summary>
    public static void Einfrieren(Artikel artikel, Einstellungen einstellungen)
    {
        if (artikel.PreisEingefroren) return;
        artikel.EingefrorenerEndkundenpreis = EndkundenpreisBrutto(artikel, einstellungen);
        artikel.PreisEingefroren = true;
        artikel.EingefrorenAm = DateTime.Now;
    }

    /// <summary>Freigabe nimmt auch den eingefrorenen Betrag weg und rechnet den
    /// Geschäftskundenpreis nach den aktuellen Einstellungen neu.</summary>
    public static void Freigeben(Artikel artikel, Einstellungen einstellungen)
    {
        if (!artikel.PreisEingefroren) return;
        artikel.PreisEingefroren = false;
        artikel.EingefrorenerEndkundenpreis = null;
        artikel.EingefrorenAm = null;
        GeschaeftskundenpreisAktualisieren(artikel, einstellungen);
    }
    /// <summary>Sucht den Kalkulationsfaktor, mit dem der Artikel genau den gewünschten
    /// Endkundenpreis erreicht — mit möglichst wenigen, höchstens acht Nachkommastellen.
    /// null, wenn sich kein Faktor ergibt. Der Faktor des Artikels bleibt unverändert.</summary>
    public static decimal? FaktorFuerEndkundenpreis(
        Artikel artikel, Einstellungen einstellungen, decimal zielBrutto)
    {
        decimal Preis(decimal n)
        {
            artikel.Kalkulationsfaktor = n;
            return EndkundenpreisBrutto(artikel, artikel.PreisGeschaeftskunde, einstellungen);
        }

        if (zielBrutto <= 0) return null;
        decimal metall = HatEdelmetall(artikel) ? Metallwert(artikel, einstellungen) : 0m;
        decimal basis = (!artikel.GkPreisManuell && artikel.Einkaufspreis is decimal ek && ek > 0)
            ? ek : artikel.PreisGeschaeftskunde;
        decimal brutto = zielBrutto / (1 + artikel.MwStSatz / 100m);
        decimal roh;
        if (einstellungen.MetallFaktorEndkunde is decimal mf && metall > 0)
        {
            decimal ohneMetall = basis - metall;
            if (ohneMetall <= 0) return null;
            roh = (brutto - metall * mf) / ohneMetall;
        }
        else
        {
            if (basis <= 0) return null;
            roh = brutto / basis;
        }
        if (roh <= 0) return null;

        decimal? alt = artikel.Kalkulationsfaktor;
        try
        {
            for (int n = 1; n <= 8; n++)
            {
                decimal rund = Math.Round(roh, n, MidpointRounding.AwayFromZero);
                if (rund > 0 && Preis(rund) == zielBrutto) return rund;

                decimal unten = Math.Floor(roh * Pow10(n)) / Pow10(n);
                if (unten > 0 && Preis(unten) == zielBrutto) return unten;
            }

            return Math.Floor(roh * 100_000_000m) / 100_000_000m;
        }
        finally { artikel.Kalkulationsfaktor = alt; }
    }

    private static decimal Pow10(int n)
    {
        decimal p = 1;
        for (int i = 0; i < n; i++) p *= 10;
        return p;
    }

    public static decimal EndkundenpreisNetto(Artikel artikel, Einstellungen einstellungen)
        => Math.Round(
            EndkundenpreisBrutto(artikel, einstellungen) / (1 + artikel.MwStSatz / 100m),
            2, MidpointRounding.AwayFromZero);
}
