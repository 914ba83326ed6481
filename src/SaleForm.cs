/*
 * Runs the quick-sale screen around one in-memory cart. Products come in from the barcode box, the
 * five quick-list tabs or a recalled held sale. Every route goes through Add, which checks stock
 * and merges the product into the cart. RefreshCart then rebuilds the grid, the total, the item
 * count and the customer label from the cart, so grid row i always shows cart[i]. Each payment
 * button ends in Complete, which writes the sale in one transaction, starts the fiscal run when
 * queueing is on, shows the receipt and resets the cart and customer.
 */
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.Drawing;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Windows.Forms;
using Microsoft.VisualBasic;

namespace ZenmeDex
{
    /// <summary>
    /// Quick sale screen: products are scanned or picked from the quick lists into the cart, paid in
    /// one of four ways, or held and recalled later. A completed sale is written in one transaction,
    /// queued for the fiscal bridge when gib_auto_queue is on, and shown as a receipt.
    /// </summary>
    public class SaleForm : Form
    {
        /// <summary>
        /// Raised by ANA MENÜ; the form leaves navigation to whatever subscribes.
        /// </summary>
        public event EventHandler? RequestMainMenu;

        /// <summary>
        /// One cart row: a product at a single unit price, with its quantity.
        /// </summary>
        sealed class Line
        {
            public string Barcode = "", Name = "";
            public decimal Qty, Price;
            /// <summary>
            /// Rounded per line, half away from zero: 3 x 0.125 = 0.375 gives 0.38.
            /// </summary>
            public decimal Total => Math.Round(Qty * Price, 2, MidpointRounding.AwayFromZero);
        }

        /// <summary>
        /// The list order is the grid order; Selected and EditLine turn a grid row index into a
        /// cart index.
        /// </summary>
        readonly List<Line> cart = new();
        readonly ThemePalette theme = Theme.Current;
        readonly TextBox barcode = new() { Name = "barcode" };
        readonly DataGridView grid = new() { Name = "cart" };
        readonly Label totalLbl = new(), countLbl = new(), customerLbl = new();
        readonly TabControl lists = new();
        /// <summary>
        /// Empty strings mean no customer; Complete, Hold and RefreshCart test for that.
        /// </summary>
        string customer = "", phone = "";
        // The fiscal sends of every sale screen, one after another.
        static Task sending = Task.CompletedTask;
        /// <summary>
        /// Sums the already rounded line totals, so the total matches the lines shown.
        /// </summary>
        decimal Total => cart.Sum(l => l.Total);

        public SaleForm()
        {
            Text = "Hızlı Satış"; Width = 1280; Height = 800; MinimumSize = new Size(1100, 680); StartPosition = FormStartPosition.CenterScreen;
            WindowState = FormWindowState.Maximized; BackColor = theme.AppBg; Font = new Font("Segoe UI", 9);
            // LoadLists and RefreshCart fill controls that Build creates, so Build goes first.
            Build(); LoadLists(); RefreshCart();
            // Focus is set again on Shown because a scanner types into whichever control has
            // focus.
            ActiveControl = barcode; Shown += (_, _) => barcode.Focus();
        }

        void Build()
        {
            var root = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 3, Padding = new Padding(12), BackColor = theme.AppBg };
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 74)); root.RowStyles.Add(new RowStyle(SizeType.Percent, 100)); root.RowStyles.Add(new RowStyle(SizeType.Absolute, 84));
            Controls.Add(root);

            var header = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 3, BackColor = theme.Navy, Padding = new Padding(16, 8, 8, 8), Margin = new Padding(0, 0, 0, 8) };
            header.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 240)); header.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100)); header.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 170));
            header.Controls.Add(new Label { Text = "Hızlı Satış", Dock = DockStyle.Fill, ForeColor = Color.White, Font = new Font("Segoe UI", 20, FontStyle.Bold), TextAlign = ContentAlignment.MiddleLeft }, 0, 0);
            customerLbl.Dock = DockStyle.Fill; customerLbl.ForeColor = Color.FromArgb(210, 232, 255); customerLbl.Font = new Font("Segoe UI", 12, FontStyle.Bold); customerLbl.TextAlign = ContentAlignment.MiddleLeft;
            header.Controls.Add(customerLbl, 1, 0);
            var menu = B("ANA MENÜ", Color.FromArgb(225, 29, 72)); menu.Click += (_, _) => RequestMainMenu?.Invoke(this, EventArgs.Empty);
            header.Controls.Add(menu, 2, 0);
            root.Controls.Add(header, 0, 0);

            var body = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, Margin = Padding.Empty };
            body.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 58)); body.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 42));
            root.Controls.Add(body, 0, 1);

            // Left: barcode box, cart and the line buttons.
            var left = new TableLayoutPanel { Dock = DockStyle.Fill, RowCount = 3, BackColor = Color.White, Padding = new Padding(10), Margin = new Padding(0, 0, 8, 0) };
            left.RowStyles.Add(new RowStyle(SizeType.Absolute, 58)); left.RowStyles.Add(new RowStyle(SizeType.Percent, 100)); left.RowStyles.Add(new RowStyle(SizeType.Absolute, 60));
            body.Controls.Add(left, 0, 0);
            var scan = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, Margin = Padding.Empty };
            scan.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100)); scan.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 130));
            barcode.Dock = DockStyle.Fill; barcode.Font = new Font("Segoe UI", 18, FontStyle.Bold); barcode.Margin = new Padding(0, 6, 8, 6); barcode.PlaceholderText = "Barkod okutun veya yazıp Enter'a basın";
            // Enter in the barcode box (a scanner ends each read with Enter) does what EKLE does.
            var add = B("EKLE", theme.Navy2); add.Click += (_, _) => { string t = barcode.Text; barcode.Clear(); AddBarcode(t); barcode.Focus(); };
            // SuppressKeyPress keeps the Enter key from reaching the text box itself.
            barcode.KeyDown += (_, e) => { if (e.KeyCode == Keys.Enter) { e.SuppressKeyPress = true; add.PerformClick(); } };
            scan.Controls.Add(barcode, 0, 0); scan.Controls.Add(add, 1, 0);
            left.Controls.Add(scan, 0, 0);

            grid.Dock = DockStyle.Fill; grid.ReadOnly = true; grid.AllowUserToAddRows = false; grid.AllowUserToDeleteRows = false; grid.RowHeadersVisible = false;
            grid.SelectionMode = DataGridViewSelectionMode.FullRowSelect; grid.MultiSelect = false; grid.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill; grid.ScrollBars = ScrollBars.Vertical;
            grid.BackgroundColor = Color.White; grid.BorderStyle = BorderStyle.None; grid.RowTemplate.Height = 38; grid.EnableHeadersVisualStyles = false;
            grid.ColumnHeadersDefaultCellStyle.BackColor = theme.Navy; grid.ColumnHeadersDefaultCellStyle.ForeColor = Color.White; grid.ColumnHeadersDefaultCellStyle.Font = new Font("Segoe UI", 10, FontStyle.Bold);
            grid.ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.DisableResizing; grid.ColumnHeadersHeight = 40;
            grid.DefaultCellStyle.Font = new Font("Segoe UI", 11); grid.AlternatingRowsDefaultCellStyle.BackColor = theme.Soft;
            foreach (var (name, weight) in new[] { ("Barkod", 110), ("Ürün", 240), ("Miktar", 70), ("Fiyat", 80), ("Tutar", 90) })
            {
                int i = grid.Columns.Add(name, name); grid.Columns[i].FillWeight = weight; grid.Columns[i].SortMode = DataGridViewColumnSortMode.NotSortable;
                // Columns 2 to 4 hold Miktar, Fiyat and Tutar, which are right-aligned as numbers.
                if (i >= 2) grid.Columns[i].DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleRight;
            }
            // ProductEditorDialog's tip: a double click on a cart line opens the product card.
            grid.CellDoubleClick += (_, e) => { if (e.RowIndex >= 0) EditLine(e.RowIndex); };
            left.Controls.Add(grid, 0, 1);

            var lineButtons = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 4, Margin = Padding.Empty, Padding = new Padding(0, 6, 0, 0) };
            for (int i = 0; i < 3; i++) lineButtons.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 190));
            lineButtons.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            var remove = B("SATIRI SİL", Color.FromArgb(225, 29, 72)); remove.Click += (_, _) => RemoveLine();
            var qty = B("MİKTAR DEĞİŞTİR", Color.FromArgb(14, 165, 233)); qty.Click += (_, _) => ChangeQty();
            // Clears only the cart lines; the chosen customer stays.
            var clear = B("SEPETİ BOŞALT", theme.Slate); clear.Click += (_, _) => { cart.Clear(); RefreshCart(); barcode.Focus(); };
            lineButtons.Controls.Add(remove, 0, 0); lineButtons.Controls.Add(qty, 1, 0); lineButtons.Controls.Add(clear, 2, 0);
            left.Controls.Add(lineButtons, 0, 2);

            // Right: total and item count, then the quick lists.
            var right = new TableLayoutPanel { Dock = DockStyle.Fill, RowCount = 2, Margin = Padding.Empty };
            right.RowStyles.Add(new RowStyle(SizeType.Absolute, 160)); right.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            body.Controls.Add(right, 1, 0);
            var totals = new Panel { Dock = DockStyle.Fill, BackColor = theme.Navy2, Padding = new Padding(18, 10, 18, 10), Margin = new Padding(0, 0, 0, 8) };
            totalLbl.Dock = DockStyle.Fill; totalLbl.ForeColor = Color.White; totalLbl.Font = new Font("Segoe UI", 38, FontStyle.Bold); totalLbl.TextAlign = ContentAlignment.MiddleRight;
            countLbl.Dock = DockStyle.Bottom; countLbl.Height = 36; countLbl.ForeColor = Color.White; countLbl.Font = new Font("Segoe UI", 16, FontStyle.Bold); countLbl.TextAlign = ContentAlignment.MiddleRight;
            var caption = new Label { Text = "TOPLAM", Dock = DockStyle.Top, Height = 28, ForeColor = Color.FromArgb(210, 232, 255), Font = new Font("Segoe UI", 12, FontStyle.Bold) };
            totals.Controls.Add(totalLbl); totals.Controls.Add(countLbl); totals.Controls.Add(caption);
            right.Controls.Add(totals, 0, 0);
            lists.Dock = DockStyle.Fill; lists.Font = new Font("Segoe UI", 10, FontStyle.Bold); lists.Margin = Padding.Empty;
            right.Controls.Add(lists, 0, 1);

            // Bottom: price look-up, customer, hold/recall and the four payments.
            var actions = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 8, Margin = new Padding(0, 8, 0, 0) };
            for (int i = 0; i < 8; i++) actions.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 12.5F));
            // KART and NAKİT record the full total as paid, with nothing left on account; DİĞER
            // and PARÇALI let a dialog set the paid amount and what remains.
            var buttons = new (string Text, Color Color, Action Action)[]
            {
                ("FİYAT GÖR", theme.Slate, ShowPrice),
                ("MÜŞTERİ", Color.FromArgb(14, 165, 233), () => ChooseCustomer()),
                ("BEKLET", Color.FromArgb(249, 115, 22), Hold),
                ("BEKLEYENLER", Color.FromArgb(124, 58, 237), RecallHeld),
                ("DİĞER", Color.FromArgb(13, 148, 136), PayOther),
                ("PARÇALI", Color.FromArgb(37, 99, 235), PayPartial),
                ("KART", Color.FromArgb(15, 37, 76), () => { if (HasCart()) Complete("Kredi Kartı", Total, 0, ""); }),
                ("NAKİT", Color.FromArgb(34, 197, 94), () => { if (HasCart()) Complete("Nakit", Total, 0, ""); }),
            };
            for (int i = 0; i < buttons.Length; i++)
            {
                var (text, color, action) = buttons[i];
                // After every bottom action, focus goes back to the barcode box.
                var b = B(text, color); b.Font = new Font("Segoe UI", 13, FontStyle.Bold); b.Click += (_, _) => { action(); barcode.Focus(); };
                actions.Controls.Add(b, i, 0);
            }
            root.Controls.Add(actions, 0, 2);
        }

        Button B(string text, Color color)
        {
            var b = new Button { Text = text, Dock = DockStyle.Fill, BackColor = color, ForeColor = Color.White, FlatStyle = FlatStyle.Flat, Font = new Font("Segoe UI", 10, FontStyle.Bold), Margin = new Padding(4), Cursor = Cursors.Hand };
            b.FlatAppearance.BorderSize = 0; return b;
        }

        /// <summary>
        /// Tab i lists, as buttons, the active fast products linked to the i-th active quick-sale
        /// group by sort_order; the tab captions are the list names QuickGroupNamesDialog edits.
        /// </summary>
        void LoadLists()
        {
            // Tab captions use these names when no sale_group_name_1 to sale_group_name_5 setting
            // is stored.
            string[] defaults = { "Ana Ürünler", "Liste 1", "Liste 2", "Liste 3", "Liste 4" };
            int fontSize = theme.SaleProductFontSize;
            // At most five active groups, ordered by sort_order then id; tab i takes row i.
            var groups = Db.Table("SELECT id FROM fast_sale_groups WHERE active=1 ORDER BY sort_order,id LIMIT 5");
            for (int i = 0; i < 5; i++)
            {
                var page = new TabPage(Db.Setting("sale_group_name_" + (i + 1), defaults[i])) { BackColor = Color.White };
                var flow = new FlowLayoutPanel { Dock = DockStyle.Fill, AutoScroll = true, Padding = new Padding(6), BackColor = Color.White };
                page.Controls.Add(flow); lists.TabPages.Add(page);
                // Tabs beyond the number of active groups are still added, but left empty.
                if (i >= groups.Rows.Count) continue;
                using var c = Db.Open();
                using var cmd = c.CreateCommand();
                // A product shows only while its link row, the product itself and the product's
                // fast flag are all active; a link with no active value counts as active.
                cmd.CommandText = @"SELECT p.barcode,p.name,IFNULL(p.price,0) price FROM fast_sale_group_products g JOIN products p ON p.barcode=g.product_barcode
WHERE g.group_id=@g AND IFNULL(g.active,1)=1 AND p.active=1 AND p.fast=1 ORDER BY g.sort_order,p.name";
                cmd.Parameters.AddWithValue("@g", Convert.ToInt64(groups.Rows[i]["id"]));
                using var r = cmd.ExecuteReader();
                while (r.Read())
                {
                    string bc = Convert.ToString(r["barcode"]) ?? "";
                    // The caption keeps the price read when the lists were loaded.
                    var b = new Button { Text = Convert.ToString(r["name"]) + "\n" + Convert.ToDecimal(r["price"]).ToString("N2") + " ₺", Width = 150, Height = 84, Margin = new Padding(5), BackColor = theme.Soft, ForeColor = theme.Navy, FlatStyle = FlatStyle.Flat, Font = new Font("Segoe UI", fontSize, FontStyle.Bold), Cursor = Cursors.Hand };
                    b.FlatAppearance.BorderColor = theme.Border;
                    // The product is looked up again on click, so the cart gets the current price,
                    // and a product deactivated since loading is not added.
                    b.Click += (_, _) => { var p = Find("barcode=@c", bc); if (p != null) Add(p, 1, null); barcode.Focus(); };
                    flow.Controls.Add(b);
                }
            }
        }

        /// <summary>
        /// What Enter in the barcode box does: the product with that barcode; else a scale label's
        /// product (by barcode or stock code) with its weight or price; else a new product card.
        /// </summary>
        void AddBarcode(string text)
        {
            text = (text ?? "").Trim();
            if (text == "") return;
            var p = Find("barcode=@c", text);
            if (p != null) { Add(p, 1, null); return; }
            // A scale label is tried only when the text is not a product barcode. Its code may
            // match either a barcode or a stock code; its weight becomes the quantity, and its
            // price override, when present, replaces the product price.
            if (ScaleBarcodeParser.TryParse(text, out var scale) && (p = Find("barcode=@c OR stock_code=@c", scale.ProductCode)) != null) { Add(p, scale.Quantity, scale.PriceOverride); return; }
            // When nothing is found, a new product card opens for the text; the product is added
            // only if the dialog returns OK and its saved barcode finds an active product.
            using var d = new NewProductCardDialog(text);
            if (d.ShowDialog(this) != DialogResult.OK) return;
            p = Find("barcode=@c", d.SavedBarcode);
            if (p != null) Add(p, 1, null);
        }

        Line? Find(string where, string code)
        {
            using var c = Db.Open();
            using var cmd = c.CreateCommand();
            // The where text comes only from fixed strings in this class, and the code is bound as
            // a parameter; when several products match, the lowest id wins.
            cmd.CommandText = "SELECT barcode,name,IFNULL(price,0) price FROM products WHERE active=1 AND (" + where + ") ORDER BY id LIMIT 1";
            cmd.Parameters.AddWithValue("@c", code);
            using var r = cmd.ExecuteReader();
            return r.Read() ? new Line { Barcode = Convert.ToString(r["barcode"]) ?? "", Name = Convert.ToString(r["name"]) ?? "", Price = Convert.ToDecimal(r["price"]) } : null;
        }

        /// <summary>With block_no_stock on, a quantity above the product's stock is refused.</summary>
        bool StockOk(string bc, string name, decimal wanted)
        {
            // Any value other than "1" turns the check off; with no stored setting the check is
            // on.
            if (Db.Setting("block_no_stock", "1") != "1") return true;
            using var c = Db.Open();
            using var cmd = c.CreateCommand();
            cmd.CommandText = "SELECT IFNULL(stock,0) FROM products WHERE barcode=@b LIMIT 1";
            cmd.Parameters.AddWithValue("@b", bc);
            var v = cmd.ExecuteScalar();
            // A barcode with no product row counts as zero stock, so any quantity is refused.
            decimal stock = v == null || v == DBNull.Value ? 0 : Convert.ToDecimal(v);
            // Example: with stock 5 and 3 already in the cart, adding 3 asks for 6 and is refused.
            if (stock >= wanted) return true;
            MessageBox.Show(name + " için stok yetersiz.\nMevcut stok: " + stock.ToString("0.###"), "Hızlı Satış", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return false;
        }

        void Add(Line p, decimal qty, decimal? price)
        {
            // The wanted amount is the product's quantity across all its cart lines plus the new
            // quantity.
            if (!StockOk(p.Barcode, p.Name, cart.Where(l => l.Barcode == p.Barcode).Sum(l => l.Qty) + qty)) return;
            Merge(p.Barcode, p.Name, qty, price ?? p.Price);
            RefreshCart();
        }

        /// <summary>The same product at the same price adds to its line.</summary>
        void Merge(string bc, string name, decimal qty, decimal price)
        {
            // Example: two scans of one barcode at 10,00 make one line of quantity 2; a scale
            // label with a different price opens a second line.
            var line = cart.FirstOrDefault(l => l.Barcode == bc && l.Price == price);
            if (line != null) line.Qty += qty;
            else cart.Add(new Line { Barcode = bc, Name = name, Qty = qty, Price = price });
        }

        void RefreshCart()
        {
            grid.Rows.Clear();
            foreach (var l in cart) grid.Rows.Add(l.Barcode, l.Name, l.Qty.ToString("0.###"), l.Price.ToString("N2"), l.Total.ToString("N2"));
            // The last row becomes current, so SATIRI SİL and MİKTAR DEĞİŞTİR act on the newest
            // line unless another row is clicked.
            if (grid.Rows.Count > 0) grid.CurrentCell = grid.Rows[grid.Rows.Count - 1].Cells[0];
            totalLbl.Text = Total.ToString("N2") + " ₺";
            countLbl.Text = cart.Count + " kalem ürün";
            customerLbl.Text = customer == "" ? "Müşteri: seçilmedi" : "Müşteri: " + customer + (phone == "" ? "" : " (" + phone + ")");
        }

        /// <summary>
        /// Null when no row is current or the row index falls outside the cart.
        /// </summary>
        Line? Selected => grid.CurrentRow == null || grid.CurrentRow.Index < 0 || grid.CurrentRow.Index >= cart.Count ? null : cart[grid.CurrentRow.Index];

        void RemoveLine()
        {
            var l = Selected; if (l == null) return;
            cart.Remove(l); RefreshCart(); barcode.Focus();
        }

        void ChangeQty()
        {
            var l = Selected; if (l == null) return;
            string t = Interaction.InputBox("Yeni miktarı girin:", "Miktar Değiştir", l.Qty.ToString("0.###"));
            // Cancelling gives an empty string, which fails to parse. Dots become commas before
            // parsing with tr-TR, where a dot is a group separator, so "1.5" reads as 1,5 rather
            // than 15. Zero and negative amounts are ignored.
            if (!decimal.TryParse((t ?? "").Replace(".", ","), System.Globalization.NumberStyles.Number, System.Globalization.CultureInfo.GetCultureInfo("tr-TR"), out decimal v) || v <= 0) return;
            // Other lines of the same product count toward the check; this line's old quantity
            // does not.
            if (!StockOk(l.Barcode, l.Name, cart.Where(x => x.Barcode == l.Barcode && x != l).Sum(x => x.Qty) + v)) return;
            l.Qty = v; RefreshCart(); barcode.Focus();
        }

        void EditLine(int row)
        {
            // Guards against a row index past the end of the cart.
            if (row >= cart.Count) return;
            var l = cart[row];
            // Only an OK from the product card changes the line.
            using (var d = new ProductEditorDialog(l.Barcode)) if (d.ShowDialog(this) != DialogResult.OK) return;
            var p = Find("barcode=@c", l.Barcode);
            // The name and price come from the saved product, and the quantity stays; the line is
            // not merged with other lines at the new price.
            if (p != null) { l.Name = p.Name; l.Price = p.Price; }
            RefreshCart();
        }

        void ShowPrice()
        {
            // The dialog starts from whatever is in the barcode box.
            using var d = new ProductPriceSearchDialog(barcode.Text.Trim());
            d.ShowDialog(this);
        }

        /// <summary>
        /// Returns false when the dialog is cancelled, which lets Complete stop a sale that needs a
        /// customer.
        /// </summary>
        bool ChooseCustomer()
        {
            using var d = new CustomerSelectDialog();
            if (d.ShowDialog(this) != DialogResult.OK) return false;
            customer = d.CustomerName; phone = d.CustomerPhone; RefreshCart();
            return true;
        }

        bool HasCart()
        {
            if (cart.Count > 0) return true;
            MessageBox.Show("Sepet boş. Önce ürün ekleyin.", "Hızlı Satış", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return false;
        }

        void PayOther()
        {
            if (!HasCart()) return;
            decimal total = Total;
            using var d = new OtherPaymentDialog(total);
            if (d.ShowDialog(this) != DialogResult.OK) return;
            // Only an account (cari) payment leaves a remainder, never below zero: a total of 100
            // with 60 paid gives 40. Every other type records a remainder of 0.
            Complete(d.PaymentType, d.PaidAmount, d.IsCari ? Math.Max(0, total - d.PaidAmount) : 0, d.PaymentNote);
        }

        void PayPartial()
        {
            if (!HasCart()) return;
            using var d = new PartialPaymentDialog(Total, 0);
            if (d.ShowDialog(this) != DialogResult.OK) return;
            Complete("Parçalı", d.PaidTotal, d.Remain, d.PaymentNote);
        }

        /// <summary>
        /// Binds the command to the transaction; the caller disposes it.
        /// </summary>
        static SQLiteCommand Cmd(SQLiteConnection c, SQLiteTransaction tx, string sql, params (string Name, object Value)[] ps)
        {
            var cmd = c.CreateCommand(); cmd.Transaction = tx; cmd.CommandText = sql;
            foreach (var (n, v) in ps) cmd.Parameters.AddWithValue(n, v);
            return cmd;
        }
        /// <summary>
        /// Returns the first column of the first row, or null when there is no row.
        /// </summary>
        static object Run(SQLiteConnection c, SQLiteTransaction tx, string sql, params (string Name, object Value)[] ps)
        {
            using var cmd = Cmd(c, tx, sql, ps); return cmd.ExecuteScalar();
        }

        /// <summary>
        /// Writes the sale, its lines, the stock, the cash row and the customer's share in one
        /// transaction (plus the fiscal queue row when gib_auto_queue is on), then shows the receipt
        /// and clears the cart. A share left for the account needs a customer first.
        /// </summary>
        void Complete(string payType, decimal paid, decimal remain, string note)
        {
            // An amount left on account cannot be booked without a customer; cancelling the choice
            // abandons the sale and leaves the cart intact.
            if (remain > 0 && customer == "" && !ChooseCustomer()) return;
            // vatTotal accumulates unrounded and is rounded only for the receipt.
            decimal total = Total, vatTotal = 0;
            bool showVat = Db.Setting("show_vat", "1") == "1", queue = Db.Setting("gib_auto_queue", "1") == "1";
            string prefix = Db.Setting("cashier_prefix", "KASA"), no;
            var items = new List<object>();
            using (var c = Db.Open())
            using (var tx = c.BeginTransaction())
            {
                // The sale number is left empty until the row id is known.
                Run(c, tx, "INSERT INTO sales(no,customer,total,pay_type,paid,remain,status,created_at) VALUES('',@c,@t,@pt,@p,@r,'completed',datetime('now','localtime'))", ("@c", customer), ("@t", total), ("@pt", payType), ("@p", paid), ("@r", remain));
                long id = Convert.ToInt64(Run(c, tx, "SELECT last_insert_rowid()"));
                // The row id makes the number unique.
                no = prefix + "-" + DateTime.Now.ToString("yyyyMMdd") + "-" + id.ToString("D6");
                Run(c, tx, "UPDATE sales SET no=@no WHERE id=@id", ("@no", no), ("@id", id));
                foreach (var l in cart)
                {
                    // Each line's VAT rate comes from its product; a missing product or an empty
                    // rate counts as 0.
                    var v = Run(c, tx, "SELECT IFNULL(vat,0) FROM products WHERE barcode=@b LIMIT 1", ("@b", l.Barcode));
                    decimal vat = v == null || v == DBNull.Value ? 0 : Convert.ToDecimal(v);
                    // Example: a 20,00 line at rate 10 adds 2,00.
                    vatTotal += l.Total * vat / 100m;
                    Run(c, tx, "INSERT INTO sale_items(sale_id,barcode,name,qty,price,total) VALUES(@s,@b,@n,@q,@p,@t)", ("@s", id), ("@b", l.Barcode), ("@n", l.Name), ("@q", l.Qty), ("@p", l.Price), ("@t", l.Total));
                    // Stock is lowered by the line quantity inside the same transaction as the
                    // sale.
                    Run(c, tx, "UPDATE products SET stock=IFNULL(stock,0)-@q WHERE barcode=@b", ("@q", l.Qty), ("@b", l.Barcode));
                    // The same line data, with its VAT rate, goes into the fiscal payload.
                    items.Add(new { barcode = l.Barcode, name = l.Name, qty = l.Qty, price = l.Price, total = l.Total, vat });
                }
                // The cash row takes at most the total: 120 paid on a 100 sale books 100.
                Run(c, tx, "INSERT INTO cash(type,title,amount,note) VALUES('in',@t,@a,@n)", ("@t", "Satış " + no), ("@a", Math.Min(paid, total)), ("@n", note));
                if (remain > 0)
                {
                    // The customer row is matched on trimmed name and phone; when several match,
                    // the lowest id wins.
                    var cid = Run(c, tx, "SELECT id FROM customers WHERE TRIM(name)=@n AND TRIM(IFNULL(phone,''))=@p ORDER BY id LIMIT 1", ("@n", customer.Trim()), ("@p", phone.Trim()));
                    long customerId = cid == null || cid == DBNull.Value ? 0 : Convert.ToInt64(cid);
                    Run(c, tx, "UPDATE customers SET balance=IFNULL(balance,0)+@r WHERE id=@id", ("@r", remain), ("@id", customerId));
                    Run(c, tx, "INSERT INTO customer_transactions(customer_id,type,title,amount,note) VALUES(@id,'debt',@t,@a,@n)", ("@id", customerId), ("@t", "Satış " + no), ("@a", remain), ("@n", note));
                }
                if (queue)
                {
                    // The payload carries the sale number, totals, payment split, the unrounded
                    // VAT total and the items list built above.
                    string payload = JsonSerializer.Serialize(new { sale_id = id, no, customer, phone, total, pay_type = payType, paid, remain, vat_total = vatTotal, note, created_at = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"), items });
                    Run(c, tx, "INSERT INTO fiscal_queue(sale_id,sale_no,payload,status) VALUES(@s,@no,@p,'pending')", ("@s", id), ("@no", no), ("@p", payload));
                }
                // Nothing is kept unless Commit is reached; disposing the uncommitted transaction
                // rolls back the sale, item, stock and cash rows together.
                tx.Commit();
            }
            // Runs after the commit, once for each distinct barcode in the sale.
            foreach (var bc in cart.Select(l => l.Barcode).Distinct()) Db.TouchClientProduct(bc);
            Db.Log("sale_completed", no + " / " + total.ToString("N2") + " / " + payType);
            // It sends only when fiscal_auto_send is "1"; the sale does not wait for it, and each run
            // starts after the one before it has ended, so no pending row is read by two runs.
            if (queue) sending = sending.ContinueWith(_ => FiscalBridge.ProcessPendingAsync(), TaskScheduler.Default).Unwrap();

            var sb = new StringBuilder();
            if (customer != "") sb.AppendLine("Müşteri: " + customer);
            foreach (var l in cart) { sb.AppendLine(l.Name); sb.AppendLine("  " + l.Qty.ToString("0.###") + " x " + l.Price.ToString("N2") + " = " + l.Total.ToString("N2")); }
            if (remain > 0) sb.AppendLine("Cari kalan: " + remain.ToString("N2"));
            // With show_vat off, the receipt gets a VAT of 0.
            using (var receipt = new ReceiptForm(sb.ToString(), no, total, showVat ? Math.Round(vatTotal, 2) : 0, payType)) receipt.ShowDialog(this);
            // The cart and customer are reset only after the receipt dialog closes.
            cart.Clear(); customer = phone = ""; RefreshCart();
        }

        /// <summary>BEKLET: the cart and customer go to held_sales / held_sale_items and are cleared.</summary>
        void Hold()
        {
            if (cart.Count == 0) { MessageBox.Show("Sepet boş, bekletilecek ürün yok.", "Hızlı Satış", MessageBoxButtons.OK, MessageBoxIcon.Warning); return; }
            using (var c = Db.Open())
            using (var tx = c.BeginTransaction())
            {
                // Without a customer, the held sale is titled with the time it was held.
                string title = customer != "" ? customer : "Bekleyen " + DateTime.Now.ToString("dd.MM HH:mm");
                Run(c, tx, "INSERT INTO held_sales(title,total,customer,phone) VALUES(@t,@to,@c,@p)", ("@t", title), ("@to", Total), ("@c", customer), ("@p", phone));
                long id = Convert.ToInt64(Run(c, tx, "SELECT last_insert_rowid()"));
                foreach (var l in cart) Run(c, tx, "INSERT INTO held_sale_items(held_id,barcode,name,qty,price,total) VALUES(@h,@b,@n,@q,@p,@t)", ("@h", id), ("@b", l.Barcode), ("@n", l.Name), ("@q", l.Qty), ("@p", l.Price), ("@t", l.Total));
                tx.Commit();
            }
            // Cleared only after the commit, so a hold that fails keeps the cart.
            cart.Clear(); customer = phone = ""; RefreshCart();
        }

        /// <summary>
        /// BEKLEYENLER: the chosen held sale leaves the held tables and its lines come back into the
        /// cart through the same stock check as a scan.
        /// </summary>
        void RecallHeld()
        {
            // Newest first; Take reads the id column back from the selected row.
            var held = Db.Table("SELECT id,title Başlık,customer Müşteri,phone Telefon,total Tutar,created_at Tarih FROM held_sales ORDER BY id DESC");
            if (held.Rows.Count == 0) { MessageBox.Show("Bekleyen satış yok.", "Hızlı Satış"); return; }
            long id = 0;
            using (var f = new Form { Text = "Bekleyen Satışlar", Width = 820, Height = 520, StartPosition = FormStartPosition.CenterParent, BackColor = theme.AppBg })
            {
                var g = new DataGridView { Dock = DockStyle.Fill, ReadOnly = true, AllowUserToAddRows = false, RowHeadersVisible = false, SelectionMode = DataGridViewSelectionMode.FullRowSelect, MultiSelect = false, AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill, BackgroundColor = Color.White, RowTemplate = { Height = 36 }, DataSource = held };
                var bottom = new TableLayoutPanel { Dock = DockStyle.Bottom, Height = 64, ColumnCount = 3, Padding = new Padding(8) };
                bottom.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100)); bottom.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 150)); bottom.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 170));
                // Records the current row's id and closes the dialog with OK; with no current row
                // it does nothing.
                void Take() { if (g.CurrentRow == null) return; id = Convert.ToInt64(g.CurrentRow.Cells["id"].Value); f.DialogResult = DialogResult.OK; }
                var close = B("KAPAT", theme.Slate); close.Click += (_, _) => f.Close();
                var take = B("GERİ AL", Color.FromArgb(34, 197, 94)); take.Click += (_, _) => Take();
                g.CellDoubleClick += (_, e) => { if (e.RowIndex >= 0) Take(); };
                g.DataBindingComplete += (_, _) => { if (g.Columns.Contains("Tutar")) g.Columns["Tutar"].DefaultCellStyle.Format = "N2"; };
                bottom.Controls.Add(new Label(), 0, 0); bottom.Controls.Add(close, 1, 0); bottom.Controls.Add(take, 2, 0);
                f.Controls.Add(g); f.Controls.Add(bottom);
                // Returns without touching the cart unless a held sale was taken.
                if (f.ShowDialog(this) != DialogResult.OK || id <= 0) return;
            }
            var lines = new List<(Line Line, decimal Qty, decimal Price)>();
            using (var c = Db.Open())
            using (var tx = c.BeginTransaction())
            {
                // The held customer replaces the current one only when it is not empty.
                using (var cmd = Cmd(c, tx, "SELECT IFNULL(customer,'') customer,IFNULL(phone,'') phone FROM held_sales WHERE id=@id", ("@id", id)))
                using (var r = cmd.ExecuteReader())
                    if (r.Read() && Convert.ToString(r["customer"]) != "") { customer = Convert.ToString(r["customer"]) ?? ""; phone = Convert.ToString(r["phone"]) ?? ""; }
                // All lines are read before their rows are deleted in the same transaction.
                using (var cmd = Cmd(c, tx, "SELECT barcode,name,qty,price FROM held_sale_items WHERE held_id=@id ORDER BY id", ("@id", id)))
                using (var r = cmd.ExecuteReader())
                    while (r.Read()) lines.Add((new Line { Barcode = Convert.ToString(r["barcode"]) ?? "", Name = Convert.ToString(r["name"]) ?? "" }, Convert.ToDecimal(r["qty"]), Convert.ToDecimal(r["price"])));
                // The items and the header are deleted together, so a held sale can be recalled
                // only once.
                Run(c, tx, "DELETE FROM held_sale_items WHERE held_id=@id", ("@id", id));
                Run(c, tx, "DELETE FROM held_sales WHERE id=@id", ("@id", id));
                tx.Commit();
            }
            // Each line comes back with its held quantity and price, passes the stock check, and
            // merges with any cart line at the same price.
            foreach (var (line, qty, price) in lines) Add(line, qty, price);
            // Refreshes even when no line was added, so a recalled customer still appears.
            RefreshCart();
        }
    }
}
