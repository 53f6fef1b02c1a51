namespace BrataZa.Core.Dienste;

using Daten;
using Modelle;

/// <summary>
/// Empfängerauswahl einer Rund-E-Mail: die Empfänger, dazu die Zahl der Kunden, die ohne
/// E-Mail-Adresse bzw. wegen Widerspruchs nicht angeschrieben werden.
/// </summary>
public sealed record RundmailAuswahl(List<Kunde> Empfaenger, int OhneEmail, int Widersprochen);
