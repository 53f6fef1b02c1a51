/*
 * Runs the settings page's test-mail button. Unsaved changes are saved first, and nothing happens
 * if saving fails. The mail goes to the company address, or to the SMTP user name if that address
 * is blank. The button stays disabled while sending, and the outcome is written to the status
 * text.
 */
using System;
using Avalonia.Controls;
using Avalonia.Layout;
using BrataZa.Core.Dienste;
using BrataZa.Core.Druck;
using BrataZa.Core.Modelle;

namespace BrataZa.Mac;

public partial class EinstellungenSeite : UserControl
{
    private async void Testmail_Click(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        // Short-circuit: without pending changes, Speichern is never called; with changes, a false
        // result from Speichern ends the handler silently.
        if (!HatAenderungen() || await Speichern())
        {
            // Settings are read again after the save, so the check below sees what was just
            // stored.
            var echt = _db.HoleEinstellungen();
            // A blank or whitespace-only company address falls back to the SMTP user name, which
            // may itself be empty.
            var an = _db.HoleFirma().Email.Trim() != "" ? _db.HoleFirma().Email.Trim() : echt.SmtpBenutzer.Trim();
            if (!echt.DirektVersand)
                TestmailText.Text = "Bitte zuerst Server und Benutzername eintragen.";
            else
            {
                // The button is disabled before the first await, so a second click cannot start a
                // parallel send.
                TestmailKnopf.IsEnabled = false;
                TestmailText.Text = "Sende an " + an + " …";
                try
                {
                    // A non-null string from SendenAsync is shown as it is; only a null result
                    // produces the success text.
                    TestmailText.Text = await MailZugangMac.SendenAsync(an,
                            "Testmail aus BrataZa", "Diese E-Mail kommt direkt aus BrataZa. Der Versand funktioniert.")
                        ?? $"Gesendet an {an}. Bitte im Posteingang nachsehen.";
                }
                catch (Exception fehler) { TestmailText.Text = "Nicht gesendet: " + MailZugangMac.FehlerText(fehler); }
                finally { TestmailKnopf.IsEnabled = true; }
            }
        }
    }
}
