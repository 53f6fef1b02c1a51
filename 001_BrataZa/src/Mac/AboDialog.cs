/*
 * Lists subscription invoices in a modal Avalonia window as an editable grid of Zeile rows, each
 * wrapping an Abo record from the shared App.Db context. Each edit to a row is saved at once and
 * then refreshes the due count and totals. Laden rebuilds the rows from AboDienst, and SummeZeigen
 * keeps the footer text and the create button in step with the number of due invoices. Erstellen
 * creates every due invoice and archives a PDF per invoice. It then offers to e-mail them to
 * customers with a usable address and to open the rest for preview. Vorlage closes the window so
 * that Zeigen can hand the template invoice back to the caller.
 */
using System.ComponentModel;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using BrataZa.Core.Daten;
using BrataZa.Core.Dienste;
using BrataZa.Core.Druck;
using BrataZa.Core.Modelle;

namespace BrataZa.Mac;

/// <summary>
/// Abo-Rechnungen: eine Vorlage-Rechnung wird im eingestellten Abstand erneut
/// erstellt. Abstand, nächster Termin und Ende lassen sich in der Liste direkt
/// ändern; „Als Abo wiederholen …“ in der Rechnung legt das Abo an, indem diese
/// Ansicht mit dem neuen Abo aufgeht.
/// </summary>
public class AboDialog : Window
{
    /// <summary>Monatswerte für die Anzeige des Abstands.</summary>
    public static readonly AuswahlEintrag[] Abstaende =
    [
        new(1, "monatlich"),
        new(3, "vierteljährlich"),
        new(6, "halbjährlich"),
        new(12, "jährlich")
    ];

    /// <summary>
    /// The service works on App.Db, the same context that Zeile.Fertig saves, so grid edits reach
    /// AnzahlFaellig and RechnungenErstellen without a reload.
    /// </summary>
    private readonly AboDienst _dienst = new(App.Db);
    private readonly DataGrid _liste = BelegDialogHilfe.Tabelle(false);
    private readonly TextBlock _summe = new() { Margin = new Thickness(0, 8, 0, 0) };
    private readonly Border _hinweisBand;
    private readonly TextBlock _hinweisText = new() { TextWrapping = TextWrapping.Wrap };
    private readonly Button _vorlage = BelegDialogHilfe.Knopf("Vorlage-Rechnung öffnen",
        "Öffnet die Rechnung, nach deren Vorbild die Abo-Rechnungen erstellt werden.", false);
    private readonly Button _loeschen = BelegDialogHilfe.Knopf("Abo löschen",
        "Beendet dieses Abo. Schon erstellte Rechnungen bleiben erhalten.", false);
    private readonly Button _erstellen = BelegDialogHilfe.Knopf("Fällige Rechnungen erstellen",
        "Erstellt alle fälligen Abo-Rechnungen und schreibt sie fest. Bitte danach drucken oder per E-Mail versenden.", true);
    /// <summary>
    /// Laden replaces this list as a whole, and SummeZeigen reads it for the totals.
    /// </summary>
    private List<Zeile> _zeilen = [];
    /// <summary>
    /// Only Vorlage sets this, just before closing, so every other way of closing leaves it null
    /// for Zeigen to return.
    /// </summary>
    private Beleg? _oeffnen;

    /// <param name="neuesAboId">
    /// Abo, das soeben per „als Abo wiederholen“ angelegt wurde.
    /// </param>
    private AboDialog(int? neuesAboId)
    {
        BelegDialogHilfe.Einrichten(this, "Abo-Rechnungen", 1080, 600, 720, 420);

        // The band starts hidden and only Hinweis makes it visible, for non-empty text.
        _hinweisBand = new Border
        {
            IsVisible = false,
            Background = (IBrush)Application.Current!.FindResource("MessingTon")!,
            CornerRadius = new CornerRadius(4),
            Padding = new Thickness(12, 8),
            Margin = new Thickness(0, 0, 0, 8),
            Child = _hinweisText
        };

        BelegDialogHilfe.HakenSpalte(_liste, "aktiv", nameof(Zeile.Aktiv), 64);
        BelegDialogHilfe.Spalte(_liste, "Kunde", nameof(Zeile.Kunde), 0, false, null, true, 1);
        BelegDialogHilfe.Spalte(_liste, "Bezeichnung", nameof(Zeile.Bezeichnung), 0, false, null, false, 1);
        // The grid treats the column as read-only, but the ComboBox in each cell binds its
        // selection two-way to Zeile.Abstand, so picking an entry writes straight into the row and
        // saves without the grid's edit mode.
        _liste.Columns.Add(new DataGridTemplateColumn
        {
            Header = "Abstand",
            Width = new DataGridLength(140),
            IsReadOnly = true,
            CellTemplate = new FuncDataTemplate<Zeile>((_, _) => new ComboBox
            {
                ItemsSource = Abstaende,
                HorizontalAlignment = HorizontalAlignment.Stretch,
                BorderThickness = new Thickness(0),
                [!SelectingItemsControl.SelectedItemProperty] = new Binding(nameof(Zeile.Abstand)) { Mode = BindingMode.TwoWay }
            })
        });
        // Both date columns use the same two-way template approach as the interval column, through
        // DatumSpalte.
        _liste.Columns.Add(DatumSpalte("Nächste Rechnung", nameof(Zeile.Naechste), 145));
        _liste.Columns.Add(DatumSpalte("Ende (leer = unbefristet)", nameof(Zeile.Ende), 170));
        // The column shows formatted text but sorts on the decimal Betrag, so 9,00 sorts before
        // 10,00 instead of comparing strings.
        BelegDialogHilfe.Spalte(_liste, "Betrag", nameof(Zeile.BetragText), 90, true, null, true, 1).SortMemberPath = nameof(Zeile.Betrag);
        BelegDialogHilfe.Spalte(_liste, "erstellt", nameof(Zeile.Anzahl), 78, true, null, true, 1);
        BelegDialogHilfe.Spalte(_liste, "fällig", nameof(Zeile.Faellig), 66, true, null, true, 1);

        _liste.SelectionChanged += (_, _) => AuswahlGeaendert();
        _vorlage.Click += (_, _) => Vorlage();
        _loeschen.Click += (_, _) => Loeschen();
        _erstellen.Click += (_, _) => Erstellen();

        Button schliessen = BelegDialogHilfe.Knopf("Schließen", "Schließt das Fenster.");
        schliessen.IsCancel = true;
        schliessen.Click += (_, _) => Close();

        Content = BelegDialogHilfe.Rahmen(
            (BelegDialogHilfe.Titel("Abo-Rechnungen"), Dock.Top),
            (BelegDialogHilfe.Leise(
                "Ein Abo erstellt im eingestellten Abstand eine neue Rechnung mit den Positionen der " +
                "Vorlage-Rechnung. Neue Abos legen Sie an, indem Sie eine Rechnung öffnen und " +
                "„Als Abo wiederholen …“ klicken. Abstand, nächsten Termin und Ende können Sie hier " +
                "direkt in der Liste ändern."), Dock.Top),
            (_hinweisBand, Dock.Top),
            (BelegDialogHilfe.Fuss([_vorlage, _loeschen], [_erstellen, schliessen]), Dock.Bottom),
            (_summe, Dock.Bottom),
            (_liste, null));

        // With an ID, Laden selects and scrolls to the new row, and the hint appears only in that
        // case.
        Laden(neuesAboId);
        if (neuesAboId is not null)
            Hinweis("Das Abo ist angelegt. Bitte prüfen Sie den Abstand und den Termin der nächsten " +
                    "Rechnung. Jede Rechnung bekommt den Leistungszeitraum ab diesem Termin.");
    }

    /// <summary>
    /// Builds a column whose CalendarDatePicker binds its DateTime? SelectedDate two-way to pfad,
    /// which matches the DateTime? properties Naechste and Ende.
    /// </summary>
    private static DataGridTemplateColumn DatumSpalte(string kopf, string pfad, double breite) => new()
    {
        Header = kopf,
        Width = new DataGridLength(breite),
        IsReadOnly = true,
        CellTemplate = new FuncDataTemplate<Zeile>((_, _) => new CalendarDatePicker
        {
            HorizontalAlignment = HorizontalAlignment.Stretch,
            BorderThickness = new Thickness(0),
            [!CalendarDatePicker.SelectedDateProperty] = new Binding(pfad) { Mode = BindingMode.TwoWay }
        })
    };

    /// <summary>Öffnet den Dialog; liefert die Vorlage-Rechnung, die geöffnet werden soll (oder null).</summary>
    public static async Task<Beleg?> Zeigen(Window owner, int? neuesAboId)
    {
        // The await ends only when the modal window closes, and _oeffnen is read after that.
        AboDialog d = new(neuesAboId);
        await d.ShowDialog(owner);
        return d._oeffnen;
    }

    private void Laden(int? auswahl = null)
    {
        // Each row gets its amount computed once here and SummeZeigen as its change callback, so
        // any saved edit recalculates the footer.
        _zeilen = _dienst.Liste().Select(a => new Zeile(a, _dienst.Betrag(a), SummeZeigen)).ToList();
        _liste.ItemsSource = _zeilen;
        // With no ID, or an ID that is not in the list, no row is selected.
        Zeile? vorhanden = _zeilen.FirstOrDefault(z => z.A.Id == auswahl);
        if (vorhanden is not null)
        {
            _liste.SelectedItem = vorhanden;
            _liste.ScrollIntoView(vorhanden, null);
        }
        SummeZeigen();
    }

    private void SummeZeigen()
    {
        // The due count comes from the service, while the monthly average only covers active rows.
        int faellig = _dienst.AnzahlFaellig();
        List<Zeile> aktiv = _zeilen.Where(z => z.A.Aktiv).ToList();
        // Each amount is divided by its interval in months, with at least 1 to avoid a division by
        // zero; for example 120 € yearly plus 30 € quarterly gives 10 + 10 = 20,00 €.
        _summe.Text = _zeilen.Count == 0
            ? "Noch keine Abos."
            : $"{aktiv.Count} aktive Abos   ·   monatlich im Schnitt " +
              $"{aktiv.Sum(z => z.Betrag / Math.Max(1, z.A.IntervallMonate)).ToString("N2", De)} € brutto";
        _erstellen.Content = faellig switch
        {
            0 => "Keine Rechnung fällig",
            1 => "1 fällige Rechnung erstellen",
            _ => $"{faellig} fällige Rechnungen erstellen"
        };
        // With nothing due the button is disabled, and its label then says so.
        _erstellen.IsEnabled = faellig > 0;
        // Laden replaces ItemsSource, so the buttons that depend on the selection are re-checked
        // here.
        AuswahlGeaendert();
    }

    private void Hinweis(string text)
    {
        _hinweisText.Text = text;
        // Passing an empty string hides the band again.
        _hinweisBand.IsVisible = text != "";
    }

    private void AuswahlGeaendert() =>
        _vorlage.IsEnabled = _loeschen.IsEnabled = _liste.SelectedItem is Zeile;

    private void Vorlage()
    {
        // Nothing happens, and the window stays open, when no row is selected or the template
        // invoice is no longer found.
        if (_liste.SelectedItem is not Zeile z || App.Db.Belege.Find(z.A.VorlageBelegId) is not { } v)
            return;
        _oeffnen = v;
        Close();
    }

    private async void Loeschen()
    {
        if (_liste.SelectedItem is not Zeile z) return;
        if (!await Meldung.Frage(
                $"Abo „{z.A.Bezeichnung}“ für {z.Kunde} löschen?\n\n" +
                "Bereits erstellte Rechnungen bleiben erhalten. " +
                "Wenn Sie das Abo nur anhalten möchten, nehmen Sie stattdessen das Häkchen bei „aktiv“ weg.",
                "Löschen"))
            return;
        // Only the subscription is removed, and the confirmation text points to unticking "aktiv"
        // as the way to pause it instead.
        _dienst.Loeschen(z.A);
        Laden();
    }

    private async void Erstellen()
    {
        _liste.CommitEdit();   // zuletzt geändertes Feld übernehmen
        // This count is only used for the question; how many invoices are actually created comes
        // from the result of RechnungenErstellen.
        int faellig = _dienst.AnzahlFaellig();
        if (!await Meldung.Frage(
                $"{faellig} Abo-Rechnung{(faellig == 1 ? "" : "en")} jetzt erstellen?\n\n" +
                "Sie bekommen das heutige Rechnungsdatum, ihren Leistungszeitraum und eine " +
                "Rechnungsnummer und werden dabei festgeschrieben. Rechnungen mit Lastschrift " +
                "erscheinen danach unter „SEPA-Lastschriften einziehen“.",
                "Erstellen"))
            return;

        // The result carries the created invoices and, separately, text for each subscription that
        // failed.
        AboErgebnis ergebnis = _dienst.RechnungenErstellen();
        List<(Beleg R, string? Pdf)> erstellt = [];
        foreach (Beleg r in ergebnis.Rechnungen)
        {
            // If archiving fails, the invoice is still kept, with a null path, so it can be mailed
            // but is never opened or printed as a copy.
            try { erstellt.Add((r, App.Ausgabe.Archivieren(r))); }
            catch (Exception) { erstellt.Add((r, null)); }  // PDF fehlt dann.
        }
        // Reloading after creation shows the updated counts, the next dates and the button state.
        Laden();

        // The message names the first and last invoice number from the result list, e.g. "3
        // Rechnungen erstellt: A-1 bis A-3."
        string meldung = (ergebnis.Rechnungen.Count == 0
            ? "Es wurde keine Rechnung erstellt."
            : $"{ergebnis.Rechnungen.Count} Rechnung{(ergebnis.Rechnungen.Count == 1 ? "" : "en")} " +
              $"erstellt: {ergebnis.Rechnungen[0].Nummer}" +
              (ergebnis.Rechnungen.Count > 1 ? $" bis {ergebnis.Rechnungen[^1].Nummer}" : "") + ".");
        if (ergebnis.Fehler.Count > 0)
            meldung += "\n\nNicht erstellt:\n" + string.Join("\n", ergebnis.Fehler);
        Hinweis(meldung);

        // erstellt is empty only when no invoice was created, so the dialog just reports and
        // stops.
        if (erstellt.Count == 0)
        {
            await Meldung.Info(meldung);
            return;
        }

        // Per E-Mail senden, wenn der Kunde eine Adresse hat
        List<(Beleg R, string Email)> zielE = [];
        // Mailing is only offered when DirektVersand is set. Invoices without a customer are
        // skipped, and the stored address needs more than three characters and an '@', and is
        // trimmed.
        if (App.Db.HoleEinstellungen().DirektVersand)
            foreach ((Beleg r, _) in erstellt)
                if (r.KundeId is { } k)
                    if (App.Db.Kunden.Find(k)?.RechnungsEmail is { Length: > 3 } mail && mail.Contains('@'))
                        zielE.Add((r, mail.Trim()));
        // Holds the IDs that were mailed successfully, so they are excluded from the later preview
        // offer.
        HashSet<int> gesendet = [];
        if (zielE.Count > 0 &&
            await Meldung.Frage($"{meldung}\n\n{zielE.Count} davon jetzt per E-Mail an die Kunden senden?",
                                "Senden") == true)
        {
            // The window is disabled while mailing; a failure on one invoice is recorded and the
            // loop goes on with the next.
            IsEnabled = false;
            List<string> fehler = [];
            foreach ((Beleg r, string mail) in zielE)
                try
                {
                    string pdf = App.Ausgabe.PdfFuerEmail(r);
                    string? elektronisch = App.Ausgabe.ERechnungFuerEmail(r);
                    (string betreff, string text) = BelegAusgabe.Anschreiben(r, App.Db.HoleFirma(), elektronisch != null);
                    // The PDF is always attached; the e-invoice file only when ERechnungFuerEmail
                    // returns a path, and the same condition tells Anschreiben which letter text
                    // to use.
                    List<MailAnhang> anhaenge = [new(Path.GetFileName(pdf), await File.ReadAllBytesAsync(pdf))];
                    if (elektronisch != null)
                        anhaenge.Add(new(Path.GetFileName(elektronisch),
                            await File.ReadAllBytesAsync(elektronisch)));
                    await MailZugangMac.SendenAsync(mail, betreff, text, anhaenge);
                    // The send is logged only after SendenAsync has finished without an exception.
                    App.Ausgabe.EmailProtokollieren(r, mail, "direkt gesendet");
                    gesendet.Add(r.Id);
                }
                catch (Exception e) { fehler.Add($"{r.Nummer} an {mail}: {MailZugangMac.FehlerText(e)}"); }
            IsEnabled = true;

            // Kopie drucken, falls eingestellt
            if (App.Db.HoleEinstellungen().KopieDrucken)
                foreach (string pfad in erstellt.Where(x => gesendet.Contains(x.R.Id) && x.Pdf != null).Select(x => x.Pdf!))
                    BelegSeite.PdfOeffnen(pfad);

            Hinweis(meldung + $"\n\n{gesendet.Count} per E-Mail gesendet."
              + (fehler.Count > 0 ? "\nNicht gesendet:\n" + string.Join("\n", fehler) : ""));
        }

        // Die übrigen Rechnungen zum Drucken oder Versenden aufmachen
        List<string> pdfs = erstellt.Where(x => !gesendet.Contains(x.R.Id) && x.Pdf != null).Select(x => x.Pdf!).ToList();
        if (pdfs.Count > 0 &&
            await Meldung.Frage($"{pdfs.Count} Rechnung{(pdfs.Count == 1 ? "" : "en")} jetzt in der Vorschau " +
                                "öffnen, zum Drucken oder Versenden?", "Öffnen") == true)
            foreach (string pfad in pdfs)
            {
                // Each PDF is opened on its own, so a failure on one is reported and the others
                // still open.
                try { BelegSeite.PdfOeffnen(pfad); }
                catch (Exception e) { await Meldung.Info("Das PDF ließ sich nicht öffnen: " + e.Message); }
            }
    }

    /// <summary>
    /// Formats with a dot as thousands separator and a comma for decimals, e.g. 1234.5 becomes
    /// 1.234,50.
    /// </summary>
    private static readonly System.Globalization.CultureInfo De = new("de-DE");

    /// <summary>
    /// Eine Zeile der Abo-Liste. Abstand, nächster Termin und Ende lassen sich hier
    /// direkt ändern; nach jeder Änderung wird gespeichert.
    /// </summary>
    /// <param name="geaendert">Wird nach jeder Änderung aufgerufen, um die Summen neu zu zeigen.</param>
    public sealed class Zeile(Abo abo, decimal betrag, Action geaendert) : INotifyPropertyChanged
    {
        public Abo A { get; } = abo;
        public string Kunde => A.Kunde?.Anzeigename ?? "";
        public decimal Betrag { get; } = betrag;
        public string BetragText => Betrag.ToString("N2", De);
        public int Anzahl => A.AnzahlRechnungen;
        /// <summary>
        /// Counts the due periods up to today through AboDienst.Zeitraeume on every read, and gives
        /// an empty string for zero so the column stays blank.
        /// </summary>
        public string Faellig => (BrataZa.Core.Dienste.AboDienst.Zeitraeume(A, DateOnly.FromDateTime(DateTime.Today)).Count is var f && f > 0
            ? f.ToString()
            : "");

        public bool Aktiv
        {
            get => A.Aktiv;
            // The value is saved only when it actually changes, which avoids a write when the
            // binding sets the same value again.
            set { if (A.Aktiv != value) { A.Aktiv = value; Fertig(); } }
        }

        public string Bezeichnung
        {
            get => A.Bezeichnung;
            set
            {
                // A name that is empty or only blanks is ignored, so the old name stays.
                string t = (value ?? "").Trim();
                if (t == "" || t == A.Bezeichnung) return;
                A.Bezeichnung = t;
                Fertig();
            }
        }

        public AuswahlEintrag? Abstand
        {
            // Matches the interval against the table; any other month count gives null, and the
            // ComboBox then shows nothing.
            get => Abstaende.FirstOrDefault(x => (int)x.Wert! == A.IntervallMonate);
            set
            {
                // A cleared selection (null) and the unchanged interval are both ignored.
                if (value?.Wert is int m && m != A.IntervallMonate)
                {
                    A.IntervallMonate = m;
                    Fertig();
                }
            }
        }

        public DateTime? Naechste
        {
            // The date is shown at midnight; a null from the picker is ignored in the setter, so
            // the next date cannot be cleared.
            get => A.NaechsteRechnung.ToDateTime(TimeOnly.MinValue);
            set
            {
                if (value is { } d && DateOnly.FromDateTime(d) != A.NaechsteRechnung)
                {
                    A.NaechsteRechnung = DateOnly.FromDateTime(d);
                    Fertig();
                }
            }
        }

        public DateTime? Ende
        {
            get => A.Ende?.ToDateTime(TimeOnly.MinValue);
            set
            {
                // Unlike the next date, null is accepted here and stored as "no end"; only the
                // date part is kept.
                DateOnly? ende = value is { } d ? DateOnly.FromDateTime(d) : null;
                if (ende == A.Ende) return;
                A.Ende = ende;
                Fertig();
            }
        }

        private void Fertig()
        {
            // The whole context is saved first, then Faellig is announced as changed, and then the
            // callback recounts the totals after the change is stored.
            App.Db.SaveChanges();
            PropertyChanged?.Invoke(this, new(nameof(Faellig)));
            geaendert();
        }

        public event PropertyChangedEventHandler? PropertyChanged;
    }
}
