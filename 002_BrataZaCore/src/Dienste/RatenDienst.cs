namespace BrataZa.Core.Dienste;

/// <summary>
/// Zahlungsplan zu einem Beleg: Ratenzahlung mit fester Zahl von Raten und einem Jahreszins,
/// Annuität mit Zins- und Tilgungsanteil je Monatsrate.
/// Rein, ohne Datenbank.
/// </summary>
public static class RatenDienst
{
    /// <summary>Erste Rate: Ratenbeginn des Belegs oder, wenn keiner angegeben ist, der Erste des Folgemonats.</summary>
    public static DateOnly ErsteRate(Modelle.Beleg b) =>
        b.RatenBeginn ?? new DateOnly(b.Datum.Year, b.Datum.Month, 1).AddMonths(1);

    /// <summary>
    /// Amount is the gross total of the voucher; the count, rate and first due date come from the
    /// voucher's instalment fields.
    /// </summary>
    public static List<Rate> Plan(Modelle.Beleg b) =>
        Plan(BelegDienst.Berechnen(b).Brutto, b.RatenAnzahl, b.RatenZins, ErsteRate(b));

    public static List<Rate> Plan(decimal betrag, int anzahl, decimal zinsProJahr, DateOnly erste)
    {
        var plan = new List<Rate>();
        if (anzahl <= 0 || betrag <= 0m) return plan;       // keine sinnvolle Vereinbarung

        // Annual rate in percent divided by 12 months and by 100, so 6 % gives 0.005 per month.
        decimal i = zinsProJahr / 1200m;                    // Monatszinssatz
        decimal annuitaet;
        if (i == 0m)
            annuitaet = Math.Round(betrag / anzahl, 2, MidpointRounding.AwayFromZero);
        else
        {
            // Discount factor (1+i)^-n is computed in double because decimal has no fractional
            // power; 0.005 over 12 months gives about 0.9419.
            decimal faktor = (decimal)Math.Pow(1d + (double)i, -anzahl);
            // Annuity formula: 1000 € at 6 % over 12 months gives 1000 · 0.005 / 0.0581 ≈ 86.07 €.
            annuitaet = Math.Round(betrag * i / (1m - faktor), 2, MidpointRounding.AwayFromZero);
        }

        decimal restschuld = betrag;
        for (int n = 1; n <= anzahl; n++)
        {
            // Interest is taken on the remaining debt before this month's repayment, so it shrinks
            // from rate to rate.
            var zinsen = Math.Round(restschuld * i, 2, MidpointRounding.AwayFromZero);
            // Letzte Rate zahlt den Rest glatt: die gerundeten Annuitäten summieren sich sonst leicht
            // auf ein paar Cent daneben, und der Plan soll am Ende exakt aufgehen.
            decimal tilgung = n == anzahl ? restschuld : Math.Min(annuitaet - zinsen, restschuld);
            restschuld -= tilgung;
            // Due dates step by whole months from the first instalment; the amount is repayment
            // plus interest.
            plan.Add(new Rate(n, erste.AddMonths(n - 1), tilgung + zinsen, zinsen));
        }
        return plan;
    }

    /// <summary>
    /// Effektiver Jahreszins bei monatlicher Zahlung: (1 + simpel/12)^12 − 1. Bei 6 % Sollzins sind das
    /// 6,17 %.
    /// </summary>
    public static decimal Effektivzins(decimal zinsProJahr)
    {
        if (zinsProJahr <= 0m) return 0m;
        // Double is used for the twelfth power; the result goes back to decimal only for rounding.
        double j = (double)zinsProJahr / 1200d;
        return Math.Round((decimal)(Math.Pow(1d + j, 12) - 1d) * 100m, 2, MidpointRounding.AwayFromZero);
    }

    /// <summary>
    /// Kurztext zum Anzeigen: „12 Raten zu je 85,61 €, ab 01.07.2025  ·  Zinsen 27,32 €, zusammen
    /// 1.027,32 €“. Mit einer abweichenden letzten Rate wird die mit angegeben.
    /// </summary>
    public static string Kurztext(Modelle.Beleg b)
    {
        var plan = Plan(b);
        if (plan.Count == 0) return "";
        var erste = plan[0]; var letzte = plan[^1];
        var t = $"{plan.Count} Raten zu je {erste.Betrag:N2} €"
              + (letzte.Betrag != erste.Betrag ? $", letzte {letzte.Betrag:N2} €" : "")
              + $", ab {erste.Faellig:dd.MM.yyyy}";
        decimal zinsen = plan.Sum(r => r.Zinsen);
        if (zinsen > 0m)
            t += $"  ·  Zinsen {zinsen:N2} €, zusammen {plan.Sum(r => r.Betrag):N2} €";
        return t;
    }
}
