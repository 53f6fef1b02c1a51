using Microsoft.EntityFrameworkCore;
using BrataZa.Core.Daten;
using BrataZa.Core.Modelle;

namespace BrataZa.Core.Dienste;

/// <summary>Eine Zeile der Mailing-Listen und -Historien (Tabelle Mailing).</summary>
public sealed record MailingZeile(
	int Id,
	MailingArt Art,
	string Titel,
	bool MitBildern,
	DateTime GeaendertAm,
	DateTime? VersendetAm,
	int Empfaengerzahl)
{
	public string Form => MitBildern ? "mit Bildern" : "Text";
	public string Datum => (VersendetAm ?? GeaendertAm).ToString("dd.MM.yyyy HH:mm");
	public string EmpfaengerText => Art == MailingArt.Versendet ? Empfaengerzahl.ToString("N0") : "";
}

/// <summary>
/// Mailings: die Vorlagen, die einmalig angelegte Standardvorlage (erstellt aus MailGestaltung.Muster)
/// und die Historie der versendeten Mailings.
/// </summary>
public class MailingDienst
{
	readonly BrataZaDb db;

	public MailingDienst(BrataZaDb db)
	{
		this.db = db;
	}

	public List<MailingZeile> Liste(MailingArt art)
	{
		// Titel is computed on a throwaway Mailing, and sorting with the current culture only
		// happens in memory after AsEnumerable.
		var zeilen = db.Mailings.AsNoTracking().Where(m => m.Art == art)
			.Select(m => new MailingZeile(m.Id, m.Art, new Mailing { Art = m.Art, Name = m.Name, Betreff = m.Betreff }.Titel,
				m.MitBildern, m.GeaendertAm, m.VersendetAm, m.Empfaengerzahl))
			.AsEnumerable();
		return art == MailingArt.Vorlage
			? zeilen.OrderBy(z => z.Titel, StringComparer.CurrentCultureIgnoreCase).ToList()
			: zeilen.OrderByDescending(z => z.VersendetAm ?? z.GeaendertAm).ToList();
	}

	public int Anzahl(MailingArt art) => db.Mailings.Count(m => m.Art == art);

	public Mailing? Holen(int id) => db.Mailings.AsNoTracking().FirstOrDefault(m => m.Id == id);

	/// <summary>Legt die Standardvorlage einmalig an (Einstellung MailingMusterAngelegt).</summary>
	public void MusterAnlegen()
	{
		var e = db.HoleEinstellungen();
		// The flag makes sure the default template is created only once, even if the user has
		// deleted it since.
		if (e.MailingMusterAngelegt) return;
		db.Mailings.Add(new Mailing
		{
			Art = MailingArt.Vorlage,
			Name = MusterName,
			MitBildern = true,
			Bausteine = MailGestaltung.Speichern(MailGestaltung.Muster(db.HoleFirma()))
		});
		e.MailingMusterAngelegt = true;
		db.SaveChanges();
	}

	public const string MusterName = "Newsletter mit Bildern";

	/// <summary>Speichert (ein vorhandenes Mailing wird überschrieben, sonst eine Kopie angelegt) und liefert die Id.</summary>
	public int Speichern(Mailing m)
	{
		m.GeaendertAm = DateTime.Now;
		// Id 0 or an id that no longer exists leads to an insert through Kopie, which also gives
		// the new row a fresh key; m then takes over the generated id.
		var noch = m.Id != 0 ? db.Mailings.Find(m.Id) : null;
		if (noch == null)
		{
			var kopie = Kopie(m, m.Art);
			db.Mailings.Add(kopie);
			db.SaveChanges();
			m.Id = kopie.Id;
		}
		else
		{
			db.Entry(noch).CurrentValues.SetValues(m);
			db.SaveChanges();
		}
		return m.Id;
	}

	/// <summary>Kopie einer gestalteten Mail als Vorlage oder als Historie.</summary>
	public static Mailing Kopie(Mailing m, MailingArt art) => new()
	{
		Art = art,
		Name = art == MailingArt.Vorlage ? m.Name : "",
		Betreff = m.Betreff,
		Text = m.Text,
		MitBildern = m.MitBildern,
		Bausteine = m.Bausteine,
		AbsenderName = m.AbsenderName,
		Impressum = m.Impressum,
		AntwortAn = m.AntwortAn,
		AnhangName = m.AnhangName,
		AnhangDaten = m.AnhangDaten?.ToArray(),
		GeaendertAm = DateTime.Now
	};

	public void Loeschen(int id)
	{
		var m = db.Mailings.Find(id);
		if (m == null) return;
		db.Mailings.Remove(m);
		db.SaveChanges();
	}

	/// <summary>
	/// Merkt sich den Versand: die Empfänger werden an das Mailing mit der Id versandId angehängt
	/// (Empfaengerzahl erhöht); gibt es dieses nicht, wird eine neue Historie angelegt. War der Inhalt
	/// eine gespeicherte Vorlage, wird diese entfernt. Liefert die Id der Historie.
	/// </summary>
	public int VersandMerken(Mailing inhalt, int? versandId, IEnumerable<Kunde> empfaenger, string kreise)
	{
		var l = empfaenger.Select(k => k.Anzeigename + " <" + k.Email.Trim() + ">").ToList();
		// An id that is missing or no longer found makes a fresh history entry, so a repeated
		// dispatch adds its recipients to the same mailing.
		var m = versandId is int id ? db.Mailings.Find(id) : null;
		if (m == null)
		{
			m = Kopie(inhalt, MailingArt.Versendet);
			m.VersendetAm = DateTime.Now;
			m.Kreise = kreise;
			db.Mailings.Add(m);
		}
		m.Empfaengerzahl += l.Count;
		// Before the first dispatch the recipient string is empty, so nothing is split; otherwise
		// the lines already stored are kept and the new ones are added after them. Example: two
		// stored lines plus three recipients give five lines.
		m.Empfaenger = string.Join("\n", (m.Empfaenger == "" ? [] : m.Empfaenger.Split('\n')).Concat(l));
		m.GeaendertAm = DateTime.Now;
		// A template that was sent is removed, and inhalt.Id is reset to 0 so that a later
		// Speichern creates a new row instead of searching for the deleted one.
		if (inhalt.Art == MailingArt.Vorlage && inhalt.Id != 0)
		{
			var v = db.Mailings.Find(inhalt.Id);
			if (v != null) { db.Mailings.Remove(v); inhalt.Id = 0; }
		}
		db.SaveChanges();
		return m.Id;
	}
}
