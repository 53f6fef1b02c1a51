/*
 * Shows and takes back the settings page. Anzeigen copies the stored settings and company record
 * from _db into the page's masks, lists and text boxes. ZahlenUebernehmen reads the numeric text
 * boxes back into the settings object. The Zahlen table of ZahlFeld entries links each text box to
 * a getter, a setter and a display format, and both methods walk that table. The flags
 * _rechnungsMailSetzen and _anbieterWirdGesetzt are true only while code fills a control, so its
 * change handlers can tell code from user input.
 */
using System;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Threading;
using Avalonia.Layout;
using System.Linq;
using Microsoft.EntityFrameworkCore;
using BrataZa.Core.Dienste;
using BrataZa.Core.Druck;
using BrataZa.Core.Lizenz;
using BrataZa.Core.Modelle;

namespace BrataZa.Mac;

public partial class EinstellungenSeite : UserControl
{
    /// <summary>
    /// Fills every control from _db, so it can run again at any time to throw away unsaved edits in
    /// the controls.
    /// </summary>
    private void Anzeigen()
    {
        var cfg = _db.HoleEinstellungen();
        var firma = _db.HoleFirma();
        foreach (var k in new Control[] { FirmaMaske, GrussMaske })
        {
            // Clearing the DataContext first makes the bindings refresh even when the same object
            // is assigned again.
            k.DataContext = null;
            k.DataContext = firma;
        }
        foreach (var k in new Control[] { BedienungMaske, PreisMaske, BelegMaske, EingangMaske, MahnMaske, LagerMaske, DruckMaske, TexteMaske, MailMaske })
        {
            k.DataContext = null;
            k.DataContext = cfg;
        }
        RechnungsMailZeigen();
        foreach (var f in Zahlen)
            f.Feld.Text = f.Lesen(cfg)?.ToString(f.Format, De) ?? "";
        // A stored rate missing from MwStSaetze gives index -1, so the first entry is selected,
        // and ZahlenUebernehmen would then write that first rate back.
        MwStAuswahl.SelectedIndex = Array.IndexOf(MwStSaetze, cfg.StandardMwStSatz) is var mwst && mwst >= 0 ? mwst : 0;

        // The cards follow the stored flag here, while Goldschmiede_Changed also checks the
        // license.
        MetallKarte.IsVisible = cfg.GoldschmiedeAktiv;
        EtikettKarte.IsVisible = MetallKarte.IsVisible;
        EtikettStandZeigen(cfg);
        GoldschmiedeHaken.IsEnabled = Freigabe.Goldschmiede;
        GoldschmiedeGesperrt.IsVisible = GoldschmiedeAboKnopf.IsVisible = !Freigabe.Goldschmiede;
        LizenzZeigen();

        int mitMetall = new EdelmetallDienst(_db).ArtikelMitEdelmetall().Count;
        KurseStandText.Text = (cfg.KurseStand is { } kst ? $"Kurse vom {kst:dd.MM.yyyy HH:mm}." : "Noch keine Kurse eingetragen.") + (mitMetall > 0 ? $"  {mitMetall} Artikel mit Edelmetall." : "");

        // The password boxes are always emptied. Only the hint in PasswortZeigen shows whether a
        // password exists.
        PasswortNeu.Text = PasswortWdh.Text = "";
        PasswortZeigen();

        // A margin of 25 mm selects entry 1, and 22 mm or less selects entry 0.
        RandAuswahl.SelectedIndex = cfg.RandLinksMm > 22 ? 1 : 0;
        // 50 mm or more gives entry 2, 40 to 49 gives entry 1, anything smaller gives entry 0 (45
        // → 1, 30 → 0).
        FotoGroesseAuswahl.SelectedIndex = cfg.FotoGroesseMm >= 50 ? 2 : cfg.FotoGroesseMm >= 40 ? 1 : 0;
        foreach (var (feld, lesen, _) in Positionen) feld.Text = lesen(cfg).ToString();
        BriefkopfZeigen();
        LogoZeigen();

        // AsEnumerable moves to in-memory evaluation, so the row wrapper is built after the
        // ordered query runs.
        Nummernkreise.ItemsSource = _db.Nummernkreise.OrderBy(n => n.Art).AsEnumerable().Select(n => new NummernkreisMacZeile(n)).ToList();

        MailPasswort.Text = "";
        // The label tells the user whether a protected password is already stored and that an
        // empty box keeps it.
        MailPasswortName.Text = cfg.SmtpPasswortGeschuetzt != "" ? "Passwort (gespeichert; leer lassen = unverändert)" : "Passwort";
        _anbieterWirdGesetzt = true;
        // Providers with an empty Smtp are skipped, so an empty server never matches them. If no
        // exact trimmed host matches, a host containing "kasserver" selects the first provider;
        // otherwise nothing is selected.
        AnbieterAuswahl.SelectedItem = MailAnbieter.Alle.FirstOrDefault(a => a.Smtp != "" && a.Smtp == cfg.SmtpServer.Trim()) ?? (cfg.SmtpServer.Contains("kasserver", StringComparison.OrdinalIgnoreCase) ? MailAnbieter.Alle[0] : null);
        _anbieterWirdGesetzt = false;
        AnbieterHinweis.Text = (AnbieterAuswahl.SelectedItem as MailAnbieter)?.Hinweis ?? "";

        _warengruppen.Clear();
        foreach (var w in _db.Warengruppen.Include(w => w.Artikel).OrderBy(w => w.Name)) _warengruppen.Add(w);
        // The surcharge and factor columns appear only if at least one group still has its own
        // value.
        Warengruppen.Columns[2].IsVisible = _warengruppen.Any(w => w.GkAufschlag != null);
        Warengruppen.Columns[3].IsVisible = _warengruppen.Any(w => w.Kalkulationsfaktor != null);
        WgAltHinweis.IsVisible = Warengruppen.Columns[2].IsVisible || Warengruppen.Columns[3].IsVisible;

        // Highest Id first, so the newest import run is on top.
        Importe.ItemsSource = _db.ImportLaeufe.OrderByDescending(l => l.Id).AsEnumerable().Select(l => new ImportLaufZeile(l)).ToList();
        SicherungZielZeigen();
    }

    /// <summary>
    /// Builds a new array on each access. Whole-number fields cast the decimal to long or int in
    /// their setters, and only MetallFaktor accepts an empty value.
    /// </summary>
    private ZahlFeld[] Zahlen => new[]
    {
        new ZahlFeld(KalkFaktorFeld, "Kalkulationsfaktor", c => c.StandardKalkulationsfaktor, (c, v) => c.StandardKalkulationsfaktor = v!.Value, "0.###"),
        new ZahlFeld(SkontoFeld, "Skonto bei Lastschrift", c => c.StandardSkontoLastschrift, (c, v) => c.StandardSkontoLastschrift = v!.Value, "0.##"),
        new ZahlFeld(GkAufschlagFeld, "Aufschlag für Geschäftskundenpreise", c => c.StandardGkAufschlag, (c, v) => c.StandardGkAufschlag = v!.Value, "0.##"),
        new ZahlFeld(NaechsteKundeFeld, "nächste Kundennummer", c => c.NaechsteKundennummer, (c, v) => c.NaechsteKundennummer = (long)v!.Value, "0", ganz: true),
        new ZahlFeld(NaechsteArtikelFeld, "nächste Artikelnummer", c => c.NaechsteArtikelnummer, (c, v) => c.NaechsteArtikelnummer = (long)v!.Value, "0", ganz: true),
        new ZahlFeld(KursGoldFeld, "Goldkurs", c => c.KursGold, (c, v) => c.KursGold = v!.Value, "N2"),
        new ZahlFeld(KursSilberFeld, "Silberkurs", c => c.KursSilber, (c, v) => c.KursSilber = v!.Value, "N2"),
        new ZahlFeld(KursPlatinFeld, "Platinkurs", c => c.KursPlatin, (c, v) => c.KursPlatin = v!.Value, "N2"),
        new ZahlFeld(KursPalladiumFeld, "Palladiumkurs", c => c.KursPalladium, (c, v) => c.KursPalladium = v!.Value, "N2"),
        new ZahlFeld(MetallAufschlagFeld, "Aufschlag auf den Kurs", c => c.MetallAufschlag, (c, v) => c.MetallAufschlag = v!.Value, "0.##"),
        new ZahlFeld(MetallFaktorFeld, "Faktor auf Edelmetall", c => c.MetallFaktorEndkunde, (c, v) => c.MetallFaktorEndkunde = v, "0.###", leerErlaubt: true),
        new ZahlFeld(AnkaufAbzugFeld, "Scheidegutabzug", c => c.AnkaufAbzug, (c, v) => c.AnkaufAbzug = v!.Value, "0.##"),
        new ZahlFeld(StundensatzFeld, "Stundensatz", c => c.StandardStundensatz, (c, v) => c.StandardStundensatz = v!.Value, "0.##"),
        new ZahlFeld(ZahlungszielFeld, "Zahlungsziel", c => c.StandardZahlungszielTage, (c, v) => c.StandardZahlungszielTage = (int)v!.Value, "0", ganz: true),
        new ZahlFeld(AngebotTageFeld, "Angebote gültig", c => c.AngebotGueltigTage, (c, v) => c.AngebotGueltigTage = (int)v!.Value, "0", ganz: true),
        new ZahlFeld(MahnFristFeld, "Frist je Mahnung", c => c.MahnFristTage, (c, v) => c.MahnFristTage = (int)v!.Value, "0", ganz: true),
        new ZahlFeld(MahnGebuehr1Feld, "Gebühr Zahlungserinnerung", c => c.MahnGebuehr1, (c, v) => c.MahnGebuehr1 = v!.Value, "N2"),
        new ZahlFeld(MahnGebuehr2Feld, "Gebühr Mahnung", c => c.MahnGebuehr2, (c, v) => c.MahnGebuehr2 = v!.Value, "N2"),
        new ZahlFeld(MahnGebuehr3Feld, "Gebühr letzte Mahnung", c => c.MahnGebuehr3, (c, v) => c.MahnGebuehr3 = v!.Value, "N2"),
        new ZahlFeld(LastschriftTageFeld, "Lastschrift-Einzug", c => c.LastschriftTage, (c, v) => c.LastschriftTage = (int)v!.Value, "0", ganz: true),
        new ZahlFeld(SmtpPortFeld, "Port", c => c.SmtpPort, (c, v) => c.SmtpPort = (int)v!.Value, "0", ganz: true),
    };

    private void ZahlenUebernehmen()
    {
        // Whole numbers are limited to the int range, including the long number fields.
        const int maxGanz = int.MaxValue, minGanz = int.MinValue;
        _zahlFehler.Clear();
        var cfg = _db.HoleEinstellungen();
        foreach (var f in Zahlen)
        {
            var txt = f.Feld.Text?.Trim() ?? "";
            var akt = f.Lesen(cfg);
            // Text that still equals the formatted stored value is skipped, so display rounding
            // never overwrites precision: a factor of 2.12345 shows as "2.123" and stays 2.12345.
            if (txt == (akt?.ToString(f.Format, De) ?? ""))
                continue;
            // An empty box clears the value to null only where it is allowed. Elsewhere it fails
            // to parse and counts as an error.
            if (txt == "" && f.LeerErlaubt) { f.Setzen(cfg, null); continue; }
            var wert = PositionZeile.Zahl(txt);
            // An unparsable entry, or a whole-number field given 3.5 or a value beyond the int
            // range, only records the field name in _zahlFehler and leaves the setting unchanged.
            if (wert == null || (f.Ganz && (wert != Math.Truncate(wert.Value) || wert > maxGanz || wert < minGanz))) { _zahlFehler.Add(f.Name); continue; }
            // Writes only real changes.
            if (wert != akt)
                f.Setzen(cfg, wert);
        }
        // A selected rate that differs from the stored one is taken over. A cleared selection (-1)
        // keeps the stored rate.
        if (MwStAuswahl.SelectedIndex >= 0 && cfg.StandardMwStSatz != MwStSaetze[MwStAuswahl.SelectedIndex])
            cfg.StandardMwStSatz = MwStSaetze[MwStAuswahl.SelectedIndex];
    }

    private void Goldschmiede_Changed(object sender, RoutedEventArgs e)
    {
        // The cards show only when the box is ticked and the license includes Goldschmiede.
        MetallKarte.IsVisible = GoldschmiedeHaken.IsChecked == true && Freigabe.Goldschmiede;
        EtikettKarte.IsVisible = MetallKarte.IsVisible;
    }

    private void QuickTipps_Changed(object? sender, RoutedEventArgs e)
    {
        // An indeterminate checkbox (IsChecked null) leaves the setting as it is.
        if (sender is CheckBox cb && cb.IsChecked is { } an) App.QuickTipps = an;
    }

    private void Passwort_Changed(object? sender, RoutedEventArgs e) => PasswortZeigen();

    private void PasswortZeigen()
    {
        bool an = PasswortHaken.IsChecked == true;
        PasswortFelder.IsVisible = PasswortHinweis.IsVisible = an;
        // The hint appears only when a password hash is already stored.
        PasswortStand.Text = _db.HoleEinstellungen().PasswortHash != "" ? "(leer lassen = bisheriges behalten)" : "";
    }

    private void RechnungsMailZeigen()
    {
        // Without the flag, the TextChanged handler would store the shown template text as a
        // custom text.
        _rechnungsMailSetzen = true;
        RechnungsMailFeld.Text = BelegAusgabe.RechnungsEmailVorlage(_db.HoleFirma());
        _rechnungsMailSetzen = false;
    }

    /// <summary>Schreiben heißt Überschreiben: im Blatt landet nur, was vom Standardtext abweicht.</summary>
    private void RechnungsMailFeld_TextChanged(object? sender, TextChangedEventArgs e)
    {
        if (_rechnungsMailSetzen) return;
        var firma = _db.HoleFirma();
        // Removing carriage returns and trimming lets text with other line endings still match the
        // standard text.
        var text = (RechnungsMailFeld.Text ?? "").Replace("\r", "").Trim();
        // Text equal to the standard is stored as an empty string, so the company keeps following
        // the standard text.
        var sollWert = text == BelegAusgabe.StandardRechnungsEmail(firma) ? "" : text;
        if (firma.EmailTextRechnung != sollWert) firma.EmailTextRechnung = sollWert;
    }

    /// <summary>
    /// Looks up the settings property whose name is "Briefkopf" followed by art.
    /// </summary>
    private static System.Reflection.PropertyInfo BriefkopfFeld(string art) =>
        typeof(Einstellungen).GetProperty("Briefkopf" + art)!;
}

/// <summary>Ein Zahlenfeld der Einstellungen: Feld, Name für Fehlermeldungen, Lesen und Setzen der
/// Einstellung, Anzeigeformat; ganz = nur ganze Zahlen, leerErlaubt = leer heißt null.</summary>
internal sealed class ZahlFeld(TextBox feld, string name, Func<Einstellungen, decimal?> lesen,
    Action<Einstellungen, decimal?> setzen, string format, bool ganz = false, bool leerErlaubt = false)
{
    public TextBox Feld { get; } = feld;
    public string Name { get; } = name;
    public Func<Einstellungen, decimal?> Lesen { get; } = lesen;
    public Action<Einstellungen, decimal?> Setzen { get; } = setzen;
    public string Format { get; } = format;
    /// <summary>
    /// When true, ZahlenUebernehmen accepts only whole numbers within the int range.
    /// </summary>
    public bool Ganz { get; } = ganz;
    public bool LeerErlaubt { get; } = leerErlaubt;
}
