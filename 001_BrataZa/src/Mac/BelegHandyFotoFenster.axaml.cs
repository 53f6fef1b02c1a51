using System;
using System.IO;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Threading;
using BrataZa.Core.Dienste;

namespace BrataZa.Mac
{
    /// <summary>
    /// Ein Beleg wird mit dem Handy fotografiert und am Beleg gespeichert, ohne
    /// dass erst ein Foto aufs Mac geholt werden muss. Das Fenster zeigt dazu
    /// einen QR-Code, und nach jedem angekommenen Foto erscheint es selbst im
    /// Vorschaufenster hier. Man lässt es einfach offen, solange man die Belege
    /// überträgt; für weitere Fotos tippt man am Handy jedes Mal erneut auf
    /// „Neues Foto aufnehmen“, der Code hier bleibt derselbe.
    /// </summary>
    public partial class BelegHandyFotoFenster : Window
    {
        private readonly HandyFotoEmpfang _empfang;
        private readonly Func<byte[], bool> _uebernehmen = _ => false;
        private readonly Func<byte[], byte[]> _umwandeln = BelegeingangBilder.Beleg;
        private readonly string _wohin = "am Beleg gespeichert";
        private int _anzahl;

        /// <summary>
        /// This constructor creates and starts no receiver, and the field defaults stay in place.
        /// </summary>
        public BelegHandyFotoFenster()
        {
            InitializeComponent();
        }

        /// <param name="titel">
        /// Worum es geht. Steht oben im Fenster und wird an den Empfang übergeben.
        /// </param>
        /// <param name="uebernehmen">
        /// Entscheidet, was mit dem Bild geschieht. Gibt es false zurück, war die
        /// Übernahme vergeblich, das Bild erscheint dann nicht als gelungen.
        /// </param>
        /// <param name="wohin">
        /// Wohin das Foto gelegt wird; steht in der Meldung nach jedem Foto.
        /// Ohne Angabe heißt es „am Beleg gespeichert“.
        /// </param>
        public BelegHandyFotoFenster(string titel, Func<byte[], bool> uebernehmen,
            string? wohin = null, Func<byte[], byte[]>? umwandeln = null)
        {
            InitializeComponent();
            if (umwandeln != null)
            {
                _umwandeln = umwandeln;
            }
            _uebernehmen = uebernehmen;
            if (wohin != null)
            {
                _wohin = wohin;
            }
            TitelText.Text = titel;

            _empfang = new HandyFotoEmpfang(titel);
            // Both handlers touch controls, so they are posted to the UI thread rather than run
            // wherever the receiver raises its events.
            _empfang.FotoEmpfangen += daten =>
                Dispatcher.UIThread.Post(() => Angekommen(daten));
            _empfang.Verbindung += da =>
                Dispatcher.UIThread.Post(() =>
                {
                    if (!da)
                    {
                        Status("BrataZa erreicht fotobruecke.example gerade nicht. Bitte die Internetverbindung prüfen; sobald sie wieder da ist, geht es weiter.");
                    }
                    else if (!FotoBild.IsVisible)
                    {
                        StatusBand.IsVisible = false;
                    }
                });
            // The receiver lives exactly as long as the window; closing it ends the code shown.
            Closed += (_, _) => _empfang.Dispose();

            QrBild.Source = BelegeingangBilder.QrCode(_empfang.Link);
            _empfang.Starten();
        }

        /// <summary>
        /// Übernimmt ein angekommenes Foto. Ist es übernommen, zeigt das Fenster es
        /// im Vorschaufenster hier, blendet den Code aus und bietet an, ihn wieder
        /// zu zeigen.
        /// </summary>
        private void Angekommen(byte[] daten)
        {
            byte[] bilddaten;
            try
            {
                bilddaten = _umwandeln(daten);
            }
            catch (Exception e) when (e is IOException or NotSupportedException or ArgumentException or InvalidOperationException)
            {
                // Eine Datei, die nicht gelesen werden kann, bricht das Gespräch nicht ab.
                Status("Das Foto vom Handy konnte nicht gelesen werden. Bitte noch einmal aufnehmen.");
                return;
            }
            // If the handler refuses the picture, nothing changes: no message, the code stays
            // shown and the count stays the same.
            if (!_uebernehmen(bilddaten))
            {
                return;
            }
            FotoBild.Source = BelegeingangBilder.Anzeigen(bilddaten);
            FotoBild.IsVisible = true;
            QrBild.Opacity = 0;
            CodeKnopf.IsVisible = true;
            // The count includes only pictures the handler accepted, starting at 1. Unreadable or
            // refused photos are not numbered.
            Status($"✓ Foto {++_anzahl} um {DateTime.Now:HH:mm} Uhr übernommen und {_wohin}. Für ein weiteres Foto auf dem Handy einfach „Neues Foto aufnehmen“ tippen.");
        }

        private void Status(string text)
        {
            StatusText.Text = text;
            StatusBand.IsVisible = true;
        }

        private void Code_Click(object? sender, RoutedEventArgs e)
        {
            FotoBild.IsVisible = false;
            QrBild.Opacity = 1;
            CodeKnopf.IsVisible = false;
        }

        private void Fertig_Click(object? sender, RoutedEventArgs e) => Close();
    }
}
