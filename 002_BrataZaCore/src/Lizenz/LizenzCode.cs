/*
 * Builds and checks signed license codes of the form "WK1.<payload>.<signature>". The payload is
 * the UTF-8 JSON of a LizenzDaten, and both parts are base64url without padding. Erstellen signs
 * the payload with an RSA private key using SHA-256 and PSS. Pruefen splits the code and verifies
 * that signature against a public key, and only then deserializes the data and compares the
 * installation id. SchluesselPasst checks whether a private key pairs with the built-in public key
 * by comparing moduli.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace BrataZa.Core.Lizenz;

public static class LizenzCode
{
    /// <summary>
    /// Standard base64 never contains '.', and this URL-safe form swaps '+' and '/' for '-' and '_'
    /// and drops '=', so the dot separators in a code stay unambiguous.
    /// </summary>
    private static string B64(byte[] d) =>
        Convert.ToBase64String(d).TrimEnd('=').Replace('+', '-').Replace('/', '_');

    private static byte[] AusB64(string s)
    {
        s = s.Replace('-', '+').Replace('_', '/');
        // Restores the padding: length 6 gets (4-2)%4 = 2 '=', and length 8 gets 0. A length with
        // remainder 1 gets 3 '=', which FromBase64String rejects with a FormatException.
        return Convert.FromBase64String(s + new string('=', (4 - s.Length % 4) % 4));
    }

    public static string Erstellen(LizenzDaten daten, string privaterSchluessel)
    {
        using var rsa = RSA.Create();
        rsa.ImportFromPem(privaterSchluessel);
        var nutz = Encoding.UTF8.GetBytes(JsonSerializer.Serialize(daten));
        // PSS padding is randomized, so signing the same data twice yields different but equally
        // valid codes.
        var sig = rsa.SignData(nutz, HashAlgorithmName.SHA256, RSASignaturePadding.Pss);
        return "WK1." + B64(nutz) + "." + B64(sig);
    }

    /// <summary>Gibt die Lizenzdaten zurück, wenn der Code vom Verlag kommt
    /// UND zu dieser Installation gehört; sonst null.</summary>
    public static LizenzDaten? Pruefen(string code, string installationsId,
        string oeffentlicherSchluessel = "-----BEGIN PUBLIC KEY-----\nMIIBojANBgkqhkiG9w0BAQEFAAOCAY8AMIIBigKCAYEAyEDOgZs+RoLiRCL9tCOu\nkek5lekWbH+dXwquV69/XlXReTDqK2uMT91XbCO3w4VDxh4Fy3xyUsEIFOeuCzP4\npxuNix3hGQIX2D4tDfMrLac/otU8NMO2c5oiSEKN+P4sKgzfdlhSUBDG7xIrqHG2\nkiOYdPzHxhEp6fo9tahz7r4pDmtbn1uiBizUU3/LBL01MJIa0PWj/e++RH5jJpoZ\nvZWT2IJP57/praV1/+ujKQI9vpVbA0TGMJnpaPDl5zl/2Cg/ujxoEQjvyV7NtSLH\nPGc55CvRocnjEX2cy3ZdCfqUvAXGgN8OxlzFyMAxwwXklYjRBj5QV47qqHHMcOYC\nPjwLD2DwiMQ3YOFg4xWtTx8MbNZCAQYaHQLeoXGspZfmEP1rGnQzzyPjHjqHFT9I\nDOPCJsvHgXz7vq/QmjaWjm7WVZkHRXoC2aXURsySPtK80eWRFbcinBtQhZFEGW6O\nlIq8Y6rwM1zG0uXl2GRjsa12bGhGjlQsxn/rlXTw4KFdAgMBAAE=\n-----END PUBLIC KEY-----")
    {
        try
        {
            var teile = code.Trim().Split('.');
            // Anything without exactly three parts and the WK1 prefix is rejected before any key
            // is loaded.
            if (teile.Length != 3 || teile[0] != "WK1") return null;
            var nutz = AusB64(teile[1]);
            using var rsa = RSA.Create();
            rsa.ImportFromPem(oeffentlicherSchluessel);
            // The signature covers the raw payload bytes and is checked before deserialization, so
            // JSON from an unsigned or altered code is never parsed.
            var gueltig = rsa.VerifyData(nutz, AusB64(teile[2]),
                HashAlgorithmName.SHA256, RSASignaturePadding.Pss);
            if (!gueltig) return null;
            var daten = JsonSerializer.Deserialize<LizenzDaten>(nutz);
            // A valid signature is not enough: the data must name this exact installation id
            // (ordinal comparison). A payload of JSON "null" also yields null.
            return daten is not null && daten.InstallationsId == installationsId ? daten : null;
        }
        catch (Exception ex) when (ex is FormatException or JsonException or
            CryptographicException or ArgumentException)
        {
            // Malformed base64, JSON, PEM or signature all end here as null. Other exception types
            // propagate.
            return null;
        }
    }

    /// <summary>Stimmt der eingebaute Schlüssel noch zum öffentlichen?</summary>
    public static bool SchluesselPasst(string privaterSchluessel)
    {
        try
        {
            using var priv = RSA.Create();
            priv.ImportFromPem(privaterSchluessel);
            using var pub = RSA.Create();
            pub.ImportFromPem("-----BEGIN PUBLIC KEY-----\nMIIBojANBgkqhkiG9w0BAQEFAAOCAY8AMIIBigKCAYEAyEDOgZs+RoLiRCL9tCOu\nkek5lekWbH+dXwquV69/XlXReTDqK2uMT91XbCO3w4VDxh4Fy3xyUsEIFOeuCzP4\npxuNix3hGQIX2D4tDfMrLac/otU8NMO2c5oiSEKN+P4sKgzfdlhSUBDG7xIrqHG2\nkiOYdPzHxhEp6fo9tahz7r4pDmtbn1uiBizUU3/LBL01MJIa0PWj/e++RH5jJpoZ\nvZWT2IJP57/praV1/+ujKQI9vpVbA0TGMJnpaPDl5zl/2Cg/ujxoEQjvyV7NtSLH\nPGc55CvRocnjEX2cy3ZdCfqUvAXGgN8OxlzFyMAxwwXklYjRBj5QV47qqHHMcOYC\nPjwLD2DwiMQ3YOFg4xWtTx8MbNZCAQYaHQLeoXGspZfmEP1rGnQzzyPjHjqHFT9I\nDOPCJsvHgXz7vq/QmjaWjm7WVZkHRXoC2aXURsySPtK80eWRFbcinBtQhZFEGW6O\nlIq8Y6rwM1zG0uXl2GRjsa12bGhGjlQsxn/rlXTw4KFdAgMBAAE=\n-----END PUBLIC KEY-----");
            // Export with false yields only public parts. Equal moduli mean the private key
            // matches the public one, though the exponent is not compared.
            return priv.ExportParameters(false).Modulus!.SequenceEqual(
                pub.ExportParameters(false).Modulus!);
        }
        catch (Exception ex) when (ex is CryptographicException or ArgumentException)
        {
            // An unreadable PEM gives false instead of throwing.
            return false;
        }
    }
}
