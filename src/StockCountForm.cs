/*
 * Lets the user search active products, enter a counted quantity for the selected one and apply
 * it: the difference from the system stock is logged in stock_counts, and the product's stock is
 * then set to the counted value. Every change in the search box reloads the grid. The grid's
 * Barkod column links the selection to ApplyCount and OpenDetail, which both re-read the product
 * by barcode instead of trusting grid cells. The constructor runs Build before LoadData because
 * Build replaces the search box, count box and grid that LoadData and ApplyCount read.
 */
#nullable disable
using System;
using System.Data;
using System.Drawing;
using System.Globalization;
using System.Windows.Forms;

namespace ZenmeDex
{
    public class StockCountForm : Form
    {
        readonly Color Bg = Color.FromArgb(244, 247, 245), Navy = Color.FromArgb(11, 31, 26), Blue = Color.FromArgb(31, 122, 83), Green = Color.FromArgb(31, 122, 83), Red = Color.FromArgb(190, 18, 60), Slate = Color.FromArgb(72, 91, 81);
        /// <summary>
        /// These start as placeholder instances; Build replaces them and attaches the search
        /// handler to the replacement.
        /// </summary>
        DataGridView grid = new DataGridView();
        TextBox search = new TextBox();
        TextBox actual = new TextBox();

        public StockCountForm()
        {
            Text = "Stok Sayımı / Sayım Farkı"; Width = 1120; Height = 700; StartPosition = FormStartPosition.CenterParent; BackColor = Bg;
            Build(); LoadData();
        }

        void Build()
        {
            TableLayoutPanel main = new TableLayoutPanel { Dock = DockStyle.Fill, RowCount = 4, Padding = new Padding(16), BackColor = Bg };
            main.RowStyles.Add(new RowStyle(SizeType.Absolute, 64));
            main.RowStyles.Add(new RowStyle(SizeType.Absolute, 62));
            main.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            main.RowStyles.Add(new RowStyle(SizeType.Absolute, 62));
            Controls.Add(main);
            main.Controls.Add(new Label { Text = "Stok Sayımı ve Fark Yönetimi", Dock = DockStyle.Fill, Font = new Font("Segoe UI", 19, FontStyle.Bold), ForeColor = Navy, TextAlign = ContentAlignment.MiddleLeft }, 0, 0);

            // Five columns: the search box takes all leftover width, while the count box and the
            // three buttons have fixed widths.
            TableLayoutPanel controls = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 5, BackColor = Color.White, Padding = new Padding(8) };
            controls.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            controls.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 160));
            controls.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 130));
            controls.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 160));
            controls.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 150));
            // Each keystroke runs a fresh query, so typing a barcode narrows the list as it is
            // entered.
            search = new TextBox { PlaceholderText = "Barkod / ürün adı ara", Dock = DockStyle.Fill, Font = new Font("Segoe UI", 10), Margin = new Padding(4) }; search.TextChanged += (_, _) => LoadData();
            actual = new TextBox { PlaceholderText = "Sayım miktarı", Dock = DockStyle.Fill, Font = new Font("Segoe UI", 10), Margin = new Padding(4) };
            Button applyBtn = Btn("Farkı Uygula", Green); applyBtn.Dock = DockStyle.Fill; applyBtn.Click += (_, _) => ApplyCount();
            Button detailBtn = Btn("Detay", Blue); detailBtn.Dock = DockStyle.Fill; detailBtn.Click += (_, _) => OpenDetail();
            Button refreshBtn = Btn("Yenile", Navy); refreshBtn.Dock = DockStyle.Fill; refreshBtn.Click += (_, _) => LoadData();
            controls.Controls.Add(search, 0, 0); controls.Controls.Add(actual, 1, 0); controls.Controls.Add(applyBtn, 2, 0); controls.Controls.Add(detailBtn, 3, 0); controls.Controls.Add(refreshBtn, 4, 0);
            main.Controls.Add(controls, 0, 1);

            grid = Grid();
            grid.CellDoubleClick += (_, _) => OpenDetail();
            main.Controls.Add(grid, 0, 2);

            main.Controls.Add(new Label { Text = "Ürün seç, sayım miktarını gir ve Farkı Uygula. Çift tıklama detay/düzenleme penceresi açar.", Dock = DockStyle.Fill, BackColor = Color.White, ForeColor = Slate, Font = new Font("Segoe UI", 10, FontStyle.Bold), Padding = new Padding(12), TextAlign = ContentAlignment.MiddleLeft }, 0, 3);
        }

        /// <summary>
        /// Turns null into an empty string and doubles single quotes so the text stays inside a
        /// quoted SQL literal.
        /// </summary>
        string Esc(string v) => (v ?? "").Replace("'", "''");

        void LoadData()
        {
            string q = Esc(search.Text);
            // An empty or whitespace-only search adds no filter. Otherwise the text matches
            // anywhere in the barcode or name; a % or _ typed by the user keeps its LIKE wildcard
            // meaning.
            string where = string.IsNullOrWhiteSpace(q) ? "" : " AND (barcode LIKE '%" + q + "%' OR name LIKE '%" + q + "%')";
            // At most 1000 rows are shown, ordered by name, so products past that cap are reached
            // only by searching.
            grid.DataSource = Db.Table("SELECT barcode Barkod, name Ürün, category Kategori, stock 'Sistem Stok', min_stock 'Minimum Stok', price Fiyat FROM products WHERE active=1" + where + " ORDER BY name LIMIT 1000");
        }

        /// <summary>
        /// Returns "" when nothing usable is selected; callers test for exactly "".
        /// </summary>
        string SelectedBarcode()
        {
            if (grid.CurrentRow == null || grid.CurrentRow.Cells["Barkod"].Value == null) return "";
            return Convert.ToString(grid.CurrentRow.Cells["Barkod"].Value) ?? "";
        }

        void ApplyCount()
        {
            string barcode = SelectedBarcode();
            if (barcode == "") { MessageBox.Show("Ürün seçin."); return; }
            // Dots become commas before parsing, which reads the comma as the decimal mark, so
            // "12.5" and "12,5" are read the same; unparsable input stops here with nothing written.
            if (!decimal.TryParse(actual.Text.Replace(".", ","), NumberStyles.Number, CultureInfo.GetCultureInfo("tr-TR"), out decimal counted)) { MessageBox.Show("Geçerli sayım miktarı girin."); return; }
            // System stock is read from the table at apply time rather than from the grid, so the
            // difference is taken against the current stored value.
            DataTable p = Db.Table("SELECT stock,name FROM products WHERE barcode='" + Esc(barcode) + "' LIMIT 1");
            if (p.Rows.Count == 0) return;
            decimal systemStock = Convert.ToDecimal(p.Rows[0]["stock"]);
            // Example: a stored stock of 40 and a count of 37.5 give a difference of -2.5, and
            // stock becomes 37.5.
            decimal diff = counted - systemStock;
            // The log row keeps the old stock, the counted stock, the difference and a fixed note.
            // It is written before the stock is overwritten, with values in invariant format so
            // the SQL gets dot decimals.
            Db.Execute($"INSERT INTO stock_counts(barcode,old_stock,counted_stock,diff,note) VALUES('{Esc(barcode)}',{systemStock.ToString(CultureInfo.InvariantCulture)},{counted.ToString(CultureInfo.InvariantCulture)},{diff.ToString(CultureInfo.InvariantCulture)},'Manuel stok sayımı')");
            Db.Execute($"UPDATE products SET stock={counted.ToString(CultureInfo.InvariantCulture)} WHERE barcode='{Esc(barcode)}'");
            // Clearing the box keeps the previous quantity from being applied to the next selected
            // product.
            actual.Clear();
            LoadData();
            // The difference is shown with two decimals in the current culture and keeps its sign,
            // e.g. -2.50.
            MessageBox.Show("Stok sayımı uygulandı.\nFark: " + diff.ToString("N2"));
        }

        /// <summary>
        /// Shows the selected product's stored name, stock, minimum and price in a read-only
        /// message box; nothing is written.
        /// </summary>
        void OpenDetail()
        {
            string barcode = SelectedBarcode();
            if (barcode == "") { MessageBox.Show("Ürün seçin."); return; }
            DataTable p = Db.Table("SELECT * FROM products WHERE barcode='" + Esc(barcode) + "' LIMIT 1");
            if (p.Rows.Count == 0) return;
            DataRow r = p.Rows[0];
            MessageBox.Show("Ürün: " + Convert.ToString(r["name"]) + "\nBarkod: " + barcode + "\nStok: " + Convert.ToDecimal(r["stock"]).ToString("N2") + "\nMinimum: " + Convert.ToDecimal(r["min_stock"]).ToString("N2") + "\nFiyat: " + Convert.ToDecimal(r["price"]).ToString("N2"), "Stok Detayı");
        }

        Button Btn(string t, Color c) { var b = new Button { Text = t, BackColor = c, ForeColor = Color.White, FlatStyle = FlatStyle.Flat, Font = new Font("Segoe UI", 9, FontStyle.Bold), Margin = new Padding(4) }; b.FlatAppearance.BorderSize = 0; return b; }
        DataGridView Grid() => new DataGridView { Dock = DockStyle.Fill, AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill, ReadOnly = true, AllowUserToAddRows = false, BackgroundColor = Color.White, SelectionMode = DataGridViewSelectionMode.FullRowSelect, MultiSelect = false, EnableHeadersVisualStyles = false, ColumnHeadersDefaultCellStyle = { BackColor = Navy, ForeColor = Color.White, Font = new Font("Segoe UI", 9, FontStyle.Bold) }, RowTemplate = { Height = 34 } };
    }
}
