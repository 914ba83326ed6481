/*
 * Manages the quick-sale groups that feed the sale screen's tabs, and the products linked to each.
 * Choosing a group row fills the name and order boxes and reloads the linked grid for that group.
 * The searchable product grid feeds Link, which adds the chosen product to the selected group;
 * Unlink removes a link row by its own id. Every write is followed by a reload of the grid it
 * changed.
 */
using System;

namespace ZenmeDex
{
    public class FastSaleGroupPage : ListPage
    {
        TextBox groupName, search;
        /// <summary>
        /// Holds the group's sort_order; Maximum 999 keeps the typed order between 0 and 999.
        /// </summary>
        NumericUpDown order = new NumericUpDown { Dock = DockStyle.Fill, Maximum = 999, Font = new Font("Segoe UI", 10), Margin = new Padding(5) };
        Label current = new Label { Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft, Font = new Font("Segoe UI", 10, FontStyle.Bold) };
        DataGridView groups = new DataGridView(), products = new DataGridView(), linked = new DataGridView();

        public FastSaleGroupPage()
        {
            Tag = "Hızlı Reyon";
            var card = Card(); Controls.Add(card);
            var l = new TableLayoutPanel { Dock = DockStyle.Fill, RowCount = 3 };
            l.RowStyles.Add(new RowStyle(SizeType.Absolute, 58)); l.RowStyles.Add(new RowStyle(SizeType.Percent, 100)); l.RowStyles.Add(new RowStyle(SizeType.Absolute, 70));
            card.Controls.Add(l);
            l.Controls.Add(Title("Hızlı Satış Reyonları"), 0, 0);

            var mid = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 2 };
            mid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50)); mid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
            mid.RowStyles.Add(new RowStyle(SizeType.Percent, 50)); mid.RowStyles.Add(new RowStyle(SizeType.Percent, 50));
            l.Controls.Add(mid, 0, 1);
            groupName = Input("Reyon adı"); current.ForeColor = SubText;
            // Each keystroke reruns the product query, so the list narrows as the user types.
            search = Input("Barkod / ürün ara"); search.TextChanged += (_, _) => LoadProducts();
            var groupBox = Section("Reyonlar", Row(groupName, order, Act("Ekle", Accent, AddGroup), Act("Güncelle", Blue, UpdateGroup), Act("Pasifleştir", RedBg, PassiveGroup)), groups);
            mid.Controls.Add(groupBox, 0, 0); mid.SetRowSpan(groupBox, 2);
            mid.Controls.Add(Section("Ürünler", Row(search, Act("Reyona Ekle", Accent, Link)), products), 1, 0);
            mid.Controls.Add(Section("Reyondaki Ürünler", Row(current, Act("Reyondan Çıkar", RedBg, Unlink)), linked), 1, 1);
            l.Controls.Add(InfoBox("Satış ekranındaki beş liste sırayla ilk beş aktif reyonu gösterir; yalnız Hızlı işaretli ürünler çıkar."), 0, 2);
            groups.SelectionChanged += (_, _) => ShowGroup();
            LoadGroups(); LoadProducts();
        }

        /// <summary>
        /// Active groups sort first, then by sort_order and name, so a deactivated group moves to
        /// the bottom rather than disappearing; keep is handed to Select after the reload.
        /// </summary>
        void LoadGroups(int keep = 0) { groups.DataSource = Db.Table("SELECT id, name Reyon, sort_order Sıra, active Aktif FROM fast_sale_groups ORDER BY active DESC, sort_order, name"); Select(groups, keep); }
        /// <summary>
        /// The trimmed search text is wrapped in % on both sides and matched against barcode or
        /// name; an empty box matches every active product.
        /// </summary>
        void LoadProducts() => products.DataSource = Query("SELECT barcode Barkod, name Ürün, category Kategori, price Satış, fast Hızlı FROM products WHERE active=1 AND (barcode LIKE @q OR name LIKE @q) ORDER BY name", ("@q", "%" + search.Text.Trim() + "%"));
        /// <summary>
        /// gp.id is the link row's own id, which Unlink reads back.
        /// </summary>
        void LoadLinked() => linked.DataSource = Query("SELECT gp.id, p.barcode Barkod, p.name Ürün, p.price Satış FROM fast_sale_group_products gp JOIN products p ON p.barcode=gp.product_barcode WHERE gp.group_id=@g ORDER BY gp.sort_order, gp.id", ("@g", Id(groups)));

        void ShowGroup()
        {
            var r = groups.CurrentRow;
            // With no current row the edit boxes keep their last values and only the caption
            // changes.
            if (r != null) { groupName.Text = Convert.ToString(r.Cells["Reyon"].Value); order.Value = Convert.ToDecimal(r.Cells["Sıra"].Value); }
            current.Text = r == null ? "Reyon seçin." : "Seçili reyon: " + r.Cells["Reyon"].Value;
            LoadLinked();
        }

        /// <summary>
        /// A blank name adds nothing. OR IGNORE lets SQLite skip an insert that breaks a table
        /// constraint without raising an error.
        /// </summary>
        void AddGroup() { if (groupName.Text.Trim() == "") return; LoadGroups((int)Run("INSERT OR IGNORE INTO fast_sale_groups(name,sort_order,active) VALUES(@n,@o,1)", ("@n", groupName.Text.Trim()), ("@o", (int)order.Value))); }
        /// <summary>
        /// OR IGNORE skips an update that breaks a constraint without an error, and the reloaded
        /// grid then shows the old values.
        /// </summary>
        void UpdateGroup() { int id = Id(groups); if (id == 0 || groupName.Text.Trim() == "") return; Run("UPDATE OR IGNORE fast_sale_groups SET name=@n, sort_order=@o WHERE id=@id", ("@n", groupName.Text.Trim()), ("@o", (int)order.Value), ("@id", id)); LoadGroups(id); }
        /// <summary>
        /// Only the active flag is cleared. The row and its product links stay, and the sale tabs,
        /// which read only active groups, no longer show it.
        /// </summary>
        void PassiveGroup() { int id = Id(groups); if (id == 0) return; Run("UPDATE fast_sale_groups SET active=0 WHERE id=@id", ("@id", id)); LoadGroups(id); }

        // A product is linked once per group: a second add of the same product changes nothing.
        void Link()
        {
            int id = Id(groups); string barcode = products.CurrentRow == null ? "" : Convert.ToString(products.CurrentRow.Cells["Barkod"].Value);
            if (id == 0 || barcode == "") return;
            Run("INSERT INTO fast_sale_group_products(group_id,product_barcode) SELECT @g,@b WHERE NOT EXISTS(SELECT 1 FROM fast_sale_group_products WHERE group_id=@g AND product_barcode=@b)", ("@g", id), ("@b", barcode));
            LoadLinked();
        }
        /// <summary>
        /// Removes only the link row; the product itself is untouched.
        /// </summary>
        void Unlink() { int id = Id(linked); if (id == 0) return; Run("DELETE FROM fast_sale_group_products WHERE id=@id", ("@id", id)); LoadLinked(); }
    }
}
