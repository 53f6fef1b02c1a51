using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Data;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Media.Immutable;
using Avalonia.Styling;
using Microsoft.EntityFrameworkCore;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using BrataZa.Core.Druck;
using BrataZa.Core.Modelle;
using Avalonia.Platform.Storage;

namespace BrataZa.Mac;

// Die Etikettendrucker-Einstellungen: BrataZa schickt die Etiketten als ZPL an den Drucker —
// Drucker, Standard-Etikett, Preisart, Barcodeart, Logo, Feinjustierung, Testetikett.
public partial class EtikettEinstellungenFenster : Window
{
	private static readonly CultureInfo De = new("de-DE");

	// Das Logo für alle Etiketten, die kein eigenes haben.
	private byte[]? _allgLogo;
	// Die gewählte Etikettenart; deren Logo und Feinjustierung gelten.
	private BrataZa.Core.Druck.EtikettLayout? _justier;
	// Gewählte Logos je Etikett — übernommen wird aber erst beim Speichern.
	private readonly Dictionary<string, byte[]?> _eigeneLogos = new();
	private readonly Einstellungen _e = App.Db.HoleEinstellungen();
	// Arbeitskopie der Einstellungen für die Versätze je Etikettenart; übernommen wird erst beim Speichern.
	private readonly Einstellungen _entwurf = new();
	private bool _wirdGesetzt;
	private bool _gespeichert;
	private bool _schliessenErlaubt;

	public EtikettEinstellungenFenster()
	{
		InitializeComponent();
		StandardAuswahl.ItemsSource = Etiketten.Layouts;
		StandardAuswahl.DisplayMemberBinding = new Binding("Name");
		JustierAuswahl.ItemsSource = Etiketten.Layouts;
		JustierAuswahl.DisplayMemberBinding = new Binding("Name");
		BarcodeAuswahl.ItemsSource = Strichcode.Arten.Select(a => new EtikettBarcodeWahl(a.Art, a.Worte)).ToList();
		DruckerAuswahl.PropertyChanged += (_, a) =>
		{
			if (a.Property == ComboBox.TextProperty) ModellZeigen();
		};
		Anzeigen();
		Closing += BeimSchliessen;
	}

	// Fenster füllen.
	private void Anzeigen()
	{
		_wirdGesetzt = true;
		AktivHaken.IsChecked = _e.EtikettenAktiv;
		DruckerFuellen(_e.EtikettenDrucker);
		StandardAuswahl.SelectedItem = Etiketten.Layout(_e.EtikettStandardLayout);
		PreisAuswahl.SelectedIndex = _e.EtikettPreisEndkunde ? 0 : 1;
		BarcodeAuswahl.SelectedItem = BarcodeAuswahl.Items.OfType<EtikettBarcodeWahl>().FirstOrDefault(b => b.Schluessel == _e.EtikettBarcode);
		// Eine leere Vorgabe ergibt kein Logo.
		_allgLogo = _e.EtikettLogo is { Length: > 0 } vg ? vg : null;
		FirmennameFeld.Text = _e.EtikettFirmenname;
		KurznameFeld.Text = _e.EtikettKurzname;
		DruckstaerkeFeld.Text = _e.EtikettDruckstaerke.ToString(De);
		_entwurf.EtikettVersatz = _e.EtikettVersatz;
		Details.IsVisible = _e.EtikettenAktiv;
		_wirdGesetzt = false;
		// Die gewählte Etikettenart ist zuerst das Standard-Etikett; ihr Logo und ihre Justierung werden gezeigt.
		JustierAuswahl.SelectedItem = Etiketten.Layout(_e.EtikettStandardLayout);
		LogosZeigen();
		ModellZeigen();
	}

	// Die Druckerliste, wie der Mac sie kennt.
	private void DruckerFuellen(string name)
	{
		List<string> macht = EtikettDruckMac.Drucker();
		// Steht der gespeicherte Drucker nicht in der Liste, steht er nur im Feld.
		DruckerAuswahl.ItemsSource = macht;
		// A stored printer missing from the list is kept as text only, so it survives until the
		// user picks another.
		DruckerAuswahl.SelectedItem = macht.Contains(name) ? name : null;
		DruckerAuswahl.Text = name;
	}

	// Der am Feld gewählte oder getippte Drucker, leer = der Standarddrucker des Mac.
	private string DruckerName =>
		(DruckerAuswahl.SelectedItem as string ?? DruckerAuswahl.Text ?? "").Trim();

	// Das am Druckernamen erkannte Modell zeigen.
	private void ModellZeigen()
	{
		string id = (DruckerAuswahl.Text ?? "").Trim();
		string? modell = EtikettDruckMac.Modell(id);
		ModellText.Text = id == "" ? (DruckerAuswahl.ItemCount == 0 ? "Der Mac kennt noch keinen Drucker." : "")
			: modell != null ? "✓ erkannt: " + modell : "Drucker mit ZPL und 300 dpi wählen.";
	}

	// Die Druckerliste neu einlesen (z. B. nachdem der Drucker angeschlossen wurde).
	private void DruckerNeu_Click(object? sender, RoutedEventArgs e) => DruckerFuellen(DruckerName);

	private void Aktiv_Changed(object? sender, RoutedEventArgs e)
	{
		if (_wirdGesetzt) return;
		bool a = AktivHaken.IsChecked == true;
		Details.IsVisible = a;
		// Beim Einschalten ohne Drucker den ersten erkannten oder ZPL-Drucker vorschlagen.
		if (a && DruckerName == "" && DruckerAuswahl.ItemsSource is List<string> liste)
		{
			string? vorhanden = liste.FirstOrDefault(p => EtikettDruckMac.Modell(p) != null
				|| p.Contains("ZPL", StringComparison.OrdinalIgnoreCase));
			if (vorhanden != null)
			{
				DruckerAuswahl.SelectedItem = vorhanden;
				DruckerAuswahl.Text = vorhanden;
			}
		}
	}

	// Ein Logo als Bild zeigen.
	private static Bitmap? Bild(byte[]? daten)
	{
		if (daten == null || daten.Length <= 0) return null;
		try { return new Bitmap(new MemoryStream(daten)); }
		catch (Exception ex) when (ex is ArgumentException or InvalidOperationException or NotSupportedException or IOException) { return null; }
	}

	// Das eigene Logo der gewählten Etikettenart (oder die noch nicht gespeicherte Wahl).
	private byte[]? EigenesLogo(BrataZa.Core.Druck.EtikettLayout l)
	{
		// An entry here wins even when it is null, so a removed logo shows as none although the
		// database still holds one until saving.
		if (_eigeneLogos.TryGetValue(l.Schluessel, out byte[]? neu)) return neu;
		byte[]? lokal = App.Db.EtikettLogos.Local.FirstOrDefault(x => x.Layout == l.Schluessel)?.Daten;
		if (lokal is { Length: > 0 }) return lokal;
		byte[]? gespeichert = App.Db.EtikettLogos.FirstOrDefault(x => x.Layout == l.Schluessel)?.Daten;
		return gespeichert is { Length: > 0 } ? gespeichert : null;
	}

	private void LogosZeigen()
	{
		AllgLogoBild.Source = Bild(_allgLogo);
		AllgLogoLeer.IsVisible = _allgLogo == null;
		AllgLogoWeg.IsVisible = _allgLogo != null;
		byte[]? eigen = _justier is not null ? EigenesLogo(_justier) : null;
		EigenLogoBild.Source = Bild(eigen);
		EigenLogoLeer.IsVisible = eigen == null;
		EigenLogoWeg.IsVisible = eigen != null;
	}

	// Ein Bild wählen; zurück kommt es als PNG, auf höchstens 1200×400 px verkleinert — so bleiben die Einstellungen klein.
	private async System.Threading.Tasks.Task<byte[]?> LogoWaehlen(string titel)
	{
		IReadOnlyList<IStorageFile> gewaehlt = await StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
		{
			Title = titel,
			AllowMultiple = false,
			FileTypeFilter = [FilePickerFileTypes.ImageAll]
		});
		// A file without a local path is treated like a cancelled picker.
		string? pfad = gewaehlt.Count > 0 ? gewaehlt[0].TryGetLocalPath() : null;
		if (pfad == null) return null;
		Fehler("");
		try { return LogoVerkleinern(pfad); }
		catch (Exception ex) when (ex is NotSupportedException or IOException or UnauthorizedAccessException or ArgumentException or InvalidOperationException)
		{
			Fehler("Das Bild lässt sich nicht lesen: " + ex.Message);
			return null;
		}
	}

	private static byte[] LogoVerkleinern(string pfad)
	{
		using var voll = new Bitmap(pfad);
		// The factor is capped at 1, so images are never enlarged. For example, 2400×600 px gives
		// min(0.5, 0.667) = 0.5, which yields 1200×300 px.
		double faktor = Math.Min(1.0, Math.Min(1200.0 / voll.PixelSize.Width, 400.0 / voll.PixelSize.Height));
		using var stream = new MemoryStream();
		if (faktor < 1.0)
		{
			// Math.Max keeps very thin images at least 1 px wide or high: 3000×1 px scales by 0.4,
			// and 0.4 would round to 0.
			var groesse = new PixelSize(Math.Max(1, (int)Math.Round(voll.PixelSize.Width * faktor)),
				Math.Max(1, (int)Math.Round(voll.PixelSize.Height * faktor)));
			using Bitmap klein = voll.CreateScaledBitmap(groesse, BitmapInterpolationMode.HighQuality);
			klein.Save(stream);
		}
		else voll.Save(stream);
		return stream.ToArray();
	}

	private async void AllgLogoWaehlen_Click(object? sender, RoutedEventArgs e)
	{
		byte[]? neu = await LogoWaehlen("Logo für alle Etiketten wählen");
		if (neu != null) _allgLogo = neu;
		LogosZeigen();
	}

	private void AllgLogoEntfernen_Click(object? sender, RoutedEventArgs e)
	{
		_allgLogo = null;
		LogosZeigen();
	}

	private async void EigenLogoWaehlen_Click(object? sender, RoutedEventArgs e)
	{
		if (_justier == null) return;
		// The label is kept before the await so the picked logo goes to the label chosen at click
		// time, even if the selection changes while the picker is open.
		BrataZa.Core.Druck.EtikettLayout l = _justier;
		byte[]? neu = await LogoWaehlen("Logo für die Etiketten wählen");
		if (neu != null) _eigeneLogos[l.Schluessel] = neu;
		LogosZeigen();
	}

	private void EigenLogoEntfernen_Click(object? sender, RoutedEventArgs e)
	{
		if (_justier == null) return;
		_eigeneLogos[_justier.Schluessel] = null;
		LogosZeigen();
	}

	// Versatz in mm aus dem Feld lesen; unlesbar = 0.
	private static double Mm(string? t)
	{
		// With de-DE and NumberStyles.Float, a comma is the decimal point. "1,5" reads as 1.5,
		// while "1.5" is not accepted and reads as 0.
		if (!double.TryParse((t ?? "").Trim(), NumberStyles.Float, De, out double d)) return 0;
		return Math.Clamp(d, -20, 20);
	}

	/// <summary>
	/// Zero gets its own branch so −0.0 shows as "0" rather than "-0,0". Other values get one
	/// decimal, e.g. 1.5 becomes "1,5".
	/// </summary>
	private static string MmText(double d) => d == 0 ? "0" : d.ToString("0.0", De);

	// Die Etikettenart wechseln: deren Logo und Justierung zeigen.
	private void Justier_Changed(object? sender, SelectionChangedEventArgs e)
	{
		_justier = JustierAuswahl.SelectedItem as BrataZa.Core.Druck.EtikettLayout;
		if (_justier == null) return;
		LogosZeigen();
		(double x, double y) = BrataZa.Core.Druck.Etiketten.Versatz(_entwurf, _justier.Schluessel);
		// This suppresses Versatz_Changed while the fields show the stored offsets, so switching
		// labels never writes to the draft.
		_wirdGesetzt = true;
		VersatzX.Text = MmText(x);
		VersatzY.Text = MmText(y);
		_wirdGesetzt = false;
	}

	// Versatz-Feld geändert: im Entwurf festhalten.
	private void Versatz_Changed(object? sender, TextChangedEventArgs e)
	{
		if (_wirdGesetzt || _justier == null) return;
		(double x, double y) = BrataZa.Core.Druck.Etiketten.Versatz(_entwurf, _justier.Schluessel);
		// The draft is only written when the read value differs, so typing "0,50" over 0.5 leaves
		// the draft, and thus HatAenderungen, unchanged. Values beyond ±20 mm go into the draft
		// clamped, while the field still shows what was typed.
		if (Mm(VersatzX.Text) != x || Mm(VersatzY.Text) != y)
			BrataZa.Core.Druck.Etiketten.VersatzSetzen(_entwurf, _justier.Schluessel, Mm(VersatzX.Text), Mm(VersatzY.Text));
	}

	// Pfeilknopf: 0,5 mm in die Pfeilrichtung.
	private void VersatzSchritt_Click(object? sender, RoutedEventArgs e)
	{
		if (_justier is null || sender is not Control { Tag: string s }) return;
		TextBox feld = s[0] == 'x' ? VersatzX : VersatzY;
		// Tag holds the axis and the direction, e.g. "x-" or "y+". Rounding to one decimal keeps
		// repeated 0.5 mm steps free of floating-point drift.
		double wert = Mm(feld.Text) + (s[1] == '+' ? 0.5 : -0.5);
		feld.Text = MmText(Math.Clamp(Math.Round(wert, 1), -20, 20));
	}

	// Testetikett drucken: ZPL an den Drucker, mit dem eingestellten Versatz.
	private void Test_Click(object? sender, RoutedEventArgs e)
	{
		if (_justier == null || Druckstaerke() is not int darkness) return;
		MeldungText.Text = EtikettDruckMac.Testetikett(DruckerName, _justier,
			BrataZa.Core.Druck.Etiketten.Versatz(_entwurf, _justier.Schluessel), darkness)
			?? "Testetikett „" + _justier.Name + "“ ist an den Drucker gegangen.";
	}

	// Die Druckstärke aus dem Feld (−10 … +10); leer = 0, null = unlesbar.
	private int? Druckstaerke()
	{
		// The tooltip writes "−10" with the typographic minus; replacing it lets int.TryParse read
		// such input.
		string t = (DruckstaerkeFeld.Text ?? "").Trim().Replace('−', '-');
		if (t == "") return 0;
		if (int.TryParse(t, NumberStyles.Integer, De, out int d) && d is >= -10 and <= 10)
		{
			Fehler("");
			return d;
		}
		Fehler("Die Druckstärke bitte zwischen −10 und +10 wählen.");
		return null;
	}

	private void Fehler(string text)
	{
		FehlerText.Text = text;
		FehlerText.IsVisible = text != "";
	}

	// Gibt es Änderungen im Fenster, die das Speichern brauchen?
	private bool HatAenderungen()
	{
		// Eine unlesbare Druckstärke gilt als Änderung.
		int darkness = int.TryParse((DruckstaerkeFeld.Text ?? "").Trim().Replace('−', '-'), NumberStyles.Integer, De, out int dw) ? dw : int.MinValue;
		return !(AktivHaken.IsChecked == _e.EtikettenAktiv
			&& DruckerName == _e.EtikettenDrucker.Trim()
			&& (StandardAuswahl.SelectedItem as BrataZa.Core.Druck.EtikettLayout)?.Schluessel == BrataZa.Core.Druck.Etiketten.Layout(_e.EtikettStandardLayout).Schluessel
			&& (PreisAuswahl.SelectedIndex == 0) == _e.EtikettPreisEndkunde
			&& (BarcodeAuswahl.SelectedItem as EtikettBarcodeWahl)?.Schluessel == _e.EtikettBarcode
			&& _allgLogo == (_e.EtikettLogo is { Length: > 0 } ? _e.EtikettLogo : null)
			&& (FirmennameFeld.Text ?? "").Replace("\r", "") == _e.EtikettFirmenname.Replace("\r", "")
			&& (KurznameFeld.Text ?? "") == _e.EtikettKurzname
			&& darkness == _e.EtikettDruckstaerke
			&& _entwurf.EtikettVersatz == _e.EtikettVersatz
			&& _eigeneLogos.Count == 0);
	}

	// Die Einstellungen in die Datenbank; bei Fehler bleibt das Fenster offen.
	private bool Speichern()
	{
		// Unlesbare Druckstärke: nicht speichern.
		if (Druckstaerke() is not int darkness) return false;
		_e.EtikettenAktiv = AktivHaken.IsChecked == true;
		_e.EtikettenDrucker = DruckerName;
		if (StandardAuswahl.SelectedItem is BrataZa.Core.Druck.EtikettLayout l0) _e.EtikettStandardLayout = l0.Schluessel;
		// Any selection other than the second entry, including no selection, stores the retail
		// price.
		_e.EtikettPreisEndkunde = PreisAuswahl.SelectedIndex != 1;
		if (BarcodeAuswahl.SelectedItem is EtikettBarcodeWahl b) _e.EtikettBarcode = b.Schluessel;
		_e.EtikettLogo = _allgLogo;
		_e.EtikettFirmenname = (FirmennameFeld.Text ?? "").Replace("\r", "");
		_e.EtikettKurzname = (KurznameFeld.Text ?? "").Trim();
		_e.EtikettDruckstaerke = darkness;
		_e.EtikettVersatz = _entwurf.EtikettVersatz;
		// A null entry deletes every stored logo for that label. Otherwise the first row is
		// updated, or a new one is added.
		foreach (var (schluessel, daten) in _eigeneLogos)
		{
			var alt = App.Db.EtikettLogos.Where(x => x.Layout == schluessel).ToList();
			if (daten == null) App.Db.EtikettLogos.RemoveRange(alt);
			else if (alt.FirstOrDefault() is { } vorhanden) vorhanden.Daten = daten;
			else App.Db.EtikettLogos.Add(new EtikettLogo { Layout = schluessel, Daten = daten });
		}
		try { App.Db.SaveChanges(); }
		catch (Exception ex) when (ex is InvalidOperationException or DbUpdateException)
		{
			Fehler("Die Einstellungen ließen sich nicht speichern: " + (ex.InnerException?.Message ?? ex.Message));
			return false;
		}
		// The dictionary is cleared only after a successful SaveChanges, so the choices stay in
		// place for another attempt after an error.
		_eigeneLogos.Clear();
		_gespeichert = true;
		return true;
	}

	// Das Fenster als Dialog zeigen; nur mit eingeschalteten Goldschmiede-Funktionen.
	public static async System.Threading.Tasks.Task<bool> Zeigen(Window owner)
	{
		// Without this setting, the dialog is not opened and the result is false.
		if (!App.Db.HoleEinstellungen().GoldschmiedeAktiv)
		{
			await Meldung.Info("Der Etikettendruck gehört zu den Goldschmiede-Funktionen. "
				+ "Bitte zuerst unter „Einstellungen“ die Goldschmiede-Funktionen einschalten.", "BrataZa");
			return false;
		}
		var f = new EtikettEinstellungenFenster();
		await f.ShowDialog(owner);
		return f._gespeichert;
	}

	private void Speichern_Click(object? sender, RoutedEventArgs e)
	{
		if (!Speichern()) return;
		// The flag is set before Close so BeimSchliessen does not ask about saving.
		_schliessenErlaubt = true;
		Close();
	}

	private void Abbrechen_Click(object? sender, RoutedEventArgs e)
	{
		_schliessenErlaubt = true;
		Close();
	}

	// Änderungen beim Schließen übernehmen oder verwerfen.
	private async void BeimSchliessen(object? sender, WindowClosingEventArgs e)
	{
		if (_schliessenErlaubt || !HatAenderungen()) return;
		// Cancel has to be set before the await, because once the handler yields the window has
		// already decided to close. The second Close below then goes through because
		// _schliessenErlaubt is set.
		e.Cancel = true;
		var antwort = await Meldung.SpeichernFrage();
		// A null answer means the question was dismissed, so the window stays open. False discards
		// and closes, and true closes only if saving worked.
		if (antwort is null || (antwort == true && !Speichern())) return;
		_schliessenErlaubt = true;
		Close();
	}
}
