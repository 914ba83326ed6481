/*
 * Drives several WinForms screens and license checks against a fresh test database, then reads the
 * database back to check what each action stored. Controls are found by walking the control tree
 * and matching placeholder or button text, so changing any of those visible strings breaks the
 * lookups. Message boxes and dialogs raised by a click go through Modals, and the strings it
 * returns are searched for the expected text. Several steps run inside DotDecimalCulture.Run so
 * that parsing and formatting are checked where the decimal mark is a dot rather than a comma.
 */
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using ZenmeDex;

namespace ZenmeDex.Tests
{
    public class FaultsTests
    {
        /// <summary>
        /// Depth-first walk over every nested control that yields each match of type T before the
        /// matches inside it; a container that is itself a T is returned along with its children.
        /// </summary>
        static IEnumerable<T> All<T>(Control c) => c.Controls.Cast<Control>().SelectMany(x => (x is T t ? new[] { t } : new T[0]).Concat(All<T>(x)));
        /// <summary>
        /// First throws when no button carries exactly this text, so the test fails at the lookup
        /// rather than at a later assertion.
        /// </summary>
        static Button Button(Control c, string text) => All<Button>(c).First(b => b.Text == text);

        [Fact]
        public void StockCountSetsStockAndWritesCountRow()
        {
            TestDb.Fresh();
            // Stock starts at 10, so a count of 8 must give a difference of -2, shown as -2,00 in
            // the message and stored as 10, 8 and -2 in stock_counts.
            Db.Execute("INSERT INTO products(barcode,name,stock) VALUES('FLT001','Sayım Ürünü',10)");
            using var form = new StockCountForm();
            form.Show();
            All<TextBox>(form).First(t => t.PlaceholderText == "Barkod / ürün adı ara").Text = "FLT001";
            All<TextBox>(form).First(t => t.PlaceholderText == "Sayım miktarı").Text = "8";
            var seen = Modals.CloseWhile(() => Button(form, "Farkı Uygula").PerformClick());
            Assert.Contains(seen, s => s.Contains("Stok sayımı uygulandı.") && s.Contains("Fark: -2,00"));
            Assert.Equal(8m, Db.ScalarDecimal("SELECT stock FROM products WHERE barcode='FLT001'"));
            var row = Db.Table("SELECT old_stock,counted_stock,diff FROM stock_counts WHERE barcode='FLT001'").Rows.Cast<DataRow>().Single();
            // These columns come back as double, which is why the expected values are written as
            // 10.0, 8.0 and -2.0 rather than as decimals.
            Assert.Equal(new object[] { 10.0, 8.0, -2.0 }, new[] { row["old_stock"], row["counted_stock"], row["diff"] });

            // Where the machine's decimal mark is a dot, a count typed with a dot is still read as a decimal.
            All<TextBox>(form).First(t => t.PlaceholderText == "Sayım miktarı").Text = "7.5";
            // The second count of 7,5 on the same form must replace the stock of 8 outright rather
            // than add to it.
            DotDecimalCulture.Run(() => Modals.CloseWhile(() => Button(form, "Farkı Uygula").PerformClick()));
            Assert.Equal(7.5m, Db.ScalarDecimal("SELECT stock FROM products WHERE barcode='FLT001'"));
        }

        [Fact]
        public void SavedPurchaseInvoiceDetailListsItsRowsAndKeepsItsTotal()
        {
            TestDb.Fresh();
            Db.Execute("INSERT INTO purchase_invoices(invoice_no,firm,total) VALUES('A-1','Tedarik A.Ş.',1234.5)");
            // The third item belongs to invoice 2, which was never inserted, so the detail grid
            // for A-1 must list only the first two rows.
            Db.Execute("INSERT INTO purchase_items(invoice_id,barcode,name,qty,buy,total) VALUES(1,'P1','Un',2,10,20),(1,'P2','Şeker',3,5,15),(2,'P3','Başka',1,1,1)");
            using var form = new PurchaseInvoiceForm();
            form.Show();
            var rows = new List<string>();
            // While the detail dialog is open, the callback copies each grid row's formatted cells
            // into rows; it returns false because it does not close the dialog itself.
            var seen = Modals.CloseWhile(() => Button(form, "Detay / Düzenle").PerformClick(), f =>
            {
                foreach (DataGridViewRow r in All<DataGridView>(f).Single().Rows)
                    rows.Add(string.Join("/", r.Cells.Cast<DataGridViewCell>().Select(c => c.FormattedValue)));
                return false;
            });
            // Exactly one window appears, the detail dialog, and its entry starts with its title
            // followed by a bar.
            Assert.Single(seen);
            Assert.StartsWith("Alış Faturası Detayı|", seen[0]);
            Assert.Equal(new[] { "P1/Un/2/10/20", "P2/Şeker/3/5/15" }, rows);

            // A total that does not parse is refused; the total as shown is saved back unchanged, on a dot-decimal machine too.
            DotDecimalCulture.Run(() => seen = Modals.Steps(() => Button(form, "Detay / Düzenle").PerformClick(), "Alış Faturası Detayı", "Kaydet",
                f => All<TextBox>(f).Single(t => t.PlaceholderText == "0").Text = "12,5x", f => All<TextBox>(f).Single(t => t.PlaceholderText == "0").Text = "1.234,50"));
            // The first step types 12,5x, which must be refused with this message; after the
            // second step the stored total must still be 1234.5.
            Assert.Contains(seen, s => s.Contains("Geçerli bir toplam tutar girin."));
            Assert.Equal(1234.5m, Db.ScalarDecimal("SELECT total FROM purchase_invoices"));
        }

        [Fact]
        public void SidebarTitlesAreJudgedAsTheJobsTheyOpen()
        {
            TestDb.Fresh();
            // Each key is a sidebar title and each value is the job it opens; Same requires
            // CanOpen to give the same answer and the same message for both names.
            var pairs = new Dictionary<string, string> { ["Ürün Listesi"] = "Ürün Yönetimi", ["Yeni Ürün"] = "Ürün Ekle", ["Kategoriler"] = "Kategori / Grup", ["Müşteriler / Cariler"] = "Cari Hesap", ["Rapor Merkezi"] = "Raporlar", ["Hızlı Mali Kurulum"] = "Yazar Kasa / GİB" };
            void Same()
            {
                foreach (var p in pairs)
                    Assert.Equal((LicenseGuard.CanOpen(p.Value, out var m1), m1), (LicenseGuard.CanOpen(p.Key, out var m2), m2));
            }
            // Four states are compared in turn: an admin with no license keys, a staff user on a
            // pro license with only the products permission, an admin on the demo package, and
            // that last state once the license status is expired.
            Db.Set("current_user_role", "admin");
            Same();
            Db.Set("cloud_license_key", "TEST-KEY"); Db.Set("cloud_company_code", "TEST"); Db.Set("license_status", "active");
            Db.Set("license_package", "pro"); Db.Set("current_user_role", "staff");
            Db.Set("current_perm_can_products", "1"); Db.Set("current_perm_can_reports", "0"); Db.Set("current_perm_can_fiscal", "0");
            Same();
            // The products permission alone is enough for the staff user to open the product list.
            Assert.True(LicenseGuard.CanOpen("Ürün Listesi", out _));
            Db.Set("license_package", "demo"); Db.Set("current_user_role", "admin");
            Same();
            // Under the demo package an admin may add a product but may not open the report
            // centre.
            Assert.True(LicenseGuard.CanOpen("Yeni Ürün", out _));
            Assert.False(LicenseGuard.CanOpen("Rapor Merkezi", out _));
            Db.Set("license_status", "expired");
            Same();
        }

        [Fact]
        public void CriticalStockSaveKeepsAStockOfAThousandOrMoreAndRefusesAnEmptyMinimum()
        {
            TestDb.Fresh();
            // A stock of 1200 below a minimum of 1500 puts the product on the critical list; the
            // detail save must keep 1200 while only the minimum changes.
            Db.Execute("INSERT INTO products(barcode,name,stock,min_stock,active) VALUES('K1','Kola',1200,1500,1)");
            using var form = new CriticalStockForm();
            form.Show();
            // Stock and minimum are the two boxes that can be edited; only the minimum is changed, on a dot-decimal machine.
            TextBox Minimum(Form f) => All<TextBox>(f).Where(t => !t.ReadOnly).ElementAt(1);
            List<string> seen = null;
            DotDecimalCulture.Run(() => seen = Modals.Steps(() => Button(form, "Ürün Detayı").PerformClick(), "Kritik Stok Ürün Detayı", "Stok Güncelle",
                f => Minimum(f).Text = "", f => Minimum(f).Text = "1000"));
            // The first step empties the minimum and must be refused; the second sets 1000, after
            // which the stock must still read 1200 and the minimum 1000.
            Assert.Contains(seen, s => s.Contains("Geçerli stok ve minimum değeri girin."));
            Assert.Equal((1200m, 1000m), (Db.ScalarDecimal("SELECT stock FROM products"), Db.ScalarDecimal("SELECT min_stock FROM products")));
        }

        [Fact]
        public void ProductEditorSavesAFractionalPriceAndStockAsTheyWereOnADotDecimalMachine()
        {
            TestDb.Fresh();
            Db.Set("current_user_role", "admin"); Db.Set("cloud_license_key", "TEST-KEY"); Db.Set("cloud_company_code", "TEST"); Db.Set("license_status", "active"); Db.Set("license_package", "pro");
            // Both 12,5 and 3,25 have fractional parts, so getting them back unchanged after a
            // save on a dot-decimal machine shows the editor reads its own shown values as the
            // same numbers.
            Db.Execute("INSERT INTO products(barcode,name,price,stock) VALUES('E1','Peynir',12.5,3.25)");
            DotDecimalCulture.Run(() =>
            {
                // Product id 1 is the row inserted above.
                using var dialog = new ProductEditorDialog(1);
                dialog.Show();
                Modals.CloseWhile(() => Button(dialog, "GÜNCELLE").PerformClick());
            });
            Assert.Equal((12.5m, 3.25m), (Db.ScalarDecimal("SELECT price FROM products"), Db.ScalarDecimal("SELECT stock FROM products")));
        }

        [Fact]
        public void LocalProductsBackupReadsADatabaseWhoseProductsHadNoUpdatedAt()
        {
            // The database file is replaced by a products table holding only id, barcode and name,
            // so the backup is taken from a table that had no updated_at column when Init ran on
            // it.
            if (File.Exists(Db.DbPath)) File.Delete(Db.DbPath);
            Directory.CreateDirectory(Path.GetDirectoryName(Db.DbPath));
            using (var c = new System.Data.SQLite.SQLiteConnection("Data Source=" + Db.DbPath))
            using (var cmd = new System.Data.SQLite.SQLiteCommand("CREATE TABLE products(id INTEGER PRIMARY KEY AUTOINCREMENT, barcode TEXT UNIQUE, name TEXT); INSERT INTO products(barcode,name) VALUES('O1','Eski Urun')", c))
            { c.Open(); cmd.ExecuteNonQuery(); }
            Db.Init();
            var path = Db.BackupLocalProductsSnapshot(true);
            // An empty path means no backup file was written; the file must exist and hold the
            // single product's name.
            Assert.NotEqual("", path);
            Assert.Contains("Eski Urun", File.ReadAllText(path));
            File.Delete(path);
        }

        [Fact]
        public void CsvExportWritesTheGridRows()
        {
            TestDb.Fresh();
            // C1's name holds a semicolon and double quotes, and X9 has no C in its barcode or
            // name, so searching for C leaves only C1 and C2.
            Db.Execute("INSERT INTO products(barcode,name,price,stock) VALUES('C1','Süt; \"Tam\" Yağlı',12.5,3),('C2','Ekmek',5,10),('X9','Süt Kreması',20,1)");
            using var form = new Form();
            var page = new ProductsPage { Dock = DockStyle.Fill };
            form.Controls.Add(page);
            form.Show();
            All<TextBox>(page).First(t => t.PlaceholderText == "Barkod / ürün / kategori / grup ara").Text = "C";
            // A unique temp name keeps repeated or parallel runs from reading each other's export.
            var path = Path.Combine(Path.GetTempPath(), "zenmedex-faults-" + System.Guid.NewGuid() + ".csv");
            page.ExportCsv(path);
            var lines = File.ReadAllLines(path, System.Text.Encoding.UTF8);
            File.Delete(path);
            // Fields are separated by semicolons; the header comes first and the two matching
            // products follow, id 2 before id 1.
            Assert.Equal("id;Barkod;Ürün;Kategori;Grup;Alış;Satış;Stok;Min Stok;KDV;Hızlı;Aktif", lines[0]);
            Assert.Equal(3, lines.Length);
            Assert.StartsWith("2;C2;Ekmek;", lines[1]);
            // The name containing the separator is wrapped in double quotes with its inner quotes
            // doubled; the empty category and group stay empty, the unset buy price is 0 and the
            // price is written with a comma, 12,5.
            Assert.StartsWith("1;C1;\"Süt; \"\"Tam\"\" Yağlı\";;;0;12,5;3;", lines[2]);
        }
    }
}
