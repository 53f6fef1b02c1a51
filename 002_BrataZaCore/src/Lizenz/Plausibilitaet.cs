/*
 * Checks registration data for obvious nonsense before an account is created and returns German
 * messages for the user. Pruefen goes through the fields of an Anmeldung and collects one message
 * per defect. Names, company and town go through IstUnsinn, which looks each value up in the
 * Unsinn set and then inspects its letters. The email goes through EmailFehler, which tests the
 * pattern, the Wegwerf domains and reserved suffixes, then applies IstUnsinn to the local part and
 * the first domain label. The class holds no mutable state, and both sets are only read.
 */
using System.Text.RegularExpressions;

namespace BrataZa.Core.Lizenz;

/// Einfache Plausibilitätsprüfung der Freischalt-Daten.
///
/// Sie erkennt offensichtlichen Unsinn, bevor das Konto angelegt wird — also
/// „Test/Test/Test“, „asdf“, eine Wegwerf-Adresse oder eine Null-Postleitzahl.
/// Echte Personen mit ungewöhnlichen Namen kommen durch, denn diese Prüfung
/// wertet Sinn, nicht Seltenheit.
public static partial class Plausibilitaet
{
    // Begriffe, die nur als reiner Unsinn eingetragen werden. Verglichen wird
    // das nackte Wort — „test2" zählt noch, „contest" nicht.
    private static readonly HashSet<string> Unsinn = new(StringComparer.OrdinalIgnoreCase)
    {
        "test", "tester", "testen", "testing", "testfirma", "testname", "testkunde",
        "teststraße", "teststrasse", "testort", "teststadt",
        "asdf", "asd", "sdf", "dfg", "fgh", "ghj", "hjk", "jkl",
        "qwe", "qwer", "qwert", "qwertz", "qwerty", "wer", "ert", "rtz",
        "yxc", "yxcv", "xcv", "asdfg", "asdfgh", "asdfghjkl", "jklö", "ölkj", "lkj", "fdsa",
        "abc", "abcd", "abcde", "xyz", "xy", "xx", "xxx", "xxxx", "yyy", "zzz",
        "keine", "kein", "keiner", "nix", "nichts", "niemand", "egal", "unbekannt",
        "anonym", "anonymous", "fake", "dummy", "mustermann", "max mustermann",
        "erika mustermann", "musterstraße", "musterstrasse", "musterstadt", "musterhausen",
        "musterfirma", "beispielfirma", "foo", "blabla", "bla", "blub", "hallo", "hallo welt",
        "ich", "n/a", "none", "null", "-", "--", "...", ".", "geht dich nichts an",
        "gehtdichnixan", "sag ich nicht"
    };

    // Bekannte Wegwerf- und Beispiel-Domains.
    private static readonly HashSet<string> Wegwerf = new(StringComparer.OrdinalIgnoreCase)
    {
        "example.com", "example.org", "example.net", "example.de", "test.de", "test.com",
        "test.test", "domain.de", "domain.com", "email.de.invalid", "mail.test", "localhost",
        "invalid", "trashmail.com", "trashmail.de", "trashmail.net", "trash-mail.com",
        "trash-mail.de", "wegwerfmail.de", "wegwerfmail.net", "wegwerfmail.org", "wegwerfemail.de",
        "einrot.com", "spambog.com", "spambog.de", "spamgourmet.com", "sofort-mail.de",
        "10minutemail.com", "10minutemail.de", "10minutemail.net", "20minutemail.com",
        "guerrillamail.com", "guerrillamail.de", "guerrillamail.net", "guerrillamailblock.com",
        "sharklasers.com", "grr.la", "mailinator.com", "mailinator.net", "yopmail.com", "yopmail.fr",
        "yopmail.net", "temp-mail.org", "tempmail.com", "tempmail.de", "tempmail.net",
        "tempr.email", "throwawaymail.com", "dispostable.com", "maildrop.cc", "getnada.com",
        "nada.email", "mohmal.com", "emailondeck.com", "fakeinbox.com", "fakemail.net",
        "mailnesia.com", "mintemail.com", "mytemp.email", "tmpmail.org", "tmpmail.net",
        "burnermail.io", "discard.email", "spam4.me", "byom.de", "muell.email", "muellmail.com",
        "objectmail.com", "proxymail.eu", "rcpt.at", "trbvm.com", "emailfake.com", "fake-mail.net",
        "mailcatch.com", "inboxkitten.com"
    };

    [GeneratedRegex(@"^[^@\s]+@([A-Za-z0-9äöüÄÖÜ-]+\.)+[A-Za-z]{2,}$")]
    private static partial Regex EmailMuster();

    /// Prüft eine E-Mail-Adresse. Gibt eine Fehlermeldung zurück, sonst null.
    public static string? EmailFehler(string email)
    {
        // Trimming first keeps surrounding blanks from failing the pattern, and the cut positions
        // below then refer to the trimmed text.
        email = email.Trim();

        if (!EmailMuster().IsMatch(email))
        {
            return "Bitte eine gültige E-Mail-Adresse eintragen.";
        }

        // The pattern allows exactly one @, so everything after it is the whole domain.
        var domaene = email[(email.IndexOf('@') + 1)..].ToLowerInvariant();

        // Wegwerf is compared against the whole domain, so a subdomain such as "x.mailinator.com"
        // is not caught by the set; the suffix tests cover reserved top-level names.
        if (Wegwerf.Contains(domaene) || domaene.EndsWith(".invalid")
            || domaene.EndsWith(".test") || domaene.EndsWith(".example"))
        {
            return "Bitte eine E-Mail-Adresse angeben, unter der Sie dauerhaft erreichbar sind (keine Wegwerf- oder Beispieladresse).";
        }

        // Sind Namensteil und Domänenkopf beide Unsinn, ist es keine echte Adresse.
        var namensteil = email[..email.IndexOf('@')];
        var domaenenkopf = domaene.Split('.')[0];

        if (IstUnsinn(namensteil) && IstUnsinn(domaenenkopf))
        {
            return "Bitte Ihre echte E-Mail-Adresse eintragen.";
        }

        return null;
    }

    /// Erkennt eine Eingabe, die erkennbar keine ernst gemeinte Angabe ist.
    public static bool IstUnsinn(string wert)
    {
        var text = wert.Trim();

        // An empty value counts as not nonsense; callers check required fields for emptiness
        // themselves.
        if (text == "")
        {
            return false;
        }

        // TrimEnd removes any trailing run of '.', '!', '1', '2' and '3', so "test123" and
        // "test!!" match "test", but "test4" does not.
        if (Unsinn.Contains(text) || Unsinn.Contains(text.TrimEnd('.', '!', '1', '2', '3')))
        {
            return true;
        }

        var buchstaben = text.Where(char.IsLetter).Select(char.ToLowerInvariant).ToList();

        // Zahlen ohne jeden Buchstaben sagen nichts über eine Person.
        if (buchstaben.Count < 2)
        {
            // This also catches single initials such as "A." and pure numbers such as "12345".
            return true;
        }

        // Ein einzelner Buchstabe, mehrfach: „aaaa".
        if (buchstaben.Distinct().Count() == 1)
        {
            // "Aaa" ends up here because its letters lowercase to a single distinct letter.
            return true;
        }

        // Ein Wort aus immer denselben zwei Buchstaben ist Tastaturgeklimper:
        // „kjkjkjkj", „anananana", „dfdfdfdf". Das Wort muss dafür lang genug
        // sein — mindestens sechs Buchstaben.
        if (text.Length >= 6 && buchstaben.Count >= 6 && buchstaben.Distinct().Count() <= 2)
        {
            // "Hannah" survives because it has three different letters, and "Anna" because it is
            // shorter than six.
            return true;
        }

        return false;
    }

    /// Prüft die ganze Anmeldung. Liste aller Mängel — leer heißt: plausibel.
    public static List<string> Pruefen(Anmeldung a)
    {
        // Every check below runs even after an earlier one fails, so the user sees all defects at
        // once.
        var maengel = new List<string>();

        // The company is optional and is checked only when filled in.
        if (a.Firma.Trim() != "" && IstUnsinn(a.Firma))
        {
            maengel.Add("Bitte den richtigen Firmennamen eintragen (oder das Feld leer lassen).");
        }

        if (a.Nachname.Trim() == "")
        {
            maengel.Add("Bitte Ihren Nachnamen eintragen.");
        }
        else if (IstUnsinn(a.Nachname) || IstUnsinn(a.Vorname + " " + a.Nachname))
        {
            // The combined form catches entries such as "Max Mustermann", which is in the set as a
            // whole phrase.
            maengel.Add("Bitte Ihren richtigen Namen eintragen.");
        }

        if (a.Vorname.Trim() != "" && IstUnsinn(a.Vorname))
        {
            // A nonsense first name can add this message in addition to the one for the full name.
            maengel.Add("Bitte Ihren richtigen Vornamen eintragen.");
        }

        // Straße: ohne die Ziffern bleibt der Name der Straße übrig — eine
        // Hausnummer macht eine Unsinnsstraße nicht plausibel.
        var strasse = a.Strasse.Trim();
        // "Teststraße 12" becomes "Teststraße", which the set then matches.
        var ohneZiffern = new string(strasse.Where(c => !char.IsDigit(c)).ToArray()).Trim(' ', ',', '.', '-', '/');
        var buchstaben = ohneZiffern.Where(char.IsLetter).Select(char.ToLowerInvariant).ToList();

        if (strasse != "")
        {
            // The street is rejected if it has no letters at all (e.g. "12"), if either form is in
            // the set, or if it has three or more letters that are all the same.
            if (buchstaben.Count == 0
                || Unsinn.Contains(strasse) || Unsinn.Contains(ohneZiffern)
                || (buchstaben.Count >= 3 && buchstaben.Distinct().Count() == 1))
            {
                maengel.Add("Bitte Ihre richtige Straße eintragen.");
            }
            // Postfächer ausgenommen: die haben keine Hausnummer.
            else if (!strasse.Any(char.IsDigit) && !strasse.Contains("Postfach", StringComparison.OrdinalIgnoreCase))
            {
                // Without any digit and without the word "Postfach", the house number is taken to
                // be missing.
                maengel.Add("Bitte bei der Straße auch die Hausnummer angeben.");
            }
        }

        var plz = a.Plz.Trim();

        // Four or five digits always pass the format check; anything else must be 3 to 10
        // characters long, contain a digit and use only letters, digits, blanks and hyphens, so
        // "SW1A 1AA" is accepted.
        if (plz != ""
            && !(plz.All(char.IsDigit) && plz.Length is 4 or 5)
            && (plz.Length < 3 || plz.Length > 10 || !plz.Any(char.IsDigit)
                || !plz.All(c => char.IsLetterOrDigit(c) || c == ' ' || c == '-')))
        {
            maengel.Add("Die Postleitzahl scheint nicht zu stimmen.");
        }
        else if (plz == "00000" || plz == "0000" || plz == "12345" || plz == "11111" || plz == "99999"
                 || (plz.Length >= 4 && plz.Distinct().Count() == 1))
        {
            // This branch runs only for well-formed codes and rejects placeholders such as
            // "12345", or "7777" made of one repeated character.
            maengel.Add("Die Postleitzahl scheint nicht zu stimmen.");
        }

        if (a.Ort.Trim() != "" && IstUnsinn(a.Ort))
        {
            maengel.Add("Bitte Ihren richtigen Ort eintragen.");
        }

        var telefon = a.Telefon.Trim();

        if (telefon != "")
        {
            // Only digits are counted, so "+49 30 1234567" gives 11 and its separators do not
            // matter.
            var ziffern = telefon.Where(char.IsDigit).ToArray();

            if (ziffern.Length < 6 || ziffern.Length > 16 || telefon.Any(char.IsLetter)
                || ziffern.Distinct().Count() == 1)
            {
                maengel.Add("Die Telefonnummer scheint nicht zu stimmen.");
            }
            else
            {
                var telefonNummer = new string(ziffern);
                // Plain ascending runs from 1 are treated as placeholders.
                if (telefonNummer is "123456" or "1234567" or "12345678" or "123456789")
                {
                    maengel.Add("Die Telefonnummer scheint nicht zu stimmen.");
                }
            }
        }

        var emailMangel = EmailFehler(a.Email);
        if (emailMangel != null)
        {
            maengel.Add(emailMangel);
        }

        // An empty list means the registration looks plausible.
        return maengel;
    }
}
