/*
 * Opens and maintains the application's SQLite database through Entity Framework Core and enforces
 * write rules on every save. Oeffnen creates the file if needed. SchemaAbgleichen then adds any
 * missing tables and columns, recording each added column in _neueSpalten, and Grunddaten seeds
 * the required rows. After that, one-time data fixes run, each only when its trigger column was
 * added during this open. The SaveChanges override checks the payment lock, blocks edits to
 * finalised documents and credit notes, books stock changes, and saves. It then recomputes bills
 * of materials through KalkulationDienst, with _rechnetNach preventing a nested recomputation.
 */
using System.Globalization;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using BrataZa.Core.Dienste;
using BrataZa.Core.Druck;
using BrataZa.Core.Lizenz;
using BrataZa.Core.Modelle;


namespace BrataZa.Core.Daten;

/// <summary>
/// Each instance wraps one SQLite file. The schema is built partly by EF Core and partly by the
/// hand-written ALTER and CREATE statements in SchemaAbgleichen, so mapping changes made in
/// OnModelCreating also become the source for columns added to older files.
/// </summary>
public class BrataZaDb : DbContext
{
    public BrataZaDb(DbContextOptions<BrataZaDb> optionen) : base(optionen) { }

    /// <summary>
    /// Each set is an expression-bodied property that calls Set&lt;T&gt;() on every access, so no
    /// set instance is stored in a field.
    /// </summary>
    public DbSet<Firma> Firma => Set<Firma>();
    public DbSet<Einstellungen> Einstellungen => Set<Einstellungen>();
    public DbSet<Kunde> Kunden => Set<Kunde>();
    public DbSet<Ansprechpartner> Ansprechpartner => Set<Ansprechpartner>();
    public DbSet<Artikel> Artikel => Set<Artikel>();
    public DbSet<Warengruppe> Warengruppen => Set<Warengruppe>();
    public DbSet<ImportLauf> ImportLaeufe => Set<ImportLauf>();
    public DbSet<Beleg> Belege => Set<Beleg>();
    public DbSet<Belegposition> Belegpositionen => Set<Belegposition>();
    public DbSet<Belegprotokoll> Belegprotokolle => Set<Belegprotokoll>();
    public DbSet<Nummernkreis> Nummernkreise => Set<Nummernkreis>();
    public DbSet<Kalkulation> Kalkulationen => Set<Kalkulation>();
    public DbSet<KalkPosten> KalkPosten => Set<KalkPosten>();
    public DbSet<KalkVorlage> KalkVorlagen => Set<KalkVorlage>();
    public DbSet<KalkVorlagePosten> KalkVorlagePosten => Set<KalkVorlagePosten>();
    public DbSet<SepaLauf> SepaLaeufe => Set<SepaLauf>();
    public DbSet<SepaLaufPosten> SepaLaufPosten => Set<SepaLaufPosten>();
    public DbSet<PreisAnpassung> PreisAnpassungen => Set<PreisAnpassung>();
    public DbSet<ArtikelFoto> ArtikelFotos => Set<ArtikelFoto>();
    public DbSet<PreisAnpassungPosten> PreisAnpassungPosten => Set<PreisAnpassungPosten>();
    public DbSet<Brief> Briefe => Set<Brief>();
    public DbSet<Katalog> Kataloge => Set<Katalog>();
    public DbSet<KatalogArtikel> KatalogArtikel => Set<KatalogArtikel>();
    public DbSet<Auswahlschein> Auswahlscheine => Set<Auswahlschein>();
    public DbSet<AuswahlPosten> AuswahlPosten => Set<AuswahlPosten>();
    public DbSet<Kundenvorgang> Kundenvorgaenge => Set<Kundenvorgang>();
    public DbSet<Abo> Abos => Set<Abo>();
    public DbSet<EtikettLogo> EtikettLogos => Set<EtikettLogo>();
    public DbSet<Lagerbuchung> Lagerbuchungen => Set<Lagerbuchung>();
    public DbSet<KundenDokument> KundenDokumente => Set<KundenDokument>();
    public DbSet<Mailing> Mailings => Set<Mailing>();
    public DbSet<Ankauf> Ankaeufe => Set<Ankauf>();
    public DbSet<AnkaufPosten> AnkaufPosten => Set<AnkaufPosten>();
    public DbSet<Gutachten> Gutachten => Set<Gutachten>();
    public DbSet<GutachtenStueck> GutachtenStuecke => Set<GutachtenStueck>();
    public DbSet<GutachtenMetall> GutachtenMetalle => Set<GutachtenMetall>();
    public DbSet<GutachtenStein> GutachtenSteine => Set<GutachtenStein>();
    public DbSet<GutachtenFoto> GutachtenFotos => Set<GutachtenFoto>();
    public DbSet<Zertifikat> Zertifikate => Set<Zertifikat>();
    public DbSet<ZertifikatMetall> ZertifikatMetalle => Set<ZertifikatMetall>();
    public DbSet<ZertifikatStein> ZertifikatSteine => Set<ZertifikatStein>();
    public DbSet<ZertifikatFoto> ZertifikatFotos => Set<ZertifikatFoto>();
    public DbSet<Eingangsbeleg> Eingangsbelege => Set<Eingangsbeleg>();
    public DbSet<EingangsbelegDatei> EingangsbelegDateien => Set<EingangsbelegDatei>();
    public DbSet<Kontoumsatz> Kontoumsaetze => Set<Kontoumsatz>();
    public DbSet<KeinBelegRegel> KeinBelegRegeln => Set<KeinBelegRegel>();
    // ===== Lizenz & Sperre =====

    private string? _sperrCode;
    /// <summary>
    /// _sperrCode and _sperre cache the last license check. The code is verified again only when
    /// the stored Lizenzcode text differs from _sperrCode.
    /// </summary>
    private bool _sperre;
    /// <summary>
    /// True while a bill-of-materials recomputation runs. Saves made during that run skip
    /// collecting changed price fields, so a recomputation cannot trigger another recomputation.
    /// </summary>
    private bool _rechnetNach;

    /// <summary>
    /// Beim Schema-Abgleich neu angelegte Spalten ("Tabelle.Spalte") — steuern die
    /// einmaligen Datenabgleiche beim Öffnen.
    /// </summary>
    private readonly HashSet<string> _neueSpalten = new();

    /// <summary>Ordner der Datenbank unter LocalApplicationData.</summary>
    public static string Ordnername { get; set; } = "BrataZa";

    /// <summary>
    /// Uses an ordinal, case-sensitive prefix test: "BrataZa Demo 2" gives true, while "brataza
    /// demo" and "BrataZa" give false.
    /// </summary>
    public static bool Demo => Ordnername.StartsWith("BrataZa Demo", StringComparison.Ordinal);

    /// <summary>
    /// Names of Einstellungen properties. A change to any of them during a save makes SaveChanges
    /// recompute all bills of materials. The names must match mapped properties, because they are
    /// looked up with EntityEntry.Property(string).
    /// </summary>
    private static readonly string[] RechenFelderEinstellungen =
        { "StandardStundensatz", "KursGold", "KursSilber", "KursPlatin", "KursPalladium", "AnkaufAbzug" };

    /// <summary>
    /// Names of Artikel properties. A change to any of them adds that article's Id to the set of
    /// articles whose bills of materials are recomputed after the save.
    /// </summary>
    private static readonly string[] PreisFelder =
        { "Einkaufspreis", "PreisGeschaeftskunde", "GkOhneMetall", "FeinGold", "FeinSilber", "FeinPlatin", "FeinPalladium" };

    /// <summary>
    /// Öffnet die Datenbank, legt das Schema an, gleicht ältere Dateien an das Modell an
    /// und führt die einmaligen Datenabgleiche für neu angelegte Spalten aus.
    /// </summary>
    public static BrataZaDb Oeffnen(string dateipfad)
    {
        // The context is created here and returned undisposed, so the caller owns it and must
        // dispose it.
        var db = new BrataZaDb(new DbContextOptionsBuilder<BrataZaDb>()
            .UseSqlite("Data Source=" + dateipfad).Options);
        // EnsureCreated builds the complete schema only for a new, empty file. For an existing
        // file it changes nothing, which is why SchemaAbgleichen follows.
        db.Database.EnsureCreated();
        db.SchemaAbgleichen();
        // Must run before the data fixes below, because they call HoleEinstellungen, and its
        // First() throws on an empty Einstellungen table.
        db.Grunddaten();
        // A new file gets every column from EnsureCreated, so SchemaAbgleichen adds none and these
        // fixes are skipped. They run only on the first open of an older file after the column
        // appears, which makes each one a one-time step per file.
        if (db._neueSpalten.Contains("Einstellungen.Goldschmiede"))
            db.GoldschmiedeErkennen();
        if (db._neueSpalten.Contains("KalkPosten.GkFaktor"))
            db.GkFaktorenSetzen();
        if (db._neueSpalten.Contains("Artikel.GewichtGold"))
            db.LegierungenUebernehmen();
        if (db._neueSpalten.Contains("Artikel.EkBasis"))
            db.EinkaufMitMetallUebernehmen();
        if (db._neueSpalten.Contains("Einstellungen.Schlaufe82Verschoben"))
            db.Schlaufe82Ausgleichen();
        // Unlike the fixes above, this runs on every open; it returns without saving when no
        // article matches.
        db.GkNullAusEinkaufRechnen();
        return db;
    }

    /// <summary>
    /// Sets the flag to true if metal prices have ever been recorded (KurseStand set), if any
    /// article has a nonzero fine-metal amount, or if any customer's Branche is exactly
    /// "Goldschmied" or "Juwelier". The article check loads all articles and tests them in memory.
    /// </summary>
    private void GoldschmiedeErkennen()
    {
        var einstellungen = HoleEinstellungen();
        einstellungen.Goldschmiede = einstellungen.KurseStand != null
            || Artikel.AsEnumerable().Any(a => a.FeinGold != 0m || a.FeinSilber != 0m || a.FeinPlatin != 0m || a.FeinPalladium != 0m)
            || Kunden.Any(k => k.Branche == "Goldschmied" || k.Branche == "Juwelier");
        SaveChanges();
    }

    private void LegierungenUebernehmen()
    {
        // Only articles for which PreisRechner.HatEdelmetall returns true are handed to
        // Legierungen.AusFeinmetallUebernehmen. All of them are saved together afterwards, and
        // that save goes through the SaveChanges override.
        foreach (var artikel in Artikel.AsEnumerable().Where(PreisRechner.HatEdelmetall))
            Legierungen.AusFeinmetallUebernehmen(artikel);
        SaveChanges();
    }

    /// <summary>
    /// For each settings row that has a nonzero offset for the "schlaufe82" label, moves the x
    /// offset by +1 and rounds it to one decimal, keeping y. Example: (0.5, -1) becomes (1.5, -1),
    /// and (0, 2) becomes (1, 2). A row at (0, 0) is left as it is.
    /// </summary>
    private void Schlaufe82Ausgleichen()
    {
        foreach (var einstellungen in Einstellungen.ToList())
        {
            var (x, y) = Etiketten.Versatz(einstellungen, "schlaufe82");
            if (x != 0d || y != 0d)
                Etiketten.VersatzSetzen(einstellungen, "schlaufe82", Math.Round(x + 1d, 1), y);
        }
        SaveChanges();
    }

    private void GkNullAusEinkaufRechnen()
    {
        // The database filter keeps manually priced, unfrozen articles that have a purchase price.
        // The in-memory filter passes PreisRechner.GkNullNebenEinkauf the GkOhneMetall price for
        // precious-metal articles and PreisGeschaeftskunde for the others. Warengruppe is loaded
        // with each article so it is in memory for the price methods.
        var liste = Artikel.Include(x => x.Warengruppe)
            .Where(x => x.GkPreisManuell && !x.PreisEingefroren && x.Einkaufspreis != null)
            .AsEnumerable()
            .Where(x => PreisRechner.GkNullNebenEinkauf(true,
                PreisRechner.HatEdelmetall(x) ? x.GkOhneMetall : x.PreisGeschaeftskunde, x.Einkaufspreis))
            .ToList();
        if (liste.Count == 0) return;

        // Loaded only when at least one article matched, because of the early return above.
        var einstellungen = HoleEinstellungen();
        foreach (var artikel in liste)
            PreisRechner.GeschaeftskundenpreisAktualisieren(artikel, einstellungen);
        SaveChanges();
    }

    private void EinkaufMitMetallUebernehmen()
    {
        var einstellungen = HoleEinstellungen();
        // Unlike GkNullAusEinkaufRechnen, this ignores GkPreisManuell. It recalculates the
        // business-customer price of every unfrozen precious-metal article that has a purchase
        // price.
        foreach (var artikel in Artikel.Include(x => x.Warengruppe).AsEnumerable()
            .Where(x => PreisRechner.HatEdelmetall(x) && x.Einkaufspreis != null && !x.PreisEingefroren))
            PreisRechner.GeschaeftskundenpreisAktualisieren(artikel, einstellungen);
        SaveChanges();
    }

    private void GkFaktorenSetzen()
    {
        // Passing null recomputes every bill of materials. The flag stops saves made inside
        // StuecklistenNachrechnen from starting another recomputation, and finally resets it even
        // if that call throws.
        _rechnetNach = true;
        try { new KalkulationDienst(this).StuecklistenNachrechnen(null); }
        finally { _rechnetNach = false; }
    }

    #region Lizenz

    /// <summary>
    /// PEM text passed as the key argument to LizenzCode.Pruefen in Zahlungssperre. It is a
    /// settable instance property, so each context can be given a different key before the first
    /// check.
    /// </summary>
    public string LizenzSchluessel { get; set; } = """
        -----BEGIN PUBLIC KEY-----
        MIIBojANBgkqhkiG9w0BAQEFAAOCAY8AMIIBigKCAYEAyEDOgZs+RoLiRCL9tCOu
        kek5lekWbH+dXwquV69/XlXReTDqK2uMT91XbCO3w4VDxh4Fy3xyUsEIFOeuCzP4
        pxuNix3hGQIX2D4tDfMrLac/otU8NMO2c5oiSEKN+P4sKgzfdlhSUBDG7xIrqHG2
        kiOYdPzHxhEp6fo9tahz7r4pDmtbn1uiBizUU3/LBL01MJIa0PWj/e++RH5jJpoZ
        vZWT2IJP57/praV1/+ujKQI9vpVbA0TGMJnpaPDl5zl/2Cg/ujxoEQjvyV7NtSLH
        PGc55CvRocnjEX2cy3ZdCfqUvAXGgN8OxlzFyMAxwwXklYjRBj5QV47qqHHMcOYC
        PjwLD2DwiMQ3YOFg4xWtTx8MbNZCAQYaHQLeoXGspZfmEP1rGnQzzyPjHjqHFT9I
        DOPCJsvHgXz7vq/QmjaWjm7WVZkHRXoC2aXURsySPtK80eWRFbcinBtQhZFEGW6O
        lIq8Y6rwM1zG0uXl2GRjsa12bGhGjlQsxn/rlXTw4KFdAgMBAAE=
        -----END PUBLIC KEY-----
        """;

    /// <summary>true, wenn der hinterlegte Lizenzcode die Installation als gesperrt ausweist.</summary>
    public bool Zahlungssperre()
    {
        // Prefers a tracked settings row from Local, so an unsaved change to Lizenzcode already
        // counts. Otherwise it reads the stored row without tracking it.
        Einstellungen? eintrag = Einstellungen.Local.FirstOrDefault()
            ?? Einstellungen.AsNoTracking().FirstOrDefault();
        // A missing row or a null code both become "", which is never treated as locked.
        string code = eintrag?.Lizenzcode ?? "";
        if (code != _sperrCode)
        {
            // Locked only when a settings row exists, the code is non-empty, Pruefen returns a
            // result, and that result's Edition is Gesperrt. A null result from Pruefen means not
            // locked.
            _sperre = eintrag != null && code != ""
                && LizenzCode.Pruefen(code, eintrag.InstallationsId, LizenzSchluessel) is { } pruefung
                && pruefung.Edition == Edition.Gesperrt;
            _sperrCode = code;
        }
        return _sperre;
    }

    /// <summary>
    /// Bremst die gesperrte Installation vor jedem Speichern aus — Lesen, Drucken,
    /// Exportieren und Sichern bleiben erreichbar.
    /// </summary>
    private void SperreDurchsetzen()
    {
        // Checks every tracked entry and throws at the first one that is blocked. The exception
        // comes before base.SaveChanges, so nothing from this save reaches the file.
        foreach (var eintrag in ChangeTracker.Entries())
        {
            // Because && binds tighter than ||, a Beleg is blocked when it is Added, or when it is
            // Modified while its original status is Entwurf. Edits to finalised documents pass,
            // and deletions of any type are never blocked here. Belegposition and Brief are
            // blocked on add and on change; the other listed types only on add.
            bool neueNachSperre = eintrag.Entity switch
            {
                // Festgeschriebene Belege bleiben änderbar (Zahlung, Mahnung, Storno).
                Beleg => eintrag.State == EntityState.Added || eintrag.State == EntityState.Modified
                    && (Belegstatus)eintrag.OriginalValues["Status"]! == Belegstatus.Entwurf,
                Belegposition => eintrag.State is EntityState.Modified or EntityState.Added,
                Brief => eintrag.State is EntityState.Modified or EntityState.Added,
                Kalkulation => eintrag.State == EntityState.Added,
                Auswahlschein => eintrag.State == EntityState.Added,
                Ankauf => eintrag.State == EntityState.Added,
                Modelle.Gutachten => eintrag.State == EntityState.Added,
                Zertifikat => eintrag.State == EntityState.Added,
                _ => false,
            };
            if (neueNachSperre)
                throw new InvalidOperationException(
                    "BrataZa ist zurzeit gesperrt, weil eine Zahlung für Ihr Abo offen ist. "
                    + "Neue Rechnungen, Angebote, Aufträge, Lieferscheine, Bestellungen, Briefe und Kalkulationen "
                    + "lassen sich deshalb nicht anlegen oder ändern.\n\n"
                    + "Alle bisherigen Daten können Sie weiter ansehen, drucken, als PDF speichern und sichern. "
                    + "Sobald die Zahlung eingegangen ist, schaltet sich BrataZa automatisch wieder frei. "
                    + "Die Kontaktdaten finden Sie auf brataza.de.");
        }
    }

    #endregion
    // ===== Hilfen =====

    /// <summary>
    /// Ergänzt Tabellen und Spalten, die in der vorhandenen Datei noch fehlen. Fehlende
    /// Spalten bekommen den Standardwert eines neu angelegten Modellobjekts.
    /// </summary>
    public void SchemaAbgleichen()
    {
        var verbindung = Database.GetDbConnection();
        if (verbindung.State != System.Data.ConnectionState.Open)
            verbindung.Open();

        // Missing tables are created first, from the model's own script. Their columns then
        // already exist, so the column loop below adds nothing for them and records none of them
        // in _neueSpalten.
        TabellenErgaenzen(verbindung);
        foreach (var typ in Model.GetEntityTypes())
        {
            // Entity types that are not mapped to a table are skipped.
            var tabelle = typ.GetTableName();
            if (tabelle == null) continue;

            // Vorhandene Spalten und welche davon sicher NOT NULL ohne Standardwert sind
            var vorhanden = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // Collects existing columns that are NOT NULL, have no default value and are not part
            // of the primary key. Only these are candidates for removal below.
            var fehlendeSpalten = new List<string>();
            const string pragmaAbfrage = "PRAGMA table_info(\"";

            using (var cmd = verbindung.CreateCommand())
            {
                cmd.CommandText = pragmaAbfrage + tabelle + "\")";
                using var reader = cmd.ExecuteReader();
                while (reader.Read())
                {
                    vorhanden.Add(reader.GetString(1));
                    bool nichtNullableOhneDefault =
                        reader.GetInt32(3) == 1
                        && reader.IsDBNull(4)
                        && reader.GetInt32(5) == 0;
                    if (nichtNullableOhneDefault)
                        fehlendeSpalten.Add(reader.GetString(1));
                }
            }
            if (vorhanden.Count == 0) continue;

            // Altlasten: Spalten NOT NULL ohne Standardwert, die das aktuelle Modell
            // nicht (mehr) kennt, werden entfernt.
            var bekannt = typ.GetProperties().Select(p => p.GetColumnName()!)
                .ToHashSet(StringComparer.OrdinalIgnoreCase);
            // Ein Fehlschlag beim Entfernen ist unkritisch — die Alt-Spalte bleibt
            // einfach liegen.
            foreach (var sp in fehlendeSpalten.Where(sp => !bekannt.Contains(sp)))
            {
                // Only candidates unknown to the current model are dropped. An SqliteException is
                // swallowed and that column stays in the file.
                try
                {
                    using var loeschen = verbindung.CreateCommand();
                    loeschen.CommandText = $"ALTER TABLE \"{tabelle}\" DROP COLUMN \"{sp}\"";
                    loeschen.ExecuteNonQuery();
                }
                catch (SqliteException) { }
            }

            // A fresh instance made with the parameterless constructor supplies each property's
            // default. For example, a bool property initialised to true yields DEFAULT 1 for the
            // added column.
            var muster = Activator.CreateInstance(typ.ClrType);
            foreach (var prop in typ.GetProperties())
            {
                var spalte = prop.GetColumnName();
                // Columns already present, matched case-insensitively, are left unchanged.
                if (vorhanden.Contains(spalte)) continue;
                var clrTyp = prop.PropertyInfo;
                // Properties with no CLR property, such as shadow properties, cannot be read from
                // the sample instance and are not added.
                if (clrTyp == null) continue;

                var sqlTyp = prop.GetColumnType();
                var defaultWert = DefaultWert(clrTyp.GetValue(muster));
                // SQLite rejects ADD COLUMN with NOT NULL unless the default is non-null, so NOT
                // NULL is emitted only for non-nullable properties whose default is not NULL.
                var notNull = !prop.IsNullable && defaultWert != "NULL" ? " NOT NULL" : "";

                using var cmd = verbindung.CreateCommand();
                // The column type comes from the model, so decimal properties are added as TEXT,
                // as set in OnModelCreating.
                cmd.CommandText = $"ALTER TABLE \"{tabelle}\" ADD COLUMN \"{spalte}\" {sqlTyp}{notNull} DEFAULT {defaultWert}";
                cmd.ExecuteNonQuery();
                // Entries have the form "Tabelle.Spalte", which is what Oeffnen checks to decide
                // which one-time fixes to run.
                _neueSpalten.Add($"{tabelle}.{spalte}");
            }
        }

        // Keeps the index in line with OnModelCreating: it is unique only among non-empty customer
        // numbers, so any number of customers may have an empty Kundennummer.
        IndexMitFilterErneuern(verbindung, "IX_Kunden_Kundennummer",
            "CREATE UNIQUE INDEX \"IX_Kunden_Kundennummer\" ON \"Kunden\" (\"Kundennummer\") WHERE \"Kundennummer\" <> ''");

        using (var cmd = verbindung.CreateCommand())
        {
            // IF NOT EXISTS makes this safe to run on every open.
            cmd.CommandText = "CREATE INDEX IF NOT EXISTS \"IX_Kunden_Branche\" ON \"Kunden\" (\"Branche\")";
            cmd.ExecuteNonQuery();
        }

        // Ein früher eindeutig angelegter Index auf ArtikelFotos.ArtikelId wird durch
        // einen einfachen ersetzt.
        using (var cmd = verbindung.CreateCommand())
        {
            cmd.CommandText = "SELECT sql FROM sqlite_master WHERE type = 'index' AND name = 'IX_ArtikelFotos_ArtikelId'";
            // Replaced only if the stored index SQL contains UNIQUE. Once replaced, later opens
            // find a plain index and do nothing.
            if (cmd.ExecuteScalar() is string sql && sql.Contains("UNIQUE", StringComparison.OrdinalIgnoreCase))
            {
                using var loeschen = verbindung.CreateCommand();
                loeschen.CommandText = "DROP INDEX \"IX_ArtikelFotos_ArtikelId\"; CREATE INDEX \"IX_ArtikelFotos_ArtikelId\" ON \"ArtikelFotos\" (\"ArtikelId\")";
                loeschen.ExecuteNonQuery();
            }
        }
    }

    /// <summary>SQL-Literal für den Standardwert einer nachgetragenen Spalte.</summary>
    private static string DefaultWert(object? wert) => wert switch
    {
        null => "NULL",
        bool b => b ? "1" : "0",
        decimal d => "'" + d.ToString(CultureInfo.InvariantCulture) + "'",
        double dbl => dbl.ToString("R", CultureInfo.InvariantCulture),
        DateTime dt => "'" + dt.ToString("yyyy-MM-dd HH:mm:ss.FFFFFFF", CultureInfo.InvariantCulture) + "'",
        Guid g => "'" + g.ToString().ToUpperInvariant() + "'",
        Enum e => Convert.ToInt32(e).ToString(),
        int or long => wert.ToString()!,
        string s => "'" + s.Replace("'", "''") + "'",
        _ => "NULL",
    };

    /// <summary>
    /// Legt einen Index neu an, wenn er fehlt oder noch ohne Filter (WHERE) angelegt ist.
    /// </summary>
    private static void IndexMitFilterErneuern(System.Data.Common.DbConnection verbindung, string name, string anlegen)
    {
        // The index name is inserted into the SQL text by concatenation; sqlite_master returns
        // null when no such index exists.
        const string abfrage = "SELECT sql FROM sqlite_master WHERE type = 'index' AND name = '";
        string? vorhandenSql;
        using (var cmd = verbindung.CreateCommand())
        {
            cmd.CommandText = abfrage + name + "'";
            vorhandenSql = cmd.ExecuteScalar() as string;
        }
        // Any WHERE anywhere in the stored SQL counts as already filtered, and the index is left
        // as it is.
        if (vorhandenSql != null && vorhandenSql.Contains("WHERE", StringComparison.OrdinalIgnoreCase)) return;

        const string drop = "DROP INDEX \"";
        const string create = "\"; ";
        using var umbau = verbindung.CreateCommand();
        // If the index exists without a filter, one command runs "DROP INDEX "name"; " and then
        // the creation statement. If the index is missing, only the creation statement runs.
        umbau.CommandText = (vorhandenSql != null ? drop + name + create : "") + anlegen;
        umbau.ExecuteNonQuery();
    }

    /// <summary>
    /// Legt Tabellen des Modells samt ihrer Indizes an, die in der vorhandenen Datei
    /// noch fehlen.
    /// </summary>
    private void TabellenErgaenzen(System.Data.Common.DbConnection verbindung)
    {
        var vorhanden = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        using (var cmd = verbindung.CreateCommand())
        {
            // Builds a case-insensitive set of every table name in the file, including SQLite's
            // internal tables.
            cmd.CommandText = "SELECT name FROM sqlite_master WHERE type = 'table'";
            using var reader = cmd.ExecuteReader();
            while (reader.Read()) vorhanden.Add(reader.GetString(0));
        }

        // Model table names that are absent from the file; with none missing, the model script is
        // never generated.
        var fehlendeTabellen = Model.GetEntityTypes()
            .Select(e => e.GetTableName())
            .OfType<string>()
            .Where(t => !vorhanden.Contains(t))
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        if (fehlendeTabellen.Count == 0) return;

        // Das Erstellungsskript des Modells, aufgeteilt nach Anweisungen; ausgeführt
        // werden nur jene, deren Tabelle der Datei tatsächlich fehlt.
        var anweisungen = System.Text.RegularExpressions.Regex.Split(Database.GenerateCreateScript(), ";\\s*(?:\\r?\\n|$)")
            .Select(a => a.Trim())
            .Where(a => a.Length > 0)
            .ToList();
        // Group 1 of each pattern captures the table name: the created table for CREATE TABLE, or
        // the table after ON for a unique or plain index.
        var tabellenKopf = new System.Text.RegularExpressions.Regex("^CREATE TABLE \"([^\"]+)\"");
        var indexKopf = new System.Text.RegularExpressions.Regex("^CREATE (?:UNIQUE )?INDEX \"[^\"]+\" ON \"([^\"]+)\"");
        // With the patterns as the outer loop, every missing CREATE TABLE runs before any index
        // statement, so each index is created on a table that already exists. Statements for
        // tables already in the file are skipped.
        foreach (var kopf in new[] { tabellenKopf, indexKopf })
        foreach (var anweisung in anweisungen)
        {
            var treffer = kopf.Match(anweisung);
            if (!treffer.Success || !fehlendeTabellen.Contains(treffer.Groups[1].Value)) continue;
            using var cmd = verbindung.CreateCommand();
            cmd.CommandText = anweisung;
            cmd.ExecuteNonQuery();
        }
    }

    #region Grunddaten

    /// <summary>
    /// Must run after the schema exists. It makes sure exactly the rows the rest of the code reads
    /// with First() are present, and it is safe to repeat because each step first checks what
    /// exists.
    /// </summary>
    public void Grunddaten()
    {
        const string neuerHinweis = "Für meine erbrachten Leistungen erlaube ich mir, folgende Positionen zu berechnen:";

        // Any() queries the file, not Local, so the new row counts only once the SaveChanges at
        // the end has run.
        if (!Firma.Any()) Firma.Add(new Firma());
        if (!Einstellungen.Any()) Einstellungen.Add(new Einstellungen());

        // Frühere Standardvorgabe ersetzen.
        foreach (var eintrag in Einstellungen.Where(e => e.KopftextRechnung == "wir berechnen Ihnen:"))
            eintrag.KopftextRechnung = neuerHinweis;

        // Belegnummernkreise.
        (Belegart Art, string Praefix)[] kreise =
        [
            (Belegart.Angebot, "AN-"),
            (Belegart.Auftragsbestaetigung, "AB-"),
            (Belegart.Lieferschein, "LS-"),
            (Belegart.Rechnung, "RE-"),
            (Belegart.Bestellung, "BE-"),
        ];
        // Adds a number range for each listed document type that has none yet, starting in the
        // current year. Existing ranges, including their prefixes, are not touched.
        foreach ((var art, var praefix) in kreise)
        {
            if (!Nummernkreise.Any(n => n.Art == art))
                Nummernkreise.Add(new Nummernkreis { Art = art, Praefix = praefix, Jahr = DateTime.Today.Year });
        }

        // An empty template table is seeded completely. Otherwise the existing templates, with
        // their Posten, go to StandardVorlagen.Aktualisieren, which can add new ones through the
        // callback.
        if (!KalkVorlagen.Any())
            KalkVorlagen.AddRange(StandardVorlagen.Erstellen());
        else
            StandardVorlagen.Aktualisieren(KalkVorlagen.Include(v => v.Posten).ToList(), v => KalkVorlagen.Add(v));

        // This save goes through the SaveChanges override, so the lock and document rules apply to
        // it as well.
        SaveChanges();
    }

    #endregion


    /// <summary>
    /// Example: with Ordnername "BrataZa Demo", the path is the "BrataZa Demo" folder under
    /// LocalApplicationData, ending in brataza.db. Both the base folder and the subfolder are
    /// created if missing.
    /// </summary>
    public static string StandardPfad()
    {
        var ordner = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create), Ordnername);
        Directory.CreateDirectory(ordner);
        return Path.Combine(ordner, "brataza.db");
    }

    /// <summary>
    /// Bucht geänderte Bestände als Lagerkorrektur, sofern der Artikel nicht schon eine
    /// neue Lagerbuchung hat, und ergänzt fehlende Einstandspreise.
    /// </summary>
    private void BestandsaenderungenBuchen()
    {
        // Articles that already have a new Lagerbuchung in this save, found through the navigation
        // or by ArtikelId in Local, get no extra correction. A booking with neither gives a null
        // entry, which matches no article.
        var mitBewegung = ChangeTracker.Entries<Lagerbuchung>()
            .Where(e => e.State == EntityState.Added)
            .Select(e => e.Entity.Artikel
                ?? (e.Entity.ArtikelId == 0 ? null : Artikel.Local.FirstOrDefault(a => a.Id == e.Entity.ArtikelId)))
            .ToHashSet();
        var bestErforderlich = new List<Lagerbuchung>();
        foreach (var eintrag in ChangeTracker.Entries<Artikel>())
        {
            if (mitBewegung.Contains(eintrag.Entity)) continue;
            // Articles with a null Bestand have no stock and are skipped.
            if (eintrag.Entity.Bestand is not { } neu) continue;
            decimal davor;
            // A new article counts from 0. A modified article counts from the original Bestand,
            // with null taken as 0, and only if Bestand itself changed. Example: 5 changed to 8
            // books +3 as "Bestand geändert". A new imported article with Bestand 10 books +10 as
            // "Datenübernahme".
            if (eintrag.State == EntityState.Added)
                davor = 0m;
            else if (eintrag.State == EntityState.Modified && eintrag.Property(a => a.Bestand).IsModified)
                davor = eintrag.Property(a => a.Bestand).OriginalValue ?? 0m;
            else
                continue;
            if (neu != davor)
                bestErforderlich.Add(new Lagerbuchung
                {
                    Artikel = eintrag.Entity, Menge = neu - davor, Art = Lagerart.Korrektur,
                    Text = eintrag.State == EntityState.Added
                        ? (eintrag.Entity.ImportLaufId != null ? "Datenübernahme" : "Anfangsbestand")
                        : "Bestand geändert",
                });
        }
        // Called before base.SaveChanges, so the corrections are written in the same save as the
        // stock change.
        Lagerbuchungen.AddRange(bestErforderlich);

        // Settings are loaded at most once per save, and only if an article actually lacks an
        // Einstandspreis.
        Einstellungen? einstellungen = null;
        foreach (var artikel in ChangeTracker.Entries<Artikel>()
            .Where(x => x.State is EntityState.Modified or EntityState.Added)
            .Select(x => x.Entity))
        {
            // Every added or changed article that has stock but no Einstandspreis gets the value
            // of KalkulationDienst.Kosten; existing Einstandspreis values are kept.
            if (artikel.Bestand != null && artikel.Einstandspreis == null)
            {
                einstellungen ??= Einstellungen.Local.FirstOrDefault() ?? HoleEinstellungen();
                artikel.Einstandspreis = KalkulationDienst.Kosten(artikel, einstellungen);
            }
        }
    }


    /// <summary>
    /// Throws if the table is empty; Grunddaten ensures a row exists during Oeffnen.
    /// </summary>
    public Einstellungen HoleEinstellungen() => Einstellungen.First();

    /// <summary>
    /// Like HoleEinstellungen, this relies on Grunddaten having added a Firma row.
    /// </summary>
    public Firma HoleFirma() => Firma.First();

    protected override void OnModelCreating(ModelBuilder mb)
    {
        // The filter matches the index that IndexMitFilterErneuern creates in older files, so new
        // and upgraded files share one definition.
        mb.Entity<Kunde>().HasIndex(k => k.Kundennummer).IsUnique().HasFilter("\"Kundennummer\" <> ''");
        mb.Entity<Kunde>().HasIndex(k => k.Branche);
        // Deleting a supplier customer clears LieferantId on its articles instead of deleting
        // them.
        mb.Entity<Artikel>().HasOne<Kunde>().WithMany().HasForeignKey(a => a.LieferantId).OnDelete(DeleteBehavior.SetNull);
        mb.Entity<Kunde>().HasIndex(k => k.Nachname);
        mb.Entity<Kunde>().HasIndex(k => k.Firma);
        mb.Entity<Kunde>().Ignore(k => k.Anzeigename);
        mb.Entity<Einstellungen>().Ignore(e => e.DirektVersand);
        mb.Entity<Kunde>().HasMany(k => k.Ansprechpartner).WithOne().HasForeignKey(a => a.KundeId).OnDelete(DeleteBehavior.Cascade);
        mb.Entity<KundenDokument>().HasOne(d => d.Kunde).WithMany().HasForeignKey(d => d.KundeId).OnDelete(DeleteBehavior.Cascade);
        mb.Entity<KundenDokument>().HasIndex(d => d.KundeId);
        mb.Entity<Artikel>().HasIndex(a => a.Artikelnummer).IsUnique();
        mb.Entity<ArtikelFoto>().HasOne(f => f.Artikel).WithMany().HasForeignKey(f => f.ArtikelId).OnDelete(DeleteBehavior.Cascade);
        mb.Entity<ArtikelFoto>().HasIndex(f => f.ArtikelId);
        mb.Entity<Artikel>().HasIndex(a => a.Bezeichnung);
        mb.Entity<Warengruppe>().HasIndex(w => w.Name).IsUnique();
        mb.Entity<Warengruppe>().HasMany(w => w.Artikel).WithOne(a => a.Warengruppe).HasForeignKey(a => a.WarengruppeId).OnDelete(DeleteBehavior.SetNull);
        // Numbers must be unique only when non-empty, so documents that do not yet have a number
        // do not collide.
        mb.Entity<Beleg>().HasIndex(b => b.Nummer).IsUnique().HasFilter("\"Nummer\" <> ''");
        mb.Entity<Beleg>().HasIndex(b => new { b.Art, b.Datum });
        // Restrict stops a customer from being deleted while documents still refer to them.
        mb.Entity<Beleg>().HasOne(b => b.Kunde).WithMany().HasForeignKey(b => b.KundeId).OnDelete(DeleteBehavior.Restrict);
        mb.Entity<Beleg>().HasMany(b => b.Positionen).WithOne().HasForeignKey(p => p.BelegId).OnDelete(DeleteBehavior.Cascade);
        mb.Entity<Beleg>().Ignore(b => b.IstRechnungsart).Ignore(b => b.Aenderbar).Ignore(b => b.IstAltbeleg);
        mb.Entity<Belegposition>().Ignore(p => p.Gesamt);
        mb.Entity<Belegprotokoll>().HasIndex(p => p.BelegId);
        mb.Entity<Nummernkreis>().HasIndex(n => n.Art).IsUnique();
        mb.Entity<SepaLauf>().HasMany(l => l.Posten).WithOne().HasForeignKey(p => p.SepaLaufId).OnDelete(DeleteBehavior.Cascade);
        mb.Entity<PreisAnpassung>().HasMany(a => a.Posten).WithOne().HasForeignKey(p => p.PreisAnpassungId).OnDelete(DeleteBehavior.Cascade);
        mb.Entity<SepaLaufPosten>().HasIndex(p => p.BelegId);
        mb.Entity<SepaLaufPosten>().HasIndex(p => p.Mandatsreferenz);
        mb.Entity<Kalkulation>().HasOne(k => k.Kunde).WithMany().HasForeignKey(k => k.KundeId).OnDelete(DeleteBehavior.SetNull);
        mb.Entity<Kalkulation>().HasMany(k => k.Posten).WithOne().HasForeignKey(p => p.KalkulationId).OnDelete(DeleteBehavior.Cascade);
        mb.Entity<KalkPosten>().Ignore(p => p.Betrag);
        mb.Entity<Brief>().HasOne(b => b.Kunde).WithMany().HasForeignKey(b => b.KundeId).OnDelete(DeleteBehavior.SetNull);
        mb.Entity<Brief>().HasIndex(b => b.Datum);
        mb.Entity<Auswahlschein>().HasOne(a => a.Kunde).WithMany().HasForeignKey(a => a.KundeId).OnDelete(DeleteBehavior.SetNull);
        mb.Entity<Auswahlschein>().HasMany(a => a.Posten).WithOne().HasForeignKey(p => p.AuswahlscheinId).OnDelete(DeleteBehavior.Cascade);
        mb.Entity<Auswahlschein>().HasIndex(a => a.RueckgabeBis);
        mb.Entity<Ankauf>().HasOne(a => a.Kunde).WithMany().HasForeignKey(a => a.KundeId).OnDelete(DeleteBehavior.SetNull);
        mb.Entity<Ankauf>().HasMany(a => a.Posten).WithOne().HasForeignKey(p => p.AnkaufId).OnDelete(DeleteBehavior.Cascade);
        mb.Entity<Ankauf>().HasIndex(a => a.Datum);
        // The table name is fixed as "Gutachten"; deleting the customer only clears KundeId.
        mb.Entity<Gutachten>().ToTable("Gutachten").HasOne<Kunde>().WithMany().HasForeignKey(g => g.KundeId).OnDelete(DeleteBehavior.SetNull);
        mb.Entity<Gutachten>().HasMany(g => g.Stuecke).WithOne().HasForeignKey(s => s.GutachtenId).OnDelete(DeleteBehavior.Cascade);
        mb.Entity<Gutachten>().HasIndex(g => g.Datum);
        mb.Entity<GutachtenStueck>().HasMany(s => s.Metalle).WithOne().HasForeignKey(m => m.GutachtenStueckId).OnDelete(DeleteBehavior.Cascade);
        mb.Entity<GutachtenStueck>().HasMany(s => s.Steine).WithOne().HasForeignKey(m => m.GutachtenStueckId).OnDelete(DeleteBehavior.Cascade);
        mb.Entity<GutachtenStueck>().HasMany(s => s.Fotos).WithOne().HasForeignKey(m => m.GutachtenStueckId).OnDelete(DeleteBehavior.Cascade);
        mb.Entity<Zertifikat>().ToTable("Zertifikate");
        mb.Entity<Zertifikat>().HasOne<Kunde>().WithMany().HasForeignKey(z => z.KundeId).OnDelete(DeleteBehavior.SetNull);
        mb.Entity<Zertifikat>().HasOne<Artikel>().WithMany().HasForeignKey(z => z.ArtikelId).OnDelete(DeleteBehavior.SetNull);
        mb.Entity<Zertifikat>().HasOne<Beleg>().WithMany().HasForeignKey(z => z.BelegId).OnDelete(DeleteBehavior.SetNull);
        mb.Entity<Zertifikat>().HasMany(z => z.Metalle).WithOne().HasForeignKey(m => m.ZertifikatId).OnDelete(DeleteBehavior.Cascade);
        mb.Entity<Zertifikat>().HasMany(z => z.Steine).WithOne().HasForeignKey(m => m.ZertifikatId).OnDelete(DeleteBehavior.Cascade);
        mb.Entity<Zertifikat>().HasMany(z => z.Fotos).WithOne().HasForeignKey(m => m.ZertifikatId).OnDelete(DeleteBehavior.Cascade);
        mb.Entity<Zertifikat>().HasIndex(z => z.Datum);
        mb.Entity<Kundenvorgang>().HasIndex(v => v.KundeId);
        mb.Entity<Abo>().HasOne(a => a.Kunde).WithMany().HasForeignKey(a => a.KundeId).OnDelete(DeleteBehavior.Cascade);
        // Deleting an article also deletes its stock bookings.
        mb.Entity<Lagerbuchung>().HasOne(b => b.Artikel).WithMany().HasForeignKey(b => b.ArtikelId).OnDelete(DeleteBehavior.Cascade);
        mb.Entity<Lagerbuchung>().HasIndex(b => new { b.ArtikelId, b.Datum });
        mb.Entity<Lagerbuchung>().HasIndex(b => b.BelegId);
        mb.Entity<Eingangsbeleg>().HasMany(e => e.Dateien).WithOne().HasForeignKey(d => d.EingangsbelegId).OnDelete(DeleteBehavior.Cascade);
        mb.Entity<Eingangsbeleg>().HasIndex(e => e.Datum);
        mb.Entity<Eingangsbeleg>().HasIndex(e => e.Nummer);
        mb.Entity<Eingangsbeleg>().Ignore(e => e.IstBewirtung);
        mb.Entity<Eingangsbeleg>().HasOne<Kunde>().WithMany().HasForeignKey(e => e.LieferantId).OnDelete(DeleteBehavior.SetNull);
        mb.Entity<Kontoumsatz>().HasIndex(u => u.Datum);
        mb.Entity<Kontoumsatz>().HasIndex(u => u.Schluessel);
        mb.Entity<Kontoumsatz>().HasOne<Eingangsbeleg>().WithMany().HasForeignKey(u => u.EingangsbelegId).OnDelete(DeleteBehavior.SetNull);
        mb.Entity<KalkVorlage>().HasMany(v => v.Posten).WithOne().HasForeignKey(p => p.KalkVorlageId).OnDelete(DeleteBehavior.Cascade);
        // Dezimalwerte als Text speichern, damit sie exakt bleiben.
        foreach (var typ in mb.Model.GetEntityTypes())
        foreach (var prop in typ.GetProperties())
            if (prop.ClrType == typeof(decimal) || prop.ClrType == typeof(decimal?))
                prop.SetColumnType("TEXT");
    }

    /// <summary>
    /// Speichert mit Prüfung der Zahlungssperre und der Festschreibung von Belegen und
    /// Gutschriften; geänderte Preis- oder Rechenfelder lösen das Nachrechnen der
    /// Stücklisten aus.
    /// </summary>
    public override int SaveChanges(bool acceptAllChangesOnSuccess)
    {
        // Changes are detected once, up front, so State and IsModified reflect in-memory edits
        // before any rule below reads them.
        ChangeTracker.DetectChanges();
        if (Zahlungssperre()) SperreDurchsetzen();

        // Diese Felder darf auch ein festgeschriebener Beleg ändern.
        HashSet<string> erlaubt = new HashSet<string> { "Status", "StornoId", "GeaendertAm", "BezahltAm", "Mahnstufe", "LetzteMahnungAm", "WareneingangAm", "Kategorie" };
        foreach (var eintrag in ChangeTracker.Entries<Beleg>())
            if (eintrag.State is EntityState.Modified or EntityState.Deleted
                && (Belegstatus)eintrag.OriginalValues[nameof(Beleg.Status)]! != Belegstatus.Entwurf)
            {
                // Belege aus einer Datenübernahme dürfen gelöscht werden.
                if (eintrag.State == EntityState.Deleted && eintrag.Entity.ImportLaufId != null) continue;
                // A finalised document may be deleted only if it came from a data import; the
                // check above lets those through.
                if (eintrag.State == EntityState.Deleted)
                    throw new InvalidOperationException("Festgeschriebene Belege können nicht gelöscht werden. Bitte stornieren.");
                if (eintrag.Properties.Any(p => p.IsModified && !erlaubt.Contains(p.Metadata.Name)))
                    throw new InvalidOperationException("Festgeschriebene Belege können nicht geändert werden. Bitte über „Korrigieren“ stornieren und neu erstellen.");
            }
        foreach (var eintrag in ChangeTracker.Entries<Belegposition>())
        {
            if (eintrag.State is not (EntityState.Added or EntityState.Modified or EntityState.Deleted)) continue;
            var belegId = eintrag.Entity.BelegId;
            // Positions whose BelegId is not yet a positive key are not checked.
            if (belegId <= 0) continue;
            // Positions of a document added in the same save are always allowed.
            var beleg = ChangeTracker.Entries<Beleg>().FirstOrDefault(b => b.Entity.Id == belegId);
            if (beleg is { State: EntityState.Added }) continue;
            // Positionen eines gelöschten Belegs aus einer Datenübernahme dürfen mit gelöscht werden.
            if (eintrag.State == EntityState.Deleted && beleg is { State: EntityState.Deleted }
                && beleg.Entity.ImportLaufId != null) continue;
            // The parent's original status comes from its tracked entry if there is one; otherwise
            // it is read from the file without tracking.
            var original = beleg != null
                ? (Belegstatus)beleg.OriginalValues[nameof(Beleg.Status)]!
                : Belege.AsNoTracking().Where(b => b.Id == belegId).Select(b => b.Status).FirstOrDefault();
            if (original != Belegstatus.Entwurf)
                throw new InvalidOperationException("Positionen festgeschriebener Belege können nicht geändert werden.");
        }

        // Endgültige Gutschriften dürfen nur noch storniert werden.
        HashSet<string> stornoFelder = new HashSet<string>
            { "Status", "StorniertAm", "StornoGrund", "GeaendertAm" };
        // Ankauf entries in Entwurf may change freely. The single other allowed change is
        // Endgueltig to Storniert, touching only stornoFelder. Every other change or deletion,
        // from any non-draft status, throws.
        foreach (var eintrag in ChangeTracker.Entries<Ankauf>())
        {
            if (eintrag.State is not (EntityState.Modified or EntityState.Deleted)) continue;
            var war = (AnkaufStatus)eintrag.OriginalValues[nameof(Ankauf.Status)]!;
            if (war == AnkaufStatus.Entwurf) continue;
            if (eintrag.State == EntityState.Modified && war == AnkaufStatus.Endgueltig && eintrag.Entity.Status == AnkaufStatus.Storniert
                && eintrag.Properties.Where(p => p.IsModified).All(p => stornoFelder.Contains(p.Metadata.Name)))
                continue;
            throw new InvalidOperationException("Endgültige Gutschriften können nicht mehr geändert oder gelöscht werden. Bitte stornieren.");
        }
        foreach (var eintrag in ChangeTracker.Entries<AnkaufPosten>())
        {
            if (eintrag.State is not (EntityState.Added or EntityState.Modified or EntityState.Deleted)) continue;
            // Items without a positive AnkaufId are not checked; otherwise the parent's original
            // status comes from its tracked entry or from the file.
            if (eintrag.Entity.AnkaufId <= 0) continue;
            var ankauf = ChangeTracker.Entries<Ankauf>().FirstOrDefault(x => x.Entity.Id == eintrag.Entity.AnkaufId);
            var war = ankauf != null
                ? (AnkaufStatus)ankauf.OriginalValues[nameof(Ankauf.Status)]!
                : Ankaeufe.AsNoTracking().Where(x => x.Id == eintrag.Entity.AnkaufId).Select(x => x.Status).FirstOrDefault();
            if (war != AnkaufStatus.Entwurf)
                throw new InvalidOperationException("Endgültige Gutschriften können nicht mehr geändert werden.");
        }

        // Runs after all rule checks, so no stock booking is created for a save that is rejected.
        BestandsaenderungenBuchen();
        var betroffen = new HashSet<int>();
        bool alleNachrechnen = false;
        // Changes are collected only in an outer save, not in saves made during a recomputation.
        if (!_rechnetNach)
        {
            foreach (var x in ChangeTracker.Entries<Artikel>())
                if (x.State == EntityState.Modified
                    && PreisFelder.Any(f => x.Property(f).IsModified))
                    betroffen.Add(x.Entity.Id);
            alleNachrechnen = ChangeTracker.Entries<Einstellungen>()
                .Any(e => e.State == EntityState.Modified
                    && RechenFelderEinstellungen.Any(f => e.Property(f).IsModified));
        }
        // Recomputation starts only after this save succeeded. The returned count covers this save
        // alone, not the rows written during recomputation.
        int ergebnis = base.SaveChanges(acceptAllChangesOnSuccess);
        if (betroffen.Count > 0 || alleNachrechnen)
        {
            _rechnetNach = true;
            // Passes null to recompute everything when a settings field changed; otherwise only
            // the collected article Ids. The flag keeps the saves made inside from starting
            // another recomputation.
            try { new KalkulationDienst(this).StuecklistenNachrechnen(alleNachrechnen ? null : betroffen); }
            finally { _rechnetNach = false; }
        }
        return ergebnis;
    }
}
