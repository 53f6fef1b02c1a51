/*
 * Builds the start page from `App.Db`: `Zeigen` reads the company, settings and counts, then
 * decides which hint cards to show, with one helper per card setting its visibility and text. The
 * page never navigates itself; clicks raise events for the host (`Springen` with a page key,
 * `AdresseOeffnen` or `AuswahlOeffnen` with an id, `MenueGeaendert` after a menu-relevant setting
 * changes). `_laedt` is shared state that stops the checkbox handler from writing back while
 * `Zeigen` fills the controls. Handlers that change data through a dialog or service call `Zeigen`
 * again to refresh every card.
 */
using System;
using System.Linq;
using Avalonia.Controls;
using Avalonia.Interactivity;
using BrataZa.Core.Daten;
using BrataZa.Core.Dienste;
using BrataZa.Core.Lizenz;

namespace BrataZa.Mac
{
    public partial class StartSeiteMac : UserControl
    {
        /// <summary>
        /// True only while `Zeigen` runs; assigning `GoldschmiedeHaken.IsChecked` there fires
        /// `Goldschmiede_Changed`, which must not save during loading.
        /// </summary>
        private bool _laedt;

        /// <summary>
        /// Carries a page key such as "Einstellungen" or "Import"; the host decides which page that
        /// opens.
        /// </summary>
        public event Action<string>? Springen;
        public event Action<int>? AdresseOeffnen;
        public event Action<int>? AuswahlOeffnen;
        public event Action? MenueGeaendert;

        public StartSeiteMac()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Re-reads everything on each call, so it doubles as the refresh after dialogs, hiding the
        /// test phase hint or subscribing.
        /// </summary>
        public void Zeigen()
        {
            _laedt = true;
            var db = App.Db;
            var firma = db.HoleFirma();
            Begruessung.Text = string.IsNullOrWhiteSpace(firma.Name)
                ? "Willkommen bei BrataZa"
                : $"Guten Tag, {firma.Name}";

            // The setup card is closed for good once a company name and at least one import run
            // exist, saved at once so later starts skip this check.
            var einst = db.HoleEinstellungen();
            // Wer schon Kunden/Artikel hat, braucht die Einrichtung nicht mehr
            if (!einst.EinrichtungAbgeschlossen
                && !string.IsNullOrWhiteSpace(firma.Name)
                && db.ImportLaeufe.Any())
            {
                einst.EinrichtungAbgeschlossen = true;
                db.SaveChanges();
            }
            GoldschmiedeHaken.IsChecked = einst.Goldschmiede;
            // The box shows the stored setting but can only be changed when the licence grants
            // `Freigabe.Goldschmiede`.
            GoldschmiedeHaken.IsEnabled = Freigabe.Goldschmiede;
            Einrichtung.IsVisible = !einst.EinrichtungAbgeschlossen;

            // Blocked customers and inactive articles are not counted; "N0" uses the current
            // culture's grouping, e.g. 1234 becomes "1.234" under German settings.
            AnzahlKunden.Text = db.Kunden.Count(k => !k.Gesperrt).ToString("N0");
            AnzahlArtikel.Text = db.Artikel.Count(a => a.Aktiv).ToString("N0");
            AnzahlWarengruppen.Text = db.Warengruppen.Count().ToString("N0");
            DatenordnerText.Text = App.Datenordner;

            KurseZeigen(einst);
            SicherungKarteZeigen(einst);
            LizenzKartenZeigen(einst);
            TestphaseKarte.IsVisible = new TestphaseDienst(db, App.Datenordner).KarteZeigen();
            // The count picks singular or plural text; at zero the card is hidden.
            var auszeichnenZuGuenstig = new AuszeichnungDienst(db).ZuGuenstig().Count;
            AuszeichnenKarte.IsVisible = auszeichnenZuGuenstig > 0;
            AuszeichnenTitel.Text = auszeichnenZuGuenstig == 1
                ? "1 ausgezeichnetes Stück ist zu günstig"
                : $"{auszeichnenZuGuenstig} ausgezeichnete Stücke sind zu günstig";
            AuswahlKarteZeigen();
            DokumentKarteZeigen();
            // The dunning service is only built when dunning is active; otherwise the count is 0
            // and the card stays hidden.
            var mahnbar = einst.MahnwesenAktiv
                ? new MahnDienst(db).AnzahlMahnbar(DateOnly.FromDateTime(DateTime.Today))
                : 0;
            MahnKarte.IsVisible = mahnbar > 0;
            MahnTitel.Text = mahnbar == 1 ? "1 Rechnung überfällig" : $"{mahnbar} Rechnungen überfällig";
            _laedt = false;
        }

        /// <summary>
        /// Customer of the first expiring document, opened by `Dokument_Click`; reset on each
        /// refresh so an old id is never opened.
        /// </summary>
        private int? _dokumentKunde;
        private void DokumentKarteZeigen()
        {
            var heute = DateOnly.FromDateTime(DateTime.Today);
            var ablaufend = new DokumentDienst(App.Db, App.Datenordner).Ablaufend(heute);
            DokumentKarte.IsVisible = ablaufend.Count > 0;
            _dokumentKunde = null;
            if (ablaufend.Count == 0) return;
            _dokumentKunde = ablaufend[0].KundeId;
            DokumentTitel.Text = ablaufend.Count == 1
                ? "1 Dokument läuft ab"
                : $"{ablaufend.Count} Dokumente laufen ab";
            // Lists at most five entries: with 7 documents, five lines are followed by "… und 2
            // weitere". A date before today reads "abgelaufen am", otherwise "gültig bis".
            DokumentText.Text = string.Join("\n",
                ablaufend.Take(5).Select(d =>
                    $"{d.Kundenname}: {d.Titel}, {(d.GueltigBis < heute ? "abgelaufen am" : "gültig bis")} {d.GueltigBis:dd.MM.yyyy}")) +
                (ablaufend.Count > 5 ? $"\n… und {ablaufend.Count - 5} weitere" : "") +
                "\nBitte rechtzeitig ein neues anfordern und bei der Adresse ablegen.";
        }

        /// <summary>
        /// Id of the first expired selection for `Auswahl_Click`, cleared on each refresh like
        /// `_dokumentKunde`.
        /// </summary>
        private int? _ersteAuswahl;
        private void AuswahlKarteZeigen()
        {
            var abgelaufen = new AuswahlDienst(App.Db).Abgelaufen(DateOnly.FromDateTime(DateTime.Today));
            AuswahlKarte.IsVisible = abgelaufen.Count > 0;
            _ersteAuswahl = null;
            if (abgelaufen.Count == 0) return;
            _ersteAuswahl = abgelaufen[0].Id;
            AuswahlTitel.Text = abgelaufen.Count == 1
                ? "1 Auswahl ist abgelaufen"
                : $"{abgelaufen.Count} Auswahlen sind abgelaufen";
            // Same five-entry cap as the document card, e.g. 6 selections give five lines and "…
            // und 1 weitere".
            AuswahlText.Text = string.Join("\n",
                abgelaufen.Take(5).Select(a => $"{a.Kundenname} ({a.Nummer}), fällig seit {a.RueckgabeBis:dd.MM.yyyy}")) +
                (abgelaufen.Count > 5 ? $"\n… und {abgelaufen.Count - 5} weitere" : "") +
                "\nBitte fragen Sie nach, ob der Kunde abrechnen oder verlängern möchte.";
        }

        private void Auswahl_Click(object? sender, RoutedEventArgs e)
        {
            if (_ersteAuswahl is { } id) AuswahlOeffnen?.Invoke(id);
        }

        /// <summary>
        /// Card order matters: the payment block branch at the end overrides the limit card's
        /// visibility, title and text.
        /// </summary>
        private void LizenzKartenZeigen(BrataZa.Core.Modelle.Einstellungen e)
        {
            // Update-Hinweis (nicht im Demo-Modus)
            UpdateKarte.IsVisible = !BrataZaDb.Demo
                && LizenzDienst.IstNeuer(e.NeueVersion, LizenzMac.Version);
            // The title is set even when the card is hidden, so it is already filled if the card
            // appears.
            UpdateTitel.Text = $"BrataZa {e.NeueVersion} für Mac ist da";

            GrenzeKarte.IsVisible = false;
            // In demo mode the method returns here, leaving the limit card hidden.
            if (BrataZaDb.Demo) return;
            var st = new LizenzDienst(App.Db, null).Status(DateOnly.FromDateTime(DateTime.Today));
            // Shown when a subscription is needed and either none was requested yet or invoices
            // are already blocked; a pending request alone hides it.
            GrenzeKarte.IsVisible = st.AboNoetig && (e.AboAngefragtAm == null || st.Gesperrt);
            GrenzeTitel.Text = st.Gesperrt
                ? "Neue Rechnungen nur noch mit Abo"
                : "Ihr Betrieb wächst – Zeit für ein Abo";
            GrenzeText.Text = $"Ihr Umsatz lag in den letzten 3 Monaten im Schnitt bei " +
                $"{st.Umsatzschnitt:N2} € netto im Monat, kostenlos ist BrataZa bis " +
                $"{2500m:N0} €. Bitte seien Sie fair und " +
                $"unterstützen Sie uns mit einem Abo, ab 16,90 € im Monat zzgl. MwSt. " +
                $"(20,11 € inkl. MwSt.). " + LizenzMac.VorwarnText(st);

            // Abo nur sinnvoll, solange Rechnungen erlaubt sind
            AboKnopf.IsVisible = true;
            if (st.Zahlungssperre)
            {
                GrenzeKarte.IsVisible = true;
                GrenzeTitel.Text = "BrataZa ist gesperrt: eine Zahlung ist offen";
                // The Replace turns the paragraph break into a single space, so the text displays
                // as one paragraph.
                GrenzeText.Text = ("BrataZa ist zurzeit gesperrt, weil eine Zahlung für Ihr Abo offen ist. " +
                    "Neue Rechnungen, Angebote, Aufträge, Lieferscheine, Bestellungen, Briefe und Kalkulationen " +
                    "lassen sich deshalb nicht anlegen oder ändern.\n\n" +
                    "Alle bisherigen Daten können Sie weiter ansehen, drucken, als PDF speichern und sichern. " +
                    "Sobald die Zahlung eingegangen ist, schaltet sich BrataZa automatisch wieder frei. " +
                    "Die Kontaktdaten finden Sie auf produkt-seite.example.").Replace("\n\n", " ");
                AboKnopf.IsVisible = false;
            }
        }

        private async void TestphaseBeenden_Click(object? sender, RoutedEventArgs e)
        {
            // Only works when the page sits in a `Window`, which is needed as the dialog owner.
            if (TopLevel.GetTopLevel(this) is not Window fenster) return;
            var dialog = new TestphaseDialogMac();
            // Refreshes only when the dialog returns true; a cancelled dialog leaves the page
            // unchanged.
            if (await dialog.ShowDialog<bool>(fenster))
            {
                Zeigen();
            }
        }

        private async void TestphaseAusblenden_Click(object? sender, RoutedEventArgs e)
        {
            // Returns on "Abbrechen"; nothing is stored until the user confirms.
            if (!await Meldung.Frage(
                    "Arbeiten Sie schon richtig mit BrataZa? Dann wird der Hinweis " +
                    "„Testphase beenden“ für immer ausgeblendet. Gelöscht wird dabei nichts.",
                    "Ausblenden", "Abbrechen", "BrataZa")) return;
            new TestphaseDienst(App.Db, App.Datenordner).Ausblenden();
            Zeigen();
        }

        private void Update_Click(object? sender, RoutedEventArgs e)
        {
            // macOS zeigt KEINEN Installer an: erst herunterladen, dann beenden, dann ersetzen
            var url = App.Db.HoleEinstellungen().NeueVersionUrl;
            // An empty stored URL falls back to the fixed download page.
            try { LizenzMac.Oeffnen(url != "" ? url : "https://produkt-seite.example/download.html#mac"); } catch { }
        }

        private async void Abo_Click(object? sender, RoutedEventArgs e)
        {
            // The window cast yields null when the page is not hosted in a `Window`; the page
            // refreshes only on a true result.
            if (await LizenzMac.AboAbschliessen(TopLevel.GetTopLevel(this) as Window)) Zeigen();
        }

        private void SicherungKarteZeigen(BrataZa.Core.Modelle.Einstellungen e)
        {
            // An empty target means backup was never set up, so the setup card is shown.
            if (e.SicherungZiel == "")
            {
                SicherungTitel.Text = "Datensicherung einrichten";
                SicherungText.Text = "Wählen Sie einmal einen Ordner (USB-Festplatte, Netzlaufwerk oder iCloud " +
                                     "Drive). Danach sichert BrataZa bei jedem Beenden automatisch.";
            }
            else if (e.LetzteSicherung is { } letzte ? letzte < DateTime.Now.AddDays(-7) : !e.SicherungBeimBeenden)
            {
                SicherungTitel.Text = "Länger keine Datensicherung";
                SicherungText.Text = e.LetzteSicherung == null
                    ? "Es wurde noch keine Sicherung erstellt."
                    : $"Die letzte Sicherung ist vom {e.LetzteSicherung:dd.MM.yyyy}. Ist die Sicherungsfestplatte angeschlossen?";
            }
            else
            {
                SicherungKarte.IsVisible = false;
                return;
            }
            SicherungKarte.IsVisible = true;
        }

        private void KurseZeigen(BrataZa.Core.Modelle.Einstellungen e)
        {
            // Card visibility follows `GoldschmiedeAktiv`, while the checkbox handler changes
            // `Goldschmiede`.
            KursKarte.IsVisible = e.GoldschmiedeAktiv;
            KursGold.Text = Kurs(e.KursGold);
            KursSilber.Text = Kurs(e.KursSilber);
            KursPlatin.Text = Kurs(e.KursPlatin);
            KursPalladium.Text = Kurs(e.KursPalladium);
            // Stale when there is no timestamp or it is 7 or more days old; `Days` counts whole
            // days, so a stand 9.5 days ago reads "vor 9 Tagen".
            var veraltet = e.KurseStand is null || (DateTime.Now - e.KurseStand.Value).TotalDays >= 7;
            KursStand.Text = e.KurseStand is { } stand
                ? $"Stand {stand:dd.MM.yyyy HH:mm}" + (veraltet ? $", vor {(DateTime.Now - stand).Days} Tagen. Bitte aktualisieren." : "")
                : "Noch keine Kurse eingetragen.";
            // Stale prices get a fixed colour brush; otherwise the "TextLeise" resource brush is
            // used, which must be defined.
            KursStand.Foreground = veraltet
                ? new Avalonia.Media.SolidColorBrush(Avalonia.Media.Color.Parse("#B3261E"))
                : (Avalonia.Media.IBrush)this.FindResource("TextLeise")!;
        }

        /// <summary>
        /// Zero or negative prices show a dash; e.g. 1234.5 becomes "1.234,50 €" under German
        /// settings.
        /// </summary>
        internal static string Kurs(decimal k) => k > 0 ? $"{k:N2} €" : "–";

        private void Ausblenden_Click(object? sender, RoutedEventArgs e)
        {
            // Writes the same flag that `Zeigen` sets after an import, so the setup card stays
            // hidden on later starts.
            App.Db.HoleEinstellungen().EinrichtungAbgeschlossen = true;
            App.Db.SaveChanges();
            Einrichtung.IsVisible = false;
        }

        private void Goldschmiede_Changed(object? sender, RoutedEventArgs e)
        {
            if (_laedt) return;
            var einst = App.Db.HoleEinstellungen();
            // A null `IsChecked` counts as false; an unchanged value skips saving and the menu
            // event.
            if (einst.Goldschmiede == (GoldschmiedeHaken.IsChecked ?? false)) return;
            einst.Goldschmiede = GoldschmiedeHaken.IsChecked ?? false;
            App.Db.SaveChanges();
            // Lets the host rebuild its menu before the price card is redrawn from the updated
            // settings.
            MenueGeaendert?.Invoke();
            KurseZeigen(einst);
        }

        private void Firma_Click(object? sender, RoutedEventArgs e) => Springen?.Invoke("Einstellungen");
        private void Import_Click(object? sender, RoutedEventArgs e) => Springen?.Invoke("Import");
        private void Sicherung_Click(object? sender, RoutedEventArgs e) => Springen?.Invoke("Datensicherung");
        private void Auszeichnen_Click(object? sender, RoutedEventArgs e) => Springen?.Invoke("NeuAuszuzeichnen");
        private void Mahnungen_Click(object? sender, RoutedEventArgs e) => Springen?.Invoke("Mahnungen");
        private void Dokument_Click(object? sender, RoutedEventArgs e)
        {
            if (_dokumentKunde is { } id) AdresseOeffnen?.Invoke(id);
        }
        /// <summary>
        /// Tied to pointer release rather than a button click, unlike the handlers above.
        /// </summary>
        private void Kunden_Click(object? sender, Avalonia.Input.PointerReleasedEventArgs e) => Springen?.Invoke("Adressen");
        private void Artikel_Click(object? sender, Avalonia.Input.PointerReleasedEventArgs e) => Springen?.Invoke("Artikel");
    }
}
