/*
 * Shows when the data and licence were taken to another computer and where to, and offers two ways
 * back. The first fetches the data again from the recorded destination through
 * SicherungSeite.DatenHolen. The second clears the record after a confirmation, saves the settings
 * and tells the main window to refresh its lock.
 */
using System.Windows;
using System.Windows.Controls;

namespace BrataZa.App.Seiten
{
    public partial class UnterwegsSeite : UserControl
    {
        private readonly HauptFenster _fenster;

        public UnterwegsSeite(HauptFenster fenster)
        {
            InitializeComponent();
            _fenster = fenster;
            var einst = App.Db.HoleEinstellungen();
            // Without a stored timestamp the current time is shown, so the sentence can always be
            // built.
            var seit = einst.DatenUnterwegsSeit ?? System.DateTime.Now;
            // The destination part is added only when a destination is recorded; otherwise the
            // sentence ends after "mitgenommen".
            SeitText.Text = $"Am {seit:dd.MM.yyyy} um {seit:HH:mm} Uhr haben Sie Ihre Daten und Ihre Lizenz " +
                $"mitgenommen{(einst.DatenUnterwegsNach != "" ? $", nach „{einst.DatenUnterwegsNach}“." : ".")}";
        }

        private void Holen_Click(object sender, RoutedEventArgs e)
            => SicherungSeite.DatenHolen(App.Db.HoleEinstellungen().DatenUnterwegsNach);

        private void Aufheben_Click(object sender, RoutedEventArgs ev)
        {
            if (!Meldung.Frage("Sperre wirklich aufheben?\n\n" +
                "Tun Sie das nur, wenn der Datenträger verloren oder defekt ist. Alles, was Sie seit dem Mitnehmen auf " +
                "dem anderen Rechner erfasst haben, fehlt dann hier. Rechnungen, die dort geschrieben wurden, müssten " +
                "Sie hier neu erfassen; prüfen Sie vorher die Rechnungsnummern, damit keine Nummer doppelt vergeben " +
                "wird.\n\nLiegen die Daten noch auf dem Datenträger, holen Sie sie besser mit „Daten zurückholen …“."))
                return;
            var einst = App.Db.HoleEinstellungen();
            // Both fields are reset together before saving, so the settings no longer record a
            // trip. The main window is told afterwards so its lock display follows.
            einst.DatenUnterwegsSeit = null;
            einst.DatenUnterwegsNach = "";
            App.Db.SaveChanges();
            _fenster.SperreAktualisieren();
        }
    }
}
