/*
 * Immutable record that pairs an Ankauf with five string values.
 */
using BrataZa.Core.Modelle;

namespace BrataZa.App.Seiten;

public sealed record AnkaufListenEintrag(
    Ankauf Ankauf,
    string Nummer,
    string Datum,
    string Name,
    string Status,
    string Betrag);
