/*
 * Holds fixed provider settings in the static class Anbieter: display name, server base address,
 * web pages for legal texts, licence timing and limit values, the RSA public key used to verify
 * signed licences, and four tariffs covering two editions, each billed monthly or yearly. Only
 * Server is computed; it is read from the environment on every access. Each tariff's text restates
 * its net price with 19 % VAT added, e.g. 16.90 × 1.19 = 20.111, printed as 20,11 €.
 */
namespace BrataZa.Core.Lizenz;

/// <summary>
/// Tarif-Grundlagen. Alle Preisangaben zzgl. 19 % MwSt.
/// </summary>
public static class Anbieter
{
    public const string Name = "Beispiel Design";

    /// <summary>
    /// The environment variable is re-read on every access, so a change takes effect without a
    /// restart. A non-empty value loses all trailing slashes and gets exactly one back, e.g.
    /// "host/api//" becomes "host/api/". Unset or empty falls back to the built-in address, which
    /// also ends in a slash, so callers can always append a relative path.
    /// </summary>
    public static string Server =>
        Environment.GetEnvironmentVariable("BRATAZA_SERVER") is { Length: > 0 } s
            ? s.TrimEnd('/') + "/"
            : "https://beispiel-software.example/";
    public const string Webseite = "https://beispiel-software.example";
    public const string Datenschutz = "https://beispiel-software.example/datenschutz.html";
    public const string Agb = "https://beispiel-software.example/agb.html";
    /// <summary>
    /// Points to a fragment inside the Agb page rather than to a page of its own.
    /// </summary>
    public const string Widerruf = "https://beispiel-software.example/agb.html#widerruf";

    public const int MonateFuerSchnitt = 3;
    public const int SperreNachTagen = 30;
    public const int VorwarnungTage = 7;
    public const decimal FreigrenzeMonat = 2500;

    /// <summary>
    /// Öffentlicher Schlüssel (RSA) zur Prüfung der signierten Lizenzen.
    /// </summary>
    public const string OeffentlicherSchluessel = """
        -----BEGIN PUBLIC KEY-----
        MIIBojANBgkqhkiG9w0BAQEFAAOCAY8AMIIBigKCAYEAyEDOgZs+RoLiRCL9tCOu
        kek5lekWbH+dXwquV69/XlXReTDqK2uMT91XbCO3w4VDxh4Fy3xyUsEIFOeuCzP4
        pxuNix3hGQIX2D4tDfMrLac/otU8NMO2c5oiSEKN+P4sKgzfdlhSUBDG7xIrqHG2
        kiOYdPzHxhEp6fo9tahz7r4pDmtbn1uiBizUU3/LBL01MJIa0PWj/e++RH5jJpoZ
        vZWT2IJP57/praV1/+ujKQI9vpVbA0TGMJnpaPDl5zl/2Cg/ujxoEQjvyV7NtSLH
        PGc55CvRocnjEX2cy3ZdCfqUvAXGgN8OxlzFyMAxwwXklYjRBj5QV47qqHHMcOYC
        PjwLD2DwiMQ3YOFg4xWtTx8MbNZCAQYaHQLeoXGspZfmEP1rGnQzzyPjHjqHFT9I
        DOPCJsvHgXz7vq/QmjaWjm7WVZkHRXoC2aXURsySPtK80eWRFbcinBtQhZFEGW6O
        lIq8Y6rwM1zG0uXl2GRjsa12bGhGjlQsxn/rlXTw4KFdAgMBAAE=
        -----END PUBLIC KEY-----
        """;

    /// <summary>
    /// Die Tarife laut Webseite.
    /// </summary>
    public static readonly Tarif[] Tarife =
    {
        new(Edition.Handwerk, Jaehrlich: false, 16.90m,
            "Handwerk monatlich – 16,90 € im Monat zzgl. MwSt. (20,11 € inkl. MwSt.), monatlich kündbar"),
        new(Edition.Handwerk, Jaehrlich: true, 169m,
            "Handwerk jährlich – 169 € im Jahr zzgl. MwSt. (201,11 € inkl. MwSt.)"),
        new(Edition.Goldschmiede, Jaehrlich: false, 25.90m,
            "Mit Goldschmiede-Funktionen monatlich – 25,90 € im Monat zzgl. MwSt. (30,82 € inkl. MwSt.), monatlich kündbar"),
        new(Edition.Goldschmiede, Jaehrlich: true, 259m,
            "Mit Goldschmiede-Funktionen jährlich – 259 € im Jahr zzgl. MwSt. (308,21 € inkl. MwSt.)"),
    };
}
