using System.Net;
using BrataZa.Core.Daten;
using BrataZa.Core.Dienste;
using BrataZa.Core.Druck;
using BrataZa.Core.Import;
using BrataZa.Core.Modelle;

namespace BrataZa.Tests;

/// <summary>Eine festgeschriebene Rechnung über die Dienste, wie die Belegseite sie anlegt.</summary>
internal static class FesteRechnung
{
    /// <summary>
    /// Saved first, then fixed, just as the receipt page does it. Firm data is rewritten on every
    /// call.
    /// </summary>
    public static Beleg Anlegen(BrataZaDb db, decimal einzelpreis, string kunde = "Erika Beispiel",
        Zahlungsart zahlungsart = Zahlungsart.Ueberweisung)
    {
        FirmaEintragen(db);
        var dienst = new BelegDienst(db);
        var b = dienst.Neu(Belegart.Rechnung);
        (b.Kundenname, b.Anschrift, b.Zahlungsart) = (kunde, "Hauptstraße 5\n50667 Köln", zahlungsart);
        b.Positionen.Add(new Belegposition { Bezeichnung = "Trauring 585 Gelbgold", Menge = 1, Einzelpreis = einzelpreis });
        dienst.Speichern(b);
        dienst.Festschreiben(b);
        return b;
    }

    /// <summary>Die Pflichtangaben der Firma, ohne die keine Rechnung festgeschrieben wird.</summary>
    public static void FirmaEintragen(BrataZaDb db)
    {
        var f = db.HoleFirma();
        (f.Name, f.Strasse, f.Plz, f.Ort, f.Steuernummer) = ("Goldschmiede Test", "Ringstraße 1", "50667", "Köln", "214/5678/1234");
        db.SaveChanges();
    }

    public static int Seiten(byte[] pdf) =>
        PdfSharp.Pdf.IO.PdfReader.Open(new MemoryStream(pdf), PdfSharp.Pdf.IO.PdfDocumentOpenMode.Import).PageCount;
}

public class BelegeingangTests
{
    [Fact]
    public void ERechnung_einlesen_und_Paket_fuer_den_Steuerberater()
    {
        using var t = new Testdatenbank();
        var rechnung = FesteRechnung.Anlegen(t.Db, 119m);
        var datei = Path.Combine(t.Ordner, "eingang.pdf");
        File.WriteAllBytes(datei, new BelegAusgabe(t.Db, t.Ordner).Erzeugen(rechnung));
        var dienst = new BelegeingangDienst(t.Db, t.Ordner);

        // The fixed outgoing invoice is read back as an incoming one. Reading it again returns the
        // existing entry as a duplicate and stores nothing new.
        var gelesen = dienst.ERechnungEinlesen(datei);
        var b = gelesen.Beleg!;
        Assert.Null(gelesen.Doppelt);
        Assert.Equal((Belegquelle.ERechnung, 119m, 19m, rechnung.Nummer, "Goldschmiede Test"),
            (b.Quelle, b.Betrag, b.Umsatzsteuer!.Value, b.Rechnungsnummer, b.Lieferant));
        Assert.Equal($"EB-{b.Datum.Year}-0001", b.Nummer);
        Assert.Equal(b.Id, dienst.ERechnungEinlesen(datei).Doppelt!.Id);
        Assert.Single(t.Db.Eingangsbelege);
        // The only file of an e-invoice entry cannot be removed.
        Assert.Throws<InvalidOperationException>(() => dienst.DateiEntfernen(b, b.Dateien.Single()));

        var ziel = Directory.CreateDirectory(Path.Combine(t.Ordner, "Steuerberater")).FullName;
        var (von, bis) = BelegeingangDienst.Monat(b.Datum.Year, b.Datum.Month);
        // The day after the month ends, the package is due for that month, with a deadline 20 days
        // later. Once it is built, nothing is due.
        Assert.Equal((von, bis.AddDays(20)), dienst.PaketFaellig(bis.AddDays(1)));
        var paket = dienst.PaketErstellen(von, bis, ziel, sammelPdf: true, mitAusgang: true);
        Assert.Equal((1, 1, 0, 0), (paket.Ausgang, paket.Eingang, paket.Belege, paket.Kontoauszuege));
        Assert.True(File.Exists(paket.Zip));
        Assert.True(FesteRechnung.Seiten(File.ReadAllBytes(paket.SammelPdf)) >= 3);
        var csv = File.ReadAllText(Path.Combine(paket.Ordner, $"0 Übersicht {BelegeingangDienst.Zeitraumtext(von, bis)}.csv"));
        Assert.Contains($";Einnahmen;Rechnung;Erika Beispiel;{rechnung.Nummer};119,00;19,00;", csv);
        Assert.Contains($";Ausgaben;{b.Art};Goldschmiede Test;{rechnung.Nummer};119,00;19,00;", csv);
        Assert.Null(dienst.PaketFaellig(bis.AddDays(1)));
        var ausgang = Assert.Single(new RechnungsausgangDienst(t.Db).Liste(von, bis));
        Assert.Equal((100m, 19m, 119m), (ausgang.Netto, ausgang.MwSt19, ausgang.Brutto));
    }

    [Fact]
    public void Kontoauszug_einlesen_und_mit_Belegen_abgleichen()
    {
        using var t = new Testdatenbank();
        var belege = new BelegeingangDienst(t.Db, t.Ordner);
        var tanken = belege.Neu(Belegquelle.Papierbeleg, new DateOnly(2026, 3, 2));
        tanken.Art = "Tanken"; tanken.Lieferant = "Tankstelle Müller GmbH"; tanken.Betrag = 59.90m;
        belege.Speichern(tanken);
        var csv = Path.Combine(t.Ordner, "umsaetze.csv");
        File.WriteAllText(csv, "Girokonto 123\n\nBuchungstag;Name Zahlungsbeteiligter;Verwendungszweck;Buchungstext;Betrag\n" +
            "03.03.2026;TANKSTELLE MUELLER;Tankstelle Müller Beleg 4711;Kartenzahlung;-59,90\n" +
            "05.03.2026;;Kontoführung März;Abschluss;-4,50\n" +
            "06.03.2026;Kunde Meier;RE 1;Gutschrift;100,00\n" +
            "07.03.2026;Versand AG;Bestellung 99;Lastschrift;-12,00\n");
        var abgleich = new KontoabgleichDienst(t.Db);

        // The account line and the empty line before the header are skipped. The second import
        // finds all three rows already known.
        Assert.Equal(new EinleseErgebnis(3, 0, 1, new(2026, 3, 3), new(2026, 3, 7)), abgleich.Einlesen(csv));
        var liste = abgleich.Liste(new(2026, 3, 1), new(2026, 3, 31));
        // Matched despite a day's difference and the spelling MUELLER for Müller.
        Assert.Equal([Umsatzstatus.Beleg, Umsatzstatus.Bankgebuehr, Umsatzstatus.Offen], liste.Select(u => u.Status));
        Assert.Equal(tanken.Id, liste[0].EingangsbelegId);
        // Only the −12.00 debit is left without a receipt.
        Assert.Equal("1 Abbuchung im März ohne Beleg (zusammen 12,00 €).", abgleich.Warnung(new(2026, 3, 1), new(2026, 3, 31)));
        Assert.Equal(new EinleseErgebnis(0, 3, 1, new(2026, 3, 3), new(2026, 3, 7)), abgleich.Einlesen(csv));

        // Marking it as needing no receipt clears the warning.
        abgleich.KeinBeleg(liste[2], merken: true);
        Assert.Equal("", abgleich.Warnung(new(2026, 3, 1), new(2026, 3, 31)));

        // A batch entry whose second line has no amount stays one entry with the entry total.
        var sammel = KontoumsatzLeser.LeseCamt("<Document><BkToCstmrStmt><Stmt><Ntry><Amt>150.00</Amt><CdtDbtInd>CRDT</CdtDbtInd>" +
            "<BookgDt><Dt>2026-03-09</Dt></BookgDt><NtryDtls><TxDtls><Amt>100.00</Amt></TxDtls><TxDtls/></NtryDtls></Ntry></Stmt></BkToCstmrStmt></Document>");
        Assert.Equal(150m, Assert.Single(sammel).Betrag);
    }

    [Fact]
    public void Belegfoto_aufbereiten_und_zuruecksetzen()
    {
        using var t = new Testdatenbank();
        // A bright 120 × 90 rectangle sits on a dark background: aspect 1.33, left edge at 40/200
        // = 0.2.
        var bild = new Rasterbild(200, 150);
        for (var y = 0; y < 150; y++)
            for (var x = 0; x < 200; x++)
                Array.Fill(bild.Bgr, (byte)(x is >= 40 and < 160 && y is >= 30 and < 120 ? 235 : 30), (y * 200 + x) * 3, 3);

        var (neu, bearbeitung) = Belegbild.Automatisch(bild, Bildmodus.Keine);
        Assert.InRange(neu.Breite / (double)neu.Hoehe, 1.2, 1.45);
        Assert.InRange(bearbeitung.Ecken[0].X, 0.15, 0.25);

        var dienst = new BelegeingangDienst(t.Db, t.Ordner);
        var beleg = dienst.Neu(Belegquelle.Papierbeleg);
        var original = Belegbild.PpmSchreiben(bild);
        var datei = dienst.DateiHinzufuegen(beleg, original, "PPM", Dateirolle.Foto, "");
        dienst.FotoBearbeitet(datei, original, Belegbild.PpmSchreiben(neu), bearbeitung.Text());
        Assert.Equal(neu.Breite, Belegbild.PpmLesen(File.ReadAllBytes(dienst.Pfad(datei))).Breite);
        // The original bytes are kept separately, and resetting restores them as the file.
        Assert.Equal(original, dienst.Originalfoto(datei));
        dienst.FotoZuruecksetzen(datei);
        Assert.False(datei.IstBearbeitet);
        Assert.Equal(original, File.ReadAllBytes(dienst.Pfad(datei)));
    }

    [Fact]
    public async Task Handyfoto_kommt_ueber_den_Anbieter_an()
    {
        // Reply 204 means no photo yet and still returns true, 200 delivers the photo, and 500
        // returns false.
        var antworten = new Queue<int>([204, 200, 500]);
        using var server = new LokalerServer(k =>
        {
            k.Response.StatusCode = antworten.Dequeue();
            if (k.Response.StatusCode == 200) { k.Response.ContentType = "image/jpeg"; k.Response.OutputStream.Write([0xFF, 0xD8, 0xFF]); }
        });
        // The 70-character text appears in the link cut to 59 characters plus the percent-encoded
        // "…".
        using var empfang = new HandyFotoEmpfang(new string('x', 70), server: server.Adresse);
        byte[]? foto = null;
        empfang.FotoEmpfangen += d => foto = d;

        Assert.EndsWith($"api/foto.php?k={empfang.Schluessel}&t={new string('x', 59)}%E2%80%A6", empfang.Link);
        Assert.True(await empfang.EinmalFragen());
        Assert.Null(foto);
        Assert.True(await empfang.EinmalFragen());
        Assert.Equal([0xFF, 0xD8, 0xFF], foto);
        Assert.False(await empfang.EinmalFragen());
        Assert.Contains("abholen=1", server.Anfragen[0]);
    }
}

/// <summary>Ein HttpListener auf 127.0.0.1 an einem freien Port; merkt sich Adresse und Inhalt jeder Anfrage.</summary>
internal sealed class LokalerServer : IDisposable
{
    private readonly HttpListener _listener = new();
    public string Adresse { get; }
    public List<string> Anfragen { get; } = [];

    public LokalerServer(Action<HttpListenerContext> antwort)
    {
        // The OS picks a free port, which is released again before HttpListener binds it.
        var frei = new System.Net.Sockets.TcpListener(IPAddress.Loopback, 0);
        frei.Start();
        Adresse = $"http://127.0.0.1:{((IPEndPoint)frei.LocalEndpoint).Port}/";
        frei.Stop();
        _listener.Prefixes.Add(Adresse);
        _listener.Start();
        Task.Run(async () =>
        {
            // Requests are handled one at a time, so the handler's queue is drained in request
            // order.
            while (await _listener.GetContextAsync() is { } k)
            {
                Anfragen.Add(k.Request.RawUrl + "\n" + new StreamReader(k.Request.InputStream).ReadToEnd());
                antwort(k);
                // The response is closed only after the handler has filled it.
                k.Response.Close();
            }
        });
    }

    public void Dispose() => _listener.Close();
}
