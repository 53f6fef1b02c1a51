using System.Linq;
using BrataZa.Core.Daten;
using BrataZa.Core.Modelle;

namespace BrataZa.Core.Dienste;

/// <summary>
/// „Vom Mailing abmelden" (§ 7 Absatz 3 UWG): ein Klick auf den Link in einer Mail genügt, um keine
/// Werbung mehr zu bekommen.
///
/// Der Link läuft über die Serveradresse des Anbieters. Im Link stehen nur die Kundennummer und eine
/// Prüfsumme, weder der Name noch die Anschrift des Kunden. Das Programm holt die Abmeldungen mit seinem
/// Geheimnis am Server ab und setzt beim Kunden „Keine Werbung".
/// </summary>
public class AbmeldeDienst
{
    private readonly BrataZaDb _db;

    public AbmeldeDienst(BrataZaDb db) => _db = db;

    /// <summary>
    /// 32 random bytes give 64 lower-case hex characters, the length that Geheimnis and
    /// AbholenAsync check for.
    /// </summary>
    public static string NeuesGeheimnis() => Convert.ToHexString(System.Security.Cryptography.RandomNumberGenerator.GetBytes(32)).ToLowerInvariant();

    /// <summary>
    /// Die Anschrift, an die die Abmeldung geht — 32 Hex-Stellen, ein Hash des Geheimnisses
    /// (geht aus dem URL-Pfad dann nur als Hash hervor; ein Mitschnitt verrät nicht, wessen es ist).
    /// </summary>
    public static string Postfach(string geheimnis) => Hex(System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes("postfach|" + geheimnis))).Substring(0, 32);

    /// <summary>Die Prüfsumme, die im Link steht — 16 Hex-Stellen; genügt gegen das Raten von fremden Kundennummern.</summary>
    public static string Signatur(string geheimnis, int kundeId) =>
        Hex(System.Security.Cryptography.HMACSHA256.HashData(System.Text.Encoding.UTF8.GetBytes(geheimnis),
            System.Text.Encoding.UTF8.GetBytes("abmelden|" + kundeId))).Substring(0, 16);

    /// <summary>Der Link für die Fußzeile einer Mail — mit der API am Anbieter.</summary>
    public static string Link(string geheimnis, int kundeId, string? server = null) =>
        (server ?? Lizenz.Anbieter.Server) + "api/abmelden.php?p=" + Postfach(geheimnis) + "&k=" + kundeId + "." + Signatur(geheimnis, kundeId);

    /// <summary>Das eigene Geheimnis — beim ersten Aufruf erzeugt (und gespeichert); danach bleibt es.</summary>
    public string Geheimnis()
    {
        var cfg = _db.HoleEinstellungen();
        // A stored secret counts as valid only at 64 characters, the length of 32 random bytes in
        // lower-case hex; anything else, including empty, is replaced and saved, which invalidates
        // every link sent with the old one.
        if (cfg.AbmeldeGeheimnis.Length != 64)
        {
            cfg.AbmeldeGeheimnis = NeuesGeheimnis();
            _db.SaveChanges();
        }
        return cfg.AbmeldeGeheimnis;
    }

    /// <summary>Wem die Abmeldung gilt, wenn der Link-Code zu dieser Anlage passt — sonst null (ein Link einer fremden Anlage oder eine geratene Kundennummer).</summary>
    public static int? Pruefen(string geheimnis, string k)
    {
        // Expects "id.signature", e.g. "42.a1b2c3d4e5f60718"; a code without a dot, with extra
        // dots or with a non-numeric id is rejected.
        var teile = k.Split('.');
        if (teile.Length != 2 || !int.TryParse(teile[0], out var id)) return null;
        // Constant-time comparison, so response timing does not reveal how many leading characters
        // of a guessed signature were right; arrays of different length never match.
        return System.Security.Cryptography.CryptographicOperations.FixedTimeEquals(
            System.Text.Encoding.ASCII.GetBytes(Signatur(geheimnis, id)), System.Text.Encoding.ASCII.GetBytes(teile[1])) ? id : null;
    }

    /// <summary>Übernimmt die abgeholten Abmeldungen (Link-Code, Zeitpunkt) als „Keine Werbung" samt Eintrag im Kundenverlauf; gibt die Namen der Abgemeldeten zur Anzeige zurück.</summary>
    public List<string> Uebernehmen(string geheimnis, IEnumerable<(string K, DateTime Zeit)> abmeldungen)
    {
        var namen = new List<string>();
        foreach (var (k, zeit) in abmeldungen)
        {
            // Codes that fail the check (foreign installation, forged id) are skipped silently
            // rather than aborting the batch.
            if (Pruefen(geheimnis, k) is not int id) continue;
            var k2 = _db.Kunden.Find(id);
            if (k2 == null || k2.KeineWerbung) continue;   // unbekannt oder schon abgemeldet — nur neue Fälle melden
            k2.KeineWerbung = true;
            // The history entry keeps the click time reported by the server, not the time of
            // collection.
            _db.Kundenvorgaenge.Add(new Kundenvorgang { KundeId = id, Zeitpunkt = zeit, Art = Vorgangsart.Abmeldung,
                Betreff = "Vom Mailing abgemeldet", Text = "über den Abmelde-Link in der E-Mail; „Keine Werbung“ wurde gesetzt" });
            namen.Add(k2.Anzeigename);
        }
        // One save for the whole batch; if it throws, none of the flags or history entries in this
        // batch are stored.
        _db.SaveChanges();
        return namen;
    }

    /// <summary>
    /// Fragt die Abmeldungen am Server ab.
    /// Ist ohne das Geheimnis nicht möglich (leer). Fehler (keine Verbindung, Server alt) sind lautlos.
    /// </summary>
    public async System.Threading.Tasks.Task<List<string>> AbholenAsync(System.Net.Http.HttpMessageHandler? handler = null, string? server = null)
    {
        var geheimnis = _db.HoleEinstellungen().AbmeldeGeheimnis;
        // Without a valid secret there is nothing to authenticate with, so the server is not
        // contacted.
        if (geheimnis.Length != 64) return new List<string>();
        try
        {
            using var http = new System.Net.Http.HttpClient(handler ?? new System.Net.Http.HttpClientHandler()) { Timeout = TimeSpan.FromSeconds(15) };
            using var inhalt = new System.Net.Http.FormUrlEncodedContent([new KeyValuePair<string, string>("g", geheimnis)]);
            using var antwort = await http.PostAsync((server ?? Lizenz.Anbieter.Server) + "api/abmelden.php?abholen=1", inhalt);
            if (!antwort.IsSuccessStatusCode) return new List<string>();
            // A missing "k" or "zeit" field or a non-array list throws and ends in the catch, so
            // one malformed entry discards the whole response.
            using var json = System.Text.Json.JsonDocument.Parse(await antwort.Content.ReadAsStringAsync());
            if (!json.RootElement.TryGetProperty("abmeldungen", out var liste)) return new List<string>();
            // "zeit" is Unix seconds, converted to local time for the history entry.
            var abmeldungen = liste.EnumerateArray().Select(x => (K: x.GetProperty("k").GetString() ?? "",
                Zeit: System.DateTimeOffset.FromUnixTimeSeconds(x.GetProperty("zeit").GetInt64()).LocalDateTime)).ToList();
            return Uebernehmen(geheimnis, abmeldungen);
        }
        catch { return new List<string>(); }
    }

    private static string Hex(byte[] b) => Convert.ToHexString(b).ToLowerInvariant();
}
