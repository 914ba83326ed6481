/*
 * A login dialog that offers a first-setup wizard while Db.SetupCompleted returns false. Sign-in
 * is tried in up to three stages: Db.Login for codes without "@", an online member login through
 * CloudSyncClient, and an offline fallback that matches against stored cloud member values.
 * LicenseGuard decides whether a successful online login may continue. Every successful path ends
 * in OpenMain.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace ZenmeDex
{
    public class LoginForm : Form
    {
        private TextBox code=new TextBox();
        private TextBox pass=new TextBox();
        private RadioButton manager=new RadioButton();
        private RadioButton staff=new RadioButton();
        private readonly Color Navy=Color.FromArgb(20,54,99);
        private readonly Color Blue=Color.FromArgb(14,165,233);
        private readonly Color Green=Color.FromArgb(34,197,94);
        private readonly Color Bg=Color.FromArgb(238,245,252);
        private readonly Color Border=Color.FromArgb(205,220,235);
        private readonly Color Slate=Color.FromArgb(72,91,81);

        /// <summary>
        /// Uses a fixed-size dialog with DPI scaling. The layout is built once, in Build.
        /// </summary>
        public LoginForm()
        {
            Text="SYMENEX POS OTOMASYONU";
            AutoScaleMode=AutoScaleMode.Dpi;
            Width=620;Height=530;
            StartPosition=FormStartPosition.CenterScreen;
            FormBorderStyle=FormBorderStyle.FixedDialog;
            MaximizeBox=false;
            BackColor=Bg;
            Build();
        }

        /// <summary>
        /// The six rows have fixed heights. The button row has one column after setup and two
        /// before it, with the setup button on the left.
        /// </summary>
        private void Build()
        {
            bool setupDone=Db.SetupCompleted();
            TableLayoutPanel layout=new TableLayoutPanel(){Dock=DockStyle.Fill,RowCount=6,Padding=new Padding(28),BackColor=Bg};
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute,118f));
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute,58f));
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute,58f));
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute,58f));
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute,68f));
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute,52f));
            Controls.Add(layout);

            Panel logoPanel=new Panel(){Dock=DockStyle.Fill,BackColor=Color.White,Padding=new Padding(14)};
            logoPanel.Paint+=(_,e)=>ControlPaint.DrawBorder(e.Graphics,logoPanel.ClientRectangle,Border,ButtonBorderStyle.Solid);
            logoPanel.Controls.Add(SymenexLogo.PictureBox(PictureBoxSizeMode.Zoom));
            layout.Controls.Add(logoPanel,0,0);
            layout.Controls.Add(Row("Kod / E-posta",code),0,1);
            layout.Controls.Add(Row("Parola",pass),0,2);
            pass.PasswordChar='●';

            Panel rolePanel=new Panel(){Dock=DockStyle.Fill};
            manager.Text="Yönetici";
            staff.Text="Personel";
            // The manager option is preselected. The selected role is passed only to the local
            // Db.Login call.
            manager.Checked=true;
            manager.Left=165;manager.Top=18;
            staff.Left=292;staff.Top=18;
            manager.Font=staff.Font=new Font("Segoe UI",10f,FontStyle.Bold);
            rolePanel.Controls.Add(manager);
            rolePanel.Controls.Add(staff);
            layout.Controls.Add(rolePanel,0,3);

            TableLayoutPanel buttons=new TableLayoutPanel(){Dock=DockStyle.Fill,ColumnCount=setupDone?1:2,BackColor=Bg};
            if(setupDone)
            {
                buttons.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,100f));
            }
            else
            {
                buttons.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute,210f));
                buttons.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,100f));
            }
            layout.Controls.Add(buttons,0,4);

            if(!setupDone)
            {
                Button setup=new Button(){Text="İLK KURULUM / ÜYELİK",Dock=DockStyle.Fill,BackColor=Green,ForeColor=Color.White,FlatStyle=FlatStyle.Flat,Font=new Font("Segoe UI",10f,FontStyle.Bold),Cursor=Cursors.Hand,Margin=new Padding(0,8,8,8)};
                setup.FlatAppearance.BorderSize=0;
                setup.Click+=(_,_)=>OpenWizard();
                buttons.Controls.Add(setup,0,0);
            }

            // The left margin is added only when the setup button sits beside the login button.
            Button login=new Button(){Text="GİRİŞ YAP",Dock=DockStyle.Fill,BackColor=Blue,ForeColor=Color.White,FlatStyle=FlatStyle.Flat,Font=new Font("Segoe UI",12f,FontStyle.Bold),Cursor=Cursors.Hand,Margin=setupDone?new Padding(0,8,0,8):new Padding(8,8,0,8)};
            login.FlatAppearance.BorderSize=0;
            login.Click+=(_,_)=>DoLogin();
            buttons.Controls.Add(login,setupDone?0:1,0);

            Label info=new Label(){Text=setupDone?"Kurulum tamamlandı. Yönetici veya personel kodu/e-posta ve parola ile giriş yapın.":"Yeni müşteride önce İlk Kurulum / Üyelik açılır. Admin onayından sonra aynı kod/e-posta ve parola ile giriş yapılır.",Dock=DockStyle.Fill,TextAlign=ContentAlignment.MiddleCenter,Font=new Font("Segoe UI",9f,FontStyle.Bold),ForeColor=Slate,BackColor=Color.FromArgb(248,250,252),Padding=new Padding(8)};
            layout.Controls.Add(info,0,5);

            // Pressing Enter runs DoLogin.
            AcceptButton=login;
            // Prefills the code saved by the last successful local login.
            code.Text=Db.Setting("last_login_username","");
            code.Focus();
        }

        private Control Row(string label,TextBox input)
        {
            TableLayoutPanel row=new TableLayoutPanel(){Dock=DockStyle.Fill,ColumnCount=2,Padding=new Padding(0,5,0,5)};
            row.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute,150f));
            row.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,100f));
            row.Controls.Add(new Label(){Text=label,Dock=DockStyle.Fill,TextAlign=ContentAlignment.MiddleRight,Font=new Font("Segoe UI",10f,FontStyle.Bold),ForeColor=Navy,Padding=new Padding(0,0,12,0)},0,0);
            input.Dock=DockStyle.Fill;
            input.Font=new Font("Segoe UI",12f);
            input.Margin=new Padding(0,5,0,5);
            row.Controls.Add(input,1,0);
            return row;
        }

        /// <summary>
        /// An async void handler, because it is wired to a button click. Codes containing "@" skip
        /// the local attempt and go straight to the online member login.
        /// </summary>
        private async void DoLogin()
        {
            string role=manager.Checked?"admin":"staff";
            if(!code.Text.Contains("@")&&Db.Login(code.Text,pass.Text,role))
            {
                // Only the local path saves last_login_username.
                Db.Set("last_login_username",code.Text.Trim());
                OpenMain();
                return;
            }
            Cursor=Cursors.WaitCursor;
            try
            {
                CloudMemberLoginResult result=await CloudSyncClient.MemberLoginAsync(code.Text,pass.Text);
                Cursor=Cursors.Default;
                if(result.Success)
                {
                    // A successful member login with no license key stops here and does not open
                    // the program.
                    if(string.IsNullOrWhiteSpace(result.LicenseKey))
                    {
                        MessageBox.Show("Üyelik girişi başarılı fakat bu hesaba henüz lisans bağlanmamış.\n\n"+result.Message,"Lisans Onayı Bekleniyor");
                        return;
                    }
                    // Opens when the server reports the license active or LicenseGuard sees a
                    // usable license. Limited mode is tried next, and anything else is refused.
                    if(result.Active||LicenseGuard.HasUsableLicense())
                    {
                        OpenMain();
                        return;
                    }
                    if(LicenseGuard.IsLimitedMode())
                    {
                        OpenMain();
                        return;
                    }
                    MessageBox.Show("Üyelik girişi başarılı fakat lisans yerel kullanıma uygun değil veya güvenlik kilidi uygulanmış.\n\n"+result.Message,"Lisans Kullanılamıyor");
                    return;
                }
                // Detects an authentication failure by searching the message text. A wrong
                // password blocks the offline fallback; other failures still try it.
                string msg=result.Message??"";
                bool authError=msg.Contains("auth_error",StringComparison.OrdinalIgnoreCase)||msg.Contains("şifre hatalı",StringComparison.OrdinalIgnoreCase)||msg.Contains("sifre hatali",StringComparison.OrdinalIgnoreCase);
                if(!authError&&TryOfflineCloudLogin(code.Text,pass.Text,out _))
                {
                    OpenMain();
                    return;
                }
                MessageBox.Show("Yerel kullanıcı bulunamadı ve web panel girişi başarısız.\n\n"+result.Message,"Giriş Yapılamadı");
            }
            catch(Exception ex)
            {
                // Any exception from the online call leads to the offline fallback, with no check
                // on the error type.
                Cursor=Cursors.Default;
                if(TryOfflineCloudLogin(code.Text,pass.Text,out _))
                {
                    OpenMain();
                    return;
                }
                MessageBox.Show("Kod, parola veya kullanıcı tipi hatalı. Ayrıca web panel girişinde hata oluştu.\n\n"+ex.Message,"Giriş Yapılamadı");
            }
        }

        /// <summary>
        /// The username must match the stored one after trimming, ignoring case. The password must
        /// match exactly, with ordinal comparison. A license identity is required, and a hard block
        /// refuses. On success it sets the admin role, the user id "cloud-offline" and all eight
        /// permissions to "1". Any exception returns false. Callers discard info.
        /// </summary>
        private bool TryOfflineCloudLogin(string username,string password,out string info)
        {
            info="";
            try
            {
                string savedUser=Db.Setting("cloud_member_username","").Trim();
                string savedPass=Db.SecretSetting("cloud_member_password","");
                if(string.IsNullOrWhiteSpace(savedUser)||string.IsNullOrWhiteSpace(savedPass))return false;
                if(!string.Equals(savedUser,(username??"").Trim(),StringComparison.OrdinalIgnoreCase))return false;
                if(!string.Equals(savedPass,password??"",StringComparison.Ordinal))return false;
                if(!LicenseGuard.HasLicenseIdentity||LicenseGuard.IsHardBlocked())return false;
                Db.Set("current_user_code",savedUser);
                Db.Set("current_user_name",Db.Setting("cloud_member_name",savedUser));
                Db.Set("current_user_role","admin");
                Db.Set("current_user_id","cloud-offline");
                Db.Set("current_user_license_key",Db.Setting("cloud_license_key",""));
                foreach(string perm in new[]{"can_sale","can_products","can_stock","can_customers","can_reports","can_settings","can_fiscal","can_backup"})
                    Db.Set("current_perm_"+perm,"1");
                info=LicenseGuard.IsLimitedMode()?"İnternet bağlantısı olmadan kayıtlı hesapla giriş yapıldı. Lisans Yerel Kullanım Modu'nda; satış, ürün, stok, cari ve raporlar kullanılabilir.":"İnternet bağlantısı olmadan kayıtlı hesapla yerel giriş yapıldı.";
                return true;
            }
            catch
            {
                return false;
            }
        }

        private void OpenWizard()
        {
            using(SetupWizardForm wizard=new SetupWizardForm())
            {
                if(wizard.ShowDialog(this)==DialogResult.OK)
                {
                    // Prefills the code from a chain of fallbacks: the setup auto-login name, then
                    // the cloud member name, then the current user code, then the last login.
                    code.Text=Db.Setting("setup_auto_login_username",Db.Setting("cloud_member_username",Db.Setting("current_user_code",Db.Setting("last_login_username",""))));
                    pass.Text=Db.SecretSetting("setup_auto_login_password","");
                    if(TryOpenMainAfterWizard())return;
                    MessageBox.Show("Kurulum tamamlandı. Admin onayı bekliyorsa Ayarlar > Lisans / Bulut ekranından Lisansı Yenile ile aktifleşir.","SYMENEX POS");
                }
            }
        }

        /// <summary>
        /// Clears setup_auto_open_main first. If current_user_id is "cloud", the program opens
        /// directly. Otherwise it tries the stored or looked-up password, first with the admin role
        /// and then with role "". Any exception returns false, and OpenWizard then shows its
        /// notice.
        /// </summary>
        private bool TryOpenMainAfterWizard()
        {
            try
            {
                Db.Set("setup_auto_open_main","0");
                if(Db.Setting("current_user_id","")=="cloud")
                {
                    OpenMain();
                    return true;
                }
                string user=Db.Setting("setup_auto_login_username",code.Text).Trim();
                string password=Db.SecretSetting("setup_auto_login_password",pass.Text);
                if(string.IsNullOrWhiteSpace(password)&&!string.IsNullOrWhiteSpace(user))
                    password=Db.UserPasswordForCode(user);
                if(!string.IsNullOrWhiteSpace(user)&&!string.IsNullOrWhiteSpace(password))
                {
                    if(Db.Login(user,password,"admin")||Db.Login(user,password,""))
                    {
                        OpenMain();
                        return true;
                    }
                }
            }
            catch
            {
            }
            return false;
        }

        /// <summary>
        /// Hides this form while MainForm runs modally, then closes this form when MainForm
        /// returns.
        /// </summary>
        private void OpenMain()
        {
            Hide();
            new MainForm().ShowDialog();
            Close();
        }
    }
}
