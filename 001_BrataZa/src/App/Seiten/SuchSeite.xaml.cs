/*
 * Shows the results for one search text as two lists, customers and articles. Both lists are
 * filled once in the constructor through StammdatenDienst on App.Db, and each is headed with its
 * number of hits. Opening a row passes the selected entry's Id to the main window.
 */
using System.Windows.Controls;
using System.Windows.Input;
using BrataZa.Core.Dienste;

namespace BrataZa.App.Seiten
{
    public partial class SuchSeite : UserControl
    {
        private readonly HauptFenster _fenster;

        public SuchSeite(HauptFenster fenster, string text)
        {
            InitializeComponent();
            _fenster = fenster;
            var dienst = new StammdatenDienst(App.Db);
            var kunden = dienst.SucheKunden(text);
            var artikel = dienst.SucheArtikel(text);
            Ueberschrift.Text = $"Suche nach „{text}“";
            KundenTitel.Text = $"Kunden ({kunden.Count})";
            ArtikelTitel.Text = $"Artikel ({artikel.Count})";
            Kunden.ItemsSource = kunden;
            Artikel.ItemsSource = artikel;
        }

        private void Kunde_Oeffnen(object sender, MouseButtonEventArgs e)
        {
            // The type check skips the call when the event fires with no row selected.
            if (Kunden.SelectedItem is Core.Modelle.Kunde k)
                _fenster.ZeigeKunde(k.Id);
        }

        private void Artikel_Oeffnen(object sender, MouseButtonEventArgs e)
        {
            if (Artikel.SelectedItem is Core.Modelle.Artikel a)
                _fenster.ZeigeArtikel(a.Id);
        }
    }
}
