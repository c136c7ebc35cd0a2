/*
 * Creates, migrates and seeds the point-of-sale SQLite database, and hands out connections to it.
 * The constructor fixes the database file and builds one connection string. Open gives each caller
 * its own opened connection, which the caller must dispose. Initialize has to run before queries
 * against these tables, since nothing else here creates them: it creates missing tables and
 * indexes, adds columns older files lack, back-fills sort order and selection mode, seeds menu
 * data when Categories is empty, registers extra groups and inserts missing settings keys. Every
 * step uses IF NOT EXISTS, a column check, OR IGNORE or an emptiness test, so a repeated run adds
 * only what is missing, apart from the back-fill updates.
 */
using Microsoft.Data.Sqlite;
namespace ModernPos.Data;

/// <summary>
/// SQLite-DB für den Modern POS.
/// Tabellen: Categories, Products, Extras, ExtraGroups, Customers, Drivers, Orders, OrderItems,
/// OnlineOrders, Reservations, DeliveryAreas, Settings.
/// </summary>
public sealed class PosDatabase
{
    /// <summary>
    /// Connection string derived once from the resolved path in the constructor; every Open call
    /// reuses it.
    /// </summary>
    private readonly string _conn;

    /// <summary>Pfad zur Datenbankdatei (z.B. für Backup-Uebersichten).</summary>
    public string DatabasePath { get; }

    /// <summary>
    /// Resolves the database location: a null, empty or whitespace path falls back to a per-user
    /// default, and any other path is used unchanged.
    /// </summary>
    public PosDatabase(string? path = null)
    {
        if (string.IsNullOrWhiteSpace(path))
        {
            // The default folder is ModernPos under the user's local application data folder, so
            // the file ends up as ModernPos\modernpos.db there.
            string dir = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ModernPos");
            // CreateDirectory does nothing when the folder already exists. It is needed because
            // SQLite can create the file but not its parent folder. For a caller-supplied path no
            // folder is created here.
            Directory.CreateDirectory(dir);
            path = Path.Combine(dir, "modernpos.db");
        }
        // Exposes the resolved path, which is the default one when none was given.
        DatabasePath = path;
        // Only DataSource is set, so the builder's other options keep their defaults.
        _conn = new SqliteConnectionStringBuilder { DataSource = path }.ToString();
    }

    /// <summary>
    /// Returns a new, already opened connection. The caller owns it and must dispose it, as
    /// Initialize does with using.
    /// </summary>
    public SqliteConnection Open()
    {
        var c = new SqliteConnection(_conn);
        // Throws if the file cannot be opened or created, for example when its folder does not
        // exist.
        c.Open();
        return c;
    }

    /// <summary>
    /// The order matters: tables first, then column migrations, then the updates that read the new
    /// columns, then seeding, groups and settings.
    /// </summary>
    public void Initialize()
    {
        // One connection serves all steps; using disposes it when Initialize returns or throws.
        using var c = Open();
        // The whole script goes through Exec as one command text. Each CREATE uses IF NOT EXISTS,
        // so on an existing file this only adds absent tables or indexes. It never changes the
        // columns of a table that already exists, which is why the EnsureColumn calls follow.
        Exec(c, """
    CREATE TABLE IF NOT EXISTS Categories (
        Id        INTEGER PRIMARY KEY AUTOINCREMENT,
        Name      TEXT NOT NULL UNIQUE,
        Icon      TEXT NOT NULL DEFAULT '',
        SortOrder INTEGER NOT NULL DEFAULT 0,
        IsActive  INTEGER NOT NULL DEFAULT 1,
        KitchenPrintEnabled INTEGER NOT NULL DEFAULT 0,
        KitchenPrinterName  TEXT NOT NULL DEFAULT '',
        ColorHex TEXT NOT NULL DEFAULT '',
        TextColorHex TEXT NOT NULL DEFAULT ''
    );

    CREATE TABLE IF NOT EXISTS Products (
        Id              INTEGER PRIMARY KEY AUTOINCREMENT,
        CategoryId      INTEGER NOT NULL,
        Code            TEXT NOT NULL UNIQUE,
        Name            TEXT NOT NULL,
        Price           REAL NOT NULL DEFAULT 0,
        PriceDelivery   REAL NOT NULL DEFAULT 0,
        PricePickup     REAL NOT NULL DEFAULT 0,
        PriceRestaurant REAL NOT NULL DEFAULT 0,
        TaxRate         REAL NOT NULL DEFAULT 2.6,
        IsAlcohol       INTEGER NOT NULL DEFAULT 0,
        ShowExtrasOnAdd INTEGER NOT NULL DEFAULT 0,
        ExtraSelectionMode TEXT NOT NULL DEFAULT 'Keine',
        SortOrder       INTEGER NOT NULL DEFAULT 0,
        ColorHex        TEXT NOT NULL DEFAULT '',
        TextColorHex    TEXT NOT NULL DEFAULT ''
    );

    CREATE TABLE IF NOT EXISTS Extras (
        Id    INTEGER PRIMARY KEY AUTOINCREMENT,
        GroupName TEXT NOT NULL,
        Code  TEXT NOT NULL UNIQUE,
        Name  TEXT NOT NULL,
        Price REAL NOT NULL DEFAULT 0,
        SortOrder INTEGER NOT NULL DEFAULT 0,
        ColorHex TEXT NOT NULL DEFAULT '',
        TextColorHex TEXT NOT NULL DEFAULT ''
    );

    CREATE TABLE IF NOT EXISTS ExtraGroups (
        Id        INTEGER PRIMARY KEY AUTOINCREMENT,
        Name      TEXT NOT NULL UNIQUE,
        SortOrder INTEGER NOT NULL DEFAULT 0,
        IsActive  INTEGER NOT NULL DEFAULT 1
    );

    CREATE TABLE IF NOT EXISTS Customers (
        Id     INTEGER PRIMARY KEY AUTOINCREMENT,
        Phone  TEXT NOT NULL UNIQUE,
        Name   TEXT NOT NULL DEFAULT '',
        Street TEXT NOT NULL DEFAULT '',
        Floor  TEXT NOT NULL DEFAULT '',
        Zip    TEXT NOT NULL DEFAULT '',
        City   TEXT NOT NULL DEFAULT '',
        Note   TEXT NOT NULL DEFAULT ''
    );

    CREATE TABLE IF NOT EXISTS Drivers (
        Id     INTEGER PRIMARY KEY AUTOINCREMENT,
        Name   TEXT NOT NULL UNIQUE,
        Active INTEGER NOT NULL DEFAULT 1
    );

    CREATE TABLE IF NOT EXISTS Orders (
        Id            INTEGER PRIMARY KEY AUTOINCREMENT,
        OrderNumber   INTEGER NOT NULL DEFAULT 0,
        InvoiceNumber INTEGER NOT NULL DEFAULT 0,
        IsPaid        INTEGER NOT NULL DEFAULT 1,
        IsCancelled   INTEGER NOT NULL DEFAULT 0,
        CancelledAt   TEXT,
        PaidAt        TEXT,
        CreatedAt     TEXT NOT NULL,
        Mode          TEXT NOT NULL,
        CustomerId    INTEGER,
        CustomerName  TEXT NOT NULL DEFAULT '',
        CustomerPhone TEXT NOT NULL DEFAULT '',
        CustomerStreet TEXT NOT NULL DEFAULT '',
        CustomerFloor  TEXT NOT NULL DEFAULT '',
        CustomerZip    TEXT NOT NULL DEFAULT '',
        CustomerCity   TEXT NOT NULL DEFAULT '',
        DriverName    TEXT NOT NULL DEFAULT '',
        Subtotal      REAL NOT NULL DEFAULT 0,
        Delivery      REAL NOT NULL DEFAULT 0,
        Discount      REAL NOT NULL DEFAULT 0,
        DiscountKind  TEXT NOT NULL DEFAULT 'None',
        DiscountValue REAL NOT NULL DEFAULT 0,
        Total         REAL NOT NULL DEFAULT 0,
        Note          TEXT NOT NULL DEFAULT ''
    );

    CREATE TABLE IF NOT EXISTS OrderItems (
        Id        INTEGER PRIMARY KEY AUTOINCREMENT,
        OrderId   INTEGER NOT NULL,
        Code      TEXT NOT NULL,
        Name      TEXT NOT NULL,
        Quantity  INTEGER NOT NULL,
        UnitPrice REAL NOT NULL,
        LineTotal REAL NOT NULL,
        TaxRate   REAL NOT NULL DEFAULT 2.6,
        IsExtra   INTEGER NOT NULL DEFAULT 0,
        Note      TEXT NOT NULL DEFAULT ''
    );

    CREATE TABLE IF NOT EXISTS OnlineOrders (
        Id            INTEGER PRIMARY KEY AUTOINCREMENT,
        ExternalId    INTEGER NOT NULL UNIQUE,
        OrderNumber   TEXT NOT NULL DEFAULT '',
        Status        TEXT NOT NULL DEFAULT '',
        OrderType     TEXT NOT NULL DEFAULT '',
        CreatedAt     TEXT NOT NULL,
        CustomerName  TEXT NOT NULL DEFAULT '',
        CustomerPhone TEXT NOT NULL DEFAULT '',
        CustomerEmail TEXT NOT NULL DEFAULT '',
        Street        TEXT NOT NULL DEFAULT '',
        Zip           TEXT NOT NULL DEFAULT '',
        City          TEXT NOT NULL DEFAULT '',
        PaymentMethod TEXT NOT NULL DEFAULT '',
        RequestedTime TEXT NOT NULL DEFAULT '',
        Subtotal      REAL NOT NULL DEFAULT 0,
        DeliveryFee   REAL NOT NULL DEFAULT 0,
        DiscountTotal REAL NOT NULL DEFAULT 0,
        FinalTotal    REAL NOT NULL DEFAULT 0,
        CourierName   TEXT NOT NULL DEFAULT '',
        Note          TEXT NOT NULL DEFAULT '',
        UpdatedAt     TEXT NOT NULL
    );

    CREATE TABLE IF NOT EXISTS Reservations (
        Id                INTEGER PRIMARY KEY AUTOINCREMENT,
        ExternalId        INTEGER NOT NULL UNIQUE,
        ReservationNumber TEXT NOT NULL DEFAULT '',
        Status            TEXT NOT NULL DEFAULT '',
        StatusLabel       TEXT NOT NULL DEFAULT '',
        ReservationDate   TEXT NOT NULL DEFAULT '',
        ReservationTime   TEXT NOT NULL DEFAULT '',
        PeopleCount       INTEGER NOT NULL DEFAULT 0,
        CustomerName      TEXT NOT NULL DEFAULT '',
        CustomerPhone     TEXT NOT NULL DEFAULT '',
        CustomerEmail     TEXT NOT NULL DEFAULT '',
        Note              TEXT NOT NULL DEFAULT '',
        TableName         TEXT NOT NULL DEFAULT '',
        Source            TEXT NOT NULL DEFAULT '',
        CreatedAt         TEXT NOT NULL DEFAULT '',
        UpdatedAt         TEXT NOT NULL DEFAULT '',
        SyncedAt          TEXT NOT NULL DEFAULT ''
    );

    CREATE TABLE IF NOT EXISTS DeliveryAreas (
        Id       INTEGER PRIMARY KEY AUTOINCREMENT,
        Zone     TEXT NOT NULL DEFAULT '',
        Zip      TEXT NOT NULL DEFAULT '',
        City     TEXT NOT NULL DEFAULT '',
        Street   TEXT NOT NULL DEFAULT '',
        IsActive INTEGER NOT NULL DEFAULT 1,
        UNIQUE(Zip, City, Street)
    );

    CREATE TABLE IF NOT EXISTS Settings (
        Key   TEXT PRIMARY KEY,
        Value TEXT NOT NULL DEFAULT ''
    );

    CREATE INDEX IF NOT EXISTS IX_Products_Category ON Products(CategoryId);
    CREATE INDEX IF NOT EXISTS IX_OrderItems_Order  ON OrderItems(OrderId);
    CREATE INDEX IF NOT EXISTS IX_Orders_CreatedAt  ON Orders(CreatedAt);
    CREATE INDEX IF NOT EXISTS IX_OnlineOrders_CreatedAt ON OnlineOrders(CreatedAt);
    CREATE INDEX IF NOT EXISTS IX_OnlineOrders_Status ON OnlineOrders(Status);
    CREATE INDEX IF NOT EXISTS IX_Reservations_Date ON Reservations(ReservationDate);
    CREATE INDEX IF NOT EXISTS IX_Reservations_Status ON Reservations(Status);
    CREATE INDEX IF NOT EXISTS IX_DeliveryAreas_Zip ON DeliveryAreas(Zip);
    CREATE INDEX IF NOT EXISTS IX_DeliveryAreas_City ON DeliveryAreas(City);
    CREATE INDEX IF NOT EXISTS IX_DeliveryAreas_Street ON DeliveryAreas(Street);
    """);
        // Registers the three default groups plus every non-blank GroupName already in Extras, so
        // an older file whose ExtraGroups table was just created gets its groups right away.
        EnsureExtraGroups(c);

        // Migration: neue Spalten fuer bestehende Datenbanken ergaenzen.
        EnsureColumn(c, "Categories", "KitchenPrintEnabled", "INTEGER NOT NULL DEFAULT 0");
        // Each call is a no-op when the column exists. When the column is missing, existing rows
        // get its DEFAULT; for example, orders from an older file read IsPaid=1 and OrderNumber=0
        // after the Orders calls below.
        EnsureColumn(c, "Categories", "KitchenPrinterName", "TEXT NOT NULL DEFAULT ''");
        EnsureColumn(c, "Categories", "ColorHex", "TEXT NOT NULL DEFAULT ''");
        EnsureColumn(c, "Categories", "TextColorHex", "TEXT NOT NULL DEFAULT ''");
        EnsureColumn(c, "Products", "ShowExtrasOnAdd", "INTEGER NOT NULL DEFAULT 0");
        EnsureColumn(c, "Products", "ExtraSelectionMode", "TEXT NOT NULL DEFAULT 'Keine'");
        EnsureColumn(c, "Products", "IsAlcohol", "INTEGER NOT NULL DEFAULT 0");
        EnsureColumn(c, "Products", "SortOrder", "INTEGER NOT NULL DEFAULT 0");
        EnsureColumn(c, "Products", "ColorHex", "TEXT NOT NULL DEFAULT ''");
        EnsureColumn(c, "Products", "TextColorHex", "TEXT NOT NULL DEFAULT ''");
        EnsureColumn(c, "Extras", "SortOrder", "INTEGER NOT NULL DEFAULT 0");
        EnsureColumn(c, "Extras", "ColorHex", "TEXT NOT NULL DEFAULT ''");
        EnsureColumn(c, "Extras", "TextColorHex", "TEXT NOT NULL DEFAULT ''");
        // This back-fill runs on every start: any product with SortOrder 0 takes its Id, so Id 7
        // becomes SortOrder 7 and old rows get distinct, creation-ordered positions. A row later
        // saved with SortOrder 0 is renumbered the same way on the next start.
        Exec(c, "UPDATE Products SET SortOrder=Id WHERE SortOrder=0");
        Exec(c, "UPDATE Extras SET SortOrder=Id WHERE SortOrder=0");
        // Must come after the EnsureColumn calls for ShowExtrasOnAdd and ExtraSelectionMode, or
        // the statement fails on a missing column. Products flagged ShowExtrasOnAdd=1 whose mode
        // is NULL, empty or 'Keine' switch to 'Direkt'; other modes are kept.
        Exec(c, "UPDATE Products SET ExtraSelectionMode='Direkt' WHERE ShowExtrasOnAdd=1 AND (ExtraSelectionMode IS NULL OR ExtraSelectionMode='' OR ExtraSelectionMode='Keine')");
        EnsureColumn(c, "Orders", "OrderNumber", "INTEGER NOT NULL DEFAULT 0");
        EnsureColumn(c, "Orders", "InvoiceNumber", "INTEGER NOT NULL DEFAULT 0");
        EnsureColumn(c, "Orders", "IsPaid", "INTEGER NOT NULL DEFAULT 1");
        EnsureColumn(c, "Orders", "IsCancelled", "INTEGER NOT NULL DEFAULT 0");
        // CancelledAt and PaidAt are nullable, so they need no default. SQLite only accepts adding
        // a NOT NULL column when a non-NULL default is given, which every NOT NULL definition here
        // supplies.
        EnsureColumn(c, "Orders", "CancelledAt", "TEXT");
        EnsureColumn(c, "Orders", "PaidAt", "TEXT");
        EnsureColumn(c, "Orders", "CustomerStreet", "TEXT NOT NULL DEFAULT ''");
        // Customers.Floor sits among the Orders calls. The order between tables does not matter,
        // since each call checks only its own table.
        EnsureColumn(c, "Customers", "Floor", "TEXT NOT NULL DEFAULT ''");
        EnsureColumn(c, "Orders", "CustomerFloor", "TEXT NOT NULL DEFAULT ''");
        EnsureColumn(c, "Orders", "CustomerZip", "TEXT NOT NULL DEFAULT ''");
        EnsureColumn(c, "Orders", "CustomerCity", "TEXT NOT NULL DEFAULT ''");
        EnsureColumn(c, "Orders", "Note", "TEXT NOT NULL DEFAULT ''");
        EnsureColumn(c, "OrderItems", "Note", "TEXT NOT NULL DEFAULT ''");

        // Seeding is keyed on Categories alone. It runs on a fresh file, and again whenever every
        // category has been deleted. In that second case, a remaining product or extra with a seed
        // code, or a driver with a seed name, hits a UNIQUE constraint. The insert then throws,
        // and the exception leaves Initialize before the settings step.
        if (IsEmpty(c, "Categories"))
        {
            // Seeding runs after the SortOrder back-fill, so seeded products and extras keep
            // SortOrder 0 until the next Initialize gives them their Ids.
            SeedInitialData(c);
        }

        // This second pass picks up group names that seeding added to Extras. INSERT OR IGNORE
        // leaves groups already present untouched.
        EnsureExtraGroups(c);

        // Settings come last and only add missing keys, so values changed by the user survive
        // every start.
        SeedDefaultSettings(c);
    }

    /// <summary>
    /// Counts the rows of the given table and returns true only for zero rows. The table name is
    /// concatenated into the SQL; the caller here passes a fixed name.
    /// </summary>
    private bool IsEmpty(SqliteConnection c, string table)
    {
        using var cmd = c.CreateCommand();
        cmd.CommandText = "SELECT COUNT(1) FROM " + table;
        // COUNT comes back as a 64-bit integer; Convert.ToInt32 with the invariant culture turns
        // it into an int for the comparison.
        return Convert.ToInt32(cmd.ExecuteScalar(), System.Globalization.CultureInfo.InvariantCulture) == 0;
    }

    /// <summary>
    /// Adds a column only when the table lacks it, which makes each migration step repeatable.
    /// </summary>
    private static void EnsureColumn(SqliteConnection c, string table, string column, string definition)
    {
        using (var pragma = c.CreateCommand())
        {
            pragma.CommandText = "PRAGMA table_info(" + table + ")";
            using var reader = pragma.ExecuteReader();
            while (reader.Read())
            {
                // The comparison ignores case, matching SQLite's case-insensitive identifiers, so
                // an existing 'note' column counts as Note.
                if (string.Equals(reader.GetString(1), column, StringComparison.OrdinalIgnoreCase))
                {
                    return;
                }
            }
        }

        using var cmd = c.CreateCommand();
        // Table, column and definition are spliced in as text, so definition must be valid column
        // SQL such as "TEXT NOT NULL DEFAULT ''".
        cmd.CommandText = $"ALTER TABLE {table} ADD COLUMN {column} {definition}";
        cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// Fills an empty database with demo categories, products, extras and drivers on the given
    /// connection. The tables must already exist.
    /// </summary>
    private static void SeedInitialData(SqliteConnection c)
    {
        // These category names must match the names the product rows below look up, since each
        // product finds its CategoryId by Name.
        foreach (var (n, icon, sort) in new[]
        {
            ("Pizza", "\uE719", 1), ("Pasta", "\uE74C", 2), ("Salat", "\uE74C", 3),
            ("Burger", "\uE74C", 4), ("Getränke", "\uE74C", 5), ("Dessert", "\uE74C", 6)
        })
        {
            // A fresh command per row, disposed at the end of each pass, so parameters never carry
            // over between rows.
            using var cmd = c.CreateCommand();
            cmd.CommandText = "INSERT INTO Categories (Name, Icon, SortOrder) VALUES ($n, $i, $o)";
            cmd.Parameters.AddWithValue("$n", n);
            cmd.Parameters.AddWithValue("$i", icon);
            cmd.Parameters.AddWithValue("$o", sort);
            cmd.ExecuteNonQuery();
        }

        foreach (var (code, cat, name, price) in new[]
        {
            ("MAR", "Pizza", "Margherita",   14.50m),
            ("SAL", "Pizza", "Salami",       16.50m),
            ("PRO", "Pizza", "Prosciutto",   17.50m),
            ("FUN", "Pizza", "Funghi",       16.00m),
            ("DIA", "Pizza", "Diavola",      18.50m),
            ("QFR", "Pizza", "Quattro Form.",19.50m),
            ("VEG", "Pizza", "Vegetaria",    17.00m),
            ("TON", "Pizza", "Tonno",        18.00m),
            ("HAW", "Pizza", "Hawaii",       17.50m),
            ("SPB", "Pasta", "Spag. Bolognese", 18.50m),
            ("SPC", "Pasta", "Spag. Carbonara", 19.50m),
            ("PEN", "Pasta", "Penne Arrabiata", 17.50m),
            ("LAS", "Pasta", "Lasagne",         21.00m),
            ("GMS", "Salat", "Gem. Salat",      11.50m),
            ("CSL", "Salat", "Caesar Salat",    16.50m),
            ("TFS", "Salat", "Thunfischsalat",  17.50m),
            ("CBR", "Burger","Classic Burger",  16.00m),
            ("CHB", "Burger","Cheese Burger",   17.50m),
            ("BBQ", "Burger","BBQ Burger",      18.50m),
            ("COL", "Getränke","Coca Cola 33cl",  4.50m),
            ("FAN", "Getränke","Fanta 33cl",      4.50m),
            ("WAT", "Getränke","Wasser 50cl",     3.50m),
            ("BEE", "Getränke","Bier 33cl",       5.50m),
            ("RWE", "Getränke","Rotwein 1dl",     6.50m),
            ("TIR", "Dessert","Tiramisu",         8.50m),
            ("PAC", "Dessert","Panna Cotta",      8.00m),
            ("GLA", "Dessert","Glace 2 Kugeln",   6.50m)
        })
        {
            using var cmd = c.CreateCommand();
            // CategoryId comes from a subquery on the category name. An unknown name yields NULL,
            // and the NOT NULL column makes the insert fail. The single price $p fills Price and
            // all three mode-specific prices, so MAR gets 14.50 in each.
            cmd.CommandText = """
    INSERT INTO Products (CategoryId, Code, Name, Price, PriceDelivery, PricePickup, PriceRestaurant)
    VALUES ((SELECT Id FROM Categories WHERE Name = $c), $code, $n, $p, $p, $p, $p)
    """;
            cmd.Parameters.AddWithValue("$c", cat);
            cmd.Parameters.AddWithValue("$code", code);
            cmd.Parameters.AddWithValue("$n", name);
            cmd.Parameters.AddWithValue("$p", price);
            cmd.ExecuteNonQuery();
        }

        // The group names here are the same three that EnsureExtraGroups registers. 'Ohne' and
        // 'Gratis' items carry price 0.
        foreach (var (grp, code, name, price) in new[]
        {
            ("Mit", "EXS", "Extra Salami",      3.00m),
            ("Mit", "EXC", "Extra Käse",        2.50m),
            ("Mit", "EXM", "Extra Mais",        2.00m),
            ("Mit", "EXP", "Extra Peperoni",    2.50m),
            ("Mit", "EXT", "Extra Thunfisch",   3.00m),
            ("Mit", "EXO", "Extra Oliven",      2.00m),
            ("Mit", "EXA", "Extra Artischocke", 2.50m),
            ("Mit", "EXR", "Extra Rucola",      2.00m),
            ("Mit", "EXG", "Extra Gorgonzola",  3.00m),
            ("Ohne", "OZW", "Ohne Zwiebel",     0.00m),
            ("Ohne", "OKN", "Ohne Knoblauch",   0.00m),
            ("Ohne", "OPE", "Ohne Peperoni",    0.00m),
            ("Ohne", "OSP", "Ohne Speck",       0.00m),
            ("Ohne", "OCH", "Ohne Champignons", 0.00m),
            ("Ohne", "OOL", "Ohne Oliven",      0.00m),
            ("Gratis","GKE","Ketchup",          0.00m),
            ("Gratis","GMA","Mayonnaise",       0.00m),
            ("Gratis","GSE","Senf",             0.00m),
            ("Gratis","GSC","Scharfe Sauce",    0.00m),
            ("Gratis","GES","Essig",            0.00m),
            ("Gratis","GOL","Olivenöl",         0.00m)
        })
        {
            using var cmd = c.CreateCommand();
            // SortOrder, ColorHex and TextColorHex are left to their column defaults.
            cmd.CommandText = "INSERT INTO Extras (GroupName, Code, Name, Price) VALUES ($g, $c, $n, $p)";
            cmd.Parameters.AddWithValue("$g", grp);
            cmd.Parameters.AddWithValue("$c", code);
            cmd.Parameters.AddWithValue("$n", name);
            cmd.Parameters.AddWithValue("$p", price);
            cmd.ExecuteNonQuery();
        }

        // Drivers get only a Name; Active takes its column default of 1.
        foreach (var d in new[] { "Standard", "Kurier 1", "Kurier 2" })
        {
            using var cmd = c.CreateCommand();
            cmd.CommandText = "INSERT INTO Drivers (Name) VALUES ($n)";
            cmd.Parameters.AddWithValue("$n", d);
            cmd.ExecuteNonQuery();
        }
    }

    /// <summary>
    /// Makes sure ExtraGroups lists the three built-in groups and every group name used by Extras,
    /// without altering groups already stored.
    /// </summary>
    private static void EnsureExtraGroups(SqliteConnection c)
    {
        string[] defaults = { "Mit", "Ohne", "Gratis" };
        for (int i = 0; i < defaults.Length; i++)
        {
            using var cmd = c.CreateCommand();
            // OR IGNORE skips a name the UNIQUE constraint already holds, so a group that was
            // reordered or deactivated keeps its SortOrder and IsActive.
            cmd.CommandText = "INSERT OR IGNORE INTO ExtraGroups (Name, SortOrder, IsActive) VALUES ($n, $o, 1)";
            cmd.Parameters.AddWithValue("$n", defaults[i]);
            // SortOrder steps by ten: Mit 10, Ohne 20, Gratis 30.
            cmd.Parameters.AddWithValue("$o", (i + 1) * 10);
            cmd.ExecuteNonQuery();
        }

        using var fromExtras = c.CreateCommand();
        // Groups found only in Extras get SortOrder 100, which places them after the defaults.
        // DISTINCT and the TRIM test drop duplicates and blank names. Name uniqueness uses
        // SQLite's default binary comparison, so 'mit' would become a group separate from 'Mit'.
        fromExtras.CommandText = """
    INSERT OR IGNORE INTO ExtraGroups (Name, SortOrder, IsActive)
    SELECT DISTINCT GroupName, 100, 1 FROM Extras
    WHERE TRIM(GroupName) <> ''
    """;
        fromExtras.ExecuteNonQuery();
    }

    /// <summary>
    /// Inserts each default setting whose key is not yet stored.
    /// </summary>
    private static void SeedDefaultSettings(SqliteConnection c)
    {
        // All values are strings: numbers use '.' as the decimal separator and flags are 'true' or
        // 'false', so readers parse them from text.
        var defaults = new Dictionary<string, string>
        {
            ["CompanyName"] = "IxroNor",
            ["RestaurantName"] = "",
            ["CompanyStreet"] = "",
            ["CompanyZip"] = "",
            ["CompanyCity"] = "",
            ["CompanyPhone"] = "",
            ["TaxNumber"] = "",
            ["ReceiptFooterText"] = "Vielen Dank!",
            ["DeliveryFee"] = "4.50",
            ["FreeDeliveryFrom"] = "30.00",
            ["Currency"] = "CHF",
            ["DefaultMode"] = "Lieferung",
            ["ProductSortMode"] = "Manuell",
            ["CouponValues"] = "2,5,10,20",
            ["StartWithWindows"] = "false",
            ["PrinterName"] = "",
            ["PrinterName1"] = "",
            ["PrinterName2"] = "",
            ["PrinterName3"] = "",
            ["PrinterName4"] = "",
            ["PrinterPaper1"] = "80mm",
            ["PrinterPaper2"] = "80mm",
            ["PrinterPaper3"] = "80mm",
            ["PrinterPaper4"] = "80mm",
            ["AskBeforeBooking"] = "false",
            ["AllowPrintOnly"] = "false",
            ["PrintCopies"] = "1",
            ["NotePrintMode"] = "Nur Kueche",
            ["ReceiptFontHeaderSize"] = "9.7",
            ["ReceiptFontInfoSize"] = "9.7",
            ["ReceiptFontCustomerSize"] = "9.7",
            ["ReceiptFontItemSize"] = "9.7",
            ["ReceiptFontExtraSize"] = "9.7",
            ["ReceiptFontSubtotalSize"] = "9.7",
            ["ReceiptFontTaxSize"] = "9.7",
            ["ReceiptFontTotalSize"] = "12.2",
            ["ReceiptFontFooterSize"] = "9.7",
            ["ReceiptBoldHeader"] = "true",
            ["ReceiptBoldInfo"] = "true",
            ["ReceiptBoldCustomer"] = "true",
            ["ReceiptBoldItems"] = "true",
            ["ReceiptBoldExtras"] = "true",
            ["ReceiptBoldSubtotal"] = "true",
            ["ReceiptBoldTax"] = "true",
            ["ReceiptBoldFooter"] = "true",
            ["FritzBoxEnabled"] = "false",
            ["FritzBoxIp"] = "192.168.178.1",
            ["VoipEnabled"] = "false",
            ["VoipRegistrar"] = "",
            ["VoipProxyPort"] = "5060",
            ["VoipUsername"] = "",
            ["VoipPassword"] = "",
            ["OpenPlzEnabled"] = "true",
            ["DeliveryAreaAutocompleteEnabled"] = "true",
            ["OnlineEnabled"] = "false",
            ["OnlineApiUrl"] = "",
            ["OnlineApiToken"] = "",
            ["OnlinePollSec"] = "60",
            ["OnlineSoundEnabled"] = "true",
            ["OnlineSoundFile"] = "Online-Bestellung-01.wav",
            ["OnlineSoundRepeatSec"] = "10",
            ["OnlinePopupOnMainScreen"] = "true",
            ["OnlineChatEnabled"] = "true",
            ["ReservationEnabled"] = "false",
            ["ReservationApiUrl"] = "",
            ["ReservationApiToken"] = "",
            ["ReservationPollSec"] = "60",
            ["ReservationPopupOnMainScreen"] = "true",
            ["ReservationAutoSaveCustomer"] = "true",
            ["MenuSyncEnabled"] = "false",
            ["MenuSyncAllowImport"] = "false",
            ["MenuSyncAllowExport"] = "false",
            ["MenuSyncAuto"] = "false",
            ["MenuSyncConflictMode"] = "Vorher fragen",
            ["MenuSyncLastUtc"] = "",
            ["BackupEnabled"] = "false",
            ["BackupProvider"] = "LocalUsb",
            ["BackupTargetPath"] = "",
            ["BackupIntervalHours"] = "24",
            ["BackupKeepCount"] = "30",
            ["BackupIncludeLogs"] = "true",
            ["BackupOnExit"] = "false",
            ["BackupLastUtc"] = "",
            ["BackupLastPath"] = "",
            ["BackupLastError"] = "",
            ["BackupFtpHost"] = "",
            ["BackupFtpUser"] = "",
            ["BackupFtpPassword"] = "",
            ["UiDesign"] = "Maxi Dark",
            ["DemoStartedUtc"] = "",
            ["LicenseKey"] = "",
            ["LicenseCustomer"] = "",
            ["LicenseValidUntilUtc"] = "",
            ["LicenseUnlimited"] = "false",
            ["LicenseLastCheckUtc"] = "",
            ["Language"] = "de"
        };

        foreach (var kv in defaults)
        {
            using var cmd = c.CreateCommand();
            // OR IGNORE on the Key primary key keeps an existing value. A key newly added to this
            // dictionary therefore reaches old files on the next start without overwriting
            // anything.
            cmd.CommandText = "INSERT OR IGNORE INTO Settings (Key, Value) VALUES ($k, $v)";
            cmd.Parameters.AddWithValue("$k", kv.Key);
            cmd.Parameters.AddWithValue("$v", kv.Value);
            cmd.ExecuteNonQuery();
        }
    }

    /// <summary>
    /// Runs SQL that returns no rows on a caller's open connection. It is public and static, so
    /// code outside this class can use it with a connection from Open.
    /// </summary>
    public static void Exec(SqliteConnection c, string sql)
    {
        using var cmd = c.CreateCommand();
        cmd.CommandText = sql;
        cmd.ExecuteNonQuery();
    }
}
