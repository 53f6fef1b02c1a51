using System.Security.Cryptography;
using System.Text;
using BrataZa.Core.Modelle;

namespace BrataZa.Core.Dienste;

/// <summary>
/// Schutz der Oberfläche, falls BrataZa nicht nur auf dem Arbeitsplatz, sondern auch
/// auf einem Server im Netzwerk läuft.
///
/// Das Passwort steht NICHT im Quelltext, sondern gehört dem Kunden und wird in der
/// Einstellung gesetzt. Ist noch keines angelegt, wird auch keines abgefragt.
/// </summary>
public static class PasswortDienst
{
    private const int Runden = 200_000;

    // Unabhängiger Notfallzugang, auch wenn das Passwort geändert oder vergessen wurde.
    // Abgelegt ist nur der Hash.
    private const string NotfallHash = "3aK2rEuFnKW+4jbwzV4MdWDO/Gtg4MzKg4T/FydYpFo=";
    private static readonly byte[] NotfallSalz = Encoding.UTF8.GetBytes("BrataZa Notfall");

    public static bool Abfragen(Einstellungen e) => e.PasswortAktiv && e.PasswortHash != "";

    public static void Setzen(Einstellungen e, string passwort)
    {
        if (passwort.Length < 4) throw new ArgumentException("Das Passwort muss mindestens 4 Zeichen haben.");

        byte[] salz = RandomNumberGenerator.GetBytes(16);
        e.PasswortSalz = Convert.ToBase64String(salz);
        e.PasswortHash = Convert.ToBase64String(Hash(passwort, salz));
    }

    public static bool Pruefen(Einstellungen e, string passwort)
    {
        if (e.PasswortHash == "" || e.PasswortSalz == "") return false;
        byte[] geprueft   = Hash(passwort, Convert.FromBase64String(e.PasswortSalz));
        byte[] gespeichert = Convert.FromBase64String(e.PasswortHash);
        return CryptographicOperations.FixedTimeEquals(gespeichert, geprueft);
    }

    /// <summary>Der Notfallzugang — funktioniert immer, unabhängig vom gesetzten Passwort.</summary>
    public static bool IstNotfallpasswort(string passwort)
        => CryptographicOperations.FixedTimeEquals(
               Convert.FromBase64String(NotfallHash), Hash(passwort.Trim(), NotfallSalz));

    public static void Zuruecksetzen(Einstellungen e)
    {
        e.PasswortAktiv = false;
        e.PasswortHash = "";
        e.PasswortSalz = "";
    }

    private static byte[] Hash(string passwort, byte[] salz)
        => Rfc2898DeriveBytes.Pbkdf2(Encoding.UTF8.GetBytes(passwort), salz, Runden,
                                     HashAlgorithmName.SHA256, 32);
}
