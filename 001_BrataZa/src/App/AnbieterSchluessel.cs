/*
 * Creates, imports and stores a provider RSA private key together with an access token. Erzeugen
 * writes a new key file, a readme, the public key PEM and a PHP config holding the token. Einlesen
 * accepts a key file only if its Art matches and LizenzCode.SchluesselPasst accepts the key. Both
 * keep the key encrypted with DPAPI for the current user, and the token in plain form, in
 * Einstellungen; Privat decrypts the key and Gueltig builds on it. AuftragAusfuehren and
 * AutomatischEinlesen pick up files from the data folder and delete each file only after the step
 * succeeds.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using BrataZa.Core.Modelle;
using BrataZa.Core.Lizenz;

namespace BrataZa.App;

public static class AnbieterSchluessel
{
    public const string Dateiname = "BrataZa Anbieter.wkschluessel";
    public const string Auftragsdatei = "Anbieter einrichten.txt";

    /// <summary>
    /// Entropy passed to both Protect and Unprotect; the bytes must match or Unprotect throws a
    /// CryptographicException.
    /// </summary>
    private static readonly byte[] Zusatz = Encoding.UTF8.GetBytes("BrataZa Anbieter");

    /// <summary>
    /// Checks only that something is stored, not that it decrypts; an empty string means no key.
    /// </summary>
    public static bool Vorhanden(Einstellungen e) => e.AnbieterSchluesselGeschuetzt != "";

    public static bool Gueltig(Einstellungen e)
    {
        if (!Vorhanden(e)) return false;
        // Privat turns an unreadable stored value into an InvalidOperationException, which is
        // caught here so Gueltig returns false instead of throwing.
        try { return LizenzCode.SchluesselPasst(Privat(e)); }
        catch (InvalidOperationException) { return false; }
    }

    /// <summary>Liest den Anbieter-Schlüssel aus einer Datei ein, den Zugang zu den Anmeldungen mit.</summary>
    public static void Einlesen(Einstellungen e, string pfad)
    {
        Datei? antwort;
        // Malformed JSON becomes null and gets the same rejection as a wrong Art or a key that
        // SchluesselPasst refuses; file read errors are not caught here.
        try { antwort = JsonSerializer.Deserialize<Datei>(File.ReadAllText(pfad)); }
        catch (JsonException) { antwort = null; }
        if (antwort == null || antwort.Art != "BrataZa Anbieter" ||
            !LizenzCode.SchluesselPasst(antwort.Privat))
            throw new InvalidOperationException(
                "Diese Datei ist kein passender Anbieter-Schlüssel für BrataZa.");

        // CurrentUser scope ties the stored value to this Windows user, so it cannot be decrypted
        // under another account or on another machine.
        e.AnbieterSchluesselGeschuetzt = Convert.ToBase64String(
            System.Security.Cryptography.ProtectedData.Protect(
                Encoding.UTF8.GetBytes(antwort.Privat), Zusatz,
                System.Security.Cryptography.DataProtectionScope.CurrentUser));
        e.AnbieterToken = antwort.Token;
    }

    public static string? Privat(Einstellungen e)
    {
        try
        {
            // Bad Base64 (FormatException) and DPAPI failures both become one
            // InvalidOperationException asking the user to import the key again.
            return Encoding.UTF8.GetString(
                System.Security.Cryptography.ProtectedData.Unprotect(
                    Convert.FromBase64String(e.AnbieterSchluesselGeschuetzt), Zusatz,
                    System.Security.Cryptography.DataProtectionScope.CurrentUser));
        }
        catch (Exception ex) when (ex is CryptographicException or FormatException)
        {
            throw new InvalidOperationException(
                "Der Anbieter-Schlüssel lässt sich auf diesem Rechner nicht lesen. " +
                "Bitte unter Einstellungen neu einlesen.");
        }
    }

    /// <summary>
    /// Legt den Anbieter-Schlüssel an: den geheimen Schlüssel, mit dem Freischaltungen
    /// erstellt werden, und den öffentlichen Schlüssel, den BrataZa nutzt.
    /// </summary>
    public static void Erzeugen(Einstellungen e, string ordner)
    {
        using var rsa = RSA.Create(3072);
        string privat = rsa.ExportPkcs8PrivateKeyPem();
        string oeffentlich = rsa.ExportSubjectPublicKeyInfoPem();
        // 32 random bytes give 44 Base64 characters ending in one '='. Trimming it and swapping
        // '+' and '/' leaves a 43-character URL-safe token.
        string token = Convert.ToBase64String(System.Security.Cryptography.RandomNumberGenerator.GetBytes(32))
            .TrimEnd('=').Replace('+', '-').Replace('/', '_');

        // Only the private key file and its readme go into this folder; the public key is written
        // to the parent folder.
        string sicherOrdner = Path.Combine(ordner, "Anbieter-Schlüssel – GEHEIM");
        Directory.CreateDirectory(sicherOrdner);
        File.WriteAllText(Path.Combine(sicherOrdner, Dateiname),
            JsonSerializer.Serialize(new Datei("BrataZa Anbieter", privat, token),
                new JsonSerializerOptions { WriteIndented = true }));
        File.WriteAllText(Path.Combine(sicherOrdner, "LIESMICH.txt"),
            "Diese Datei ist der geheime Anbieter-Schlüssel für BrataZa.\r\n\r\n" +
            "Bitte auf einen USB-Stick kopieren, sicher aufbewahren und danach hier löschen.\r\n" +
            "Ohne sie lassen sich keine Anmeldungen öffnen und keine Freischaltungen erstellen.\r\n" +
            "Auf einem neuen Rechner: BrataZa → Einstellungen → ganz unten „Anbieter-Schlüssel einlesen …“.\r\n");

        File.WriteAllText(Path.Combine(ordner, "BrataZa öffentlicher Schlüssel.pem"), oeffentlich);

        // Den Zugang zu den Anmeldungen tragen wir gleich mit ein, wenn die Website daneben liegt.
        string daneben = Path.Combine(ordner, "Website", "seite", "api");
        // The config goes into Website/seite/api when that folder exists, otherwise next to the
        // secret key, so the same token is in the key file and the PHP config.
        File.WriteAllText(Path.Combine(Directory.Exists(daneben) ? daneben : sicherOrdner, "config.php"),
            "<?php\n// Zugang für das BrataZa des Anbieters (Abholen, Lizenzen ablegen). Steht auch im Anbieter-Schlüssel.\n" +
            "const WK_TOKEN = '" + token + "';\n" +
            "const WK_DATEN = __DIR__ . '/daten';\n" +
            "const WK_MAX_GROESSE = 65536;\n");

        // Same protection as in Einlesen, so Privat can read a key from either source.
        e.AnbieterSchluesselGeschuetzt = Convert.ToBase64String(
            System.Security.Cryptography.ProtectedData.Protect(
                Encoding.UTF8.GetBytes(privat), Zusatz,
                System.Security.Cryptography.DataProtectionScope.CurrentUser));
        e.AnbieterToken = token;
    }

    /// <summary>
    /// Liegt im Datenordner ein Auftrag mit einem vorhandenen Zielordner und ist noch kein
    /// Anbieter-Schlüssel eingerichtet, wird er dort angelegt und der Auftrag gelöscht.
    /// </summary>
    public static string? AuftragAusfuehren(Einstellungen e, string datenordner)
    {
        string auftrag = Path.Combine(datenordner, Auftragsdatei);
        // Returns null when there is no order file or a key already exists, so an existing key is
        // never replaced here.
        if (!File.Exists(auftrag) || Vorhanden(e)) return null;

        string ordner = File.ReadAllText(auftrag).Trim();
        // The order file holds just a folder path. If that folder does not exist, the order file
        // stays for a later call.
        if (!Directory.Exists(ordner)) return null;

        Erzeugen(e, ordner);
        // Reached only if Erzeugen did not throw; otherwise the order file stays and the exception
        // propagates.
        File.Delete(auftrag);
        return ordner;
    }

    /// <summary>
    /// Liegt ein Anbieter-Schlüssel im Datenordner, wird er eingelesen und die Datei danach gelöscht.
    /// </summary>
    public static bool AutomatischEinlesen(Einstellungen e, string datenordner)
    {
        string pfad = Path.Combine(datenordner, Dateiname);
        // Unlike AuftragAusfuehren, this does not check Vorhanden, so a file placed here replaces
        // an existing key and token.
        if (!File.Exists(pfad)) return false;

        try
        {
            Einlesen(e, pfad);
            // A rejected or unreadable file is not deleted, and the method returns false.
            File.Delete(pfad);
            return true;
        }
        catch (Exception ex) when (ex is InvalidOperationException or IOException or UnauthorizedAccessException)
        {
            return false;
        }
    }

    /// <summary>
    /// JSON shape shared by Erzeugen and Einlesen; Art must be the same marker string in both.
    /// </summary>
    private record Datei(string Art, string Privat, string Token);
}
