namespace BrataZa.Core.Dienste;

/// <summary>
/// Wie schnell Mails aus einer Serie verschickt werden (für <see cref="MailVersand.SerieAsync"/>).
/// </summary>
public static class MailDrossel
{
    /// <summary>Pause zwischen zwei Mails, solange die Serie noch nicht gedrosselt wird.</summary>
    public static readonly TimeSpan Normal = TimeSpan.FromSeconds(2);
    /// <summary>Pause zwischen zwei Mails, sobald die Drosselung gilt.</summary>
    public static readonly TimeSpan Gedrosselt = TimeSpan.FromSeconds(36);
    /// <summary>Ab dieser laufenden Nummer einer Mail gilt die Drosselung.</summary>
    public const int OhneDrossel = 100;
    /// <summary>Nach so vielen Mails wird die Verbindung neu aufgebaut (mancher Anbieter trennt zu lange Sitzungen).</summary>
    public const int MailsJeVerbindung = 50;

    /// <summary>Wie lange vor dieser Mail (laufende Nummer, von 0 an) gewartet wird: zwischen zwei Sendevorgängen, die erste kommt immer ohne Pause.</summary>
    public static TimeSpan PauseVor(int nummer) =>
        nummer <= 0 ? TimeSpan.Zero : nummer >= OhneDrossel ? Gedrosselt : Normal;

    /// <summary>Ob die Mail mit dieser laufenden Nummer gedrosselt verschickt wird (ab <see cref="OhneDrossel"/>).</summary>
    public static bool IstGedrosselt(int nummer) => nummer >= OhneDrossel;

    /// <summary>Ungefähre Dauer der Serie: jede Mail plus die vor ihr liegende Pause. Nur für den Hinweis.</summary>
    public static TimeSpan Dauer(int anzahl)
    {
        var pausen = TimeSpan.Zero;
        // Starts at 1 because the first mail has no pause. Example: 101 mails give 99×2 s + 1×36 s
        // + 101 s = 335 s, about 6 minutes.
        for (var i = 1; i < anzahl; i++) pausen += PauseVor(i);
        return pausen + TimeSpan.FromSeconds(anzahl); // ~1 Sekunde fürs Senden je Mail
    }

    /// <summary>„etwa 5 Minuten“, „etwa 1 Stunde 5 Minuten“ — für „Bitte etwa 5 Minuten warten".</summary>
    public static string DauerText(int anzahl)
    {
        var dauer = Dauer(anzahl);
        // At least one minute is shown, even for 0 mails.
        var minuten = Math.Max(1, (int)Math.Ceiling(dauer.TotalMinutes));
        if (minuten < 60) return $"etwa {minuten} Minute{(minuten == 1 ? "" : "n")}";
        // Ab einer Stunde die Restminuten auf volle fünf Minuten aufrunden, damit der Hinweis
        // nicht als punktgenaue Vorhersage gelesen wird.
        var stunden = minuten / 60;
        // Rounds the remainder up to a multiple of five, e.g. 61 minutes gives 1 hour 5 minutes.
        var rest = (int)(Math.Ceiling((minuten % 60) / 5.0) * 5);
        // A remainder of 56 to 59 rounds to 60 and becomes a full hour: 119 minutes shows as 2
        // hours.
        if (rest == 60) { stunden++; rest = 0; }
        return $"etwa {stunden} Stunde{(stunden == 1 ? "" : "n")}" + (rest > 0 ? $" {rest} Minuten" : "");
    }
}
