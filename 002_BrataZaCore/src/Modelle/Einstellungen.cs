/*
 * Settings record for the whole program, covering document packages, numbering counters, price
 * defaults, print layout, mail, licence and registration state, dunning, backup, metal rates and
 * label printing. Nearly every member is a plain property whose initializer gives a new instance
 * its default. Three read-only properties combine other values, and two of them also read the
 * static flag Freigabe.Goldschmiede. Three default texts also exist as public constants.
 */
namespace BrataZa.Core.Modelle;

public class Einstellungen
{
    public int Id { get; set; }

    public bool PaketSammelPdf { get; set; }
    public bool PaketMitUebersicht { get; set; }
    public bool OffenePostenAktiv { get; set; }

    /// <summary>
    /// Holds one category per line, separated by \n. The property below repeats the text as its own
    /// literal, so changing this constant does not change the property's default.
    /// </summary>
    public const string StandardBelegArten =
        "Material / Wareneinkauf\nWerkzeug / Geräte\nTanken\nKfz (Werkstatt, Versicherung)\nBewirtung\nBürobedarf\nPorto / Versand\nTelefon / Internet\nMiete / Nebenkosten\nWerbung\nReisekosten\nFortbildung\nVersicherungen / Beiträge\nZoll / Einfuhrumsatzsteuer\nGebühren\nSonstiges";
    public string BelegArten { get; set; } =
        "Material / Wareneinkauf\nWerkzeug / Geräte\nTanken\nKfz (Werkstatt, Versicherung)\nBewirtung\nBürobedarf\nPorto / Versand\nTelefon / Internet\nMiete / Nebenkosten\nWerbung\nReisekosten\nFortbildung\nVersicherungen / Beiträge\nZoll / Einfuhrumsatzsteuer\nGebühren\nSonstiges";
    public string PaketZiel { get; set; } = "";
    public bool BelegfotoAutomatisch { get; set; } = true;
    public int BelegfotoModus { get; set; } = 1;
    public int PaketFristTag { get; set; } = 20;
    public string PaketLetzterMonat { get; set; } = "";
    public bool PaketMitAusgang { get; set; } = true;
    /// <summary>
    /// The factor is a multiplier (2.3), while StandardGkAufschlag is a plain number (30). Artikel
    /// and Warengruppe carry nullable fields with the same names.
    /// </summary>
    public decimal StandardKalkulationsfaktor { get; set; } = 2.3m;
    public decimal StandardGkAufschlag { get; set; } = 30;
    public string EigeneAusweise { get; set; } = "";
    public string RechnungsKategorien { get; set; } = "";
    public bool EndkundenpreisAufrunden { get; set; } = true;
    /// <summary>
    /// Written as 19, not 0.19. Artikel.MwStSatz has its own default of 19, so changing one does
    /// not change the other.
    /// </summary>
    public decimal StandardMwStSatz { get; set; } = 19;
    public decimal StandardSkontoLastschrift { get; set; } = 2;
    public string KundennummerPraefix { get; set; } = "";
    /// <summary>
    /// The next numbers start at 10001, 70001 and 1001 and are stored as long. Each counter pairs
    /// with the prefix string just before it, and nothing in this class advances them.
    /// </summary>
    public long NaechsteKundennummer { get; set; } = 10001;
    public string LieferantennummerPraefix { get; set; } = "";
    public long NaechsteLieferantennummer { get; set; } = 70001;
    public string ArtikelnummerPraefix { get; set; } = "";
    public long NaechsteArtikelnummer { get; set; } = 1001;
    public bool EinrichtungAbgeschlossen { get; set; }
    /// <summary>
    /// Set explicitly to false. On its own it only switches on the mode; GoldschmiedeAktiv also
    /// needs the licence flag.
    /// </summary>
    public bool Goldschmiede { get; set; } = false;
    /// <summary>
    /// Der Goldschmiede-Schalter wirkt nur, solange die Freigabe reicht.
    /// </summary>
    public bool GoldschmiedeAktiv => Goldschmiede && BrataZa.Core.Lizenz.Freigabe.Goldschmiede;
    public int Programmstarts { get; set; }
    public bool FotosInRechnung { get; set; } = false;
    public bool FotosImAngebot { get; set; } = true;
    public bool FotosInAuftragsbestaetigung { get; set; } = true;
    public int FotoGroesseMm { get; set; } = 30;
    public int KatalogObenErsteMm { get; set; } = 46;
    public int KatalogObenFolgeMm { get; set; } = 46;
    public int AuswahlFristTage { get; set; } = 28;
    public DateOnly? AuswahlErinnertAm { get; set; }
    /// <summary>
    /// Follows the same pattern as StandardBelegArten: the property below keeps its own copy of
    /// this text.
    /// </summary>
    public const string StandardAuswahlBedingungen =
        "Die Stücke bleiben bis zur vollständigen Bezahlung unser Eigentum. Bitte geben Sie alles, was Sie nicht behalten möchten, bis zum genannten Datum unbeschädigt zurück; was Sie behalten, stellen wir Ihnen in Rechnung. Für Verlust oder Beschädigung während der Auswahl haften Sie bis zur Höhe des angegebenen Preises.";
    public string AuswahlBedingungen { get; set; } =
        "Die Stücke bleiben bis zur vollständigen Bezahlung unser Eigentum. Bitte geben Sie alles, was Sie nicht behalten möchten, bis zum genannten Datum unbeschädigt zurück; was Sie behalten, stellen wir Ihnen in Rechnung. Für Verlust oder Beschädigung während der Auswahl haften Sie bis zur Höhe des angegebenen Preises.";
    public int RandLinksMm { get; set; } = 25;
    public bool QuickTipps { get; set; } = true;
    public string Lizenzcode { get; set; } = "";
    public bool PasswortAktiv { get; set; }
    public string AbmeldeGeheimnis { get; set; } = "";
    public string PasswortHash { get; set; } = "";
    public string PasswortSalz { get; set; } = "";
    public decimal StandardStundensatz { get; set; } = 30;
    public int StandardZahlungszielTage { get; set; } = 14;
    public int AngebotGueltigTage { get; set; } = 30;
    public string KopftextAngebot { get; set; } = "vielen Dank für Ihre Anfrage. Gerne bieten wir Ihnen an:";
    public string FusstextAngebot { get; set; } = "Wir freuen uns auf Ihren Auftrag.";
    public string KopftextAuftrag { get; set; } = "vielen Dank für Ihren Auftrag, den wir hiermit bestätigen:";
    public string FusstextAuftrag { get; set; } = "";
    public string KopftextLieferschein { get; set; } = "wir liefern Ihnen:";
    public string FusstextLieferschein { get; set; } = "Ware erhalten:  ____________________  Datum / Unterschrift";
    /// <summary>
    /// The default of KopftextRechnung is a separate literal equal to this constant, not a
    /// reference to it.
    /// </summary>
    public const string StandardKopftextRechnung = "Für meine erbrachten Leistungen erlaube ich mir, folgende Positionen zu berechnen:";
    public string KopftextRechnung { get; set; } = "Für meine erbrachten Leistungen erlaube ich mir, folgende Positionen zu berechnen:";
    public string FusstextRechnung { get; set; } = "Vielen Dank für Ihren Auftrag.\nDiese Rechnung wurde stolz mit www.rechnungsprogramm.example erstellt.";
    public int Anzeigegroesse { get; set; }
    public string BriefkopfEndkunde { get; set; } = "";
    public string BriefkopfEndkundeFolgeseite { get; set; } = "";
    public string BriefkopfGeschaeftskunde { get; set; } = "";
    public string BriefkopfGeschaeftskundeFolgeseite { get; set; } = "";
    /// <summary>
    /// The two Tiefer values are non-null and start at 0. The Oben values below are nullable and
    /// start as null, so for those properties "unset" and 0 are different states.
    /// </summary>
    public int InfoblockTieferEndkunde { get; set; } = 0;
    public int InfoblockTieferGeschaeftskunde { get; set; } = 0;
    public int? InfoblockObenEndkunde { get; set; } = null;
    public int? InfoblockObenGeschaeftskunde { get; set; } = null;
    public int? AnschriftObenEndkunde { get; set; } = null;
    public int? AnschriftObenGeschaeftskunde { get; set; } = null;
    public int? FolgeseiteObenEndkunde { get; set; } = null;
    public int? FolgeseiteObenGeschaeftskunde { get; set; } = null;
    public bool AbsenderzeileMitBriefpapier { get; set; }
    public string SmtpServer { get; set; } = "";
    /// <summary>
    /// Starts at 587, but DirektVersand does not read the port.
    /// </summary>
    public int SmtpPort { get; set; } = 587;
    public string SmtpBenutzer { get; set; } = "";
    public string SmtpPasswortGeschuetzt { get; set; } = "";
    public string ImapServer { get; set; } = "";
    public bool MailInGesendetAblegen { get; set; } = true;
    public bool MailKopieAnMich { get; set; }
    public bool KopieDrucken { get; set; }
    /// <summary>Direktversand ist verfügbar, sobald ein SMTP-Server und das Konto hinterlegt sind.</summary>
    public bool DirektVersand => SmtpServer.Trim() != "" && SmtpBenutzer.Trim() != "";
    public string InstallationsId { get; set; } = "";
    public string RegistrierungAusstehend { get; set; } = "";
    public string EmailBestaetigt { get; set; } = "";
    public DateTime? RegistriertAm { get; set; }
    public DateTime? TestphaseBeendetAm { get; set; }
    public string EmailNachweis { get; set; } = "";
    public string AboAusstehend { get; set; } = "";
    public DateTime? AboAngefragtAm { get; set; }
    public DateOnly? TestBis { get; set; }
    public DateTime? LetzteServerPruefung { get; set; }
    public DateOnly? GrenzeHinweisAm { get; set; }
    public DateOnly? GrenzeSeit { get; set; }
    public string NeueVersion { get; set; } = "";
    public string NeueVersionUrl { get; set; } = "";
    public string AnbieterSchluesselGeschuetzt { get; set; } = "";
    public string AnbieterToken { get; set; } = "";
    public bool MahnwesenAktiv { get; set; }
    public bool LagerAktiv { get; set; }
    public int MahnFristTage { get; set; } = 10;
    /// <summary>
    /// One fee per dunning level: 0 for the first, then 5 and 10.
    /// </summary>
    public decimal MahnGebuehr1 { get; set; } = 0;
    public decimal MahnGebuehr2 { get; set; } = 5;
    public decimal MahnGebuehr3 { get; set; } = 10;
    /// <summary>
    /// Null until a backup time is stored. SicherungAnzahl and SicherungBeimBeenden keep their
    /// defaults until changed.
    /// </summary>
    public DateTime? LetzteSicherung { get; set; }
    public string SicherungZiel { get; set; } = "";
    public bool SicherungBeimBeenden { get; set; } = true;
    public int SicherungAnzahl { get; set; } = 30;
    public DateTime? DatenUnterwegsSeit { get; set; }
    public string DatenUnterwegsNach { get; set; } = "";
    public bool MailingMusterAngelegt { get; set; }
    public int LastschriftTage { get; set; } = 5;
    public bool LastschriftEinzelbuchung { get; set; } = true;
    /// <summary>
    /// The four rates start at 0 and KurseStand starts at null, so a fresh record carries no rates
    /// until they are set.
    /// </summary>
    public decimal KursGold { get; set; }
    public decimal KursSilber { get; set; }
    public decimal KursPlatin { get; set; }
    public decimal KursPalladium { get; set; }
    public DateTime? KurseStand { get; set; }
    public decimal MetallAufschlag { get; set; } = 0;
    /// <summary>
    /// Nullable, unlike the non-null MetallAufschlag above it, so an unset value stays
    /// distinguishable from 0.
    /// </summary>
    public decimal? MetallFaktorEndkunde { get; set; }
    public decimal AnkaufAbzug { get; set; } = 30;
    public bool EtikettenAktiv { get; set; }
    /// <summary>
    /// Preis- und Beschriftungsetiketten, nur als Teil der
    /// Goldschmiede-Oberfläche benutzbar.
    /// </summary>
    public bool EtikettenNutzbar => GoldschmiedeAktiv && EtikettenAktiv;
    public byte[]? EtikettLogo { get; set; }
    public int EtikettDruckstaerke { get; set; }
    public string EtikettenDrucker { get; set; } = "";
    public bool EtikettPreisEndkunde { get; set; } = true;
    /// <summary>
    /// The layout and barcode choices are free strings, "falt" and "code128" by default, not enum
    /// values.
    /// </summary>
    public string EtikettStandardLayout { get; set; } = "falt";
    public string EtikettFirmenname { get; set; } = "";
    public string EtikettKurzname { get; set; } = "";
    public string EtikettVersatz { get; set; } = "";
    public string EtikettBarcode { get; set; } = "code128";
    public bool Schlaufe82Verschoben { get; set; } = true;
}
