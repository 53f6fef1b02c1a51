/*
 * Drives several sections of the settings page: letterhead PDFs per kind, the company logo, six
 * print position fields plus margin and photo size, a mail provider preset, product groups, the
 * label printing status, import logs and the backup folder. Most handlers change the settings or
 * company object obtained from _db and then redraw their own section. Uebernehmen pulls open grid
 * edits and field texts into those objects. HatAenderungen builds on it to detect unsaved work.
 * DarfVerlassen then saves, reverts the tracked entities and redraws via Anzeigen, or blocks
 * leaving.
 */
using System;
using System.Threading.Tasks;
using System.IO;
using System.Linq;
using System.Text.Json;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform.Storage;
using Microsoft.EntityFrameworkCore;
using BrataZa.Core.Daten;
using BrataZa.Core.Dienste;
using BrataZa.Core.Druck;
using BrataZa.Core.Modelle;

namespace BrataZa.Mac
{
    /// <summary>
    /// Einstellungen: Briefköpfe, Firmenlogo, Druckpositionen, E-Mail-Versand, Warengruppen,
    /// Etiketten, Importe und Datensicherung.
    /// </summary>
    public partial class EinstellungenSeite : UserControl
    {
        // ----------------------------------------------------------- Briefköphe

        private void BriefkopfZeigen()
        {
            // Redraws every kind in BriefkopfArten. Controls are looked up by name, so each kind
            // needs a TextBlock Briefkopf{art}Text and a Button Briefkopf{art}Weg, or the
            // assignments below throw.
            var e = _db.HoleEinstellungen();
            foreach (var art in BriefkopfArten)
            {
                var pfad = (string)BriefkopfFeld(art).GetValue(e)!;
                var name = (TextBlock)this.FindControl<TextBlock>("Briefkopf" + art + "Text")!;
                var weg = (Button)this.FindControl<Button>("Briefkopf" + art + "Weg")!;
                // Three states: an empty path shows the placeholder, an existing file shows only
                // its file name, and a stored path whose file is gone shows the whole path after
                // "fehlt:".
                name.Text = pfad == "" ? "– keins –"
                    : File.Exists(pfad) ? Path.GetFileName(pfad)
                    : "fehlt: " + pfad;
                // The tooltip carries the full path; null removes it when no letterhead is set.
                ToolTip.SetTip(name, pfad == "" ? null : pfad);
                weg.IsVisible = pfad != "";
            }
        }

        private async void BriefkopfWaehlen_Click(object? sender, RoutedEventArgs e)
        {
            // The kind comes from the button's Tag, so one handler serves every letterhead kind; a
            // button without a string Tag does nothing.
            if (sender is not Button { Tag: string art }) return;

            var ziel = await Oben.StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
            {
                Title = "Briefpapier als PDF wählen",
                AllowMultiple = false,
                FileTypeFilter = new[] { FilePickerFileTypes.Pdf },
            });
            // A picked item without a local file path gives null and is treated like a cancelled
            // dialog.
            var pfad = ziel.Count > 0 ? ziel[0].TryGetLocalPath() : null;
            if (pfad is null) return;               // abgebrochen – bisheriger Briefkopf bleibt

            // Cleared first, so only a message from this attempt can appear.
            FehlerText.Text = "";
            try
            {
                // The setting is written only with the path that BriefkopfUebernehmen returns; if
                // that call throws, the previous letterhead setting stays unchanged.
                var frei = App.Ausgabe.BriefkopfUebernehmen(pfad, art);
                BriefkopfFeld(art).SetValue(_db.HoleEinstellungen(), frei);
            }
            catch (Exception ex) when (ex is InvalidOperationException or IOException or UnauthorizedAccessException)
            {
                // Only these three exception kinds become a message on the page.
                FehlerText.Text = ex.Message;
            }
            // Runs after success and failure alike, so the display matches the stored setting.
            BriefkopfZeigen();
        }

        private void BriefkopfEntfernen_Click(object? sender, RoutedEventArgs e)
        {
            if (sender is not Button { Tag: string art }) return;
            // Die Datei bleibt liegen: ein versehentlich gelöschter Briefkopf lässt sich
            // wieder anklicken. Verwaist liegende Dateien bleiben einfach liegen.
            BriefkopfFeld(art).SetValue(_db.HoleEinstellungen(), "");
            BriefkopfZeigen();
        }

        // ----------------------------------------------------------- Logo

        /// <summary>
        /// Das Firmenlogo steht in der Firmentabelle, nicht in den Einstellungen.
        /// </summary>
        private void LogoZeigen()
        {
            // A null or empty byte array both count as no logo.
            var bytes = _db.HoleFirma().Logo;
            Bitmap? bild = null;
            if (bytes is { Length: > 0 })
            {
                // Any decoding failure is swallowed and the bytes are shown as no picture.
                try { bild = new Bitmap(new MemoryStream(bytes)); }
                catch { bild = null; }            // kaputtes Format: gilt als „kein Logo"
            }
            LogoBild.Source = bild;
            LogoLeer.IsVisible = bild is null;
            // Depends on the bytes, not on the decoded picture, so an undecodable logo still shows
            // the remove button and can be cleared.
            LogoWeg.IsVisible = bytes is { Length: > 0 };
        }

        private async void LogoWaehlen_Click(object? sender, RoutedEventArgs e)
        {
            var ziel = await Oben.StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
            {
                Title = "Firmenlogo wählen",
                AllowMultiple = false,
                FileTypeFilter = new[] { FilePickerFileTypes.ImageAll },
            });
            // As with the letterhead, a missing local path counts as a cancel.
            var pfad = ziel.Count > 0 ? ziel[0].TryGetLocalPath() : null;
            if (pfad is null) return;               // abgebrochen – bisheriges Logo bleibt

            FehlerText.Text = "";
            try
            {
                // Stores re-encoded, possibly shrunk bytes rather than the file itself; if reading
                // fails, the assignment does not happen and the old logo stays.
                _db.HoleFirma().Logo = LogoVerkleinern(pfad);
            }
            catch (Exception ex)
            {
                // Every exception is caught here, since image decoding can fail in many ways.
                FehlerText.Text = "Das Bild lässt sich nicht lesen: " + ex.Message;
            }
            LogoZeigen();
        }

        /// <summary>
        /// Verkleinert das Bild auf höchstens 1200 × 400 Pixel und liefert es als PNG.
        /// </summary>
        private static byte[] LogoVerkleinern(string pfad)
        {
            using var bild = new Bitmap(pfad);
            // The factor is the smaller of the two ratios, capped at 1, so the aspect ratio is
            // kept. Example: 3000×500 gives min(0.4, 0.8) = 0.4 and thus 1200×200. 800×300 gives
            // min(1.5, 1.33) capped to 1, so nothing is scaled.
            var m = Math.Min(1.0, Math.Min(1200.0 / bild.PixelSize.Width,
                                           400.0 / bild.PixelSize.Height));
            using var speicher = new MemoryStream();
            if (m < 1)
            {
                // Math.Max keeps very thin images at least one pixel high or wide. Example: 6000×2
                // gives m = 0.2 and a height of round(0.4) = 0, raised to 1.
                var groesse = new PixelSize(Math.Max(1, (int)Math.Round(bild.PixelSize.Width * m)),
                                            Math.Max(1, (int)Math.Round(bild.PixelSize.Height * m)));
                using var klein = bild.CreateScaledBitmap(groesse, BitmapInterpolationMode.HighQuality);
                klein.Save(speicher);
            }
            else
            {
                bild.Save(speicher);             // schon klein genug: nicht rumrechnen
            }
            // ToArray copies the whole written stream, independent of its current position.
            return speicher.ToArray();
        }

        private void LogoEntfernen_Click(object? sender, RoutedEventArgs e)
        {
            // Null rather than an empty array; LogoZeigen treats both as no logo.
            _db.HoleFirma().Logo = null;
            LogoZeigen();
        }

        // ----------------------------------------------------------- Infoblock/Anschriftfeld

        /// <summary>
        /// Die sechs Positionsfelder: welches Feld es ist, wie der Wert gelesen und wie er geschrieben wird.
        /// </summary>
        private (TextBox feld, Func<Einstellungen, int> wert, Action<Einstellungen, int> setWert)[] Positionen
            => new (TextBox, Func<Einstellungen, int>, Action<Einstellungen, int>)[]
            {
                (InfoObenEk, e => BelegPdf.InfoblockOben(e, false, true), (e, v) => e.InfoblockObenEndkunde = v),
                (InfoObenGk, e => BelegPdf.InfoblockOben(e, true, true), (e, v) => e.InfoblockObenGeschaeftskunde = v),
                (AnschriftObenEk, e => BelegPdf.AnschriftOben(e, false), (e, v) => e.AnschriftObenEndkunde = v),
                (AnschriftObenGk, e => BelegPdf.AnschriftOben(e, true), (e, v) => e.AnschriftObenGeschaeftskunde = v),
                (FolgeObenEk, e => BelegPdf.FolgeseiteOben(e, false), (e, v) => e.FolgeseiteObenEndkunde = v),
                (FolgeObenGk, e => BelegPdf.FolgeseiteOben(e, true), (e, v) => e.FolgeseiteObenGeschaeftskunde = v),
            };

        /// <summary>Nur Zahlenfelder und Auswahlkästchen; ein Wert nur, wenn er sich geändert hat.</summary>
        private void DruckUebernehmen()
        {
            // Positionen builds a new array on every access, pairing each text box with a getter
            // and a setter on these settings.
            var e = _db.HoleEinstellungen();
            foreach (var (feld, lesen, setz) in Positionen)
            {
                // A field is taken only if it parses as a whole number from 10 to 150 and differs
                // from the value BelegPdf derives from the settings. "8", "abc" or an empty box
                // keep the old value silently. Typing the value already in effect writes nothing,
                // so no change is flagged.
                if (int.TryParse(feld.Text?.Trim(), out var wert) && wert >= 10 && wert <= 150
                    && wert != lesen(e)) setz(e, wert);
            }
            // Auswahlkästchen: nur, wenn sich der Wert geändert hat – sonst gälte die Seite
            // als geändert, obwohl nichts geändert wurde.
            if (RandAuswahl.SelectedItem is ComboBoxItem { Tag: string randText }
                && e.RandLinksMm != int.Parse(randText)) e.RandLinksMm = int.Parse(randText);
            // The Tag strings of the margin and photo-size items must be integers, since int.Parse
            // throws otherwise.
            if (FotoGroesseAuswahl.SelectedItem is ComboBoxItem { Tag: string fotoText }
                && e.FotoGroesseMm != int.Parse(fotoText)) e.FotoGroesseMm = int.Parse(fotoText);
        }

        /// <summary>
        /// Same 10–150 rule as DruckUebernehmen after trimming, so both agree: "150" passes, "151"
        /// or "9" fail the whole check.
        /// </summary>
        private bool PositionenGueltig()
            => Positionen.All(p => int.TryParse(p.feld.Text?.Trim(), out var wert) && wert >= 10 && wert <= 150);

        /// <summary>
        /// Legt einen vollständigen Musterbeleg an, baut daraus das PDF – ohne in der Datenbank
        /// zu speichern – und öffnet es.
        /// </summary>
        private void Probedruck_Click(object? sender, RoutedEventArgs e)
        {
            Uebernehmen();                          // Zahlenfelder mitnehmen – der Druck liest aus den Einstellungen

            // Der Musterbeleg passt zur verlangten Kundenart.
            var geschaeftskunde = (sender as Button)?.Tag as string == "Geschaeftskunde";
            // The sample takes head and foot text and the payment term from the current settings.
            // Its tax case follows the company's Kleinunternehmer flag, and only consumer samples
            // use gross prices.
            var einstellungen = _db.HoleEinstellungen();
            var beleg = new Beleg
            {
                Art = Belegart.Rechnung,
                Nummer = "MUSTER",
                Kundentyp = geschaeftskunde ? Kundentyp.Geschaeftskunde : Kundentyp.Endkunde,
                Kundenname = geschaeftskunde ? "Juwelier Beispiel GmbH" : "Erika Mustermann",
                Anschrift = "Musterweg 12\n12345 Musterstadt",
                Briefanrede = geschaeftskunde ? "Sehr geehrte Damen und Herren," : "Sehr geehrte Frau Mustermann,",
                Kopftext = einstellungen.KopftextRechnung, Fusstext = einstellungen.FusstextRechnung,
                Bruttopreise = !geschaeftskunde, ZahlungszielTage = einstellungen.StandardZahlungszielTage,
                Steuerfall = _db.HoleFirma().Kleinunternehmer ? Steuerfall.Kleinunternehmer : Steuerfall.Inland,
            };
            // Adds 22 positions with quantity i and unit price 49.50 × i; position 3, for example,
            // is quantity 3 at 148.50.
            for (var i = 1; i <= 22; i++)
            {
                beleg.Positionen.Add(new Belegposition
                {
                    Nr = i, Typ = Positionstyp.Artikel,
                    Bezeichnung = $"Musterposition {i}",
                    Menge = i, Einzelpreis = 49.5m * i,
                });
            }
            try
            {
                var optionen = BelegPdf.OptionenFuer(beleg, einstellungen);
                optionen.AlsEntwurf = true;             // Probedruck: als Entwurf kennzeichnen
                var bytes = BelegPdf.Erstellen(beleg, _db.HoleFirma(), einstellungen, null, optionen);
                // The HHmmss timestamp separates test prints made in different seconds; a second
                // print within the same second overwrites the first file.
                var pfad = Path.Combine(Path.GetTempPath(), $"BrataZa Probedruck {DateTime.Now:HHmmss}.pdf");
                File.WriteAllBytes(pfad, bytes);
                BelegSeite.PdfOeffnen(pfad);
            }
            catch (Exception ex)
            {
                // Any failure while building, writing or opening the PDF ends up as this message.
                FehlerText.Text = "Probedruck nicht möglich: " + ex.Message;
            }
        }

        // ----------------------------------------------------------- E-Mail-Anbieter

        private void Anbieter_Changed(object? sender, SelectionChangedEventArgs e)
        {
            // The hint text is updated even while the selection is being set from code.
            if (AnbieterAuswahl.SelectedItem is not MailAnbieter anbieter) return;
            AnbieterHinweis.Text = anbieter.Hinweis;
            if (_anbieterWirdGesetzt) return;       // nur bewusste Wahl der Bedienerin trägt ein
            var einstellungen = _db.HoleEinstellungen();
            // A deliberate choice overwrites the server, port and IMAP server with the preset's
            // values.
            einstellungen.SmtpServer = anbieter.Smtp; einstellungen.SmtpPort = anbieter.Port; einstellungen.ImapServer = anbieter.Imap;
            // Sent mails are filed by the program only when the provider does not file them
            // itself.
            einstellungen.MailInGesendetAblegen = !anbieter.SelbstAblegen;
            // The user name is filled from the company email only if it is still empty and the
            // preset has an SMTP server.
            if (einstellungen.SmtpBenutzer == "" && anbieter.Smtp != "") einstellungen.SmtpBenutzer = _db.HoleFirma().Email;
            // Anbieter, Server, Port und Anweisung hängen einzeln am Objekt: die Maske neu binden.
            MailMaske.DataContext = null;
            // Setting null and then the same object again forces every binding to re-read the
            // changed properties.
            MailMaske.DataContext = einstellungen;
            // The port box is filled directly, not through the binding.
            SmtpPortFeld.Text = einstellungen.SmtpPort.ToString();
        }

        private async void NeueWarengruppe_Click(object? sender, RoutedEventArgs e)
        {
            Warengruppen.CommitEdit();                  // eine noch offene Zelle nicht verlieren
            var dialog = new ArtikelWarengruppeDialog();
            await dialog.ShowDialog((Window)Oben);
            // A null result means the dialog was closed without creating a group.
            var neu = dialog.Ergebnis;
            if (neu is null) return;

            // Frisch geladen, mit den Artikeln, und alphabetisch in die Liste einsortiert.
            var warengruppe = _db.Warengruppen.Include(x => x.Artikel).FirstOrDefault(x => x.Id == neu.Id);
            // If the new group cannot be loaded, the list stays as it is.
            if (warengruppe is null) return;
            // The insert position is the number of leading entries that sort before the new name,
            // by current culture and ignoring case. Example: Armbänder, Ketten, Ringe plus
            // Broschen gives 1. This relies on the list already being sorted.
            var stelle = _warengruppen.TakeWhile(x => string.Compare(x.Name, warengruppe.Name,
                StringComparison.CurrentCultureIgnoreCase) < 0).Count();
            _warengruppen.Insert(stelle, warengruppe);
            Warengruppen.SelectedItem = warengruppe;
            // Selects the new row and scrolls it into view at the first column.
            Warengruppen.ScrollIntoView(warengruppe, Warengruppen.Columns[0]);
        }

        private async void WarengruppenPreise_Click(object? sender, RoutedEventArgs e)
        {
            // Commits an open cell before the price dialog works on the groups.
            Warengruppen.CommitEdit();
            await new PreisAnpassungDialog().ShowDialog((Window)Oben);
        }

        /// <summary>
        /// Whitespace-only printer names count as no printer; the displayed name is trimmed.
        /// </summary>
        private void EtikettStandZeigen(Einstellungen e)
            => EtikettStand.Text = !e.EtikettenAktiv
                ? "Der Etikettendruck ist ausgeschaltet."
                : e.EtikettenDrucker.Trim() == ""
                    ? "Der Etikettendruck ist eingeschaltet, es ist aber noch kein Drucker gewählt."
                    : $"Eingeschaltet, Drucker: {e.EtikettenDrucker.Trim()}";

        private async void Etikett_Click(object? sender, RoutedEventArgs e)
        {
            // Ungespeicherte Änderungen zuerst sichern.
            if (HatAenderungen() && !await Speichern()) return;

            // The status line is refreshed only when the window reports true, and it re-reads the
            // settings from _db.
            if (await EtikettEinstellungenFenster.Zeigen((Window)Oben))
            {
                EtikettStandZeigen(_db.HoleEinstellungen());
            }
        }

        /// <summary>Öffnet den gespeicherten Import-Protokolleintrag.</summary>
        private async void Protokoll_Click(object? sender, RoutedEventArgs e)
        {
            // Only a row of type ImportLaufZeile opens a log; with no selection nothing happens.
            if (Importe.SelectedItem is not ImportLaufZeile eintrag) return;
            var lauf = eintrag.Lauf;
            // A null, empty or whitespace-only log shows the fallback text instead.
            await Meldung.Info(string.IsNullOrWhiteSpace(lauf.Protokoll) ? "Kein Protokoll vorhanden." : lauf.Protokoll, "BrataZa");
        }

        // ----------------------------------------------------------- Sicherung

        /// <summary>
        /// Zeigt das Sicherungsziel; ein bloßer Vorschlag wird als solcher gekennzeichnet.
        /// </summary>
        private void SicherungZielZeigen()
        {
            // Ziel returns the folder to show and reports through vorschlag whether it is only a
            // suggestion, not a stored choice.
            var ziel = SicherungSeite.Ziel(_db.HoleEinstellungen().SicherungZiel, out var vorschlag);
            SicherungZielText.Text = vorschlag ? ziel + "  (Vorschlag)" : ziel;
            // Both brushes come from the resources and must exist, or the cast fails.
            SicherungZielText.Foreground = (IBrush)this.FindResource(vorschlag ? "TextLeise" : "Text")!;
        }

        private async void SicherungOrdner_Click(object? sender, RoutedEventArgs e)
        {
            // The display is refreshed only when a folder was actually chosen.
            if (await SicherungSeite.OrdnerWaehlen(Oben, "Ordner für die Datensicherung wählen"))
                SicherungZielZeigen();
        }

        // ----------------------------------------------------------- Allgemein

        /// <summary>Zahlenfelder mit den Auswahlkästchen auf einen Stand bringen.</summary>
        private void Uebernehmen()
        {
            Warengruppen.CommitEdit();          // eine gerade offene Zelle zählt – sonst fehlt sie im Vergleich
            // Commits the number-range grid for the same reason as the product groups.
            Nummernkreise.CommitEdit();
            // Number fields first, then the print fields, so both are in the settings before any
            // comparison or save.
            ZahlenUebernehmen();
            DruckUebernehmen();
        }

        private bool HatAenderungen()
        {
            // Has side effects: valid field values are written into the settings before checking.
            Uebernehmen();
            // Makes property edits made directly on the entities visible to HasChanges.
            _db.ChangeTracker.DetectChanges();
            // Counts as changed when a new or mail password was typed, a number field is in error,
            // a tracked entity changed, or a new product group (Id 0) has a name; nameless new
            // rows are ignored.
            return (PasswortNeu.Text ?? "") != "" || (MailPasswort.Text ?? "") != "" || _zahlFehler.Count > 0
                || _db.ChangeTracker.HasChanges()
                || _warengruppen.Any(w => w.Id == 0 && !string.IsNullOrWhiteSpace(w.Name));
        }

        /// <summary>Vor dem Wegspringen: nachfragen. Liefert, ob weitergegangen werden darf.</summary>
        public async Task<bool> DarfVerlassen()
        {
            if (!HatAenderungen()) return true;
            // True saves, false discards, and any other answer keeps the page open.
            switch (await Meldung.SpeichernFrage())
            {
                // Leaving is allowed only if saving succeeds.
                case true: return await Speichern();
                case false:
                    // Sonst hängen die alten Werte an den Feldern und Knöpfen der Übersicht,
                    // obwohl die Datenbank zurückgerollt ist.
                    foreach (var aenderung in _db.ChangeTracker.Entries().ToList())
                    {
                        // ToList fixes the list before states change. Added entries are dropped
                        // from tracking, Modified and Deleted ones are reloaded from the database,
                        // and Unchanged ones stay as they are.
                        if (aenderung.State == EntityState.Added) aenderung.State = EntityState.Detached;
                        else if (aenderung.State is EntityState.Modified or EntityState.Deleted) aenderung.Reload();
                    }
                    Gespeichert.Text = "";
                    FehlerText.Text = "";
                    // Redraws every section from the reverted values.
                    Anzeigen();
                    return true;
                default: return false;
            }
        }

        /// <summary>
        /// The save result is not used here; SpeichernJetzt reports to the page itself.
        /// </summary>
        private async void Speichern_Click(object? sender, RoutedEventArgs e) => await Speichern();

        /// <summary>
        /// Wraps the synchronous SpeichernJetzt in an already completed task, so awaiting callers
        /// go on without waiting.
        /// </summary>
        private Task<bool> Speichern() => Task.FromResult(SpeichernJetzt());
    }
}
