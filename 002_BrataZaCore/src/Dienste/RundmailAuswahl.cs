namespace BrataZa.Core.Dienste;

using BrataZa.Core.Daten;
using BrataZa.Core.Modelle;

/// <summary>
/// Empfängerauswahl einer Rund-E-Mail: die Empfänger, dazu die Zahl der Kunden, die ohne
/// E-Mail-Adresse bzw. wegen Widerspruchs nicht angeschrieben werden.
/// </summary>
public sealed record RundmailAuswahl(List<Kunde> Empfaenger, int OhneEmail, int Widersprochen);
