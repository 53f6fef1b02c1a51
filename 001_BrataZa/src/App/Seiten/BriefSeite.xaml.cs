/*
 * Lists letters and edits a single letter in a form, switching between the list area and the
 * letter area. Each action goes through the letter service and the shared App.Db context. The open
 * letter lives in _brief, and Anzeigen sets it. After any save, print, send or delete, Laden
 * rebuilds the list and Anzeigen refreshes the form. Leaving an open letter with unsaved changes
 * goes through DarfVerlassen.
 */
using System.ComponentModel;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using BrataZa.Core.Dienste;
using BrataZa.Core.Modelle;

namespace BrataZa.App.Seiten;

/// Eine Zeile der Brief-Liste.
public record BriefZeile(Brief Brief)
{
	/// <summary>
	/// Uses the customer name if one is set, otherwise the first line of the postal address.
	/// </summary>
	public string Empfaenger => Brief.Kundenname != "" ? Brief.Kundenname
		: (Brief.Anschrift.Split('\n').FirstOrDefault() ?? "");

	/// Den Ort steckt der Brief in die Postanschrift; die Zeile herausgelesen, die nach PLZ aussieht.
	public string Ort => Brief.Anschrift.Split('\n', StringSplitOptions.RemoveEmptyEntries)
		.LastOrDefault(z => z.Length > 0 && char.IsDigit(z[0]))?.Split(' ', 2).ElementAtOrDefault(1) ?? "";

	/// <summary>
	/// Uses the same text as the form's status line, so the list and the open letter agree.
	/// </summary>
	public string Status => BriefSeite.Zustand(Brief);
}

/// Die Liste der Briefe und der aufgeschlagene Brief.
public partial class BriefSeite : UserControl, IVerlassbar
{
	private readonly BriefDienst _dienst = new(App.Db);
	/// <summary>
	/// Never null after the constructor, because the constructor calls Anzeigen with a fresh
	/// letter.
	/// </summary>
	private Brief _brief = null!;
	/// <summary>
	/// True while Anzeigen sets the radio buttons, so Briefbogen_Checked does not write those
	/// programmatic changes back to the letter.
	/// </summary>
	private bool _bogenSetzen;

	public BriefSeite()
	{
		InitializeComponent();

		// Fills the list first, then shows an empty new letter so _brief is set before any handler
		// runs.
		Laden();
		Anzeigen(_dienst.Neu());
		Loaded += (_, _) => Filter.Focus();
	}

	/// Der Zustand, den man einem Brief ansieht.
	public static string Zustand(Brief b) =>
		b.GesendetAm is { } gesandt ? $"per E-Mail {gesandt:dd.MM.yyyy}"
		: b.GedrucktAm is { } gedruckt ? $"gedruckt {gedruckt:dd.MM.yyyy}"
		: "nicht gedruckt";

	private void Laden(int? auswahlId = null)
	{
		var z = _dienst.Liste(Filter.Text).Select(b => new BriefZeile(b)).ToList();
		BriefListe.ItemsSource = z;
		// Reselects the row whose letter has the given id; with no id, or an id not in the
		// filtered list, nothing stays selected.
		BriefListe.SelectedItem = auswahlId is { } id ? z.FirstOrDefault(x => x.Brief.Id == id) : null;
		if (BriefListe.SelectedItem != null) BriefListe.ScrollIntoView(BriefListe.SelectedItem);
		// Exactly 500 rows shows the refine-search hint instead of a count; other counts use the
		// current culture's digit grouping.
		Anzahl.Text = z.Count switch
		{
			0 => "Noch keine Briefe.",
			1 => "1 Brief",
			500 => "Die neuesten 500 Briefe – bitte Suche verfeinern.",
			var n => $"{n:N0} Briefe",
		};
	}

	/// <summary>Einen vorhandenen Brief aufschlagen.</summary>
	public void Auswaehlen(int id)
	{
		var b = App.Db.Briefe.Find(id);
		// An id that no longer exists leaves the page unchanged.
		if (b == null) return;

		Laden(id);
		Anzeigen(b);
		BriefZeigen(true);
	}

	/// <summary>Einen neuen Brief an einen Kunden anlegen.</summary>
	public void NeuAn(Kunde k)
	{
		Anzeigen(_dienst.Neu(k));
		BriefZeigen(true);
		// Queued at input priority so focus lands after the just-shown letter area has been laid
		// out.
		Dispatcher.BeginInvoke(() => BetreffFeld.Focus(), DispatcherPriority.Input);
	}

	/// Zwischen Liste und aufgeschlagenem Brief umschalten.
	private void BriefZeigen(bool offen)
	{
		BriefBereich.Visibility = offen ? Visibility.Visible : Visibility.Collapsed;
		ListenBereich.Visibility = offen ? Visibility.Collapsed : Visibility.Visible;
		// Focus returns to the search box only when going back to the list.
		if (!offen) Dispatcher.BeginInvoke(() => Filter.Focus(), DispatcherPriority.Input);
	}

	private void Oeffnen(BriefZeile z)
	{
		Anzeigen(z.Brief);
		BriefZeigen(true);
	}

	private void Zeile_Click(object sender, MouseButtonEventArgs e)
	{
		if (sender is DataGridRow { Item: BriefZeile z }) Oeffnen(z);
	}

	private void Liste_PreviewKeyDown(object sender, KeyEventArgs e)
	{
		// Return opens the selected row; marking it handled keeps the grid from moving the
		// selection down.
		if (e.Key != Key.Return || BriefListe.SelectedItem is not BriefZeile z) return;
		e.Handled = true;
		Oeffnen(z);
	}

	/// Escape schließt den aufgeschlagenen Brief.
	private void Seite_KeyDown(object sender, KeyEventArgs e)
	{
		// Only acts while a letter is open; Escape on the list passes through.
		if (e.Key != Key.Escape || BriefBereich.Visibility != Visibility.Visible) return;
		e.Handled = true;
		Schliessen_Click(sender, e);
	}

	private void Schliessen_Click(object sender, RoutedEventArgs e)
	{
		if (!DarfVerlassen()) return;
		// A letter never saved has Id 0, so no row is reselected for it.
		var eben = _brief.Id != 0 ? _brief.Id : (int?)null;
		Laden(eben);
		Anzeigen(_dienst.Neu());
		BriefZeigen(false);
	}

	private void Filter_Changed(object sender, TextChangedEventArgs e)
	{
		// Skips calls before initialization completes; the constructor loads the list itself.
		if (IsInitialized) Laden();
	}

	private void Neu_Click(object sender, RoutedEventArgs e)
	{
		if (App.Gesperrt()) return;
		Anzeigen(_dienst.Neu());
		BriefZeigen(true);
		Dispatcher.BeginInvoke(() => NameFeld.Focus(), DispatcherPriority.Input);
	}

	private void Anzeigen(Brief b)
	{
		_brief = b;
		// Clearing the DataContext first makes the bindings re-read when the same letter object is
		// shown again, e.g. after KundeSetzen or Speichern.
		Maske.DataContext = null;
		Maske.DataContext = b;

		BriefTitel.Text = b.Id == 0 ? "Neuer Brief" : "Brief";
		StatusText.Text = b.Id == 0 ? "neu" : Zustand(b);
		KundeHinweis.Text = _brief.Kundennummer != "" ? "Kundennummer " + _brief.Kundennummer : "";
		KopierenKnopf.IsEnabled = LoeschenKnopf.IsEnabled = b.Id != 0;

		// The flag covers both assignments, since checking one radio button also fires Checked.
		_bogenSetzen = true;
		BogenGeschaeft.IsChecked = b.Kundentyp == Kundentyp.Geschaeft;
		BogenEndkunde.IsChecked = b.Kundentyp != Kundentyp.Geschaeft;
		_bogenSetzen = false;
		FehlerZeigen([]);
	}

	private void Briefbogen_Checked(object sender, RoutedEventArgs e)
	{
		// Handler calls made by Anzeigen itself are ignored.
		if (_bogenSetzen || _brief == null) return;
		var typ = sender == BogenGeschaeft ? Kundentyp.Geschaeft : Kundentyp.Privat;
		// Writes only when the type actually differs.
		if (_brief.Kundentyp != typ) _brief.Kundentyp = typ;
	}

	private void FehlerZeigen(List<string> fehler)
	{
		FehlerBand.Visibility = fehler.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
		FehlerText.Text = string.Join("\n", fehler);
	}

	/// <summary>
	/// Den Empfänger aus den Kunden holen.
	/// </summary>
	private void KundeWaehlen_Click(object sender, RoutedEventArgs e)
	{
		var k = Dialoge.Kunde(this);
		if (k == null) return;

		BriefDienst.KundeSetzen(_brief, k);
		Anzeigen(_brief);
		BetreffFeld.Focus();
	}

	private bool HatAenderungen()
	{
		// A new letter counts as changed once subject, text or customer name is non-empty.
		if (_brief.Id == 0)
			return _brief.Betreff != "" || _brief.Text != "" || _brief.Kundenname != "";
		// Change detection runs explicitly so edits made through the bindings show up in the entry
		// state.
		App.Db.ChangeTracker.DetectChanges();
		return App.Db.Entry(_brief).State == Microsoft.EntityFrameworkCore.EntityState.Modified;
	}

	/// <summary>
	/// Fragt bei ungespeicherten Änderungen und sagt, ob der Brief verlassen werden darf.
	/// </summary>
	public bool DarfVerlassen()
	{
		if (BriefBereich.Visibility != Visibility.Visible || !HatAenderungen()) return true;

		// A null answer means cancel and keeps the letter open; yes saves, no discards, and each
		// returns whether leaving may proceed.
		return Meldung.SpeichernFrage() is { } jaNein
			? (jaNein ? Speichern() : Verwerfen())
			: false;
	}

	private bool Speichern()
	{
		var fehler = BriefDienst.Pruefen(_brief);
		// Validation errors appear in the error band and nothing is written.
		if (fehler.Count > 0) { FehlerZeigen(fehler); return false; }

		try { _dienst.Speichern(_brief); }
		catch (Exception ex) when (ex is InvalidOperationException or Microsoft.EntityFrameworkCore.DbUpdateException)
		{
			// Prefers the inner exception's message, which for database update errors usually
			// carries the real cause.
			FehlerZeigen([ex.InnerException?.Message ?? ex.Message]);
			return false;
		}

		Laden(_brief.Id);
		Anzeigen(_brief);
		return true;
	}

	private bool Verwerfen()
	{
		// Reloading overwrites the tracked entity with stored values; a new letter has nothing
		// stored, so it is left as is.
		if (_brief.Id != 0) App.Db.Entry(_brief).Reload();
		return true;
	}

	private void Speichern_Click(object sender, RoutedEventArgs e) => Speichern();

	private void Verwerfen_Click(object sender, RoutedEventArgs e)
	{
		Verwerfen();
		// A discarded new letter is replaced by a fresh empty one.
		Anzeigen(_brief.Id == 0 ? _dienst.Neu() : _brief);
	}

	/// <summary>
	/// Den Brief als PDF schreiben und den Pfad der Datei geben; bei einem Fehler erscheint die Meldung
	/// und das Ergebnis ist null.
	/// </summary>
	private string? Pdf(bool fuerEmail = false)
	{
		try { return App.Ausgabe.BriefPdf(_brief, fuerEmail)!; }
		catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidOperationException)
		{
			FehlerZeigen(["Das PDF konnte nicht erstellt werden: " + ex.Message]);
			return null;
		}
	}

	private void PdfOeffnen(string pfad) => PdfFenster.Zeigen(pfad, this);

	private void Vorschau_Click(object sender, RoutedEventArgs e)
	{
		if (Pdf() is { } pfad) PdfOeffnen(pfad);
	}

	/// <summary>
	/// Den Brief speichern, als PDF schreiben, als gedruckt vermerken und das PDF zeigen.
	/// </summary>
	private void Drucken_Click(object sender, RoutedEventArgs e)
	{
		// Saving first ensures the letter has an id and stored content before the PDF is made;
		// printing is recorded only after the PDF succeeded.
		if (!Speichern()) return;
		if (Pdf() is not { } pfad) return;

		_dienst.Gedruckt(_brief);
		Laden(_brief.Id);
		Anzeigen(_brief);

		PdfOeffnen(pfad);
	}

	private void Email_Click(object sender, RoutedEventArgs e)
	{
		if (!Speichern()) return;
		// The e-mail variant of the PDF is requested.
		if (Pdf(true) is not { } pfad) return;

		var k = _brief.KundeId is { } kid ? App.Db.Kunden.Find(kid) : null;
		var (betreff, text) = BriefDienst.Anschreiben(_brief, App.Db.HoleFirma());
		// The customer's address is only a suggestion; it is empty when the letter has no linked
		// customer.
		var an = k?.Email ?? "";

		try
		{
			if (App.Db.HoleEinstellungen().DirektVersand)
			{
				var m = new MailDialog(an, betreff, text, [pfad], null)
					{ Owner = Window.GetWindow(this) };
				m.ShowDialog();
				// A cancelled dialog records nothing, so the letter keeps its previous status.
				if (!m.Gesendet) return;
				an = m.Empfaenger;
			}
			else EmailUebergabe.Senden(an, betreff, text, pfad);

			// When the address is left to the mail program, a placeholder is recorded as
			// recipient.
			_dienst.Gesendet(_brief, an != "" ? an : "(Empfänger im Mailprogramm)");
			Laden(_brief.Id);
			Anzeigen(_brief);
		}
		catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidOperationException
			or System.ComponentModel.Win32Exception)
		{
			FehlerZeigen(["Die E-Mail konnte nicht vorbereitet werden: " + ex.Message]);
		}
	}

	/// <summary>Die Maske frisch für einen ähnlichen Brief.</summary>
	private void Kopieren_Click(object sender, RoutedEventArgs e)
	{
		// Asks about unsaved changes first, since the copy replaces the form contents.
		if (!DarfVerlassen()) return;
		Anzeigen(BriefDienst.Kopie(_brief));
		NameFeld.Focus();
	}

	private void Loeschen_Click(object sender, RoutedEventArgs e)
	{
		// Deletes after confirmation, then returns to the refreshed list with an empty new letter
		// behind it.
		if (!Meldung.Frage($"Den Brief „{_brief.Betreff}“ wirklich löschen?")) return;
		_dienst.Loeschen(_brief);
		Laden();
		Anzeigen(_dienst.Neu());
		BriefZeigen(false);
	}
}
