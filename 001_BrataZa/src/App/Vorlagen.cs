/*
 * Holds the template and product-group dialogs plus the row wrappers for editable document lines.
 * VorlagenDialog loads every calculation template into its own database context and edits those
 * tracked entities in place. Nothing is written until Speichern_Click validates the templates,
 * renumbers the rows and calls SaveChanges. WarengruppeDialog validates its input and stores a new
 * group through a separately opened context. Zeile and PositionZeile write grid edits straight
 * into a Belegposition and report them through PropertyChanged and Geaendert.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using Microsoft.EntityFrameworkCore;
using BrataZa.Core;
using BrataZa.Core.Daten;
using BrataZa.Core.Dienste;
using BrataZa.Core.Modelle;

namespace BrataZa.App;

/// <summary>
/// Pflegt die Kalkulationsvorlagen mit ihren Posten. Alle Änderungen gehen erst mit Speichern in die Datenbank.
/// </summary>
public partial class VorlagenDialog : Window
{
    /// <summary>
    /// The dialog owns this context. Everything loaded, added or removed stays tracked until
    /// SaveChanges, and the context is disposed on Closed, so closing without saving discards all
    /// edits.
    /// </summary>
    private readonly BrataZaDb _db = BrataZaDb.Oeffnen(BrataZaDb.StandardPfad());
    /// <summary>
    /// Mirrors _db.KalkVorlagen: each add or remove below touches both, so the list and the tracked
    /// set stay in step.
    /// </summary>
    private List<KalkVorlage> _vorlagen = [];
    /// <summary>
    /// Set while code fills NameFeld, so Name_TextChanged does not write that text back into a
    /// template.
    /// </summary>
    private bool _setzt;

    public VorlagenDialog()
    {
        InitializeComponent();
        Fensterplatz.Begleiten(this, "Vorlagen");
        // Posten are loaded eagerly with each template, because the grid and the copy logic work
        // on them in memory.
        _vorlagen = _db.KalkVorlagen.Include(v => v.Posten).OrderBy(v => v.Reihenfolge).ThenBy(v => v.Name).ToList();
        // Posten arrive in no guaranteed order, so they are sorted by Nr here; Schieben_Click and
        // Artikel_Click rely on list index matching position.
        foreach (var vorlage in _vorlagen)
            vorlage.Posten.Sort((a, b) => a.Nr.CompareTo(b.Nr));
        ListeZeigen(_vorlagen.FirstOrDefault());
        Closed += (_, _) => _db.Dispose();
    }

    private void ListeZeigen(KalkVorlage? auswahl)
    {
        // Resetting to null forces the list to rebuild even though the same list instance is
        // assigned again, so added or removed templates show up.
        VorlagenListe.ItemsSource = null;
        VorlagenListe.ItemsSource = _vorlagen;
        VorlagenListe.SelectedItem = auswahl;
    }

    private void Vorlagen_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Commits a half-edited row before ItemsSource switches, so the edit lands in the template
        // that was shown until now.
        PostenListe.CommitEdit(DataGridEditingUnit.Row, true);
        var vorlage = VorlagenListe.SelectedItem as KalkVorlage;
        PostenListe.ItemsSource = vorlage?.Posten;
        PostenListe.IsEnabled = vorlage != null;
        // beim Füllen des Namensfeldes schreibt Name_TextChanged nichts zurück
        _setzt = true;
        NameFeld.Text = vorlage?.Name ?? "";
        _setzt = false;
    }

    private void Name_TextChanged(object sender, TextChangedEventArgs e)
    {
        if (_setzt || VorlagenListe.SelectedItem is not KalkVorlage vorlage) return;
        // The name goes straight into the tracked entity. An empty name is allowed here and is
        // only rejected by Speichern_Click.
        vorlage.Name = NameFeld.Text.Trim();
        // Refresh is needed because KalkVorlage changes are not announced to the list.
        VorlagenListe.Items.Refresh();
    }

    private void Neu_Click(object sender, RoutedEventArgs e)
    {
        // Places the new template after the highest Reihenfolge: existing values 1, 3, 2 give 4,
        // and an empty list gives 1.
        var vorlage = new KalkVorlage { Name = "Neue Vorlage", Reihenfolge = (_vorlagen.Count == 0 ? 0 : _vorlagen.Max(x => x.Reihenfolge)) + 1 };
        _vorlagen.Add(vorlage);
        _db.KalkVorlagen.Add(vorlage);
        ListeZeigen(vorlage);
        NameFeld.Focus();
        NameFeld.SelectAll();
    }

    private void Kopieren_Click(object sender, RoutedEventArgs e)
    {
        if (VorlagenListe.SelectedItem is not KalkVorlage orginal) return;
        PostenListe.CommitEdit(DataGridEditingUnit.Row, true);
        // The copy gets new Posten objects without Id or Nr, so they are stored as new rows; Nr is
        // filled in when saving. The copy shares Reihenfolge with the original, so on the next
        // load the two are ordered by Name.
        var kopie = new KalkVorlage
        {
            Name = orginal.Name + " (Kopie)",
            Reihenfolge = orginal.Reihenfolge,
            Posten = [.. orginal.Posten.Select(p => new KalkVorlagePosten
            {
                Gruppe = p.Gruppe,
                Bezeichnung = p.Bezeichnung,
                Menge = p.Menge,
                Einheit = p.Einheit,
                Einzelpreis = p.Einzelpreis,
                Hinweis = p.Hinweis,
                ArtikelId = p.ArtikelId,
                Artikelnummer = p.Artikelnummer,
            })],
        };
        _vorlagen.Add(kopie);
        _db.KalkVorlagen.Add(kopie);
        ListeZeigen(kopie);
    }

    private void Loeschen_Click(object sender, RoutedEventArgs e)
    {
        if (VorlagenListe.SelectedItem is not KalkVorlage vorlage) return;
        if (!Meldung.Frage($"Vorlage „{vorlage.Name}“ löschen? Bestehende Kalkulationen bleiben erhalten.")) return;
        // The entity is only marked for deletion; the row disappears from the database at
        // SaveChanges.
        _vorlagen.Remove(vorlage);
        _db.KalkVorlagen.Remove(vorlage);
        ListeZeigen(_vorlagen.FirstOrDefault());
    }

    private void Schieben_Click(object sender, RoutedEventArgs e)
    {
        if (VorlagenListe.SelectedItem is not KalkVorlage vorlage) return;
        if (PostenListe.SelectedItem is not KalkVorlagePosten posten) return;
        PostenListe.CommitEdit(DataGridEditingUnit.Row, true);
        var von = vorlage.Posten.IndexOf(posten);
        // The button's Tag holds the step as text. For example, von 2 with Tag "-1" gives nach 1.
        var nach = von + int.Parse((string)((Button)sender).Tag);
        // The bounds check turns moving the first row up, or the last row down, into a no-op.
        if (von < 0 || nach < 0 || nach >= vorlage.Posten.Count) return;
        vorlage.Posten.RemoveAt(von);
        vorlage.Posten.Insert(nach, posten);
        // Renumbers 1-based after every move, so Nr always reflects list order.
        for (var i = 0; i < vorlage.Posten.Count; i++) vorlage.Posten[i].Nr = i + 1;
        PostenListe.Items.Refresh();
        PostenListe.SelectedItem = posten;
    }

    /// <summary>Fügt einen Artikel aus dem Stamm hinter dem gewählten Posten ein: Stunden, Minuten und Gramm mit Menge 0, alles andere mit Menge 1.</summary>
    private void Artikel_Click(object sender, RoutedEventArgs e)
    {
        if (VorlagenListe.SelectedItem is not KalkVorlage vorlage) return;
        PostenListe.CommitEdit(DataGridEditingUnit.Row, true);
        var stamm = new StammdatenDienst(_db);
        var dialog = new SuchDialog("Artikel für die Checkliste",
            text => Dialoge.ArtikelTreffer(stamm.SucheArtikel(text), false), "", "Artikelsuche") { Owner = this, InfoTitel = "Warengruppe", PreisTitel = Dialoge.PreisTitel(false) };
        if (dialog.ShowDialog() != true || dialog.Ergebnis is not Artikel artikel) return;
        var vorhanden = PostenListe.SelectedItem as KalkVorlagePosten;
        var posten = new KalkVorlagePosten
        {
            Gruppe = vorhanden?.Gruppe ?? "Material",
            ArtikelId = artikel.Id,
            Artikelnummer = artikel.Artikelnummer,
            Bezeichnung = artikel.Bezeichnung,
            Menge = artikel.Einheit is "Std" or "Min" or "g" ? 0 : 1,
            Einheit = artikel.Einheit,
            Einzelpreis = KalkulationDienst.Kosten(artikel, _db.HoleEinstellungen()),
        };
        // Inserts directly after the selected row, for example selected index 2 goes to 3, or at
        // the end when nothing is selected. A new row takes the selected row's Gruppe, or
        // "Material".
        var stelle = vorhanden != null ? vorlage.Posten.IndexOf(vorhanden) + 1 : vorlage.Posten.Count;
        vorlage.Posten.Insert(stelle, posten);
        for (var i = 0; i < vorlage.Posten.Count; i++) vorlage.Posten[i].Nr = i + 1;
        PostenListe.Items.Refresh();
        PostenListe.SelectedItem = posten;
    }

    private void Speichern_Click(object sender, RoutedEventArgs e)
    {
        PostenListe.CommitEdit(DataGridEditingUnit.Row, true);
        // Validation runs before anything is changed; on failure the message is shown and the
        // dialog stays open.
        if (_vorlagen.Any(v => string.IsNullOrWhiteSpace(v.Name)))
        {
            FehlerText.Text = "Jede Vorlage braucht einen Namen.";
            return;
        }
        foreach (var vorlage in _vorlagen)
        {
            // Drops rows without a Bezeichnung, such as blank rows added in the grid, and closes
            // the gaps in Nr.
            vorlage.Posten.RemoveAll(p => string.IsNullOrWhiteSpace(p.Bezeichnung));
            for (var i = 0; i < vorlage.Posten.Count; i++) vorlage.Posten[i].Nr = i + 1;
        }
        try
        {
            _db.SaveChanges();
        }
        catch (DbUpdateException ex)
        {
            // Shows the inner exception's message when there is one. The dialog stays open and the
            // tracked changes remain, so the user can retry.
            FehlerText.Text = ex.InnerException?.Message ?? ex.Message;
            return;
        }
        // Setting DialogResult closes the dialog with a positive result.
        DialogResult = true;
    }
}

/// <summary>
/// Legt eine neue Warengruppe an, auf Wunsch mit eigenem Kalkulationsfaktor und Aufschlag. Leer gelassen
/// gelten dafür die Standardwerte.
/// </summary>
public partial class WarengruppeDialog : Window
{
    /// <summary>
    /// Set only after a successful save; it stays null when the dialog is cancelled.
    /// </summary>
    public Warengruppe? Ergebnis { get; private set; }

    public WarengruppeDialog(decimal standardFaktor, decimal standardGkAufschlag)
    {
        InitializeComponent();
        Fensterplatz.Begleiten(this, "Warengruppe");
        GkAufschlagName.Text = $"Eigener Aufschlag für Geschäftskundenpreise in % (leer = Standard {standardGkAufschlag:0.#} %)";
        FaktorName.Text = $"Eigener Kalkulationsfaktor für Endkundenpreise (leer = Standard {standardFaktor:0.0#})";
        Loaded += (_, _) => NameFeld.Focus();
    }

    /// <summary>
    /// Empty text counts as valid and yields null, meaning the default applies. Text is parsed in
    /// German format ("2,5" gives 2.5). Negative values are rejected, and 0 only passes when
    /// nullErlaubt is set.
    /// </summary>
    private static bool Faktor(string text, out decimal? faktor, bool nullErlaubt = false)
    {
        faktor = null;
        if (text.Trim() == "") return true;
        if (!decimal.TryParse(text.Trim(), NumberStyles.Number, CultureInfo.GetCultureInfo("de-DE"), out var wert)
            || wert < 0 || (wert == 0 && !nullErlaubt)) return false;
        faktor = wert;
        return true;
    }

    private void Anlegen_Click(object sender, RoutedEventArgs e)
    {
        var name = NameFeld.Text.Trim();
        if (name == "")
        {
            FehlerText.Text = "Bitte einen Namen eintragen.";
            return;
        }
        // Loads all groups and compares names case-insensitively in memory, so "holz" is refused
        // when "Holz" exists.
        if (App.Db.Warengruppen.AsEnumerable().Any(w => string.Equals(w.Name, name, StringComparison.OrdinalIgnoreCase)))
        {
            FehlerText.Text = "Diese Warengruppe gibt es schon.";
            return;
        }
        if (!Faktor(FaktorFeld.Text, out var faktor))
        {
            FehlerText.Text = "Der Faktor muss eine Zahl größer als 0 sein, zum Beispiel 2,5.";
            return;
        }
        // The percent sign is stripped first, so "30 %" is read as 30. Unlike the factor, 0 is
        // accepted here.
        if (!Faktor(GkAufschlagFeld.Text.Replace("%", ""), out var gkAufschlag, nullErlaubt: true))
        {
            FehlerText.Text = "Der Aufschlag muss eine Zahl sein, zum Beispiel 30.";
            return;
        }
        Ergebnis = new Warengruppe { Name = name, Kalkulationsfaktor = faktor, GkAufschlag = gkAufschlag };
        // Saves through its own short-lived context, which is disposed at method end. The returned
        // Ergebnis is therefore not tracked by App.Db.
        using var db = BrataZaDb.Oeffnen(BrataZaDb.StandardPfad());
        db.Warengruppen.Add(Ergebnis);
        db.SaveChanges();
        DialogResult = true;
    }
}

/// <summary>Basis für eine editierbare Zeile im Beleg-Dialog.</summary>
public abstract class Zeile : INotifyPropertyChanged
{
    public event PropertyChangedEventHandler? PropertyChanged;
    /// <summary>Löst aus, wenn sich an der Zeile etwas geändert hat.</summary>
    public event Action? Geaendert;

    /// <summary>
    /// CallerMemberName supplies the calling property's name, so setters can call Melden() without
    /// arguments.
    /// </summary>
    protected void Melden([CallerMemberName] string? name = null) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    /// <summary>Lässt die Zeile von außen alles neu melden.</summary>
    public void Aktualisieren() => AlleMelden();
    protected void GeaendertMelden() => Geaendert?.Invoke();

    /// <summary>Meldet alle Eigenschaften neu und löst <see cref="Geaendert"/> aus.</summary>
    protected void AlleMelden()
    {
        // A null property name tells WPF bindings that every property changed; Geaendert then lets
        // the owner react to the edit.
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(null));
        Geaendert?.Invoke();
    }
}

public class PositionZeile : Zeile
{
    private int _nr;

    public PositionZeile(Belegposition p)
    {
        Position = p;
    }

    public Belegposition Position { get; }
    /// <summary>
    /// Nr lives only in the wrapper and is never written to Position.
    /// </summary>
    public int Nr { get => _nr; set { _nr = value; Melden(); } }
    /// <summary>
    /// For text rows, the numeric columns read as null or empty and their setters ignore input.
    /// </summary>
    public bool IstText => Position.Typ == Positionstyp.Text;
    public string Artikelnummer => Position.Artikelnummer;

    public string Bezeichnung { get => Position.Bezeichnung; set { Position.Bezeichnung = value ?? ""; AlleMelden(); } }
    public string Beschreibung { get => Position.Beschreibung; set { Position.Beschreibung = value ?? ""; AlleMelden(); } }
    /// <summary>
    /// Clearing Menge, Einzelpreis or MwStSatz in the grid keeps the old value. Rabatt instead
    /// stores null as 0 and shows 0 as empty.
    /// </summary>
    public decimal? Menge { get => IstText ? null : Position.Menge; set { if (!IstText && value is { } v) { Position.Menge = v; AlleMelden(); } } }
    public string Einheit { get => IstText ? "" : Position.Einheit; set { if (!IstText) { Position.Einheit = value ?? ""; AlleMelden(); } } }
    public decimal? Einzelpreis { get => IstText ? null : Position.Einzelpreis; set { if (!IstText && value is { } v) { Position.Einzelpreis = v; AlleMelden(); } } }
    public decimal? Rabatt { get => IstText || Position.Rabatt == 0 ? null : Position.Rabatt; set { if (!IstText) { Position.Rabatt = value ?? 0; AlleMelden(); } } }
    public decimal? MwStSatz { get => IstText ? null : Position.MwStSatz; set { if (!IstText && value is { } v) { Position.MwStSatz = v; AlleMelden(); } } }
    public decimal? Gesamt => IstText ? null : Position.Gesamt;

    /// <summary>Übernimmt einen noch nicht bestätigten Wert in die Position und meldet nur <see cref="Gesamt"/> neu.</summary>
    public void Vorschau(string spalte, string text)
    {
        // Runs on uncommitted cell text. Text that cannot be parsed leaves the position untouched.
        if (IstText) return;
        // Strips currency and percent signs, so "12,50 €" is parsed as 12.5.
        text = text.Replace("€", "").Replace("%", "").Trim();
        decimal? alt = null;
        if (text != "")
        {
            if (!decimal.TryParse(text, NumberStyles.Number, CultureInfo.GetCultureInfo("de-DE"), out var wert)) return;
            alt = wert;
        }
        switch (spalte)
        {
            case "Menge":
                // An empty Menge is ignored, while an empty Einzelpreis or Rabatt becomes 0. An
                // unchanged value returns before any notification.
                if (alt is { } m && m != Position.Menge) Position.Menge = m; else return;
                break;
            case "Einzelpreis":
                if ((alt ?? 0) != Position.Einzelpreis) Position.Einzelpreis = alt ?? 0; else return;
                break;
            case "Rabatt":
                if ((alt ?? 0) != Position.Rabatt) Position.Rabatt = alt ?? 0; else return;
                break;
            default:
                return;
        }
        // Only Gesamt is re-announced, so the other cells' bindings are not refreshed during the
        // preview.
        Melden(nameof(Gesamt));
        GeaendertMelden();
    }

    /// <summary>Menge, Einzelpreis und Rabatt der Position.</summary>
    public (decimal Menge, decimal Einzelpreis, decimal Rabatt) Stand => (Position.Menge, Position.Einzelpreis, Position.Rabatt);

    /// <summary>Setzt einen früheren Stand wieder ein, sofern er vom aktuellen abweicht.</summary>
    public void Zuruecksetzen((decimal Menge, decimal Einzelpreis, decimal Rabatt) s)
    {
        var (menge, preis, rabatt) = Stand;
        // Returns early when nothing differs, so restoring an identical state raises no change
        // events.
        if (menge == s.Menge && preis == s.Einzelpreis && rabatt == s.Rabatt) return;
        Position.Menge = s.Menge;
        Position.Einzelpreis = s.Einzelpreis;
        Position.Rabatt = s.Rabatt;
        AlleMelden();
    }
}
