using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace BrataZa.Core.Lizenz;

/// Angaben zur aktuell freigegebenen Programmversion.
public record VersionInfo(string Version, string Url, string Hinweis = "");

/// Antwort des Servers auf eine Bestätigungsanfrage.
public record Bestaetigung(bool Ok, string Meldung = "", string Nachweis = "");

/// Spricht mit dem Server des Anbieters.
///
/// Nur ausgehende Verbindungen, immer vom Arbeitsplatz zum Server — nie umgekehrt.
public class BrataZaServer
{
    /// Ein abgeholter Eingang.
    public record Eingang(string Id, string Inhalt);

    /// <summary>
    /// Web defaults match property names case-insensitively and in camelCase, so "ok" and "meldung"
    /// fill Ok and Meldung.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    /// Name der Datei mit dem Versionshinweis, relativ zur Server-Adresse.
    public static string VersionDatei { get; set; } = "version.json";

    private readonly string _basis;
    private readonly HttpClient _http;

    public BrataZaServer(string? basis = null, HttpMessageHandler? handler = null)
    {
        // Paths are appended by plain concatenation, so the base address has to end with '/'.
        _basis = basis ?? Anbieter.Server;
        // A handler can be passed in to replace the network layer. After 15 seconds a request is
        // cancelled, and the call throws instead of returning.
        _http = new HttpClient(handler ?? new HttpClientHandler())
        {
            Timeout = TimeSpan.FromSeconds(15)
        };
    }

    /// Einen verschlüsselten Umschlag beim Server ablegen.
    /// Wahr genau dann, wenn der Server ihn angenommen hat.
    public async Task<bool> SendenAsync(string umschlag)
    {
        using var inhalt = new StringContent(umschlag, Encoding.UTF8, "application/json");
        using var antwort = await _http.PostAsync(_basis + "api/senden.php", inhalt);

        // Acceptance is a plain text search of the body. It only succeeds if the response contains
        // exactly "ok":true with no space after the colon.
        return antwort.IsSuccessStatusCode
            && (await antwort.Content.ReadAsStringAsync()).Contains("\"ok\":true");
    }

    /// Eine Lizenz abholen: die Schlüsseldatei für diesen Arbeitsplatz — oder null,
    /// solange noch keine da ist.
    public async Task<string?> LizenzHolenAsync(string installationsId)
    {
        using var antwort = await _http.GetAsync(_basis + "api/lizenz.php?id=" + Uri.EscapeDataString(installationsId));

        if (!antwort.IsSuccessStatusCode)
        {
            return null;
        }

        var schluessel = (await antwort.Content.ReadAsStringAsync()).Trim();

        // Only a body starting with "WK1." counts as a key. Any other body is treated like "no
        // licence yet" and gives null.
        return schluessel.StartsWith("WK1.") ? schluessel : null;
    }

    /// Einen Bestätigungscode an die angegebene E-Mail-Adresse anfordern.
    public Task<Bestaetigung> CodeAnfordernAsync(string installationsId, string email)
    {
        // The snake_case names of this anonymous object are sent exactly as written. They are the
        // field names the server receives.
        var anfrage = new
        {
            aktion = "senden", installations_id = installationsId, email = email.Trim()
        };

        return BestaetigenAsync(anfrage);
    }

    /// Den erhaltenen Bestätigungscode prüfen lassen.
    public Task<Bestaetigung> CodePruefenAsync(string installationsId, string email, string code)
    {
        var anfrage = new
        {
            aktion = "pruefen", installations_id = installationsId, email = email.Trim(), code = code.Trim()
        };

        return BestaetigenAsync(anfrage);
    }

    private async Task<Bestaetigung> BestaetigenAsync(object anfrage)
    {
        using var inhalt = new StringContent(JsonSerializer.Serialize(anfrage), Encoding.UTF8, "application/json");
        using var antwort = await _http.PostAsync(_basis + "api/bestaetigen.php", inhalt);

        // Verständlicher Hinweis statt eines technischen Fehlers.
        if (antwort.StatusCode == System.Net.HttpStatusCode.NotFound)
        {
            return new Bestaetigung(false,
                "Die Bestätigung ist auf lizenzdienst.example gerade nicht erreichbar. Bitte versuchen Sie es später noch einmal.");
        }

        try
        {
            var bestaetigung = JsonSerializer.Deserialize<Bestaetigung>(await antwort.Content.ReadAsStringAsync(), Json);

            // A reply with Ok false and an empty message is treated the same as an unreadable
            // reply.
            if (bestaetigung != null && (bestaetigung.Ok || bestaetigung.Meldung != ""))
            {
                return bestaetigung;
            }
        }
        catch (JsonException)
        {
        }

        return new Bestaetigung(false,
            "Die Antwort von lizenzdienst.example war unverständlich. Bitte versuchen Sie es später noch einmal.");
    }

    /// Die aktuell freigegebene Programmversion auf dem Server abfragen.
    /// Null, wenn der Server die Datei nicht ausliefert.
    public async Task<VersionInfo?> VersionHolenAsync()
    {
        using var antwort = await _http.GetAsync(_basis + VersionDatei);

        if (!antwort.IsSuccessStatusCode)
        {
            return null;
        }

        // A body of "null" yields null. A body that is not valid JSON throws JsonException to the
        // caller.
        return JsonSerializer.Deserialize<VersionInfo>(await antwort.Content.ReadAsStringAsync(), Json);
    }

    /// Alle Eingänge abholen. Leere Liste, wenn nichts da ist. Die bearbeiteten
    /// Eingänge löscht der Aufrufer danach gezielt wieder (LoeschenAsync).
    public async Task<List<Eingang>> AbholenAsync(string token)
    {
        using var anfrage = new HttpRequestMessage(HttpMethod.Get, _basis + "api/abholen.php");
        // Unlike the public calls above, the inbox calls authenticate with this header.
        anfrage.Headers.Add("X-Brataza-Token", token);

        using var antwort = await _http.SendAsync(anfrage);

        // A refused token gets its own message. Every other error status becomes an
        // HttpRequestException through EnsureSuccessStatusCode.
        if (antwort.StatusCode == System.Net.HttpStatusCode.Forbidden)
        {
            throw new InvalidOperationException(
                "Der Server hat den Zugang abgelehnt (Token stimmt nicht).");
        }

        antwort.EnsureSuccessStatusCode();

        return JsonSerializer.Deserialize<List<Eingang>>(await antwort.Content.ReadAsStringAsync(), Json)
            ?? new List<Eingang>();
    }

    /// Nur die angegebenen Eingänge wieder entfernen — die, die gerade bearbeitet wurden.
    public async Task LoeschenAsync(string token, IEnumerable<string> ids)
    {
        // This is the same endpoint as AbholenAsync. A POST with a "loeschen" list removes only
        // the listed IDs.
        using var anfrage = new HttpRequestMessage(HttpMethod.Post, _basis + "api/abholen.php");
        anfrage.Headers.Add("X-Brataza-Token", token);

        // The IDs are materialised once, so a lazy sequence is enumerated only a single time.
        anfrage.Content = new StringContent(
            JsonSerializer.Serialize(new { loeschen = ids.ToList() }),
            Encoding.UTF8, "application/json");

        using var antwort = await _http.SendAsync(anfrage);

        antwort.EnsureSuccessStatusCode();
    }

    /// Sperrliste pflegen — einen Eintrag sperren oder wieder lösen.
    public async Task SperrlisteAsync(string token, string installationsId, string email, bool sperren = true)
    {
        using var anfrage = new HttpRequestMessage(HttpMethod.Post, _basis + "api/sperren.php");
        anfrage.Headers.Add("X-Brataza-Token", token);

        // With sperren false the same request lifts the block instead of setting it.
        anfrage.Content = new StringContent(
            JsonSerializer.Serialize(new { installations_id = installationsId, email = email.Trim(), sperren }),
            Encoding.UTF8, "application/json");

        using var antwort = await _http.SendAsync(anfrage);

        if (antwort.StatusCode == System.Net.HttpStatusCode.Forbidden)
        {
            throw new InvalidOperationException("Der Server hat den Zugang abgelehnt (Token stimmt nicht).");
        }

        antwort.EnsureSuccessStatusCode();
    }

    /// Eine Lizenz für eine Installation auf dem Server ablegen.
    public async Task LizenzAblegenAsync(string token, string installationsId, string code)
    {
        using var anfrage = new HttpRequestMessage(HttpMethod.Post, _basis + "api/lizenz.php");
        anfrage.Headers.Add("X-Brataza-Token", token);

        anfrage.Content = new StringContent(
            JsonSerializer.Serialize(new { installations_id = installationsId, code }),
            Encoding.UTF8, "application/json");

        using var antwort = await _http.SendAsync(anfrage);

        if (antwort.StatusCode == System.Net.HttpStatusCode.Forbidden)
        {
            throw new InvalidOperationException("Der Server hat den Zugang abgelehnt (Token stimmt nicht).");
        }

        antwort.EnsureSuccessStatusCode();
    }
}
