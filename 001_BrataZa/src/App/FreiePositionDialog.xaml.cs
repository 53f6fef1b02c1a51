/*
 * Collects one free order line (order number, description, unit, quantity, purchase price) and
 * hands it back through the public properties when the dialog closes with true. When the number
 * field loses focus, the supplier's articles are searched for that number. A match fills the empty
 * fields, becomes the result and blocks creating a second article. Without a match the user may
 * tick to create a new article, and a preview computes its sale prices from the purchase price
 * with the stored settings. On accept a new article is written through a separately opened
 * database and then reloaded from App.Db by its id.
 */
using System.Windows;
using System.Windows.Controls;
using BrataZa.Core.Daten;
using BrataZa.Core.Dienste;
using BrataZa.Core.Modelle;

namespace BrataZa.App;

/// <summary>
/// Eine frei eingetragene Bestellposition, die es noch nicht als Artikel gibt;
/// ob daraus ein Artikel angelegt wird, ist Entscheidung.
/// </summary>
public partial class FreiePositionDialog : Window
{
    private readonly Kunde? _lieferant;
    /// <summary>
    /// Non-null only after Nummer_LostFocus found the number among the supplier's articles; it
    /// stays null whenever no supplier was given.
    /// </summary>
    private Artikel? _vorhanden;

    public Artikel? Artikel { get; private set; }
    public string Bestellnummer => NummerFeld.Text.Trim();
    public string Bezeichnung => BezeichnungFeld.Text.Trim();
    /// <summary>
    /// A blank unit falls back to "Stk".
    /// </summary>
    public string Einheit => EinheitAuswahl.Text.Trim() == "" ? "Stk" : EinheitAuswahl.Text.Trim();
    public decimal Menge { get; private set; }
    public decimal Preis { get; private set; }

    /// <summary>
    /// Read once when the dialog is built, so the preview uses the settings as they were at
    /// opening.
    /// </summary>
    private readonly Einstellungen _einstellungen = App.Db.HoleEinstellungen();

    public FreiePositionDialog(Kunde? lieferant)
    {
        InitializeComponent();
        Fensterplatz.Begleiten(this, "FreiePosition");
        _lieferant = lieferant;
        LieferantText.Text = lieferant != null
            ? "Lieferant: " + lieferant.Anzeigename
            : "Noch kein Lieferant gewählt – ein neuer Artikel bekommt dann keinen Lieferanten.";

        EinheitAuswahl.ItemsSource = Auswahllisten.Einheiten;

        // Kalkulationsposten sind hier nicht wählbar.
        var gruppen = new List<Warengruppe> { new() { Name = "– keine –" } };
        // The placeholder keeps its default Id, which GewaehlteGruppe turns into "no group".
        gruppen.AddRange(App.Db.Warengruppen
            .Where(w => w.Name != "Kalkulationsposten").OrderBy(w => w.Name));
        WarengruppeAuswahl.ItemsSource = gruppen;
        WarengruppeAuswahl.SelectedIndex = 0;

        // Focus and the first preview wait for Loaded, because VorschauZeigen does nothing before
        // the window is loaded.
        Loaded += (_, _) => { NummerFeld.Focus(); VorschauZeigen(); };
    }

    private Warengruppe? GewaehlteGruppe =>
        WarengruppeAuswahl.SelectedItem is Warengruppe w && w.Id > 0 ? w : null;

    /// <summary>Gibt es die Bestellnummer schon als Artikel dieses Lieferanten, wird der
    /// übernommen statt ein zweiter angelegt.</summary>
    private void Nummer_LostFocus(object sender, RoutedEventArgs e)
    {
        // The lookup runs on every focus loss, so editing the number replaces or clears an earlier
        // match.
        _vorhanden = _lieferant == null ? null
            : new StammdatenDienst(App.Db).LieferantenArtikel(_lieferant.Id, NummerFeld.Text);
        if (_vorhanden != null)
        {
            // Only empty fields are filled, so typed text is kept; the unit, by contrast, is
            // always overwritten.
            if (BezeichnungFeld.Text.Trim() == "") BezeichnungFeld.Text = _vorhanden.Bezeichnung;
            if (PreisFeld.Text.Trim() == "" && _vorhanden.Einkaufspreis is { } ep)
                PreisFeld.Text = ep.ToString("N2");
            EinheitAuswahl.Text = _vorhanden.Einheit;
        }
        // Changing IsEnabled raises no Click, so the handler is called directly to update the
        // article area's visibility.
        ArtikelCheck.IsEnabled = _vorhanden == null;
        ArtikelCheck_Click(this, e);
        VorschauZeigen();
    }

    private void ArtikelCheck_Click(object sender, RoutedEventArgs e)
    {
        // The area also shows for an existing article, even though its checkbox is then disabled.
        ArtikelBereich.Visibility = ArtikelCheck.IsChecked == true || _vorhanden != null
            ? Visibility.Visible : Visibility.Collapsed;
    }

    private void Vorschau_Changed(object sender, EventArgs e) => VorschauZeigen();

    /// <summary>Zeigt, was aus dem Einkaufspreis wird –
    /// vor dem Anlegen sichtbar, der Preis lässt sich dort jederzeit ändern.</summary>
    private void VorschauZeigen()
    {
        if (!IsLoaded) return;

        if (_vorhanden != null)
        {
            WarengruppeAuswahl.IsEnabled = false;
            PreisVorschau.Text =
                $"Diesen Artikel gibt es schon ({_vorhanden.Artikelnummer} {_vorhanden.Bezeichnung}). " +
                "Er wird in die Bestellung übernommen, es entsteht kein zweiter.";
            return;
        }

        WarengruppeAuswahl.IsEnabled = true;
        var einkauf = Dialoge.Zahl(PreisFeld.Text);
        // Empty, unreadable or negative input gets the general hint instead of numbers.
        if (einkauf is null || einkauf < 0)
        {
            PreisVorschau.Text = "Die Verkaufspreise berechnet BrataZa wie gewohnt aus dem Einkaufspreis.";
            return;
        }

        // A throwaway article built only for the preview and never stored. With GkPreisManuell
        // false, the business price is recomputed from the purchase price.
        var vorschau = new Artikel
        {
            Einkaufspreis = einkauf.Value,
            GkPreisManuell = false,
            Warengruppe = GewaehlteGruppe,
            MwStSatz = _einstellungen.StandardMwStSatz,
        };
        // Fills PreisGeschaeftskunde on the preview article; the other figures are computed from
        // it by the calls below.
        PreisRechner.GeschaeftskundenpreisAktualisieren(vorschau, _einstellungen);
        PreisVorschau.Text =
            $"Verkaufspreise: Geschäftskunden {vorschau.PreisGeschaeftskunde:N2} € netto " +
            $"(Aufschlag {PreisRechner.WirksamerGkAufschlag(vorschau, _einstellungen):0.#} %), " +
            $"Endkunden {PreisRechner.EndkundenpreisBrutto(vorschau, _einstellungen):N2} € inkl. MwSt. " +
            $"(Faktor {PreisRechner.WirksamerFaktor(vorschau, _einstellungen):0.0#}). " +
            "Ändern können Sie das jederzeit unter „Artikel“.";
    }

    private void Uebernehmen_Click(object sender, RoutedEventArgs e)
    {
        if (Bezeichnung == "") { Fehler("Bitte eine Bezeichnung eintragen.", BezeichnungFeld); return; }
        var menge = Dialoge.Zahl(MengeFeld.Text);
        if (menge is null || menge <= 0)
        { Fehler("Die Menge muss eine Zahl größer als 0 sein.", MengeFeld); return; }
        // An empty field counts as 0. Unreadable text becomes -1 so the check below rejects it,
        // for example "abc" gives -1 and an error.
        var preis = PreisFeld.Text.Trim() == "" ? 0m : Dialoge.Zahl(PreisFeld.Text) ?? -1m;
        if (preis < 0)
        { Fehler("Der Einkaufspreis muss eine Zahl sein, zum Beispiel 12,50.", PreisFeld); return; }
        var neuerArtikel = ArtikelCheck.IsChecked == true && _vorhanden == null;
        // A new article needs an entered price; the 0 from an empty field is not enough.
        if (neuerArtikel && PreisFeld.Text.Trim() == "")
        { Fehler("Für den neuen Artikel wird der Einkaufspreis gebraucht, daraus entstehen die Verkaufspreise.", PreisFeld); return; }

        Menge = menge.Value;
        // Rounded to cents with halves going up, for example 12.345 becomes 12.35.
        Preis = Math.Round(preis, 2, MidpointRounding.AwayFromZero);

        if (_vorhanden != null)
        {
            // Übernommen wird der vorhandene Artikel mit seinen gepflegten Preisen.
            Artikel = _vorhanden;
        }
        else if (neuerArtikel)
        {
            int id;
            // The article is created through its own connection, which the using block closes
            // before the lookup below.
            using (var db = BrataZaDb.Oeffnen(BrataZaDb.StandardPfad()))
            {
                // The supplier is fetched again by id inside this connection.
                var lieferant = _lieferant == null ? null : db.Kunden.Find(_lieferant.Id);
                id = new StammdatenDienst(db).ArtikelAusBestellung(
                    lieferant, Bestellnummer, Bezeichnung, Preis, Einheit, GewaehlteGruppe?.Id).Id;
            }
            // Reloaded from App.Db, so the caller gets the article from the application's database
            // object.
            Artikel = App.Db.Artikel.Find(id);
        }

        // If neither branch ran, Artikel stays null and the line remains a free position without
        // an article.
        DialogResult = true;
    }

    private void Fehler(string text, Control feld)
    {
        FehlerText.Text = text;
        feld.Focus();
    }
}
