using System.IO;
using System.Net.Mail;
using System.Text.Json;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform.Storage;
using Avalonia.Styling;
using Avalonia.VisualTree;
using Microsoft.EntityFrameworkCore;
using BrataZa.Core;
using BrataZa.Core.Dienste;
using BrataZa.Core.Lizenz;
using BrataZa.Core.Modelle;

namespace BrataZa.Mac;

public partial class EinstellungenSeite : UserControl
{
    // Den Stand in die Datei bringen. true, wenn es geklappt hat.
    // Vorher in die Felder, denn dort stehen die Zahlen noch als das, was geschrieben wurde.
    private bool SpeichernJetzt()
    {
        // Uebernehmen fills _zahlFehler while it copies the fields into the settings, so the
        // number check below is only valid after this call.
        Uebernehmen();
        // Both texts are cleared first, so no message from an earlier attempt stays next to the
        // new result.
        Gespeichert.Text = "";
        FehlerText.Text = "";

        // Each check below stops at the first problem and returns false before the first
        // SaveChanges, so only one message shows at a time.
        var e = _db.HoleEinstellungen();
        // Parse errors come before the range checks and name every affected field at once, joined
        // with commas.
        if (_zahlFehler.Count > 0)
        {
            FehlerText.Text = $"Bitte eine gültige Zahl eintragen: {string.Join(", ", _zahlFehler)}.";
            return false;
        }
        // The factor must be above 0, while the markup and the hourly rate below may be exactly 0.
        if (e.StandardKalkulationsfaktor <= 0)
        { FehlerText.Text = "Der Kalkulationsfaktor muss größer als 0 sein."; return false; }
        if (e.StandardGkAufschlag < 0)
        {
            FehlerText.Text = "Der Aufschlag für Geschäftskundenpreise darf nicht negativ sein.";
            return false;
        }
        if (e.StandardStundensatz < 0)
        { FehlerText.Text = "Der Stundensatz darf nicht negativ sein."; return false; }

        // The range of 10 to 150 mm appears here only in the message; the test itself is
        // PositionenGueltig.
        if (!PositionenGueltig())
        {
            FehlerText.Text = "Die Abstände von oben (Anschrift, Block mit Nummer und Datum, "
                + "Folgeseiten) bitte zwischen 10 und 150 mm angeben.";
            return false;
        }

        // Zero days is refused here, although payment term, offer validity and direct-debit days
        // below accept 0.
        if (e.MahnFristTage < 1)
        { FehlerText.Text = "Die Frist je Mahnung muss mindestens 1 Tag sein."; return false; }
        if (e.MahnGebuehr1 < 0 || e.MahnGebuehr2 < 0 || e.MahnGebuehr3 < 0)
        { FehlerText.Text = "Mahngebühren dürfen nicht negativ sein."; return false; }
        if (e.StandardZahlungszielTage < 0 || e.AngebotGueltigTage < 0 || e.LastschriftTage < 0)
        { FehlerText.Text = "Tage dürfen nicht negativ sein."; return false; }

        // A rate of 0 passes; only negative rates are refused.
        if (e.KursGold < 0 || e.KursSilber < 0 || e.KursPlatin < 0 || e.KursPalladium < 0)
        { FehlerText.Text = "Edelmetallkurse dürfen nicht negativ sein."; return false; }
        // Laege der Aufschlag bei −100 % oder darunter, waere der Preis null oder negativ.
        if (e.MetallAufschlag <= -100)
        { FehlerText.Text = "Der Aufschlag auf den Metallkurs muss größer als −100 % sein."; return false; }
        // An empty factor is allowed; only a value that is set must be above 0.
        if (e.MetallFaktorEndkunde is { } f && f <= 0)
        { FehlerText.Text = "Der Faktor auf Edelmetall muss größer als 0 sein (oder leer)."; return false; }

        // Das neue Passwort kommt nie in eine Textzeile, nur als Hash, sodass
        // keine Datensicherung der Datei es im Klartext aufsammelt.
        var pa = PasswortNeu.Text ?? "";
        var pb = PasswortWdh.Text ?? "";
        // Leaving both fields empty keeps the stored password unchanged.
        if (pa != "" || pb != "")
        {
            // Checked before hashing, so a mismatch leaves the stored hash as it was.
            if (pa != pb)
            { FehlerText.Text = "Die beiden Passwörter stimmen nicht überein."; return false; }
            // Setzen writes the hash into the settings; the message of its ArgumentException is
            // shown as it stands.
            try { PasswortDienst.Setzen(e, pa); }
            catch (ArgumentException ex) { FehlerText.Text = ex.Message; return false; }
            // The fields are cleared only after the hash is set, so a rejected password stays in
            // place for correction.
            PasswortNeu.Text = "";
            PasswortWdh.Text = "";
        }
        // Sonst ist die Abfrage an, kommt aber mit keinem Wort, kein Weg rein.
        if (e.PasswortAktiv && e.PasswortHash == "")
        {
            // This also runs when no new password was typed, so switching the prompt on without
            // any stored hash is refused.
            FehlerText.Text = "Für die Passwortabfrage bitte ein Passwort eintragen.";
            return false;
        }

        // Der Port erst dann pruefen, wenn ein Server dasteht, ohne hat er keine Bedeutung.
        if (e.SmtpServer.Trim() != "" && (e.SmtpPort is <= 0 or >= 65536))
        {
            // Accepted ports are 1 to 65535; with a blank server any value passes.
            FehlerText.Text = "Bitte einen gültigen Port für den Mailserver eintragen "
                + "(meist 587 oder 465).";
            return false;
        }
        // Das Postfach-Passwort geht wie das Anmeldekennwort, als Klartext nie in die Datei.
        if ((MailPasswort.Text ?? "") != "")
        {
            // Only these four exception types become a message; any other failure leaves the
            // method.
            try { e.SmtpPasswortGeschuetzt = MailZugangMac.Schuetzen(MailPasswort.Text); }
            catch (Exception mex) when (mex is InvalidOperationException or IOException
                or UnauthorizedAccessException or System.ComponentModel.Win32Exception)
            { FehlerText.Text = mex.Message; return false; }
            // As with the login password, this field is cleared only after the protected form has
            // been stored.
            MailPasswort.Text = "";
        }

        // A null factor passes this check; only a value that is set and is zero or below is
        // refused.
        if (_warengruppen.Any(w => w.Kalkulationsfaktor is <= 0))
        {
            FehlerText.Text = "Ein Warengruppen-Faktor muss größer als 0 sein.";
            return false;
        }
        // Minus wuerde Ware billiger machen als ihren Einkauf, das ist ein Tippfehler, keine Rabattstufe.
        if (_warengruppen.Any(w => w.GkAufschlag is < 0))
        {
            FehlerText.Text = "Ein Warengruppen-Aufschlag darf nicht negativ sein.";
            return false;
        }
        // Names are compared trimmed and case-insensitively, so "Ringe" and " ringe " count as
        // duplicates; blank rows are ignored, so several empty rows never collide.
        var namen = _warengruppen.Where(w => !string.IsNullOrWhiteSpace(w.Name))
            .Select(w => w.Name.Trim().ToLowerInvariant()).ToList();
        // A distinct count below the total means at least one name repeats.
        if (namen.Count != namen.Distinct().Count())
        {
            FehlerText.Text = "Eine Warengruppe ist doppelt vorhanden.";
            return false;
        }

        // Neu angelegte Warengruppen mit Namen aufnehmen.
        foreach (var neu in _warengruppen.Where(w => w.Id == 0
                                                  && !string.IsNullOrWhiteSpace(w.Name)))
        {
            // Only rows not yet in the database (Id 0) that have a name are added; new rows left
            // blank are dropped.
            neu.Name = neu.Name.Trim();
            // Adding only queues the row; it reaches the database with the first SaveChanges
            // below.
            _db.Warengruppen.Add(neu);
        }

        var firma = _db.HoleFirma();
        // Normalising before the check lets input with spaces pass; a null IBAN becomes an empty
        // string here.
        firma.Iban = IbanPruefer.Normalisieren(firma.Iban ?? "");
        if (!IbanPruefer.IstGueltig(firma.Iban))
        { FehlerText.Text = "Die IBAN scheint nicht zu stimmen."; return false; }
        // These three are stored trimmed and upper-case, so " de123 " becomes "DE123"; null
        // becomes an empty string.
        firma.UstIdNr = (firma.UstIdNr ?? "").Trim().ToUpperInvariant();
        firma.Bic = (firma.Bic ?? "").Trim().ToUpperInvariant();
        firma.GlaeubigerId = (firma.GlaeubigerId ?? "").Trim().ToUpperInvariant();

        // Makes the tracker compare current values with the loaded ones, so the IsModified test
        // below sees rates edited in the fields.
        _db.ChangeTracker.DetectChanges();

        // Hat sich ein Kurs geaendert, bekommt der Stand die aktuelle Zeit.
        var eintrag = _db.Entry(e);
        // These strings must match the entity's property names exactly; after a rename,
        // Property(n) throws instead of returning false.
        if (new[] { "KursGold", "KursSilber", "KursPlatin", "KursPalladium" }
            .Any(n => eintrag.Property(n).IsModified))
            e.KurseStand = DateTime.Now;

        // This first save stores the settings and new product groups before any prices are
        // recalculated from them.
        _db.SaveChanges();

        // Manuelle Preise bleiben.
        var wg = _db.Artikel.Include(x => x.Warengruppe)
            .Where(x => !x.GkPreisManuell && x.Einkaufspreis != null).ToList();
        // The query skips manually set trade prices and items without a purchase price.
        foreach (var a in wg)
            PreisRechner.GeschaeftskundenpreisAktualisieren(a, e);
        // Erst auf die Platte, sonst wird beim Neuaufbau der EK nach einem
        // noch nicht gespeicherten Stand gerechnet.
        _db.SaveChanges();

        // Edelmetallpreise nach dem Aendern der Kurse nachfuehren - sonst zeigt die
        // Liste noch den alten Wert, bis die naechste Ware reinkommt.
        int edelNeu = new EdelmetallDienst(_db).PreiseNachfuehren();
        // Zu guenstige Stuecke noch melden.
        int zuGuenstig = new AuszeichnungDienst(_db).ZuGuenstig().Count;

        // Reloads the fields, so normalised values such as the IBAN appear as they were stored.
        Anzeigen();
        // With one underpriced item the text reads "1 ausgezeichnete Stück ist", with more "Stücke
        // sind".
        Gespeichert.Text = (edelNeu > 0
            ? $"Gespeichert. {edelNeu} Artikel mit Edelmetall neu berechnet."
            : "Gespeichert.")
            + (zuGuenstig > 0
                ? $" {zuGuenstig} ausgezeichnete {(zuGuenstig == 1 ? "Stück ist" : "Stücke sind")} "
                  + "jetzt zu günstig, siehe Startseite."
                : "");
        // Listeners are notified only after both saves and the recalculations have finished.
        EinstellungenGespeichert?.Invoke();
        return true;
    }

    // Die Lizenz-Zeilen.
    private void LizenzZeigen()
    {
        var dienst = new LizenzDienst(_db);
        var e = _db.HoleEinstellungen();
        // Only the date counts for the status; the time of day is dropped.
        var w = dienst.Status(DateOnly.FromDateTime(DateTime.Today));
        // The seller sees no sales line, and the free limit is fixed here at 2500.
        LizenzText.Text = (LizenzDienst.IstAnbieter
            ? "Sie sind der Anbieter von BrataZa (keine Lizenz nötig)."
            : w.Text + (e.AboAngefragtAm is { } a && !w.Bezahlt
                ? $". Abo bestellt am {a:dd.MM.yyyy}, die Freischaltung folgt." : ".")
              + $" Umsatz im Monatsschnitt der letzten 3 Monate: {w.Umsatzschnitt:N2} € netto "
              + $"(kostenlos bis {2500m:N0} €).");
        // ToString(3) shows major.minor.build, for example 2.1.0, and throws if the version has
        // fewer than three parts. The registration part is left out when no date is stored.
        InstallationText.Text = $"Installations-Nr. {dienst.InstallationsId()}"
            + (e.RegistriertAm is { } r ? $" · registriert am {r:dd.MM.yyyy}" : "")
            + $" · Version {LizenzMac.Version.ToString(3)} für Mac";
    }

    // "Ich habe das Abo abgeschlossen."
    private async void AboAbschliessen_Click(object? sender, RoutedEventArgs e)
    {
        // The licence text is refreshed only when the subscription step reports success.
        if (await LizenzMac.AboAbschliessen(TopLevel.GetTopLevel(this) as Window))
            LizenzZeigen();
    }

    // Nachfassen, wenn der Abgleich noch nicht geklappt hat.
    private async void Pruefen_Click(object? sender, RoutedEventArgs e)
    {
        // Outside a HauptFenster the check is skipped and nothing is shown.
        if (TopLevel.GetTopLevel(this) is not HauptFenster fenster) return;
        // The licence lines are redrawn after the awaited check, whatever its outcome.
        await LizenzMac.ServerAbgleich(fenster, erzwingen: true);
        LizenzZeigen();
    }
}
