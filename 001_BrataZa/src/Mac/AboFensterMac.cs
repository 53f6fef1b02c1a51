/*
 * Builds a scrollable subscription order dialog with four sections: tariff radio buttons, a
 * billing address prefilled from the stored company record, SEPA account details with a mandate
 * checkbox, and a terms checkbox. A bar fixed at the bottom holds the error line and the buttons.
 * Clicking order copies the fields into an Anmeldung and checks it with Pruefen. If that passes,
 * the request goes to LizenzDienst and an immediate send is tried; a network failure only changes
 * the closing message. The dialog closes with true after an order and with false on cancel.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using BrataZa.Core.Lizenz;
using BrataZa.Core.Modelle;

namespace BrataZa.Mac;

/// <summary>
/// Abo bestellen. Es braucht keine Seriennummer, und nach der Bestellung ist
/// nichts einzugeben: Die Lizenz wird vom Server verschickt, sobald die
/// Bestellung bearbeitet ist. Ohne Internet wartet sie im Programm.
/// </summary>
public class AboFensterMac : Window
{
    /// <summary>
    /// Tariff radio buttons in the order of Anbieter.Tarife; each carries its Tarif in Tag, which
    /// Bestellen reads back to find the chosen one.
    /// </summary>
    private readonly List<RadioButton> _tarife = new();
    private readonly TextBox _firma = new(), _vorname = new(), _nachname = new(), _strasse = new(),
        _plz = new(), _ort = new(), _telefon = new(), _email = new(), _kontoinhaber = new(), _iban = new();
    private readonly CheckBox _mandat = new(), _agb = new();
    /// <summary>
    /// Single error line shared by validation and link failures; Fehler sets its text and
    /// visibility.
    /// </summary>
    private readonly TextBlock _fehler = LizenzMac.Fehlerzeile();
    private readonly Button _bestellen = LizenzMac.Knopf("Abo verbindlich bestellen", true);

    public AboFensterMac()
    {
        Title = "BrataZa – Abo abschließen";
        Width = 680;
        Height = 820;
        MinHeight = 500;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        ShowInTaskbar = false;
        Background = (IBrush)Application.Current!.FindResource("Flaeche")!;

        var inhalt = new StackPanel { Margin = new Thickness(28, 22) };
        inhalt.Children.Add(new TextBlock { Text = "Abo abschließen", Classes = { "Titel" } });
        inhalt.Children.Add(LizenzMac.Text("Alle Funktionen ohne Umsatzgrenze. Ihre Angaben und Ihre Bankverbindung werden verschlüsselt übertragen; lesen kann sie nur BrataZa. Nach der Bearbeitung schaltet sich Ihr Programm automatisch frei.", "Leise"));

        // A tariff starts checked only if it is monthly and its Goldschmiede edition matches this
        // stored setting, e.g. setting false checks a monthly tariff of another edition.
        bool goldschmiede = App.Db.HoleEinstellungen().Goldschmiede;
        var tarifKarte = Karte(inhalt, "1. Abo wählen");
        foreach (Tarif x in Anbieter.Tarife)
        {
            var zeile = new RadioButton
            {
                Content = new TextBlock { Text = x.Text, TextWrapping = TextWrapping.Wrap },
                Tag = x,
                GroupName = "Tarif",
                Margin = new Thickness(0, 6, 0, 0),
                IsChecked = !x.Jaehrlich && (x.Edition == Edition.Goldschmiede) == goldschmiede
            };
            _tarife.Add(zeile);
            tarifKarte.Children.Add(zeile);
        }
        tarifKarte.Children.Add(LizenzMac.Text("Preise netto zzgl. 19 % MwSt., der Bruttopreis steht jeweils in Klammern. Monatsabos sind jederzeit zum Monatsende kündbar, Jahresabos laufen zwölf Monate; die genauen Kündigungsfristen stehen in den AGB.", "Leise", 12, new Thickness(0, 8, 0, 0)));

        Firma meine = App.Db.HoleFirma();
        // Splits the owner name at the first space into at most two parts: "Anna Maria Berg" gives
        // first name "Anna" and last name "Maria Berg"; a single word becomes the last name, and a
        // blank owner leaves both fields empty.
        var namensteile = meine.Inhaber.Trim().Split(' ', 2, StringSplitOptions.RemoveEmptyEntries);
        _firma.Text = meine.Name;
        _vorname.Text = namensteile.Length > 1 ? namensteile[0] : "";
        _nachname.Text = namensteile.Length > 1 ? namensteile[1] : namensteile.FirstOrDefault() ?? "";
        _strasse.Text = meine.Strasse;
        _plz.Text = meine.Plz;
        _ort.Text = meine.Ort;
        _telefon.Text = meine.Telefon;
        _email.Text = meine.Email;
        // The account holder defaults to the company name, not to the owner.
        _kontoinhaber.Text = meine.Name;

        var rechnung = Karte(inhalt, "2. Rechnungsanschrift");
        rechnung.Children.Add(Feld("Firma", _firma));
        rechnung.Children.Add(Zwei(Feld("Vorname", _vorname), Feld("Nachname", _nachname), "*,12,*"));
        rechnung.Children.Add(Feld("Straße und Hausnummer", _strasse));
        rechnung.Children.Add(Zwei(Feld("PLZ", _plz), Feld("Ort", _ort), "110,12,*"));
        rechnung.Children.Add(Zwei(Feld("Telefon", _telefon), Feld("E-Mail", _email), "*,12,*"));

        var konto = Karte(inhalt, "3. Bezahlen per SEPA-Lastschrift");
        konto.Children.Add(Feld("Kontoinhaber", _kontoinhaber));
        _iban.FontFamily = new FontFamily("Menlo, Consolas, monospace");
        konto.Children.Add(Feld("IBAN", _iban));
        konto.Children.Add(new Border
        {
            Background = (IBrush)Application.Current!.FindResource("MessingTon")!,
            CornerRadius = new CornerRadius(6),
            Padding = new Thickness(12, 10),
            Margin = new Thickness(0, 12, 0, 0),
            Child = LizenzMac.Text("Ich ermächtige Lorvolia Obvivel Design, Zahlungen für mein BrataZa-Abo von meinem Konto mittels Lastschrift einzuziehen. Zugleich weise ich mein Kreditinstitut an, die von Lorvolia Obvivel Design auf mein Konto gezogenen Lastschriften einzulösen.\n\nHinweis: Ich kann innerhalb von acht Wochen, beginnend mit dem Belastungsdatum, die Erstattung des belasteten Betrages verlangen. Es gelten dabei die mit meinem Kreditinstitut vereinbarten Bedingungen. Gläubiger-Identifikationsnummer und Mandatsreferenz erhalte ich mit der ersten Rechnung.", null, 13)
        });
        _mandat.Content = "Ich erteile dieses SEPA-Lastschriftmandat.";
        _mandat.Margin = new Thickness(0, 10, 0, 0);
        konto.Children.Add(_mandat);

        var bedingungen = Karte(inhalt, "4. Bedingungen");
        _agb.Content = new TextBlock { Text = "Ich habe die AGB gelesen und bin mit ihnen einverstanden. Die Widerrufsbelehrung habe ich zur Kenntnis genommen.", TextWrapping = TextWrapping.Wrap };
        _agb.Margin = new Thickness(0, 10, 0, 0);
        bedingungen.Children.Add(_agb);
        var links = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 18, Margin = new Thickness(28, 4, 0, 0) };
        var agbLink = LizenzMac.Link("AGB lesen");
        agbLink.Click += (_, _) => LinkOeffnen("https://anbieter.example/agb.html");
        var widerruf = LizenzMac.Link("Widerrufsbelehrung lesen");
        widerruf.Click += (_, _) => LinkOeffnen("https://anbieter.example/agb.html#widerruf");
        links.Children.Add(agbLink);
        links.Children.Add(widerruf);
        bedingungen.Children.Add(links);

        var knoepfe = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10, HorizontalAlignment = HorizontalAlignment.Right };
        var abbrechen = LizenzMac.Knopf("Abbrechen");
        // IsCancel lets the Escape key trigger this button, which closes the dialog with false.
        abbrechen.IsCancel = true;
        abbrechen.Click += (_, _) => Close(false);
        ToolTip.SetTip(_bestellen, "Schließt das Abo verbindlich ab. Ihre Angaben werden verschlüsselt übertragen, die Freischaltung folgt nach Prüfung.");
        // The order button is wired last; the handler reads every field at click time, not at
        // construction.
        _bestellen.Click += Bestellen;
        knoepfe.Children.Add(abbrechen);
        knoepfe.Children.Add(_bestellen);

        var unten = new StackPanel { Margin = new Thickness(28, 12) };
        _fehler.Margin = new Thickness(0, 0, 0, 10);
        unten.Children.Add(_fehler);
        unten.Children.Add(knoepfe);
        var leiste = new DockPanel();
        var leistenRahmen = new Border
        {
            Background = (IBrush)Application.Current!.FindResource("Karte")!,
            BorderBrush = (IBrush)Application.Current!.FindResource("Linie")!,
            BorderThickness = new Thickness(0, 1, 0, 0),
            Child = unten
        };
        // The bar is added first and docked at the bottom, so the ScrollViewer added after it
        // fills the rest and the buttons stay visible while the form scrolls.
        DockPanel.SetDock(leistenRahmen, Dock.Bottom);
        leiste.Children.Add(leistenRahmen);
        // Horizontal scrolling is off so wrapping text blocks wrap to the window width instead of
        // growing sideways.
        leiste.Children.Add(new ScrollViewer { Content = inhalt, HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled });
        Content = leiste;
    }

    /// <summary>
    /// Adds a titled card to ziel and returns the card's inner panel, so callers append rows
    /// directly into that section.
    /// </summary>
    private static StackPanel Karte(StackPanel ziel, string titel)
    {
        var k = new StackPanel();
        k.Children.Add(LizenzMac.Ueberschrift(titel));
        ziel.Children.Add(new Border { Classes = { "Karte" }, Margin = new Thickness(0, 14, 0, 0), Child = k });
        return k;
    }

    private static StackPanel Feld(string name, TextBox box)
    {
        var p = new StackPanel();
        p.Children.Add(new TextBlock { Text = name, FontSize = 12, Margin = new Thickness(0, 8, 0, 3) });
        p.Children.Add(box);
        return p;
    }

    /// <summary>
    /// Places a in column 0 and b in column 2 of the given column spec; with "*,12,*" the middle
    /// column is a 12-pixel gap, and "110,12,*" gives the postcode a fixed 110 width.
    /// </summary>
    private static Grid Zwei(Control a, Control b, string spalten)
    {
        var g = new Grid { ColumnDefinitions = new ColumnDefinitions(spalten) };
        Grid.SetColumn(b, 2);
        g.Children.Add(a);
        g.Children.Add(b);
        return g;
    }

    /// <summary>
    /// If the page cannot be opened, the address is shown in the error line instead of letting the
    /// exception escape the click handler.
    /// </summary>
    private void LinkOeffnen(string url)
    {
        try
        {
            LizenzMac.Oeffnen(url);
        }
        catch (Exception)
        {
            Fehler("Die Seite finden Sie unter " + url);
        }
    }

    private void Fehler(string text)
    {
        _fehler.Text = text;
        // An empty text hides the line, which is how Bestellen clears an earlier error.
        _fehler.IsVisible = text != "";
    }

    /// <summary>
    /// Null text counts as empty and surrounding whitespace is dropped.
    /// </summary>
    private static string T(TextBox t) => (t.Text ?? "").Trim();

    /// <summary>Anmelden, zustellen, hier schliessen: Der Kaeufer wartet nicht auf eine Ruecksprache.</summary>
    private async void Bestellen(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        Fehler("");
        // With no radio button checked, x is null and the request falls back to a monthly Handwerk
        // order without the Goldschmiede flag.
        Tarif? x = (_tarife.FirstOrDefault(r => r.IsChecked == true)?.Tag) as Tarif;
        var wunsch = new Anmeldung
        {
            Art = "Abo",
            Wunsch = x?.Edition ?? Edition.Handwerk,
            Jaehrlich = x?.Jaehrlich ?? false,
            Goldschmiede = x?.Edition == Edition.Goldschmiede,
            Firma = T(_firma),
            Vorname = T(_vorname),
            Nachname = T(_nachname),
            Strasse = T(_strasse),
            Plz = T(_plz),
            Ort = T(_ort),
            Telefon = T(_telefon),
            Email = T(_email),
            Branche = App.Db.HoleEinstellungen().Goldschmiede ? "Goldschmied" : "",
            Kontoinhaber = T(_kontoinhaber),
            Iban = _iban.Text ?? "",
            MandatAm = _mandat.IsChecked == true ? DateTime.Now : null,
            AgbAm = _agb.IsChecked == true ? DateTime.Now : null
        };
        // Pruefen returns a list of messages; any message stops the order before anything is
        // registered or sent, and all messages are shown joined by spaces.
        var pruef = wunsch.Pruefen();
        if (pruef.Count > 0)
        {
            Fehler(string.Join(" ", pruef));
            return;
        }
        var dienst = new LizenzDienst(App.Db);
        // The order is registered with the service before any network attempt; the send step then
        // works on what is pending.
        dienst.AboAnmelden(dienst.Vorbereiten(wunsch, RegistrierungFensterMac.Version));
        // Disabling the button stops a second order while the send is awaited; it is never
        // re-enabled because the dialog closes afterwards.
        _bestellen.IsEnabled = false;
        Cursor = new Cursor(StandardCursorType.Wait);
        bool zugestellt;
        try
        {
            // Counts as delivered only if the send reports success and the AboAusstehend setting
            // is empty afterwards, meaning nothing is still waiting.
            zugestellt = await dienst.AusstehendeSendenAsync(new BrataZaServer(null, null)) && App.Db.HoleEinstellungen().AboAusstehend == "";
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        {
            zugestellt = false;
        }
        finally
        {
            // Runs on success and on failure, so the wait cursor never remains.
            Cursor = Cursor.Default;
        }
        await Meldung.Info(zugestellt
            ? "Vielen Dank! Ihre Bestellung ist verschlüsselt bei BrataZa angekommen. Sobald sie bearbeitet ist, schaltet sich Ihr Programm beim nächsten Start automatisch frei."
            : "Vielen Dank! Gerade besteht keine Verbindung zum Internet. BrataZa sendet Ihre Bestellung beim nächsten Start automatisch.");
        // Closes with true whether or not delivery worked, since the message has already told the
        // buyer that a later start sends the order.
        Close(true);
    }
}
