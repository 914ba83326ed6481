/*
 * A start page that shows five figures for today and for the shop, read once when the page is
 * built, above six buttons that run the navigation actions passed in. The figures are not
 * refreshed after construction; a new page instance reads them again.
 */
using System;

namespace ZenmeDex
{
    public class DashboardPage : PageBase
    {
        public DashboardPage(Action openSale, Action openProducts, Action openCustomers, Action openReports, Action openBackup, Action openSettings)
        {
            Tag = "Ana Panel";
            var card = Card(); Controls.Add(card);
            var l = new TableLayoutPanel { Dock = DockStyle.Fill, RowCount = 4 };
            l.RowStyles.Add(new RowStyle(SizeType.Absolute, 58)); l.RowStyles.Add(new RowStyle(SizeType.Absolute, 130)); l.RowStyles.Add(new RowStyle(SizeType.Percent, 100)); l.RowStyles.Add(new RowStyle(SizeType.Absolute, 70));
            card.Controls.Add(l);
            l.Controls.Add(Title("Günün Özeti - " + DateTime.Today.ToString("dd.MM.yyyy")), 0, 0);

            // Today's figures leave cancelled sales out, as ReportsPage does; critical stock counts
            // the active products at or under their minimum, as CriticalStockForm lists them.
            const string today = "FROM sales WHERE status<>'cancelled' AND date(created_at)=date('now','localtime')";
            // Five equal 20% columns, one per figure, filled left to right in the order below.
            var stats = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 5, BackColor = Soft, Padding = new Padding(8) };
            for (int i = 0; i < 5; i++) stats.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 20));
            // IFNULL turns a day without sales, whose sum is NULL, into 0; N2 gives two decimals
            // with the current culture's separators.
            stats.Controls.Add(Stat("Bugünkü Ciro", Db.ScalarDecimal("SELECT IFNULL(SUM(total),0) " + today).ToString("N2"), "₺", Green), 0, 0);
            stats.Controls.Add(Stat("Bugünkü Satış", Db.ScalarInt("SELECT COUNT(*) " + today).ToString(), "fiş", Purple), 1, 0);
            stats.Controls.Add(Stat("Aktif Ürün", Db.ScalarInt("SELECT COUNT(*) FROM products WHERE active=1").ToString(), "ürün", Sky), 2, 0);
            stats.Controls.Add(Stat("Kritik Stok", Db.ScalarInt("SELECT COUNT(*) FROM products WHERE active=1 AND stock<=min_stock").ToString(), "ürün", Red), 3, 0);
            // The balance sums every customer, active or not.
            stats.Controls.Add(Stat("Cari Bakiye", Db.ScalarDecimal("SELECT IFNULL(SUM(balance),0) FROM customers").ToString("N2"), "₺", Orange), 4, 0);
            l.Controls.Add(stats, 0, 1);

            // The top padding separates the tiles from the figures row above.
            var tiles = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 3, RowCount = 2, Padding = new Padding(0, 8, 0, 0) };
            for (int i = 0; i < 3; i++) tiles.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 33.33f));
            for (int i = 0; i < 2; i++) tiles.RowStyles.Add(new RowStyle(SizeType.Percent, 50));
            // Six tiles in a 3-by-2 grid, filled row by row in array order, so the first three
            // form the top row.
            foreach (var (text, color, action) in new (string, Color, Action)[] { ("Hızlı Satış", Accent, openSale), ("Ürünler", Blue, openProducts), ("Cari Hesap", Purple, openCustomers), ("Raporlar", Orange, openReports), ("Yedekleme", Teal, openBackup), ("Ayarlar", Dark, openSettings) })
            {
                var b = Btn(text, color); b.Dock = DockStyle.Fill; b.Margin = new Padding(8); b.Font = new Font("Segoe UI", 16, FontStyle.Bold); b.Click += (_, _) => action();
                tiles.Controls.Add(b);
            }
            l.Controls.Add(tiles, 0, 2);
            l.Controls.Add(InfoBox("İptal edilen satışlar ciroya katılmaz. Kritik stok: minimumuna inmiş aktif ürün."), 0, 3);
        }

        /// <summary>
        /// One figure card, with the title, value and unit stacked at fixed offsets; only the unit
        /// takes the card's color.
        /// </summary>
        Control Stat(string title, string value, string unit, Color color)
        {
            var p = new Panel { Dock = DockStyle.Fill, BackColor = Color.White, Margin = new Padding(5), Padding = new Padding(12) };
            p.Paint += (_, e) => ControlPaint.DrawBorder(e.Graphics, p.ClientRectangle, Border, ButtonBorderStyle.Solid);
            p.Controls.Add(new Label { Text = title, AutoSize = true, Left = 16, Top = 12, ForeColor = Slate, Font = new Font("Segoe UI", 9, FontStyle.Bold) });
            p.Controls.Add(new Label { Text = value, AutoSize = true, Left = 16, Top = 40, ForeColor = Navy, Font = new Font("Segoe UI", 14, FontStyle.Bold) });
            p.Controls.Add(new Label { Text = unit, AutoSize = true, Left = 18, Top = 78, ForeColor = color, Font = new Font("Segoe UI", 8, FontStyle.Bold) });
            return p;
        }
    }
}
