/*
 * Builds the mailing page's image fields for mail building blocks, the recipient list with its
 * count, one optional attachment, the preview and a test send. Laden asks the mailing service for
 * recipients matching the chosen circles and industries and stores them in _empfaenger, and
 * Zaehlen turns that list and _nichtDabei into the count text and the send button label. _anhang
 * holds at most one attachment, which AnhangAnzeigen shows and Anhaenge passes to sending. Inhalt
 * builds the plain text, plus HTML for mails with images, for one customer. Test_Click wraps the
 * send in Sperren(true) and Sperren(false).
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Platform.Storage;
using BrataZa.Core;
using BrataZa.Core.Dienste;
using BrataZa.Core.Modelle;

namespace BrataZa.Mac;

/// <summary>
/// Rundmail erstellen und senden. Vorher sieht man die Liste der Empfänger, kann einzelne
/// ausnehmen und sich die fertige Mail ansehen.
/// </summary>
public partial class MailingSeite : UserControl
{
    /// <summary>Das eine Bausteine-Bild (Foto, Werbebild, Zeichen …) als Knopf zum Wählen,
    /// mit Knopf zum Entfernen, einem Link (wohin der Klick führt) und einem Knopf „aus
    /// Artikel …", der das Bild des Artikels übernimmt.</summary>
    private StackPanel BildFeld(MailBaustein b, MailBild bild, double breite, double hoehe, string titel = null)
    {
        // The panel is at least 150 wide even when the image is narrower, so with breite 100 the
        // panel is 150 while the image button stays 100.
        StackPanel feld = new()
            { Width = Math.Max(breite, 150), Margin = new Avalonia.Thickness(0, 0, 12, 8), HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Left };
        if (titel != null)
            feld.Children.Add(new TextBlock { Text = titel, Classes = { "Feld" } });
        // Das Bild (bzw. der Platzhalter) in einem festen Rahmen; ein Klick darauf wählt eines.
        Avalonia.Media.Imaging.Bitmap bmp = MailingBilder.Anzeige(bild.Daten);
        Control inhalt = bmp != null
            ? new Avalonia.Controls.Image { Source = bmp, Stretch = Avalonia.Media.Stretch.Uniform }
            : new TextBlock { Text = "Bild wählen …", Foreground = Pinsel("TextLeise"),
                HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Center, VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center };
        Button schalter = new()
        {
            Content = inhalt, Width = breite, Height = hoehe, Padding = new Avalonia.Thickness(2), Margin = new Avalonia.Thickness(0),
            Background = new Avalonia.Media.SolidColorBrush(Avalonia.Media.Color.FromRgb(238, 235, 230)),
            HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Left, HorizontalContentAlignment = Avalonia.Layout.HorizontalAlignment.Center, VerticalContentAlignment = Avalonia.Layout.VerticalAlignment.Center,
            Cursor = new Avalonia.Input.Cursor(Avalonia.Input.StandardCursorType.Hand),
        };
        ToolTip.SetTip(schalter, "Klicken, um ein Bild von der Festplatte zu wählen (Foto, Werbebild …). Es wird für die Mail passend verkleinert.");
        // Only one file can be picked. A cancelled dialog or a file without a local path leaves
        // the image unchanged.
        schalter.Click += async (_, _) =>
        {
            IReadOnlyList<Avalonia.Platform.Storage.IStorageFile> dateien = await Fenster.StorageProvider.OpenFilePickerAsync(new Avalonia.Platform.Storage.FilePickerOpenOptions
                { Title = "Bild für das Mailing wählen", AllowMultiple = false, FileTypeFilter = [Avalonia.Platform.Storage.FilePickerFileTypes.ImageAll] });
            string pfad = dateien.Count > 0 ? dateien[0].TryGetLocalPath() : null;
            if (pfad == null) return;
            // Loading takes the block's Art into account. On one of the listed errors the message
            // is shown and bild.Daten keeps its previous value; other exception types are not
            // caught here.
            try { bild.Daten = MailingBilder.Laden(pfad, b.Art); }
            catch (Exception ex) when (ex is IOException or NotSupportedException or InvalidOperationException or ArgumentException or UnauthorizedAccessException)
            {
                await Meldung.Info("Dieses Bild lässt sich nicht lesen. Bitte ein JPG oder PNG wählen.", "BrataZa"); return;
            }
            // The blocks are rebuilt so the new image and its "entfernen" link appear, and
            // Veraendert records the change.
            BausteineAufbauen(); Veraendert();
        };
        feld.Children.Add(schalter);
        WrapPanel knoepfe = new();
        knoepfe.Children.Add(KleinLink("aus Artikel …", "Das Foto eines Artikels übernehmen", async () =>
        {
            // fehlt holds the name of the last chosen article without a photo and is cleared when
            // an article with a photo is chosen, so the message only appears if the last pick had
            // none.
            string fehlt = null;
            await SuchDialog.ArtikelHinzufuegen(Fenster, artikel =>
            {
                ArtikelFoto hauptbild = ArtikelFotoHilfe.Hauptbild(App.Db, artikel.Id);
                if (hauptbild == null) { fehlt = artikel.Bezeichnung; return; }
                fehlt = null;
                bild.Daten = hauptbild.Daten;
                // After a photo is taken over, the newest SuchDialog owned by the window is
                // closed; when the article has no photo it stays open for another choice.
                System.Linq.Enumerable.LastOrDefault(Fenster.OwnedWindows.OfType<SuchDialog>())?.Close();  // das neueste Auswahlfenster
            });
            if (fehlt != null) await Meldung.Info($"Zu „{fehlt}“ ist kein Foto hinterlegt.", "BrataZa");
            BausteineAufbauen(); Veraendert();
        }));
        // "entfernen" is offered only when the image has at least one byte; setting Daten to null
        // and rebuilding removes the link again.
        if (bild.Daten is { Length: > 0 })
            knoepfe.Children.Add(KleinLink("entfernen", "Bild herausnehmen; leere Bildplätze fallen in der Mail weg", () => { bild.Daten = null; BausteineAufbauen(); Veraendert(); }));
        feld.Children.Add(knoepfe);
        // The setter passed here writes the edited text back into bild.Link.
        TextBox linkFeld = Textfeld(bild.Link, t => bild.Link = t);
        ToolTip.SetTip(linkFeld, "Freiwillig: Wohin ein Klick auf das Bild führt, z. B. www.ihre-seite.de/ringe");
        feld.Children.Add(Feld("Link (freiwillig)", linkFeld));
        return feld;
    }

    /// <summary>Zeigt einen Hinweis im Hinweisband; ein leerer Text blendet es aus.</summary>
    private void Hinweis(string text)
    {
        HinweisText.Text = text;
        // Only the exact empty string hides the band.
        HinweisBand.IsVisible = text != "";
    }

    /// <summary>
    /// Reads the label of each checked industry checkbox; a new list is built on every access.
    /// </summary>
    private List<string> Branchen => BrancheAuswahl.Children
        .OfType<CheckBox>().Where(c => c.IsChecked == true).Select(c => (string)c.Content).ToList();

    private void Laden()
    {
        // Does nothing until _bereit is set, so early control events cannot trigger a query.
        if (!_bereit) return;
        RundmailAuswahl ergebnis = _dienst.Auswaehlen(Kreise, Branchen);
        // Each row gets Zaehlen as its callback.
        _empfaenger = ergebnis.Empfaenger.Select(k => new MailingEmpfaengerZeile(k, Zaehlen)).ToList();
        EmpfaengerListe.ItemsSource = _empfaenger;

        List<string> rest = [];
        if (ergebnis.OhneEmail > 0) rest.Add($"{ergebnis.OhneEmail:N0} ohne E-Mail-Adresse");
        if (ergebnis.Widersprochen > 0) rest.Add($"{ergebnis.Widersprochen:N0} wollen keine Werbung");
        // With OhneEmail 3 and Widersprochen 0 this gives "Nicht dabei: 3 ohne E-Mail-Adresse.";
        // when both are 0 it is empty.
        _nichtDabei = rest.Count > 0 ? "Nicht dabei: " + string.Join(", ", rest) + "." : "";
        Zaehlen();
    }

    /// <summary>
    /// Recounted from the rows on every access.
    /// </summary>
    private int Anzahl => _empfaenger.Count(e => e.Ausgewaehlt);

    private void Zaehlen()
    {
        // Trim drops the trailing space when _nichtDabei is empty, e.g. "12 von 40 markiert.".
        AuswahlText.Text = $"{Anzahl:N0} von {_empfaenger.Count:N0} markiert. {_nichtDabei}".Trim();
        // Exactly one gives the singular label; 0 gives "An 0 Kunden senden".
        SendenKnopf.Content = Anzahl == 1 ? "An 1 Kunden senden" : $"An {Anzahl:N0} Kunden senden";
    }

    /// <summary>
    /// The first three flags come from the circle checkboxes; the last four are fixed values.
    /// </summary>
    private Kundenkreise Kreise => new(
        KreisGk.IsChecked == true, KreisEk.IsChecked == true, KreisLieferanten.IsChecked == true,
        false, false, true, true);

    private string KreiseText()
    {
        // Only checked checkboxes that are also visible are named. With circles A and B and
        // industry C the result is "A, B; Branche C".
        List<string> k = KreisAuswahl.Children.OfType<CheckBox>()
            .Where(c => c.IsChecked == true && c.IsVisible).Select(c => (string)c.Content).ToList();
        List<string> b = Branchen;
        return string.Join(", ", k) + (b.Count > 0 ? "; Branche " + string.Join(", ", b) : "");
    }

    /// <summary>
    /// Always false; it is passed everywhere a mac flag is expected on this page.
    /// </summary>
    private static bool NurMac => false;

    /// <summary>Der erste Markierte, für die Vorschau und die Testmail.</summary>
    private Kunde Probe => _empfaenger.FirstOrDefault(x => x.Ausgewaehlt)?.Kunde;

    private void Kreis_Click(object sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        if (!_bereit) return;
        // Uses a placeholder text in place of the personal unsubscribe link, then reloads the
        // recipients for the new circles.
        AbmeldeText.Text = RundmailDienst.Abmeldehinweis(
            Absender.AlsFirma, NurMac, "[persönlicher Abmelde-Link]");
        Laden();
    }

    private void Markieren(bool an)
    {
        // All rows are set first and counted once afterwards.
        foreach (MailingEmpfaengerZeile eintrag in _empfaenger) eintrag.Ausgewaehlt = an;
        Zaehlen();
    }

    private void Alle_Click(object sender, Avalonia.Interactivity.RoutedEventArgs e) => Markieren(true);
    private void Keine_Click(object sender, Avalonia.Interactivity.RoutedEventArgs e) => Markieren(false);

    private async void Anhang_Click(object sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        IReadOnlyList<Avalonia.Platform.Storage.IStorageFile> dateien = await Fenster.StorageProvider.OpenFilePickerAsync(new Avalonia.Platform.Storage.FilePickerOpenOptions
        {
            Title = "Datei anhängen",
            AllowMultiple = false,
            FileTypeFilter = [Avalonia.Platform.Storage.FilePickerFileTypes.All,
                new Avalonia.Platform.Storage.FilePickerFileType("PDF und Bilder") { Patterns = ["*.pdf", "*.jpg", "*.jpeg", "*.png"] }],
        });
        string pfad = dateien.Count > 0 ? dateien[0].TryGetLocalPath() : null;
        if (pfad == null) return;

        FileInfo datei = new(pfad);
        // 5 * 1024 * 1024 is 5,242,880 bytes; larger files are refused before anything is read.
        if (datei.Length > 5 * 1024 * 1024)
        {
            await Meldung.Info("Die Datei ist größer als 5 MB. Bei vielen Empfängern ist das zu groß; bitte eine kleinere Datei wählen.", "BrataZa");
            return;
        }
        // Replaces any earlier attachment, so there is never more than one.
        try { _anhang = new MailAnhang(datei.Name, File.ReadAllBytes(datei.FullName)); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            await Meldung.Info("Die Datei lässt sich nicht lesen: " + ex.Message, "BrataZa");
            return;
        }
        AnhangAnzeigen();
    }

    private void AnhangWeg_Click(object sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        _anhang = null;
        AnhangAnzeigen();
    }

    private void AnhangAnzeigen()
    {
        AnhangText.Text = _anhang is not null
            ? $"Anhang: {_anhang.Dateiname} ({_anhang.Daten.Length / 1024 + 1} KB)"
            : "Kein Anhang (z. B. ein Prospekt als PDF)";
        AnhangWegKnopf.IsVisible = _anhang is not null;
    }

    /// <summary>
    /// An empty list without an attachment, otherwise a list with that one attachment.
    /// </summary>
    private List<MailAnhang> Anhaenge => _anhang is not null ? [_anhang] : [];

    private async void Vorschau_Click(object sender, Avalonia.Interactivity.RoutedEventArgs e)
        => await VorschauOeffnen(Aktuell(), Probe);

    private async Task VorschauOeffnen(Mailing m, Kunde probe)
    {
        try
        {
            // Only IO and access errors are caught and reported; other exceptions pass through.
            MailingVorschau.Zeigen(m, probe, NurMac);
            // Im Editor: die Vorschau bleibt im Browser offen und zeigt jede Änderung selbst.
            if (Editor.IsVisible) StandText.Text = "Die Vorschau ist im Browser geöffnet und zeigt jede Änderung.";
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            await Meldung.Info("Die Vorschau ließ sich nicht anlegen: " + ex.Message, "BrataZa");
        }
    }

    /// <summary>Text und (bei Mails mit Bildern) HTML der Mail für einen Kunden.</summary>
    private (string Text, string Html) Inhalt(Mailing m, Kunde k, bool mac, string link)
    {
        // Without images the HTML part is null and only the text is built.
        MailAbsender absender = MailAbsender.Von(m, _firma);
        if (!m.MitBildern)
            return (RundmailDienst.TextFuer(m.Text, k, absender.AlsFirma, mac, link), null);
        // Without a customer a general salutation is used; duzt is then false.
        string anrede = k is not null ? BelegDienst.Briefanrede(k) : "Sehr geehrte Damen und Herren,";
        List<MailBaustein> bausteine = MailGestaltung.Laden(m.Bausteine);
        bool duzt = k?.Duzt ?? false;
        return (MailGestaltung.Text(bausteine, _firma, anrede, link, mac, absender, duzt),
            MailGestaltung.Html(bausteine, _firma, m.Betreff, anrede, i => "cid:" + MailGestaltung.ContentId(i), link, mac, false, absender, duzt));
    }

    private void Sperren(bool laeuft)
    {
        // Locks every input that could change the mail or the recipients while sending, and shows
        // the cancel button.
        SpeichernKnopf.IsEnabled = AlsVorlageKnopf.IsEnabled = TestKnopf.IsEnabled = SendenKnopf.IsEnabled =
            BetreffFeld.IsEnabled = TextFeld.IsEnabled = BausteinBereich.IsEnabled = KreisAuswahl.IsEnabled = BrancheAuswahl.IsEnabled = EmpfaengerListe.IsEnabled = !laeuft;
        AbbrechenKnopf.IsVisible = laeuft;
    }

    private async void Test_Click(object sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        // Stops before locking anything if the check fails.
        if (!await Pruefen(false)) return;
        Sperren(true);
        StandText.Text = "Testmail wird gesendet …";
        try
        {
            // The test goes to the own address, which is used both as sender and as recipient.
            string ich = MailZugangMac.Absender();
            Kunde probe = Probe;
            Mailing m = Aktuell();
            MailAbsender absender = Absender;
            (string vollstaendig, string anzeigeHtml) = Inhalt(m, probe, NurMac, AbmeldeDienst.Link(new AbmeldeDienst(App.Db).Geheimnis(), 0, null));
            await MailVersand.SendenAsync(
                MailZugangMac.Zugang(App.Db.HoleEinstellungen()),
                absender.Name, ich, ich,
                "[Test] " + T(BetreffFeld).Trim(),
                vollstaendig,
                Anhaenge,
                false,
                false,
                default,
                anzeigeHtml,
                m.MitBildern ? MailGestaltung.Bilder(_bausteine, _firma) : null,
                absender.AntwortAn);
            // The status names the salutation's source only when a marked customer served as the
            // sample.
            StandText.Text = "Testmail an " + ich + " gesendet" +
                (probe is null ? "." : $" (Anrede wie bei {probe.Anzeigename}).");
        }
        catch (Exception ex)
        {
            // Every exception ends here; the status is cleared and the error text is shown.
            StandText.Text = "";
            await Meldung.Info("Die Testmail wurde nicht gesendet: " + MailZugangMac.FehlerText(ex), "BrataZa");
        }
        // Runs after success and after failure, so the controls are always unlocked again.
        Sperren(false);
    }

    /// <summary>
    /// Returns false without a message when there is no payment lock; otherwise it shows the notice
    /// and returns true, so the caller can stop.
    /// </summary>
    private static async Task<bool> Gesperrt()
    {
        if (!App.Db.Zahlungssperre()) return false;

        await Meldung.Info(
            "BrataZa ist zurzeit gesperrt, weil eine Zahlung für Ihr Abo offen ist. " +
            "Neue Rechnungen, Angebote, Aufträge, Lieferscheine, Bestellungen, Briefe und " +
            "Kalkulationen lassen sich deshalb nicht anlegen oder ändern.\n\n" +
            "Alle bisherigen Daten können Sie weiter ansehen, drucken, als PDF speichern und " +
            "sichern. Sobald die Zahlung eingegangen ist, schaltet sich BrataZa automatisch " +
            "wieder frei. Die Kontaktdaten finden Sie auf anbieter.example.", "BrataZa");
        return true;
    }
}
