using System;
using System.Globalization;
using System.Linq;
using Avalonia.Controls;
using Avalonia.Interactivity;
using BrataZa.Core.Dienste;
using BrataZa.Core.Modelle;

namespace BrataZa.Mac;

/// <summary>
/// Auswertungen: Umsatz, Rechnungen, Kunden sowie die stärksten Artikel und Kunden für einen wählbaren Zeitraum.
/// 
/// Alle Zahlen kommen aus dem AuswertungDienst, der nur festgeschriebene Rechnungen einbezieht: Entwuerfe erscheinen nicht, Stornos werden
/// abgezogen. Der Umsatz ist der Netto-Betrag.
/// </summary>
public partial class AuswertungSeite : UserControl
{
	/// <summary>
	/// Numbers are always formatted in German style, whatever the system culture.
	/// </summary>
	private static readonly CultureInfo De = CultureInfo.GetCultureInfo("de-DE");

	/// <summary>
	/// Waehrend die Auswahlfelder gefuellt werden, soll Aktualisieren nicht loslaufen; erst danach folgt sie jeder Aenderung des
	/// Nutzers.
	/// </summary>
	private bool _bereit;

	public AuswertungSeite()
	{
		InitializeComponent();
		StandWiederherstellen();
		// Set only after restoring, because assigning the restored SelectedIndex fires the change
		// handlers, and Aktualisieren must not run before the page is complete.
		_bereit = true;
	}

	/// <summary>
	/// Welche Zeitspanne, welches Raster und wie die Artikel sortiert werden, ist des Öfteren beim Hinschauen dasselbe wie beim letzten
	/// Mal. Die Auswahl wird daher in GemerkteWerte gemerkt und hier wiederhergestellt. Jede Aenderung des Nutzers merkt sich die neue Auswahl.
	/// </summary>
	private void StandWiederherstellen()
	{
		Wahl(ZeitraumAuswahl, "Auswertung.Zeitraum");
		Wahl(RasterAuswahl, "Auswertung.Raster");
		Wahl(ArtikelSortierung, "Auswertung.Sortierung");
		// A stored value above zero means product groups. Otherwise the markup default, articles,
		// stays checked.
		if (GemerkteWerte.Wert("Auswertung.Warengruppen") > 0)
			ZeigeWarengruppen.IsChecked = true;
		if (GewaehltesTag(ZeitraumAuswahl) == "frei")
		{
			// Zeitraum_Changed returns early while _bereit is false, so the free date range has to
			// be shown and filled here.
			FreiBereich.IsVisible = true;
			VonDatum.SelectedDate = new DateTime(DateTime.Today.Year, 1, 1);
			BisDatum.SelectedDate = DateTime.Today;
		}

		// These handlers are subscribed after restoring, so writing the restored values back does
		// not store them again.
		ZeitraumAuswahl.SelectionChanged += (_, _) =>
			GemerkteWerte.Merken("Auswertung.Zeitraum", ZeitraumAuswahl.SelectedIndex);
		RasterAuswahl.SelectionChanged += (_, _) =>
			GemerkteWerte.Merken("Auswertung.Raster", RasterAuswahl.SelectedIndex);
		ArtikelSortierung.SelectionChanged += (_, _) =>
			GemerkteWerte.Merken("Auswertung.Sortierung", ArtikelSortierung.SelectedIndex);
		ZeigeArtikel.IsCheckedChanged += (_, _) =>
		{
			if (ZeigeArtikel.IsChecked == true) GemerkteWerte.Merken("Auswertung.Warengruppen", 0);
		};
		ZeigeWarengruppen.IsCheckedChanged += (_, _) =>
		{
			if (ZeigeWarengruppen.IsChecked == true) GemerkteWerte.Merken("Auswertung.Warengruppen", 1);
		};
	}

	/// <summary>
	/// Stellt den gemerkten Eintrag eines Auswahlfeldes wieder her, sofern es ihn noch gibt.
	/// </summary>
	internal static void Wahl(ComboBox c, string name)
	{
		// A stored index that no longer fits the entries is ignored, and the markup default stays.
		if (GemerkteWerte.Wert(name) is { } wert && wert >= 0 && wert < c.ItemCount)
			c.SelectedIndex = (int)wert;
	}

	/// <summary>
	/// Rechnet die Auswertung neu und schreibt die Zahlen und Diagramme 
	/// in das Fenster.
	/// </summary>
	public void Zeigen() => Aktualisieren();

	/// <summary>
	/// Welcher Eintrag des Zeitraum- oder Raster-Auswahlfeldes steht, wird nicht am Text erkannt – der kann
	/// sich aendern – sondern am Tag, der dem Eintrag mitgegeben wurde.
	/// </summary>
	private static string? GewaehltesTag(ComboBox c) => (c.SelectedItem as ComboBoxItem)?.Tag as string;

	/// <summary>
	/// Der gewählte Zeitraum als Von- und Bis-Datum.
	/// </summary>
	private (DateOnly von, DateOnly bis) Zeitraum()
	{
		var heute = DateOnly.FromDateTime(DateTime.Today);
		var monatAnfang = new DateOnly(heute.Year, heute.Month, 1);
		// Example: August gives (8 − 1) / 3 * 3 + 1 = 7, so the quarter starts on 1 July.
		var quartalAnfang = new DateOnly(heute.Year, (heute.Month - 1) / 3 * 3 + 1, 1);
		return GewaehltesTag(ZeitraumAuswahl) switch
		{
			"heute" => (heute, heute),
			"woche" => (AuswertungDienst.Anfang(heute, Raster.Woche),
			            AuswertungDienst.Anfang(heute, Raster.Woche).AddDays(6)),
			"monat" => (monatAnfang, monatAnfang.AddMonths(1).AddDays(-1)),
			"vormonat" => (monatAnfang.AddMonths(-1), monatAnfang.AddDays(-1)),
			"quartal" => (quartalAnfang, quartalAnfang.AddMonths(3).AddDays(-1)),
			"vorjahr" => (new DateOnly(heute.Year - 1, 1, 1), new DateOnly(heute.Year - 1, 12, 31)),
			"12monate" => (monatAnfang.AddMonths(-11), monatAnfang.AddMonths(1).AddDays(-1)),
			"alle" => (ErstesRechnungsdatum(heute), new DateOnly(heute.Year, 12, 31)),
			"frei" => (VonDatum.SelectedDate is { } v ? DateOnly.FromDateTime(v) : monatAnfang,
			           BisDatum.SelectedDate is { } b ? DateOnly.FromDateTime(b) : heute),
			_ => (new DateOnly(heute.Year, 1, 1), new DateOnly(heute.Year, 12, 31))
		};
	}

	/// <summary>
	/// Der erste Januar des Jahres der ersten Rechnung; ohne Rechnung gilt das laufende Jahr.
	/// </summary>
	private static DateOnly ErstesRechnungsdatum(DateOnly heute) =>
		new((App.Db.Belege.Where(b => b.Art == Belegart.Rechnung)
			.Select(b => (DateOnly?)b.Datum).Min() ?? heute).Year, 1, 1);

	/// <summary>
	/// Schreibt alle Zahlen und Diagramme neu; der aktuelle Zeitraum und das aktuelle Raster bestimmen, was gefragt wird.
	/// </summary>
	private void Aktualisieren()
	{
		if (!_bereit) return;
		var (von, bis) = Zeitraum();
		// A free range picked backwards is swapped rather than rejected.
		if (bis < von)
		{
			var t = bis;
			bis = von;
			von = t;
		}

		// An empty tag ("automatisch") lets the service choose. Any other tag must match a Raster
		// name exactly, or Enum.Parse throws.
		Raster raster = GewaehltesTag(RasterAuswahl) is { Length: > 0 } r
			? Enum.Parse<Raster>(r)
			: AuswertungDienst.RasterFuer(von, bis);
		// A daily raster over more than 400 days is switched to months, for example for "alle"
		// spanning several years.
		if (raster == Raster.Tag && bis.DayNumber - von.DayNumber > 400)
			raster = Raster.Monat;

		var dienst = new AuswertungDienst(App.Db);
		ZeitraumText.Text = von == bis
			? $"{von:dd.MM.yyyy}"
			: $"{von:dd.MM.yyyy} bis {bis:dd.MM.yyyy}";

		var kz = dienst.Kennzahlen(von, bis);
		UmsatzText.Text = kz.Netto.ToString("N2", De) + " €";
		// VorjahrNetto is assumed set whenever Veraenderung is. Zero falls into the first format
		// section and shows "+0,0". The second section uses the typographic minus sign.
		VorjahrText.Text = kz.Veraenderung is { } v
			? v.ToString("+0.0;−0.0", De) + " % zum Vorjahreszeitraum (" +
			  kz.VorjahrNetto!.Value.ToString("N0", De) + " €)"
			: "Kein Vorjahresumsatz zum Vergleich";
		RechnungenText.Text = kz.Rechnungen.ToString(De);
		BruttoText.Text = "brutto " + kz.Brutto.ToString("N2", De) + " €";
		KundenText.Text = kz.Kunden.ToString(De);
		DurchschnittText.Text = kz.Durchschnitt.ToString("N2", De) + " €";

		VerlaufTitel.Text = raster switch
		{
			Raster.Tag => "Umsatz je Tag",
			Raster.Woche => "Umsatz je Woche",
			Raster.Monat => "Umsatz je Monat",
			_ => "Umsatz je Jahr"
		};
		Verlauf.Werte = dienst.Verlauf(von, bis, raster)
			.Select(a => new DiagrammWert(a.Bezeichnung, (double)a.Netto,
				(a.Von == a.Bis ? $"{a.Von:dd.MM.yyyy}" : $"{a.Von:dd.MM.} – {a.Bis:dd.MM.yyyy}") +
				$": {a.Netto.ToString("N2", De)} € netto, {a.Rechnungen} Rechnung(en)"))
			.ToList();

		ArtikelZeigen(dienst, von, bis);

		TopKunden.Werte = dienst.Kunden(von, bis, 10)
			.Select(x => new DiagrammWert(x.Name, (double)x.Netto,
				$"{x.Name}: {x.Netto.ToString("N2", De)} € netto aus {x.Anzahl} Rechnung(en)"))
			.ToList();

		// Die ganze Liste, nicht nur die Spitze.
		Warengruppen.Werte = dienst.Warengruppen(von, bis, int.MaxValue)
			.Select(x => new DiagrammWert(x.Name, (double)x.Netto))
			.ToList();
		Kundentypen.Werte = dienst.Kundentypen(von, bis)
			.Select(x => new DiagrammWert(x.Name, (double)x.Netto))
			.ToList();

		var kategorien = dienst.Kategorien(von, bis);
		// The category card appears only if categories are configured or some invoice carries one.
		var benutzt = BelegDienst.Kategorien(App.Db.HoleEinstellungen()).Count > 0 ||
		              kategorien.Any(x => x.Name != "ohne Kategorie");
		KategorienKarte.IsVisible = benutzt;
		KategorienTabelle.ItemsSource = benutzt ? kategorien : null;
	}

	/// <summary>
	/// Die zehn stärksten Artikel oder Warengruppen im Zeitraum; Artikel nach Umsatz oder nach verkaufter Menge.
	/// </summary>
	private void ArtikelZeigen(AuswertungDienst dienst, DateOnly von, DateOnly bis)
	{
		bool warengruppen = ZeigeWarengruppen.IsChecked == true;
		ArtikelSortierung.IsVisible = !warengruppen;
		if (warengruppen)
		{
			TopArtikel.Werte = dienst.Warengruppen(von, bis, 10)
				.Select(x => new DiagrammWert(x.Name, (double)x.Netto,
					$"{x.Name}: {x.Netto.ToString("N2", De)} € netto in {x.Anzahl} Rechnung(en)"))
				.ToList();
			return;
		}

		// Index 1 is the second entry, "nach Menge", so this depends on the item order in the
		// markup.
		bool nachMenge = ArtikelSortierung.SelectedIndex == 1;
		// When sorting by quantity, the top ten are picked from at most the first 1000 articles
		// the service returns, then re-sorted by Menge.
		var artikel = dienst.Artikel(von, bis, nachMenge ? 1000 : 10);
		if (nachMenge)
			artikel = artikel.OrderByDescending(x => x.Menge).Take(10).ToList();
		TopArtikel.Werte = artikel
			.Select(x => new DiagrammWert(
				nachMenge ? $"{x.Name} ({x.Menge.ToString("0.##", De)} {x.Einheit})" : x.Name,
				(double)x.Netto,
				$"{x.Name}: {x.Menge.ToString("0.##", De)} {x.Einheit}, {x.Netto.ToString("N2", De)} € netto in {x.Anzahl} Rechnung(en)"))
			.ToList();
	}

	private void Zeitraum_Changed(object? sender, SelectionChangedEventArgs e)
	{
		if (!_bereit)
			return;
		bool frei = GewaehltesTag(ZeitraumAuswahl) == "frei";
		FreiBereich.IsVisible = frei;
		if (frei && VonDatum.SelectedDate == null)
		{
			// Each SelectedDate assignment fires Datum_Changed. Lowering _bereit leaves a single
			// refresh at the end instead of three.
			_bereit = false;
			VonDatum.SelectedDate = new DateTime(DateTime.Today.Year, 1, 1);
			BisDatum.SelectedDate = DateTime.Today;
			_bereit = true;
		}

		Aktualisieren();
	}

	private void Datum_Changed(object? sender, SelectionChangedEventArgs e) => Aktualisieren();

	private void Raster_Changed(object? sender, SelectionChangedEventArgs e) => Aktualisieren();

	private void Beste_Changed(object? sender, RoutedEventArgs e)
	{
		// Switching fires IsCheckedChanged on both radio buttons. Reacting only to the checked one
		// refreshes once. The event args are not read.
		if (sender is RadioButton { IsChecked: true })
			ArtikelSortierung_Changed(sender, null!);
	}

	private void ArtikelSortierung_Changed(object? sender, SelectionChangedEventArgs e)
	{
		if (!_bereit)
			return;
		var (von, bis) = Zeitraum();
		if (bis < von)
		{
			var t = bis;
			bis = von;
			von = t;
		}

		ArtikelZeigen(new AuswertungDienst(App.Db), von, bis);
	}
}
