/*
 * Shows a window that compares the installed program version with the version reported by the
 * update server and lets the user check for or install an update. Build lays out four rows: a
 * header, two version cards, a notes box and a button bar. It stores the value labels and buttons
 * in fields that CheckOnly later rewrites. Kontrol Et runs CheckOnly, which only fetches update
 * info and displays it. Kontrol Et ve Kur hands the whole check-and-install step to
 * AutoUpdater.CheckAsync.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace ZenmeDex
{
    public class UpdateCenterForm : Form
    {
        /// <summary>
        /// Build replaces these instances: current and remote become the value labels returned by
        /// Card, and check and install become styled buttons.
        /// </summary>
        private Label current = new Label();
        private Label remote = new Label();
        private TextBox notes = new TextBox();
        private Button check = new Button();
        private Button install = new Button();

        public UpdateCenterForm()
        {
            Text = "SYMENEX POS Güncelleme Merkezi";
            Width = 760;
            Height = 520;
            StartPosition = FormStartPosition.CenterParent;
            BackColor = Color.FromArgb(238, 245, 252);
            Build();
        }

        private void Build()
        {
            // Row heights are 92 px for the header, 94 px for the version cards, all remaining
            // height for the notes box, and 64 px for the button bar.
            TableLayoutPanel root = new TableLayoutPanel { Dock = DockStyle.Fill, RowCount = 4, Padding = new Padding(20), BackColor = BackColor };
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 92));
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 94));
            root.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 64));
            Controls.Add(root);

            Panel header = new Panel { Dock = DockStyle.Fill, BackColor = Color.FromArgb(15, 37, 76), Padding = new Padding(18) };
            header.Controls.Add(new Label { Text = "Güvenli Program Güncelleme Merkezi", Dock = DockStyle.Top, Height = 34, ForeColor = Color.White, Font = new Font("Segoe UI", 18, FontStyle.Bold) });
            header.Controls.Add(new Label { Text = "Program dosyaları yenilenir; stok, satış, cari, lisans, ayar ve görseller korunur.", Dock = DockStyle.Bottom, Height = 28, ForeColor = Color.FromArgb(191, 219, 254), Font = new Font("Segoe UI", 9, FontStyle.Bold) });
            root.Controls.Add(header, 0, 0);

            TableLayoutPanel versions = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, BackColor = BackColor, Padding = new Padding(0, 14, 0, 4) };
            versions.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
            versions.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
            root.Controls.Add(versions, 0, 1);
            // Card returns the value label rather than its panel, so the panel is placed in the
            // grid through label.Parent. CheckOnly later passes the current label's text to
            // IsNewerVersion as the installed version.
            current = Card("Mevcut Sürüm", AutoUpdater.CurrentVersion());
            remote = Card("Sunucu Sürümü", "Kontrol edilmedi");
            versions.Controls.Add(current.Parent, 0, 0);
            versions.Controls.Add(remote.Parent, 1, 0);

            notes.Multiline = true;
            notes.ReadOnly = true;
            notes.Dock = DockStyle.Fill;
            notes.Font = new Font("Segoe UI", 10, FontStyle.Bold);
            notes.ScrollBars = ScrollBars.Vertical;
            // The initial text shows Db.DataDir so the user can see which folder is kept.
            // CheckOnly replaces this text with the server's notes or an error message.
            notes.Text = "Güncelleme kontrolü yapıldığında notlar burada görünür.\r\n\r\nAktif veri klasörü:\r\n" + Db.DataDir + "\r\n\r\nKorunan veriler:\r\n- symenex_pos_ultra.db\r\n- product_images\r\n- config / lisans / ayarlar\r\n- Güncelleme öncesi otomatik yedek";
            root.Controls.Add(notes, 0, 2);

            TableLayoutPanel buttons = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 4, BackColor = BackColor };
            // The 100 percent first column holds an empty label that takes up the spare width,
            // which pushes the three fixed-width buttons to the right edge.
            buttons.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            buttons.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 160));
            buttons.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 180));
            buttons.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 130));
            root.Controls.Add(buttons, 0, 3);
            check = B("Kontrol Et", Color.FromArgb(14, 165, 233)); check.Click += async (_, _) => await CheckOnly();
            // This handler leaves both buttons enabled while AutoUpdater.CheckAsync runs; only
            // CheckOnly toggles them.
            install = B("Kontrol Et ve Kur", Color.FromArgb(34, 197, 94)); install.Click += async (_, _) => await AutoUpdater.CheckAsync(false);
            Button close = B("Kapat", Color.FromArgb(72, 91, 81)); close.Click += (_, _) => Close();
            buttons.Controls.Add(new Label(), 0, 0); buttons.Controls.Add(check, 1, 0); buttons.Controls.Add(install, 2, 0); buttons.Controls.Add(close, 3, 0);
        }

        /// <summary>
        /// Builds a white card with a small title and a large value label, and returns the value
        /// label so callers can change its text later. The border is redrawn on each Paint of the
        /// panel.
        /// </summary>
        private Label Card(string title, string value)
        {
            Panel panel = new Panel { Dock = DockStyle.Fill, BackColor = Color.White, Padding = new Padding(14), Margin = new Padding(0, 0, 12, 0) };
            panel.Paint += (_, e) => ControlPaint.DrawBorder(e.Graphics, panel.ClientRectangle, Color.FromArgb(205, 220, 235), ButtonBorderStyle.Solid);
            panel.Controls.Add(new Label { Text = title, Dock = DockStyle.Top, Height = 24, ForeColor = Color.FromArgb(72, 91, 81), Font = new Font("Segoe UI", 9, FontStyle.Bold) });
            Label label = new Label { Text = value, Dock = DockStyle.Fill, ForeColor = Color.FromArgb(8, 23, 44), Font = new Font("Segoe UI", 18, FontStyle.Bold), TextAlign = ContentAlignment.MiddleLeft };
            panel.Controls.Add(label);
            return label;
        }

        /// <summary>
        /// Creates a flat, borderless button that fills its grid cell, with bold white text on the
        /// given color and a 6 px margin for spacing between neighbours.
        /// </summary>
        private Button B(string text, Color color)
        {
            Button b = new Button { Text = text, Dock = DockStyle.Fill, BackColor = color, ForeColor = Color.White };
            b.FlatStyle = FlatStyle.Flat;
            b.Font = new Font("Segoe UI", 10, FontStyle.Bold);
            b.Margin = new Padding(6);
            b.Cursor = Cursors.Hand;
            b.FlatAppearance.BorderSize = 0;
            return b;
        }

        private async System.Threading.Tasks.Task CheckOnly()
        {
            try
            {
                // Both buttons stay disabled while the request runs. The finally block re-enables
                // them after a result, an early return or an exception.
                check.Enabled = false; install.Enabled = false;
                remote.Text = "Kontrol ediliyor...";
                var info = await AutoUpdater.GetUpdateInfoAsync();
                // A missing response, a failed response, a false update flag and a blank version
                // are all reported the same way, as no update.
                if (info is null || !info.Ok || !info.HasUpdate || string.IsNullOrWhiteSpace(info.Version))
                {
                    remote.Text = "Güncelleme yok";
                    notes.Text = "Sunucuda aktif masaüstü program güncellemesi bulunamadı.";
                    return;
                }
                // Compares the server version with the current label's text, which Build filled
                // from AutoUpdater.CurrentVersion().
                bool newer = AutoUpdater.IsNewerVersion(info.Version, current.Text);
                // For example, version 2.4.0 with ForceUpdate set is shown as 2.4.0 / Zorunlu.
                remote.Text = info.Version + (info.ForceUpdate ? " / Zorunlu" : "");
                // The notes are built from the optional title, then the server notes or a default
                // line, then the newer or not-newer status, then the SHA256 value or a marker that
                // none was supplied.
                notes.Text = (string.IsNullOrWhiteSpace(info.Title) ? "" : info.Title + "\r\n\r\n") +
                    (string.IsNullOrWhiteSpace(info.Notes) ? "Güncelleme notu girilmemiş." : info.Notes) +
                    "\r\n\r\nDurum: " + (newer ? "Yeni sürüm kurulabilir." : "Bu sürüm zaten kurulu veya daha eski.") +
                    "\r\nDosya dogrulama: " + (string.IsNullOrWhiteSpace(info.Sha256) ? "SHA256 yok" : info.Sha256);
            }
            catch (Exception ex) { remote.Text = "Hata"; notes.Text = ex.Message; }
            finally { check.Enabled = true; install.Enabled = true; }
        }
    }
}
