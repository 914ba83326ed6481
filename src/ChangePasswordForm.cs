/*
 * A fixed-size dialog that takes the current password and the new one twice, and hands them to
 * Db.ChangeCurrentUserPassword only once the two new entries match. The constructor builds the
 * layout, and KAYDET runs Save. Save sets DialogResult to OK and closes only on success, so a
 * caller can tell a real change from a cancel by the dialog result.
 */
using System.Drawing;
using System.Windows.Forms;

namespace ZenmeDex
{
    /// <summary>
    /// Changes the password of the signed-in local user. The rules on the new password and the
    /// check of the current one are Db.ChangeCurrentUserPassword's; this form only checks that the
    /// new password was typed the same twice.
    /// </summary>
    public class ChangePasswordForm : Form
    {
        /// <summary>
        /// The three boxes are created here and only placed and styled by AddRow, so Save can read
        /// them through these fields.
        /// </summary>
        private readonly TextBox current=new(), newPass=new(), again=new();
        public ChangePasswordForm()
        {
            Text="Şifre Değiştir";Width=560;Height=400;StartPosition=FormStartPosition.CenterParent;FormBorderStyle=FormBorderStyle.FixedDialog;MaximizeBox=false;MinimizeBox=false;BackColor=Color.FromArgb(241,246,243);
            Build();
        }
        private void Build()
        {
            // Rows: the title, the three password rows, then the buttons.
            var f=new TableLayoutPanel{Dock=DockStyle.Fill,RowCount=5,Padding=new Padding(22)};
            f.RowStyles.Add(new RowStyle(SizeType.Absolute,58));
            // One 58 px row for each password box, rows 1 to 3, which match the row indices AddRow
            // is called with.
            for(int i=0;i<3;i++) f.RowStyles.Add(new RowStyle(SizeType.Absolute,58));
            f.RowStyles.Add(new RowStyle(SizeType.Absolute,70));
            Controls.Add(f);
            f.Controls.Add(new Label{Text="Şifrenizi değiştirin",Dock=DockStyle.Fill,Font=new Font("Segoe UI",16,FontStyle.Bold),ForeColor=Color.FromArgb(17,35,27)},0,0);
            AddRow(f,1,"Mevcut Şifre",current);AddRow(f,2,"Yeni Şifre",newPass);AddRow(f,3,"Yeni Şifre (Tekrar)",again);
            // With RightToLeft flow, the first button added (KAYDET) sits at the right edge and
            // VAZGEÇ sits to its left.
            var buttons=new FlowLayoutPanel{Dock=DockStyle.Fill,FlowDirection=FlowDirection.RightToLeft};
            var save=B("KAYDET",Color.FromArgb(31,122,83));save.Click+=(_,_)=>Save();
            var close=B("VAZGEÇ",Color.FromArgb(72,91,81));close.Click+=(_,_)=>{DialogResult=DialogResult.Cancel;Close();};
            buttons.Controls.Add(save);buttons.Controls.Add(close);f.Controls.Add(buttons,0,4);
        }
        private void AddRow(TableLayoutPanel f,int row,string label,TextBox box)
        {
            var r=new TableLayoutPanel{Dock=DockStyle.Fill,ColumnCount=2};
            r.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute,170));r.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,100));
            r.Controls.Add(new Label{Text=label,Dock=DockStyle.Fill,TextAlign=ContentAlignment.MiddleRight,Font=new Font("Segoe UI",10,FontStyle.Bold)},0,0);
            // Every row masks its input with the system password character.
            box.Dock=DockStyle.Fill;box.Margin=new Padding(10,10,0,10);box.Font=new Font("Segoe UI",11,FontStyle.Bold);box.UseSystemPasswordChar=true;
            r.Controls.Add(box,1,0);
            f.Controls.Add(r,0,row);
        }
        private Button B(string t,Color c){var b=new Button{Text=t,Width=150,Height=48,BackColor=c,ForeColor=Color.White,FlatStyle=FlatStyle.Flat,Font=new Font("Segoe UI",10,FontStyle.Bold),Margin=new Padding(8)};b.FlatAppearance.BorderSize=0;return b;}
        private void Save()
        {
            // The mismatch check comes first, so an unmatched pair never reaches the database, and
            // focus goes back to the repeat box.
            if(newPass.Text!=again.Text){MessageBox.Show("Yeni şifreler birbirini tutmuyor.","Şifre Değiştir",MessageBoxButtons.OK,MessageBoxIcon.Warning);again.Focus();return;}
            bool ok=Db.ChangeCurrentUserPassword(current.Text,newPass.Text,out string message);
            // The database's message is shown in either case; on failure the dialog stays open for
            // another try.
            MessageBox.Show(message,"Şifre Değiştir",MessageBoxButtons.OK,ok?MessageBoxIcon.Information:MessageBoxIcon.Warning);
            if(ok){DialogResult=DialogResult.OK;Close();}
        }
    }
}
