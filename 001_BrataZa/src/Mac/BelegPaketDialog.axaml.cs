/*
 * Lets the user choose a month range, shows how many receipts in the inbox fall into it and how
 * many still lack details, and then builds an accountant package through BelegeingangDienst into a
 * chosen folder. The constructor fills both month lists, preselects the given month and loads the
 * last target folder and options from the settings. Creating the package first saves those choices
 * and then stores the result in _ergebnis. Only after that do the buttons for opening the folder
 * and mailing the ZIP become usable.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;
using BrataZa.Core.Dienste;
using BrataZa.Core.Modelle;

namespace BrataZa.Mac;

public partial class BelegPaketDialog : Window
{
    /// <summary>
    /// One service instance, built from the app database and data folder, serves both the live
    /// count and the package creation.
    /// </summary>
    readonly BelegeingangDienst _dienst = new(App.Db, App.Datenordner);
    /// <summary>
    /// Stays null until a package was created successfully; the open and mail handlers do nothing
    /// while it is null.
    /// </summary>
    PaketErgebnis? _ergebnis;
    /// <summary>
    /// Becomes true only at the end of the constructor, so selection events raised while the lists
    /// are being filled skip counting; the constructor then counts once itself.
    /// </summary>
    readonly bool _bereit;

    /// <summary>
    /// The default constructor preselects the first day of the current month.
    /// </summary>
    public BelegPaketDialog() : this(new DateOnly(DateTime.Today.Year, DateTime.Today.Month, 1)) { }

    public BelegPaketDialog(DateOnly monat)
    {
        InitializeComponent();

        // Monatsliste: der aktuelle Monat und die 35 davor, dazu der übergebene Monat, falls er fehlt
        var heute = DateOnly.FromDateTime(DateTime.Today);
        var monate = Enumerable.Range(0, 36)
            .Select(i => new BelegPaketMonat(new DateOnly(heute.Year, heute.Month, 1).AddMonths(-i)))
            .ToList();
        // A month outside the 36-entry range is appended at the end, so in that case the list is
        // no longer in date order.
        if (!monate.Any(m => m.Monat == monat)) monate.Add(new BelegPaketMonat(monat));
        VonFeld.ItemsSource = monate;
        BisFeld.ItemsSource = monate;
        var von = VonFeld;
        var bis = BisFeld;
        // First cannot fail here, because the month was added just above if it was missing.
        var aktuellerMonat = monate.First(m => m.Monat == monat);
        // Both fields point to the same entry, so the initial range is exactly one month.
        von.SelectedItem = bis.SelectedItem = aktuellerMonat;

        // Vorbelegung mit dem letzten Ziel
        var e = App.Db.HoleEinstellungen();
        var dokumente = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
        // If no documents folder is known, the user profile is used as the base instead.
        if (dokumente == "") dokumente = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        // An empty PaketZiel means there is no earlier choice, so a subfolder of the documents
        // folder is suggested.
        ZielFeld.Text = e.PaketZiel != "" ? e.PaketZiel : System.IO.Path.Combine(dokumente, "BrataZa Steuerberater");
        AusgangFeld.IsChecked = e.PaketMitAusgang;
        SammelFeld.IsChecked = e.PaketSammelPdf;
        _bereit = true;
        Zaehlen();
    }

    // ---- Zeitraum und Zählung ----

    /// <summary>Gewählter Zeitraum als Monatsgrenzen. Von und Bis werden getauscht, falls Bis vor Von liegt.</summary>
    (DateOnly von, DateOnly bis) Zeitraum()
    {
        // Without a selection, Von falls back to the current month and Bis falls back to Von.
        var v = (VonFeld.SelectedItem as BelegPaketMonat)?.Monat ?? new DateOnly(DateTime.Today.Year, DateTime.Today.Month, 1);
        var b = (BisFeld.SelectedItem as BelegPaketMonat)?.Monat ?? v;
        if (b < v) (v, b) = (b, v);
        // Example: Von March and Bis January are swapped to January 1 to March 31, since March 1
        // plus one month minus one day gives March 31.
        return (v, b.AddMonths(1).AddDays(-1));
    }

    void Zeitraum_Changed(object? sender, SelectionChangedEventArgs e) { if (_bereit) Zaehlen(); }

    void Zaehlen()
    {
        var (von, bis) = Zeitraum();
        var belege = _dienst.Liste(von, bis);
        // A receipt counts as incomplete when Pruefen reports at least one problem for it.
        var unvollstaendig = belege.Count(b => BelegeingangDienst.Pruefen(b).Count > 0);
        ZaehlText.Text = $"Im Zeitraum: {belege.Count} Beleg{(belege.Count == 1 ? "" : "e")} im Belegeingang"
            + (unvollstaendig > 0 ? $", davon {unvollstaendig} mit fehlenden Angaben (bitte vorher ergänzen)" : "")
            + ".";
    }

    // ---- Ordner und Erstellen ----

    async void Ordner_Click(object? sender, RoutedEventArgs e)
    {
        // Der Ordner aus dem Feld ist beim neuen Auswählen der Startordner, sofern er existiert.
        var vorhandenerOrdner = (ZielFeld.Text ?? "").Trim();
        // A start location is only looked up for a folder that exists; otherwise the picker gets
        // null.
        var startOrt = Directory.Exists(vorhandenerOrdner) ? await this.StorageProvider.TryGetFolderFromPathAsync(vorhandenerOrdner) : null;
        var ordner = await this.StorageProvider.OpenFolderPickerAsync(new FolderPickerOpenOptions
        {
            Title = "Ordner für das Paket wählen",
            AllowMultiple = false,
            SuggestedStartLocation = startOrt
        });
        if (ordner.Count > 0)
        {
            // A picked folder without a local path leaves the field unchanged.
            var pfad = ordner[0].TryGetLocalPath();
            if (pfad != null) ZielFeld.Text = pfad;
        }
    }

    async void Erstellen_Click(object? sender, RoutedEventArgs e)
    {
        var zielOrdner = (ZielFeld.Text ?? "").Trim();
        try
        {
            // The empty case goes through the same catch as every other failure, so the user sees
            // one kind of message.
            if (zielOrdner == "") throw new InvalidOperationException("Bitte einen Ordner wählen.");
            Directory.CreateDirectory(zielOrdner);                 // Ordner, der noch nicht existiert, wird angelegt

            // Auswahl für das nächste Mal merken
            var einstellungen = App.Db.HoleEinstellungen();
            einstellungen.PaketZiel = zielOrdner;
            einstellungen.PaketMitAusgang = AusgangFeld.IsChecked == true;
            einstellungen.PaketSammelPdf = SammelFeld.IsChecked == true;
            // Settings are saved before the package is built, so the choices are kept even if
            // creation fails.
            App.Db.SaveChanges();

            var (von, bis) = Zeitraum();
            _ergebnis = _dienst.PaketErstellen(von, bis, zielOrdner,
                sammelPdf: SammelFeld.IsChecked == true,
                mitAusgang: AusgangFeld.IsChecked == true);
        }
        catch (Exception ex)
        {
            // The early return leaves the input panel visible, so the user can correct the input
            // and try again.
            await Meldung.Info("Das Paket konnte nicht erstellt werden: " + ex.Message, "BrataZa");
            return;
        }

        // Ergebnis anzeigen, Schalter tauschen
        var r = _ergebnis!;
        ErgebnisText.Text = $"✓ Paket erstellt: {r.Ausgang} Ausgangsrechnung(en), {r.Eingang} Eingangsrechnung(en), " +
                            $"{r.Belege} Beleg(e), {r.Kontoauszuege} Kontoauszug/-auszüge.\n\n" +
                            $"Ordner: {r.Ordner}\nZIP-Datei: {r.Zip}" +
                            (r.Hinweise.Count > 0 ? "\n\nBitte beachten:\n" + string.Join("\n", r.Hinweise) : "");
        // The input is swapped for the result view, so a second package cannot be started from
        // this dialog.
        ErgebnisBand.IsVisible = OrdnerOeffnenKnopf.IsVisible = MailKnopf.IsVisible = true;
        EingabePanel.IsVisible = ErstellenKnopf.IsVisible = false;
        SchliessenKnopf.IsDefault = true;                          // Enter schließt jetzt
    }

    // ---- Nachher ----

    static void Starten(params string[] argumente)
    {
        // In self-test mode no external program is started.
        if (App.Selbsttest) return;
        // On macOS all arguments go to open; elsewhere only the last argument is opened through
        // the shell.
        if (OperatingSystem.IsMacOS()) System.Diagnostics.Process.Start("open", argumente);
        else System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(argumente[^1]) { UseShellExecute = true });
    }

    async void OrdnerOeffnen_Click(object? sender, RoutedEventArgs e)
    {
        if (_ergebnis == null) return;
        try { Starten(_ergebnis.Ordner); }
        catch (Exception err) when (err is System.ComponentModel.Win32Exception or InvalidOperationException)
        { await Meldung.Info(err.Message, "BrataZa"); }
    }

    async void Mail_Click(object? sender, RoutedEventArgs e)
    {
        if (_ergebnis == null) return;
        var groesse = new FileInfo(_ergebnis.Zip).Length;
        // Above 15,000,000 bytes the user is asked first; for example, 18,400,000 bytes is shown
        // as 18.4 MB, and choosing Abbrechen ends the handler.
        if (groesse > 15_000_000
            && !await Meldung.Frage($"Die ZIP-Datei ist {groesse / 1_000_000.0:N1} MB groß. Viele E-Mail-Postfächer " +
                "nehmen nur bis etwa 20 MB an. Trotzdem per E-Mail senden?", "Trotzdem senden", "Abbrechen", "BrataZa")) return;
        // For a folder named "Belege X", the label X is used in the subject and the text.
        var monatsname = System.IO.Path.GetFileName(_ergebnis.Ordner).Replace("Belege ", "");
        var firma = App.Db.HoleFirma();
        // The recipient is left empty, and the ZIP is the only attachment.
        await MailFenster.MitDateiSenden(this, "", "Belege " + monatsname + " – " + firma.Name,
            "Guten Tag,\n\nanbei die Belege für " + monatsname + ": Ausgangsrechnungen, Eingangsrechnungen, Belege " +
                "und Kontoauszüge mit Übersichtsliste.\n\n" + Gruss.Email(firma),
            [_ergebnis.Zip]);
    }

    /// <summary>
    /// Closing works the same before and after creation.
    /// </summary>
    void Schliessen_Click(object? sender, RoutedEventArgs e) => Close();
}
