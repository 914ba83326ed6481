/*
 * Runs one test per job on the pages and forms that MainForm opens: cancelling a sale, searching
 * and switching products, naming categories and groups, listing critical stock, report figures,
 * backups, and company and receipt settings. Each test starts from TestDb.Fresh, seeds rows with
 * SQL, drives the controls by their visible text and then checks both the database and what the
 * screen shows. Column, ClickBeside and Press at the end work alongside Host, Grids, Type, Figure
 * and SelectRow, which are declared with PagesTests in the same partial class. Modal windows
 * raised by a click are gathered with Modals.CloseWhile.
 */
using System.Data.SQLite;
using System.Windows.Forms;
using ZenmeDex;

namespace ZenmeDex.Tests
{
    /// <summary>One test per job, through the page or form as MainForm opens it.</summary>
    public partial class PagesTests
    {
        [Fact]
        public void CancellingASaleMarksItCancelledReturnsItsStockAndIsRefusedTheSecondTime()
        {
            TestDb.Fresh();
            Db.Execute("INSERT INTO products(barcode,name,stock) VALUES('A1','Süt',5),('B2','Ekmek',10)");
            Db.Execute("INSERT INTO sales(no,total,status) VALUES('S1',23,'completed'),('S2',10,'completed')");
            // Sale S1 has 2 of A1 and 1,5 of B2, so cancelling it must take A1 from 5 to 7 and B2
            // from 10 to 11,5, while S2's line of A1 stays sold.
            Db.Execute("INSERT INTO sale_items(sale_id,barcode,name,qty,price,total) VALUES(1,'A1','Süt',2,10,20),(1,'B2','Ekmek',1.5,2,3),(2,'A1','Süt',1,10,10)");
            using var form = Host(new SalesHistoryPage());
            var sales = Grids(form)[0];
            decimal Stock(string barcode) => Db.ScalarDecimal($"SELECT stock FROM products WHERE barcode='{barcode}'");
            // Selects S1 and presses the cancel button, answers Yes only in the confirmation
            // titled Satış İptali, and leaves every other window to CloseWhile.
            List<string> Cancel()
            {
                SelectRow(sales, "Satış No", "S1");
                return Modals.CloseWhile(() => Click(form, "Satışı İptal / Stok Geri Al"), f =>
                {
                    if (f.Text != "Satış İptali") return false;
                    f.DialogResult = DialogResult.Yes; return true;
                });
            }

            Assert.Contains(Cancel(), s => s.Contains("iptal edildi ve stoklar geri alındı"));
            Assert.Equal("cancelled", Db.Table("SELECT status FROM sales WHERE no='S1'").Rows[0][0]);
            Assert.Equal("completed", Db.Table("SELECT status FROM sales WHERE no='S2'").Rows[0][0]);
            Assert.Equal((7m, 11.5m), (Stock("A1"), Stock("B2")));

            // The second cancel of S1 must stop before any confirmation is asked and must leave
            // stock as it was after the first, so the returned quantities are not added twice.
            var second = Cancel();
            Assert.Contains(second, s => s.Contains("zaten iptal edilmiş"));
            Assert.DoesNotContain(second, s => s.StartsWith("Satış İptali|"));
            Assert.Equal((7m, 11.5m), (Stock("A1"), Stock("B2")));
        }

        [Fact]
        public void ProductSearchNarrowsTheListAndPassiveActiveSwitchTheProduct()
        {
            TestDb.Fresh();
            // Two barcodes start with 869, so typing 869 leaves those two products, listed Kahve
            // before Çay; typing kahve in lower case must still find Kahve.
            Db.Execute("INSERT INTO products(barcode,name,category) VALUES('869001','Çay','İÇECEK'),('869002','Kahve','İÇECEK'),('777003','Şeker','YİYECEK')");
            using var form = Host(new ProductsPage());
            var products = Grids(form)[0];
            var search = "Barkod / ürün / kategori / grup ara";

            Type(form, search, "869");
            Assert.Equal(new[] { "Kahve", "Çay" }, Column(products, "Ürün"));
            Type(form, search, "kahve");
            Assert.Equal(new[] { "Kahve" }, Column(products, "Ürün"));

            // With the list narrowed to one row, Pasifleştir acts on that row, so only barcode
            // 869002 becomes inactive and the grid shows its Aktif as 0.
            Click(form, "Pasifleştir");
            Assert.Equal("869002", Db.Scalar("SELECT group_concat(barcode) FROM products WHERE active=0"));
            Assert.Equal(new[] { "0" }, Column(products, "Aktif"));
            Click(form, "Aktifleştir");
            Assert.Equal(0, Db.ScalarInt("SELECT COUNT(*) FROM products WHERE active=0"));
            Assert.Equal(new[] { "1" }, Column(products, "Aktif"));
        }

        [Fact]
        public void NewCategoryAndGroupAreAddedAndTheSelectedOneIsRenamed()
        {
            TestDb.Fresh();
            using var form = Host(new CategoryGroupPage());
            // The same steps run for categories against the first grid and for product groups
            // against the second; each tuple gives the box hint, the table, the grid column and
            // the grid index.
            foreach (var (hint, table, column, grid) in new[] { ("Kategori adı", "categories", "Kategori", 0), ("Ürün grubu adı", "product_groups", "Ürün Grubu", 1) })
            {
                var list = Grids(form)[grid];
                Type(form, hint, "Dondurma");
                ClickBeside(form, hint, "Ekle");
                Assert.Equal(1, Db.ScalarInt($"SELECT active FROM {table} WHERE name='Dondurma'"));

                SelectRow(list, column, "Dondurma");
                Type(form, hint, "Dondurmalar");
                ClickBeside(form, hint, "Güncelle");
                // Only one name starting with Dondurma may remain after the rename, which shows
                // the row was renamed rather than a second one added.
                Assert.Equal("Dondurmalar", Db.Scalar($"SELECT group_concat(name) FROM {table} WHERE name LIKE 'Dondurma%'"));
                Assert.Contains("Dondurmalar", Column(list, column));

                // A rename onto a name that is taken is ignored, as a duplicate Ekle is.
                Type(form, hint, "Buz"); ClickBeside(form, hint, "Ekle");
                SelectRow(list, column, "Buz"); Type(form, hint, "Dondurmalar"); ClickBeside(form, hint, "Güncelle");
                // Both names must still appear exactly once each after the refused rename.
                Assert.Equal("Buz,Dondurmalar", Db.Scalar($"SELECT group_concat(name) FROM (SELECT name FROM {table} WHERE name IN ('Buz','Dondurmalar') ORDER BY name)"));
            }
        }

        [Fact]
        public void CriticalStockListsActiveProductsAtOrBelowTheirMinimumOnly()
        {
            TestDb.Fresh();
            // Az is below its minimum and Sınırda is equal to it, so both are listed; Bol is above
            // its minimum and Pasif is inactive, so neither is.
            Db.Execute("INSERT INTO products(barcode,name,stock,min_stock,active) VALUES('1','Az',2,5,1),('2','Sınırda',5,5,1),('3','Bol',10,5,1),('4','Pasif',0,5,0)");
            using var form = new CriticalStockForm();
            form.Show(); Application.DoEvents();
            Assert.Equal(new[] { "Az", "Sınırda" }, Column(Grids(form).Single(), "Ürün"));
            Assert.Contains(All(form).OfType<Label>(), l => l.Text == "Kritik stokta görünen ürün sayısı: 2");
        }

        [Fact]
        public void ReportCardsLeaveOutCancelledSalesAndSaleDetailListsTheSelectedSalesLines()
        {
            TestDb.Fresh();
            Db.Execute("INSERT INTO sales(no,total,status) VALUES('S1',100,'completed'),('S2',50,'completed'),('S3',40,'cancelled')");
            Db.Execute("INSERT INTO sale_items(sale_id,barcode,name,qty,price,total) VALUES(1,'A1','Süt',2,30,60),(1,'B2','Ekmek',4,10,40),(2,'A1','Süt',1,50,50)");
            using var form = Host(new ReportsPage());
            // Only completed sales count: a turnover of 100 + 50 = 150,00 over 2 sales gives an
            // average receipt of 75,00, and the one cancelled sale is counted separately.
            Assert.Equal(("150,00", "2,00", "75,00", "1,00"), (Figure(form, "Toplam Ciro"), Figure(form, "Satış Adedi"), Figure(form, "Ortalama Fiş"), Figure(form, "İptal Satış")));

            SelectRow(Grids(form).Single(), "Satış No", "S1");
            var lines = new List<string>();
            // While the detail dialog is open, its single grid's raw cell values are copied into
            // lines; the third sale item belongs to S2 and must not appear.
            var seen = Modals.CloseWhile(() => Click(form, "Satış Detayı"), f =>
            {
                lines.AddRange(Grids(f).Single().Rows.Cast<DataGridViewRow>().Select(r => string.Join("/", r.Cells.Cast<DataGridViewCell>().Select(c => c.Value))));
                return false;
            });
            Assert.StartsWith("Satış Detayı - S1|", Assert.Single(seen));
            Assert.Equal(new[] { "A1/Süt/2/30/60", "B2/Ekmek/4/10/40" }, lines);
        }

        [Fact]
        public void DatabaseBackupIsACopyThatOpensWithTheSameProductsAndTheLocalProductsFileHoldsTheLocalOnes()
        {
            TestDb.Fresh();
            Db.Execute("INSERT INTO products(barcode,name,price) VALUES('869001','Çay',50),('869002','Kahve',80)");
            using var form = new BackupMaintenanceForm();
            form.Show(); Application.DoEvents();
            // The file a button wrote, as its message names it.
            string Written(string button, string says)
            {
                var message = Assert.Single(Modals.CloseWhile(() => Click(form, button)), s => s.Contains(says + ":\n"));
                return message.Substring(message.IndexOf(":\n") + 2).Split('|')[0];
            }
            var path = Written("VERİTABANI YEDEK AL", "Yedek alındı");
            try
            {
                // The backup must sit in the backups folder under the data directory, and opening
                // it as a separate database must show both products, with their prices printed as
                // 50.0 and 80.0.
                Assert.Equal(Path.Combine(Db.DataDir, "backups"), Path.GetDirectoryName(path));
                using var copy = new SQLiteConnection("Data Source=" + path + ";Version=3;");
                copy.Open();
                using var cmd = new SQLiteCommand("SELECT group_concat(barcode||'/'||name||'/'||price, ';') FROM products", copy);
                Assert.Equal("869001/Çay/50.0;869002/Kahve/80.0", cmd.ExecuteScalar());
            }
            finally { File.Delete(path); }

            // This product is marked as coming from the cloud, so the local products file must
            // leave it out and list only the two local products.
            Db.Execute("INSERT INTO products(barcode,name,product_source) VALUES('900','Havuz Ürünü','cloud')");
            path = Written("YEREL ÜRÜNLERİ AYRI YEDEKLE", "Yerel ürün yedeği oluşturuldu");
            try
            {
                Assert.StartsWith("/tmp/zenmedex-tests-home/", path);
                var names = System.Text.Json.JsonDocument.Parse(File.ReadAllText(path)).RootElement.EnumerateArray().Select(p => p.GetProperty("name").GetString());
                Assert.Equal(new[] { "Kahve", "Çay" }, names);
            }
            finally { File.Delete(path); }
        }

        [Fact]
        public void SavedCompanyAndReceiptValuesComeBackAndReachTheReceiptAndQuickListNamesAreTheSaleTabs()
        {
            TestDb.Fresh();
            // Each key is the hint of a text box on the settings page; each value is typed into
            // that box and checked again after a new page is opened.
            var values = new Dictionary<string, string> { ["Tabela adı"] = "Deniz Market", ["Telefon"] = "0212 444 55 66", ["Adres"] = "Kadıköy İskele Cd. 5", ["Fiş üst mesajı"] = "Hoş geldiniz", ["İlçe"] = "Kadıköy" };
            using (var form = Host(Settings()))
            {
                foreach (var v in values) Type(form, v.Key, v.Value);
                // The paper-width combo is the only one that offers 80, and choosing it must store
                // receipt_width as 80.
                All(form).OfType<ComboBox>().Single(c => c.Items.Contains("80")).SelectedItem = "80"; // Kağıt
                Assert.Contains(Modals.CloseWhile(() => Click(form, "AYARLARI KAYDET")), s => s.Contains("Kurumsal ayarlar kaydedildi."));
            }
            Assert.Equal("80", Db.Setting("receipt_width"));
            using (var form = Host(Settings()))
            {
                foreach (var v in values) Assert.Equal(v.Value, All(form).OfType<TextBox>().Single(t => t.PlaceholderText == v.Key).Text);
                // Five list names are typed into the dialog's text boxes in order; the last is
                // left empty, so the fifth sale tab falls back to Liste 4.
                var names = new[] { "Sıcak", "Soğuk", "Tatlı", "Kuru", "" };
                var seen = Modals.CloseWhile(() => Click(form, "LİSTE ADLARINI DÜZENLE"), d =>
                {
                    if (d is not QuickGroupNamesDialog) return false;
                    foreach (var (box, name) in All(d).OfType<TextBox>().Zip(names, (b, n) => (b, n))) box.Text = name;
                    Click(d, "KAYDET"); return true;
                });
                Assert.Contains(seen, s => s.Contains("liste adları kaydedildi"));
            }

            // The receipt is built after the settings are saved, so its text must carry the saved
            // shop name, phone, address and header message.
            using (var receipt = new ReceiptForm("Ekmek x1  10,00", "S-1", 10m, 0m, "Nakit", false))
            {
                string text = All(receipt).OfType<RichTextBox>().Single().Text;
                foreach (var line in new[] { "Deniz Market", "Tel: 0212 444 55 66", "Kadıköy İskele Cd. 5", "Hoş geldiniz" }) Assert.Contains(line, text);
                Assert.Contains(new string('=', 48), text); // 80 mm paper
            }
            using var sale = new SaleForm();
            sale.Show(); Application.DoEvents();
            // The sale form's tab control with five pages must show the saved list names, the
            // first four as typed.
            var tabs = All(sale).OfType<TabControl>().Single(t => t.TabPages.Count == 5);
            Assert.Equal(new[] { "Sıcak", "Soğuk", "Tatlı", "Kuru", "Liste 4" }, tabs.TabPages.Cast<TabPage>().Select(p => p.Text));
        }

        // SettingsPage is internal; MainForm.OpenSettings makes it with its public constructor.
        static Control Settings() => (Control)Activator.CreateInstance(typeof(ProductsPage).Assembly.GetType("ZenmeDex.SettingsPage"));

        /// <summary>
        /// Reads one column of every row as text; Convert.ToString turns a null or DBNull cell into
        /// an empty string.
        /// </summary>
        static List<string> Column(DataGridView grid, string column) => grid.Rows.Cast<DataGridViewRow>().Select(r => Convert.ToString(r.Cells[column].Value)).ToList();
        // The button beside the box with this hint, where a page has one such button per box.
        static void ClickBeside(Control root, string hint, string text) => Press(All(root).OfType<TextBox>().Single(t => t.PlaceholderText == hint).Parent.Controls.OfType<Button>().Single(b => b.Text == text));
        // A button on a tab page is clicked with its page brought forward, as a user would.
        static void Press(Button button)
        {
            // PerformClick does nothing for a button that cannot be selected, and a button on a
            // tab page that is not shown cannot be selected, so every enclosing tab page is
            // brought forward first.
            for (Control c = button; c != null; c = c.Parent) if (c is TabPage page) ((TabControl)page.Parent).SelectedTab = page;
            // DoEvents lets the tab change take effect before the click.
            Application.DoEvents();
            button.PerformClick();
        }
    }
}
