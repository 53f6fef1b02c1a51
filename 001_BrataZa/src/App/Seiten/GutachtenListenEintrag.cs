using BrataZa.Core.Dienste;
using BrataZa.Core.Modelle;

namespace BrataZa.App.Seiten;

/// <summary>Eine Zeile der Vorgangsliste als Anzeigeform.</summary>
public sealed record GutachtenListenEintrag(int Id, string Nummer, string Datum, string Name, string Zweck, int Stuecke, string Wert);
