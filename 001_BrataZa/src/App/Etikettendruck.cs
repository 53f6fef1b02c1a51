/*
 * Sends ZPL label jobs as raw bytes to a Windows print queue, sets up such a queue for a USB label
 * printer, and draws an on-screen label preview. Drucken and Testetikett build ZPL through
 * Etiketten, and Senden checks the printer chosen in Einstellungen before RawSenden runs the
 * winspool sequence of open, start document, start page, write, end. Einrichten reads attached USB
 * printers from the registry, then either reuses a matching queue or runs an elevated PowerShell
 * script to add one. The logo comes from the database per layout, falling back to the settings
 * logo, and is thresholded into a Monobild that both the ZPL and the preview use.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using BrataZa.Core.Druck;
using BrataZa.Core.Modelle;

namespace BrataZa.App
{
    public static class Etikettendruck
    {
        /// <summary>
        /// The handle returned here must be released with ClosePrinter, which RawSenden does in a
        /// finally block.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("winspool.drv", EntryPoint = "OpenPrinterW", CharSet = System.Runtime.InteropServices.CharSet.Unicode, SetLastError = true)]
        private static extern bool OpenPrinter(string name, out nint handle, nint defaults);

        [System.Runtime.InteropServices.DllImport("winspool.drv", EntryPoint = "ClosePrinter", SetLastError = true)]
        private static extern bool ClosePrinter(nint handle);

        /// <summary>
        /// Mirrors the level-1 document info structure: document name, output file, data type. The
        /// fields are read by position, so their order must not change. A null Datei sends output
        /// to the printer's port, and Typ "RAW" has the spooler pass the bytes through unchanged,
        /// so the ZPL reaches the device without driver rendering.
        /// </summary>
        [System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Sequential, CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
        private class DocInfo
        {
            [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.LPWStr)] public string Name = "";
            [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.LPWStr)] public string? Datei;
            [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.LPWStr)] public string Typ = "RAW";
        }

        [System.Runtime.InteropServices.DllImport("winspool.drv", EntryPoint = "StartDocPrinterW", CharSet = System.Runtime.InteropServices.CharSet.Unicode, SetLastError = true)]
        private static extern int StartDocPrinter(nint handle, int level, [System.Runtime.InteropServices.In] DocInfo info);

        [System.Runtime.InteropServices.DllImport("winspool.drv", EntryPoint = "EndDocPrinter", SetLastError = true)]
        private static extern bool EndDocPrinter(nint handle);

        [System.Runtime.InteropServices.DllImport("winspool.drv", EntryPoint = "StartPagePrinter", SetLastError = true)]
        private static extern bool StartPagePrinter(nint handle);

        [System.Runtime.InteropServices.DllImport("winspool.drv", EntryPoint = "EndPagePrinter", SetLastError = true)]
        private static extern bool EndPagePrinter(nint handle);

        [System.Runtime.InteropServices.DllImport("winspool.drv", EntryPoint = "WritePrinter", SetLastError = true)]
        private static extern bool WritePrinter(nint handle, byte[] data, int length, out int written);

        /// <summary>Available Windows print queues.</summary>
        public static List<string> Drucker()
        {
            // Printing-system failures give an empty list instead of an exception, so callers
            // treat an unavailable spooler as having no printers.
            try
            {
                using var server = new System.Printing.LocalPrintServer();
                // Both local queues and connected network queues are listed, by full name and in
                // alphabetical order.
                return server.GetPrintQueues(new[] { System.Printing.EnumeratedPrintQueueTypes.Local, System.Printing.EnumeratedPrintQueueTypes.Connections })
                    .Select(q => q.FullName).OrderBy(n => n).ToList();
            }
            catch (Exception ex) when (ex is System.Printing.PrintSystemException or InvalidOperationException or System.ComponentModel.Win32Exception)
            {
                return [];
            }
        }

        /// <summary>
        /// Entries are tried in order and the first substring hit wins, so specific names must stay
        /// ahead of broader ones: a queue named "SBARCO T4ES" hits "T4ES" before the generic
        /// "SBARCO" entry.
        /// </summary>
        public static readonly IReadOnlyList<(string Match, string Model)> Modelle =
        [
            ("O4-350", "Argox O4-350 (300 dpi, ZPL)"),
            ("T4ES", "SBARCO T4ES (300 dpi, ZPL)"),
            ("SBARCO", "SBARCO (300 dpi, ZPL)"),
            ("Argox", "Argox (ZPL)"),
            ("Zebra", "Zebra (ZPL)"),
        ];

        /// <summary>
        /// The match is a case-insensitive substring test and gives null when no entry fits, which
        /// UsbEtikettendrucker uses as its filter.
        /// </summary>
        public static string? Modell(string drucker)
            => Modelle.Where(m => drucker.Contains(m.Match, StringComparison.OrdinalIgnoreCase)).Select(m => m.Model).FirstOrDefault();

        /// <summary>USB ports that belong to an attached label printer.</summary>
        public static List<(string Anschluss, string Geraet)> UsbEtikettendrucker()
        {
            var found = new List<(string, string)>();
            try
            {
                // Each subkey under this device class key stands for one device; if the key is
                // missing, the empty list is returned.
                using var key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Control\DeviceClasses\{28d78fad-5a12-11d1-ae5b-0000f803a8c2}");
                if (key is null)
                    return found;

                foreach (var dev in key.GetSubKeyNames())
                {
                    using var geraetParameter = key.OpenSubKey(dev + @"\#\Device Parameters");
                    // Devices without an integer Port Number value are skipped.
                    if (geraetParameter?.GetValue("Port Number") is not int portNummer)
                        continue;

                    // A missing description becomes an empty string, which matches no model and is
                    // dropped.
                    var name = (geraetParameter.GetValue("Port Description") as string ?? "").Trim();
                    if (Modell(name) is null)
                        continue;

                    // The port number is padded to three digits, so port 1 becomes "USB001".
                    found.Add(($"USB{portNummer:000}", name));
                }
            }
            catch (Exception ex) when (ex is System.Security.SecurityException or UnauthorizedAccessException or IOException) { }

            // Distinct drops repeated port and description pairs that several device entries may
            // report.
            return found.Distinct().ToList();
        }

        /// <summary>Creates a print queue for the attached label printer (asks for administrator rights).</summary>
        public static string Einrichten()
        {
            // Only the first USB printer found is set up.
            var usb = UsbEtikettendrucker();
            if (usb.Count == 0)
                throw new IOException("Kein Etikettendrucker am USB gefunden. Bitte den Drucker anschließen, einschalten und kurz warten, dann erneut versuchen.");

            var (anschluss, geraet) = usb[0];
            var vorher = Drucker();

            // A queue whose name contains the device description is reused without asking for
            // elevation.
            var vorhanden = vorher.FirstOrDefault(d => d.Contains(geraet, StringComparison.OrdinalIgnoreCase));

            // Doubles single quotes for PowerShell single-quoted literals, so an apostrophe in the
            // device name cannot end the string early.
            static string Esc(string s) => s.Replace("'", "''");

            if (vorhanden is not null)
                return vorhanden;

            // The new queue is named after the device description plus a fixed suffix.
            var warteschlange = geraet + " (BrataZa)";
            if (vorher.Contains(warteschlange))
                return warteschlange;

            // The script stops at its first error, installs the generic text driver only when it
            // is absent, and then binds the new queue to the USB port.
            var skript = string.Concat(
                "$ErrorActionPreference='Stop'; if (-not (Get-PrinterDriver -Name 'Generic / Text Only' -ErrorAction SilentlyContinue)) { Add-PrinterDriver -Name 'Generic / Text Only' }; ",
                $"Add-Printer -Name '{Esc(warteschlange)}' -DriverName 'Generic / Text Only' -PortName '{anschluss}'");

            // -EncodedCommand expects Base64 of UTF-16LE text, which Encoding.Unicode produces, so
            // the script needs no command-line quoting.
            var cmd = new ProcessStartInfo("powershell.exe", "-NoProfile -ExecutionPolicy Bypass -WindowStyle Hidden -EncodedCommand "
                + Convert.ToBase64String(System.Text.Encoding.Unicode.GetBytes(skript)));
            // The runas verb only works with shell execute and brings up the Windows elevation
            // prompt.
            cmd.UseShellExecute = true;
            cmd.Verb = "runas";
            cmd.WindowStyle = ProcessWindowStyle.Hidden;
            try
            {
                using var prozess = Process.Start(cmd);
                // Waits at most 60 seconds; the exit code is not read, and success is judged below
                // by listing the queues again.
                prozess?.WaitForExit(60_000);
            }
            catch (System.ComponentModel.Win32Exception)
            {
                // Declining the elevation prompt makes Process.Start throw the Win32Exception
                // caught here.
                throw new IOException("Die Einrichtung wurde abgebrochen (Windows-Rückfrage nicht bestätigt).");
            }

            if (!Drucker().Contains(warteschlange))
                throw new IOException("Windows hat den Drucker nicht angelegt. Bitte den Drucker in den Windows-Einstellungen hinzufügen und hier auswählen.");

            return warteschlange;
        }

        /// <summary>Print labels </summary>
        public static string? Drucken(Einstellungen e, EtikettLayout l, IReadOnlyDictionary<string, string> texte, EtikettCode code, int anzahl)
        {
            // Only whether a logo exists matters for laying out the elements; the image itself is
            // decoded separately by Logo.
            var logo = LogoDaten(e, l) is not null;
            var elemente = Etiketten.Elemente(l, texte, logo, Etiketten.NameFuer(l, e), code);
            // The copy count and print strength are written into the ZPL itself; the result is
            // null on success or an error message.
            return Senden(e, Etiketten.Zpl(l, elemente, Logo(e, l), Etiketten.Versatz(e, l.Schluessel), anzahl, e.EtikettDruckstaerke));
        }

        /// <summary>Test label for printer configuration.</summary>
        public static string? Testetikett(Einstellungen e, EtikettLayout l)
            => Senden(e, Etiketten.Zpl(l, Etiketten.Testelemente(l), null, Etiketten.Versatz(e, l.Schluessel), 1, e.EtikettDruckstaerke));

        /// <summary>
        /// Returns a message instead of throwing, with null meaning sent; a blank or
        /// whitespace-only printer name gives a hint without contacting the spooler.
        /// </summary>
        static string? Senden(Einstellungen e, string zpl)
        {
            if (e.EtikettenDrucker.Trim() == "")
                return "Bitte zuerst in den Einstellungen den Etikettendrucker wählen.";
            try
            {
                // The name is trimmed here as well, to match the blank check above.
                RawSenden(e.EtikettenDrucker.Trim(), System.Text.Encoding.UTF8.GetBytes(zpl), "BrataZa Etikett");
                return null;
            }
            catch (IOException ex)
            {
                // Only IOException becomes a message; other exceptions propagate to the caller.
                return ex.Message;
            }
        }

        // ---- Logo & Vorschau ---------------------------------------------

        public static byte[]? LogoDaten(Einstellungen e, EtikettLayout l)
        {
            var eigenes = EigenesLogo(l);
            // A layout-specific logo takes precedence over the global one, and empty arrays count
            // as no logo.
            return eigenes is { Length: > 0 } ? eigenes : (e.EtikettLogo is { Length: > 0 } ? e.EtikettLogo : null);
        }

        public static byte[]? EigenesLogo(EtikettLayout l)
        {
            // LogoWie lets a layout use the logo stored under another layout's key.
            var id = l.LogoWie ?? l.Schluessel;
            // Tracked entities are searched first so that unsaved additions are found, then the
            // database is queried.
            var zeile = App.Db.EtikettLogos.Local.FirstOrDefault(x => x.Layout == id)
                ?? App.Db.EtikettLogos.FirstOrDefault(x => x.Layout == id);
            // An entity marked Deleted still sits in Local until saving, so it is explicitly
            // treated as absent.
            return zeile is null || App.Db.Entry(zeile).State == Microsoft.EntityFrameworkCore.EntityState.Deleted
                || zeile.Daten.Length == 0 ? null : zeile.Daten;
        }

        /// <summary>Logo as a monochrome image sized for the layout, with or without company name.</summary>
        public static Monobild? Logo(Einstellungen e, EtikettLayout l)
        {
            var datei = LogoDaten(e, l);
            if (datei is null)
                return null;

            // The bounding box for a logo with name applies when a company name is set and the
            // layout does not suppress it; only its maximum width and height are used.
            var (_, _, mx, my) = Etiketten.NameFuer(l, e).Trim() != "" && !l.OhneFirmenname
                ? l.LogoMitName : l.Logo;

            // A non-positive width means the layout has no logo area.
            if (mx <= 0)
                return null;

            try
            {
                return Monobild(datei, mx, my);
            }
            catch (Exception ex) when (ex is NotSupportedException or FileFormatException or ArgumentException or IOException)
            {
                // An undecodable image yields no logo instead of failing the print or preview.
                return null;
            }
        }

        public static Monobild Monobild(byte[] daten, int maxB, int maxH)
        {
            // OnLoad caches the pixels at creation, so the stream is not needed afterwards; only
            // the first frame is used.
            var decoder = System.Windows.Media.Imaging.BitmapDecoder.Create(
                new MemoryStream(daten), System.Windows.Media.Imaging.BitmapCreateOptions.PreservePixelFormat, System.Windows.Media.Imaging.BitmapCacheOption.OnLoad);
            var original = decoder.Frames[0];

            // Fits the image into the box while keeping the aspect ratio: 600×300 into 300×200
            // gives f = min(0.5, 0.667) = 0.5 and a result of 300×150. Smaller images are scaled
            // up.
            var f = Math.Min((double)maxB / original.PixelWidth, (double)maxH / original.PixelHeight);
            int width = Math.Max(1, (int)(original.PixelWidth * f));
            var height = Math.Max(1, (int)(original.PixelHeight * f));

            var drawing = new System.Windows.Media.DrawingVisual();
            System.Windows.Media.RenderOptions.SetBitmapScalingMode(drawing, System.Windows.Media.BitmapScalingMode.HighQuality);
            using (var dc = drawing.RenderOpen())
            {
                // Painting white first makes transparent areas white, so they do not turn black at
                // the threshold.
                dc.DrawRectangle(Brushes.White, null, new Rect(0, 0, width, height));
                dc.DrawImage(original, new Rect(0, 0, width, height));
            }

            // At 96 dpi one logical unit is one pixel, so the bitmap is exactly width×height;
            // CopyPixels uses a stride of width×4 bytes.
            var target = new System.Windows.Media.Imaging.RenderTargetBitmap(width, height, 96, 96, System.Windows.Media.PixelFormats.Pbgra32);
            target.Render(drawing);
            var values = new byte[width * height * 4];
            target.CopyPixels(values, width * 4, 0);

            var bild = new Monobild(width, height);
            for (int i = 0; i < width * height; i++)
                bild.Punkte[i] = values[i * 4] * 0.114 + values[i * 4 + 1] * 0.587 + values[i * 4 + 2] * 0.299 < 128;

            return bild;
        }

        public static void Vorschau(Canvas c, EtikettLayout l, IEnumerable<EtikettElement> elemente, Monobild? logo, double breitePx)
        {
            // Flaeche gives the printable area in label dots; f maps dots to screen pixels, so a
            // width of 800 dots shown at 400 px gives f = 0.5.
            var (links, oben, breit, hoch) = l.Flaeche;
            var f = breitePx / breit;
            c.Children.Clear();
            c.Width = breitePx;
            c.Height = hoch * f;
            c.ClipToBounds = true;

            c.Children.Add(new System.Windows.Shapes.Rectangle
            {
                Width = breit * f, Height = hoch * f, Fill = Brushes.White, Stroke = Brushes.Silver,
                RadiusX = 4, RadiusY = 4
            });

            // Linien holds Y positions in label coordinates, drawn as dashed guides relative to
            // the top of the area.
            foreach (var zeile in l.Linien)
            {
                var linie = new System.Windows.Shapes.Line
                {
                    X1 = 0, X2 = breit * f, Y1 = (zeile - oben) * f, Y2 = (zeile - oben) * f,
                    Stroke = Brushes.Silver, StrokeDashArray = [4, 3]
                };
                c.Children.Add(linie);
            }

            // Keys the data fields by position so text elements can look up their maximum width;
            // ToDictionary throws if two fields share a position.
            var datenFelder = l.Felder.ToDictionary(ff => (ff.X, ff.Y));
            foreach (var g in elemente)
            {
                double x = (g.X - links) * f, y = (g.Y - oben) * f;
                switch (g)
                {
                    // Image elements are only drawn when a logo was supplied.
                    case EtikettBild bimg when logo is not null:
                    {
                        var bild = new Image
                        {
                            Source = Bitmap(bimg.Gedreht ? Etiketten.Gedreht(logo) : logo),
                            Width = logo.Breite * f, Height = logo.Hoehe * f
                        };
                        // The logo is centred horizontally in its box unless Links is set, and it
                        // is always centred vertically.
                        Canvas.SetLeft(bild, bimg.Links ? x : x + (bimg.B - logo.Breite) / 2.0 * f);
                        Canvas.SetTop(bild, y + (bimg.H - logo.Hoehe) / 2.0 * f);
                        c.Children.Add(bild);
                        break;
                    }

                    case EtikettStrichcode code:
                    {
                        var bild = new Image { Source = Bitmap(code.Bild), Width = code.Bild.Breite * f, Height = code.Bild.Hoehe * f };
                        // Nearest-neighbour scaling keeps bar edges sharp instead of blurring
                        // them.
                        System.Windows.Media.RenderOptions.SetBitmapScalingMode(bild, System.Windows.Media.BitmapScalingMode.NearestNeighbor);
                        Canvas.SetLeft(bild, x);
                        Canvas.SetTop(bild, y);
                        c.Children.Add(bild);
                        break;
                    }

                    case EtikettText t:
                    {
                        // The width limit comes from the data field at the same position,
                        // otherwise from the block width; a value of zero disables the warning in
                        // ZuLang.
                        var maxBreite = datenFelder.TryGetValue((t.X, t.Y), out var feld) ? feld.MaxBreite : t.BlockBreite;
                        var text = new TextBlock
                        {
                            Text = t.Text,
                            FontFamily = new System.Windows.Media.FontFamily("Arial Narrow, Arial"),
                            FontWeight = FontWeights.Bold,
                            FontSize = t.Hoehe * f * 0.95,
                            LineHeight = t.Hoehe * f,
                            LineStackingStrategy = LineStackingStrategy.BlockLineHeight,
                            Foreground = ZuLang(t, maxBreite) ? Brushes.Firebrick : Brushes.Black
                        };
                        // A block width gives the text a fixed width with centred lines.
                        if (t.BlockBreite > 0)
                        {
                            text.Width = t.BlockBreite * f;
                            text.TextAlignment = TextAlignment.Center;
                        }
                        if (t.Gedreht)
                        {
                            // Rotates about the element's centre, so the rotated text stays in the
                            // same spot.
                            text.RenderTransformOrigin = new System.Windows.Point(0.5, 0.5);
                            text.RenderTransform = new System.Windows.Media.RotateTransform(180);
                        }
                        Canvas.SetLeft(text, x);
                        Canvas.SetTop(text, y);
                        c.Children.Add(text);
                        break;
                    }
                }
            }
        }

        /// <summary>Warn when approximate text would exceed printable label width.</summary>
        public static bool ZuLang(EtikettText t, int maxBreite)
            => maxBreite > 0 && t.Text.Length * t.Breite * 0.6 > maxBreite;

        private static System.Windows.Media.Imaging.BitmapSource Bitmap(Monobild bild)
        {
            var pix = new byte[bild.Breite * bild.Hoehe];
            // Black dots map to 0 and white to 255 in Gray8, one byte per pixel, hence a stride
            // equal to the width.
            for (int i = 0; i < pix.Length; i++) pix[i] = bild.Punkte[i] ? (byte)0 : (byte)255;
            var b = System.Windows.Media.Imaging.BitmapSource.Create(bild.Breite, bild.Hoehe, 96, 96,
                System.Windows.Media.PixelFormats.Gray8, null, pix, bild.Breite);
            // Freezing makes the bitmap immutable, so WPF can share it.
            b.Freeze();
            return b;
        }

        private static void RawSenden(string drucker, byte[] daten, string titel)
        {
            // Every Start call is paired with an End call in a finally block, and the handle is
            // closed even when a later step throws.
            if (!OpenPrinter(drucker, out var handle, nint.Zero))
                throw new IOException($"Der Drucker „{drucker}“ ist nicht erreichbar (Fehler {System.Runtime.InteropServices.Marshal.GetLastWin32Error()}).");
            try
            {
                // Level 1 selects the DocInfo layout; the call returns a job id, and 0 means
                // failure.
                if (StartDocPrinter(handle, 1, new DocInfo { Name = titel }) == 0)
                    throw new IOException($"Der Druckauftrag ließ sich nicht starten (Fehler {System.Runtime.InteropServices.Marshal.GetLastWin32Error()}).");
                try
                {
                    StartPagePrinter(handle);
                    // A short write counts as failure just like a failed call.
                    if (!WritePrinter(handle, daten, daten.Length, out var geschrieben) || geschrieben != daten.Length)
                        throw new IOException($"Die Daten kamen nicht vollständig beim Drucker an (Fehler {System.Runtime.InteropServices.Marshal.GetLastWin32Error()}).");
                    EndPagePrinter(handle);
                }
                finally { EndDocPrinter(handle); }
            }
            finally { ClosePrinter(handle); }
        }
    }
}
