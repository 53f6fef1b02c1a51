	using System.Text.RegularExpressions;
	using BrataZa.Core.Daten;
	using BrataZa.Core.Import;
	using BrataZa.Core.Modelle;
	using Microsoft.EntityFrameworkCore;

	namespace BrataZa.Core.Dienste;

	/// <summary>
	/// Der Kontoabgleich (Phase B3): die Bankumsätze gegen die bekannten Belege, und was noch keinen
	/// hat. Eine Abbuchung ohne Beleg soll nicht unbemerkt bleiben, und eine Zahlung ohne Rechnung
	/// hat am Jahresende kein Konto.
	/// <para>
	/// Der Vorschlag geht von genau nach grob: erst gleicher Betrag, und der Lieferant kommt auch im
	/// Umsatztext vor; dann gleicher Betrag im Datumsfenster. Ein Beleg hängt nur an einem Umsatz.
	/// </para>
	/// </summary>
	public class KontoabgleichDienst
	{
		private readonly BrataZaDb _db;

		public KontoabgleichDienst(BrataZaDb db)
		{
			_db = db;
		}

		// Wie weit ein Beleg vom Umsatz liegen darf: bis zu TageVorher Tage nach der Abbuchung und
		// bis zu TageNachher Tage davor. Eine Lastschrift kommt oft Wochen nach der Rechnung.
		public const int TageVorher = 10;
		public const int TageNachher = 35;

		/// <summary>
		/// Liest eine Datei ein und gleicht gleich ab.
		/// </summary>
		public EinleseErgebnis Einlesen( string pfad )
		{
			return Einlesen( KontoumsatzLeser.Lesen( pfad ) );
		}

		/// <summary>
		/// Übernimmt die abgebuchten Umsätze, ohne einen schon eingelesenen noch einmal.
		/// <para>
		/// Die Eingänge werden nur gezählt. Gleiche Umsätze erkennt der Schlüssel; so viele davon, wie
		/// im Zeitraum schon in der Datenbank stehen, werden übersprungen.
		/// </para>
		/// </summary>
		public EinleseErgebnis Einlesen( List<Kontoumsatz> umsaetze )
		{
			// Only debits (negative amounts) are stored; credits are merely counted for the result
			// and never reach the database.
			List<Kontoumsatz> abgebucht = umsaetze.Where( u => u.Betrag < 0 ).ToList();
			int eingaenge = umsaetze.Count - abgebucht.Count;

			if ( abgebucht.Count == 0 )
			{
				return new EinleseErgebnis( 0, 0, eingaenge, null, null );
			}

			DateOnly von = abgebucht.Min( u => u.Datum );
			DateOnly bis = abgebucht.Max( u => u.Datum );

			Dictionary<string, int> schonDa = _db.Kontoumsaetze
				.Where( u => u.Datum >= von && u.Datum <= bis )
				.Select( u => u.Schluessel )
				.AsEnumerable()
				.GroupBy( s => s )
				.ToDictionary( g => g.Key, g => g.Count() );

			int neu = 0;
			int schon = 0;
			foreach ( var g in abgebucht.GroupBy( u => u.Schluessel ) )
			{
				// Duplicate detection is by count per key: if a key already appears twice in the
				// date span and the file carries it three times, the first two are skipped and one
				// is added. Two genuinely identical debits on the same day therefore survive a
				// re-import.
				int bekannt = schonDa.GetValueOrDefault( g.Key );
				foreach ( Kontoumsatz u in g.Skip( bekannt ) )
				{
					u.EingelesenAm = DateTime.Now;
					_db.Kontoumsaetze.Add( u );
					neu++;
				}
				// Math.Min keeps the skipped count honest when the database holds more copies of a
				// key than the file does, e.g. 3 stored and 1 read gives 1 skipped, not 3.
				schon += Math.Min( bekannt, g.Count() );
			}
			_db.SaveChanges();

			// Matching runs over the whole span of the file, so receipts already linked by earlier
			// imports in that span are recomputed as well.
			Abgleichen( von, bis );

			return new EinleseErgebnis( neu, schon, eingaenge, von, bis );
		}

		/// <summary>
		/// Sucht zu jedem nicht von Hand gesetzten Abgang einen Beleg oder eine Ankauf-Gutschrift mit
		/// gleichem Betrag.
		/// <para>
		/// Zwei Durchgänge: erst mit passendem Namen, dann nur nach Betrag und Datum. Genommen wird
		/// jeweils der mit dem kleinsten Datumsabstand; dabei zählt auch <see cref="Eingangsbeleg.BezahltAm"/>.
		/// </para>
		/// </summary>
		public void Abgleichen( DateOnly von, DateOnly bis )
		{
			var umsaetze = _db.Kontoumsaetze
				.Where( u => u.Datum >= von && u.Datum <= bis && u.Betrag < 0 )
				.OrderBy( u => u.Datum ).ThenBy( u => u.Id )
				.ToList();

			if ( umsaetze.Count == 0 )
			{
				return;
			}

			// Die nicht von Hand gesetzten werden ganz neu berechnet
			var automatisch = umsaetze.Where( u => !u.VonHand ).ToList();
			foreach ( Kontoumsatz u in automatisch )
			{
				u.Status = Umsatzstatus.Offen;
				u.EingangsbelegId = null;
				u.AnkaufId = null;
				u.Hinweis = "";
			}

			// Belege von TageNachher Tagen vor dem Zeitraum bis TageVorher Tage danach: eine Rechnung
			// vom Monatsende kann noch zur Abbuchung im nächsten Monat gehören.
			DateOnly belegVon = von.AddDays( -TageNachher );
			DateOnly belegBis = bis.AddDays( TageVorher );
			// dazu Belege, deren Bezahlt-Datum höchstens fünf Tage vom Zeitraum weg liegt
			DateOnly bezahltVon = von.AddDays( -5 );
			DateOnly bezahltBis = bis.AddDays( 5 );

			var belege = _db.Eingangsbelege
				.Where( b => b.Quelle != Belegquelle.Kontoauszug && b.Betrag > 0
					&& ( ( b.Datum >= belegVon && b.Datum <= belegBis )
						|| ( b.BezahltAm >= bezahltVon && b.BezahltAm <= bezahltBis ) ) )
				.ToList();

			// Ankäufe gehören dazu: deren Gutschrift wird direkt aufs Konto überwiesen.
			var ankaeufe = _db.Ankaeufe
				.Where( a => a.Status == AnkaufStatus.Bestaetigt && a.Auszahlung == AnkaufAuszahlung.Ueberweisung
					&& a.Betrag > 0 )
				.AsEnumerable()
				.Where( a => ( a.GutschriftDatum ?? a.Datum ) >= belegVon
					&& ( a.GutschriftDatum ?? a.Datum ) <= belegBis )
				.ToList();

			var belegIds = belege.Select( b => b.Id ).ToList();
			// Receipts held by manual entries, or by entries outside this span, stay reserved;
			// only links of the automatic entries just cleared are free again.
			var vergeben = _db.Kontoumsaetze
				.Where( u => u.EingangsbelegId != null && belegIds.Contains( u.EingangsbelegId.Value ) )
				.AsEnumerable()
				.Where( u => !automatisch.Contains( u ) )
				.Select( u => u.EingangsbelegId!.Value )
				.ToHashSet();

			// Unlike receipts, purchases are not limited to the window, so a purchase credit
			// linked anywhere stays reserved.
			var vergebeneAnkaeufe = _db.Kontoumsaetze
				.Where( u => u.AnkaufId != null )
				.AsEnumerable()
				.Where( u => !automatisch.Contains( u ) )
				.Select( u => u.AnkaufId!.Value )
				.ToHashSet();

			// Rules are compared against Vereinfacht(name), so stored names must already be in
			// that normalised form.
			var keinBelegRegeln = _db.KeinBelegRegeln.Select( r => r.Name ).ToHashSet();

			// erst mit Name (sicher), dann nur mit Datum und Betrag: ein und derselbe Beleg darf nicht
			// an mehrere Umsätze gehängt werden
			foreach ( bool mitName in new[] { true, false } )
			{
				foreach ( Kontoumsatz u in automatisch.Where( u => u.Status == Umsatzstatus.Offen ) )
				{
					// Debits are negative, receipts positive; a debit of -49.90 looks for a
					// receipt of 49.89 to 49.91.
					decimal betrag = -u.Betrag;

					bool Passt( Eingangsbeleg b )
						=> !vergeben.Contains( b.Id )
							&& Math.Abs( b.Betrag - betrag ) <= 0.01m
							&& DatumPasst( u.Datum, b.Datum, b.BezahltAm )
							&& ( !mitName || NamePasst( u, b.Lieferant ) );

					bool PasstAnkauf( Ankauf a )
						=> !vergebeneAnkaeufe.Contains( a.Id )
							&& Math.Abs( a.Betrag - betrag ) <= 0.01m
							&& DatumPasst( u.Datum, a.GutschriftDatum ?? a.Datum, null )
							&& ( !mitName || NamePasst( u, a.Name ) || NamePasst( u, a.Kontoinhaber ) );

					// Receipts are tried before purchase credits, so with equal amount and date a
					// receipt always wins.
					var treffer = belege.Where( Passt )
						.OrderBy( b => Abstand( u.Datum, b.Datum, b.BezahltAm ) )
						.FirstOrDefault();

					if ( treffer != null )
					{
						u.Status = Umsatzstatus.Beleg;
						u.EingangsbelegId = treffer.Id;
						u.Hinweis = ( treffer.Nummer + " " + treffer.Lieferant ).Trim();
						// Reserving at once keeps a later, equal debit in the same run from taking
						// the same receipt.
						vergeben.Add( treffer.Id );
						continue;
					}

					Ankauf? ankauf = ankaeufe.Where( PasstAnkauf )
						.OrderBy( a => Abstand( u.Datum, a.GutschriftDatum ?? a.Datum, null ) )
						.FirstOrDefault();

					if ( ankauf != null )
					{
						u.Status = Umsatzstatus.Beleg;
						u.AnkaufId = ankauf.Id;
						u.Hinweis = ( "Ankauf-Gutschrift " + ankauf.GutschriftNummer + " " + ankauf.Name ).Trim();
						vergebeneAnkaeufe.Add( ankauf.Id );
					}
				}
			}

			// Erst danach die Fälle, die keinen Beleg brauchen: sonst verdeckt eine gemerkte Regel
			// auch eine Abbuchung, zu der ein Beleg da ist.
			foreach ( Kontoumsatz u in automatisch.Where( u => u.Status == Umsatzstatus.Offen ) )
			{
				// Order matters: bank fee beats cash, cash beats tax, and a remembered rule
				// applies only when none of the fixed patterns hit.
				if ( IstBankgebuehr( u ) )
				{
					u.Status = Umsatzstatus.Bankgebuehr;
					u.Hinweis = "Bankgebühr: der Kontoauszug ist der Beleg";
				}
				else if ( IstBargeld( u ) )
				{
					u.Status = Umsatzstatus.KeinBelegNoetig;
					u.Hinweis = "Bargeld abgehoben";
				}
				else if ( Enthaelt( u.Name, Steuerwoerter ) )
				{
					u.Status = Umsatzstatus.KeinBelegNoetig;
					u.Hinweis = "Steuerzahlung an das Finanzamt";
				}
				else
				{
					string schluessel = Vereinfacht( u.Name );
					// An empty normalised name never matches a rule, so nameless debits are not
					// hidden by an empty key.
					if ( schluessel.Length > 0 && keinBelegRegeln.Contains( schluessel ) )
					{
						u.Status = Umsatzstatus.KeinBelegNoetig;
						u.Hinweis = "gemerkt: braucht keinen Beleg";
					}
				}
			}

			_db.SaveChanges();
		}

		/// <summary>
		/// Ob Beleg und Abbuchung zum selben Vorgang gehören.
		/// <para>
		/// Liegt das Bezahlt-Datum höchstens fünf Tage vom Umsatz weg, passt es immer. Sonst darf die
		/// Rechnung bis <see cref="TageNachher"/> Tage vor und bis <see cref="TageVorher"/> Tage nach
		/// der Abbuchung datiert sein.
		/// </para>
		/// </summary>
		private static bool DatumPasst( DateOnly umsatz, DateOnly beleg, DateOnly? bezahlt )
		{
			// A paid date within five days accepts the receipt regardless of its invoice date,
			// e.g. invoice 60 days old but paid two days before the debit.
			if ( bezahlt != null && Math.Abs( umsatz.DayNumber - bezahlt.Value.DayNumber ) <= 5 )
			{
				return true;
			}

			int tage = umsatz.DayNumber - beleg.DayNumber;
			// tage is positive when the receipt is older: a receipt 35 days before the debit
			// passes, one 11 days after does not.
			return tage >= -TageVorher && tage <= TageNachher;
		}

		// der kleinere Abstand zum Umsatz, vom Rechnungsdatum oder vom Bezahlt-Datum aus
		private static int Abstand( DateOnly umsatz, DateOnly beleg, DateOnly? bezahlt )
		{
			int a = Math.Abs( umsatz.DayNumber - beleg.DayNumber );
			// Without a paid date only the invoice date counts; int.MaxValue just loses the Min.
			int b = bezahlt == null ? int.MaxValue : Math.Abs( umsatz.DayNumber - bezahlt.Value.DayNumber );
			return Math.Min( a, b );
		}

		/// <summary>
		/// Ob der Lieferant zum Umsatz passt: mindestens ein gemeinsames Wort mit Name und
		/// Verwendungszweck, ohne Füllwörter und reine Zahlen.
		/// </summary>
		public static bool NamePasst( Kontoumsatz u, string lieferant )
		{
			var namen = Woerter( lieferant );
			if ( namen.Count == 0 )
			{
				return false;
			}
			var text = Woerter( u.Name + " " + u.Verwendungszweck );
			// A supplier name made only of filler words or numbers yields an empty set and never
			// matches, so such receipts only match in the second pass.
			return namen.Overlaps( text );
		}

		private static readonly string[] Bankwoerter = { "abschluss", "entgelt", "kontoführung", "kontofuehrung",
			"gebühr", "gebuehr", "zinsen", "sollzins", "rechnungsabschluss", "kartenpreis", "porto" };

		/// <summary>
		/// Plain "auszahlung" is a substring test and also hits any booking text containing the
		/// word, so this list is broader than the two words used for nameless entries.
		/// </summary>
		private static readonly string[] Bargeldwoerter = { "bargeld", "geldautomat", "auszahlung gaa", "gaa ", "barauszahlung", "auszahlung" };

		private static readonly string[] Steuerwoerter = { "finanzamt", "finanzkasse", "bundeskasse", "steuerverwaltung" };

		// Rechtsformen und Füllwörter sagen nichts über den Lieferanten
		private static readonly HashSet<string> Fuellwoerter = new()
		{
			"gmbh", "co", "kg", "ag", "ug", "mbh", "ohg", "gbr", "ltd", "inc",
			"und", "der", "die", "das", "von", "fuer", "für", "europe", "deutschland", "germany", "sarl", "sagt", "danke",
			// der Kartentext trägt den Zahlungshinweis mit: "KARTENZAHLUNG", "LASTSCHRIFT", die
			// Kundennummer und "Rechnung". Sonst passen alle Kartenzahlungen zueinander.
			"kartenzahlung", "lastschrift", "ihre", "rechnung", "kundennummer", "zahlung", "online", "eur"
		};

		private static HashSet<string> Woerter( string s )
		{
			return Regex.Split( s.ToLowerInvariant(), @"[^\p{L}\p{N}]+" )
				.Where( w => w.Length >= 3 && !Fuellwoerter.Contains( w ) && !w.All( char.IsDigit ) )
				.ToHashSet();
		}

		/// <summary>
		/// Bankgebühren belegt der Kontoauszug selbst.
		/// </summary>
		public static bool IstBankgebuehr( Kontoumsatz u )
		{
			if ( Enthaelt( u.Buchungstext, Bankwoerter ) )
			{
				return true;
			}
			// ohne Namen steht die Gebühr oft nur im Verwendungszweck
			return u.Name.Trim() == "" && Enthaelt( u.Verwendungszweck, Bankwoerter );
		}

		public static bool IstBargeld( Kontoumsatz u )
		{
			if ( Enthaelt( u.Buchungstext, Bargeldwoerter ) )
			{
				return true;
			}
			// ohne Namen steht die Abhebung im Verwendungszweck
			return u.Name.Trim() == "" && Enthaelt( u.Verwendungszweck, new[] { "geldautomat", "bargeld" } );
		}

		private static bool Enthaelt( string text, string[] woerter )
		{
			string t = text.ToLowerInvariant();
			// An empty text never matches, even against an empty pattern.
			return t != "" && woerter.Any( t.Contains );
		}

		/// <summary>
		/// Der Name, wie er als Schlüssel für gemerkte Regeln taugt: klein, nur Buchstaben, Ziffern
		/// und Leerzeichen, außen ohne Leerzeichen.
		/// </summary>
		public static string Vereinfacht( string name )
		{
			string s = new string( name.ToLowerInvariant()
				.Where( c => char.IsLetterOrDigit( c ) || c == ' ' )
				.ToArray() );
			return s.Trim();
		}

		/// <summary>
		/// Der Zeitraum mit seinen Ergebnissen.
		/// </summary>
		public List<Kontoumsatz> Liste( DateOnly von, DateOnly bis )
		{
			return _db.Kontoumsaetze
				.Where( u => u.Datum >= von && u.Datum <= bis && u.Betrag < 0 )
				.OrderBy( u => u.Datum ).ThenBy( u => u.Id )
				.ToList();
		}

		/// <summary>
		/// Was noch fehlt, nach dem Abgleich.
		/// </summary>
		public List<Kontoumsatz> Fehlende( DateOnly von, DateOnly bis )
		{
			return _db.Kontoumsaetze
				.Where( u => u.Datum >= von && u.Datum <= bis && u.Betrag < 0
					&& ( u.Status == Umsatzstatus.Offen || u.Status == Umsatzstatus.Besorgen ) )
				.OrderBy( u => u.Datum )
				.ToList();
		}

		/// <summary>
		/// Gibt es überhaupt Umsätze in diesem Zeitraum.
		/// </summary>
		public bool HatUmsaetze( DateOnly von, DateOnly bis )
		{
			return _db.Kontoumsaetze.Any( u => u.Datum >= von && u.Datum <= bis );
		}

		/// <summary>
		/// Der Hinweis für den Abschluss: wie viele Abbuchungen in diesem Zeitraum noch keinen Beleg
		/// haben. Leer, wenn im Zeitraum gar keine Umsätze eingelesen sind: ohne Kontoauszug wäre
		/// sonst jeder Monat rot.
		/// </summary>
		public string Warnung( DateOnly von, DateOnly bis )
		{
			if ( !HatUmsaetze( von, bis ) )
			{
				return "";
			}

			// The warning recomputes matching first, so calling it also rewrites automatic
			// statuses and saves.
			Abgleichen( von, bis );
			List<Kontoumsatz> fehlende = Fehlende( von, bis );
			if ( fehlende.Count == 0 )
			{
				return "";
			}

			// bei einem ganzen Monat nennt der Hinweis ihn beim Namen
			var kultur = System.Globalization.CultureInfo.GetCultureInfo( "de-DE" );
			// Only a span from the 1st to the last day of one month names the month; 1 to 31 March
			// gives " im März", 1 to 30 March gives nothing.
			string monat = von.Day == 1 && bis == von.AddMonths( 1 ).AddDays( -1 )
				? " im " + von.ToString( "MMMM", kultur )
				: "";
			return $"{fehlende.Count} Abbuchung{( fehlende.Count == 1 ? "" : "en" )}{monat} ohne Beleg "
				+ $"(zusammen {( -fehlende.Sum( u => u.Betrag ) ).ToString( "N2", kultur )} €).";
		}

		/// <summary>
		/// Setzt den Status von Hand; ohne Beleg-Status fällt die Zuordnung weg.
		/// </summary>
		public void Setzen( Kontoumsatz u, Umsatzstatus status, string hinweis = "" )
		{
			u.Status = status;
			u.Hinweis = hinweis;
			u.VonHand = true;
			// A non-receipt status drops both links, so no manual entry keeps a stale receipt.
			if ( status != Umsatzstatus.Beleg )
			{
				u.EingangsbelegId = null;
				u.AnkaufId = null;
			}
			_db.SaveChanges();
		}

		public void KeinBeleg( Kontoumsatz u, bool merken )
		{
			Setzen( u, Umsatzstatus.KeinBelegNoetig, merken ? "gemerkt: braucht keinen Beleg" : "braucht keinen Beleg" );
			string name = Vereinfacht( u.Name );
			if ( merken && name != "" )
			{
				// The rule is stored once per name; when it already exists the other open entries
				// are not updated here and wait for the next matching run.
				if ( !_db.KeinBelegRegeln.Any( r => r.Name == name ) )
				{
					_db.KeinBelegRegeln.Add( new KeinBelegRegel { Name = name } );
					_db.SaveChanges();
					// die offenen automatischen Abbuchungen mit demselben Namen gleich mit
					foreach ( var a in _db.Kontoumsaetze
						.Where( x => x.VonHand == false && x.Status == Umsatzstatus.Offen && x.Betrag < 0 )
						.AsEnumerable()
						.Where( x => Vereinfacht( x.Name ) == name ) )
					{
						a.Status = Umsatzstatus.KeinBelegNoetig;
						a.Hinweis = "gemerkt: braucht keinen Beleg";
					}
					_db.SaveChanges();
				}
			}
		}

		public void Zuruecksetzen( Kontoumsatz u )
		{
			u.VonHand = false;
			string name = Vereinfacht( u.Name );
			// Resetting a "no receipt needed" entry deletes the rule for its name, which also
			// affects every other entry with that name on the next run. ExecuteDelete runs
			// straight in the database, apart from SaveChanges.
			if ( u.Status == Umsatzstatus.KeinBelegNoetig && name != "" )
			{
				_db.KeinBelegRegeln.Where( r => r.Name == name ).ExecuteDelete();
			}
			u.Status = Umsatzstatus.Offen;
			_db.SaveChanges();
			// Only the entry's own day is rematched; receipts held by other days stay reserved.
			Abgleichen( u.Datum, u.Datum );
		}

		public void Zuordnen( Kontoumsatz u, Eingangsbeleg b )
		{
			// Moving a receipt by hand frees it from any other entry, even a manual one, which
			// returns to automatic and Offen.
			foreach ( Kontoumsatz alt in _db.Kontoumsaetze
				.Where( x => x.EingangsbelegId == b.Id && x.Id != u.Id ).ToList() )
			{
				alt.EingangsbelegId = null;
				alt.Status = Umsatzstatus.Offen;
				alt.VonHand = false;
				alt.Hinweis = "";
			}

			u.EingangsbelegId = b.Id;
			u.AnkaufId = null;
			u.Status = Umsatzstatus.Beleg;
			u.Hinweis = ( b.Nummer + " " + b.Lieferant ).Trim();
			u.VonHand = true;
			_db.SaveChanges();
		}

		// ---- Einzelansicht ----

		public Kontoumsatz? Laden( int id ) => _db.Kontoumsaetze.Find( id );

		/// <summary>
		/// Die noch freien Belege von 60 Tagen vor bis 30 Tage nach dem Umsatz, nach der Abweichung
		/// vom Betrag und dann nach Datumsnähe sortiert.
		/// </summary>
		public List<Eingangsbeleg> Zuordenbare( Kontoumsatz u )
		{
			DateOnly von = u.Datum.AddDays( -60 );
			DateOnly bis = u.Datum.AddDays( 30 );
			// noch frei oder schon an GENAU diesem Umsatz: sonst kommt der aktuelle aus der Auswahl
			// weg und lässt sich nicht umhängen
			var vergeben = _db.Kontoumsaetze
				.Where( x => x.EingangsbelegId != null && x.Id != u.Id )
				.Select( x => x.EingangsbelegId!.Value )
				.ToHashSet();

			decimal betrag = -u.Betrag;
			return _db.Eingangsbelege
				.Where( b => b.Quelle != Belegquelle.Kontoauszug && b.Datum >= von && b.Datum <= bis )
				.AsEnumerable()
				.Where( b => !vergeben.Contains( b.Id ) )
				.OrderBy( b => Math.Abs( b.Betrag - betrag ) )
				.ThenBy( b => Math.Abs( b.Datum.DayNumber - u.Datum.DayNumber ) )
				.ToList();
		}

		/// <summary>
		/// Legt einen Beleg als Vorschlag an, aus dem Umsatz heraus.
		/// <para>
		/// Datum, Lieferant, Betrag, Zahlart und Verwendungszweck kommen aus dem Kontoauszug, statt
		/// sie von Hand abzuschreiben.
		/// </para>
		/// </summary>
		public static Eingangsbeleg BelegVorschlag( BelegeingangDienst belege, Kontoumsatz u, Belegquelle quelle )
		{
			Eingangsbeleg b = belege.Neu( quelle, u.Datum );
			b.Lieferant = u.Name;
			b.Betrag = -u.Betrag;
			// Keeps the default payment method from Neu when the booking text says nothing
			// recognisable.
			b.Zahlart = Zahlart( u ) is { Length: > 0 } z ? z : b.Zahlart;
			b.BezahltAm = u.Datum;
			b.Bemerkung = u.Verwendungszweck;
			if ( quelle == Belegquelle.Eigenbeleg && b.Lieferant == "" )
			{
				// Own receipts without a counterparty name take the purpose text, cut to at most
				// 60 characters.
				b.Lieferant = u.Verwendungszweck.Length <= 60 ? u.Verwendungszweck : u.Verwendungszweck[..60];
			}
			return b;
		}

		/// <summary>
		/// Wie bezahlt wurde, sagt der Buchungstext ("Kartenzahlung", "SEPA-Lastschrift",
		/// "Überweisung"); PayPal erkennt auch der Name.
		/// </summary>
		public static string Zahlart( Kontoumsatz u )
		{
			string b = u.Buchungstext.ToLowerInvariant();
			// PayPal is checked in the name as well, because a card or direct debit through PayPal
			// otherwise reads as card or Lastschrift.
			if ( ( b + " " + u.Name.ToLowerInvariant() ).Contains( "paypal" ) )
			{
				// PayPal geht vor der Karte: der Beleg kommt von PayPal
				return "PayPal";
			}
			if ( b.Contains( "karte" ) || b.Contains( "girocard" ) || b.Contains( "kartenzahlung" )
				|| b.StartsWith( "pos" ) || b.Contains( "visa" ) || b.Contains( "mastercard" ) )
			{
				return "Karte";
			}
			if ( b.Contains( "lastschrift" ) )
			{
				return "Lastschrift";
			}
			if ( b.Contains( "überweisung" ) || b.Contains( "ueberweisung" ) || b.Contains( "dauerauftrag" ) )
			{
				return "Überweisung";
			}
			return "";
		}

		// ---- die Anzeige ----

		public static string Statustext( Umsatzstatus s )
		{
			return s switch
			{
				Umsatzstatus.Offen => "⚠ Beleg fehlt",
				Umsatzstatus.Beleg => "✓ Beleg da",
				Umsatzstatus.KeinBelegNoetig => "braucht keinen Beleg",
				Umsatzstatus.Besorgen => "⏳ besorge ich noch",
				Umsatzstatus.Bankgebuehr => "Bankgebühr",
				_ => "",
			};
		}
	}
