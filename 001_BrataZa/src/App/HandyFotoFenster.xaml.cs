/*
 * Shows a QR code for a phone link, turns each photo that arrives into PNG bytes and hands it to
 * the caller's callback, for either an article or a receipt. The constructor picks the conversion,
 * creates the receiver, wires its events and starts it after the QR image is built. Receiver
 * events are marshalled through the Dispatcher, so Angekommen and Status touch the controls on the
 * window's thread.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using BrataZa.Core.Dienste;
using BrataZa.Core.Druck;

namespace BrataZa.App;

/// <summary>
/// Foto vom Handy am Artikel oder am Beleg. Das Fenster zeigt den QR-Code mit <see cref="HandyFotoEmpfang.Link"/>;
/// ankommende Fotos werden umgewandelt und übergeben.
/// </summary>
public partial class HandyFotoFenster : Window
{
    private readonly HandyFotoEmpfang _empfang;
    private readonly Func<byte[], bool> _uebernehmen;
    private readonly Func<byte[], byte[]> _umwandeln = daten => Fotos.Verkleinern(new MemoryStream(daten));

    private readonly bool _beleg;
    private int _anzahl;

    public HandyFotoFenster(string artikel, Func<byte[], bool> uebernehmen, bool beleg = false,
        Func<byte[], byte[]>? umwandeln = null)
    {
        InitializeComponent();
        _beleg = beleg;
        // A supplied converter replaces the Verkleinern default, but receipt mode below overrides
        // it again with Fotos.Beleg.
        if (umwandeln is not null)
            _umwandeln = umwandeln;
        if (beleg)
        {
            _umwandeln = daten => Fotos.Beleg(new MemoryStream(daten));
            ZielText.Text = "am Beleg";
            MehrereText.Visibility = Visibility.Visible;
        }
        Fensterplatz.Begleiten(this, "HandyFoto");
        _uebernehmen = uebernehmen;
        ArtikelText.Text = artikel;

        _empfang = new HandyFotoEmpfang(artikel, null, null);
        _empfang.FotoEmpfangen += daten => _ = Dispatcher.BeginInvoke(() => Angekommen(daten));
        // On reconnect the band is hidden only while no photo is shown, so a success message stays
        // visible.
        _empfang.Verbindung += da => _ = Dispatcher.BeginInvoke(() =>
        {
            if (!da)
                Status("BrataZa erreicht fotoempfang.example gerade nicht. " +
                    "Bitte die Internetverbindung prüfen; sobald sie wieder da ist, geht es weiter.");
            else if (FotoBild.Visibility != Visibility.Visible)
                StatusBand.Visibility = Visibility.Collapsed;
        });
        // The receiver lives exactly as long as the window.
        Closed += (_, _) => _empfang.Dispose();

        QrBild.Source = QrCode(_empfang.Link);
        _empfang.Starten();
    }

    internal void Angekommen(byte[] daten)
    {
        byte[] png;
        // Only the listed exception types count as an unreadable photo; any other exception
        // propagates.
        try { png = _umwandeln(daten); }
        catch (Exception ex) when (ex is IOException or NotSupportedException or ArgumentException
            or InvalidOperationException or System.Runtime.InteropServices.COMException or FileFormatException)
        {
            Status("Das Foto vom Handy konnte nicht gelesen werden. Bitte noch einmal aufnehmen.");
            return;
        }
        // If the callback refuses the photo, the display and status stay unchanged.
        if (!_uebernehmen(png))
            return;
        FotoBild.Source = Fotos.Anzeigen(png);
        FotoBild.Visibility = Visibility.Visible;
        QrBild.Visibility = Visibility.Hidden;
        CodeKnopf.Visibility = Visibility.Visible;
        // In receipt mode photos accumulate and are counted; in article mode each new photo
        // replaces the last one.
        if (_beleg)
            Status($"✓ Foto {++_anzahl} um {DateTime.Now:HH:mm} Uhr übernommen und am Beleg gespeichert. " +
                "Für ein weiteres Foto auf dem Handy einfach „Neues Foto aufnehmen“ tippen.");
        else
            Status($"✓ Foto um {DateTime.Now:HH:mm} Uhr übernommen. Ein neues Foto vom Handy ersetzt es. " +
                "Mit „Speichern“ am Artikel sichern.");
    }

    private void Status(string text)
    {
        StatusText.Text = text;
        StatusBand.Visibility = Visibility.Visible;
    }

    private void Code_Click(object sender, RoutedEventArgs e)
    {
        // Brings the QR code back so the phone can send another photo.
        FotoBild.Visibility = Visibility.Collapsed;
        QrBild.Visibility = Visibility.Visible;
        CodeKnopf.Visibility = Visibility.Collapsed;
    }

    private void Fertig_Click(object sender, RoutedEventArgs e) => Close();

    // === QR-Code ========================================================================

    private static BitmapSource QrCode(string inhalt)
    {
        var bild = HandyFotoEmpfang.QrCode(inhalt);
        // Gray8 uses one byte per pixel, so a 25×25 code needs 625 bytes and a stride equal to
        // Breite (25).
        var pixel = new byte[bild.Breite * bild.Hoehe];
        for (var i = 0; i < pixel.Length; i++)
            pixel[i] = bild.Punkte[i] ? (byte)0 : (byte)255;
        var bitmap = BitmapSource.Create(bild.Breite, bild.Hoehe, 96, 96, PixelFormats.Gray8, null, pixel, bild.Breite);
        // Freezing makes the bitmap read-only and usable from any thread.
        bitmap.Freeze();
        return bitmap;
    }
}
