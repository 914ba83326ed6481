/*
 * Runs sales through SaleForm as a cashier would: scanning barcodes into the cart, paying by cash,
 * card, split or other means, holding and recalling a cart, and using the quick-list tabs.
 * Products are inserted with parameters and a VAT rate of 20, and each scan types into the box
 * named barcode and presses EKLE. After each payment the tests read the sales, sale_items, stock,
 * cash, customer and fiscal queue rows back to check what the sale wrote. Several tests change
 * settings after the form is open, which checks that the form reads them when a line is added or a
 * sale is finished.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using ZenmeDex;

namespace ZenmeDex.Tests
{
    public class SaleFormTests
    {
        static IEnumerable<Control> All(Control c) => c.Controls.Cast<Control>().SelectMany(x => new[] { x }.Concat(All(x)));
        static Button Btn(Control f, string text) => All(f).OfType<Button>().First(b => b.Text == text);
        static DataGridView Cart(SaleForm f) => All(f).OfType<DataGridView>().First(g => g.Name == "cart");
        /// <summary>
        /// Each cart row becomes its raw cell values joined by bars, in the order barcode, name,
        /// quantity, price and line total that the tests expect.
        /// </summary>
        static List<string> Lines(SaleForm f) => Cart(f).Rows.Cast<DataGridViewRow>().Select(r => string.Join("|", r.Cells.Cast<DataGridViewCell>().Select(c => c.Value))).ToList();
        static decimal Num(string sql) => Db.ScalarDecimal(sql);

        static void Scan(SaleForm f, string code)
        {
            All(f).OfType<TextBox>().First(t => t.Name == "barcode").Text = code;
            Btn(f, "EKLE").PerformClick();
        }

        /// <summary>
        /// Parameters carry the decimal values as numbers rather than as text inside the SQL, so a
        /// price such as 2,5 does not depend on how the culture would write it.
        /// </summary>
        static void Product(string barcode, string name, decimal price, decimal stock, string stockCode = "")
        {
            using var c = Db.Open();
            using var cmd = c.CreateCommand();
            cmd.CommandText = "INSERT INTO products(barcode,name,price,stock,stock_code,vat) VALUES(@b,@n,@p,@s,@c,20)";
            cmd.Parameters.AddWithValue("@b", barcode); cmd.Parameters.AddWithValue("@n", name); cmd.Parameters.AddWithValue("@p", price);
            cmd.Parameters.AddWithValue("@s", stock); cmd.Parameters.AddWithValue("@c", stockCode);
            cmd.ExecuteNonQuery();
        }

        /// <summary>As MainForm.OpenSale does: a new SaleForm, shown.</summary>
        static SaleForm Open()
        {
            var f = new SaleForm();
            f.Show(); Application.DoEvents();
            return f;
        }

        [Fact]
        public void TwoScannedProductsSoldForCash()
        {
            TestDb.Fresh();
            Product("8690000000011", "Süt", 10m, 5m); Product("8690000000028", "Ekmek", 2.5m, 10m);
            using var f = Open();
            // Scanning Süt twice merges into one line of 2, so the total is 2 × 10 + 2,5 = 22,50.
            Scan(f, "8690000000011"); Scan(f, "8690000000011"); Scan(f, "8690000000028");
            Assert.Equal(new[] { "8690000000011|Süt|2|10,00|20,00", "8690000000028|Ekmek|1|2,50|2,50" }, Lines(f));

            var seen = Modals.CloseWhile(() => Btn(f, "NAKİT").PerformClick());
            Assert.Contains(seen, s => s.StartsWith("Kurumsal Fiş Önizleme"));
            // The sale row must be the only one, its number must start with KASA, and it must be
            // paid in full in cash with nothing remaining.
            var sale = Db.Table("SELECT * FROM sales").Rows.Cast<System.Data.DataRow>().Single();
            Assert.StartsWith("KASA", (string)sale["no"]);
            Assert.Equal(("Nakit", 22.5, 22.5, 0.0, "completed"), ((string)sale["pay_type"], (double)sale["total"], (double)sale["paid"], (double)sale["remain"], (string)sale["status"]));
            Assert.Equal(2, Db.ScalarInt("SELECT COUNT(*) FROM sale_items WHERE sale_id=" + sale["id"]));
            // Stock falls by the quantities sold, 5 − 2 = 3 and 10 − 1 = 9, and the cash entry is
            // found by the sale number in its title.
            Assert.Equal(3m, Num("SELECT stock FROM products WHERE barcode='8690000000011'"));
            Assert.Equal(9m, Num("SELECT stock FROM products WHERE barcode='8690000000028'"));
            Assert.Equal(22.5m, Num("SELECT amount FROM cash WHERE type='in' AND title LIKE '%" + sale["no"] + "%'"));
            // The cart is emptied once the sale is done.
            Assert.Empty(Lines(f));
        }

        [Fact]
        public void ScaleLabelsSellWeightAtProductPriceAndPriceLabelsTheirPrice()
        {
            TestDb.Fresh();
            Product("8690000000123", "Peynir", 40m, 10m, "00123");
            using var f = Open();
            // In the default mode this label is read as a quantity of 1,25 at the product price of
            // 40,00; once scale_value_mode is price with divisor 100, the same label adds one item
            // priced 12,50, both lines under the product's own barcode.
            Scan(f, "2000123012505");
            Db.Set("scale_value_mode", "price"); Db.Set("scale_divisor", "100");
            Scan(f, "2000123012505");
            Assert.Equal(new[] { "8690000000123|Peynir|1,25|40,00|50,00", "8690000000123|Peynir|1|12,50|12,50" }, Lines(f));
        }

        [Fact]
        public void BlockNoStockRefusesAProductWithoutStock()
        {
            TestDb.Fresh();
            Product("8690000000035", "Çay", 30m, 0m);
            using var f = Open();
            // As a fresh database leaves block_no_stock, a product with zero stock is refused with
            // a message and not added; once the key is 0, the same scan adds a line.
            var seen = Modals.CloseWhile(() => Scan(f, "8690000000035"));
            Assert.Contains(seen, s => s.Contains("stok yetersiz"));
            Assert.Empty(Lines(f));
            Db.Set("block_no_stock", "0");
            Scan(f, "8690000000035");
            Assert.Single(Lines(f));
        }

        [Fact]
        public void SplitPaymentWithAShareLeftGoesToTheCustomersAccount()
        {
            TestDb.Fresh();
            Product("8690000000042", "Kahve", 100m, 5m);
            using var f = Open();
            Scan(f, "8690000000042");
            // The split dialog takes 30 of the 100 and completes; the customer dialog that follows
            // adds a new customer, so the remaining 70 goes on that account.
            Modals.CloseWhile(() => Btn(f, "PARÇALI").PerformClick(), d =>
            {
                // Text boxes sitting directly in a grid are left out, so the indexes count only
                // the dialog's own boxes.
                var boxes = All(d).OfType<TextBox>().Where(t => !(t.Parent is DataGridView)).ToList();
                if (d is PartialPaymentDialog) { boxes[0].Text = "30"; Btn(d, "Ödemeyi Tamamla").PerformClick(); return true; }
                // A new customer typed with a space at the end is stored without it and gets the share on their balance.
                if (d is CustomerSelectDialog) { boxes[1].Text = "Ayşe "; boxes[2].Text = "555"; Btn(d, "EKLE / KULLAN").PerformClick(); return true; }
                return false;
            });
            var sale = Db.Table("SELECT * FROM sales").Rows[0];
            // The trailing space typed after the name is gone from the stored name; the customer's
            // balance and transaction both carry the unpaid 70, while cash holds only the 30 paid.
            Assert.Equal(("Parçalı", "Ayşe", 30.0, 70.0), ((string)sale["pay_type"], (string)sale["customer"], (double)sale["paid"], (double)sale["remain"]));
            Assert.Equal(70m, Num("SELECT balance FROM customers WHERE name='Ayşe'"));
            Assert.Equal(70m, Num("SELECT t.amount FROM customer_transactions t JOIN customers c ON c.id=t.customer_id WHERE c.name='Ayşe'"));
            Assert.Equal(30m, Num("SELECT amount FROM cash"));
        }

        [Fact]
        public void OtherPaymentRefusesAnUnreadableAmountAndTakesTheShownTotalOnADotDecimalMachine()
        {
            TestDb.Fresh();
            Product("8690000000059", "Çay", 22.5m, 5m);
            using var f = Open();
            Scan(f, "8690000000059");
            // The amount box is the first text box placed in a TableLayoutPanel in the dialog.
            TextBox Amount(Form d) => All(d).OfType<TextBox>().First(t => t.Parent is TableLayoutPanel);
            List<string> seen = null;
            DotDecimalCulture.Run(() => seen = Modals.Steps(() => Btn(f, "DİĞER").PerformClick(), "Diğer Ödeme", "Tamamla",
                d => Amount(d).Text = "22,5x", d => Amount(d).Text = "22.5"));
            // 22,5x must be refused with a message, while 22.5 on the dot-decimal machine is
            // accepted and pays the 22,50 total in full with nothing left.
            Assert.Contains(seen, s => s.Contains("Geçerli bir tutar girin."));
            var sale = Db.Table("SELECT * FROM sales").Rows.Cast<System.Data.DataRow>().Single();
            Assert.Equal((22.5, 0.0), ((double)sale["paid"], (double)sale["remain"]));
        }

        [Fact]
        public void HoldThenRecallGivesBackTheSameLinesThroughTheStockCheck()
        {
            TestDb.Fresh();
            Product("8690000000011", "Süt", 10m, 5m); Product("8690000000028", "Ekmek", 2.5m, 10m);
            using var f = Open();
            Scan(f, "8690000000011"); Scan(f, "8690000000011"); Scan(f, "8690000000028");
            var before = Lines(f);
            // Holding moves the cart into one held_sales row with one held_sale_items row per cart
            // line, two here, and empties the cart.
            Btn(f, "BEKLET").PerformClick();
            Assert.Empty(Lines(f));
            Assert.Equal((1, 2), (Db.ScalarInt("SELECT COUNT(*) FROM held_sales"), Db.ScalarInt("SELECT COUNT(*) FROM held_sale_items")));

            // Opens the held-sales list and presses GERİ AL in the window titled Bekleyen
            // Satışlar, leaving every other window to CloseWhile.
            List<string> Recall() => Modals.CloseWhile(() => Btn(f, "BEKLEYENLER").PerformClick(), d =>
            {
                if (d.Text != "Bekleyen Satışlar") return false;
                Btn(d, "GERİ AL").PerformClick(); return true;
            });
            Recall();
            // The recalled cart matches the held one line for line, and the held rows are deleted.
            Assert.Equal(before, Lines(f));
            Assert.Equal((0, 0), (Db.ScalarInt("SELECT COUNT(*) FROM held_sales"), Db.ScalarInt("SELECT COUNT(*) FROM held_sale_items")));

            Btn(f, "BEKLET").PerformClick();
            // With Süt's stock set to 0 while the cart is held, recall puts each line through the
            // stock check: Süt is refused with its stock shown and only the Ekmek line comes back.
            Db.Execute("UPDATE products SET stock=0 WHERE barcode='8690000000011'");
            Assert.Contains(Recall(), s => s.Contains("Süt için stok yetersiz.\nMevcut stok: 0"));
            Assert.Equal(new[] { before[1] }, Lines(f));
        }

        [Fact]
        public void QuickListButtonAddsItsProduct()
        {
            TestDb.Fresh();
            Product("8690000000059", "Simit", 7.5m, 20m);
            // The product is linked to the Ana Ürünler group that a fresh database holds, and that
            // group's products appear on the first tab.
            Db.Execute("INSERT INTO fast_sale_group_products(group_id,product_barcode) SELECT id,'8690000000059' FROM fast_sale_groups WHERE name='Ana Ürünler'");
            Db.Set("sale_group_name_1", "Fırın");
            using var f = Open();
            var tabs = All(f).OfType<TabControl>().Single();
            // Only the first tab has a saved name; the other four fall back to Liste 1 to Liste 4.
            Assert.Equal(new[] { "Fırın", "Liste 1", "Liste 2", "Liste 3", "Liste 4" }, tabs.TabPages.Cast<TabPage>().Select(p => p.Text));
            // The quick button's text starts with the product name, and one press adds a line of 1
            // at 7,50.
            All(tabs.TabPages[0]).OfType<Button>().Single(b => b.Text.StartsWith("Simit")).PerformClick();
            Assert.Equal(new[] { "8690000000059|Simit|1|7,50|7,50" }, Lines(f));
        }

        [Fact]
        public void SaleAddsAPendingFiscalQueueRowWhenGibAutoQueueIsOn()
        {
            TestDb.Fresh();
            Product("8690000000011", "Süt", 10m, 5m);
            using var f = Open();
            // gib_auto_queue is changed after the form is open, so the sale must read it when it
            // is paid; with 0, no queue row is written.
            Db.Set("gib_auto_queue", "0");
            Scan(f, "8690000000011");
            Modals.CloseWhile(() => Btn(f, "KART").PerformClick());
            Assert.Equal(0, Db.ScalarInt("SELECT COUNT(*) FROM fiscal_queue"));
            // With the queue on, the row is pending and its sale_no equals the sale's number.
            Db.Set("gib_auto_queue", "1"); Db.Set("show_vat", "0");
            Scan(f, "8690000000011");
            Modals.CloseWhile(() => Btn(f, "KART").PerformClick());
            var row = Db.Table("SELECT q.*, s.no FROM fiscal_queue q JOIN sales s ON s.id=q.sale_id").Rows.Cast<System.Data.DataRow>().Single();
            Assert.Equal(("pending", (string)row["no"]), ((string)row["status"], (string)row["sale_no"]));
            // The JSON payload must name the barcode, and its vat_total comes to 2 for the one
            // 10,00 item at rate 20.
            Assert.Contains("8690000000011", (string)row["payload"]);
            // show_vat only hides the VAT on the receipt; the payload carries it always.
            Assert.Equal(2m, System.Text.Json.JsonDocument.Parse((string)row["payload"]).RootElement.GetProperty("vat_total").GetDecimal());
        }

        [Fact]
        public void EmptyCartRefusesPaymentAndHold()
        {
            TestDb.Fresh();
            using var f = Open();
            // With nothing scanned, both paying and holding stop with the empty-cart message, and
            // neither writes a sale row or a held-sale row.
            Assert.Contains(Modals.CloseWhile(() => Btn(f, "NAKİT").PerformClick()), s => s.Contains("Sepet boş"));
            Assert.Contains(Modals.CloseWhile(() => Btn(f, "BEKLET").PerformClick()), s => s.Contains("Sepet boş"));
            Assert.Equal(0, Db.ScalarInt("SELECT COUNT(*) FROM sales") + Db.ScalarInt("SELECT COUNT(*) FROM held_sales"));
        }
    }
}
