using System.ComponentModel;
using BrataZa.Core.Modelle;

namespace BrataZa.Mac;

/// <summary>
/// Eine Zeile der Empfängerliste eines Mailings: der Kunde und ob er die Mail bekommt.
/// Jede Änderung der Auswahl meldet sich beim Besitzer der Liste.
/// </summary>
public class MailingEmpfaengerZeile : INotifyPropertyChanged
{
    private readonly Action _geaendert;
    private bool _ausgewaehlt;

    public MailingEmpfaengerZeile(Kunde kunde, Action geaendert)
    {
        _geaendert = geaendert;
        // A new row starts selected, so every customer receives the mail until unticked.
        _ausgewaehlt = true;
        Kunde = kunde;
    }

    public Kunde Kunde { get; }

    public string Name => Kunde.Kundennummer != ""
        ? Kunde.Anzeigename + "  (" + Kunde.Kundennummer + ")"
        : Kunde.Anzeigename;

    public string Email => Kunde.Email;

    public bool Ausgewaehlt
    {
        get => _ausgewaehlt;
        set
        {
            // Assigning the unchanged value raises neither PropertyChanged nor the owner callback.
            if (_ausgewaehlt == value)
            {
                return;
            }
            _ausgewaehlt = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Ausgewaehlt)));
            // The owner is told after bound views, on every real change.
            _geaendert();
        }
    }

    public event PropertyChangedEventHandler? PropertyChanged;
}
