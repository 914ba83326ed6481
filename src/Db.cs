/*
 * Keeps the point-of-sale program's SQLite database in a per-user application-data folder,
 * creating it on first use and copying over any database and product images left in the program
 * folder. Init creates every table and then, in this order, adds columns missing from older files,
 * seeds default users, settings and lists, fills later defaults and endpoint settings, and removes
 * quick-sale links to products that are no longer active. Nearly every helper opens its own
 * short-lived connection through Open. The settings key/value table is the shared state: Login
 * writes the current user and permission flags there, and the license, setup and sync helpers read
 * and write it. Sync helpers keep per-license copies of products in client_products, mark them
 * dirty and append rows to sync_queue; many helpers swallow errors and return an empty string,
 * false or zero.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SQLite;
using System.Drawing.Printing;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Windows.Forms;
using ZenmeDex;

namespace ZenmeDex
{
    /// <summary>
    /// Holds no connection or cache, only static members. Any method that needs the database gets a
    /// fresh connection from Open and disposes it, so calls can be made in any order once Init has
    /// run.
    /// </summary>
    public static class Db
    {
        /// <summary>
        /// Process-wide flag that makes EnsureDataReady do its folder creation and legacy copy only
        /// on the first Open of the process. It is set before that work starts, so a failed copy is
        /// not attempted again until the program restarts.
        /// </summary>
        private static bool dataPrepared;

        // Veri exe/program klasöründen çalışmaz.
        // Program güncellenince veri silinmesin diye her zaman kullanıcı AppData altına alınır.
        public static string AppDataRoot
        {
            get
            {
                string baseDir = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
                // Falls back to the executable's folder when the system reports no
                // application-data path, so the data then lives under that folder instead of the
                // user profile.
                if (string.IsNullOrWhiteSpace(baseDir)) baseDir = AppDomain.CurrentDomain.BaseDirectory;
                return Path.Combine(baseDir, "SYMENEX_POS");
            }
        }
        public static string DataDir { get { return Path.Combine(AppDataRoot, "data"); } }
        /// <summary>
        /// The data folder next to the executable, which is only read as the source of the one-time
        /// copy in TryMigrateLegacyData.
        /// </summary>
        public static string LegacyDataDir { get { return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data"); } }
        /// <summary>
        /// Single database file that Open, the legacy copy and the wizard reset all point at.
        /// </summary>
        public static string DbPath { get { return Path.Combine(DataDir, "symenex_pos_ultra.db"); } }

        /// <summary>
        /// Runs before the first connection is opened, so that the folder exists and any old
        /// database has already been copied into place when SQLite opens or creates the file.
        /// </summary>
        private static void EnsureDataReady()
        {
            if (dataPrepared) return;
            dataPrepared = true;

            Directory.CreateDirectory(DataDir);
            TryMigrateLegacyData();
        }

        /// <summary>
        /// Copies an older program-folder database into the new data folder at most once, together
        /// with its product image tree, and drops a timestamped marker text file beside it. Every
        /// error is swallowed, so a failed copy never stops the program from starting; it simply
        /// starts with whatever DbPath holds.
        /// </summary>
        private static void TryMigrateLegacyData()
        {
            try
            {
                // Eski sürümlerde DB program klasöründe kalmış olabilir. Bir kez AppData içine kopyala.
                string legacyFull = Path.GetFullPath(LegacyDataDir).TrimEnd(Path.DirectorySeparatorChar);
                string newFull = Path.GetFullPath(DataDir).TrimEnd(Path.DirectorySeparatorChar);
                // Both paths are normalised and stripped of a trailing separator before the
                // comparison, so "C:\\x\\data\\" and "c:\\X\\data" count as the same folder and
                // the file is not copied onto itself.
                if (string.Equals(legacyFull, newFull, StringComparison.OrdinalIgnoreCase)) return;
                // An existing new database always wins. This makes the copy happen only once and
                // ensures that data created after moving is never overwritten by the old file.
                if (File.Exists(DbPath)) return;
                if (!Directory.Exists(LegacyDataDir)) return;

                string oldDb = Path.Combine(LegacyDataDir, "symenex_pos_ultra.db");
                if (File.Exists(oldDb))
                {
                    Directory.CreateDirectory(DataDir);
                    // The database is copied (not moved), so the old file stays in the program
                    // folder. Once this copy exists, the check above skips every later attempt.
                    File.Copy(oldDb, DbPath, true);

                    string oldImages = Path.Combine(LegacyDataDir, "product_images");
                    string newImages = Path.Combine(DataDir, "product_images");
                    // Images are copied only together with a database; an image folder without a
                    // database file is left where it is.
                    if (Directory.Exists(oldImages)) CopyDirectory(oldImages, newImages);

                    // The marker records when the copy ran. Nothing in this class reads it back,
                    // so the check on DbPath is what actually prevents a second copy.
                    File.WriteAllText(Path.Combine(DataDir, "legacy_data_migrated.txt"), "Eski program klasöründeki veri AppData alanına taşındı: " + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
                }
            }
            catch { }
        }

        /// <summary>
        /// Recursive copy: the files at each level first, then each subfolder under the same name.
        /// Existing target files are overwritten, and an exception from any file aborts the rest of
        /// the walk.
        /// </summary>
        private static void CopyDirectory(string source, string target)
        {
            Directory.CreateDirectory(target);
            foreach (string file in Directory.GetFiles(source))
            {
                File.Copy(file, Path.Combine(target, Path.GetFileName(file)), true);
            }
            foreach (string dir in Directory.GetDirectories(source))
            {
                CopyDirectory(dir, Path.Combine(target, Path.GetFileName(dir)));
            }
        }

        /// <summary>
        /// Returns an already opened connection that the caller owns and must dispose. Each call
        /// makes a new connection, so nested calls (for example Setting inside Login) hold two
        /// connections to the same file at once.
        /// </summary>
        public static SQLiteConnection Open()
        {
            EnsureDataReady();
            // The path is placed directly in the connection string with SQLite format version 3.
            // Because the string does not ask to fail when the file is missing, opening a missing
            // file creates an empty database.
            var c = new SQLiteConnection("Data Source=" + DbPath + ";Version=3;");
            c.Open(); return c;
        }
        /// <summary>
        /// Startup schema routine that is meant to run before any other call. Every step uses IF
        /// NOT EXISTS, INSERT OR IGNORE or error-swallowing column adds, so running it on each
        /// start leaves an existing database's data intact.
        /// </summary>
        public static void Init()
        {
            using (var c = Open())
            {
                // Ürün/ayar/satış/kasa çekirdeği
                using (var m = c.CreateCommand())
                {
                    // Full schema for a new file. On an existing file each CREATE is skipped, so
                    // columns added here later reach older databases only through Upgrade and
                    // EnsureReleaseReadySchema.
                    m.CommandText = @"
CREATE TABLE IF NOT EXISTS users(
id INTEGER PRIMARY KEY AUTOINCREMENT,
code TEXT UNIQUE,
pass TEXT,
name TEXT,
role TEXT DEFAULT 'staff',
phone TEXT DEFAULT '',
email TEXT DEFAULT '',
active INTEGER DEFAULT 1,
license_key TEXT DEFAULT '',
source TEXT DEFAULT 'local',
created_at TEXT DEFAULT CURRENT_TIMESTAMP
);
CREATE TABLE IF NOT EXISTS user_permissions(
user_id INTEGER PRIMARY KEY,
can_sale INTEGER DEFAULT 1,
can_products INTEGER DEFAULT 0,
can_stock INTEGER DEFAULT 0,
can_customers INTEGER DEFAULT 1,
can_reports INTEGER DEFAULT 0,
can_settings INTEGER DEFAULT 0,
can_fiscal INTEGER DEFAULT 0,
can_backup INTEGER DEFAULT 0
);
CREATE TABLE IF NOT EXISTS settings(k TEXT PRIMARY KEY, v TEXT);

CREATE TABLE IF NOT EXISTS categories(id INTEGER PRIMARY KEY AUTOINCREMENT, name TEXT UNIQUE, sort_order INTEGER DEFAULT 0, active INTEGER DEFAULT 1);
CREATE TABLE IF NOT EXISTS product_groups(id INTEGER PRIMARY KEY AUTOINCREMENT, name TEXT UNIQUE, description TEXT DEFAULT '', sort_order INTEGER DEFAULT 0, active INTEGER DEFAULT 1);

CREATE TABLE IF NOT EXISTS products(
id INTEGER PRIMARY KEY AUTOINCREMENT, barcode TEXT UNIQUE, name TEXT, category TEXT DEFAULT '', group_name TEXT DEFAULT '',
buy REAL DEFAULT 0, price REAL DEFAULT 0, price2 REAL DEFAULT 0, stock REAL DEFAULT 0, vat REAL DEFAULT 20, fast INTEGER DEFAULT 1, min_stock REAL DEFAULT 0, active INTEGER DEFAULT 1, image_path TEXT DEFAULT '', unit TEXT DEFAULT 'Adet', origin TEXT DEFAULT 'Türkiye', stock_code TEXT DEFAULT '', description TEXT DEFAULT '', cloud_owner_license_key TEXT DEFAULT '', product_source TEXT DEFAULT 'local', updated_at TEXT DEFAULT CURRENT_TIMESTAMP);

CREATE TABLE IF NOT EXISTS customers(id INTEGER PRIMARY KEY AUTOINCREMENT, name TEXT, phone TEXT, email TEXT DEFAULT '', address TEXT DEFAULT '', balance REAL DEFAULT 0, active INTEGER DEFAULT 1);
CREATE TABLE IF NOT EXISTS firms(id INTEGER PRIMARY KEY AUTOINCREMENT, name TEXT, phone TEXT, tax TEXT, address TEXT DEFAULT '', balance REAL DEFAULT 0, active INTEGER DEFAULT 1);
CREATE TABLE IF NOT EXISTS cash(id INTEGER PRIMARY KEY AUTOINCREMENT, type TEXT, title TEXT, amount REAL, note TEXT DEFAULT '', created_at TEXT DEFAULT CURRENT_TIMESTAMP);

CREATE TABLE IF NOT EXISTS sales(id INTEGER PRIMARY KEY AUTOINCREMENT, no TEXT, customer TEXT, total REAL, pay_type TEXT, paid REAL, remain REAL, status TEXT DEFAULT 'completed', created_at TEXT DEFAULT CURRENT_TIMESTAMP);
CREATE TABLE IF NOT EXISTS sale_items(id INTEGER PRIMARY KEY AUTOINCREMENT, sale_id INTEGER, barcode TEXT, name TEXT, qty REAL, price REAL, total REAL);
CREATE TABLE IF NOT EXISTS customer_transactions(id INTEGER PRIMARY KEY AUTOINCREMENT, customer_id INTEGER, type TEXT, title TEXT, amount REAL, note TEXT DEFAULT '', created_at TEXT DEFAULT CURRENT_TIMESTAMP);
CREATE TABLE IF NOT EXISTS audit_logs(id INTEGER PRIMARY KEY AUTOINCREMENT, action TEXT, detail TEXT, created_at TEXT DEFAULT CURRENT_TIMESTAMP);

CREATE TABLE IF NOT EXISTS held_sales(id INTEGER PRIMARY KEY AUTOINCREMENT, title TEXT, payload TEXT DEFAULT '', total REAL, customer TEXT DEFAULT '', phone TEXT DEFAULT '', note TEXT DEFAULT '', created_at TEXT DEFAULT CURRENT_TIMESTAMP);
CREATE TABLE IF NOT EXISTS held_sale_items(id INTEGER PRIMARY KEY AUTOINCREMENT, held_id INTEGER, barcode TEXT, name TEXT, qty REAL, price REAL, total REAL);

CREATE TABLE IF NOT EXISTS branches(id INTEGER PRIMARY KEY AUTOINCREMENT, name TEXT, phone TEXT, address TEXT, active INTEGER DEFAULT 1);
CREATE TABLE IF NOT EXISTS currencies(id INTEGER PRIMARY KEY AUTOINCREMENT, code TEXT UNIQUE, rate REAL, updated_at TEXT DEFAULT CURRENT_TIMESTAMP);
CREATE TABLE IF NOT EXISTS purchase_invoices(id INTEGER PRIMARY KEY AUTOINCREMENT, invoice_no TEXT, firm TEXT, total REAL, note TEXT DEFAULT '', created_at TEXT DEFAULT CURRENT_TIMESTAMP);
CREATE TABLE IF NOT EXISTS purchase_items(id INTEGER PRIMARY KEY AUTOINCREMENT, invoice_id INTEGER, barcode TEXT, name TEXT, qty REAL, buy REAL, total REAL);
CREATE TABLE IF NOT EXISTS stock_counts(id INTEGER PRIMARY KEY AUTOINCREMENT, barcode TEXT, name TEXT, old_stock REAL, counted_stock REAL, diff REAL, note TEXT DEFAULT '', created_at TEXT DEFAULT CURRENT_TIMESTAMP);

CREATE TABLE IF NOT EXISTS fast_sale_groups(id INTEGER PRIMARY KEY AUTOINCREMENT, name TEXT UNIQUE, sort_order INTEGER DEFAULT 0, active INTEGER DEFAULT 1);
CREATE TABLE IF NOT EXISTS fast_sale_group_products(id INTEGER PRIMARY KEY AUTOINCREMENT, group_id INTEGER, product_barcode TEXT, sort_order INTEGER DEFAULT 0, active INTEGER DEFAULT 1);

CREATE TABLE IF NOT EXISTS fiscal_devices(
id INTEGER PRIMARY KEY AUTOINCREMENT, device_type TEXT, brand TEXT, model TEXT, connection_type TEXT,
ip TEXT DEFAULT '', port TEXT DEFAULT '', com_port TEXT DEFAULT '', baud_rate TEXT DEFAULT '', api_url TEXT DEFAULT '',
api_key TEXT DEFAULT '', taxpayer_vkn TEXT DEFAULT '', branch_code TEXT DEFAULT '', active INTEGER DEFAULT 1);

CREATE TABLE IF NOT EXISTS receipt_printers(
id INTEGER PRIMARY KEY AUTOINCREMENT, printer_name TEXT, paper_width INTEGER DEFAULT 58, cut_paper INTEGER DEFAULT 1,
open_drawer INTEGER DEFAULT 0, logo_path TEXT DEFAULT '', active INTEGER DEFAULT 1);

CREATE TABLE IF NOT EXISTS gib_integrations(
id INTEGER PRIMARY KEY AUTOINCREMENT, provider TEXT, api_url TEXT, username TEXT, password TEXT, vkn_tckn TEXT,
branch_code TEXT DEFAULT '', scenario TEXT DEFAULT 'EARSIV', active INTEGER DEFAULT 1);

CREATE TABLE IF NOT EXISTS fiscal_queue(
id INTEGER PRIMARY KEY AUTOINCREMENT, sale_id INTEGER, sale_no TEXT, document_type TEXT, payload TEXT,
status TEXT DEFAULT 'pending', response TEXT DEFAULT '', created_at TEXT DEFAULT CURRENT_TIMESTAMP, sent_at TEXT DEFAULT '');

CREATE TABLE IF NOT EXISTS licenses(
id INTEGER PRIMARY KEY AUTOINCREMENT,
license_key TEXT DEFAULT '',
company_code TEXT DEFAULT '',
api_url TEXT DEFAULT '',
cloud_token TEXT DEFAULT '',
status TEXT DEFAULT 'passive',
last_check TEXT DEFAULT '',
expire_date TEXT DEFAULT '',
device_hash TEXT DEFAULT '',
created_at TEXT DEFAULT CURRENT_TIMESTAMP
);

CREATE TABLE IF NOT EXISTS cloud_sync_logs(
id INTEGER PRIMARY KEY AUTOINCREMENT,
sync_type TEXT,
status TEXT,
message TEXT DEFAULT '',
created_at TEXT DEFAULT CURRENT_TIMESTAMP
);

CREATE TABLE IF NOT EXISTS cloud_master_products(
id INTEGER PRIMARY KEY AUTOINCREMENT,
barcode TEXT UNIQUE,
name TEXT,
brand TEXT DEFAULT '',
category TEXT DEFAULT '',
group_name TEXT DEFAULT '',
vat REAL DEFAULT 20,
unit TEXT DEFAULT 'Adet',
source TEXT DEFAULT 'local',
updated_at TEXT DEFAULT CURRENT_TIMESTAMP
);

CREATE TABLE IF NOT EXISTS client_products(
id INTEGER PRIMARY KEY AUTOINCREMENT,
license_key TEXT DEFAULT '',
barcode TEXT,
price REAL DEFAULT 0,
buy REAL DEFAULT 0,
stock REAL DEFAULT 0,
min_stock REAL DEFAULT 0,
active INTEGER DEFAULT 1,
local_name TEXT DEFAULT '',
last_cloud_sync TEXT DEFAULT '',
dirty INTEGER DEFAULT 1,
UNIQUE(license_key, barcode)
);

CREATE TABLE IF NOT EXISTS cloud_settings(
k TEXT PRIMARY KEY,
v TEXT DEFAULT '',
dirty INTEGER DEFAULT 1,
last_cloud_sync TEXT DEFAULT ''
);

CREATE TABLE IF NOT EXISTS sync_queue(
id INTEGER PRIMARY KEY AUTOINCREMENT,
entity TEXT,
entity_key TEXT,
action TEXT,
payload TEXT,
status TEXT DEFAULT 'pending',
retry_count INTEGER DEFAULT 0,
last_error TEXT DEFAULT '',
created_at TEXT DEFAULT CURRENT_TIMESTAMP,
updated_at TEXT DEFAULT CURRENT_TIMESTAMP
);

CREATE TABLE IF NOT EXISTS sync_state(
k TEXT PRIMARY KEY,
v TEXT DEFAULT ''
);

";
                    m.ExecuteNonQuery();
                }
                // Order matters: Upgrade must add columns such as products.active before Seed and
                // RemoveInactiveFastSaleLinks query them. EnsureReleaseReadySchema then fills
                // settings defaults that the endpoint step reads right after it.
                Upgrade(c);
                Seed(c);
                // This call and the next one open their own connections through Execute, Set and
                // Setting while c is still open. Each of them writes and finishes on its own.
                EnsureReleaseReadySchema();
                MigrateBarkodBulutDomainSettings();
                RemoveInactiveFastSaleLinks(c);
            }
        }
        /// <summary>
        /// Brings a database created by an older schema up to the current column set. Each
        /// SafeAlter fails silently when the column already exists, so on a current file this
        /// method only re-runs the index and product_source statements.
        /// </summary>
        private static void Upgrade(SQLiteConnection c)
        {
            // Gerçek kullanıcı yönetimi alanları
            SafeAlter(c, "users", "phone", "TEXT DEFAULT ''");
            SafeAlter(c, "users", "email", "TEXT DEFAULT ''");
            SafeAlter(c, "users", "active", "INTEGER DEFAULT 1");
            SafeAlter(c, "users", "created_at", "TEXT DEFAULT CURRENT_TIMESTAMP");
            SafeAlter(c, "users", "role", "TEXT DEFAULT 'staff'");
            SafeAlter(c, "categories", "sort_order", "INTEGER DEFAULT 0");
            SafeAlter(c, "categories", "active", "INTEGER DEFAULT 1");
            SafeAlter(c, "product_groups", "description", "TEXT DEFAULT ''");
            SafeAlter(c, "product_groups", "sort_order", "INTEGER DEFAULT 0");
            SafeAlter(c, "product_groups", "active", "INTEGER DEFAULT 1");
            SafeAlter(c, "users", "license_key", "TEXT DEFAULT ''");
            SafeAlter(c, "users", "source", "TEXT DEFAULT 'local'");
            // Creates the permissions table through a separate connection for files that predate
            // it. When Init's script has already created it, this does nothing.
            Execute("CREATE TABLE IF NOT EXISTS user_permissions(user_id INTEGER PRIMARY KEY, can_sale INTEGER DEFAULT 1, can_products INTEGER DEFAULT 0, can_stock INTEGER DEFAULT 0, can_customers INTEGER DEFAULT 1, can_reports INTEGER DEFAULT 0, can_settings INTEGER DEFAULT 0, can_fiscal INTEGER DEFAULT 0, can_backup INTEGER DEFAULT 0)");

            // Each entry is a column name followed by its SQL type and default, separated by the
            // first space.
            string[] addP = { "buy REAL DEFAULT 0", "price REAL DEFAULT 0", "price2 REAL DEFAULT 0", "stock REAL DEFAULT 0", "vat REAL DEFAULT 20", "fast INTEGER DEFAULT 1", "min_stock REAL DEFAULT 0", "active INTEGER DEFAULT 1", "image_path TEXT DEFAULT ''", "unit TEXT DEFAULT 'Adet'", "origin TEXT DEFAULT 'Türkiye'", "stock_code TEXT DEFAULT ''", "description TEXT DEFAULT ''", "cloud_owner_license_key TEXT DEFAULT ''", "product_source TEXT DEFAULT 'local'", "category TEXT DEFAULT ''", "group_name TEXT DEFAULT ''" };
            // Splitting into at most two parts keeps the whole definition together, for example
            // "vat REAL DEFAULT 20" becomes "vat" and "REAL DEFAULT 20".
            foreach (var col in addP) { var p = col.Split(' ', 2); SafeAlter(c, "products", p[0], p[1]); }
            SafeAlter(c, "sales", "status", "TEXT DEFAULT 'completed'");
            SafeAlter(c, "sales", "created_at", "TEXT DEFAULT CURRENT_TIMESTAMP");
            SafeAlter(c, "held_sales", "payload", "TEXT DEFAULT ''");
            SafeAlter(c, "held_sales", "customer", "TEXT DEFAULT ''");
            SafeAlter(c, "held_sales", "phone", "TEXT DEFAULT ''");
            SafeAlter(c, "held_sales", "note", "TEXT DEFAULT ''");
            SafeAlter(c, "fast_sale_groups", "sort_order", "INTEGER DEFAULT 0");
            SafeAlter(c, "fast_sale_groups", "active", "INTEGER DEFAULT 1");
            SafeAlter(c, "fast_sale_group_products", "sort_order", "INTEGER DEFAULT 0");
            SafeAlter(c, "fast_sale_group_products", "active", "INTEGER DEFAULT 1");
            SafeAlter(c, "client_products", "license_key", "TEXT DEFAULT ''");
            SafeAlter(c, "client_products", "dirty", "INTEGER DEFAULT 1");
            SafeAlter(c, "client_products", "last_cloud_sync", "TEXT DEFAULT ''");
            SafeAlter(c, "client_products", "local_name", "TEXT DEFAULT ''");
            // Marks local products whose barcode also appears in cloud_master_products as 'cloud',
            // so that BackupLocalProductsSnapshot later skips them. A failure here is ignored.
            try { Execute("UPDATE products SET product_source='cloud' WHERE barcode IN (SELECT barcode FROM cloud_master_products)"); } catch { }
            SafeAlter(c, "sync_queue", "last_error", "TEXT DEFAULT ''");
            SafeAlter(c, "sync_queue", "retry_count", "INTEGER DEFAULT 0");
            SafeAlter(c, "sync_queue", "updated_at", "TEXT DEFAULT ''");
            SafeAlter(c, "fiscal_queue", "status", "TEXT DEFAULT 'pending'");
            SafeAlter(c, "fiscal_queue", "response", "TEXT DEFAULT ''");
            SafeAlter(c, "fiscal_queue", "sent_at", "TEXT DEFAULT ''");
            // The same name-then-definition list, applied to fiscal_devices through the same split
            // loop below.
            string[] addFiscal = { "provider TEXT DEFAULT ''", "username TEXT DEFAULT ''", "password TEXT DEFAULT ''", "scenario TEXT DEFAULT 'EARSIV'", "device_key TEXT DEFAULT ''", "module_status TEXT DEFAULT 'Satın Alındı / Kurulacak'", "admin_note TEXT DEFAULT ''", "last_test_status TEXT DEFAULT ''", "last_test_at TEXT DEFAULT ''", "updated_at TEXT DEFAULT ''" };
            foreach (var col in addFiscal) { var p = col.Split(' ', 2); SafeAlter(c, "fiscal_devices", p[0], p[1]); }
            using (var cmd = c.CreateCommand())
            {
                // Indexes for barcode lookups, date-ordered sales reports, quick-sale group lists
                // and pending fiscal queue scans. IF NOT EXISTS lets this run on every start.
                cmd.CommandText = @"
CREATE INDEX IF NOT EXISTS idx_products_barcode ON products(barcode);
CREATE INDEX IF NOT EXISTS idx_sales_created ON sales(created_at);
CREATE INDEX IF NOT EXISTS idx_fast_group_products_group ON fast_sale_group_products(group_id);
CREATE INDEX IF NOT EXISTS idx_fiscal_queue_status ON fiscal_queue(status);";
                cmd.ExecuteNonQuery();
            }
        }
        /// <summary>
        /// Inserts defaults that a new database needs to be usable, then converts the seeded
        /// passwords of the two built-in accounts into hashes.
        /// </summary>
        private static void Seed(SQLiteConnection c)
        {
            using (var cmd = c.CreateCommand()) {
                // INSERT OR IGNORE skips any row whose primary key or UNIQUE column (user code,
                // setting key, category, group or currency code, fixed ids) already exists. Values
                // the user has changed therefore survive each Init, and deleted rows with those
                // keys come back.
                cmd.CommandText = @"
INSERT OR IGNORE INTO users(id,code,pass,name,role,active) VALUES(1,'12','1234','Yönetici','admin',1);
	INSERT OR IGNORE INTO users(code,pass,name,role,phone,email,active) VALUES('100','1234','Personel','staff','','',1);

INSERT OR IGNORE INTO settings(k,v) VALUES
('company','SYMENEX Bilişim'),('currency','TRY'),('ui_theme','market'),('receipt_width','58'),('receipt_note','İyi günler dileriz.'),
('block_no_stock','1'),('show_vat','1'),('gib_auto_queue','1'),('company_trade_title',''),('company_tax_office',''),('company_tax_no',''),('company_mersis',''),('company_phone',''),('company_email',''),('company_website',''),('company_address',''),('company_city',''),('company_district',''),('branch_name','Merkez'),('cashier_prefix','KASA'),('receipt_header',''),('receipt_footer',''),('license_required','1'),('cloud_products','1'),('cloud_api_url',''),('cloud_company_code',''),('cloud_license_key',''),('cloud_token',''),('license_status','pending'),('license_expire',''),('cloud_last_sync',''),('cloud_mode','client'),('cloud_auto_sync','1'),('cloud_last_pull',''),('cloud_last_push',''),
('list1','ATIŞTIRMA'),('list2','Abur Cubur'),('list3','LİSTE 3'),('list4','LİSTE 4');

INSERT OR IGNORE INTO categories(name,sort_order,active) VALUES
('ATIŞTIRMA',1,1),('KİŞİSEL BAKIM',2,1),('YİYECEK',3,1),('İÇECEK',4,1),('ELEKTRONİK',5,1),('DİĞER',99,1);

INSERT OR IGNORE INTO product_groups(name,description,sort_order,active) VALUES
('Ana Ürünler','Genel ürünler',1,1),('Abur Cubur','Atıştırmalık',2,1),('Liste 3','Liste',3,1),('Liste 4','Liste',4,1);

INSERT OR IGNORE INTO fast_sale_groups(name,sort_order,active) VALUES
('Ana Ürünler',1,1),('Atıştırma',2,1),('İçecek',3,1),('Kişisel Bakım',4,1),('Market',5,1);

INSERT OR IGNORE INTO receipt_printers(id,printer_name,paper_width,cut_paper,open_drawer,active) VALUES(1,'Varsayılan Windows Yazıcısı',58,1,0,1);
INSERT OR IGNORE INTO fiscal_devices(id,device_type,brand,model,connection_type,active) VALUES(1,'Yazar Kasa POS','Genel','API / Entegratör','API',0);
INSERT OR IGNORE INTO gib_integrations(id,provider,api_url,username,password,vkn_tckn,scenario,active) VALUES(1,'Özel Entegratör','','','','','EARSIV',0);
INSERT OR IGNORE INTO currencies(code,rate) VALUES('TRY',1),('USD',32),('EUR',35);

-- V37: Demo ürünler otomatik yüklenmez. Program ilk kurulum sihirbazından sonra
-- firmanın kendi ürünleriyle veya bulut lisansındaki ürünlerle çalışır.
";
                cmd.ExecuteNonQuery();
                // Eski sürümlerde 1234 düz yazı saklanıyordu; çalışan DB'lerde otomatik tek seferlik hash'e çevir.
                using (var fix = c.CreateCommand()) {
                    // Only the two seeded accounts that still hold the plain seeded value are
                    // touched. Code '12' gets @admin and code '100' gets @staff, so after the
                    // first run this update matches no rows unless Seed has just re-inserted a
                    // missing account.
                    fix.CommandText = "UPDATE users SET pass=CASE WHEN code='12' THEN @admin ELSE @staff END WHERE pass='1234' AND code IN ('12','100')";
                    fix.Parameters.AddWithValue("@admin", PasswordHasher.Hash("1234"));
                    fix.Parameters.AddWithValue("@staff", PasswordHasher.Hash("1234"));
                    fix.ExecuteNonQuery();
                }
            }
        }
        /// <summary>
        /// Removes quick-sale entries whose barcode does not belong to a product with active=1, so
        /// deactivated or deleted products drop out of the quick-sale groups on the next start.
        /// </summary>
        private static void RemoveInactiveFastSaleLinks(SQLiteConnection c)
        {
            using (var cmd = c.CreateCommand()) {
                cmd.CommandText = @"DELETE FROM fast_sale_group_products
WHERE product_barcode NOT IN (SELECT barcode FROM products WHERE active=1);";
                cmd.ExecuteNonQuery();
            }
        }
        /// <summary>
        /// Adds one column and ignores any error, most often the duplicate-column error on an
        /// already upgraded file. Table, column and type are placed into the SQL text directly, so
        /// only fixed strings from this class reach it.
        /// </summary>
        private static void SafeAlter(SQLiteConnection c, string table, string col, string type) { try { using (var cmd = c.CreateCommand()) { cmd.CommandText = $"ALTER TABLE {table} ADD COLUMN {col} {type}"; cmd.ExecuteNonQuery(); } } catch { } }
        /// <summary>
        /// An empty role means the role filter in the query below accepts any role.
        /// </summary>
        public static bool Login(string code, string pass) { return Login(code, pass, ""); }
        /// <summary>
        /// Checks a user code and password against the local users table. On success it records the
        /// user and their permission flags in settings for the rest of the session; on failure it
        /// returns false without changing settings.
        /// </summary>
        public static bool Login(string code, string pass, string role)
        {
            using (var c = Open())
            using (var cmd = c.CreateCommand())
            {
                // Read before the query so that accounts bound to a license key can only sign in
                // while that same key is the configured cloud license.
                string license = Setting("cloud_license_key", "").Trim();
                // A row qualifies when its code matches, active is 1 or null, source is 'local' or
                // null, and its license_key is empty or equal to the current license. For the
                // role, an empty request matches anything, and an 'admin' request also accepts a
                // 'manager' row. For example, Login("12", pw, "admin") finds a manager with code
                // 12.
                cmd.CommandText = @"SELECT id,code,pass,name,role,IFNULL(license_key,'') AS license_key FROM users
WHERE code=@c AND IFNULL(active,1)=1
AND IFNULL(source,'local')='local'
AND (IFNULL(license_key,'')='' OR IFNULL(license_key,'')=@license)
AND (@r='' OR role=@r OR (@r='admin' AND role='manager'))
LIMIT 1";
                cmd.Parameters.AddWithValue("@c", (code ?? "").Trim());
                cmd.Parameters.AddWithValue("@r", (role ?? "").Trim());
                cmd.Parameters.AddWithValue("@license", license);
                using (var r = cmd.ExecuteReader())
                {
                    if (!r.Read()) return false;
                    string stored = Convert.ToString(r["pass"]) ?? "";
                    // The password is checked in code through PasswordHasher rather than in SQL,
                    // because the stored value may be a hash or an older plain value.
                    if (!PasswordHasher.Verify(pass ?? "", stored)) return false;
                    string uid = Convert.ToString(r["id"]) ?? "0";
                    string ucode = Convert.ToString(r["code"]) ?? "";
                    string name = Convert.ToString(r["name"]) ?? "";
                    string urole = Convert.ToString(r["role"]) ?? "staff";
                    string ulic = Convert.ToString(r["license_key"]) ?? "";
                    // The reader is closed before the hash update on this connection and before
                    // the Set calls, which write through other connections.
                    r.Close();
                    // When PasswordHasher reports the stored form as outdated, the password that
                    // was just verified is hashed again and saved. This way each older account is
                    // upgraded on its next successful login.
                    if (PasswordHasher.NeedsUpgrade(stored)) using (var up = c.CreateCommand()) { up.CommandText = "UPDATE users SET pass=@p WHERE id=@id"; up.Parameters.AddWithValue("@p", PasswordHasher.Hash(pass ?? "")); up.Parameters.AddWithValue("@id", Convert.ToInt32(uid)); up.ExecuteNonQuery(); }
                    // These settings form the session state that ChangeCurrentUserPassword reads
                    // back through current_user_id. They persist in the database until the next
                    // successful login overwrites them.
                    Set("current_user_id", uid); Set("current_user_code", ucode); Set("current_user_name", name); Set("current_user_role", urole); Set("current_user_license_key", ulic);
                    ApplyUserPermissions(uid, urole);
                    return true;
                }
            }
        }
        /// <summary>
        /// Writes the eight current_perm_* flags to settings for the user who just logged in. Admin
        /// and manager roles get every flag; other roles get the values from user_permissions.
        /// </summary>
        private static void ApplyUserPermissions(string userId, string role)
        {
            // Role comparison ignores case here, unlike the SQL role filter in Login.
            bool fullAdmin = (role ?? "").Equals("admin", StringComparison.OrdinalIgnoreCase) || (role ?? "").Equals("manager", StringComparison.OrdinalIgnoreCase);
            string[] keys = { "can_sale", "can_products", "can_stock", "can_customers", "can_reports", "can_settings", "can_fiscal", "can_backup" };
            // Full-access roles skip the table lookup entirely, so their user_permissions row, if
            // any, is never consulted.
            if (fullAdmin) { foreach (var k in keys) Set("current_perm_" + k, "1"); return; }
            // All flags are cleared first so that grants from a previous session's user cannot
            // remain when this user's row is missing or unreadable.
            foreach (var k in keys) Set("current_perm_" + k, "0");
            try
            {
                using (var c = Open())
                using (var cmd = c.CreateCommand())
                {
                    cmd.CommandText = "SELECT * FROM user_permissions WHERE user_id=@id LIMIT 1";
                    cmd.Parameters.AddWithValue("@id", Convert.ToInt32(userId));
                    // The row is read before the settings are written: an open reader locks them out.
                    Dictionary<string, string>? row = null;
                    using (var r = cmd.ExecuteReader())
                        if (r.Read()) row = keys.ToDictionary(k => k, k => Convert.ToString(r[k]) ?? "");
                    // Only an exact "1" grants a permission; null, 0 or any other value becomes
                    // "0". Without a row, or when the read throws, only sale and customers are
                    // granted, which matches the table's column defaults.
                    if (row != null) foreach (var k in keys) Set("current_perm_" + k, row[k] == "1" ? "1" : "0");
                    else { Set("current_perm_can_sale", "1"); Set("current_perm_can_customers", "1"); }
                }
            }
            catch { Set("current_perm_can_sale", "1"); Set("current_perm_can_customers", "1"); }
        }
        /// <summary>
        /// Creates or refreshes a local account from the details of a cloud login, matched by its
        /// unique code. The stored password is always hashed, active is forced back to 1, and
        /// errors are swallowed.
        /// </summary>
        public static void UpsertCloudUser(string code, string pass, string name, string role, string email)
        {
            try
            {
                // Inputs are trimmed and a blank role becomes "admin". A blank code or password
                // makes the method return without writing anything.
                code = (code ?? "").Trim(); pass = (pass ?? "").Trim(); name = (name ?? "").Trim(); role = String.IsNullOrWhiteSpace(role) ? "admin" : role.Trim(); email = (email ?? "").Trim();
                if (String.IsNullOrWhiteSpace(code) || String.IsNullOrWhiteSpace(pass)) return;
                using (var c = Open())
                using (var cmd = c.CreateCommand())
                {
                    // On a new row, source and license_key take their column defaults ('local' and
                    // empty), so the account passes Login's filters. On an existing code, only
                    // pass, name, role, email and active change.
                    cmd.CommandText = @"INSERT INTO users(code,pass,name,role,email,active)
VALUES(@code,@pass,@name,@role,@email,1)
ON CONFLICT(code) DO UPDATE SET pass=@pass,name=@name,role=@role,email=@email,active=1";
                    cmd.Parameters.AddWithValue("@code", code);
                    cmd.Parameters.AddWithValue("@pass", PasswordHasher.Hash(pass));
                    cmd.Parameters.AddWithValue("@name", String.IsNullOrWhiteSpace(name) ? code : name);
                    cmd.Parameters.AddWithValue("@role", role);
                    cmd.Parameters.AddWithValue("@email", email);
                    cmd.ExecuteNonQuery();
                }
            }
            catch { }
        }

        /// <summary>
        /// Changes the password of the user recorded by the last Login. It returns false and a
        /// user-facing message on every rejected case; the first rule that fails sets the message.
        /// </summary>
        public static bool ChangeCurrentUserPassword(string currentPassword, string newPassword, out string message)
        {
            message = "Şifre değiştirilemedi.";
            // Strength rules are checked before any database access. For example "abc1234" fails
            // the length rule at 7 characters.
            if (String.IsNullOrWhiteSpace(newPassword) || newPassword.Length < 8)
            {
                message = "Yeni şifre en az 8 karakter olmalıdır.";
                return false;
            }
            // "abcdefgh" passes the length rule but fails here, while "abc12345" passes both
            // rules.
            if (!newPassword.Any(char.IsLetter) || !newPassword.Any(char.IsDigit))
            {
                message = "Yeni şifre en az bir harf ve bir rakam içermelidir.";
                return false;
            }
            int id;
            // The id comes from the settings session state. A missing, non-numeric or zero id
            // means no local login happened, so the message points to the web panel.
            if (!int.TryParse(Setting("current_user_id", "0"), out id) || id <= 0)
            {
                message = "Yerel kullanıcı oturumu bulunamadı. Web üyelik şifresini web panelinden değiştirin.";
                return false;
            }
            using (var c = Open())
            using (var cmd = c.CreateCommand())
            {
                cmd.CommandText = "SELECT pass FROM users WHERE id=@id LIMIT 1";
                cmd.Parameters.AddWithValue("@id", id);
                string stored = Convert.ToString(cmd.ExecuteScalar()) ?? "";
                if (!PasswordHasher.Verify(currentPassword ?? "", stored))
                {
                    message = "Mevcut şifre yanlış.";
                    return false;
                }
                // Verifying the new password against the stored value rejects a change to the same
                // password even though a fresh hash would look different.
                if (PasswordHasher.Verify(newPassword, stored))
                {
                    message = "Yeni şifre mevcut şifreyle aynı olamaz.";
                    return false;
                }
                // The command object is reused, so the old @id parameter is removed before the
                // UPDATE adds its own parameters.
                cmd.Parameters.Clear();
                cmd.CommandText = "UPDATE users SET pass=@p WHERE id=@id";
                cmd.Parameters.AddWithValue("@p", PasswordHasher.Hash(newPassword));
                cmd.Parameters.AddWithValue("@id", id);
                cmd.ExecuteNonQuery();
                // Blanks any saved automatic-login password so that setup cannot keep signing in
                // with the old one.
                SetSecret("setup_auto_login_password", "");
                message = "Şifreniz güvenli şekilde değiştirildi.";
                return true;
            }
        }

        /// <summary>
        /// Stores a value in settings in the form PasswordHasher.ProtectSecret returns; a null
        /// value is stored as the protected empty string.
        /// </summary>
        public static void SetSecret(string key, string value)
        {
            Set(key, PasswordHasher.ProtectSecret(value ?? ""));
        }
        /// <summary>
        /// Reads a value written by SetSecret. A blank stored value, or one that decrypts to an
        /// empty string, returns def.
        /// </summary>
        public static string SecretSetting(string key, string def = "")
        {
            string stored = Setting(key, "");
            if (String.IsNullOrWhiteSpace(stored)) return def;
            string plain = PasswordHasher.UnprotectSecret(stored);
            // An empty result from UnprotectSecret is treated the same as a missing setting, so a
            // blanked secret also yields def.
            if (String.IsNullOrEmpty(plain)) return def;
            // Eski düz metin ayarlar ilk okunduğunda şifreli forma alınır.
            if (!stored.StartsWith("$ENC$", StringComparison.Ordinal)) SetSecret(key, plain);
            return plain;
        }
        /// <summary>
        /// Returns def when the key has no row or its value is SQL NULL; a stored empty string is
        /// returned as it is.
        /// </summary>
        public static string Setting(string k, string def = "")
        {
            using (var c = Open()) using (var m = c.CreateCommand()) {
                m.CommandText = "SELECT v FROM settings WHERE k=@k"; m.Parameters.AddWithValue("@k", k);
                // ExecuteScalar returns null for a missing row and DBNull for a NULL column, and
                // both paths lead to def.
                var v = m.ExecuteScalar(); return (v == null || v == DBNull.Value) ? def : Convert.ToString(v) ?? def;
            }
        }
        /// <summary>
        /// Inserts the key or overwrites its value in one statement, so callers never need to check
        /// whether the key already exists.
        /// </summary>
        public static void Set(string k, string v)
        {
            using (var c = Open()) using (var m = c.CreateCommand()) {
                m.CommandText = "INSERT INTO settings(k,v) VALUES(@k,@v) ON CONFLICT(k) DO UPDATE SET v=@v";
                m.Parameters.AddWithValue("@k", k); m.Parameters.AddWithValue("@v", v); m.ExecuteNonQuery();
            }
        }
        /// <summary>
        /// Runs a caller-supplied query and returns every row in a new DataTable. The SQL is
        /// executed as given, so callers must build it themselves.
        /// </summary>
        public static DataTable Table(string sql)
        {
            using (var c = Open()) using (var cmd = c.CreateCommand()) {
                cmd.CommandText = sql;
                using (var da = new SQLiteDataAdapter(cmd))
                {
                    var dt = new DataTable();
                    // Only one error is handled here: an ambiguous "id" column in a query against
                    // fiscal_devices. Any other SQLite error propagates to the caller.
                    try { da.Fill(dt); }
                    catch (SQLiteException ex) when (ex.Message.IndexOf("ambiguous column name: id", StringComparison.OrdinalIgnoreCase) >= 0 && sql.IndexOf("FROM fiscal_devices", StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        // In that case the caller's query is replaced entirely by this fixed join.
                        // It pairs each device with the receipt printer of the same id and uses
                        // the display column names the device list expects.
                        cmd.CommandText = "SELECT f.id AS id, f.device_type AS Tür, f.brand AS Marka, f.model AS Model, f.connection_type AS Bağlantı, f.ip AS 'IP/API', f.port AS Port, r.printer_name AS Yazıcı, r.paper_width AS Kağıt, f.active AS Aktif FROM fiscal_devices f LEFT JOIN receipt_printers r ON r.id=f.id ORDER BY f.id DESC";
                        dt.Clear(); da.Fill(dt);
                    }
                    return dt;
                }
            }
        }
        /// <summary>
        /// Runs a statement without parameters and lets errors propagate, unlike Scalar and Log.
        /// </summary>
        public static void Execute(string sql) { using (var c = Open()) using (var cmd = c.CreateCommand()) { cmd.CommandText = sql; cmd.ExecuteNonQuery(); } }
        /// <summary>
        /// Writes an audit row and ignores any failure, so logging can never interrupt the
        /// operation being logged.
        /// </summary>
        public static void Log(string action, string detail)
        {
            try { using (var c = Open()) using (var cmd = c.CreateCommand()) { cmd.CommandText = "INSERT INTO audit_logs(action,detail) VALUES(@a,@d)"; cmd.Parameters.AddWithValue("@a", action); cmd.Parameters.AddWithValue("@d", detail); cmd.ExecuteNonQuery(); } } catch { }
        }
        /// <summary>
        /// Any failure, a missing row or a NULL result returns a boxed 0. For example, SUM over an
        /// empty table yields NULL and therefore 0.
        /// </summary>
        public static object Scalar(string sql) { try { using (var c = Open()) using (var cmd = c.CreateCommand()) { cmd.CommandText = sql; var v = cmd.ExecuteScalar(); return (v == null || v == DBNull.Value) ? 0 : v; } } catch { return 0; } }
        /// <summary>
        /// Conversion failures also return 0, so a non-numeric result such as a text column reads
        /// as zero.
        /// </summary>
        public static decimal ScalarDecimal(string sql) { try { return Convert.ToDecimal(Scalar(sql)); } catch { return 0; } }
        public static int ScalarInt(string sql) { try { return Convert.ToInt32(Scalar(sql)); } catch { return 0; } }

        // ===================== CLOUD / LICENSE =====================
        public static string LicenseStatus() { return Db.Setting("license_status", "pending"); }
        public static string LicenseExpire() { return Db.Setting("license_expire", ""); }
        public static string CloudLastSync() { return Db.Setting("cloud_last_sync", ""); }
        /// <summary>
        /// A missing setting counts as enabled because the default is "1"; any value other than
        /// exactly "1" disables cloud products.
        /// </summary>
        public static bool CloudEnabled() { return Db.Setting("cloud_products", "1") == "1"; }
        /// <summary>
        /// Saves the license connection details to settings, with the token protected through
        /// SetSecret. It then replaces the licenses table contents with a single row describing
        /// this configuration.
        /// </summary>
        public static void SaveLicenseConfig(string licenseKey, string companyCode, string apiUrl, string token, bool required, bool cloudProducts)
        {
            Db.Set("cloud_license_key", licenseKey);
            Db.Set("cloud_company_code", companyCode);
            Db.Set("cloud_api_url", apiUrl);
            Db.SetSecret("cloud_token", token);
            Db.Set("license_required", required ? "1" : "0");
            Db.Set("cloud_products", cloudProducts ? "1" : "0");
            // Clearing the table first keeps exactly one licenses row after each save.
            Db.Execute("DELETE FROM licenses");
            using (var c = Open()) using (var cmd = c.CreateCommand())
            {
                cmd.CommandText = @"INSERT INTO licenses(license_key,company_code,api_url,cloud_token,status,last_check,expire_date,device_hash)
VALUES(@license,@company,@api,@token,@status,@last,@expire,@device)";
                cmd.Parameters.AddWithValue("@license", licenseKey);
                cmd.Parameters.AddWithValue("@company", companyCode);
                cmd.Parameters.AddWithValue("@api", apiUrl);
                cmd.Parameters.AddWithValue("@token", PasswordHasher.ProtectSecret(token));
                // Status is 'pending' for a blank key and 'configured' otherwise; the same rule is
                // mirrored into license_status below.
                cmd.Parameters.AddWithValue("@status", String.IsNullOrWhiteSpace(licenseKey) ? "pending" : "configured");
                cmd.Parameters.AddWithValue("@last", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
                cmd.Parameters.AddWithValue("@expire", "");
                // The machine name is stored as the device identifier, and the expiry is left
                // blank for a later license check to fill.
                cmd.Parameters.AddWithValue("@device", Environment.MachineName);
                cmd.ExecuteNonQuery();
                Db.Set("license_status", String.IsNullOrWhiteSpace(licenseKey) ? "pending" : "configured");
            }
        }

        // Programı silmeden yeni kullanıcı/lisans aktarımı.
        // Eski lisansın yerel ürünleri kaybolmaz; ürünler yeni lisansın kataloğuna
        // sahiplik bilgisiyle işaretlenir ve buluta tekrar aktarım kuyruğuna alınır.
        public static string CurrentTenantLicense()
        {
            // Trimmed, so a key saved with surrounding spaces still compares equal to trimmed keys
            // elsewhere.
            return Db.Setting("cloud_license_key", "").Trim();
        }

        /// <summary>
        /// Moves ownership of all barcoded local products to the license just used for a cloud
        /// login and queues them for upload, without deleting anything. Blank input does nothing
        /// and every error is swallowed.
        /// </summary>
        public static void PrepareTenantAfterCloudLogin(string newLicense)
        {
            try
            {
                newLicense = (newLicense ?? "").Trim();
                if (string.IsNullOrWhiteSpace(newLicense)) return;

                // The previous tenant key is read before it is overwritten, so the switch check
                // below can compare the old and new values.
                string oldLicense = Db.Setting("local_tenant_license_key", "").Trim();
                Db.Set("local_tenant_license_key", newLicense);

                // Doubling single quotes keeps a key containing an apostrophe inside the SQL
                // string literal, for example O'K becomes O''K.
                string safeNew = newLicense.Replace("'", "''");

                // Mevcut ürünler silinmez; sahiplik yeni lisansa taşınır.
                Db.Execute("UPDATE products SET cloud_owner_license_key='" + safeNew + "' WHERE IFNULL(barcode,'')<>'' AND (IFNULL(cloud_owner_license_key,'')='' OR cloud_owner_license_key<>'" + safeNew + "')");
                // Creates or refreshes the client_products copies for the new license and marks
                // them all dirty, so every product is sent again.
                EnsureProductSyncRowsForTenant(newLicense, true);

                // Only a real switch between two non-blank, different keys clears the sync
                // timestamps. The first login on a machine keeps them.
                if (!String.IsNullOrWhiteSpace(oldLicense) && oldLicense != newLicense)
                {
                    Db.Set("cloud_last_pull", "");
                    Db.Set("cloud_last_push", "");
                    Db.Set("cloud_last_sync", "");
                    Db.Log("tenant_switched_preserved", "Eski lisans: " + oldLicense + " / Yeni lisans: " + newLicense + " - yerel ürünler silinmedi, yeni lisansa aktarım kuyruğuna alındı.");
                }
            }
            catch { }
        }

        /// <summary>
        /// Returns the stored password for a user code only while it is still kept in plain form. A
        /// hash, a missing user or any error gives an empty string.
        /// </summary>
        public static string UserPasswordForCode(string code)
        {
            try
            {
                using (var c = Db.Open())
                using (var cmd = c.CreateCommand())
                {
                    cmd.CommandText = "SELECT pass FROM users WHERE code=@c LIMIT 1";
                    cmd.Parameters.AddWithValue("@c", (code ?? "").Trim());
                    // A missing user makes ExecuteScalar return null, which becomes an empty
                    // string here, so the method returns "".
                    string stored = Convert.ToString(cmd.ExecuteScalar() ?? "");
                    // Şifreler artık hashli saklanabilir. Hashli değeri
                    // otomatik girişe vermek oturumun sessizce düşmesine sebep oluyordu.
                    // Setup otomatik girişi için sadece gerçek düz şifre döndürülür.
                    return PasswordHasher.IsHash(stored) ? "" : stored;
                }
            }
            catch { return ""; }
        }
        public static bool IsLicenseConfigured()
        {
            // All three values must be non-blank. Reading the token through SecretSetting may also
            // rewrite an older plain token into protected form.
            return !String.IsNullOrWhiteSpace(Db.Setting("cloud_license_key", ""))
                && !String.IsNullOrWhiteSpace(Db.Setting("cloud_company_code", ""))
                && !String.IsNullOrWhiteSpace(Db.SecretSetting("cloud_token", ""));
        }
        public static string LicenseKey() { return Db.Setting("cloud_license_key", ""); }

        // Yerel ürünler artık silinmez. İlk kurulumda ürünleri bulutta
        // görsün diye otomatik sync kuyruğu hazırlanır.
        public static int LocalSyncableProductCount()
        {
            // Counts the products that EnsureProductSyncRowsForTenant would copy: rows with a
            // barcode and a name whose active flag is 1 or null.
            try { return Db.ScalarInt("SELECT COUNT(*) FROM products WHERE IFNULL(barcode,'')<>'' AND IFNULL(name,'')<>'' AND IFNULL(active,1)=1"); }
            catch { return 0; }
        }
        /// <summary>
        /// Makes client_products mirror the local products for one license in three steps: claim
        /// ownership, add missing rows, and refresh existing rows. markDirty decides whether rows
        /// that already existed are flagged for upload again.
        /// </summary>
        public static void EnsureProductSyncRowsForTenant(string license, bool markDirty)
        {
            try
            {
                license = (license ?? "").Trim();
                if (string.IsNullOrWhiteSpace(license)) return;
                string safe = license.Replace("'", "''");
                // Claims every barcoded product for this license, including products that belonged
                // to another license.
                Db.Execute("UPDATE products SET cloud_owner_license_key='" + safe + "' WHERE IFNULL(barcode,'')<>'' AND (IFNULL(cloud_owner_license_key,'')='' OR cloud_owner_license_key<>'" + safe + "')");
                // UNIQUE(license_key, barcode) makes INSERT OR IGNORE add only barcodes not yet
                // present for this license. New rows always start dirty.
                Db.Execute("INSERT OR IGNORE INTO client_products(license_key,barcode,price,buy,stock,min_stock,active,local_name,dirty) SELECT '" + safe + "', barcode, IFNULL(price,0), IFNULL(buy,0), IFNULL(stock,0), IFNULL(min_stock,0), IFNULL(active,1), IFNULL(name,''), 1 FROM products WHERE IFNULL(barcode,'')<>''");
                // Copies current price, buy, stock, min_stock, active and name from products into
                // this license's rows. With markDirty false, dirty keeps its own value. Rows whose
                // product no longer exists are left untouched by the EXISTS filter. Because
                // barcode is unique in products, each subquery finds at most one row.
                Db.Execute("UPDATE client_products SET dirty=" + (markDirty ? "1" : "dirty") + ", price=(SELECT IFNULL(price,0) FROM products p WHERE p.barcode=client_products.barcode LIMIT 1), buy=(SELECT IFNULL(buy,0) FROM products p WHERE p.barcode=client_products.barcode LIMIT 1), stock=(SELECT IFNULL(stock,0) FROM products p WHERE p.barcode=client_products.barcode LIMIT 1), min_stock=(SELECT IFNULL(min_stock,0) FROM products p WHERE p.barcode=client_products.barcode LIMIT 1), active=(SELECT IFNULL(active,1) FROM products p WHERE p.barcode=client_products.barcode LIMIT 1), local_name=(SELECT IFNULL(name,'') FROM products p WHERE p.barcode=client_products.barcode LIMIT 1) WHERE license_key='" + safe + "' AND EXISTS(SELECT 1 FROM products p WHERE p.barcode=client_products.barcode)");
            }
            catch { }
        }
        /// <summary>
        /// Appends a pending item to sync_queue and stamps updated_at. A failed insert is
        /// swallowed, so callers get no signal that nothing was queued.
        /// </summary>
        public static void QueueSync(string entity, string entityKey, string action, string payload)
        {
            try
            {
                using (var c = Db.Open()) using (var cmd = c.CreateCommand())
                {
                    cmd.CommandText = @"INSERT INTO sync_queue(entity,entity_key,action,payload,status,updated_at)
VALUES(@entity,@entity_key,@action,@payload,'pending',CURRENT_TIMESTAMP)";
                    cmd.Parameters.AddWithValue("@entity", entity);
                    cmd.Parameters.AddWithValue("@entity_key", entityKey);
                    cmd.Parameters.AddWithValue("@action", action);
                    cmd.Parameters.AddWithValue("@payload", payload);
                    cmd.ExecuteNonQuery();
                }
            }
            catch { }
        }
        /// <summary>
        /// Flags one product of the current license for upload and queues it. Without a license key
        /// nothing happens.
        /// </summary>
        public static void TouchClientProduct(string barcode)
        {
            try
            {
                string license = Db.LicenseKey();
                if (String.IsNullOrWhiteSpace(license)) return;
                // When no client_products row exists for this barcode the update changes nothing,
                // but the queue row below is still added.
                Db.Execute("UPDATE client_products SET dirty=1 WHERE license_key='" + license.Replace("'", "''") + "' AND barcode='" + barcode.Replace("'", "''") + "'");
                // The payload carries only the barcode, with any double quotes removed from it.
                Db.QueueSync("client_product", barcode, "upsert", "{\\\"barcode\\\":\\\"" + barcode.Replace("\"", "") + "\\\"}");
            }
            catch { }
        }
        /// <summary>
        /// Creates a local product from the cloud master row for this barcode, or updates price,
        /// stock and ownership of an existing one. It then records the same values in the license's
        /// client_products and queues an upload.
        /// </summary>
        public static void ImportMasterToProduct(string barcode, decimal price, decimal stock)
        {
            // Bulut ürünü yerel ürünlerin yerini kilitlemez. İçe aktarılan ürünler
            // yerel ürünlerle aynı tabloda kalır, sadece cloud_owner_license_key ile bilinir.
            using (var c = Db.Open()) using (var cmd = c.CreateCommand())
            {
                // A new row takes name, category, group and VAT from the master row, with buy and
                // min_stock set to 0 and fast and active set to 1. On a barcode conflict only
                // price, stock, active and owner change. Without a master row nothing is inserted
                // and an existing product is left as it is.
                cmd.CommandText = @"INSERT INTO products(barcode,name,category,group_name,buy,price,stock,vat,fast,min_stock,active,cloud_owner_license_key)
SELECT barcode,name,category,group_name,0,@price,@stock,vat,1,0,1,@owner
FROM cloud_master_products WHERE barcode=@barcode
ON CONFLICT(barcode) DO UPDATE SET price=@price,stock=@stock,active=1,cloud_owner_license_key=@owner";
                cmd.Parameters.AddWithValue("@barcode", barcode);
                cmd.Parameters.AddWithValue("@price", price);
                cmd.Parameters.AddWithValue("@stock", stock);
                // The owner is taken from the current license key, which may be blank; in that
                // case the method stops right after this insert.
                cmd.Parameters.AddWithValue("@owner", LicenseKey());
                cmd.ExecuteNonQuery();
                string license = LicenseKey();
                // Without a license there is no client_products row to keep, so the copy and queue
                // steps are skipped.
                if (String.IsNullOrWhiteSpace(license)) return;
                using (var cmd2 = c.CreateCommand())
                {
                    cmd2.CommandText = @"INSERT INTO client_products(license_key,barcode,price,stock,dirty)
VALUES(@license,@barcode,@price,@stock,1)
ON CONFLICT(license_key,barcode) DO UPDATE SET price=@price,stock=@stock,dirty=1";
                    cmd2.Parameters.AddWithValue("@license", license);
                    cmd2.Parameters.AddWithValue("@barcode", barcode);
                    cmd2.Parameters.AddWithValue("@price", price);
                    cmd2.Parameters.AddWithValue("@stock", stock);
                    cmd2.ExecuteNonQuery();
                    QueueSync("client_product", barcode, "upsert", "{\\\"barcode\\\":\\\"" + barcode.Replace("\"", "") + "\\\"}");
                }
            }
        }

        /// <summary>
        /// Adds later tables, columns and setting defaults. Each step ignores its own failure, so
        /// it can run on every start and on any older file.
        /// </summary>
        public static void EnsureReleaseReadySchema()
        {
            string[] sql = new string[] {
                "CREATE TABLE IF NOT EXISTS settings(k TEXT PRIMARY KEY, v TEXT DEFAULT '')",
                "CREATE TABLE IF NOT EXISTS update_history(id INTEGER PRIMARY KEY AUTOINCREMENT, version TEXT, note TEXT, created_at TEXT DEFAULT CURRENT_TIMESTAMP)",
                "CREATE TABLE IF NOT EXISTS price_history(id INTEGER PRIMARY KEY AUTOINCREMENT, barcode TEXT, old_price REAL DEFAULT 0, new_price REAL DEFAULT 0, source TEXT DEFAULT 'local', created_at TEXT DEFAULT CURRENT_TIMESTAMP)",
                "CREATE TABLE IF NOT EXISTS sync_queue(id INTEGER PRIMARY KEY AUTOINCREMENT, entity TEXT, entity_id TEXT, action TEXT, payload TEXT, status TEXT DEFAULT 'pending', created_at TEXT DEFAULT CURRENT_TIMESTAMP)",
                "CREATE TABLE IF NOT EXISTS product_local_overrides(id INTEGER PRIMARY KEY AUTOINCREMENT, license_key TEXT, barcode TEXT, price REAL DEFAULT 0, stock REAL DEFAULT 0, updated_at TEXT DEFAULT CURRENT_TIMESTAMP, UNIQUE(license_key, barcode))"
            };
            // When called from Init, the settings and sync_queue tables already exist, so their
            // column lists here have no effect and only the three other tables can be created.
            foreach (var q in sql) { try { Db.Execute(q); } catch { } }
            // Each add is a no-op when the column is already there. Columns that Upgrade has
            // already added keep their earlier defaults (vat 20, min_stock 0) rather than the ones
            // written here.
            Db.SafeAddColumn("products", "buy", "REAL DEFAULT 0");
            Db.SafeAddColumn("products", "vat", "REAL DEFAULT 10");
            Db.SafeAddColumn("products", "min_stock", "REAL DEFAULT 5");
            Db.SafeAddColumn("products", "brand", "TEXT DEFAULT ''");
            Db.SafeAddColumn("products", "cloud_id", "TEXT DEFAULT ''");
            Db.SafeAddColumn("products", "updated_at", "TEXT DEFAULT ''");
            Db.SafeAddColumn("fiscal_devices", "device_key", "TEXT DEFAULT ''");
            Db.SafeAddColumn("fiscal_devices", "api_key", "TEXT DEFAULT ''");
            Db.SafeAddColumn("fiscal_devices", "vkn_tckn", "TEXT DEFAULT ''");
            Db.SafeAddColumn("fiscal_devices", "printer_name", "TEXT DEFAULT 'Varsayılan Windows Yazıcısı'");
            Db.SafeAddColumn("fiscal_devices", "paper_width", "INTEGER DEFAULT 58");
            Db.SafeAddColumn("fiscal_devices", "provider", "TEXT DEFAULT ''");
            Db.SafeAddColumn("fiscal_devices", "username", "TEXT DEFAULT ''");
            Db.SafeAddColumn("fiscal_devices", "password", "TEXT DEFAULT ''");
            Db.SafeAddColumn("fiscal_devices", "scenario", "TEXT DEFAULT 'EARSIV'");
            Db.SafeAddColumn("fiscal_devices", "module_status", "TEXT DEFAULT 'Satın Alındı / Kurulacak'");
            Db.SafeAddColumn("fiscal_devices", "admin_note", "TEXT DEFAULT ''");
            Db.SafeAddColumn("fiscal_devices", "last_test_status", "TEXT DEFAULT ''");
            Db.SafeAddColumn("fiscal_devices", "last_test_at", "TEXT DEFAULT ''");
            Db.SafeAddColumn("fiscal_devices", "updated_at", "TEXT DEFAULT ''");
            Db.SafeAddColumn("held_sales", "customer", "TEXT DEFAULT ''");
            Db.SafeAddColumn("held_sales", "note", "TEXT DEFAULT ''");
            Db.SafeAddColumn("held_sales", "created_at", "TEXT DEFAULT CURRENT_TIMESTAMP");
            // SetDefault fills only keys that are missing or blank, so values already saved by the
            // user or by Seed are kept.
            Db.SetDefault("app_name", "SYMENEX POS OTOMASYONU");
            Db.SetDefault("default_cloud_api_url", "https://pos-cloud.example");
            Db.SetDefault("update_api_url", "https://pos-cloud.example/api/update_check.php");
            Db.SetDefault("license_status", "pending");
            Db.SetDefault("license_message", "Lisans bekleniyor. Üyelik hesabıyla giriş yapın veya lisansı panelden yenileyin.");
            Db.SetDefault("setup_flow_version", "57");
            Db.SetDefault("local_use_allowed", "1");
            Db.SetDefault("license_perpetual", "0");
            Db.SetDefault("trial_days", "7");
            Db.SetDefault("company_name", "Firma adı girilmedi");
            Db.SetDefault("company_phone", "");
            Db.SetDefault("company_email", "");
            Db.SetDefault("company_address", "");
            Db.SetDefault("company_tax_office", "");
            Db.SetDefault("company_tax_no", "");
        }
        /// <summary>
        /// Same idea as SafeAlter but opens its own connection, so it can be called without one.
        /// Table and column are concatenated into the SQL text, and any failure is ignored.
        /// </summary>
        public static void SafeAddColumn(string table, string column, string definition)
        {
            try { using (var c = Db.Open()) using (var cmd = c.CreateCommand()) { cmd.CommandText = "ALTER TABLE " + table + " ADD COLUMN " + column + " " + definition; cmd.ExecuteNonQuery(); } } catch { }
        }
        /// <summary>
        /// Only the exact value "1" counts as completed; a missing key or a read error means setup
        /// still has to run.
        /// </summary>
        public static bool SetupCompleted()
        {
            try { return Db.Setting("setup_completed", "") == "1"; } catch { return false; }
        }
        /// <summary>
        /// Records the finish of setup with its mode, where null becomes "manual", and a local
        /// timestamp in yyyy-MM-dd HH:mm:ss form.
        /// </summary>
        public static void MarkSetupCompleted(string mode)
        {
            Db.Set("setup_completed", "1");
            Db.Set("setup_mode", mode ?? "manual");
            Db.Set("setup_completed_at", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
        }
        /// <summary>
        /// The table name goes straight into the SQL. A missing table or any other error returns 0,
        /// the same as an empty table.
        /// </summary>
        public static int CountRows(string table)
        {
            try { using (var c = Db.Open()) using (var cmd = c.CreateCommand()) { cmd.CommandText = "SELECT COUNT(*) FROM " + table; return Convert.ToInt32(cmd.ExecuteScalar()); } }
            catch { return 0; }
        }
        /// <summary>
        /// Sets the database aside so that the setup wizard can start over. It first tries a copy
        /// into a timestamped backups folder and a delete; if either step throws, it tries to
        /// rename the file inside the data folder instead.
        /// </summary>
        public static void ResetLocalDatabaseForWizard()
        {
            Directory.CreateDirectory(DataDir);
            string stamp = DateTime.Now.ToString("yyyyMMdd_HHmmss");
            string backupDir = Path.Combine(DataDir, "backups", "wizard_reset_" + stamp);
            Directory.CreateDirectory(backupDir);
            try
            {
                // The backup folder is created even when no database exists, and nothing is copied
                // in that case.
                if (File.Exists(DbPath))
                {
                    File.Copy(DbPath, Path.Combine(backupDir, "symenex_pos_ultra_before_wizard.db"), true);
                    File.Delete(DbPath);
                }
            }
            catch
            {
                // DB SQLite kilidi nedeniyle silinemezse yeni adla kenara taşınmaya çalışılır.
                try
                {
                    // The rename also uses the timestamp, for example
                    // symenex_pos_ultra_old_20240101_093000.db for that stamp, and overwrites a
                    // file of the same name. If the copy succeeded but the delete failed, the data
                    // ends up both in the backup folder and under this name.
                    string backupPath = Path.Combine(DataDir, "symenex_pos_ultra_old_" + stamp + ".db");
                    if (File.Exists(DbPath)) File.Move(DbPath, backupPath, true);
                }
                catch { }
            }
        }
        /// <summary>
        /// Points the three endpoint settings at the current default when they are blank or still
        /// contain the older host. On a new database, Seed leaves cloud_api_url empty, so this step
        /// is what fills it.
        /// </summary>
        public static void MigrateBarkodBulutDomainSettings()
        {
            try
            {
                string oldApi = Setting("cloud_api_url", "").Trim();
                string oldDefault = Setting("default_cloud_api_url", "").Trim();
                string oldUpdate = Setting("update_api_url", "").Trim();
                // The host check ignores case, and other custom endpoints are left unchanged.
                if (String.IsNullOrWhiteSpace(oldApi) || oldApi.Contains("legacy-pos.example", StringComparison.OrdinalIgnoreCase)) Set("cloud_api_url", "https://pos-cloud.example");
                if (String.IsNullOrWhiteSpace(oldDefault) || oldDefault.Contains("legacy-pos.example", StringComparison.OrdinalIgnoreCase)) Set("default_cloud_api_url", "https://pos-cloud.example");
                if (String.IsNullOrWhiteSpace(oldUpdate) || oldUpdate.Contains("legacy-pos.example", StringComparison.OrdinalIgnoreCase)) Set("update_api_url", "https://pos-cloud.example/api/update_check.php");
                // The migration marker and time are rewritten on every run, so they show the last
                // start rather than the first change.
                Set("domain_migration", "pos-cloud.example");
                Set("domain_migration_at", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
            }
            catch { }
        }
        /// <summary>
        /// Writes the value only when the key is missing or holds whitespace, so a setting left
        /// deliberately blank is overwritten by the default.
        /// </summary>
        public static void SetDefault(string k, string v)
        {
            try
            {
                if (String.IsNullOrWhiteSpace(Setting(k, ""))) Set(k, v);
            }
            catch { }
        }
        /// <summary>
        /// Writes the non-cloud products as an indented UTF-8 JSON array into a folder under the
        /// user's Documents, or the data folder if Documents is unavailable. It returns the file
        /// path, or an empty string on any error.
        /// </summary>
        public static string BackupLocalProductsSnapshot(bool force = false)
        {
            try
            {
                string root = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
                if (String.IsNullOrWhiteSpace(root)) root = DataDir;
                string dir = Path.Combine(root, "BarkodBulut", "YerelUrunYedekleri");
                Directory.CreateDirectory(dir);
                string stamp = DateTime.Now.ToString("yyyyMMdd");
                string path = Path.Combine(dir, "yerel_urunler_" + stamp + ".json");
                // Without force, at most one snapshot is made per day: a second call on the same
                // day returns the first file's path without reading the database.
                if (!force && File.Exists(path)) return path;
                // Products whose product_source is null count as local and are included, while
                // rows marked 'cloud' are left out.
                DataTable dt = Db.Table("SELECT barcode,name,category,group_name,buy,price,price2,stock,vat,min_stock,active,image_path,unit,origin,stock_code,description,updated_at FROM products WHERE IFNULL(product_source,'local')<>'cloud' ORDER BY name");
                List<Dictionary<string, object>> rows = new List<Dictionary<string, object>>();
                foreach (DataRow r in dt.Rows)
                {
                    Dictionary<string, object> d = new Dictionary<string, object>();
                    // Each row becomes a column-name dictionary, with SQL NULL turned into null so
                    // that the JSON shows null instead of an empty object.
                    foreach (DataColumn col in dt.Columns) d[col.ColumnName] = r[col] == DBNull.Value ? null : r[col];
                    rows.Add(d);
                }
                // A forced backup gets its own second-level timestamped name and never overwrites
                // the daily file.
                string target = force ? Path.Combine(dir, "yerel_urunler_" + DateTime.Now.ToString("yyyyMMdd_HHmmss") + ".json") : path;
                var json = JsonSerializer.Serialize(rows, new JsonSerializerOptions { WriteIndented = true });
                File.WriteAllText(target, json, Encoding.UTF8);
                return target;
            }
            catch { return ""; }
        }
    }
}
