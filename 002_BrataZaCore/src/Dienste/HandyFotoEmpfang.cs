using System.Security.Cryptography;
using System.Net.Http;
using System.Text;
using BrataZa.Core.Lizenz;
namespace BrataZa.Core.Dienste;

/// <summary>
/// Ein Arbeitsauftrag als QR-Link: der Handwerker am PC sieht den Code, öffnet ihn am
/// Handy — Kamera oder Galerie — und das Foto landet am PC im Auftrag. Ohne App, ohne
/// Konto: der Code <em>ist</em> der Auftrag, die Zufallszeichenkette darin die Anmeldung.
/// </summary>
public sealed class HandyFotoEmpfang : IDisposable
{
    /// <summary>Abstand zwischen zwei Abfragen beim Anbieter.</summary>
    public static readonly TimeSpan Takt = TimeSpan.FromSeconds(1.5);

    private readonly HttpClient _http;
    private readonly string _server;
    private readonly CancellationTokenSource _ende = new();

    /// <summary>Das Geheimnis im Code — die Anmeldung ist die Zeichenkette, kein Konto.</summary>
    public string Schluessel { get; } = Convert.ToHexString(RandomNumberGenerator.GetBytes(16)).ToLowerInvariant();

    /// <summary>Der Link für den QR-Code — die Fotoseite am Anbieter mit Schlüssel und Titel.</summary>
    public string Link { get; }

    /// <summary>Ein Foto ist angekommen — die Bytes, wie der Anbieter sie als JPEG liefert.</summary>
    public event Action<byte[]>? FotoEmpfangen;

    /// <summary>Erreichbarkeit des Anbieters; meldet sich nur, wenn sie sich ändert.</summary>
    public event Action<bool>? Verbindung;

    /// <param name="titel">Der Arbeitsauftrag — steht auf der Fotoseite am Handy.</param>
    /// <param name="handler">Austausch fürs Testen; sonst ein gewöhnlicher <see cref="HttpClientHandler"/>.</param>
    /// <param name="server">Ziel-Stamm mit "/" am Ende — nur fürs Testen; sonst der Lizenz-Server.</param>
    public HandyFotoEmpfang(string titel, HttpMessageHandler? handler = null, string? server = null)
    {
        _server = server ?? Anbieter.Server;
        // The 20-second timeout bounds a single request; a hung request would otherwise stall the
        // polling loop indefinitely.
        _http = new HttpClient(handler ?? new HttpClientHandler()) { Timeout = TimeSpan.FromSeconds(20) };
        titel = titel.Trim();
        // Wie der Anbieter kappt der PC lang: die Zeile am Gerät muss nicht das ganze Buch sein.
        if (titel.Length > 60) titel = titel[..59] + "…";
        Link = $"{_server}api/foto.php?k={Schluessel}&t={Uri.EscapeDataString(titel)}";
    }

    /// <summary>Losgehen — fragt den Anbieter, bis der Dialog zumacht. Ohne Start kein Foto.</summary>
    public void Starten() => Task.Run(Fragen);

    private async Task Fragen()
    {
        bool? erreichbar = null;
        while (!_ende.IsCancellationRequested)
        {
            bool ok;
            try { ok = await EinmalFragen(_ende.Token); }
            catch (OperationCanceledException) when (_ende.IsCancellationRequested) { break; }
            catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or IOException) { ok = false; }

            // Comparing against a nullable start value means the first result, reachable or not,
            // is always reported once.
            if (ok != erreichbar)
            {
                erreichbar = ok;
                Verbindung?.Invoke(ok);
            }
            try { await Task.Delay(Takt, _ende.Token); }
            catch (OperationCanceledException) { break; }
        }
    }

    /// <summary>Einmal nachsehen — 200 mit Foto (angekommen) bzw. 204 (noch nichts): beides ist Erreichen.</summary>
    public async Task<bool> EinmalFragen(CancellationToken ct = default)
    {
        var antwort = await _http.GetAsync(_server + "api/foto.php?k=" + Schluessel + "&abholen=1", ct);
        try
        {
            // 204 means no photo yet but the server answered, so it counts as reachable.
            if (antwort.StatusCode == System.Net.HttpStatusCode.NoContent) return true;
            // Anything other than an OK response with a JPEG body counts as unreachable, even if
            // the server answered.
            if (antwort.StatusCode != System.Net.HttpStatusCode.OK
                || antwort.Content.Headers.ContentType?.MediaType != "image/jpeg") return false;
            var bild = await antwort.Content.ReadAsByteArrayAsync(ct);
            // An empty body is still reachable, but no photo is raised for it.
            if (bild.Length > 0) FotoEmpfangen?.Invoke(bild);
            return true;
        }
        finally { antwort.Dispose(); }
    }

    /// <summary>Der QR-Code selbst, zum Zeichnen — als Monobild.</summary>
    public static Druck.Monobild QrCode(string inhalt)
    {
        // A margin of 4 modules is the standard quiet zone for QR codes; UTF-8 keeps non-ASCII
        // characters in the link intact.
        var angebot = new Dictionary<ZXing.EncodeHintType, object> { [ZXing.EncodeHintType.MARGIN] = 4, [ZXing.EncodeHintType.CHARACTER_SET] = "UTF-8" };
        var matrix = new ZXing.QrCode.QRCodeWriter().encode(inhalt, ZXing.BarcodeFormat.QR_CODE, 0, 0, angebot);
        var bb = new Druck.Monobild(matrix.Width, matrix.Height);
        for (var y = 0; y < matrix.Height; y++)
            for (var x = 0; x < matrix.Width; x++)
                bb[x, y] = matrix[x, y];
        return bb;
    }

    public void Dispose()
    {
        // Cancel before disposing the client, so the loop exits at its token checks and does not
        // start a new request.
        _ende.Cancel();
        _http.Dispose();
    }
}
