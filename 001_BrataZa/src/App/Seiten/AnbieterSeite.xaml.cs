/*
 * Lists the customers returned by AnbieterDienst.Installationen. The operator can fetch new
 * registrations, issue, suspend or fully block licences, and copy an existing code. Each action
 * builds a fresh AnbieterDienst from the current settings and a new server client. Codes produced
 * by the service go to the clipboard first and are then uploaded, and the list is rebuilt
 * afterwards. When the page is constructed, duplicate addresses are merged before the first
 * listing is built.
 */
using System;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using BrataZa.Core.Dienste;
using BrataZa.Core.Lizenz;
using BrataZa.Core.Modelle;

namespace BrataZa.App.Seiten;

/// <summary>
/// Nur im Anbieter-Modus sichtbar: Freischaltung aller BrataZa-Installationen.
/// Freischaltcode → in die Zwischenablage → eine E-Mail an den Kunden.
/// </summary>
public partial class AnbieterSeite : UserControl
{
    /// <summary>
    /// Read-only view of a Kunde for the list. Name falls back to the trimmed first and last name
    /// when Firma is empty. Plattform stays blank when the customer has no installation id.
    /// </summary>
    public record Zeile(Kunde K)
    {
        public string Kundennummer => K.Kundennummer;
        public string Name => K.Firma != "" ? K.Firma : (K.Vorname + " " + K.Nachname).Trim();
        public string Ort => K.Ort;
        public string Branche => K.Branche;
        public string Status => K.WkStatus;
        public string Plattform => K.WkInstallationsId == "" ? "" : K.WkPlattform;
        public DateOnly? Bis => K.WkLizenzBis;
    }

    private readonly HauptFenster _fenster;

    public AnbieterSeite(HauptFenster fenster)
    {
        InitializeComponent();
        _fenster = fenster;
        // Merging runs before Anzeigen, so the first listing already shows the merged addresses.
        DoppelteAufraeumen();
        Anzeigen();
    }

    /// <summary>
    /// Vorhandene Doppel-Adressen beim Öffnen der Seite zusammenführen.
    /// </summary>
    private void DoppelteAufraeumen()
    {
        try
        {
            // Only InvalidOperationException and DbUpdateException are turned into an error
            // message. Other exceptions propagate out of the constructor.
            var geaendert = Dienst().DoppelteZusammenfuehren();
            if (geaendert.Count > 0)
                Meldung.Info($"{geaendert.Count} doppelte Adresse(n) zusammengeführt:\n"
                    + string.Join("\n", geaendert.Select(k => k.Kundennummer + " " + k.Anzeigename))
                    + "\n\nDie BrataZa-Anmeldung steht jetzt bei der schon vorhandenen Adresse.");
        }
        catch (Exception ex) when (ex is InvalidOperationException or Microsoft.EntityFrameworkCore.DbUpdateException)
        {
            Meldung.Fehler("Doppelte Adressen konnten nicht zusammengeführt werden: " + ex.Message);
        }
    }

    /// <summary>
    /// Each call reads the settings twice and builds a new service from the private key and
    /// AnbieterToken stored there. No instance is kept between actions.
    /// </summary>
    private AnbieterDienst Dienst() => new(App.Db, AnbieterSchluessel.Privat(App.Db.HoleEinstellungen()),
                                            App.Db.HoleEinstellungen().AnbieterToken);

    private void Anzeigen()
    {
        // PlattformNachtragen runs on every refresh, before the installations are read.
        AnbieterDienst.PlattformNachtragen(App.Db);
        var liste = Dienst().Installationen().Select(k => new Zeile(k)).ToList();
        Liste.ItemsSource = liste;
        // Pending subscription orders are recognised only by WkStatus starting with "Abo
        // angefragt".
        var offen = liste.Count(z => z.Status.StartsWith("Abo angefragt"));
        UebersichtText.Text = $"{liste.Count} registrierte Installationen"
            + (offen > 0 ? $", davon {offen} mit neuer Abo-Bestellung (bitte freischalten)." : ".");
    }

    private async void Abholen_Click(object sender, RoutedEventArgs e)
    {
        Mouse.OverrideCursor = Cursors.Wait;
        try
        {
            // The wait cursor is cleared before any message box, so the box shows the normal
            // cursor. The error path below clears it as well.
            var uebernommen = await Dienst().AbholenAsync(new BrataZaServer(), App.Db.HoleEinstellungen().AnbieterToken);
            Mouse.OverrideCursor = null;
            // Registrations are counted by their Anmeldung.Art string. The merged count and each
            // extra clause appear in the summary only when greater than zero.
            var abos = uebernommen.Count(u => u.Anmeldung.Art == "Abo");
            var maus = uebernommen.Count(u => u.Anmeldung.Art == "Mac-Vormerkung");
            Meldung.Info(uebernommen.Count == 0 ? "Keine neuen Anmeldungen."
                : $"{uebernommen.Count} Anmeldungen übernommen ("
                + $"{uebernommen.Count(u => u.Neu)} neue Kunden"
                + $"{(uebernommen.Count(u => u.Zusammengefuehrt) > 0 ? $", {uebernommen.Count(u => u.Zusammengefuehrt)} davon waren schon als Adresse da und wurden dort eingetragen" : "")}"
                + (abos > 0 ? $", {abos} Abo-Bestellungen" : "")
                + (maus > 0 ? $", {maus} Vormerkungen für die Mac-Version" : "")
                + (maus > 0 ? ").\n\nMac-Interessenten benachrichtigen Sie später unter Mailing mit dem Haken „Nur Mac-Interessenten“." : ")."));
            // The list is rebuilt only after a successful fetch. After a failure the old listing
            // stays.
            Anzeigen();
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or InvalidOperationException or System.Text.Json.JsonException)
        {
            Mouse.OverrideCursor = null;
            Meldung.Fehler("Abholen hat nicht geklappt: " + ex.Message);
        }
    }

    /// <summary>
    /// With nothing selected, it shows a hint and returns null. Every caller then stops without
    /// doing anything.
    /// </summary>
    private Zeile? Gewaehlt()
    {
        if (Liste.SelectedItem is Zeile z) return z;
        Meldung.Info("Bitte zuerst einen Kunden in der Liste anklicken.");
        return null;
    }

    private async void Freischalten_Click(object sender, RoutedEventArgs e)
    {
        if (Gewaehlt() is not { } z) return;
        var dlg = new FreischaltDialog(z.K) { Owner = Window.GetWindow(this) };
        if (dlg.ShowDialog() != true) return;
        // An installation whose status starts with "Installation gesperrt" first has its e-mail
        // released on the block list. A failure there is only reported, and the new licence is
        // still issued.
        if (z.K.WkStatus.StartsWith("Installation gesperrt"))
            await Sperrliste(z, sperren: false);  // Freischalten hebt die Sperrung auf
        // Edition and end date come from the confirmed dialog. The returned code then goes through
        // Hochladen like every other code.
        var code = Dienst().Freischalten(z.K, dlg.Edition, dlg.Bis);
        await Hochladen(z, code, "Freigeschaltet. Das Programm des Kunden holt die Freischaltung beim nächsten Start selbst ab.\n\n" +
                               "Der Code liegt außerdem in der Zwischenablage, falls Sie ihn per E-Mail schicken möchten.");
    }

    private async void Aussetzen_Click(object sender, RoutedEventArgs e)
    {
        if (Gewaehlt() is not { } z) return;
        // Without an installation id there is nothing to upload to, so suspending is refused
        // before the confirmation question.
        if (z.K.WkInstallationsId == "") { Meldung.Info("Dieser Kunde hat sich nicht aus BrataZa registriert."); return; }
        if (!Meldung.Frage($"Freischaltung von „{z.K.Anzeigename}“ wegen offener Zahlung aussetzen?\n\n" +
                           "Beim nächsten Abgleich (spätestens nach 12 Stunden mit Internet) kann der Kunde keine neuen Rechnungen, " +
                           "Angebote, Briefe usw. mehr anlegen. Seine bisherigen Daten kann er weiter ansehen, drucken und sichern.\n\n" +
                           "Aufheben: einfach wieder „Freischalten …“.")) return;
        // The code returned by Sperren is handled like a licence: it goes to the clipboard, is
        // uploaded, and then the list is refreshed.
        await Hochladen(z, Dienst().Sperren(z.K), "Die Freischaltung ist ausgesetzt. Das Programm des Kunden übernimmt das beim nächsten Abgleich.");
    }

    private async void Sperren_Click(object sender, RoutedEventArgs e)
    {
        if (Gewaehlt() is not { } z) return;
        if (z.K.WkInstallationsId == "") { Meldung.Info("Dieser Kunde hat sich nicht aus BrataZa registriert."); return; }
        if (!Meldung.Frage($"Die Installation von „{z.K.Anzeigename}“ komplett sperren?\n\n" +
                           "Beim nächsten Abgleich (spätestens nach 12 Stunden mit Internet) zeigt BrataZa dort nur noch einen Sperrhinweis. " +
                           "Der Nutzer kann seine Daten noch sichern, sonst nichts mehr. Seine E-Mail-Adresse kommt auf die Sperrliste " +
                           "und bekommt auch bei einer Neuinstallation keinen Bestätigungscode mehr.\n\n" +
                           "Ältere Programmversionen (vor 1.7.2) können nur keine neuen Belege mehr anlegen.\n\n" +
                           "Aufheben: einfach wieder „Freischalten …“.")) return;
        // The block list entry is written before the blocking code is created. If that call fails,
        // only an error is shown and the code is still uploaded.
        await Sperrliste(z, sperren: true);
        await Hochladen(z, Dienst().KomplettSperren(z.K), "Die Installation ist gesperrt. Das Programm übernimmt das beim nächsten Abgleich.");
    }

    /// <summary>E-Mail-Adresse auf die Sperrliste setzen bzw. dort wieder freigeben.</summary>
    private async Task Sperrliste(Zeile z, bool sperren)
    {
        try
        {
            // The cursor is set inside try. The catch clears it before its message box, and
            // finally clears it in every case.
            Mouse.OverrideCursor = Cursors.Wait;
            await new BrataZaServer().SperrlisteAsync(
                App.Db.HoleEinstellungen().AnbieterToken, z.K.WkInstallationsId, z.K.Email, sperren);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or InvalidOperationException)
        {
            Mouse.OverrideCursor = null;
            Meldung.Fehler((sperren ? "Die Sperrliste" : "Die Freigabe auf der Sperrliste")
                + " konnte nicht auf brataza.de gespeichert werden: " + ex.Message);
        }
        finally { Mouse.OverrideCursor = null; }
    }

    private async Task Hochladen(Zeile z, string code, string erfolg)
    {
        // The code goes to the clipboard before the upload, so it is still available when the
        // upload fails, as the error text tells the operator.
        Clipboard.SetText(code);
        Mouse.OverrideCursor = Cursors.Wait;
        try
        {
            await new BrataZaServer().LizenzAblegenAsync(App.Db.HoleEinstellungen().AnbieterToken, z.K.WkInstallationsId, code);
            Mouse.OverrideCursor = null;
            Meldung.Info(erfolg);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or InvalidOperationException)
        {
            Mouse.OverrideCursor = null;
            Meldung.Fehler("Der Code ist erstellt und liegt in der Zwischenablage, konnte aber nicht auf brataza.de abgelegt werden: " + ex.Message
                + "\n\nSchicken Sie ihn dem Kunden per E-Mail; er gibt ihn unter Einstellungen → „Freischaltcode eingeben …“ ein.");
        }
        // The list is rebuilt after both success and a caught failure.
        Anzeigen();
    }

    private void Kopieren_Click(object sender, RoutedEventArgs e)
    {
        if (Gewaehlt() is not { } z) return;
        // An empty WkLizenzcode means there is nothing to copy, so the clipboard is left
        // untouched.
        if (z.K.WkLizenzcode == "") { Meldung.Info("Dieser Kunde ist noch nicht freigeschaltet."); return; }
        Clipboard.SetText(z.K.WkLizenzcode);
        Meldung.Info("Der Freischaltcode liegt in der Zwischenablage.");
    }

    private void Kunde_Click(object sender, RoutedEventArgs e)
    {
        // Uses Gewaehlt, so a hint appears when no row is selected.
        if (Gewaehlt() is { } z) _fenster.ZeigeKunde(z.K.Id);
    }

    private void Liste_DoubleClick(object sender, MouseButtonEventArgs e)
    {
        // Unlike the button, a double-click with no row selected does nothing and shows no hint.
        if (Liste.SelectedItem is Zeile z) _fenster.ZeigeKunde(z.K.Id);
    }
}
