/*
 * Builds the application's main window as a two-column shell. The left column is a sidebar of
 * navigation menus. The right column holds a top bar (page title, live clock and shortcut buttons)
 * above a content panel that shows one page at a time. Each menu entry first calls
 * LicenseGuard.Check with its title. It then highlights itself through SetActiveNav and either
 * swaps the page in the content panel via ShowPage or opens a modal dialog. The label, menu and
 * content fields are replaced during Build, so the timer and ShowPage depend on Build having run
 * first in the constructor. The sale screen is a single owned window that is reused until it
 * closes, and the sidebar width follows the window width on every resize.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace ZenmeDex
{
    public class MainForm : Form
    {
        /// <summary>
        /// Theme colours are copied into fields once, when the form is constructed, and the
        /// builders below read these copies.
        /// </summary>
        Color AppBg = Theme.Current.AppBg;
        /// <summary>
        /// SideBottom is Navy darkened per channel by 10, 20 and 25, clamped at 0. For example,
        /// Navy (20, 40, 60) gives (10, 20, 35), and a green channel of 15 would clamp to 0.
        /// </summary>
        Color SideTop = Theme.Current.Navy, SideBottom = Color.FromArgb(Math.Max(Theme.Current.Navy.R - 10, 0), Math.Max(Theme.Current.Navy.G - 20, 0), Math.Max(Theme.Current.Navy.B - 25, 0));
        /// <summary>
        /// Teal and Muted are fixed colours; the rest come from the current theme.
        /// </summary>
        Color Navy = Theme.Current.Navy, Navy2 = Theme.Current.Navy2, Blue = Theme.Current.Blue, Green = Theme.Current.Green, Amber = Theme.Current.Amber, Teal = Color.FromArgb(52, 128, 96), Purple = Theme.Current.Purple, Red = Theme.Current.Red, Slate = Theme.Current.Slate, Muted = Color.FromArgb(101, 116, 108), Border = Theme.Current.Border, CardBg = Theme.Current.CardBg;

        /// <summary>
        /// These initial instances only keep the fields non-null before Build. Build and
        /// BuildTopbar replace them with the controls actually placed on screen, so later code must
        /// read the fields rather than hold earlier references.
        /// </summary>
        Panel content = new Panel();
        Label title = new Label();
        Label sub = new Label();
        Label clock = new Label();
        FlowLayoutPanel nav = new FlowLayoutPanel();
        /// <summary>
        /// The menu button currently drawn as selected. Most menu actions pass it back into
        /// ShowPage, and by then SetActiveNav has already pointed it at the clicked button.
        /// </summary>
        Button? activeNav;
        TableLayoutPanel? shellRoot;
        /// <summary>
        /// Assigned only by BuildLegacySidebar. While it stays null, ShowSidebarSection does
        /// nothing.
        /// </summary>
        Panel? sidebarContext;
        Button? activeSectionButton;
        /// <summary>
        /// A Windows Forms timer raises Tick on the UI thread, so its handler can write the clock
        /// label directly.
        /// </summary>
        System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer();
        /// <summary>
        /// The one sale window. It is reset to null when that window closes, so the next OpenSale
        /// creates a fresh one.
        /// </summary>
        SaleForm? saleWindow;

        public MainForm()
        {
            Text = "SYMENEX POS OTOMASYONU";
            AutoScaleMode = AutoScaleMode.Dpi;
            WindowState = FormWindowState.Maximized;
            MinimumSize = new Size(1024, 650);
            BackColor = AppBg;
            // Build must run before the first ShowPage and before the timer starts, because both
            // write to content, title and clock, which Build creates. The tick lambda reads the
            // clock field at each tick, so it updates the replacement label.
            Build();
            // Resize is hooked only after Build, and Shown also reapplies the layout because the
            // maximized size is final only once the window appears.
            Resize += (_, __) => ApplyResponsiveLayout();
            Shown += (_, __) => ApplyResponsiveLayout();
            // A null button means the initial dashboard is shown with no menu entry highlighted.
            ShowPage(new DashboardPage(OpenSale, OpenProducts, OpenCustomers, OpenReports, OpenBackup, OpenSettings), null);
            timer.Interval = 1000;
            timer.Tick += (_, _) => clock.Text = DateTime.Now.ToString("dd.MM.yyyy HH:mm:ss");
            timer.Start();
            // A second Shown handler starts the update check asynchronously after the window
            // appears, so construction does not wait on it.
            Shown += async (_, __) => await AutoUpdater.CheckAsync(true);
        }

        /// <summary>
        /// Assembles the shell. Column 0 holds the sidebar and column 1 holds a two-row area: the
        /// 100 px top bar above the page content panel.
        /// </summary>
        void Build()
        {
            shellRoot = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 2,
                BackColor = AppBg,
                Margin = new Padding(0),
                Padding = new Padding(0)
            };
            // 286 px is only the starting sidebar width; ApplyResponsiveLayout overwrites it.
            shellRoot.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 286));
            shellRoot.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            Controls.Add(shellRoot);

            // BuildSidebar also assigns the nav field that the menu builders append to.
            shellRoot.Controls.Add(BuildSidebar(), 0, 0);

            var contentArea = new TableLayoutPanel { Dock = DockStyle.Fill, RowCount = 2, Padding = new Padding(18), BackColor = AppBg };
            contentArea.RowStyles.Add(new RowStyle(SizeType.Absolute, 100));
            contentArea.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            shellRoot.Controls.Add(contentArea, 1, 0);
            contentArea.Controls.Add(BuildTopbar(), 0, 0);
            // ShowPage places pages inside this inner panel; the 14 px top padding separates the
            // page from the top bar.
            content = new Panel { Dock = DockStyle.Fill, BackColor = AppBg, Padding = new Padding(0, 14, 0, 0) };
            contentArea.Controls.Add(content, 0, 1);
            // Sets the sidebar width once from the current client size. The Resize and Shown
            // handlers keep it updated afterwards.
            ApplyResponsiveLayout();
        }

        /// <summary>
        /// Picks the sidebar width from the client width: 1500 px or more gives 300, 1250 to 1499
        /// gives 270, anything narrower gives 250. For example, 1366 gives 270 and 1024 gives 250.
        /// It returns without effect until Build has created the shell.
        /// </summary>
        void ApplyResponsiveLayout()
        {
            if (shellRoot == null || shellRoot.ColumnStyles.Count == 0) return;
            var width = ClientSize.Width;
            var sidebarWidth = width >= 1500 ? 300 : width >= 1250 ? 270 : 250;
            shellRoot.ColumnStyles[0].Width = sidebarWidth;
        }

        /// <summary>
        /// Builds the sidebar from four rows: brand (78 px), licence badge (42 px), the scrolling
        /// menu (fills the rest) and a footer (38 px). The menu panel must be assigned to the nav
        /// field before the AddNav and AddNavGroup calls, because they append to that field.
        /// </summary>
        Control BuildSidebar()
        {
            var side = new GradientPanel { Dock = DockStyle.Fill, Color1 = Color.FromArgb(7, 22, 18), Color2 = Color.FromArgb(16, 48, 38), Padding = new Padding(14) };
            var root = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                RowCount = 4,
                BackColor = Color.Transparent
            };
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 78));
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 42));
            root.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 38));
            side.Controls.Add(root);

            var brand = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, BackColor = Color.Transparent };
            brand.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 62));
            brand.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            PictureBox logo = SymenexLogo.PictureBox(PictureBoxSizeMode.Zoom);
            logo.Dock = DockStyle.Fill;
            logo.SizeMode = PictureBoxSizeMode.Zoom;
            brand.Controls.Add(logo, 0, 0);
            brand.Controls.Add(new Label
            {
                Text = "SYMENEX BİLİŞİM\nBARKOD BULUT POS",
                Dock = DockStyle.Fill,
                ForeColor = Color.White,
                Font = new Font("Segoe UI", 11, FontStyle.Bold),
                TextAlign = ContentAlignment.MiddleLeft
            }, 1, 0);
            root.Controls.Add(brand, 0, 0);

            // The badge colour has three cases: green for a usable licence, amber-brown for
            // limited mode, and blue-grey otherwise. The text comes from LicenseBadgeText, whose
            // hard-blocked case shares the blue-grey colour here.
            var licenseBadge = new RoundedPanel
            {
                Dock = DockStyle.Fill,
                BackColor = LicenseGuard.HasUsableLicense() ? Color.FromArgb(16, 92, 70) : LicenseGuard.IsLimitedMode() ? Color.FromArgb(133, 77, 14) : Color.FromArgb(50, 68, 90),
                Radius = 8,
                Margin = new Padding(0, 3, 0, 5)
            };
            licenseBadge.Controls.Add(new Label
            {
                Text = LicenseBadgeText(),
                Dock = DockStyle.Fill,
                ForeColor = Color.White,
                Font = new Font("Segoe UI", 8.5f, FontStyle.Bold),
                TextAlign = ContentAlignment.MiddleCenter
            });
            root.Controls.Add(licenseBadge, 0, 1);

            // Top-down with no wrapping and AutoScroll, so groups stack vertically and a long,
            // expanded menu scrolls instead of overflowing.
            nav = new FlowLayoutPanel
            {
                Dock = DockStyle.Fill,
                FlowDirection = FlowDirection.TopDown,
                WrapContents = false,
                AutoScroll = true,
                BackColor = Color.FromArgb(244, 247, 245),
                Padding = new Padding(8)
            };
            root.Controls.Add(nav, 0, 2);

            // Builds a fresh DashboardPage on each click. By the time this lambda runs,
            // SetActiveNav has already set activeNav to this button.
            AddNav("Ana Panel", "", "⌂", () => ShowPage(new DashboardPage(OpenSale, OpenProducts, OpenCustomers, OpenReports, OpenBackup, OpenSettings), activeNav));
            // Only the sales group starts expanded; the others start collapsed until their header
            // is clicked.
            AddNavGroup("Satış", "₺", true,
                ("Hızlı Satış", "₺", OpenSale),
                ("Satış Geçmişi", "↺", () => ShowPage(new SalesHistoryPage(), activeNav)));
            AddNavGroup("Ürünler ve Stok", "▦", false,
                ("Ürün Listesi", "▦", OpenProducts),
                ("Yeni Ürün", "+", () => ShowPage(new ProductEditPage(), activeNav)),
                ("Kategoriler", "≡", () => ShowPage(new CategoryGroupPage(), activeNav)),
                ("Hızlı Reyon", "★", () => ShowPage(new FastSaleGroupPage(), activeNav)),
                ("Alış Faturası", "↓", () => new PurchaseInvoiceForm().ShowDialog()),
                ("Kritik Stok", "!", () => new CriticalStockForm().ShowDialog()),
                ("Stok Sayımı", "#", () => new StockCountForm().ShowDialog()));
            AddNavGroup("Cari Hesaplar", "●", false,
                ("Müşteriler / Cariler", "●", OpenCustomers));
            AddNavGroup("Raporlar", "▥", false,
                ("Rapor Merkezi", "▥", OpenReports));
            AddNavGroup("Entegrasyonlar", "⚙", false,
                ("Yazar Kasa / GİB", "₺", () => ShowPage(new FiscalSettingsPage(), activeNav)),
                ("Hızlı Mali Kurulum", "⚙", () => new FiscalSetupWizardForm().ShowDialog(this)),
                ("Fiş Tasarımı", "▤", () => new ReceiptDesignerForm().ShowDialog(this)));
            AddNavGroup("Kullanıcılar", "♟", false,
                ("Kullanıcı / Personel", "♟", () => ShowPage(new UsersStaffPage(), activeNav)),
                ("Şifre Değiştir", "●", () => new ChangePasswordForm().ShowDialog(this)));
            AddNavGroup("Ayarlar", "◆", false,
                ("Yedekleme", "□", OpenBackup),
                ("Güncelleme", "↑", () => new UpdateCenterForm().ShowDialog(this)),
                ("Genel Ayarlar", "⚙", OpenSettings));

            root.Controls.Add(new Label
            {
                Text = "© 2026 SYMENEX Bilişim",
                Dock = DockStyle.Fill,
                ForeColor = Color.FromArgb(180, 198, 188),
                TextAlign = ContentAlignment.MiddleCenter,
                Font = new Font("Segoe UI", 8.5f)
            }, 0, 3);

            return side;
        }

        /// <summary>
        /// Builds an alternative sidebar layout. A 68 px rail of icon buttons, one per section,
        /// sits beside the sidebarContext panel. Clicking a section redraws that panel with the
        /// section's entries through ShowSidebarSection. The badge here has a fourth colour for the
        /// hard-blocked state.
        /// </summary>
        Control BuildLegacySidebar()
        {
            var side = new GradientPanel
            {
                Dock = DockStyle.Fill,
                Color1 = Color.FromArgb(7, 22, 18),
                Color2 = Color.FromArgb(16, 48, 38),
                Padding = new Padding(12)
            };
            var root = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                RowCount = 4,
                BackColor = Color.Transparent,
                Margin = new Padding(0)
            };
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 92));
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 38));
            root.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 44));
            side.Controls.Add(root);

            var brand = new Panel { Dock = DockStyle.Fill, BackColor = Color.Transparent, Padding = new Padding(4, 2, 4, 4) };
            var logo = SymenexLogo.PictureBox(PictureBoxSizeMode.Zoom);
            logo.Dock = DockStyle.Top;
            logo.Height = 42;
            brand.Controls.Add(logo);
            brand.Controls.Add(new Label { Text = "BARKOD BULUT POS", Dock = DockStyle.Bottom, Height = 28, ForeColor = Color.White, Font = new Font("Segoe UI", 12.5f, FontStyle.Bold), TextAlign = ContentAlignment.MiddleLeft });
            root.Controls.Add(brand, 0, 0);

            var licenseBadge = new RoundedPanel
            {
                Dock = DockStyle.Fill,
                BackColor = LicenseGuard.HasUsableLicense() ? Color.FromArgb(16, 92, 70) : LicenseGuard.IsLimitedMode() ? Color.FromArgb(133, 77, 14) : LicenseGuard.IsHardBlocked() ? Color.FromArgb(126, 35, 35) : Color.FromArgb(50, 68, 90),
                Radius = 8,
                Padding = new Padding(10, 4, 10, 4),
                Margin = new Padding(2, 1, 2, 5)
            };
            licenseBadge.Controls.Add(new Label
            {
                Text = LicenseBadgeText(),
                Dock = DockStyle.Fill,
                ForeColor = Color.White,
                Font = new Font("Segoe UI", 8.5f, FontStyle.Bold),
                TextAlign = ContentAlignment.MiddleLeft
            });
            root.Controls.Add(licenseBadge, 0, 1);

            var shell = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 2,
                BackColor = Color.Transparent,
                Margin = new Padding(0),
                Padding = new Padding(0, 8, 0, 8)
            };
            shell.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 68));
            shell.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            root.Controls.Add(shell, 0, 2);

            var navRail = new FlowLayoutPanel
            {
                Dock = DockStyle.Fill,
                FlowDirection = FlowDirection.TopDown,
                WrapContents = false,
                AutoScroll = false,
                BackColor = Color.FromArgb(6, 25, 20),
                Padding = new Padding(6, 8, 6, 8),
                Margin = new Padding(0, 0, 8, 0)
            };
            shell.Controls.Add(navRail, 0, 0);

            sidebarContext = new Panel
            {
                Dock = DockStyle.Fill,
                BackColor = Color.FromArgb(244, 247, 245),
                Padding = new Padding(10),
                Margin = new Padding(0)
            };
            shell.Controls.Add(sidebarContext, 1, 0);

            // Each section pairs a title and icon with its entries. Each entry pairs a label and
            // icon with the action run after the licence check.
            var sections = new List<(string Title, string Icon, (string Title, string Icon, Action Action)[] Items)>
            {
                ("Ana Panel", "⌂", new (string Title, string Icon, Action Action)[]
                {
                    ("Genel Bakış", "⌂", () => ShowPage(new DashboardPage(OpenSale, OpenProducts, OpenCustomers, OpenReports, OpenBackup, OpenSettings), activeNav)),
                    ("Hızlı Satış", "₺", OpenSale)
                }),
                ("Ürün & Stok", "▦", new (string Title, string Icon, Action Action)[]
                {
                    ("Ürün Yönetimi", "▦", OpenProducts),
                    ("Ürün Ekle", "+", () => ShowPage(new ProductEditPage(), activeNav)),
                    ("Kategori / Grup", "≡", () => ShowPage(new CategoryGroupPage(), activeNav)),
                    ("Hızlı Reyon", "★", () => ShowPage(new FastSaleGroupPage(), activeNav)),
                    ("Alış Faturası", "↓", () => new PurchaseInvoiceForm().ShowDialog()),
                    ("Kritik Stok", "!", () => new CriticalStockForm().ShowDialog()),
                    ("Stok Sayımı", "#", () => new StockCountForm().ShowDialog())
                }),
                ("Cari & Satış", "₺", new (string Title, string Icon, Action Action)[]
                {
                    ("Cari Hesap", "₺", OpenCustomers),
                    ("Satış Geçmişi", "↺", () => ShowPage(new SalesHistoryPage(), activeNav))
                }),
                ("Raporlar", "▥", new (string Title, string Icon, Action Action)[]
                {
                    ("Rapor Merkezi", "▥", OpenReports)
                }),
                ("Entegrasyon", "⚙", new (string Title, string Icon, Action Action)[]
                {
                    ("Yazar Kasa / GİB", "₺", () => ShowPage(new FiscalSettingsPage(), activeNav)),
                    ("Hızlı Mali Kurulum", "⚙", () => new FiscalSetupWizardForm().ShowDialog(this)),
                    ("Fiş Tasarımı", "▤", () => new ReceiptDesignerForm().ShowDialog(this))
                }),
                ("Personel", "👥", new (string Title, string Icon, Action Action)[]
                {
                    ("Kullanıcı / Personel", "👥", () => ShowPage(new UsersStaffPage(), activeNav)),
                    ("Şifre Değiştir", "●", () => new ChangePasswordForm().ShowDialog(this))
                }),
                ("Sistem", "◆", new (string Title, string Icon, Action Action)[]
                {
                    ("Yedekleme", "□", OpenBackup),
                    ("Güncelleme", "↑", () => new UpdateCenterForm().ShowDialog(this)),
                    ("Genel Ayarlar", "⚙", OpenSettings)
                })
            };

            // Since C# 5, each foreach iteration gets its own section variable, so every click
            // handler shows the section its own button was created for.
            foreach (var section in sections)
            {
                var button = CreateSectionButton(section.Icon, section.Title);
                button.Click += (_, __) =>
                {
                    SetActiveSection(button);
                    ShowSidebarSection(section.Title, section.Items);
                };
                navRail.Controls.Add(button);
                // The "Ana Panel" section's button is remembered so it can be highlighted at
                // startup.
                if (section.Title == "Ana Panel") activeSectionButton = button;
            }

            // Highlights the starting section and fills the context panel with the first section's
            // entries, so the panel is not empty before any click.
            SetActiveSection(activeSectionButton);
            ShowSidebarSection(sections[0].Title, sections[0].Items);

            root.Controls.Add(new Label
            {
                Text = "© 2026 SYMENEX Bilişim",
                Dock = DockStyle.Fill,
                ForeColor = Color.FromArgb(154, 171, 192),
                Font = new Font("Segoe UI", 8.5f),
                TextAlign = ContentAlignment.MiddleCenter,
                BackColor = Color.Transparent
            }, 0, 3);

            return side;
        }

        /// <summary>
        /// Creates a square icon button for the section rail. The section title goes into both Tag
        /// and a tooltip, since the button shows only the icon.
        /// </summary>
        Button CreateSectionButton(string icon, string tooltip)
        {
            var button = new Button
            {
                Width = 52,
                Height = 48,
                Text = icon,
                BackColor = Color.FromArgb(14, 46, 36),
                ForeColor = Color.White,
                FlatStyle = FlatStyle.Flat,
                Font = new Font("Segoe UI Symbol", 15, FontStyle.Bold),
                Margin = new Padding(0, 0, 0, 7),
                Cursor = Cursors.Hand,
                Tag = tooltip
            };
            button.FlatAppearance.BorderSize = 0;
            button.FlatAppearance.MouseOverBackColor = Color.FromArgb(28, 92, 68);
            new ToolTip().SetToolTip(button, tooltip);
            return button;
        }

        /// <summary>
        /// Moves the section highlight: the previous button returns to the base dark green and the
        /// new one turns brighter green. A null argument is ignored, which covers the case where no
        /// section was found at startup.
        /// </summary>
        void SetActiveSection(Button? button)
        {
            if (button == null) return;
            if (activeSectionButton != null) activeSectionButton.BackColor = Color.FromArgb(14, 46, 36);
            activeSectionButton = button;
            activeSectionButton.BackColor = Color.FromArgb(31, 122, 83);
        }

        /// <summary>
        /// Replaces the context panel's contents with a header and one button per entry. Layout is
        /// suspended while the controls are rebuilt so the panel is laid out once at the end.
        /// </summary>
        void ShowSidebarSection(string sectionTitle, (string Title, string Icon, Action Action)[] items)
        {
            if (sidebarContext == null) return;
            sidebarContext.SuspendLayout();
            sidebarContext.Controls.Clear();

            var header = new Label
            {
                Text = sectionTitle.ToUpperInvariant(),
                Dock = DockStyle.Top,
                Height = 34,
                ForeColor = Color.FromArgb(57, 72, 64),
                Font = new Font("Segoe UI", 9, FontStyle.Bold),
                TextAlign = ContentAlignment.MiddleLeft,
                Padding = new Padding(4, 0, 0, 0)
            };
            sidebarContext.Controls.Add(header);

            var list = new FlowLayoutPanel
            {
                Dock = DockStyle.Fill,
                FlowDirection = FlowDirection.TopDown,
                WrapContents = false,
                AutoScroll = true,
                BackColor = Color.Transparent,
                Padding = new Padding(0, 6, 0, 0)
            };
            sidebarContext.Controls.Add(list);
            // Docking is processed from the back of the z-order to the front. Bringing the Fill
            // list to the front makes it dock after the Top header and take only the remaining
            // space, instead of lying under the header.
            list.BringToFront();

            foreach (var item in items)
            {
                var button = new Button
                {
                    Width = Math.Max(120, sidebarContext.ClientSize.Width - 24),
                    Height = 42,
                    AutoSize = false,
                    Text = $"{item.Icon}   {item.Title}",
                    TextAlign = ContentAlignment.MiddleLeft,
                    BackColor = Color.FromArgb(232, 238, 234),
                    ForeColor = Color.FromArgb(24, 43, 34),
                    FlatStyle = FlatStyle.Flat,
                    Font = new Font("Segoe UI", 9.3f, FontStyle.Bold),
                    Margin = new Padding(0, 0, 0, 7),
                    Padding = new Padding(10, 0, 4, 0),
                    Cursor = Cursors.Hand,
                    Tag = Color.FromArgb(232, 238, 234)
                };
                button.FlatAppearance.BorderSize = 0;
                button.FlatAppearance.MouseOverBackColor = Color.FromArgb(220, 231, 224);
                button.Click += (_, __) =>
                {
                    // A failed licence check stops the click before the highlight moves or the
                    // action runs.
                    if (!LicenseGuard.Check(item.Title)) return;
                    SetActiveNav(button);
                    item.Action();
                };
                list.Controls.Add(button);
            }

            // Recomputes entry widths as the list is resized: the list's client width minus 6, but
            // at least 120, so the buttons track the sidebar width.
            list.SizeChanged += (_, __) =>
            {
                foreach (Control control in list.Controls)
                    if (control is Button button)
                        button.Width = Math.Max(120, list.ClientSize.Width - 6);
            };

            sidebarContext.ResumeLayout();
        }

        /// <summary>
        /// Checks the licence states in priority order: usable licence (with the package key
        /// upper-cased), then limited mode, then hard block, then the setup-needed fallback.
        /// </summary>
        string LicenseBadgeText()
        {
            if (LicenseGuard.HasUsableLicense()) return "✓ AKTİF LİSANS · " + LicenseGuard.PackageKey.ToUpperInvariant();
            if (LicenseGuard.IsLimitedMode()) return "YEREL KULLANIM · BULUT KAPALI";
            if (LicenseGuard.IsHardBlocked()) return "GÜVENLİK KİLİDİ";
            return "LİSANS / KURULUM GEREKLİ";
        }

        /// <summary>
        /// Limited mode and hard block take precedence. Otherwise the stored Db status is mapped:
        /// "configured" and "active" have their own texts, and any other value, including an
        /// unknown one, becomes "Bekliyor".
        /// </summary>
        string LicenseStatusText()
        {
            if (LicenseGuard.IsLimitedMode()) return "Yerel Kullanım";
            if (LicenseGuard.IsHardBlocked()) return "Güvenlik Kilidi";
            var state = Db.LicenseStatus();
            if (state == "configured") return "Yapılandırıldı";
            if (state == "active") return "Aktif";
            return "Bekliyor";
        }

        /// <summary>
        /// Limited mode is checked before cloud permission, so limited mode always gets the longer
        /// "cloud off" text even though cloud sync is also off.
        /// </summary>
        string CloudStatusText()
            => LicenseGuard.IsLimitedMode() ? "Yerel çalışma · bulut kapalı" :
               !LicenseGuard.CloudSyncAllowed() ? "Yerel çalışma" :
               "Ürün senkron açık";

        /// <summary>
        /// Builds the rounded top bar with three columns: the title block fills the free width, the
        /// clock takes 190 px and the three action buttons take 300 px split into equal thirds.
        /// </summary>
        Control BuildTopbar()
        {
            var bar = new RoundedPanel { Dock = DockStyle.Fill, BackColor = CardBg, Radius = 16, Padding = new Padding(16) };
            var layout = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 3, BackColor = Color.Transparent };
            layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            layout.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 190));
            layout.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 300));
            bar.Controls.Add(layout);

            var titleWrap = new TableLayoutPanel { Dock = DockStyle.Fill, RowCount = 2, BackColor = Color.Transparent, Padding = new Padding(4, 0, 8, 0) };
            titleWrap.RowStyles.Add(new RowStyle(SizeType.Percent, 62));
            titleWrap.RowStyles.Add(new RowStyle(SizeType.Percent, 38));
            // Replaces the title field; ShowPage rewrites its text on each navigation.
            title = new Label { Text = "Ana Panel", Dock = DockStyle.Fill, TextAlign = ContentAlignment.BottomLeft, Font = new Font("Segoe UI", 20, FontStyle.Bold), ForeColor = Color.FromArgb(18, 36, 28) };
            sub = new Label { Text = "Satış, stok ve işletme yönetimi", Dock = DockStyle.Fill, TextAlign = ContentAlignment.TopLeft, Font = new Font("Segoe UI", 9.5f, FontStyle.Bold), ForeColor = Slate };
            titleWrap.Controls.Add(title, 0, 0);
            titleWrap.Controls.Add(sub, 0, 1);
            layout.Controls.Add(titleWrap, 0, 0);

            // Starts with the current time so the label is not blank during the first second,
            // before the timer's first tick.
            clock = new Label
            {
                Text = DateTime.Now.ToString("dd.MM.yyyy HH:mm:ss"),
                Dock = DockStyle.Fill,
                TextAlign = ContentAlignment.MiddleCenter,
                BackColor = Color.FromArgb(236, 242, 238),
                Font = new Font("Segoe UI", 9.5f, FontStyle.Bold),
                ForeColor = Navy,
                Margin = new Padding(6, 10, 6, 10)
            };
            layout.Controls.Add(clock, 1, 0);

            var actions = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 3, BackColor = Color.Transparent, Padding = new Padding(4, 3, 0, 3) };
            actions.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 33.33f));
            actions.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 33.33f));
            actions.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 33.34f));
            layout.Controls.Add(actions, 2, 0);
            // The label and colour are fixed when the bar is built. The click handler checks the
            // licence again when clicked, so its behaviour follows the current state even if the
            // label does not.
            var licenseAction = TopButton(LicenseGuard.HasUsableLicense() ? "YENİLE" : "LİSANS", LicenseGuard.HasUsableLicense() ? Blue : Amber);
            licenseAction.Click += (_, _) => { if (LicenseGuard.HasUsableLicense()) ShowPage(new DashboardPage(OpenSale, OpenProducts, OpenCustomers, OpenReports, OpenBackup, OpenSettings), null); else OpenSettings(); };
            actions.Controls.Add(licenseAction, 0, 0);
            var backup = TopButton("YEDEK", Navy);
            backup.Click += (_, _) => OpenBackup();
            actions.Controls.Add(backup, 1, 0);
            var sale = TopButton("SATIŞ", Green);
            sale.Click += (_, _) => OpenSale();
            actions.Controls.Add(sale, 2, 0);
            return bar;
        }

        Button TopButton(string text, Color color)
        {
            // Picks a readable text colour from the button's HSL lightness. Above 0.62 it uses
            // dark text, otherwise white. For example, (240, 240, 240) has lightness 0.94 and gets
            // dark text, while (52, 128, 96) has (128 + 52) / 2 / 255 ≈ 0.35 and gets white.
            var b = new Button { Text = text, Dock = DockStyle.Fill, BackColor = color, ForeColor = color.GetBrightness() > 0.62f ? Color.FromArgb(24, 43, 34) : Color.White, FlatStyle = FlatStyle.Flat, Font = new Font("Segoe UI", 9, FontStyle.Bold), Margin = new Padding(5, 8, 5, 8), Cursor = Cursors.Hand };
            b.FlatAppearance.BorderSize = 0;
            return b;
        }

        /// <summary>
        /// Adds a top-level menu entry, 214 px wide, whose height is the theme's menu height capped
        /// at 38. Clicking runs the licence check, highlights the button, then runs the action, in
        /// that order.
        /// </summary>
        void AddNav(string t, string s, string icon, Action action)
        {
            var normal = Color.FromArgb(30, 73, 130);
            var button = CreateNavButton(t, icon, 214, Math.Min(38, Theme.Current.MenuHeight), normal, new Padding(0, 0, 0, 4));
            button.Click += (_, _) =>
            {
                if (!LicenseGuard.Check(t)) return;
                SetActiveNav(button);
                action();
            };
            nav.Controls.Add(button);
        }

        /// <summary>
        /// Adds a collapsible group: a header button above a panel of child entries. Both panels
        /// auto-size with GrowAndShrink, so hiding the children shrinks the group and the entries
        /// below move up inside nav.
        /// </summary>
        void AddNavGroup(string titleText, string icon, bool expandedByDefault, params (string Title, string Icon, Action Action)[] items)
        {
            var group = new FlowLayoutPanel
            {
                Width = 214,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                FlowDirection = FlowDirection.TopDown,
                WrapContents = false,
                BackColor = Color.Transparent,
                Margin = new Padding(0, 1, 0, 5),
                Padding = new Padding(0)
            };

            var normal = Color.FromArgb(227, 234, 230);
            var header = new Button
            {
                Width = 214,
                Height = 40,
                Text = $"  {icon}  {titleText}     {(expandedByDefault ? "▾" : "▸")}",
                TextAlign = ContentAlignment.MiddleLeft,
                BackColor = normal,
                ForeColor = Color.FromArgb(24, 43, 34),
                FlatStyle = FlatStyle.Flat,
                Font = new Font("Segoe UI", Theme.Current.MenuFontSize, FontStyle.Bold),
                Margin = new Padding(0),
                Cursor = Cursors.Hand,
                Tag = normal
            };
            header.FlatAppearance.BorderSize = 0;
            header.FlatAppearance.MouseOverBackColor = Color.FromArgb(214, 226, 219);

            var children = new FlowLayoutPanel
            {
                Width = 214,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                FlowDirection = FlowDirection.TopDown,
                WrapContents = false,
                BackColor = Color.FromArgb(240, 244, 241),
                Margin = new Padding(0),
                Padding = new Padding(6, 5, 0, 5),
                Visible = expandedByDefault
            };
            foreach (var item in items)
                AddNavChild(children, item.Title, item.Icon, item.Action);

            header.Click += (_, _) =>
            {
                children.Visible = !children.Visible;
                header.Text = $"  {icon}  {titleText}     {(children.Visible ? "▾" : "▸")}";
            };

            group.Controls.Add(header);
            group.Controls.Add(children);
            nav.Controls.Add(group);
        }

        /// <summary>
        /// Adds a child entry, 202 px wide and 34 px high, to fit inside the group's 6 px left
        /// padding. Its font is half a point smaller than the menu font, never below 8. For
        /// example, a menu font of 10 gives 9.5 and 8 gives 8.
        /// </summary>
        void AddNavChild(FlowLayoutPanel parent, string titleText, string icon, Action action)
        {
            var normal = Color.FromArgb(235, 240, 237);
            var button = CreateNavButton(titleText, icon, 202, 34, normal, new Padding(0, 0, 0, 3));
            button.Font = new Font("Segoe UI", Math.Max(8f, Theme.Current.MenuFontSize - 0.5f), FontStyle.Bold);
            button.Click += (_, _) =>
            {
                if (!LicenseGuard.Check(titleText)) return;
                SetActiveNav(button);
                action();
            };
            parent.Controls.Add(button);
        }

        /// <summary>
        /// Creates a flat menu button whose Tag stores its normal colour. The hover handlers and
        /// SetActiveNav read that colour back to restore the button after hover or deselection.
        /// </summary>
        Button CreateNavButton(string titleText, string icon, int width, int height, Color normal, Padding margin)
        {
            var button = new Button
            {
                Width = width,
                Height = height,
                Text = "  " + icon + "  " + titleText,
                TextAlign = ContentAlignment.MiddleLeft,
                BackColor = normal,
                ForeColor = Color.FromArgb(24, 43, 34),
                FlatStyle = FlatStyle.Flat,
                Font = new Font("Segoe UI", Theme.Current.MenuFontSize, FontStyle.Bold),
                Margin = margin,
                Cursor = Cursors.Hand,
                Tag = normal
            };
            button.FlatAppearance.BorderSize = 0;
            button.FlatAppearance.MouseOverBackColor = Color.FromArgb(218, 229, 222);
            button.FlatAppearance.MouseDownBackColor = Color.FromArgb(202, 220, 210);
            // The hover colour is skipped for the active button, so its blue highlight survives
            // mouse movement.
            button.MouseEnter += (_, _) => { if (activeNav != button) button.BackColor = Color.FromArgb(218, 229, 222); };
            // The null-forgiving cast relies on Tag having been set to a Color when the button was
            // created above.
            button.MouseLeave += (_, _) => { if (activeNav != button) button.BackColor = (Color)button.Tag!; };
            return button;
        }

        /// <summary>
        /// Restores the previously active button's stored colour and dark text, but only when its
        /// Tag is a Color. It then paints the new button blue with white text.
        /// </summary>
        void SetActiveNav(Button b)
        {
            if (activeNav != null && activeNav.Tag is Color original) { activeNav.BackColor = original; activeNav.ForeColor = Color.FromArgb(24, 43, 34); }
            activeNav = b;
            activeNav.BackColor = Blue;
            activeNav.ForeColor = Color.White;
        }

        void ShowPage(UserControl page, Button? button)
        {
            // Each menu click builds a new page instance, so the old page is disposed, which also
            // removes it from the panel.
            foreach (Control old in content.Controls.Cast<Control>().ToList()) old.Dispose();
            page.Dock = DockStyle.Fill;
            content.Controls.Add(page);
            // The page's Tag is used as its title; when Tag is null, the heading is "Ana Panel".
            title.Text = page.Tag?.ToString() ?? "Ana Panel";
            // The subtitle is re-read from the company trade-title setting on every page change,
            // falling back to the given default text.
            sub.Text = Db.Setting("company_trade_title", "Ticari satış, stok ve kasa yönetimi");
            // With a null button the highlight stays where it is, as with the startup dashboard
            // and the licence shortcut in the top bar.
            if (button != null) SetActiveNav(button);
        }

        /// <summary>
        /// Keeps one sale window. It creates and shows the window when none exists or the old one
        /// is disposed; otherwise it maximizes and activates the existing one.
        /// </summary>
        void OpenSale()
        {
            if (!LicenseGuard.Check("Hızlı Satış")) return;
            if (saleWindow == null || saleWindow.IsDisposed)
            {
                saleWindow = new SaleForm();
                // Clearing the reference on close makes the next call create a new window rather
                // than reuse a closed one.
                saleWindow.FormClosed += (_, _) => saleWindow = null;
                saleWindow.RequestMainMenu += (_, _) =>
                {
                    try
                    {
                        // The sale window is minimized, as an owned window always stays above
                        // this one, so that this window, maximized and brought forward, becomes
                        // visible; any exception while switching windows is swallowed so it cannot
                        // end the app.
                        saleWindow.WindowState = FormWindowState.Minimized;
                        WindowState = FormWindowState.Maximized;
                        Show();
                        Activate();
                        BringToFront();
                    }
                    catch { }
                };
                // Passing this as the owner keeps the sale window above the main window and ties
                // it to the main window's lifetime.
                saleWindow.Show(this);
            }
            else
            {
                saleWindow.WindowState = FormWindowState.Maximized;
                saleWindow.Activate();
            }
        }
        /// <summary>
        /// Each shortcut runs its own licence check under a fixed feature name. A menu entry that
        /// routes here is therefore checked twice: first under its menu title, then under this
        /// name.
        /// </summary>
        void OpenProducts() { if (LicenseGuard.Check("Ürün Yönetimi")) ShowPage(new ProductsPage(), activeNav); }
        void OpenCustomers() { if (LicenseGuard.Check("Cari Hesap")) ShowPage(new CustomerPage(), activeNav); }
        void OpenReports() { if (LicenseGuard.Check("Raporlar")) ShowPage(new ReportsPage(), activeNav); }
        /// <summary>
        /// Backup opens as a modal dialog rather than a page, so the current content page is left
        /// in place.
        /// </summary>
        void OpenBackup() { if (LicenseGuard.Check("Yedekleme")) new BackupMaintenanceForm().ShowDialog(); }
        void OpenSettings() { if (LicenseGuard.Check("Ayarlar")) ShowPage(new SettingsPage(), activeNav); }
    }
}
