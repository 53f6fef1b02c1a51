using System.Buffers.Binary;
using System.Text;

namespace BrataZa.Core.Import;

/// <summary>Liest eine DBF-Datei (dBase III oder dBase 7).</summary>
/// <remarks>
/// Geöffnet wird mit voller Freigabe, damit sich auch eine Datei lesen lässt, die ein
/// anderes Programm gerade offen hält.
/// </remarks>
public static class DbaseLeser
{
    static DbaseLeser()
    {
        // CP850 und die anderen Zeichensätze sind nicht im Lieferumfang von .NET.
        // Ohne diese Zeile meldet `GetEncoding(850)` einen unbekannten Zeichensatz.
        Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
    }

    /// <summary>
    /// Liest alle Sätze einer DBF-Datei.
    /// </summary>
    public static List<Dictionary<string, string>> Lesen(string pfad, int codepage = 437)
    {

        byte[] daten;
        // The whole file is copied into memory first, so every offset below reads from a single
        // byte array.
        using (var strom = new FileStream(pfad, FileMode.Open, FileAccess.Read,
                                          FileShare.ReadWrite | FileShare.Delete))
        using (var Puffer = new MemoryStream())
        {
            strom.CopyTo(Puffer);
            daten = Puffer.ToArray();
        }

        // Fixed header fields: record count at byte 4, header length at 8, record length at 10;
        // all little-endian, as BitConverter reads them on the usual platforms.
        int satzzahl = BitConverter.ToInt32(daten, 4);
        int kopflaenge = BitConverter.ToUInt16(daten, 8);
        int satzlaenge = BitConverter.ToUInt16(daten, 10);

        // Low three bits equal to 4 mark the later layout, whose field descriptors are 48 bytes
        // long and start at 68 instead of 32.
        bool index4 = (daten[0] & 0x07) == 0x04;
        var felder = new List<(string Name, char Art, int Laenge)>();
        int pos = index4 ? 32 + 4 + 32 : 32;
        // The list of field descriptors ends with byte 0x0D.
        while (daten[pos] != 0x0D)
        {
            // The name is cut at the first NUL byte, because shorter names are padded with zeros.
            string name = Encoding.ASCII.GetString(daten, pos, index4 ? 32 : 11).Split('\0')[0];
            var (n, art, len) = index4
                ? (name, (char)daten[pos + 32], daten[pos + 33])
                : (name, (char)daten[pos + 11], daten[pos + 16]);
            felder.Add((n, art, len));
            pos += index4 ? 48 : 32;
        }

        Encoding enc = Encoding.GetEncoding(codepage);
        var ergebnis = new List<Dictionary<string, string>>();

        for (int Satz = 0; Satz < satzzahl; Satz++)
        {
            int begin = kopflaenge + Satz * satzlaenge;
            // A truncated file stops at the last complete record instead of reading past the end.
            if (begin + satzlaenge > daten.Length) break;
            if (daten[begin] == 0x2A) continue; // gelöscht

            var satz = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            // The first byte of each record is the deletion flag, so field data starts one byte
            // later.
            int p = begin + 1;
            foreach (var (name, art, len) in felder)
            {
                string wert = art switch
                {
                    'C' or 'D' or 'F' or 'L' or 'N' =>
                        enc.GetString(daten, p, len).Replace("\0", "").Trim(),
                    '+' or 'I' when len == 4 =>
                        // Big-Endian mit gekipptem Vorzeichenbit.
                        (BinaryPrimitives.ReadInt32BigEndian(daten.AsSpan(p, 4)) ^ int.MinValue).ToString(),
                    // Andere Feldarten, etwa Verweise auf Textblöcke, bleiben leer.
                    _ => ""
                };
                satz[name] = wert;
                p += len;
            }

            ergebnis.Add(satz);
        }
        return ergebnis;
    }
}
