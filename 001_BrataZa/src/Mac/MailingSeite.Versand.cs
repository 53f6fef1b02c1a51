/*
 * Sends a mailing to each checked recipient one by one, with progress display, throttling,
 * cancellation and logging. Senden_Click checks the lock and the mailing's validity and asks the
 * user to confirm. It then builds per-recipient bodies and unsubscribe links as lists in customer
 * order and hands them to MailVersand.SerieAsync, whose callback records each success or failure.
 * The field _abbruch is non-null only while a run is active, and both Abbrechen_Click and
 * DarfVerlassen cancel through it. Afterwards successful recipients are stored as a dispatch and
 * unchecked.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;
using BrataZa.Core.Dienste;
using BrataZa.Core.Modelle;

namespace BrataZa.Mac;

public partial class MailingSeite : UserControl
{
    private async void Senden_Click(object? sender, RoutedEventArgs e)
    {
        // Gesperrt is awaited first, so validation only runs when the page is not locked.
        if (await Gesperrt() || !await Pruefen(true)) return;
        var kunden = _empfaenger.Where(x => x.Ausgewaehlt)
            .Select(x => x.Kunde).ToList();
        if (kunden.Count == 0)
        {
            await Meldung.Info("Bitte mindestens einen Kunden markieren.",
                "BrataZa");
            return;
        }
        // The throttling notice is added only above 100 recipients: 250 recipients get it, exactly
        // 100 do not.
        var pause = kunden.Count > 100
            ? "\n\nAus technischen Gründen werden die ersten 100 E-Mails "
              + "zügig verschickt, danach wird der Versand gedrosselt "
              + "(höchstens 100 E-Mails pro Stunde, da manche Anbieter mehr "
              + "nicht zulassen). So werden große Mailings nicht als Spam eingestuft und laufen "
              + "sauber durch. BrataZa muss dafür geöffnet bleiben; mit „Abbrechen“ "
              + "können Sie jederzeit anhalten und später den Rest senden."
            : "";
        if (!await Meldung.Frage(
            $"Jetzt {kunden.Count:N0} E-Mails einzeln verschicken?\n\nDas dauert "
            + $"{MailDrossel.DauerText(kunden.Count)}.{pause}\n\nManche Anbieter "
            + "(z. B. Gmail, GMX, WEB.DE) erlauben nur eine begrenzte Zahl Mails pro "
            + "Tag; bei sehr vielen Empfängern lieber in Etappen senden, z. B. nach "
            + "Branche.",
            "Senden", "Abbrechen", "BrataZa"))
            return;
        var mailing = Aktuell();
        var betreff = mailing.Betreff;
        var absender = MailAbsender.Von(mailing, _firma);
        var geheimnis = new AbmeldeDienst(App.Db).Geheimnis();
        // Links, bodies and mails are all built in kunden order, so index i points to the same
        // customer in every list, including inside the callback.
        var links = kunden.Select(k => AbmeldeDienst.Link(geheimnis, k.Id)).ToList();
        var inhalte = kunden.Select((k, i) =>
            Inhalt(mailing, k, RundmailDienst.NurMacVormerkung(k), links[i])).ToList();
        var mails = kunden.Select((k, i) =>
            (k.Email.Trim(), betreff, inhalte[i].Text)).ToList();
        // Without images, cids and bildDaten stay null and are passed on as null.
        var cids = mailing.MitBildern ? inhalte.Select(x => x.Html).ToList() : null;
        var bildDaten = mailing.MitBildern
            ? MailGestaltung.Bilder(_bausteine, _firma) : null;
        var kreise = KreiseText();
        var fehler = new List<string>();
        var gesendet = new List<MailingEmpfaengerZeile>();
        // A new token source is created for each run, and its being non-null is what DarfVerlassen
        // reads as "sending in progress".
        _abbruch = new CancellationTokenSource();
        Sperren(true);
        Fortschritt.IsVisible = true;
        Fortschritt.Maximum = mails.Count;
        Fortschritt.Value = 0;
        StandText.Text = "Verbindung zum Mailserver …";
        try
        {
            await MailVersand.SerieAsync(MailZugangMac.Zugang(App.Db.HoleEinstellungen()),
                absender.Name, MailZugangMac.Absender(), mails, Anhaenge,
                (i, ex) =>
                {
                    // The callback's i is the position in mails and kunden. For example, success
                    // at i = 4 of 10 sets progress to 5 and rest to 5.
                    var k = kunden[i];
                    if (ex == null)
                    {
                        _dienst.Protokollieren(k, betreff);
                        // The row is found by reference to the same customer object, not by
                        // comparing its data.
                        gesendet.Add(_empfaenger.First(x => ReferenceEquals(x.Kunde, k)));
                    }
                    else
                    {
                        fehler.Add($"{k.Anzeigename} ({k.Email}): {MailZugangMac.FehlerText(ex)}");
                    }
                    Fortschritt.Value = i + 1;
                    var rest = mails.Count - (i + 1);
                    StandText.Text =
                        $"{i + 1:N0} von {mails.Count:N0} verschickt"
                        + (fehler.Count > 0 ? $", {fehler.Count} nicht zustellbar" : "")
                        + (MailDrossel.IstGedrosselt(i + 1) && rest > 0
                            ? ". Versand aus technischen Gründen gedrosselt, damit die "
                              + "E-Mails sauber durchlaufen (noch "
                              + $"{MailDrossel.DauerText(rest)}) …" : " …");
                }, MailDrossel.PauseVor, _abbruch.Token, links, cids, bildDaten,
                absender.AntwortAn);
            StandText.Text =
                $"Fertig: {gesendet.Count:N0} E-Mails verschickt. Sie stehen in "
                + "der Übersicht unter „Versendet“.";
        }
        catch (OperationCanceledException)
        {
            StandText.Text = $"Abgebrochen nach {gesendet.Count:N0} E-Mails. Mit "
                             + "„Senden“ geht der Rest an die noch angehakten "
                             + "Empfänger.";
        }
        catch (Exception ex)
        {
            StandText.Text = $"{gesendet.Count:N0} E-Mails verschickt, dann Fehler.";
            fehler.Insert(0, MailZugangMac.FehlerText(ex));
        }
        // A dispatch is stored only if at least one mail went out. _versandId is passed in and
        // replaced by the returned value.
        if (gesendet.Count > 0)
        {
            _versandId = _mailings.VersandMerken(mailing, _versandId,
                gesendet.Select(x => x.Kunde), kreise);
            _gespeichert = Stand();
            EditorKopf();
        }
        // Unchecking sent rows is what lets a later Senden after cancelling reach only the
        // remaining checked recipients, as the cancel message promises.
        foreach (var zeile in gesendet) zeile.Ausgewaehlt = false;
        Zaehlen();
        _abbruch = null;
        Sperren(false);
        Fortschritt.IsVisible = false;
        if (fehler.Count > 0)
        {
            // At most 15 errors are listed, so 20 errors show 15 lines plus "… und 5 weitere".
            await Meldung.Info("Nicht alle E-Mails wurden verschickt:\n\n"
                               + string.Join("\n", fehler.Take(15))
                               + (fehler.Count > 15 ? $"\n… und {fehler.Count - 15} weitere" : ""),
                "BrataZa");
        }
    }

    private void Abbrechen_Click(object? sender, RoutedEventArgs e)
    {
        // When no run is active, _abbruch is null and the click does nothing.
        _abbruch?.Cancel();
    }

    /// <summary>
    /// Läuft der Versand, wird nachgefragt und die Seite bleibt offen;
    /// sonst entscheidet der Editor.
    /// </summary>
    public async System.Threading.Tasks.Task<bool> DarfVerlassen()
    {
        // During a run, leaving is refused even if the user chooses to cancel. The page stays
        // until Senden_Click finishes and clears _abbruch.
        if (_abbruch != null)
        {
            if (await Meldung.Frage("Der Versand läuft noch. Abbrechen?",
                    "Versand abbrechen", "Weiter senden", "BrataZa"))
                _abbruch?.Cancel();
            return false;
        }
        return await EditorVerlassen();
    }

    private void BetreffFokussieren()
    {
        BetreffFeld.Focus(NavigationMethod.Unspecified, KeyModifiers.None);
    }
}
