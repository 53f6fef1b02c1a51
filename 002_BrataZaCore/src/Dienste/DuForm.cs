using System.Text.RegularExpressions;

namespace BrataZa.Core.Dienste;

/// <summary>
/// Rechnet einen förmlich geschriebenen Text so um, dass ihn jemand schreibt,
/// der den Kunden duzt.
///
/// Nicht stumpf: "Sie" wird zu "du", aber "Ihnen" zu "dir", zu "dich" und zu
/// "dein" – und an das zugehörige Verb kommt die Endung der zweiten Person. Das Ganze
/// per Suchen-und-Ersetzen zu machen wäre maschineller Mist; die Endung muss
/// zum Fall passen.
///
/// Zwei heikle Stellen:
///  1. Steht direkt vor "Sie" ein Verb ("Kontaktieren Sie", "können Sie"), wird dieses
///     Verb umgeformt – als Aufforderung zum Imperativ, sonst zur zweiten Person.
///  2. Sonst wird das Verb hinter "Sie" gesucht. Nach einer Konjunktion oder einem
///     Relativpronomen (was/wenn/dass/die) steht das Verb am Ende des Nebensatzes.
/// </summary>
public static partial class DuForm
{
    /// <summary>
    /// Applied by plain substring replacement before any pronoun handling, so an informal text
    /// never still carries a formal closing; they run in list order.
    /// </summary>
    private static readonly (string Von, string Nach)[] Redewendungen =
    [
        ("Mit freundlichen Grüßen", "Viele Grüße"),
        ("Mit freundlichem Gruß", "Viele Grüße"),
        ("Freundliche Grüße", "Viele Grüße"),
        ("Sehr geehrte Damen und Herren,", "Hallo,"),
    ];

    /// <summary>Wörter, nach denen kein Verb kommt.</summary>
    private static readonly HashSet<string> Praepositionen =
        ["für", "an", "auf", "um", "über", "gegen", "ohne", "durch"];

    /// <summary>Wörter, nach denen kein Verb kommt (eingeleitete Nebensätze).</summary>
    private static readonly HashSet<string> Konjunktionen =
        ["was", "wenn", "dass", "ob", "weil", "damit", "falls", "sobald",
         "wie", "wo", "bevor", "nachdem", "als", "sofern", "die", "der", "das", "den",
         "welche", "soweit", "solange", "bis"]; // relativ: "an die Firma, die Sie angegeben"

    /// <summary>Verben, die vor "Sie" als Aufforderung gelten.</summary>
    private static readonly HashSet<string> Befehlsverben =
    [
        "teilen", "geben", "rufen", "melden", "überweisen", "beachten", "prüfen",
        "kontaktieren", "senden", "schicken", "bestätigen", "zögern", "wenden", "sprechen",
        "besuchen", "lassen", "schauen", "kommen", "betrachten", "nehmen", "vereinbaren",
        "bringen", "antworten"
    ];

    /// <summary>Wörter, nach denen kein Imperativ folgt – eine Aufforderung steht nicht nach "sollten".</summary>
    private static readonly HashSet<string> NieBefehl =
    [
        "sollten", "könnten", "würden", "hätten", "wären", "müssten", "dürften", "möchten",
        "können", "müssen", "dürfen", "wollen", "sollen", "werden", "sind", "haben", "wissen",
        "falls"
    ];

    /// <summary>Wörter, die von der Endung her wie Verben wirken, es aber nicht sind.</summary>
    private static readonly HashSet<string> KeineVerben =
    [
        "einen", "keinen", "meinen", "seinen", "ihren", "unseren", "unsren", "eigenen", "allen",
        "vielen", "neuen", "guten", "gern", "gerne", "den", "denen", "diesen", "jeden", "welchen",
        "anderen", "weiteren", "folgenden", "genannten", "angegebenen", "zuzüglich", "oben",
        "unten", "morgen", "wegen", "eben", "zwischen", "binnen", "innen", "außen", "dem", "zusammen",
        "sehen"
    ];

    /// <summary>Unregelmäßige Formen der zweiten Person Singular.</summary>
    private static readonly Dictionary<string, string> ZweitePersonUnregelmaessig = new()
    {
        ["sind"] = "bist", ["haben"] = "hast", ["werden"] = "wirst", ["können"] = "kannst",
        ["müssen"] = "musst", ["dürfen"] = "darfst", ["wollen"] = "willst", ["möchten"] = "möchtest",
        ["mögen"] = "magst", ["wissen"] = "weißt", ["sollen"] = "sollst", ["erhalten"] = "erhältst",
        ["behalten"] = "behältst", ["halten"] = "hältst", ["geben"] = "gibst", ["nehmen"] = "nimmst",
        ["sehen"] = "siehst", ["lesen"] = "liest", ["lassen"] = "lässt", ["tragen"] = "trägst",
        ["fahren"] = "fährst", ["sprechen"] = "sprichst", ["helfen"] = "hilfst", ["vergessen"] = "vergisst",
        ["laufen"] = "läufst", ["essen"] = "isst", ["treffen"] = "triffst", ["empfehlen"] = "empfiehlst",
        ["gefallen"] = "gefällst", ["entscheiden"] = "entscheidest"
    };

    /// <summary>Unregelmäßige Imperative.</summary>
    private static readonly Dictionary<string, string> ImperativUnregelmaessig = new()
    {
        ["geben"] = "gib", ["nehmen"] = "nimm", ["sprechen"] = "sprich", ["sehen"] = "sieh",
        ["lesen"] = "lies", ["helfen"] = "hilf", ["vergessen"] = "vergiss", ["sein"] = "sei",
        ["sind"] = "sei", ["haben"] = "hab", ["werden"] = "werde", ["empfehlen"] = "empfiehl",
        ["treffen"] = "triff", ["kommen"] = "komm", ["lassen"] = "lass"
    };

    /// <summary>
    /// Takes a formal German text and returns it in the informal form; null or empty input comes
    /// back unchanged.
    /// </summary>
    public static string Umstellen(string text)
    {
        if (string.IsNullOrEmpty(text)) return text;

        // Erst die festen Wendungen.
        foreach (var (von, nach) in Redewendungen)
            text = text.Replace(von, nach);

        // Without a formal pronoun there is nothing further to do, and the set phrases have
        // already been replaced.
        if (!Pronomen().IsMatch(text)) return text;

        // Splits into alternating letter runs and non-letter runs, so concatenating the parts
        // gives back the exact text with every space and punctuation mark.
        var teile = Woerter().Matches(text).Select(m => m.Value).ToList();

        for (int i = 0; i < teile.Count; i++)
        {
            switch (teile[i])
            {
                case "Ihnen":
                    // A capital letter is kept only at a sentence start, because "Ihnen" is
                    // capitalised mid-sentence only out of politeness.
                    teile[i] = Gross("dir", Satzanfang(teile, i));
                    break;
                case "Ihr":
                    teile[i] = Gross("dein", Satzanfang(teile, i));
                    break;
                case "Ihren" or "Ihrem" or "Ihrer" or "Ihres" or "Ihre":
                    // die Endung mitnehmen: "Ihrem Vertrag" → "deinem Vertrag"
                    teile[i] = Gross("dein" + teile[i][3..], Satzanfang(teile, i));
                    break;
                case "Sie":
                    Sie(teile, i);
                    break;
            }
        }

        return string.Concat(teile);
    }

    /// <summary>"Sie" – samt dem Verb, das dazugehört.</summary>
    private static void Sie(List<string> t, int i)
    {
        int prev = VorigesWort(t, i);
        bool anfang = Satzanfang(t, i);

        // Nach einer Präposition steht "Sie" im Akkusativ: "für Sie" → "für dich".
        if (prev >= 0 && !Satzanfang(t, i) && Praepositionen.Contains(t[prev].ToLowerInvariant()))
        {
            t[i] = "dich";
            return;
        }

        // Steht direkt vor "Sie" ein Verb, wird dieses umgeformt:
        // "Kontaktieren Sie" → "Kontaktiere", "können Sie" → "kannst du".
        if (prev >= 0 && !anfang && IstVerb(t[prev]))
        {
            // Mit "wir" vor dem Verb ist "Sie" das Objekt: "wir kontaktieren Sie" → "wir kontaktieren dich".
            int vor_verb = VorigesWort(t, prev);
            if (vor_verb >= 0 && t[vor_verb].Equals("wir", StringComparison.OrdinalIgnoreCase))
            {
                t[i] = "dich";
                return;
            }

            // Only a verb that starts the sentence or is lowercase counts, so a capitalised noun
            // ending in -en before "Sie" is not turned into a verb.
            if (Satzanfang(t, prev) || char.IsLower(t[prev][0]))
            {
                // Eine Frage wird nie zum Imperativ.
                bool ist_frage = IstFrage(t, i);

                // "bitte" vor dem Verb oder nach "Sie" macht es zur Aufforderung.
                int nach = VorigesWort(t, prev);
                // Looks at the word before the verb, for example "Bitte kontaktieren Sie" as a
                // request.
                bool ist_bitte_befehl = nach >= 0 && t[nach].Equals("bitte", StringComparison.OrdinalIgnoreCase);

                int next_word = NaechstesWort(t, i);
                if (next_word >= 0 && t[next_word].Equals("bitte", StringComparison.OrdinalIgnoreCase))
                    ist_bitte_befehl = true;

                // Imperativ: nach "sollten"/"könnten"/... steht keiner.
                bool ist_befehl = !ist_frage && !NieBefehl.Contains(t[prev].ToLowerInvariant())
                    && (ist_bitte_befehl
                        || Satzanfang(t, prev)
                        || Befehlsverben.Contains(t[prev].ToLowerInvariant()));

                // Ursprüngliche Groß-/Kleinschreibung merken
                bool war_gross = char.IsUpper(t[prev][0]);

                // In the imperative "Sie" disappears completely, so that "Senden Sie uns" becomes
                // "Sende uns".
                if (ist_befehl)
                {
                    t[prev] = Gross(Imperativ(t[prev].ToLowerInvariant()), war_gross);
                    // The part is left as an empty string instead of being removed, so the indices
                    // of the later parts stay valid while the loop runs.
                    t[i] = ""; // Sie entfernen ("Kontaktieren Sie" → "Kontaktiere")
                    // Auch das Leerzeichen VOR Sie entfernen
                    if (i - 1 >= 0 && t[i - 1] == " ")
                        t[i - 1] = "";
                }
                else
                {
                    // Not a request (for example after "können", or in a question), so the verb
                    // takes the second person and "du" follows it: "können Sie" becomes "kannst
                    // du".
                    t[prev] = Gross(ZweitePerson(t[prev].ToLowerInvariant()), war_gross);
                    t[i] = "du";
                }

                // "sich" mitnehmen: "Wenden Sie sich" → "Wende dich"
                if (next_word >= 0 && t[next_word] == "sich")
                {
                    // Only an exactly lowercase "sich" that directly follows "Sie" in the same
                    // clause is changed.
                    t[next_word] = "dich";
                }

                return;
            }
        }

        // Die Verbstelle: das nächste Wort, das eine (kleingeschriebene) Verbform sein kann.
        bool konjunktion = prev >= 0 && !anfang && Konjunktionen.Contains(t[prev].ToLowerInvariant());
        // After a conjunction or relative pronoun the loop keeps the last verb candidate of the
        // clause, because in a subordinate clause the finite verb comes last.
        int verb = -1;

        for (int j = i + 1; j < t.Count; j++)
        {
            if (!IstWort(t[j]))
            {
                // Stops at a sentence end or a comma. A later clause is not changed, and "du" may
                // then stand without an adjusted verb.
                if (Satzende().IsMatch(t[j])) break;          // Satzende ohne Verb:
                if (t[j].Contains(',')) break;                // Relativsatz/Einschub bleibt stehen,
                continue;                                     // Leerzeichen überspringen
            }
            if (char.IsLower(t[j][0]) && IstVerb(t[j]))
            {
                verb = j;
                if (konjunktion) continue;                    // "was Sie angegeben haben" → das Verb weiter hinten
                break;
            }
            // Outside subordinate clauses at most one word may stand between "Sie" and the verb;
            // with j > i + 2 the search ends after the second part.
            if (!konjunktion && j > i + 2) break;             // eine Artikel- o.ä. Lücke ist erlaubt, mehr nicht
        }

        // "Sie" is always capitalised, so only the sentence start decides whether "Du" is
        // capitalised.
        t[i] = Gross("du", anfang);

        // "sich" mitnehmen: "wenn Sie sich melden" → "wenn du dich meldest"
        int naechstes = NaechstesWort(t, i);
        if (naechstes >= 0 && t[naechstes] == "sich")
            t[naechstes] = "dich";

        if (verb >= 0)
            t[verb] = ZweitePerson(t[verb]);

        // Kein Verb gefunden: bewusst nichts anhängen – ein erfundenes Verb wäre Murks.
    }

    /// <summary>Imperativ (Aufforderung): „haben → hab", „geben → gib", „prüfen → prüfe"</summary>
    private static string Imperativ(string verb)
    {
        // Unregelmäßige Imperative
        if (ImperativUnregelmaessig.TryGetValue(verb, out var unregelmaessig))
            return unregelmaessig;
        
        // Verben auf -ern/-eln: nur das n weg ("ändern" → "ändere")
        if (verb.EndsWith("ern") || verb.EndsWith("eln"))
            return verb[..^1] + "e";

        // Regelmäßige Imperative: -en → -e
        if (verb.EndsWith("en"))
            return verb[..^2] + "e";

        // A word without an -en ending stays unchanged.
        return verb;
    }

    /// <summary>Zweite Person Singular: „haben → hast", „kontaktieren → kontaktierst", „prüfen → prüfst"</summary>
    private static string ZweitePerson(string verb)
    {
        // Unregelmäßige Verben
        if (ZweitePersonUnregelmaessig.TryGetValue(verb, out var unregelmaessig))
            return unregelmaessig;

        // Verben auf -ern/-eln: immer -st, nie -est ("ändern" → "änderst")
        // Der Bindevokal steht schon im Wortstamm.
        if (verb.EndsWith("ern") || verb.EndsWith("eln"))
            return verb[..^1] + "st";

        // Alle anderen: -en → -st
        if (verb.EndsWith("en"))
        {
            // Stamm-Endung beachten: 
            // -d, -t, -chn, -ffn -> +est
            // -s, -ß, -z, -x -> +t
            var stamm = verb[..^2];
            // Stems ending in -d, -t, -chn or -ffn take a linking e, for example "antworten"
            // becomes "antwortest" and "öffnen" becomes "öffnest".
            if (stamm.EndsWith('d') || stamm.EndsWith('t') || stamm.EndsWith("chn") || stamm.EndsWith("ffn"))
            {
                return stamm + "est";
            }
            else if (stamm.EndsWith('s') || stamm.EndsWith('ß') || stamm.EndsWith('z') || stamm.EndsWith('x'))
            {
                // Stems ending in a hissing sound take only -t, for example "reisen" becomes
                // "reist".
                return stamm + "t";
            }
            else
            {
                return stamm + "st";
            }
        }

        return verb;
    }

    /// <summary>Kann dieses Wort eine Verbform sein (Infinitiv bzw. Plural)?</summary>
    private static bool IstVerb(string w)
    {
        string low = w.ToLowerInvariant();
        // Wörter auf -en, die keine Verben sind
        if (KeineVerben.Contains(low)) return false;
        // A rough guess based only on the ending. Many nouns and adjectives end in -en too, which
        // is why KeineVerben is checked first.
        return ZweitePersonUnregelmaessig.ContainsKey(low) || low.EndsWith("en") || low.EndsWith("ern") || low.EndsWith("eln");
    }

    /// <summary>Ist das Segment ein Wort und kein Trennzeichen?</summary>
    private static bool IstWort(string s) => s.Length > 0 && char.IsLetter(s[0]);

    /// <summary>Das nächste Wort nach der Position i, aber nur innerhalb des gleichen Satzes (also nicht über Satzende-Zeichen oder Komma hinaus).</summary>
    private static int NaechstesWort(List<string> t, int i)
    {
        for (int j = i + 1; j < t.Count; j++)
        {
            if (IstWort(t[j])) return j;
            // Also stops at a comma, so that "sich" and "bitte" are only found inside the same
            // clause.
            if (Satzende().IsMatch(t[j]) || t[j].Contains(',')) return -1;
        }
        return -1;
    }

    private static int VorigesWort(List<string> t, int i)
    {
        for (int j = i - 1; j >= 0; j--)
        {
            if (IstWort(t[j])) return j;
            // Unlike NaechstesWort, a comma does not stop the backward search, so the word before
            // "Sie" can lie beyond a comma.
            if (Satzende().IsMatch(t[j])) return -1;
        }
        return -1;
    }

    /// <summary>Steht das Wort am Satzanfang – also nach einem Satzzeichen, Doppelpunkt, Zeilenumbruch oder am Textanfang?</summary>
    private static bool Satzanfang(List<string> t, int i)
    {
        for (int j = i - 1; j >= 0; j--)
        {
            if (IstWort(t[j])) return false;
            // A colon or a line break also starts a new sentence, so that after "Hallo,\n" or
            // "Hinweis:" the text is capitalised.
            if (Satzende().IsMatch(t[j]) || t[j].Contains(':') || t[j].Contains('\n')) return true;
        }
        // The start of the text counts as a sentence start.
        return true;
    }

    /// <summary>Endet der Satz mit einem Fragezeichen? Dann wird nicht zum Imperativ umgestellt: „Sind Sie der Chef?" → „Bist du der Chef?"</summary>
    private static bool IstFrage(List<string> t, int i)
    {
        for (int j = i + 1; j < t.Count; j++)
        {
            if (IstWort(t[j])) continue;
            if (t[j].Contains('?')) return true;
            // The '?' check comes before the sentence-end check because Satzende also matches '?'.
            if (Satzende().IsMatch(t[j])) return false; // echter Satzschluss ohne Frage
        }
        return false;
    }

    private static string Gross(string w, bool gross)
        => gross && w.Length > 0 ? char.ToUpperInvariant(w[0]) + w[1..] : w;

    /// <summary>
    /// Letter runs and non-letter runs together cover every character, so no text is lost.
    /// </summary>
    [GeneratedRegex(@"\p{L}+|[^\p{L}]+")]
    private static partial Regex Woerter();

    [GeneratedRegex(@"\b(Sie|Ihnen|Ihre[nmrs]?|Ihr)\b")]
    private static partial Regex Pronomen();

    /// <summary>
    /// A blank line also ends a sentence, so paragraphs without closing punctuation are kept apart.
    /// </summary>
    [GeneratedRegex(@"[.!?;]|\n\s*\n")]
    private static partial Regex Satzende();
}
