/*
 * Lists active products whose stock is at or below their minimum, lowest stock first, and lets the
 * user open one in a modal dialog where stock and minimum can be edited. The grid's Barkod column
 * links the pieces: SelectedBarcode reads it from the current row, OpenDetail reloads the full
 * product row by that barcode, and the dialog's save handler writes both values back and calls
 * LoadData so the list and its count update. The constructor runs Build before LoadData because
 * Build replaces the grid and summary controls that LoadData fills.
 */
#nullable disable
using System;
using System.Data;
using System.Drawing;
using System.Globalization;
using System.Windows.Forms;

namespace ZenmeDex
{
    public class CriticalStockForm : Form
    {
        readonly Color Bg = Color.FromArgb(244, 247, 245), Navy = Color.FromArgb(11, 31, 26), Blue = Color.FromArgb(31, 122, 83), Green = Color.FromArgb(31, 122, 83), Red = Color.FromArgb(190, 18, 60), Slate = Color.FromArgb(72, 91, 81), Border = Color.FromArgb(218, 226, 221);
        /// <summary>
        /// Both fields start as placeholder instances and are replaced in Build by the controls
        /// actually placed in the layout.
        /// </summary>
        DataGridView grid = new DataGridView();
        Label summary = new Label();

        public CriticalStockForm()
        {
            Text = "Kritik Stok Alarm Listesi"; Width = 1120; Height = 680; StartPosition = FormStartPosition.CenterParent; BackColor = Bg;
            Build(); LoadData();
        }

        void Build()
        {
            // Rows: a 64px title, a 58px toolbar, the grid taking the remaining height, and a 54px
            // summary strip.
            TableLayoutPanel main = new TableLayoutPanel { Dock = DockStyle.Fill, RowCount = 4, Padding = new Padding(16), BackColor = Bg };
            main.RowStyles.Add(new RowStyle(SizeType.Absolute, 64));
            main.RowStyles.Add(new RowStyle(SizeType.Absolute, 58));
            main.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            main.RowStyles.Add(new RowStyle(SizeType.Absolute, 54));
            Controls.Add(main);
            main.Controls.Add(new Label { Text = "Kritik Stok Alarm Merkezi", Dock = DockStyle.Fill, Font = new Font("Segoe UI", 19, FontStyle.Bold), ForeColor = Navy, TextAlign = ContentAlignment.MiddleLeft }, 0, 0);

            FlowLayoutPanel top = new FlowLayoutPanel { Dock = DockStyle.Fill, BackColor = Color.White, Padding = new Padding(8) };
            Button refreshBtn = Btn("Yenile", Blue); refreshBtn.Click += (_, _) => LoadData();
            Button detailBtn = Btn("Ürün Detayı", Navy); detailBtn.Click += (_, _) => OpenDetail();
            top.Controls.Add(refreshBtn); top.Controls.Add(detailBtn);
            top.Controls.Add(new Label { Text = "Minimum stok seviyesine düşen ürünler listelenir. Çift tıklayınca detay açılır.", AutoSize = true, Padding = new Padding(16, 10, 0, 0), Font = new Font("Segoe UI", 10, FontStyle.Bold), ForeColor = Slate });
            main.Controls.Add(top, 0, 1);

            grid = Grid();
            grid.CellDoubleClick += (_, _) => OpenDetail();
            main.Controls.Add(grid, 0, 2);

            summary = new Label { Dock = DockStyle.Fill, BackColor = Color.White, ForeColor = Slate, Font = new Font("Segoe UI", 10, FontStyle.Bold), Padding = new Padding(12), TextAlign = ContentAlignment.MiddleLeft };
            main.Controls.Add(summary, 0, 3);
        }

        void LoadData()
        {
            // The column aliases are what the rest of the form reads by name (SelectedBarcode
            // looks up "Barkod"), so renaming an alias breaks selection. The <= test includes
            // products exactly at their minimum: stock 5 with minimum 5 is listed.
            grid.DataSource = Db.Table("SELECT barcode Barkod, name Ürün, category Kategori, group_name Grup, stock Stok, min_stock 'Minimum Stok', price Fiyat FROM products WHERE active=1 AND stock<=min_stock ORDER BY stock ASC, name ASC");
            // Grid sets AllowUserToAddRows to false, so no blank new-row line is counted and this
            // equals the number of products returned.
            int count = grid.Rows.Count;
            summary.Text = "Kritik stokta görünen ürün sayısı: " + count;
        }

        /// <summary>
        /// Returns 1 and the barcode when the current row has a non-null Barkod value, otherwise 0
        /// and an empty string; callers treat anything &lt;= 0 as no selection.
        /// </summary>
        int SelectedBarcode(out string barcode)
        {
            barcode = "";
            // CurrentRow is null when the grid is empty, for example when no product is at or
            // below its minimum.
            if (grid.CurrentRow == null || grid.CurrentRow.Cells["Barkod"].Value == null) return 0;
            barcode = Convert.ToString(grid.CurrentRow.Cells["Barkod"].Value) ?? "";
            return 1;
        }

        void OpenDetail()
        {
            if (SelectedBarcode(out string barcode) <= 0) { MessageBox.Show("Ürün seçin."); return; }
            // The product is re-read by barcode instead of using grid values; if no row matches,
            // the method returns without a message.
            DataTable p = Db.Table("SELECT * FROM products WHERE barcode='" + Esc(barcode) + "' LIMIT 1");
            if (p.Rows.Count == 0) return;
            DataRow r = p.Rows[0];
            using Form f = new Form { Text = "Kritik Stok Ürün Detayı", StartPosition = FormStartPosition.CenterParent, Width = 760, Height = 460, BackColor = Bg };
            // Dialog rows: the product name as a 62px header, the field table, and a 60px button
            // bar.
            TableLayoutPanel main = new TableLayoutPanel { Dock = DockStyle.Fill, RowCount = 3, Padding = new Padding(16), BackColor = Bg };
            main.RowStyles.Add(new RowStyle(SizeType.Absolute, 62));
            main.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            main.RowStyles.Add(new RowStyle(SizeType.Absolute, 60));
            f.Controls.Add(main);
            main.Controls.Add(new Label { Text = Convert.ToString(r["name"]), Dock = DockStyle.Fill, Font = new Font("Segoe UI", 18, FontStyle.Bold), ForeColor = Navy, TextAlign = ContentAlignment.MiddleLeft }, 0, 0);

            TableLayoutPanel form = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 4, Padding = new Padding(14), BackColor = Color.White };
            for (int i = 0; i < 6; i++) form.RowStyles.Add(new RowStyle(SizeType.Absolute, 44));
            form.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 120));
            form.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
            form.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 120));
            form.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
            main.Controls.Add(form, 0, 1);
            // Stock and minimum are shown with "N2" in the Turkish format ("1.200,50"), the one the
            // save handler parses back.
            CultureInfo tr = CultureInfo.GetCultureInfo("tr-TR");
            TextBox stock = Input(Convert.ToDecimal(r["stock"]).ToString("N2", tr)), min = Input(Convert.ToDecimal(r["min_stock"]).ToString("N2", tr));
            AddRow(form, 0, "Barkod", Read(Convert.ToString(r["barcode"])), "Kategori", Read(Convert.ToString(r["category"])));
            AddRow(form, 1, "Grup", Read(Convert.ToString(r["group_name"])), "Fiyat", Read(Convert.ToDecimal(r["price"]).ToString("N2")));
            AddRow(form, 2, "Mevcut Stok", stock, "Minimum Stok", min);
            // Durum is worked out once from the values loaded at open time and does not change
            // while the boxes are edited. VAT is shown with no decimals and a leading percent
            // sign, so 18 becomes "%18".
            AddRow(form, 3, "Durum", Read(Convert.ToDecimal(r["stock"]) <= Convert.ToDecimal(r["min_stock"]) ? "Kritik" : "Normal"), "KDV", Read("%" + Convert.ToDecimal(r["vat"]).ToString("N0")));

            // With right-to-left flow the first control added, Kapat, sits at the right edge and
            // the save button appears to its left.
            FlowLayoutPanel actions = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.RightToLeft, BackColor = Bg };
            Button close = Btn("Kapat", Slate); close.Click += (_, _) => f.Close();
            Button save = Btn("Stok Güncelle", Green);
            save.Click += (_, _) =>
            {
                // A text with a comma drops its group dots ("1.200,00"); otherwise dots are turned
                // into commas, so "2.5" and "2,5" both give 2.5, the comma being the decimal mark.
                // Text that still fails to parse, or an empty box, stops here with nothing written.
                decimal? Parse(string t) => decimal.TryParse(t.Contains(',') ? t.Replace(".", "") : t.Replace(".", ","), NumberStyles.Number, tr, out decimal v) ? v : null;
                if (Parse(stock.Text) is not decimal s || Parse(min.Text) is not decimal mn) { MessageBox.Show("Geçerli stok ve minimum değeri girin."); return; }
                // Values are formatted with the invariant culture so the SQL always receives a dot
                // decimal, e.g. 1200.5 rather than "1.200,5". The barcode is the one captured when
                // the dialog opened.
                Db.Execute($"UPDATE products SET stock={s.ToString(CultureInfo.InvariantCulture)}, min_stock={mn.ToString(CultureInfo.InvariantCulture)} WHERE barcode='{Esc(barcode)}'");
                // Reloading the list drops a product whose new stock is above its new minimum, and
                // the summary count falls with it.
                LoadData(); f.Close(); MessageBox.Show("Stok bilgisi güncellendi.");
            };
            actions.Controls.Add(close); actions.Controls.Add(save);
            main.Controls.Add(actions, 0, 2);
            // ShowDialog blocks until the dialog closes; the using declaration then disposes it.
            f.ShowDialog(this);
        }

        /// <summary>
        /// Turns null into an empty string and doubles every single quote, so a'b becomes a''b and
        /// stays inside the quoted SQL literal.
        /// </summary>
        string Esc(string v) => (v ?? "").Replace("'", "''");
        TextBox Input(string t) => new TextBox { Text = t, Dock = DockStyle.Fill, Font = new Font("Segoe UI", 10), Margin = new Padding(6) };
        TextBox Read(string t) => new TextBox { Text = t ?? "", Dock = DockStyle.Fill, ReadOnly = true, BackColor = Color.FromArgb(238, 243, 240), Font = new Font("Segoe UI", 10), Margin = new Padding(6) };
        /// <summary>
        /// Puts two label/control pairs on one row: labels in columns 0 and 2, controls in columns
        /// 1 and 3.
        /// </summary>
        void AddRow(TableLayoutPanel f, int row, string l1, Control c1, string l2, Control c2) { f.Controls.Add(L(l1), 0, row); f.Controls.Add(c1, 1, row); f.Controls.Add(L(l2), 2, row); f.Controls.Add(c2, 3, row); }
        Label L(string t) => new Label { Text = t, Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleRight, ForeColor = Navy, Font = new Font("Segoe UI", 10, FontStyle.Bold) };
        Button Btn(string t, Color c) { var b = new Button { Text = t, Width = 145, Height = 40, BackColor = c, ForeColor = Color.White, FlatStyle = FlatStyle.Flat, Font = new Font("Segoe UI", 9, FontStyle.Bold), Margin = new Padding(5) }; b.FlatAppearance.BorderSize = 0; return b; }
        /// <summary>
        /// Read-only, single, full-row selection keeps CurrentRow on the row the user clicked,
        /// which SelectedBarcode relies on.
        /// </summary>
        DataGridView Grid() => new DataGridView { Dock = DockStyle.Fill, AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill, ReadOnly = true, AllowUserToAddRows = false, BackgroundColor = Color.White, SelectionMode = DataGridViewSelectionMode.FullRowSelect, MultiSelect = false, EnableHeadersVisualStyles = false, ColumnHeadersDefaultCellStyle = { BackColor = Navy, ForeColor = Color.White, Font = new Font("Segoe UI", 9, FontStyle.Bold) }, RowTemplate = { Height = 34 } };
    }
}
