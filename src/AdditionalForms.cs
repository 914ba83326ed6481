/*
 * Shows a placeholder window with a heading, a centered message card and a close button, all
 * styled through ModernUI. Each constructor applies the ModernUI styling, sets a 920×640 size and
 * then calls Build. The four subclasses only pass fixed titles and messages to the base
 * constructor.
 */
using System.Windows.Forms;

namespace ZenmeDex
{
    public class SimpleDataForm : Form
    {
        /// <summary>
        /// Chains to the title-only constructor, which then supplies its own default message.
        /// </summary>
        public SimpleDataForm(): this("Kayıt Yönetimi") { }
        public SimpleDataForm(string title){ ModernUI.Apply(this,title); this.Width=920; this.Height=640; Build(title,"Bu modül yeni panel yapısına bağlandı. Sol menüden ilgili ekranı açabilirsiniz."); }
        public SimpleDataForm(string title,string message){ ModernUI.Apply(this,title); this.Width=920; this.Height=640; Build(title,message); }
        /// <summary>
        /// The layout has three rows: 70 px for the title, 58 px for the button, and the rest for
        /// the card. Each control is placed by explicit (column, row) cells 0,0, 0,1 and 0,2. The
        /// close button docks right at 140 px wide, so it sits at the right of the bottom row
        /// instead of stretching across it.
        /// </summary>
        private void Build(string title,string message){ var root=new TableLayoutPanel{Dock=DockStyle.Fill,RowCount=3,Padding=new Padding(24),BackColor=ModernUI.Bg}; root.RowStyles.Add(new RowStyle(SizeType.Absolute,70)); root.RowStyles.Add(new RowStyle(SizeType.Percent,100)); root.RowStyles.Add(new RowStyle(SizeType.Absolute,58)); this.Controls.Add(root); root.Controls.Add(new Label{Text=title,Dock=DockStyle.Fill,TextAlign=System.Drawing.ContentAlignment.MiddleLeft,Font=ModernUI.TitleFont(22),ForeColor=ModernUI.Navy},0,0); var card=ModernUI.CardPanel(14); card.Dock=DockStyle.Fill; card.Controls.Add(new Label{Text=message,Dock=DockStyle.Fill,TextAlign=System.Drawing.ContentAlignment.MiddleCenter,Font=ModernUI.BoldFont(12),ForeColor=ModernUI.Slate}); root.Controls.Add(card,0,1); var close=ModernUI.Button("KAPAT"); close.Dock=DockStyle.Right; close.Width=140; close.Click+=(_,__)=>Close(); root.Controls.Add(close,0,2); }
    }

    /// <summary>
    /// Each subclass only fixes its title and message through the two-argument base constructor.
    /// </summary>
    public class ProductGroupsForm : SimpleDataForm { public ProductGroupsForm(): base("Kategori / Ürün Grupları", "Kategori ve grup yönetimi ana menüdeki Kategori / Grup ekranına taşındı.") { } }
    public class BranchesForm : SimpleDataForm { public BranchesForm(): base("Şube Yönetimi", "Şube yönetimi bulut/panel entegrasyonu için hazır modül olarak bırakıldı.") { } }
    public class CurrencyForm : SimpleDataForm { public CurrencyForm(): base("Kur Girişi", "Kur kayıtları ve döviz ayarları Ayarlar bölümünden yönetilecek şekilde hazırlandı.") { } }
    public class AuditLogForm : SimpleDataForm { public AuditLogForm(): base("Hareket Kayıtları", "Hareket logları veritabanında audit_logs tablosunda tutulur.") { } }
}
