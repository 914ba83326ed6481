/*
 * Runs the first-setup dialog with two independent paths side by side: a local form that writes an
 * administrator row and company settings into the local database, and a membership form that
 * delegates sign-in to CloudSyncClient. Build lays out the controls once from the constructor. The
 * two action buttons call LocalSetup or MemberLogin. Each records in Db settings which path
 * finished and which username to pre-fill, then closes with OK. Validation failures and errors
 * keep the dialog open through Warn or a message box.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace ZenmeDex
{
    /// <summary>
    /// First setup, opened from LoginForm. The local setup rewrites the seeded administrator (users id 1)
    /// and leaves setup_auto_login_* for LoginForm; the membership signs in through CloudSyncClient.
    /// Either returns OK when setup is done.
    /// </summary>
    public class SetupWizardForm : Form
    {
        /// <summary>
        /// Field initializers run before the constructor, so Build can place these boxes and read
        /// or fill them directly.
        /// </summary>
        private readonly TextBox company=new(){Name="company"}, adminCode=new(){Name="adminCode"}, adminName=new(){Name="adminName"}, adminPass=new(){Name="adminPass"}, adminPass2=new(){Name="adminPass2"};
        private readonly TextBox memberEmail=new(){Name="memberEmail"}, memberPass=new(){Name="memberPass"};
        private readonly CheckBox emptyDb=new(){Name="emptyDb"};
        private readonly Color Navy=Color.FromArgb(15,37,76), Green=Color.FromArgb(34,197,94), Blue=Color.FromArgb(14,165,233), Slate=Color.FromArgb(72,91,81);

        public SetupWizardForm()
        {
            // FixedDialog disables drag resizing, so MinimumSize only matters if Width or Height
            // are later set smaller in code.
            Text="İlk Kurulum / Üyelik";Width=980;Height=700;MinimumSize=new Size(900,660);StartPosition=FormStartPosition.CenterParent;FormBorderStyle=FormBorderStyle.FixedDialog;MaximizeBox=false;MinimizeBox=false;AutoScaleMode=AutoScaleMode.Dpi;BackColor=Color.FromArgb(238,245,252);
            Build();
        }

        private void Build()
        {
            var root=new TableLayoutPanel{Dock=DockStyle.Fill,ColumnCount=2,RowCount=3,Padding=new Padding(18),BackColor=BackColor};
            root.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,55));
            root.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,45));
            // Header row is 88 px, the middle row takes all remaining height, and the footer row
            // is 64 px; columns split 55/45 between local and membership sections.
            root.RowStyles.Add(new RowStyle(SizeType.Absolute,88));
            root.RowStyles.Add(new RowStyle(SizeType.Percent,100));
            root.RowStyles.Add(new RowStyle(SizeType.Absolute,64));
            Controls.Add(root);

            var header=new Panel{Dock=DockStyle.Fill,BackColor=Navy,Padding=new Padding(20,12,20,10)};
            var title=new Label{Text="İlk Kurulum / Üyelik",Dock=DockStyle.Top,Height=38,Font=new Font("Segoe UI",22,FontStyle.Bold),ForeColor=Color.White};
            var help=new Label{Text="Bu bilgisayarda yerel yönetici hesabıyla başlayın veya web panel üyeliğinizle giriş yapın. Lisans bilgileri panel onayından gelir.",Dock=DockStyle.Fill,Font=new Font("Segoe UI",9,FontStyle.Bold),ForeColor=Color.FromArgb(210,232,255)};
            // Title is added after the Fill label so docking gives it the top 38 px strip before
            // help takes the rest of the header.
            header.Controls.Add(help);header.Controls.Add(title);root.Controls.Add(header,0,0);root.SetColumnSpan(header,2);

            // Seven rows plus the title row: company, code, name, two passwords, the checkbox in
            // row 6 and the button in row 7.
            var local=Section("Yerel Kurulum",7);
            company.Text=Db.Setting("company","");
            AddRow(local,1,"Firma Adı",company);
            AddRow(local,2,"Yönetici Kodu",adminCode);
            AddRow(local,3,"Yönetici Adı",adminName);
            AddRow(local,4,"Parola",adminPass);
            AddRow(local,5,"Parola (Tekrar)",adminPass2);
            adminPass.PasswordChar=adminPass2.PasswordChar='●';
            emptyDb.Text="Boş veritabanıyla başla (mevcut veri yedeklenir)";emptyDb.Dock=DockStyle.Fill;emptyDb.Font=new Font("Segoe UI",9,FontStyle.Bold);emptyDb.ForeColor=Slate;
            local.Controls.Add(emptyDb,1,6);
            var localBtn=B("YEREL KURULUMU TAMAMLA",Green);localBtn.Name="localSetup";localBtn.Click+=(_,_)=>LocalSetup();
            local.Controls.Add(localBtn,1,7);
            root.Controls.Add(local,0,1);

            var member=Section("Web Panel Üyeliği",7);
            AddRow(member,1,"E-posta",memberEmail);
            AddRow(member,2,"Parola",memberPass);
            memberPass.PasswordChar='●';
            var note=new Label{Text="Üyelik girişi bulut servisine bağlanır. Hesaba lisans bağlıysa lisans bilgileri bu bilgisayara kaydedilir; admin onayı bekleniyorsa Ayarlar > Lisans / Bulut ekranından Lisansı Yenile ile aktifleşir.",Dock=DockStyle.Fill,TextAlign=ContentAlignment.MiddleLeft,Font=new Font("Segoe UI",9,FontStyle.Bold),ForeColor=Slate,BackColor=Color.FromArgb(238,243,240),Padding=new Padding(10),Margin=new Padding(0,8,0,8)};
            // The note spans rows 3 to 5 across both columns, leaving row 6 empty so the button
            // lands in row 7 like the local section.
            member.Controls.Add(note,0,3);member.SetColumnSpan(note,2);member.SetRowSpan(note,3);
            var memberBtn=B("ÜYELİK İLE GİRİŞ",Blue);memberBtn.Name="memberLogin";memberBtn.Click+=(_,_)=>MemberLogin(memberBtn);
            member.Controls.Add(memberBtn,1,7);
            root.Controls.Add(member,1,1);

            var buttons=new TableLayoutPanel{Dock=DockStyle.Fill,ColumnCount=2,BackColor=BackColor};
            buttons.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,100));
            buttons.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute,150));
            var cancel=B("Vazgeç",Slate);cancel.Click+=(_,_)=>{DialogResult=DialogResult.Cancel;Close();};
            // The empty label fills the 100% column so the cancel button is pushed into the 150 px
            // column on the right.
            buttons.Controls.Add(new Label(),0,0);buttons.Controls.Add(cancel,1,0);
            root.Controls.Add(buttons,0,2);root.SetColumnSpan(buttons,2);
            // Setting CancelButton makes Esc trigger the same Cancel-and-close handler.
            CancelButton=cancel;
        }

        private TableLayoutPanel Section(string title,int rows)
        {
            var g=new TableLayoutPanel{Dock=DockStyle.Fill,ColumnCount=2,RowCount=rows+1,BackColor=Color.White,Padding=new Padding(14),Margin=new Padding(0,10,10,10)};
            g.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute,130));
            g.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,100));
            // Row 0 is the 46 px title, the last row (the button) is 60 px, and every row between
            // is 50 px; with rows=7 that is 46+6×50+60 = 406 px before the 14 px padding.
            for(int i=0;i<=rows;i++)g.RowStyles.Add(new RowStyle(SizeType.Absolute,i==0?46:i==rows?60:50));
            var t=new Label{Text=title,Dock=DockStyle.Fill,TextAlign=ContentAlignment.MiddleLeft,Font=new Font("Segoe UI",14,FontStyle.Bold),ForeColor=Navy};
            g.Controls.Add(t,0,0);g.SetColumnSpan(t,2);
            return g;
        }
        private void AddRow(TableLayoutPanel g,int row,string label,TextBox box)
        {
            g.Controls.Add(new Label{Text=label,Dock=DockStyle.Fill,TextAlign=ContentAlignment.MiddleRight,Font=new Font("Segoe UI",10,FontStyle.Bold),ForeColor=Color.FromArgb(8,23,44)},0,row);
            box.Dock=DockStyle.Fill;box.Margin=new Padding(10,8,4,8);box.Font=new Font("Segoe UI",12);
            g.Controls.Add(box,1,row);
        }
        private Button B(string text,Color color){var b=new Button{Text=text,Dock=DockStyle.Fill,BackColor=color,ForeColor=Color.White,FlatStyle=FlatStyle.Flat,Font=new Font("Segoe UI",10,FontStyle.Bold),Cursor=Cursors.Hand,Margin=new Padding(10,10,4,6)};b.FlatAppearance.BorderSize=0;return b;}
        private void Warn(string text)=>MessageBox.Show(text,"İlk Kurulum",MessageBoxButtons.OK,MessageBoxIcon.Warning);

        /// <summary>
        /// Text fields are trimmed before the emptiness check, but passwords are compared and
        /// hashed exactly as typed, so a trailing space counts as part of the password.
        /// </summary>
        private void LocalSetup()
        {
            string firm=company.Text.Trim(), code=adminCode.Text.Trim(), name=adminName.Text.Trim();
            if(firm==""||code==""||name==""||adminPass.Text==""||adminPass2.Text==""){Warn("Firma adı, yönetici kodu, yönetici adı ve parola alanlarını doldurun.");return;}
            if(adminPass.Text!=adminPass2.Text){Warn("Parolalar aynı değil.");adminPass2.Focus();return;}
            try
            {
                // The optional reset and Init run before the UPDATE so the administrator row is
                // written into the database they leave behind.
                if(emptyDb.Checked)
                {
                    Db.ResetLocalDatabaseForWizard();
                    Db.Init();
                }
                using(var c=Db.Open()) using(var cmd=c.CreateCommand())
                {
                    // Only row id 1 is touched; if no such row exists, zero rows change and
                    // nothing here reports it, since the ExecuteNonQuery result is ignored.
                    cmd.CommandText="UPDATE users SET code=@code,name=@name,pass=@pass,role='admin',active=1 WHERE id=1";
                    cmd.Parameters.AddWithValue("@code",code);
                    cmd.Parameters.AddWithValue("@name",name);
                    cmd.Parameters.AddWithValue("@pass",PasswordHasher.Hash(adminPass.Text));
                    cmd.ExecuteNonQuery();
                }
                // These settings are written one by one outside any transaction in this method, so
                // a failure partway leaves the earlier writes in place while the dialog stays
                // open.
                Db.Set("company",firm);
                Db.Set("setup_auto_login_username",code);
                // The plain password goes through SetSecret rather than Set, while the stored
                // username is the admin code, not the display name.
                Db.SetSecret("setup_auto_login_password",adminPass.Text);
                Db.Set("setup_auto_open_main","1");
                Db.MarkSetupCompleted("local");
            }
            catch(Exception ex)
            {
                Warn("Kurulum kaydedilemedi.\n\n"+ex.Message);
                return;
            }
            DialogResult=DialogResult.OK;Close();
        }

        /// <summary>
        /// The email is trimmed but the password is sent as typed. The button and wait cursor block
        /// repeat clicks only while the awaited call is pending.
        /// </summary>
        private async void MemberLogin(Button button)
        {
            string email=memberEmail.Text.Trim();
            if(email==""||memberPass.Text==""){Warn("Üyelik e-postası ve parolasını girin.");return;}
            button.Enabled=false;Cursor=Cursors.WaitCursor;
            CloudMemberLoginResult result=await CloudSyncClient.MemberLoginAsync(email,memberPass.Text);
            button.Enabled=true;Cursor=Cursors.Default;
            // On failure the server-supplied message is shown and the form stays open with its
            // fields intact.
            if(!result.Success){MessageBox.Show("Üyelik girişi yapılamadı.\n\n"+result.Message,"İlk Kurulum / Üyelik",MessageBoxButtons.OK,MessageBoxIcon.Warning);return;}
            // Only the email is saved for auto-login on this path; no password is stored, unlike
            // the local path.
            Db.MarkSetupCompleted("cloud");
            Db.Set("setup_auto_login_username",email);
            MessageBox.Show(result.Message,"İlk Kurulum / Üyelik");
            DialogResult=DialogResult.OK;Close();
        }
    }
}
