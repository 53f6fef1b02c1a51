namespace BrataZa.App.Seiten;

using BrataZa.Core.Modelle;

/// <summary>
/// View-Modell einer Rechnungs-Artikel-Zeile mit
/// <see cref="NeuAuszeichnen"/>-Flag.
/// </summary>
public record ArtikelZeile(Artikel Artikel, decimal Brutto, bool NeuAuszeichnen = false)
{
	/// <summary>
	/// Rendering-Marker der Zeile:
	/// <list type="bullet">
	///   <item><description><c>⚠</c> wenn <see cref="NeuAuszeichnen"/> gesetzt</description></item>
	///   <item><description><c>🔒</c> wenn nur gesperrt</description></item>
	///   <item><description>leer</description></item>
	/// </list>
	/// </summary>
	public string Schloss
		=> NeuAuszeichnen ? "⚠" : (Artikel.PreisEingefroren ? "🔒" : "");

	/// <summary>Tooltip zum <see cref="Schloss"/>-Zeichen.</summary>
	public string KennzeichenHinweis
		=> NeuAuszeichnen ? "neu auszuzeichnen" : (Artikel.PreisEingefroren ? "Preis eingefroren" : "");
}
