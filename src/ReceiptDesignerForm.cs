using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace ZenmeDex
{
    /// <summary>
    /// Edits the receipt_* settings that ReceiptForm reads when it builds a receipt. The header,
    /// footer and width are the same keys as on the settings page.
    /// </summary>
    public class ReceiptDesignerForm : Form
    {
        // The keys line up with the labels: key i is shown by checkbox i.
        private readonly string[] keys={"receipt_show_company","receipt_show_tax","receipt_show_phone","receipt_show_address","receipt_show_sale_no","receipt_show_cashier","receipt_show_payment","receipt_show_vat"};
        private readonly string[] labels={"Firma adı / ünvan","Vergi no / vergi dairesi","Telefon","Adres","Fiş numarası","Kasiyer","Ödeme tipi","Toplam KDV"};
        private CheckBox[] shows=new CheckBox[0];
        private readonly TextBox header=new(), footer=new(), legal=new();
        private readonly ComboBox width=new(), mode=new();
        public ReceiptDesignerForm()
        {
            Text="Fiş Tasarımı";Width=860;Height=620;MinimumSize=new Size(760,560);StartPosition=FormStartPosition.CenterParent;BackColor=Color.FromArgb(241,246,243);
            Build();LoadSettings();
        }
        private void Build()
        {
            var f=new TableLayoutPanel{Dock=DockStyle.Fill,RowCount=3,Padding=new Padding(22)};
            f.RowStyles.Add(new RowStyle(SizeType.Absolute,58));f.RowStyles.Add(new RowStyle(SizeType.Percent,100));f.RowStyles.Add(new RowStyle(SizeType.Absolute,70));
            Controls.Add(f);
            f.Controls.Add(new Label{Text="Fişte görünecek bilgileri seçin",Dock=DockStyle.Fill,Font=new Font("Segoe UI",16,FontStyle.Bold),ForeColor=Color.FromArgb(17,35,27)},0,0);
            var body=new TableLayoutPanel{Dock=DockStyle.Fill,ColumnCount=2,BackColor=Color.White,Padding=new Padding(14)};
            body.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute,280));body.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,100));
            f.Controls.Add(body,0,1);
            var checks=new FlowLayoutPanel{Dock=DockStyle.Fill,FlowDirection=FlowDirection.TopDown,WrapContents=false};
            shows=labels.Select(t=>new CheckBox{Text=t,Width=250,Height=38,Font=new Font("Segoe UI",10,FontStyle.Bold),ForeColor=Color.FromArgb(17,35,27)}).ToArray();
            checks.Controls.AddRange(shows);
            body.Controls.Add(checks,0,0);
            // A last, empty row takes the spare height, so the five rows keep their size.
            var g=new TableLayoutPanel{Dock=DockStyle.Fill,ColumnCount=2,RowCount=6};
            g.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute,130));g.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,100));
            for(int i=0;i<5;i++) g.RowStyles.Add(new RowStyle(SizeType.Absolute,58));
            g.RowStyles.Add(new RowStyle(SizeType.Percent,100));
            width.DropDownStyle=mode.DropDownStyle=ComboBoxStyle.DropDownList;
            width.Items.AddRange(new object[]{"58","80"});
            // The index is the value of receipt_document_mode.
            mode.Items.AddRange(new object[]{"Bilgi fişi","Belge cihazdan / entegratörden"});
            AddRow(g,0,"Üst Yazı",header);AddRow(g,1,"Alt Yazı",footer);AddRow(g,2,"Yasal Not",legal);AddRow(g,3,"Kağıt (mm)",width);AddRow(g,4,"Belge Türü",mode);
            body.Controls.Add(g,1,0);
            var buttons=new FlowLayoutPanel{Dock=DockStyle.Fill,FlowDirection=FlowDirection.RightToLeft};
            var save=B("KAYDET",Color.FromArgb(31,122,83));save.Click+=(_,_)=>{SaveSettings();DialogResult=DialogResult.OK;Close();};
            var preview=B("ÖNİZLE",Color.FromArgb(14,165,233));preview.Click+=(_,_)=>Preview();
            var close=B("KAPAT",Color.FromArgb(72,91,81));close.Click+=(_,_)=>Close();
            buttons.Controls.Add(save);buttons.Controls.Add(preview);buttons.Controls.Add(close);f.Controls.Add(buttons,0,2);
        }
        private void AddRow(TableLayoutPanel g,int row,string label,Control box)
        {
            g.Controls.Add(new Label{Text=label,Dock=DockStyle.Fill,TextAlign=ContentAlignment.MiddleRight,Font=new Font("Segoe UI",10,FontStyle.Bold)},0,row);
            box.Dock=DockStyle.Fill;box.Margin=new Padding(10,12,0,12);box.Font=new Font("Segoe UI",11,FontStyle.Bold);
            g.Controls.Add(box,1,row);
        }
        private Button B(string t,Color c){var b=new Button{Text=t,Width=150,Height=48,BackColor=c,ForeColor=Color.White,FlatStyle=FlatStyle.Flat,Font=new Font("Segoe UI",10,FontStyle.Bold),Margin=new Padding(8)};b.FlatAppearance.BorderSize=0;return b;}
        private void LoadSettings()
        {
            // The defaults are the ones ReceiptForm falls back to, so the form shows what is printed;
            // an empty footer stays empty here, and the receipt prints the note (Genel Ayarlar) instead.
            for(int i=0;i<keys.Length;i++) shows[i].Checked=Db.Setting(keys[i],"1")=="1";
            header.Text=Db.Setting("receipt_header","");
            footer.Text=Db.Setting("receipt_footer","");
            legal.Text=Db.Setting("receipt_legal_note","Bu çıktı bilgi fişidir. Mali belge yerine geçmez.");
            // ReceiptForm prints 48 columns only for "80"; every other width prints as 58.
            width.SelectedIndex=Db.Setting("receipt_width","58")=="80"?1:0;
            mode.SelectedIndex=int.TryParse(Db.Setting("receipt_document_mode","0"),out int m)&&m!=0?1:0;
        }
        private void SaveSettings()
        {
            for(int i=0;i<keys.Length;i++) Db.Set(keys[i],shows[i].Checked?"1":"0");
            Db.Set("receipt_header",header.Text.Trim());Db.Set("receipt_footer",footer.Text.Trim());Db.Set("receipt_legal_note",legal.Text.Trim());
            Db.Set("receipt_width",width.Text);Db.Set("receipt_document_mode",mode.SelectedIndex.ToString());
        }
        /// <summary>
        /// ReceiptForm reads the settings from the database, so the current choices are saved
        /// before a sample sale is shown. Auto print is off for the preview.
        /// </summary>
        private void Preview()
        {
            SaveSettings();
            string lines="Ekmek x2              20,00\nSüt 1 L x1            32,50";
            using var r=new ReceiptForm(lines,"ÖRNEK-0001",52.50m,4.77m,"Nakit",false);
            r.ShowDialog(this);
        }
    }
}
