/*
 * Offers two backup actions from one small window: a full copy of the database file into a
 * timestamped file under a backups folder in Db.DataDir, and a separate local-products snapshot
 * requested through Db.BackupLocalProductsSnapshot. The first button calls Backup and the second
 * runs an inline handler. Each action reports its outcome in a message box.
 */
#nullable disable
using System;
using System.Drawing;
using System.IO;
using System.Windows.Forms;

namespace ZenmeDex
{
    public class BackupMaintenanceForm : Form
    {
        public BackupMaintenanceForm()
        {
            Text = "Yedekleme / Bakım"; Width = 620; Height = 390; StartPosition = FormStartPosition.CenterParent;
            BackColor = Color.FromArgb(238, 245, 252);

            // Rows: a 58px title, the explanatory text taking all remaining height, and two fixed
            // 60px button rows, so resizing the window only stretches the text area.
            TableLayoutPanel layout = new TableLayoutPanel { Dock = DockStyle.Fill, RowCount = 4, Padding = new Padding(20) };
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 58));
            layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 60));
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 60));
            Controls.Add(layout);

            layout.Controls.Add(new Label { Text = "Veritabanı Yedekleme", Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft, Font = new Font("Segoe UI", 18, FontStyle.Bold), ForeColor = Color.FromArgb(15, 37, 76) }, 0, 0);
            Label info = new Label { Dock = DockStyle.Fill, Text = "Tam veritabanı yedeği alabilir veya yalnızca bu bilgisayarda müşterinin kendi oluşturduğu yerel ürünleri JSON olarak ayrıca yedekleyebilirsiniz. Buluttan indirilen ana ürün havuzu yerel ürün yedeğine dahil edilmez.", Font = new Font("Segoe UI", 11, FontStyle.Bold), ForeColor = Color.FromArgb(72, 91, 81), TextAlign = ContentAlignment.MiddleLeft };
            layout.Controls.Add(info, 0, 1);

            Button btn = new Button { Text = "VERİTABANI YEDEK AL", Dock = DockStyle.Fill, BackColor = Color.FromArgb(34, 197, 94), ForeColor = Color.White, FlatStyle = FlatStyle.Flat, Font = new Font("Segoe UI", 12, FontStyle.Bold) };
            btn.FlatAppearance.BorderSize = 0;
            btn.Click += (_, _) => Backup();
            layout.Controls.Add(btn, 0, 2);

            Button localBtn = new Button { Text = "YEREL ÜRÜNLERİ AYRI YEDEKLE", Dock = DockStyle.Fill, BackColor = Color.FromArgb(31, 122, 83), ForeColor = Color.White, FlatStyle = FlatStyle.Flat, Font = new Font("Segoe UI", 12, FontStyle.Bold) };
            localBtn.FlatAppearance.BorderSize = 0;
            localBtn.Click += (_, _) =>
            {
                // A null, empty or whitespace-only return is treated as failure; any other string
                // is shown to the user as the written path.
                string path = Db.BackupLocalProductsSnapshot(true);
                MessageBox.Show(string.IsNullOrWhiteSpace(path) ? "Yerel ürün yedeği oluşturulamadı." : "Yerel ürün yedeği oluşturuldu:\n" + path);
            };
            layout.Controls.Add(localBtn, 0, 3);
        }

        /// <summary>
        /// Copies the file at Db.DbPath into the backups folder.
        /// </summary>
        void Backup()
        {
            // Any exception from creating the folder or copying lands in the catch, which shows
            // its message instead of letting it escape the click handler.
            try
            {
                // CreateDirectory returns without error when the folder already exists, so it can
                // run before every backup.
                Directory.CreateDirectory(Path.Combine(Db.DataDir, "backups"));
                // The stamp has one-second resolution and sorts chronologically; two backups in
                // the same second get the same name, and the overwrite flag on File.Copy lets the
                // later copy replace the earlier one instead of throwing.
                string path = Path.Combine(Db.DataDir, "backups", "backup_" + DateTime.Now.ToString("yyyyMMdd_HHmmss") + ".db");
                File.Copy(Db.DbPath, path, true);
                MessageBox.Show("Yedek alındı:\n" + path);
            }
            catch (Exception ex) { MessageBox.Show("Yedek alınamadı:\n" + ex.Message); }
        }
    }
}
