using System.Windows;
using System.Windows.Controls;
using Microsoft.EntityFrameworkCore;
using BrataZa.Core.Dienste;
using BrataZa.Core.Modelle;

namespace BrataZa.App.Seiten;

// Eine Zeile in der Empfängerliste der Rundmail; neu angelegt ist sie ausgewählt.
public class RundmailEmpfaenger
{
    public RundmailEmpfaenger(Kunde kunde)
    {
        Kunde = kunde;
        // New recipients start selected, so a mail goes to everyone unless they are unticked.
        Ausgewaehlt = true;
    }

    public Kunde Kunde { get; }
    public bool Ausgewaehlt { get; set; }
    /// <summary>
    /// Without a customer number, only the display name is shown, with no empty brackets.
    /// </summary>
    public string Name => Kunde.Kundennummer == "" ? Kunde.Anzeigename : Kunde.Anzeigename + "  (" + Kunde.Kundennummer + ")";
}
