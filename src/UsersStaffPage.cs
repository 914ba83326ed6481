/*
 * Manages the local program users for the current license: a form for login code, password, name,
 * role, contact, active flag and eight permission checkboxes sits above a grid of users. LoadUsers
 * fills the grid, and clicking a row runs LoadSelected, which copies the row into the form and
 * loads its user_permissions row. selectedId is the shared state: 0 means the form describes a new
 * user; any other value means saving updates that row and a role change leaves the permissions
 * alone. SaveUser validates the form, checks the package limit for new users, writes the users row
 * and then passes the returned id to SavePermissions. Every successful write reloads the grid and
 * clears the form.
 */
using System;
using System.Data;
using System.Windows.Forms;
using ZenmeDex;

namespace ZenmeDex;

public class UsersStaffPage : PageBase
{
    private DataGridView grid = new DataGridView();
    private TextBox code = new TextBox();
    private TextBox pass = new TextBox();
    private TextBox name = new TextBox();
    private TextBox phone = new TextBox();
    private TextBox email = new TextBox();
    private ComboBox role = new ComboBox();
    /// <summary>
    /// Starts checked, so a blank form describes an active user.
    /// </summary>
    private CheckBox active = new CheckBox { Text = "Aktif", Checked = true, Dock = DockStyle.Fill, Font = new System.Drawing.Font("Segoe UI", 10, System.Drawing.FontStyle.Bold) };
    /// <summary>
    /// The checkboxes that start checked (Satış and Cari) match what SetPermissionDefaults(false)
    /// produces, so the first blank form matches one produced by ClearForm.
    /// </summary>
    private CheckBox canSale = new CheckBox { Text = "Satış", Checked = true };
    private CheckBox canProducts = new CheckBox { Text = "Ürün/Stok Kartı" };
    private CheckBox canStock = new CheckBox { Text = "Stok/Alış" };
    private CheckBox canCustomers = new CheckBox { Text = "Cari", Checked = true };
    private CheckBox canReports = new CheckBox { Text = "Rapor" };
    private CheckBox canSettings = new CheckBox { Text = "Ayar/Yetki" };
    private CheckBox canFiscal = new CheckBox { Text = "Yazar Kasa/GİB" };
    private CheckBox canBackup = new CheckBox { Text = "Yedekleme" };
    /// <summary>
    /// 0 means a new user is being entered; it is set from the grid's ID column and reset to 0 by
    /// ClearForm.
    /// </summary>
    private int selectedId = 0;

    /// <summary>
    /// Read and trimmed on every access rather than cached, so each query uses the setting's value
    /// at that moment.
    /// </summary>
    private string CurrentLicense => Db.Setting("cloud_license_key", "").Trim();

    public UsersStaffPage()
    {
        Tag = "Kullanıcı / Personel";
        BackColor = Bg;
        Build();
        LoadUsers();
    }

    private void Build()
    {
        // Four rows: title, the 252 px form card, the info box, and the grid taking the remaining
        // height.
        TableLayoutPanel root = new TableLayoutPanel { Dock = DockStyle.Fill, RowCount = 4, BackColor = Bg };
        root.RowStyles.Add(new RowStyle(SizeType.Absolute, 70));
        root.RowStyles.Add(new RowStyle(SizeType.Absolute, 252));
        root.RowStyles.Add(new RowStyle(SizeType.Absolute, 58));
        root.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        Controls.Add(root);

        root.Controls.Add(Title("Firma Kullanıcıları ve Personel Yetkileri"), 0, 0);
        Panel form = Card();
        root.Controls.Add(form, 0, 1);
        // Eight equal columns at 12.5% hold label/input pairs; the rows are two field rows, the
        // permission strip and the button row.
        TableLayoutPanel f = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 8, RowCount = 4 };
        for (int i = 0; i < 8; i++) f.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 12.5F));
        f.RowStyles.Add(new RowStyle(SizeType.Absolute, 52));
        f.RowStyles.Add(new RowStyle(SizeType.Absolute, 52));
        f.RowStyles.Add(new RowStyle(SizeType.Absolute, 60));
        f.RowStyles.Add(new RowStyle(SizeType.Absolute, 66));
        form.Controls.Add(f);

        // These assignments replace the controls created at the field declarations, so every
        // handler works with the instances placed on the form.
        code = Input("Firma içi giriş kodu"); pass = Input("Parola"); name = Input("Ad soyad"); phone = Input("Telefon"); email = Input("E-posta");
        // Item order matters: index 0 is admin and index 1 is staff, and LoadSelected, ClearForm
        // and RoleValue's fallback all rely on it. SelectedIndex is set before the handler is
        // attached, so this first selection does not reset any checkboxes.
        role = SelectBox(); role.Items.Add(new RoleItem("Yönetici", "admin")); role.Items.Add(new RoleItem("Personel", "staff")); role.DisplayMember = "Text"; role.ValueMember = "Value"; role.SelectedIndex = 1;
        role.SelectedIndexChanged += (_, _) => ApplyRoleDefaults(false);

        f.Controls.Add(L("Kod"), 0, 0); f.Controls.Add(code, 1, 0);
        f.Controls.Add(L("Parola"), 2, 0); f.Controls.Add(pass, 3, 0);
        f.Controls.Add(L("Ad Soyad"), 4, 0); f.Controls.Add(name, 5, 0);
        f.Controls.Add(L("Tip"), 6, 0); f.Controls.Add(role, 7, 0);
        f.Controls.Add(L("Telefon"), 0, 1); f.Controls.Add(phone, 1, 1);
        f.Controls.Add(L("E-posta"), 2, 1); f.Controls.Add(email, 3, 1);
        f.Controls.Add(L("Durum"), 4, 1); f.Controls.Add(active, 5, 1);
        // GetControlFromPosition returns the label just added at (6,1), so it spans columns 6 and
        // 7.
        f.Controls.Add(InfoMini(), 6, 1); f.SetColumnSpan(f.GetControlFromPosition(6,1), 2);

        FlowLayoutPanel perms = new FlowLayoutPanel { Dock = DockStyle.Fill, WrapContents = true, BackColor = System.Drawing.Color.White, Padding = new Padding(8) };
        // The array order is the order in which the checkboxes flow and wrap in the strip.
        foreach(CheckBox cb in new[]{canSale,canProducts,canStock,canCustomers,canReports,canSettings,canFiscal,canBackup})
        {
            cb.AutoSize=true; cb.Font=new System.Drawing.Font("Segoe UI", 9, System.Drawing.FontStyle.Bold); cb.Margin=new Padding(12,8,12,8); perms.Controls.Add(cb);
        }
        f.Controls.Add(L("Yetkiler"),0,2); f.Controls.Add(perms,1,2); f.SetColumnSpan(perms,7);

        Button save=Btn("Kaydet / Güncelle",Green); save.Dock=DockStyle.Fill; save.Click+=(_,_)=>SaveUser();
        Button clear=Btn("Yeni Form",Sky); clear.Dock=DockStyle.Fill; clear.Click+=(_,_)=>ClearForm();
        Button passive=Btn("Pasife Al",Orange); passive.Dock=DockStyle.Fill; passive.Click+=(_,_)=>PassiveUser();
        Button del=Btn("Sil",Red); del.Dock=DockStyle.Fill; del.Click+=(_,_)=>DeleteUser();
        f.Controls.Add(save,0,3); f.SetColumnSpan(save,2); f.Controls.Add(clear,2,3); f.SetColumnSpan(clear,2);
        f.Controls.Add(passive,4,3); f.SetColumnSpan(passive,2); f.Controls.Add(del,6,3); f.SetColumnSpan(del,2);

        root.Controls.Add(InfoBox("Bu ekran sadece bu firmaya/lisansa ait yerel program kullanıcılarını yönetir. Web sitesinden üye olan müşteri hesabı buraya otomatik eklenmez. Personel hangi modülü kullanacaksa yetkisi buradan seçilir."),0,2);

        Panel list=Card(); root.Controls.Add(list,0,3); list.Controls.Add(grid); StyleGrid(grid);
        grid.CellClick+=(_,_)=>LoadSelected();
        grid.CellDoubleClick+=(_,_)=>LoadSelected();
    }

    private Control InfoMini() => new Label{Text="Firma kullanıcıları yerel program içindir",Dock=DockStyle.Fill,TextAlign=System.Drawing.ContentAlignment.BottomCenter,ForeColor=Slate,Font=new System.Drawing.Font("Segoe UI", 9, System.Drawing.FontStyle.Bold)};

    private void LoadUsers()
    {
        string lic = CurrentLicense.Replace("'", "''");
        // Lists only rows whose source is null or 'local', whose code has no '@', and whose
        // license_key is empty or equals the current license. Null active counts as Aktif, and
        // both 'admin' and 'manager' show as Yönetici. LoadSelected reads cells by these aliases,
        // so renaming one breaks it.
        grid.DataSource=Db.Table("SELECT u.id AS ID,\nu.code AS Kod,\nu.name AS 'Ad Soyad',\nCASE u.role WHEN 'admin' THEN 'Yönetici' WHEN 'manager' THEN 'Yönetici' ELSE 'Personel' END AS Tip,\nu.phone AS Telefon,\nu.email AS 'E-posta',\nCASE IFNULL(u.active,1) WHEN 1 THEN 'Aktif' ELSE 'Pasif' END AS Durum,\nCASE WHEN IFNULL(u.license_key,'')='' THEN 'Ana/Yerel' ELSE 'Firma' END AS Kapsam,\nu.created_at AS Tarih\nFROM users u\nWHERE IFNULL(u.source,'local')='local'\nAND u.code NOT LIKE '%@%'\nAND (IFNULL(u.license_key,'')='' OR IFNULL(u.license_key,'')='" + lic + "')\nORDER BY u.id DESC");
    }

    private void LoadSelected()
    {
        if(grid.CurrentRow==null) return;
        selectedId=Convert.ToInt32(grid.CurrentRow.Cells["ID"].Value);
        code.Text=Convert.ToString(grid.CurrentRow.Cells["Kod"].Value)??"";
        name.Text=Convert.ToString(grid.CurrentRow.Cells["Ad Soyad"].Value)??"";
        phone.Text=Convert.ToString(grid.CurrentRow.Cells["Telefon"].Value)??"";
        email.Text=Convert.ToString(grid.CurrentRow.Cells["E-posta"].Value)??"";
        // The password is never shown; leaving it blank on save keeps the stored hash.
        pass.Clear();
        active.Checked=(Convert.ToString(grid.CurrentRow.Cells["Durum"].Value)=="Aktif");
        string tip=Convert.ToString(grid.CurrentRow.Cells["Tip"].Value)??"Personel";
        // A 'manager' row maps to index 0, so saving it writes 'admin'. Because selectedId was
        // already set above, the SelectedIndexChanged handler returns early and does not reset the
        // permissions.
        role.SelectedIndex=tip.Contains("Yönetici")?0:1;
        LoadPermissions(selectedId);
    }

    private void LoadPermissions(int userId)
    {
        // Role defaults come first, so a user with no permissions row shows the defaults for its
        // role.
        SetPermissionDefaults(RoleValue()=="admin");
        DataTable dt=Db.Table("SELECT * FROM user_permissions WHERE user_id=" + userId + " LIMIT 1");
        if(dt.Rows.Count==0) return;
        DataRow r=dt.Rows[0];
        // When a row exists, a missing column falls back to the per-column default given here, not
        // the role default. For example, an admin row without can_reports shows Rapor unchecked.
        canSale.Checked=ToBool(r,"can_sale",true); canProducts.Checked=ToBool(r,"can_products",false); canStock.Checked=ToBool(r,"can_stock",false); canCustomers.Checked=ToBool(r,"can_customers",true); canReports.Checked=ToBool(r,"can_reports",false); canSettings.Checked=ToBool(r,"can_settings",false); canFiscal.Checked=ToBool(r,"can_fiscal",false); canBackup.Checked=ToBool(r,"can_backup",false);
    }

    private bool ToBool(DataRow r, string col, bool def)
    {
        // Only a value that converts to 1 gives true; 0 or 2 give false. DBNull makes
        // Convert.ToInt32 throw, which returns the default.
        try{ return r.Table.Columns.Contains(col) ? Convert.ToInt32(r[col])==1 : def; }catch{ return def; }
    }

    /// <summary>
    /// Falls back to the index when the selected item is not a RoleItem.
    /// </summary>
    private string RoleValue() => role.SelectedItem is RoleItem item ? item.Value : (role.SelectedIndex==0 ? "admin" : "staff");

    private void ApplyRoleDefaults(bool force)
    {
        // With force false, changing the role of a loaded user keeps the permissions read from the
        // database.
        if(selectedId!=0 && !force) return;
        SetPermissionDefaults(RoleValue()=="admin");
    }

    private void SetPermissionDefaults(bool admin)
    {
        // Sales and customer access are on for both roles; the other six follow the admin flag.
        canSale.Checked=true; canCustomers.Checked=true;
        canProducts.Checked=admin; canStock.Checked=admin; canReports.Checked=admin; canSettings.Checked=admin; canFiscal.Checked=admin; canBackup.Checked=admin;
    }

    private void ClearForm()
    {
        // Setting index 1 raises ApplyRoleDefaults after selectedId is 0, but no event fires if
        // the index was already 1, so the next line applies the defaults anyway.
        selectedId=0; code.Clear(); pass.Clear(); name.Clear(); phone.Clear(); email.Clear(); active.Checked=true; role.SelectedIndex=1;
        SetPermissionDefaults(false);
        code.Focus();
    }

    private bool CheckUserLimit()
    {
        // Only inserts are limited; updates are not counted against the package.
        if(selectedId!=0) return true;
        int max=LicenseGuard.MaxUsers();
        // int.MaxValue or a non-positive value means no limit.
        if(max==int.MaxValue || max<=0) return true;
        string lic=CurrentLicense.Replace("'", "''");
        // Uses the same scope as the grid plus active=1. Example: with max 3 and 3 active users in
        // scope, a fourth insert is refused.
        int count=Db.ScalarInt("SELECT COUNT(*) FROM users WHERE IFNULL(active,1)=1 AND IFNULL(source,'local')='local' AND code NOT LIKE '%@%' AND (IFNULL(license_key,'')='' OR IFNULL(license_key,'')='" + lic + "')");
        if(count>=max){ MessageBox.Show("Paket kullanıcı limitine ulaşıldı. Limit: "+max+" kullanıcı.","Paket Limiti",MessageBoxButtons.OK,MessageBoxIcon.Warning); return false; }
        return true;
    }

    private void SaveUser()
    {
        if(!LicenseGuard.IsAdmin){ MessageBox.Show("Kullanıcı/personel yönetimi için yönetici girişi gerekir."); return; }
        if(string.IsNullOrWhiteSpace(code.Text)){ MessageBox.Show("Giriş kodu girin."); code.Focus(); return; }
        // Codes with '@' are left out of both the grid and the limit count, so they are rejected
        // here.
        if(code.Text.Contains("@")){ MessageBox.Show("Web üyelik e-postası personel kodu olarak kullanılmaz. Firma içi kısa bir kod girin."); code.Focus(); return; }
        if(string.IsNullOrWhiteSpace(name.Text)){ MessageBox.Show("Ad soyad girin."); name.Focus(); return; }
        if(selectedId==0 && string.IsNullOrWhiteSpace(pass.Text)){ MessageBox.Show("Yeni kullanıcı için parola girin."); pass.Focus(); return; }
        if(!CheckUserLimit()) return;
        try
        {
            using(var c=Db.Open()){ using(var cmd=c.CreateCommand())
            {
                if(selectedId==0)
                {
                    // last_insert_rowid returns the new id, and the update branch ends with SELECT
                    // @id, so ExecuteScalar gives the user id in both cases.
                    cmd.CommandText="INSERT INTO users(code,pass,name,role,phone,email,active,license_key,source)\nVALUES(@code,@pass,@name,@role,@phone,@email,@active,@license,'local'); SELECT last_insert_rowid();";
                    // The password is trimmed before hashing, so leading and trailing spaces are
                    // not part of it.
                    cmd.Parameters.AddWithValue("@pass", PasswordHasher.Hash(pass.Text.Trim()));
                }
                else
                {
                    // Id 1 is the main administrator. Demoting or deactivating it is refused here,
                    // before any parameter is bound, so nothing is written. PassiveUser and
                    // DeleteUser guard the same id.
                    if(selectedId==1 && RoleValue()!="admin"){ MessageBox.Show("Ana yönetici tipi değiştirilemez."); return; }
                    if(selectedId==1 && !active.Checked){ MessageBox.Show("Ana yönetici hesabı pasife alınamaz."); return; }
                    // A blank password leaves the pass column out of the update.
                    if(string.IsNullOrWhiteSpace(pass.Text)) cmd.CommandText="UPDATE users SET code=@code,name=@name,role=@role,phone=@phone,email=@email,active=@active,license_key=@license,source='local' WHERE id=@id; SELECT @id;";
                    else { cmd.CommandText="UPDATE users SET code=@code,pass=@pass,name=@name,role=@role,phone=@phone,email=@email,active=@active,license_key=@license,source='local' WHERE id=@id; SELECT @id;"; cmd.Parameters.AddWithValue("@pass", PasswordHasher.Hash(pass.Text.Trim())); }
                    cmd.Parameters.AddWithValue("@id", selectedId);
                }
                // Id 1 is stored with an empty license_key, which the grid and the limit query
                // accept under any license. Any other saved row takes the current license.
                cmd.Parameters.AddWithValue("@code",code.Text.Trim()); cmd.Parameters.AddWithValue("@name",name.Text.Trim()); cmd.Parameters.AddWithValue("@role",RoleValue()); cmd.Parameters.AddWithValue("@phone",phone.Text.Trim()); cmd.Parameters.AddWithValue("@email",email.Text.Trim()); cmd.Parameters.AddWithValue("@active",active.Checked?1:0); cmd.Parameters.AddWithValue("@license",selectedId==1?"":CurrentLicense);
                int userId=Convert.ToInt32(cmd.ExecuteScalar());
                // SavePermissions opens its own connection with no shared transaction. If it
                // throws, the users row stays written and the generic error message is shown.
                SavePermissions(userId);
                Db.Log("user_save", code.Text.Trim()+" / "+name.Text.Trim());
                // ClearForm runs after the reload and resets selectedId, so the next save is an
                // insert.
                LoadUsers(); ClearForm();
                MessageBox.Show("Kullanıcı/personel ve yetkileri kaydedildi.","SYMENEX POS");
            } }
        }
        catch(System.Data.SQLite.SQLiteException ex) when (ex.Message.Contains("UNIQUE"))
        { MessageBox.Show("Bu giriş kodu zaten kullanılıyor. Farklı bir kod girin.","Kod Çakışması"); }
        catch(Exception ex){ MessageBox.Show("Kayıt yapılamadı:\n"+ex.Message,"Hata"); }
    }

    private void SavePermissions(int userId)
    {
        // Admins always get every permission, and the checkboxes are updated to match before
        // binding.
        if(RoleValue()=="admin") SetPermissionDefaults(true);
        using(var c=Db.Open()){ using(var cmd=c.CreateCommand())
        {
            // The ON CONFLICT(user_id) upsert needs a unique or primary key on user_id in
            // user_permissions; SQLite rejects the statement otherwise.
            cmd.CommandText="INSERT INTO user_permissions(user_id,can_sale,can_products,can_stock,can_customers,can_reports,can_settings,can_fiscal,can_backup)\nVALUES(@id,@sale,@products,@stock,@customers,@reports,@settings,@fiscal,@backup)\nON CONFLICT(user_id) DO UPDATE SET can_sale=@sale,can_products=@products,can_stock=@stock,can_customers=@customers,can_reports=@reports,can_settings=@settings,can_fiscal=@fiscal,can_backup=@backup";
            cmd.Parameters.AddWithValue("@id", userId);
            cmd.Parameters.AddWithValue("@sale", canSale.Checked?1:0);
            cmd.Parameters.AddWithValue("@products", canProducts.Checked?1:0);
            cmd.Parameters.AddWithValue("@stock", canStock.Checked?1:0);
            cmd.Parameters.AddWithValue("@customers", canCustomers.Checked?1:0);
            cmd.Parameters.AddWithValue("@reports", canReports.Checked?1:0);
            cmd.Parameters.AddWithValue("@settings", canSettings.Checked?1:0);
            cmd.Parameters.AddWithValue("@fiscal", canFiscal.Checked?1:0);
            cmd.Parameters.AddWithValue("@backup", canBackup.Checked?1:0);
            cmd.ExecuteNonQuery();
        } }
    }

    private void PassiveUser()
    {
        if(!LicenseGuard.IsAdmin){ MessageBox.Show("Bu işlem için yönetici gerekir."); return; }
        if(selectedId==0){ MessageBox.Show("Listeden kullanıcı seçin."); return; }
        if(selectedId==1){ MessageBox.Show("Ana yönetici hesabı pasife alınamaz."); return; }
        // Sets only active=0; the permissions row is kept, and saving the user with Aktif checked
        // restores it.
        Db.Execute("UPDATE users SET active=0 WHERE id=" + selectedId);
        LoadUsers(); ClearForm();
    }

    private void DeleteUser()
    {
        if(!LicenseGuard.IsAdmin){ MessageBox.Show("Bu işlem için yönetici gerekir."); return; }
        if(selectedId==0){ MessageBox.Show("Listeden kullanıcı seçin."); return; }
        if(selectedId==1){ MessageBox.Show("Ana yönetici hesabı silinemez."); return; }
        if(MessageBox.Show("Seçili kullanıcı/personel silinsin mi?","Onay",MessageBoxButtons.YesNo)!=DialogResult.Yes) return;
        // The permissions row is removed before the user row.
        Db.Execute("DELETE FROM user_permissions WHERE user_id=" + selectedId);
        Db.Execute("DELETE FROM users WHERE id=" + selectedId);
        LoadUsers(); ClearForm();
    }

    /// <summary>
    /// Text is what the combo box shows, through DisplayMember and ToString; Value is what
    /// RoleValue returns and what is written to users.role.
    /// </summary>
    private class RoleItem
    {
        public string Text { get; }
        public string Value { get; }
        public RoleItem(string text, string value) { Text = text; Value = value; }
        public override string ToString() => Text;
    }
}
