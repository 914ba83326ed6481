/*
 * Lets an administrator record, edit, check, deactivate and delete the settings of purchased
 * fiscal and e-invoice integrations, and shows the newest entries of the fiscal send queue. Data
 * is stored in SQLite through the shared Db helper. Each integration is a fiscal_devices row
 * paired with a receipt_printers row that has the same id, so saving, deactivating and deleting
 * touch both tables, and the grid joins them on that id. The editor shows one record at a time,
 * tracked by selectedId: LoadSelected and SelectRowById set it and ClearEditor resets it to zero.
 * Both grid loads first make sure the tables and the later columns exist.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SQLite;
using System.Drawing;
using System.Windows.Forms;

namespace ZenmeDex
{
    public class FiscalSettingsPage : PageBase
    {
        private DataGridView grid = new DataGridView();
        private DataGridView queueGrid = new DataGridView();
        private ComboBox integrationType = new ComboBox();
        private ComboBox provider = new ComboBox();
        private ComboBox connectionType = new ComboBox();
        private ComboBox scenario = new ComboBox();
        private ComboBox paper = new ComboBox();
        private ComboBox status = new ComboBox();
        private TextBox apiUrl = new TextBox();
        private TextBox username = new TextBox();
        private TextBox password = new TextBox();
        private TextBox apiKey = new TextBox();
        private TextBox deviceKey = new TextBox();
        private TextBox branchCode = new TextBox();
        private TextBox vkn = new TextBox();
        private TextBox printerName = new TextBox();
        private TextBox note = new TextBox();
        private CheckBox active = new CheckBox();
        private Label info = new Label();
        /// <summary>
        /// Id of the fiscal_devices row shown in the editor; 0 means nothing is selected. Update,
        /// test, deactivate and delete all check that it is above 0 before touching the database.
        /// </summary>
        private int selectedId;

        public FiscalSettingsPage()
        {
            Tag = "Yazar Kasa / GİB";
            // The schema is ensured before any grid query runs, because the first LoadGrid below
            // selects columns that older databases only gain here.
            EnsureFiscalSchema();

            Panel card = Card();
            Controls.Add(card);

            TableLayoutPanel main = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                RowCount = 5,
                Padding = new Padding(10),
                BackColor = Color.White
            };
            // Fixed heights for the title, info band, editor and toolbar; the last row takes
            // whatever height is left for the tabbed grids.
            main.RowStyles.Add(new RowStyle(SizeType.Absolute, 68));
            main.RowStyles.Add(new RowStyle(SizeType.Absolute, 92));
            main.RowStyles.Add(new RowStyle(SizeType.Absolute, 255));
            main.RowStyles.Add(new RowStyle(SizeType.Absolute, 58));
            main.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            card.Controls.Add(main);

            main.Controls.Add(Title("Mali Entegrasyon Merkezi"), 0, 0);
            main.Controls.Add(InfoBand(), 0, 1);
            // Editor() replaces the field-initialized combo boxes and text boxes with the ones it
            // lays out, so it must run before LoadGrid and ClearEditor. ClearEditor sets
            // SelectedIndex to 0, which needs the items that Editor adds.
            main.Controls.Add(Editor(), 0, 2);
            main.Controls.Add(Toolbar(), 0, 3);

            TabControl tabs = new TabControl
            {
                Dock = DockStyle.Fill,
                Font = new Font("Segoe UI", 10F, FontStyle.Bold)
            };
            TabPage integrationsTab = new TabPage("Satın Alınan Entegrasyonlar");
            TabPage queueTab = new TabPage("Gönderim Kuyruğu");
            integrationsTab.BackColor = Color.White;
            queueTab.BackColor = Color.White;
            tabs.TabPages.Add(integrationsTab);
            tabs.TabPages.Add(queueTab);
            main.Controls.Add(tabs, 0, 4);

            StyleGrid(grid);
            grid.MultiSelect = false;
            // A click on any cell of a row loads that row's record into the editor; both events go
            // through LoadSelected, which reads the current row.
            grid.CellClick += (_, __) => LoadSelected();
            grid.CellDoubleClick += (_, __) => LoadSelected();
            integrationsTab.Controls.Add(grid);

            StyleGrid(queueGrid);
            queueTab.Controls.Add(queueGrid);

            // The grids are filled and the editor is reset only after every control exists.
            LoadGrid();
            LoadQueue();
            ClearEditor();
        }

        private Control InfoBand()
        {
            Panel p = new Panel { Dock = DockStyle.Fill, BackColor = Color.FromArgb(239, 246, 255), Padding = new Padding(16) };
            p.Paint += (_, e) => ControlPaint.DrawBorder(e.Graphics, p.ClientRectangle, Color.FromArgb(191, 219, 254), ButtonBorderStyle.Solid);
            info = new Label
            {
                Dock = DockStyle.Fill,
                Text = "Bu ekran otomatik entegrasyon dağıtmaz. Müşteri Mysoft, Logo, Paraşüt, Nilvera, Uyumsoft, yazarkasa POS veya sanal POS sağlayıcısından hizmet satın aldıktan sonra verilen API URL, kullanıcı adı, şifre, token, terminal/cihaz kodu ve VKN bilgileri buraya tanımlanır. Satın alınmamış modüller aktif edilmemelidir.",
                Font = new Font("Segoe UI", 10F, FontStyle.Bold),
                ForeColor = Color.FromArgb(30, 64, 112),
                TextAlign = ContentAlignment.MiddleLeft
            };
            p.Controls.Add(info);
            return p;
        }

        private Control Editor()
        {
            Panel wrap = new Panel { Dock = DockStyle.Fill, BackColor = Soft, Padding = new Padding(14) };
            wrap.Paint += (_, e) => ControlPaint.DrawBorder(e.Graphics, wrap.ClientRectangle, Border, ButtonBorderStyle.Solid);

            TableLayoutPanel g = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 6,
                RowCount = 6,
                BackColor = Soft
            };
            // Three label/input pairs per row. The label columns are fixed at 130 pixels and the
            // three input columns split the rest roughly in thirds.
            g.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 130));
            g.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 33));
            g.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 130));
            g.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 33));
            g.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 130));
            g.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 34));
            // Six rows at 20 percent each total 120; the panel treats percentages as relative
            // shares, so each row gets an equal share of the height.
            for (int i = 0; i < 6; i++) g.RowStyles.Add(new RowStyle(SizeType.Percent, 20));
            wrap.Controls.Add(g);

            integrationType = SelectBox();
            integrationType.Items.AddRange(new object[] { "E-Fatura / E-Arşiv", "Yazar Kasa POS", "Fiş Yazıcı", "Sanal POS", "POS Cihazı", "Özel API" });
            // Every combo starts at its first item, and ClearEditor resets them to the same index.
            integrationType.SelectedIndex = 0;

            provider = SelectBox();
            provider.Items.AddRange(new object[] { "Mysoft", "Logo", "Paraşüt", "Nilvera", "Uyumsoft", "Mikro", "Zirve", "Ingenico", "inPOS", "Pax", "Hugin", "Beko", "Windows Yazıcı", "Özel Sağlayıcı" });
            provider.SelectedIndex = 0;

            connectionType = SelectBox();
            connectionType.Items.AddRange(new object[] { "REST API", "SOAP API", "TCP/IP", "COM", "USB", "Windows Yazıcı", "Dosya Aktarım" });
            connectionType.SelectedIndex = 0;

            scenario = SelectBox();
            scenario.Items.AddRange(new object[] { "EARSIV", "EFATURA", "TEMELFATURA", "TICARIFATURA", "EFIS", "YAZARKASA", "SANALPOS" });
            scenario.SelectedIndex = 0;

            paper = SelectBox();
            paper.Items.AddRange(new object[] { "58", "80" });
            paper.SelectedIndex = 0;

            status = SelectBox();
            status.Items.AddRange(new object[] { "Satın Alındı / Kurulacak", "Test Bekliyor", "Aktif", "Pasif", "Hata Var" });
            status.SelectedIndex = 0;

            apiUrl = Input("Sağlayıcının verdiği API URL / IP adresi");
            username = Input("Kullanıcı adı / bayi kodu");
            password = Input("Şifre / secret");
            password.UseSystemPasswordChar = true;
            apiKey = Input("API token / access key");
            deviceKey = Input("Terminal no / cihaz seri no / client id");
            branchCode = Input("Şube kodu / kasa kodu");
            vkn = Input("VKN / TCKN");
            printerName = Input("Windows yazıcı adı");
            note = Input("Admin notu / kurulum açıklaması");
            active = new CheckBox { Text = "Bu entegrasyonu aktif kullan", Dock = DockStyle.Fill, Checked = false, Font = new Font("Segoe UI", 9F, FontStyle.Bold), ForeColor = Navy };

            AddCell(g, 0, 0, "Modül Türü", integrationType);
            AddCell(g, 2, 0, "Sağlayıcı", provider);
            AddCell(g, 4, 0, "Durum", status);

            AddCell(g, 0, 1, "Bağlantı", connectionType);
            AddCell(g, 2, 1, "Senaryo", scenario);
            AddCell(g, 4, 1, "VKN/TCKN", vkn);

            AddCell(g, 0, 2, "API URL / IP", apiUrl);
            AddCell(g, 2, 2, "Kullanıcı", username);
            AddCell(g, 4, 2, "Şifre / Secret", password);

            AddCell(g, 0, 3, "API Token", apiKey);
            AddCell(g, 2, 3, "Terminal / Cihaz", deviceKey);
            AddCell(g, 4, 3, "Şube / Kasa", branchCode);

            AddCell(g, 0, 4, "Yazıcı", printerName);
            AddCell(g, 2, 4, "Kağıt", paper);
            // The checkbox has no caption cell and spans columns 4 and 5 of row 4.
            g.Controls.Add(active, 4, 4);
            g.SetColumnSpan(active, 2);

            AddCell(g, 0, 5, "Not", note);
            // AddCell puts the note input in column 1, and it then spans columns 1 through 5.
            g.SetColumnSpan(note, 5);

            return wrap;
        }

        private Control Toolbar()
        {
            FlowLayoutPanel f = new FlowLayoutPanel { Dock = DockStyle.Fill, BackColor = Soft, Padding = new Padding(8), FlowDirection = FlowDirection.LeftToRight };
            Button yeni = Btn("Yeni Tanım", Sky); yeni.Width = 125; yeni.Height = 40; yeni.Click += (_, __) => ClearEditor();
            // Saving always inserts a new row, even while a row is selected; only the update
            // button writes to the row in selectedId.
            Button kaydet = Btn("Satın Alınan Modülü Kaydet", Green); kaydet.Width = 220; kaydet.Height = 40; kaydet.Click += (_, __) => InsertIntegration();
            Button guncelle = Btn("Seçili Tanımı Güncelle", Orange); guncelle.Width = 190; guncelle.Height = 40; guncelle.Click += (_, __) => UpdateIntegration();
            Button test = Btn("Bağlantı Test Et", Purple); test.Width = 150; test.Height = 40; test.Click += (_, __) => TestIntegration();
            Button pasif = Btn("Pasifleştir", Red); pasif.Width = 130; pasif.Height = 40; pasif.Click += (_, __) => DisableIntegration();
            Button sil = Btn("Sil", Slate); sil.Width = 90; sil.Height = 40; sil.Click += (_, __) => DeleteIntegration();
            Button queue = Btn("Kuyruk Yenile", Color.FromArgb(30, 64, 175)); queue.Width = 135; queue.Height = 40; queue.Click += (_, __) => LoadQueue();
            f.Controls.Add(yeni); f.Controls.Add(kaydet); f.Controls.Add(guncelle); f.Controls.Add(test); f.Controls.Add(pasif); f.Controls.Add(sil); f.Controls.Add(queue);
            return f;
        }

        /// <summary>
        /// Puts the caption in column col and the input in col + 1 of the same row, so callers pass
        /// the even columns 0, 2 and 4. The input fills its cell with a 6-pixel margin.
        /// </summary>
        private void AddCell(TableLayoutPanel p, int col, int row, string label, Control input)
        {
            p.Controls.Add(new Label { Text = label, Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft, Font = new Font("Segoe UI", 9F, FontStyle.Bold), ForeColor = Navy }, col, row);
            input.Dock = DockStyle.Fill;
            input.Margin = new Padding(6);
            p.Controls.Add(input, col + 1, row);
        }

        private void EnsureFiscalSchema()
        {
            // Creates the three tables when they are missing, then adds the columns that older
            // databases lack. It runs from the constructor and again at the start of LoadGrid and
            // LoadQueue, so these statements repeat on every reload.
            Db.Execute(@"CREATE TABLE IF NOT EXISTS fiscal_devices(
            id INTEGER PRIMARY KEY AUTOINCREMENT,
            device_type TEXT,
            brand TEXT,
            model TEXT,
            connection_type TEXT,
            ip TEXT DEFAULT '',
            port TEXT DEFAULT '',
            api_url TEXT DEFAULT '',
            api_key TEXT DEFAULT '',
            taxpayer_vkn TEXT DEFAULT '',
            branch_code TEXT DEFAULT '',
            active INTEGER DEFAULT 1
        );");
            // SavePrinter gives each receipt_printers row the same id as its fiscal_devices row
            // instead of an autoincremented one. LoadGrid and LoadSelected rely on that one-to-one
            // id match.
            Db.Execute(@"CREATE TABLE IF NOT EXISTS receipt_printers(
            id INTEGER PRIMARY KEY AUTOINCREMENT,
            printer_name TEXT,
            paper_width INTEGER DEFAULT 58,
            open_drawer INTEGER DEFAULT 0,
            logo_path TEXT DEFAULT '',
            active INTEGER DEFAULT 1
        );");
            // This page only reads the queue, in LoadQueue; no method here adds or changes its
            // rows.
            Db.Execute(@"CREATE TABLE IF NOT EXISTS fiscal_queue(
            id INTEGER PRIMARY KEY AUTOINCREMENT,
            sale_id INTEGER,
            sale_no TEXT,
            document_type TEXT,
            payload TEXT,
            status TEXT DEFAULT 'pending',
            response TEXT DEFAULT '',
            created_at TEXT DEFAULT CURRENT_TIMESTAMP,
            sent_at TEXT DEFAULT ''
        );");

            // Eski kurulumlarda bu sütunlar yoktu. Profesyonel entegrasyon ekranı tüm sağlayıcı bilgilerini bu alanlarda saklar.
            Db.SafeAddColumn("fiscal_devices", "provider", "TEXT DEFAULT ''");
            Db.SafeAddColumn("fiscal_devices", "username", "TEXT DEFAULT ''");
            Db.SafeAddColumn("fiscal_devices", "password", "TEXT DEFAULT ''");
            Db.SafeAddColumn("fiscal_devices", "scenario", "TEXT DEFAULT 'EARSIV'");
            Db.SafeAddColumn("fiscal_devices", "device_key", "TEXT DEFAULT ''");
            Db.SafeAddColumn("fiscal_devices", "module_status", "TEXT DEFAULT 'Satın Alındı / Kurulacak'");
            Db.SafeAddColumn("fiscal_devices", "admin_note", "TEXT DEFAULT ''");
            Db.SafeAddColumn("fiscal_devices", "last_test_status", "TEXT DEFAULT ''");
            Db.SafeAddColumn("fiscal_devices", "last_test_at", "TEXT DEFAULT ''");
            Db.SafeAddColumn("fiscal_devices", "updated_at", "TEXT DEFAULT ''");
        }

        private void LoadGrid()
        {
            EnsureFiscalSchema();
            // Provider and API address fall back to the older brand and ip columns when the newer
            // ones are empty: NULLIF turns '' into NULL, so COALESCE takes the second value. For
            // example, provider '' with brand 'X' shows 'X'. The LEFT JOIN keeps devices that have
            // no printer row and shows paper width 58 for them. Newest ids come first.
            grid.DataSource = Db.Table(@"
            SELECT
                f.id AS id,
                f.device_type AS [Modül],
                COALESCE(NULLIF(f.provider,''), f.brand) AS [Sağlayıcı],
                f.connection_type AS [Bağlantı],
                f.scenario AS [Senaryo],
                COALESCE(NULLIF(f.api_url,''), f.ip) AS [API / IP],
                f.username AS [Kullanıcı],
                f.device_key AS [Terminal/Cihaz],
                f.branch_code AS [Şube/Kasa],
                f.taxpayer_vkn AS [VKN/TCKN],
                f.module_status AS [Kurulum Durumu],
                f.last_test_status AS [Son Test],
                r.printer_name AS [Yazıcı],
                COALESCE(r.paper_width,58) AS [Kağıt],
                f.active AS [Aktif],
                f.api_key AS [API Token],
                f.password AS [Secret],
                f.admin_note AS [Not]
            FROM fiscal_devices f
            LEFT JOIN receipt_printers r ON r.id = f.id
            ORDER BY f.id DESC
        ");
            // The token and secret are in the result set but hidden; this runs after each
            // rebinding so the newly bound columns are hidden again.
            HideSensitiveColumns();
        }

        private void HideSensitiveColumns()
        {
            foreach (string col in new[] { "API Token", "Secret" })
            {
                // The check skips any column name the bound table does not have.
                if (grid.Columns.Contains(col)) grid.Columns[col].Visible = false;
            }
        }

        private void LoadQueue()
        {
            EnsureFiscalSchema();
            // Shows only the 300 highest ids, newest first; the id column keeps its own name.
            queueGrid.DataSource = Db.Table(@"
            SELECT id, sale_no AS [Satış No], document_type AS [Belge Tipi], status AS [Durum], response AS [Cevap], created_at AS [Oluşturma], sent_at AS [Gönderim]
            FROM fiscal_queue
            ORDER BY id DESC
            LIMIT 300
        ");
        }

        private void LoadSelected()
        {
            // Nothing loads without a current row or when its id cell does not parse to a positive
            // number. selectedId is overwritten before the positive check, so a non-numeric id
            // leaves it at 0.
            if (grid.CurrentRow == null) return;
            selectedId = ToInt(Convert.ToString(grid.CurrentRow.Cells["id"].Value), 0);
            if (selectedId <= 0) return;

            // Reading the raw row gives the separate provider/brand and api_url/ip values that the
            // grid only shows merged.
            DataTable dt = Db.Table("SELECT * FROM fiscal_devices WHERE id=" + selectedId + " LIMIT 1");
            if (dt.Rows.Count == 0) return;
            DataRow r = dt.Rows[0];

            // Get returns the default only when the column is missing or NULL. A stored empty
            // string comes back as is, which is why provider, address and VKN go through
            // FirstNonEmpty to fall back to the older column.
            integrationType.Text = Get(r, "device_type", "E-Fatura / E-Arşiv");
            provider.Text = FirstNonEmpty(Get(r, "provider", ""), Get(r, "brand", "Mysoft"));
            connectionType.Text = Get(r, "connection_type", "REST API");
            scenario.Text = Get(r, "scenario", "EARSIV");
            status.Text = Get(r, "module_status", "Satın Alındı / Kurulacak");
            apiUrl.Text = FirstNonEmpty(Get(r, "api_url", ""), Get(r, "ip", ""));
            username.Text = Get(r, "username", "");
            // The password, token and device key are stored in the form ProtectSecret produces in
            // FillParams, and are passed through UnprotectSecret before display.
            password.Text = PasswordHasher.UnprotectSecret(Get(r, "password", ""));
            apiKey.Text = PasswordHasher.UnprotectSecret(Get(r, "api_key", ""));
            deviceKey.Text = PasswordHasher.UnprotectSecret(Get(r, "device_key", ""));
            branchCode.Text = Get(r, "branch_code", "");
            // This schema does not create vkn_tckn; Get returns '' when the column is absent, so
            // the fallback only applies where that column exists.
            vkn.Text = FirstNonEmpty(Get(r, "taxpayer_vkn", ""), Get(r, "vkn_tckn", ""));
            // The printer fields are reset first so that a device without a printer row does not
            // keep the previous record's values.
            printerName.Text = "";
            paper.Text = "58";
            note.Text = Get(r, "admin_note", "");
            active.Checked = ToInt(Get(r, "active", "0"), 0) == 1;

            DataTable p = Db.Table("SELECT printer_name,paper_width FROM receipt_printers WHERE id=" + selectedId + " LIMIT 1");
            if (p.Rows.Count > 0)
            {
                printerName.Text = Convert.ToString(p.Rows[0]["printer_name"]) ?? "";
                // Convert.ToString turns a NULL width into an empty string, not null, so the ??
                // default is not reached. SavePrinter later maps a width that does not parse back
                // to 58.
                paper.Text = Convert.ToString(p.Rows[0]["paper_width"]) ?? "58";
            }
        }

        private void ClearEditor()
        {
            // Setting selectedId to 0 blocks update, test, deactivate and delete until another row
            // is selected.
            selectedId = 0;
            integrationType.SelectedIndex = 0;
            provider.SelectedIndex = 0;
            connectionType.SelectedIndex = 0;
            scenario.SelectedIndex = 0;
            paper.SelectedIndex = 0;
            status.SelectedIndex = 0;
            apiUrl.Clear(); username.Clear(); password.Clear(); apiKey.Clear(); deviceKey.Clear(); branchCode.Clear(); vkn.Clear(); printerName.Clear(); note.Clear();
            active.Checked = false;
            try { grid.ClearSelection(); } catch { }
        }

        private void InsertIntegration()
        {
            // LastInsertRowId is read from the same connection that ran the insert, because SQLite
            // tracks the last inserted rowid per connection.
            using (SQLiteConnection cn = Db.Open())
            using (SQLiteCommand cmd = cn.CreateCommand())
            {
                cmd.CommandText = @"INSERT INTO fiscal_devices(device_type,brand,provider,model,connection_type,ip,port,api_url,api_key,username,password,taxpayer_vkn,branch_code,scenario,device_key,module_status,admin_note,active,updated_at)
VALUES(@type,@brand,@provider,@model,@conn,@ip,@port,@api,@key,@user,@pass,@vkn,@branch,@scenario,@device,@status,@note,@active,CURRENT_TIMESTAMP)";
                FillParams(cmd);
                cmd.ExecuteNonQuery();
                int id = Convert.ToInt32(cn.LastInsertRowId);
                // The printer row is saved under the new device id, which keeps the shared-id
                // pairing. SelectRowById then reselects the new row and sets selectedId to it.
                SavePrinter(id);
                LoadGrid();
                SelectRowById(id);
                MessageBox.Show("Satın alınan entegrasyon tanımı kaydedildi. Test etmeden aktif kullanıma almayın.", "Mali Entegrasyon");
            }
        }

        private void UpdateIntegration()
        {
            if (selectedId <= 0)
            {
                MessageBox.Show("Güncellemek için önce listeden entegrasyon seçin.", "Mali Entegrasyon");
                return;
            }
            using (SQLiteConnection cn = Db.Open())
            using (SQLiteCommand cmd = cn.CreateCommand())
            {
                cmd.CommandText = @"UPDATE fiscal_devices SET
            device_type=@type,
            brand=@brand,
            provider=@provider,
            model=@model,
            connection_type=@conn,
            ip=@ip,
            port=@port,
            api_url=@api,
            api_key=@key,
            username=@user,
            password=@pass,
            taxpayer_vkn=@vkn,
            branch_code=@branch,
            scenario=@scenario,
            device_key=@device,
            module_status=@status,
            admin_note=@note,
            active=@active,
            updated_at=CURRENT_TIMESTAMP
            WHERE id=@id";
                // FillParams adds every field parameter; @id is added separately because only the
                // UPDATE uses it.
                FillParams(cmd);
                cmd.Parameters.AddWithValue("@id", selectedId);
                cmd.ExecuteNonQuery();
                // SavePrinter updates the paired printer row, or creates it if this device has
                // none.
                SavePrinter(selectedId);
                LoadGrid();
                SelectRowById(selectedId);
                MessageBox.Show("Entegrasyon bilgileri güncellendi.", "Mali Entegrasyon");
            }
        }

        /// <summary>
        /// Brand and provider both receive the provider choice, and ip and api_url both receive the
        /// trimmed address, so the older columns that the grid falls back to stay filled. The model
        /// is composed from two fields: scenario EARSIV with connection REST API gives 'EARSIV /
        /// REST API'. The port is stored empty. The token, password and device key are trimmed and
        /// then passed through ProtectSecret.
        /// </summary>
        private void FillParams(SQLiteCommand cmd)
        {
            cmd.Parameters.AddWithValue("@type", integrationType.Text);
            cmd.Parameters.AddWithValue("@brand", provider.Text);
            cmd.Parameters.AddWithValue("@provider", provider.Text);
            cmd.Parameters.AddWithValue("@model", scenario.Text + " / " + connectionType.Text);
            cmd.Parameters.AddWithValue("@conn", connectionType.Text);
            cmd.Parameters.AddWithValue("@ip", apiUrl.Text.Trim());
            cmd.Parameters.AddWithValue("@port", "");
            cmd.Parameters.AddWithValue("@api", apiUrl.Text.Trim());
            cmd.Parameters.AddWithValue("@key", PasswordHasher.ProtectSecret(apiKey.Text.Trim()));
            cmd.Parameters.AddWithValue("@user", username.Text.Trim());
            cmd.Parameters.AddWithValue("@pass", PasswordHasher.ProtectSecret(password.Text.Trim()));
            cmd.Parameters.AddWithValue("@vkn", vkn.Text.Trim());
            cmd.Parameters.AddWithValue("@branch", branchCode.Text.Trim());
            cmd.Parameters.AddWithValue("@scenario", scenario.Text);
            cmd.Parameters.AddWithValue("@device", PasswordHasher.ProtectSecret(deviceKey.Text.Trim()));
            cmd.Parameters.AddWithValue("@status", status.Text);
            cmd.Parameters.AddWithValue("@note", note.Text.Trim());
            // The checkbox is stored as 1 or 0, and LoadSelected treats only 1 as checked.
            cmd.Parameters.AddWithValue("@active", active.Checked ? 1 : 0);
        }

        private void SavePrinter(int fiscalId)
        {
            // Paper width falls back to 58 when the text is not a whole number: '' gives 58 and
            // '80' gives 80.
            int width = ToInt(paper.Text, 58);
            string name = printerName.Text.Trim();
            // Counting first decides between UPDATE and INSERT, because the printer row shares the
            // device id and may not exist yet.
            int exists = Convert.ToInt32(Db.Scalar("SELECT COUNT(*) FROM receipt_printers WHERE id=" + fiscalId));
            using (SQLiteConnection cn = Db.Open())
            using (SQLiteCommand cmd = cn.CreateCommand())
            {
                if (exists > 0)
                    cmd.CommandText = "UPDATE receipt_printers SET printer_name=@name, paper_width=@width, active=@active WHERE id=@id";
                else
                    cmd.CommandText = "INSERT INTO receipt_printers(id,printer_name,paper_width,active) VALUES(@id,@name,@width,@active)";
                cmd.Parameters.AddWithValue("@id", fiscalId);
                cmd.Parameters.AddWithValue("@name", name);
                cmd.Parameters.AddWithValue("@width", width);
                // The printer's active flag mirrors the device checkbox.
                cmd.Parameters.AddWithValue("@active", active.Checked ? 1 : 0);
                cmd.ExecuteNonQuery();
            }
        }

        private void TestIntegration()
        {
            if (selectedId <= 0)
            {
                MessageBox.Show("Test için önce listeden entegrasyon seçin veya kaydedin.", "Bağlantı Testi");
                return;
            }

            // The checks use the editor's current text, not the saved row, so unsaved edits change
            // the outcome. Of the listed connection types, only REST API and SOAP API contain
            // 'API' and therefore require the URL.
            if (string.IsNullOrWhiteSpace(apiUrl.Text) && connectionType.Text.Contains("API"))
            {
                MessageBox.Show("API bağlantı testi için sağlayıcının verdiği API URL alanı boş olamaz.", "Bağlantı Testi", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            // Of the listed module types, only the first contains 'Fatura', so only that type
            // requires a VKN/TCKN.
            if (string.IsNullOrWhiteSpace(vkn.Text) && integrationType.Text.Contains("Fatura"))
            {
                MessageBox.Show("GİB/e-Fatura entegrasyonunda VKN/TCKN bilgisi boş bırakılmamalı.", "Bağlantı Testi", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            // No network call is made here. Passing both checks only records a field-check result
            // and its time, sets the status to the test-waiting value, reloads the grid and
            // reselects the row.
            string result = "Test kontrolü başarılı: Zorunlu alanlar dolu. Gerçek sağlayıcı API doğrulaması, firmanın aldığı servis dokümanına göre canlı uç noktaya bağlanacak.";
            Db.Execute("UPDATE fiscal_devices SET last_test_status='Alan kontrolü başarılı', last_test_at=CURRENT_TIMESTAMP, module_status='Test Bekliyor' WHERE id=" + selectedId);
            LoadGrid();
            SelectRowById(selectedId);
            MessageBox.Show(result, "Bağlantı Testi", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }

        private void DisableIntegration()
        {
            if (selectedId <= 0)
            {
                MessageBox.Show("Pasifleştirmek için önce listeden entegrasyon seçin.");
                return;
            }
            // Deactivation marks both the device and its paired printer row inactive. The editor
            // fields keep their values, because reselecting the row does not reload them.
            Db.Execute("UPDATE fiscal_devices SET active=0, module_status='Pasif', updated_at=CURRENT_TIMESTAMP WHERE id=" + selectedId);
            Db.Execute("UPDATE receipt_printers SET active=0 WHERE id=" + selectedId);
            LoadGrid();
            SelectRowById(selectedId);
        }

        private void DeleteIntegration()
        {
            if (selectedId <= 0)
            {
                MessageBox.Show("Silmek için önce listeden entegrasyon seçin.");
                return;
            }
            // Nothing is deleted unless the user answers Yes.
            DialogResult result = MessageBox.Show("Seçili entegrasyon tanımı silinsin mi? Bu işlem API anahtarlarını da kaldırır.", "Mali Entegrasyon", MessageBoxButtons.YesNo, MessageBoxIcon.Warning);
            if (result != DialogResult.Yes) return;
            // The printer row is removed together with its device so that no printer row is left
            // under that id. ClearEditor then resets selectedId to 0.
            Db.Execute("DELETE FROM receipt_printers WHERE id=" + selectedId);
            Db.Execute("DELETE FROM fiscal_devices WHERE id=" + selectedId);
            LoadGrid();
            ClearEditor();
        }

        /// <summary>
        /// Scans the bound rows in order and compares each id cell. On a match it selects the row,
        /// makes its id cell current and sets selectedId. With no match nothing changes, including
        /// selectedId.
        /// </summary>
        private void SelectRowById(int id)
        {
            foreach (DataGridViewRow row in grid.Rows)
            {
                if (ToInt(Convert.ToString(row.Cells["id"].Value), 0) == id)
                {
                    row.Selected = true;
                    grid.CurrentCell = row.Cells["id"];
                    selectedId = id;
                    break;
                }
            }
        }

        private static string Get(DataRow r, string col, string def)
        {
            // Returns def when the column is absent or the value is DBNull; otherwise it returns
            // the value's string form, so an empty string stays empty.
            return r.Table.Columns.Contains(col) && r[col] != DBNull.Value ? Convert.ToString(r[col]) ?? def : def;
        }

        private static string FirstNonEmpty(params string[] values)
        {
            // Returns the first value that is not null, empty or whitespace, or '' if there is
            // none; for example ('', 'X') gives 'X'.
            foreach (string v in values)
                if (!string.IsNullOrWhiteSpace(v)) return v;
            return "";
        }

        private static int ToInt(string value, int def)
        {
            int x;
            // Any text that is not a plain Int32, including null and numbers beyond its range,
            // yields def.
            return int.TryParse(value, out x) ? x : def;
        }
    }
}
