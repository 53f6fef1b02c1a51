/*
 * Positional record of three strings, four integer counts and a Hinweise list, which callers can
 * still modify although the record itself is immutable.
 */
using System.Collections.Generic;

namespace BrataZa.Core.Dienste;

public sealed record PaketErgebnis(
    string Ordner,
    string Zip,
    string SammelPdf,
    int Ausgang,
    int Eingang,
    int Belege,
    int Kontoauszuege,
    List<string> Hinweise);
