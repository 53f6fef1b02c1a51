/*
 * Part of the mailing page that builds the rows of the recipient list, fills or clears image
 * slots, checks a mailing before saving or sending, and saves it. Both image actions change a
 * MailBild, then call BausteineAufbauen and Veraendert. Pruefen stops at the first failed check,
 * shows a message and returns false. When sending, it also asks about empty image slots and about
 * mails larger than 3 MB.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using BrataZa.Core.Dienste;
using BrataZa.Core.Modelle;

namespace BrataZa.Mac;

public partial class MailingSeite : UserControl
{
    /// <summary>Eine Zeile der Empfängerliste: Haken, darunter Name und Adresse.</summary>
    private static readonly FuncDataTemplate<MailingEmpfaengerZeile> EmpfaengerZeileVorlage = new((_, _) =>
    {
        var name = new TextBlock();
        name.Bind(TextBlock.TextProperty, new Binding("Name"));

        var adresse = new TextBlock { FontSize = 11 };
        adresse.Classes.Add("Leise");
        adresse.Bind(TextBlock.TextProperty, new Binding("Email"));

        var zeile = new StackPanel();
        zeile.Children.Add(name);
        zeile.Children.Add(adresse);

        // The StackPanel with name and address is the checkbox content, so clicking the text also
        // toggles the checkbox.
        var haken = new CheckBox { Content = zeile };
        haken.Bind(ToggleButton.IsCheckedProperty, new Binding("Ausgewaehlt"));
        ToolTip.SetTip(haken, "Haken entfernen, wenn dieser Empfänger die Mail nicht bekommen soll.");
        return haken;
    });

    /// <summary>Legt das Hauptfoto eines ausgesuchten Artikels in den Bildplatz.</summary>
    private async void ArtikelFotoNehmen(MailBild bild)
    {
        // Holds the Bezeichnung of the last picked article that had no photo. A later successful
        // pick resets it, so the message appears only if the final pick lacked a photo.
        string? fehlt = null;
        await SuchDialog.ArtikelHinzufuegen(Fenster, artikel =>
        {
            var foto = ArtikelFotoHilfe.Hauptbild(App.Db, artikel.Id);
            if (foto is null) { fehlt = artikel.Bezeichnung; return; }
            fehlt = null;
            bild.Daten = foto.Daten;
            // After one photo is taken, this closes the most recently opened SuchDialog owned by
            // the window, which ends the search.
            Fenster.OwnedWindows.OfType<SuchDialog>().LastOrDefault()?.Close();
        }, false);
        if (fehlt != null)
            await Meldung.Info($"Zu „{fehlt}“ ist kein Foto hinterlegt.", "BrataZa");
        // Runs even when no article was picked or no photo was found.
        BausteineAufbauen();
        Veraendert();
    }

    /// <summary>Leert den Bildplatz wieder.</summary>
    private void BildEntfernen(MailBild bild)
    {
        bild.Daten = null;
        BausteineAufbauen();
        Veraendert();
    }

    private static void BildLinkSetzen(MailBild bild, string t) => bild.Link = t;

    /// <summary>
    /// Prüft Betreff und Inhalt; beim Senden wird zusätzlich vor leeren Bildplätzen und
    /// zu großen Mails gewarnt.
    /// </summary>
    private async Task<bool> Pruefen(bool senden)
    {
        if (T(BetreffFeld).Trim() == "")
        {
            await Meldung.Info("Bitte einen Betreff eingeben.", "BrataZa");
            BetreffFeld.Focus();
            return false;
        }

        if (!_mailing.MitBildern)
        {
            // {Anrede} is removed before counting, so the placeholder alone never passes. For
            // example, "{Anrede}, hallo" leaves ", hallo", which has 7 characters and is rejected.
            if (T(TextFeld).Replace("{Anrede}", "").Trim().Length < 20)
            {
                await Meldung.Info("Bitte noch einen Text schreiben.", "BrataZa");
                TextFeld.Focus();
                return false;
            }
            return true;
        }

        // In block mode, at least one heading, text or quote block must have non-blank text. Image
        // blocks alone are not enough.
        if (!_bausteine.Any(b => (b.Art is BausteinArt.Ueberschrift or BausteinArt.Text or BausteinArt.Zitat)
                                 && b.Text.Trim() != ""))
        {
            await Meldung.Info("Bitte noch eine Überschrift oder einen Text einsetzen.", "BrataZa");
            return false;
        }

        var leer = MailGestaltung.LeereBilder(_bausteine);
        if (senden && leer > 0
            && !await Meldung.Frage(leer == 1
                    ? "Ein Bildplatz ist noch leer; er fällt in der Mail einfach weg. Trotzdem senden?"
                    : $"{leer} Bildplätze sind noch leer; sie fallen in der Mail einfach weg. Trotzdem senden?",
                "Trotzdem senden", "Abbrechen", "BrataZa"))
            return false;

        // Converts bytes to megabytes. For example, 4,194,304 bytes gives 4.0, which is above 3
        // and triggers the question.
        var megabyte = MailGestaltung.Groesse(_bausteine, _firma) / 1024d / 1024d;
        // Here a true answer from Meldung.Frage means "Weniger Bilder nehmen" and cancels. In the
        // empty-slot question above, a true answer continues.
        if (senden && megabyte > 3
            && await Meldung.Frage($"Die Mail ist mit allen Bildern etwa {megabyte:N1} MB groß. Manche Postfächer nehmen so große Mails nicht an, "
                                   + "und der Versand dauert länger.\n\nLieber erst weniger Bilder nehmen?",
                "Weniger Bilder nehmen", "Trotzdem senden", "BrataZa"))
            return false;

        return true;
    }

    /// <summary>Speichert den Entwurf oder die Vorlage; ein Entwurf braucht einen Betreff.</summary>
    private async Task<bool> Speichern()
    {
        // Only a draft needs a subject; a template (Vorlage) can be saved without one.
        if (T(BetreffFeld).Trim() == "" && _mailing.Art == MailingArt.Entwurf)
        {
            await Meldung.Info("Bitte zuerst einen Betreff eingeben; unter diesem Namen steht der Entwurf in der Liste.", "BrataZa");
            BetreffFeld.Focus();
            return false;
        }

        _mailings.Speichern(Aktuell());
        // Stand() is stored in _gespeichert right after saving, as the state that was last saved.
        _gespeichert = Stand();
        EditorKopf();
        StandText.Text = (_mailing.Art == MailingArt.Vorlage ? "Vorlage gespeichert" : "Entwurf gespeichert")
                         + $" um {DateTime.Now:HH:mm} Uhr.";
        return true;
    }
}
