using System.Globalization;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media.Imaging;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using BrataZa.Core.Modelle;
using BrataZa.Core.Dienste;

namespace BrataZa.Mac;

/// <summary>
/// Die Artikelseite: Preisrechner, Metalle, Steine, Anzeige der Vorschau.
/// </summary>
public partial class ArtikelSeite : UserControl
{
    /// <summary>
    /// A fixed culture keeps amounts independent of the system locale, e.g. Geld(1234.5m) gives
    /// "1.234,50".
    /// </summary>
    private static readonly CultureInfo De = new("de-DE");
    private static readonly string[] Einheiten = { "Stk", "Std", "Min", "pauschal", "m", "lfm", "m²", "m³", "l", "kg", "t", "g", "ct", "Paar", "Pak", "Gebinde" };
    // 19/7/0 — die drei gesetzlichen Sätze in Deutschland.
    private static readonly decimal[] MwStSaetze = { 19m, 7m, 0m };
    // Der gewählte Zeitraum des Verkaufsblocks bleibt über Artikel hinweg erhalten.
    private static int _verkaufZeitraum = 1;

    // ───── die Vorschau wird lebendig ─────

    private void TextGeaendert(object? _, TextChangedEventArgs e) => VorschauSpaeter();

    // Karatpreis und Karatgewicht setzen den Einkaufspreis.
    private void KaratGeaendert(object? _, TextChangedEventArgs e) => SteinEinkaufSetzen(KaratFeld);
    private void KaratPreisGeaendert(object? _, TextChangedEventArgs e) => SteinEinkaufSetzen(KaratPreisFeld);

    /// <summary>
    /// A factor written by EndkundeUebernehmen arrives while FaktorFeld has no focus, so that wish
    /// survives.
    /// </summary>
    private void FaktorGeaendert(object? _, TextChangedEventArgs e)
    {
        // Wer den Faktor selbst tippt, verwirft den gewünschten Endkundenpreis.
        if (FaktorFeld.IsKeyboardFocusWithin)
            _endkundeWunsch = null;
    }

    /// <summary>
    /// Selection changes also lead to a delayed preview.
    /// </summary>
    private void AufAendern(object? _, SelectionChangedEventArgs e) => VorschauSpaeter();

    private void ComboTextGeaendert(object? _, AvaloniaPropertyChangedEventArgs e)
    {
        // This handler sees every property change; only Text changes matter.
        if (e.Property == ComboBox.TextProperty)
            VorschauSpaeter();
    }

    /// <summary>
    /// Passing true keeps the typed text in the field if no factor can be derived.
    /// </summary>
    private void AufZuende(object? _, System.EventArgs e)
    {
        // The pending delayed takeover is cancelled so it cannot run again after this one.
        _endkundeTimer.Stop();
        // Steht der Fokus noch im Endkundenfeld, wird der getippte Wert übernommen.
        if (EndkundeFeld.IsKeyboardFocusWithin) EndkundeUebernehmen(true);
    }

    // Nur wer wirklich im Endkundenfeld tippt, stößt die verzögerte Neuberechnung an.
    private void EndkundeGeaendert(object? _, TextChangedEventArgs e)
    {
        // Text written by the code while the field has no focus must not restart the delay.
        if (!EndkundeFeld.IsKeyboardFocusWithin) return;
        // Stopping before starting restarts the delay, so the recalculation runs only once typing
        // pauses.
        _endkundeTimer.Stop();
        _endkundeTimer.Start();
    }

    // ───── der Preisrechner ─────

    /// <summary>
    /// Das Geld, wie das Geschäft es zeigt: zwei Nachkommastellen, deutsches Komma.
    /// </summary>
    internal static string Geld(decimal d) => d.ToString("N2", De);

    /// <summary>
    /// Was im Feld steht — leer heißt leer, nicht Null. Unlesbares wird als Fehler vermerkt.
    /// </summary>
    private static decimal? ZahlOder(TextBox feld, string name, ref Pruefsatz a)
    {
        var t = T(feld);
        // A blank field gives null with no error, so blank stays apart from 0.
        if (t == "") return null;
        var n = Zahl(feld);
        if (n != null) return n;
        // Unreadable text also returns null, so a caller can tell it from blank only by the
        // message added to a.fehler.
        a.fehler.Add($"{name} ist keine gültige Zahl.");
        return null;
    }

    /// <summary>
    /// The focus call is queued on the UI thread so it runs after the attach handling has finished.
    /// </summary>
    private void BahnAlsAnzeige(object? _, VisualTreeAttachmentEventArgs e)
        => Avalonia.Threading.Dispatcher.UIThread.Post(() => { BezeichnungFeld.Focus(); BezeichnungFeld.SelectAll(); });

    /// <summary>Wie beim Öffnen: Cursor ins Bezeichnungsfeld und ganz markieren, gleich losschreiben.</summary>
    private void CursorInsBezeichnungFeld()
    {
        BezeichnungFeld.Focus();
        // Selecting all lets the first keystroke replace the designation.
        BezeichnungFeld.SelectAll();
    }
}

/// <summary>Die bei einer Prüfung der Eingaben gesammelten Fehler.</summary>
internal struct Pruefsatz
{
    /// <summary>
    /// A default Pruefsatz leaves fehler null, so the list has to be assigned before ZahlOder
    /// reports into it.
    /// </summary>
    public List<string> fehler;
}
