/*
 * Covers the dashboard, customer, quick-sale group, staff permission and fiscal settings pages,
 * each hosted alone in a plain form and driven through its visible texts. The helpers at the end
 * find controls by walking the whole control tree. Host shows a page and pumps messages, Type and
 * Click find the single box or button with a given hint or text, Figure reads the value beside a
 * card title, and SelectRow moves a grid's current cell to the row that holds a value. Because
 * these lookups use Single, a missing or duplicated hint or text fails the test at once.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using ZenmeDex;

namespace ZenmeDex.Tests
{
    public partial class PagesTests
    {
        [Fact]
        public void DashboardShowsTodaysFiguresAndItsButtonsCallTheirActions()
        {
            TestDb.Fresh();
            // Only S1 is completed and dated today, because S2 is cancelled and S3 is from an
            // earlier day, so today's turnover is 100,00 from one sale.
            Db.Execute("INSERT INTO sales(no,total,status,created_at) VALUES('S1',100,'completed',datetime('now','localtime')),('S2',40,'cancelled',datetime('now','localtime')),('S3',70,'completed','2020-01-01 10:00:00')");
            // Two products are active, and of those only Ekmek is at or below its minimum, 1
            // against 5; the inactive product is left out of both counts.
            Db.Execute("INSERT INTO products(barcode,name,stock,min_stock,active) VALUES('1','Süt',10,2,1),('2','Ekmek',1,5,1),('3','Eski',0,5,0)");
            // The two customer balances, 25,5 and 10, add up to the 35,50 shown.
            Db.Execute("INSERT INTO customers(name,balance) VALUES('Ali',25.5),('Veli',10)");
            var calls = new List<string>();
            // Each of the six callbacks records its own word, so the order of calls shows which
            // dashboard button invokes which action.
            using var form = Host(new DashboardPage(() => calls.Add("sale"), () => calls.Add("products"), () => calls.Add("customers"), () => calls.Add("reports"), () => calls.Add("backup"), () => calls.Add("settings")));

            Assert.Equal("100,00", Figure(form, "Bugünkü Ciro"));
            Assert.Equal("1", Figure(form, "Bugünkü Satış"));
            Assert.Equal("2", Figure(form, "Aktif Ürün"));
            Assert.Equal("1", Figure(form, "Kritik Stok"));
            Assert.Equal("35,50", Figure(form, "Cari Bakiye"));
            foreach (var text in new[] { "Hızlı Satış", "Ürünler", "Cari Hesap", "Raporlar", "Yedekleme", "Ayarlar" }) Click(form, text);
            Assert.Equal(new[] { "sale", "products", "customers", "reports", "backup", "settings" }, calls);
        }

        [Fact]
        public void CustomerIsAddedAndATahsilatLowersItsBalanceWritingBothRows()
        {
            TestDb.Fresh();
            using var form = Host(new CustomerPage());
            var customers = Grids(form)[0];
            // Ekle with no name typed must add nothing.
            Click(form, "Ekle");
            Assert.Equal(0, Db.ScalarInt("SELECT COUNT(*) FROM customers"));

            Type(form, "Müşteri adı", "Ayşe Yılmaz"); Type(form, "Telefon", "0555 111 22 33");
            Click(form, "Ekle");
            Assert.Equal(1, customers.Rows.Count);
            Assert.Equal("Ayşe Yılmaz", customers.CurrentRow.Cells["Müşteri"].Value);
            // The customer just added stays the current row, so Güncelle saves the typed e-mail
            // onto that same row.
            Type(form, "E-posta", "ayse@example.com"); Click(form, "Güncelle");
            Assert.Equal("ayse@example.com", Db.Table("SELECT email FROM customers").Rows[0][0]);

            Db.Execute("UPDATE customers SET balance=100"); // what the sale screen leaves unpaid
            // 12,50 typed with a comma is taken from the balance of 100, which leaves 87,5, and is
            // written once to customer_transactions and once to cash as incoming money.
            Type(form, "Tahsilat tutarı", "12,50");
            Click(form, "Tahsilat");
            Assert.Equal(87.5m, Db.ScalarDecimal("SELECT balance FROM customers"));
            Assert.Equal(87.5m, System.Convert.ToDecimal(customers.CurrentRow.Cells["Bakiye"].Value));
            var move = Db.Table("SELECT customer_id, type, amount FROM customer_transactions").Rows.Cast<System.Data.DataRow>().Single();
            // The id comes back as long and the amount as double, hence 1L and 12.5.
            Assert.Equal(1L, move["customer_id"]); Assert.Equal(12.5, move["amount"]);
            var cash = Db.Table("SELECT type, amount FROM cash").Rows.Cast<System.Data.DataRow>().Single();
            Assert.Equal("in", cash["type"]); Assert.Equal(12.5, cash["amount"]);
            // The second grid lists the customer's movements and now holds the one collection.
            Assert.Equal(1, Grids(form)[1].Rows.Count);

            // A zero amount must be refused with a message and must write nothing, so the balance
            // and both row counts stay as they were.
            Type(form, "Tahsilat tutarı", "0");
            var shown = Modals.CloseWhile(() => Click(form, "Tahsilat"));
            Assert.Contains(shown, s => s.Contains("sıfırdan büyük"));
            Assert.Equal(87.5m, Db.ScalarDecimal("SELECT balance FROM customers"));
            Assert.Equal(1, Db.ScalarInt("SELECT COUNT(*) FROM customer_transactions"));
            Assert.Equal(1, Db.ScalarInt("SELECT COUNT(*) FROM cash"));

            Click(form, "Pasifleştir");
            Assert.Equal(0, Db.ScalarInt("SELECT active FROM customers"));
        }

        [Fact]
        public void LinkingAProductShowsItInItsGroupAndUnlinkingRemovesIt()
        {
            TestDb.Fresh();
            Db.Execute("INSERT INTO products(barcode,name,price,active) VALUES('869001','Çay',50,1),('869002','Kahve',80,1)");
            using var form = Host(new FastSaleGroupPage());
            // The page holds three grids in order: the groups, the products found by the search,
            // and the products linked to the chosen group.
            var grids = Grids(form); var groups = grids[0]; var products = grids[1]; var linked = grids[2];

            Type(form, "Reyon adı", "Kahvaltılık");
            All(form).OfType<NumericUpDown>().Single().Value = 6;
            Click(form, "Ekle");
            Assert.Equal("Kahvaltılık", groups.CurrentRow.Cells["Reyon"].Value);
            // sort_order comes back as long, so 6 is compared as 6L.
            Assert.Equal(6L, Db.Table("SELECT sort_order FROM fast_sale_groups WHERE name='Kahvaltılık'").Rows[0][0]);
            Type(form, "Reyon adı", "Kahvaltı"); All(form).OfType<NumericUpDown>().Single().Value = 0; Click(form, "Güncelle");
            Assert.Equal(0, Db.ScalarInt("SELECT sort_order FROM fast_sale_groups WHERE name='Kahvaltı'"));
            Click(form, "Pasifleştir");
            Assert.Equal(0, Db.ScalarInt("SELECT active FROM fast_sale_groups WHERE name='Kahvaltı'"));

            // İçecek and Market are groups that already exist after TestDb.Fresh; they are not
            // added here.
            SelectRow(groups, "Reyon", "İçecek");
            Type(form, "Barkod / ürün ara", "Kahve");
            Assert.Equal(1, products.Rows.Count);
            // Pressing Reyona Ekle twice must still leave a single link row.
            Click(form, "Reyona Ekle"); Click(form, "Reyona Ekle");
            Assert.Equal("Kahve", linked.Rows.Cast<DataGridViewRow>().Single().Cells["Ürün"].Value);
            Assert.Equal(1, Db.ScalarInt("SELECT COUNT(*) FROM fast_sale_group_products"));

            // Choosing another group empties the linked list and going back shows the link again,
            // so the list follows the selected group.
            SelectRow(groups, "Reyon", "Market");
            Assert.Equal(0, linked.Rows.Count);
            SelectRow(groups, "Reyon", "İçecek");
            Assert.Equal(1, linked.Rows.Count);
            Click(form, "Reyondan Çıkar");
            Assert.Equal(0, linked.Rows.Count);
            Assert.Equal(0, Db.ScalarInt("SELECT COUNT(*) FROM fast_sale_group_products"));
        }

        [Fact]
        public void StaffSavedWithPermissionsLogsInWithThemInTheSession()
        {
            TestDb.Fresh();
            // The staff member is saved while logged in as code 12 with the admin role.
            Assert.True(Db.Login("12", "1234", "admin"));
            using var form = Host(new UsersStaffPage());
            Type(form, "Firma içi giriş kodu", "200"); Type(form, "Parola", "4321"); Type(form, "Ad soyad", "Mehmet Kaya");
            foreach (var box in All(form).OfType<CheckBox>().Where(c => c.Text == "Ürün/Stok Kartı" || c.Text == "Yedekleme")) box.Checked = true;
            Assert.Contains(Modals.CloseWhile(() => Click(form, "Kaydet / Güncelle")), s => s.Contains("yetkileri kaydedildi"));
            Assert.True(Db.Login("200", "4321"));
            // Only products and backup were ticked, yet can_sale and can_customers are expected as
            // 1 as well; every other key must be 0.
            var keys = new[] { "can_sale", "can_products", "can_stock", "can_customers", "can_reports", "can_settings", "can_fiscal", "can_backup" };
            Assert.Equal(new[] { "1", "1", "0", "1", "0", "0", "0", "1" }, keys.Select(k => Db.Setting("current_perm_" + k)));

            // The main administrator, chosen in the list and saved with Aktif unticked, stays active.
            Assert.True(Db.Login("12", "1234", "admin"));
            var grid = Grids(form).Single();
            SelectRow(grid, "Kod", "12");
            // Setting CurrentCell does not raise CellClick, so the protected OnCellClick is called
            // through reflection to act as a click on the selected row.
            typeof(DataGridView).GetMethod("OnCellClick", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).Invoke(grid, new object[] { new DataGridViewCellEventArgs(0, grid.CurrentRow.Index) });
            All(form).OfType<CheckBox>().Single(c => c.Text == "Aktif").Checked = false;
            Assert.Contains(Modals.CloseWhile(() => Click(form, "Kaydet / Güncelle")), s => s.Contains("Ana yönetici hesabı pasife alınamaz."));
            // The save must be refused with this message, and user id 1 must keep active set to 1.
            Assert.Equal(1, Db.ScalarInt("SELECT active FROM users WHERE id=1"));
        }

        [Fact]
        public void SavedFiscalIntegrationKeepsItsNoteAndItsPrinterRowUnderItsOwnId()
        {
            TestDb.Fresh();
            using var form = Host(new FiscalSettingsPage());
            // The printer name, the note and the 80 mm paper width are entered before the module
            // is saved and the selected definition is updated.
            Type(form, "Windows yazıcı adı", "PDF");
            Type(form, "Admin notu / kurulum açıklaması", "Kasa 2 kuruldu");
            All(form).OfType<ComboBox>().Single(c => c.Items.Contains("80")).SelectedItem = "80";
            Modals.CloseWhile(() => Click(form, "Satın Alınan Modülü Kaydet"));
            Assert.Contains(Modals.CloseWhile(() => Click(form, "Seçili Tanımı Güncelle")), s => s.Contains("güncellendi"));
            // The receipt printer row with that name and width must share its id with the newest
            // fiscal device row.
            Assert.Equal(Db.ScalarInt("SELECT MAX(id) FROM fiscal_devices"), Db.ScalarInt("SELECT id FROM receipt_printers WHERE printer_name='PDF' AND paper_width=80"));
            Assert.Equal("Kasa 2 kuruldu", Column(Grids(form).Single(g => g.Columns.Contains("Not")), "Not")[0]);
        }

        static Form Host(Control page)
        {
            // A fixed size gives the docked page a known area in which to lay out its controls.
            var form = new Form { Width = 1400, Height = 900 };
            // DoEvents processes pending messages after Show, so the page has finished showing
            // before the test looks for its controls.
            page.Dock = DockStyle.Fill; form.Controls.Add(page); form.Show(); Application.DoEvents();
            return form;
        }
        /// <summary>
        /// Yields each control before its children, depth first, so every nested control is
        /// reached.
        /// </summary>
        static IEnumerable<Control> All(Control c) => c.Controls.Cast<Control>().SelectMany(x => new[] { x }.Concat(All(x)));
        static List<DataGridView> Grids(Control root) => All(root).OfType<DataGridView>().ToList();
        static void Click(Control root, string text) => Press(All(root).OfType<Button>().Single(b => b.Text == text));
        static void Type(Control root, string hint, string text) => All(root).OfType<TextBox>().Single(t => t.PlaceholderText == hint).Text = text;
        /// <summary>
        /// The value is taken as the second control in the title label's own container, so each
        /// card must hold its title and its value in that order.
        /// </summary>
        static string Figure(Control root, string title) => All(root).OfType<Label>().Single(l => l.Text == title).Parent.Controls[1].Text;
        /// <summary>
        /// The cast to string and the Single mean the cell must hold a string and exactly one row
        /// may match.
        /// </summary>
        static void SelectRow(DataGridView grid, string column, string value) => grid.CurrentCell = grid.Rows.Cast<DataGridViewRow>().Single(r => (string)r.Cells[column].Value == value).Cells[column];
    }
}
